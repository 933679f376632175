/*
 * Plays a short timed intro when entering the world, then switches to the scene at NextScenePath.
 * _Ready finds the child nodes and shows either the loaded artwork or a generated gradient.
 * _Process drives the fade, caption and zoom from elapsed time. Timeout, the skip button, input
 * and a back request all end in Leave, which defers the scene change and, if it fails, stops the
 * animation and turns the button into a retry. _ExitTree unhooks signals and frees only the
 * gradient resources this node created.
 */
using System.Collections.Generic;
using System;
using Godot;

namespace Valberex.UI.Playable;

// Full-screen controller for the one-time entry into the world.
public partial class WorldEntryTransitionController : Control
{
    private const double Duration = 2.2;
    [Export] public string NextScenePath { get; set; } = "res://scenes/ui/WorldMap.tscn";
    [Export] public string WorldTexturePath { get; set; } =
        "res://assets/art/cinematics/world_entry/przebitka.png";

    private Texture2D? _worldSource;
    private Gradient? _fallbackGradient;
    private GradientTexture2D? _fallbackTexture;
    private TextureRect? _image;
    private ColorRect? _fade;
    private Label? _caption;
    private Button? _skip;
    /// <summary>
    /// Set while a scene change is pending, so that repeated Leave calls do nothing.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// Set after a failed scene change; it stops _Process for good, so only the button or input can
    /// retry.
    /// </summary>
    private bool _failed;
    private bool _reduceMotion;
    private double _elapsed;
    /// <summary>
    /// Keyed by exact path and shared by all instances; only textures that loaded are stored, so a
    /// missing path is checked again on every call.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> BorrowedWorldArtwork =
        new(StringComparer.Ordinal);

    public override void _Ready()
    {
        _image = GetNode<TextureRect>("%Image");
        _fade = GetNode<ColorRect>("%Fade");
        _caption = GetNode<Label>("%Caption");
        _skip = GetNode<Button>("%Skip");
        _worldSource = LoadExportedArtwork(WorldTexturePath);
        if (_worldSource != null)
        {
            _image!.Texture = _worldSource;
        }
        else
        {
            // Both arrays are sized to four so that indices 0 to 3 exist for the SetOffset and
            // SetColor calls below.
            _fallbackGradient = new Gradient { Offsets = new float[4], Colors = new Color[4] };
            _fallbackGradient.SetOffset(0, 0f);
            _fallbackGradient.SetColor(0, new Color(255f / 255f, 35f / 255f, 19f / 255f, 1f));
            _fallbackGradient.SetOffset(1, 0.36f);
            _fallbackGradient.SetColor(1, new Color(255f / 255f, 179f / 255f, 31f / 255f, 1f));
            _fallbackGradient.SetOffset(2, 0.63f);
            _fallbackGradient.SetColor(2, new Color(103f / 255f, 160f / 255f, 188f / 255f, 1f));
            _fallbackGradient.SetOffset(3, 1f);
            _fallbackGradient.SetColor(3, new Color(127f / 255f, 36f / 255f, 61f / 255f, 1f));
            _fallbackTexture = new GradientTexture2D
            {
                Gradient = _fallbackGradient,
                Width = 1200,
                Height = 800,
                FillFrom = new Vector2(0f, 0.25f),
                FillTo = new Vector2(1f, 0.75f)
            };
            _image!.Texture = _fallbackTexture;
        }

        // True only when a tree exists, a screen reader reports active, and either subwindows are
        // unsupported or the root window has the NoFocus flag; it only turns off the zoom.
        _reduceMotion = GetTree() is { } tree &&
                        DisplayServer.AccessibilityScreenReaderActive() == 1 &&
                        (!DisplayServer.HasFeature(DisplayServer.Feature.Subwindows) ||
                         tree.Root.GetWindow().GetFlag(Window.Flags.NoFocus));
        _image!.PivotOffset = _image.Size / 2f;
        Resized += Fit;
        _skip!.Pressed += Leave;
        Fit();
        _fade!.Color = new Color(0f, 0f, 0f, 1f);
        _caption!.Modulate = new Color(1f, 1f, 1f, 0f);
        var transitions = GetMeta("transition_count", default(Variant));
        SetMeta("transition_count", transitions.AsInt32() + 1);
        // Deferred so the skip button takes focus once the node has finished entering, which lets
        // keyboard and gamepad users press it.
        _ = _skip.CallDeferred(Control.MethodName.GrabFocus);
        SetProcess(true);
    }

    // Textures are borrowed from the shared cache and never disposed; a missing file gives null, so
    // the gradient fallback is used.
    private static Texture2D? LoadExportedArtwork(string path)
    {
        if (BorrowedWorldArtwork.TryGetValue(path, out var cached))
        {
            return cached;
        }
        var texture = ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path) : null;
        if (texture != null)
        {
            BorrowedWorldArtwork[path] = texture;
        }
        return texture;
    }

    private void Fit()
    {
        _image!.PivotOffset = _image.Size / 2f;
        // A window narrower than 600 pixels gets size 20, otherwise 26.
        _caption!.AddThemeFontSizeOverride("font_size", Size.X < 600f ? 20 : 26);
    }

    public override void _Process(double delta)
    {
        if (_leaving || _failed)
        {
            return;
        }

        _elapsed += delta;
        // The fade from black ends at 0.35 s and the fade back starts at 1.8 s. At t = 0.1 the
        // overlay alpha is about 0.71, and at t = 2.0 it is 0.5.
        var inAlpha = Mathf.Clamp((float)_elapsed / 0.35f, 0f, 1f);
        var outAlpha = Mathf.Clamp((float)(Duration - _elapsed) / 0.4f, 0f, 1f);
        _fade!.Color = new Color(0, 0, 0, 1f - Mathf.Min(inAlpha, outAlpha));
        // The caption stays hidden until 0.2 s and is fully shown at 0.65 s.
        _caption!.Modulate = new Color(1, 1, 1, Mathf.Clamp((float)(_elapsed - 0.2) / 0.45f, 0f, 1f));
        if (!_reduceMotion)
        {
            // The zoom grows linearly from 1.01 to 1.045 over the 2.2 s.
            _image!.Scale = Vector2.One * (1.01f + (float)(_elapsed / Duration) * 0.035f);
        }
        if (_elapsed >= Duration)
        {
            Leave();
        }
    }

    public override void _UnhandledInput(InputEvent input)
    {
        // Key repeats are ignored, so holding a key does not fire Leave more than once.
        if (input is InputEventKey { Echo: true })
        {
            return;
        }

        var skip = input.IsActionPressed("ui_cancel") || input.IsActionPressed("ui_accept") ||
                   input is InputEventScreenTouch { Pressed: true } ||
                   input is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left };
        if (!skip)
        {
            return;
        }

        // The event is marked handled so that no other node reacts to the same press.
        GetViewport().SetInputAsHandled();
        Leave();
    }

    public override void _Notification(int what)
    {
        // This waits for the node to be ready, because Leave uses the child nodes set in _Ready.
        if (what == NotificationWMGoBackRequest && IsNodeReady())
        {
            Leave();
        }
    }

    public override void _ExitTree()
    {
        SetProcess(false);
        Resized -= Fit;
        if (_skip != null && GodotObject.IsInstanceValid(_skip))
        {
            _skip.Pressed -= Leave;
        }
        if (_image != null && GodotObject.IsInstanceValid(_image))
        {
            _image.Texture = null;
        }
        // Only the gradient resources made here are freed. The world texture belongs to the shared
        // cache, so its field is just cleared.
        if (_fallbackTexture != null && GodotObject.IsInstanceValid(_fallbackTexture))
        {
            _fallbackTexture.Gradient = null;
            _fallbackTexture.Dispose();
        }
        _fallbackTexture = null;
        if (_fallbackGradient != null && GodotObject.IsInstanceValid(_fallbackGradient))
        {
            _fallbackGradient.Dispose();
        }
        _fallbackGradient = null;
        _worldSource = null;
    }

    private void Leave()
    {
        if (_leaving || !IsInsideTree())
        {
            return;
        }

        _leaving = true;
        var transitions = GetMeta("transition_count", default(Variant));
        SetMeta("transition_count", transitions.AsInt32() + 1);
        _skip!.Disabled = true;
        // The scene change is deferred so it runs after the current input or process callback. The
        // tree check inside is needed because the node may leave before the call runs.
        Callable.From(() =>
        {
            if (!IsInsideTree())
            {
                return;
            }
            if (GetTree().ChangeSceneToFile(NextScenePath) == Error.Ok)
            {
                return;
            }
            // Clearing _leaving lets the re-enabled button, or skip input, call Leave again as a
            // retry.
            _leaving = false;
            _failed = true;
            _skip!.Disabled = false;
            _skip.Text = "PONÓW";
            _caption!.Text = "Szlak nie otworzył się. Spróbuj ponownie.";
            _fade!.Color = new Color(0f, 0f, 0f, 0.25f);
        }).CallDeferred();
    }
}
