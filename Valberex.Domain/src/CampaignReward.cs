/*
 * Pairs a validated display name with a non-null reward; as a record, two instances holding an
 * equal name and reward compare equal.
 */
namespace Valberex.Domain;

/// <summary>Named reward granted by a campaign node.</summary>
public sealed record CampaignReward
{
    public string DisplayName { get; }
    public Reward Reward { get; }

    public CampaignReward(string displayName, Reward reward)
    {
        DisplayName = Guard.Name(displayName, nameof(displayName));
        ArgumentNullException.ThrowIfNull(reward);
        Reward = reward;
    }
}
