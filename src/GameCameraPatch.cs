using HarmonyLib;

namespace Tractor;

// The camera captures the mouse every frame, which steals input from the editor.
// Skip it and keep the cursor visible while the panel is open.
[HarmonyPatch(typeof(GameCamera))]
static class GameCameraPatch
{
    [HarmonyPatch(nameof(GameCamera.UpdateMouseCapture)), HarmonyPrefix]
    static bool UpdateMouseCapturePrefix()
    {
        // With the mod off or the panel closed, the camera runs as normal.
        if (!PluginConfig.IsModEnabled.Value || !TractorPanel.IsOpen) return true;

        // The cursor is kept visible on every frame the capture is skipped.
        TractorPanel.KeepCursorVisible();
        return false;
    }

    // The free-fly camera reads input as well; stop it while the panel is open.
    [HarmonyPatch(nameof(GameCamera.UpdateFreeFly)), HarmonyPrefix]
    static bool UpdateFreeFlyPrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        return !TractorPanel.IsOpen;
    }
}
