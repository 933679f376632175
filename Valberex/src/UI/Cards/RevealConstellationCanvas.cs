/*
 * Draws a rarity-coloured halo of rings, rays and sparks around the control's centre. Configure
 * picks the colour and counts and precomputes unit directions into fixed arrays, so _Draw only
 * scales them. _Process advances time and asks for a redraw about 30 times a second. It is
 * switched off when motion is reduced, leaving one static frame.
 */
using Godot;
using Valberex.Domain;

namespace Valberex.UI.Cards;

/// <summary>Cached, bounded reward identity.  No draw calls allocate or read a clock.</summary>
public partial class RevealConstellationCanvas : Control
{
    private readonly Vector2[] _rays = new Vector2[32], _sparks = new Vector2[48];
    private Color _color;
    private int _rayCount, _sparkCount;
    private bool _reduceMotion;
    private double _time, _redrawTime;
    public void Configure(CardRarity rarity, bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        _color = rarity switch { CardRarity.Common => new Color("c9b597"), CardRarity.Rare => new Color("91c9de"), CardRarity.Epic => new Color("c3a1e7"), CardRarity.Legendary => new Color("e8c37e"), _ => new Color("c9b597") };
        _rayCount = 8 + (int)rarity * 8; _sparkCount = 9 + (int)rarity * 13;
        // Every slot is filled using _rayCount as the divisor, so the first _rayCount directions
        // split the full circle evenly.
        for (var i = 0; i < _rays.Length; i++) _rays[i] = Vector2.FromAngle(Mathf.Tau * i / _rayCount);
        // Angles advance by a fixed step per index and lengths run from 0.62 to 0.92. For example,
        // i = 2 gives 34 % 31 = 3, so the length is 0.65.
        for (var i = 0; i < _sparks.Length; i++) { var angle = i * 2.399963f; _sparks[i] = Vector2.FromAngle(angle) * (0.62f + (i * 17 % 31) / 100f); }
        MouseFilter = MouseFilterEnum.Ignore; SetMeta("rarity", rarity.ToString()); SetMeta("ray_count", _rayCount); SetMeta("spark_count", _sparkCount); SetMeta("geometry_cached", true);
        SetProcess(!reduceMotion); QueueRedraw();
    }    public override void _Process(double delta)
    {
        _time += delta;
        _redrawTime += delta;
        // Limits redraws to at most one per 1/30 s, while _time keeps accumulating for the pulse.
        if (_redrawTime < 1d / 30d) return;
        _redrawTime = 0;
        QueueRedraw();
    }public override void _Draw()
    {
        // The pulse swings between 0.84 and 1.0 and scales ring and ray alpha. With reduced motion
        // it is fixed at 1.
        var c = Size / 2; var r = Mathf.Min(Size.X, Size.Y) * .63f; var pulse = _reduceMotion ? 1f : .92f + .08f * Mathf.Sin((float)_time * 1.1f);
        for (var i = 0; i < 4; i++) DrawArc(c, r * (.85f + i * .09f), 0, Mathf.Tau, 72, new Color(_color, (.09f - i * .015f) * pulse), 2, true);
        for (var i = 0; i < _rayCount; i++) { var direction = _rays[i]; DrawLine(c + direction * r * .55f, c + direction * r * (1.12f + (i % 3) * .06f), new Color(_color, .09f * pulse), i % 4 == 0 ? 2 : 1, true); }
        for (var i = 0; i < _sparkCount; i++) { var point = c + _sparks[i] * r * 1.18f; DrawCircle(point, i % 3 == 0 ? 2 : 1, new Color(_color, _reduceMotion ? .5f : .28f + .22f * Mathf.Sin((float)_time * .8f + i))); }
    }
}
