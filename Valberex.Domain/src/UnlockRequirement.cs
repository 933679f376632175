namespace Valberex.Domain;

/// <summary>Explicit unlock rule; no wall-clock time or hidden data is involved.</summary>
public abstract record UnlockRequirement
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records, so the switch in campaign
    /// progress sees only these two cases.
    /// </summary>
    private UnlockRequirement()
    {
    }

    public sealed record StartingNode : UnlockRequirement;

    public sealed record CompletedNode : UnlockRequirement
    {
        public string NodeId { get; }
        public CompletedNode(string nodeId) => NodeId = Guard.Name(nodeId, nameof(nodeId));
    }
}
