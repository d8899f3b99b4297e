/*
 * Makes ZInput report zero mouse-wheel scroll while the mod is enabled and the Tractor panel is
 * open.
 */
using HarmonyLib;

namespace Tractor
{
    [HarmonyPatch(typeof(ZInput))]
    internal static class ZInputPatch
    {
        [HarmonyPrefix]
        [HarmonyPatch("GetMouseScrollWheel")]
        private static bool GetMouseScrollWheelPrefix(ref float __result)
        {
            if (!PluginConfig.IsModEnabled.Value || !TractorPanel.IsOpen) return true;
            __result = 0f;
            // Returning false skips the original method, so zero is the result.
            return false;
        }
    }
}
