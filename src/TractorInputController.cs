using UnityEngine;

namespace Tractor;

// Decides whether the player may take input this frame: not while the editor is open, and not on
// the frame the open/close shortcut was pressed.
public static class TractorInputController
{
    // The frame the shortcut toggled the panel; further calls in that frame are blocked and don't
    // toggle again.
    private static int _shortcutFrame = -1;

    public static bool TakeInput()
    {
        if (_shortcutFrame == Time.frameCount) return false;

        // The toggle takes the press, so the game never sees that frame's input.
        if (IsShortcutPressed())
        {
            _shortcutFrame = Time.frameCount;
            TractorPanel.ToggleHovered();
            return false;
        }

        // Input stays blocked for as long as the panel is open.
        return !TractorPanel.IsOpen;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so either the key alone or Shift held with a right-click
    /// counts.
    /// </summary>
    private static bool IsShortcutPressed() =>
        ZInput.GetKeyDown(PluginConfig.OpenKey.Value, true) || IsShiftHeld() && ZInput.GetMouseButtonDown(1);

    private static bool IsShiftHeld() =>
        ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
}
