/*
 * Tests the JSON save service and its codec against real files. A truncated save falls back to its
 * backup. A save of a newer version is left untouched and refused by every operation. A full
 * profile must serialize to the same JSON after one round trip.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class SaveTests
{
    [Fact] // job 10: MainMenu → InspectSave, LoadGame (with RestoreBackup on a recovered save)
    public void Continue_loads_the_game_and_a_corrupt_save_is_recovered_from_its_backup()
    {
        using var game = new Game();
        game.Atlas();
        Assert.True(game.Load().CompleteCampaignNode("earth-1").Success);
        // The save is cut down to invalid JSON.
        File.WriteAllText(game.SavePath, "{\"version\":1,");

        var loaded = game.Save.Load();
        // The broken file yields the backup's profile with the RecoveredBackup status.
        Assert.Equal(SaveLoadStatus.RecoveredBackup, loaded.Status);
        Assert.Equal(TutorialStep.Complete, loaded.Profile!.TutorialStep);
        // Saving is refused until RestoreBackup runs, and the restore keeps one corrupt-* copy of
        // the broken file beside the save.
        Assert.False(game.Save.Save(loaded.Profile).Success);
        Assert.True(game.Save.RestoreBackup().Success);
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(game.SavePath)!, "profile-v1.json.corrupt-*"));

        var flow = game.Load();
        Assert.Equal(PlayableDestination.WorldMap, flow.Destination);
        // After the restore the session opens on the world map, and earth-1 can be completed and
        // read back as Completed.
        Assert.True(flow.CompleteCampaignNode("earth-1").Success);
        Assert.Equal(CampaignNodeState.Completed, game.Load().Profile.Campaign.GetState("earth-1"));
    }

    [Fact] // job 10 and the save file's guard: a newer save is neither loaded, masked by its backup, nor overwritten
    public void A_save_of_an_unsupported_version_is_refused_and_kept()
    {
        using var game = new Game();
        var profile = game.Start().Profile;
        // Only the version number changes; the rest is a valid save.
        var newer = File.ReadAllText(game.SavePath).Replace("\"version\":1", "\"version\":2");
        File.WriteAllText(game.SavePath, newer);

        var loaded = game.Save.Load();
        Assert.Equal((SaveLoadStatus.UnsupportedVersion, null), (loaded.Status, loaded.Profile));
        Assert.False(game.Save.Save(profile).Success);
        Assert.False(game.Save.RestoreBackup().Success);
        // Load, save and restore are all refused, and the file still holds the newer text.
        Assert.Equal(newer, File.ReadAllText(game.SavePath));
    }

    [Fact]
    public void Codec_round_trips_a_whole_profile_and_refuses_other_versions()
    {
        var codec = new SaveGameCodec(Game.Content);
        var eos = Game.Eos().WithPersonality(new EosPersonality([1, 0, 2])).WithPrimaryBond(Game.Cat);
        var cards = new[] { Game.Cat, Game.Lady, Game.Guardian }.Select(id =>
            new OwnedCard(id, new BindingCard(Guid.NewGuid(), Game.Content.Creatures[id].CreateInstance(Guid.NewGuid(), 2), eos.Id))).ToArray();
        var journey = new JourneyState(new BondVictoryMemory(Game.Cat, "neris-pass", Guid.NewGuid()), ["neris-pass"], "earth-3",
            new BattleVictoryCheckpoint("earth-3", 9, 70, 2, [new VictorySurvivor(Game.Cat, 12)]));
        var forest = new EarthExplorationState(inZone: true, pose: new(1, 2, 3, 4, 5, .5f), collectedShardIds: ["earth-rift-03"],
            memoryDiscovered: true, completedEncounterIds: ["earth-2"], checkpointId: "rose-stone");
        var profile = new PlayerProfile(eos, CampaignProgress.Restore(["earth-1", "earth-2"]), new Wallet(250, 7), cards,
            new GameSettings(.5m, true), cards.Select(c => c.Card.Id), TutorialStep.Complete, ["piskorz_popiolow"], null, journey, forest);

        var json = codec.Serialize(profile);
        var read = codec.Deserialize(json);
        // Serializing the read profile again must give the same JSON, so every field written
        // survives the trip.
        Assert.Equal(json, codec.Serialize(read));
        Assert.Equal((2, 12, new ExplorationPose(1, 2, 3, 4, 5, .5f)), (read.Cards[0].Card.Creature.Level, read.Journey.PendingVictory!.Survivors[0].Health, read.Exploration.Pose));
        Assert.Throws<UnsupportedSaveVersionException>(() => codec.Deserialize(json.Replace("\"version\":1", "\"version\":2")));
        // A save with no version field is a format error, not a version error.
        Assert.Throws<FormatException>(() => codec.Deserialize(json.Replace("\"version\":1,", "")));
    }
}
