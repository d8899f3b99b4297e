// The mod loader's and the player's part: loads the plug-in through the loader, turns typed
// commands into keys, clicks and typing, runs one game frame a command and prints the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public class Host
{
    /// <summary>
    /// Must equal the GUID in the plug-in's BepInPlugin attribute. Config looks the plug-in up in
    /// Chainloader.PluginInfos with it and throws KeyNotFoundException if no plug-in with this GUID
    /// was loaded.
    /// </summary>
    public const string PluginGuid = "brabeto.valheim.tractor";
    /// <summary>
    /// The order must match the order of the panel's TMP_InputField children. Type picks a box by
    /// its index in this array, and Screen pairs boxes with these names by position, so "radius"
    /// means the third box.
    /// </summary>
    private static readonly string[] BoxNames = { "filter", "value", "radius" };

    public readonly World World;
    /// <summary>
    /// Input buffers for one frame. Apply fills them, RunFrame hands them to ZInput.SetFrame and
    /// then clears them, so a key or button counts for exactly one frame.
    /// </summary>
    private readonly List<KeyCode> _pressed = new List<KeyCode>();
    private readonly List<KeyCode> _held = new List<KeyCode>();
    private readonly List<int> _buttons = new List<int>();
    private float _wheel;
    /// <summary>
    /// The row that last got a pointer-enter event. It stays pointed across commands until
    /// "unpoint" or the next "point" sends it pointer-exit.
    /// </summary>
    private GameObject _pointed;

    public Host(string configPath)
    {
        // Set before the plug-in loads, because the BaseUnityPlugin constructor builds the .cfg
        // path from Paths.ConfigPath.
        Paths.ConfigPath = Path.GetFullPath(configPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        World = new World();
        // Tractor.dll is loaded from the program's own folder, not the working directory. The
        // World is built first, so the HUD and game objects exist when the plug-in starts.
        Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Tractor.dll")));
    }

    public static ConfigFile Config => Chainloader.PluginInfos[PluginGuid].Config;

    /// <summary>
    /// Looked up again on every access. It is null once the panel object is gone or inactive, so
    /// callers use ?. or a Unity bool check.
    /// </summary>
    private GameObject Panel => ShownOnHud("Tractor.Panel");

    /// <summary>
    /// Only direct children of the HUD root are searched, and activeSelf ignores whether a parent
    /// is active.
    /// </summary>
    private static GameObject ShownOnHud(string name) => Hud.instance.m_rootObject.transform.Cast<Transform>()
        .Select(t => t.gameObject).FirstOrDefault(o => o.name == name && o.activeSelf);

    // Runs one command and its frame, and returns the screen.
    public string Run(string line)
    {
        // Splits into at most two words, so "set Tractor Radius 12" gives command "set" and rest
        // "Tractor Radius 12". A blank line gives command "", which only runs a frame.
        string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string command = words.Length > 0 ? words[0] : string.Empty;
        string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
        // The command runs before the frame, so the keys, clicks and wheel it buffers are read in
        // that same frame.
        string note = Apply(command, rest);
        RunFrame();
        // A message such as "no row foo" is printed as "> no row foo" above the screen. Null means
        // the command succeeded silently.
        return (note != null ? "> " + note + "\n" : string.Empty) + Screen();
    }

    private string Apply(string command, string rest)
    {
        // For these three commands a named object must exist, so the Find calls below do not
        // throw. An empty rest passes this check, and hover and face treat it as "clear".
        if (command is "hover" or "face" or "destroy" && rest.Length > 0 && !World.Objects.ContainsKey(rest)) return "no object " + rest;
        switch (command)
        {
            case "": return null;
            case "hover":
                // An empty name clears the crosshair target.
                World.Player.m_crosshairObject = rest.Length == 0 ? null : Find(rest);
                return null;
            case "face":
                // An empty name makes the player look straight up. Otherwise the direction is a
                // unit vector from the eye to the object's position.
                World.Player.m_lookDir = rest.Length == 0 ? Vector3.up : (Find(rest).transform.position - World.Player.m_eye.position).normalized;
                return null;
            case "key":
                foreach (string key in rest.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    _pressed.Add((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
                return null;
            case "shift-rightclick":
                // Shift is held and mouse button 1, the right button, goes down in the same frame.
                _held.Add(KeyCode.LeftShift);
                _buttons.Add(1);
                return null;
            case "click":
                return Click(rest);
            case "clickout":
                return Press(ShownOnHud("Tractor.Backdrop")?.GetComponent<Button>());
            case "row":
                return Press(FindRow(rest)?.GetComponent<Button>());
            case "star":
                // GetComponentsInChildren lists the row's own Button first, so Skip(1) takes the
                // next Button under the row.
                return Press(FindRow(rest)?.GetComponentsInChildren<Button>().Skip(1).FirstOrDefault());
            case "point":
                // The previous row gets pointer-exit before the new one gets pointer-enter. If no
                // row matches, _pointed ends up null.
                Unpoint();
                _pointed = FindRow(rest);
                foreach (IPointerEnterHandler handler in _pointed?.GetComponents<IPointerEnterHandler>() ?? new IPointerEnterHandler[0])
                    handler.OnPointerEnter(new PointerEventData());
                return _pointed ? null : "no row " + rest;
            case "unpoint":
                Unpoint();
                return null;
            case "type":
                return Type(rest);
            case "enter":
                // Submitting invokes onSubmit with the box's current text and then drops focus, as
                // a Return press would.
                TMP_InputField focused = Boxes().FirstOrDefault(b => b.isFocused);
                if (!focused) return "no box has focus";
                focused.onSubmit.Invoke(focused.text);
                focused.DeactivateInputField();
                return null;
            case "blur":
                Blur();
                return null;
            case "scroll":
                // _wheel stays set through this command's frame so ZInput reports it. The scroll
                // view also gets one unit step per whole unit: "scroll -2.7" gives (int)-2, so two
                // events with scrollDelta y of -1. Text that is not a number throws.
                _wheel = float.Parse(rest, CultureInfo.InvariantCulture);
                IScrollHandler scroll = Panel?.GetComponentInChildren<IScrollHandler>();
                for (int i = 0; scroll != null && i < Math.Abs((int)_wheel); i++)
                    scroll.OnScroll(new PointerEventData { scrollDelta = new Vector2(0f, Math.Sign(_wheel)) });
                return null;
            case "drag":
                return Drag(rest);
            case "set":
                // Splits into three parts, so the value may contain spaces. The reply shows the
                // value read back after setting, so text that fails to parse shows the old value
                // unchanged.
                string[] parts = rest.Split(' ', 3);
                ConfigEntryBase entry = parts.Length == 3 ? Config[parts[0], parts[1]] : null;
                if (entry == null) return "no setting " + rest;
                entry.SetSerializedValue(parts[2]);
                return parts[0] + "." + parts[1] + " = " + entry.GetSerializedValue();
            case "show":
                return Show(rest);
            case "destroy":
                // Only the GameObject and its Objects entry go. Zdos keeps the name, so "show"
                // still finds it and reports from ZDOMan whether the ZDO still exists.
                World.Scene.Destroy(Find(rest));
                World.Objects.Remove(rest);
                return null;
            default:
                return "unknown command " + command;
        }
    }

    /// <summary>
    /// Throws rather than returning null. Apply checks names first for the commands that use this.
    /// </summary>
    private GameObject Find(string name) =>
        World.Objects.TryGetValue(name, out GameObject found) ? found : throw new ArgumentException("no object " + name);

    private void RunFrame()
    {
        // Each frame advances unscaled time by a fixed half second, so time-based checks see
        // predictable gaps.
        Time.frameCount++;
        Time.unscaledTime += 0.5f;
        // The buffered input is installed before any Update, so every component below reads the
        // same keys, buttons and wheel.
        ZInput.SetFrame(_pressed, _held, _buttons, _wheel);
        World.Player.Update();
        World.Player.GetComponent<PlayerController>().FixedUpdate();
        GameCamera.instance.UpdateMouseCapture();
        GameCamera.instance.UpdateFreeFly();
        Chat.instance.Update();
        GameCamera.instance.GetComponent<Console>().Update();
        GameCamera.instance.GetComponent<Menu>().Update();
        GameCamera.instance.GetComponent<InventoryGui>().Update();
        GameCamera.instance.GetComponent<Minimap>().Update();
        // Layout is forced here so Screen reads up-to-date rect sizes and positions.
        Canvas.ForceUpdateCanvases();
        // Clearing after the frame keeps a key from repeating into the next command.
        _pressed.Clear();
        _held.Clear();
        _buttons.Clear();
        _wheel = 0f;
    }

    // A click moves the focus off the box that has it, then presses the button.
    private string Press(Button button)
    {
        // Focus leaves the input boxes even when the press is then refused because the button is
        // not interactable.
        if (!button || !button.gameObject.activeInHierarchy) return "nothing to click there";
        Blur();
        if (!button.interactable) return "the button can't be clicked";
        button.onClick.Invoke();
        return null;
    }

    private static void Blur()
    {
        foreach (TMP_InputField box in Resources.FindObjectsOfTypeAll<TMP_InputField>()) box.DeactivateInputField();
    }

    private string Click(string rest)
    {
        // "Apply 2" means the second button labelled "Apply". If the last word is not a number,
        // the whole text is the label and the first match is used. "X 0" also gives the first,
        // because Skip with a negative count skips nothing.
        int space = rest.LastIndexOf(' ');
        string label = rest;
        if (space < 0 || !int.TryParse(rest.Substring(space + 1), out int nth)) nth = 1;
        else label = rest.Substring(0, space);
        // Only buttons whose object is named "Button" are counted, in hierarchy order.
        Button button = Buttons().Where(b => LabelOf(b) == label).Skip(nth - 1).FirstOrDefault();
        return button ? Press(button) : "no button " + rest;
    }

    private string Type(string rest)
    {
        string[] parts = rest.Split(' ', 2);
        // "type radius 5" gives index 2, so the third box gets "5". With no text part, the box is
        // emptied.
        int index = Array.IndexOf(BoxNames, parts[0]);
        TMP_InputField box = index >= 0 ? Boxes().ElementAtOrDefault(index) : null;
        if (!box) return "no box " + parts[0];
        if (!box.interactable) return "the box can't be clicked";
        // The box is focused before its text is set, so it reports isFocused for "enter" and for
        // the screen.
        box.ActivateInputField();
        box.text = parts.Length > 1 ? parts[1] : string.Empty;
        return null;
    }

    private string Drag(string rest)
    {
        // "drag 10 -5" moves by 10 on x and -5 on y. Fewer than two numbers, or text that is not a
        // number, throws.
        string[] parts = rest.Split(' ');
        var delta = new Vector2(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
        // The panel's first child acts as the title bar. One command sends begin, one drag with
        // the whole delta, and end.
        GameObject title = Panel?.transform.GetChild(0).gameObject;
        if (!title) return "no panel";
        foreach (IBeginDragHandler h in title.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(new PointerEventData());
        foreach (IDragHandler h in title.GetComponents<IDragHandler>()) h.OnDrag(new PointerEventData { delta = delta });
        foreach (IEndDragHandler h in title.GetComponents<IEndDragHandler>()) h.OnEndDrag(new PointerEventData());
        return null;
    }

    private void Unpoint()
    {
        // The Unity bool check skips a row that has been destroyed.
        if (_pointed)
            foreach (IPointerExitHandler handler in _pointed.GetComponents<IPointerExitHandler>()) handler.OnPointerExit(new PointerEventData());
        _pointed = null;
    }

    private IEnumerable<TMP_InputField> Boxes() => Panel ? Panel.GetComponentsInChildren<TMP_InputField>() : Enumerable.Empty<TMP_InputField>();

    private IEnumerable<Button> Buttons() => Panel ? Panel.GetComponentsInChildren<Button>().Where(b => b.name == "Button") : Enumerable.Empty<Button>();

    private static string LabelOf(Button button) => button.GetComponentInChildren<TextMeshProUGUI>()?.text;

    private static TextMeshProUGUI Label(GameObject root, string name) =>
        root.GetComponentsInChildren<TextMeshProUGUI>().FirstOrDefault(l => l.name == name);

    /// <summary>
    /// A row is matched by the text of its "Name" label. The first active row with that text wins.
    /// </summary>
    private GameObject FindRow(string name) => Rows().FirstOrDefault(r => Label(r, "Name")?.text == name);

    private IEnumerable<GameObject> Rows()
    {
        RectTransform content = Panel?.GetComponentInChildren<ScrollRect>()?.content;
        // Only active rows are listed, in sibling order under the scroll content.
        return content ? content.Cast<Transform>().Select(t => t.gameObject).Where(o => o.activeSelf) : Enumerable.Empty<GameObject>();
    }

    // What looking at the object tells: its ZDO's values and its components' live fields.
    private string Show(string name)
    {
        // Zdos also holds objects placed without being loaded, so they can be shown even though
        // they have no GameObject.
        if (!World.Zdos.TryGetValue(name, out ZDO zdo)) return "no object " + name;
        var text = new StringBuilder(name + ": ");
        // Reported as gone when ZDOMan no longer knows the ZDO's id.
        if (ZDOMan.instance.GetZDO(zdo.m_uid) == null) return text + "gone";
        text.Append($"zdo {zdo.m_uid} owner {zdo.GetOwner()} at {Format(zdo.GetPosition())} rot {Format(zdo.GetRotation())}");
        FastIterableKeyValues<int, float> floats = null; FastIterableKeyValues<int, Vector3> vecs = null;
        FastIterableKeyValues<int, Quaternion> quats = null; FastIterableKeyValues<int, int> ints = null;
        FastIterableKeyValues<int, long> longs = null; FastIterableKeyValues<int, string> strings = null;
        FastIterableKeyValues<int, byte[]> bytes = null; ZDOConnection connection = null;
        // Values are printed by type in a fixed order: floats, vectors, quaternions, ints, longs,
        // strings, then bytes. Keys appear as their hashes in angle brackets, strings are quoted
        // with newlines escaped, and bytes are shown as Base64.
        ZDOExtraData.GetData(zdo.m_uid, ref floats, ref vecs, ref quats, ref ints, ref longs, ref strings, ref bytes, ref connection);
        AppendValues(text, floats, v => Format(v)); AppendValues(text, vecs, v => Format(v)); AppendValues(text, quats, v => Format(v));
        AppendValues(text, ints, v => Format(v)); AppendValues(text, longs, v => Format(v)); AppendValues(text, strings, s => "\"" + s.Replace("\n", "\\n") + "\"");
        AppendValues(text, bytes, Convert.ToBase64String);
        if (World.Objects.TryGetValue(name, out GameObject instance))
        {
            text.Append($"\n  object at {Format(instance.transform.position)} rot {Format(instance.transform.rotation)}");
            foreach (MonoBehaviour component in instance.GetComponents<MonoBehaviour>())
            {
                // Walks from the runtime type up to MonoBehaviour, with DeclaredOnly so each field
                // appears once, including private fields of base classes. A Crate shows Storage's
                // m_slots as "Crate.m_slots", because the prefix is always the runtime type.
                for (System.Type type = component.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        text.Append($"\n  {component.GetType().Name}.{field.Name} = {Format(field.GetValue(component))}");
                }
            }
        }
        return text.ToString();
    }

    private static void AppendValues<T>(StringBuilder text, FastIterableKeyValues<int, T> values, Func<T, string> format)
    {
        for (int i = 0; i < values.Count; i++) text.Append($"\n  <{values[i].Key}> = {format(values[i].Value)}");
    }

    /// <summary>
    /// Floats use round-trip "R" formatting so no digits are lost. Unity objects go through the
    /// bool check, so destroyed ones print "null". Other values fall back to invariant-culture
    /// text.
    /// </summary>
    private static string Format(object value) => value switch
    {
        float f => f.ToString("R", CultureInfo.InvariantCulture),
        Vector3 v => $"({Format(v.x)}, {Format(v.y)}, {Format(v.z)})",
        Quaternion q => $"({Format(q.x)}, {Format(q.y)}, {Format(q.z)}, {Format(q.w)})",
        Object o => o ? o.name : "null",
        null => "null",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    private static string YesNo(bool value) => value ? "yes" : "no";

    public string Screen()
    {
        var uis = new List<string>();
        if (Menu.IsActive()) uis.Add("menu");
        if (InventoryGui.IsVisible()) uis.Add("inventory");
        if (Console.IsVisible()) uis.Add("console");
        if (Minimap.IsOpen()) uis.Add("map");
        if (Chat.instance.HasFocus()) uis.Add("chat");
        var screen = new StringBuilder();
        // The cursor counts as visible only when it is shown and unlocked. Any other state prints
        // "locked".
        screen.Append($"game: cursor {(ZCursor.Visible && ZCursor.LockState == CursorLockMode.None ? "visible" : "locked")}");
        screen.Append($" | open: {(uis.Count > 0 ? string.Join(",", uis) : "-")}");
        // Shows the took-input flags of Player and PlayerController, in that order.
        screen.Append($" | input: {YesNo(World.Player.m_tookInput)}/{YesNo(World.Player.GetComponent<PlayerController>().m_tookInput)}");
        // "moved" means the free-fly camera updated during this frame.
        screen.Append($" | free-fly: {(GameCamera.instance.m_freeFlyFrame == Time.frameCount ? "moved" : "held")}");
        screen.Append($" | wheel: {Format(ZInput.GetMouseScrollWheel())}\n");
        GameObject panel = Panel;
        if (!panel) return screen.Append("panel: closed\n").ToString();

        screen.Append($"panel: {Label(panel, "Title").text}\n");
        screen.Append($"info: {Label(panel, "Info").text}\n");
        ScrollRect scroll = panel.GetComponentInChildren<ScrollRect>();
        // A row is listed when it overlaps the viewport by more than half a unit. Row top is
        // -anchoredPosition.y - height*(1-pivot.y). With anchored y -60, height 30 and pivot 0.5,
        // the top is 45. With scroll top 0 and viewport height 40, 45 < 39.5 fails, so that row is
        // hidden.
        float top = scroll.content.anchoredPosition.y, height = scroll.viewport.rect.height;
        List<GameObject> rows = Rows().ToList();
        List<GameObject> visible = rows.Where(r =>
        {
            var rect = (RectTransform)r.transform;
            float rowTop = -rect.anchoredPosition.y - rect.sizeDelta.y * (1f - rect.pivot.y);
            return rowTop + rect.sizeDelta.y > top + 0.5f && rowTop < top + height - 0.5f;
        }).ToList();
        // Prints 1-based positions such as "rows: 3-7 of 12". With nothing visible it prints
        // "0-0".
        screen.Append($"rows: {(visible.Count > 0 ? rows.IndexOf(visible[0]) + 1 : 0)}-{rows.IndexOf(visible.LastOrDefault()) + 1} of {rows.Count}\n");
        foreach (GameObject row in visible)
        {
            float tint = row.GetComponent<Image>().color.a;
            // The row background's alpha gives the mark: ">" at 0.2 or above, "~" for any lower
            // non-zero alpha, and a blank when alpha is 0.
            string mark = tint >= 0.2f ? ">" : tint > 0f ? "~" : " ";
            screen.Append($" {mark}{Label(row, "Star").text} {Label(row, "Icon").text} {Label(row, "Name").text} = {Label(row, "Value").text} ({Label(row, "Type").text})\n");
        }
        screen.Append($"selected: {Label(panel, "Selected").text}\n");
        TextMeshProUGUI status = Label(panel, "Status");
        // A status colour that is strongly red (r above 0.9, g below 0.5) is tagged "(error)".
        screen.Append($"status{(status.color.r > 0.9f && status.color.g < 0.5f ? " (error)" : string.Empty)}: {status.text}\n");
        screen.Append("boxes:");
        // Zip stops at the shorter list, so boxes beyond the three names are not printed.
        foreach ((TMP_InputField box, string boxName) in Boxes().Zip(BoxNames))
        {
            // An empty box shows its placeholder text in parentheses. "*" marks focus and "[x]"
            // marks a box that is not interactable.
            string text = box.text.Length > 0 ? "\"" + box.text + "\"" : "(" + ((TextMeshProUGUI)box.placeholder).text + ")";
            screen.Append($" {boxName} {text}{(box.isFocused ? "*" : string.Empty)}{(box.interactable ? string.Empty : " [x]")};");
        }
        screen.Append("\nbuttons:");
        foreach (Button button in Buttons()) screen.Append(button.interactable ? $" {LabelOf(button)}" : $" [x]{LabelOf(button)}");
        Vector2 position = ((RectTransform)panel.transform).anchoredPosition;
        // The position is the panel's anchoredPosition, and the background is the name of its
        // Image sprite.
        screen.Append($"\nposition: {Format(position.x)}, {Format(position.y)} | background: {panel.GetComponent<Image>().sprite.name}\n");
        return screen.ToString();
    }
}
