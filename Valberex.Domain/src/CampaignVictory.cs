/*
 * Validates and holds two immutable results of winning a fight: a battle checkpoint and a bond's
 * memory of a victory. The checkpoint constructor looks the node up in CampaignCatalog and accepts
 * only Battle or Boss nodes. It copies the survivor list into its own read-only array, so later
 * edits to the caller's list do not reach the stored survivors.
 */
namespace Valberex.Domain;

public sealed record VictorySurvivor(Guid DefinitionId, int Health);

/// <summary>
/// Record of a won battle; only Battle or Boss campaign nodes qualify.
/// </summary>
public sealed class BattleVictoryCheckpoint
{
    public string NodeId { get; }
    public int Turns { get; }
    public long TotalDamage { get; }
    public int AbilityUses { get; }
    public IReadOnlyList<VictorySurvivor> Survivors { get; }

    public BattleVictoryCheckpoint(string nodeId, int turns, long totalDamage, int abilityUses, IReadOnlyList<VictorySurvivor> survivors)
    {
        var node = CampaignCatalog.GetNode(nodeId);
        if (node.Type is not (CampaignNodeType.Battle or CampaignNodeType.Boss) || turns < 1 || totalDamage < 0 || abilityUses < 0)
            throw new ArgumentException("Invalid victory checkpoint.");
        ArgumentNullException.ThrowIfNull(survivors);
        var source = survivors.ToArray();
        // A valid team has 1 to 4 survivors. Each must be non-null, have a non-empty definition id
        // and at least 1 health, and no definition id may repeat.
        if (source.Length is < 1 or > 4 || source.Any(s => s is null || s.DefinitionId == Guid.Empty || s.Health < 1) ||
            source.Select(s => s.DefinitionId).Distinct().Count() != source.Length) throw new ArgumentException("Invalid victory survivors.");
        NodeId = nodeId; Turns = turns; TotalDamage = totalDamage; AbilityUses = abilityUses;
        Survivors = Array.AsReadOnly(source);
    }
}

public sealed class BondVictoryMemory
{
    public Guid DefinitionId { get; }
    public string EncounterId { get; }
    public Guid? BotIdentityId { get; }

    public BondVictoryMemory(Guid definitionId, string encounterId, Guid? botIdentityId = null)
    {
        DefinitionId = Guard.Id(definitionId, nameof(definitionId));
        EncounterId = Guard.Name(encounterId, nameof(encounterId));
        // The 80-character limit applies to the trimmed id. A bot identity may be null, but an
        // empty Guid is rejected.
        if (EncounterId.Length > 80 || botIdentityId == Guid.Empty) throw new ArgumentException("Invalid victory memory.");
        BotIdentityId = botIdentityId;
    }
}
