/*
 * Builds a small combat setup for the domain tests: three creature ids, six ability ids, a
 * ContentCatalog that ties them together, and an Engine factory that wraps the catalog in a
 * CombatEngine with a two-entry element interaction table. The extension methods read the current
 * turn number and actor from the engine state on every call. A test can therefore issue actions
 * one after another without tracking whose turn it is.
 */
using Valberex.Domain;

namespace Valberex.Tests.Domain;

/// <summary>Small authored catalog: Fire beats Earth (x1.5), Earth against Fire is weak (x0.5).</summary>
internal static class DomainFixture
{
    /// <summary>
    /// G writes a small integer into the last group of a Guid, so ids stay the same across runs;
    /// for example, G(14) ends in 000000000014.
    /// </summary>
    public static readonly Guid Fire = G(1), Earth = G(2), Wall = G(3);
    public static readonly Guid Flame = G(11), Stun = G(12), Fear = G(13), Inferno = G(14), Mend = G(21), Rot = G(22);

    /// <summary>
    /// Each creature lists its ability ids, and those abilities are defined in the second list. Mur
    /// lists none. The two trailing collections are passed empty.
    /// </summary>
    public static readonly ContentCatalog Content = new(
        [
            new(Fire, "Ognik", Element.Fire, new CreatureStats(100, 10, 13, 4, 5), [Flame, Stun, Fear, Inferno], "art/ognik"),
            new(Earth, "Głaz", Element.Earth, new CreatureStats(100, 10, 9, 6, 5), [Mend, Rot], "art/glaz"),
            new(Wall, "Mur", Element.Earth, new CreatureStats(40, 0, 1, 50, 1), [], "art/mur"),
        ],
        [
            Ability(Flame, Element.Fire, 4, 10, AbilityEffectType.Damage, AbilityTargetType.Enemy),
            Ability(Stun, Element.Fire, 2, 0, AbilityEffectType.Status, AbilityTargetType.Enemy, new(StatusEffectType.Stun, 3)),
            Ability(Fear, Element.Fire, 2, 0, AbilityEffectType.Status, AbilityTargetType.Enemy, new(StatusEffectType.Fear, 2)),
            Ability(Inferno, Element.Fire, 11, 30, AbilityEffectType.Damage, AbilityTargetType.Enemy),
            Ability(Mend, Element.Earth, 3, 30, AbilityEffectType.Heal, AbilityTargetType.Ally),
            Ability(Rot, Element.Earth, 1, 0, AbilityEffectType.Status, AbilityTargetType.Enemy, new(StatusEffectType.DamageOverTime, 5, 7)),
        ],
        [], []);

    /// <summary>
    /// When rules and board are omitted, they reach CombatEngine as null. Only the two Fire/Earth
    /// pairings appear in the interaction table.
    /// </summary>
    public static CombatEngine Engine(Guid[] sideA, Guid[] sideB, CombatRules? rules = null, StoneBoard? board = null) =>
        new(Content, sideA, sideB, rules, new(
            [new((Element.Fire, Element.Earth), ElementInteraction.Advantage), new((Element.Earth, Element.Fire), ElementInteraction.Disadvantage)],
            1.5m, 0.5m), board);

    /// <summary>
    /// The action is stamped with the turn number and actor current at the moment of the call, so
    /// after the turn advances the same helper acts for the next actor.
    /// </summary>
    public static ActionResult Attack(this CombatEngine e, string target) => e.Execute(new BasicAttackAction(e.State.Turn.Number, e.State.Turn.ActorId, target));
    public static ActionResult Use(this CombatEngine e, Guid ability, string target) => e.Execute(new UseAbilityAction(e.State.Turn.Number, e.State.Turn.ActorId, target, ability));
    /// <summary>
    /// params lets a test list cells inline; for example, Chain("x", 2, 1, 0) builds StoneChain([2,
    /// 1, 0]).
    /// </summary>
    public static ActionResult Chain(this CombatEngine e, string target, params int[] cells) => e.Execute(new StoneChainAction(e.State.Turn.Number, e.State.Turn.ActorId, target, new StoneChain(cells)));
    public static Combatant Unit(this CombatEngine e, string id) => e.State.GetCombatant(id);

    /// <summary>
    /// Every fixture ability gets the same display name; they differ only in id, element, cost,
    /// power, effect, target and optional status.
    /// </summary>
    private static AbilityDefinition Ability(Guid id, Element element, int cost, int power, AbilityEffectType effect, AbilityTargetType target, StatusDefinition? status = null) =>
        new(new Ability(id, "Zdolność", element, cost, power), effect, target, status);

    /// <summary>
    /// The format zero-pads i to twelve digits, the width of a Guid's last group, so i must stay
    /// below 10^12 for Guid.Parse to accept it.
    /// </summary>
    private static Guid G(int i) => Guid.Parse($"00000000-0000-0000-0000-{i:000000000000}");
}
