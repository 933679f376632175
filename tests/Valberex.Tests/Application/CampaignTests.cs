/*
 * Plays the campaign through the session's commands, on a save file in a temporary folder. Nodes
 * are completed or started only once they are unlocked. Battles are fought by repeated basic
 * attacks against the bots, and each step is checked by reading the profile back from disk. With
 * the default content the player wins; the hardened copy lets the earth-3 guardian win, so the
 * defeat and retry path can be reached.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class CampaignTests
{
    [Fact] // job 5: WorldMapController → CompleteCampaignNode, StartCampaignBattle
    public void World_map_completes_the_story_credits_the_treasure_once_and_refuses_locked_nodes()
    {
        using var game = new Game();
        var flow = game.Atlas();
        // With no node done, earth-2 is locked and earth-4 cannot be completed. earth-1 is refused
        // as a battle but accepted as a completion.
        Assert.False(flow.StartCampaignBattle("earth-2").Success);
        Assert.False(flow.CompleteCampaignNode("earth-4").Success);
        Assert.False(flow.StartCampaignBattle("earth-1").Success);
        Assert.True(flow.CompleteCampaignNode("earth-1").Success);
        Assert.Equal(CampaignNodeState.Unlocked, game.Load().Profile.Campaign.GetState("earth-2"));
        // earth-2 is unlocked now but still refuses direct completion; the reveal test below
        // reaches it through StartCampaignBattle.
        Assert.False(flow.CompleteCampaignNode("earth-2").Success);

        // A new profile with the first three nodes done replaces the save, which opens earth-4.
        flow = game.Atlas("earth-1", "earth-2", "earth-3");
        Assert.True(flow.CompleteCampaignNode("earth-4").Success);
        // A second completion of earth-4 still succeeds. The 100 coins checked below show the
        // treasure was credited only once.
        Assert.True(flow.CompleteCampaignNode("earth-4").Success);
        var saved = game.Load().Profile;
        Assert.Equal(100, saved.Wallet.Coins);
        Assert.Equal(CampaignNodeState.Unlocked, saved.Campaign.GetState("earth-5"));
    }

    [Fact] // job 6: WorldMapController, TutorialBattleController and BattleResultController on campaign bots
    public void Campaign_battles_are_won_checkpointed_completed_and_retried_after_a_defeat()
    {
        using var game = new Game();
        game.Atlas("earth-1", "earth-2");
        var hard = game.Load(Game.Hard);
        Assert.True(hard.StartCampaignBattle("earth-3").Success);
        Assert.Equal("teren-roots", hard.OpponentEncounter!.Id);
        // The hardened guardian beats the starters' basic attacks, and a lost battle cannot be
        // completed.
        Assert.Equal(BattleOutcome.SideBWins, Game.Fight(hard));
        Assert.False(hard.CompleteCampaignBattle().Success);
        // retry: true starts a new earth-3 battle after the defeat.
        Assert.True(hard.StartCampaignBattle("earth-3", retry: true).Success);
        Assert.Equal(BattleOutcome.InProgress, hard.Battle!.Result.Outcome);
        // Starting the same node again without retry (the world map's button) keeps the live battle.
        Assert.True(hard.Attack(Game.Enemy(hard)).Accepted);
        var live = hard.Battle;
        Assert.True(hard.StartCampaignBattle("earth-3").Success);
        Assert.Same(live, hard.Battle);

        // The pending battle is saved: after a reload it resumes, and the victory checkpoint outlives the next reload.
        var flow = game.Load();
        // This reload uses the default content, and the resumed earth-3 battle is won with the
        // same basic attacks.
        Assert.Equal(PlayableDestination.CampaignBattle, flow.Destination);
        Assert.True(flow.ResumePendingCampaignBattle().Success);
        Assert.Equal(BattleOutcome.SideAWins, Game.Fight(flow));
        flow = game.Load();
        Assert.Equal(PlayableDestination.VictoryResult, flow.Destination);
        // The victory is stored against its node before the battle is completed, so the reload
        // lands on the victory result screen.
        Assert.Equal("earth-3", flow.VictoryCheckpoint!.NodeId);
        Assert.True(flow.CompleteCampaignBattle().Success);
        Assert.Contains("teren-roots", flow.Profile.Journey.CompletedBotEncounterIds);

        Assert.True(flow.CompleteCampaignNode("earth-4").Success);
        Assert.True(flow.StartCampaignBattle("earth-5").Success);
        Assert.Equal(BattleOutcome.SideAWins, Game.Fight(flow));
        // Between the win and its completion, the pending victory is already on disk.
        Assert.Equal("earth-5", game.Load().Profile.Journey.PendingVictory!.NodeId);
        Assert.True(flow.CompleteCampaignBattle().Success);
        var saved = game.Load();
        // Completing earth-5 finishes the Earth region and sends the player back to the world map.
        Assert.True(saved.Profile.Campaign.IsRegionCompleted(WorldRegion.Earth));
        Assert.Equal(PlayableDestination.WorldMap, saved.Destination);
    }

    [Fact] // job 7: the first earth-2 win → CardRevealController → AcknowledgeCardReveal
    public void First_earth_2_win_reveals_piskorz_popiolow_until_acknowledged()
    {
        using var game = new Game();
        var flow = game.Atlas("earth-1");
        Assert.True(flow.StartCampaignBattle("earth-2").Success);
        // The earth-2 opponent is the neris-pass encounter. Completing the first win over it
        // leaves a card reveal pending.
        Assert.Equal("neris-pass", flow.OpponentEncounter!.Id);
        Assert.Equal(BattleOutcome.SideAWins, Game.Fight(flow));
        Assert.True(flow.CompleteCampaignBattle().Success);

        var reveal = game.Load();
        Assert.Equal(PlayableDestination.RewardReveal, reveal.Destination);
        Assert.Equal("Piskorz popiołów", Game.Catalog().Entries.Single(c => c.Id == reveal.Profile.PendingCardReveal).DisplayName);
        // While the reveal is pending, other campaign battles are refused.
        Assert.False(reveal.StartCampaignBattle("earth-3").Success);
        Assert.True(reveal.AcknowledgeCardReveal().Success);
        var saved = game.Load();
        Assert.Null(saved.Profile.PendingCardReveal);
        // Acknowledging the reveal clears it and records the card as discovered.
        Assert.Equal(["piskorz_popiolow"], saved.Profile.DiscoveredCardIds);
        Assert.Equal(PlayableDestination.WorldMap, saved.Destination);
    }
}
