/*
 * Draws a virtual joystick: a translucent ring with four outward chevrons and a knob offset from
 * the center by Value. Setting Value clamps it and queues a redraw.
 */
using Godot;

namespace Valberex.Exploration.UI;

public partial class ExplorationJoystick : Control
{
    private Vector2 _value;

    public Vector2 Value
    {
        get => _value;
        set
        {
            // Clamping to length 1 keeps the knob within 35 pixels of the center. For example, (3,
            // 4) becomes (0.6, 0.8) and is drawn 21 and 28 pixels off-center.
            _value = value.LimitLength(1.0f);
            QueueRedraw();
        }
    }

    public override void _Draw()
    {
        var center = Size / 2.0f;
        var accent = new Color(Valberex.UI.Design.FantasyTokens.Gold, 0.62f);

        DrawCircle(center, 58.0f, new Color(Valberex.UI.Design.FantasyTokens.SurfaceDeep, 0.48f));
        DrawArc(center, 58.0f, 0.0f, Mathf.Tau, 64, accent, 1.5f, true);
        // The two inner arcs run from 0.12 to π−0.12 and from π+0.12 to τ−0.12, leaving small gaps
        // on the horizontal axis.
        DrawArc(center, 51.0f, 0.12f, 3.0215929f, 32, new Color(Valberex.UI.Design.FantasyTokens.Gold, 0.22f), 1.0f, true);
        DrawArc(center, 51.0f, 3.2615926f, 6.1631856f, 32, new Color(Valberex.UI.Design.FantasyTokens.Gold, 0.22f), 1.0f, true);
        foreach (var dir in new[] { Vector2.Up, Vector2.Down, Vector2.Left, Vector2.Right })
        {
            var tip = center + dir * 65.0f;
            // side is dir turned a quarter turn, so each chevron's legs end 5 pixels back from its
            // tip at radius 65 and 3 pixels to either side.
            var side = new Vector2(-dir.Y, dir.X);
            DrawPolyline([tip - dir * 5.0f + side * 3.0f, tip, tip - dir * 5.0f - side * 3.0f], accent, 1.0f, true);
        }

        var knob = center + _value * 35.0f;
        DrawCircle(knob, 23.0f, new Color(Valberex.UI.Design.FantasyTokens.SurfaceRaised, 0.74f));
        DrawArc(knob, 23.0f, 0.0f, Mathf.Tau, 40, new Color(Valberex.UI.Design.FantasyTokens.GoldBright, 0.85f), 1.5f, true);
        DrawPolyline([
            knob + new Vector2(0, -8), knob + new Vector2(6, 0), knob + new Vector2(0, 8), knob + new Vector2(-6, 0),
            knob + new Vector2(0, -8)
        ], Valberex.UI.Design.FantasyTokens.GoldBright, 1.5f, true);
        DrawCircle(knob, 2.0f, Valberex.UI.Design.FantasyTokens.Earth);
    }
}
