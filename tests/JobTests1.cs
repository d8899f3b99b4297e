/*
 * Each test drives the host with text commands such as hover, key, row, type, click, set and show,
 * and checks substrings of the returned screen text. Checks compare exact text, so any change in
 * row layout, status wording or number formatting breaks them. The show command lists stored keys
 * by their numeric hash in angle brackets, so these numbers change if a key's name or the hash
 * function changes.
 */
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace Tractor.Tests;

// Jobs 1 to 10 of JOBS.md, each driven the way the player does through the example host.
public class JobTests1 : HostTest
{
    [Fact]
    public void Job01_Load_BindsSettingsAndPatches()
    {
        // Out-of-range values are clamped to the bound ranges, and the change saves the .cfg.
        Run("set Panel bulkRadius 500", "set Selection lookRadius 50");
        // The path is read from the config object rather than from ConfigPath, because the plug-in
        // is loaded once and keeps the .cfg in the first test's folder.
        string cfg = File.ReadAllText(Host.Config.ConfigFilePath);
        foreach (string line in new[] { "[_Global]", "isModEnabled = true", "[Panel]", "openKey = F8", "position = -620, 0",
            "bulkRadius = 256", "autoApply = true", "uiTheme = Vanilla", "uiFont = AveriaSans", "[Selection]", "lookRadius = 20" })
            Assert.Contains(line, cfg);

        // With the panel closed the patched game methods still run their own code.
        string screen = Run("key Escape Tab F5 M Return");
        // All five keys are pressed in one frame, and in the stub each key toggles a different
        // UI's Update, so a single Run opens all five.
        Assert.Contains("game: cursor locked | open: menu,inventory,console,map,chat | input: yes/yes | free-fly: moved", screen);
        Assert.Contains("wheel: 2", Run("scroll 2"));
        // Looking up the patch owners by plug-in GUID shows that the Harmony patches are in place
        // even though the panel is closed.
        Assert.Contains(Host.PluginGuid, Harmony.GetPatchInfo(typeof(Menu).GetMethod("Update")).Owners);
        Assert.Contains(Host.PluginGuid, Harmony.GetPatchInfo(typeof(Player).GetMethod("Update")).Owners);
    }

    [Fact]
    public void Job02_Open_ShowsTargetAndShortcutToggles()
    {
        string screen = Open("lantern1");
        Assert.Contains("panel: lantern_iron\n", screen);
        // Keys other prefab-mates stored earlier in the session may add "not set" rows; the stored ones stay 11.
        Match info = Regex.Match(screen, @"info: (\d+) keys \((\d+) not set\)  \|  7 fields  \|  0 overrides  \|  1:1\n");
        Assert.True(info.Success, screen);
        // The first number counts every row and the second counts the "not set" rows, so their
        // difference is the number of keys actually stored.
        Assert.Equal(11, int.Parse(info.Groups[1].Value) - int.Parse(info.Groups[2].Value));
        Assert.Contains("rows: 1-17 of ", screen);
        Assert.Contains("  ☆ 🔑 color = 2 (int)\n  ☆ 🔑 enabled = true (bool)\n  ☆ 🔑 flame_rotation = 0, 0.7071068, 0, 0.7071068 (quat)\n  ☆ 🔑 fuel = 2.5 (float)\n", screen);
        // Singleline lets .* cross lines. The expected order puts named rows in case-insensitive
        // name order (fuel, Position, Rotation, rune, wick), then keys known only by hash, then
        // component fields.
        Assert.Matches(new Regex("fuel = .*Position = .*Rotation = .*rune = .*wick = .*<-1407324984> = .*Lantern.m_charges = .*Lantern.m_flameFx = ", RegexOptions.Singleline), screen);

        Assert.Contains("panel: closed", Run("key F8"));
        // Shift-right-click on the hovered object opens the panel without F8, and a second
        // shift-right-click closes it.
        Assert.Contains("panel: crate_wood", Run("hover crate1", "shift-rightclick"));
        Assert.Contains("panel: closed", Run("shift-rightclick"));
    }

    [Fact]
    public void Job03_LookTarget_PicksObjectAheadWhenNothingHovered()
    {
        Assert.Contains("panel: closed", Run("hover", "face marker", "key F8"));
        // 2 m finds nothing, 4 m holds bush (collider) and marker (neither): marker wins.
        string screen = Run("set Selection lookRadius 2", "key F8");
        Assert.Contains("panel: marker\n", screen);
        Assert.Contains("status: No hover target. Selected 'marker' 7.7m ahead.", screen);
        // Running face with no name clears the facing target, so with nothing hovered F8 finds
        // nothing to open.
        Assert.Contains("panel: closed", Run("key F8", "face", "key F8"));
    }

    [Fact]
    public void Job04_Close_EveryWayAndAppliesFocusedEdit()
    {
        Open("lantern1");
        // Escape closes the panel, and the edit still waiting in the focused box is applied first,
        // as the show check confirms.
        Assert.Contains("panel: closed", Run("row fuel", "type value 3.75", "key Escape"));
        Assert.Contains("<90731405> = 3.75", Run("show lantern1"));
        // Each pass turns the mod back on first, because the last close route turns it off.
        foreach (string close in new[] { "click Close", "clickout", "set _Global isModEnabled false" })
        {
            Run("set _Global isModEnabled true");
            Assert.Contains("panel: lantern_iron", Open("lantern1"));
            Assert.Contains("panel: closed", Run(close));
        }
    }

    [Fact]
    public void Job05_WhileOpen_GameInputIsHeld()
    {
        Open("lantern1");
        // While the panel is open, none of these keys opens a game UI, the cursor stays visible,
        // both input flags read no and the free-fly camera does not move.
        Assert.Contains("game: cursor visible | open: - | input: no/no | free-fly: held", Run("key Tab F5 M Return"));
        Assert.Contains("wheel: 0\n", Run("scroll 2"));
        // Escape closes the panel without opening the menu on that frame.
        string screen = Run("key Escape");
        Assert.Contains("open: - |", screen);
        Assert.Contains("panel: closed", screen);
        screen = Run("key Escape Tab F5 M Return");
        Assert.Contains("game: cursor locked | open: menu,inventory,console,map,chat | input: yes/yes | free-fly: moved", screen);
        Assert.Contains("wheel: 2\n", Run("scroll 2"));
        Open("lantern1");
        // Turning the mod off while the panel is open releases the held input on the very next
        // key.
        Assert.Contains("input: yes/yes | free-fly: moved", Run("set _Global isModEnabled false", "key Tab"));
    }

    [Fact]
    public void Job06_Filter_MatchesPartOfNameAndClearsOnOpen()
    {
        Open("lantern1");
        // Filtering ignores case and matches part of a name: FUEL matches the key fuel and the
        // field Lantern.m_fuelItem.
        string screen = Run("type filter FUEL");
        Assert.Contains("rows: 1-2 of 2\n", screen);
        Assert.Contains("fuel = 2.5 (float)", screen);
        Assert.Contains("Lantern.m_fuelItem = ", screen);
        // Reopening the panel clears the filter, so the box shows its placeholder and all rows
        // come back.
        screen = Run("key Escape", "key F8");
        Assert.Contains("boxes: filter (Filter keys and fields...)", screen);
        Assert.Contains("color = 2 (int)", screen);
    }

    [Fact]
    public void Job07_EditKey_AppliesTypedValues()
    {
        Open("lantern1");
        string screen = Run("row fuel", "type value 3.75", "enter");
        Assert.Contains("status: Applied 'fuel'.", screen);
        Assert.Contains("value \"3.75\"*", screen);
        Assert.Contains("status (error): 'abc' is not a valid number.", Run("type value abc", "enter"));
        // The C# text a\\tb sends a backslash and a t, and the stored value holds a real tab, so
        // the escape is decoded on apply.
        Assert.Contains("status: Applied 'inscription'.", Run("row inscription", "type value a\\tb", "blur"));
        Run("set Panel autoApply false");
        // With autoApply off, the edit waits for Apply. Text that is not a number typed into an
        // int row is stored as its stable hash.
        Assert.Contains("status: Applied 'color' as stable hash 2129610650.", Run("row color", "type value resin", "click Apply"));

        string shown = Run("show lantern1");
        Assert.Contains("<90731405> = 3.75", shown);
        Assert.Contains("Lantern.m_fuel = 3.75", shown);
        Assert.Contains("<-3977099> = \"a\tb\"", shown);
        Assert.Contains("<1031692888> = 2129610650", shown);
    }

    [Fact]
    public void Job08_AddKey_NotSetRowsAreCreated()
    {
        Open("lantern1");
        // lantern2 is opened after lantern1, so keys seen on that other copy of the prefab show up
        // as not-set rows.
        string screen = Run("key F8", "hover lantern2", "key F8");
        // Seen on lantern1 (same prefab) and expected by the catalog for Lantern.
        Assert.Contains("<-1407324984> = (not set) (int)", screen);
        Assert.Contains("wick = (not set) (float)", screen);
        screen = Run("row wick", "type value 0.5", "click Apply");
        Assert.Contains("status: Added 'wick'.", screen);
        Assert.Contains("wick = 0.5 (float)", screen);
        Assert.Contains("<-382696493> = 0.5", Run("show lantern2"));
    }

    [Fact]
    public void Job09_NativeRows_MoveAndTurnTheObject()
    {
        Open("lantern1");
        // Vectors and quaternions are typed as comma-separated numbers.
        Run("row Position", "type value 1, 2, 3", "click Apply", "row Rotation", "type value 0, 1, 0, 0", "click Apply");
        Assert.Contains("status (error): 'Rotation' is always set.", Run("click Reset"));
        Assert.Contains("status (error): 'Rotation' cannot be copied in bulk.", Run("click Radius"));
        string shown = Run("show lantern1");
        // Both the ZDO and the spawned object must show the new position and rotation.
        Assert.Contains("owner 1 at (1, 2, 3) rot (0, 1, 0, 0)", shown);
        Assert.Contains("object at (1, 2, 3) rot (0, 1, 0, 0)", shown);
    }

    [Fact]
    public void Job10_Reset_RemovesKeyAndZdoidPair()
    {
        // With autoApply the click that leaves a row not set creates it, so it is off here.
        Run("set Panel autoApply false");
        Open("crate1");
        // A row not set and a connection are refused: nothing is removed.
        string screen = Run("row locked", "click Reset");
        Assert.Contains("the button can't be clicked", screen);
        Assert.Contains("locked = (not set) (bool)", screen);
        Assert.Contains("the button can't be clicked", Run("row connection", "click Reset"));

        // Two resets must leave three hashes gone, so resetting creator_u also removes the other
        // half of its ZDOID pair.
        Assert.Contains("status: Removed 'creator_u'.", Run("row creator_u", "click Reset"));
        Assert.Contains("status: Removed 'stack'.", Run("row stack", "click Reset"));
        string shown = Run("show crate1");
        Assert.DoesNotContain("<1274448343>", shown);
        Assert.DoesNotContain("<1341558819>", shown);
        Assert.DoesNotContain("<1649501183>", shown);
        // A key that was not reset keeps its value.
        Assert.Contains("<-1623706650> = 2129610650", shown);
    }
}
