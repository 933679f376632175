/*
 * Shows a modal, enlarged view of one card above the current scene. Show creates at most one
 * overlay per scene and sets its fields before adding it, because _Ready reads the scene and model
 * while it builds the backdrop, panel, art, scrolling details, action buttons and a wrap-around
 * focus ring, then fades in. While the overlay is open, _Process re-checks every frame whether
 * each action is available. Close fades the overlay out, detaches and frees it, then runs the
 * closed callback and the chosen action; detaching triggers _ExitTree, which unhooks the resize
 * signals and restores the scene's focus behaviour and the opener's focus.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

using FantasyTokens = Valberex.UI.Design.FantasyTokens;

namespace Valberex.UI.Cards;

public partial class CardInspectOverlay : CanvasLayer
{
	/// <summary>
	/// Scene root whose recursive focus is disabled while the overlay is open; it also carries the
	/// "detail_card" meta until _ExitTree.
	/// </summary>
	private Control _scene;
	private Control _opener;
	private Control _surface;
	private Control _area;
	private PanelContainer _panel;
	private ColorRect _shade;
	private TextureRect _art;
	private ScrollContainer _scroll;
	private Label _reason;
	private Button _close;
	/// <summary>
	/// Scene focus behaviour saved in _Ready and put back in _ExitTree.
	/// </summary>
	private Control.FocusBehaviorRecursiveEnum _previousFocus;
	private Tween _animation;
	/// <summary>
	/// _closing is set once by Close and blocks re-entry, presses and resizes; _resizeQueued merges
	/// deferred resizes into one; _exiting is set in _ExitTree.
	/// </summary>
	private bool _closing, _reduceMotion, _resizeQueued, _exiting;
	private Valberex.Application.CardInspectModel _model;
	private readonly List<(Button Button, CardInspectAction Action)> _actions = [];
	/// <summary>
	/// Focus ring order: close, scroll, then primary and secondary when present, then back.
	/// </summary>
	private readonly List<Control> _focus = [];
	private CardInspectAction _primary, _secondary;
	private Action _closed;

	/// <summary>
	/// Looks the overlay up by the fixed node name that Show assigns.
	/// </summary>
	public static bool IsOpen(SceneTree tree) => tree.CurrentScene?.GetNodeOrNull<CardInspectOverlay>("CardInspectOverlay") is not null;
	public static CardInspectOverlay Show(Control opener, Valberex.Application.CardInspectModel model, CardInspectAction primary = null, CardInspectAction secondary = null, Action closed = null)
	{
		// The current scene must be a Control, because the overlay disables focus on it.
		var scene = (Control)opener.GetTree().CurrentScene;
		var existing = scene.GetNodeOrNull<CardInspectOverlay>("CardInspectOverlay");
		// An open overlay is returned as it is; the new model and callbacks are ignored.
		if (existing is not null) return existing;
		// Fields are set before AddChild because _Ready runs when the node enters the tree and
		// uses them.
		var overlay = new CardInspectOverlay { Name = "CardInspectOverlay", Layer = 100, _scene = scene, _opener = opener, _model = model, _primary = primary, _secondary = secondary, _closed = closed };
		scene.AddChild(overlay);
		return overlay;
	}
	public static Button AddTrigger(Control card, string name)
	{
		// Sets the card and all its descendant controls to ignore the mouse, so clicks reach the
		// trigger, which is added afterwards and keeps its own filter.
		void Ignore(Node node) { if (node is Control control) control.MouseFilter = Control.MouseFilterEnum.Ignore; foreach (var child in node.GetChildren()) Ignore(child); }
		Ignore(card);
		var trigger = new Button { Name = name, Flat = true, FocusMode = Control.FocusModeEnum.All, CustomMinimumSize = new Vector2(48, 48), MouseDefaultCursorShape = Control.CursorShape.PointingHand, TooltipText = "Powiększ kartę" };
		card.AddChild(trigger); trigger.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		using var empty = new StyleBoxEmpty();
		// Empty styles for these four states leave the trigger invisible, so only the focus ring
		// is drawn.
		foreach (var state in new[] { "normal", "hover", "pressed", "disabled" }) trigger.AddThemeStyleboxOverride(state, empty);
		using var focus = Valberex.UI.Design.FantasyTheme.Box(Colors.Transparent, Valberex.UI.Design.FantasyTokens.Focus, 12, 2, 0);
		trigger.AddThemeStyleboxOverride("focus", focus);
		return trigger;
	}

	public override void _Ready()
	{
		// Falls back to full animation when no creation flow exists.
		_reduceMotion = Valberex.Eos.EosCreationSession.Flow?.Profile.Settings.ReduceMotion ?? false;
		// Disabling focus on the scene keeps keyboard and gamepad focus from leaving the overlay.
		_previousFocus = _scene.FocusBehaviorRecursive; _scene.FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Disabled; _scene.SetMeta("detail_card", _model.Id);
		// Re-enables focus inside the overlay and stops mouse input from reaching the scene below.
		_surface = new Control { Name = "InspectSurface", FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Enabled, MouseFilter = Control.MouseFilterEnum.Stop }; AddChild(_surface); _surface.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect); _surface.Theme = Valberex.UI.Design.FantasyTheme.Get();
		_shade = new ColorRect { Name = "InspectBackdrop", Color = new Color(0.018f, 0.035f, 0.07f, 0), MouseFilter = Control.MouseFilterEnum.Stop }; _surface.AddChild(_shade); _shade.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		// Only a release of the left button or a touch closes; AcceptEvent keeps the event from
		// propagating further.
		_shade.GuiInput += input => { if (input is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } || input is InputEventScreenTouch { Pressed: false }) { _shade.AcceptEvent(); Close(); } };
		var gold = FantasyTokens.Gold;
		using (var style = Valberex.UI.Design.FantasyTheme.Panel(Valberex.UI.Design.PanelKind.CardDetail, gold))
		{
			style.BgColor = new Color("0a111fee");
			style.CornerRadiusTopLeft = style.CornerRadiusBottomRight = 14;
			style.CornerRadiusTopRight = style.CornerRadiusBottomLeft = 3;
			// Legendary cards get 3px borders and a 20px shadow at alpha .3; others get 2px, 10px
			// and .14.
			style.BorderWidthTop = style.BorderWidthBottom = _model.Rarity == Valberex.Domain.CardRarity.Legendary ? 3 : 2;
			style.BorderWidthLeft = style.BorderWidthRight = _model.Rarity == Valberex.Domain.CardRarity.Legendary ? 3 : 2;
			style.ShadowColor = new Color(gold, _model.Rarity == Valberex.Domain.CardRarity.Legendary ? .3f : .14f);
			style.ShadowSize = _model.Rarity == Valberex.Domain.CardRarity.Legendary ? 20 : 10;
			_panel = new() { Name = "CardDetail", MouseFilter = Control.MouseFilterEnum.Stop };
			_panel.AddThemeStyleboxOverride("panel", style);
		}
		_surface.AddChild(_panel);
		var body = new VBoxContainer(); body.AddThemeConstantOverride("separation", 12); _panel.AddChild(body);
		var chapter = Text("InspectChapter", "KSIĘGA ISTOT  /  " + CardCatalogView.CollectionName(_model.Collection).ToUpperInvariant(), 10); chapter.AddThemeColorOverride("font_color", FantasyTokens.Gold); body.AddChild(chapter);
		var heading = new HBoxContainer(); body.AddChild(heading);
		// The size override comes after StyleLabel, so it is the last size applied.
		var title = Text("DetailName", _model.DisplayName, 26); Valberex.UI.Design.FantasyTheme.StyleLabel(title, Valberex.UI.Design.TextRole.Heading, FantasyTokens.GoldBright); title.AddThemeFontSizeOverride("font_size", 26); title.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill; heading.AddChild(title);
		_close = Button("InspectCloseButton", "×"); _close.TooltipText = "Zamknij podgląd (Esc)"; _close.CustomMinimumSize = new Vector2(48, 48); _close.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin; heading.AddChild(_close); Valberex.UI.Gestures.CardGestureController.Attach(_close, null, () => Close(), () => _closing); _focus.Add(_close);
		_area = new Control { Name = "InspectContent", SizeFlagsVertical = Control.SizeFlags.ExpandFill, CustomMinimumSize = new Vector2(0, 100) }; body.AddChild(_area);
		// Metas record the load state; art_ready and first_frame_ready are true only if a texture
		// existed when the overlay was built.
		_art = CardCatalogView.Art(_model.Presentation, 0f); _area.AddChild(_art); _art.SetMeta("source_art_path", _model.ArtworkPath); SetMeta("production_inspect", true); SetMeta("card_id", _model.Id); SetMeta("source_art_path", _model.ArtworkPath); SetMeta("full_art_load_count", 1); SetMeta("art_ready", _art.Texture is not null); SetMeta("first_frame_ready", _art.Texture is not null); SetMeta("late_art_pop_in", false);
		// FollowFocus scrolls to focused items only for keyboard or gamepad; _Input keeps it
		// current.
		_scroll = new ScrollContainer { Name = "InspectScroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad, FocusMode = Control.FocusModeEnum.All }; _area.AddChild(_scroll); _focus.Add(_scroll);
		var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; content.AddThemeConstantOverride("separation", 12); _scroll.AddChild(content);
		content.AddChild(Text("DetailMetadata", CardCatalogView.Metadata(_model.Presentation), 16));
		// Ownership takes precedence over discovery, and discovery over the undiscovered text.
		content.AddChild(Text("DiscoveryState", CardCatalogView.IsOwned(_model.Presentation) ? "✦ TWOJA WIĘŹ" : _model.IsDiscovered ? "✦ ODKRYTA" : "NIEODKRYTA · ŚLAD W KSIĘDZE", 13));
		if (_model.Combat is not null)
		{
			var stats = _model.Combat.BaseStats; var snapshot = _model.BattleSnapshot;
			// With a battle snapshot, current values are shown against the maximum, e.g. Health 12
			// and MaxHealth 30 give "HP 12/30".
			content.AddChild(Text("CombatStats", snapshot is null ? $"HP {stats.MaxHealth}   MP {stats.MaxMagic}\nATK {stats.Attack}   DEF {stats.Defense}   SPD {stats.Speed}" : $"HP {snapshot.Health}/{stats.MaxHealth}   MP {snapshot.Magic}/{stats.MaxMagic}\nATK {stats.Attack}   DEF {stats.Defense}   SPD {stats.Speed}", 19));
			foreach (var spell in _model.Abilities)
			{
				content.AddChild(Text("AbilityName", "UMIEJĘTNOŚĆ · " + spell.DisplayName, 20));
				// An empty description is replaced by placeholder text.
				content.AddChild(Text("AbilityDescription", "OPIS MOCY\n" + (spell.Description.Length == 0 ? "Opis tej umiejętności nie jest jeszcze dostępny." : spell.Description), 17));
				content.AddChild(Text("AbilityCost", $"KOSZT · {spell.Ability.MagicCost} MP", 16));
			}
			// With a null snapshot the comparison is false, so the section is skipped.
			if (snapshot?.Statuses.Count > 0) content.AddChild(Text("CombatStatuses", "AKTYWNE EFEKTY\n" + string.Join("\n", snapshot.Statuses.Select(s => $"{StatusName(s.Type)} · pozostałe tury: {s.RemainingTurns}")), 16));
		}
		content.AddChild(Text("LoreHeading", "LORE", 13));
		content.AddChild(Text("Lore", _model.Lore, 18));
		// Reason label sits below the scroll; UpdateActions fills it and hides it when empty.
		_reason = Text("InspectActionReason", "", 14); body.AddChild(_reason);
		var footer = new HFlowContainer { Name = "InspectActions" }; footer.AddThemeConstantOverride("h_separation", 10); body.AddChild(footer);
		AddAction(footer, "InspectPrimaryButton", _primary); AddAction(footer, "InspectTargetButton", _secondary);
		var back = Button("DetailBackButton", "WRÓĆ"); footer.AddChild(back); _focus.Add(back); Valberex.UI.Gestures.CardGestureController.Attach(back, null, () => Close(), () => _closing);
		// Indices wrap: with five items, the last one's next is index 0 and the first one's
		// previous is (0+5-1)%5 = 4.
		for (var i = 0; i < _focus.Count; i++) { _focus[i].FocusNext = _focus[i].GetPathTo(_focus[(i + 1) % _focus.Count]); _focus[i].FocusPrevious = _focus[i].GetPathTo(_focus[(i + _focus.Count - 1) % _focus.Count]); }
		_surface.Resized += ResizePanel;
		_area.Resized += ResizeContent;
		_panel.MinimumSizeChanged += QueueResizePanel;
		// Sizes the panel now, and again after layout has settled, through the deferred call.
		ResizePanel(); UpdateActions(); QueueResizePanel();
		_shade.Color = new(.018f, .035f, .07f, .8f); _panel.Modulate = new(1, 1, 1, .92f); _panel.Scale = Vector2.One;
		// SetParallel runs the three property tweens together over 0.2s, or 0.01s when reduce
		// motion is on.
		_animation = CreateTween().SetParallel();
		Valberex.UI.Playable.PresentationLifetime.Property(_animation, _shade, "color:a", .8f, _reduceMotion ? .01 : .2);
		Valberex.UI.Playable.PresentationLifetime.Property(_animation, _panel, "modulate:a", 1f, _reduceMotion ? .01 : .2);
		Valberex.UI.Playable.PresentationLifetime.Property(_animation, _panel, "scale", Vector2.One, _reduceMotion ? .01 : .2, Tween.TransitionType.Quad, Tween.EaseType.Out);
		// Focus is grabbed only when the last input came from a keyboard or gamepad.
		if (Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad) _close.GrabFocus();
	}

	private static string StatusName(Valberex.Domain.StatusEffectType status) => status switch
	{
		Valberex.Domain.StatusEffectType.Fear => "Strach",
		Valberex.Domain.StatusEffectType.Stun => "Ogłuszenie",
		Valberex.Domain.StatusEffectType.DamageOverTime => "Obrażenia okresowe",
		Valberex.Domain.StatusEffectType.HealOverTime => "Leczenie okresowe",
		_ => "Efekt"
	};
	private static Label Text(string name, string text, int size) { var label = CardStyle.Text(text, size, CardStyle.Parchment); label.Name = name; label.AutowrapMode = TextServer.AutowrapMode.WordSmart; return label; }
	/// <summary>
	/// Only the close button uses the nav style; the gold style is highlighted only for the primary
	/// button, and the back button gets a wider 100px minimum.
	/// </summary>
	private static Button Button(string name, string text) { var button = name == "InspectCloseButton" ? Valberex.UI.Shell.GameShell.NavButton(name, text) : Valberex.UI.Shell.GameShell.GoldButton(name, text, name == "InspectPrimaryButton"); button.AutowrapMode = TextServer.AutowrapMode.Off; button.CustomMinimumSize = new Vector2(80, 48); if (name == "DetailBackButton") { button.AutowrapMode = TextServer.AutowrapMode.Off; button.CustomMinimumSize = new Vector2(100, 48); } return button; }
	private void AddAction(Node footer, string name, CardInspectAction action)
	{
		// A null action adds no button, so it is also left out of the focus ring and _actions.
		if (action is null) return;
		var button = Button(name, action.Text); footer.AddChild(button); _focus.Add(button); _actions.Add((button, action));
		Valberex.UI.Gestures.CardGestureController.Attach(button, null, () =>
		{
			if (_closing) return;
			// Availability is checked again at press time; an unavailable action shows its reason
			// and keeps the overlay open.
			var reason = action.UnavailableReason?.Invoke();
			if (reason is not null) { _reason.Text = reason; UpdateActions(); return; }
			// Execute is handed to Close, so it runs only after the fade-out and removal.
			Close(action.Execute);
		}, () => _closing);
	}
	private void UpdateActions()
	{
		// Buttons are disabled while closing or whenever their action reports a reason.
		foreach (var item in _actions) item.Button.Disabled = _closing || item.Action.UnavailableReason?.Invoke() is not null;
		// Shows the primary action's reason, else its hint, else nothing; the secondary action's
		// reason appears only when it is pressed.
		_reason.Text = _primary?.UnavailableReason?.Invoke() ?? _primary?.Hint ?? ""; _reason.Visible = _reason.Text.Length > 0;
	}
	/// <summary>
	/// Polled each frame because availability can change without any event here.
	/// </summary>
	public override void _Process(double delta) { if (!_closing) UpdateActions(); }
	private void ResizePanel()
	{
		if (_exiting || _closing || !IsInsideTree() || !GodotObject.IsInstanceValid(_panel)) return;
		var size = GetViewport().GetVisibleRect().Size;
		// Leaves a 16px margin per side up to 980x820; an 800x600 viewport gives a 768x568 panel
		// at (16,16).
		_panel.Size = new Vector2(Mathf.Min(980, size.X - 32), Mathf.Min(820, size.Y - 32));
		_panel.Position = (size - _panel.Size) / 2;
		// Centre pivot makes the scale tween shrink toward the middle.
		_panel.PivotOffset = _panel.Size / 2;
		ResizeContent();
	}

	private void QueueResizePanel()
	{
		// Repeated signals before the deferred call runs collapse into one resize.
		if (_resizeQueued || _exiting || _closing || !IsInsideTree()) return;
		_resizeQueued = true;
		Callable.From(() =>
		{
			_resizeQueued = false;
			// State is checked again because the overlay may have started closing or left the tree
			// since the call was queued.
			if (!_exiting && !_closing && IsInsideTree()) ResizePanel();
		}).CallDeferred();
	}

	private void ResizeContent()
	{
		var size = _area.Size;
		// Wide panels put the art left and the text right; a 900px area gives art min(370, 378) =
		// 370 and scroll at x 388, width 512.
		if (_panel.Size.X >= 700)
		{
			var width = Math.Min(370, size.X * .42f);
			_art.Position = Vector2.Zero;
			_art.Size = new Vector2(width, size.Y);
			_scroll.Position = new Vector2(width + 18, 0);
			_scroll.Size = new Vector2(Math.Max(0, size.X - width - 18), size.Y);
			return;
		}
		// Narrow panels stack the art above the text; a 500px-high area gives art 290 high and
		// scroll at y 300, height 200.
		var artHeight = Mathf.Min(430, size.Y * .58f);
		_art.Position = Vector2.Zero;
		_art.Size = new Vector2(size.X, artHeight);
		_scroll.Position = new Vector2(0, artHeight + 10);
		_scroll.Size = new Vector2(size.X, Math.Max(0, size.Y - artHeight - 10));
	}
	public override void _Input(InputEvent input)
	{
		// Every input is observed so the device type, and with it FollowFocus, stays current.
		Valberex.UI.Gestures.CardGestureController.ObserveInput(input);
		if (_scroll is not null) _scroll.FollowFocus = Valberex.UI.Gestures.CardGestureController.IsKeyboardOrGamepad;
		// Only a fresh Escape press closes; held-key echoes are ignored, and the event is marked
		// handled so the scene doesn't also get it.
		if (input is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) return;
		GetViewport().SetInputAsHandled(); Close();
	}
	public void Close(Action confirmed = null)
	{
		// Setting _closing before UpdateActions disables all buttons; the running fade-in is
		// stopped so both tweens don't fight.
		if (_closing) return; _closing = true; UpdateActions(); Valberex.UI.Playable.PresentationLifetime.Stop(ref _animation);
		_animation = CreateTween().SetParallel(); var duration = _reduceMotion ? .01 : .12;
		Valberex.UI.Playable.PresentationLifetime.Property(_animation, _shade, "color:a", 0f, duration);
		// Fades out in 0.12s and shrinks to .97, or only fades when reduce motion is on.
		Valberex.UI.Playable.PresentationLifetime.Property(_animation, _panel, "modulate:a", 0f, duration); Valberex.UI.Playable.PresentationLifetime.Property(_animation, _panel, "scale", Vector2.One * (_reduceMotion ? 1 : .97f), duration);
		// Chain runs the callback after the parallel fade; RemoveChild triggers _ExitTree first,
		// so scene focus is restored before the closed callback and then the action run.
		Valberex.UI.Playable.PresentationLifetime.Callback(_animation.Chain(), () => { GetParent().RemoveChild(this); QueueFree(); _closed?.Invoke(); confirmed?.Invoke(); });
	}
	public override void _ExitTree()
	{
		// Stops any pending deferred resize from acting on a departing node.
		_exiting = true; _resizeQueued = false;
		if (GodotObject.IsInstanceValid(_panel)) _panel.MinimumSizeChanged -= QueueResizePanel;
		if (GodotObject.IsInstanceValid(_surface)) _surface.Resized -= ResizePanel;
		if (GodotObject.IsInstanceValid(_area)) _area.Resized -= ResizeContent;
		Valberex.UI.Playable.PresentationLifetime.Stop(ref _animation);
		if (!GodotObject.IsInstanceValid(_scene)) return;
		_scene.FocusBehaviorRecursive = _previousFocus; _scene.RemoveMeta("detail_card");
		// Focus goes back to the opener only while the scene is still in the tree.
		if (_scene.IsInsideTree()) Valberex.UI.Gestures.CardGestureController.RestoreOpenerFocus(_opener);
	}
}
