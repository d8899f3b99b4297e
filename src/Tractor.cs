/*
 * Sets up the plugin when the mod loader calls Awake: it stores the logger, binds the
 * configuration, loads favorites and applies every Harmony patch in this assembly. The static Log
 * methods add an invariant-culture timestamp to each message.
 */
using System;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace Tractor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class Tractor : BaseUnityPlugin
    {
        public const string PluginGuid = "brabeto.valheim.tractor";
        public const string PluginName = "Tractor";
        public const string PluginVersion = "1.8.4";

        private static ManualLogSource _logger;

        private void Awake()
        {
            // Stored first so that the static Log methods work during config binding and favorites
            // loading.
            _logger = Logger;
            PluginConfig.BindConfig(Config);
            Favorites.Load();

            new Harmony(PluginGuid).PatchAll(Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Depends on Awake having set _logger; the invariant format keeps timestamps the same on
        /// every system locale.
        /// </summary>
        public static void LogInfo(object obj) { _logger.LogInfo($"[{System.DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo)}] {obj}"); }

        public static void LogWarning(object obj) { _logger.LogWarning($"[{System.DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo)}] {obj}"); }

        public static void LogError(object obj) { _logger.LogError($"[{System.DateTime.Now.ToString(DateTimeFormatInfo.InvariantInfo)}] {obj}"); }
    }
}
