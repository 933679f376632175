/*
 * Rates candidate moves with one additive decimal score and picks the highest, with
 * BotDecisionPolicy.Key breaking ties. Score adds capped damage, a kill bonus, health-weighted
 * healing, magic restored, newly applied statuses and optional next-turn bonuses. It then
 * subtracts magic cost, consumed cells and a flat element-chain penalty. BotDecisionPolicy reuses
 * Score with a smaller status weight and optional planning.
 */
namespace Valberex.Domain;

public static class BotMasterPolicy
{
    public static BattleAction Choose(PublicBattleObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        return observation.Candidates
            .OrderByDescending(move => Score(observation, move))
            .ThenBy(BotDecisionPolicy.Key, StringComparer.Ordinal)
            .First().Action;
    }

    public static decimal Score(
        PublicBattleObservation observation,
        BotActionCandidate move,
        decimal statusWeight = decimal.One,
        bool planNextTurn = true)
    {
        var target = BotDecisionPolicy.Target(observation, move);
        var value = 0m;

        // Damage is measured against live health.
        var scheduledDamage = Math.Min(target.Health, Math.Max(move.DirectDamage, move.OffensivePressure));
        value += scheduledDamage;
        // Only direct damage earns the +45 kill bonus; pressure alone never does.
        if (move.DirectDamage > 0 && move.DirectDamage >= target.Health) value += 45;
        if (move.Healing > 0)
        {
            // Below 0.35 of full health healing counts 1.6 per point, below 0.6 it counts 0.9,
            // otherwise 0.25.
            var healthRatio = target.Health / (decimal)target.MaxHealth;
            value += move.Healing * (healthRatio < 35m / 100 ? 16m / 10 :
                healthRatio < 6m / 10 ? 9m / 10 : 25m / 100);
            // Example: health 20 of 100 gives a ratio of 0.2, so a 10-point heal scores 10 × 1.6 +
            // 15 = 31.
            if (healthRatio < 25m / 100) value += 15;
        }

        // Restored magic is worth 1.4 per point while the target cannot afford its cheapest
        // ability, and 0.15 otherwise.
        if (move.MagicRestored > 0)
            value += move.MagicRestored * (target.Magic < target.CheapestAbilityCost ? 14m / 10 : 15m / 100);

        var status = move.Status;
        // A status scores only if the target lacks one of the same type. Fear or Stun gives 10 +
        // min(12, Attack/2), so Attack 30 gives 22. Damage or heal over time gives power ×
        // duration, capped at remaining or missing health. Other types score 0.
        if (status is not null && target.Statuses.All(active => active.Type != status.Type))
            value += (status.Type is StatusEffectType.Fear or StatusEffectType.Stun ? 10 + Math.Min(12, target.Attack / 2) :
                status.Type is StatusEffectType.DamageOverTime ? Math.Min(target.Health, (long)status.Power * status.Duration) :
                status.Type is StatusEffectType.HealOverTime ? Math.Min(target.MaxHealth - target.Health, (long)status.Power * status.Duration) : 0m) * statusWeight;

        if (planNextTurn)
        {
            // Turn order is taken as living combatants in observation order. If the actor is
            // absent, FindIndex returns -1 and the first living unit counts as next.
            var turn = observation.Combatants.Where(unit => !unit.IsKnockedOut).ToArray();
            var actorIndex = Array.FindIndex(turn, unit => unit.Id == observation.ActorId);
            var next = turn[(actorIndex + 1) % turn.Length];
            // +5 when the Fear or Stun lands on the enemy who acts next.
            if (next.Id == target.Id && next.Side != observation.ActingSide && move.Status?.Type is StatusEffectType.Fear or StatusEffectType.Stun) value += 5;
            // +10 for healing a target whose health is within the next enemy's attack.
            if (move.Healing > 0 && next.Side != observation.ActingSide && target.Health <= next.Attack) value += 10;
            if (move.DirectDamage > 0 && target.Side != observation.ActingSide)
                value += (target.MaxHealth - target.Health) / (decimal)target.MaxHealth * 2;
        }

        // Costs: 1.2 per magic point (cost 10 subtracts 12), 0.35 per consumed cell and a flat 20
        // for element chains.
        value -= move.MagicCost * 12m / 10;
        value -= move.ConsumedCells * 35m / 100;
        if (move.Kind == BotActionKind.ElementChain) value -= 20;
        return value;
    }
}
