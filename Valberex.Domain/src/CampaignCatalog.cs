/*
 * Defines the fixed campaign content: every world region and five Earth nodes linked in a straight
 * line. Each node after the first requires the one before it and points to the next. GetNode looks
 * a node up by id.
 */
namespace Valberex.Domain;

/// <summary>Built-in deterministic campaign graph. Gameplay content is deliberately minimal.</summary>
public static class CampaignCatalog
{
    /// <summary>
    /// Lists every WorldRegion value in enum order, although every node below belongs to Earth.
    /// </summary>
    public static IReadOnlyList<WorldRegion> Regions { get; } = Array.AsReadOnly(Enum.GetValues<WorldRegion>());

    public static IReadOnlyList<CampaignNode> EarthNodes { get; } = Array.AsReadOnly(new[]
    {
        Node(1, "Szept kamienia", CampaignNodeType.Story),
        Node(2, "Przełęcz popiołów", CampaignNodeType.Battle),
        Node(3, "Strażnicy korzeni", CampaignNodeType.Battle),
        Node(4, "Skarbiec przodków", CampaignNodeType.Reward, new CampaignReward("100 Coins · wartość testowa", new CoinsReward(100L))),
        Node(5, "Serce góry", CampaignNodeType.Boss)
    });

    /// <summary>
    /// Ids are matched with ordinal string equality. An unknown id throws ArgumentException instead
    /// of returning null.
    /// </summary>
    public static CampaignNode GetNode(string id) =>
        EarthNodes.FirstOrDefault(node => node.Id == id) ?? throw new ArgumentException("Unknown campaign node.", nameof(id));

    /// <summary>
    /// Order n gives id earth-n. For example, order 3 yields earth-3, which requires earth-2 and
    /// links to earth-4, while order 5 gets no next ids.
    /// </summary>
    private static CampaignNode Node(
        int order,
        string name,
        CampaignNodeType type,
        params CampaignReward[] rewards) => new(
            $"earth-{order}", WorldRegion.Earth, name, type, order,
            order == 1 ? new UnlockRequirement.StartingNode() : new UnlockRequirement.CompletedNode($"earth-{order - 1}"),
            order < 5 ? new[] { $"earth-{order + 1}" } : Array.Empty<string>(),
            rewards);
}
