/*
 * Draws a round element badge: a brown disc, a ring in the element colour and a fainter inner
 * ring, with the element symbol centred at font size 25. Setting Element updates the tooltip and
 * queues a redraw.
 */
using Godot;
using Domain = Valberex.Domain;

namespace Valberex.UI.Cards;

public partial class ElementBadgeView : Control
{
    Domain.Element _element;
    [Export] public Domain.Element Element
    { get => _element; set { var info=CardStyle.ElementInfo(value); _element=value; TooltipText=$"{info.Name} / {value}"; QueueRedraw(); } }
    /// <summary>
    /// Reassigning Element applies the tooltip for a value set before the node was ready.
    /// </summary>
    public override void _Ready() { Theme=Design.FantasyTheme.Get(); CustomMinimumSize=new(48,48); MouseFilter=MouseFilterEnum.Pass; Element=_element; }
    public override void _Draw()
    {
        // For a 48×48 badge, the radius is 22.
        var info=CardStyle.ElementInfo(Element); var center=Size/2f; float radius=Mathf.Min(Size.X,Size.Y)/2f-2f;
        DrawCircle(center,radius,CardStyle.Brown); DrawArc(center,radius-1f,0,Mathf.Tau,64,info.Color,2f,true);
        DrawArc(center,radius-5f,0,Mathf.Tau,64,new Color(info.Color,0.3f),1f,true);
        var font=GetThemeDefaultFont(); float width=font.GetStringSize(info.Symbol,HorizontalAlignment.Left,-1,25).X;
        DrawString(font,new Vector2(center.X-width/2f,center.Y+8),info.Symbol,HorizontalAlignment.Left,-1,25,info.Color);
    }
}
