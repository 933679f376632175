/*
 * Paints the battle backdrop behind the cards: the framed table and rune-well panels, a faint
 * horizontal line, two wavering mist bands across the lane and two arcs around the bond point. The
 * owner sets the Lane, Table, RuneWell and Bond geometry, and any panel with zero width is
 * skipped. When motion is allowed, _Process advances the shared _time and redraws every frame,
 * which animates both the mist and the pulse.
 */
using Godot;
using Valberex.UI.Cards;
using Valberex.UI.Design;

namespace Valberex.UI.Playable;

/// <summary>
/// 局内游戏感層。常駐呼吸線遵守 reduced-motion。
/// </summary>
public partial class ProductionBattleAtmosphere : Control
{
    public bool ReduceMotion { get; set; }
    public Rect2 Lane { get; set; }
    public Rect2 Table { get; set; }
    public Rect2 RuneWell { get; set; }
    public Vector2 Bond { get; set; }
    private float _time;
    /// <summary>
    /// A 25-point buffer that is refilled for each mist band, so drawing allocates no new array.
    /// </summary>
    private readonly Vector2[] _mist = new Vector2[25];
    private readonly StyleBoxFlat _tableSkin = CardStyle.Panel(new Color("07101bc2"), new Color("b3985d58"), 18, 1, 0);
    private readonly StyleBoxFlat _runeSkin = CardStyle.Panel(new Color("070e18dc"), new Color("b3985d4a"), 14, 1, 0);

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // ReduceMotion is only read here, so _time stays at 0 and the pulse holds at 0.80.
        SetProcess(!ReduceMotion);
        SetMeta("ambient_sources", "main-bond-breathing,restrained-ground-light");
        SetMeta("screen_blur", false);
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Color gold = FantasyTokens.Gold;
        // The pulse swings between 0.66 and 0.94 and scales the alpha of the mist and the bond
        // arcs.
        float pulse = 0.80f + Mathf.Sin(_time * 0.43f) * 0.14f;
        // Table/Well 的卷軸與符文刻痕。
        if (Table.Size.X > 0)
        {
            DrawStyleBox(_tableSkin, Table);
            for (int side = 0; side < 2; side++)
            {
                float x = side == 0 ? Table.Position.X + 11 : Table.End.X - 11;
                DrawLine(new Vector2(x, Table.Position.Y + 24), new Vector2(x, Table.Position.Y + 50), new Color(gold, 0.31f), 1, true);
                DrawLine(new Vector2(x, Table.End.Y - 50), new Vector2(x, Table.End.Y - 24), new Color(gold, 0.23f), 1, true);
            }
        }
        if (RuneWell.Size.X > 0)
        {
            DrawStyleBox(_runeSkin, RuneWell);
            float cx = RuneWell.GetCenter().X;
            DrawLine(new Vector2(RuneWell.Position.X + 25, RuneWell.Position.Y), new Vector2(cx - 11, RuneWell.Position.Y), new Color(gold, 0.32f), 1, true);
            DrawLine(new Vector2(cx + 11, RuneWell.Position.Y), new Vector2(RuneWell.End.X - 25, RuneWell.Position.Y), new Color(gold, 0.32f), 1, true);
            // With y pointing down, angles 0.15 to π−0.15 give a small bowl below the well's top
            // edge, inside the 22px gap left between the two gold lines.
            DrawArc(new Vector2(cx, RuneWell.Position.Y), 5, 0.15f, Mathf.Pi - 0.15f, 12, new Color(gold, 0.55f), 1, true);
        }
        // 單條晨光細線。
        DrawLine(new Vector2(12, 74), new Vector2(Size.X - 12, 74), new Color(gold, 0.16f), 1, true);
        // Without a lane there is nothing to anchor, so the mist and the bond arcs are both
        // skipped.
        if (Lane.Size.X <= 0) return;
        Vector2 c = Lane.GetCenter();
        for (int band = 0; band < 2; band++)
        {
            for (int i = 0; i < _mist.Length; i++)
            {
                // The points are spread evenly: point 0 sits at the lane's left edge and point 24
                // at its right.
                float px = Lane.Position.X + i * Lane.Size.X / (_mist.Length - 1);
                // sin(i·π/24) is 0 at both ends and 1 at i=12, which pins the wave's ends and lets
                // the middle move most.
                float arch = Mathf.Sin(i * Mathf.Pi / (_mist.Length - 1));
                _mist[i] = new Vector2(px, c.Y + band * 8 + Mathf.Sin(i * 0.24f + _time * 0.11f) * 6 * arch);
            }
            // The second band sits 8px lower and is drawn 9px wide instead of 5px.
            DrawPolyline(_mist, new Color(gold, 0.055f * pulse), 5 + band * 4, true);
        }
        // Main Bond：呼吸弧線。
        DrawArc(Bond, Mathf.Min(118, Lane.Size.X * 0.30f), 0.03f, Mathf.Pi - 0.03f, 40, new Color(gold, 0.09f * pulse), 5, true);
        DrawArc(Bond, Mathf.Min(108, Lane.Size.X * 0.27f), 0.03f, Mathf.Pi - 0.03f, 40, new Color(gold, 0.28f * pulse), 1, true);
    }

    public override void _ExitTree()
    {
        // Releases the two style boxes that this control created as fields.
        _tableSkin.Dispose();
        _runeSkin.Dispose();
    }
}
