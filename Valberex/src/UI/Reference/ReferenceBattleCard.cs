/*
 * Shows one combatant as a card: artwork, name, live HP/MP text, a hand-drawn frame with bars, and
 * a clickable surface over everything. Bind must run before the card is drawn or animated, because
 * _Draw, Enter and Anticipate read the bound combatant. A short press raises Chosen, and holding
 * for 0.55 seconds raises InspectRequested instead. SetStates, Enter, Anticipate and Impact share
 * one motion tween and the _rest position: each kills the previous tween and returns the card to
 * _rest before starting its own animation.
 */
using System;
using Godot;
using Valberex.Application;
using Valberex.Domain;
namespace Valberex.UI.Reference;

public partial class ReferenceBattleCard : Control
{
    /// <summary>
    /// Set only in Bind; reading CombatantId or drawing before Bind dereferences a null combatant.
    /// </summary>
    private Combatant _combatant = default!;
    public string CombatantId => _combatant.Id;
    public string ArtworkPath { get; private set; } = "";
    public Rect2 ArtworkRegion { get; private set; }
    private Texture2D? _texture; private TextureRect? _art; private Label _name = default!, _resources = default!, _change = default!;
    public bool ArtworkLoaded => _texture is not null;
    public int DisplayedHealth => _health;
    public int DisplayedMagic => _magic;
    public bool MainBond => _mainBond;
    public event Action<ReferenceBattleCard>? Chosen;
    public event Action<ReferenceBattleCard>? InspectRequested;
    public Button HitButton => _hit;
    /// <summary>
    /// _inspected records that a hold already opened inspection, so the Pressed that follows the
    /// release is swallowed instead of choosing the card.
    /// </summary>
    private Button _hit = default!; private Tween? _motion, _numberMotion; private bool _selected, _targeted, _active, _holding, _inspected, _mainBond;
    /// <summary>
    /// _entryProgress below 1 makes _Draw show the element entry effect; 1 hides it. _rest is the
    /// home position every motion tween returns to.
    /// </summary>
    private float _holdSeconds, _entryProgress = 1f; private int _health, _magic; private Vector2 _rest; private Color _accent;

    /// <summary>
    /// Builds all child nodes from the combatant and model and sets the displayed HP/MP from the
    /// combatant's current values. Throws ArgumentNullException when texture is null.
    /// </summary>
    public void Bind(Combatant combatant, CardInspectModel model, Texture2D texture, bool mainBond, string buttonName)
    {
        ArgumentNullException.ThrowIfNull(texture);
        _combatant = combatant; _texture = texture; _mainBond = mainBond; _health = combatant.Health; _magic = combatant.Magic; ArtworkPath = model.ArtworkPath;
        _accent = ReferenceBattleCanvas.ElementColor(combatant.Definition.Element);
        SetMeta("combatant_id", combatant.Id); SetMeta("definition_id", combatant.Definition.Id.ToString());
        // The card itself ignores the mouse, so input reaches only the full-rect button added
        // below.
        SetMeta("artwork_path", ArtworkPath); SetMeta("main_bond", mainBond); SetMeta("art_ready", true); MouseFilter = MouseFilterEnum.Ignore;
        var textureSize = texture.GetSize();
        // Starter artwork is cropped harder. For a 200x300 texture a starter path gives region
        // (24, 51, 152, 192), and any other path gives (5, 24, 190, 270).
        ArtworkRegion = ArtworkPath.Contains("/starters/", StringComparison.Ordinal)
            ? new Rect2(textureSize.X * .12f, textureSize.Y * .17f, textureSize.X * .76f, textureSize.Y * .64f)
            : new Rect2(5, textureSize.Y * .08f, textureSize.X - 10, textureSize.Y * .9f);
        var atlas = new AtlasTexture { Atlas = texture, Region = ArtworkRegion, FilterClip = true };
        SetMeta("art_crop", ArtworkRegion);
        _art = new TextureRect { Name = "ActualCombatantArtwork", Texture = atlas, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore, ClipContents = true };
        AddChild(_art);
        _name = Text("CombatantName", combatant.Definition.DisplayName, mainBond ? 12 : 11, new Color("efddba")); _name.AutowrapMode = TextServer.AutowrapMode.WordSmart; _name.MaxLinesVisible = 2; _name.TextOverrunBehavior = TextServer.OverrunBehavior.NoTrimming;
        _name.AddThemeFontOverride("font", GD.Load<Font>("res://assets/fonts/DejaVuSerif.ttf"));
        AddChild(_name);
        _resources = Text("LiveResources", "", 11, new Color("dbd3bd")); AddChild(_resources);
        _change = Text("ResourceChange", "", 25, new Color("f9dbb1")); _change.Visible = false; AddChild(_change);
        _hit = new Button { Name = buttonName, Flat = true, MouseDefaultCursorShape = CursorShape.PointingHand, TooltipText = combatant.Definition.DisplayName + " · przytrzymaj, aby obejrzeć kartę" };
        // One empty style box on all five button states makes the button invisible while it still
        // receives clicks and touches.
        using var transparent = new StyleBoxEmpty();
        foreach (var style in new[] { "normal", "hover", "pressed", "disabled", "focus" }) _hit.AddThemeStyleboxOverride(style, transparent);
        AddChild(_hit); _hit.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Pressed fires on release. If a hold already raised InspectRequested, this click is
        // dropped and the flag is cleared for the next press.
        _hit.Pressed += () => { if (!_inspected) Chosen?.Invoke(this); _inspected = false; };
        _hit.GuiInput += input =>
        {
            // Left mouse button and touch both start the hold timer on press and stop it on
            // release.
            if (input is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left) Hold(mouse.Pressed);
            else if (input is InputEventScreenTouch touch) Hold(touch.Pressed);
        };
        // Fit runs on every resize. The first Fit and UpdateResources make the initial frame
        // correct before any resize happens.
        Resized += Fit; Fit(); UpdateResources();
    }
    /// <summary>
    /// Processing stays off until a hold begins, so _Process only runs while the hold timer is
    /// counting.
    /// </summary>
    public override void _Ready() { _rest = Position; SetProcess(false); }
    /// <summary>
    /// A release before the threshold stops the timer, and the normal Pressed path then raises
    /// Chosen.
    /// </summary>
    private void Hold(bool pressed) { _holding = pressed; _holdSeconds = 0; if (pressed) { _inspected = false; SetProcess(true); } else SetProcess(false); }
    public override void _Process(double delta)
    {
        if (!_holding) { SetProcess(false); return; }
        // Time accumulates per frame until 0.55 seconds, which is about 33 frames at 60 fps.
        _holdSeconds += (float)delta; if (_holdSeconds < .55f) return;
        // Setting _inspected here makes the Pressed that comes on release skip Chosen.
        _holding = false; _inspected = true; SetProcess(false); InspectRequested?.Invoke(this);
    }
    private static Label Text(string name, string text, int size, Color color)
    {
        // Shared label factory: each label ignores the mouse, is centred, clips and ellipsizes,
        // and gets a font, size, colour and a 1 px drop shadow.
        var label = new Label { Name = name, Text = text, MouseFilter = MouseFilterEnum.Ignore, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, ClipText = true, TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis };
        label.AddThemeFontOverride("font", GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf")); label.AddThemeFontSizeOverride("font_size", size); label.AddThemeColorOverride("font_color", color); label.AddThemeColorOverride("font_shadow_color", new Color("070a10")); label.AddThemeConstantOverride("shadow_offset_y", 1); return label;
    }
    private void Fit()
    {
        if (_art is null) return;
        // The bottom 77 px are reserved for the name and resources. For a 120x180 card the art is
        // 106x103 at (7,9), the name sits at y 114 and the resources at y 151.
        _art.Position = new Vector2(7, 9); _art.Size = new Vector2(Size.X - 14, Size.Y - 77);
        _name.Position = new Vector2(7, Size.Y - 66); _name.Size = new Vector2(Size.X - 14, 36);
        _resources.Position = new Vector2(7, Size.Y - 29); _resources.Size = new Vector2(Size.X - 14, 14);
        _change.Position = new Vector2(0, Size.Y * .3f); _change.Size = new Vector2(Size.X, 45);
        // A centred pivot makes the scale pulse in SetStates grow from the middle.
        PivotOffset = Size / 2; QueueRedraw();
    }
    public void SetStates(bool selected, bool targeted, bool active)
    {
        // Only a selection or target change triggers the pulse. A change to active alone just
        // redraws.
        bool changed = _selected != selected || _targeted != targeted; _selected = selected; _targeted = targeted; _active = active;
        SetMeta("selected", selected); SetMeta("active_target", targeted); SetMeta("turn_actor", active); QueueRedraw();
        // The card snaps back to rest, ends any entry effect, then scales to 1.025 over 0.1 s and
        // back over 0.18 s. Cards outside the scene tree get no pulse.
        if (changed && IsInsideTree()) { _motion?.Kill(); Position = _rest; _entryProgress = 1; _motion = CreateTween(); _motion.TweenProperty(this, "scale", Vector2.One * 1.025f, .1); _motion.TweenProperty(this, "scale", Vector2.One, .18); }
    }
    public void Present(Combatant combatant)
    { _health = combatant.Health; _magic = combatant.Magic; UpdateResources(); }
    /// <summary>
    /// Snapshots for other combatants are ignored, so one snapshot can be offered to every card.
    /// </summary>
    public void PresentSnapshot(BattleCombatantSnapshot snapshot)
    {
        if (snapshot.Id != CombatantId) return;
        _health = snapshot.Health; _magic = snapshot.Magic; UpdateResources();
    }
    private void UpdateResources()
    {
        _resources.Text = $"{_health} HP · {_magic} MP"; SetMeta("displayed_hp", _health); SetMeta("displayed_mp", _magic);
        // A card at zero health is greyed and made partly transparent. Any other value restores
        // full colour.
        Modulate = _health == 0 ? new Color(.48f,.47f,.5f,.72f) : Colors.White; QueueRedraw();
    }
    public void Enter(bool reduceMotion, int order)
    {
        // The current position becomes the rest target. With reduceMotion the card stays put and
        // no entry effect is drawn.
        _rest = Position; if (reduceMotion) return;
        // Each element starts from its own offset. Fire starts 11 px lower and slides up, Air
        // starts 9 px right and 2 px up, and elements not listed start 8 px up.
        var offset = _combatant.Definition.Element switch { Element.Fire=>new Vector2(0,11), Element.Water=>new Vector2(-5,7), Element.Earth=>new Vector2(0,14), Element.Air=>new Vector2(9,-2), _=>new Vector2(0,-8) };
        // Entry is staggered by order: order 4 waits 0.14 s. A parallel method tween drives
        // _entryProgress from 0 to 1 over the same 0.35 s slide.
        Position += offset; Modulate = Colors.White; _entryProgress=0; _motion?.Kill(); _motion=CreateTween(); _motion.TweenInterval(order*.035); _motion.TweenProperty(this, "position", _rest, .35).SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out); _motion.Parallel().TweenMethod(Callable.From<float>(value => { _entryProgress = value; QueueRedraw(); }), 0f, 1f, .35);
    }
    public void Anticipate(bool reduceMotion)
    {
        if (reduceMotion) return; _motion?.Kill(); Position = _rest; Scale = Vector2.One; _entryProgress = 1; QueueRedraw(); _motion = CreateTween();
        // Side A lifts 7 px, the other side dips 7 px, then the card returns to rest over 0.2 s.
        _motion.TweenProperty(this, "position:y", _rest.Y + (_combatant.Side == BattleSide.A ? -7 : 7), .14);
        _motion.TweenProperty(this, "position", _rest, .2);
    }
    public void Impact(int delta, bool reduceMotion)
    {
        // The "+0;-0" format always signs the number: 5 becomes "+5", -3 becomes "-3", and 0
        // becomes "+0". Negative deltas get the first colour; zero and positive deltas get the
        // second.
        _change.Text = delta.ToString("+0;-0"); _change.Visible = true; _change.Modulate = Colors.White; _change.AddThemeColorOverride("font_color", delta < 0 ? new Color("ffbba1") : new Color("a8e1a8"));
        // The number uses its own tween, so motion tweens never cut its fade short. With
        // reduceMotion the number still shows but fades faster.
        _numberMotion?.Kill(); _numberMotion = CreateTween(); _numberMotion.TweenProperty(_change, "modulate:a", 0f, reduceMotion ? .4 : .65).SetDelay(.18); _numberMotion.TweenCallback(Callable.From(() => _change.Visible = false));
        if (reduceMotion) return;
        _motion?.Kill(); Position = _rest; Scale = Vector2.One; _entryProgress = 1; QueueRedraw(); _motion = CreateTween();
        // A quick 3 px left-right shake, about 0.16 s in total.
        _motion.TweenProperty(this, "position:x", _rest.X+3, .045); _motion.TweenProperty(this, "position:x", _rest.X-3, .045); _motion.TweenProperty(this, "position:x", _rest.X, .07);
    }
    public override void _Draw()
    {
        // This accent follows the side, while _accent, set in Bind, follows the element.
        float w=Size.X,h=Size.Y; var accent=_combatant.Side==BattleSide.B?ReferenceBattleCanvas.EnemyLight:ReferenceBattleCanvas.PlayerLight;
        // Border colour priority is targeted, then selected, then main bond, then plain.
        var gold=_targeted?new Color("f0a280"):_selected?new Color("9ee8e2"):_mainBond?new Color("e0bd78"):new Color("b38c55"); DrawRect(new Rect2(-3,-3,w+6,h+6),new Color("080604"));
        if(_selected||_targeted||_active)
        {
            var glow=_targeted?new Color("ee8c63",.22f):_selected?new Color("78d6d0",.22f):new Color("d6b576",.14f);
            // Three rings widen by 2 px each while alpha is divided by the ring index: 0.22, 0.11,
            // then about 0.073 for a target.
            for(int i=1;i<=3;i++) DrawRect(new Rect2(-i*2,-i*2,w+i*4,h+i*4),new Color(glow,glow.A/i),false,2);
        }
        DrawRect(new Rect2(0,0,w,h),new Color("382619")); Frame(new Rect2(1,1,w-2,h-2),6,new Color("76502e"),_mainBond?5:4); Frame(new Rect2(1,1,w-2,h-2),6,gold,_mainBond?2.5f:1.5f); Frame(new Rect2(4,5,w-8,h-10),3,new Color("d5b477",.45f),1);
        DrawLine(new Vector2(8,7),new Vector2(w-8,7),new Color(accent,.7f)); DrawRect(new Rect2(5,h-67,w-10,62),new Color("1c150f")); for(int i=0;i<10;i++) DrawLine(new Vector2(7,h-63+i*6),new Vector2(w-7,h-62+i*6),new Color("a27742",.045f));
        DrawLine(new Vector2(7,h-67),new Vector2(w-7,h-67),new Color(gold,.75f)); DrawLine(new Vector2(7,h-65),new Vector2(w-7,h-65),new Color("080604",.7f));
        // Bar widths scale with the current-to-maximum ratio, and Max(1, ...) avoids division by
        // zero. Example: w = 120 with 30 of 60 HP gives a health bar 52 px wide.
        float healthWidth=(w-16)*_health/Mathf.Max(1,_combatant.Definition.BaseStats.MaxHealth); float magicWidth=(w-16)*_magic/Mathf.Max(1,_combatant.Definition.BaseStats.MaxMagic); DrawRect(new Rect2(8,h-14,w-16,4),new Color("242a22")); DrawRect(new Rect2(8,h-14,healthWidth,4),new Color("86a877")); DrawRect(new Rect2(8,h-8,w-16,2),new Color("1e252e")); DrawRect(new Rect2(8,h-8,magicWidth,2),new Color("71acc4"));
        foreach(var corner in new[]{new Vector2(3,3),new Vector2(w-3,3),new Vector2(3,h-3),new Vector2(w-3,h-3)})
        {
            // sx and sy point from each corner toward the card centre, so the bracket arms run
            // inward.
            int sx=corner.X<w/2?1:-1,sy=corner.Y<h/2?1:-1;
            DrawLine(corner+new Vector2(sx*3,0),corner+new Vector2(sx*16,0),gold,2); DrawLine(corner+new Vector2(0,sy*3),corner+new Vector2(0,sy*16),gold,2);
            DrawLine(corner+new Vector2(sx*2,sy*8),corner+new Vector2(sx*8,sy*2),new Color("edd3a0",.7f)); DrawCircle(corner+new Vector2(sx*2,sy*2),1.5f,accent);
        }
        var top=new Vector2(w/2,5);
        // Only the main bond card gets the crown line and half-arc above the top gem.
        if(_mainBond)
        {
            DrawPolyline(new[]{top+new Vector2(-22,0),top+new Vector2(-13,-5),top+new Vector2(-7,-2),top+new Vector2(0,-8),top+new Vector2(7,-2),top+new Vector2(13,-5),top+new Vector2(22,0)},gold,2,true);
            DrawArc(top,8,Mathf.Pi,Mathf.Tau,20,new Color("e8cf97",.7f),1,true);
        }
        DrawColoredPolygon(new[]{top+new Vector2(0,-6),top+new Vector2(6,0),top+new Vector2(0,6),top+new Vector2(-6,0)},gold);
        DrawColoredPolygon(new[]{top+new Vector2(0,-4),top+new Vector2(4,0),top+new Vector2(0,4),top+new Vector2(-4,0)},_accent);
        if(_entryProgress<1)
        {
            // The effect fades from 0.65 alpha to 0 while its radius grows from 7 to 21 as
            // progress goes from 0 to 1.
            var entryColor=new Color(_accent,(1-_entryProgress)*.65f); float entryRadius=7+_entryProgress*14;
            switch(_combatant.Definition.Element)
            {
                case Element.Fire: DrawRect(new Rect2(top-Vector2.One*entryRadius,Vector2.One*entryRadius*2),entryColor,false,1); break;
                case Element.Water: DrawArc(top,entryRadius,0,Mathf.Tau,26,entryColor,1,true); break;
                case Element.Earth: DrawPolyline(new[]{top+new Vector2(-entryRadius,entryRadius*.6f),top+new Vector2(0,-entryRadius),top+new Vector2(entryRadius,entryRadius*.6f)},entryColor,1,true); break;
                case Element.Air: DrawArc(top,entryRadius,.3f,5.34f,24,entryColor,1,true); break;
                // Joining every second of five points on the circle draws a five-pointed star.
                case Element.Ether: for(int i=0;i<5;i++) DrawLine(top+Vector2.FromAngle(i*Mathf.Tau/5)*entryRadius,top+Vector2.FromAngle((i+2)*Mathf.Tau/5)*entryRadius,entryColor,1,true); break;
            }
        }
        // A small pointer above the card marks the acting combatant.
        if(_active)DrawColoredPolygon(new[]{new Vector2(w/2-5,-11),new Vector2(w/2+5,-11),new Vector2(w/2,-4)},new Color("dfc684"));
        if(_selected)DrawCircle(new Vector2(w/2,h+5),3,new Color("a9e5df")); if(_selected)DrawArc(new Vector2(w/2,h+5),6,0,Mathf.Tau,20,new Color("a9e5df"),1,true);
        // Two vertical bars inside the left and right edges mark the current target.
        if(_targeted){foreach(float x in new[]{10,w-10})DrawLine(new Vector2(x,15),new Vector2(x,34),new Color("ffc2a0"),3,true);}
    }
    /// <summary>
    /// Draws an octagon whose corners are cut by cut pixels. The first point is repeated at the end
    /// to close the outline.
    /// </summary>
    private void Frame(Rect2 rect,float cut,Color color,float width)
    {
        var p=rect.Position; var e=rect.End;
        DrawPolyline(new[]{p+new Vector2(cut,0),new Vector2(e.X-cut,p.Y),new Vector2(e.X,p.Y+cut),new Vector2(e.X,e.Y-cut),new Vector2(e.X-cut,e.Y),new Vector2(p.X+cut,e.Y),new Vector2(p.X,e.Y-cut),p+new Vector2(0,cut),p+new Vector2(cut,0)},color,width,true);
    }

    /// <summary>
    /// Only tweens that still exist are paused or resumed. Killed or finished tweens report not
    /// valid and are skipped.
    /// </summary>
    public void PausePresentation(bool paused)
    {
        foreach (var tween in new[] { _motion, _numberMotion })
            if (tween?.IsValid() == true)
            {
                if (paused) tween.Pause();
                else tween.Play();
            }
    }

    /// <summary>
    /// Stops both tweens and clears the hold, so a hold in progress cannot raise InspectRequested
    /// after the card leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        _motion?.Kill();
        _numberMotion?.Kill();
        _holding = false;
    }
}
