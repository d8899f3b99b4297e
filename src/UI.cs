/*
 * Static factory helpers that build uGUI objects in code: panels, rows, columns, spacers, labels,
 * input fields and buttons, plus LayoutElement and RectTransform sizing shortcuts. Each builder
 * starts from CreateContainer, which makes a RectTransform child. Layout groups are configured so
 * that parents control their children's size, and LayoutElements give fixed or flexible sizes.
 * Labels are cloned from the game's HUD hover text, so every label-based helper needs Hud.instance
 * to exist. Backgrounds share one lazily created 1x1 white sprite that is tinted per Image.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Tractor;

public static class UI
{
    /// <summary>
    /// Single shared sprite, created on first use through WhiteSprite.
    /// </summary>
    private static Sprite _whiteSprite;

    public static Sprite WhiteSprite
    {
        get
        {
            // Unity's overloaded bool test is also true for a destroyed sprite, so the sprite is
            // rebuilt if it was destroyed.
            if (!_whiteSprite)
            {
                _whiteSprite = CreateWhiteSprite();
            }

            return _whiteSprite;
        }
    }

    /// <summary>
    /// A fixed-size, centre-anchored panel with a dark translucent background and a vertical
    /// layout. It stacks children at full width with 14 px padding and 6 px spacing; the panel does
    /// not grow to fit its content.
    /// </summary>
    public static GameObject CreatePanel(Transform parentTransform, string name, Vector2 size)
    {
        GameObject gameObject = CreateContainer(parentTransform, name);

        RectTransform rectTransform = gameObject.GetComponent<RectTransform>();
        rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
        rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = Vector2.zero;
        rectTransform.sizeDelta = size;

        var background = gameObject.AddComponent<Image>();
        background.sprite = WhiteSprite;
        background.type = Image.Type.Simple;
        background.color = new Color(0.05f, 0.05f, 0.05f, 0.94f);
        background.raycastTarget = true;

        var layout = gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.padding = new RectOffset(14, 14, 14, 14);
        layout.spacing = 6;
        return gameObject;
    }

    public static GameObject CreateContainer(Transform parentTransform, string name)
    {
        var gameObject = new GameObject(name, typeof(RectTransform));
        // Passing false keeps local values rather than world position, which suits UI parented
        // under a canvas.
        gameObject.transform.SetParent(parentTransform, false);
        return gameObject;
    }

    /// <summary>
    /// A horizontal layout row, left-centred, that sizes its children to their preferred widths
    /// without forcing expansion. The row reports the given height as both minimum and preferred to
    /// a parent layout.
    /// </summary>
    public static GameObject CreateRow(Transform parentTransform, string name, float height)
    {
        GameObject gameObject = CreateContainer(parentTransform, name);
        var layout = gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.padding = new RectOffset(2, 2, 2, 2);
        layout.spacing = 6;

        var rowLayout = gameObject.AddComponent<LayoutElement>();
        rowLayout.minHeight = height;
        rowLayout.preferredHeight = height;
        return gameObject;
    }

    /// <summary>
    /// Like CreateRow, but with no padding, 2 px spacing and no height of its own, for packing
    /// small elements such as an icon and a name side by side.
    /// </summary>
    public static GameObject CreateInlineGroup(Transform parentTransform, string name)
    {
        GameObject gameObject = CreateContainer(parentTransform, name);
        var layout = gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.spacing = 2;
        return gameObject;
    }

    /// <summary>
    /// Zero preferred width and flexible width 1, so inside a horizontal group it takes up the
    /// spare space and pushes later siblings to the far end.
    /// </summary>
    public static GameObject CreateSpacer(Transform parentTransform, string name)
    {
        GameObject gameObject = CreateContainer(parentTransform, name);
        var layout = gameObject.AddComponent<LayoutElement>();
        layout.minWidth = 0;
        layout.preferredWidth = 0;
        layout.flexibleWidth = 1;
        return gameObject;
    }

    /// <summary>
    /// A vertical stack whose children fill its width and keep their own heights.
    /// </summary>
    public static GameObject CreateColumn(Transform parentTransform, string name)
    {
        GameObject gameObject = CreateContainer(parentTransform, name);
        var layout = gameObject.AddComponent<VerticalLayoutGroup>();
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.spacing = 4;
        return gameObject;
    }

    public static Image AddBackground(GameObject gameObject, Color color)
    {
        var background = gameObject.AddComponent<Image>();
        background.sprite = WhiteSprite;
        background.type = Image.Type.Simple;
        background.color = color;
        // Makes the object a raycast target, so even a clear background catches pointer clicks
        // over its whole rectangle.
        background.raycastTarget = true;
        return background;
    }

    public static TextMeshProUGUI CreateLabel(Transform parentTransform, string name)
    {
        // Clone the game's own hover label rather than composing a
        // TextMeshProUGUI from scratch, so the game's text styling carries over.
        var label = UnityEngine.Object.Instantiate(Hud.instance.m_hoverName, parentTransform, false);
        label.name = name;
        var uiFontAsset = Style.UiFontAsset;
        // The font is swapped only when the style font asset and its material both exist and
        // differ from the clone's font. Otherwise the cloned font is kept.
        if (uiFontAsset && uiFontAsset.material && label.font != uiFontAsset)
        {
            label.font = uiFontAsset;
            label.fontSharedMaterial = uiFontAsset.material;
        }

        // Everything but the clone's geometry: no demo text, nothing to
        // capture events.
        label.text = string.Empty;
        label.fontSize = Style.FontSize(16f);
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Left;
        label.enableAutoSizing = false;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.richText = false;
        label.raycastTarget = false;
        // Activated explicitly, since the clone could carry over the active state of the HUD
        // object.
        label.gameObject.SetActive(true);

        // Stretched to fill its container, laid out by the parent group.
        RectTransform rectTransform = label.rectTransform;
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.anchoredPosition = Vector2.zero;
        rectTransform.sizeDelta = Vector2.zero;

        return label;
    }

    public static TMP_InputField CreateInputField(
        Transform parentTransform, string placeholderText, float fontSize = 16f)
    {
        // Scaled once up front, so the text, the placeholder and the input's pointSize all share
        // the same scaled size.
        fontSize = Style.FontSize(fontSize);
        GameObject inputObject = CreateContainer(parentTransform, "InputField");
        var background = AddBackground(inputObject, new Color(0, 0, 0, 0.55f));
        background.raycastTarget = true;
        Style.ApplyInput(background);
        // Clips text that scrolls past the field's bounds; the field's own rect also serves as the
        // text viewport.
        inputObject.AddComponent<RectMask2D>();

        TextMeshProUGUI text = CreateLabel(inputObject.transform, "Text");
        text.alignment = TextAlignmentOptions.Left;
        text.fontSize = fontSize;
        text.overflowMode = TextOverflowModes.Ellipsis;
        // 8 px left and right margins keep the text and the placeholder aligned inside the box.
        text.margin = new Vector4(8, 0, 8, 0);

        TextMeshProUGUI placeholder = CreateLabel(inputObject.transform, "Placeholder");
        placeholder.alignment = TextAlignmentOptions.Left;
        placeholder.fontSize = fontSize;
        placeholder.color = new Color(1f, 1f, 1f, 0.4f);
        placeholder.text = placeholderText;
        placeholder.margin = new Vector4(8, 0, 8, 0);

        var input = inputObject.AddComponent<TMP_InputField>();
        input.textViewport = inputObject.GetComponent<RectTransform>();
        input.textComponent = text;
        input.placeholder = placeholder;
        input.fontAsset = text.font;
        input.pointSize = fontSize;
        input.caretWidth = 2;
        input.caretColor = Color.white;
        input.selectionColor = new Color(0.3f, 0.6f, 1f, 0.5f);
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.onFocusSelectAll = false;
        input.richText = false;
        input.targetGraphic = background;

        // Toggling the component off and on runs its OnEnable again, now that the text component,
        // placeholder and viewport are assigned.
        input.enabled = false;
        input.enabled = true;

        return input;
    }

    public static Button CreateButton(Transform parentTransform, string buttonText, float width)
    {
        GameObject gameObject = CreateContainer(parentTransform, "Button");
        // The background is plain white, so its final look comes from Style.ApplyButton.
        AddBackground(gameObject, Color.white);

        var layout = gameObject.AddComponent<LayoutElement>();
        layout.minWidth = width;
        layout.preferredWidth = width;
        layout.minHeight = 28;
        layout.preferredHeight = 28;

        TextMeshProUGUI label = CreateLabel(gameObject.transform, "Label");
        label.text = buttonText;
        label.alignment = TextAlignmentOptions.Center;
        label.fontSize = Style.FontSize(15f);
        label.color = Color.white;

        var button = gameObject.AddComponent<Button>();
        Style.ApplyButton(button);
        return button;
    }

    /// <summary>
    /// Adds a new LayoutElement on every call, and each helper below does the same. The return
    /// value lets callers adjust it further.
    /// </summary>
    public static LayoutElement SetHeight(GameObject gameObject, float height)
    {
        var layout = gameObject.AddComponent<LayoutElement>();
        layout.minHeight = height;
        layout.preferredHeight = height;
        return layout;
    }

    public static LayoutElement SetFlexibleWidth(GameObject gameObject, float width)
    {
        var layout = gameObject.AddComponent<LayoutElement>();
        layout.flexibleWidth = width;
        return layout;
    }

    /// <summary>
    /// With preferred width 0 and flexible 1, siblings set up this way share the free width
    /// equally; two of them each get half.
    /// </summary>
    public static LayoutElement SetHalfWidth(GameObject gameObject)
    {
        var layout = gameObject.AddComponent<LayoutElement>();
        layout.preferredWidth = 0f;
        layout.flexibleWidth = 1f;
        return layout;
    }

    public static void Stretch(RectTransform rectTransform)
    {
        Stretch(rectTransform, Vector4.zero);
    }

    /// <summary>
    /// Padding is read as x = left, y = bottom, z = right, w = top. For example (4, 2, 4, 2) gives
    /// offsetMin (4, 2) and offsetMax (-4, -2), an inset of 4 at the sides and 2 at the top and
    /// bottom.
    /// </summary>
    public static void Stretch(RectTransform rectTransform, Vector4 padding)
    {
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.pivot = new Vector2(0.5f, 0.5f);
        rectTransform.offsetMin = new Vector2(padding.x, padding.y);
        rectTransform.offsetMax = new Vector2(-padding.z, -padding.w);
    }

    private static Sprite CreateWhiteSprite()
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            name = "Tractor.White"
        };
        texture.SetPixel(0, 0, Color.white);
        // Apply uploads the pixel to the GPU, and Sprite.Create then wraps the whole 1x1 texture
        // with a centre pivot.
        texture.Apply();
        var sprite = Sprite.Create(texture, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        sprite.name = "Tractor.White";
        return sprite;
    }
}
