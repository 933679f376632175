/*
 * A Godot control that paints decorative outlines for one of several layouts, choosing the layout
 * from the Kind string each time the engine calls _Draw. _Ready makes the control transparent to
 * the mouse and ties resizing to QueueRedraw, so shapes measured from Size are repainted at the
 * new size. The state properties are plain auto-properties that are read only while drawing, so a
 * new value shows up at the next redraw. Every shape is made from Godot line, arc, circle, rect
 * and polyline calls plus the shared Diamond helper.
 */
using Godot;

namespace Valberex.UI.Reference;

/// <summary>
/// Draws the ornamental frames of the chronicle reference screens.
/// The ornaments are presentation-only and ignore mouse input.
/// </summary>
public partial class ReferenceChronicleCanvas : Control
{
    /// <summary>
    /// Selects the layout in _Draw. Any value not matched there, including the default "Page", gets
    /// the fixed page frame.
    /// </summary>
    public string Kind { get; set; } = "Page";
    public Color Accent { get; set; } = new Color("b99c68");
    public bool Discovered { get; set; }
    public bool Selected { get; set; }
    public bool Focused { get; set; }
    /// <summary>
    /// Only Progress reads this, and it clamps the value to 0..1 first. A value of 0 or less draws
    /// the bare track with no marker.
    /// </summary>
    public float CompletionProgress { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Card, Drawer, Progress, Seal and Crest measure from Size. Without this redraw they would
        // keep the geometry of the old size.
        Resized += QueueRedraw;
    }

    public override void _Draw()
    {
        // "Seal" and "Gem" share one method, which checks Kind again to pick its shape. "Filters"
        // and "ApplyCrest" likewise share Crest.
        if (Kind == "Card") Card();
        else if (Kind == "Drawer") Drawer();
        else if (Kind == "InspectPage") Inspect();
        else if (Kind == "Progress") Progress();
        else if (Kind is "Seal" or "Gem") Seal();
        else if (Kind is "Filters" or "ApplyCrest") Crest();
        else
        {
            // This frame uses fixed pixel coordinates, from x 7 to 393 and y 8 to 881, and does
            // not follow Size.
            Color line = new("b99c68");
            DrawLine(new Vector2(20, 102), new Vector2(164, 102), new Color(line, .38f));
            DrawLine(new Vector2(236, 102), new Vector2(380, 102), new Color(line, .38f));
            Diamond(new Vector2(200,102),5,new Color(line,.8f));
            Diamond(new Vector2(186,102),2,new Color(line,.5f));
            Diamond(new Vector2(214,102),2,new Color(line,.5f));
            DrawLine(new Vector2(16,159),new Vector2(384,159),new Color(line,.18f));
            DrawLine(new Vector2(16,214),new Vector2(384,214),new Color(line,.22f));
            DrawLine(new Vector2(16,881),new Vector2(160,881),new Color(line,.26f));
            DrawLine(new Vector2(240,881),new Vector2(384,881),new Color(line,.26f));
            Diamond(new Vector2(200,881),3,new Color(line,.5f));
            // Pass 0 draws the left edge at x=7 with direction +1, and pass 1 draws the right edge
            // at x=393 with direction -1, so both hooks bend inward. For example, the right top
            // hook runs 393,113 → 384,104 → 384,94.
            for (int edge=0; edge<2; edge++)
            {
                int x = edge==0 ? 7 : 393;
                DrawLine(new Vector2(x,112),new Vector2(x,861),new Color(line,.12f));
                int direction = edge==0 ? 1 : -1;
                DrawPolyline(new[]{new Vector2(x,113),new Vector2(x+direction*9,104),new Vector2(x+direction*9,94)},new Color(line,.38f),1,true);
                DrawPolyline(new[]{new Vector2(x,860),new Vector2(x+direction*9,869),new Vector2(x+direction*9,878)},new Color(line,.3f),1,true);
            }
            // A ring of radius 10 whose cross lines reach 16 from the centre, so they stick out
            // past the ring.
            DrawArc(new Vector2(200,24),10,0,Mathf.Tau,40,new Color(line,.56f),1,true);
            DrawLine(new Vector2(184,24),new Vector2(216,24),new Color(line,.52f));
            DrawLine(new Vector2(200,8),new Vector2(200,40),new Color(line,.52f));
            Diamond(new Vector2(200,24),3,new Color("ead5a6"));
        }
    }
    /// <summary>
    /// The track runs from x=3 to width-3 at mid-height, and the marker is lerped along it. For
    /// example, with width 206 and progress .25 the marker sits at x = 3 + 200·.25 = 53.
    /// </summary>
    private void Progress() { Color line = new("b99c68"); Vector2 start=new Vector2(3,Size.Y/2f), end=new Vector2(Size.X-3,Size.Y/2f); DrawLine(start,end,new Color(line,.2f),1,true); Diamond(start,2,new Color(line,.52f)); Diamond(end,2,new Color(line,.34f)); float progress=Mathf.Clamp(CompletionProgress,0,1); if(progress<=0)return; Vector2 marker=start.Lerp(end,progress); DrawLine(start,marker,new Color(line,.82f),1.5f,true); Diamond(marker,2.5f,new Color("ecdbaf")); }
    private void Card()
    {
        float width = Size.X;
        float height = Size.Y;
        // Undiscovered cards get a grey outline instead of Accent.
        Color line = Discovered ? Accent : new Color("6d6c74");
        // The outline has nine points with 7-pixel chamfered corners. The last point repeats the
        // first so the polyline closes.
        Vector2[] path = { new(8,1), new(width-8,1), new(width-1,8), new(width-1,height-8), new(width-8,height-1), new(8,height-1), new(1,height-8), new(1,8), new(8,1) };
        DrawPolyline(path, new Color(line,.85f), 1.0f, true);
        DrawRect(new Rect2(5, 5, width-10, height-10), new Color(line,.19f), false, 1);
        foreach (Vector2 p in new[]{new Vector2(9,9),new Vector2(width-9,9),new Vector2(9,height-9),new Vector2(width-9,height-9)})
            Diamond(p, 3, new Color(line,.86f));
        DrawLine(new Vector2(17, height-28), new Vector2(width-17, height-28), new Color(line,.24f));
        // The badge centre sits 22 pixels in from the right and 23 down. It is filled dark and
        // then ringed.
        Vector2 c = new(width-22,23);
        DrawCircle(c,13,new Color("0a101ce8"));
        DrawArc(c,13,0,Mathf.Tau,40,new Color(line,.85f),1,true);
        Diamond(new Vector2(width/2,height-28),2,new Color(line,.7f));
    }
    private void Drawer()
    {
        Color line = new("b99c68");
        float width = Size.X;
        // The horizontal rules stretch with width, but the dividers at y 78 and 361 are fixed.
        DrawLine(new Vector2(18,1), new Vector2(width-18,1), line);
        DrawLine(new Vector2(28,5), new Vector2(width-28,5), new Color(line,.3f));
        Diamond(new Vector2(width/2,3),5,new Color("ead5a6"));
        DrawLine(new Vector2(22,78), new Vector2(width-22,78), new Color(line,.23f));
        DrawLine(new Vector2(22,361), new Vector2(width-22,361), new Color(line,.23f));
        DrawLine(new Vector2(12,14), new Vector2(12,Size.Y-18), new Color(line,.17f));
        DrawLine(new Vector2(width-12,14), new Vector2(width-12,Size.Y-18), new Color(line,.17f));
    }
    private void Seal()
    {
        Color metal = new("c5a778");
        // Selected or Focused wins. Otherwise a Gem uses Accent and a Seal uses grey.
        Color jewel = Selected || Focused ? new Color("ecdbaf") : Kind == "Gem" ? Accent : new Color("8c8274");
        // Horizontally centred, but always 23 pixels from the top whatever the height.
        Vector2 c = new(Size.X/2, 23);
        if (Kind == "Gem")
        {
            if (Selected) DrawCircle(c,22,new Color(metal,.1f));
            Diamond(c,17,jewel); Diamond(c,11,new Color(jewel,Selected?.8f:.38f));
            // This outer diamond marks both the selected and the focused state, while the soft
            // fill above marks selection only.
            if (Selected || Focused) Diamond(c,22,new Color(metal,.58f));
            DrawLine(c+new Vector2(-11,0),c+new Vector2(0,-11),new Color(jewel,.7f)); DrawLine(c,c+new Vector2(0,11),new Color(jewel,.45f));
        }
        else
        {
            if (Selected) DrawCircle(c,21,new Color(metal,.12f));
            DrawArc(c,19,0,Mathf.Tau,48,jewel,Selected?1.4f:1,true);
            DrawArc(c,15,0,Mathf.Tau,40,new Color(jewel,.35f),1,true);
            // The two half-arcs leave 0.18-radian gaps at the right and left. Small diamonds sit
            // at the top and bottom of the ring.
            if(Selected||Focused) { DrawArc(c,23,.18f,Mathf.Pi-.18f,30,new Color(metal,.65f),1,true); DrawArc(c,23,Mathf.Pi+.18f,Mathf.Tau-.18f,30,new Color(metal,.65f),1,true); Diamond(c+new Vector2(0,-23),2,metal); Diamond(c+new Vector2(0,23),2,metal); }
        }
    }

    private void Crest()
    {
        // Filters is inset 7 pixels and ApplyCrest 4, mirrored at the bottom. For example, with
        // height 40 Filters gives top 7 and bottom 33.
        float width = Size.X, top = Kind == "Filters" ? 7 : 4, bottom = Size.Y - top;
        Color metal = new Color("c5a778");
        Vector2[] outline = { new(11,top), new(width-11,top), new(width-3,top+7), new(width-3,bottom-7), new(width-11,bottom), new(11,bottom), new(3,bottom-7), new(3,top+7), new(11,top) };
        DrawRect(new Rect2(9, top+2, width-18, bottom-top-4), new Color(metal, Kind == "ApplyCrest" ? .1f : .035f));
        DrawPolyline(outline, new Color(metal,.8f), 1f, true);
        DrawLine(new Vector2(15,top+3),new Vector2(width-15,top+3),new Color(metal,.3f)); DrawLine(new Vector2(15,bottom-3),new Vector2(width-15,bottom-3),new Color(metal,.3f));
        // ApplyCrest gets a diamond at each side. Filters instead gets three short lines at y 18,
        // 24 and 30, with diamonds alternating between width-22 and width-16.
        if (Kind == "ApplyCrest")
        {
            Diamond(new Vector2(10,Size.Y/2),4,metal); Diamond(new Vector2(width-10,Size.Y/2),4,metal);
        }
        else for (int i=0;i<3;i++) { int y=18+i*6; DrawLine(new Vector2(width-27,y),new Vector2(width-12,y),new Color(metal,.8f)); Diamond(new Vector2(width-(i%2==0?22:16),y),2,metal); }
    }
    /// <summary>
    /// Like the page frame, this layout uses fixed coordinates and ignores Size.
    /// </summary>
    private void Inspect()
    {
        Color line = new("c5a778");
        foreach (float edge in new[]{11f,389f}) DrawLine(new Vector2(edge,17),new Vector2(edge,873),new Color(line,.21f));
        DrawLine(new Vector2(22,9),new Vector2(378,9),new Color(line,.34f));
        DrawLine(new Vector2(24,552),new Vector2(376,552),new Color(line,.36f));
        DrawLine(new Vector2(24,496),new Vector2(376,496),new Color(line,.16f));
        Diamond(new Vector2(200,552),4,line);
        foreach(Vector2 corner in new[]{new Vector2(19,94),new Vector2(381,94),new Vector2(19,554),new Vector2(381,554)})
        {
            // The signs mirror each bracket toward the inside. For example, corner (381,554) gives
            // sx=-1 and sy=-1, which traces 381,523 → 381,545 → 372,554 → 350,554.
            int sx=corner.X<200?1:-1, sy=corner.Y<300?1:-1;
            DrawPolyline(new[]{corner+new Vector2(0,31*sy),corner+new Vector2(0,9*sy),corner+new Vector2(9*sx,0),corner+new Vector2(31*sx,0)},new Color(line,.66f),1,true);
            Diamond(corner+new Vector2(5*sx,5*sy),3,new Color(line,.8f));
        }
        // The outer half-arcs leave 0.35-radian gaps at the left and right of the inner ring.
        Vector2 c=new(42f,133f); DrawArc(c,19,0,Mathf.Tau,48,new Color(line,.8f),1,true); DrawArc(c,23,.35f,Mathf.Pi-.35f,30,new Color(line,.32f),1,true); DrawArc(c,23,Mathf.Pi+.35f,Mathf.Tau-.35f,30,new Color(line,.32f),1,true);
        DrawLine(new Vector2(24,871),new Vector2(168,871),new Color(line,.3f)); DrawLine(new Vector2(232,871),new Vector2(376,871),new Color(line,.3f)); Diamond(new Vector2(200,871),3,new Color(line,.64f));
        DrawArc(new Vector2(361,41),19,0,Mathf.Tau,48,new Color(line,.45f),1,true); Diamond(new Vector2(200,9),4,new Color(line,.85f));
    }
    /// <summary>
    /// Draws the outline of a rhombus with its tips at the given radius along each axis. The fifth
    /// point repeats the first to close it.
    /// </summary>
    private void Diamond(Vector2 p, float radius, Color color)
    {
        DrawPolyline(new[]{p+new Vector2(0,-radius),p+new Vector2(radius,0),p+new Vector2(0,radius),p+new Vector2(-radius,0),p+new Vector2(0,-radius)},color,1,true);
    }
}
