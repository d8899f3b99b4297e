// Stand-in for ComfyLib, a config helper no registry serves: binding settings in order and
// running a handler on every change of a setting.
using System;
using BepInEx.Configuration;

namespace ComfyLib
{
    public static class ConfigFileExtensions
    {
        // The file keeps its entries in the order they are bound.
        public static ConfigEntry<T> BindInOrder<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));

        public static void OnSettingChanged<T>(this ConfigEntry<T> configEntry, Action settingChangedHandler) =>
            configEntry.SettingChanged += (_, _) => settingChangedHandler();

        public static void OnSettingChanged<T>(this ConfigEntry<T> configEntry, Action<T> settingChangedHandler) =>
            configEntry.SettingChanged += (_, _) => settingChangedHandler(configEntry.Value);
    }
}
