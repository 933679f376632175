/*
 * Defines the requests for battle actions, the records returned as their results, and the
 * Combatant that holds one creature's changing battle state. Combatant lets any caller read its
 * health, magic, statuses and element charges, but only code in the same assembly can change them.
 * Its read-only views wrap the internal collections rather than copying them.
 */
using System.Collections.ObjectModel;

namespace Valberex.Domain;

public abstract record BattleAction(int ExpectedTurn, string ActorId, string TargetId);

public sealed record BasicAttackAction(int ExpectedTurn, string ActorId, string TargetId) : BattleAction(ExpectedTurn, ActorId, TargetId);

public sealed record UseAbilityAction(int ExpectedTurn, string ActorId, string TargetId, Guid AbilityId) : BattleAction(ExpectedTurn, ActorId, TargetId);

public sealed record DamageResult(string SourceId, string TargetId, int Amount, int RemainingHealth, bool KnockedOut);
public sealed record AbilityUseResult(Guid AbilityId, int MagicSpent, int Healing, bool StatusApplied);
public sealed record ActionResult(bool Accepted, string? Error, int Turn, IReadOnlyList<DamageResult> Damage, AbilityUseResult? Ability = null);
public sealed record StatusSnapshot(StatusEffectType Type, int RemainingTurns, int Power);

public sealed class Combatant
{
    public string Id { get; }
    public BattleSide Side { get; }
    public CreatureDefinition Definition { get; }
    public int Health { get; internal set; }
    public int Magic { get; internal set; }
    /// <summary>
    /// Counts as knocked out only when Health is exactly zero, so a negative value would not count.
    /// </summary>
    public bool IsKnockedOut => Health == 0;
    internal List<StatusSnapshot> ActiveStatuses { get; } = new();
    internal Dictionary<Element, int> Charges { get; } = new();
    internal int ControlProtection { get; set; }
    public IReadOnlyList<StatusSnapshot> Statuses => ActiveStatuses.AsReadOnly();
    public IReadOnlyDictionary<Element, int> ElementCharges { get; }

    internal Combatant(string id, BattleSide side, CreatureDefinition definition)
    {
        Id = id;
        Side = side;
        Definition = definition;
        // Every combatant starts at full health and magic, taken from its definition's base stats.
        Health = definition.BaseStats.MaxHealth;
        Magic = definition.BaseStats.MaxMagic;
        // Wraps Charges rather than copying it, so later changes to Charges show through
        // ElementCharges.
        ElementCharges = new ReadOnlyDictionary<Element, int>(Charges);
    }
}
