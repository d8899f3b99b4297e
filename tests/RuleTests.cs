/*
 * Checks the rules the panel follows: parsing of typed text per value type, read-only rows,
 * display order, favorites-file parsing, catalog names, the look-target fallback, bulk candidate
 * choice, refusal of self-references and config clamping. Rows turns a screen into RowView records
 * with a regex, Stored reads the object's part of a "show" dump, and AllRows rebuilds the whole
 * list by scrolling to both ends. Refusal checks snapshot Stored before the bad entry and compare
 * it afterwards, which proves that a refused entry writes nothing to the object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tractor.Tests;

// The rules, branches and error paths the jobs of JOBS.md rest on, driven through the example host
// and checked on the screen, the objects, the .cfg and the favorites file.
public class RuleTests : HostTest
{
    /// <summary>
    /// Pinned is true for a filled star; record equality lets a test compare a whole row in one
    /// assert.
    /// </summary>
    private sealed record RowView(bool Pinned, string Name, string Value, string Type);

    // " {mark}{star} {icon} {name} = {value} ({type})", as the host prints a list row.
    private static readonly Regex RowLine = new(@"^ .(\S+) \S* (.+?) = (.*) \(([^()]*)\)$", RegexOptions.Multiline);

    /// <summary>
    /// For " &gt;☆ 🔑 fuel = 2.5 (float)" this gives Pinned false, Name "fuel", Value "2.5" and Type
    /// "float"; the lazy name stops at the first " = ", and the type may not contain parentheses.
    /// </summary>
    private static List<RowView> Rows(string screen) => RowLine.Matches(screen)
        .Select(m => new RowView(m.Groups[1].Value is "★" or "*", m.Groups[2].Value, m.Groups[3].Value, m.Groups[4].Value)).ToList();

    /// <summary>
    /// Gives null when the row is not on screen, so callers use ?.Value and the assert fails on
    /// null.
    /// </summary>
    private static RowView RowOf(string screen, string name) => Rows(screen).FirstOrDefault(r => r.Name == name);

    private static int Hash(string name) => name.GetStableHashCode();

    private ZDO Zdo(string name) => Host.World.Zdos[name];

    // Narrows the list to the row (so it is on screen), selects it, types the text and presses Enter.
    private string Submit(string row, string text) => Run("type filter " + row, "row " + row, "type value " + text, "enter");

    // What "show" tells about the object: owner, position, stored values and live fields.
    private string Stored(string name)
    {
        // The "show" dump has a "game: " section after the object's own values.
        string shown = Host.Run("show " + name);
        // Cuts off everything from "\ngame: " on (Substring throws if it is absent) and adds a
        // final "\n", so callers can match "\n  name = value\n" even on the last line.
        return shown.Substring(0, shown.IndexOf("\ngame: ", StringComparison.Ordinal)) + "\n";
    }

    // Every row of the list in display order, read from the top and from the bottom of the list.
    private List<RowView> AllRows()
    {
        // Keyed by 1-based row number, so rows seen in both windows are simply overwritten.
        var rows = new Dictionary<int, RowView>();
        int total = 0;
        // Positive notches scroll up, so the first pass reads the top window and the second the
        // bottom one.
        foreach (string scroll in new[] { "scroll 40", "scroll -40" })
        {
            string screen = Run(scroll);
            // From "rows: 5-21 of 21", group 1 is the first visible row and group 2 is the total.
            Match range = Regex.Match(screen, @"rows: (\d+)-\d+ of (\d+)");
            total = int.Parse(range.Groups[2].Value);
            List<RowView> visible = Rows(screen);
            for (int i = 0; i < visible.Count; i++) rows[int.Parse(range.Groups[1].Value) + i] = visible[i];
        }
        // Assumes the two windows together cover the list (for example 1-17 and 5-21 of 21); a row
        // seen in neither makes rows[i] throw.
        return Enumerable.Range(1, total).Select(i => rows[i]).ToList();
    }

    private string CfgText() => File.ReadAllText(Host.Config.ConfigFilePath);

    // Group 1: key text per value type.
    [Theory]
    [InlineData("fuel", "abc", "'abc' is not a valid number.", "1.5", "1.5", "1.5")]
    [InlineData("lit_time", "1.5", "'1.5' is not a whole number.", "-42", "-42", "-42")]
    [InlineData("spawn_point", "1, 2", "Expected three numbers: x, y, z.", "1;2 3", "1, 2, 3", "(1, 2, 3)")]
    [InlineData("flame_rotation", "0, 0, 1", "Expected four numbers: x, y, z, w.", "0 0 0 1", "0, 0, 0, 1", "(0, 0, 0, 1)")]
    [InlineData("rune", "not base64!", "Expected a Base64 string.", "AQI=", "AQI=", "AQI=")]
    public void KeyText_RefusedLeavesObject_AcceptedIsStoredAndShown(string key, string bad, string error, string good, string shown, string stored)
    {
        // Each case shows refused text giving its error, then good text, with its shown and stored
        // forms.
        Open("lantern1");
        string before = Stored("lantern1");
        string screen = Submit(key, bad);
        Assert.Contains("status (error): " + error + "\n", screen);
        // A refused entry leaves the object exactly as it was.
        Assert.Equal(before, Stored("lantern1"));

        screen = Submit(key, good);
        Assert.Contains($"status: Applied '{key}'.\n", screen);
        // The shown form is normalized: "1;2 3" is accepted and shows as "1, 2, 3".
        Assert.Equal(shown, RowOf(screen, key)?.Value);
        string after = Stored("lantern1");
        // Vectors are stored in parentheses, for example "(1, 2, 3)".
        Assert.Contains($"\n  <{Hash(key)}> = {stored}\n", after);
        // The component setter named after the key gets the value too.
        if (key == "fuel") Assert.Contains("\n  Lantern.m_fuel = 1.5\n", after);
    }

    [Fact]
    public void IntKey_TakesNumberOrPrefabNameAsHash_RefusesBlank()
    {
        Open("lantern1");
        string before = Stored("lantern1");
        // Blank text is refused for an int key.
        string screen = Submit("color", "");
        Assert.Contains("status (error): Enter a whole number or a prefab name.\n", screen);
        Assert.Equal(before, Stored("lantern1"));

        int coal = Hash("coal");
        // Text that is not a number is taken as a prefab name and stored as its stable hash, which
        // the status names.
        screen = Submit("color", "coal");
        Assert.Contains($"status: Applied 'color' as stable hash {coal}.\n", screen);
        Assert.Equal(coal.ToString(CultureInfo.InvariantCulture), RowOf(screen, "color")?.Value);
        Assert.True(Zdo("lantern1").GetInt(Hash("color"), out int stored));
        Assert.Equal(coal, stored);

        // A plain number is stored as typed, with no hash note in the status.
        screen = Submit("color", "-7");
        Assert.Contains("status: Applied 'color'.\n", screen);
        Assert.Equal("-7", RowOf(screen, "color")?.Value);
        Assert.True(Zdo("lantern1").GetInt(Hash("color"), out stored));
        Assert.Equal(-7, stored);
    }

    [Fact]
    public void BoolKey_TakesTrueFalseOneZero_RefusesYes()
    {
        Open("lantern1");
        // Case is ignored for true and false, and 1 or 0 works too; the value is stored as int 1
        // or 0 but shown as a bool.
        foreach ((string text, string shown, int stored) in new[] { ("0", "false", 0), ("1", "true", 1), ("false", "false", 0), ("TRUE", "true", 1) })
        {
            string screen = Submit("enabled", text);
            Assert.Contains("status: Applied 'enabled'.\n", screen);
            Assert.Equal(new RowView(false, "enabled", shown, "bool"), RowOf(screen, "enabled"));
            Assert.True(Zdo("lantern1").GetInt(Hash("enabled"), out int value));
            Assert.Equal(stored, value);
        }

        string before = Stored("lantern1");
        Assert.Contains("status (error): 'yes' is not true or false.\n", Submit("enabled", "yes"));
        Assert.Equal(before, Stored("lantern1"));
    }

    [Fact]
    public void ConnectionRow_IsReadOnly()
    {
        Open("crate1");
        // The connection row on crate1 can be selected but not edited.
        string screen = Run("row connection");
        Assert.Contains("selected: Key: connection\n", screen);
        Assert.Matches(@"value ""SyncTransform -> [^""]+"" \[x\];", screen);
        // Every editing button shows [x] (disabled) and cannot be clicked.
        Assert.Contains("buttons: Close Reload [x]Apply [x]Reset [x]Radius [x]Sector [x]Radius [x]Sector\n", screen);
        Assert.StartsWith("> the box can't be clicked\n", Run("type value None"));
        Assert.StartsWith("> the button can't be clicked\n", Run("click Reset"));
        // After Reload the row keeps its connection type.
        Assert.Equal("connection", RowOf(Run("click Reload"), "connection")?.Type);
    }

    // Group 1: field text per field type.
    [Theory]
    [InlineData("m_charges", "2.5", "'2.5' is not a whole number.", "7", "7", "7", "7")]
    [InlineData("m_range", "far", "'far' is not a valid number.", "3.25", "3.25", "3.25", "3.25")]
    [InlineData("m_flicker", "yes", "'yes' is not true or false.", "0", "false", "0", "False")]
    [InlineData("m_flameOffset", "1 2", "Expected three numbers: x, y, z.", "1, 2, 3", "1, 2, 3", "(1, 2, 3)", "(1, 2, 3)")]
    [InlineData("m_flameFx", "no_such_prefab", "No prefab named 'no_such_prefab'.", "coal", "coal", "\"coal\"", "coal")]
    [InlineData("m_fuelItem", "fx_flame", "Prefab 'fx_flame' has no ItemDrop component.", "resin", "resin", "\"resin\"", "resin")]
    public void FieldText_RefusedLeavesObject_AcceptedIsOverrideAndLive(string field, string bad, string error, string good, string shown, string stored, string live)
    {
        // Field rows are named Component.field.
        string name = "Lantern." + field;
        Open("lantern1");
        string before = Stored("lantern1");
        string screen = Submit(name, bad);
        Assert.Contains("status (error): " + error + "\n", screen);
        Assert.Equal(before, Stored("lantern1"));

        screen = Submit(name, good);
        Assert.Contains($"status: Applied '{name}'.\n", screen);
        // The selected label marks a stored field as an override.
        Assert.Contains($"selected: Field: {name}  (override)\n", screen);
        Assert.Equal(shown, RowOf(screen, name)?.Value);
        string after = Stored("lantern1");
        // The stored and live forms differ: a string is stored quoted, and a bool is stored as 0
        // but is live as False.
        Assert.Contains($"\n  <{Hash(name)}> = {stored}\n", after);
        Assert.Contains($"\n  {name} = {live}\n", after);
        // Any field override also sets HasFields and the flag named after its component.
        Assert.True(Zdo("lantern1").GetBool(Hash("HasFields"), out bool any) && any);
        Assert.True(Zdo("lantern1").GetBool(Hash("HasFieldsLantern"), out bool own) && own);
    }

    // Group 2: escapes in string keys and fields.
    [Fact]
    public void StringEscapes_RoundTripThroughKeyAndField()
    {
        // In typed, \n and \t are escapes and \\ is an escaped backslash, so "c\\nd" decodes to a
        // backslash followed by n, not a newline.
        const string typed = @"a\nb\tc\\nd";
        const string real = "a\nb\tc\\nd";
        Open("lantern1");
        // A stored value that holds a newline is shown escaped.
        Assert.Equal(@"Keep\nburning", RowOf(Run("type filter inscription"), "inscription")?.Value);

        string screen = Submit("inscription", typed);
        Assert.Equal(typed, RowOf(screen, "inscription")?.Value);
        Assert.Contains($"value \"{typed}\"", screen);
        Assert.True(Zdo("lantern1").GetString(Hash("inscription"), out string stored));
        // The object stores the decoded text, with a real newline and tab.
        Assert.Equal(real, stored);
        // Reload escapes it again, so the text round-trips unchanged.
        Assert.Equal(typed, RowOf(Run("click Reload"), "inscription")?.Value);

        screen = Submit("Lantern.m_label", typed);
        Assert.Equal(typed, RowOf(screen, "Lantern.m_label")?.Value);
        Assert.True(Zdo("lantern1").GetString(Hash("Lantern.m_label"), out stored));
        Assert.Equal(real, stored);
        // The live component field also gets the decoded text.
        Assert.Equal(real, Host.World.Objects["lantern1"].GetComponent<Lantern>().m_label);
        Assert.Equal(typed, RowOf(Run("click Reload"), "Lantern.m_label")?.Value);
    }

    // Group 3: display order and the merge of keys and fields.
    [Fact]
    public void DisplayOrder_PinnedKeysThenPinnedFieldsThenOverridesThenByNameIgnoringCase()
    {
        Open("lantern1");
        // Makes Lantern.m_charges an override so it sorts into its own group.
        Submit("Lantern.m_charges", "5");
        // Clears the filter, pins one key and one field, and reloads.
        Run("type filter", "star rune", "star Lantern.m_range", "click Reload");
        List<RowView> rows = AllRows();
        // Pinned keys come first, then pinned fields, then overrides, then unpinned keys, then
        // unpinned fields; names are compared ignoring case, so HasFields sits between fuel and
        // inscription.
        Assert.Equal(new[]
        {
            "rune", "Lantern.m_range", "Lantern.m_charges",
            "color", "enabled", "flame_rotation", "fuel", "HasFields", "HasFieldsLantern", "inscription", "lit_time",
            "Position", "Rotation", "spawn_point", "wick", "<" + Hash("mystery_value") + ">",
            "Lantern.m_flameFx", "Lantern.m_flameOffset", "Lantern.m_flicker", "Lantern.m_fuelItem", "Lantern.m_label",
        }, rows.Select(r => r.Name));
        Assert.Equal(new[] { "rune", "Lantern.m_range" }, rows.Where(r => r.Pinned).Select(r => r.Name));
    }

    // Group 4: favorites file lines.
    [Fact]
    public void FavoritesFile_OnlyKeyAndFieldLinesWithTabAndNamePin()
    {
        // Only two lines pin anything: a leading tab and spaces around the name are tolerated. A
        // comment, a space instead of a tab, "pin", a capital "Key", a blank name, or a kind that
        // doesn't match the row pins nothing.
        File.WriteAllLines(Path.Combine(ConfigPath, "brabeto.valheim.tractor.favorites.txt"), new[]
        {
            "  # key\tcolor",
            "key enabled",
            "pin\tlit_time",
            "Key\tspawn_point",
            "key\t  ",
            "\tkey\t fuel ",
            "field\tLantern.m_range",
            "key\tLantern.m_label",
            "field\tinscription",
        });
        // Rereads the file just written, before the panel opens.
        Favorites.Load();
        Open("lantern1");
        List<RowView> rows = AllRows();
        Assert.Equal(new[] { "fuel", "Lantern.m_range" }, rows.Where(r => r.Pinned).Select(r => r.Name));
        // The pinned key sorts before the pinned field.
        Assert.Equal(new[] { "fuel", "Lantern.m_range" }, rows.Take(2).Select(r => r.Name));
    }

    // Group 5: catalog lines.
    [Fact]
    public void Catalog_BoolLinesBaseClassKeysAndHasFieldsNames()
    {
        string screen = Open("lantern1");
        Assert.Equal(new RowView(false, "enabled", "true", "bool"), RowOf(screen, "enabled"));
        Assert.Equal(new RowView(false, "color", "2", "int"), RowOf(screen, "color"));

        Run("key Escape");
        screen = Open("crate1");
        // The catalog gives locked its bool type even while the key is not set on crate1.
        Assert.Equal(new RowView(false, "locked", "(not set)", "bool"), RowOf(screen, "locked"));
        // The item value shows as the number stored, the hash of resin.
        Assert.Equal(new RowView(false, "item", Hash("resin").ToString(CultureInfo.InvariantCulture), "int"), RowOf(screen, "item"));

        Run("key Escape");
        Open("lantern1");
        // A field override is needed before the HasFields flags exist to be named.
        Submit("Lantern.m_range", "2");
        screen = Run("type filter HasFields", "click Reload");
        Assert.Equal(new RowView(false, "HasFields", "true", "bool"), RowOf(screen, "HasFields"));
        Assert.Equal(new RowView(false, "HasFieldsLantern", "true", "bool"), RowOf(screen, "HasFieldsLantern"));
    }

    // Group 6: the look-target fallback.
    [Fact]
    public void LookTarget_PrefersRendererThenPlainThenCollider()
    {
        // With the default look radius, facing the rock with no hover target finds nothing.
        Assert.Contains("panel: closed\n", Run("face rock", "key F8"));

        Run("set Selection lookRadius 5");
        string screen = Run("key F8");
        // The rock is chosen over marker (7.7 m) and bush (6.2 m), though both are nearer, because
        // the kind of hit outranks distance.
        Assert.Contains("panel: rock\n", screen);
        Assert.Contains("status: No hover target. Selected 'rock' 9.1m ahead.\n", screen);

        Run("key Escape", "destroy rock");
        screen = Run("key F8");
        // With the rock gone, marker is chosen over the nearer bush.
        Assert.Contains("panel: marker\n", screen);
        Assert.Contains("status: No hover target. Selected 'marker' 7.7m ahead.\n", screen);

        // bush and lantern3 both have colliders; the nearer one wins.
        Run("key Escape", "destroy marker");
        screen = Run("key F8");
        Assert.Contains("panel: bush\n", screen);
        Assert.Contains("status: No hover target. Selected 'bush' 6.2m ahead.\n", screen);
    }

    [Fact]
    public void LookTarget_SphereGrowsOverThreeStages_NothingAheadOpensNothing()
    {
        // Radius 1: spheres of 1 and 2 m find nothing; the 4 m sphere holds marker and bush, not rock.
        Run("set Selection lookRadius 1", "face rock");
        // The first two stages find nothing, and the third finds marker.
        string screen = Run("key F8");
        Assert.Contains("panel: marker\n", screen);
        Assert.Contains("status: No hover target. Selected 'marker' 7.7m ahead.\n", screen);

        Run("key Escape", "face");
        // When nothing is ahead, F8 opens no panel.
        Assert.Contains("panel: closed\n", Run("key F8"));
    }

    // Group 7: bulk candidates.
    [Fact]
    public void BulkKey_RadiusIncludesItsEdge_SectorTakesOnlyItsOwn()
    {
        int fuel = Hash("fuel");
        // Asserts that the object has a stored fuel value and returns it.
        float Fuel(string name) { Assert.True(Zdo(name).GetFloat(fuel, out float value)); return value; }

        // lantern_north is exactly 30 m from lantern1: in at radius 30, out at 29.
        Open("lantern1");
        string screen = Run("type radius 30", "enter", "row fuel", "type value 4", "click Radius");
        // The 4 are lantern1 itself, lantern2, lantern_unloaded and lantern_north at exactly 30 m,
        // so the edge counts.
        Assert.Contains("status: Applied to 4/4 same-prefab objects in 30m.\n", screen);
        Assert.Equal(new[] { 4f, 4f, 4f, 1f, 1f }, new[] { "lantern2", "lantern_unloaded", "lantern_north", "lantern_far", "lantern3" }.Select(Fuel));

        Run("type radius 29", "enter");
        // At 29 m, lantern_north drops out and keeps 4, so the count falls to 3/3.
        screen = Run("type value 5", "click Radius");
        Assert.Contains("status: Applied to 3/3 same-prefab objects in 29m.\n", screen);
        Assert.Equal(new[] { 5f, 5f, 4f, 1f, 1f }, new[] { "lantern2", "lantern_unloaded", "lantern_north", "lantern_far", "lantern3" }.Select(Fuel));

        // lantern_far (36 m, same sector) is in; lantern_north (next sector) and lantern3 (other prefab) are not.
        screen = Run("type value 6", "click Sector");
        // The sector takes lantern1, lantern2, lantern_unloaded and lantern_far regardless of
        // distance.
        Assert.Contains("status: Applied to 4/4 same-prefab objects in this sector.\n", screen);
        Assert.Equal(new[] { 6f, 6f, 6f, 4f, 1f }, new[] { "lantern2", "lantern_unloaded", "lantern_far", "lantern_north", "lantern3" }.Select(Fuel));
        Assert.Equal(6f, Fuel("lantern1"));
    }

    [Fact]
    public void BulkField_SamePrefabOrSameComponent()
    {
        int range = Hash("Lantern.m_range");
        Open("lantern1");
        string screen = Run("type filter Lantern.m_range", "row Lantern.m_range", "type value 9", "click Radius");
        // The first Radius button matches by prefab, so lantern3 is left out.
        Assert.Contains("status: Applied to 4/4 same-prefab objects in 32m.\n", screen);
        Assert.True(Zdo("lantern2").GetFloat(range, out float value) && value == 9f);
        // A bulk field write also sets the live component on each object.
        Assert.Contains("\n  Lantern.m_range = 9\n", Stored("lantern2"));
        Assert.False(Zdo("lantern3").GetFloat(range, out _));

        // The second Radius button matches by component, which adds lantern3.
        screen = Run("type value 10", "click Radius 2");
        Assert.Contains("status: Applied to 5/5 same-component objects in 32m.\n", screen);
        Assert.True(Zdo("lantern3").GetFloat(range, out value) && value == 10f);
        Assert.Contains("\n  Lantern.m_range = 10\n", Stored("lantern3"));
        // crate1 has no Lantern, and lantern_far at 36 m lies outside 32 m.
        Assert.False(Zdo("crate1").GetFloat(range, out _));
        Assert.False(Zdo("lantern_far").GetFloat(range, out _));
    }

    // Group 8: a reference to a part of the object itself.
    [Fact]
    public void PrefabField_RefusesPartOfTheObjectItself()
    {
        // Registers the lantern's own child as a prefab, so the name "flame" resolves.
        Host.World.Scene.AddPrefab(Host.World.Objects["lantern1/flame"]);
        int hash = Hash("Lantern.m_flameFx");
        Open("lantern1");
        string before = Stored("lantern1");
        // The name resolves but still points into this object, so it is refused.
        string screen = Submit("Lantern.m_flameFx", "flame");
        Assert.Contains("status (error): That is a part of this object. Enter a prefab name such as 'fx_crit'.\n", screen);
        Assert.Equal(before, Stored("lantern1"));
        Assert.Contains("\n  Lantern.m_flameFx = fx_flame\n", before);

        // The bulk path refuses the same value before writing to any object.
        screen = Run("type value flame", "click Radius");
        Assert.Contains("status (error): That is a part of this object.", screen);
        Assert.False(Zdo("lantern2").GetString(hash, out _));
        Assert.False(Zdo("lantern1").GetString(hash, out _));
    }

    // Group 9: config ranges.
    [Fact]
    public void ConfigRanges_BulkRadiusAndLookRadiusAreClamped()
    {
        // bulkRadius is clamped to 1..256 and lookRadius to 0..20, and the .cfg stores the clamped
        // value.
        Assert.StartsWith("> Panel.bulkRadius = 256\n", Run("set Panel bulkRadius 500"));
        Assert.Contains("\nbulkRadius = 256\n", CfgText());
        Assert.StartsWith("> Panel.bulkRadius = 1\n", Run("set Panel bulkRadius 0"));
        Assert.StartsWith("> Selection.lookRadius = 20\n", Run("set Selection lookRadius 50"));
        Assert.Contains("\nlookRadius = 20\n", CfgText());
        Assert.StartsWith("> Selection.lookRadius = 0\n", Run("set Selection lookRadius -3"));

        Open("lantern1");
        Assert.Contains("radius \"256\";", Run("type radius 500", "enter"));
        Assert.Equal(256f, Host.Config["Panel", "bulkRadius"].BoxedValue);
        // The radius box uses the same clamp, so 0.25 becomes 1 and is saved.
        Assert.Contains("radius \"1\";", Run("type radius 0.25", "enter"));
        Assert.Contains("\nbulkRadius = 1\n", CfgText());
        // Non-numeric text leaves the previous value, 1.
        Assert.Contains("radius \"1\";", Run("type radius abc", "enter"));
        Assert.Equal(1f, Host.Config["Panel", "bulkRadius"].BoxedValue);
        // Setting the config entry updates the open panel's box at once.
        Assert.Contains("radius \"12\";", Run("set Panel bulkRadius 12"));
    }
}
