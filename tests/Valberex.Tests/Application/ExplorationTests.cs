/*
 * Walks the Earth exploration zone on a profile with earth-1 and earth-2 done. Pose, shards, the
 * memory and a checkpoint are saved. The earth-3 trial is lost under hardened content and then
 * won, and the zone is left through the portal. Each state is read back from the save file.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class ExplorationTests
{
    [Fact] // job 9: WorldMapController → Enter; EarthExplorationController; BattleResultController → ReturnToExplorationAfterDefeat
    public void Earth_forest_is_explored_its_trial_lost_and_won_and_left_through_the_portal()
    {
        using var game = new Game();
        var flow = game.Atlas("earth-1", "earth-2");
        Assert.True(flow.Exploration.Enter().Success);
        var pose = new ExplorationPose(12, 1, 30, 2, -1, .3f);
        Assert.True(flow.Exploration.SavePose(pose).Success);
        Assert.True(flow.Exploration.Collect("earth-rift-04").Success);
        Assert.False(flow.Exploration.Collect("earth-rift-13").Success);
        Assert.True(flow.Exploration.DiscoverMemory().Success);
        Assert.True(flow.Exploration.SetCheckpoint("rose-stone").Success);
        // Leaving through the portal is refused at this point; it succeeds once earth-3 is won
        // below.
        Assert.False(flow.Exploration.Leave(true).Success);
        var state = game.Load().Profile.Exploration;
        Assert.Equal((true, pose, "rose-stone", true), (state.InZone, state.Pose, state.CheckpointId, state.MemoryDiscovered));
        Assert.Equal(["earth-rift-04"], state.CollectedShardIds);
        // earth-2, done on the campaign map, already counts as a completed encounter in the zone.
        Assert.Equal(["earth-2"], state.CompletedEncounterIds);

        var hard = game.Load(Game.Hard);
        Assert.Equal(PlayableDestination.Exploration, hard.Destination);
        Assert.True(hard.StartExplorationEncounter("earth-3", pose).Success);
        Assert.Equal("earth-3", game.Load().Profile.Exploration.PendingEncounterId);
        // While an encounter is pending, shards cannot be collected.
        Assert.False(hard.Exploration.Collect("earth-rift-05").Success);
        Assert.Equal(BattleOutcome.SideBWins, Game.Fight(hard));
        Assert.True(hard.ReturnToExplorationAfterDefeat().Success);
        state = game.Load().Profile.Exploration;
        // After the defeat the pending encounter is cleared. The pose is reset to the rose-stone
        // checkpoint's pose, not the pose passed when the trial started.
        Assert.Equal((true, null, EarthExplorationCatalog.CheckpointPose("rose-stone")), (state.InZone, state.PendingEncounterId, state.Pose));

        flow = game.Load();
        Assert.True(flow.StartExplorationEncounter("earth-3", pose).Success);
        Assert.Equal(BattleOutcome.SideAWins, Game.Fight(flow));
        Assert.True(flow.CompleteCampaignBattle().Success);
        // Completing an exploration encounter returns the player to the zone, not to the world
        // map.
        Assert.Equal(PlayableDestination.Exploration, flow.Destination);
        Assert.True(flow.Exploration.Leave(true).Success);
        state = game.Load().Profile.Exploration;
        Assert.Equal((false, true), (state.InZone, state.PortalCompleted));
        Assert.Equal(["earth-2", "earth-3"], state.CompletedEncounterIds);
    }
}
