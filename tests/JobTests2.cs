/*
 * Drives the example host with player-style command scripts and checks the rendered screen, the
 * "show" dump of world objects, the config file and the favorites file. Each test first opens a
 * panel on an object through the base class's Open, then chains commands with Run, which returns
 * the screen after the last command. Host.Run("show ...") reads an object's stored values and live
 * fields without touching the panel, so a test can check what an edit wrote. The screen helpers
 * below treat the screen as plain text lines and find rows by their " name = " text.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tractor.Tests;

// Jobs 11 to 20 of JOBS.md, each driven the way the player does it.
public class JobTests2 : HostTest
{
    // A ZDO value as "show" prints it.
    private static string Stored(string key, object value) => $"<{key.GetStableHashCode()}> = {value}";

    /// <summary>
    /// Splits on '\n' alone, so any '\r' would stay at the end of each line.
    /// </summary>
    private static string[] Lines(string screen) => screen.Split('\n');

    // The highlight mark of a row: '>' selected, '~' under the pointer, ' ' neither.
    private static char Mark(string screen, string row) => Lines(screen).First(l => l.Contains(" " + row + " = "))[1];

    /// <summary>
    /// Skips to the "rows:" header and takes the line after it, the top visible list row; ElementAt
    /// throws if no header or no row follows it.
    /// </summary>
    private static string FirstRow(string screen) => Lines(screen).SkipWhile(l => !l.StartsWith("rows:")).ElementAt(1);

    [Fact]
    public void Job11_EditField_StoresOverrideAndSetsLiveComponent()
    {
        Open("lantern1");
        // Selecting a field row, typing and pressing Enter stores an override on the object.
        Assert.Contains("status: Applied 'Lantern.m_fuelItem'.", Run("row Lantern.m_fuelItem", "type value coal", "enter"));
        string shown = Host.Run("show lantern1");
        // A string field override is stored quoted, and the two HasFields flags are stored as 1.
        Assert.Contains(Stored("Lantern.m_fuelItem", "\"coal\""), shown);
        Assert.Contains(Stored("HasFields", 1), shown);
        Assert.Contains(Stored("HasFieldsLantern", 1), shown);
        // The live component value prints unquoted.
        Assert.Contains("Lantern.m_fuelItem = coal", shown);

        // The fuel item row is still selected: fx_flame names a real prefab, but it lacks the
        // component this field needs, so the value is refused.
        Assert.Contains("status (error): Prefab 'fx_flame' has no ItemDrop component.", Run("type value fx_flame", "enter"));
        Assert.Contains("status (error): No prefab named 'nothing'.", Run("row Lantern.m_flameFx", "type value nothing", "enter"));
        // Neither refusal changes what was there before.
        shown = Host.Run("show lantern1");
        Assert.Contains("Lantern.m_fuelItem = coal", shown);
        Assert.Contains("Lantern.m_flameFx = fx_flame", shown);
    }

    [Fact]
    public void Job12_ResetField_RestoresPrefabValue()
    {
        Open("lantern1");
        // Stores an override first, so Reset has something to undo.
        Run("row Lantern.m_range", "type value 12", "enter");
        // The filter brings the reset row back on screen after the list refreshes.
        string screen = Run("click Reset", "type filter m_range");
        Assert.Contains("status: Reset 'Lantern.m_range' to the prefab value.", screen);
        Assert.Contains(" Lantern.m_range = 8.5 (float)", screen);
        string shown = Host.Run("show lantern1");
        Assert.Contains("Lantern.m_range = 8.5", shown);
        // A reset removes the stored key rather than storing the prefab's 8.5.
        Assert.DoesNotContain($"<{"Lantern.m_range".GetStableHashCode()}>", shown);
    }

    [Fact]
    public void Job13_Bulk_AppliesToSamePrefabInRadius()
    {
        Open("lantern1");
        // The 4 objects within the default 32 m are lantern1 itself, lantern2, lantern_unloaded
        // and lantern_north.
        Assert.Contains("status: Applied to 4/4 same-prefab objects in 32m.", Run("row fuel", "type value 9", "click Radius"));
        Assert.Contains(Stored("fuel", 9), Host.Run("show lantern_unloaded"));
        Assert.Contains(Stored("fuel", 9), Host.Run("show lantern_north"));
        // lantern_far is out of range, and lantern3 is another prefab.
        Assert.Contains(Stored("fuel", 1), Host.Run("show lantern_far"));
        Assert.Contains(Stored("fuel", 1), Host.Run("show lantern3"));

        // "Sector 2" is the second Sector button, which matches by component: the four same-prefab
        // lanterns in this sector plus lantern3.
        Assert.Contains("status: Applied to 5/5 same-component objects in this sector.",
            Run("row Lantern.m_range", "type value 20", "click Sector 2"));
        Assert.Contains("Lantern.m_range = 20", Host.Run("show lantern3"));
        // lantern_north lies in the next sector, so it keeps the prefab value.
        Assert.Contains("Lantern.m_range = 8.5", Host.Run("show lantern_north"));

        // The radius box clamps 500 to 256 and saves that to the .cfg.
        Assert.Contains("radius \"256\"", Run("type radius 500", "enter"));
        Assert.Contains("bulkRadius = 256", File.ReadAllText(Host.Config.ConfigFilePath));
        // Text that is not a number leaves 256 in place when the box loses focus.
        Assert.Contains("radius \"256\"", Run("type radius abc", "blur"));

        // The info line counts the override the field bulk made; without auto-apply the key bulk alone
        // sets 'wick', and the selected label follows.
        string screen = Run("set Panel autoApply false", "row wick", "click Radius");
        Assert.Contains("  |  7 fields  |  1 overrides  |", screen);
        Assert.Contains("selected: Key: wick\n", screen);
    }

    [Fact]
    public void Job14_Favorites_PinSortsFirstAndSavesFile()
    {
        // The favorites file lives in the test's config folder.
        string file = Path.Combine(ConfigPath, "brabeto.valheim.tractor.favorites.txt");
        Open("lantern1");
        string screen = Run("star spawn_point");
        Assert.Contains("status: Pinned 'spawn_point'.", screen);
        // Pinning moves the row to the top of the list.
        Assert.Contains(" spawn_point = ", FirstRow(screen));
        Assert.Contains("key\tspawn_point", File.ReadAllLines(file));

        // Starring a pinned row unpins it and removes its line from the file.
        screen = Run("star spawn_point");
        Assert.Contains("status: Unpinned 'spawn_point'.", screen);
        Assert.DoesNotContain("spawn_point", FirstRow(screen));
        Assert.DoesNotContain("key\tspawn_point", File.ReadAllLines(file));
    }

    [Fact]
    public void Job15_Reload_RereadsTargetUntilGone()
    {
        Open("lantern2");
        // Changes the stored value behind the panel's back, so only a reread can show 6.
        Host.World.Zdos["lantern2"].Set("fuel".GetStableHashCode(), 6f);
        string screen = Run("click Reload");
        Assert.Contains("status: Reloaded.", screen);
        Assert.Contains(" fuel = 6 (float)", screen);

        // Once the object is destroyed, Reload reports an error instead of rereading.
        screen = Run("destroy lantern2", "click Reload");
        Assert.Contains("status (error): Target ZDO is gone.", screen);
    }

    [Fact]
    public void Job16_Drag_SavesPositionAndSettingMovesPanel()
    {
        Open("lantern1");
        // The drag ends at -600, -10, and the position is saved to the .cfg right away.
        Assert.Contains("position: -600, -10 |", Run("drag 30 -15"));
        Assert.Contains("position = -600, -10", File.ReadAllText(Host.Config.ConfigFilePath));
        // Closing with Escape and reopening with F8 keeps the dragged position.
        Assert.Contains("position: -600, -10 |", Run("key Escape", "key F8"));
        // Changing the setting moves the open panel at once.
        Assert.Contains("position: 100, 50 |", Run("set Panel position 100, 50"));
    }

    [Fact]
    public void Job17_Scroll_FixedRowsPerNotchAndTopOnRefresh()
    {
        // Enough stored keys on the marker to scroll several notches (the marker prefab then offers
        // them as "(not set)" for the rest of the process; no other test here uses it).
        for (int i = 0; i < 24; i++) Host.World.Zdos["marker"].Set(("scroll_pad_" + i).GetStableHashCode(), i);
        // A negative notch scrolls down three rows (1 → 4 → 7), a positive one back up three, and
        // Reload returns to the top.
        Assert.Contains("rows: 1-", Open("marker"));
        Assert.Contains("rows: 4-", Run("scroll -1"));
        Assert.Contains("rows: 7-", Run("scroll -1"));
        Assert.Contains("rows: 4-", Run("scroll 1"));
        Assert.Contains("rows: 1-", Run("click Reload"));
    }

    [Fact]
    public void Job18_RowHighlight_PointerTintsSelectedStronger()
    {
        Open("lantern1");
        // Pointing alone gives '~'; selecting gives '>'.
        Assert.Equal('~', Mark(Run("point color"), "color"));
        Assert.Equal('>', Mark(Run("row color"), "color"));
        string screen = Run("point fuel");
        // The selected row keeps '>' while the pointer marks another row.
        Assert.Equal('>', Mark(screen, "color"));
        Assert.Equal('~', Mark(screen, "fuel"));
        Assert.Equal(' ', Mark(Run("unpoint"), "fuel"));
    }

    [Fact]
    public void Job19_ThemeAndFont_ChangeRebuildsPanel()
    {
        string screen = Open("lantern1");
        Assert.Contains("background: woodpanel_trophys", screen);
        Assert.Contains("☆ 🔑 fuel = ", screen);
        // Changing the theme closes the panel; F8 reopens it with the new background.
        Assert.Contains("panel: closed", Run("set Panel uiTheme Dark"));
        Assert.Contains("background: Tractor.White", Run("key F8"));

        Assert.Contains("panel: closed", Run("set Panel uiFont Game"));
        // The Game font swaps the star and key icons for plain glyphs.
        Assert.Contains("· • fuel = ", Run("key F8"));
    }

    [Fact]
    public void Job20_Names_FromCatalogWithBoolsAndHasFields()
    {
        string screen = Open("lantern1");
        // Hashed keys show by their catalog names, and a bool key shows as true with type bool.
        Assert.Contains(" fuel = 2.5 (float)", screen);
        Assert.Contains(" enabled = true (bool)", screen);
        // A field override followed by Reload makes the HasFields flags appear as bool rows.
        screen = Run("row Lantern.m_charges", "type value 4", "enter", "click Reload", "type filter HasFields");
        Assert.Contains(" HasFields = true (bool)", screen);
        Assert.Contains(" HasFieldsLantern = true (bool)", screen);
        // A key the catalog can't name shows as its hash in angle brackets, which the "<" filter
        // finds.
        Assert.Contains($" <{"mystery_value".GetStableHashCode()}> = 7 (int)", Run("type filter <"));
    }
}
