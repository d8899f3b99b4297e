/*
 * Keeps two in-memory sets of favorite names, keys and fields, loaded from a text file and written
 * back in full after every toggle. Load must run before the sets mean anything; until then, or
 * after a missing or unreadable file, both sets are empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Tractor;

// Favorites live in a .txt beside the configs, one per line as "<kind>\t<name>".
public static class Favorites
{
    private const string FileName = "brabeto.valheim.tractor.favorites.txt";

    /// <summary>
    /// Ordinal comparison makes favorites case-sensitive, so "Wood" and "wood" are separate
    /// entries.
    /// </summary>
    private static readonly HashSet<string> _keys = new(StringComparer.Ordinal);
    private static readonly HashSet<string> _fields = new(StringComparer.Ordinal);

    public static void Load()
    {
        // Clearing first means a reload drops entries removed from the file, and a failed read
        // leaves nothing half-loaded from before.
        _keys.Clear();
        _fields.Clear();

        string filePath = GetFilePath();
        if (!File.Exists(filePath)) return;

        try
        {
            foreach (string rawLine in File.ReadAllLines(filePath))
            {
                string line = rawLine.Trim();
                // The whole line was trimmed, so a line like "key\t" with an empty name loses its
                // tab and is dropped by the tab check below.
                if (line.Length == 0 || line[0] == '#') continue;

                int tab = line.IndexOf('\t');
                if (tab < 0) continue;

                string kind = line.Substring(0, tab).Trim();
                string name = line.Substring(tab + 1).Trim();
                if (name.Length == 0) continue;

                // Kinds other than "key" and "field" are ignored silently.
                if (kind == "key") _keys.Add(name);
                else if (kind == "field") _fields.Add(name);
            }
        }
        catch (Exception exception)
        {
            Tractor.LogWarning("Could not read favorites: " + exception.Message);
        }
    }

    public static bool IsKey(string name) => _keys.Contains(name);
    public static bool IsField(string name) => _fields.Contains(name);

    // Returns whether the name is now a favorite.
    public static bool ToggleKey(string name) => Toggle(_keys, name);
    public static bool ToggleField(string name) => Toggle(_fields, name);

    private static bool Toggle(HashSet<string> names, string name)
    {
        // HashSet.Add returns false when the name is already present, which selects removal
        // instead.
        bool nowFavorite = names.Add(name);
        if (!nowFavorite) names.Remove(name);

        // The toggle stays in memory even if Save fails and only logs a warning.
        Save();
        return nowFavorite;
    }

    private static void Save()
    {
        var lines = new List<string>(_keys.Count + _fields.Count);
        foreach (string name in _keys) lines.Add("key\t" + name);
        foreach (string name in _fields) lines.Add("field\t" + name);
        // Case-insensitive sorting gives a stable file order: all "field" lines come before "key"
        // lines, and "key\tA" precedes "key\tb".
        lines.Sort(StringComparer.OrdinalIgnoreCase);

        try
        {
            File.WriteAllLines(GetFilePath(), lines);
        }
        catch (Exception exception)
        {
            Tractor.LogWarning("Could not write favorites: " + exception.Message);
        }
    }

    private static string GetFilePath() => Path.Combine(Paths.ConfigPath, FileName);
}
