/*
 * Shows the rose splash. After one frame it sets the starting scale and tint and a black cover,
 * then runs a parallel intro tween and a 5 s timer. The timer, or a key, touch, gamepad, mouse or
 * back request, calls Leave. The _leaving flag lets Leave run only once. Leave fades to black and
 * opens IntroWorld when a save loads, otherwise MainMenu.
 */
using System.Threading.Tasks;
using Godot;
using Valberex.Application;
using Valberex.Eos;
using Valberex.UI.Design;

namespace Valberex.UI.Splash;

public partial class GoldenRoseSplashController : Control
{
    private TextureRect _image = null!;
    private ColorRect _fade = null!;
    private Label _hint = null!;
    private Tween? _introTween, _outroTween;
    private SceneTreeTimer? _sequenceTimer;
    private bool _leaving, _reduceMotion;

    public override async void _Ready()
    {
        Theme = FantasyTheme.Get();
        // The profile's ReduceMotion setting wins when a creation flow exists; otherwise
        // FantasyMotion.IsReduced decides.
        _reduceMotion = EosCreationSession.Flow?.Profile.Settings.ReduceMotion ?? FantasyMotion.IsReduced(this);
        _image = GetNode<TextureRect>("%RoseImage");
        _fade = GetNode<ColorRect>("%Fade");
        _hint = GetNode<Label>("%Hint");
        FantasyTheme.StyleLabel(_hint, TextRole.Secondary, FantasyTokens.GoldBright);
        _hint.Text = "Dotknij / Enter — dalej";
        _hint.SetAnchorsAndOffsetsPreset(LayoutPreset.BottomWide);
        // With the bottom-wide preset, these offsets give a 20 px side margin and a band from 52
        // to 20 px above the bottom edge, 32 px tall.
        _hint.OffsetLeft = 20; _hint.OffsetRight = -20; _hint.OffsetTop = -52; _hint.OffsetBottom = -20;
        _hint.HorizontalAlignment = HorizontalAlignment.Center;
        // Waiting one frame lets layout set _image.Size, which the centred pivot needs. Input can
        // start Leave during that wait, which is why the check follows.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (_leaving || !IsInsideTree()) return;
        _image.PivotOffset = _image.Size * .5f;
        _image.Scale = Vector2.One * (_reduceMotion ? 1f : 1.1f);
        _image.Modulate = new Color(.82f, .82f, .82f);
        _fade.Color = new Color(0f, 0f, 0f, 1f);
        _hint.Modulate = new Color(1f, 1f, 1f, 0f);
        PlaySequence();
    }

    private async void PlaySequence()
    {
        ReleaseTween(ref _introTween);
        _introTween = CreateTween();
        _introTween.SetParallel();
        _introTween.TweenProperty(_fade, "color:a", 0.0f, .75).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _introTween.TweenProperty(_image, "scale", Vector2.One, 5.00).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.Out);
        _introTween.TweenProperty(_image, "modulate", new Color(1.06f, 1.02f, .92f), 2.00).SetTrans(Tween.TransitionType.Sine);
        // SetParallel makes all four run together. For example, the scale settles from 1.1 to 1
        // over 5 s, while the hint fades to 0.55 alpha from 3 s to 3.6 s.
        _introTween.TweenProperty(_hint, "modulate:a", .55f, .6).SetDelay(3);

        // The arguments keep the timer running while the tree is paused, and it still follows the
        // time scale.
        _sequenceTimer = GetTree().CreateTimer(5.0, true, false, false);
        await ToSignal(_sequenceTimer, SceneTreeTimer.SignalName.Timeout);
        ReleaseTimer();
        if (!_leaving && IsInsideTree()) await Leave();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (_leaving) return;
        if (@event is InputEventKey key && key.Pressed && !key.Echo &&
            (key.Keycode == Key.Escape || key.Keycode == Key.Enter || key.Keycode == Key.Space))
        {
            GetViewport().SetInputAsHandled();
            _ = Leave();
            return;
        }
        // A touch, gamepad A, Start or B, or a left mouse press also skips. Since && binds tighter
        // than ||, each pressed check pairs with its own event type.
        var skipPressed = @event is InputEventScreenTouch touch && touch.Pressed ||
            @event is InputEventJoypadButton joyButton && joyButton.Pressed &&
                joyButton.ButtonIndex is JoyButton.A or JoyButton.Start or JoyButton.B ||
            @event is InputEventMouseButton mouse && mouse.Pressed && mouse.ButtonIndex == MouseButton.Left;
        if (!skipPressed) return;
        GetViewport().SetInputAsHandled();
        _ = Leave();
    }
    public override void _Notification(int what)
    {
        // IsNodeReady stops a back request from calling Leave before _Ready has fetched the nodes.
        if (what == NotificationWMGoBackRequest && IsNodeReady() && !_leaving)
            _ = Leave();
    }

    private async Task Leave()
    {
        if (_leaving) return;
        _leaving = true;
        ReleaseTween(ref _outroTween);
        _outroTween = CreateTween();
        _outroTween.SetParallel();
        _outroTween.TweenProperty(_fade, "color:a", 1.0f, .7).SetTrans(Tween.TransitionType.Sine).SetEase(Tween.EaseType.In);
        _outroTween.TweenProperty(_image, "scale", Vector2.One * (_reduceMotion ? 1f : 1.04f), .7);
        await ToSignal(_outroTween, Tween.SignalName.Finished);
        // The node can leave the tree while the outro tween runs; in that case the scene change is
        // skipped.
        if (!IsInsideTree()) return;
        var hasSave = EosCreationSession.InspectSave().Status == SaveLoadStatus.Loaded;
        GetTree().ChangeSceneToFile(hasSave ? "res://scenes/ui/IntroWorld.tscn" : "res://scenes/ui/MainMenu.tscn");
    }

    private static void ReleaseTween(ref Tween? tween)
    {
        // The field is cleared before disposal so it never holds a disposed tween. Kill is called
        // only while the engine object is still valid.
        var old = tween; tween = null;
        if (old == null) return;
        if (GodotObject.IsInstanceValid(old)) old.Kill();
        old.Dispose();
    }
    private void ReleaseTimer()
    {
        var timer = _sequenceTimer; _sequenceTimer = null;
        timer?.Dispose();
    }
    public override void _ExitTree()
    {
        // Setting _leaving keeps a pending PlaySequence or later input from starting Leave once
        // the node is leaving the tree.
        _leaving = true;
        SetProcess(false);
        ReleaseTween(ref _introTween);
        ReleaseTween(ref _outroTween);
        ReleaseTimer();
    }
}
