/*
 * Tracks which catalog nodes one player has completed and derives each node's state from that set.
 * GetState looks the node up and reports Completed first; otherwise the node is Unlocked only when
 * its region is open and its unlock rule holds. CompleteNode refuses locked nodes. Restore replays
 * saved ids in ascending Order, so each node's predecessor is already completed when the node
 * itself is added.
 */
namespace Valberex.Domain;

/// <summary>One player's deterministic campaign progress.</summary>
public sealed class CampaignProgress
{
    private readonly HashSet<string> _completed = new(StringComparer.Ordinal);

    /// <summary>
    /// Ids come back in catalog order, not set order; restoring earth-2 and earth-1 lists earth-1
    /// first.
    /// </summary>
    public IReadOnlyList<string> CompletedNodeIds =>
        Array.AsReadOnly(CampaignCatalog.EarthNodes.Where(node => _completed.Contains(node.Id)).Select(node => node.Id).ToArray());

    public static CampaignProgress Restore(IEnumerable<string> completedNodeIds)
    {
        ArgumentNullException.ThrowIfNull(completedNodeIds);
        var ids = completedNodeIds.ToArray();
        // Duplicates throw before anything is replayed, and GetNode throws on unknown ids. A gap
        // such as earth-1 and earth-3 without earth-2 throws InvalidOperationException once
        // earth-3 is found locked.
        if (ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new ArgumentException("Duplicate completed node.");
        var progress = new CampaignProgress();
        foreach (var node in ids.Select(CampaignCatalog.GetNode).OrderBy(node => node.Order)) progress.CompleteNode(node.Id);
        return progress;
    }

    public bool IsRegionUnlocked(WorldRegion region)
    {
        if (!Enum.IsDefined(region)) throw new ArgumentOutOfRangeException(nameof(region));
        return region == WorldRegion.Earth;
    }

    public CampaignNodeState GetState(string nodeId)
    {
        var node = CampaignCatalog.GetNode(nodeId);
        if (_completed.Contains(node.Id)) return CampaignNodeState.Completed;
        // Any requirement type not matched here counts as unmet, which leaves the node Locked.
        var requirementMet = node.UnlockRequirement switch
        {
            UnlockRequirement.StartingNode => true,
            UnlockRequirement.CompletedNode requiredNode => _completed.Contains(requiredNode.NodeId),
            _ => false
        };
        return IsRegionUnlocked(node.Region) && requirementMet
            ? CampaignNodeState.Unlocked
            : CampaignNodeState.Locked;
    }

    public bool CompleteNode(string nodeId)
    {
        var state = GetState(nodeId);
        if (state == CampaignNodeState.Locked) throw new InvalidOperationException("The node is locked.");
        // Completing an already completed node passes the lock check, and Add then returns false.
        return _completed.Add(nodeId);
    }

    public bool IsRegionCompleted(WorldRegion region)
    {
        if (!IsRegionUnlocked(region)) return false;
        var nodes = CampaignCatalog.EarthNodes.Where(node => node.Region == region).ToArray();
        // A region with no nodes never counts as completed.
        return nodes.Length != 0 && nodes.All(node => _completed.Contains(node.Id));
    }
}
