/*
 * Hooks the Player input and update path: the input prefix delegates to TractorInputController,
 * and a transpiler injects a call so the panel updates every frame right after hover detection.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using static HarmonyLib.AccessTools;

namespace Tractor;

[HarmonyPatch(typeof(Player))]
static class PlayerPatch
{
    [HarmonyPatch(nameof(Player.TakeInput)), HarmonyPrefix]
    static bool TakeInputPrefix()
    {
        if (!PluginConfig.IsModEnabled.Value) return true;
        // Returning false skips the game's Player.TakeInput for this frame.
        return TractorInputController.TakeInput();
    }

    [HarmonyPatch(nameof(Player.Update)), HarmonyTranspiler]
    static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        // Finds the first call to Player.UpdateHover, steps past it and inserts an argument-free
        // static call, which leaves the stack untouched; if the call is not found, patching throws
        // instead of silently doing nothing.
        return new CodeMatcher(instructions)
            .Start()
            .MatchStartForward([
                new(OpCodes.Call, Method(typeof(Player), nameof(Player.UpdateHover))),
            ])
            .ThrowIfInvalid("Could not patch Player.Update()! (update-hover)")
            .Advance(1)
            .InsertAndAdvance([
                new(OpCodes.Call, Method(typeof(PlayerPatch), nameof(UpdateHoverPostDelegate)))
            ])
            .InstructionEnumeration();
    }

    // Runs right after Player.UpdateHover, so the panel works with this frame's hover.
    static void UpdateHoverPostDelegate()
    {
        if (!PluginConfig.IsModEnabled.Value) return;

        TractorPanel.Update();
    }
}
