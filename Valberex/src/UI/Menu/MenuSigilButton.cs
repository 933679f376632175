/*
 * A button that draws a circular sigil badge above a centred label. Sigil picks the "account" or
 * "chat" glyph, and any other value draws the default glyph. Hover, focus, press and resize each
 * queue a redraw, so the highlight follows the button's state.
 */
using Godot;
namespace Valberex.UI.Menu; public partial class MenuSigilButton:Button{[Export] public string Sigil{get;set;}="chronicle";
 public override void _Ready(){MouseEntered+=QueueRedraw;MouseExited+=QueueRedraw;FocusEntered+=QueueRedraw;FocusExited+=QueueRedraw;ButtonDown+=QueueRedraw;ButtonUp+=QueueRedraw;Resized+=QueueRedraw;}
 /// <summary>
 /// The badge centre sits 29 px from the top. Hover or focus switches to bright gold and a stronger
 /// ring. The ring arc stops short of a full turn, which leaves a gap.
 /// </summary>
 public override void _Draw(){var c=new Vector2(Size.X/2,29);bool h=IsHovered()||HasFocus();Color gold=h?Valberex.UI.Design.FantasyTokens.GoldBright:new Color("d4b77c");void Line(float ax,float ay,float bx,float by)=>DrawLine(c+new Vector2(ax,ay),c+new Vector2(bx,by),gold,1.5f,true);DrawCircle(c,21,new Color("0b152ac7"));DrawArc(c,21,-0.6f,Mathf.Tau-.9f,40,new Color(gold,h?.86f:.46f),1,true);
 // Every glyph coordinate is an offset from the badge centre c.
 if(Sigil=="account"){DrawArc(c+new Vector2(0,-5),5,0,Mathf.Tau,24,gold,1.5f,true);DrawArc(c+new Vector2(0,13),11,Mathf.Pi*1.16f,Mathf.Pi*1.84f,24,gold,1.5f,true);Line(-9,7,-9,10);Line(9,7,9,10);}
 else if(Sigil=="chat"){Line(-11,-8,11,-8);Line(11,-8,11,6);Line(11,6,0,6);Line(0,6,-6,12);Line(-6,12,-6,6);Line(-6,6,-11,6);Line(-11,6,-11,-8);for(int i=-1;i<=1;i++)DrawCircle(c+new Vector2(i*6,-1),1.2f,gold);}
 else {Line(0,-9,0,12);Line(-12,-10,-12,9);Line(12,-10,12,9);Line(-12,-10,-2,-7);Line(2,-7,12,-10);Line(-12,9,0,12);Line(0,12,12,9);Line(-8,-3,-3,-1);Line(3,-1,8,-3);Line(-8,2,-3,4);Line(3,4,8,2);}
 // The label is measured at font size 12 so it can be centred horizontally, with its baseline 14
 // px above the bottom edge.
 var font=GetThemeFont("font");float w=font.GetStringSize(Text,HorizontalAlignment.Left,-1,12).X;DrawString(font,new Vector2((Size.X-w)/2,Size.Y-14),Text,HorizontalAlignment.Left,-1,12,h?Valberex.UI.Design.FantasyTokens.Text:new Color("e5dccb"));}
}
