using UnityEngine;
using UnityEngine.EventSystems;

namespace Tractor;

// Forwards pointer enter/exit to its TractorPanelRow, so the row's highlight follows the cursor.
public sealed class PanelRowPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TractorPanelRow Row { get; set; }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // With no row assigned, pointer events are ignored.
        if (Row != null) Row.SetHovered(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (Row != null) Row.SetHovered(false);
    }
}
