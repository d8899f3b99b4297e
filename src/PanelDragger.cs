/*
 * Moves a target RectTransform by the pointer's drag delta and saves the final anchored position
 * to config when the drag ends.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace Tractor;

// Lets the player drag the panel and remembers where they left it.
public sealed class PanelDragger : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public RectTransform TargetRectTransform { get; set; }

    private Canvas _canvas;

    private void Awake() => _canvas = GetComponentInParent<Canvas>();

    public void OnBeginDrag(PointerEventData eventData) { }

    public void OnDrag(PointerEventData eventData)
    {
        if (!TargetRectTransform) return;

        // Pointer deltas are in screen pixels; dividing by the canvas scale converts them to
        // canvas units, so at scale 2 a 10 px move shifts the panel 5 units.
        float scaleFactor = _canvas ? _canvas.scaleFactor : 1f;
        if (scaleFactor <= 0f) scaleFactor = 1f;

        TargetRectTransform.anchoredPosition += eventData.delta / scaleFactor;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        // Writes the config only once per drag, not on every drag event.
        if (TargetRectTransform) PluginConfig.PanelPosition.Value = TargetRectTransform.anchoredPosition;
    }
}
