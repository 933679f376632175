/*
 * Runs the branding splash: it themes the scene, inserts an animated constellation layer, fades
 * Content in and out, and then switches to the Intro scene.
 */
using Godot;
using Valberex.UI.Design;
using Valberex.UI.Intro;

namespace Valberex.UI.Splash;

public partial class BrandingSplashController : Control
{
    public override void _Ready()
    {
        // With QuitOnGoBack off, a back request does not close the app while the splash is
        // showing.
        GetTree().QuitOnGoBack = false;
        Theme = FantasyTheme.Get();
        GetNode<ColorRect>("Background").Color = FantasyTokens.Background;
        FantasyTheme.StyleLabel(GetNode<Label>("Content/Credit"), TextRole.Secondary, FantasyTokens.Gold);
        var reduce = FantasyMotion.IsReduced(this);
        var constellation = new CinematicEnergyCanvas
        {
            Name = "BrandConstellation",
            Awakening = .7f,
            MouseFilter = MouseFilterEnum.Ignore,
            ReduceMotion = reduce,
        };
        AddChild(constellation, false, InternalMode.Disabled);
        // Index 1 places the constellation just above the first child and below the rest.
        MoveChild(constellation, 1);
        constellation.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var content = GetNode<Control>("Content");
        content.Modulate = new Color(1f, 1f, 1f, 0f);
        // The steps run in order: a 0.45 s fade-in, a 1.8 s hold and a 0.5 s fade-out, so the
        // deferred scene change is queued about 2.75 s after start.
        var tween = CreateTween();
        tween.TweenProperty(content, "modulate:a", 1.0f, .45);
        tween.TweenInterval(1.80f);
        tween.TweenProperty(content, "modulate:a", 0.0f, .50);
        tween.TweenCallback(Callable.From(() => CallDeferred(MethodName.OpenMainMenu)));
        GD.Print("Valberex: BrandingSplash started.");
    }

    private void OpenMainMenu()
    {
        var result = GetTree().ChangeSceneToFile("res://scenes/ui/Intro.tscn");
        // If the change fails, the error is logged and the splash stays on screen.
        if (result != Error.Ok) { GD.PushError($"Valberex: BrandingSplash -> Intro failed: {result}."); return; }
        GD.Print("Valberex: BrandingSplash -> Intro.");
    }
}
