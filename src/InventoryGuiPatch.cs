/*
 * Skips InventoryGui.Update entirely while the panel is open, unless the mod is disabled.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(InventoryGui))]
static class InventoryGuiPatch
{
    [HarmonyPatch(nameof(InventoryGui.Update)), HarmonyPrefix]
    static bool UpdatePrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
