/*
 * Shows a one-time reveal of the card whose id is pending on the creation session's profile, then
 * records the acknowledgement and moves on to the session's destination scene. _Ready builds the
 * card frame, art, name, metadata and lore, and starts a tween whose length grows with rarity. The
 * _finished flag splits the screen into two phases: the first confirm (a gesture on the card or
 * button, or Space, Enter or Escape) only skips to the finished state through FinishAnimation, and
 * a later one acknowledges. CardStyle supplies element names, symbols and colours, label and panel
 * styles, and path-keyed caches for placeholder textures and component scenes.
 */
using System;
using System.Linq;
using Godot;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Gestures;
using Valberex.UI.Playable;

namespace Valberex.UI.Cards;
public partial class CardRevealController : PlayableScreen
{
    /// <summary>
    /// Seconds for the scale tween; 2.3 stays when the card is missing or its rarity has no case of
    /// its own.
    /// </summary>
    double _revealDuration = 2.3;
    PanelContainer _glow;
    Label _lore;
    Control _art;
    Button _continue;
    Button _inspectTrigger;
    Tween _animation;
    /// <summary>
    /// Set once by FinishAnimation; before it, every confirm path only finishes the animation, and
    /// after it, confirms acknowledge or inspect.
    /// </summary>
    bool _finished;
    bool _reduceMotion;
    double _time;
    public override void _Ready()
    {
        if (!RequireSession())return;
        var flow=EosCreationSession.Flow;
        var id=flow.Profile.PendingCardReveal;
        // With no pending card there is nothing to reveal, so the screen forwards straight on
        // without building any UI, which leaves _continue null.
        if(id is null){Go(EosCreationSession.DestinationScene);return;}
        _reduceMotion=flow.Profile.Settings.ReduceMotion;
        Build("ISKRA ODPOWIADA");
        Body.GetNode<Label>("Brand").Text="V A E L O R I A   /   ODKRYCIE";
        Body.AddThemeConstantOverride("separation",12);
        // Relies on the layout Build produces, where the panel is the first child of the scroll's
        // first child; the cast throws if that shape changes.
        var panel=(PanelContainer)GetNode<ScrollContainer>("Scroll").GetChild(0,false).GetChild(0,false);
        using var revealStyle=Design.FantasyTheme.Panel(Design.PanelKind.Hero,Design.FantasyTokens.Gold,16);
        panel.AddThemeStyleboxOverride("panel",revealStyle);
        foreach(var child in panel.GetChildren(false))if(child is ColorRect)child.QueueFree();
        var card=CardCatalogView.Catalog.Entries.FirstOrDefault(c=>c.Id==id);
        // A missing catalog entry still gets the continue button, and with _art null the reveal
        // finishes at once below, so the player can still acknowledge.
        if(card is null)Status.Text="Opis odkrytej karty jest chwilowo niedostępny. Odkrycie pozostaje zapisane.";
        else{
        SetMeta("card_id",id);
        SetMeta("card_rarity",card.Rarity.ToString());
        // Rare gives 2.8 s, Epic 3.3 s, Legendary 4.0 s, and anything else 2.3 s.
        _revealDuration=card.Rarity switch{CardRarity.Rare=>2.8,CardRarity.Epic=>3.3,CardRarity.Legendary=>4.0,_=>2.3};
        SetMeta("reveal_duration",_revealDuration);
        _glow=new PanelContainer{Name="ElementGlow",SizeFlagsHorizontal=Control.SizeFlags.ShrinkCenter};
        var color=CardStyle.ElementInfo(card.Element).Color;
        using var glow=Design.FantasyTheme.Panel(Design.PanelKind.Reward,color,16);
        // For a rarity value r, the border is 1+r px, the shadow alpha is 0.18+0.05r and the
        // shadow size is 8+6r; r=2 gives 3 px, 0.28 and 20.
        glow.BorderWidthLeft=glow.BorderWidthTop=glow.BorderWidthRight=glow.BorderWidthBottom=1+(int)card.Rarity;
        glow.ShadowColor=new Color(color,.18f+(int)card.Rarity*.05f);
        glow.ShadowSize=8+(int)card.Rarity*6;
        _glow.AddThemeStyleboxOverride("panel",glow);
        Body.AddChild(_glow);
        var rarityLight=new RevealConstellationCanvas{Name="RarityLight",MouseFilter=Control.MouseFilterEnum.Ignore};
        _glow.AddChild(rarityLight);
        rarityLight.Configure(card.Rarity,_reduceMotion);
        _art=CardCatalogView.Art(card,250);
        _glow.AddChild(_art);
        _inspectTrigger=CardInspectOverlay.AddTrigger(_glow,"RevealInspectButton");
        // A press on the card first finishes the animation and only opens inspection after that;
        // the second lambda is true while leaving or while an inspect overlay is open.
        CardGestureController.Attach(_inspectTrigger,GetNode<ScrollContainer>("Scroll"),()=>{if(!_finished)FinishAnimation();else CardInspectOverlay.Show(_inspectTrigger,CardCatalogView.Inspect(card));},()=>Leaving||CardInspectOverlay.IsOpen(GetTree()));
        // Keeps the pivot centred so the later scale and rotation act around the middle of the
        // art.
        _art.Resized+=()=>_art.PivotOffset=_art.Size/2;
        var name=Label("RevealName",card.DisplayName,30);Design.FantasyTheme.StyleLabel(name,Design.TextRole.Heading,Design.FantasyTokens.GoldBright);Body.AddChild(name);
        Body.AddChild(Label("RevealMetadata",CardCatalogView.Metadata(card),16));
        _lore=Label("RevealLore",card.Lore,18);_lore.SizeFlagsHorizontal=Control.SizeFlags.ShrinkCenter;Body.AddChild(_lore);
        }
        _continue=Button("RevealContinueButton","WRÓĆ NA SZLAK");
        Design.FantasyTheme.StyleButton(_continue,Design.ButtonVariant.Primary);
        Body.AddChild(_continue);Body.Alignment=BoxContainer.AlignmentMode.Center;foreach(var text in Body.GetChildren(false).OfType<Label>())text.HorizontalAlignment=HorizontalAlignment.Center;_continue.SizeFlagsHorizontal=Control.SizeFlags.ShrinkCenter;
        CardGestureController.Attach(_continue,GetNode<ScrollContainer>("Scroll"),()=>{if(!_finished)FinishAnimation();else Acknowledge();},()=>Leaving||CardInspectOverlay.IsOpen(GetTree()));
        Status.Text="Nowa istota odpowiada na ślad waszej podróży.";
        SetMeta("animation_finished",false);
        if(_art is not null){
            // The art starts at 85% alpha; the parallel steps fade it in over 0.7 s (0.15 s with
            // reduced motion) and scale it to 1.05 over _revealDuration, and the chained callback
            // runs FinishAnimation after both.
            _art.Modulate=new Color(1,1,1,.85f);_animation=CreateTween().SetParallel();
            PresentationLifetime.Property(_animation,_art,"modulate:a",1f,_reduceMotion?.15:.7);
            if(!_reduceMotion)PresentationLifetime.Property(_animation,_art,"scale",Vector2.One*1.05f,_revealDuration,Tween.TransitionType.Sine);
            PresentationLifetime.Callback(_animation.Chain(),FinishAnimation);
        }else FinishAnimation();
        // Focus-following scrolling is on only for keyboard or gamepad, and the layout is sized
        // once now and again on every resize.
        GetNode<ScrollContainer>("Scroll").FollowFocus=CardGestureController.IsKeyboardOrGamepad;Resized+=ResizeReveal;ResizeReveal();
    }
    void ResizeReveal()
    {
        // The width cap is the screen width minus 100, never below 220; on a 400 px screen, the
        // button, glow and lore all get 300 px.
        var maximum=Mathf.Max(220,Size.X-100);
        if(_continue is not null){_continue.Text="WRÓĆ NA SZLAK";_continue.CustomMinimumSize=new Vector2(Mathf.Min(480,maximum),48);}
        if(_glow is not null)_glow.CustomMinimumSize=new Vector2(Mathf.Min(390,maximum),0);
        // The art is 35% of the screen height, clamped to 210..350; an 800 px screen gives 280.
        if(_art is not null)_art.CustomMinimumSize=new Vector2(0,Mathf.Clamp(Size.Y*.35f,210,350));
        if(_lore is not null)_lore.CustomMinimumSize=new Vector2(Mathf.Min(780,maximum),0);
    }
    public override void _Process(double delta)
    {
        // There is no idle sway without art or under reduced motion.
        if(_art is null||_reduceMotion)return;
        _time+=delta;
        // The mouse position divided by the viewport size, minus 0.5, gives an offset of -0.5..0.5
        // inside the window; at the right edge, the tilt reaches 0.008 sine sway plus 0.004 =
        // 0.012 rad.
        var mouseOffset=CardGestureController.IsDesktopMouse?((GetViewport().GetMousePosition()/GetViewportRect().Size)-Vector2.One*.5f).Clamp(-Vector2.One,Vector2.One):Vector2.Zero;
        _art.Rotation=(float)Math.Sin(_time*.5)*.008f+mouseOffset.X*.008f;
    }
    void FinishAnimation()
    {
        // The guard matters because the tween callback, both gesture handlers, key input and the
        // no-art path can all reach this.
        if(_finished)return;
        _finished=true;PresentationLifetime.Stop(ref _animation);
        // Snaps to the tween's end values so that skipping matches waiting; under reduced motion
        // the scale stays 1 because no scale step ran.
        if(_art is not null){_art.Modulate=Colors.White;_art.Scale=Vector2.One*(_reduceMotion?1:1.05f);}
        SetMeta("animation_finished",true);Status.Text="Iskra obudziła korzenie. Podążajcie za jej echem.";
    }
    void Acknowledge()
    {
        // Blocks a second acknowledge once navigation has begun.
        if(Leaving)return;
        var result=EosCreationSession.Flow.AcknowledgeCardReveal();
        // On failure the screen stays open with the error shown, so the player can confirm again.
        if(!result.Success){Status.Text="Nie zapisano potwierdzenia. Spróbuj ponownie: "+result.Error;return;}
        Go(EosCreationSession.DestinationScene);
    }
    public override void _Input(InputEvent input)
    {
        // Records the input device before the early returns, so scroll focus-following tracks the
        // latest device.
        CardGestureController.ObserveInput(input);
        var scroll=GetNodeOrNull<ScrollContainer>("Scroll");
        if(scroll is not null)scroll.FollowFocus=CardGestureController.IsKeyboardOrGamepad;
        // A null _continue means _Ready ended before building the screen.
        if(_continue is null||Leaving||CardInspectOverlay.IsOpen(GetTree()))return;
        // Echo false ignores key repeats, so holding a key cannot skip and then acknowledge.
        var confirm=input is InputEventKey{Pressed:true,Echo:false,Keycode:Key.Space or Key.Escape or Key.Enter};
        if(!confirm)return;
        // The first confirm only skips the animation, and the event is consumed so that it cannot
        // also acknowledge.
        if(!_finished){FinishAnimation();GetViewport().SetInputAsHandled();return;}
        // Keep a focused inspect control stable; card focus belongs to that control.
        if(confirm&&GetViewport().GuiGetFocusOwner()!=_inspectTrigger){Acknowledge();GetViewport().SetInputAsHandled();}
    }
    /// <summary>
    /// Stops the reveal tween when the screen leaves the tree.
    /// </summary>
    public override void _ExitTree()=>PresentationLifetime.Stop(ref _animation);
}
/// <summary>Shared lightweight visual language for playable Living Card screens.</summary>
static class CardStyle
{
    /// <summary>
    /// Stores only textures that loaded, so a missing file is checked again on each call.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string,Texture2D> Placeholders=new();
    static readonly System.Collections.Generic.Dictionary<string,PackedScene> Components=new();
    internal static readonly Color Parchment=Design.FantasyTokens.Text,Ink=Design.FantasyTokens.Text;
    internal static readonly Color Brown=Design.FantasyTokens.Surface,Gold=Design.FantasyTokens.Gold,Purple=Design.FantasyTokens.Ether;
    /// <summary>
    /// Applies the same radius, border width and margin to all four sides.
    /// </summary>
    internal static StyleBoxFlat Panel(Color fill,Color border,int radius=8,int borderWidth=1,int margin=0)=>new(){BgColor=fill,BorderColor=border,CornerRadiusTopLeft=radius,CornerRadiusTopRight=radius,CornerRadiusBottomLeft=radius,CornerRadiusBottomRight=radius,BorderWidthLeft=borderWidth,BorderWidthTop=borderWidth,BorderWidthRight=borderWidth,BorderWidthBottom=borderWidth,ContentMarginLeft=margin,ContentMarginTop=margin,ContentMarginRight=margin,ContentMarginBottom=margin};
    /// <summary>
    /// The role follows the size: 28 or more is Display, 22–27 is Heading, below 17 is Metadata,
    /// and 17–21 is Body, so 18 gives Body; the explicit size and colour overrides then take
    /// precedence over the role's.
    /// </summary>
    internal static Label Text(string text,int size,Color color){var label=new Label{Text=text,MouseFilter=Control.MouseFilterEnum.Ignore};Design.FantasyTheme.StyleLabel(label,size>=28?Design.TextRole.Display:size>=22?Design.TextRole.Heading:size<17?Design.TextRole.Metadata:Design.TextRole.Body,color);label.AddThemeFontSizeOverride("font_size",size);label.AddThemeColorOverride("font_color",color);return label;}
    /// <summary>
    /// Any element without a case throws, rather than falling back to a default.
    /// </summary>
    internal static (string Name,string Symbol,Color Color) ElementInfo(Element element)=>element switch{Element.Earth=>("Ziemia","◆",Design.FantasyTokens.Earth),Element.Water=>("Woda","≈",Design.FantasyTokens.Water),Element.Fire=>("Ogień","▲",Design.FantasyTokens.Fire),Element.Air=>("Powietrze","≋",Design.FantasyTokens.Air),Element.Ether=>("Eter","✦",Design.FantasyTokens.Ether),_=>throw new ArgumentOutOfRangeException(nameof(element))};
    internal static Texture2D Placeholder(string name)
    {
        var path=$"res://assets/ui/placeholders/{name}.svg";
        if(Placeholders.TryGetValue(path,out var cached))return cached;
        // Returns null without loading when the file does not exist.
        if(!ResourceLoader.Exists(path))return null;
        var texture=GD.Load<Texture2D>(path);
        if(texture is not null)Placeholders[path]=texture;
        return texture;
    }
    internal static T Component<T>(string name) where T:Node
    {
        var path=$"res://scenes/ui/components/{name}.tscn";
        // The first request for a path loads the scene and caches it; each call instantiates a
        // fresh node of type T.
        if(!Components.TryGetValue(path,out var scene))Components[path]=scene=GD.Load<PackedScene>(path);
        return scene.Instantiate<T>();
    }
}
