/*
 * Builds and drives one reusable row of the navigator list, which shows either a ZDO key or a
 * field with a favorite star, an icon, a name, a value and a type column. The constructor lays out
 * the widgets once, and BindKey or BindField then points the row at a data item and repaints it
 * through RefreshValue. Hide parks an unused row. Hover and selection state are kept here and
 * folded into one background tint. Clicks on the row or on the star are forwarded to TractorPanel
 * with the bound item or with this row.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tractor;

public sealed class TractorPanelRow
{
    /// <summary>
    /// Fully transparent, so an idle row shows the panel behind it; hover and selection only raise
    /// the alpha of the same white.
    /// </summary>
    private static readonly Color NormalColor = new Color(1f, 1f, 1f, 0);
    private static readonly Color HoveredColor = new Color(1f, 1f, 1f, 0.08f);
    private static readonly Color SelectedColor = new Color(1f, 1f, 1f, 0.20f);
    private static readonly Color KeyNameColor = new Color(1f, 1f, 1f, 1f);
    private static readonly Color FieldNameColor = new Color(0.85f, 0.85f, 0.85f, 1f);
    private static readonly Color OverrideNameColor = new Color(1f, 0.9f, 0.5f, 1f);
    private static readonly Color ValueColor = new Color(0.9f, 0.9f, 0.7f, 1f);
    private static readonly Color ReadOnlyColor = new Color(0.65f, 0.65f, 0.65f, 1f);
    private static readonly Color TypeColor = new Color(0.68f, 0.70f, 0.74f, 1f);
    private static readonly Color KeyIconColor = new Color(1f, 0.9f, 0.5f, 1f);

    /// <summary>
    /// Kept separately so a row can be both hovered and selected; UpdateBackground decides which
    /// tint wins.
    /// </summary>
    private bool _isSelected;
    private bool _isHovered;

    public GameObject Row { get; }
    public Image Background { get; }
    public Button Button { get; }
    public Button FavoriteButton { get; }
    public TextMeshProUGUI FavoriteLabel { get; }
    public TextMeshProUGUI IconLabel { get; }
    public TextMeshProUGUI NameLabel { get; }
    public TextMeshProUGUI ValueLabel { get; }
    public TextMeshProUGUI TypeLabel { get; }
    /// <summary>
    /// At most one of KeyRow and FieldRow is non-null: each Bind method sets one and clears the
    /// other, and Hide clears both.
    /// </summary>
    public ZdoKeyRow KeyRow { get; private set; }
    public ZdoFieldRow FieldRow { get; private set; }

    public TractorPanelRow(Transform parentTransform)
    {
        Row = UI.CreateRow(parentTransform, "Row", TractorPanel.RowHeight);
        Background = UI.AddBackground(Row, NormalColor);
        Button = Row.AddComponent<Button>();
        // No built-in tint transition, because the Background colour is driven by UpdateBackground
        // and a Selectable transition would fight it.
        Button.transition = Selectable.Transition.None;
        Button.onClick.AddListener(OnClick);
        // Gives the pointer component a back-reference to this row, so it can report pointer
        // events for this row.
        Row.AddComponent<PanelRowPointer>().Row = this;

        // Favorite toggle with a dedicated raycast target, so clicking the
        // star does not also submit the exact row selection.
        var favoriteHost = UI.CreateContainer(Row.transform, "Favorite");
        var favoriteElement = favoriteHost.AddComponent<LayoutElement>();
        favoriteElement.minWidth = 20;
        favoriteElement.preferredWidth = 20;
        favoriteElement.minHeight = 20;
        favoriteElement.preferredHeight = 20;
        var favoriteBackground = UI.AddBackground(favoriteHost, Color.clear);
        FavoriteButton = favoriteHost.AddComponent<Button>();
        FavoriteButton.targetGraphic = favoriteBackground;
        FavoriteButton.transition = Selectable.Transition.None;
        FavoriteButton.onClick.AddListener(OnFavoriteClick);
        FavoriteLabel = UI.CreateLabel(favoriteHost.transform, "Star");
        FavoriteLabel.fontSize = Style.FontSize(18f);
        FavoriteLabel.alignment = TextAlignmentOptions.Center;
        FavoriteLabel.overflowMode = TextOverflowModes.Overflow;

        // The name group takes the flexible width, so it absorbs whatever the fixed 20-wide star,
        // 150-wide value and 68-wide type columns leave over.
        var nameGroup = UI.CreateInlineGroup(Row.transform, "NameGroup");
        UI.SetFlexibleWidth(nameGroup, 1f);
        IconLabel = UI.CreateLabel(nameGroup.transform, "Icon");
        IconLabel.fontSize = Style.FontSize(14f);
        IconLabel.alignment = TextAlignmentOptions.Left;
        IconLabel.overflowMode = TextOverflowModes.Overflow;
        IconLabel.color = KeyIconColor;
        NameLabel = UI.CreateLabel(nameGroup.transform, "Name");
        NameLabel.fontSize = Style.FontSize(14f);
        NameLabel.color = KeyNameColor;
        UI.SetFlexibleWidth(NameLabel.gameObject, 1f);

        ValueLabel = UI.CreateLabel(Row.transform, "Value");
        ValueLabel.fontSize = Style.FontSize(14f);
        ValueLabel.alignment = TextAlignmentOptions.Right;
        ValueLabel.color = ValueColor;
        var valueLayout = ValueLabel.gameObject.AddComponent<LayoutElement>();
        valueLayout.minWidth = 150;
        valueLayout.preferredWidth = 150;

        TypeLabel = UI.CreateLabel(Row.transform, "Type");
        TypeLabel.fontSize = Style.FontSize(13f);
        TypeLabel.color = TypeColor;
        var typeLayout = TypeLabel.gameObject.AddComponent<LayoutElement>();
        typeLayout.minWidth = 68;
        typeLayout.preferredWidth = 68;

        UpdateBackground();
    }

    /// <summary>
    /// Reuses this pooled row for a key, reactivating it and reading the favorite flag by name
    /// before painting the texts.
    /// </summary>
    public void BindKey(ZdoKeyRow row)
    {
        KeyRow = row;
        FieldRow = null;
        Row.SetActive(true);
        Style.ApplyFavorite(FavoriteLabel, Favorites.IsKey(row.Name));
        RefreshValue();
    }

    public void BindField(ZdoFieldRow row)
    {
        KeyRow = null;
        FieldRow = row;
        Row.SetActive(true);
        Style.ApplyFavorite(FavoriteLabel, Favorites.IsField(row.Name));
        RefreshValue();
    }

    /// <summary>
    /// Clears hover so a recycled row does not come back tinted. Selection is left alone, so the
    /// caller is expected to reset it through SetSelected.
    /// </summary>
    public void Hide()
    {
        KeyRow = null;
        FieldRow = null;
        _isHovered = false;
        Row.SetActive(false);
    }

    /// <summary>
    /// Repaints all labels from the bound item. With nothing bound it does nothing, so the labels
    /// keep their last text.
    /// </summary>
    public void RefreshValue()
    {
        if (KeyRow != null)
        {
            IconLabel.text = Style.GetKeyGlyph(IconLabel);
            NameLabel.text = KeyRow.Name;
            NameLabel.fontStyle = FontStyles.Normal;
            // Read-only keys dim both the name and the value to the same grey. A missing key shows
            // "(not set)" in place of its value text.
            NameLabel.color = KeyRow.CanEdit ? KeyNameColor : ReadOnlyColor;
            ValueLabel.text = KeyRow.IsMissing ? "(not set)" : KeyRow.ValueText;
            ValueLabel.color = KeyRow.CanEdit ? ValueColor : ReadOnlyColor;
            TypeLabel.text = KeyRow.TypeText;
        }
        else if (FieldRow != null)
        {
            IconLabel.text = string.Empty;
            NameLabel.text = FieldRow.Name;
            // Fields with an override are drawn in bold with the warm highlight colour, so they
            // stand out from plain fields.
            NameLabel.fontStyle = FieldRow.HasOverride ? FontStyles.Bold : FontStyles.Normal;
            NameLabel.color = FieldRow.HasOverride ? OverrideNameColor : FieldNameColor;
            ValueLabel.text = FieldRow.ValueText;
            ValueLabel.color = ValueColor;
            TypeLabel.text = FieldRow.TypeText;
        }
    }

    public void SetSelected(bool isSelected)
    {
        _isSelected = isSelected;
        UpdateBackground();
    }

    public void SetHovered(bool isHovered)
    {
        _isHovered = isHovered;
        UpdateBackground();
    }

    /// <summary>
    /// Selection takes precedence over hover: a selected row keeps the 0.20 alpha tint even while
    /// hovered, and the 0.08 tint appears only when it is not selected.
    /// </summary>
    private void UpdateBackground() =>
        Background.color = _isSelected ? SelectedColor : _isHovered ? HoveredColor : NormalColor;

    /// <summary>
    /// Routes the click according to which item is bound. A hidden row with nothing bound ignores
    /// it.
    /// </summary>
    private void OnClick()
    {
        if (KeyRow != null)
        {
            TractorPanel.SelectKey(KeyRow);
        }
        else if (FieldRow != null)
        {
            TractorPanel.SelectField(FieldRow);
        }
    }

    private void OnFavoriteClick() => TractorPanel.ToggleFavorite(this);
}
