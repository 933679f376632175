/*
 * Checks how the bot decision policy chooses among hand-built candidates on each difficulty, and
 * how the simple battle AI chooses on a live engine. Observations are built directly. Each
 * candidate carries its damage, healing or status up front, so every expected choice follows from
 * the policy's scoring and the seeded draws worked out below.
 */
using Valberex.Domain;
using static Valberex.Tests.Domain.DomainFixture;

namespace Valberex.Tests.Domain;

public class BotPolicyTests
{
    // SeededRandom (xorshift32), worked by hand: seed 0 draws Next(3) = 0, 2 and Next(100) = 31, then Next(3) = 2;
    // seed 123456789 draws Next(3) = 1 and Next(100) = 63.
    private const uint SeedLow = 0, SeedHigh = 123456789;

    /// <summary>
    /// A unit's side comes from the first letter of its id. Maximum health is 100 for every unit,
    /// so its health equals its percentage.
    /// </summary>
    private static PublicCombatantObservation Unit(string id, int health, int attack = 10) =>
        new(id, id[0] == 'A' ? BattleSide.A : BattleSide.B, Element.Earth, health, 100, 0, 0, attack, 0, []);

    /// <summary>
    /// Candidates always act as A:0 on turn 1. The explorer test compares the actions by reference.
    /// </summary>
    private static BotActionCandidate Hit(string target, int damage) =>
        new(new BasicAttackAction(1, "A:0", target), BotActionKind.BasicAttack, directDamage: damage);

    private static BotActionCandidate Cast(string target, int healing = 0, StatusDefinition? status = null) =>
        new(new UseAbilityAction(1, "A:0", target, Guid.NewGuid()), BotActionKind.Ability, healing: healing, status: status);

    private static PublicBattleObservation Observe(PublicCombatantObservation[] units, params BotActionCandidate[] moves) =>
        new(1, "A:0", BattleSide.A, units, moves);

    [Fact]
    public void Novice_IgnoresLethality_AndTakesTheHealthiestTargetOnADrawOfZero_ElseTheWeakest()
    {
        // The 25-damage hit would knock out B:1, yet on seed 0 the novice's first draw of 0 still
        // takes the healthier B:0.
        var seen = Observe([Unit("A:0", 100), Unit("B:0", 100), Unit("B:1", 20)],
            Hit("B:0", 5), Hit("B:1", 25), Cast("B:0", status: new(StatusEffectType.Stun, 1)));
        var novice = new BotDecisionPolicy(BotDifficulty.Novice, SeedLow);
        Assert.Equal("B:0", novice.Choose(seen).TargetId);
        // The same policy's second draw is 2, which takes the weaker B:1. A new policy on seed 0
        // repeats the first pick; seed 123456789 draws 1 and also takes the weaker unit.
        Assert.Equal("B:1", novice.Choose(seen).TargetId);
        Assert.Equal("B:0", new BotDecisionPolicy(BotDifficulty.Novice, SeedLow).Choose(seen).TargetId);
        Assert.Equal("B:1", new BotDecisionPolicy(BotDifficulty.Novice, SeedHigh).Choose(seen).TargetId);
    }

    [Fact]
    public void Explorer_TakesALethalAttackFirst_ThenHealsAnAllyAtOrBelow35Percent_ElseHitsTheWeakest()
    {
        // The enemies hold 30 and 20 health, so the 40-damage hit on B:0 is lethal.
        BattleAction Choose(int allyHealth, params BotActionCandidate[] moves) => new BotDecisionPolicy(BotDifficulty.Explorer, SeedLow)
            .Choose(Observe([Unit("A:0", 100), Unit("A:1", allyHealth), Unit("B:0", 30), Unit("B:1", 20)], moves));
        var lethal = Hit("B:0", 40);
        var weak = Hit("B:1", 5);
        var heal = Cast("A:1", healing: 30);
        // The lethal hit wins even over a heal. Without it, an ally at 35 of 100 is healed. At 36
        // the ally is above the 35% threshold, so the weakest enemy is hit.
        Assert.Same(lethal.Action, Choose(35, heal, weak, lethal));
        Assert.Same(heal.Action, Choose(35, heal, weak));
        Assert.Same(weak.Action, Choose(36, heal, weak));
    }

    // Stun on B:0 (attack 20): 10 + min(12, 20/2) = 20 times the status weight; +5 when planning, as B:0 acts next.
    // The attack scores its damage. Tactician: 0.5, no planning (10). Veteran: 0.85 and planning (22). Master: 1 and planning (25).
    // Explorer tries a control ability on Next(100) < 45.
    [Theory]
    [InlineData(BotDifficulty.Tactician, 12, SeedLow, BotActionKind.BasicAttack)]
    [InlineData(BotDifficulty.Veteran, 18, SeedLow, BotActionKind.Ability)]
    [InlineData(BotDifficulty.Veteran, 23, SeedLow, BotActionKind.BasicAttack)]
    [InlineData(BotDifficulty.Master, 23, SeedLow, BotActionKind.Ability)]
    [InlineData(BotDifficulty.Explorer, 12, SeedLow, BotActionKind.Ability)]
    [InlineData(BotDifficulty.Explorer, 12, SeedHigh, BotActionKind.BasicAttack)]
    public void ScoringLevels_WeighAStunAgainstDamage(BotDifficulty difficulty, int damage, uint seed, BotActionKind expected)
    {
        // Each row's damage sits just on one side of the stun's score for that level: 12 beats 10,
        // 18 loses to 22, 23 beats 22 but loses to 25. For the explorer, seed 0's first draw of 31
        // is below 45, while seed 123456789's 63 is not.
        var seen = Observe([Unit("A:0", 100), Unit("B:0", 100, attack: 20)], Hit("B:0", damage), Cast("B:0", status: new(StatusEffectType.Stun, 1)));
        var chosen = new BotDecisionPolicy(difficulty, seed).Choose(seen);
        // The chosen action is matched back to its candidate by equality, to read the candidate's
        // kind.
        Assert.Equal(expected, seen.Candidates.Single(c => c.Action == chosen).Kind);
    }

    [Fact]
    public void SimpleBattleAi_SameSeedSameChoice_RollingForAnOffensiveAbility()
    {
        // Each call builds a new engine, so the same seed must give an equal action.
        BattleAction Choose(uint seed) => new SimpleBattleAi(Content, new SeededRandom(seed)).ChooseAction(Engine([Fire], [Earth]));
        // 31 < 40 picks an ability; Next(3) = 2 takes the third affordable offensive one (Inferno costs too much).
        Assert.Equal(new UseAbilityAction(1, "A:0", "B:0", Fear), Choose(SeedLow));
        Assert.Equal(Choose(SeedLow), Choose(SeedLow));
        // Seed 123456789 first draws 63, which is not below 40, so the AI makes a basic attack.
        Assert.Equal(new BasicAttackAction(1, "A:0", "B:0"), Choose(SeedHigh));
    }

    [Fact]
    public void SimpleBattleAi_TakesALethalBasicAttackBeforeAnyAbility()
    {
        var engine = Engine([Fire], [Earth]);
        // At 100 percent, the AI uses an ability on any turn without a lethal attack, so only the
        // lethal-attack rule can lead to a basic attack.
        var ai = new SimpleBattleAi(Content, new SeededRandom(SeedHigh), new AiRules(abilityUsePercent: 100));
        while (engine.Unit("B:0").Health > 20 || engine.State.Turn.Side != BattleSide.A) engine.Attack(engine.State.Turn.Side == BattleSide.A ? "B:0" : "A:0");
        Assert.IsType<UseAbilityAction>(ai.ChooseAction(engine)); // 10 damage does not kill 20
        // One more exchange leaves B:0 within one 10-damage attack of a knockout, so the AI
        // attacks even with abilities set to 100 percent.
        engine.Attack("B:0"); engine.Attack("A:0");
        Assert.Equal(new BasicAttackAction(engine.State.Turn.Number, "A:0", "B:0"), ai.ChooseAction(engine));
    }
}
