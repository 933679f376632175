/*
 * Draws an animated portrait control that builds a character from layers. It slices a shared
 * texture atlas, cached process-wide by path, into base, hair, outfit and rune views, or uses a
 * cropped single portrait if the atlas is not there. Bind supplies the avatar's choices, and React
 * starts a short-lived colour flash. _Process advances time, fades the reaction and eases a
 * mouse-driven parallax, then asks for redraws. _Draw composites the halos, rings, motes, ground
 * ellipse, character layers and aura petals. _ExitTree disposes this instance's atlas views, and
 * _EnterTree reloads them when the node comes back into the tree.
 */
using System;
using System.Collections.Generic;
using Godot;
using Valberex.Domain;
using Valberex.UI.Design;

namespace Valberex.UI.Eos;

/// <summary>Composites one generated four-layer set around a recognizable fallback.</summary>
public partial class EosRitualPortrait : Control
{
    public const string LayerAtlasPath = "res://assets/art/eos/layers/eos-layers.png";
    public const string FallbackPortraitPath = "res://assets/art/cards/starters/pani_jeziora.jpeg";

    /// <summary>
    /// Keyed by exact path and static, so all portraits share one loaded texture per path, and
    /// nothing here removes entries. Only successful loads are stored, so a missing or failed path
    /// is checked again on every call.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> BorrowedArtwork = new(StringComparer.Ordinal);
    [Export] public string ArtworkPath { get; set; } = LayerAtlasPath;

    private EosAvatar? _avatar;
    private Texture2D? _atlas;
    private Texture2D? _base;
    private Texture2D? _runes;
    /// <summary>
    /// _Draw indexes this array and _outfits by casting HairStyle and OutfitStyle to int, so those
    /// casts must fall in 0..2.
    /// </summary>
    private readonly Texture2D?[] _hair = new Texture2D?[3];
    private readonly Texture2D?[] _outfits = new Texture2D?[3];
    private Texture2D? _fallback;
    private double _time;
    private double _redrawClock;
    /// <summary>
    /// Ranges from 0 to 1. React sets it to 1, and _Process lowers it linearly to 0 over 1.4
    /// seconds; it drives the colour blend and extra alpha in _Draw.
    /// </summary>
    private float _reaction;
    private Color _reactionColor;
    /// <summary>
    /// Pixel offset of the character layers, at most 2 per axis: the normalized mouse offset is
    /// clamped to ±0.5 and then scaled by 4.
    /// </summary>
    private Vector2 _parallax;
    private bool _reduceMotion;
    [Export]
    public bool ReduceMotion
    {
        get => _reduceMotion;
        set
        {
            _reduceMotion = value;
            if (value)
                _parallax = Vector2.Zero;
            QueueRedraw();
        }
    }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
        // Seeds the counter only when absent, so Bind counts up from 0 and an existing value is
        // kept.
        if (!HasMeta("appearance_revision")) SetMeta("appearance_revision", 0);
        _reactionColor = FantasyTokens.ElementAccent(Element.Ether);
        LoadArtwork();
    }

    private void LoadArtwork()
    {
        _atlas = BorrowArtwork(ArtworkPath);
        // A minimum of 4x2 pixels gives every cell a size of at least one pixel; anything smaller,
        // or a missing atlas, takes the single-portrait branch.
        if (_atlas is not null && _atlas.GetWidth() >= 4 && _atlas.GetHeight() >= 2)
        {
            // The atlas is a 4-column, 2-row grid, so a 2048x1024 image gives 512x512 cells.
            Vector2 cell = new(_atlas.GetWidth() / 4f, _atlas.GetHeight() / 2f);
            Texture2D Layer(int column, int row) => new AtlasTexture
            {
                Atlas = _atlas,
                Region = new Rect2(new Vector2(column, row) * cell, cell),
                FilterClip = true,
            };
            // Row 0 holds the base in column 0 and hair styles 1-3 in columns 1-3. Row 1 holds the
            // three outfits in columns 0-2 and the runes in column 3.
            _base = Layer(0, 0);
            for (int style = 0; style < _hair.Length; ++style)
            {
                _hair[style] = Layer(style + 1, 0);
                _outfits[style] = Layer(style, 1);
            }
            _runes = Layer(3, 1);
            SetMeta("art_state", "TEMPORARY");
            SetMeta("presentation_strategy", "layered-2.5d");
            SetMeta("art_resource", ArtworkPath);
            SetMeta("art_layer_count", 4);
            SetMeta("atlas_cell_size", cell);
            SetMeta("layer_alignment", "calibrated-generated-atlas-v1");
            SetMeta("resource_fallback", false);
        }
        else
        {
            Texture2D? portrait = BorrowArtwork(FallbackPortraitPath);
            if (portrait is not null)
                _fallback = new AtlasTexture
                {
                    Atlas = portrait,
                    Region = new Rect2(100, 225, 655, 995),
                    FilterClip = true,
                };
            SetMeta("art_state", "TEMPORARY");
            SetMeta("presentation_strategy", "owned-portrait-fallback");
            SetMeta("art_resource", FallbackPortraitPath);
            SetMeta("resource_fallback", true);
            SetMeta("art_layer_count", 1);
        }
        QueueRedraw();
    }

    /// <summary>
    /// Returns the cached texture, or loads and caches it. Returns null when the resource path does
    /// not exist.
    /// </summary>
    private static Texture2D? BorrowArtwork(string path)
    {
        if (BorrowedArtwork.TryGetValue(path, out Texture2D? cached)) return cached;
        if (!ResourceLoader.Exists(path)) return null;
        Texture2D? loaded = GD.Load<Texture2D>(path);
        if (loaded is not null) BorrowedArtwork[path] = loaded;
        return loaded;
    }

    public void Bind(EosAvatar avatar)
    {
        _avatar = avatar;
        SetMeta("hair_style", (int)avatar.HairStyle);
        SetMeta("hair_color", (int)avatar.HairColor);
        SetMeta("outfit_style", (int)avatar.OutfitStyle);
        SetMeta("aura_style", (int)avatar.AuraStyle);
        // Goes up by one on every Bind, even when the choices are the same, so the first Bind sets
        // it to 1.
        SetMeta("appearance_revision", GetMeta("appearance_revision", 0).AsInt32() + 1);
        QueueRedraw();
    }

    /// <summary>Transient only; never persisted with the avatar choices.</summary>
    public void React(Element element)
    {
        _reactionColor = FantasyTokens.ElementAccent(element);
        _reaction = 1f;
        SetMeta("reaction_element", element.ToString());
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (!IsVisibleInTree()) return;
        _time += delta;
        // Linear decay: a reaction of 1 with a 0.7 s frame drops to 0.5 and reaches 0 after 1.4 s
        // in total.
        _reaction = Mathf.Max(0f, _reaction - (float)delta / 1.4f);
        // With ReduceMotion and no active reaction, nothing here triggers a redraw. _time still
        // advances, but _Draw ignores it under ReduceMotion.
        if (ReduceMotion && _reaction <= 0f) return;
        _redrawClock += delta;
        // Caps idle redraws at about 30 per second, but redraws every frame while a reaction is
        // fading so the colour change looks smooth.
        if (_redrawClock < 1.0 / 30.0 && _reaction <= 0f) return;
        _redrawClock = 0;
        if (!ReduceMotion)
        {
            // Gives the mouse offset from the centre as a fraction of the size, about -0.5..0.5
            // inside the control. Max(1) stops a division by zero on an empty size.
            Vector2 normalized = (GetLocalMousePosition() - Size / 2f)
                / new Vector2(Mathf.Max(1f, Size.X), Mathf.Max(1f, Size.Y));
            // The target offset applies only while the pointer is over the control; otherwise the
            // figure eases back to centre.
            Vector2 target = GetGlobalRect().HasPoint(GetGlobalMousePosition())
                ? new Vector2(
                    Mathf.Clamp(normalized.X, -0.5f, 0.5f),
                    Mathf.Clamp(normalized.Y, -0.5f, 0.5f)) * 4f
                : Vector2.Zero;
            // Eases using this frame's delta rather than the accumulated redraw clock, and caps
            // the weight at 1 so a long frame cannot overshoot.
            _parallax = _parallax.Lerp(target, Mathf.Min(1f, (float)delta * 4f));
        }
        else
        {
            _parallax = Vector2.Zero;
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (Size.X < 1 || Size.Y < 1) return;
        // A pulse of 0 freezes every time-based angle and sine below.
        float pulse = ReduceMotion ? 0 : (float)_time;
        AuraStyle aura = _avatar?.AuraStyle ?? AuraStyle.Ether;
        Element source = aura switch
        {
            AuraStyle.Water => Element.Water,
            AuraStyle.Fire => Element.Fire,
            _ => Element.Ether,
        };
        // With no bound avatar the aura is Ether. A reaction of 1 blends 80% of the reaction
        // colour into the aura colour.
        Color color = FantasyTokens.ElementAccent(source).Lerp(_reactionColor, _reaction * 0.8f);
        float breathing = ReduceMotion ? 0 : Mathf.Sin(pulse * 1.25f) * 0.006f;
        // Height is limited by both axes and width is half the height. A 200x400 control gives
        // min(392, 360) = 360 high and 180 wide.
        float layerHeight = Mathf.Min(Size.Y * 0.98f, Size.X * 1.8f);
        float layerWidth = layerHeight * 0.5f;
        Vector2 torso = new(Size.X / 2f, Size.Y * 0.49f);
        float ritualRadius = layerHeight * 0.34f;

        /* 2.5D aura medallion: light belongs behind the fixed character
         * layers, so no focus ring crosses the face. */
        for (int halo = 7; halo > 0; --halo)
            DrawCircle(
                torso,
                ritualRadius * (1f + halo * 0.11f + breathing),
                new Color(color, 0.009f + _reaction * 0.003f));
        // A fixed gold ring, then a 1.6π arc in the aura colour that turns slowly at 0.018 rad per
        // second of pulse.
        DrawArc(
            torso,
            ritualRadius * 1.14f,
            0,
            Mathf.Tau,
            72,
            new Color(FantasyTokens.Gold, 0.25f),
            1f,
            true);
        DrawArc(
            torso,
            ritualRadius * 1.19f,
            pulse * 0.018f,
            pulse * 0.018f + Mathf.Pi * 1.6f,
            72,
            new Color(color, 0.26f),
            1f,
            true);
        for (int mote = 0; mote < 18; ++mote)
        {
            // Mote i sits at i × 2.39996 rad, which spreads consecutive motes around the ring
            // without lining them up. Even motes drift one way and odd motes the other.
            float angle = mote * 2.39996f
                + pulse * (mote % 2 == 0 ? 0.014f : -0.011f);
            Vector2 moteAt = torso + Vector2.FromAngle(angle)
                * ritualRadius * (1.03f + mote % 4 * 0.07f);
            float moteAlpha = 0.28f + 0.1f * Mathf.Sin(pulse * 0.75f + mote);
            DrawCircle(moteAt, mote % 4 == 0 ? 1.8f : 1f, new Color(color, moteAlpha));
        }

        Vector2 ground = new(Size.X / 2f, Size.Y * 0.96f);
        // Squashes y to 0.2 so the circles below become a flat ellipse at the feet. The reset that
        // follows keeps later drawing from inheriting this transform.
        DrawSetTransform(ground, 0, new Vector2(1f, 0.2f));
        DrawArc(Vector2.Zero, layerWidth * 0.74f, 0, Mathf.Tau, 64, new Color(color, 0.4f), 2, true);
        DrawArc(Vector2.Zero, layerWidth * 0.92f, 0, Mathf.Tau, 64, new Color(FantasyTokens.Gold, 0.22f), 1, true);
        DrawSetTransform(Vector2.Zero, 0, null);

        float hairMotion = ReduceMotion ? 0 : Mathf.Sin(pulse * 0.65f) * 1.4f;
        // Centred horizontally but shifted left by 8.3% of the layer width. Breathing raises the
        // top and stretches the height by the same fraction, and parallax offsets the whole
        // figure.
        Rect2 actor = new(
            new Vector2((Size.X - layerWidth) / 2f - layerWidth * 0.083f,
                        Size.Y * 0.015f - breathing * layerHeight)
            + _parallax,
            new Vector2(layerWidth, layerHeight * (1f + breathing)));
        // LoadArtwork sets every layer view together, so a non-null base means the atlas was
        // sliced.
        if (_base is not null)
        {
            // Drawn before the base so the runes sit behind the body, at 1.4x the actor width and
            // offset up and to the left.
            if (_runes is not null)
                DrawTextureRect(_runes,
                    LayerRect(actor, new Vector2(-0.12f, 0.11f), new Vector2(1.4f, 0.7f)),
                    false, new Color(color, 0.17f + _reaction * 0.15f));

            DrawTextureRect(_base, actor, false);
            OutfitStyle outfit = _avatar?.OutfitStyle ?? OutfitStyle.Dark;
            if (_outfits[(int)outfit] is { } outfitTexture)
            {
                // Origins and sizes are fractions of the actor rect, fitted to the atlas cells.
                // The default arm covers Dark.
                var (originUnits, dimensions) = outfit switch
                {
                    OutfitStyle.Violet => (
                        new Vector2(0.126f, 0.222f), new Vector2(0.82f, 0.79f)),
                    OutfitStyle.Crimson => (
                        new Vector2(0.115f, 0.228f), new Vector2(0.86f, 0.785f)),
                    _ => (
                        new Vector2(0.144f, 0.208f), new Vector2(0.82f, 0.8f)),
                };
                DrawTextureRect(outfitTexture,
                    LayerRect(actor, originUnits, dimensions), false);
            }

            HairStyle hairStyle = _avatar?.HairStyle ?? HairStyle.Style1;
            Texture2D? hairTexture = _hair[(int)hairStyle];
            if (hairTexture is not null)
            {
                var (originUnits, dimensions) = hairStyle switch
                {
                    HairStyle.Style2 => (
                        new Vector2(0.27f, 0.002f), new Vector2(0.55f, 0.55f)),
                    HairStyle.Style3 => (
                        new Vector2(0.25f, -0.045f), new Vector2(0.58f, 0.58f)),
                    _ => (
                        new Vector2(0.264f, 0.013f), new Vector2(0.55f, 0.55f)),
                };
                Rect2 hairRect = LayerRect(actor, originUnits, dimensions);
                // The hair alone sways horizontally by up to 1.4 px, on top of the shared
                // parallax.
                hairRect.Position += new Vector2(hairMotion, 0f);
                DrawTextureRect(hairTexture, hairRect, false,
                    HairTint(_avatar?.HairColor ?? HairColor.Moonlight));
            }
        }
        else if (_fallback is not null)
        {
            // Keeps the crop's aspect ratio: 655/995 makes the width about 0.66 × layerHeight,
            // centred, with the actor's top and breathing height.
            float width = layerHeight * _fallback.GetWidth() / _fallback.GetHeight();
            Rect2 rect = new(
                new Vector2((Size.X - width) / 2, actor.Position.Y),
                new Vector2(width, actor.Size.Y));
            DrawTextureRect(_fallback, rect, false, new Color(1, 1, 1, 0.95f));
            DrawRect(rect, new Color(color, 0.45f), false, 1f, true);
        }
        else
        {
            /* Only used when project asset resolution itself is unavailable. */
            DrawArc(torso, ritualRadius * 0.6f, 0, Mathf.Tau, 64,
                new Color(color, 0.8f), 2f, true);
        }
        // Eight petals evenly spaced on a ring 1.2 × radius, turning slowly. Fire draws flickering
        // strokes, Water draws open arcs, and Ether and any other aura draw small crosses.
        for (int petal = 0; petal < 8; ++petal)
        {
            float angle = petal / 8f * Mathf.Tau + pulse * 0.03f;
            Vector2 at = torso + Vector2.FromAngle(angle) * ritualRadius * 1.2f;
            if (aura == AuraStyle.Fire)
                DrawLine(at, at + new Vector2(Mathf.Sin(pulse + petal) * 3f, -8 - petal % 3 * 3),
                    new Color(color, 0.55f), 1.4f, true);
            else if (aura == AuraStyle.Water)
                DrawArc(at, 4f + petal % 3, 0.1f, Mathf.Pi * 1.5f, 16,
                    new Color(color, 0.42f), 1f, true);
            else
            {
                DrawLine(at - new Vector2(3, 0), at + new Vector2(3, 0),
                    new Color(color, 0.5f), 1f, true);
                DrawLine(at - new Vector2(0, 3), at + new Vector2(0, 3),
                    new Color(color, 0.5f), 1f, true);
            }
        }
    }

    public override void _EnterTree()
    {
        // _Ready runs only on the first entry, so a portrait added back to the tree gets here
        // what _ExitTree released.
        if (!IsNodeReady()) return;
        // Subscribes again because _ExitTree unsubscribed. On first entry _Ready subscribes
        // instead, since this method returns early before the node is ready.
        Resized += QueueRedraw;
        SetProcess(true);
        // Builds new atlas views for this entry. The atlas itself comes back from the shared cache
        // without loading again.
        LoadArtwork();
    }

    public override void _ExitTree()
    {
        SetProcess(false);
        Resized -= QueueRedraw;
        /* Each AtlasTexture owns a distinct Texture2D shell that wraps, and
         * cannot outlive, the shared cached atlas. Dispose only these owned
         * wrappers here: the cache itself persists for the process. */
        DisposeOwnedView(ref _base);
        DisposeOwnedView(ref _runes);
        DisposeOwnedView(ref _fallback);
        for (int style = 0; style < _hair.Length; ++style)
            DisposeOwnedView(ref _hair[style]);
        for (int style = 0; style < _outfits.Length; ++style)
            DisposeOwnedView(ref _outfits[style]);
        // Only the reference is dropped; the texture stays alive in the static cache for other
        // portraits.
        _atlas = null;
        _avatar = null;
    }

    /// <summary>Disposes an owned view and clears its slot.
    /// The shared cached atlas stays in the cache.</summary>
    private static void DisposeOwnedView(ref Texture2D? view)
    {
        // Skips objects that are already freed, and clears the slot whether or not it disposed
        // anything.
        if (view is not null && Godot.GodotObject.IsInstanceValid(view)) view.Dispose();
        view = null;
    }

    /// <summary>
    /// Origin and dimensions are fractions of the actor size. An actor at (10,20) sized 100x200
    /// with origin (0.1,0.2) starts at (20,60).
    /// </summary>
    private static Rect2 LayerRect(Rect2 actor, Vector2 origin, Vector2 dimensions) =>
        new(actor.Position + actor.Size * origin, actor.Size * dimensions);

    /// <summary>
    /// Used as a multiplying tint, so white, which Moonlight and any other colour get, leaves the
    /// hair texture as drawn.
    /// </summary>
    private static Color HairTint(HairColor color) => color switch
    {
        HairColor.Obsidian => new Color(0.23f, 0.25f, 0.32f),
        HairColor.Copper => new Color(0.87f, 0.53f, 0.32f),
        _ => Colors.White,
    };
}
