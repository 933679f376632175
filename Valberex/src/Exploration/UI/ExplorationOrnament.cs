/*
 * Draws a gold frame filling its parent: a bracket and a small diamond at each corner, plus a
 * flanked diamond near the top center when Emphasized. It redraws on resize; the handler is
 * attached on first ready or on re-entry and removed on exit, so each stay in the tree holds one
 * subscription.
 */
using Godot;

namespace Valberex.Exploration.UI;

public partial class ExplorationOrnament : Control
{
    public bool Emphasized { get; set; }

    public override void _Ready()
    {
        // The FullRect preset makes Size follow the parent's rect, which every drawn position
        // depends on.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Resized += QueueRedraw;
    }

    // _Ready runs only on the first entry, so re-entering the tree subscribes again here.
    public override void _EnterTree()
    {
        if (IsNodeReady()) Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        var gold = new Color(Valberex.UI.Design.FantasyTokens.Gold, Emphasized ? 0.82f : 0.48f);
        Vector2[] corners = [new(7, 7), new(Size.X - 7, 7), new(7, Size.Y - 7), new(Size.X - 7, Size.Y - 7)];
        foreach (var corner in corners)
        {
            // dir points from a corner toward the middle, so the top-right corner (Size.X−7, 7)
            // gets (−1, 1) and its arms run left and down.
            var dir = new Vector2(corner.X < Size.X / 2 ? 1 : -1, corner.Y < Size.Y / 2 ? 1 : -1);
            DrawLine(corner + new Vector2(dir.X * 20, 0), corner, gold, 1.0f, true);
            DrawLine(corner, corner + new Vector2(0, dir.Y * 20), gold, 1.0f, true);
            var center = corner + dir * 6;
            DrawPolyline([
                center + new Vector2(0, -3), center + new Vector2(3, 0), center + new Vector2(0, 3), center + new Vector2(-3, 0),
                center + new Vector2(0, -3)
            ], gold, 1.0f, true);
        }

        if (Emphasized)
        {
            // The side lines stop 12 pixels from the center, clear of the 6-pixel half-width
            // diamond.
            var center = new Vector2(Size.X / 2, 13);
            DrawLine(center - new Vector2(46, 0), center - new Vector2(12, 0), gold, 1.0f, true);
            DrawLine(center + new Vector2(12, 0), center + new Vector2(46, 0), gold, 1.0f, true);
            DrawPolyline([center + new Vector2(0, -5), center + new Vector2(6, 0), center + new Vector2(0, 5), center + new Vector2(-6, 0), center + new Vector2(0, -5)], gold, 1.0f, true);
        }
    }

    /// <summary>
    /// Removing the handler here pairs with the subscription made on entry.
    /// </summary>
    public override void _ExitTree() => Resized -= QueueRedraw;
}
