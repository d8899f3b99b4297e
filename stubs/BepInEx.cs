// Stand-in for the BepInEx 5 mod loader (BepInEx, BepInEx.Configuration, BepInEx.Logging,
// BepInEx.Bootstrap): plug-in start-up, the .cfg settings file and the console log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // The host sets the folder.
        public static string ConfigPath { get; set; } = "BepInEx/config";
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Maps a GUID to the plug-in component itself, unlike BepInEx, where the value is a
        /// PluginInfo that holds the plug-in in its Instance property.
        /// </summary>
        public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();

        // Starts each [BepInPlugin] class of the assembly on a game object of its own, once a process.
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null || PluginInfos.ContainsKey(info.GUID)) continue;
                var host = new GameObject("BepInEx_Manager");
                PluginInfos[info.GUID] = (BaseUnityPlugin)host.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string name) { _name = name; }
        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        private void Write(string level, object data) => System.Console.Error.WriteLine($"[{level,-7}:{_name,10}] {data}");
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { Description = description; AcceptableValues = acceptableValues; }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Section = section; Key = key; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);

        // Text that does not parse leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            if (ConfigFile.TryDeserialize(value, SettingType, out object parsed)) BoxedValue = parsed;
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (Equals(_value, clamped)) return;
                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        internal void Load(T value) => _value = Clamp(value);

        private T Clamp(T value) => Description?.AcceptableValues is AcceptableValueBase range ? (T)range.Clamp(value) : value;
    }

    // The .cfg file: "[section]" lines, then "key = value" under a "# description" line.
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _fileValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public IEnumerable<ConfigEntryBase> Values => _entries;

        public ConfigEntryBase this[string section, string key] => _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (this[section, key] is ConfigEntry<T> existing) return existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            if (_fileValues.TryGetValue((section, key), out string text) && TryDeserialize(text, typeof(T), out object value))
                entry.Load((T)value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        private void Read()
        {
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (equals > 0 && line[0] != '#')
                    _fileValues[(section, line.Substring(0, equals).Trim())] = line.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Writes each entry as only a "# description" line and a "key = value" line. BepInEx also
        /// writes a header, "##" description lines, and lines for the setting type, default value
        /// and acceptable values.
        /// </summary>
        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var lines = new List<string>();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add(string.Empty);
                foreach (ConfigEntryBase entry in section)
                {
                    lines.Add("# " + entry.Description?.Description);
                    lines.Add(entry.Key + " = " + entry.GetSerializedValue());
                    lines.Add(string.Empty);
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Serialize(object value) => value switch
        {
            Vector2 v => v.x.ToString(CultureInfo.InvariantCulture) + ", " + v.y.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value?.ToString() ?? string.Empty
        };

        internal static bool TryDeserialize(string text, Type type, out object value)
        {
            value = null;
            text = text.Trim();
            if (type.IsEnum) return Enum.TryParse(type, text, true, out value) && Enum.IsDefined(type, value);
            if (type == typeof(Vector2))
            {
                string[] parts = text.Split(',');
                if (parts.Length != 2 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
                value = new Vector2(x, y);
                return true;
            }
            try { value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return false; }
        }
    }
}
