/*
 * Writes a JSON snapshot of the current scene about ten times a second, but only in debug builds
 * while the enable file exists. Each tick records scene changes into a bounded route history,
 * lists visible buttons, text fields and scroll containers with their rectangles, gathers audit
 * results from the scene root, and reads battle and tutorial state from the creation flow before
 * writing the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;

namespace Valberex.UI.Shell;

/// <summary>Diagnostics only: observes production UI and gameplay state; never injects input.</summary>
public partial class ProductionUiProbe : Node
{
    public const string EnablePath = "user://qa/production-ui-enabled";
    private const string StatePath = "user://qa/production-ui-state.json";
    private double _clock;
    private long _sequence;
    /// <summary>
    /// Holds at most 48 scene changes, oldest first, each with the scene path and engine ticks.
    /// </summary>
    private readonly Queue<Godot.Collections.Dictionary> _routes = new();
    private string _previous = "";

    public override void _Process(double delta)
    {
        if (!OS.HasFeature("debug") || !FileAccess.FileExists(EnablePath)) return;
        _clock += delta; if (_clock < .1) return; _clock = 0;
        var scene = GetTree().CurrentScene; if (scene == null) return;
        // An exception anywhere in a snapshot is reduced to its type name in node metadata, so
        // that tick is skipped rather than thrown.
        try
        {
            if (_previous != scene.SceneFilePath)
            {
                _previous = scene.SceneFilePath;
                _routes.Enqueue(new Godot.Collections.Dictionary { ["scene"] = _previous, ["ticks_msec"] = Time.GetTicksMsec() });
                while (_routes.Count > 48) _routes.Dequeue();
            }
            var controls = new Godot.Collections.Array<Godot.Collections.Dictionary>();
            foreach (var control in Descendants(scene).OfType<Control>())
            {
                if (!control.IsVisibleInTree()) continue;
                if (control is BaseButton or LineEdit or ScrollContainer)
                {
                    // Combines the canvas and viewport-to-screen transforms so screen_rect is in
                    // screen pixels, unlike rect.
                    var transform = control.GetViewport().GetScreenTransform() * control.GetGlobalTransformWithCanvas();
                    // Size is transformed as a point and the origin subtracted to get the extent;
                    // with scale 2 and offset (10, 10), a 50 by 20 control gives origin (10, 10)
                    // and extent (100, 40).
                    var origin = transform * Vector2.Zero; var size = transform * control.Size;
                    // For line edits only the secret flag is recorded, never the text; scroll is
                    // -1 for anything but a scroll container.
                    controls.Add(new Godot.Collections.Dictionary { ["name"] = control.Name.ToString(), ["type"] = control.GetType().Name, ["path"] = control.GetPath().ToString(), ["rect"] = Numbers(control.GetGlobalRect()), ["screen_rect"] = Numbers(new Rect2(origin, size - origin)), ["disabled"] = control is BaseButton b && b.Disabled, ["secret"] = control is LineEdit e && e.Secret, ["scroll"] = control is ScrollContainer s ? s.ScrollVertical : -1 });
                }
            }
            var audits = new Godot.Collections.Dictionary();
            foreach (var name in new[] { "ProductionAudit", "ProductionBattleAudit", "MainMenuProductionAudit" })
                if (scene.HasMethod(name)) audits[name] = scene.Call(name);
            var flow = EosCreationSession.Flow;
            // The save is only hashed, not copied into the snapshot; the hash is empty when no
            // save exists.
            const string SavePath = "user://saves/profile-v1.json";
            var routes = new Godot.Collections.Array<Godot.Collections.Dictionary>(_routes);
            // Flow-derived fields fall back to -1 or an empty string when there is no flow, battle
            // or current ability.
            var snapshot = new Godot.Collections.Dictionary {
                ["kind"] = "passive-production-route-observer", ["sequence"] = ++_sequence, ["ticks_msec"] = Time.GetTicksMsec(),
                ["scene"] = scene.SceneFilePath, ["root"] = scene.Name.ToString(), ["viewport"] = Numbers(GetViewport().GetVisibleRect()),
                ["controls"] = controls, ["audits"] = audits, ["production_ui_revision"] = scene.GetMeta("production_ui_revision", ""),
                ["presentation_ready"] = scene.GetMeta("presentation_ready", false), ["transition_ms"] = scene.GetMeta("transition_milliseconds", -1),
                ["save_sha256"] = FileAccess.FileExists(SavePath) ? FileAccess.GetSha256(SavePath) : "", ["route_history"] = routes,
                ["battle_actions"] = flow?.Battle?.Actions ?? -1,
                ["battle_outcome"] = flow?.Battle?.Result.Outcome.ToString() ?? "",
                ["tutorial_step"] = flow?.Profile.TutorialStep.ToString() ?? "",
                ["active_combatant"] = flow?.Battle?.Turn.ActorId ?? "",
                ["active_side"] = flow?.Battle?.Turn.Side.ToString() ?? "",
                ["ability_magic_cost"] = flow?.CurrentAbility?.Ability.MagicCost ?? -1,
                ["ability_target_type"] = flow?.CurrentAbility?.TargetType.ToString() ?? "",
                ["default_ability_target"] = flow?.DefaultAbilityTarget ?? "",
                ["last_feedback"] = flow?.LastFeedback ?? "",
                ["presentation_kind"] = scene.GetMeta("presentation_kind", ""),
                ["presentation_phase"] = scene.GetMeta("presentation_phase", ""),
                ["presentation_sequence"] = scene.GetMeta("presentation_sequence", 0),
                ["presentation_element"] = scene.GetMeta("presentation_element", ""),
                ["inspect_open"] = scene.GetNodeOrNull("CardInspectOverlay") != null,
                ["inspect_card"] = scene.GetMeta("detail_card", ""),
                ["virtual_keyboard_height"] = DisplayServer.VirtualKeyboardGetHeight(),
                ["game_state_mutations"] = 0,
                ["text_input_recorded"] = false
            };
            // Writing a separate file and then renaming it replaces the state file with a finished
            // snapshot instead of writing it in place; if the open fails, the tick ends with no
            // rename.
            using (var file = FileAccess.Open("user://qa/production-ui-state.json.tmp", FileAccess.ModeFlags.Write))
            {
                if (file == null) return; file.StoreString(Json.Stringify(snapshot, "", true));
            }
            DirAccess.RenameAbsolute(ProjectSettings.GlobalizePath("user://qa/production-ui-state.json.tmp"), ProjectSettings.GlobalizePath(StatePath));
        }
        catch (Exception ex) { SetMeta("last_observer_error", ex.GetType().Name); }
    }
    /// <summary>
    /// Flattens a rectangle to [x, y, width, height].
    /// </summary>
    private static Godot.Collections.Array<double> Numbers(Rect2 rect) => new() { rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y };
    /// <summary>
    /// Walks depth-first, yielding each node before its children; the starting node itself is
    /// excluded.
    /// </summary>
    private static IEnumerable<Node> Descendants(Node node) { foreach (Node child in node.GetChildren()) { yield return child; foreach (Node c in Descendants(child)) yield return c; } }
}
