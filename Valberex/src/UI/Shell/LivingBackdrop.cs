/*
 * Paints a cached artwork layer under a darkening veil, with drifting accent-coloured lights and
 * arcs drawn on top. _Process advances one time value at most 30 times a second, and both the
 * artwork sway and _Draw derive every position from it, so skipping _Process freezes all motion.
 */
using System;
using System.Collections.Generic;
using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Shell;

/// <summary>Cached artwork layer with restrained ambient motion; disables motion when the user asks.</summary>
public partial class LivingBackdrop : Control
{
    public string ArtworkPath { get; set; } = GameShell.RealmArtwork;
    public Color Accent { get; set; } = FantasyTokens.Ether;
    public bool ArtworkReady => _art?.Texture != null;
    /// <summary>
    /// Shared by every instance and keyed by exact path; failed loads are not stored, so a later
    /// instance retries them.
    /// </summary>
    private static readonly Dictionary<string, Texture2D> Textures = new(StringComparer.Ordinal);
    private TextureRect _art;
    private double _time;
    private double _clock;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
        // When the path is neither cached nor present, texture stays null and ArtworkReady reports
        // false.
        if (!Textures.TryGetValue(ArtworkPath, out var texture) && ResourceLoader.Exists(ArtworkPath))
        {
            texture = GD.Load<Texture2D>(ArtworkPath);
            if (texture != null) Textures[ArtworkPath] = texture;
        }
        AddChild(_art = new TextureRect { Name = "LivingWorldArtwork", Texture = texture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = MouseFilterEnum.Ignore, ShowBehindParent = true, Modulate = new Color(0.79f, 0.82f, 0.87f) });
        using var gradient = new Gradient { Offsets = new[] { 0f, .35f, .64f, 1f }, Colors = new[] { new Color("080c1aba"), new Color("080c1a16"), new Color("080c1a55"), new Color("080c1af5") } };
        using var veil = new GradientTexture2D { Gradient = gradient, Width = 16, Height = 256, FillFrom = Vector2.Zero, FillTo = Vector2.Down };
        var atmosphere = new TextureRect { Name = "AtmosphereVeil", Texture = veil, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.Scale, MouseFilter = MouseFilterEnum.Ignore, ShowBehindParent = true };
        AddChild(atmosphere);
        atmosphere.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += Fit;
        Fit();
        SetMeta("art_ready", ArtworkReady);
        SetMeta("art_path", ArtworkPath);
        SetMeta("ambient_budget", "18 lights / 3 mist arcs / max 30 canvas updates per second");
        SetMeta("first_frame_art_ready", ArtworkReady);
    }

    private void Fit()
    {
        if (_art == null) return;
        // The artwork overhangs each edge by 16 pixels, so the sway in _Process, at most 5 across
        // and 3 down, never exposes an edge.
        _art.Position = new Vector2(-16, -16);
        _art.Size = Size + new Vector2(32, 32);
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // Returning before the time update holds everything still while reduced motion is
        // requested.
        if (FantasyMotion.IsReduced(this)) return;
        _time += delta;
        _clock += delta;
        // Caps updates at 30 per second; resetting to zero drops the leftover part of a tick.
        if (_clock < 1d / 30d) return;
        _clock = 0;
        if (_art != null)
            _art.Position = new Vector2(-16 + (float)Math.Sin(_time * .1) * 5, -16 + (float)Math.Cos(_time * .08) * 3);
        QueueRedraw();
    }

    public override void _Draw()
    {
        for (var i = 0; i < 18; i++)
        {
            // A fixed per-index step wrapped with modulo 1 spreads the lights; for i = 1, x is
            // (0.07 + 0.618) % 1 = 0.688 of the width.
            var x = (float)(((0.07 + i * .6180339887) % 1) * Size.X);
            var y = (float)(((0.11 + i * .3819660113 + _time * .003) % 1) * Size.Y);
            var alpha = .17f + (float)Math.Sin(_time * .65 + i) * .07f;
            DrawCircle(new Vector2(x + (float)Math.Sin(_time * .12 + i) * 8, y), i % 3 == 0 ? 2 : 1, new Color(Accent, alpha));
        }
        for (var i = 0; i < 3; i++)
        {
            var center = new Vector2(Size.X * (.22f + i * .31f) + (float)Math.Sin(_time * .07 + i) * 12, Size.Y * (.39f + i * .11f));
            // Each arc spans 0.15 to 2.8 radians with 48 points and width 10; centres sit at 22,
            // 53 and 84 percent of the width.
            DrawArc(center, Size.X * (.35f + i * .04f), .15f, 2.8f, 48, new Color(Accent, .045f), 10, true);
        }
    }
}
