/*
 * Registers the "earth_" movement, run, interact, recenter and pause actions at runtime, binding
 * each to a keyboard key and a gamepad axis or button. Actions the project already defines keep
 * their own keys, and repeated calls add no duplicate gamepad events.
 */
using Godot;

namespace Valberex.Exploration;

/// <summary>Adds controller-compatible actions without touching the project input map.</summary>
public static class EarthInput
{
    public static void Ensure()
    {
        // The key bindings must come first, because KeyAction creates each action that Axis and
        // Button then add events to.
        KeyAction("earth_move_left", Key.A);
        KeyAction("earth_move_right", Key.D);
        KeyAction("earth_move_forward", Key.W);
        KeyAction("earth_move_back", Key.S);
        KeyAction("earth_run", Key.Shift);
        KeyAction("earth_interact", Key.E);
        KeyAction("earth_recenter", Key.R);
        KeyAction("earth_pause", Key.Escape);
        Axis("earth_move_left", JoyAxis.LeftX, -1);
        Axis("earth_move_right", JoyAxis.LeftX, 1);
        Axis("earth_move_forward", JoyAxis.LeftY, -1);
        Axis("earth_move_back", JoyAxis.LeftY, 1);
        Button("earth_run", JoyButton.LeftStick);
        Button("earth_interact", JoyButton.A);
        Button("earth_recenter", JoyButton.RightStick);
        Button("earth_pause", JoyButton.Start);
    }
    private static void KeyAction(string name, Key key)
    {
        // An existing action returns here with no key added, so the project's own key binding is
        // left alone.
        if (InputMap.HasAction(name)) return;
        // 0.18 is the deadzone, so small stick drift below it does not trigger the movement
        // actions.
        InputMap.AddAction(name, 0.18f);
        using var ev = new InputEventKey { PhysicalKeycode = key };
        InputMap.ActionAddEvent(name, ev);
    }
    private static void Axis(string name, JoyAxis axis, float value)
    {
        // Device -1 matches every connected pad; the ActionHasEvent check keeps a second Ensure
        // call from adding a duplicate event.
        using var ev = new InputEventJoypadMotion { Axis=axis, AxisValue=value, Device=-1 };
        if (!InputMap.ActionHasEvent(name, ev)) InputMap.ActionAddEvent(name, ev);
    }
    private static void Button(string name, JoyButton button)
    {
        using var ev = new InputEventJoypadButton { ButtonIndex=button, Device=-1 };
        if (!InputMap.ActionHasEvent(name, ev)) InputMap.ActionAddEvent(name, ev);
    }
}
