/*
 * Holds the current play flow and the shared content catalog and save service in static state, so
 * scenes can reach them across scene changes. Onboarding calls first build a profile through
 * CommitIdentity, then refine it with AnswerPersonality and SetPrimaryBond. Each step saves
 * through SaveIdentityIfSafe before it touches the in-memory profile, except SetPrimaryBond, which
 * never writes to disk. LoadGame rebuilds the flow from disk, restoring the backup first when the
 * load reports RecoveredBackup. DestinationScene then maps the flow's destination to a scene path.
 */
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Infrastructure;
using System.Linq;

namespace Valberex.Eos;

/// <summary>
/// The only scene-side owner of v1 hierarchy. Snapshots stay immutable;
/// only this session may select another Eos.
/// </summary>
internal static class EosCreationSession
{
    private static ContentCatalog? _content;
    private static JsonSaveGameService? _save;

    internal static PlayableSession? Flow { get; private set; }
    internal static GameSession? ProfileSession => Flow?.ProfileSession;
    internal static EosAvatar? Current => ProfileSession?.Current.Eos;
    /// <summary>
    /// The catalog is parsed once, on first access.
    /// </summary>
    internal static ContentCatalog Content => _content ??= ContentJson.Parse(FileAccess.GetFileAsString("res://data/content/v1.json"));
    /// <summary>
    /// The codec is built from Content, so the first use of Save also loads the catalog.
    /// </summary>
    internal static JsonSaveGameService Save => _save ??= new(ProjectSettings.GlobalizePath("user://saves/profile-v1.json"), new SaveGameCodec(Content));
    internal static SaveLoadResult? LastLoad { get; private set; }
    /// <summary>
    /// True only in debug builds launched with "--dev-campaign" among the user arguments.
    /// </summary>
    internal static bool DevelopmentCampaign => OS.HasFeature("debug") && System.Array.Exists(OS.GetCmdlineUserArgs(), arg => arg == "--dev-campaign");

    internal static void Store(EosAvatar avatar)
    {
        System.ArgumentNullException.ThrowIfNull(avatar);
        // Unlike CommitIdentity, this builds a flow without writing anything to disk.
        Flow = new(Content, new GameSession(PlayerProfile.New(avatar)), Save);
    }

    /// <summary>
    /// Clearing Flow makes DestinationScene fall back to the Eos creation scene.
    /// </summary>
    internal static void NewGame() => Flow = null;

    internal static OnboardingResult CommitIdentity(EosAvatar avatar)
    {
        var profile = PlayerProfile.New(avatar);
        // If the save fails, the earlier Flow is left unchanged.
        var saved = SaveIdentityIfSafe(profile);
        if (!saved.Success)
            return saved;
        Flow = new(Content, new GameSession(profile), Save);
        return new(true, "");
    }

    internal static OnboardingResult AnswerPersonality(int questionIndex, int answerIndex)
    {
        // Personality answers are accepted only until starter cards exist.
        if (Flow is null || Flow.Profile.StarterCardIds.Count != 0)
            return new(false, "Ten moment już minął.");
        try
        {
            var profile = Flow.Profile.WithEos(Flow.Profile.Eos.WithPersonality(
                Flow.Profile.Eos.Personality.Answer(questionIndex, answerIndex)));
            var saved = SaveIdentityIfSafe(profile);
            // The live profile is replaced only after a successful save, so memory never runs
            // ahead of disk.
            if (saved.Success) Flow.ProfileSession.Replace(profile);
            return saved;
        }
        catch (System.Exception exception) when (exception is System.ArgumentException or System.InvalidOperationException)
        {
            return new(false, exception.Message);
        }
    }

    internal static OnboardingResult SetPrimaryBond(System.Guid definitionId)
    {
        // The bond must come from the starter draft.
        if (Flow is null || Flow.Profile.StarterCardIds.Count != 0 || !Flow.StarterDraft.Contains(definitionId))
            return new(false, "Wybierz główną więź spośród swojej drużyny.");
        Flow.ProfileSession.Replace(Flow.Profile.WithEos(Flow.Profile.Eos.WithPrimaryBond(definitionId)));
        return new(true, "");
    }

    private static OnboardingResult SaveIdentityIfSafe(PlayerProfile profile)
    {
        var existing = Save.Load();
        // A loaded save for a different Eos id is reported as success without writing, so existing
        // progress is kept.
        if (existing.Status == SaveLoadStatus.Loaded && existing.Profile!.Eos.Id != profile.Eos.Id)
            return new(true, ""); // Profile store never overwrites an existing progress save.
        // Any status other than Loaded or NotFound aborts with the load's message.
        if (existing.Status is not SaveLoadStatus.Loaded and not SaveLoadStatus.NotFound)
            return new(false, existing.Message);
        var write = Save.Save(profile);
        return new(write.Success, write.Message);
    }

    internal static SaveLoadResult InspectSave()
    {
        var loaded = Save.Load();
        // LastLoad records the most recent inspection, whichever method triggered it.
        LastLoad = loaded;
        return loaded;
    }

    internal static OnboardingResult LoadGame()
    {
        var loaded = InspectSave();
        // Only RecoveredBackup triggers a backup restore; other failed statuses fall through to the
        // null-profile check.
        if (loaded.Status == SaveLoadStatus.RecoveredBackup)
        {
            var backup = Save.RestoreBackup();
            if (!backup.Success) return new(false, backup.Message);
            // The save is read again after the restore, so the profile comes from the restored
            // file.
            loaded = InspectSave();
        }
        if (loaded.Profile is null)
            return new(false, loaded.Message);
        Flow = new(Content, new GameSession(loaded.Profile), Save);
        return new(true, "");
    }

    /// <summary>
    /// A null Flow or an unlisted destination opens the creation scene. Campaign battles reuse the
    /// tutorial battle scene.
    /// </summary>
    internal static string DestinationScene => Flow?.Destination switch
    {
        PlayableDestination.StarterSelection => Current?.Personality.IsComplete == true
            ? "res://scenes/ui/StarterSelection.tscn"
            : "res://scenes/ui/PersonalityRitual.tscn",
        PlayableDestination.TutorialBattle => "res://scenes/ui/TutorialBattle.tscn",
        PlayableDestination.CampaignBattle => "res://scenes/ui/TutorialBattle.tscn",
        PlayableDestination.RewardReveal => "res://scenes/ui/CardReveal.tscn",
        PlayableDestination.VictoryResult => "res://scenes/ui/BattleResult.tscn",
        PlayableDestination.Exploration => "res://scenes/exploration/EarthExploration.tscn",
        PlayableDestination.WorldMap => "res://scenes/ui/WorldMap.tscn",
        _ => "res://scenes/ui/CreateEos.tscn"
    };
}
