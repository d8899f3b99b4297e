/*
 * Skips PlayerController.TakeInput while the panel is open, so the character gets no movement
 * input.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(PlayerController))]
static class PlayerControllerPatch
{
    [HarmonyPatch(nameof(PlayerController.TakeInput)), HarmonyPrefix]
    static bool TakeInputPrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
