/*
 * Skips Minimap.Update entirely while the panel is open, unless the mod is disabled.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(Minimap))]
static class MinimapPatch
{
    [HarmonyPatch(nameof(Minimap.Update)), HarmonyPrefix]
    static bool UpdatePrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
