/*
 * Runs the starter-creature screen: the player inspects creatures from the session pool, adds them
 * to the starter draft, marks one as the primary bond, and confirms the team before moving to the
 * tutorial battle. _Ready redirects away when the profile already has starters or an incomplete
 * personality, then builds the layout and wires every button through CardGestureController with a
 * guard predicate. Present changes the featured creature. Refresh re-derives all button, frame and
 * label state from the flow's draft plus the _bonding and _saving flags. BeginBond enters a bond
 * phase that hides the portal row, ConfirmBond saves and leaves, and LeaveBond returns to
 * browsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Design;
using Valberex.UI.Eos;
using Valberex.UI.Gestures;
using Valberex.UI.Onboarding;

namespace Valberex.UI.Playable;

public partial class StarterSelectionController : PlayableScreen
{
    /// <summary>
    /// Keyed by creature definition id. _portals and _artwork are filled with the same keys in
    /// BuildPortal, and Refresh and ResizeEncounter index them by _choices' keys, so all three must
    /// stay in step.
    /// </summary>
    private readonly Dictionary<Guid, Button> _choices = new();
    private readonly Dictionary<Guid, PanelContainer> _portals = new();
    private readonly Dictionary<Guid, TextureRect> _artwork = new();
    /// <summary>
    /// Pool order. The position gives each portal its node-name suffix and its stagger slot in
    /// AnimateArrival.
    /// </summary>
    private readonly List<Guid> _ids = new();
    private MarginContainer _margin;
    private Control _stage;
    private PanelContainer _featuredFrame;
    private TextureRect _featuredArt;
    private EosRitualPortrait _eos;
    private ScrollContainer _portalScroll;
    private HBoxContainer _portalRow;
    private Label _heading;
    private Label _reaction;
    private Label _featuredName;
    private Label _bondSummary;
    private Button _continue;
    private Button _primary;
    private Button _confirmBond;
    private Button _revise;
    /// <summary>
    /// Holds at most one live tween, which is either the portal fade-in or the bond fade.
    /// ReleaseArrival kills it before a new one is stored.
    /// </summary>
    private Tween _arrival;
    /// <summary>
    /// Guid.Empty means "none" for _primaryId and _recommended. _featured is always set once _Ready
    /// passes its redirects.
    /// </summary>
    private Guid _featured;
    private Guid _primaryId;
    private Guid _recommended;
    /// <summary>
    /// _bonding marks the confirmation phase and _saving marks an in-progress save. Most handlers
    /// and block predicates check both.
    /// </summary>
    private bool _bonding;
    private bool _saving;
    private bool _reduceMotion;

    protected override string BackPath => "res://scenes/ui/PersonalityRitual.tscn";

    public override void _Ready()
    {
        // Nothing is built without a session. Every later member reads EosCreationSession.Flow.
        if (!RequireSession()) return;
        var flow = EosCreationSession.Flow;
        // Starters already chosen means this screen is skipped entirely.
        if (flow.Profile.StarterCardIds.Count > 0)
        {
            Go(EosCreationSession.DestinationScene);
            return;
        }
        if (!flow.Profile.Eos.Personality.IsComplete)
        {
            Go(BackPath);
            return;
        }
        _reduceMotion = flow.Profile.Settings.ReduceMotion;
        // _recommended is the first pool creature whose element matches the personality's
        // recommendation. FirstOrDefault yields Guid.Empty when none match.
        _ids.AddRange(flow.Pool.DefinitionIds);
        _recommended = _ids.FirstOrDefault(id => flow.Content.Creatures[id].Element ==
                                                 flow.Profile.Eos.Personality.RecommendedElement);
        // Falls back to the first pool id, so the pool must hold at least one definition.
        _featured = _recommended == Guid.Empty ? _ids[0] : _recommended;
        // A previously stored primary bond is kept only while it is still in the draft. Otherwise
        // no primary is set yet.
        _primaryId = flow.Profile.Eos.PrimaryBondDefinitionId is { } primary &&
                     flow.StarterDraft.Contains(primary)
            ? primary
            : Guid.Empty;
        RitualPresentation.Background(this);
        // FollowFocus is on only for keyboard or gamepad. _Input keeps it updated as the input
        // source changes.
        var scroll = new ScrollContainer { Name = "Scroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = CardGestureController.IsKeyboardOrGamepad };
        AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _margin = new MarginContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        scroll.AddChild(_margin);
        Body = new VBoxContainer { Name = "EncounterContent", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Body.AddThemeConstantOverride("separation", 10);
        _margin.AddChild(Body);
        Body.AddChild(RitualPresentation.Text("Brand", "V A E L O R I A   /   P I E R W S Z A   W I Ę Ź", 12,
            FantasyTokens.Ether));
        _heading = RitualPresentation.Text("Heading", "Pięć żywiołów. Jeden pierwszy krok.", 30);
        Body.AddChild(_heading);
        _reaction = RitualPresentation.Text("StarterReaction", "", 15, FantasyTokens.Muted);
        Body.AddChild(_reaction);
        // A plain Control rather than a container, so ResizeStage positions the art frame and the
        // Eos portrait by hand. Ignore lets pointer events pass through it.
        _stage = new Control { Name = "EncounterStage", MouseFilter = Control.MouseFilterEnum.Ignore };
        Body.AddChild(_stage);
        _featuredFrame = new PanelContainer { Name = "FeaturedPortraitFrame", MouseFilter = Control.MouseFilterEnum.Ignore };
        _stage.AddChild(_featuredFrame);
        _featuredArt = RitualPresentation.Portrait("EncounterPortrait");
        _featuredFrame.AddChild(_featuredArt);
        // A zero minimum size stops the portrait from forcing the stage larger. ResizeStage gives
        // it its real size.
        _eos = new EosRitualPortrait
        {
            Name = "EncounterEos",
            ReduceMotion = _reduceMotion,
            CustomMinimumSize = Vector2.Zero
        };
        _stage.AddChild(_eos);
        _eos.Bind(flow.Profile.Eos);
        _featuredName = RitualPresentation.Text("FeaturedName", "", 23);
        Body.AddChild(_featuredName);
        _primary = RitualPresentation.Action("PrimaryBondButton", "", FantasyTokens.Gold, _reduceMotion);
        Body.AddChild(_primary);
        // Promotes the featured creature to primary bond, but only when it is already in the
        // draft. The second lambda blocks the gesture while leaving, saving, bonding or while the
        // inspect overlay is open.
        CardGestureController.Attach(_primary, scroll, () =>
        {
            if (Leaving || _saving || _bonding || !flow.StarterDraft.Contains(_featured)) return;
            _primaryId = _featured;
            _eos.React(flow.Content.Creatures[_featured].Element);
            Refresh();
        }, () => Leaving || _saving || _bonding || CardInspectOverlay.IsOpen(GetTree()));
        _portalScroll = new ScrollContainer
        {
            Name = "StarterPortalScroll",
            VerticalScrollMode = ScrollContainer.ScrollMode.Disabled,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Auto,
            FollowFocus = CardGestureController.IsKeyboardOrGamepad,
            ClipContents = true
        };
        Body.AddChild(_portalScroll);
        _portalRow = new HBoxContainer
        {
            Name = "ElementalPortals",
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter
        };
        _portalRow.AddThemeConstantOverride("separation", 14);
        _portalScroll.AddChild(_portalRow);
        for (int i = 0; i < _ids.Count; i++) BuildPortal(_ids[i], i);
        _bondSummary = RitualPresentation.Text("BondSummary", "", 14, FantasyTokens.Muted);
        Body.AddChild(_bondSummary);
        Status = RitualPresentation.Text("Status", "", 14, FantasyTokens.Danger);
        Status.Visible = false;
        Body.AddChild(Status);
        _continue = RitualPresentation.Action("ContinueButton",
            "POSŁUCHAJ WIĘZI", FantasyTokens.Gold, _reduceMotion);
        Body.AddChild(_continue);
        // BeginBond repeats these checks and also requires CanConfirmStarters. The button is
        // additionally disabled by Refresh until the draft can be confirmed.
        CardGestureController.Attach(_continue, scroll, BeginBond,
            () => Leaving || _saving || CardInspectOverlay.IsOpen(GetTree()));
        _confirmBond = RitualPresentation.Action("ConfirmBondButton",
            "POTWIERDŹ WIĘŹ", FantasyTokens.Gold, _reduceMotion);
        Body.AddChild(_confirmBond);
        _confirmBond.Visible = false;
        CardGestureController.Attach(_confirmBond, scroll, ConfirmBond,
            () => Leaving || _saving || CardInspectOverlay.IsOpen(GetTree()));
        _revise = RitualPresentation.Action("ReviseBondButton",
            "JESZCZE POSŁUCHAJ ŻYWIOŁÓW", FantasyTokens.Ether, _reduceMotion);
        Body.AddChild(_revise);
        _revise.Visible = false;
        // Only reachable in the bond phase, because Refresh shows _revise only while _bonding.
        CardGestureController.Attach(_revise, scroll, () => { if (!_saving && !Leaving) LeaveBond(); },
            () => Leaving || _saving || CardInspectOverlay.IsOpen(GetTree()));
        var back = RitualPresentation.Action("BackButton", "WRÓĆ DO ECHA", FantasyTokens.Border, _reduceMotion);
        back.CustomMinimumSize = new Vector2(0, 48);
        Body.AddChild(back);
        CardGestureController.Attach(back, scroll, HandleBack,
            () => Leaving || _saving || CardInspectOverlay.IsOpen(GetTree()));
        // Both handlers are unhooked in _ExitTree.
        Resized += ResizeEncounter;
        _stage.Resized += ResizeStage;
        // Refresh runs first so button states are valid before layout. ResizeEncounter sets the
        // stage height, then Present fills the stage for the initial creature.
        Refresh();
        ResizeEncounter();
        Present(_featured);
        // Focus is placed on the featured choice only for non-mouse input, so keyboard and gamepad
        // users start on a control.
        if (CardGestureController.CurrentSource != CardInputSource.Mouse)
            CardGestureController.RestoreOpenerFocus(_choices[_featured]);
        AnimateArrival();
    }

    /// <summary>
    /// Builds one column per creature: a frame holding the artwork with an inspect trigger over it,
    /// and below it a toggle button. Both the trigger and the button open the inspect overlay.
    /// </summary>
    private void BuildPortal(Guid id, int index)
    {
        var definition = EosCreationSession.Flow.Content.Creatures[id];
        var info = CardStyle.ElementInfo(definition.Element);
        var column = new VBoxContainer { Name = "Portal" + index };
        column.AddThemeConstantOverride("separation", 5);
        _portalRow.AddChild(column);
        var frame = new PanelContainer
        {
            Name = "PortalFrame" + index,
            CustomMinimumSize = new Vector2(150, 132)
        };
        column.AddChild(frame);
        // Dictionary.Add throws on a duplicate id, so the pool must not repeat a definition.
        _portals.Add(id, frame);
        var art = RitualPresentation.Portrait("PortalArtwork" + index);
        RitualPresentation.AssignCreatureArtwork(art, definition);
        frame.AddChild(art);
        _artwork.Add(id, art);
        var hit = CardInspectOverlay.AddTrigger(frame, "StarterCard" + index);
        hit.TooltipText = definition.DisplayName + " · poznaj istotę";
        CardGestureController.Attach(hit, _portalScroll, () => Inspect(id, hit), () => Leaving || _saving || _bonding || CardInspectOverlay.IsOpen(GetTree()));
        // Focus and hover change the featured creature only for the input mode that produced them.
        // With touch, the stage changes only through Inspect.
        hit.FocusEntered += () => { if (CardGestureController.IsKeyboardOrGamepad) Present(id); };
        hit.MouseEntered += () => { if (CardGestureController.IsDesktopMouse) Present(id); };
        var select = RitualPresentation.Action("Starter" + index,
            info.Symbol + " " + info.Name, info.Color, _reduceMotion);
        select.CustomMinimumSize = new Vector2(150, 48);
        // The pressed state is driven from the draft by Refresh through SetPressedNoSignal, not by
        // the user's toggle.
        select.ToggleMode = true;
        select.SetMeta("definition_id", id.ToString());
        select.TooltipText = definition.DisplayName;
        column.AddChild(select);
        _choices.Add(id, select);
        CardGestureController.Attach(select, _portalScroll, () => Inspect(id, select), () => Leaving || _saving || _bonding || CardInspectOverlay.IsOpen(GetTree()));
        select.FocusEntered += () => { if (CardGestureController.IsKeyboardOrGamepad) Present(id); };
        select.MouseEntered += () => { if (CardGestureController.IsDesktopMouse) Present(id); };
    }

    /// <summary>
    /// Features the creature, then opens the overlay. The overlay action's label reflects draft
    /// membership at the moment the overlay opens.
    /// </summary>
    private void Inspect(Guid id, Button opener)
    {
        if (Leaving || _saving || _bonding) return;
        var flow = EosCreationSession.Flow;
        Present(id);
        Refresh();
        bool selected = flow.StarterDraft.Contains(id);
        CardInspectOverlay.Show(opener, CardCatalogView.Inspect(flow.Content.Creatures[id]),
            new CardInspectAction(selected ? "USUŃ WYBÓR" : "WYBIERZ", () =>
            {
                if (Leaving || _saving || _bonding) return;
                flow.ToggleStarter(id);
                // The first creature added while no primary exists becomes the primary bond.
                if (flow.StarterDraft.Contains(id) && _primaryId == Guid.Empty)
                    _primaryId = id;
                // If the primary was just removed, the first remaining draft entry takes over, or
                // Guid.Empty when the draft is empty. For example, draft {A, B} with primary A:
                // removing A makes B primary.
                if (!flow.StarterDraft.Contains(_primaryId))
                    _primaryId = flow.StarterDraft.FirstOrDefault();
                Present(id);
                Refresh();
                _eos.React(flow.Content.Creatures[id].Element);
            }, () => flow.StarterDraft.Contains(id) || !flow.CanConfirmStarters
                ? null
                : "Drużyna jest pełna. Usuń najpierw inną wybraną istotę.",
            "Pierwsza istota tworzy więź. Dwie kolejne pójdą u twojego boku."));
    }

    /// <summary>
    /// Ignored while bonding, so BeginBond and LeaveBond call it only when _bonding is false. It
    /// also ignores ids that have no portal.
    /// </summary>
    private void Present(Guid id)
    {
        if (Leaving || _bonding || !_choices.ContainsKey(id)) return;
        _featured = id;
        var definition = EosCreationSession.Flow.Content.Creatures[id];
        var info = CardStyle.ElementInfo(definition.Element);
        RitualPresentation.AssignCreatureArtwork(_featuredArt, definition);
        using var frame = FantasyTheme.Panel(PanelKind.Hero, info.Color, 4);
        _featuredFrame.AddThemeStyleboxOverride("panel", frame);
        _featuredName.Text = definition.DisplayName + "   /   " + info.Name.ToUpperInvariant();
        _featuredName.AddThemeColorOverride("font_color", info.Color);
        // The recommended creature gets a fixed reaction line. Every other creature gets its
        // element's line from Reaction.
        _reaction.Text = id == _recommended
            ? "To stworzenie odpowiedziało na twoją obecność.\nMożesz odpowiedzieć jemu — albo wybrać własną drogę."
            : Reaction(definition.Element);
        _eos.React(definition.Element);
        // These metadata entries expose the featured creature and onboarding stage on the node.
        SetMeta("featured_starter", id.ToString());
        SetMeta("onboarding_stage", id == _recommended ? "starter-reaction" : "starter-alternative-choice");
        Refresh();
    }

    /// <summary>
    /// The discard arm covers every element not listed explicitly.
    /// </summary>
    private static string Reaction(Element element) => element switch
    {
        Element.Fire => "Płomień pochyla się ku tobie.\nSalamandra czeka na odważny pierwszy krok.",
        Element.Earth => "Pod twoimi stopami drży kamień.\nStrażnik nie spieszy się. Będzie pamiętał twój wybór.",
        Element.Air => "Powietrze porusza skrzydłami.\nPegaz spogląda dalej niż sięga twój wzrok.",
        Element.Water => "Woda zatrzymuje twoje odbicie.\nPani Jeziora słucha także tego, czego nie mówisz.",
        _ => "W szczelinie otwierają się jasne oczy.\nKot rozpoznaje drogi, których jeszcze nie znasz."
    };

    /// <summary>
    /// Idempotent. It recomputes every visual from the draft and flags, which is why nearly every
    /// state change ends by calling it.
    /// </summary>
    private void Refresh()
    {
        var flow = EosCreationSession.Flow;
        foreach (var (id, button) in _choices)
        {
            bool selected = flow.StarterDraft.Contains(id);
            // Setting the pressed state without a signal avoids re-entering toggle handling.
            button.SetPressedNoSignal(selected);
            var info = CardStyle.ElementInfo(flow.Content.Creatures[id].Element);
            button.Text = (selected ? "✓ " : info.Symbol + " ") + info.Name;
            button.Disabled = _saving;
            // Selected or recommended portals get a 0.9 alpha border. All others get 0.42.
            using var frame = FantasyTheme.Panel(selected ? PanelKind.Hero : PanelKind.Standard,
                new Color(info.Color, selected || id == _recommended ? 0.9f : 0.42f), 3);
            _portals[id].AddThemeStyleboxOverride("panel", frame);
            FantasyTheme.StyleButton(button, ButtonVariant.Choice, info.Color, selected);
            // During bonding, every portal artwork except the primary's is dimmed to 25% opacity.
            _artwork[id].Modulate = new Color(1, 1, 1, _bonding && id != _primaryId ? .25f : 1);
        }

        // The primary button acts only on a creature that is in the draft.
        _primary.Disabled = _saving || !flow.StarterDraft.Contains(_featured);
        _primary.Text = _primaryId == _featured ? "✦ TWOJA PIERWSZA WIĘŹ" : "WYBIERZ PIERWSZĄ WIĘŹ";
        _primary.Visible = !_bonding && flow.StarterDraft.Count > 0;
        _continue.Disabled = !flow.CanConfirmStarters || _saving;
        _continue.Visible = !_bonding;
        _confirmBond.Visible = _bonding;
        _revise.Visible = _bonding;
        _confirmBond.Disabled = _saving;
        _revise.Disabled = _saving;
        _portalScroll.Visible = !_bonding;
        // For example, with 2 creatures drafted and 3 required, this reads "2 / 3", followed by
        // the primary's name once one is chosen.
        _bondSummary.Text = _bonding
            ? "Jedna pierwsza więź. Dwoje towarzyszy.\nTa droga zaczyna się z wami."
            : flow.StarterDraft.Count == 0
                ? "Poznaj istotę i wybierz ją w podglądzie.\nPierwsza więź i dwoje towarzyszy stworzą twoją drużynę."
                : $"U twojego boku: {flow.StarterDraft.Count} / {flow.StarterRules.RequiredCards}" +
                  (_primaryId != Guid.Empty
                      ? "   ·   Pierwsza więź: " + flow.Content.Creatures[_primaryId].DisplayName
                      : "");
        // Mirrors the counts and ids as metadata on every refresh.
        SetMeta("required_starters", flow.StarterRules.RequiredCards);
        SetMeta("recommended_starter", _recommended.ToString());
        SetMeta("primary_bond", _primaryId.ToString());
        SetMeta("selected_starters", flow.StarterDraft.Count);
    }

    private void BeginBond()
    {
        var flow = EosCreationSession.Flow;
        if (Leaving || _saving || _bonding || !flow.CanConfirmStarters ||
            CardInspectOverlay.IsOpen(GetTree())) return;
        // CanConfirmStarters has passed, so the draft is non-empty. A missing or stale primary
        // falls back to the first draft entry.
        if (!flow.StarterDraft.Contains(_primaryId)) _primaryId = flow.StarterDraft[0];
        // Must run before _bonding is set, because Present returns early during the bond phase.
        Present(_primaryId);
        _bonding = true;
        _heading.Text = "Światło odnajduje drugie światło.";
        _reaction.Text = flow.Profile.Eos.DisplayName + ", nie jesteś już samotnym echem.";
        SetMeta("onboarding_stage", "bond");
        Refresh();
        ResizeEncounter();
        if (CardGestureController.CurrentSource != CardInputSource.Mouse)
            CardGestureController.RestoreOpenerFocus(_confirmBond);
        _eos.React(flow.Content.Creatures[_primaryId].Element);
        // The bond fade reuses _arrival, so any running portal fade is killed first.
        ReleaseArrival();
        // The featured frame starts at 20% opacity and fades to full over 0.7 s, or almost
        // instantly with reduced motion.
        _featuredFrame.Modulate = new Color(1, 1, 1, .2f);
        _arrival = CreateTween();
        using (_arrival.TweenProperty(_featuredFrame, "modulate:a", 1f, _reduceMotion ? .01 : .7)) { }
    }

    private void ConfirmBond()
    {
        if (Leaving || _saving || !_bonding) return;
        var flow = EosCreationSession.Flow;
        // _saving is raised and Refresh disables all choice and bond buttons before the save
        // starts.
        _saving = true;
        Refresh();
        var result = EosCreationSession.SetPrimaryBond(_primaryId);
        // ConfirmStarters runs only when SetPrimaryBond succeeded. Otherwise the first failure is
        // carried into the error branch.
        result = result.Success ? flow.ConfirmStarters() : result;
        if (!result.Success)
        {
            // Clearing _saving re-enables the controls so the player can retry or revise.
            _saving = false;
            Status.Text = "Więź czeka na zapis. " + result.Error;
            Status.Visible = true;
            Refresh();
            return;
        }

        Go("res://scenes/ui/TutorialBattle.tscn");
    }

    private void ResizeEncounter()
    {
        // Resized can fire before _Ready has built the layout.
        if (_margin == null) return;
        bool compact = Size.X < 700;
        // The cast applies to (Size.X - 1160) before integer halving. Width 1400 gives 120, width
        // 1000 gives -80 clamped to 28, and width 2200 gives 520 clamped to 400.
        int side = compact ? 18 : Mathf.Clamp((int)(Size.X - 1160) / 2, 28, 400);
        foreach (string horizontal in new[] { "left", "right" })
            _margin.AddThemeConstantOverride("margin_" + horizontal, side);
        foreach (string vertical in new[] { "top", "bottom" })
            _margin.AddThemeConstantOverride("margin_" + vertical, compact ? 22 : 18);
        // The stage takes 35% of the screen height while browsing and 45% during bonding. For
        // example, height 800 gives 280 or 360, clamped to 235–340 or 235–430 on wide screens.
        _stage.CustomMinimumSize = new Vector2(0,
            Mathf.Clamp(Size.Y * (_bonding ? .45f : .35f), compact ? 225 : 235, _bonding ? 430 : 340));
        _heading.AddThemeFontSizeOverride("font_size", compact ? 25 : 31);
        foreach (var (id, frame) in _portals)
        {
            frame.CustomMinimumSize = new Vector2(compact ? 116 : 174, compact ? 126 : 142);
            _choices[id].CustomMinimumSize = new Vector2(compact ? 116 : 174, 48);
            _choices[id].AddThemeFontSizeOverride("font_size", compact ? 16 : 17);
        }

        _portalScroll.CustomMinimumSize = new Vector2(0, compact ? 194 : 208);
        _primary.AddThemeFontSizeOverride("font_size", 16);
        // Called directly because the stage's Resized signal fires only when its size actually
        // changes.
        ResizeStage();
    }

    private void ResizeStage()
    {
        if (_stage == null || _featuredFrame == null) return;
        var available = _stage.Size;
        // Skips layout until the stage has a real size.
        if (available.X <= 0 || available.Y <= 0) return;
        // Example: a 800×300 stage gives art 292 high and min(192.7, 344) = 192.7 wide, Eos
        // min(251.1, 392) = 251.1 wide, and a total of 461.8 with the 18 gap. That centres the
        // pair at left 169.1.
        float artHeight = available.Y - 8;
        float artWidth = Mathf.Min(artHeight * 0.66f, available.X * 0.43f);
        float eosWidth = Mathf.Min(artHeight * 0.86f, available.X * 0.49f);
        float totalWidth = artWidth + eosWidth + 18;
        float left = (available.X - totalWidth) / 2;
        _featuredFrame.Position = new Vector2(left, 4);
        _featuredFrame.Size = new Vector2(artWidth, artHeight);
        _eos.Position = new Vector2(left + artWidth + 18, 0);
        _eos.Size = new Vector2(eosWidth, available.Y);
        // Re-zeroed so the portrait's own minimum never fights the manual size.
        _eos.CustomMinimumSize = Vector2.Zero;
    }

    private void AnimateArrival()
    {
        ReleaseArrival();
        // Runs the tweens in parallel. Each portal starts transparent and is delayed 0.09 s more
        // than the previous one, so the row fades in left to right.
        _arrival = CreateTween().SetParallel();
        int index = 0;
        foreach (var id in _ids)
        {
            _portals[id].Modulate = new Color(1, 1, 1, 0);
            using var tweener = _arrival
                .TweenProperty(_portals[id], "modulate:a", 1f, _reduceMotion ? .01 : .42)
                .SetDelay(_reduceMotion ? 0 : index++ * .09);
        }
    }

    private void LeaveBond()
    {
        // Cleared before Present, which does nothing while bonding.
        _bonding = false;
        _heading.Text = "Pięć żywiołów. Jeden pierwszy krok.";
        Refresh();
        ResizeEncounter();
        Present(_primaryId);
        if (CardGestureController.CurrentSource != CardInputSource.Mouse)
            CardGestureController.RestoreOpenerFocus(_choices[_primaryId]);
    }

    /// <summary>
    /// Back first closes an open inspect overlay, then leaves the bond phase, and only then leaves
    /// the screen.
    /// </summary>
    private void HandleBack()
    {
        if (_saving || Leaving) return;
        var overlay = GetNodeOrNull<CardInspectOverlay>("CardInspectOverlay");
        if (overlay != null) { overlay.Close(); return; }
        if (_bonding) LeaveBond();
        else Go(BackPath);
    }

    public override void _Input(InputEvent input)
    {
        CardGestureController.ObserveInput(input);
        // Re-evaluated on every input so scroll-follow tracks the latest input source.
        if (_portalScroll != null) _portalScroll.FollowFocus = CardGestureController.IsKeyboardOrGamepad;
        if (GetNodeOrNull<ScrollContainer>("Scroll") is { } scroll) scroll.FollowFocus = CardGestureController.IsKeyboardOrGamepad;
        // Key repeats and non-cancel events pass through. A cancel press is consumed so it does
        // not propagate further.
        if (input is InputEventKey { Echo: true } || !input.IsActionPressed("ui_cancel")) return;
        GetViewport().SetInputAsHandled();
        HandleBack();
    }

    public override void _Notification(int what)
    {
        // The platform back request goes through the same back handling as ui_cancel.
        if (what == NotificationWMGoBackRequest && IsInsideTree()) HandleBack();
    }

    private void ReleaseArrival()
    {
        // The field is cleared before the old tween is touched, so the field never refers to a
        // killed tween.
        var old = _arrival;
        _arrival = null;
        if (old == null) return;
        // Kill only applies to a still-valid instance. The C# wrapper is disposed in either case.
        if (GodotObject.IsInstanceValid(old)) old.Kill();
        old.Dispose();
    }

    public override void _ExitTree()
    {
        // Unhooks both resize handlers, stops the tween and drops the texture references held by
        // the artwork nodes.
        SetProcess(false);
        Resized -= ResizeEncounter;
        if (_stage != null && GodotObject.IsInstanceValid(_stage)) _stage.Resized -= ResizeStage;
        ReleaseArrival();
        if (_featuredArt != null && GodotObject.IsInstanceValid(_featuredArt)) _featuredArt.Texture = null;
        foreach (var art in _artwork.Values)
            if (GodotObject.IsInstanceValid(art)) art.Texture = null;
    }
}
