/*
 * Draws decorative gold line-work on a Godot control that takes no mouse input, picking one of
 * several layouts from the Kind string each time the engine redraws it. _Ready makes the control
 * redraw whenever it is resized, so layouts built from Size stay aligned. _Draw hands off to a
 * painter for each kind and falls back to a default page frame for any other Kind, including
 * "Page". Every painter builds its marks from lines, arcs and the shared Diamond outline. Changing
 * a property here does not queue a redraw itself.
 */
using Godot;

namespace Valberex.UI.Cards;

public partial class ChronicleOrnament : Control
{
    public string Kind { get; set; } = "Page";
    public Color Accent { get; set; } = new("b99c68");
    public bool Discovered { get; set; }
    public bool Selected { get; set; }
    public bool Focused { get; set; }
    public float CompletionProgress { get; set; }
    public override void _Ready()
    {
        // Ignore lets clicks reach the controls beneath this one.
        MouseFilter = MouseFilterEnum.Ignore;
        Resized += QueueRedraw;
    }
    public override void _Draw()
    {
        // Kind is matched exactly and case-sensitively; an unknown value draws the default frame
        // below rather than nothing.
        if (Kind == "Card") { Card(); return; }
        if (Kind == "Drawer") { Drawer(); return; }
        if (Kind == "InspectPage") { Inspect(); return; }
        if (Kind == "Progress") { Progress(); return; }
        if (Kind is "Seal" or "Gem") { Seal(); return; }
        if (Kind is "Filters" or "ApplyCrest") { Crest(); return; }
        var gold = new Color("b99c68");
        // The default frame places rules at fixed distances from the top (102, 169, 224) and at h
        // - 31 from the bottom, so only the horizontal extents follow the width.
        var w = Size.X; var h = Size.Y; var cx = w / 2;
        DrawLine(new Vector2(20,102), new Vector2(cx - 36,102), new Color(gold,.38f));
        DrawLine(new Vector2(cx + 36,102), new Vector2(w - 20,102), new Color(gold,.38f));
        Diamond(new Vector2(cx,102), 5, new Color(gold,.8f));
        Diamond(new Vector2(cx - 14,102), 2, new Color(gold,.5f)); Diamond(new Vector2(cx + 14,102), 2, new Color(gold,.5f));
        DrawLine(new Vector2(16,169), new Vector2(w - 16,169), new Color(gold,.18f));
        DrawLine(new Vector2(16,224), new Vector2(w - 16,224), new Color(gold,.22f));
        DrawLine(new Vector2(16,h - 31), new Vector2(cx - 40,h - 31), new Color(gold,.26f));
        DrawLine(new Vector2(cx + 40,h - 31), new Vector2(w - 16,h - 31), new Color(gold,.26f));
        Diamond(new Vector2(cx,h - 31), 3, new Color(gold,.5f));
        // Side rails sit 7 pixels inside each edge and run from y 112 to h - 39.
        foreach (var x in new[] { 7f, w - 7f }) DrawLine(new Vector2(x,112), new Vector2(x,h - 39), new Color(gold,.12f));
    }

    private void Progress()
    {
        var gold = new Color("b99c68");
        var center = Size.Y / 2;
        var start = new Vector2(3, center);
        var end = new Vector2(Size.X - 3, center);
        DrawLine(start, end, new Color(gold, 0.20f), 1, true);
        Diamond(start, 2, new Color(gold, 0.52f));
        Diamond(end, 2, new Color(gold, 0.34f));
        // Clamping keeps the fill on the track: 1.4 fills to the end, and 0 or less returns after
        // drawing only the empty track and its end caps.
        var fraction = Mathf.Clamp(CompletionProgress, 0, 1);
        if (fraction <= 0) return;
        // With width 200 the track runs from x 3 to x 197, so a fraction of 0.5 puts the marker at
        // x 100.
        var filled = start.Lerp(end, fraction);
        DrawLine(start, filled, new Color(gold, 0.82f), 1.5f, true);
        Diamond(filled, 2.5f, new Color("ecdbaf"));
    }

    private void Card() {
        // Undiscovered cards use a fixed grey, so Accent only shows once Discovered is true.
        var w = Size.X; var h = Size.Y; var accent = Discovered ? Accent : new Color("6d6c74");
        // Nine points close the chamfered octagon by repeating the first one; each corner is cut
        // by 7 pixels.
        Vector2[] rail = {new(8,1),new(w-8,1),new(w-1,8),new(w-1,h-8),new(w-8,h-1),new(8,h-1),new(1,h-8),new(1,8),new(8,1)};
        DrawPolyline(rail, new Color(accent,.85f), 1, true); DrawRect(new Rect2(5,5,w-10,h-10), new Color(accent,.19f), false, 1);
        foreach (var p in new[]{new Vector2(9,9),new Vector2(w-9,9),new Vector2(9,h-9),new Vector2(w-9,h-9)}) Diamond(p,3,new Color(accent,.86f));
        // The badge is filled dark before its ring is drawn, so the ring stays visible on top.
        DrawLine(new Vector2(17,h-28),new Vector2(w-17,h-28),new Color(accent,.24f)); var badge=new Vector2(w-22,23); DrawCircle(badge,13,new Color("0a101ce8")); DrawArc(badge,13,0,Mathf.Tau,40,new Color(accent,.85f),1,true); Diamond(new Vector2(w/2,h-28),2,new Color(accent,.7f));
    }
    private void Drawer() { var gold=new Color("b99c68"); var w=Size.X; DrawLine(new Vector2(18,1),new Vector2(w-18,1),gold);DrawLine(new Vector2(28,5),new Vector2(w-28,5),new Color(gold,.3f));Diamond(new Vector2(w/2,3),5,new Color("ead5a6")); DrawLine(new Vector2(22,78),new Vector2(w-22,78),new Color(gold,.23f)); DrawLine(new Vector2(22,361),new Vector2(w-22,361),new Color(gold,.23f)); DrawLine(new Vector2(12,14),new Vector2(12,Size.Y-18),new Color(gold,.17f));DrawLine(new Vector2(w-12,14),new Vector2(w-12,Size.Y-18),new Color(gold,.17f)); }
    /// <summary>
    /// Selected or Focused switches to the pale highlight. Otherwise a Gem uses Accent and a Seal
    /// uses grey. A Gem draws nested diamonds and returns early. A Seal draws rings, and its outer
    /// highlight arcs leave gaps at the left and right.
    /// </summary>
    private void Seal() { var gold=new Color("c5a778"); var pale=Selected||Focused?new Color("ecdbaf"):Kind=="Gem"?Accent:new Color("8c8274"); var c=new Vector2(Size.X/2,23); if(Kind=="Gem"){ if(Selected) DrawCircle(c,22,new Color(gold,.10f)); Diamond(c,17,pale);Diamond(c,11,new Color(pale,Selected?.8f:.38f)); if(Selected||Focused) Diamond(c,22,new Color(gold,.58f)); DrawLine(c+new Vector2(-11,0),c+new Vector2(0,-11),new Color(pale,.7f));DrawLine(c,c+new Vector2(0,11),new Color(pale,.45f));return;} if(Selected) DrawCircle(c,21,new Color(gold,.12f)); DrawArc(c,19,0,Mathf.Tau,48,pale,Selected?1.4f:1,true); DrawArc(c,15,0,Mathf.Tau,40,new Color(pale,.35f),1,true); if(Selected||Focused){ DrawArc(c,23,.18f,Mathf.Pi-.18f,30,new Color(gold,.65f),1,true); DrawArc(c,23,Mathf.Pi+.18f,Mathf.Tau-.18f,30,new Color(gold,.65f),1,true); Diamond(c+new Vector2(0,-23),2,gold);Diamond(c+new Vector2(0,23),2,gold);} }
    /// <summary>
    /// Filters insets top and bottom by 7 and ApplyCrest by 4. ApplyCrest gets a stronger fill and
    /// side diamonds. Filters gets three bars at y 18, 24 and 30, whose diamonds alternate between
    /// x w - 22 and w - 16.
    /// </summary>
    private void Crest() { var gold=new Color("c5a778"); var w=Size.X; var top = Kind=="Filters"?7f:4f; var bottom=Size.Y-top; Vector2[] p={new(11,top),new(w-11,top),new(w-3,top+7),new(w-3,bottom-7),new(w-11,bottom),new(11,bottom),new(3,bottom-7),new(3,top+7),new(11,top)}; DrawRect(new Rect2(9,top+2,w-18,bottom-top-4),new Color(gold,Kind=="ApplyCrest"?.10f:.035f));DrawPolyline(p,new Color(gold,.8f),1,true); DrawLine(new Vector2(15,top+3),new Vector2(w-15,top+3),new Color(gold,.3f));DrawLine(new Vector2(15,bottom-3),new Vector2(w-15,bottom-3),new Color(gold,.3f)); if(Kind=="ApplyCrest"){Diamond(new Vector2(10,Size.Y/2),4,gold);Diamond(new Vector2(w-10,Size.Y/2),4,gold);} else for(int i=0;i<3;i++){var y=18+i*6;DrawLine(new Vector2(w-27,y),new Vector2(w-12,y),new Color(gold,.8f));Diamond(new Vector2(w-(i%2==0?22:16),y),2,gold);} }
    /// <summary>
    /// Every coordinate here is absolute, for a layout about 400 by 880, and Size is ignored. Each
    /// corner bracket takes its sign from the side of x 200 and y 300 it lies on, so it points
    /// inward. For example, (381, 554) gets sx -1 and sy -1.
    /// </summary>
    private void Inspect() { var gold=new Color("c5a778"); foreach(var x in new[]{11f,389f})DrawLine(new Vector2(x,17),new Vector2(x,873),new Color(gold,.21f)); DrawLine(new Vector2(22,9),new Vector2(378,9),new Color(gold,.34f)); DrawLine(new Vector2(24,552),new Vector2(376,552),new Color(gold,.36f)); DrawLine(new Vector2(24,496),new Vector2(376,496),new Color(gold,.16f)); Diamond(new Vector2(200,552),4,gold); foreach(var c in new[]{new Vector2(19,94),new Vector2(381,94),new Vector2(19,554),new Vector2(381,554)}){var sx=c.X<200?1:-1;var sy=c.Y<300?1:-1;DrawPolyline(new[]{c+new Vector2(0,sy*31),c+new Vector2(0,sy*9),c+new Vector2(sx*9,0),c+new Vector2(sx*31,0)},new Color(gold,.66f),1,true);Diamond(c+new Vector2(sx*5,sy*5),3,new Color(gold,.8f));} var o=new Vector2(42,133);DrawArc(o,19,0,Mathf.Tau,48,new Color(gold,.8f),1,true);DrawArc(o,23,.35f,Mathf.Pi-.35f,30,new Color(gold,.32f),1,true);DrawArc(o,23,Mathf.Pi+.35f,Mathf.Tau-.35f,30,new Color(gold,.32f),1,true);DrawLine(new Vector2(24,871),new Vector2(168,871),new Color(gold,.3f));DrawLine(new Vector2(232,871),new Vector2(376,871),new Color(gold,.3f));Diamond(new Vector2(200,871),3,new Color(gold,.64f)); DrawArc(new Vector2(361,41),19,0,Mathf.Tau,48,new Color(gold,.45f),1,true); Diamond(new Vector2(200,9),4,new Color(gold,.85f)); }
    /// <summary>
    /// The radius is the distance from the centre to each vertex, and the fifth point closes the
    /// outline.
    /// </summary>
    private void Diamond(Vector2 p,float radius,Color color)=>DrawPolyline(new[]{p+new Vector2(0,-radius),p+new Vector2(radius,0),p+new Vector2(0,radius),p+new Vector2(-radius,0),p+new Vector2(0,-radius)},color,1,true);
}
