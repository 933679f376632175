/*
 * A clickable map region for one world element. Configure tints the shader on the "Energy" child
 * by element, builds a three-label caption and adds a transparent full-size button that raises
 * Activated unless the region is locked. SetState updates the labels, shader flags and metadata,
 * and _Process drives a pulsing heartbeat and a hover fade into scale and shader energy every
 * frame. _Ready must run before Configure, because Configure uses _material. Configure must run
 * before SetState or FitCaption, because those use _status, _title, _hit and the "Caption" node.
 */
using Godot;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Design;

namespace Valberex.UI.World;

public partial class ElementRegion : Control
{
    /// <summary>
    /// Raised only by the hit button's Pressed handler, and only while the state is not Locked.
    /// </summary>
    [Signal] public delegate void ActivatedEventHandler();
    public WorldRegion Region { get; private set; }
    public CampaignNodeState VisualState { get; private set; }
    private ColorRect _energy; private ShaderMaterial _material; private Button _hit;
    /// <summary>
    /// _clock accumulates animation seconds, and _hover eases between 0 and 1 toward the _hovered
    /// flag.
    /// </summary>
    private Label _status, _title; private Color _color; private Vector2 _labelCenter; private float _clock, _hover; private bool _hovered;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _energy = GetNode<ColorRect>("Energy"); _material = (ShaderMaterial)_energy.Material;
        // Keeping the pivot centred makes the Scale set in _Process grow the energy rect around
        // its middle, including after a resize.
        Resized += () => _energy.PivotOffset = Size / 2;
        _energy.PivotOffset = Size / 2;
    }

    public void Configure(WorldRegion region, string title, string symbol, Vector2 labelCenter)
    {
        Region = region; _labelCenter = labelCenter;
        // Any region other than Earth, Water, Fire or Air falls through to the fifth palette, with
        // kind 4.
        var (hex, light, kind) = region switch
        {
            WorldRegion.Earth => ("56825b", "c7e6a4", 0), WorldRegion.Water => ("308fc1", "93e8ed", 1),
            WorldRegion.Fire => ("d45626", "ffbf68", 2), WorldRegion.Air => ("90c3d2", "e2f8ff", 3),
            _ => ("7951cd", "d4a3ff", 4)
        };
        _color = new(hex); _material.SetShaderParameter("tint", _color); _material.SetShaderParameter("light_tint", new Color(light));
        _material.SetShaderParameter("element_kind", kind);
        // The 230×100 caption is centred horizontally on labelCenter (offset 115), and Earth sits
        // 8 px higher (53 versus 45).
        var caption = new VBoxContainer { Name = "Caption", Position = labelCenter - new Vector2(115, region == WorldRegion.Earth ? 53 : 45), Size = new(230, 100), MouseFilter = MouseFilterEnum.Ignore };
        caption.AddThemeConstantOverride("separation", 1); AddChild(caption);
        // The labels stack as Symbol, DisplayName, RegionState. The state label starts empty, and
        // SetState fills it.
        foreach (var (text, size, name) in new[] { (symbol,30,"Symbol"),(title,21,"DisplayName"),("",11,"RegionState") })
        {
            var l = CardStyle.Text(text, size, new Color("ded3c1")); l.Name = name; l.HorizontalAlignment = HorizontalAlignment.Center;
            l.AddThemeColorOverride("font_shadow_color", new("06070aff")); l.AddThemeConstantOverride("shadow_offset_x", 1);
            l.AddThemeConstantOverride("shadow_offset_y", 2); caption.AddChild(l);
            if (name == "RegionState") _status = l;
            if (name == "DisplayName") _title = l;
        }
        // The button copies the control's current Size, so it covers the whole region at configure
        // time.
        _hit = new Button { Name = "RegionHit", Flat = true, Position = Vector2.Zero, Size = Size, TooltipText = title, MouseDefaultCursorShape = CursorShape.PointingHand };
        using var empty = new StyleBoxEmpty();
        foreach (var name in new[] { "normal", "hover", "pressed", "disabled" }) _hit.AddThemeStyleboxOverride(name, empty);
        using var focus = FantasyTheme.Box(Colors.Transparent, FantasyTokens.Focus, 12, 2, 0);
        _hit.AddThemeStyleboxOverride("focus", focus);
        AddChild(_hit);
        // Mouse hover and keyboard focus drive the same flag, so focus also triggers the glow. A
        // locked region never sets it.
        _hit.MouseEntered += () => _hovered = VisualState != CampaignNodeState.Locked;
        _hit.MouseExited += () => _hovered = false;
        _hit.FocusEntered += () => _hovered = VisualState != CampaignNodeState.Locked;
        _hit.FocusExited += () => _hovered = false;
        _hit.Pressed += () => { if (VisualState != CampaignNodeState.Locked) EmitSignal(SignalName.Activated); };
        // The region starts locked, so the button stays disabled until a caller sets another
        // state.
        SetState(CampaignNodeState.Locked);
    }

    public void FitCaption(float atlasScale, bool compact)
    {
        var caption = GetNode<VBoxContainer>("Caption");
        // With atlasScale 0.5, compact mode gives scale 2, so the 130×52 box draws at 260×104.
        caption.Scale = Vector2.One * (compact ? 1 / atlasScale : 1);   // Keep glyphs crisp inside
        caption.Size = new(compact ? 130 : 230, compact ? 52 : 100);// the downsampled world atlas.
        // The offset is divided by atlasScale too. At 0.5, (65, 34) becomes (130, 68), which keeps
        // the doubled 260-wide box centred on _labelCenter.
        caption.Position = compact ? _labelCenter - new Vector2(65, Region == WorldRegion.Earth ? 58 : 34) / atlasScale
      : _labelCenter - new Vector2(115, Region == WorldRegion.Earth ? 53 : 45);
        // In compact mode the state label grows from 11 to 12 while the other two labels shrink.
        foreach (var (name, full, small) in new[] { ("Symbol", 30, 18), ("DisplayName", 21, 14), ("RegionState", 11, 12) })
            caption.GetNode<Label>(name).AddThemeFontSizeOverride("font_size", compact ? small : full);
    }

    public void SetState(CampaignNodeState state)
    {
        VisualState = state;
        bool locked = state == CampaignNodeState.Locked; _hit.Disabled = locked;
        // Locking makes the button ignore the mouse and clears the hover flag, so _hover decays
        // back to 0.
        _hit.MouseFilter = locked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop; if (locked) _hovered = false;
        _status.Text = state switch { CampaignNodeState.Locked => "ZABLOKOWANY", CampaignNodeState.Completed => "✓ UKOŃCZONY", _ => "ŚCIEŻKA OTWARTA" };
        _status.AddThemeColorOverride("font_color", new(locked ? "aaa3b8" : "e7d4aa"));
        // A locked title uses a colour 70% of the way from the element tint toward grey.
        _title.AddThemeColorOverride("font_color", locked ? _color.Lerp(new("aaa4b7"), 0.7f) : new("f0dcba"));
        _material.SetShaderParameter("locked", locked ? 1f : 0f);
        _material.SetShaderParameter("completed", state == CampaignNodeState.Completed ? 1f : 0f);
        SetMeta("region_state", state.ToString()); SetMeta("element", Region.ToString());
    }
    public override void _Process(double delta)
    {
        if (_hit is null) return;
        bool locked = VisualState == CampaignNodeState.Locked, completed = VisualState == CampaignNodeState.Completed;
        // Reduced motion freezes the animation: scale 1, shader clock 0 and fixed energy. _clock
        // and _hover stop advancing.
        if (EosCreationSession.Flow?.Profile.Settings.ReduceMotion == true)
        {
            _energy.Scale = Vector2.One; _material.SetShaderParameter("clock", 0f);
            _material.SetShaderParameter("energy", locked ? 0.42f : completed ? 1.12f : 1.15f); return;
        }
        _clock += (float)delta;
        _hover = Mathf.MoveToward(_hover, _hovered && !locked ? 1f : 0f, (float)delta * 5f);
        // The heartbeat runs from 0 to 1 and back over a 3.2-second period.
        float heartbeat = 0.5f + .5f * Mathf.Sin(_clock * Mathf.Tau / 3.2f);
        // An open region at peak heartbeat with full hover scales to 1 + 0.032 + 0.012 = 1.044. A
        // completed region pulses by only 0.006.
        float scaleFactor = locked ? 1f : 1f + heartbeat * (completed ? .006f : .032f) + _hover * .012f;
        // Locked energy stays flat at 0.42. An open region ranges from 1.08 to 1.36, and hover
        // adds up to a further 0.24.
        float energy = locked ? 0.42f : (completed ? 1.12f : 1.08f + heartbeat * .28f) + _hover * .24f;
        _energy.Scale = Vector2.One * scaleFactor;
        // The shader clock runs at 0.32× for completed regions and stays at 0 for locked ones.
        _material.SetShaderParameter("clock", locked ? 0f : _clock * (completed ? .32f : 1f));
        _material.SetShaderParameter("energy", energy);
        // The animated values are mirrored as metadata every frame.
        SetMeta("glow_intensity", energy);
        SetMeta("hover_strength", _hover);
        SetMeta("cloud_scale", scaleFactor);
    }
}
