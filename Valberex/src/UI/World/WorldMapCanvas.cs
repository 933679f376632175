/*
 * Draws a campaign map: an optional frame and divider, route segments between five fixed node
 * points shaded by campaign progress, a ring on the selected node and a compass mark. Progress
 * must be set and SelectedIndex must index NodePositions before drawing.
 */
using Godot;
using Valberex.Domain;
using Valberex.UI.Design;

namespace Valberex.UI.World;

public partial class WorldMapCanvas : Control
{
    public CampaignProgress Progress { get; set; }
    public int SelectedIndex { get; set; }
    public bool Compact { get; set; }
    public float SelectionRadius { get; set; } = 39f;
    public static readonly Vector2[] NodePositions =
    [
        new(175, 535), new(335, 453), new(500, 558), new(668, 457), new(810, 555)
    ];

    public override void _Draw()
    {
        // Ignore lets mouse events pass through this canvas to controls beneath it.
        MouseFilter = MouseFilterEnum.Ignore;
        if (!Compact)
        {
            DrawRect(new Rect2(24, 20, 1392, 860), new Color(FantasyTokens.Gold, 0.35f), false, 1, true);
            DrawLine(new Vector2(60, 170), new Vector2(1380, 170), new Color(FantasyTokens.Border, .6f), 1, true);
        }
        // Stops one short, so four segments join consecutive nodes.
        for (var i = 0; i < NodePositions.Length - 1; i++)
        {
            // Segment i reads stage i+1, so the segment from node 0 to node 1 checks "earth-1".
            var completed = Progress.GetState($"earth-{i + 1}") == CampaignNodeState.Completed;
            // Three strokes stack from widest to thinnest, so each narrower, lighter line sits on
            // top of the wider one.
            DrawLine(NodePositions[i], NodePositions[i+1], new Color(0, 0, 0, .72f), 11, true);
            DrawLine(NodePositions[i], NodePositions[i+1], new Color(completed ? "b5986f35" : "9b789a20"), 7, true);
            DrawLine(NodePositions[i], NodePositions[i+1], new Color(completed ? "b5986f" : "655063"), 2, true);
        }
        DrawArc(NodePositions[SelectedIndex], SelectionRadius, 0, Mathf.Tau, 64, FantasyTokens.Gold, 1, true);
        var compass = new Vector2(1340, 655);
        DrawArc(compass, 20, 0, Mathf.Tau, 32, new Color(FantasyTokens.Gold, .4f), 1, true);
        DrawLine(compass + new Vector2(0, -30), compass + new Vector2(0, 30), new Color(FantasyTokens.Gold, .7f), 1, true);
        DrawLine(compass + new Vector2(-30, 0), compass + new Vector2(30, 0), new Color(FantasyTokens.Gold, .7f), 1, true);
    }
}
