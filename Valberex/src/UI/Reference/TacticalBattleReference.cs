/*
 * Builds and drives a fixed 400×900 portrait battle screen for a 3v3 fight on a 5×5 stone board.
 * It renders the session's battle state and sends the player's attack, ability and stone-chain
 * commands back to that session. Bind must supply the session before the node enters the tree.
 * _Ready then validates the battle, loads artwork and lays out cards, stones and action buttons,
 * and later changes mostly end in Refresh, which recomputes labels, target, highlights and which
 * buttons are enabled. Accepted commands lock input while a tween replays the session's new
 * presentation actions card by card, and ReferenceAudit reports the same state as a dictionary.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ValberexDomain = Valberex.Domain;
using ValberexApp = Valberex.Application;
using ValberexCards = Valberex.UI.Cards;

namespace Valberex.UI.Reference
{
	public partial class TacticalBattleReference : Control
	{
		/// <summary>
		/// Session that owns the battle; it is set only by Bind, and the handlers assume it is
		/// non-null once _ready is true.
		/// </summary>
		ValberexApp.PlayableSession? _flow;
		/// <summary>
		/// Fixed 400×900 design surface; every card, label and button is positioned in its
		/// coordinates and Fit scales it to the real control size.
		/// </summary>
		Control? _surface; 
		/// <summary>
		/// Cards keyed by combatant Id, so snapshots and presentation actions can find their card
		/// with TryGetValue; ids without a card are skipped there.
		/// </summary>
		readonly Dictionary<string, ReferenceBattleCard> _cards=new(); 
		Label? _turn; Label? _opponent; Label? _stoneCaption;
		/// <summary>
		/// _selected is the allied combatant chosen to act (null when none), and _target is the
		/// enemy Id that attacks and Attack-led chains aim at.
		/// </summary>
		string _selected=null!,_target="";
		string _mainBond="";
		Button? _attack,_ability,_match; Button? _pause; Control? _pauseOverlay;
		Valberex.UI.Playable.LivingBattleEffects? _effect; Tween? _presentation;
		/// <summary>
		/// _locked holds input during a presentation replay, _paused while the pause overlay is
		/// shown and _modal while a card inspect is open; _ready stays false when construction
		/// fails, which makes Refresh and CanInteract inert.
		/// </summary>
		bool _ready,_locked,_modal,_paused,_reduceMotion;
		readonly List<Button> _stones=new();
		/// <summary>
		/// _chain keeps tapped stone indices in tap order; the first entry decides ChainTarget, and
		/// each stone shows its 1-based position in the chain.
		/// </summary>
		readonly List<int> _chain=new(); string _presentationPhase="idle"; string _lastError=""; string _selectionCoreResult="";
		/// <summary>
		/// _shownSequence is the highest presentation action Sequence already played, so each
		/// accepted command replays only newer actions.
		/// </summary>
		readonly Dictionary<string,Texture2D> _artCache=new(); int _acceptedCount; long _shownSequence; double _animationElapsed;
		/// <summary>
		/// Must run before AddChild because _Ready reads the session immediately; a null session
		/// throws ArgumentNullException.
		/// </summary>
		public void Bind(ValberexApp.PlayableSession flow)
		{
			if(IsInsideTree()) throw new InvalidOperationException("Bind the reference battle before AddChild.");
			_flow=flow??throw new ArgumentNullException(nameof(flow));
		}
		public override void _Ready()
		{
			// Metadata flags start false and are set true only at the end of a successful build,
			// so an observer never sees a half-built board as ready.
			SetMeta("reference_slice", true); SetMeta("art_ready", false); SetMeta("ready", false);
			ClipContents=true;
			var letterbox=new ColorRect { Name="BattleLetterbox", Color=new Color("080c12"), MouseFilter=MouseFilterEnum.Ignore};
			AddChild(letterbox); letterbox.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			_surface=new Control { Name="PortraitBattleboard", Size=new Vector2(400,900), MouseFilter=MouseFilterEnum.Ignore}; // One art-directed composition is the readable battle.
			// The surface has no anchors; Fit sets its scale and centering once here and again on
			// every Resized signal.
			AddChild(_surface); Resized+=Fit; Fit();
			try
			{
				// With no session or battle a placeholder label is shown and _ready stays false,
				// so no cards, stones or action buttons exist.
				var battle=_flow?.Battle;
				if(battle is null)
				{
					AddLabel("MissingBattle","Pole bitwy oczekuje drużyn.",new Rect2(35,420,330,45),17,new Color("cbbb99"));
					return;
				}
				// Both sides must have exactly three members and the board must be 5×5; the fixed
				// card and stone coordinates below depend on these counts.
				if(battle.SideA.Members.Count!=3 || battle.SideB.Members.Count!=3 || battle.Board is not {Width:5,Height:5})
					throw new InvalidOperationException("The reference board requires a real 3v3 battle and a 5×5 stone board.");
				_reduceMotion=_flow!.Profile.Settings.ReduceMotion;
				// Each combatant's inspect model is built once here, keyed by Id, and handed to
				// its card.
				var cards=battle.Combatants.ToDictionary(c=>c.Id,c=>ValberexCards.CardCatalogView.Inspect(c.Definition,c));
				// Artwork is loaded once per distinct path; shared paths hit the cache, and any
				// path that fails to load aborts the whole build through the catch below.
				foreach(var card in cards.Values)
					if(!_artCache.ContainsKey(card.ArtworkPath))
					{
						var texture=GD.Load<Texture2D>(card.ArtworkPath);
						if(texture is null) throw new InvalidOperationException("Combatant artwork is unavailable.");
						_artCache.Add(card.ArtworkPath,texture);
					}
				BuildBackdrop();
				AddLabel("BattleBrand","V A E L O R I A",new Rect2(55,17,290,27),22,new Color("dfc894"),true);
				_pause=AddButton("PauseButton","Ⅱ",new Rect2(338,15,48,48)); _pause.TooltipText="Wstrzymaj pojedynek";
				_pause.Pressed+=Pause;
				_turn=AddLabel("ActualTurn","",new Rect2(28,47,304,19),12,new Color("e0d8be"));
				_opponent=AddLabel("ActualOpponent","",new Rect2(32,67,336,15),10,new Color("b6b5a7"));
				// The first standing enemy is preselected as the target.
				_target=battle.SideB.Members.First(c=>!c.IsKnockedOut).Id;
				// Uses the ally whose definition matches PrimaryBondDefinitionId when the session
				// names one; otherwise the first side A member becomes the bond.
				var bond=battle.SideA.Members.FirstOrDefault(c=>_flow.PrimaryBondDefinitionId is not null && c.Definition.Id==_flow.PrimaryBondDefinitionId) ?? battle.SideA.Members[0]; // Stable original bond first.
				_mainBond=bond.Id;
				foreach(var enemy in battle.SideB.Members)
				{
					// Slot is the member's position on side B, giving x = 27 + slot×123, that is
					// 27, 150 and 273 for the three 100-wide cards.
					int slot=battle.SideB.Members.ToList().IndexOf(enemy);
					AddCard(enemy,cards[enemy.Id],new Rect2(27+slot*123,100,100,164),false,"TargetB"+slot);
				}
				// The stable original bond owns the center; allies are slightly inset.
				var allies=battle.SideA.Members.Where(c=>c.Id!=bond.Id).ToArray();
				// Allies keep their side A roster index in the button name (SelectA0..2) even
				// though the bond is drawn in the middle, so a harness can address them by roster
				// order.
				AddCard(allies[0],cards[allies[0].Id],new Rect2(26,334,100,171),false,"SelectA"+battle.SideA.Members.ToList().IndexOf(allies[0]));
				AddCard(bond,cards[bond.Id],new Rect2(139,313,122,198),true,"SelectA"+battle.SideA.Members.ToList().IndexOf(bond));
				AddCard(allies[1],cards[allies[1].Id],new Rect2(274,334,100,171),false,"SelectA"+battle.SideA.Members.ToList().IndexOf(allies[1]));
				_effect=new Valberex.UI.Playable.LivingBattleEffects { Name="ActualActionElementEffect", MouseFilter=MouseFilterEnum.Ignore, Size=new Vector2(400,900)}; _surface.AddChild(_effect); // One transient world effect, not one control per spark.
				_stoneCaption=AddLabel("StoneChainCaption","K A M I E N I E   W I Ę Z I",new Rect2(65,522,270,17),10,new Color("cfbd94"));
				BuildStones(battle.Board);
				// Attack is the only primary-styled action button, which gives it the serif 15 px
				// font and brighter text.
				_attack=AddButton("AttackButton","ATAK",new Rect2(25,795,171,48),true);
				_ability=AddButton("AbilityButton","MAGIA",new Rect2(204,795,171,48));
				_match=AddButton("MatchButton","POŁĄCZ KAMIENIE",new Rect2(65,847,270,48));
				// Each handler goes through Act, which refuses unless input is allowed and the
				// selected card is the current actor; targets are read at press time, not captured
				// here.
				_attack.Pressed+=()=>Act(()=>_flow.Attack(_target));
				_ability.Pressed+=()=>Act(()=>_flow.UseAbility(AbilityTarget()));
				_match.Pressed+=()=>Act(()=>_flow.MatchStones(_chain.ToArray(),ChainTarget()));
				// Actions already in the session log before the screen opened are marked as shown,
				// so Act never replays them.
				_shownSequence=_flow.PresentationActions.LastOrDefault()?.Sequence ?? 0;
				// Ready needs all six cards with loaded artwork; when false, Refresh and
				// CanInteract do nothing and the board stays inert.
				_ready=_cards.Count==6 && _cards.Values.All(c=>c.ArtworkLoaded);
				SetMeta("art_ready",_ready); SetMeta("ready",_ready);
				SetMeta("no_scroll",true); SetMeta("board_stone_count",_stones.Count); SetMeta("main_bond_index",1); // One static battle board.
				// A full Refresh(true) pushes current health and magic into the cards before they
				// play their entrance, each given its enumeration index.
				Refresh(true); int entrance=0; foreach(var card in _cards.Values) card.Enter(_reduceMotion,entrance++);
			}
			catch(Exception error) when(error is InvalidOperationException or ArgumentException)
			{
				// Only InvalidOperationException and ArgumentException are caught; the message is
				// kept for ReferenceAudit's last_error and a fallback label is shown.
				_lastError=error.Message;
				AddLabel("UnavailableBattle","Nie można otworzyć pola bitwy.",new Rect2(30,420,340,45),17,new Color("cbbb99"));
			}
		}
		/// <summary>
		/// Uniform fit that keeps the 400×900 proportions: for an 800×900 control, scale = min(2,
		/// 1) = 1 and the surface is centered at (200, 0). A zero size gives scale 0, which is
		/// forced to 1 so the surface never collapses before layout.
		/// </summary>
		void Fit()
		{
			if(_surface is null) return;
			float scale=Mathf.Min(Size.X/400,Size.Y/900); if(scale<=0) scale=1;
			_surface.Scale=Vector2.One*scale; _surface.Position=(Size-new Vector2(400,900)*scale)/2;
		}
		/// <summary>
		/// The arena texture is darkened through Modulate, and the painted board canvas is added
		/// after it so it draws on top; both ignore the mouse.
		/// </summary>
		void BuildBackdrop()
		{
			// Arena art backs carved arcane UI.
			var back=new TextureRect{ Name="RealForestArena", Texture=GD.Load<Texture2D>("res://assets/art/worlds/earth/fantasy-arena.png"), ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize, StretchMode=TextureRect.StretchModeEnum.KeepAspectCovered, Size=new Vector2(400,900), MouseFilter=MouseFilterEnum.Ignore, Modulate=new Color(.28f,.23f,.20f)}; _surface!.AddChild(back);
			_surface.AddChild(new ReferenceBattleCanvas { Name="CarvedArcaneBoard", Size=new Vector2(400,900), MouseFilter=MouseFilterEnum.Ignore }); // Board is painted over the approved art.
		}
		/// <summary>
		/// Registers the card under its combatant Id and wires Chosen and InspectRequested to
		/// Choose and Inspect; a repeated Id makes Dictionary.Add throw. Colons are stripped from
		/// the node name.
		/// </summary>
		void AddCard(ValberexDomain.Combatant combatant,ValberexApp.CardInspectModel model,Rect2 rect,bool mainBond,string buttonName)
		{
			var card=new ReferenceBattleCard { Name="Card"+combatant.Id.Replace(":",""), Position=rect.Position, Size=rect.Size};
			card.Bind(combatant,model,_artCache[model.ArtworkPath],mainBond,buttonName);
			_cards.Add(combatant.Id,card); _surface!.AddChild(card);
			card.Chosen+=Choose; card.InspectRequested+=Inspect;
		}
		/// <summary>
		/// Labels are centered, clipped with an ellipsis and mouse-transparent, so they never block
		/// taps on cards or stones beneath; they attach to the surface unless a parent is given.
		/// </summary>
		Label AddLabel(string name,string text,Rect2 rect,int size,Color color,bool serif=false,Control? parent=null)
		{
			var label=new Label { Name=name, Text=text, Position=rect.Position, Size=rect.Size, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, ClipText=true,TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis, MouseFilter=MouseFilterEnum.Ignore};
			label.AddThemeFontOverride("font",GD.Load<Font>(serif?"res://assets/fonts/DejaVuSerif.ttf":"res://assets/fonts/DejaVuSans.ttf"));
			label.AddThemeFontSizeOverride("font_size",size); label.AddThemeColorOverride("font_color",color); label.AddThemeColorOverride("font_shadow_color",new Color("080b0f")); label.AddThemeConstantOverride("shadow_offset_y",1);
			(parent ?? _surface!).AddChild(label); return label;
		}
		/// <summary>
		/// Every button gets a ControlEngraving canvas child, and names starting with "Stone" get
		/// the Rune kind, which Refresh later looks up by that node name.
		/// </summary>
		Button AddButton(string name,string text,Rect2 rect,bool primary=false,Control? parent=null)
		{
			var button=new Button { Name=name, Text=text, Position=rect.Position, Size=rect.Size, CustomMinimumSize=rect.Size, FocusMode=FocusModeEnum.All, MouseDefaultCursorShape=CursorShape.PointingHand, MouseFilter=MouseFilterEnum.Stop};
			// The carved frame is a child canvas; Refresh relights the stones' runes through it.
			button.AddChild(new ReferenceBattleCanvas { Name="ControlEngraving", Kind=name.StartsWith("Stone",StringComparison.Ordinal)?"Rune":"Action", Size=rect.Size, MouseFilter=MouseFilterEnum.Ignore });
			button.AddThemeFontOverride("font",GD.Load<Font>(primary?"res://assets/fonts/DejaVuSerif.ttf":"res://assets/fonts/DejaVuSans.ttf")); button.AddThemeFontSizeOverride("font_size",primary?15:13);
			button.AddThemeColorOverride("font_color",primary?new Color("f0d89e"):new Color("d8cfb6")); button.AddThemeColorOverride("font_disabled_color",new Color("8a8577"));
			// Only the focus style has a border (1 px at 0.8 alpha) on a transparent fill; hover
			// and pressed states raise the fill alpha from 0.8 to 0.95.
			foreach(var state in new[]{"normal","hover","pressed","hover_pressed","disabled","focus"})
			{
				using var style=Box(state=="focus"?Colors.Transparent:new Color(primary?"2b2216":"15130f",state is "hover" or "pressed" or "hover_pressed"?.95f:.8f),new Color("e3d0a2",state=="focus"?.8f:0),6,state=="focus"?1:0); button.AddThemeStyleboxOverride(state,style);
			}
			(parent ?? _surface!).AddChild(button); return button;
		}
		/// <summary>
		/// Builds a flat style box with the same radius and border width on all four sides and
		/// content margins of 2 px horizontally and 1 px vertically.
		/// </summary>
		static StyleBoxFlat Box(Color fill,Color edge,int radius,int width)
		{
			var style=new StyleBoxFlat { BgColor=fill, BorderColor=edge, CornerRadiusTopLeft=radius,CornerRadiusTopRight=radius,CornerRadiusBottomLeft=radius,CornerRadiusBottomRight=radius,BorderWidthLeft=width,BorderWidthRight=width,BorderWidthTop=width,BorderWidthBottom=width};
			style.ContentMarginLeft=2;style.ContentMarginRight=2;style.ContentMarginTop=1;style.ContentMarginBottom=1; return style;
		}
		void BuildStones(ValberexDomain.StoneBoard board)
		{
			// Stones sit in a 5-wide grid of 44 px buttons on a 48 px pitch: index 7 is column 2,
			// row 1, so its position is (178, 596).
			for(int index=0;index<board.Cells.Count;index++)
			{
				// Copy of the loop variable so each Pressed closure toggles its own cell.
				int capturedIndex=index;
				var stone=AddButton("Stone"+index,"",new Rect2(82+(index%5)*48,548+(index/5)*48,44,44));
				stone.AddThemeFontOverride("font",GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf")); // Supports ⚔ ♥ ≈ ✦ glyphs.
				stone.AddThemeFontSizeOverride("font_size",18);
				_stones.Add(stone); // Direct size-5 board order.
				stone.Pressed+=()=>
				{
					// Stones ignore taps while input is frozen or while the cell is disabled
					// because it is consumed or commands are barred.
					if(!CanInteract() || stone.Disabled) return;
					// Tap selects or clears one stone.
					if(!_chain.Remove(capturedIndex)) _chain.Add(capturedIndex);
					Refresh(false);
				};
			}
		}
		// Battle input is frozen while combat or stone chain resolves.
		bool CanInteract() => _ready && !_locked && !_paused && !_modal && !ReferenceCardInspect.IsOpen(GetTree());
		/// <summary>
		/// Freezes the presentation tween, the world effect and every card's animation, then adds a
		/// full-surface overlay whose Stop mouse filters swallow clicks meant for the board. The
		/// Refresh at the end disables the pause and action buttons because _paused is now set.
		/// </summary>
		void Pause()
		{
			// Inspect modals cannot be paused.
			if(!_ready || _paused || _modal || ReferenceCardInspect.IsOpen(GetTree())) return;
			_paused=true;
			// Keep fixed effect windows independent of UI time.
			if(_presentation?.IsValid()==true) _presentation.Pause();
			// Effect processing is stopped unconditionally; ResumeAfterInput turns it back on only
			// when the effect reports effect_active.
			_effect!.SetProcess(false);
			foreach(var card in _cards.Values) card.PausePresentation(true);
			// One transient overlay owns all pause input.
			_pauseOverlay=new Control{Name="BattlePauseOverlay",Size=new Vector2(400,900),MouseFilter=MouseFilterEnum.Stop};
			_surface!.AddChild(_pauseOverlay);
			var backdrop=new ColorRect{Name="PauseBackdrop",Color=new Color("070c12",.86f),MouseFilter=MouseFilterEnum.Stop};
			_pauseOverlay.AddChild(backdrop); backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
			var sanctum=new Panel{Name="PauseSanctum",Position=new Vector2(40,356),Size=new Vector2(320,177),MouseFilter=MouseFilterEnum.Stop};
			using(var style=Box(new Color("111a1d"),new Color("9a8358"),2,1)) sanctum.AddThemeStyleboxOverride("panel",style);
			_pauseOverlay.AddChild(sanctum);
			AddLabel("PauseHeading","POJEDYNEK WSTRZYMANY",new Rect2(15,24,290,27),16,new Color("dfc894"),true,sanctum);
			AddLabel("PauseMessage","Twoja więź czeka na kolejny ruch.",new Rect2(15,57,290,24),11,new Color("c0c2b6"),false,sanctum);
			var resume=AddButton("ResumeButton","WRÓĆ DO WALKI",new Rect2(35,104,250,48),true,sanctum);
			resume.Pressed+=Resume;
			// Focus moves to the resume button so a keyboard or gamepad confirm resumes the fight.
			resume.GrabFocus();
			Refresh(false);
		}
		/// <summary>
		/// Does nothing unless paused; the real resume work is deferred to ResumeAfterInput.
		/// </summary>
		void Resume()
		{
			if(!_paused) return;
			// Physics input may still hold the same event that fired Pressed. Dispose one frame later so freed buttons cannot receive a stale release.
			Callable.From(ResumeAfterInput).CallDeferred();
		}
		void ResumeAfterInput()
		{
			// Checked again because two resume requests can be deferred before the first runs;
			// only the first still finds _paused set.
			if(!_paused) return;
			if(_pauseOverlay is not null)
			{
				_pauseOverlay.Visible=false; // Release modal ownership deterministically before a deferred QueueFree.
				_pauseOverlay.QueueFree(); _pauseOverlay=null;
			}
			_paused=false;
			// Resume same subsecond; UI pause must not change the combat log.
			if(_presentation?.IsValid()==true) _presentation.Play();
			// Processing resumes only if the effect's effect_active meta exists and is true, so an
			// effect that finished before the pause stays idle.
			if(_effect!.HasMeta("effect_active") && (bool)_effect.GetMeta("effect_active")) _effect.SetProcess(true);
			foreach(var card in _cards.Values) card.PausePresentation(false);
			// Focus returns to the pause button, since the resume button is being freed.
			Refresh(false); _pause!.GrabFocus();
		}
		/// <summary>
		/// A fresh Escape press, not an echo or release, toggles pause; the event is marked handled
		/// even when Pause declines, for example while an inspect dialog is open.
		/// </summary>
		public override void _UnhandledInput(InputEvent input)
		{
			if(input is not InputEventKey key || key.Keycode!=Key.Escape || !key.Pressed || key.Echo) return;
			if(_paused) Resume(); else Pause();
			GetViewport().SetInputAsHandled();
		}
		/// <summary>
		/// Enemy cards only set the target; an allied card must be side A's current actor and is
		/// reported to the session through SelectActor. A rejected selection is recorded in
		/// _selectionCoreResult and blocks selection only during the SelectCard tutorial step;
		/// otherwise the card is selected anyway.
		/// </summary>
		void Choose(ReferenceBattleCard card)
		{
			if(!CanInteract()) return;
			var battle=_flow!.Battle; var selected=battle.GetCombatant(card.CombatantId);
			if(selected.IsKnockedOut) return; // Dead cards are not legal targets.
			if(selected.Side==ValberexDomain.BattleSide.B) _target=selected.Id; // Targeting is free.
			else
			{
				// Only the current allied actor can be selected.
				if(battle.Turn.Side!=ValberexDomain.BattleSide.A || battle.Turn.ActorId!=selected.Id) return;
				var result=_flow.SelectActor(selected.Id); _selectionCoreResult=result.Success?"Accepted":result.Error;
				if(_flow.Profile.TutorialStep==ValberexDomain.TutorialStep.SelectCard && !result.Success) return;
				_selected=selected.Id;
			}
			Refresh(false);
		}
		void Inspect(ReferenceBattleCard card)
		{
			if(!CanInteract()) return; // Battle stays frozen.
			// _modal is set before Show so that Refresh disables the pause and action buttons
			// while the dialog is open.
			_modal=true; Refresh(false);
			var combatant=_flow!.Battle.GetCombatant(card.CombatantId);
			ReferenceCardInspect.Show(card.HitButton,ValberexCards.CardCatalogView.Inspect(combatant.Definition,combatant),()=>
			{
				// The close callback may run after this screen has left the tree, and then state
				// is left alone.
				if(!IsInsideTree()) return;
				_modal=false; Refresh(false);
			});
		}
		/// <summary>
		/// With no current ability, or one whose TargetType is not Ally, the session's
		/// DefaultAbilityTarget is used; only Ally abilities use _target.
		/// </summary>
		string AbilityTarget()
		{
			var ability=_flow!.CurrentAbility;
			if(ability?.TargetType!=ValberexDomain.AbilityTargetType.Ally) return _flow.DefaultAbilityTarget; // Enemy abilities use combat default.
			return _target;
		}
		/// <summary>
		/// A chain starting with a Health or Magic basic stone or any Elemental stone targets the
		/// current actor; one starting with an Attack stone, an empty chain or a consumed cell
		/// targets _target. For the chain [12, 13, 14] only the type of cell 12 matters.
		/// </summary>
		string ChainTarget()
		{
			var battle=_flow!.Battle;
			var first=_chain.Count>0?battle.Board.Cells[_chain[0]]:null; // The first stone decides the chain's target.
			if(first is not (ValberexDomain.Stone.Basic {Type:ValberexDomain.StoneType.Health or ValberexDomain.StoneType.Magic} or ValberexDomain.Stone.Elemental))
				return _target;
			return battle.Turn.ActorId;
		}
		/// <summary>
		/// Runs a session command only for the selected current actor, then replays the session's
		/// new presentation actions through a tween while input stays locked.
		/// </summary>
		void Act(Func<ValberexDomain.ActionResult> command)
		{
			if(!CanInteract() || _selected!=_flow!.Battle.Turn.ActorId) return;
			_locked=true;
			_animationElapsed=0;
			Refresh(false);
			var result=command();
			if(!result.Accepted)
			{ _lastError=result.Error; _locked=false; Refresh(false); _stoneCaption!.Text=Explain(result.Error); return; }
			_acceptedCount++; _lastError=""; _chain.Clear();
			var actions=_flow.PresentationActions.Where(action=>action.Sequence>_shownSequence).ToArray();
			// An accepted command that produced no new actions unlocks at once with a full
			// resource refresh.
			if(actions.Length==0) { _locked=false; Refresh(true); return; }
			_shownSequence=actions[^1].Sequence;
			// Any earlier tween is killed so that two replays never run at once.
			_presentation?.Kill();
			_presentation=CreateTween();
			// Queue durable battle facts, while keeping the player-facing motion readable.
			void Start(ValberexApp.BattlePresentationAction action)=>_presentation.TweenCallback(Callable.From(()=>PresentAction(action,false)));
			void Finish(ValberexApp.BattlePresentationAction action)=>_presentation.TweenCallback(Callable.From(()=>PresentAction(action,true)));
			// The first action's anticipation runs right away instead of as a tween callback, so
			// feedback starts on the same frame as the press.
			PresentAction(actions[0],false);
			for(int index=0;index<actions.Length;index++)
			{
				var action=actions[index];
				if(index>0) Start(action);
				// Each action takes anticipation, a wait, the impact and a second wait: 0.20 +
				// 0.50 = 0.70 s, or 0.08 + 0.22 = 0.30 s with reduced motion, so three actions
				// hold input for 2.1 s or 0.9 s.
				_presentation.TweenInterval(_reduceMotion?.08:.20);
				Finish(action);
				_presentation.TweenInterval(_reduceMotion?.22:.50);
			}
			_presentation.TweenCallback(Callable.From(()=>
			{
				if(!IsInsideTree()) return;
				_locked=false;
				_presentationPhase="idle";
				// The selection is dropped when the turn has moved to another combatant, so the
				// player must pick the new actor before acting again.
				if(_selected!=_flow.Battle.Turn.ActorId) _selected=null;
				Refresh(true);
			}));
		}
		/// <summary>
		/// _animationElapsed counts only locked, unpaused time since the last Act and is reported
		/// by ReferenceAudit.
		/// </summary>
		public override void _Process(double delta) {if(_locked && !_paused) _animationElapsed+=delta;}
		/// <summary>
		/// In the anticipation phase cards show the Before snapshots, the actor animates and an
		/// element effect travels between the actor and target portraits; in the impact phase cards
		/// show the After snapshots and each health change plays as an impact.
		/// </summary>
		void PresentAction(ValberexApp.BattlePresentationAction action,bool impact)
		{
			if(!IsInsideTree()) return; // Final tween callback may arrive after routed playtest exit.
			_presentationPhase=impact?"impact":"anticipation";
			// Metadata mirrors the phase being shown so an external observer can follow playback
			// step by step.
			SetMeta("presentation_sequence",action.Sequence); SetMeta("presentation_element",action.Element.ToString()); SetMeta("presentation_phase",_presentationPhase);
			SetMeta("presentation_actor",action.ActorId); SetMeta("presentation_target",action.TargetId);
			// The authority already completed the action; the client fills its timing gap.
			foreach(var snapshot in impact?action.After:action.Before)
				if(_cards.TryGetValue(snapshot.Id,out var card)) card.PresentSnapshot(snapshot);
			if(!impact)
			{
				if(_cards.TryGetValue(action.ActorId,out var actor)) actor.Anticipate(_reduceMotion);
				if(_cards.TryGetValue(action.ActorId,out var from) && _cards.TryGetValue(action.TargetId,out var to))
					_effect!.PlayFromPortraits(action.Element,from,to,_reduceMotion,action.Sequence); // One effect starts/ends on actual art.
				return;
			}
			foreach(var after in action.After)
			{
				// Every After snapshot needs a Before snapshot with the same Id, or First throws;
				// delta = after − before, so health falling from 40 to 28 gives −12.
				var before=action.Before.First(snapshot=>snapshot.Id==after.Id);
				int delta=after.Health-before.Health;
				if(delta!=0 && _cards.TryGetValue(after.Id,out var card)) card.Impact(delta,_reduceMotion);
			}
		}
		/// <summary>
		/// Recomputes labels, card states, button enablement and stone styles from the battle and
		/// local selection; resources=true also pushes combatant values into cards through Present,
		/// which Act does only when a replay ends, so cards keep snapshot values during playback.
		/// </summary>
		void Refresh(bool resources)
		{
			if(!_ready) return; // Layout methods may run during construction.
			var battle=_flow!.Battle;
			// Re-target away from combatant killed by prior seeded action.
			if(battle.GetCombatant(_target).IsKnockedOut && battle.SideB.Members.FirstOrDefault(c=>!c.IsKnockedOut) is {} replacement)
				_target=replacement.Id;
			// Shows "TURA n · name" while the battle is in progress, ZWYCIĘSTWO when side A wins,
			// and the generic ending text for any other outcome.
			_turn!.Text=battle.Result.Outcome==ValberexDomain.BattleOutcome.InProgress ? $"TURA {battle.Turn.Number}  ·  {battle.GetCombatant(battle.Turn.ActorId).Definition.DisplayName}" : (battle.Result.Outcome==ValberexDomain.BattleOutcome.SideAWins ? "ZWYCIĘSTWO" : "POJEDYNEK ZAKOŃCZONY");
			_opponent!.Text=_flow.OpponentIdentity is {} op ? $"{op.Avatar.DisplayName} · BOT" : "PRÓBA WIĘZI"; // Real deterministic bot identity.
			foreach(var combatant in battle.Combatants)
			{
				var card=_cards[combatant.Id];
				card.SetStates(combatant.Id==_selected,combatant.Id==_target,battle.Turn.ActorId==combatant.Id);
				if(resources) card.Present(combatant);
			}
			// Acting needs free input, a selected card equal to the current actor and a side A
			// turn; the tutorial Commands flags then gate each button separately.
			bool canAct=!_locked && !_paused && !_modal && !ReferenceCardInspect.IsOpen(GetTree()) && _selected==battle.Turn.ActorId && battle.Turn.Side==ValberexDomain.BattleSide.A;
			_pause!.Disabled=_paused || _modal || ReferenceCardInspect.IsOpen(GetTree());
			_attack!.Disabled=!canAct || !_flow.Commands.HasFlag(ValberexApp.TutorialCommands.Attack);
			// The ability is also disabled when the actor's current Magic is below the ability's
			// MagicCost, for example 4 MP against a cost of 6.
			_ability!.Disabled=!canAct || !_flow.Commands.HasFlag(ValberexApp.TutorialCommands.Ability) || _flow.CurrentAbility is null || battle.GetCombatant(battle.Turn.ActorId).Magic<_flow.CurrentAbility.Ability.MagicCost;
			_ability.Text="MAGIA · "+(_flow.CurrentAbility?.Ability.MagicCost.ToString() ?? "—")+" MP";
			_attack.TooltipText="Atak → "+battle.GetCombatant(_target).Definition.DisplayName;
			_ability.TooltipText=_flow.CurrentAbility is null ? "Brak umiejętności." : _flow.CurrentAbility.DisplayName+" → "+battle.GetCombatant(AbilityTarget()).Definition.DisplayName;
			// Matching is enabled only for chains of 3 to 5 stones; shorter or longer chains can
			// still be built but not submitted.
			_match!.Disabled=!canAct || !_flow.Commands.HasFlag(ValberexApp.TutorialCommands.Stones) || _chain.Count<3 || _chain.Count>5;
			_match.Text=_chain.Count==0?"POŁĄCZ KAMIENIE":$"POŁĄCZ · {_chain.Count} KAMIENIE";
			_match.TooltipText="Kamienie → "+battle.GetCombatant(ChainTarget()).Definition.DisplayName; // Derived wielder from stone family.
			// The caption lists 1-based stone numbers, so the chain [0, 5, 10] reads "1 — 6 — 11".
			_stoneCaption!.Text=_chain.Count==0?"K A M I E N I E   W I Ę Z I":"ŁAŃCUCH · "+string.Join(" — ",_chain.Select(i=>i+1));
			for(int i=0;i<_stones.Count;i++)
			{
				var stone=battle.Board.Cells[i]; var button=_stones[i];
				int selectedIndex=_chain.IndexOf(i); // Order is semantic: the first stone decides the target.
				var (glyph,label,color)=StoneInfo(stone);
				// An unchained stone shows its glyph; a chained one shows its 1-based chain
				// position instead.
				button.Text=selectedIndex<0?glyph:(selectedIndex+1).ToString();
				button.TooltipText=label;
				// Consumed cells (null) stay disabled whatever the other state is.
				button.Disabled=stone is null || !canAct || !_flow.Commands.HasFlag(ValberexApp.TutorialCommands.Stones);
				button.SetMeta("stone_kind",label);button.SetMeta("chain_order",selectedIndex+1);
				button.AddThemeColorOverride("font_color",new Color(color,.95f)); // Empty slot uses the same carved slot style, not debug gray.
				button.AddThemeColorOverride("font_disabled_color",new Color(color,stone is null?.20f:.7f));
				// Stone styles are rebuilt on every Refresh, so chained stones take their color at
				// 0.22 fill alpha and 0.85 edge alpha.
				foreach(var state in new[]{"normal","disabled","hover","pressed","focus"})
				{
					bool highlighted=selectedIndex>=0 || state=="hover" || state=="pressed";
					var fill=highlighted?new Color(color,.22f):new Color("171512",.85f);
					using var style=Box(state=="focus"?Colors.Transparent:fill,new Color(color,highlighted?.85f:.6f),6,state=="focus"?1:0); button.AddThemeStyleboxOverride(state,style);
				}
				// The rune canvas is found by the name AddButton gave it, and it is redrawn lit
				// only for chained stones.
				var rune=button.GetNode<ReferenceBattleCanvas>("ControlEngraving"); rune.Accent=color; rune.Lit=selectedIndex>=0; rune.QueueRedraw();
			}
			SetMeta("selected_allied_index",AlliedIndex()); SetMeta("target_enemy_index",EnemyIndex()); // Existing harness replay contract.
		}
		/// <summary>
		/// Maps a cell to glyph, label and color; elemental stones use their element name and
		/// color, while null and any other stone fall to Empty.
		/// </summary>
		static (string Glyph,string Label,Color Color) StoneInfo(ValberexDomain.Stone? stone) => stone switch
		{
			ValberexDomain.Stone.Basic {Type:ValberexDomain.StoneType.Attack}=>("⚔","ATK",new Color("d49a7b")),
			ValberexDomain.Stone.Basic {Type:ValberexDomain.StoneType.Health}=>("♥","HP",new Color("a1bc86")),
			ValberexDomain.Stone.Basic {Type:ValberexDomain.StoneType.Magic}=>("≈","MP",new Color("8bb7cf")),
			ValberexDomain.Stone.Elemental e=>("✦",e.Element.ToString(),ReferenceBattleCanvas.ElementColor(e.Element)),
			_=>("·","Empty",new Color("59616a"))
		};
		/// <summary>
		/// Turns known session error codes into player-facing text; any other code gets a generic
		/// unavailable message.
		/// </summary>
		static string Explain(string error)=>error switch
		{
			"MixedOrConsumedStones"=>"Wybierz kamienie jednego rodzaju.",
			"NonAdjacentChain"=>"Kamienie muszą sąsiadować bokami.",
			"InsufficientMagic"=>"Za mało MP. Połącz kamienie magii.",
			"ChainLengthMustBe3To5"=>"Wybierz 3–5 kamieni.",
			_=>"Ten ruch jest teraz niedostępny."
		};
		/// <summary>
		/// Roster index of the selected ally or the target enemy, or −1 when it is unset, absent
		/// from the side or there is no battle.
		/// </summary>
		int AlliedIndex()=>_flow?.Battle?.SideA.Members.ToList().FindIndex(c=>c.Id==_selected)??-1;
		int EnemyIndex()=>_flow?.Battle?.SideB.Members.ToList().FindIndex(c=>c.Id==_target)??-1;
		// Plain native controls snapshot global rects through C#.
		static Godot.Collections.Array RectValues(Control node)
		{
			var rect=node.GetGlobalRect();
			return new() {rect.Position.X,rect.Position.Y,rect.Size.X,rect.Size.Y};
		}
		/// <summary>
		/// Returns a plain-data snapshot of the screen for an external harness: flags, counters,
		/// selection, real and displayed values per combatant, stone states and global rects of
		/// each clickable control. Sections that need the battle or the action buttons are added
		/// only once those exist, and main_bond_index is always 1, matching the center card.
		/// </summary>
		public Godot.Collections.Dictionary ReferenceAudit()
		{
			var result=new Godot.Collections.Dictionary {
				["ready"]=_ready,["art_ready"]=_ready && _cards.Values.All(c=>c.ArtworkLoaded),["art_count"]=_cards.Values.Count(c=>c.ArtworkLoaded),["selected_allied_index"]=AlliedIndex(),
				["target_enemy_index"]=EnemyIndex(),["selected_combatant_id"]=_selected ?? "",["target_combatant_id"]=_target,["main_bond_index"]=1,["main_bond_combatant_id"]=_mainBond,
				["board_stone_count"]=_stones.Count,["no_scroll"]=true,["scroll_count"]=0,
				["action_animation_active"]=_locked,["action_animation_elapsed"]=_animationElapsed,["action_accepted_count"]=_acceptedCount,
				["presentation_phase"]=_presentationPhase,["presentation_sequence"]=HasMeta("presentation_sequence")?GetMeta("presentation_sequence"):0,["queued_presentation_sequence"]=_shownSequence,
				["modal_open"]=_modal,["pause_open"]=_paused,["input_locked"]=_locked || _paused || _modal,
				["last_error"]=_lastError,["selection_core_result"]=_selectionCoreResult,["chain_count"]=_chain.Count,
				["opponent_kind"]=_flow?.OpponentIdentity is null ? "SimpleBattleAi" : "Bot"
			};
			// health holds battle values while displayed_health holds what the cards show, so the
			// two can differ during a replay.
			var combatants=new Godot.Collections.Array(); var health=new Godot.Collections.Dictionary(); var displayed=new Godot.Collections.Dictionary(); var rects=new Godot.Collections.Dictionary();
			if(_flow?.Battle is {} battle)
			{
				result["actor_id"]=battle.Turn.ActorId;result["actor_side"]=battle.Turn.Side.ToString();result["turn_number"]=battle.Turn.Number;result["action_count"]=battle.Actions;result["battle_outcome"]=battle.Result.Outcome.ToString();
				foreach(var combatant in battle.Combatants)
				{
					health[combatant.Id]=combatant.Health;
					if(_cards.TryGetValue(combatant.Id,out var card))
					{
						displayed[combatant.Id]=card.DisplayedHealth;combatants.Add(new Godot.Collections.Dictionary{["id"]=combatant.Id,["definition_id"]=combatant.Definition.Id.ToString(),["display_name"]=combatant.Definition.DisplayName,
						["side"]=combatant.Side.ToString(),["element"]=combatant.Definition.Element.ToString(),["art_path"]=card.ArtworkPath,["art_loaded"]=card.ArtworkLoaded,["main_bond"]=card.MainBond,["art_crop"]=new Godot.Collections.Array{card.ArtworkRegion.Position.X,card.ArtworkRegion.Position.Y,card.ArtworkRegion.Size.X,card.ArtworkRegion.Size.Y},
						["hp"]=combatant.Health,["mp"]=combatant.Magic,["displayed_hp"]=card.DisplayedHealth,["displayed_mp"]=card.DisplayedMagic,["rect"]=RectValues(card),["button_name"]=card.HitButton.Name.ToString(),
						["selected"]=combatant.Id==_selected,["target"]=combatant.Id==_target,["actor"]=combatant.Id==battle.Turn.ActorId});
						// Rects are keyed by node name, matching the SelectA and TargetB names
						// given to the card hit buttons.
						rects[card.HitButton.Name.ToString()]=RectValues(card.HitButton);
					}
				}
				var runes=new Godot.Collections.Array();
				for(int i=0;i<battle.Board.Cells.Count;i++) {var info=StoneInfo(battle.Board.Cells[i]);runes.Add(new Godot.Collections.Dictionary{["index"]=i,["kind"]=info.Label,["consumed"]=battle.Board.Cells[i] is null,["selected"]=_chain.Contains(i)});}
				result["runes"]=runes;
			}
			foreach(var stone in _stones) rects[stone.Name.ToString()]=RectValues(stone);
			// The resume button rect is included only while the pause overlay exists.
			if(_attack is not null) {rects["AttackButton"]=RectValues(_attack);rects["AbilityButton"]=RectValues(_ability!);rects["MatchButton"]=RectValues(_match!);rects["PauseButton"]=RectValues(_pause!);var resume=_pauseOverlay?.GetNodeOrNull<Button>("PauseSanctum/ResumeButton");if(resume is not null) rects["ResumeButton"]=RectValues(resume);result["attack_enabled"]=!_attack.Disabled;result["ability_enabled"]=!_ability!.Disabled; result["match_enabled"]=!_match!.Disabled;}
			result["combatants"]=combatants;result["health"]=health;result["displayed_health"]=displayed;result["button_rects"]=rects;return result;
		}
		/// <summary>
		/// Killing the tween stops pending callbacks from firing after exit, and the lock is
		/// cleared along with it.
		/// </summary>
		public override void _ExitTree() {_presentation?.Kill(); _locked=false;}
	}
}
