/*
 * Draws a small vector cursor glyph centred on the control's local origin, with the shape chosen
 * by the State string; any unrecognised value gets the default glyph. A caller must call Advance
 * every frame, since that is the only place time accumulates and a redraw is requested. _Draw uses
 * that time to animate pulses and the loading arc. When Reduced is set, every animated term is
 * held at a fixed value.
 */
using Godot;

namespace Valberex.UI.Design;

public partial class MagicCursorGlyph : Control
{
    /// <summary>
    /// Seconds summed from Advance; _Draw reads it only as an animation phase.
    /// </summary>
    private double _time;
    public string State { get; set; } = "DEFAULT";
    public bool Reduced { get; set; }

    public void Advance(double delta)
    {
        _time += delta;
        // Time keeps accumulating while hidden, so animation resumes at the current phase rather
        // than restarting.
        if (Visible) QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 origin = Vector2.Zero;
        // FORBIDDEN recolours every element with the subtle token, including the centre dot and
        // the backing disc's outline.
        Color gold = State == "FORBIDDEN" ? FantasyTokens.Subtle : FantasyTokens.GoldBright;
        Color dim = new(gold, 0.23f);
        var pulse = Reduced ? 0f : (float)_time;
        DrawCircle(origin, 3.5f, new Color(FantasyTokens.Background, 0.82f));
        DrawCircle(origin, 1.35f, gold);
        switch (State)
        {
            case "HOVER":
                // The radius swings between 9.5 and 10.5 px, one cycle every 2π/4 ≈ 1.57 s.
                Ring(origin, 10 + (Reduced ? 0 : Mathf.Sin(pulse * 4) * 0.5f), gold);
                Diamond(origin, 5, gold);
                Ticks(origin, 14, 4, gold);
                break;
            case "INTERACT":
                for (var i = 0; i < 4; i++)
                {
                    // This draws four outward chevrons at 0, 90, 180 and 270 degrees, with wings 6
                    // px out and 3 px to each side. The tip sits at pull, which ranges from 10.3
                    // to 11.7 px.
                    var angle = i * Mathf.Pi * 0.5f;
                    var direction = Vector2.FromAngle(angle);
                    var side = Vector2.FromAngle(angle + Mathf.Pi * 0.5f);
                    var pull = 11 + (Reduced ? 0 : Mathf.Sin(pulse * 3) * 0.7f);
                    DrawPolyline([direction * 6 + side * 3, direction * pull, direction * 6 - side * 3], gold, 1.3f, true);
                }
                Ring(origin, 17, dim);
                break;
            case "CAMERA_DRAG":
                DrawArc(origin, 11, -0.55f, 2.1f, 24, gold, 1.4f, true);
                // This is the first arc rotated by π, so the two arcs face each other.
                DrawArc(origin, 11, Mathf.Pi - 0.55f, Mathf.Pi + 2.1f, 24, gold, 1.4f, true);
                DrawPolyline([new Vector2(-2, -14), new Vector2(8, -9), new Vector2(7, -17)], gold, 1.2f, true);
                DrawPolyline([new Vector2(2, 14), new Vector2(-8, 9), new Vector2(-7, 17)], gold, 1.2f, true);
                break;
            case "TEXT_INPUT":
                DrawLine(new Vector2(0, -11), new Vector2(0, 11), gold, 1.3f, true);
                DrawLine(new Vector2(-4, -11), new Vector2(4, -11), gold, 1.3f, true);
                DrawLine(new Vector2(-4, 11), new Vector2(4, 11), gold, 1.3f, true);
                DrawCircle(new Vector2(0, -14), 1.4f, dim);
                break;
            case "FORBIDDEN":
                Diamond(origin, 11, gold);
                DrawLine(new Vector2(-10, 10), new Vector2(10, -10), gold, 1.8f, true);
                break;
            case "LOADING":
                // The arc spins at 1.8 rad/s, or stays at -0.8 rad when Reduced. It spans 4.2 rad,
                // and the dot below marks its leading end.
                var offset = Reduced ? -0.8f : pulse * 1.8f;
                Ring(origin, 11, dim);
                DrawArc(origin, 11, offset, offset + 4.2f, 36, gold, 1.6f, true);
                Diamond(origin, 4, gold);
                DrawCircle(Vector2.FromAngle(offset + 4.2f) * 11, 2, gold);
                break;
            default:
                Diamond(origin, 6, gold);
                DrawLine(new Vector2(0, -10), new Vector2(0, -8), dim, 1f, true);
                DrawLine(new Vector2(8, 0), new Vector2(10, 0), dim, 1f, true);
                DrawArc(origin, 12, 0.3f, 2.5f, 20, dim, 1f, true);
                break;
        }
    }

    private void Ring(Vector2 origin, float radius, Color color) => DrawArc(origin, radius, 0, Mathf.Tau, 48, color, 1f, true);
    /// <summary>
    /// The half-width is 0.72 of the radius. For example, radius 5 gives (0,-5), (3.6,0), (0,5),
    /// (-3.6,0), and the repeated first point closes the outline.
    /// </summary>
    private void Diamond(Vector2 origin, float radius, Color color) => DrawPolyline([
        origin + new Vector2(0, -radius), origin + new Vector2(radius * 0.72f, 0), origin + new Vector2(0, radius),
        origin + new Vector2(-radius * 0.72f, 0), origin + new Vector2(0, -radius)
    ], color, 1.1f, true);

    private void Ticks(Vector2 origin, float radius, int count, Color color)
    {
        for (var i = 0; i < count; i++)
        {
            // Ticks are evenly spaced starting at angle 0 and are each 2 px long. Count 4 at
            // radius 14 gives stubs from 14 to 16 px on both axes.
            var angle = i * Mathf.Tau / count;
            var direction = Vector2.FromAngle(angle);
            DrawLine(origin + direction * radius, origin + direction * (radius + 2), color, 1f, true);
        }
    }
}
