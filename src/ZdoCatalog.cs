/*
 * Translates the game's integer key hashes back into readable names and supplies per-class lists
 * of typed keys, both read from two embedded tab-separated resources. Every public method calls
 * EnsureLoaded first, so both resources are parsed once, on first use, into static collections.
 * Names can also be added at runtime through Register. CollectKnownKeys walks a class and its base
 * classes to gather the typed keys that apply to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Tractor;

// Name catalog behind the navigator: readable names for the game's
// GetStableHashCode keys, loaded from embedded resources generated at
// development time.
public static class ZdoCatalog
{
    private const string NameResourceName = "Tractor.catalog.tsv";
    private const string KeyResourceName = "Tractor.keys.tsv";

    // Hash-to-name catalog and the hashes known to hold bools.
    private static Dictionary<int, string> _names;
    private static HashSet<int> _boolHashes;

    // Semantic key inventory: per-class base classes and typed keys.
    private static Dictionary<string, string[]> _classBases;
    private static Dictionary<string, List<ZdoKnownKey>> _classKeys;

    /// <summary>
    /// Unknown hashes fall back to the number in angle brackets, so 12345 becomes "&lt;12345&gt;".
    /// The call never fails for an unmapped key.
    /// </summary>
    public static string GetName(int hash)
    {
        EnsureLoaded();
        return _names.TryGetValue(hash, out string name)
            ? name
            : "<" + hash.ToString(CultureInfo.InvariantCulture) + ">";
    }

    public static bool IsBool(int hash)
    {
        EnsureLoaded();
        return _boolHashes.Contains(hash);
    }

    // Registers a name observed at runtime so its hash can be decoded;
    // HasFields* names count as bools.
    public static void Register(string name)
    {
        EnsureLoaded();
        int hash = StringExtensionMethods.GetStableHashCode(name);
        // The first name seen for a hash is kept. Because EnsureLoaded runs first, a catalog name
        // is never replaced by a runtime one, and a colliding runtime name is dropped.
        if (_names.ContainsKey(hash))
        {
            return;
        }

        _names.Add(hash, name);
        if (name.StartsWith("HasFields", StringComparison.Ordinal))
        {
            _boolHashes.Add(hash);
        }
    }

    // The build-time semantic inventory merged over the declared context class
    // and its base chain, most-derived (declared) entry winning.
    public static void CollectKnownKeys(string className, Dictionary<int, ZdoKnownKey> keys)
    {
        EnsureLoaded();
        CollectKnownKeys(className, keys, new HashSet<string>(StringComparer.Ordinal));
    }

    private static void CollectKnownKeys(
        string className, Dictionary<int, ZdoKnownKey> keys, HashSet<string> visited)
    {
        // The visited set stops cycles in the base data and skips a base reached twice through
        // different paths.
        if (!visited.Add(className))
        {
            return;
        }

        if (_classKeys.TryGetValue(className, out var own))
        {
            for (int i = 0; i < own.Count; i++)
            {
                ZdoKnownKey key = own[i];
                // Entries already in the dictionary, whether from the caller or from an earlier
                // class in the walk, are never overwritten. The class's own keys go in before any
                // base is visited, and the first listed base is walked in full before the second,
                // so earlier bases win over later ones.
                if (!keys.ContainsKey(key.Hash))
                {
                    keys.Add(key.Hash, key);
                }
            }
        }

        if (_classBases.TryGetValue(className, out string[] bases))
        {
            for (int i = 0; i < bases.Length; i++)
            {
                CollectKnownKeys(bases[i], keys, visited);
            }
        }
    }

    private static void EnsureLoaded()
    {
        // A non-null _names is the loaded flag. It is set before parsing, so a missing resource
        // leaves empty collections and loading is not attempted again.
        if (_names != null)
        {
            return;
        }

        _names = new Dictionary<int, string>(20595);
        _boolHashes = new HashSet<int>();
        _classBases = new Dictionary<string, string[]>(StringComparer.Ordinal);
        _classKeys = new Dictionary<string, List<ZdoKnownKey>>(StringComparer.Ordinal);
        LoadNames();
        LoadKeys();
    }

    // Name catalog lines: K<hash><TAB>name, or B<hash> for a bool key.
    private static void LoadNames()
    {
        using (Stream stream = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream(NameResourceName))
        {
            if (stream == null)
            {
                Tractor.LogError("Missing embedded resource: " + NameResourceName);
                return;
            }

            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Lines shorter than three characters are skipped without parsing.
                    if (line.Length < 3)
                    {
                        continue;
                    }

                    if (line[0] == 'B')
                    {
                        if (int.TryParse(
                            line.Substring(1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int boolHash))
                        {
                            _boolHashes.Add(boolHash);
                        }
                    }
                    else if (line[0] == 'K')
                    {
                        // The tab must come at index 2 or later, so at least one digit sits
                        // between the K and the tab. For "K123\tFoo", tab is 4, Substring(1, 3) is
                        // "123", and the name is everything after the first tab.
                        int tab = line.IndexOf('\t');
                        if (tab >= 2 && int.TryParse(
                            line.Substring(1, tab - 1), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int hash))
                        {
                            string name = line.Substring(tab + 1);
                            // Indexer assignment means a later line for the same hash replaces an
                            // earlier one, unlike Register.
                            _names[hash] = name;
                            if (name.StartsWith("HasFields", StringComparison.Ordinal))
                            {
                                _boolHashes.Add(hash);
                            }
                        }
                    }
                }
            }
        }
    }

    // Key inventory lines: C<TAB>class<TAB>bases (space-separated) and
    // K<TAB>class<TAB>name<TAB>hash<TAB>type; keys of unknown type are skipped.
    private static void LoadKeys()
    {
        using (Stream stream = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream(KeyResourceName))
        {
            if (stream == null)
            {
                Tractor.LogError("Missing embedded resource: " + KeyResourceName);
                return;
            }

            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Blank or single-field lines give fewer than two parts and are skipped. Lines
                    // tagged neither C nor K are dropped further down.
                    string[] parts = line.Split('\t');
                    if (parts.Length < 2)
                    {
                        continue;
                    }

                    string className = parts[1];

                    if (parts[0] == "C")
                    {
                        // A class with an empty or missing bases field gets an empty array, so it
                        // still stops the base walk cleanly. A repeated C line for the same class
                        // replaces the earlier one.
                        string[] bases = parts.Length >= 3 && parts[2].Length > 0
                            ? parts[2].Split(
                                new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                            : Array.Empty<string>();
                        _classBases[className] = bases;
                        continue;
                    }

                    if (parts[0] != "K" || parts.Length < 5)
                    {
                        continue;
                    }

                    // A K line is kept only when its hash parses as an int and its type name is
                    // known.
                    if (!int.TryParse(
                        parts[3], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int hash)
                        || !TryParseKeyType(parts[4], out ZdoKeyType keyType, out bool isBool))
                    {
                        continue;
                    }

                    if (!_classKeys.TryGetValue(className, out List<ZdoKnownKey> keys))
                    {
                        keys = new List<ZdoKnownKey>();
                        _classKeys.Add(className, keys);
                    }

                    // Keys are appended in file order, and duplicates within a class are kept
                    // here. CollectKnownKeys then keeps only the first entry per hash.
                    keys.Add(new ZdoKnownKey(parts[2], hash, keyType, isBool));
                }
            }
        }
    }

    // Maps the inventory's type names to ZdoKeyType; "bool" is an int key
    // flagged as bool.
    private static bool TryParseKeyType(string text, out ZdoKeyType type, out bool isBool)
    {
        isBool = false;
        switch (text)
        {
            case "int":
                type = ZdoKeyType.Int;
                return true;
            case "bool":
                type = ZdoKeyType.Int;
                isBool = true;
                return true;
            case "float":
                type = ZdoKeyType.Float;
                return true;
            case "long":
                type = ZdoKeyType.Long;
                return true;
            case "string":
                type = ZdoKeyType.String;
                return true;
            case "vec3":
                type = ZdoKeyType.Vector3;
                return true;
            case "quat":
                type = ZdoKeyType.Quaternion;
                return true;
            case "bytes":
                type = ZdoKeyType.Bytes;
                return true;
            // The out parameters must be assigned even on failure, so type gets a placeholder that
            // callers ignore because the method returns false.
            default:
                type = ZdoKeyType.String;
                return false;
        }
    }
}
