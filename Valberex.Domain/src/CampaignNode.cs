/*
 * Validates and stores one campaign step: its id, region, name, type, positive order, unlock rule,
 * outgoing links and rewards. The link and reward sequences are copied into new arrays and exposed
 * through read-only wrappers, so later changes to the caller's collections do not reach the node.
 */
namespace Valberex.Domain;

/// <summary>Immutable graph node. World content can grow without changing traversal rules.</summary>
public sealed class CampaignNode
{
    public string Id { get; }
    public WorldRegion Region { get; }
    public string DisplayName { get; }
    public CampaignNodeType Type { get; }
    public int Order { get; }
    public UnlockRequirement UnlockRequirement { get; }
    public IReadOnlyList<string> NextNodeIds { get; }
    public IReadOnlyList<CampaignReward> Rewards { get; }

    public CampaignNode(
        string id,
        WorldRegion region,
        string displayName,
        CampaignNodeType type,
        int order,
        UnlockRequirement unlockRequirement,
        IEnumerable<string> nextNodeIds,
        IEnumerable<CampaignReward> rewards)
    {
        Id = Guard.Name(id, nameof(id));
        // Both enums are checked before assignment, so an undefined cast value never gets stored.
        if (!Enum.IsDefined(region)) throw new ArgumentOutOfRangeException(nameof(region));
        if (!Enum.IsDefined(type)) throw new ArgumentOutOfRangeException(nameof(type));
        Region = region;
        DisplayName = Guard.Name(displayName, nameof(displayName));
        Type = type;
        Order = Guard.Positive(order, nameof(order));
        ArgumentNullException.ThrowIfNull(unlockRequirement);
        ArgumentNullException.ThrowIfNull(nextNodeIds);
        ArgumentNullException.ThrowIfNull(rewards);
        UnlockRequirement = unlockRequirement;
        // Each link is passed through Guard.Name before the checks below. A link to this node's
        // own id throws, as does a repeated id under ordinal comparison, such as earth-2 listing
        // earth-2 or listing earth-3 twice.
        var connections = nextNodeIds.Select(value => Guard.Name(value, nameof(nextNodeIds))).ToArray();
        if (connections.Contains(Id) || connections.Distinct(StringComparer.Ordinal).Count() != connections.Length)
            throw new ArgumentException("Connections must be unique and cannot target the same node.", nameof(nextNodeIds));
        NextNodeIds = Array.AsReadOnly(connections);
        // The rewards are copied once and then checked for null entries. An empty sequence is
        // allowed; catalog nodes without rewards pass none.
        var rewardArray = rewards.ToArray();
        if (rewardArray.Any(reward => reward is null)) throw new ArgumentException("Rewards cannot contain null.", nameof(rewards));
        Rewards = Array.AsReadOnly(rewardArray);
    }
}
