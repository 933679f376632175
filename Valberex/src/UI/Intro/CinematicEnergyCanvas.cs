/*
 * Draws an animated intro backdrop from values that other code sets: Clock drives the motion,
 * Awakening fades in scattered gold motes, Rift draws a bending ether rift with rune rays, and
 * Birth adds faint water rings. Birth also creates a child EosRitualPortrait once the node is
 * ready, and its visibility and alpha follow Birth. LayoutPortrait re-fits the portrait whenever
 * the control is resized. ReduceMotion pins time at zero, so every animated term stays still.
 */
using Godot;
using Valberex.UI.Design;
using Valberex.UI.Eos;
namespace Valberex.UI.Intro;
public partial class CinematicEnergyCanvas:Control{public float Clock{get;set;}public float Rift{get;set;}public float Birth{get=>_birth;set{_birth=value;if(value>.001f&&_portrait==null&&IsNodeReady())EnsurePortrait();if(_portrait==null)return;_portrait.Visible=value>.001f;_portrait.Modulate=new Color(1,1,1,value);}}public float Awakening{get;set;}public bool ReduceMotion{get;set;}EosRitualPortrait _portrait;float _birth;readonly Vector2[]_riftPoints=new Vector2[29];
/// <summary>
/// The Birth setter skips creating the portrait before the node is ready, so a Birth value set
/// earlier gets its portrait here.
/// </summary>
public override void _Ready(){SetMeta("birth_character_default",true);Resized+=LayoutPortrait;if(Birth>.001f)EnsurePortrait();}
void EnsurePortrait(){_portrait=new EosRitualPortrait{Name="BirthEos",MouseFilter=MouseFilterEnum.Ignore,ReduceMotion=ReduceMotion,Visible=Birth>.001f,Modulate=new Color(1,1,1,Birth)};AddChild(_portrait);LayoutPortrait();}
/// <summary>
/// Height is capped at 66% of the control's height or 620 px, and width at 86% of its width or 95%
/// of that height. For a 1000x800 control this gives h=528 and w=501.6, centred horizontally, with
/// the top at y=60.
/// </summary>
void LayoutPortrait(){if(_portrait==null)return;float h=Mathf.Min(Size.Y*.66f,620),w=Mathf.Min(Size.X*.86f,h*.95f);_portrait.Size=new Vector2(w,h);_portrait.Position=new Vector2((Size.X-w)/2,Size.Y*.075f);}
/// <summary>
/// Freeing the portrait and dropping its reference lets a later Birth build a new one. _Ready runs only on the first
/// entry, so re-entering the tree subscribes the layout again in _EnterTree.
/// </summary>
public override void _EnterTree(){if(IsNodeReady())Resized+=LayoutPortrait;}
public override void _ExitTree(){SetProcess(false);Resized-=LayoutPortrait;_portrait?.QueueFree();_portrait=null;}
public override void _Draw(){
 var center=Size*new Vector2(.5f,.42f);float radius=Mathf.Min(Size.X*.32f,Size.Y*.29f);float t=ReduceMotion?0:Clock;
 // The index products taken modulo 997 and 991 give each mote a fixed scattered position that
 // stays the same every frame. For example, i=0 sits at (29/997, 89/991) of the size. Every
 // seventh mote is drawn larger.
 for(int i=0;i<36;i++){float x=((i*73+29)%997)/997f,y=((i*127+89)%991)/991f;var p=new Vector2(x*Size.X,y*Size.Y+Mathf.Sin(t*.16f+i)*3);float a=Awakening*(.13f+.09f*Mathf.Sin(t*.55f+i*2.3f));DrawCircle(p,i%7==0?1.6f:.8f,new Color(FantasyTokens.Gold,a));}
 // The 29 points run from 12% to 84% of the height. The glow passes are drawn from widest to
 // narrowest, so the bright thin core (glow 0) lands on top.
 if(Rift>.001f){int n=_riftPoints.Length;for(int i=0;i<n;i++){float y=Size.Y*(.12f+i/28f*.72f);float bend=Mathf.Sin(i*.73f+t*.23f)*16+Mathf.Sin(i*1.7f)*8;_riftPoints[i]=new Vector2(center.X+bend*Rift,y);}for(int glow=6;glow>=0;glow--)DrawPolyline(_riftPoints,new Color(FantasyTokens.Ether,Rift*(glow==0?.9f:.023f)),glow==0?1.9f:6+glow*10,true);for(int rune=0;rune<8;rune++){var d=Vector2.FromAngle(rune*Mathf.Tau/8+t*.08f);DrawLine(center+d*radius*.12f,center+d*radius*(1.3f+.08f*Mathf.Sin(rune)),new Color(FantasyTokens.Ether,Rift*.12f),1,true);}}
 // Seven faint concentric rings are drawn from the outside in, so their overlap builds more alpha
 // toward the centre.
 if(Birth<=.001f)return;for(int ring=7;ring>0;ring--)DrawCircle(center,radius*ring/7f,new Color(FantasyTokens.Water,Birth*.008f));
}}
