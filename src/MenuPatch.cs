/*
 * Skips Menu.Update while the panel is open and also on the frame it closed.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(Menu))]
static class MenuPatch
{
    [HarmonyPatch(nameof(Menu.Update)), HarmonyPrefix]
    static bool UpdatePrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen && !TractorPanel.WasClosedThisFrame;
    }
}
