/*
 * Holds the figures a bot can weigh for one complete action: damage, pressure, healing, magic
 * restored and spent, an optional status and consumed cells. The constructor checks the action and
 * kind and passes each number through Guard.NonNegative. A stone chain action is stored with a
 * newly built chain.
 */
namespace Valberex.Domain;

/// <summary>Public score metadata for one complete legal action.</summary>
public sealed class BotActionCandidate
{
    public BattleAction Action { get; }
    public BotActionKind Kind { get; }
    public int DirectDamage { get; }
    public int OffensivePressure { get; }
    public int Healing { get; }
    public int MagicRestored { get; }
    public int MagicCost { get; }
    public StatusDefinition? Status { get; }
    public int ConsumedCells { get; }

    public BotActionCandidate(
        BattleAction action,
        BotActionKind kind,
        int directDamage = 0,
        int offensivePressure = 0,
        int healing = 0,
        int magicRestored = 0,
        int magicCost = 0,
        StatusDefinition? status = null,
        int consumedCells = 0)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Enum.IsDefined rejects integers cast to BotActionKind that match no named member, so
        // such a kind is never stored.
        if (!Enum.IsDefined(kind)) throw new ArgumentOutOfRangeException(nameof(kind));
        // The with-expression builds a new StoneChain from the same cell indices, so the stored
        // record is a different instance from the argument. Any other action is stored as given.
        Action = action is StoneChainAction chainAction
            ? chainAction with { Chain = new StoneChain(chainAction.Chain.CellIndices) }
            : action;
        Kind = kind;
        DirectDamage = Guard.NonNegative(directDamage, nameof(directDamage));
        OffensivePressure = Guard.NonNegative(offensivePressure, nameof(offensivePressure));
        Healing = Guard.NonNegative(healing, nameof(healing));
        MagicRestored = Guard.NonNegative(magicRestored, nameof(magicRestored));
        MagicCost = Guard.NonNegative(magicCost, nameof(magicCost));
        Status = status;
        ConsumedCells = Guard.NonNegative(consumedCells, nameof(consumedCells));
    }
}
