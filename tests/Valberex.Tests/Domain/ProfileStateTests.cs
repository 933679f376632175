/*
 * Checks the consistency rules of PlayerProfile, JourneyState and EarthExplorationState. Each
 * refused combination is built through a constructor or a With, Enter, Collect or Leave call and
 * is expected to throw ArgumentException. Accepted combinations are read back through their
 * properties. The Profile helper assembles a profile from a tutorial step, campaign progress and
 * optional journey, exploration and card reveal, so each assertion changes one piece at a time.
 */
using Valberex.Domain;

namespace Valberex.Tests.Domain;

public class ProfileStateTests
{
    /// <summary>
    /// All tests share this avatar, and Card gives each card this avatar as owner unless another
    /// owner is passed.
    /// </summary>
    private static readonly EosAvatar Eos = new(Guid.NewGuid(), "Lira");
    private static readonly Guid DefA = Guid.NewGuid(), DefB = Guid.NewGuid(), DefC = Guid.NewGuid();

    /// <summary>
    /// Each call mints fresh card and creature ids; only the definition id comes from the caller.
    /// </summary>
    private static OwnedCard Card(Guid definition, Guid? owner = null) =>
        new(definition, new BindingCard(Guid.NewGuid(), new Creature(Guid.NewGuid(), "Ognik", Element.Fire, new CreatureStats(10, 0, 1, 1, 1)), owner ?? Eos.Id));

    private static PlayerProfile Profile(TutorialStep step, CampaignProgress campaign, JourneyState? journey = null,
        EarthExplorationState? exploration = null, string? reveal = null, params Guid[] definitions)
    {
        // With no definitions given, three distinct ones are used, which is the starter set the
        // tutorial checks accept. Passing two definitions, or a repeated one, lets a test break
        // that rule.
        var cards = (definitions.Length == 0 ? [DefA, DefB, DefC] : definitions).Select(d => Card(d)).ToArray();
        // Every card is also listed as a starter. When a reveal is given, it also becomes the only
        // discovered id, so the two always match here.
        return new(Eos, campaign, new Wallet(), cards, starterCardIds: cards.Select(c => c.Card.Id), tutorialStep: step,
            discoveredCardIds: reveal is null ? null : [reveal], pendingCardReveal: reveal, journey: journey, exploration: exploration);
    }

    [Fact]
    public void Profile_RefusesForeignCards_DuplicateStarterDefinitions_AndTutorialProgressWithoutStarters()
    {
        // In order, the refused cases are: a card owned by another avatar; tutorial progress with
        // no starter cards; only two starters; a duplicated starter definition; and a pending
        // reveal that differs from the only discovered id in letter case.
        Assert.Throws<ArgumentException>(() => new PlayerProfile(Eos, new(), new(), [Card(DefA, owner: Guid.NewGuid())]));
        Assert.Throws<ArgumentException>(() => PlayerProfile.New(Eos).WithTutorialStep(TutorialStep.SelectCard));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.SelectCard, new(), definitions: [DefA, DefB]));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.SelectCard, new(), definitions: [DefA, DefA, DefB]));
        Assert.Throws<ArgumentException>(() => new PlayerProfile(Eos, new(), new(), [], discoveredCardIds: ["a"], pendingCardReveal: "A"));
        Assert.Equal(TutorialStep.SelectCard, Profile(TutorialStep.SelectCard, new()).TutorialStep);
    }

    [Fact]
    public void Profile_ExplorationAndPendingBattle_MustMatchTheCampaign()
    {
        // Restoring earth-1 as completed leaves earth-2 unlocked, and Enter([]) puts the
        // exploration in the zone with nothing completed.
        var afterStory = CampaignProgress.Restore(["earth-1"]);
        var inZone = new EarthExplorationState().Enter([]);
        var pending = new JourneyState(pendingCampaignBattleNodeId: "earth-2");
        // This is the accepted baseline: tutorial complete, with earth-2 pending both as the
        // campaign battle and as the zone encounter.
        Assert.NotNull(Profile(TutorialStep.Complete, afterStory, pending, inZone.BeginEncounter("earth-2", new())));

        // Each following case changes one piece of that baseline: the tutorial not complete, no
        // campaign progress, earth-2 already completed, the pending encounter on locked earth-3, a
        // pending battle before the tutorial ends, a battle on earth-3, or a card reveal set
        // alongside the pending battle.
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.OpenWorldMap, afterStory, exploration: inZone));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.Complete, new(), exploration: inZone));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.Complete, afterStory, exploration: new(completedEncounterIds: ["earth-2"])));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.Complete, afterStory, exploration: inZone.BeginEncounter("earth-3", new())));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.OpenWorldMap, afterStory, pending));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.Complete, afterStory, new JourneyState(pendingCampaignBattleNodeId: "earth-3")));
        Assert.Throws<ArgumentException>(() => Profile(TutorialStep.Complete, afterStory, pending, reveal: "piskorz_popiolow"));
    }

    [Fact]
    public void Journey_PendingBattleMustBeABattleNode_AndItsVictoryMustMatchIt()
    {
        // earth-1 and earth-4 are refused as pending battles with no campaign involved at all.
        Assert.Throws<ArgumentException>(() => new JourneyState(pendingCampaignBattleNodeId: "earth-1"));
        Assert.Throws<ArgumentException>(() => new JourneyState(pendingCampaignBattleNodeId: "earth-4"));
        var victory = new BattleVictoryCheckpoint("earth-2", 7, 60, 1, [new(DefA, 12)]);
        // A stored victory must name the same node as the pending battle it belongs to.
        Assert.Throws<ArgumentException>(() => new JourneyState(pendingCampaignBattleNodeId: "earth-3", pendingVictory: victory));
        var won = new JourneyState().WithPendingBattle("earth-2").WithVictory(victory);
        // Setting the same pending node again keeps the very same victory object; moving to
        // another node or to null drops it.
        Assert.Same(victory, won.WithPendingBattle("earth-2").PendingVictory);
        Assert.Null(won.WithPendingBattle("earth-5").PendingVictory);
        Assert.Null(won.WithPendingBattle(null).PendingVictory);
    }

    [Fact]
    public void Exploration_PendingEncounterNeedsTheZone_AndThePortalBothEncounters()
    {
        // A pending encounter needs InZone, a zone encounter id, and that encounter not yet
        // completed; earth-5 is refused even inside the zone.
        Assert.Throws<ArgumentException>(() => new EarthExplorationState(pendingEncounterId: "earth-2"));
        Assert.Throws<ArgumentException>(() => new EarthExplorationState(inZone: true, pendingEncounterId: "earth-5"));
        Assert.Throws<ArgumentException>(() => new EarthExplorationState(inZone: true, completedEncounterIds: ["earth-2"], pendingEncounterId: "earth-2"));
        // Leaving through the portal needs both earth-2 and earth-3 completed, so this halfway
        // state throws. Collecting the same shard twice also throws.
        var halfway = new EarthExplorationState(inZone: true).CompleteEncounter("earth-2");
        Assert.Throws<ArgumentException>(() => halfway.Leave(throughPortal: true));
        Assert.Throws<ArgumentException>(() => halfway.Collect("earth-rift-01").Collect("earth-rift-01"));
        // A portal exit sets PortalCompleted and clears InZone in the same step.
        var done = halfway.CompleteEncounter("earth-3").Leave(throughPortal: true);
        Assert.True(done.PortalCompleted);
        Assert.False(done.InZone);
    }

    [Fact]
    public void Exploration_Enter_AddsZoneEncountersWonOnTheMap_ClearsThePendingOne_AndKeepsTheRest()
    {
        // BeginEncounter stores the pose with the pending encounter; the Enter below must keep
        // that pose and the collected shard.
        var pose = new ExplorationPose(3, 1, -20);
        var before = new EarthExplorationState().Collect("earth-rift-04").BeginEncounter("earth-3", pose);
        // Of the node ids passed, earth-1 is dropped while earth-3 and earth-2 are kept in the
        // order given, and the pending earth-3 is cleared.
        var entered = before.Enter(["earth-1", "earth-3", "earth-2"]);
        Assert.True(entered.InZone);
        Assert.Null(entered.PendingEncounterId);
        Assert.Equal(["earth-3", "earth-2"], entered.CompletedEncounterIds);
        Assert.Equal(pose, entered.Pose);
        Assert.Equal(["earth-rift-04"], entered.CollectedShardIds);
        // Entering again with ids already present adds no duplicates, so the count stays at 2.
        Assert.Equal(2, entered.Enter(["earth-2", "earth-3"]).CompletedEncounterIds.Count);
    }
}
