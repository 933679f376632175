/*
 * Draws a fixed 740 by 450 journey map in code: backdrop, ridge, mist arcs, river, trees, a hut,
 * curved route segments between five fixed nodes, a ring on the selected node, a compass cross,
 * element labels and a border. Route curves are computed once per instance, and each segment's
 * colour follows the campaign state read from Progress while drawing.
 */
using Godot;
using Valberex.Domain;
using Valberex.UI.Design;

namespace Valberex.UI.World;

/// <summary>Compact native map surface. Polygon placeholders stay below one screen.</summary>
public partial class PortraitJourneyCanvas : Control
{
    public CampaignProgress? Progress { get; set; }
    /// <summary>
    /// Must stay within 0 to 4, because _Draw indexes NodePositions with it directly.
    /// </summary>
    public int SelectedIndex { get; set; }
    public static readonly Vector2 WorldSize = new(740, 450);

    /// <summary>
    /// Five nodes in world coordinates; BuildRoute joins consecutive pairs into four segments.
    /// </summary>
    public static readonly Vector2[] NodePositions =
    {
        new(95, 309), new(251, 182), new(397, 321), new(550, 234), new(650, 108)
    };

    private static readonly Vector2[] NorthernRidge = { new(0,184),new(38,120),new(79,149),new(119,54),new(158,113),new(211,63),new(255,107),new(303,38),new(347,97),new(398,24),new(450,76),new(498,36),new(540,97),new(597,57),new(653,25),new(711,67),new(740,49),new(740,238),new(0,263) };
    private static readonly Vector2[] River = { new(199,0),new(170,47),new(187,91),new(157,140),new(181,188),new(162,231),new(192,279),new(165,327),new(184,375),new(165,450) };

    private readonly Vector2[][] _route = BuildRoute();
    private Font? _font;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        _font = GetThemeDefaultFont();
        SetMeta("spatial_map", true);
        SetMeta("world_size", WorldSize);
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, WorldSize), new Color("0d1b2ce8"), true);
        DrawColoredPolygon(NorthernRidge, new Color("293d3ed9"));
        DrawPolyline(NorthernRidge, new Color("7990803a"), 1f, true);
        for (var mist = 0; mist < 6; mist++)
        {
            // Six arcs share centre x 470, stepping 45 down from y 135 and 22 outward from radius
            // 170, each spanning 0.25 to 2.65 radians.
            var y = 135 + mist * 45;
            DrawArc(new Vector2(470, y), 170 + mist * 22, .25f, 2.65f, 48, new Color("9caa7a15"), 1f, true);
        }
        DrawPolyline(River, new Color("294951ac"), 22f, true);
        DrawPolyline(River, new Color("7eaaa952"), 2f, true);
        for (var tree = 0; tree < 16; tree++)
        {
            // tree % 4 picks one of four columns 25 apart and tree / 4 one of four rows 27 apart,
            // filling a 4 by 4 grid from (335, 250); radii cycle 10, 11, 12.
            var pos = new Vector2(335 + (tree % 4) * 25, 250 + (tree / 4) * 27);
            DrawLine(pos, pos + new Vector2(0, 14), new Color("64745970"), 2f, true);
            DrawCircle(pos, 10 + tree % 3, new Color("52694f50"));
        }
        DrawRect(new Rect2(606, 46, 22, 34), new Color("92927b42"), true);
        DrawLine(new Vector2(606, 46), new Vector2(616, 37), new Color("b4ae875c"), 2);
        DrawLine(new Vector2(616, 37), new Vector2(628, 46), new Color("b4ae875c"), 2);

        for (var i = 0; i < _route.Length; i++)
        {
            // Segment i, from node i to node i+1, is lit once earth-(i+1) reports Completed; a
            // null Progress leaves it unlit, and the wide dark stroke underneath outlines the
            // thinner coloured one.
            var open = Progress?.GetState($"earth-{i + 1}") == CampaignNodeState.Completed;
            DrawPolyline(_route[i], new Color("070c0ee0"), 10f, true);
            DrawPolyline(_route[i], new Color(open ? "c2a77c" : "697d7080"), open ? 3 : 2, true);
        }
        DrawArc(NodePositions[SelectedIndex], 34, 0, Mathf.Tau, 64, new Color("dcc495"), 1.5f, true);
        DrawArc(new Vector2(48, 51), 19, 0, Mathf.Tau, 32, new Color("baac7a80"), 1f, true);
        DrawLine(new Vector2(48, 26), new Vector2(48, 76), new Color("d0c08d9f")); DrawLine(new Vector2(23, 51), new Vector2(73, 51), new Color("d0c08d9f"));
        DrawString(_font, new Vector2(20, 117), "≈ WODA · ZA MGŁĄ", HorizontalAlignment.Left, -1, 12, new Color(FantasyTokens.Water, .7f));
        DrawString(_font, new Vector2(242, 70), "≋ POWIETRZE · ZA MGŁĄ", HorizontalAlignment.Left, -1, 12, new Color(FantasyTokens.Air, .7f));
        DrawString(_font, new Vector2(530, 410), "△ OGIEŃ · ZA MGŁĄ", HorizontalAlignment.Left, -1, 12, new Color(FantasyTokens.Fire, .7f));
        DrawString(_font, new Vector2(606, 22), "◇ ETER · ZA MGŁĄ", HorizontalAlignment.Left, -1, 12, new Color(FantasyTokens.Ether, .7f));
        DrawRect(new Rect2(1, 1, WorldSize.X - 2, WorldSize.Y - 2), new Color("8b927755"), false, 1);
    }

    private static Vector2[][] BuildRoute()
    {
        var result = new Vector2[NodePositions.Length - 1][];
        for (var segment = 0; segment < result.Length; segment++)
        {
            var a = NodePositions[segment]; var b = NodePositions[segment + 1];
            // Quadratic Bezier whose control point sits 45 below the midpoint on even segments and
            // 45 above on odd ones, so the path zigzags.
            var control = (a + b) / 2 + new Vector2(0, segment % 2 == 0 ? 45 : -45);
            var points = new Vector2[33];
            for (var i = 0; i < points.Length; i++)
            {
                // 33 samples at t = 0, 1/32 … 1 include both ends; for segment 0, a (95,309), b
                // (251,182) and control (173,290.5) give 0.25a + 0.5c + 0.25b = (173, 268) at t =
                // 0.5.
                float t = i / 32f, u = 1 - t;
                points[i] = u * u * a + 2 * u * t * control + t * t * b;
            }
            result[segment] = points;
        }
        return result;
    }
}
