/*
 * Draws a small engraved stat mark: Present stores the kind, accent colour and selection flag and
 * queues a redraw, and _Draw renders gold corner ticks, an accent baseline and, unless selected, a
 * kind-specific sigil centred near the top.
 */
using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Playable;

/// <summary>不是數字牌：象形刻印與數值分離，暗側仍可辨認。</summary>
internal partial class BattleRuneEngraving : Control
{
    private string _kind = "·";
    private Color _accent;
    private bool _selected;

    /// <summary>
    /// Godot only calls _Draw again after QueueRedraw, so each new set of values has to request
    /// one.
    /// </summary>
    public void Present(string kind, Color accent, bool selected) { _kind = kind; _accent = accent; _selected = selected; QueueRedraw(); }

    public override void _Draw()
    {
        // The default kind "·" draws nothing, so an engraving that was never given values stays
        // blank.
        if (_kind == "·") return;
        Color gold = new(FantasyTokens.Gold, 0.43f);
        DrawLine(new Vector2(7, 4), new Vector2(13, 4), gold, 1, true);
        DrawLine(new Vector2(Size.X - 13, 4), new Vector2(Size.X - 7, 4), gold, 1, true);
        DrawLine(new Vector2(7, Size.Y - 5), new Vector2(Size.X - 7, Size.Y - 5), new Color(_accent, 0.45f), 1, true);
        // Selected engravings keep the frame lines but skip the sigil.
        if (_selected) return;
        // The sigil is anchored at the horizontal centre, 8px down. Unrecognised kinds fall
        // through to a cross with a dot.
        Vector2 p = new(Size.X / 2, 8); Color sigil = new(_accent, 0.86f);
        switch (_kind)
        {
            case "ATK": DrawLine(p + new Vector2(-3, 3), p + new Vector2(3, -3), sigil, 1.2f, true); DrawLine(p + new Vector2(-3, -1), p + new Vector2(1, 3), sigil, 1, true); break;
            case "HP": DrawArc(p + new Vector2(-2, 0), 3, -0.75f, 0.8f, 8, sigil, 1, true); DrawArc(p + new Vector2(2, 0), 3, 2.3f, 3.9f, 8, sigil, 1, true); DrawLine(p + new Vector2(0, 1), p + new Vector2(0, 4), sigil, 1, true); break;
            case "MP": DrawArc(p, 3, 0.2f, 2.8f, 10, sigil, 1, true); DrawArc(p + new Vector2(0, -2), 3, 0.2f, 2.8f, 10, sigil, 1, true); break;
            default: DrawLine(p - new Vector2(0, 3), p + new Vector2(0, 3), sigil, 1, true); DrawLine(p - new Vector2(3, 0), p + new Vector2(3, 0), sigil, 1, true); DrawCircle(p, 1, sigil); break;
        }
    }
}
