/*
 * Exercises the progression types through their public calls. CampaignProgress unlocks nodes one
 * after another and can be rebuilt from saved ids. Wallet changes both balances together or not at
 * all. Team caps its roster and refuses repeated ids. EosPersonality turns three answers into a
 * recommended element with a fixed tie order. Several tests read state again after a refused call,
 * which shows the refusal left it unchanged.
 */
using Valberex.Domain;

namespace Valberex.Tests.Domain;

public class ProgressionTests
{
    [Fact]
    public void Campaign_EachNodeUnlocksTheNext_AndALockedNodeCannotBeCompleted()
    {
        var campaign = new CampaignProgress();
        Assert.Equal(CampaignNodeState.Unlocked, campaign.GetState("earth-1"));
        Assert.Equal(CampaignNodeState.Locked, campaign.GetState("earth-2"));
        // Completing a locked node throws, while completing an already completed node returns
        // false instead.
        Assert.Throws<InvalidOperationException>(() => campaign.CompleteNode("earth-2"));
        Assert.True(campaign.CompleteNode("earth-1"));
        Assert.False(campaign.CompleteNode("earth-1"));
        Assert.Equal(CampaignNodeState.Completed, campaign.GetState("earth-1"));
        Assert.Equal(CampaignNodeState.Unlocked, campaign.GetState("earth-2"));
        Assert.Equal(CampaignNodeState.Locked, campaign.GetState("earth-3"));
        // One completed node does not complete the region; the restore test shows that all five
        // earth nodes do.
        Assert.False(campaign.IsRegionCompleted(WorldRegion.Earth));
    }

    [Fact]
    public void Campaign_RestoreReplaysInNodeOrder_AndRefusesGapsAndDuplicates()
    {
        // Restore puts the ids into node order before replaying them, so the scrambled list still
        // yields earth-1, earth-2, earth-3 and unlocks earth-4.
        var restored = CampaignProgress.Restore(["earth-3", "earth-1", "earth-2"]);
        Assert.Equal(["earth-1", "earth-2", "earth-3"], restored.CompletedNodeIds);
        Assert.Equal(CampaignNodeState.Unlocked, restored.GetState("earth-4"));
        Assert.True(CampaignProgress.Restore(["earth-1", "earth-2", "earth-3", "earth-4", "earth-5"]).IsRegionCompleted(WorldRegion.Earth));
        // A gap raises the same InvalidOperationException as completing a locked node, while a
        // repeated id raises ArgumentException.
        Assert.Throws<InvalidOperationException>(() => CampaignProgress.Restore(["earth-1", "earth-3"]));
        Assert.Throws<ArgumentException>(() => CampaignProgress.Restore(["earth-1", "earth-1"]));
    }

    [Fact]
    public void Wallet_SpendsAndCreditsAllOrNothing()
    {
        var wallet = new Wallet(100, 5);
        // The crystals fall one short, so the whole spend is refused and the coins stay at 100,
        // even though 50 coins were affordable.
        Assert.False(wallet.TrySpend(coins: 50, crystals: 6));
        Assert.Equal((100L, 5L), (wallet.Coins, wallet.Crystals));
        Assert.True(wallet.TrySpend(coins: 100, crystals: 5));
        Assert.Equal((0L, 0L), (wallet.Coins, wallet.Crystals));

        var full = new Wallet(0, long.MaxValue);
        // One crystal added to long.MaxValue overflows, and the coins also stay at 0, so neither
        // part of the credit is applied.
        Assert.Throws<OverflowException>(() => full.Credit(coins: 7, crystals: 1));
        Assert.Equal((0L, long.MaxValue), (full.Coins, full.Crystals));
    }

    [Fact]
    public void Team_HoldsFourCreaturesAtMost_EachOnce()
    {
        // Each call gives a new id. The duplicate check goes by id, because a creature with the
        // first one's id but a different name and element is refused.
        Creature New() => new(Guid.NewGuid(), "Ognik", Element.Fire, new CreatureStats(10, 0, 1, 1, 1));
        var first = New();
        var team = new Team(new EosAvatar(Guid.NewGuid(), "Lira"), [first, New(), New()]);
        Assert.Throws<InvalidOperationException>(() => team.Add(new Creature(first.Id, "Inny", Element.Water, first.Stats)));
        team.Add(New());
        // The fourth Add fills the team, and a fifth throws.
        Assert.Throws<InvalidOperationException>(() => team.Add(New()));
        Assert.Equal(4, team.Creatures.Count);
    }

    // Scores (Fire, Earth, Air, Water, Ether) summed from the answer table by hand.
    [Theory]
    [InlineData(0, 0, 0, Element.Fire)]   // 8,1,5,0,0
    [InlineData(1, 2, 2, Element.Earth)]  // 0,9,0,6,3
    [InlineData(0, 0, 1, Element.Air)]    // 4,0,9,0,2
    [InlineData(2, 2, 2, Element.Water)]  // 0,9,0,10,0
    [InlineData(1, 1, 1, Element.Ether)]  // 0,1,4,1,9
    [InlineData(0, 1, 2, Element.Earth)]  // 3,4,1,4,4: the tie goes to the first in Fire, Earth, Air, Water, Ether
    public void Personality_RecommendsTheHighestScoringElement_OnlyOnceAllThreeAnswersAreIn(int a, int b, int c, Element expected)
    {
        // twoAnswers is used again after the refused re-answer, so that refusal must leave it able
        // to take question 2.
        var twoAnswers = new EosPersonality().Answer(0, a).Answer(1, b);
        Assert.Null(twoAnswers.RecommendedElement);
        Assert.Throws<InvalidOperationException>(() => twoAnswers.Answer(1, c));
        Assert.Equal(expected, twoAnswers.Answer(2, c).RecommendedElement);
    }

    [Fact]
    public void Personality_TieOrderIsFireEarthAirWaterEther()
    {
        // ResolveTie reads scores in Fire, Earth, Air, Water, Ether order and picks the first of
        // the highest; in [0, 0, 3, 3, 3] the 3s start at index 2, which is Air.
        Assert.Equal(Element.Fire, EosPersonality.ResolveTie([4, 4, 4, 4, 4]));
        Assert.Equal(Element.Air, EosPersonality.ResolveTie([0, 0, 3, 3, 3]));
        Assert.Equal(Element.Water, EosPersonality.ResolveTie([0, 0, 0, 5, 5]));
    }
}
