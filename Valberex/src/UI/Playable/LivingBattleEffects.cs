using Godot;
using Valberex.Domain; using Valberex.UI.Design;
namespace Valberex.UI.Playable;
public partial class LivingBattleEffects : Control { Element _element; Vector2 _from,_to; Control _sourcePortrait, _targetPortrait; float _elapsed, _duration=.55f; bool _running,_reduceMotion; readonly Vector2[] _triangle=new Vector2[3]; readonly Vector2[] _shard=new Vector2[4];
 /// <summary>
 /// Ignoring the mouse keeps the overlay from blocking clicks beneath it; processing stays off
 /// until Play starts a run, and a resize redraws at the new size.
 /// </summary>
 public override void _Ready(){MouseFilter=MouseFilterEnum.Ignore;SetProcess(false);Resized+=QueueRedraw;}
 /// <summary>
 /// Every call restarts the run, setting the duration to 0.24 s with reduced motion or 0.6 s
 /// otherwise, and clears any tracked portraits so the stored points are used. The metadata records
 /// the element, sequence and shape; effect_active is reset to false by _Process when the run ends.
 /// </summary>
 public void Play(Element element,Vector2 from,Vector2 to,bool reduceMotion,long sequence){_element=element;_from=from;_to=to;_elapsed=0;_running=true;_reduceMotion=reduceMotion;_sourcePortrait=_targetPortrait=null;_duration=reduceMotion?.24f:.6f;SetMeta("effect_element",element.ToString());SetMeta("action_sequence",sequence);SetMeta("effect_active",true);SetMeta("effect_geometry_limit",7);SetMeta("screen_blur",false);SetMeta("effect_shape",element==Element.Fire?"flame-tongues":element==Element.Earth?"rising-shards":element==Element.Air?"wind-arcs":element==Element.Water?"expanding-ripples":"constellation");SetProcess(true);QueueRedraw();}
 /// <summary>
 /// Portrait centers are converted to this control's local space by subtracting its GlobalPosition.
 /// The portraits are assigned after Play because Play nulls them.
 /// </summary>
 public void PlayFromPortraits(Element element,Control sourcePortrait,Control targetPortrait,bool reduceMotion,long sequence){Play(element,sourcePortrait.GetGlobalRect().GetCenter()-GlobalPosition,targetPortrait.GetGlobalRect().GetCenter()-GlobalPosition,reduceMotion,sequence);_sourcePortrait=sourcePortrait;_targetPortrait=targetPortrait;}
 /// <summary>
 /// The final QueueRedraw after stopping lets _Draw return early, which clears the last frame.
 /// </summary>
 public override void _Process(double delta){_elapsed+=(float)delta;if(_elapsed>=_duration){_running=false;SetProcess(false);SetMeta("effect_active",false);}QueueRedraw();}
 /// <summary>
 /// u runs 0 to 1, and the sine envelope peaks at 0.86 alpha at u = 0.5. The position travels at
 /// 3.2 times u, so it reaches the target at u = 0.3125. The radius grows from 18 to 61. Each
 /// endpoint follows its portrait while that portrait is valid and in the tree, and otherwise falls
 /// back to the stored point.
 /// </summary>
 public override void _Draw(){if(!_running)return;float u=Mathf.Clamp(_elapsed/_duration,0,1),a=Mathf.Sin(u*Mathf.Pi)*.86f;Color c=new(FantasyTokens.ElementAccent(_element),a);Vector2 liveFrom=_sourcePortrait!=null&&IsInstanceValid(_sourcePortrait)&&_sourcePortrait.IsInsideTree()?_sourcePortrait.GetGlobalRect().GetCenter()-GlobalPosition:_from;Vector2 liveTo=_targetPortrait!=null&&IsInstanceValid(_targetPortrait)&&_targetPortrait.IsInsideTree()?_targetPortrait.GetGlobalRect().GetCenter()-GlobalPosition:_to;Vector2 p=_reduceMotion?liveTo:liveFrom.Lerp(liveTo,Mathf.Clamp(u*3.2f,0,1));float r=_reduceMotion?23:18+43*u;switch(_element){
 // Seven triangles sit on a ring of half the radius, and their tips stretch upward from 14 to 27
 // pixels as u advances. The shared buffer is refilled for each triangle.
 case Element.Fire:for(int i=0;i<7;i++){float a0=i*Mathf.Tau/7;Vector2 o=p+Vector2.FromAngle(a0)*r*.5f;_triangle[0]=o+new Vector2(-5,7);_triangle[1]=o+new Vector2(5,7);_triangle[2]=o+new Vector2(Mathf.Sin(a0)*5,-14-u*13);DrawColoredPolygon(_triangle,c);}DrawCircle(p,5+r*.16f,new Color("ffe1ae",a*.55f));break;
 case Element.Earth:for(int i=0;i<6;i++){float a0=i*Mathf.Tau/6+.3f;Vector2 o=p+Vector2.FromAngle(a0)*r;_shard[0]=o+new Vector2(0,-13);_shard[1]=o+new Vector2(8,1);_shard[2]=o+new Vector2(2,10);_shard[3]=o+new Vector2(-6,1);DrawColoredPolygon(_shard,c);}DrawArc(p,r*.8f,0,Mathf.Tau,28,c,3,true);break;
 // Each of the four arcs spans 0.575 of a turn, and its start angle rotates by 3 radians over the
 // run.
 case Element.Air:for(int i=0;i<4;i++)DrawArc(p+new Vector2(i*3,-i*5),r*(.4f+i*.19f),u*3+i,u*3+i+Mathf.Tau*.575f,25,c,2,true);DrawLine(p+new Vector2(-r,9),p+new Vector2(r,-9),c,2,true);break;
 // Each successive ripple is larger and 20% fainter.
 case Element.Water:for(int i=0;i<3;i++)DrawArc(p,r*(.4f+i*.27f),0,Mathf.Tau,40,new Color(c,a*(1-i*.2f)),2,true);DrawCircle(p+new Vector2(-r*.55f,-r*.7f),4,c);DrawCircle(p+new Vector2(r*.6f,-r*.4f),3,c);break;
 // Linking each vertex to the one two steps ahead draws a hexagram that turns 0.3 radians over the
 // run. A small cross marks each vertex.
 case Element.Ether:for(int i=0;i<6;i++){Vector2 v1=p+Vector2.FromAngle(i*Mathf.Tau/6+u*.3f)*r,v2=p+Vector2.FromAngle((i+2)*Mathf.Tau/6+u*.3f)*r;DrawLine(v1,v2,new Color(c,a*.5f),1,true);DrawLine(v1-new Vector2(0,5),v1+new Vector2(0,5),c,2,true);DrawLine(v1-new Vector2(4,0),v1+new Vector2(4,0),c,2,true);}DrawArc(p,r*.5f,0,Mathf.Tau,30,c,1,true);break;
 default:break;}}
}
