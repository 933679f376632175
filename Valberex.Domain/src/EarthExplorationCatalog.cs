/*
 * Models a player's position and progress inside one exploration zone as immutable values.
 * ExplorationPose bounds coordinates and angles. The catalog fixes the zone id, twelve shard ids,
 * two encounter ids and two named checkpoint poses. EarthExplorationState checks its ledger
 * against that catalog in its constructor, and every transition method builds a new state through
 * that constructor, so each step re-runs the validation. A typical run is Enter, move and Collect,
 * then BeginEncounter, which stores a pending encounter. CompleteEncounter or ReturnFromDefeat
 * clears it, and Leave exits the zone.
 */
namespace Valberex.Domain;

public sealed record ExplorationPose
{
    public float X { get; }
    public float Y { get; }
    public float Z { get; }
    public float BodyYaw { get; }
    public float CameraYaw { get; }
    public float CameraPitch { get; }

    /// <summary>
    /// With no arguments this is the arrival pose: x 0, y 0, z 65, both yaws 0, pitch -0.16.
    /// </summary>
    public ExplorationPose(
        float x = 0, float y = 0, float z = 65, float bodyYaw = 0,
        float cameraYaw = 0, float cameraPitch = -.16f)
    {
        bool Unsafe(float value) => !float.IsFinite(value);
        // NaN and infinities are rejected first. After that, x and z must lie within ±78, y within
        // -8 to 24, and each yaw within ±1000 (yaws are not wrapped). Pitch must lie between -1.3
        // and 0.8.
        if (new[] { x, y, z, bodyYaw, cameraYaw, cameraPitch }.Any(Unsafe) ||
            Math.Abs(x) > 78 || Math.Abs(z) > 78 || y is < -8 or > 24 ||
            Math.Abs(bodyYaw) > 1000 || Math.Abs(cameraYaw) > 1000 ||
            cameraPitch is < -1.3f or > .8f) throw new ArgumentException("Invalid exploration position.");
        X = x;
        Y = y;
        Z = z;
        BodyYaw = bodyYaw;
        CameraYaw = cameraYaw;
        CameraPitch = cameraPitch;
    }
}

public static class EarthExplorationCatalog
{
    public const string ZoneId = "earth-mosswood-v1";
    public const string MemoryText = "Pod korzeniami drży cudza obietnica: „Jeśli świat zapomni, odnajdź mnie w świetle róży”. Twoja więź odpowiada cichym pulsem.";
    /// <summary>
    /// Produces "earth-rift-01" through "earth-rift-12", since the :00 format pads to two digits.
    /// </summary>
    public static IReadOnlyList<string> ShardIds { get; } =
        Array.AsReadOnly(Enumerable.Range(1, 12).Select(i => $"earth-rift-{i:00}").ToArray());
    public static IReadOnlyList<string> EncounterIds { get; } = Array.AsReadOnly(new[] { "earth-2", "earth-3" });

    /// <summary>
    /// "rose-stone" sits at x 0, y 0, z -7 with default angles. Any other unknown id throws, and
    /// both the constructor and ReturnFromDefeat rely on that throw.
    /// </summary>
    public static ExplorationPose CheckpointPose(string id) => id switch
    {
        "arrival" => new(),
        "rose-stone" => new(0, 0, -7),
        _ => throw new ArgumentException("Unknown exploration checkpoint.")
    };
}

public sealed class EarthExplorationState
{
    public string ZoneId { get; }
    public bool InZone { get; }
    public ExplorationPose Pose { get; }
    public IReadOnlyList<string> CollectedShardIds { get; }
    public bool MemoryDiscovered { get; }
    public IReadOnlyList<string> CompletedEncounterIds { get; }
    public string CheckpointId { get; }
    public bool PortalCompleted { get; }
    public string? PendingEncounterId { get; }

    public EarthExplorationState(
        string zoneId = EarthExplorationCatalog.ZoneId, bool inZone = false, ExplorationPose? pose = null,
        IReadOnlyList<string>? collectedShardIds = null, bool memoryDiscovered = false,
        IReadOnlyList<string>? completedEncounterIds = null, string checkpointId = "arrival",
        bool portalCompleted = false, string? pendingEncounterId = null)
    {
        if (zoneId != EarthExplorationCatalog.ZoneId) throw new ArgumentException("Unknown exploration zone.");
        // Called only so that an unknown checkpoint id throws; the returned pose is discarded.
        EarthExplorationCatalog.CheckpointPose(checkpointId);
        var shards = collectedShardIds?.ToArray() ?? [];
        var encounters = completedEncounterIds?.ToArray() ?? [];
        // Rejects duplicate ids, compared ordinally, and any shard or encounter id that is not in
        // the catalog.
        if (shards.Distinct(StringComparer.Ordinal).Count() != shards.Length ||
            shards.Any(id => !EarthExplorationCatalog.ShardIds.Contains(id)) ||
            encounters.Distinct(StringComparer.Ordinal).Count() != encounters.Length ||
            encounters.Any(id => !EarthExplorationCatalog.EncounterIds.Contains(id)))
            throw new ArgumentException("Invalid exploration discovery ledger.");
        // A pending encounter is allowed only while in the zone. It must be a catalog encounter
        // that is not yet completed.
        if (pendingEncounterId is not null && (!inZone ||
            !EarthExplorationCatalog.EncounterIds.Contains(pendingEncounterId) || encounters.Contains(pendingEncounterId)))
            throw new ArgumentException("Invalid exploration return context.");
        // Because the ids are distinct and come from a two-entry catalog, a length of 2 means both
        // encounters are done.
        if (portalCompleted && encounters.Length != 2)
            throw new ArgumentException("Portal requires both encounters.");
        ZoneId = zoneId; InZone = inZone; Pose = pose ?? new(); CollectedShardIds = Array.AsReadOnly(shards);
        MemoryDiscovered = memoryDiscovered; CompletedEncounterIds = Array.AsReadOnly(encounters);
        CheckpointId = checkpointId; PortalCompleted = portalCompleted; PendingEncounterId = pendingEncounterId;
    }

    public EarthExplorationState WithPose(ExplorationPose pose) => Copy(pose: pose);
    /// <summary>
    /// Entering keeps the last pose and the ledger, clears any pending encounter, and adds the zone
    /// encounters already completed on the campaign map.
    /// </summary>
    public EarthExplorationState Enter(IEnumerable<string> completedNodeIds) => new(
        ZoneId, true, Pose, CollectedShardIds, MemoryDiscovered,
        CompletedEncounterIds.Concat(completedNodeIds.Where(EarthExplorationCatalog.EncounterIds.Contains)).Distinct().ToArray(),
        CheckpointId, PortalCompleted, null);
    /// <summary>
    /// Not idempotent: collecting the same shard twice, or an unknown id, makes the constructor
    /// throw.
    /// </summary>
    public EarthExplorationState Collect(string id) => Copy(shards: CollectedShardIds.Append(id).ToArray());
    public EarthExplorationState DiscoverMemory() => Copy(memory: true);
    public EarthExplorationState Checkpoint(string id) => Copy(checkpoint: id);
    /// <summary>
    /// Marks the player as in the zone and stores the pose where the fight began. It throws if the
    /// id is unknown or already completed.
    /// </summary>
    public EarthExplorationState BeginEncounter(string id, ExplorationPose pose) =>
        new(ZoneId, true, pose, CollectedShardIds, MemoryDiscovered, CompletedEncounterIds, CheckpointId, PortalCompleted, id);
    /// <summary>
    /// Distinct makes completing the same encounter twice harmless. InZone is kept as it is and the
    /// pending encounter is cleared.
    /// </summary>
    public EarthExplorationState CompleteEncounter(string id) => new(
        ZoneId, InZone, Pose, CollectedShardIds, MemoryDiscovered,
        CompletedEncounterIds.Concat([id]).Distinct().ToArray(), CheckpointId, PortalCompleted, null);
    /// <summary>
    /// Restores the last checkpoint's pose, for example (0, 0, -7) for "rose-stone". Completed
    /// encounters stay unchanged, so the lost encounter remains open.
    /// </summary>
    public EarthExplorationState ReturnFromDefeat() => new(
        ZoneId, true, EarthExplorationCatalog.CheckpointPose(CheckpointId), CollectedShardIds, MemoryDiscovered,
        CompletedEncounterIds, CheckpointId, PortalCompleted, null);
    /// <summary>
    /// Once the portal flag is set it stays set. Leave(true) throws unless both encounters are
    /// completed.
    /// </summary>
    public EarthExplorationState Leave(bool throughPortal) => new(
        ZoneId, false, Pose, CollectedShardIds, MemoryDiscovered, CompletedEncounterIds, CheckpointId,
        PortalCompleted || throughPortal, null);

    /// <summary>
    /// A null argument keeps the current value. Encounters and the pending encounter always carry
    /// over unchanged.
    /// </summary>
    private EarthExplorationState Copy(ExplorationPose? pose = null, IReadOnlyList<string>? shards = null,
        bool? memory = null, string? checkpoint = null) => new(
            ZoneId, InZone, pose ?? Pose, shards ?? CollectedShardIds, memory ?? MemoryDiscovered,
            CompletedEncounterIds, checkpoint ?? CheckpointId, PortalCompleted, PendingEncounterId);
}
