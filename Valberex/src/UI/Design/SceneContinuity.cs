/*
 * Replaces the current scene with a new one while a full-screen hold layer covers the view. The
 * hold shows a frozen snapshot of the last frame, or a drawn rift pattern when no snapshot can be
 * taken. Navigate goes through the live singleton when there is one, and otherwise falls back to
 * the engine's plain scene change. Travel loads through a shared static cache and attaches the
 * incoming scene hidden and disabled. It waits frames until that scene is ready, swaps visibility,
 * then drops the hold and frees the old scene; on an exception it restores the old scene instead.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Godot;

namespace Valberex.UI.Design;
public partial class SceneContinuity : CanvasLayer
{
    /// <summary>
    /// Static cache keyed by resource path, shared across instances, with no removal. Only non-null
    /// loads are stored, so a failed path is retried on the next call.
    /// </summary>
    private static readonly Dictionary<string, PackedScene> Scenes = new();
    private Control? _hold;
    private ImageTexture? _snapshot;
    public static SceneContinuity? Instance { get; private set; }
    public bool Traveling { get; private set; }
    public double LastTransitionMilliseconds { get; private set; }
    public static PackedScene? Preload(string path)
    {
        if (Scenes.TryGetValue(path, out var scene)) return scene;
        if (!ResourceLoader.Exists(path)) return null;
        var packed = GD.Load<PackedScene>(path);
        if (packed != null) Scenes.Add(path, packed);
        return packed;
    }
    public override void _EnterTree()
    {
        Instance = this;
        // A high layer index draws the hold above lower canvas layers, including the default layer
        // 0 that scenes draw on.
        Layer = 90;
        if (OS.HasFeature("android"))
        {
            var window = GetTree().Root;
            window.ContentScaleSize = new Vector2I(400, 900);
            window.ContentScaleAspect = Window.ContentScaleAspectEnum.Expand;
            window.ContentScaleMode = Window.ContentScaleModeEnum.CanvasItems;
        }
    }
    /// <summary>
    /// Marking every event handled during a transition stops it from propagating further, so the
    /// outgoing scene cannot react to clicks or keys.
    /// </summary>
    public override void _Input(InputEvent input) { if (Traveling) GetViewport().SetInputAsHandled(); }
    public static async Task<bool> Navigate(Node source, string path)
    {
        // Without an instance there is no hold screen and no readiness check; success is just an
        // Error.Ok result.
        if (Instance != null) return await Instance.Travel(source, path);
        return source.GetTree().ChangeSceneToFile(path) == Error.Ok;
    }
    private async Task<bool> Travel(Node source, string path)
    {
        // A request made mid-transition is rejected, not queued.
        if (Traveling) return false;
        var next = Preload(path);
        if (next == null) { source.SetMeta("transition_error", "Ścieżka czeka za mgłą. Spróbuj ponownie."); return false; }
        Traveling = true;
        MagicCursor.Instance?.SetContext("LOADING");
        var started = Time.GetTicksMsec();
        var tree = GetTree();
        var current = tree.CurrentScene;
        // Kept so the catch block can give the outgoing scene back its original mode.
        var previousMode = current?.ProcessMode ?? ProcessModeEnum.Inherit;
        _hold = new Control { Name = "RiftHold", MouseFilter = Control.MouseFilterEnum.Stop };
        AddChild(_hold);
        _hold.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // A headless display server yields no viewport image, so the rift pattern is drawn
        // instead.
        bool graphical = DisplayServer.GetName() != "headless";
        // The Image is disposed after this block, while _snapshot keeps the texture alive until
        // the hold is gone.
        using (var shot = graphical ? GetViewport().GetTexture().GetImage() : null)
        if (shot != null && !shot.IsEmpty()) {
            _snapshot = ImageTexture.CreateFromImage(shot);
            var snapshotView = new TextureRect { Texture = _snapshot, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = Control.MouseFilterEnum.Ignore };
            _hold.AddChild(snapshotView); snapshotView.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        } else { var rift = new ContinuityRift(); _hold.AddChild(rift); rift.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); }
        var veil = new ColorRect { Color = new Color(FantasyTokens.Ether, .1f), MouseFilter = Control.MouseFilterEnum.Ignore }; _hold.AddChild(veil); veil.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        if (current != null) current.ProcessMode = ProcessModeEnum.Disabled;
        Node? incoming = null;
        try
        {
            // The scene is added hidden and disabled, so its ready callbacks run without it
            // drawing or processing.
            incoming = next.Instantiate(PackedScene.GenEditState.Disabled);
            incoming.ProcessMode = ProcessModeEnum.Disabled;
            if (incoming is CanvasItem canvasItem) canvasItem.Visible = false;
            if (incoming is Node3D spatial) spatial.Visible = false;
            tree.Root.AddChild(incoming);
            var requiresPhysics = incoming.GetMeta("requires_physics_composition", false);
            // Scenes tagged with this metadata are enabled early and given two physics frames to
            // settle before the readiness check.
            if (requiresPhysics.AsBool()) { incoming.ProcessMode = ProcessModeEnum.Inherit; await ToSignal(tree, SceneTree.SignalName.PhysicsFrame); await ToSignal(tree, SceneTree.SignalName.PhysicsFrame); }
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            if (!GodotObject.IsInstanceValid(incoming) || !incoming.IsNodeReady()) throw new System.InvalidOperationException("Next scene did not become ready.");
            // The flag is optional; only an explicit false fails the transition.
            if (incoming.HasMeta("presentation_ready")) { if (!incoming.GetMeta("presentation_ready", false).AsBool()) throw new System.InvalidOperationException("Next scene composition is incomplete."); }
            if (incoming is CanvasItem nextCanvas) nextCanvas.Visible = true;
            if (incoming is Node3D nextSpatial) nextSpatial.Visible = true;
            if (current is CanvasItem currentCanvas) currentCanvas.Visible = false;
            if (current is Node3D currentSpatial) currentSpatial.Visible = false;
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            // Waiting for a completed draw means the incoming scene has been rendered before the
            // hold is removed, so no blank frame shows.
            if (graphical) await ToSignal(RenderingServer.Singleton, RenderingServer.SignalName.FramePostDraw);
            _hold.QueueFree(); _hold = null;
            await ToSignal(tree, SceneTree.SignalName.ProcessFrame);
            _snapshot?.Dispose(); _snapshot = null;
            incoming.ProcessMode = ProcessModeEnum.Inherit;
            if (current != null && GodotObject.IsInstanceValid(current))
            {
                // Detaching at once takes the old scene out of the tree now, since QueueFree only
                // frees it later.
                current.GetParent()?.RemoveChild(current);
                current.QueueFree();
            }
            tree.CurrentScene = incoming;
            incoming.SetMeta("continuity_ready", true);
            // For example, a start at 1000 ms and an end at 1340 ms record 340.
            LastTransitionMilliseconds = Time.GetTicksMsec() - started;
            incoming.SetMeta("transition_milliseconds", LastTransitionMilliseconds);
            Traveling = false; MagicCursor.Instance?.SetContext("DEFAULT");
            return true;
        }
        catch (System.Exception ex)
        {
            if (incoming != null && GodotObject.IsInstanceValid(incoming)) incoming.QueueFree();
            // Returns the old scene to current, visible and with its saved process mode, so the
            // player stays where they were.
            if (current != null && GodotObject.IsInstanceValid(current)) { current.ProcessMode = previousMode; tree.CurrentScene = current; if (current is CanvasItem currentCanvas) currentCanvas.Visible = true; if (current is Node3D currentSpatial) currentSpatial.Visible = true; }
            _hold?.QueueFree(); _hold = null;
            _snapshot?.Dispose(); _snapshot = null; Traveling = false;
            source.SetMeta("transition_error", ex.Message); MagicCursor.Instance?.SetContext("DEFAULT");
            return false;
        }
    }
    public override void _ExitTree() { _snapshot?.Dispose(); _snapshot = null; Instance = null; }
}
public partial class ContinuityRift : Control
{
    public ContinuityRift() { MouseFilter = MouseFilterEnum.Ignore; }
    /// <summary>
    /// Draws six arcs around the centre with radii from 35 to 120 in steps of 17. Colours alternate
    /// gold and ether, and alpha falls from .45 to .20.
    /// </summary>
    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), FantasyTokens.Background);
        var centre = new Vector2(Size.X * .5f, Size.Y * .5f);
        for (int index = 0; index < 6; index++)
        {
            var radius = 35 + index * 17;
            DrawArc(centre, radius, -.9f + index * .25f, 4.5f + index * .1f, 48, new Color(index % 2 == 0 ? FantasyTokens.Gold : FantasyTokens.Ether, .45f - index * .05f), 2f, true);
        }
        DrawCircle(centre, 5f, FantasyTokens.GoldBright);
    }
}
