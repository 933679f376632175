/*
 * Animates small UI feedback: button tints on hover, focus and press, and a fade-in for newly
 * shown controls. IsReduced gates both, checking in turn the static ReduceMotion flag, a
 * "--reduce-motion" user argument, and a boolean "reduce_motion" meta on the node or any ancestor.
 * AttachButton wires handlers at most once per button, and those handlers share one captured tween
 * and an exiting flag.
 */
using Godot;
using System;

namespace Valberex.UI.Design;

public static class FantasyMotion
{
    private const string Attached = "fantasy_motion_attached";
    /// <summary>
    /// Holds the command-line scan result; null until IsReduced first runs, after which the scan is
    /// not repeated.
    /// </summary>
    private static bool? _commandLineReduced;
    public static bool ReduceMotion { get; set; }

    public static bool IsReduced(Node node)
    {
        if (ReduceMotion || (_commandLineReduced ??= Array.IndexOf(OS.GetCmdlineUserArgs(), "--reduce-motion") >= 0))
            return true;
        // Walks from the node up to the root; a "reduce_motion" meta that is not a bool, or is
        // false, does not stop the walk.
        for (var current = node; current != null; current = current.GetParent())
            if (current.HasMeta("reduce_motion") && current.GetMeta("reduce_motion").VariantType == Variant.Type.Bool &&
                current.GetMeta("reduce_motion").AsBool()) return true;
        return false;
    }

    public static void AttachButton(Button button)
    {
        // Marker meta so calling StyleButton again on the same button does not stack a second set
        // of handlers.
        if (button.HasMeta(Attached)) return;
        button.SetMeta(Attached, true);
        Tween feedback = null;
        var exiting = false;
        void Tint(Color color)
        {
            if (exiting || !GodotObject.IsInstanceValid(button) || !button.IsInsideTree()) return;
            // Stops any running tint first so only one tween drives self_modulate; when reduced,
            // the tint snaps back to white instead of animating.
            KillTween(); if (IsReduced(button)) { button.SelfModulate = Colors.White; return; }
            feedback = button.CreateTween();
            using var tint = feedback.TweenProperty(button, "self_modulate", color, FantasyTokens.ButtonMotion);
            tint.SetTrans(Tween.TransitionType.Sine);
        }
        button.MouseEntered += () => { if (!button.Disabled) Tint(new Color(1.06f, 1.04f, 1.0f)); };
        button.MouseExited += () => Tint(Colors.White);
        button.FocusEntered += () => { if (!button.Disabled) Tint(new Color(1.06f, 1.04f, 1.0f)); };
        button.FocusExited += () => Tint(Colors.White);
        button.ButtonDown += () => { if (!button.Disabled) Tint(new Color(0.94f, 0.94f, 0.96f)); };
        button.ButtonUp += () => Tint(Colors.White);
        button.TreeEntered += () => exiting = false;
        // Sets the flag before killing the tween so that no handler firing during exit starts a
        // new one.
        button.TreeExiting += () => { exiting = true; KillTween(); };
        // Clears the shared field before killing, so Tint always sees either a live tween or null.
        void KillTween() { var old = feedback; feedback = null; if (old == null) return; if (GodotObject.IsInstanceValid(old)) old.Kill(); old.Dispose(); }
    }

    public static void Entrance(Control control)
    {
        if (IsReduced(control) || !control.IsInsideTree()) return;
        // Fades from 88% of the current alpha back to it; for example, alpha 1 starts at .88 and
        // rises to 1 over PanelEntrance.
        var target = control.Modulate; control.Modulate = new Color(target.R, target.G, target.B, target.A * .88f);
        using var tween = control.CreateTween(); using var tweener = tween.TweenProperty(control, "modulate", target, FantasyTokens.PanelEntrance);
        tweener.SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
    }
}
