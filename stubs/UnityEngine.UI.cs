// Stand-in for Unity's UI packages (UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI):
// events, widgets that hold their state, and the layout arithmetic that gives a list's content its
// height from its active rows and a viewport its height from the panel. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RectMask2D : Behaviour { }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float fadeDuration;
        /// <summary>
        /// Only normalColor and fadeDuration match Unity's default block, which uses light greys
        /// for highlighted, pressed and selected and a half-transparent grey for disabled, not
        /// white and an opaque grey.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = Color.gray, fadeDuration = 0.1f
        };
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap }
        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
    }

    // 1 shows the top of the content, 0 its bottom; setting it moves the content in the viewport.
    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        private float _verticalNormalizedPosition = 1f;

        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public bool inertia { get; set; } = true;
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        /// <summary>
        /// The getter returns the stored value; Unity's getter works it out each time from the
        /// content and viewport bounds.
        /// </summary>
        public float verticalNormalizedPosition
        {
            get => _verticalNormalizedPosition;
            set
            {
                _verticalNormalizedPosition = Mathf.Clamp01(value);
                if (!content || !viewport) return;
                float overflow = Mathf.Max(0f, content.rect.height - viewport.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1f - _verticalNormalizedPosition) * overflow);
            }
        }
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    // A negative value is unset.
    public class LayoutElement : Behaviour
    {
        public float minWidth { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    // Heights only: a vertical group stacks its active children top-down, sharing the height left
    // over among those with a flexible height; a size fitter takes the preferred height.
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            ContentSizeFitter fitter = layoutRoot.GetComponent<ContentSizeFitter>();
            if (fitter && fitter.verticalFit == ContentSizeFitter.FitMode.PreferredSize)
                layoutRoot.sizeDelta = new Vector2(layoutRoot.sizeDelta.x, PreferredHeight(layoutRoot));

            VerticalLayoutGroup group = layoutRoot.GetComponent<VerticalLayoutGroup>();
            // Only vertical groups with childControlHeight place their children here, and
            // childForceExpandHeight, childAlignment and widths are ignored; Unity also lays out
            // horizontal groups and applies those settings.
            if (group && group.enabled && group.childControlHeight)
            {
                List<RectTransform> children = ActiveChildren(layoutRoot);
                float free = layoutRoot.rect.height - group.padding.top - group.padding.bottom
                    - group.spacing * (children.Count - 1) - children.Sum(PreferredHeight);
                float flexible = children.Sum(FlexibleHeight);
                float top = group.padding.top;
                foreach (RectTransform child in children)
                {
                    float height = PreferredHeight(child) + (flexible > 0f && free > 0f ? free * FlexibleHeight(child) / flexible : 0f);
                    child.anchorMin = new Vector2(child.anchorMin.x, 1f);
                    child.anchorMax = new Vector2(child.anchorMax.x, 1f);
                    child.sizeDelta = new Vector2(child.sizeDelta.x, height);
                    child.anchoredPosition = new Vector2(child.anchoredPosition.x, -top - height * (1f - child.pivot.y));
                    top += height + group.spacing;
                }
            }

            foreach (RectTransform child in layoutRoot.OfType<RectTransform>()) ForceRebuildLayoutImmediate(child);
        }

        private static List<RectTransform> ActiveChildren(RectTransform parent) =>
            parent.OfType<RectTransform>().Where(c => c.gameObject.activeSelf).ToList();

        private static float PreferredHeight(RectTransform rect)
        {
            LayoutElement[] elements = rect.gameObject.GetComponents<LayoutElement>();
            // Only LayoutElement components supply sizes here, so a text or image reports no
            // preferred height as it would in Unity, and several elements give their largest value
            // instead of the one with the highest layoutPriority.
            float preferred = elements.Select(e => e.preferredHeight).DefaultIfEmpty(-1f).Max();
            if (preferred < 0f)
            {
                HorizontalOrVerticalLayoutGroup group = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
                List<RectTransform> children = ActiveChildren(rect);
                preferred = !group || children.Count == 0 ? 0f
                    : group is VerticalLayoutGroup
                        ? children.Sum(PreferredHeight) + group.spacing * (children.Count - 1)
                        : children.Max(PreferredHeight);
                if (group) preferred += group.padding.top + group.padding.bottom;
            }
            return Mathf.Max(preferred, elements.Select(e => e.minHeight).DefaultIfEmpty(0f).Max());
        }

        private static float FlexibleHeight(RectTransform rect) =>
            Mathf.Max(0f, rect.gameObject.GetComponents<LayoutElement>().Select(e => e.flexibleHeight).DefaultIfEmpty(0f).Max());

        // The end-of-frame pass: every canvas is laid out, then each scroll view is placed again.
        internal static void RebuildAll()
        {
            foreach (Canvas canvas in Object.FindAll<Canvas>())
            {
                if (canvas.transform is RectTransform root) ForceRebuildLayoutImmediate(root);
            }
            foreach (ScrollRect scroll in Object.FindAll<ScrollRect>()) scroll.verticalNormalizedPosition = scroll.verticalNormalizedPosition;
        }
    }
}
