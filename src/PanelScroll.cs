using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tractor;

// Notched wheel scrolling: a fixed number of rows per notch, whatever the size of the scroll delta.
public sealed class PanelScroll : MonoBehaviour, IScrollHandler
{
    public ScrollRect ScrollRect { get; set; }
    public float RowsPerNotch { get; set; } = 3f;

    public void OnScroll(PointerEventData eventData)
    {
        if (!ScrollRect || !ScrollRect.content || !ScrollRect.viewport) return;

        // Only the sign counts, so one event moves one notch whatever its size.
        float notch = System.Math.Sign(eventData.scrollDelta.y);
        if (notch == 0f) return;

        float overflow = ScrollRect.content.rect.height - ScrollRect.viewport.rect.height;
        // Content that fits in view has nothing to scroll, and this check also avoids dividing by
        // zero.
        if (overflow <= 0f) return;

        // Converts rows to a normalized step: 3 rows × (24 + 2) = 78 px over a 780 px overflow
        // gives 0.1.
        float step = RowsPerNotch * (TractorPanel.RowHeight + TractorPanel.RowSpacing) / overflow;
        ScrollRect.verticalNormalizedPosition = Mathf.Clamp01(ScrollRect.verticalNormalizedPosition + notch * step);
    }
}
