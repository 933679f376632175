/*
 * Turns a selected chain of three to five identical, adjacent stones into a scaled effect.
 * StoneRules holds base values per stone kind and three chain-length multipliers, validated once
 * at construction; StoneEffectResolver reads them, checks the chain against a board and returns
 * either an error code or the resolution, without changing the board.
 */
namespace Valberex.Domain;

/// <summary>Immutable result of resolving a (3-5)-stone chain into an effect.</summary>
public sealed record StoneResolveResult(bool Accepted, string Error, StoneResolution? Effect);

/// <summary>Specification values for attack/health/magic/element stones and the fixed chain multipliers.</summary>
public sealed class StoneRules
{
    public int Attack { get; }
    public int Health { get; }
    public int Magic { get; }
    public int ElementCharge { get; }
    /// <summary>
    /// Index 0, 1 and 2 hold the multipliers for chains of three, four and five stones.
    /// </summary>
    public IReadOnlyList<int> Multipliers { get; }

    public StoneRules(
        int attack = 4, int health = 6, int magic = 3, int elementCharge = 10,
        int chain3 = 1, int chain4 = 2, int chain5 = 3)
    {
        Attack = Guard.Positive(attack, nameof(attack));
        Health = Guard.Positive(health, nameof(health));
        Magic = Guard.Positive(magic, nameof(magic));
        ElementCharge = Guard.Positive(elementCharge, nameof(elementCharge));
        // Tiers must be positive and non-decreasing, so a longer chain never scores less.
        if (chain3 <= 0 || chain4 < chain3 || chain5 < chain4) throw new ArgumentException("Invalid chain tiers.");
        // Since chain5 is the largest tier, this bounds every value-times-multiplier product;
        // defaults give 10 * 3 = 30.
        if ((long)new[] { attack, health, magic, elementCharge }.Max() * chain5 > int.MaxValue) throw new ArgumentException("Stone values overflow.");
        Multipliers = Array.AsReadOnly(new[] { chain3, chain4, chain5 });
    }
}

/// <summary>Resolves a single, already-selected chain against a board without mutating domain state.</summary>
public sealed class StoneEffectResolver
{
    private readonly StoneRules _rules;

    public StoneEffectResolver(StoneRules? rules = null) => _rules = rules ?? new StoneRules();

    public StoneResolveResult Resolve(StoneBoard board, StoneChain chain)
    {
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(chain);
        var indices = chain.CellIndices;
        if (indices.Count < 3 || indices.Count > 5) return new(false, "ChainLengthMustBe3To5", null);
        if (indices.Any(i => i < 0 || i >= board.Cells.Count) || indices.Distinct().Count() != indices.Count) return new(false, "InvalidChainCells", null);
        var stone = board.Cells[indices[0]];
        // Every cell must hold a stone equal to the first one; an empty first cell is rejected.
        if (stone is null || indices.Any(i => board.Cells[i] != stone)) return new(false, "MixedOrConsumedStones", null);
        // Only consecutive pairs are checked, so the index order is the path traced across the
        // board.
        for (var i = 1; i < indices.Count; i++) if (!board.AreAdjacent(indices[i - 1], indices[i])) return new(false, "NonAdjacentChain", null);
        // Example: four cells select index 1, so with defaults an attack chain deals 4 * 2 = 8.
        var multiplier = _rules.Multipliers[indices.Count - 3];
        StoneResolution effect = stone switch
        {
            Stone.Basic { Type: StoneType.Attack } => new AttackStoneResolution(_rules.Attack * multiplier),
            Stone.Basic { Type: StoneType.Health } => new HealthStoneResolution(_rules.Health * multiplier),
            Stone.Basic { Type: StoneType.Magic } => new MagicStoneResolution(_rules.Magic * multiplier),
            Stone.Elemental e => new ElementStoneResolution(e.Element, _rules.ElementCharge * multiplier),
            _ => throw new InvalidOperationException("Unknown stone variant.")
        };
        return new(true, "", effect);
    }
}
