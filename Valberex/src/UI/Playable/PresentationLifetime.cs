/*
 * Helpers for Godot tweens: stopping a tween held in a field, and adding steps while disposing the
 * C# wrapper objects each step call returns.
 */
using Godot;
using System;

namespace Valberex.UI.Playable;

internal static class PresentationLifetime
{
    /// <summary>
    /// Clears the caller's field first, so it is null even when the tween is already gone. Kill
    /// runs only on a live instance, and every non-null wrapper is disposed.
    /// </summary>
    internal static void Stop(ref Tween? tween)
    {
        var current = tween;
        tween = null;
        if (current is null)
            return;
        if (GodotObject.IsInstanceValid(current))
            current.Kill();
        current.Dispose();
    }
    internal static void Property(
        Tween tween,
        GodotObject target,
        string property,
        Variant value,
        double duration,
        Tween.TransitionType? transition = null,
        Tween.EaseType? ease = null)
    {
        // The step stays on the tween; only the returned tweener wrapper is disposed when the
        // method exits.
        using var tweener = tween.TweenProperty(
            target,
            property,
            value,
            duration);
        if (transition is {} mode)
            tweener.SetTrans(mode);
        if (ease is {} curve)
            tweener.SetEase(curve);
    }
    internal static void Interval(Tween tween, double duration)
    {
        using var _ = tween.TweenInterval(duration);
    }
    internal static void Callback(Tween tween, Action action)
    {
        using var _ = tween.TweenCallback(Callable.From(action));
    }
}
