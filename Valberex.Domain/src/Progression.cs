/*
 * Holds a player's progression as immutable objects that check themselves when built: a profile
 * aggregate, plus journey, settings, starter-selection, tutorial and reward types. A profile is
 * changed only through its With* methods, which rebuild it through the full constructor, so every
 * cross-check runs again on each edit. PlayerProfile checks cards, starter ids, tutorial step,
 * discovered cards, exploration and the pending battle against each other and against
 * CampaignProgress node states. Starter picks go from StarterPool through StarterSelectionRules
 * into StarterSelection. TutorialState moves forward one step at a time, and only when the
 * matching event arrives.
 */
namespace Valberex.Domain;

public sealed class PlayerProfile
{
    public EosAvatar Eos { get; }
    public CampaignProgress Campaign { get; }
    public Wallet Wallet { get; }
    public IReadOnlyList<OwnedCard> Cards { get; }
    public GameSettings Settings { get; }
    public IReadOnlyList<Guid> StarterCardIds { get; }
    public TutorialStep TutorialStep { get; }
    public IReadOnlyList<string> DiscoveredCardIds { get; }
    public string? PendingCardReveal { get; }
    public JourneyState Journey { get; }
    public EarthExplorationState Exploration { get; }

    public PlayerProfile(EosAvatar eos, CampaignProgress campaign,
        Wallet wallet, IEnumerable<OwnedCard> cards,
        GameSettings? settings = null,
        IEnumerable<Guid>? starterCardIds = null,
        TutorialStep tutorialStep = TutorialStep.Welcome,
        IEnumerable<string>? discoveredCardIds = null,
        string? pendingCardReveal = null,
        JourneyState? journey = null,
        EarthExplorationState? exploration = null)
    {
        ArgumentNullException.ThrowIfNull(eos);
        ArgumentNullException.ThrowIfNull(campaign);
        ArgumentNullException.ThrowIfNull(wallet);
        ArgumentNullException.ThrowIfNull(cards);
        // The input is copied to an array once, so the sequence is read a single time and the
        // checks below run on exactly the array that is stored.
        var cardArray = cards.ToArray();
        // The null test comes first and short-circuits, so a null entry gives this
        // ArgumentException and not a NullReferenceException from c.Card.
        if (cardArray.Any(c => c == null || c.Card.OwnerEosId != eos.Id))
            throw new ArgumentException("Card owner mismatch.");
        // Card ids and creature ids must each be unique. Two cards with different ids that share
        // one creature id are rejected.
        if (cardArray.Select(c => c.Card.Id).Distinct().Count() != cardArray.Length ||
            cardArray.Select(c => c.Card.Creature.Id).Distinct().Count() != cardArray.Length)
            throw new ArgumentException("Duplicate card/creature instance.");
        // An empty starter list means no starters have been chosen yet. Otherwise it must hold 3
        // or 4 unique ids, the same range StarterSelectionRules allows, and each id must match an
        // owned card.
        var starterIds = (starterCardIds ?? Array.Empty<Guid>()).ToArray();
        if (!(starterIds.Length == 0 || starterIds.Length is 3 or 4) ||
            starterIds.Distinct().Count() != starterIds.Length || starterIds.Any(id => !cardArray.Any(c => c.Card.Id == id)))
            throw new ArgumentException("Invalid starter collection references.");
        // Starter cards must come from different definitions. For example, starters whose
        // definitions are X, X and Y give 2 distinct values against 3 ids, so they are rejected.
        if (cardArray.Where(c => starterIds.Contains(c.Card.Id)).Select(c => c.DefinitionId).Distinct().Count() != starterIds.Length)
            throw new ArgumentException("Duplicate starter definition.");
        // Enum.IsDefined rejects values cast outside the enum. Any step past Welcome requires
        // starters to exist.
        if (!Enum.IsDefined(tutorialStep) || (tutorialStep != TutorialStep.Welcome && starterIds.Length == 0))
            throw new ArgumentException("Invalid tutorial checkpoint.");

        // Discovered ids are compared ordinally, so ids that differ only by case both count as
        // valid and distinct.
        var discoveredIds = (discoveredCardIds ?? Array.Empty<string>()).ToArray();
        if (discoveredIds.Any(string.IsNullOrWhiteSpace) ||
            discoveredIds.Distinct(StringComparer.Ordinal).Count() != discoveredIds.Length)
            throw new ArgumentException("Invalid discovered card IDs.");
        if (pendingCardReveal is not null && !discoveredIds.Contains(pendingCardReveal, StringComparer.Ordinal))
            throw new ArgumentException("Pending reveal must reference a discovered card.");
        DiscoveredCardIds = Array.AsReadOnly(discoveredIds);
        PendingCardReveal = pendingCardReveal;

        // When journey or exploration is not given, an empty default is used. Those defaults must
        // still pass the campaign checks below.
        Journey = journey ?? new JourneyState();
        Exploration = exploration ?? new();
        // Exploration must agree with the campaign. Each completed encounter must be Completed
        // there. Being in the zone needs the tutorial at Complete and "earth-1" Completed. A
        // pending encounter must still be Unlocked.
        if (Exploration.CompletedEncounterIds.Any(id => campaign.GetState(id) != CampaignNodeState.Completed) ||
            ((Exploration.InZone && (tutorialStep != TutorialStep.Complete ||
            campaign.GetState("earth-1") != CampaignNodeState.Completed)) ||
            Exploration.PendingEncounterId is { } pendingExploration && campaign.GetState(pendingExploration) != CampaignNodeState.Unlocked))
            throw new ArgumentException("Exploration must match authoritative campaign progress.");
        // A pending campaign battle is allowed only after the tutorial is complete, only on an
        // Unlocked node, and never while a card reveal is pending.
        if (Journey.PendingCampaignBattleNodeId is { } pendingBattle &&
            (tutorialStep != TutorialStep.Complete || campaign.GetState(pendingBattle) != CampaignNodeState.Unlocked ||
            pendingCardReveal is not null))
            throw new ArgumentException("Invalid pending campaign battle checkpoint.");
        Eos = eos;
        Campaign = campaign;
        Wallet = wallet;
        Cards = Array.AsReadOnly(cardArray);
        // With no settings given, the profile gets full volume and ReduceMotion off.
        Settings = settings ?? new GameSettings(1, false);
        StarterCardIds = Array.AsReadOnly(starterIds);
        TutorialStep = tutorialStep;
    }

    /// <summary>
    /// A new profile starts with an empty campaign, a zero wallet, no cards and the default Welcome
    /// step, which is the only step the constructor accepts without starters.
    /// </summary>
    public static PlayerProfile New(EosAvatar eos) =>
        new(eos, new CampaignProgress(), new Wallet(0, 0), []);
    /// <summary>
    /// Each With* method copies every field and changes one. For example,
    /// WithTutorialStep(SelectCard) on a profile made by New throws, because it has no starters
    /// yet.
    /// </summary>
    public PlayerProfile WithTutorialStep(TutorialStep step) =>
        new(Eos, Campaign, Wallet, Cards, Settings, StarterCardIds, step,
            DiscoveredCardIds, PendingCardReveal, Journey, Exploration);
    public PlayerProfile WithJourney(JourneyState journey) =>
        new(Eos, Campaign, Wallet, Cards, Settings, StarterCardIds, TutorialStep,
            DiscoveredCardIds, PendingCardReveal, journey, Exploration);
    public PlayerProfile WithExploration(EarthExplorationState exploration) =>
        new(Eos, Campaign, Wallet, Cards, Settings, StarterCardIds, TutorialStep,
            DiscoveredCardIds, PendingCardReveal, Journey, exploration);
    public PlayerProfile WithEos(EosAvatar eos)
    {
        // Only the avatar's data may change, not its Id, because every owned card's OwnerEosId
        // must match it.
        if (eos.Id != Eos.Id) throw new ArgumentException("Identity owner cannot change.", nameof(eos));
        return new(eos, Campaign, Wallet, Cards, Settings, StarterCardIds,
            TutorialStep, DiscoveredCardIds, PendingCardReveal, Journey, Exploration);
    }
}

public sealed class JourneyState
{
    public BondVictoryMemory? FirstVictory { get; }
    public IReadOnlyList<string> CompletedBotEncounterIds { get; }
    public string? PendingCampaignBattleNodeId { get; }
    public BattleVictoryCheckpoint? PendingVictory { get; }

    public JourneyState(BondVictoryMemory? firstVictory = null,
        IReadOnlyList<string>? completedBotEncounterIds = null,
        string? pendingCampaignBattleNodeId = null,
        BattleVictoryCheckpoint? pendingVictory = null)
    {
        // Holds at most 32 completed bot encounter ids. Each must be non-blank, at most 80
        // characters long, and unique under ordinal comparison.
        var ids = (completedBotEncounterIds ?? Array.Empty<string>()).ToArray();
        if (ids.Length > 32 || ids.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 80) ||
            ids.Distinct(StringComparer.Ordinal).Count() != ids.Length)
            throw new ArgumentException("Invalid bot encounter markers.");
        // GetNode's result is used directly, so the pending node must resolve to a Battle or Boss
        // node, not any other campaign node type.
        if (pendingCampaignBattleNodeId is not null &&
            CampaignCatalog.GetNode(pendingCampaignBattleNodeId).Type is not (CampaignNodeType.Battle or CampaignNodeType.Boss))
            throw new ArgumentException("Pending encounter must be an existing campaign battle.");
        FirstVictory = firstVictory;
        CompletedBotEncounterIds = Array.AsReadOnly(ids);
        PendingCampaignBattleNodeId = pendingCampaignBattleNodeId;
        // A victory checkpoint must name the same node as the pending battle. A victory with no
        // pending battle fails unless its NodeId is itself null.
        if (pendingVictory is not null && pendingVictory.NodeId != pendingCampaignBattleNodeId)
            throw new ArgumentException("Victory summary must belong to the pending encounter.");
        PendingVictory = pendingVictory;
    }

    /// <summary>
    /// The stored victory is kept only when the node id is unchanged. Switching to another node, or
    /// passing null to clear the battle, drops it.
    /// </summary>
    public JourneyState WithPendingBattle(string? nodeId) => new(FirstVictory, CompletedBotEncounterIds, nodeId,
        nodeId == PendingCampaignBattleNodeId ? PendingVictory : null);
    /// <summary>
    /// The victory's NodeId must equal the current pending node, or the constructor throws.
    /// </summary>
    public JourneyState WithVictory(BattleVictoryCheckpoint victory) => new(FirstVictory,
        CompletedBotEncounterIds, PendingCampaignBattleNodeId, victory);
    public JourneyState RecordVictory(Guid definitionId, string encounterId,
        Guid? botIdentityId = null, bool completeBotEncounter = true)
    {
        // The first victory is recorded once. Later calls leave an existing FirstVictory as it is.
        var first = FirstVictory ?? new BondVictoryMemory(definitionId, encounterId, botIdentityId);
        // An encounter is marked completed only for bot battles with the flag set. Distinct stops
        // repeat wins from adding duplicates, but a 33rd new id makes the constructor throw.
        var completed = completeBotEncounter && botIdentityId is not null
            ? CompletedBotEncounterIds.Concat(new[] { encounterId }).Distinct(StringComparer.Ordinal).ToArray()
            : CompletedBotEncounterIds;
        return new(first, completed, PendingCampaignBattleNodeId, PendingVictory);
    }
}

public sealed record GameSettings
{
    public decimal MasterVolume { get; }
    public bool ReduceMotion { get; }
    public GameSettings(decimal masterVolume = 1, bool reduceMotion = false)
    {
        // The volume range 0 to 1 includes both ends.
        if (masterVolume is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(masterVolume));
        MasterVolume = masterVolume;
        ReduceMotion = reduceMotion;
    }
}

public sealed class OwnedCard
{
    public Guid DefinitionId { get; }
    public BindingCard Card { get; }
    public OwnedCard(Guid definitionId, BindingCard card)
    {
        DefinitionId = Guard.Id(definitionId, nameof(definitionId)); ArgumentNullException.ThrowIfNull(card); Card = card;
    }
}
public sealed class StarterPool
{
    public IReadOnlyList<Guid> DefinitionIds { get; }
    public StarterPool(ContentCatalog content, IEnumerable<Guid> definitionIds)
    {
        ArgumentNullException.ThrowIfNull(content); ArgumentNullException.ThrowIfNull(definitionIds);
        var ids = definitionIds.ToArray();
        // A pool must be non-empty and have no repeats, and every id must be a key in
        // content.Creatures.
        if (ids.Length == 0 || ids.Distinct().Count() != ids.Length || ids.Any(id => !content.Creatures.ContainsKey(id)))
            throw new ArgumentException("Starter pool requires unique, existing definitions.");
        DefinitionIds = Array.AsReadOnly(ids);
    }
}
public sealed record StarterSelectionRules
{
    public int RequiredCards { get; }
    public StarterSelectionRules(int requiredCards = 3)
    {
        // Only 3 or 4 cards can be required, with 3 as the default. This matches the starter
        // counts PlayerProfile accepts.
        if (requiredCards is not 3 and not 4) throw new ArgumentOutOfRangeException(nameof(requiredCards));
        RequiredCards = requiredCards;
    }
}
public sealed class StarterSelection
{
    public IReadOnlyList<Guid> DefinitionIds { get; }
    public StarterSelection(StarterPool pool, StarterSelectionRules rules, IEnumerable<Guid> selected)
    {
        ArgumentNullException.ThrowIfNull(pool); ArgumentNullException.ThrowIfNull(rules); ArgumentNullException.ThrowIfNull(selected);
        var ids = selected.ToArray();
        // The selection needs exactly the required count, no repeats, and only ids from the pool.
        // With rules of 3 and a pool of A, B, C, D, the selection A, A, B fails the distinct
        // check.
        if (ids.Length != rules.RequiredCards || ids.Distinct().Count() != ids.Length || ids.Any(id => !pool.DefinitionIds.Contains(id)))
            throw new ArgumentException("Choose the configured number of distinct starters from the pool.");
        DefinitionIds = Array.AsReadOnly(ids);
    }
}
public sealed record TutorialState
{
    public TutorialStep Step { get; }
    /// <summary>
    /// The world map is available only at the OpenWorldMap step and after the tutorial is complete.
    /// </summary>
    public bool CanOpenWorldMap => Step is TutorialStep.OpenWorldMap or TutorialStep.Complete;
    public TutorialState(TutorialStep step = TutorialStep.Welcome)
    {
        if (!Enum.IsDefined(step)) throw new ArgumentOutOfRangeException(nameof(step));
        Step = step;
    }
    public TutorialState Advance(TutorialStep expectedStep, TutorialEvent signal)
    {
        // The caller states the step it believes is current. If another advance has already
        // happened, the call fails instead of skipping a step.
        if (expectedStep != Step || Step == TutorialStep.Complete)
            throw new InvalidOperationException("Stale or completed tutorial step.");
        // Each step accepts exactly one event. A Complete step never reaches this switch, because
        // the guard above throws first.
        var required = Step switch
        {
            TutorialStep.Welcome => TutorialEvent.WelcomeAcknowledged,
            TutorialStep.SelectCard => TutorialEvent.CardSelected,
            TutorialStep.BasicAttack => TutorialEvent.BasicAttackPerformed,
            TutorialStep.MatchStones => TutorialEvent.StonesMatched,
            TutorialStep.UseAbility => TutorialEvent.AbilityUsed,
            TutorialStep.WinBattle => TutorialEvent.BattleWon,
            TutorialStep.OpenWorldMap => TutorialEvent.WorldMapOpened,
            _ => throw new InvalidOperationException("Unexpected tutorial state.")
        };
        if (signal != required) throw new InvalidOperationException("Tutorial event is out of order.");
        // Step + 1 takes the next numeric enum value. The new TutorialState's constructor rejects
        // it if that value is not defined.
        return new(Step + 1);
    }
}

public abstract record Reward;
public sealed record CoinsReward : Reward
{
    public long Amount { get; }
    public CoinsReward(long amount) => Amount = Guard.Positive(amount, nameof(amount));
}
public sealed record CrystalsReward : Reward
{
    public long Amount { get; }
    public CrystalsReward(long amount) => Amount = Guard.Positive(amount, nameof(amount));
}
public sealed record ElementStoneReward : Reward
{
    public ElementStone Stone { get; }
    public ElementStoneReward(ElementStone stone)
    {
        // An element stone reward must carry a stone. Null is rejected before it is stored.
        ArgumentNullException.ThrowIfNull(stone); Stone = stone;
    }
}
