/*
 * Skips Chat.Update entirely while the panel is open, unless the mod is disabled.
 */
using HarmonyLib;

namespace Tractor;

[HarmonyPatch(typeof(Chat))]
static class ChatPatch
{
    [HarmonyPatch(nameof(Chat.Update)), HarmonyPrefix]
    static bool UpdatePrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
