/*
 * Builds the battle screen for the tutorial or campaign fight held by the shared session in
 * EosCreationSession.Flow. Taps on cards, stones and buttons go to session commands: Welcome,
 * SelectActor, Attack, UseAbility, MatchStones and RetryCheckpoint. After each command, Refresh
 * rebuilds the visible state from the session's battle. _Ready first decides whether this scene
 * should show at all, then builds the node tree and calls Refresh and Fit; Fit runs again on every
 * resize. An accepted command clears the stone chain and calls AnimateNewActions, which replays up
 * to four new presentation actions on a tween and then has PresentCurrent resync the cards. Shared
 * local state is the chosen enemy target, the ordered chain of board indices, the last animated
 * sequence number, and a victory flag that blocks input once the move to the result scene is
 * scheduled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Domain;
using Valberex.Application;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Bots;
using Valberex.UI.Design;
using Valberex.UI.Gestures;
using Valberex.UI.Shell;

namespace Valberex.UI.Playable;

/// <summary>Production-quality physical encounter. It still delegates to canonical PlayableSession commands.</summary>
public partial class TutorialBattleController : PlayableScreen
{
    private Label _instruction;
    private Label _turn;
    private Label _targetLabel;
    private Label _chainLabel;
    private Label _heading;
    private Label _opponent;
    private Label _active;
    private Label _actionLabel;
    private Label _abilityCost;
    private Button _next;
    private Button _attack;
    private Button _ability;
    private Button _match;
    private Button _save;
    private Button _back;
    private Button _clear;
    private Button? _bot;
    private Control _field;
    private Control _dock;
    private Control _runes;
    private Control _commands;
    private LivingBattleEffects _effect;
    private ProductionBattleAtmosphere _atmosphere;
    private HBoxContainer _attacks;
    private Tween? _presentation;
    private Tween? _victory;
    /// <summary>
    /// Sequence number of the newest presentation action already animated. AnimateNewActions plays
    /// only actions above it. _Ready seeds it with the latest existing action so actions from
    /// before the scene opened are not replayed.
    /// </summary>
    private long _shownSequence;
    /// <summary>
    /// Read once in _Ready from the profile settings. It is passed to the atmosphere, the cards and
    /// the effects, and it shortens the tween timings.
    /// </summary>
    private bool _reduceMotion;
    /// <summary>
    /// Set once, when the battle has a final outcome and no checkpoint is pending. It makes Act
    /// return early, blocks the stone and card gesture handlers, and stops Refresh from scheduling
    /// a second scene transition.
    /// </summary>
    private bool _victoryScheduled;
    /// <summary>
    /// Keyed by combatant Id and filled in _Ready with one card per combatant. Fit and
    /// PresentCurrent index it directly, so every combatant the battle reports must have an entry.
    /// </summary>
    private readonly Dictionary<string, BattleCardView> _fighters = [];
    /// <summary>
    /// Parallel to the engravings list below. Both are indexed by board cell index, in the same
    /// order as Board.Cells.
    /// </summary>
    private readonly List<Button> _stones = [];
    private readonly List<BattleRuneEngraving> _stoneEngravings = [];
    /// <summary>
    /// Board cell indices in the order they were tapped. The list is passed unchanged to
    /// MatchStones, so its order is the chain path. Its first entry decides the chain target.
    /// </summary>
    private readonly List<int> _chain = [];
    /// <summary>
    /// Keyed by the kind strings that Refresh derives from each cell. Every kind Refresh can
    /// produce needs an entry here, or the style lookup throws. The styles are created in
    /// BuildStones and disposed in _ExitTree.
    /// </summary>
    private readonly Dictionary<string, (StyleBoxFlat Normal, StyleBoxFlat Hover, StyleBoxFlat Active)> _stoneStyles = [];
    /// <summary>
    /// Replaced in _Ready by the first living member of side B.
    /// </summary>
    private string _target = "B:0";
    /// <summary>
    /// Full instruction text per tutorial step, used when the screen is at least 720 pixels wide.
    /// Refresh indexes this with the profile's current step, so each step it can hold must be a
    /// key.
    /// </summary>
    private static readonly IReadOnlyDictionary<TutorialStep, string> Instructions = new Dictionary<TutorialStep, string>
    {
        [TutorialStep.Welcome] = "Strażnik zastępuje wam drogę. Zróbcie pierwszy krok razem.",
        [TutorialStep.SelectCard] = "Dotknij istoty ze znakiem ▶. Zatwierdź ją w podglądzie.",
        [TutorialStep.BasicAttack] = "Wykonaj ATAK. Świat odpowie na wasz pierwszy wspólny ruch.",
        [TutorialStep.MatchStones] = "Wybierz 3–5 sąsiadujących kamieni jednego rodzaju, potem POŁĄCZ.",
        [TutorialStep.UseAbility] = "Użyj UMIEJĘTNOŚCI. Jej koszt i cel widać przy przycisku.",
        [TutorialStep.WinBattle] = "Pokonaj strażnika. Możesz używać ataku, magii i kamieni.",
        [TutorialStep.OpenWorldMap] = "Droga jest wolna. Wasza więź pamięta tę chwilę.",
        [TutorialStep.Complete] = "Próba zakończona.",
    };
    /// <summary>
    /// Shorter texts for screens narrower than 720 pixels, keyed the same way as Instructions.
    /// </summary>
    private static readonly IReadOnlyDictionary<TutorialStep, string> PortraitInstructions = new Dictionary<TutorialStep, string>
    {
        [TutorialStep.Welcome] = "Zróbcie pierwszy krok razem.",
        [TutorialStep.SelectCard] = "Dotknij aktywnej istoty ▶.",
        [TutorialStep.BasicAttack] = "Wykonaj wasz pierwszy ATAK.",
        [TutorialStep.MatchStones] = "Połącz 3–5 sąsiadujących kamieni.",
        [TutorialStep.UseAbility] = "Użyj magii aktywnej istoty.",
        [TutorialStep.WinBattle] = "Atak, magia i kamienie są wasze.",
        [TutorialStep.OpenWorldMap] = "Wasza więź pamięta tę chwilę.",
        [TutorialStep.Complete] = "Próba zakończona.",
    };

    /// <inheritdoc />
    public override void _Ready()
    {
        if (!RequireSession()) return;
        var flow = EosCreationSession.Flow;
        _reduceMotion = flow.Profile.Settings.ReduceMotion;
        // If the session already holds a victory checkpoint, no battle UI is built and the scene
        // goes straight to the session's destination scene.
        if (flow.VictoryCheckpoint is not null) { Go(EosCreationSession.DestinationScene); return; }
        // A pending campaign node with no loaded battle is resumed first. If resuming fails, the
        // player goes back to the world map.
        if (flow.Profile.Journey.PendingCampaignBattleNodeId is not null && flow.Battle is null && !flow.ResumePendingCampaignBattle().Success)
        { Go("res://scenes/ui/WorldMap.tscn"); return; }
        if (!flow.CampaignBattleActive && flow.Destination != PlayableDestination.TutorialBattle) { Go(EosCreationSession.DestinationScene); return; }
        // Tutorial mode starts a battle here, passing false. Campaign mode reuses the loaded
        // battle, but only if it exists, is still in progress and has an active node id. The
        // heading below dereferences that node id with the null-forgiving operator.
        if (!flow.CampaignBattleActive) flow.StartBattle(false);
        else if (flow.Battle is null || flow.Battle.Result.Outcome != BattleOutcome.InProgress || flow.ActiveCampaignNodeId is null)
        { Go("res://scenes/ui/WorldMap.tscn"); return; }
        Theme = FantasyTheme.Get();
        // The returned backdrop is kept only to report whether its artwork was ready for the first
        // frame.
        var backdrop = GameShell.Install(this, "res://assets/art/worlds/earth/fantasy-arena.png", "ZIEMIA", FantasyTokens.Gold);
        _atmosphere = new ProductionBattleAtmosphere { Name = "BattleAtmosphere", ReduceMotion = _reduceMotion };
        AddChild(_atmosphere); _atmosphere.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The field ignores mouse events itself, so only the cards placed inside it react to
        // input.
        _field = new Control { Name = "Battlefield", MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_field);
        _heading = CompactLabel("BattleHeading", flow.CampaignBattleActive ? CampaignCatalog.GetNode(flow.ActiveCampaignNodeId!).DisplayName : "Pierwsza więź", 23);
        AddChild(_heading);
        _back = ActionButton("BackButton", "←");
        AddChild(_back);
        _back.TooltipText = "Wróć do menu. Zapisany krok pozostaje zachowany.";
        _back.Pressed += () => Go(BackPath);
        _turn = CompactLabel("Turn", "", 16); AddChild(_turn);
        _opponent = CompactLabel("TeamB", flow.OpponentIdentity is { } identity ? identity.Avatar.DisplayName + " · BOT" : "Strażnik drogi", 14); AddChild(_opponent);
        _opponent.AddThemeColorOverride("font_color", FantasyTokens.Muted);
        _opponent.TooltipText = _opponent.Text;
        _instruction = CompactLabel("TutorialInstruction", "", 16); AddChild(_instruction);
        _instruction.AddThemeColorOverride("font_color", FantasyTokens.GoldBright);
        // The bot profile button appears only when both the opponent identity and the encounter
        // are present. The meta entries expose the opponent's kind, id and difficulty to
        // automation.
        if (flow.OpponentIdentity is { } botIdentity && flow.OpponentEncounter is { } botEncounter)
        {
            _bot = ActionButton("BotProfileButton", "BOT");
            _bot.AddThemeFontSizeOverride("font_size", 14);
            AddChild(_bot);
            _bot.TooltipText = "Poznaj EOS przeciwnika · " + botEncounter.Difficulty;
            // The Leaving check stops the overlay from opening while the scene is transitioning
            // away.
            _bot.Pressed += () => { if (!Leaving) BotOpponentOverlay.Show(this, botIdentity, botEncounter, flow.Content); };
            SetMeta("opponent_kind", "Bot");
            SetMeta("opponent_identity", botIdentity.Id.ToString());
            SetMeta("opponent_difficulty", botEncounter.Difficulty.ToString());
        }
        // The default target is the first living enemy. If every enemy is down, it falls back to
        // the first member, which assumes side B has at least one member.
        _target = flow.Battle.SideB.Members.FirstOrDefault(c => !c.IsKnockedOut)?.Id ?? flow.Battle.SideB.Members[0].Id;
        foreach (var combatant in flow.Battle.Combatants)
        {
            var card = new BattleCardView();
            _field.AddChild(card);
            // The second argument marks the primary bond card: the side A member whose definition
            // id equals PrimaryBondDefinitionId. The last argument is a predicate that is
            // evaluated on demand, so it sees the current leaving, victory and overlay state.
            card.Bind(combatant, combatant.Side == BattleSide.A && combatant.Definition.Id == flow.PrimaryBondDefinitionId, _reduceMotion, () => Leaving || _victoryScheduled || GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay") is not null);
            _fighters.Add(combatant.Id, card);
            // Each handler captures its own loop combatant, so inspecting a card always opens that
            // card's combatant.
            card.InspectRequested += opener => Inspect(combatant, opener);
        }
        _actionLabel = CompactLabel("ActionLane", "✦  WIĘŹ W RUCHU", 16);
        _actionLabel.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_actionLabel);
        _actionLabel.AddThemeColorOverride("font_color", FantasyTokens.GoldBright);
        // The effect layer is added after the field and the action label, so Godot draws it above
        // them. It ignores the mouse so taps pass through to the cards.
        _effect = new LivingBattleEffects { Name = "ElementEffect", MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_effect);
        _effect.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The dock is added after the effect layer, so stones and buttons draw above the effects.
        _dock = new Control { Name = "BattleActionDock", MouseFilter = MouseFilterEnum.Ignore };
        AddChild(_dock);
        _active = CompactLabel("ActiveCreature", "", 16); _dock.AddChild(_active);
        _targetLabel = CompactLabel("Target", "", 14); _dock.AddChild(_targetLabel);
        _chainLabel = CompactLabel("ChainPreview", "", 13); _chainLabel.HorizontalAlignment = HorizontalAlignment.Center; _dock.AddChild(_chainLabel);
        // Both builders must run before the Refresh and Fit calls below. Those read every control
        // the builders create, including Status.
        BuildStones(flow);
        BuildActionDock(flow);
        // Keep the combat log mounted but visually out of the battle scene.
        Body = new VBoxContainer { Name = "BattleDiagnostics", Visible = false };
        AddChild(Body);
        Body.AddChild(CompactLabel("CombatLog", "", 14));
        // Refresh runs before the first Fit so that visibility and text are set before layout.
        // Subscribing to Resized keeps the layout in step with the window.
        Resized += Fit; Refresh(); Fit();
        _shownSequence = flow.PresentationActions.LastOrDefault()?.Sequence ?? 0;
        SetMeta("living_combat", true);
        SetMeta("main_bond_definition", flow.PrimaryBondDefinitionId?.ToString() ?? "");
        SetMeta("production_ui", true);
        SetMeta("no_scroll", true);
        SetMeta("board_stone_count", _stones.Count);
        // Reports first-frame readiness only if the backdrop artwork and every card's artwork are
        // all ready.
        SetMeta("first_frame_ready", backdrop.ArtworkReady && _fighters.Values.All(card => card.ArtworkReady));
        SetMeta("art_ready", _fighters.Values.All(card => card.ArtworkReady));
        SetMeta("late_pop_in", false);
        SetMeta("main_bond_index", 1);
        SetMeta("production_scene", "res://scenes/ui/TutorialBattle.tscn");
        SetMeta("player_slot_count", flow.Battle.SideA.Members.Count);
        SetMeta("enemy_slot_count", flow.Battle.SideB.Members.Count);
    }

    /// <summary>
    /// Single-line label, clipped with a trailing ellipsis and centered vertically, so long names
    /// cannot push the fixed layout out of place.
    /// </summary>
    private static Label CompactLabel(string name, string text, int size)
    {
        var label = Label(name, text, size);
        label.AutowrapMode = TextServer.AutowrapMode.Off; label.ClipText = true;
        label.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        label.VerticalAlignment = VerticalAlignment.Center;
        return label;
    }

    /// <summary>
    /// Back, bot and clear get navigation styling; all other buttons get gold styling, with the
    /// extra flag set only for attack and next. The 48 by 48 minimum keeps every button large
    /// enough to tap.
    /// </summary>
    private static Button ActionButton(string name, string text)
    {
        var button = name is "BackButton" or "BotProfileButton" or "ClearChainButton"
            ? GameShell.NavButton(name, text)
            : GameShell.GoldButton(name, text, name is "AttackButton" or "NextButton");
        button.CustomMinimumSize = new(48, 48);
        button.AddThemeFontSizeOverride("font_size", 16);
        button.ClipText = true;
        button.AutowrapMode = TextServer.AutowrapMode.Off;
        button.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
        return button;
    }

    private void BuildStones(PlayableSession flow)
    {
        // These symbols are the same kind keys that Refresh computes for each cell. The last entry
        // styles empty or unrecognised cells.
        foreach (var (symbol, color) in new[] { ("ATK", new Color("c6947d")), ("HP", new Color("96b782")), ("MP", new Color("85afd1")), ("ETER", new Color("bf9bdc")), ("·", new Color("4c4656")) })
        {
            // Three styles per kind. Refresh uses them for idle, hover, and selected or pressed
            // stones.
            _stoneStyles.Add(symbol, (CardStyle.Panel(new Color("101826f2"), new Color(color, .62f), 8, 1), CardStyle.Panel(new Color(color, .15f), color, 9, 1), CardStyle.Panel(new Color(color, .25f), color, 9, 2)));
        }
        _runes = new Control { Name = "StoneSanctum", MouseFilter = MouseFilterEnum.Ignore };
        _dock.AddChild(_runes);
        for (var i = 0; i < flow.Battle.Board.Cells.Count; i++)
        {
            // The loop variable is copied so each stone's callback captures its own cell index.
            var index = i;
            var stone = new Button { Name = "Stone" + i, ClipText = true, MouseDefaultCursorShape = CursorShape.PointingHand };
            stone.AddThemeFontSizeOverride("font_size", 13);
            stone.AddThemeColorOverride("font_color", FantasyTokens.Text);
            _runes.AddChild(stone);
            _stones.Add(stone);
            var engraving = new BattleRuneEngraving { Name = "RuneEngraving", MouseFilter = MouseFilterEnum.Ignore };
            stone.AddChild(engraving);
            engraving.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _stoneEngravings.Add(engraving);
            CardGestureController.Attach(stone, scrollOwner: null, confirmedActivation: () =>
            {
                if (stone.Disabled || Leaving) return;
                // Tapping toggles a stone. A selected stone is removed wherever it sits in the
                // chain; an unselected one is appended. Example: with chain [2,3], tapping 3
                // leaves [2], and tapping 7 then gives [2,7].
                if (!_chain.Remove(index)) _chain.Add(index);
                Status.Text = ""; Refresh();
            }, isBlocked: () => Leaving || _victoryScheduled || CardInspectOverlay.IsOpen(GetTree()) || GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay") is not null);
        }
        _clear = ActionButton("ClearChainButton", "×");
        _dock.AddChild(_clear);
        _clear.TooltipText = "Odłóż wybrane kamienie";
        // Empties the whole chain at once. It uses the same blocking predicate as the stones.
        CardGestureController.Attach(_clear, scrollOwner: null, confirmedActivation: () => { if (Leaving) return; _chain.Clear(); Status.Text = ""; Refresh(); }, isBlocked: () => Leaving || _victoryScheduled || CardInspectOverlay.IsOpen(GetTree()) || GetNodeOrNull<BotOpponentOverlay>("BotOpponentOverlay") is not null);
    }

    private void BuildActionDock(PlayableSession flow)
    {
        _commands = new Control { Name = "Commands", MouseFilter = MouseFilterEnum.Ignore }; _dock.AddChild(_commands);
        // Only Welcome is called here. Once the tutorial step leaves Welcome, Refresh hides this
        // button and shows the attack row instead.
        _next = ActionButton("NextButton", "WKRACZAMY RAZEM"); _commands.AddChild(_next); _next.Pressed += () => { if (Leaving) return; var r = flow.Welcome(); Status.Text = r.Success ? "Wybierz aktywną istotę ze znakiem ▶." : r.Error; Refresh(); };
        _attacks = new HBoxContainer { Name = "BattleAttacks" }; _attacks.AddThemeConstantOverride("separation", 6); _commands.AddChild(_attacks);
        // The target is read when the button is pressed, so it uses whatever enemy was last chosen
        // in the inspect overlay.
        _attack = ActionButton("AttackButton", "ATAK"); _attack.SizeFlagsHorizontal = SizeFlags.ExpandFill; _attacks.AddChild(_attack); _attack.Pressed += () => Act(() => flow.Attack(_target));
        // The ability targets the session's DefaultAbilityTarget, not the locally chosen enemy
        // target.
        _ability = ActionButton("AbilityButton", "MAGIA"); _ability.SizeFlagsHorizontal = SizeFlags.ExpandFill; _attacks.AddChild(_ability); _ability.Pressed += () => Act(() => flow.UseAbility(flow.DefaultAbilityTarget));
        _abilityCost = CompactLabel("AbilityCost", "", 11);
        _abilityCost.HorizontalAlignment = HorizontalAlignment.Center;
        _ability.AddChild(_abilityCost);
        _abilityCost.AddThemeColorOverride("font_color", FantasyTokens.GoldBright);
        // The cost label is placed again whenever the ability button resizes. Its width depends on
        // how the expanding row shares space between attack and ability.
        _ability.Resized += () => Place(_abilityCost, 0, 34, _ability.Size.X, 13);
        // Sends the tapped chain order together with the target derived from the chain's first
        // stone.
        _match = ActionButton("MatchButton", "POŁĄCZ"); _commands.AddChild(_match); _match.Pressed += () => Act(() => flow.MatchStones(_chain, ChainTarget()));
        Status = CompactLabel("Status", "", 14); _dock.AddChild(Status);
        // After a retry, AnimateNewActions plays any presentation actions newer than the last
        // shown sequence.
        _save = ActionButton("SaveRetryButton", "PONÓW ZAPIS"); _dock.AddChild(_save); _save.Pressed += () => { if (Leaving) return; var r = flow.RetryCheckpoint(); Status.Text = r.Success ? "Zapisano." : r.Error; Refresh(); AnimateNewActions(); };
    }

    /// <summary>
    /// Width and height are clamped to at least 1, so narrow windows never give a control a zero or
    /// negative size.
    /// </summary>
    private static void Place(Control control, float x, float y, float width, float height) { control.Position = new(x, y); control.Size = new(Mathf.Max(1,width), Mathf.Max(1,height)); }
    private void Fit()
    {
        // Resized can fire before _Ready has built the dock, or after _Ready returned early. In
        // either case Fit does nothing.
        if (_dock is null) return;
        // Widths under 900 use the portrait layout. Example: an 800-wide window is portrait, with
        // a 12-pixel margin.
        bool portrait = Size.X < 900f;
        float m = portrait ? 12f : 28f;
        _heading.AddThemeFontSizeOverride("font_size", portrait ? 23 : 28);
        Place(_back, Size.X - m - 48, 12, 48, 48);
        // The heading width leaves room for the back button alone, or for both back and bot
        // buttons.
        Place(_heading, m, 10, Size.X - m * 2 - (_bot is null ? 60 : 136), 34);
        if (_bot is not null) Place(_bot, Size.X - m - 120, 12, 64, 48);
        float endpointWidth = _bot is null ? Size.X - m - 58 : Size.X - m - 130;
        float identityWidth = portrait ? 146f : Mathf.Min(360f, Size.X * .34f);
        Place(_turn, m, 49, identityWidth, 24);
        Place(_opponent, m + identityWidth + 8, 49, Mathf.Max(48, endpointWidth - m - identityWidth - 8), 24);
        _opponent.HorizontalAlignment = portrait ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        Place(_instruction, m, 77, Size.X - m * 2, 26);
        float dockWidth, dockY, fieldWidth, fieldHeight;
        if (portrait)
        {
            // Portrait example at 390 by 844: dockY = max(400, 439) = 439, and fieldHeight =
            // max(210, 325) = 325, below a field top of 104. The 395-tall dock then ends at 834.
            dockWidth = Size.X - m * 2; dockY = Mathf.Max(400, Size.Y - 405);
            fieldWidth = Size.X - m * 2; fieldHeight = Mathf.Max(210, dockY - 114);
            Place(_field, m, 104, fieldWidth, fieldHeight);
            Place(_dock, m, dockY, dockWidth, 395);
        }
        else
        {
            // Landscape example at 1280 by 720: dockWidth = min(340, 358.4) = 340, dockY =
            // max(150, 157.5) = 157.5, fieldWidth = 1280 - 340 - 84 = 856, and fieldHeight = 598.
            dockWidth = Mathf.Min(340, Size.X * .28f); dockY = Mathf.Max(150, (Size.Y - 405) / 2);
            fieldWidth = Size.X - dockWidth - m * 3; fieldHeight = Size.Y - 122;
            Place(_field, m, 104, fieldWidth, fieldHeight);
            Place(_dock, Size.X - m - dockWidth, dockY, dockWidth, 395);
        }
        var b = EosCreationSession.Flow.Battle;
        float enemyHeight = Mathf.Min(portrait ? 155f : 206f, fieldHeight * .36f);
        int enemies = b.SideB.Members.Count;
        float gap = 10;
        // Enemy cards take a preset width, capped by an equal share of the field. Example: three
        // enemies on a 366-wide portrait field give min(113, 115.3) = 113. The row then starts at
        // (366 - 339 - 20) / 2 = 3.5.
        float enemyWidth = Mathf.Min(enemies == 1 ? (portrait ? 156f : 205f) : (portrait ? 113f : 178f), (fieldWidth - gap * (enemies - 1)) / enemies);
        float enemyStart = (fieldWidth - enemies * enemyWidth - gap * (enemies - 1)) / 2;
        for (var e = 0; e < enemies; e++) Place(_fighters[b.SideB.Members[e].Id], enemyStart + e * (enemyWidth + gap), 0, enemyWidth, enemyHeight);
        // The centre card is the primary bond creature, or the first side A member if none
        // matches.
        var main = b.SideA.Members.FirstOrDefault(c => c.Definition.Id == EosCreationSession.Flow.PrimaryBondDefinitionId) ?? b.SideA.Members[0];
        var companions = b.SideA.Members.Where(c => c.Id != main.Id).ToArray();
        float mainH = Mathf.Min(portrait ? 225f : 310f, fieldHeight * .52f), companionH = mainH * .88f;
        // Math.Max keeps the division defined when the main creature has no companions.
        float mainW = Mathf.Min(portrait ? 142f : 222f, fieldWidth * .38f), companionW = Mathf.Min(portrait ? 108f : 190f, (fieldWidth - mainW - 18f) / Math.Max(1, companions.Length));
        float mainX = (fieldWidth - mainW) / 2, mainY = fieldHeight - mainH;
        Place(_fighters[main.Id], mainX, mainY, mainW, mainH);
        for (var c = 0; c < companions.Length; c++)
        {
            // The first companion goes left of the main card; the rest line up to its right, and
            // all are clamped inside the field. Example: two companions on a 366-wide portrait
            // field put the main card about 139 wide at x≈113, with companions about 104 wide at
            // x≈2 and x≈260.
            float x = c == 0 ? mainX - companionW - 7 : mainX + mainW + 7 + (c - 1) * (companionW + 4);
            Place(_fighters[companions[c].Id], Mathf.Clamp(x, 0, fieldWidth - companionW), fieldHeight - companionH, companionW, companionH);
        }
        // The action lane sits halfway between the enemy row and the top of the main card, but
        // never less than 6 pixels below the enemies.
        float laneY = _field.Position.Y + enemyHeight + Mathf.Max(6, (mainY - enemyHeight - 36) / 2);
        Place(_actionLabel, _field.Position.X + 10, laneY, fieldWidth - 20, 32);
        _atmosphere.Lane = _actionLabel.GetRect();
        _atmosphere.Bond = new Vector2(_field.Position.X + fieldWidth / 2, _field.Position.Y + fieldHeight - 43);
        _atmosphere.Table = new Rect2(m - 6, 103, Size.X - m * 2 + 12, Size.Y - 111);
        _atmosphere.QueueRedraw();
        Place(_active, 0, 0, dockWidth - 54, 20);
        Place(_targetLabel, 0, 21, dockWidth - 54, 19);
        Place(_clear, dockWidth - 48, 0, 48, 48);
        Place(_chainLabel, 0, 40, dockWidth, 18);
        float runeGap = 4;
        float runeSize = portrait ? 48 : 50, runeRowHeight = 48;
        // The stone grid width is Board.Width cells plus the gaps between them. Example: 6 columns
        // of 48-pixel stones give 6 × 52 − 4 = 308.
        float runeWidth = b.Board.Width * (runeSize + runeGap) - runeGap;
        Place(_runes, (dockWidth - runeWidth) / 2, 60, runeWidth, 256);
        // Stones are laid out row-major: the column is the index modulo Board.Width, and the row
        // is the index divided by it.
        for (var i = 0; i < _stones.Count; i++) Place(_stones[i], (i % b.Board.Width) * (runeSize + runeGap), (i / b.Board.Width) * (runeRowHeight + runeGap), runeSize, runeRowHeight);
        Place(_commands, 0, 322, dockWidth, 48);
        // Next and the attack row share the same spot, because Refresh shows only one of them at a
        // time.
        Place(_next, 0, 0, dockWidth, 48);
        Place(_attacks, 0, 0, dockWidth * .67f - 3, 48);
        Place(_match, dockWidth * .67f + 3, 0, dockWidth * .33f - 3, 48);
        Place(_abilityCost, 0, 34, _ability.Size.X, 13);
        Place(Status, 0, 372, dockWidth, 23);
        // The save retry button overlaps the stone grid. Refresh shows it only while a checkpoint
        // is pending.
        Place(_save, 0, 150, dockWidth, 48);
        // Outlines the stone grid for the atmosphere layer, padded 8 pixels sideways and 4
        // vertically, in this control's coordinates.
        _atmosphere.RuneWell = new Rect2(_dock.Position + _runes.Position - new Vector2(8, 4), _runes.Size + new Vector2(16, 8));
        _atmosphere.QueueRedraw();
        SetMeta("battle_layout", portrait ? "portrait-tactical-fixed" : "landscape-tactical-fixed");
        SetMeta("portrait_layout", portrait);
    }

    /// <summary>Production automation audit of the interactive targets.</summary>
    public Godot.Collections.Dictionary ProductionBattleAudit()
    {
        // Gathers card meta with defaults, since a card may not have set every key yet.
        var fighters = new Godot.Collections.Array();
        foreach (var (id, card) in _fighters) fighters.Add(new Godot.Collections.Dictionary
        {
            ["id"] = id,
            ["rect"] = card.GetGlobalRect(),
            ["art_ready"] = card.ArtworkReady,
            ["main_bond"] = card.GetMeta("main_bond", default),
            ["active"] = card.GetMeta("active", default),
            ["target"] = card.GetMeta("target", default),
            ["health"] = card.GetMeta("visible_health", default),
            ["magic"] = card.GetMeta("visible_magic", default),
            ["artwork"] = card.GetMeta("artwork_path", default),
        });
        var stones = new Godot.Collections.Array();
        // stone_kind has no default here, so the audit relies on Refresh having tagged every
        // stone, which _Ready does.
        foreach (var stone in _stones) stones.Add(new Godot.Collections.Dictionary
        {
            ["name"] = stone.Name.ToString(),
            ["rect"] = stone.GetGlobalRect(),
            ["kind"] = stone.GetMeta("stone_kind"),
        });
        var actions = new Godot.Collections.Dictionary
        {
            ["attack"] = _attack.GetGlobalRect(),
            ["ability"] = _ability.GetGlobalRect(),
            ["match"] = _match.GetGlobalRect(),
            ["back"] = _back.GetGlobalRect(),
        };
        return new()
        {
            ["scene"] = SceneFilePath,
            ["production_ui"] = true,
            ["no_scroll"] = true,
            ["first_frame_ready"] = GetMeta("first_frame_ready", default),
            ["late_pop_in"] = false,
            ["fighters"] = fighters,
            ["runes"] = stones,
            ["actions"] = actions,
            ["turn"] = GetMeta("turn_number", default),
            ["target"] = _target,
            ["chain_target"] = GetMeta("chain_target", default),
            ["actual_enemy_count"] = EosCreationSession.Flow.Battle.SideB.Members.Count,
            ["field_rect"] = _field.GetGlobalRect(),
            ["action_lane"] = _actionLabel.GetGlobalRect(),
        };
    }

    /// <summary>
    /// Enemy cards get an extra action that makes them the target; it is unavailable with a reason
    /// once they are knocked out. Every card gets a play action whose availability comes from
    /// InspectPlayReason, where null means allowed.
    /// </summary>
    private void Inspect(Combatant combatant, Button opener)
    {
        if (Leaving) return;
        var target = combatant.Side == BattleSide.B ? new CardInspectAction("WYBIERZ CEL", () => { _target = combatant.Id; Status.Text = "Cel: " + combatant.Definition.DisplayName; Refresh(); }, () => combatant.IsKnockedOut ? "Ta istota jest pokonana." : null) : null;
        CardInspectOverlay.Show(opener, CardCatalogView.Inspect(combatant.Definition, combatant), new("ZAGRAJ", () => PlayInspected(combatant), () => InspectPlayReason(combatant), InspectPlayHint()), target);
    }

    private string InspectPlayHint()
    {
        var flow = EosCreationSession.Flow;
        if (!flow.CampaignBattleActive && flow.Profile.TutorialStep == TutorialStep.SelectCard)
            return "Zatwierdź aktywną istotę, aby przejść do nauki ataku.";
        // With Attack allowed, or with Ability not allowed, the hint describes an attack.
        // Otherwise it describes an ability.
        if (flow.Commands.HasFlag(TutorialCommands.Attack) || !flow.Commands.HasFlag(TutorialCommands.Ability)) return "ZAGRAJ wykona podstawowy atak na wybrany cel.";
        return "ZAGRAJ użyje umiejętności na celu wskazanym przez grę.";
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns its message; null means the card
    /// may be played. Example: in the tutorial select step, a living side A card whose turn it is
    /// returns null before any command flag is checked.
    /// </summary>
    private string InspectPlayReason(Combatant combatant)
    {
        var flow = EosCreationSession.Flow;
        if (Leaving || flow.CheckpointPending) return "Najpierw zakończ zapis postępu.";
        if (flow.Battle.Result.Outcome != BattleOutcome.InProgress) return "Walka jest zakończona.";
        if (combatant.IsKnockedOut) return "Ta istota jest pokonana.";
        if (combatant.Side != BattleSide.A) return "To karta przeciwnika. Możesz wybrać ją jako cel.";
        if (flow.Battle.Turn.ActorId != combatant.Id) return "Teraz działa inna istota. Poczekaj na turę tej karty.";
        if (!flow.CampaignBattleActive && flow.Profile.TutorialStep == TutorialStep.SelectCard) return null;
        // When attacking is allowed, the only remaining block is a knocked-out selected target.
        if (flow.Commands.HasFlag(TutorialCommands.Attack)) return flow.Battle.GetCombatant(_target).IsKnockedOut ? "Wybierz żywego przeciwnika jako cel." : null;
        // With the ability allowed, play requires a current ability and enough magic on this card
        // to pay its cost.
        if (flow.Commands.HasFlag(TutorialCommands.Ability))
            return flow.CurrentAbility is null
                ? "Brak dostępnej umiejętności."
                : combatant.Magic >= flow.CurrentAbility.Ability.MagicCost ? null : "Za mało MP na umiejętność.";
        return "Ten krok nauki wymaga użycia przycisku DALEJ lub połączenia kamieni.";
    }

    private void PlayInspected(Combatant combatant)
    {
        // The same checks run again when the button is pressed, so a stale overlay cannot issue a
        // blocked command.
        var blockedReason = InspectPlayReason(combatant);
        if (blockedReason is not null)
        {
            Status.Text = blockedReason;
            return;
        }
        var flow = EosCreationSession.Flow;
        if (!flow.CampaignBattleActive && flow.Profile.TutorialStep == TutorialStep.SelectCard)
        {
            // In the tutorial select step, playing a card selects it as the actor. On success the
            // target moves to the first living enemy.
            var result = flow.SelectActor(combatant.Id);
            Status.Text = result.Success ? "Teraz wykonaj pierwszy atak." : result.Error;
            if (result.Success) _target = flow.Battle.SideB.Members.First(member => !member.IsKnockedOut).Id;
            Refresh();
            return;
        }
        // Attack takes priority over the ability, in the same order InspectPlayReason uses.
        if (flow.Commands.HasFlag(TutorialCommands.Attack))
            Act(() => flow.Attack(_target));
        else 
            Act(() => flow.UseAbility(flow.DefaultAbilityTarget));
    }

    private void Act(Func<ActionResult> action)
    {
        // After victory is scheduled or while leaving, commands are ignored.
        if (Leaving || _victoryScheduled) return;
        var flow = EosCreationSession.Flow;
        var result = action();
        Status.Text = result.Accepted ? flow.LastFeedback : ExplainRejectedAction(result.Error);
        // The chain is cleared only when the command is accepted. A rejected chain stays so the
        // player can correct it.
        if (result.Accepted) _chain.Clear();
        Refresh();
        // Only accepted commands produce new presentation actions worth replaying.
        if (result.Accepted) AnimateNewActions();
    }
    private string ChainTarget()
    {
        var b = EosCreationSession.Flow.Battle;
        var firstStone = _chain.Count > 0 ? b.Board.Cells[_chain[0]] : null;
        // Only the first selected stone decides the target. Health, magic and elemental stones aim
        // at the acting creature; attack stones or an empty chain aim at the chosen enemy.
        // Example: a chain starting on an HP stone targets the actor.
        return firstStone is Stone.Basic { Type: StoneType.Health or StoneType.Magic } or Stone.Elemental ? b.Turn.ActorId : _target;
    }

    /// <summary>Maps a known canonical rejection to concrete physical/tactical guidance.</summary>
    private static string ExplainRejectedAction(string? reason) => reason switch
    {
        "ChainLengthMustBe3To5" => "Wybierz od 3 do 5 kamieni.",
        "MixedOrConsumedStones" => "Połącz kamienie jednego rodzaju. Puste miejsca nie tworzą łańcucha.",
        "NonAdjacentChain" => "Każdy następny kamień musi sąsiadować z poprzednim bokiem.",
        "InvalidChainCells" => "Odłóż kamienie i wybierz każde pole tylko raz.",
        "InvalidStoneTarget" => "Ten rodzaj kamieni wspiera aktywną istotę. Wybierz łańcuch ponownie.",
        "InsufficientMagic" => "Brakuje MP. Kamienie MP odnowią magię aktywnej istoty.",
        "TargetKnockedOut" => "Ten przeciwnik jest pokonany. Wybierz żywy cel.",
        "StaleTurn" or "NotYourTurn" => "Tura już się zmieniła. Sprawdź znak ▶ przy aktywnej istocie.",
        "BattleFinished" => "Próba jest zakończona.",
        _ => "Wykonaj wskazany krok albo ponów zapis postępu.",
    };

    private void AnimateNewActions()
    {
        var flow = EosCreationSession.Flow;
        // Takes only the last four unseen actions, and sets the shown sequence past all of them.
        // Older unseen actions are therefore skipped for good.
        var actions = flow.PresentationActions.Where(e => e.Sequence > _shownSequence).TakeLast(4).ToArray();
        if (actions.Length == 0) return;
        _shownSequence = actions[^1].Sequence;
        // Any running replay is stopped first, so two replays never interleave.
        PresentationLifetime.Stop(ref _presentation);
        _presentation = CreateTween();
        // Each action gets an anticipation call, 35 percent of its slot, an impact call, then the
        // remaining 65 percent. Example: three actions at 0.30 seconds each finish in about 0.9
        // seconds before the final resync.
        double slotDuration = _reduceMotion ? .08 : .30;
        foreach (var action in actions)
        {
            PresentationLifetime.Callback(_presentation, () => PresentAction(action, false));
            PresentationLifetime.Interval(_presentation, slotDuration * .35);
            PresentationLifetime.Callback(_presentation, () => PresentAction(action, true));
            PresentationLifetime.Interval(_presentation, slotDuration * .65);
        }
        // The final resync shows the live battle state, because the replayed snapshots can lag
        // behind it.
        PresentationLifetime.Callback(_presentation, () => { if (!Leaving && IsInsideTree()) PresentCurrent(); });
    }

    private void PresentAction(BattlePresentationAction action, bool impact)
    {
        if (Leaving || !IsInsideTree()) return;
        SetMeta("presentation_sequence", action.Sequence);
        SetMeta("presentation_element", action.Element.ToString());
        SetMeta("presentation_side", action.Side.ToString());
        SetMeta("presentation_kind", action.Kind.ToString());
        SetMeta("presentation_phase", impact ? "impact" : "anticipation");
        // The anticipation phase shows the Before snapshots and the impact phase shows the After
        // snapshots. Snapshots for ids without a card are skipped.
        foreach (var snapshot in impact ? action.After : action.Before)
            if (_fighters.TryGetValue(snapshot.Id, out var fighter)) fighter.PresentSnapshot(snapshot);
        // Label text is the action kind followed by the element name in upper case.
        _actionLabel.Text = (action.Kind == BattleVisualActionKind.Attack ? "ATAK" : action.Kind == BattleVisualActionKind.Ability ? "MAGIA" : "ŁAŃCUCH") + " · " + CardStyle.ElementInfo(action.Element).Name.ToUpperInvariant();
        if (!impact)
        {
            if (_fighters.TryGetValue(action.ActorId, out var fighter)) fighter.Anticipate(action.Side == BattleSide.B);
            return;
        }

        var acting = _fighters.GetValueOrDefault(action.ActorId);
        var target = _fighters.GetValueOrDefault(action.TargetId);
        // Centres are converted to the effect layer's coordinates. A missing card falls back to
        // the layer's centre.
        Vector2 actingCenter = acting is not null ? acting.GetGlobalRect().GetCenter() - _effect.GlobalPosition : _effect.Size / 2;
        Vector2 targetCenter = target is not null ? target.GetGlobalRect().GetCenter() - _effect.GlobalPosition : _effect.Size / 2;
        if (acting is not null && target is not null) _effect.PlayFromPortraits(action.Element, acting, target, _reduceMotion, action.Sequence);
        else _effect.Play(action.Element, actingCenter, targetCenter, _reduceMotion, action.Sequence);
        foreach (var after in action.After)
        {
            var before = action.Before.First(snapshot => snapshot.Id == after.Id);
            // A health delta is the after value minus the before value. Example: 40 to 25 gives
            // -15, and the knockout flag is set when the after health is 0.
            int delta = after.Health - before.Health;
            if (delta != 0 && _fighters.TryGetValue(after.Id, out var fighter)) fighter.Impact(delta, after.Health == 0);
        }
        // A side A win triggers the bond reaction on every card, enemies included.
        if (action.Outcome == BattleOutcome.SideAWins) foreach (var fighter in _fighters.Values) fighter.BondReaction();
    }

    private void PresentCurrent()
    {
        var b = EosCreationSession.Flow.Battle;
        // Every card is redrawn from live data, with its turn marker set if it is acting and its
        // target marker set if it is the chosen enemy.
        foreach (var c in b.Combatants) _fighters[c.Id].Present(c, b.Turn.ActorId == c.Id, _target == c.Id);
        _actionLabel.Text = _chain.Count > 0 ? "✦ ŁAŃCUCH · " + _chain.Count : "✦  WIĘŹ W RUCHU";
    }
    /// <summary>
    /// This is the single place where the UI is derived from session state, after every command,
    /// selection and retry.
    /// </summary>
    private void Refresh()
    {
        var flow = EosCreationSession.Flow; var b = flow.Battle;
        // A knocked-out target moves to the first living enemy. If none is alive, the old target
        // is kept.
        if (b.GetCombatant(_target).IsKnockedOut) { var alive = b.SideB.Members.FirstOrDefault(member => !member.IsKnockedOut); if (alive is not null) _target = alive.Id; }
        SetMeta("tutorial_step", flow.Profile.TutorialStep.ToString());
        SetMeta("battle_outcome", b.Result.Outcome.ToString()); SetMeta("turn_number", b.Turn.Number); SetMeta("battle_actions", b.Actions); SetMeta("last_feedback", flow.LastFeedback);
        _instruction.Text = flow.CampaignBattleActive ? (Size.X < 720f ? "Przejście jest blisko. Walczcie razem." : "Przejście jest blisko. Wykorzystaj ataki, magię i kamienie swojej drużyny.") : (Size.X < 720f ? PortraitInstructions : Instructions)[flow.Profile.TutorialStep];
        // Next exists only in the tutorial Welcome step, and it is disabled while a save is
        // pending.
        _next.Visible = !flow.CampaignBattleActive && flow.Profile.TutorialStep == TutorialStep.Welcome; _next.Disabled = flow.CheckpointPending;
        _attacks.Visible = _match.Visible = !_next.Visible; _clear.Visible = _chain.Count > 0;
        _turn.Text = b.Result.Outcome != BattleOutcome.InProgress
            ? (b.Result.Outcome == BattleOutcome.SideAWins ? "OSTATNI CIOS · DROGA OTWARTA" : "PRÓBA ZAKOŃCZONA · WIĘŹ POZOSTAJE")
            : $"TURA {b.Turn.Number} · {(b.Turn.Side == BattleSide.A ? "GRACZ" : "BOT")}";
        _turn.TooltipText = "Aktywna istota · " + b.GetCombatant(b.Turn.ActorId).Definition.DisplayName;
        PresentCurrent();
        for (var i=0;i<_stones.Count;i++)
        {
            var cell = b.Board.Cells[i]; var chainIndex = _chain.IndexOf(i);
            // Kinds are mapped as follows: an attack basic stone is ATK, a health basic stone is
            // HP, any other basic stone is MP, an elemental stone is ETER, and anything else,
            // including an empty cell, is the dot.
            var kind = cell is Stone.Basic { Type: StoneType.Attack } ? "ATK" : cell is Stone.Basic { Type: StoneType.Health } ? "HP" : cell is Stone.Basic ? "MP" : cell is Stone.Elemental ? "ETER" : "·";
            // Selected stones show their 1-based position in the chain above the kind.
            _stones[i].Text = chainIndex >= 0 ? (chainIndex + 1) + "\n" + kind : kind;
            var style = _stoneStyles[kind];
            _stones[i].AddThemeStyleboxOverride("normal", chainIndex >= 0 ? style.Active : style.Normal);
            _stones[i].AddThemeStyleboxOverride("hover", chainIndex >= 0 ? style.Active : style.Hover);
            _stones[i].AddThemeStyleboxOverride("pressed", style.Active);
            _stones[i].AddThemeStyleboxOverride("hover_pressed", style.Active);
            _stones[i].AddThemeStyleboxOverride("disabled", style.Normal);
            _stones[i].AddThemeStyleboxOverride("focus", style.Active);
            // Stones are disabled on empty cells and in any step whose command flags exclude
            // stones.
            _stones[i].Disabled = cell is null || !flow.Commands.HasFlag(TutorialCommands.Stones);
            _stones[i].SetMeta("chain_order", chainIndex + 1);
            _stones[i].SetMeta("stone_kind", kind);
            _stoneEngravings[i].Present(kind, style.Normal.BorderColor, chainIndex >= 0);
        }
        _chainLabel.Text = _chain.Count == 0 ? "K A M I E N I E   W I Ę Z I" : "ŁAŃCUCH " + _chain.Count + "  ·  " + string.Join(" → ", _chain.Select(index => index + 1));
        SetMeta("chain_length", _chain.Count);
        // The target label and meta use the same rule as the match command, so the label shows
        // where a chain would land.
        string target = ChainTarget(); _targetLabel.Text = (_chain.Count > 0 ? "KAMIENIE → " : "CEL · ") + b.GetCombatant(target).Definition.DisplayName; SetMeta("chain_target", target);
        bool playerTurn = b.Turn.Side == BattleSide.A;
        _attack.Disabled = !playerTurn || !flow.Commands.HasFlag(TutorialCommands.Attack);
        // Example: an ability that costs 3 while the actor has 2 magic leaves the button disabled.
        // The attack and ability buttons are also disabled on the opponent's turn.
        _ability.Disabled = !playerTurn || !flow.Commands.HasFlag(TutorialCommands.Ability) || flow.CurrentAbility is null || b.GetCombatant(b.Turn.ActorId).Magic < flow.CurrentAbility.Ability.MagicCost;
        _ability.Text = "MAGIA";
        _abilityCost.Text = (flow.CurrentAbility?.Ability.MagicCost.ToString() ?? "—") + " MP";
        _ability.TooltipText = flow.CurrentAbility?.DisplayName + " → " + (b.Combatants.FirstOrDefault(combatant => combatant.Id == flow.DefaultAbilityTarget)?.Definition.DisplayName ?? "—");
        // Match needs only a non-empty chain here. The session validates length and adjacency, and
        // ExplainRejectedAction explains any rejection.
        _match.Disabled = !playerTurn || !flow.Commands.HasFlag(TutorialCommands.Stones) || _chain.Count == 0;
        _match.Text = _chain.Count == 0 ? "POŁĄCZ" : "POŁĄCZ · " + _chain.Count;
        var active = b.GetCombatant(b.Turn.ActorId);
        _active.Text = active.Definition.DisplayName + $" · {active.Health} HP / {active.Magic} MP";
        _active.TooltipText = _active.Text;
        _save.Visible = flow.CheckpointPending;
        // A pending checkpoint overrides whatever status the last command wrote.
        if (flow.CheckpointPending) Status.Text = "Nie zapisano postępu: " + flow.LastSave?.Message + " · Ponów zapis.";
        Status.TooltipText = Status.Text;
        _targetLabel.TooltipText = _targetLabel.Text;
        Body.GetNode<Label>("CombatLog").Text = string.Join("\n", flow.Log.TakeLast(4));
        // Once the battle is over and saved, exactly one transition is scheduled. The flag is set
        // first so later Refresh calls skip this block.
        if (b.Result.Outcome != BattleOutcome.InProgress && !flow.CheckpointPending && !_victoryScheduled)
        {
            _victoryScheduled = true; SetMeta("victory_pause", true);
            _victory = CreateTween();
            // The pause lasts 0.82 seconds, or 0.3 with reduced motion, before the result scene
            // loads, if the scene is still in the tree.
            PresentationLifetime.Interval(_victory, _reduceMotion ? .3 : .82);
            PresentationLifetime.Callback(_victory, () => { if (!Leaving && IsInsideTree()) Go("res://scenes/ui/BattleResult.tscn"); });
        }
    }
    /// <summary>
    /// Input goes to the gesture controller before base handling.
    /// </summary>
    public override void _Input(InputEvent input) { CardGestureController.ObserveInput(input); base._Input(input); }

    public override void _ExitTree()
    {
        // Both tweens are stopped, so their callbacks cannot fire after the scene has left the
        // tree.
        PresentationLifetime.Stop(ref _presentation); PresentationLifetime.Stop(ref _victory);
        // The overrides are removed from every stone before the shared style objects are disposed.
        // Stones of the same kind reference the same StyleBoxFlat instances.
        foreach (var stone in _stones) foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) stone.RemoveThemeStyleboxOverride(state);
        foreach (var styles in _stoneStyles.Values) { styles.Normal.Dispose(); styles.Hover.Dispose(); styles.Active.Dispose(); }
        _stoneStyles.Clear();
    }
}
