/*
 * Shows a movable in-game editor for the network data of one object: the keys stored on its ZDO
 * and the component fields read through its ZNetView, listed together, filterable, with apply,
 * reset and bulk-copy actions. The UI is built lazily under the HUD root by EnsurePanel, hidden on
 * close, and destroyed by DestroyPanel when theme or font changes so the next Open builds it
 * again. Open stores only the object's id; Refresh resolves it again, reads fields and keys
 * through ZdoEditor, and RebuildRows merges both sorted lists into a pooled set of TractorPanelRow
 * objects. Selecting a row fills the shared value box, which every apply, reset and bulk action
 * reads before reporting in the status label. Update, run once per frame, closes the panel on
 * Escape or game UI and keeps the cursor free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Tractor;

public static class TractorPanel {
  /// <summary>
  /// Both are public. RowSpacing is also the spacing that CreateList gives the list's vertical
  /// layout group, and RowHeight scales with the font setting through Style.FontSize.
  /// </summary>
  public static float RowHeight => Style.FontSize(24f);
  public const float RowSpacing = 2f;

  private const float PanelWidth = 600f;
  private const float PanelHeight = 720f;
  private const float ScrollbarWidth = 16f;
  /// <summary>
  /// OnRadiusInputEndEdit clamps a typed bulk radius into this range before storing it in the
  /// config.
  /// </summary>
  private const float MinBulkRadius = 1f;
  private const float MaxBulkRadius = 256f;

  /// <summary>
  /// These UI references are set by BuildPanel and cleared together by DestroyPanel; most uses test
  /// them with Unity's destroyed-object check first, so a torn-down panel is treated as absent.
  /// </summary>
  private static GameObject _panel;
  private static GameObject _backdrop;
  private static RectTransform _panelRectTransform;
  private static ScrollRect _scrollRect;
  private static RectTransform _rowContent;
  private static TMP_InputField _filterInput;
  private static TMP_InputField _valueInput;
  private static TextMeshProUGUI _titleLabel;
  private static TextMeshProUGUI _infoLabel;
  private static TextMeshProUGUI _selectedLabel;
  private static TextMeshProUGUI _statusLabel;
  private static TMP_InputField _radiusInput;
  private static Button _applyButton;
  private static Button _resetButton;
  private static Button _radiusPrefabButton;
  private static Button _sectorPrefabButton;
  private static Button _radiusComponentButton;
  private static Button _sectorComponentButton;

  /// <summary>
  /// _rows is a pool of visual rows that only grows while the panel lives; _keyRows and _fieldRows
  /// hold the data from the last Refresh and are sorted in place by RebuildRows.
  /// </summary>
  private static readonly List<TractorPanelRow> _rows = [];
  private static List<ZdoKeyRow> _keyRows = [];
  private static List<ZdoFieldRow> _fieldRows = [];

  /// <summary>
  /// Only the object id is kept, so a ZDO that disappears shows up on the next Refresh as "Target
  /// ZDO is gone" rather than as stale data.
  /// </summary>
  private static ZdoTarget _target;
  private static ZdoKeyRow _selectedKey;
  private static ZdoFieldRow _selectedField;
  private static string _filter = string.Empty;
  /// <summary>
  /// -1 never matches a frame count, so WasClosedThisFrame stays false until the first Close.
  /// </summary>
  private static int _closedFrame = -1;
  /// <summary>
  /// Set by OnValueSubmit and consumed by the next Update.
  /// </summary>
  private static bool _refocusValueInput;
  /// <summary>
  /// Negative infinity lets the very first hotkey press pass the cooldown check.
  /// </summary>
  private static float _lastShortcutTime = float.NegativeInfinity;

  private const float ShortcutCooldownSeconds = 0.25f;
  private static readonly Color ScopeTextColor = new(0.85f, 0.85f, 0.85f, 1f);

  /// <summary>
  /// Uses Unity's overloaded bool test, so a destroyed panel counts as closed.
  /// </summary>
  public static bool IsOpen => _panel && _panel.activeSelf;
  /// <summary>
  /// True only during the frame in which Close ran, so a caller can tell a panel that just closed
  /// from one that was never open.
  /// </summary>
  public static bool WasClosedThisFrame => _closedFrame == Time.frameCount;

  // Hotkey: open for the hovered object, or close if already open. A short debounce stops
  // rapid repeated presses from double-toggling.
  public static void ToggleHovered() {
    // Example: a press at 10.00s is accepted, one at 10.20s is ignored (0.20 < 0.25), one at
    // 10.30s is accepted. Ignored presses do not move the timestamp, so repeated presses still
    // toggle at most once every 0.25s.
    if (Time.unscaledTime - _lastShortcutTime < ShortcutCooldownSeconds) return;
    _lastShortcutTime = Time.unscaledTime;
    if (IsOpen) Close();
    else TryOpenHovered();
  }

  // Open the editor for the object under the cursor, falling back to the first object in front of
  // the player when looking at nothing. Returns false when there is no player, game UI is up or
  // no target was found.
  public static bool TryOpenHovered() {
    // Opening is refused when the mod is disabled, there is no local player, or a game menu,
    // inventory, console, map or chat has focus.
    if (!PluginConfig.IsModEnabled.Value || !Player.m_localPlayer || IsGameUiBlocking())
      return false;

    Player player = Player.m_localPlayer;
    GameObject hoverObject = player.GetHoverObject();
    // The hovered collider may sit on a child object, so the ZNetView is searched for up the
    // parent chain.
    ZNetView netView = hoverObject ? hoverObject.GetComponentInParent<ZNetView>() : null;
    bool fellBack = false;

    // The look-ahead fallback runs only with a positive LookRadius; a radius of 0 turns it off,
    // and a missed hover then just returns false.
    if (!netView || !netView.IsValid()) {
      float radius = PluginConfig.LookRadius.Value;
      if (radius > 0f) {
        netView = LookTarget.FindInFront(player, radius);
        // Unity's object-to-bool conversion makes this true only when FindInFront returned a live
        // view.
        fellBack = netView;
      }
    }

    if (!netView || !netView.IsValid()) return false;
    // A real hover target opens with the default hint; only the fallback path explains which
    // object was picked.
    if (!fellBack) return Open(netView);

    ZDO zdo = netView.GetZDO();
    // Example: an object 3.456 units from the player is reported as "3.5m ahead", formatted with
    // the invariant culture so the decimal separator is always a dot.
    float distance = Vector3.Distance(player.transform.position, netView.transform.position);
    return Open(netView, "No hover target. Selected '" + ZdoCatalog.GetName(zdo.GetPrefab()) + "' " + distance.ToString("0.0", CultureInfo.InvariantCulture) + "m ahead.");
  }

  public static bool Open(ZNetView netView, string status = null) {
    ZDO zdo = netView ? netView.GetZDO() : null;
    // Fails when the view has no ZDO or when the panel cannot be built because the HUD is not
    // ready.
    if (zdo is null || !EnsurePanel()) return false;

    _target = new ZdoTarget(zdo.m_uid);
    // Each open starts with an empty filter so the new target shows every row;
    // SetTextWithoutNotify keeps OnFilterChanged from firing and rebuilding the rows before
    // Refresh does.
    _filter = string.Empty;
    if (_filterInput) _filterInput.SetTextWithoutNotify(string.Empty);

    _panel.SetActive(true);
    if (_backdrop) _backdrop.SetActive(true);
    ApplyPanelPosition(SavedPanelPosition);
    Refresh();
    KeepCursorVisible();
    // A caller-supplied status, such as the fallback message, replaces the default hint.
    SetStatus(status ?? "Escape or a click outside closes.");
    return true;
  }

  public static void Close() {
    if (!_panel) return;
    // Commit pending edits on close rather than silently discarding them, as auto-apply does
    // when editing ends.
    if (_valueInput && _valueInput.isFocused && PluginConfig.AutoApply.Value) ApplySelected();
    // A refocus still pending from a submit is dropped so it cannot act after the panel is hidden.
    _refocusValueInput = false;
    _panel.SetActive(false);
    if (_backdrop) _backdrop.SetActive(false);
    // Recorded for WasClosedThisFrame.
    _closedFrame = Time.frameCount;
  }

  public static void Update() {
    if (!IsOpen) return;

    // Escape, losing the local player, or any blocking game UI each close the panel for that
    // frame.
    if (ZInput.GetKeyDown(KeyCode.Escape) || !Player.m_localPlayer || IsGameUiBlocking()) {
      Close();
      return;
    }

    // The refocus from a submit happens here, one Update later, and only if the value box is still
    // interactable, so an apply that left the selection uneditable does not focus a disabled
    // field.
    if (_refocusValueInput) {
      _refocusValueInput = false;
      if (_valueInput.interactable) {
        _valueInput.ActivateInputField();
      }
    }

    // The cursor is unlocked and shown again every frame while the panel is open.
    KeepCursorVisible();
  }

  // Disabling the mod from the config screen or pause menu force-closes the panel.
  public static void HandleModEnabledChanged() {
    // Only disabling acts; enabling the mod does not open the panel.
    if (!PluginConfig.IsModEnabled.Value) Close();
  }

  // Keep the bulk radius box in sync with the configured value (slider / cfg reload).
  public static void HandleBulkRadiusChanged() => SyncRadiusInput();

  // Rebuild so a re-theme / cfg reload visibly applies to the panel.
  public static void HandleThemeChanged() => RebuildPanel();

  /// <summary>
  /// Style's UI font is reset before the rebuild so the new labels are created with the changed
  /// font setting.
  /// </summary>
  public static void HandleFontChanged() { Style.ResetUiFont(); RebuildPanel(); }

  /// <summary>
  /// Close runs first so a focused edit is still committed under auto-apply; the panel is not
  /// reopened here, and the next Open builds it again through EnsurePanel.
  /// </summary>
  private static void RebuildPanel() {
    if (!_panel) return;
    Close();
    DestroyPanel();
  }

  /// <summary>
  /// Does nothing while the panel is not built; BuildPanel and Open apply the saved position
  /// themselves.
  /// </summary>
  public static void ApplyPanelPosition(Vector2 position) {
    if (_panelRectTransform) _panelRectTransform.anchoredPosition = position;
  }

  /// <summary>
  /// A zero vector in the config means no saved position, so the default position is used instead.
  /// </summary>
  private static Vector2 SavedPanelPosition => PluginConfig.PanelPosition.Value == Vector2.zero ? PluginConfig.DefaultPanelPosition : PluginConfig.PanelPosition.Value;

  /// <summary>
  /// A key row shows its value even when it cannot be edited; the box text is set without notify so
  /// no change events fire during selection.
  /// </summary>
  public static void SelectKey(ZdoKeyRow row) {
    _selectedKey = row;
    _selectedField = null;
    UpdateSelectedLabel();
    _valueInput.SetTextWithoutNotify(row.ValueText);
    UpdateEditorState();
    RefreshSelection();

    // Editable keys leave the value selected so one click plus Ctrl+V can paste a quick
    // replacement.
    if (row.CanEdit) {
      _valueInput.ActivateInputField();
      SelectValueText();
    }
  }

  /// <summary>
  /// Fields are always editable, so selecting one always focuses the box with its text selected.
  /// </summary>
  public static void SelectField(ZdoFieldRow row) {
    _selectedKey = null;
    _selectedField = row;
    UpdateSelectedLabel();
    _valueInput.SetTextWithoutNotify(row.ValueText);
    UpdateEditorState();
    RefreshSelection();
    _valueInput.ActivateInputField();
    SelectValueText();
  }

  /// <summary>
  /// Putting the caret at the start and then shift-extending to the end selects the whole value.
  /// </summary>
  private static void SelectValueText() {
    if (!_valueInput) return;
    _valueInput.MoveTextStart(false);
    _valueInput.MoveTextEnd(true);
  }

  /// <summary>
  /// Example labels: "Key: name  (not set)" for a missing key, "Field: name  (override)" for a
  /// field changed from its prefab value.
  /// </summary>
  private static void UpdateSelectedLabel() {
    if (!_selectedLabel) return;
    if (_selectedKey is not null) _selectedLabel.text = "Key: " + _selectedKey.Name + (_selectedKey.IsMissing ? "  (not set)" : string.Empty);
    else if (_selectedField is not null) _selectedLabel.text = "Field: " + _selectedField.Name + (_selectedField.HasOverride ? "  (override)" : "  (prefab value)");
    else _selectedLabel.text = "Select a key or field.";
  }

  /// <summary>
  /// All three objects must be alive; any partial state is wiped and the whole panel is built
  /// again.
  /// </summary>
  private static bool EnsurePanel() {
    if (_panel && _filterInput && _backdrop) return true;
    DestroyPanel();
    // The panel hangs under the HUD root, so it cannot be built before the HUD exists.
    if (!Hud.instance || !Hud.instance.m_rootObject) return false;
    // A build that throws is logged and its half-built objects destroyed, so Open returns false
    // instead of showing a broken panel.
    try { BuildPanel(Hud.instance.m_rootObject.transform); }
    catch (Exception ex) { Tractor.LogError($"Could not build the panel: {ex}"); DestroyPanel(); return false; }
    return true;
  }

  /// <summary>
  /// The order matters: _panelRectTransform must exist before CreateTitleRow hands it to
  /// PanelDragger, and _scrollRect before CreateScrollbar attaches the scrollbar. Everything is
  /// built hidden.
  /// </summary>
  private static void BuildPanel(Transform parentTransform) {
    _rows.Clear();
    // The backdrop is created first, so the panel is a later sibling that draws over it and
    // receives clicks before it.
    CreateBackdrop(parentTransform);

    _panel = UI.CreatePanel(parentTransform, "Tractor.Panel", new Vector2(PanelWidth, PanelHeight));
    _panelRectTransform = _panel.GetComponent<RectTransform>();
    Style.ApplyPanel(_panel.GetComponent<Image>());

    CreateTitleRow();
    CreateToolbarRow();
    CreateInfoLabel();
    CreateList();
    CreateEditor();

    _panel.SetActive(false);
    _backdrop.SetActive(false);
    ApplyPanelPosition(SavedPanelPosition);
  }

  private static void CreateBackdrop(Transform parentTransform) {
    // The backdrop stretches over the whole HUD with alpha 0.01, nearly invisible but still a
    // raycast target, so any click outside the panel hits its Button and closes the panel.
    _backdrop = UI.CreateContainer(parentTransform, "Tractor.Backdrop");
    UI.Stretch(_backdrop.GetComponent<RectTransform>());
    UI.AddBackground(_backdrop, new Color(0f, 0f, 0f, 0.01f)).raycastTarget = true;
    Button button = _backdrop.AddComponent<Button>();
    button.transition = Selectable.Transition.None;
    button.onClick.AddListener(Close);
  }

  /// <summary>
  /// Unity destroys objects at the end of the frame, so every reference is nulled now so that
  /// EnsurePanel and the null checks see no panel at once. The row pool and the selection are
  /// dropped because they belong to the destroyed content.
  /// </summary>
  private static void DestroyPanel() {
    if (_backdrop) UnityEngine.Object.Destroy(_backdrop);
    if (_panel) UnityEngine.Object.Destroy(_panel);
    _panel = null;
    _backdrop = null;
    _panelRectTransform = null;
    _scrollRect = null;
    _rowContent = null;
    _filterInput = null;
    _valueInput = null;
    _titleLabel = null;
    _infoLabel = null;
    _selectedLabel = null;
    _statusLabel = null;
    _radiusInput = null;
    _applyButton = null;
    _resetButton = null;
    _radiusPrefabButton = null;
    _sectorPrefabButton = null;
    _radiusComponentButton = null;
    _sectorComponentButton = null;
    _rows.Clear();
    _keyRows = [];
    _fieldRows = [];
    _selectedKey = null;
    _selectedField = null;
    _refocusValueInput = false;
  }

  private static void CreateTitleRow() {
    // The title row holds the target's prefab name and a Close button, and the PanelDragger on it
    // moves the whole panel when the row is dragged.
    GameObject row = UI.CreateRow(_panel.transform, "Title.Row", Style.FontSize(32f));
    UI.AddBackground(row, new Color(1f, 1f, 1f, 0.06f));
    _titleLabel = UI.CreateLabel(row.transform, "Title");
    _titleLabel.text = "No target";
    _titleLabel.fontSize = Style.FontSize(20f);
    _titleLabel.fontStyle = FontStyles.Bold;
    UI.SetFlexibleWidth(_titleLabel.gameObject, 1f);
    UI.CreateButton(row.transform, "Close", 60f).onClick.AddListener(Close);
    row.AddComponent<PanelDragger>().TargetRectTransform = _panelRectTransform;
  }

  private static void CreateToolbarRow() {
    GameObject row = UI.CreateRow(_panel.transform, "Toolbar.Row", Style.FontSize(30f));
    // Each change to the filter text rebuilds the visible rows from the data already read, without
    // reading the ZDO again.
    _filterInput = UI.CreateInputField(row.transform, "Filter keys and fields...", 16f);
    LayoutElement filterLayout = _filterInput.gameObject.AddComponent<LayoutElement>();
    filterLayout.flexibleWidth = 1f;
    filterLayout.minHeight = 28f;
    filterLayout.preferredHeight = 28f;
    _filterInput.onValueChanged.AddListener(OnFilterChanged);
    // Reload reads the target again from its ZDO, dropping the selection and scrolling to the top.
    UI.CreateButton(row.transform, "Reload", 70f).onClick.AddListener(Reload);
  }

  private static void CreateInfoLabel() {
    _infoLabel = UI.CreateLabel(_panel.transform, "Info");
    _infoLabel.fontSize = Style.FontSize(13f);
    _infoLabel.color = new Color(0.7f, 0.7f, 0.7f, 1f);
    UI.SetHeight(_infoLabel.gameObject, Style.FontSize(20f));
  }

  private static void CreateList() {
    GameObject listObject = UI.CreateContainer(_panel.transform, "List");
    // The list takes whatever height the other rows leave free in the panel.
    listObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
    Image listBackground = UI.AddBackground(listObject, Color.clear);
    // The list background takes no clicks; the viewport background below is the raycast target
    // instead.
    listBackground.raycastTarget = false;
    Style.ApplyList(listBackground);

    // Clamped movement without inertia stops scrolling exactly at the first and last row, with no
    // overshoot or coasting.
    _scrollRect = listObject.AddComponent<ScrollRect>();
    _scrollRect.horizontal = false;
    _scrollRect.vertical = true;
    _scrollRect.movementType = ScrollRect.MovementType.Clamped;
    _scrollRect.inertia = false;

    GameObject viewport = UI.CreateContainer(listObject.transform, "Viewport");
    RectTransform viewportRect = viewport.GetComponent<RectTransform>();
    viewportRect.anchorMin = Vector2.zero;
    viewportRect.anchorMax = Vector2.one;
    viewportRect.pivot = new Vector2(0.5f, 0.5f);
    viewportRect.offsetMin = Vector2.zero;
    // The right edge stops ScrollbarWidth short of the list, leaving a 16-unit strip for the
    // scrollbar.
    viewportRect.offsetMax = new Vector2(-ScrollbarWidth, 0f);
    viewport.AddComponent<RectMask2D>();
    // A nearly transparent raycast target fills the viewport, so wheel and drag input over gaps
    // between rows still reach the ScrollRect and PanelScroll.
    UI.AddBackground(viewport, new Color(0f, 0f, 0f, 0.01f)).raycastTarget = true;
    viewport.AddComponent<PanelScroll>().ScrollRect = _scrollRect;

    GameObject contentObject = UI.CreateContainer(viewport.transform, "Content");
    _rowContent = contentObject.GetComponent<RectTransform>();
    // Anchored and pivoted at the top, the content grows downward as rows are added, and a
    // vertical normalized position of 1 shows its first row.
    _rowContent.anchorMin = new Vector2(0f, 1f);
    _rowContent.anchorMax = new Vector2(1f, 1f);
    _rowContent.pivot = new Vector2(0.5f, 1f);
    _rowContent.anchoredPosition = Vector2.zero;
    _rowContent.sizeDelta = Vector2.zero;

    // Rows are stretched to full width while keeping their own heights, and the size fitter sets
    // the content height to their sum plus spacing; for example 10 rows of height h give 10h + 9 *
    // 2.
    VerticalLayoutGroup contentLayout = contentObject.AddComponent<VerticalLayoutGroup>();
    contentLayout.childControlWidth = true;
    contentLayout.childControlHeight = true;
    contentLayout.childForceExpandWidth = true;
    contentLayout.childForceExpandHeight = false;
    contentLayout.padding = new RectOffset(0, 0, 0, 0);
    contentLayout.spacing = RowSpacing;
    ContentSizeFitter sizeFitter = contentObject.AddComponent<ContentSizeFitter>();
    sizeFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
    sizeFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

    // The viewport and content are assigned only after the scrollbar exists, so the ScrollRect is
    // fully wired at the end.
    CreateScrollbar(listObject.transform);
    _scrollRect.viewport = viewportRect;
    _scrollRect.content = _rowContent;
  }

  // The scrollbar sits in the strip the viewport leaves free at the right edge.
  private static void CreateScrollbar(Transform parentTransform) {
    // The track is pinned to the right edge with a right pivot, 16 units wide and stretched to
    // full height, matching the strip the viewport leaves free.
    GameObject trackObject = UI.CreateContainer(parentTransform, "Scrollbar");
    RectTransform trackRect = trackObject.GetComponent<RectTransform>();
    trackRect.anchorMin = new Vector2(1f, 0f);
    trackRect.anchorMax = new Vector2(1f, 1f);
    trackRect.pivot = new Vector2(1f, 0.5f);
    trackRect.sizeDelta = new Vector2(ScrollbarWidth, 0f);
    trackRect.anchoredPosition = Vector2.zero;
    Style.ApplyScrollbarTrack(UI.AddBackground(trackObject, Color.white));

    Scrollbar scrollbar = trackObject.AddComponent<Scrollbar>();
    // BottomToTop makes a scrollbar value of 1 the top, the same sense as the ScrollRect's
    // normalized position.
    scrollbar.direction = Scrollbar.Direction.BottomToTop;
    scrollbar.transition = Selectable.Transition.ColorTint;
    scrollbar.colors = Style.ScrollbarColors;

    GameObject slidingArea = UI.CreateContainer(trackObject.transform, "Sliding Area");
    // The sliding area is inset by 2 units on each side so the handle sits inside the track.
    UI.Stretch(slidingArea.GetComponent<RectTransform>(), new Vector4(2, 2, 2, 2));

    GameObject handleObject = UI.CreateContainer(slidingArea.transform, "Handle");
    RectTransform handleRect = handleObject.GetComponent<RectTransform>();
    handleRect.anchorMin = Vector2.zero;
    handleRect.anchorMax = Vector2.one;
    handleRect.pivot = new Vector2(0.5f, 0.5f);
    handleRect.sizeDelta = Vector2.zero;
    Image handleImage = UI.AddBackground(handleObject, Color.white);
    Style.ApplyScrollbarHandle(handleImage);

    scrollbar.handleRect = handleRect;
    scrollbar.targetGraphic = handleImage;
    _scrollRect.verticalScrollbar = scrollbar;
    // Permanent visibility keeps the track shown even when all rows fit.
    _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
  }

  private static void CreateEditor() {
    CreateHeaderRow(_panel.transform);
    CreateValueRow(_panel.transform);
    CreateScopeRows(_panel.transform);
  }

  private static void CreateHeaderRow(Transform parentTransform) {
    GameObject row = UI.CreateRow(parentTransform, "Editor.Header", Style.FontSize(24f));
    _selectedLabel = UI.CreateLabel(row.transform, "Selected");
    _selectedLabel.fontSize = Style.FontSize(13f);
    _selectedLabel.color = new Color(0.9f, 0.9f, 0.9f, 1f);
    // The selection label and the status label each take half of the header row.
    UI.SetHalfWidth(_selectedLabel.gameObject);
    _statusLabel = UI.CreateLabel(row.transform, "Status");
    _statusLabel.fontSize = Style.FontSize(13f);
    _statusLabel.alignment = TextAlignmentOptions.MidlineRight;
    UI.SetHalfWidth(_statusLabel.gameObject);
  }

  private static void CreateValueRow(Transform parentTransform) {
    GameObject row = UI.CreateRow(parentTransform, "Editor.Value", Style.FontSize(30f));
    _valueInput = UI.CreateInputField(row.transform, "Select a key or field...", 16f);
    // Focusing the box selects its whole text, so typing replaces the value.
    _valueInput.onFocusSelectAll = true;
    // End of edit applies only under auto-apply; Enter always applies and then schedules a refocus
    // for the next Update.
    _valueInput.onEndEdit.AddListener(OnValueEndEdit);
    _valueInput.onSubmit.AddListener(OnValueSubmit);
    LayoutElement valueLayout = _valueInput.gameObject.AddComponent<LayoutElement>();
    valueLayout.flexibleWidth = 1f;
    valueLayout.minHeight = Style.FontSize(28f);
    valueLayout.preferredHeight = Style.FontSize(28f);
    _applyButton = UI.CreateButton(row.transform, "Apply", 64f);
    _applyButton.onClick.AddListener(ApplySelected);
    _resetButton = UI.CreateButton(row.transform, "Reset", 64f);
    _resetButton.onClick.AddListener(ResetSelected);
  }

  private static void CreateScopeRows(Transform parentTransform) {
    GameObject scopeRow = UI.CreateRow(parentTransform, "Editor.Scope", Style.FontSize(28f));
    HorizontalLayoutGroup scopeLayout = scopeRow.GetComponent<HorizontalLayoutGroup>();
    scopeLayout.spacing = 4f;
    TextMeshProUGUI radiusLabel = UI.CreateLabel(scopeRow.transform, "RadiusTitle");
    radiusLabel.text = "Radius:";
    radiusLabel.fontSize = Style.FontSize(12f);
    radiusLabel.color = ScopeTextColor;
    // The label is as wide as its measured text plus 6, but never narrower than the scaled width
    // of 46; for example a measured width of 40 gives 46.
    float radiusLabelWidth = Mathf.Max(radiusLabel.GetPreferredValues(radiusLabel.text).x + 6f, Style.FontSize(46f));
    radiusLabel.gameObject.AddComponent<LayoutElement>().preferredWidth = radiusLabelWidth;
    // The placeholder shows only while the box is empty; SyncRadiusInput fills in the configured
    // value at the end of this method.
    _radiusInput = UI.CreateInputField(scopeRow.transform, "32", 12f);
    // Both end of edit and Enter run the same parse-and-clamp handler.
    _radiusInput.onEndEdit.AddListener(OnRadiusInputEndEdit);
    _radiusInput.onSubmit.AddListener(OnRadiusInputEndEdit);
    LayoutElement radiusLayout = _radiusInput.gameObject.AddComponent<LayoutElement>();
    radiusLayout.minWidth = 36f; radiusLayout.preferredWidth = 36f; radiusLayout.minHeight = Style.FontSize(20f); radiusLayout.preferredHeight = Style.FontSize(20f);

    UI.CreateSpacer(scopeRow.transform, "PrefabSpacer");
    CreateScopeTitle(scopeRow.transform, "All prefabs in:");
    _radiusPrefabButton = CreateScopeButton(scopeRow.transform, "Radius");
    // The four buttons map onto BulkApply: Radius or Sector scope, matching by prefab or by
    // component.
    _radiusPrefabButton.onClick.AddListener(BulkToRadius);
    _sectorPrefabButton = CreateScopeButton(scopeRow.transform, "Sector");
    _sectorPrefabButton.onClick.AddListener(BulkToSector);

    UI.CreateSpacer(scopeRow.transform, "ComponentSpacer");
    CreateScopeTitle(scopeRow.transform, "All components in:");
    _radiusComponentButton = CreateScopeButton(scopeRow.transform, "Radius");
    _radiusComponentButton.onClick.AddListener(BulkToRadiusComponent);
    _sectorComponentButton = CreateScopeButton(scopeRow.transform, "Sector");
    _sectorComponentButton.onClick.AddListener(BulkToSectorComponent);

    SyncRadiusInput();
  }

  private static void CreateScopeTitle(Transform parentTransform, string text) {
    TextMeshProUGUI label = UI.CreateLabel(parentTransform, text);
    label.text = text;
    label.fontSize = Style.FontSize(12f);
    label.color = ScopeTextColor;
  }

  private static Button CreateScopeButton(Transform parentTransform, string text) {
    Button button = UI.CreateButton(parentTransform, text, 54f);
    // Scope buttons use a smaller label font than the other buttons.
    button.GetComponentInChildren<TextMeshProUGUI>().fontSize = Style.FontSize(12f);
    return button;
  }

  private static void OnRadiusInputEndEdit(string value) {
    // Example: "500" stores 256, "0.4" stores 1, "12.6" stores 12.6 and the box then shows "13";
    // text that does not parse leaves the config as it was.
    if (float.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
      PluginConfig.BulkRadius.Value = Mathf.Clamp(radius, MinBulkRadius, MaxBulkRadius);
    // The box is always rewritten from the config, so rejected or clamped input is replaced by the
    // value actually in use.
    SyncRadiusInput();
  }

  private static void SyncRadiusInput() {
    // Formatted with no decimals, so fractional radii are shown rounded.
    if (_radiusInput) _radiusInput.SetTextWithoutNotify(PluginConfig.BulkRadius.Value.ToString("0", CultureInfo.InvariantCulture));
  }

  private static void OnFilterChanged(string value) {
    // The trimmed text is matched case-insensitively as a substring by MatchesFilter.
    _filter = value.Trim();
    RebuildRows();
  }

  private static void OnValueEndEdit(string value) {
    // With auto-apply off, values are committed only by the Apply button or Enter.
    if (!IsOpen || !PluginConfig.AutoApply.Value) return;
    ApplySelected();
  }

  /// <summary>
  /// Enter applies even when auto-apply is off.
  /// </summary>
  private static void OnValueSubmit(string value) { ApplySelected(); _refocusValueInput = true; }

  private static void Reload() {
    Refresh();
    // When the target is gone, Refresh has already put the error in the status label, so it is not
    // replaced.
    if (_target?.Zdo is not null) SetStatus("Reloaded.");
  }

  // Re-read the whole target from the ZDO. Resetting the scroll snaps the list back to the top;
  // callers that keep the scroll position (after editing a value) pass false.
  private static void Refresh(bool resetScroll = true) {
    // The selection is dropped because the row data it pointed to is replaced below.
    ClearSelection();

    ZDO zdo = _target?.Zdo;
    if (zdo is null) {
      _keyRows = [];
      _fieldRows = [];
      UpdateInfo(null);
      RebuildRows();
      SetStatus("Target ZDO is gone.", true);
      return;
    }

    ZNetView netView = _target.NetView;
    // Fields can only be read through a live ZNetView; without one the list shows keys only.
    _fieldRows = netView && netView.IsValid() ? ZdoEditor.ReadFields(zdo, netView) : [];

    // The hashes of all field rows are collected and passed to ReadKeys together with the ZDO.
    HashSet<int> fieldHashes = new();
    for (int i = 0; i < _fieldRows.Count; i++) fieldHashes.Add(_fieldRows[i].Hash);
    _keyRows = ZdoEditor.ReadKeys(zdo, netView, fieldHashes);

    UpdateInfo(zdo);
    RebuildRows();
    // Resetting the scroll jumps back to the first row; Refresh(false) keeps the current position.
    if (resetScroll)
      ResetScrollPosition();
  }

  // Filter and merge the two sorted lists into display order, reusing the existing rows in order
  // and hiding the ones left over.
  private static void RebuildRows() {
    // Both lists are sorted with the same ranks that CompareDisplay uses, which the merge below
    // relies on to produce one ordered list.
    SortRows();

    int keyCursor = 0, fieldCursor = 0, count = 0;
    // Each pass skips entries that fail the filter in both lists, then takes the smaller head by
    // CompareDisplay, with a key winning a tie, and binds it to the next pooled row.
    while (true) {
      while (keyCursor < _keyRows.Count && !MatchesFilter(_keyRows[keyCursor].Name)) keyCursor++;
      while (fieldCursor < _fieldRows.Count && !MatchesFilter(_fieldRows[fieldCursor].Name)) fieldCursor++;

      bool hasKey = keyCursor < _keyRows.Count, hasField = fieldCursor < _fieldRows.Count;
      if (!hasKey && !hasField) break;

      // Example: with an overridden field (rank 2) and a readable key (rank 3) at the heads, the
      // field is shown first.
      if (hasKey && (!hasField || CompareDisplay(_keyRows[keyCursor], _fieldRows[fieldCursor]) <= 0)) {
        ZdoKeyRow row = _keyRows[keyCursor++];
        TractorPanelRow panelRow = GetRow(count++);
        panelRow.BindKey(row);
        panelRow.SetSelected(row == _selectedKey);
      } else {
        ZdoFieldRow row = _fieldRows[fieldCursor++];
        TractorPanelRow panelRow = GetRow(count++);
        panelRow.BindField(row);
        panelRow.SetSelected(row == _selectedField);
      }
    }

    // Pooled rows past the last bound index are hidden, not destroyed, so a later rebuild can
    // reuse them.
    for (int i = count; i < _rows.Count; i++) _rows[i].Hide();
  }

  private static void SortRows() {
    _keyRows.Sort(CompareKeyRows);
    _fieldRows.Sort(CompareFieldRows);
  }

  // Pinned entries sort first within their kind. Unresolved keys sort after the readable ones.
  private static int GetRank(ZdoKeyRow row) {
    // With the field ranks this yields the display order: 0 pinned keys, 1 pinned fields, 2
    // overridden fields, 3 readable keys, 4 unresolved keys, 5 fields left at the prefab value.
    if (Favorites.IsKey(row.Name)) return 0;
    if (!row.IsUnresolved) return 3;
    return 4;
  }

  private static int GetRank(ZdoFieldRow row) {
    if (Favorites.IsField(row.Name)) return 1;
    // A field that is not pinned ranks 2 when overridden and 5 when it holds the prefab value.
    if (!row.HasOverride) return 5;
    return 2;
  }

  // Interleaved display: pinned, then non-default game values, then the rest. Keys and fields
  // live in separate lists, so merging them needs the same ordering applied across both.
  private static int CompareDisplay(ZdoKeyRow keyRow, ZdoFieldRow fieldRow) {
    // Ranks are compared first; names are compared case-insensitively only when the ranks match.
    int rankKey = GetRank(keyRow), rankField = GetRank(fieldRow);
    if (rankKey != rankField) return rankKey.CompareTo(rankField);
    return string.Compare(keyRow.Name, fieldRow.Name, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Within one kind, rows are ordered by rank, then by name ignoring case, which is the same order
  /// the merge in RebuildRows assumes.
  /// </summary>
  private static int CompareKeyRows(ZdoKeyRow a, ZdoKeyRow b) {
    int rank = GetRank(a).CompareTo(GetRank(b));
    return rank != 0 ? rank : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
  }

  private static int CompareFieldRows(ZdoFieldRow a, ZdoFieldRow b) {
    int rank = GetRank(a).CompareTo(GetRank(b));
    return rank != 0 ? rank : string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
  }

  public static void ToggleFavorite(TractorPanelRow row) {
    if (!IsOpen) return;
    string name;
    bool pinned;
    if (row.KeyRow is not null) {
      name = row.KeyRow.Name;
      // The toggle call returns the new state, true when the name is now pinned.
      pinned = Favorites.ToggleKey(name);
    } else if (row.FieldRow is not null) {
      name = row.FieldRow.Name;
      pinned = Favorites.ToggleField(name);
    } else {
      return;
    }
    // The rows are sorted again at once, so the entry moves into or out of the pinned group and
    // keeps its selection highlight.
    RebuildRows();
    SetStatus((pinned ? "Pinned '" : "Unpinned '") + name + "'.");
  }

  private static TractorPanelRow GetRow(int index) {
    while (_rows.Count <= index) _rows.Add(new TractorPanelRow(_rowContent));
    return _rows[index];
  }

  // An empty filter matches everything.
  private static bool MatchesFilter(string name) => _filter.Length == 0 || name.IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0;

  // Drop any current selection.
  private static void ClearSelection() {
    _selectedKey = null;
    _selectedField = null;
    _refocusValueInput = false;
    UpdateSelectedLabel();
    // The value box is emptied and disabled until a new row is selected.
    if (_valueInput) { _valueInput.SetTextWithoutNotify(string.Empty); _valueInput.interactable = false; }
    UpdateEditorState();
    if (_rows.Count > 0) RefreshSelection();
  }

  private static void RefreshSelection() {
    for (int i = 0; i < _rows.Count; i++) {
      TractorPanelRow row = _rows[i];
      // Matching is by reference to the row data objects, so rows from an earlier Refresh never
      // show as selected.
      row.SetSelected((_selectedKey is not null && row.KeyRow == _selectedKey) || (_selectedField is not null && row.FieldRow == _selectedField));
    }
  }

  /// <summary>
  /// Only visible rows are refreshed; hidden pooled rows still hold old bindings and are rebound on
  /// the next RebuildRows.
  /// </summary>
  private static void RefreshRowValues() {
    for (int i = 0; i < _rows.Count; i++)
      if (_rows[i].Row.activeSelf) _rows[i].RefreshValue();
    // The info line counts the keys not set and the overrides, and the selected label tells
    // whether the selection is set or overridden; an apply, reset or bulk copy changes both.
    UpdateInfo(_target.Zdo);
    UpdateSelectedLabel();
  }

  // Component-wide bulk apply is only offered for fields.
  private static void UpdateEditorState() {
    // Keys are editable when CanEdit and resettable when CanRemove; a selected field is always
    // both, and with no selection everything is disabled.
    bool hasEditable = _selectedKey is not null ? _selectedKey.CanEdit : _selectedField is not null;
    bool canReset = _selectedKey is not null ? _selectedKey.CanRemove : _selectedField is not null;
    bool canMatchComponent = _selectedField is not null;
    if (_applyButton) _applyButton.interactable = hasEditable;
    if (_resetButton) _resetButton.interactable = canReset;
    if (_radiusPrefabButton) _radiusPrefabButton.interactable = hasEditable;
    if (_sectorPrefabButton) _sectorPrefabButton.interactable = hasEditable;
    // The component-wide bulk buttons need an editable field; for keys they stay disabled.
    if (_radiusComponentButton) _radiusComponentButton.interactable = hasEditable && canMatchComponent;
    if (_sectorComponentButton) _sectorComponentButton.interactable = hasEditable && canMatchComponent;
    if (_valueInput) _valueInput.interactable = hasEditable;
  }

  // Apply targets the currently selected key or field; if neither is selected, prompt the user to pick one.
  private static void ApplySelected() {
    if (_selectedKey is not null) ApplyKey();
    else if (_selectedField is not null) ApplyField();
    else SetStatus("Select a key or field first.", true);
  }

  private static void ApplyKey() {
    ZdoKeyRow row = _selectedKey;
    string text = _valueInput.text;
    bool creatingKey = row.IsMissing;
    // Computed before applying because the row's ValueText changes afterwards; example: the text
    // "abc" for a non-bool int key does not parse as an integer, so it is reported as stored as a
    // hash.
    bool storedAsHash = IsHashedKeyText(row, text);
    // Unchanged text is not written again, except for a missing key, where applying creates it.
    if (!creatingKey && text == row.ValueText) return;

    // On failure the error is shown and the box keeps the typed text so it can be corrected.
    if (!ZdoEditor.TryApplyKey(_target, row, text, out string error)) { SetStatus(error, true); return; }

    // The box is rewritten with the row's value after the apply, for example showing the hash
    // number in place of the typed text.
    _valueInput.SetTextWithoutNotify(row.ValueText);
    RefreshRowValues();
    UpdateEditorState();
    SetStatus(creatingKey ? "Added '" + row.Name + "'." : storedAsHash ? "Applied '" + row.Name + "' as stable hash " + row.ValueText + "." : "Applied '" + row.Name + "'.");
  }

  // Non-numeric text for an int key is stored as its stable hash.
  private static bool IsHashedKeyText(ZdoKeyRow row, string text) => row.Type == ZdoKeyType.Int && !row.IsBool && !int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out _);

  private static void ApplyField() {
    ZdoFieldRow row = _selectedField;
    string text = _valueInput.text;
    // Text equal to the current value causes no write and no status change.
    if (text == row.ValueText) return;

    if (!ZdoEditor.TryApplyField(_target, row, text, out string error)) { SetStatus(error, true); return; }

    // After applying, the box shows the field's value as the row now reports it.
    _valueInput.SetTextWithoutNotify(row.ValueText);
    RefreshRowValues();
    SetStatus("Applied '" + row.Name + "'.");
  }

  private static void ResetSelected() {
    if (_selectedKey is not null) ResetKey();
    else if (_selectedField is not null) ResetField();
    else SetStatus("Select a key or field first.", true);
  }

  private static void ResetKey() {
    ZdoKeyRow row = _selectedKey;
    // A row that cannot be removed either is not set or is a connection; IsMissing chooses the
    // message.
    if (!row.CanRemove) { SetStatus(row.IsMissing ? "'" + row.Name + "' is not set." : "Connections are read-only.", true); return; }

    if (!ZdoEditor.TryRemoveKey(_target, row, out string error)) { SetStatus(error, true); return; }

    // Removing a key changes the key list and counts, so everything is read again, keeping the
    // scroll position; this also clears the selection.
    Refresh(false);
    SetStatus("Removed '" + row.Name + "'.");
  }

  // Fields reset to the prefab value.
  private static void ResetField() {
    ZdoFieldRow row = _selectedField;
    // Resetting a field keeps the selection and only refreshes the shown values and counts.
    if (!ZdoEditor.TryResetField(_target, row, out string error)) { SetStatus(error, true); return; }

    _valueInput.SetTextWithoutNotify(row.ValueText);
    RefreshRowValues();
    SetStatus("Reset '" + row.Name + "' to the prefab value.");
  }

  private static void BulkToRadius() => BulkApply(zoneOnly: false, matchComponent: false);
  private static void BulkToSector() => BulkApply(zoneOnly: true, matchComponent: false);
  private static void BulkToRadiusComponent() => BulkApply(zoneOnly: false, matchComponent: true);
  private static void BulkToSectorComponent() => BulkApply(zoneOnly: true, matchComponent: true);

  private static void BulkApply(bool zoneOnly, bool matchComponent) {
    string text = _valueInput.text;
    // Example: with a bulk radius of 32 the scope reads "32m"; a sector scope reads "this sector".
    string scope = zoneOnly ? "this sector" : PluginConfig.BulkRadius.Value.ToString("0", CultureInfo.InvariantCulture) + "m";

    if (_selectedKey is not null) {
      // For keys matchComponent is not passed on, so key bulk copies always report a same-prefab
      // match.
      int applied = ZdoEditor.BulkApplyKey(_target, _selectedKey, text, zoneOnly, out int candidates, out string bulkError);
      // Rows and the box are refreshed only when the bulk call returned no error.
      if (bulkError is null) {
        _valueInput.SetTextWithoutNotify(_selectedKey.ValueText);
        RefreshRowValues();
        UpdateEditorState();
      }
      ReportBulk(applied, candidates, bulkError, scope, "same-prefab");
    } else if (_selectedField is not null) {
      int applied = ZdoEditor.BulkApplyField(_target, _selectedField, text, zoneOnly, matchComponent, out int candidates, out string bulkError);
      if (bulkError is null) {
        _valueInput.SetTextWithoutNotify(_selectedField.ValueText);
        RefreshRowValues();
      }
      ReportBulk(applied, candidates, bulkError, scope, matchComponent ? "same-component" : "same-prefab");
    } else {
      SetStatus("Select a key or field first.", true);
    }
  }

  private static void ReportBulk(int applied, int candidates, string error, string scope, string match) {
    if (error is not null) { SetStatus(error, true); return; }
    // Zero candidates is shown as an error; otherwise the count reads like "Applied to 3/5
    // same-prefab objects in 32m."
    if (candidates == 0) { SetStatus("No " + match + " objects in " + scope + ".", true); return; }
    SetStatus($"Applied to {applied}/{candidates} {match} objects in {scope}.");
  }

  private static void UpdateInfo(ZDO zdo) {
    if (!_titleLabel || !_infoLabel) return;
    // With no target the title and counts fall back to placeholders.
    if (zdo is null) { _titleLabel.text = "No target"; _infoLabel.text = "0 keys  |  0 fields"; return; }

    int missingCount = 0;
    for (int i = 0; i < _keyRows.Count; i++) if (_keyRows[i].IsMissing) missingCount++;

    int overrideCount = 0;
    for (int i = 0; i < _fieldRows.Count; i++) if (_fieldRows[i].HasOverride) overrideCount++;

    _titleLabel.text = ZdoCatalog.GetName(zdo.GetPrefab());
    // Example: "12 keys (2 not set)  |  8 fields  |  3 overrides  |  " followed by the ZDO id; the
    // not-set part is left out when the count is 0.
    _infoLabel.text = $"{_keyRows.Count} keys" + (missingCount > 0 ? $" ({missingCount} not set)" : string.Empty) + $"  |  {_fieldRows.Count} fields  |  {overrideCount} overrides  |  {zdo.m_uid}";
  }

  private static void ResetScrollPosition() {
    if (!_scrollRect || !_rowContent) return;
    // The layout is rebuilt first so the ScrollRect sees the new content height; position 1 is the
    // top of the list.
    LayoutRebuilder.ForceRebuildLayoutImmediate(_rowContent);
    _scrollRect.verticalNormalizedPosition = 1f;
  }

  private static void SetStatus(string message, bool isError = false) {
    if (!_statusLabel) return;
    _statusLabel.text = message;
    // Errors are shown in a light red, other messages in a light green.
    _statusLabel.color = isError ? new Color(1f, 0.45f, 0.45f, 1f) : new Color(0.75f, 0.9f, 0.75f, 1f);
  }

  // True while a game menu, the inventory, console, text input, map or chat is in use.
  private static bool IsGameUiBlocking() => Menu.IsActive() || InventoryGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || Chat.instance && Chat.instance.HasFocus();

  public static void KeepCursorVisible() {
    // The cursor is unlocked and shown so the panel can be used with the mouse.
    ZCursor.LockState = CursorLockMode.None;
    ZCursor.Show();
  }
}
