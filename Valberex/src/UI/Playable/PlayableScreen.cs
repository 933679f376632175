/*
 * Base screen that builds a shared layout of background, tint, scrolling margin and a styled
 * panel, and handles leaving the screen. Subclasses call Build first, then add their own controls
 * to Body and report messages through Status. Navigation always goes through Go, where the Leaving
 * flag stops a second scene change from starting while one is pending. The cancel key and the
 * system back request both go to RequestBack, which closes an open overlay before it falls back to
 * BackPath.
 */
using Godot;
using System;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Bots;
using Valberex.UI.Design;

namespace Valberex.UI.Playable;

public partial class PlayableScreen : Control
{
    /// <summary>
    /// Shared by every instance and loaded on first use through the ??= below, so later screens
    /// reuse the same texture.
    /// </summary>
    private static Texture2D? _sharedBackground;
    protected VBoxContainer Body = null!;
    protected Label Status = null!;
    /// <summary>
    /// True from the moment Go starts a scene change until Navigate reports that it failed.
    /// </summary>
    protected bool Leaving;
    protected virtual string BackPath
        => "res://scenes/ui/MainMenu.tscn";
    /// <summary>
    /// Body and Status are assigned only here, so Build must run before any member that uses them.
    /// Children are added back to front, so the tint covers the background and the scroll sits on
    /// top.
    /// </summary>
    protected void Build(string title)
    {
        Theme = FantasyTheme.Get();
        var background = new TextureRect
        {
            Texture = _sharedBackground ??= GD.Load<Texture2D>("res://assets/ui/backgrounds/main_menu_bg_cropped.jpg"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore
        };
        AddChild(background);
        background.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var wash = new ColorRect { Color = new Color("080e1be8"), MouseFilter = MouseFilterEnum.Ignore };
        AddChild(wash);
        wash.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var scroll = new ScrollContainer
        {
            Name = "Scroll",
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
        };
        AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        // A viewport narrower than 600 gets 8 on every edge and anything wider gets 24, so 480
        // gives 8 and 1280 gives 24. Subscribing to Resized recomputes this when the size changes.
        void fit()
        {
            int side = GetViewportRect().Size.X < 600 ? 8 : 24;
            foreach (string edge in new[] { "left", "right", "top", "bottom" })
                margin.AddThemeConstantOverride($"margin_{edge}", side);
        }
        fit();
        Resized += fit;
        scroll.AddChild(margin);
        var panel = new PanelContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        using (var style = FantasyTheme.Panel(PanelKind.Standard, margin: 16))
            panel.AddThemeStyleboxOverride("panel", style);
        margin.AddChild(panel);
        Body = new VBoxContainer { Name = "Content" };
        Body.AddThemeConstantOverride("separation", 16);
        panel.AddChild(Body);
        var brand = Label("Brand", "V A E L O R I A   /   PIERWSZA WIĘŹ", 14);
        FantasyTheme.StyleLabel(brand, TextRole.Metadata, FantasyTokens.Gold);
        Body.AddChild(brand);
        Body.AddChild(Label("Heading", title, 28));
        // Starts empty; Go writes a failure message here when navigation does not change the
        // scene.
        Status = Label("Status", "", 16);
        Body.AddChild(Status);
        FantasyMotion.Entrance(panel);
    }
    protected static Label Label(
        string name,
        string text,
        int size = 16)
    {
        var label = CardStyle.Text(text, size, CardStyle.Parchment);
        label.Name = name;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        return label;
    }
    protected static Button Button(string name, string text)
    {
        var button = new Button
        {
            Name = name,
            Text = text
        };
        FantasyTheme.StyleButton(button, ButtonVariant.Secondary);
        return button;
    }
    /// <summary>
    /// When no creation flow exists it starts navigation to the main menu and returns false, and
    /// the caller should then stop setting up.
    /// </summary>
    protected bool RequireSession()
    {
        if (EosCreationSession.Flow is not null)
            return true;
        Go("res://scenes/ui/MainMenu.tscn");
        return false;
    }
    protected void Go(string path)
    {
        if (Leaving)
            return;
        Leaving = true;
        // Runs after the current input or signal handling. If Navigate returns false, Leaving is
        // cleared so another back press or button can try again.
        Callable.From(async () =>
        {
            bool changed = await SceneContinuity.Navigate(this, path);
            if (changed)
                return;
            Leaving = false;
            if (Status is not null)
                Status.Text = "Nie udało się otworzyć sceny.";
        }).CallDeferred();
    }
    protected void AddBack()
    {
        var back = Button("BackButton", "WSTECZ");
        Body.AddChild(back);
        back.Pressed += () => Go(BackPath);
    }
    public override void _Input(InputEvent input)
    {
        // Held-key echo events are dropped, so one press gives one back step.
        if (input is InputEventKey { Echo: true } ||
            !input.IsActionPressed("ui_cancel"))
        {
            return;
        }

        GetViewport().SetInputAsHandled();
        RequestBack();
    }
    public override void _Notification(int what)
    {
        // Requests that arrive before the node is ready are ignored.
        if (what == NotificationWMGoBackRequest && IsNodeReady())
            RequestBack();
    }
    private void RequestBack()
    {
        // The bot opponent overlay is checked before the card inspect overlay, and only one is
        // closed per request. Navigation happens only when neither is present.
        if (GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay")
                is { } opponents)
        {
            opponents.Close();
        }
        else if (GetNodeOrNull<CardInspectOverlay>("CardInspectOverlay")
                 is { } inspect)
        {
            inspect.Close(null);
        }
        else
        {
            Go(BackPath);
        }
    }
}
