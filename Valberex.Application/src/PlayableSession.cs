/*
 * Drives one player's playable flow over a shared GameSession profile: starter draft, the tutorial
 * battle, campaign and exploration battles, and completion of non-battle campaign nodes. Most
 * state changes build a new PlayerProfile, save it through ISaveGameService, and replace the
 * session profile only after the save succeeds. Tutorial steps go through the onboarding service
 * instead. A player action flows through Execute, then ExecutePresented, which runs the engine and
 * records a presentation snapshot, then queues any tutorial signal. RetryCheckpoint then flushes
 * queued signals in order, plays side B's turns and saves a campaign victory checkpoint.
 * Destination and Commands are derived from the profile and the live battle.
 */
using System.Collections.ObjectModel;
using Valberex.Domain;

namespace Valberex.Application;

public sealed class PlayableSession
{
    private readonly ISaveGameService _save;
    private readonly OnboardingService _onboarding;
    /// <summary>
    /// Tutorial opponent definition ids. The constructor requires one to four distinct ids, all
    /// present in the creature catalog.
    /// </summary>
    private readonly Guid[] _opponents;
    /// <summary>
    /// True when the caller supplied opponents. StartBattle then clears the opponent identity and
    /// bot AI, so side B is played by SimpleBattleAi alone.
    /// </summary>
    private readonly bool _customOpponents;
    /// <summary>
    /// Created once over _presentationActions, so callers see later additions and removals without
    /// re-reading the property.
    /// </summary>
    private readonly ReadOnlyCollection<BattlePresentationAction> _presentationView;
    /// <summary>
    /// Incremented before each presentation action is added, so the first action gets 1. It is not
    /// reset when the list is cleared, so numbers keep rising across battles in one session.
    /// </summary>
    private long _presentationSequence;
    /// <summary>
    /// Null when no battle is running. Set by StartBattle and StartCampaignBattleCore, and cleared
    /// after a saved campaign completion or a return after defeat.
    /// </summary>
    private CombatEngine? _engine;
    private SimpleBattleAi? _ai;
    /// <summary>
    /// When set, this takes priority over _ai for side B turns in RetryCheckpoint.
    /// </summary>
    private BotBattleAdapter? _botAi;
    /// <summary>
    /// Starter ids in the order they were picked. ToggleStarter removes an id picked a second time,
    /// so duplicates cannot appear.
    /// </summary>
    private readonly List<Guid> _draft = [];
    private readonly List<string> _log = [];
    /// <summary>
    /// FIFO of tutorial signals not yet persisted. The head is dequeued only after AdvanceTutorial
    /// succeeds, so a failed save leaves it for the next RetryCheckpoint. A non-empty queue makes
    /// CheckpointPending true.
    /// </summary>
    private readonly Queue<(TutorialStep Expected, TutorialEvent Signal)> _pending = [];
    private readonly List<BattlePresentationAction> _presentationActions = [];
    /// <summary>
    /// Campaign node whose battle lives in this session. It is null during the tutorial and after a
    /// restart.
    /// </summary>
    private string? _campaignNodeId;
    /// <summary>
    /// Only CompleteCampaignNode takes this lock.
    /// </summary>
    private readonly object _campaignCompletionGate = new();
    /// <summary>
    /// Discovery id granted on the first completion of node "earth-2" if the profile has not yet
    /// discovered it.
    /// </summary>
    public const string EarthTwoDiscovery = "piskorz_popiolow";

    public ContentCatalog Content { get; }
    public GameSession ProfileSession { get; }
    public PlayerProfile Profile => ProfileSession.Current;
    public StarterSelectionRules StarterRules { get; }
    public StarterPool Pool { get; }
    public BattleState? Battle => _engine?.State;
    public BotRoster Roster { get; }
    public EarthExplorationService Exploration { get; }
    public BotIdentity? OpponentIdentity { get; private set; }
    public BotEncounterVariant? OpponentEncounter { get; private set; }
    public IReadOnlyList<BattlePresentationAction> PresentationActions => _presentationView;
    /// <summary>
    /// After a reload _campaignNodeId is null, but the saved pending node still identifies the
    /// battle, so CompleteCampaignBattle can find it.
    /// </summary>
    public string? ActiveCampaignNodeId => _campaignNodeId ?? Profile.Journey.PendingCampaignBattleNodeId;
    /// <summary>
    /// Uses the Eos primary bond if set. Otherwise it uses the definition of the first owned card
    /// whose card id is a starter. Null when neither exists, and RecordVictory then leaves the
    /// journey unchanged.
    /// </summary>
    public Guid? PrimaryBondDefinitionId => Profile.Eos.PrimaryBondDefinitionId
        ?? Profile.Cards.FirstOrDefault(c => Profile.StarterCardIds.Contains(c.Card.Id))?.DefinitionId;
    public string BondMemoryText
    {
        get
        {
            // Empty text when no first victory is stored or its definition is missing from the
            // catalog.
            var memory = Profile.Journey.FirstVictory;
            return memory is not null && Content.Creatures.TryGetValue(memory.DefinitionId, out var definition)
                ? $"{definition.DisplayName} pamięta pierwsze zwycięstwo u twojego boku."
                : "";
        }
    }
    public IReadOnlyList<Guid> StarterDraft => _draft.AsReadOnly();
    public IReadOnlyList<string> Log => _log.AsReadOnly();
    public string LastFeedback { get; private set; } = "";
    public SaveWriteResult? LastSave { get; private set; }
    /// <summary>
    /// True while tutorial signals are queued. It is also true when a campaign battle won in this
    /// session has no saved victory checkpoint and the last save did not succeed or never happened.
    /// StartBattle, Signal and OpenWorldMap refuse to run in that state.
    /// </summary>
    public bool CheckpointPending =>
        _pending.Count > 0 ||
        (_campaignNodeId is not null && Battle?.Result.Outcome == BattleOutcome.SideAWins && VictoryCheckpoint is null &&
         LastSave?.Success != true);
    /// <summary>
    /// Requires exactly the rule count; fewer or more picks both fail.
    /// </summary>
    public bool CanConfirmStarters => _draft.Count == StarterRules.RequiredCards;
    /// <summary>
    /// Checks run in priority order. Example: a profile with both a pending card reveal and a
    /// pending victory goes to RewardReveal first. The world map or exploration is only reachable
    /// once the tutorial state allows it.
    /// </summary>
    public PlayableDestination Destination => Profile.PendingCardReveal is not null ? PlayableDestination.RewardReveal :
        Profile.Journey.PendingVictory is not null ? PlayableDestination.VictoryResult :
        CampaignBattleActive || Profile.Journey.PendingCampaignBattleNodeId is not null ? PlayableDestination.CampaignBattle :
        Profile.StarterCardIds.Count == 0 ? PlayableDestination.StarterSelection :
        new TutorialState(Profile.TutorialStep).CanOpenWorldMap ? Profile.Exploration.InZone ? PlayableDestination.Exploration : PlayableDestination.WorldMap :
        PlayableDestination.TutorialBattle;

    public TutorialCommands Commands
    {
        get
        {
            // With no battle the outcome is null, so this guard passes and the tutorial step
            // decides. After a battle ends, nothing is offered unless a checkpoint is still
            // pending.
            if (!CheckpointPending && Battle?.Result.Outcome is not (null or BattleOutcome.InProgress)) return TutorialCommands.None;
            // Campaign battles allow every command regardless of the tutorial step.
            if (CampaignBattleActive) return TutorialCommands.Attack | TutorialCommands.Ability | TutorialCommands.Stones;
            return Profile.TutorialStep switch
            {
                TutorialStep.BasicAttack => TutorialCommands.Attack,
                TutorialStep.MatchStones => TutorialCommands.Stones,
                TutorialStep.UseAbility => TutorialCommands.Ability,
                TutorialStep.WinBattle => TutorialCommands.Attack | TutorialCommands.Ability | TutorialCommands.Stones,
                _ => TutorialCommands.None
            };
        }
    }

    public PlayableSession(
        ContentCatalog content, GameSession session, ISaveGameService save,
        StarterSelectionRules? rules = null, IEnumerable<Guid>? opponents = null)
    {
        // Roster is created before the pending-node check below, because CampaignOpponent reads
        // Roster.
        Content = content; ProfileSession = session; _save = save; Exploration = new(session, save);
        _presentationView = _presentationActions.AsReadOnly();
        _customOpponents = opponents is not null; Roster = BotRoster.Create(content);
        var pendingNode = Profile.Journey.PendingCampaignBattleNodeId;
        // After a reload with an unfinished campaign battle, this restores the opponent identity
        // and bot AI before any battle exists.
        if (pendingNode is not null) SetOpponent(CampaignOpponent(pendingNode));
        StarterRules = rules ?? new(3);
        // The pool holds every catalog creature, ordered by Guid comparison.
        Pool = new(content, content.Creatures.Keys.OrderBy(id => id));
        _onboarding = new(content, Pool, StarterRules, session, save);
        _opponents = (opponents ?? Roster.Tutorial.TeamDefinitionIds).ToArray();
        // Invalid opponents throw ArgumentException after the other members are already assigned.
        if (_opponents.Length is < 1 or > 4 || _opponents.Distinct().Count() != _opponents.Length ||
            _opponents.Any(id => !content.Creatures.ContainsKey(id)))
            throw new ArgumentException("Invalid tutorial encounter.");
    }

    /// <summary>
    /// Fails once starters are confirmed or for ids outside the pool. Removing a pick always
    /// succeeds, even at the cap. Example with 3 required: after A, B, C, adding D fails; toggling
    /// B removes it, and then D is accepted.
    /// </summary>
    public bool ToggleStarter(Guid id)
    {
        if (Profile.StarterCardIds.Count > 0 || !Pool.DefinitionIds.Contains(id)) return false;
        if (_draft.Remove(id)) return true;
        if (_draft.Count >= StarterRules.RequiredCards) return false;
        _draft.Add(id); return true;
    }

    public OnboardingResult ConfirmStarters()
    {
        // Guid.NewGuid is passed as a factory, so the onboarding service creates fresh card ids.
        var result = _onboarding.SelectStarters(_draft, Guid.NewGuid);
        // The onboarding result is mirrored into LastSave, with its error text as the message.
        LastSave = result.Success ? new SaveWriteResult(true, result.Error) : new(false, result.Error);
        return result;
    }

    /// <summary>
    /// Only valid at the TutorialBattle destination with nothing pending. Without retry an existing
    /// engine is kept, so repeated calls are harmless. Retry replaces the battle only once it has
    /// ended.
    /// </summary>
    public void StartBattle(bool retry = false)
    {
        if (Destination != PlayableDestination.TutorialBattle || CheckpointPending)
            throw new InvalidOperationException("Battle unavailable at this checkpoint.");
        if (_engine is not null && !retry) return;
        if (retry && Battle?.Result.Outcome == BattleOutcome.InProgress) throw new InvalidOperationException("Cannot retry an active battle.");
        _engine = _onboarding.CreateTutorialBattle(opponents: _opponents, board: CreateBattleBoard());
        // A fixed seed makes the tutorial AI's choices repeat from run to run.
        _ai = new(Content, new SeededRandom(4242));
        // The default tutorial team gets the roster's identity and bot AI; custom opponents get
        // neither.
        SetOpponent(_customOpponents ? null : Roster.Tutorial);
        _presentationActions.Clear();
        _log.Clear();
        AddLog("Nowa walka treningowa. Zapis zachowuje krok nauki; walka po wczytaniu zaczyna się od nowa.");
    }

    private static StoneBoard CreateBattleBoard()
    {
        Stone[] opening =
        {
            new Stone.Basic(StoneType.Attack), new Stone.Basic(StoneType.Health), new Stone.Basic(StoneType.Magic),
            new Stone.Elemental(Element.Ether), new Stone.Basic(StoneType.Attack)
        };
        // Five stone kinds, each repeated five times in a row, give 25 stones. Each repeat reuses
        // the same Stone instance.
        return new StoneBoard(5, opening.Length, opening.SelectMany(stone => Enumerable.Repeat(stone, 5)));
    }

    public OnboardingResult StartCampaignBattle(string nodeId, bool retry = false) =>
        StartCampaignBattleCore(nodeId, retry, null);

    /// <summary>
    /// Checks run before any change. The profile with the pending battle, and optional exploration
    /// encounter, is saved before the engine is installed. A failed save therefore leaves this
    /// session's battle state untouched. ArgumentException and InvalidOperationException from the
    /// calls become failed results carrying their message.
    /// </summary>
    private OnboardingResult StartCampaignBattleCore(string nodeId, bool retry, ExplorationPose? explorationPose)
    {
        try
        {
            if (Profile.TutorialStep != TutorialStep.Complete) return new(false, "Najpierw ukończ tutorial.");
            var node = CampaignCatalog.GetNode(nodeId);
            if (node.Type is not (CampaignNodeType.Battle or CampaignNodeType.Boss))
                return new(false, "Ten etap nie jest walką.");
            if (Profile.Campaign.GetState(nodeId) != CampaignNodeState.Unlocked)
                return new(false, "Ten etap kampanii jest zablokowany.");
            // Switching to another node is blocked only while the current battle is still in
            // progress.
            if (_campaignNodeId is not null && _campaignNodeId != nodeId && Battle?.Result.Outcome == BattleOutcome.InProgress)
                return new(false, "Najpierw zakończ bieżącą walkę.");
            // Without retry the same node's live or won battle is kept, as StartBattle keeps its own.
            if (!retry && _campaignNodeId == nodeId && Battle?.Result.Outcome is BattleOutcome.SideAWins or BattleOutcome.InProgress) return new(true, "");
            if (retry && Battle?.Result.Outcome == BattleOutcome.InProgress)
                return new(false, "Nie można ponowić aktywnej walki.");
            if (Profile.PendingCardReveal is not null) return new(false, "Najpierw obejrzyj odkrytą kartę.");
            if (Profile.Journey.PendingVictory is not null) return new(false, "Najpierw odbierz wynik zwycięstwa.");
            var encounter = CampaignOpponent(nodeId);
            // Without a roster encounter the team is the first two distinct catalog creatures,
            // with Earth creatures listed ahead of the rest.
            var opponents = encounter?.TeamDefinitionIds ?? Content.Creatures.Values
                .Where(c => c.Element == Element.Earth).Concat(Content.Creatures.Values).Select(c => c.Id)
                .Distinct().Take(2).ToArray();
            // Only possible when the catalog has no creatures.
            if (opponents.Count == 0) return new(false, "Brak przeciwnika dla spotkania.");
            var engine = _onboarding.CreateTutorialBattle(
                opponents: opponents,
                board: CreateBattleBoard());
            // A pose comes only from StartExplorationEncounter, which also records the encounter
            // as begun.
            var exploration = explorationPose is null ? Profile.Exploration : Profile.Exploration.BeginEncounter(nodeId, explorationPose);
            var payload = new PlayerProfile(
                Profile.Eos, Profile.Campaign, Profile.Wallet, Profile.Cards, Profile.Settings, Profile.StarterCardIds,
                Profile.TutorialStep, Profile.DiscoveredCardIds, Profile.PendingCardReveal, Profile.Journey.WithPendingBattle(nodeId), exploration);
            LastSave = _save.Save(payload);
            if (!LastSave.Success) return new(false, LastSave.Message);
            ProfileSession.Replace(payload);
            _engine = engine; _campaignNodeId = nodeId;
            // Each node gets its own reproducible AI seed, offset from the tutorial seed by the
            // node's order.
            _ai = new(Content, new SeededRandom((uint)(4242 + node.Order)));
            SetOpponent(encounter);
            _presentationActions.Clear();
            _log.Clear(); LastFeedback = ""; AddLog($"Kampania · {node.DisplayName}. Walka rozpoczęta.");
            return new(true, "");
        }
        catch (ArgumentException ex) { return new(false, ex.Message); }
        catch (InvalidOperationException ex) { return new(false, ex.Message); }
    }

    public OnboardingResult ResumePendingCampaignBattle()
    {
        var id = Profile.Journey.PendingCampaignBattleNodeId;
        // Starts without retry. Since engines are not saved, a reloaded battle begins anew.
        return id is null ? new(false, "Brak przerwanego spotkania.") : StartCampaignBattle(id);
    }

    public BotEncounterVariant? CampaignOpponent(string nodeId) =>
        nodeId is "earth-2" or "earth-3" ? Roster.ForCampaignNode(nodeId) : null;
    /// <summary>
    /// A saved but unacknowledged victory also counts as an active campaign battle.
    /// </summary>
    public bool CampaignBattleActive => _campaignNodeId is not null || Profile.Journey.PendingVictory is not null;
    public BattleVictoryCheckpoint? VictoryCheckpoint => Profile.Journey.PendingVictory;
    /// <summary>
    /// Passing null clears the identity and bot AI, so RetryCheckpoint falls back to _ai.
    /// </summary>
    private void SetOpponent(BotEncounterVariant? encounter)
    {
        OpponentEncounter = encounter;
        OpponentIdentity = encounter is null ? null : Roster.FindIdentity(encounter.IdentityId);
        _botAi = encounter is null ? null : new(Content, encounter.Difficulty, encounter.Seed);
    }

    public OnboardingResult CompleteCampaignBattle()
    {
        if (ActiveCampaignNodeId is null) return new(false, "Brak aktywnego spotkania kampanii.");
        // Accepts either a saved victory checkpoint, such as after a reload, or a won battle live
        // in this session.
        if (VictoryCheckpoint is null && (Battle is not { Result.Outcome: BattleOutcome.SideAWins }))
            return new(false, "Etap można ukończyć dopiero po zwycięstwie.");
        var nodeId = ActiveCampaignNodeId!;
        var profile = Profile;
        var progress = CampaignProgress.Restore(profile.Campaign.CompletedNodeIds);
        // Returns whether the node was newly completed. The discovery below is granted only on
        // that first completion.
        var firstCompletion = progress.CompleteNode(nodeId);
        var discoveries = profile.DiscoveredCardIds.ToList();
        var pendingReveal = profile.PendingCardReveal;
        if (firstCompletion && nodeId == "earth-2" && !discoveries.Contains(EarthTwoDiscovery))
        {
            discoveries.Add(EarthTwoDiscovery);
            pendingReveal = EarthTwoDiscovery;
        }
        var payload = new PlayerProfile(
            profile.Eos, progress, profile.Wallet, profile.Cards, profile.Settings, profile.StarterCardIds, profile.TutorialStep,
            discoveries, pendingReveal, RecordVictory(profile.Journey).WithPendingBattle(null),
            profile.Exploration.PendingEncounterId == nodeId ? profile.Exploration.CompleteEncounter(nodeId) : profile.Exploration);
        LastSave = _save.Save(payload);
        var result = new OnboardingResult(LastSave.Success, LastSave.Message);
        if (result.Success) ProfileSession.Replace(payload);
        // On a failed save the session keeps its battle and profile, so the call can be repeated.
        if (!result.Success) return result;
        // In-memory battle state is dropped only after the completed profile is saved.
        _campaignNodeId = null; _engine = null; _ai = null; _botAi = null; OpponentEncounter = null; OpponentIdentity = null; _log.Clear(); LastFeedback = "";
        return result;
    }

    public OnboardingResult AcknowledgeCardReveal()
    {
        var profile = Profile;
        // Nothing to acknowledge counts as success without a save.
        if (profile.PendingCardReveal is null) return new(true, "");
        var payload = new PlayerProfile(
            profile.Eos, profile.Campaign, profile.Wallet, profile.Cards, profile.Settings, profile.StarterCardIds,
            profile.TutorialStep, profile.DiscoveredCardIds, null, profile.Journey, profile.Exploration);
        LastSave = _save.Save(payload);
        if (!LastSave.Success) return new(false, LastSave.Message);
        ProfileSession.Replace(payload); return new(true, "");
    }

    public OnboardingResult Welcome() => Signal(TutorialStep.Welcome, TutorialEvent.WelcomeAcknowledged);

    public OnboardingResult SelectActor(string id)
    {
        // The _engine check comes first, so Battle is known non-null before it is dereferenced.
        if (_engine is null || Battle!.Turn.ActorId != id || Battle.Turn.Side != BattleSide.A)
            return new(false, "Wybierz aktywną istotę swojej drużyny.");
        return Signal(TutorialStep.SelectCard, TutorialEvent.CardSelected);
    }

    /// <summary>
    /// Refuses when anything is pending, when no battle is in progress, or when the profile is not
    /// on the expected step. Otherwise it queues the signal and flushes it through RetryCheckpoint,
    /// which also plays any side B turns.
    /// </summary>
    private OnboardingResult Signal(TutorialStep expected, TutorialEvent signal)
    {
        if (CheckpointPending || Battle is null || Battle.Result.Outcome != BattleOutcome.InProgress ||
            Profile.TutorialStep != expected) return new(false, "Nieaktualny krok tutoriala.");
        _pending.Enqueue((expected, signal));
        return RetryCheckpoint();
    }

    /// <summary>
    /// Takes the first ability listed on the current actor's definition. Null when there is no
    /// battle or the actor lists none.
    /// </summary>
    public AbilityDefinition? CurrentAbility => Battle is null ? null :
        Battle.GetCombatant(Battle.Turn.ActorId).Definition.AbilityIds
            .Select(id => Content.Abilities[id]).FirstOrDefault();

    public string DefaultAbilityTarget
    {
        get
        {
            if (Battle is null || CurrentAbility is null) return "";
            // Enemy abilities aim at the first side B member still standing, or empty text if all
            // are down. Other target types aim at the actor itself.
            return CurrentAbility.TargetType switch
            {
                AbilityTargetType.Enemy => Battle.SideB.Members.FirstOrDefault(c => !c.IsKnockedOut)?.Id ?? "",
                _ => Battle.Turn.ActorId
            };
        }
    }
    public ActionResult Attack(string target) =>
        Execute(TutorialCommands.Attack, t => new BasicAttackAction(t.Number, t.ActorId, target), TutorialEvent.BasicAttackPerformed);
    public ActionResult UseAbility(string target) =>
        Execute(TutorialCommands.Ability, t => new UseAbilityAction(t.Number, t.ActorId, target, CurrentAbility?.Id ?? Guid.Empty), TutorialEvent.AbilityUsed);
    public ActionResult MatchStones(IEnumerable<int> indices, string target) =>
        Execute(TutorialCommands.Stones, t => new StoneChainAction(t.Number, t.ActorId, target, new(indices)), TutorialEvent.StonesMatched);

    private ActionResult Execute(TutorialCommands command, Func<TurnState, BattleAction> action, TutorialEvent signal)
    {
        // Actions are refused unless a battle exists, the command is currently allowed, and it is
        // side A's turn.
        if (_engine is null || !Commands.HasFlag(command) || Battle!.Turn.Side != BattleSide.A)
            return new(false, "Wykonaj bieżący krok lub ponów zapis.", Battle?.Turn.Number ?? 0, Array.Empty<DamageResult>());
        // Resources are captured before the action so the feedback can show deltas. Example: HP
        // 30→24 and MP 10→7 give "HP -6, MP -3". The "+0;-0" format always prints a sign, and
        // unchanged values are skipped.
        var before = Battle.Combatants.ToDictionary(c => c.Id, c => (c.Health, c.Magic, Charge: c.ElementCharges.Values.Sum()));
        // The step is read before executing, because the queued signal must name the step the
        // action was taken in.
        var step = Profile.TutorialStep;
        var result = ExecutePresented(action(Battle.Turn));
        if (!result.Accepted) { AddLog($"Odrzucono: {result.Error}"); return result; }
        LastFeedback = string.Join(" · ", Battle.Combatants.Select(c =>
        {
            var old = before[c.Id]; var changes = new List<string>();
            if (c.Health != old.Health) changes.Add($"HP {c.Health - old.Health:+0;-0}");
            if (c.Magic != old.Magic) changes.Add($"MP {c.Magic - old.Magic:+0;-0}");
            var charge = c.ElementCharges.Values.Sum() - old.Charge;
            if (charge != 0) changes.Add($"ładunek {charge:+0;-0}");
            return changes.Count == 0 ? "" : $"{c.Definition.DisplayName}: {string.Join(", ", changes)}";
        }).Where(text => text.Length > 0));
        if (LastFeedback.Length == 0) LastFeedback = "Akcja przyjęta · brak zmiany zasobów.";
        LogAction("Gracz", result, command.ToString()); AddLog(LastFeedback);
        // Only the BasicAttack, MatchStones and UseAbility steps move forward on a player action; in other
        // steps the action is accepted without advancing the tutorial.
        if (step is TutorialStep.BasicAttack or TutorialStep.MatchStones or TutorialStep.UseAbility)
            _pending.Enqueue((step, signal));
        // RetryCheckpoint's result is not returned. A failed save shows through LastSave and
        // CheckpointPending instead.
        RetryCheckpoint(); return result;
    }

    public OnboardingResult RetryCheckpoint()
    {
        // Signals are flushed in order. The first failure returns with that entry still queued, so
        // later signals never jump ahead of it.
        while (_pending.TryPeek(out var entry))
        {
            var result = _onboarding.AdvanceTutorial(entry.Expected, entry.Signal,
                entry.Signal == TutorialEvent.BattleWon ? RecordVictory(Profile.Journey) : null);
            LastSave = result.Success ? new SaveWriteResult(true, result.Error) : new(false, result.Error);
            if (!result.Success) return result;
            _pending.Dequeue();
        }
        if (_engine is null) return new(true, "");
        // Plays side B until the turn returns to side A or the battle ends.
        while (Battle!.Result.Outcome == BattleOutcome.InProgress && Battle.Turn.Side == BattleSide.B)
        {
            var action = _botAi?.ChooseAction(_engine) ?? _ai!.ChooseAction(_engine);
            var result = ExecutePresented(action);
            // A rejected AI action aborts the battle and breaks out, so the loop cannot repeat the
            // same rejected choice forever.
            if (!result.Accepted) { _engine.Abort("AI action rejected: " + result.Error); break; }
            LogAction("Strażnik", result, action is UseAbilityAction ? "Ability" : "Attack");
        }
        // The victory signal is queued only while the profile sits on the WinBattle tutorial step,
        // and the recursive call saves it through the same queue as every other signal.
        if (Battle.Result.Outcome == BattleOutcome.SideAWins && Profile.TutorialStep == TutorialStep.WinBattle)
        {
            _pending.Enqueue((TutorialStep.WinBattle, TutorialEvent.BattleWon));
            return RetryCheckpoint();
        }
        // A non-null VictoryCheckpoint afterwards stops later calls from saving the victory again.
        if (_campaignNodeId is not null && Battle.Result.Outcome == BattleOutcome.SideAWins && VictoryCheckpoint is null)
        {
            var battle = Battle;
            // Survivors are side A members still standing, with their remaining health.
            var survivors = battle.SideA.Members.Where(c => !c.IsKnockedOut)
                .Select(c => new VictorySurvivor(c.Definition.Id, c.Health)).ToArray();
            var checkpoint = new BattleVictoryCheckpoint(
                _campaignNodeId, battle.Result.Turns, battle.TotalDamage, battle.AbilityUses,
                Array.AsReadOnly(survivors));
            var updated = Profile.WithJourney(Profile.Journey.WithVictory(checkpoint));
            LastSave = _save.Save(updated);
            // After a failed save CheckpointPending stays true, and calling RetryCheckpoint again
            // repeats this save.
            if (!LastSave.Success) return new(false, LastSave.Message);
            ProfileSession.Replace(updated);
        }
        return new(true, "");
    }

    private JourneyState RecordVictory(JourneyState journey)
    {
        var bondId = PrimaryBondDefinitionId;
        if (bondId is null) return journey;
        // The encounter id falls back in order: roster encounter id, then campaign node, then
        // "first-battle". Example: a tutorial with custom opponents records "first-battle".
        var encounterId = OpponentEncounter?.Id ?? _campaignNodeId ?? "first-battle";
        return journey.RecordVictory(bondId.Value, encounterId, OpponentIdentity?.Id, true);
    }

    private ActionResult ExecutePresented(BattleAction action)
    {
        var state = Battle!;
        // The actor is read before executing, because the engine may move the turn on to someone
        // else.
        var actor = state.GetCombatant(state.Turn.ActorId);
        var before = CaptureResources(state);
        var result = _engine!.Execute(action);
        if (!result.Accepted) return result;
        // Uses the ability's element when the action is a known ability. Otherwise it uses the
        // actor's own element.
        var element = action is UseAbilityAction ability && Content.Abilities.TryGetValue(ability.AbilityId, out var definition)
            ? definition.Ability.Element : actor.Definition.Element;
        var visual = action switch
        {
            StoneChainAction => BattleVisualActionKind.CreatureAttack,
            UseAbilityAction => BattleVisualActionKind.Ability,
            _ => BattleVisualActionKind.Attack
        };
        _presentationActions.Add(new(++_presentationSequence, actor.Side, actor.Id, action.TargetId, element,
            visual, result.Turn, Array.AsReadOnly(result.Damage.ToArray()), result.Ability, before,
            CaptureResources(state), state.Result.Outcome));
        // Only the newest 24 actions are kept, and the oldest is dropped first.
        if (_presentationActions.Count > 24) _presentationActions.RemoveAt(0);
        return result;
    }

    /// <summary>
    /// Statuses and charges are copied into new arrays and dictionaries, so a snapshot stays fixed
    /// as the battle goes on.
    /// </summary>
    private static IReadOnlyList<BattleCombatantSnapshot> CaptureResources(BattleState state) =>
        Array.AsReadOnly(state.Combatants.Select(c => new BattleCombatantSnapshot(
            c.Id, c.Definition.Id, c.Health, c.Magic, c.Definition.BaseStats.MaxHealth,
            c.Definition.BaseStats.MaxMagic, Array.AsReadOnly(c.Statuses.ToArray()),
            new System.Collections.ObjectModel.ReadOnlyDictionary<Element, int>(
                c.ElementCharges.ToDictionary(p => p.Key, p => p.Value)))).ToArray());

    private void LogAction(string source, ActionResult result, string action)
    {
        var damage = string.Concat(result.Damage.Select(d => $" | {d.TargetId}: −{d.Amount} HP"));
        var ability = result.Ability is null ? "" : $" | magia −{result.Ability.MagicSpent}, leczenie +{result.Ability.Healing}, status: {result.Ability.StatusApplied}";
        AddLog($"Tura {result.Turn} · {source} · {action}{damage}{ability}");
    }
    /// <summary>
    /// Keeps at most 60 entries, removing the oldest first.
    /// </summary>
    private void AddLog(string text) { _log.Add(text); if (_log.Count > 60) _log.RemoveAt(0); }

    public OnboardingResult OpenWorldMap()
    {
        if (CheckpointPending) return new(false, "Najpierw zapisz wynik walki.");
        // Once the tutorial is complete, opening the map succeeds without a save.
        if (Profile.TutorialStep == TutorialStep.Complete) return new(true, "");
        var result = _onboarding.AdvanceTutorial(TutorialStep.OpenWorldMap, TutorialEvent.WorldMapOpened);
        LastSave = result.Success ? new SaveWriteResult(true, result.Error) : new(false, result.Error);
        return result;
    }

    public OnboardingResult StartExplorationEncounter(string nodeId, ExplorationPose pose)
    {
        // Needs the player in the zone, with no encounter or pending battle, and a node from the
        // exploration catalog's encounter ids.
        if (!Profile.Exploration.InZone || Profile.Exploration.PendingEncounterId is not null ||
            Profile.Journey.PendingCampaignBattleNodeId is not null ||
            !EarthExplorationCatalog.EncounterIds.Contains(nodeId))
            return new(false, "Próba już trwa albo nie należy do tego lasu.");
        return StartCampaignBattleCore(nodeId, false, pose);
    }
    public OnboardingResult ReturnToExplorationAfterDefeat()
    {
        // Allowed only after a battle that ended without a side A win, while an exploration
        // encounter is still pending.
        if (!Profile.Exploration.InZone || Profile.Exploration.PendingEncounterId is null ||
            Battle?.Result.Outcome is null or BattleOutcome.InProgress or BattleOutcome.SideAWins)
            return new(false, "Powrót jest dostępny dopiero po zakończonej porażce.");
        var profile = new PlayerProfile(
            Profile.Eos, Profile.Campaign, Profile.Wallet, Profile.Cards, Profile.Settings, Profile.StarterCardIds,
            Profile.TutorialStep, Profile.DiscoveredCardIds, Profile.PendingCardReveal,
            Profile.Journey.WithPendingBattle(null), Profile.Exploration.ReturnFromDefeat());
        LastSave = _save.Save(profile);
        if (!LastSave.Success) return new(false, LastSave.Message);
        ProfileSession.Replace(profile);
        // Battle state is cleared only after the return is saved.
        _campaignNodeId = null; _engine = null; _ai = null; _botAi = null;
        OpponentEncounter = null; OpponentIdentity = null; _log.Clear(); LastFeedback = "";
        return new(true, "");
    }

    public OnboardingResult CompleteCampaignNode(string id, bool allowDevelopmentPlaceholder = false)
    {
        // Calls are serialized on the gate, so one call's read, save and replace of the profile
        // cannot interleave with another call.
        lock (_campaignCompletionGate) return CompleteCampaignNodeCore(id, allowDevelopmentPlaceholder);
    }

    private OnboardingResult CompleteCampaignNodeCore(string id, bool allowDevelopmentPlaceholder)
    {
        try
        {
            if (Profile.TutorialStep != TutorialStep.Complete) return new(false, "Tutorial nieukończony.");
            var node = CampaignCatalog.GetNode(id);
            // An already completed node succeeds again without saving or crediting anything.
            if (Profile.Campaign.GetState(id) == CampaignNodeState.Completed) return new(true, "");
            if (node.Type is CampaignNodeType.Battle or CampaignNodeType.Boss)
                return new(false, "Etap walki wymaga zwycięstwa w aktywnym spotkaniu.");
            if (node.Type is not (CampaignNodeType.Story or CampaignNodeType.Reward) &&
                !allowDevelopmentPlaceholder)
                return new(false, "Spotkanie dostępne w następnym etapie projektu.");
            var progress = CampaignProgress.Restore(Profile.Campaign.CompletedNodeIds);
            // CompleteNode returning false also counts as success without a save.
            if (!progress.CompleteNode(id)) return new(true, "");
            var profile = Profile;
            var wallet = profile.Wallet;
            // With the placeholder flag, reward nodes complete without crediting anything.
            if (node.Type == CampaignNodeType.Reward && !allowDevelopmentPlaceholder)
            {
                if (node.Rewards.Count == 0 || node.Rewards.Any(r => r.Reward is not CoinsReward))
                    return new(false, "Ta nagroda nie jest jeszcze obsługiwana.");
                // Credits go to a fresh Wallet built from the current coins and crystals, so an
                // overflow leaves the session's wallet unchanged. Example: 100 coins with rewards
                // of 50 and 25 gives 175.
                wallet = new Wallet(profile.Wallet.Coins, profile.Wallet.Crystals);
                foreach (var reward in node.Rewards) wallet.Credit(((CoinsReward)reward.Reward).Amount, 0);
            }
            var payload = new PlayerProfile(
                profile.Eos, progress, wallet, profile.Cards, profile.Settings,
                profile.StarterCardIds, profile.TutorialStep, profile.DiscoveredCardIds,
                profile.PendingCardReveal, profile.Journey, profile.Exploration);
            LastSave = _save.Save(payload);
            if (!LastSave.Success) return new(false, LastSave.Message);
            ProfileSession.Replace(payload);
            return new(true, "");
        }
        catch (ArgumentException ex) { return new(false, ex.Message); }
        catch (InvalidOperationException ex) { return new(false, ex.Message); }
        catch (OverflowException) { return new(false, "Nagroda przekroczyłaby limit Coins. Nie zmieniono zapisu."); }
    }
}
