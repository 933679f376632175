/*
 * Picks one battle action for a bot from the candidate moves in a public observation, with the
 * rules chosen by difficulty. Master delegates to BotMasterPolicy.Choose. Novice and Explorer
 * follow fixed rule chains over basic attacks, heals, chains and abilities. Every other difficulty
 * ranks all candidates with BotMasterPolicy.Score. Random draws come from a SeededRandom built
 * from the constructor seed and held for the policy's lifetime, so each Choose call that draws
 * advances it. Ties are broken by the ordinal Key string.
 */
namespace Valberex.Domain;

public sealed class BotDecisionPolicy
{
    private readonly SeededRandom _decisionRandom;
    public BotDifficulty Difficulty { get; }

    public BotDecisionPolicy(BotDifficulty difficulty, uint seed)
    {
        if (!Enum.IsDefined(difficulty)) throw new ArgumentOutOfRangeException(nameof(difficulty));
        Difficulty = difficulty;
        _decisionRandom = new SeededRandom(seed);
    }

    public BattleAction Choose(PublicBattleObservation observation)
    {
        ArgumentNullException.ThrowIfNull(observation);
        if (Difficulty == BotDifficulty.Master) return BotMasterPolicy.Choose(observation);
        var attacks = observation.Candidates.Where(move => move.Kind == BotActionKind.BasicAttack).ToArray();
        if (Difficulty == BotDifficulty.Novice)
        {
            // Novice sorts basic attacks by target health, highest first, with Key breaking ties.
            // A draw of 0 attacks the healthiest target, and any other draw attacks the weakest.
            var deterministic = attacks.OrderByDescending(move => Target(observation, move).Health).ThenBy(Key, StringComparer.Ordinal).ToArray();
            return (_decisionRandom.Next(3) == 0 ? deterministic[0] : deterministic[^1]).Action;
        }
        // From Explorer upward, a basic attack whose direct damage reaches the target's health is
        // taken first. If several qualify, the lowest Key wins.
        var lethal = attacks.Where(move => move.DirectDamage >= Target(observation, move).Health).OrderBy(Key, StringComparer.Ordinal).FirstOrDefault();
        if (lethal is not null) return lethal.Action;
        // Non-Explorer difficulties score every candidate. Veteran weights status value by 0.85
        // and plans the next turn, while the others weight it by 0.5 without planning.
        if (Difficulty != BotDifficulty.Explorer)
            return observation.Candidates.OrderByDescending(move => BotMasterPolicy.Score(observation, move, Difficulty is BotDifficulty.Veteran ? 85m / 100 : 5m / 10, Difficulty is BotDifficulty.Veteran)).ThenBy(Key, StringComparer.Ordinal).First().Action;
        // The heal threshold uses long integer math: health 35 with max 100 gives 3500 <= 3500, so
        // that target qualifies. Among qualifying heals, the largest heal is picked.
        var safeHeal = observation.Candidates.Where(move => move.Healing > 0 && Target(observation, move).Health * 100L <= Target(observation, move).MaxHealth * 35L).OrderByDescending(move => move.Healing).ThenBy(Key, StringComparer.Ordinal).FirstOrDefault();
        if (safeHeal is not null) return safeHeal.Action;
        // Only the first three-cell attack chain in candidate order is considered, and it is taken
        // when the draw is below 45.
        var longChain = observation.Candidates.FirstOrDefault(move => move.Kind == BotActionKind.AttackChain && move.ConsumedCells == 3);
        if (longChain is not null && _decisionRandom.Next(100) < 45) return longChain.Action;
        // Abilities count if they apply pressure or inflict Fear or Stun, ranked by pressure. Each
        // candidate kind draws separately, so a declined chain still leaves a chance for the
        // ability.
        var pressureAbility = observation.Candidates.Where(move => move.Kind == BotActionKind.Ability && (move.OffensivePressure > 0 || move.Status?.Type is StatusEffectType.Fear or StatusEffectType.Stun)).OrderByDescending(move => move.OffensivePressure).ThenBy(Key, StringComparer.Ordinal).FirstOrDefault();
        if (pressureAbility is not null && _decisionRandom.Next(100) < 45) return pressureAbility.Action;
        // The fallback is the basic attack on the weakest target.
        return attacks.OrderBy(move => Target(observation, move).Health).ThenBy(Key, StringComparer.Ordinal).First().Action;
    }

    /// <summary>
    /// Resolves the combatant whose Id equals the action's TargetId. First throws if the
    /// observation lacks that combatant.
    /// </summary>
    internal static PublicCombatantObservation Target(PublicBattleObservation observation, BotActionCandidate move) => observation.Combatants.First(unit => unit.Id == move.Action.TargetId);

    /// <summary>
    /// The tie-break string is built from target id, numeric kind, the ability id in N format
    /// (empty for non-ability actions) and chain cell indices. For example, target "a2", kind 1 and
    /// cells 3,4,5 give "a2:1:3,4,5".
    /// </summary>
    internal static string Key(BotActionCandidate move) => move.Action.TargetId + ':' + ((int)move.Kind).ToString() + ':' + (move.Action as UseAbilityAction)?.AbilityId.ToString("N") + (move.Action is StoneChainAction chain ? string.Join(",", chain.Chain.CellIndices) : "");
}
