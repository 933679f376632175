using Valberex.Domain;

namespace Valberex.Application;

public sealed record BattleCombatantSnapshot(
    string Id, Guid DefinitionId, int Health, int Magic, int MaxHealth, int MaxMagic,
    IReadOnlyList<StatusSnapshot> Statuses, IReadOnlyDictionary<Element, int> Charges);

/// <summary>
/// Attack is pinned to 1, so a default (zero) kind matches no named member; the later members
/// follow as 2 through 7. CreatureAttack is a resolved stone chain of any stone type.
/// </summary>
public enum BattleVisualActionKind { Attack = 1, Ability, Guard, Defer, Interrupt, Fled, CreatureAttack }
/// <summary>
/// Before and After hold each combatant's state around this action.
/// </summary>
public sealed record BattlePresentationAction(
    long Sequence, BattleSide Side, string ActorId, string? TargetId, Element Element, BattleVisualActionKind Kind,
    int Turn, IReadOnlyList<DamageResult> Damage, AbilityUseResult? Ability,
    IReadOnlyList<BattleCombatantSnapshot> Before, IReadOnlyList<BattleCombatantSnapshot> After, BattleOutcome Outcome);
