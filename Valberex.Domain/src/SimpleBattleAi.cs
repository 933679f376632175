/*
 * Chooses the action for the combatant whose turn it is, using a fixed priority order. First comes
 * a basic attack that knocks out an enemy, then a heal on the most wounded eligible combatant.
 * Next comes an affordable enemy-targeting ability on a random roll, and otherwise a basic attack
 * on the lowest-health enemy. The engine supplies state and damage previews, the catalog resolves
 * ability IDs, and AiRules holds the heal threshold and ability-use chance.
 */
namespace Valberex.Domain;

public sealed class SimpleBattleAi
{
    private readonly ContentCatalog _content;
    private readonly IRandomSource _random;
    private readonly AiRules _rules;

    public SimpleBattleAi(ContentCatalog content, IRandomSource random, AiRules? rules = null)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(random);
        _content = content;
        _random = random;
        _rules = rules ?? new AiRules(35, 40);
    }

    public BattleAction ChooseAction(CombatEngine engine)
    {
        var state = engine.State;
        if (state.Result.Outcome != BattleOutcome.InProgress)
            throw new InvalidOperationException("Battle is finished.");
        var actor = state.GetCombatant(state.Turn.ActorId);
        // Sorting by health, with an ordinal ID tie-break, makes the target order the same for the
        // same state.
        var enemies = state.Combatants
            .Where(c => c.Side != actor.Side && !c.IsKnockedOut)
            .OrderBy(c => c.Health)
            .ThenBy(c => c.Id, StringComparer.Ordinal)
            .ToArray();
        // Because enemies are sorted, the first match is the lowest-health enemy that one basic
        // attack can finish.
        var lethal = enemies.FirstOrDefault(c => engine.PreviewBasicDamage(actor, c) >= c.Health);
        if (lethal is not null) return new BasicAttackAction(state.Turn.Number, actor.Id, lethal.Id);

        // The indexer relies on the catalog's check that creature ability IDs exist; abilities
        // costing more magic than the actor has are dropped.
        var abilities = actor.Definition.AbilityIds.Select(id => _content.Abilities[id])
            .Where(a => a.Ability.MagicCost <= actor.Magic).ToArray();
        foreach (var heal in abilities.Where(a => a.EffectType == AbilityEffectType.Heal))
        {
            // Multiplying in long avoids int overflow. With MaxHealth 80 and LowHealthPercent 35,
            // the limit is 2800, so health 28 qualifies and 29 does not. BaseStats.MaxHealth is
            // used, not a scaled value.
            var healTarget = state.Combatants
                .Where(c => !c.IsKnockedOut
                    && CombatEngine.ValidTarget(heal.TargetType, actor, c)
                    && c.Health * 100L <= (long)c.Definition.BaseStats.MaxHealth * _rules.LowHealthPercent)
                .OrderBy(c => c.Health / (decimal)c.Definition.BaseStats.MaxHealth)
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (healTarget is not null)
                return new UseAbilityAction(state.Turn.Number, actor.Id, healTarget.Id, heal.Id);
        }

        var offensive = abilities.Where(a => a.TargetType == AbilityTargetType.Enemy)
            .ToArray();
        // The second Next call runs only when the roll passes, so the number of values drawn
        // depends on the outcome. The chosen ability targets the lowest-health enemy, not a random
        // one.
        if (offensive.Length > 0 && _random.Next(100) < _rules.AbilityUsePercent)
            return new UseAbilityAction(state.Turn.Number, actor.Id, enemies[0].Id,
                offensive[_random.Next(offensive.Length)].Id);
        return new BasicAttackAction(state.Turn.Number, actor.Id, enemies[0].Id);
    }
}
