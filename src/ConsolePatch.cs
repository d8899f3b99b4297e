/*
 * Skips Console.Update entirely while the panel is open, unless the mod is disabled.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(Console))]
static class ConsolePatch
{
    [HarmonyPatch(nameof(Console.Update)), HarmonyPrefix]
    static bool UpdatePrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
