/*
 * Shows one combatant as a battle portrait: artwork, identity, name, status text, HP and MP
 * labels, a floating impact number, and an invisible full-size button that takes gestures. Bind
 * builds the node tree once and must run before the other methods, because they read the
 * definition, the artwork and the labels it sets up. Present (live combatant) and PresentSnapshot
 * both go through ShowResources, which updates the texts and then re-runs Fit. Fit decides from
 * the measured label widths whether HP and MP share one row, and _Draw reads that choice when
 * drawing the footer. Anticipate, Impact and BondReaction animate through tweens kept in fields,
 * and each stops the previous tween before starting a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.UI.Cards;
using Valberex.UI.Design;
using Valberex.UI.Gestures;

namespace Valberex.UI.Playable;

public partial class BattleCardView : Control
{
 /// <summary>
 /// The artwork and the five labels sit inside _visual so that shake and pulse tweens move them
 /// together, while the hit button and impact number stay fixed. _stackedResources is set by Fit
 /// and read by _Draw.
 /// </summary>
 readonly Control _visual=new(){MouseFilter=MouseFilterEnum.Ignore};readonly Label _identity=CardStyle.Text("",12,CardStyle.Gold),_name=CardStyle.Text("",14,CardStyle.Parchment),_state=CardStyle.Text("",12,CardStyle.Parchment),_healthText=CardStyle.Text("",16,new("dce8d2")),_magicText=CardStyle.Text("",16,new("a9cbe9"));TextureRect _art=null!;readonly Button _hit=new(){Flat=true};readonly Label _number=CardStyle.Text("",26,CardStyle.Parchment);CreatureDefinition _definition=null!;Tween?_motion,_numberTween,_idle;bool _mainBond,_reduceMotion,_active,_target,_stackedResources;Color _accent;
 /// <summary>
 /// Raised with the hit button when the gesture controller confirms an activation.
 /// </summary>
 public event Action<Button>? InspectRequested;
 /// <summary>
 /// Recorded into the "art_ready" metadata only once, at bind time.
 /// </summary>
 public bool ArtworkReady=>_art?.Texture is not null;
 public Button HitButton=>_hit;
 /// <summary>
 /// Every call adds the child nodes and subscribes Fit to Resized again. Colons are removed from
 /// the id in node names, since Godot node names cannot contain ':', but the metadata keeps the raw
 /// id. Gestures are ignored while the inspect overlay is open or while the caller's predicate
 /// returns true. Only the main bond gets the looping idle tween, and only when motion is not
 /// reduced: it scales the art to 1.009 by 1.016 over 3.7 s and back, around the pivot that Fit
 /// places at 88% of the art height.
 /// </summary>
 public void Bind(Combatant combatant,bool mainBond=false,bool reduceMotion=false,Func<bool>? isBlocked=null){_definition=combatant.Definition;_mainBond=mainBond;_reduceMotion=reduceMotion;_accent=CardStyle.ElementInfo(_definition.Element).Color;Name="Portrait"+combatant.Id.Replace(":","");MouseFilter=MouseFilterEnum.Ignore;AddChild(_visual);_visual.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);var texture=CreatureCharacterArtwork.Get(_definition);_visual.AddChild(_art=new TextureRect{Name="CombatArtwork",Texture=texture,Material=BattleCharacterStage.FeatherMaterial(texture),ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered,MouseFilter=MouseFilterEnum.Ignore});_identity.Name="BondIdentity";_name.Name="CreatureName";_healthText.Name="HealthValue";_magicText.Name="MagicValue";_state.Name="CreatureStatus";_name.Text=_definition.DisplayName;foreach(var label in new[]{_identity,_name,_healthText,_magicText,_state}){label.HorizontalAlignment=HorizontalAlignment.Center;label.VerticalAlignment=VerticalAlignment.Center;label.AutowrapMode=TextServer.AutowrapMode.Off;label.ClipText=true;label.TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis;label.AddThemeColorOverride("font_shadow_color",new("080c12"));label.AddThemeConstantOverride("shadow_offset_y",1);_visual.AddChild(label);}_number.Name="ImpactNumber";_number.HorizontalAlignment=HorizontalAlignment.Center;_number.VerticalAlignment=VerticalAlignment.Center;_number.Visible=false;AddChild(_number);AddChild(_hit);_hit.Name="Fighter"+combatant.Id.Replace(":","");_hit.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);_hit.SetMeta("combatant_id",combatant.Id);_hit.SetMeta("main_bond",mainBond);_hit.SetMeta("definition_id",_definition.Id.ToString());_hit.MouseDefaultCursorShape=CursorShape.PointingHand;using var empty=new StyleBoxEmpty();foreach(var s in new[]{"normal","hover","pressed","disabled"})_hit.AddThemeStyleboxOverride(s,empty);using var focus=CardStyle.Panel(Colors.Transparent,new("f5e2ba"),12,2,0);_hit.AddThemeStyleboxOverride("focus",focus);CardGestureController.Attach(_hit,scrollOwner:null,confirmedActivation:()=>InspectRequested?.Invoke(_hit),isBlocked:()=>CardInspectOverlay.IsOpen(GetTree())||(isBlocked?.Invoke()??false));SetMeta("combatant_id",combatant.Id);SetMeta("definition_id",_definition.Id.ToString());SetMeta("artwork_path","res://assets/"+_definition.ArtworkKey);SetMeta("art_ready",ArtworkReady);SetMeta("main_bond",mainBond);SetMeta("element",_definition.Element.ToString());Resized+=Fit;Present(combatant,false,false);Fit();if(mainBond&&!reduceMotion){_idle=CreateTween().SetLoops();PresentationLifetime.Property(_idle,_art,"scale",new Vector2(1.009f,1.016f),3.7,Tween.TransitionType.Sine,Tween.EaseType.InOut);PresentationLifetime.Property(_idle,_art,"scale",Vector2.One,3.7,Tween.TransitionType.Sine,Tween.EaseType.InOut);}}
 /// <summary>
 /// Sets both the minimum size and the actual size, then calls Fit directly instead of waiting for
 /// the Resized signal.
 /// </summary>
 public void SetPresentationSize(float width,float artworkHeight){CustomMinimumSize=new Vector2(width,artworkHeight);Size=new Vector2(width,artworkHeight);Fit();}
 public void SetCompactEnemy(bool compact){}
 /// <summary>
 /// Widths are measured at font size 16, the same size the labels use. Example with width 120, HP
 /// text 50 and MP text 46: 50+46+4=100 fits, so the two share one row. The slack is 120-96=24, so
 /// the split is 50+12=62, giving HP 0–62 and MP 62–120. If the texts do not fit, the footer grows
 /// from 45 to 65 and the two labels stack. The art height never drops below 26.
 /// </summary>
 void Fit(){if(_art==null)return;float healthWidth=_healthText.GetThemeFont("font").GetStringSize(_healthText.Text,HorizontalAlignment.Left,-1,16).X+2;float magicWidth=_magicText.GetThemeFont("font").GetStringSize(_magicText.Text,HorizontalAlignment.Left,-1,16).X+2;_stackedResources=healthWidth+magicWidth+4>Size.X;float footerHeight=_stackedResources?65:45;_art.Position=new(0,15);_art.Size=new(Size.X,Mathf.Max(26,Size.Y-footerHeight-10));_art.PivotOffset=_art.Size*new Vector2(.5f,.88f);_identity.Position=Vector2.Zero;_identity.Size=new(Size.X,18);_name.Position=new(0,Size.Y-footerHeight);_name.Size=new(Size.X,22);if(_stackedResources){_healthText.Position=new(0,Size.Y-43);_healthText.Size=new(Size.X,20);_magicText.Position=new(0,Size.Y-23);_magicText.Size=new(Size.X,20);}else{float slack=Mathf.Max(0,Size.X-healthWidth-magicWidth);float split=healthWidth+slack/2;_healthText.Position=new(0,Size.Y-23);_healthText.Size=new(split,20);_magicText.Position=new(split,Size.Y-23);_magicText.Size=new(Size.X-split,20);}_state.Position=new(0,20);_state.Size=new(Size.X,18);_number.Position=new(0,Size.Y*.25f);_number.Size=new(Size.X,48);QueueRedraw();}
 /// <summary>
 /// _active and _target are stored before ShowResources runs, because it reads _active to tint the
 /// art. In the identity prefix, active takes precedence over target.
 /// </summary>
 public void Present(Combatant combatant,bool active,bool target){_hit.TooltipText=$"{_definition.DisplayName} · HP {combatant.Health}/{_definition.BaseStats.MaxHealth} · MP {combatant.Magic}/{_definition.BaseStats.MaxMagic}";_hit.SetMeta("health",combatant.Health);_hit.SetMeta("magic",combatant.Magic);_hit.SetMeta("max_health",_definition.BaseStats.MaxHealth);_hit.SetMeta("max_magic",_definition.BaseStats.MaxMagic);_hit.SetMeta("element_charge",combatant.ElementCharges.Values.Sum());_hit.SetMeta("status_count",combatant.Statuses.Count);_hit.SetMeta("active",active);_hit.SetMeta("target",target);_hit.Disabled=false;_active=active;_target=target;ShowResources(combatant.Health,combatant.Magic,combatant.Statuses,combatant.ElementCharges);var element=CardStyle.ElementInfo(_definition.Element);_identity.Text=(active?"▶ ":target?"◎ ":"")+(_mainBond?"GŁÓWNA WIĘŹ":element.Symbol+" "+element.Name.ToUpperInvariant());_identity.TooltipText=_mainBond?"Główna więź · "+element.Name:element.Name;SetMeta("active",active);SetMeta("target",target);QueueRedraw();}
 /// <summary>
 /// Refreshes only the resource and status display. The active and target flags, the identity text
 /// and the hit-button metadata keep the values from the last Present call.
 /// </summary>
 public void PresentSnapshot(BattleCombatantSnapshot snapshot)=>ShowResources(snapshot.Health,snapshot.Magic,snapshot.Statuses,snapshot.Charges);
 /// <summary>
 /// Status text priority is: zero health gives the knocked-out label; otherwise any statuses appear
 /// as name plus remaining turns, joined with " · " (for example Stun 2 and Fear 1 become two
 /// entries); otherwise a nonzero sum of element charges is shown; otherwise the text is empty.
 /// Knocked-out art is tinted grey and translucent, and active art is slightly over-bright. Fit
 /// runs at the end because the changed text widths can switch the footer between one row and two.
 /// </summary>
 void ShowResources(int health,int magic,IReadOnlyList<StatusSnapshot> statuses,IReadOnlyDictionary<Element,int> charges){_healthText.Text=$"HP {health}";_magicText.Text=$"MP {magic}";_healthText.TooltipText=$"{health}/{_definition.BaseStats.MaxHealth} HP";_magicText.TooltipText=$"{magic}/{_definition.BaseStats.MaxMagic} MP";string statusText=health==0?"POKONANA":statuses.Count>0?string.Join(" · ",statuses.Select(s=>$"{StatusName(s.Type)} {s.RemainingTurns}")):charges.Values.Sum()>0?$"ŁADUNEK {charges.Values.Sum()}":"";_state.Text=statusText;_state.TooltipText=statusText;_state.AddThemeColorOverride("font_color",health==0?FantasyTokens.Muted:FantasyTokens.GoldBright);_art.SelfModulate=health==0?new(.42f,.43f,.52f,.65f):_active?new(1.08f,1.06f,1.01f,1):Colors.White;SetMeta("visible_health",health);SetMeta("visible_magic",magic);SetMeta("status_text",statusText);Fit();}
 /// <summary>
 /// Any type not listed falls back to its enum name.
 /// </summary>
 internal static string StatusName(StatusEffectType type)=>type switch{StatusEffectType.Fear=>"LĘK",StatusEffectType.Stun=>"OGŁUSZENIE",StatusEffectType.DamageOverTime=>"URAZ / T",StatusEffectType.HealOverTime=>"ODNOWA",_=>type.ToString()};
 /// <summary>
 /// lineY sits 41 or 61 above the bottom, matching the 45 or 65 footer height in Fit. The colour
 /// priority is target, then main bond, then element accent. The glow arcs fade as they widen: at
 /// i=3 the radius is 0.455 of the width, the stroke is 9, and the alpha is 0.05/3 for the main
 /// bond. A crisp arc is added for the main bond, active or target views, at 0.78 opacity when
 /// active or targeted and 0.45 otherwise.
 /// </summary>
 public override void _Draw(){if(_definition==null)return;var color=_target?CardStyle.Parchment:_mainBond?CardStyle.Gold:_accent;float lineY=Size.Y-(_stackedResources?61:41);var center=new Vector2(Size.X*.5f,lineY-2);for(int i=3;i>0;i--)DrawArc(center,Size.X*(.35f+i*.035f),.04f,Mathf.Pi-.04f,28,new(color,(_mainBond?.05f:.02f)/i),3+i*2,true);if(_mainBond||_active||_target)DrawArc(center,Size.X*.37f,.05f,Mathf.Pi-.05f,28,new(color,_active||_target?.78f:.45f),_active?2:1,true);DrawRect(new(3,lineY,Size.X-6,Size.Y-lineY-3),new("091222",.66f));DrawLine(new(Size.X*.18f,lineY),new(Size.X*.82f,lineY),new(color,.34f),1,true);}
 /// <summary>
 /// Position and scale are reset after stopping the old tween, because it may have stopped
 /// part-way. Enemies dip down 5 and rise 7 before settling, allies do the reverse, over 0.34 s in
 /// total.
 /// </summary>
 public void Anticipate(bool enemy){if(_reduceMotion)return;PresentationLifetime.Stop(ref _motion);_visual.Position=Vector2.Zero;_visual.Scale=Vector2.One;_motion=CreateTween();PresentationLifetime.Property(_motion,_visual,"position:y",enemy?5f:-5f,.08);PresentationLifetime.Property(_motion,_visual,"position:y",enemy?-7f:7f,.11);PresentationLifetime.Property(_motion,_visual,"position:y",0f,.15);}
 /// <summary>
 /// The number is hidden when delta is zero, and gains a '+' when delta is positive. Only damage
 /// shakes the visual. The number tween runs its steps in parallel: it rises 22 px and fades over
 /// 0.55 s, and the chained callback hides it after both finish. With reduced motion it fades
 /// without rising.
 /// </summary>
 public void Impact(int delta,bool knockedOut=false){PresentationLifetime.Stop(ref _numberTween);_number.Visible=delta!=0;_number.Text=delta>0?"+"+delta:delta.ToString();_number.AddThemeColorOverride("font_color",delta>0?new("c2e5aa"):new("ffcab5"));_number.Position=new(0,Size.Y*.25f);_number.Modulate=Colors.White;if(!_reduceMotion&&delta<0){PresentationLifetime.Stop(ref _motion);_visual.Position=Vector2.Zero;_visual.Scale=Vector2.One;_motion=CreateTween();PresentationLifetime.Property(_motion,_visual,"position:x",5f,.035);PresentationLifetime.Property(_motion,_visual,"position:x",-4f,.05);PresentationLifetime.Property(_motion,_visual,"position:x",2f,.04);PresentationLifetime.Property(_motion,_visual,"position:x",0f,.06);}_numberTween=CreateTween().SetParallel();if(!_reduceMotion)PresentationLifetime.Property(_numberTween,_number,"position:y",_number.Position.Y-22,.55);PresentationLifetime.Property(_numberTween,_number,"modulate:a",0f,.55);PresentationLifetime.Callback(_numberTween.Chain(),()=>_number.Visible=false);SetMeta("last_impact",delta);SetMeta("last_knockout",knockedOut);}
 /// <summary>
 /// The "bond_reacted" metadata is set even when motion is reduced. The pivot is moved to the
 /// centre so the 1.035 pulse (0.20 s up, 0.35 s back) grows evenly.
 /// </summary>
 public void BondReaction(){if(!_mainBond)return;SetMeta("bond_reacted",true);if(_reduceMotion)return;PresentationLifetime.Stop(ref _motion);_visual.Position=Vector2.Zero;_visual.PivotOffset=Size/2;_visual.Scale=Vector2.One;_motion=CreateTween();PresentationLifetime.Property(_motion,_visual,"scale",Vector2.One*1.035f,.20);PresentationLifetime.Property(_motion,_visual,"scale",Vector2.One,.35);}
 /// <summary>
 /// Stops every stored tween when the view leaves the tree, including the looping idle tween.
 /// </summary>
 public override void _ExitTree(){PresentationLifetime.Stop(ref _motion);PresentationLifetime.Stop(ref _numberTween);PresentationLifetime.Stop(ref _idle);}
}
