/*
 * Drives the combat engine through the fixture's helpers in small fixed battles. It checks turn
 * order, damage arithmetic, magic spending, healing caps, status durations and control immunity,
 * stone chain effects, the end of a battle and the turn limit. The last test sends each kind of
 * invalid action and requires all observable state to stay the same, so a rejection must come
 * before any change.
 */
using Valberex.Domain;
using static Valberex.Tests.Domain.DomainFixture;

namespace Valberex.Tests.Domain;

public class CombatEngineTests
{
    // Rows of five: Attack, Health, Magic (StoneType 0-2), then Fire stones.
    private static StoneBoard Board() => new(5, 4, Enumerable.Range(0, 20)
        .Select(i => i < 15 ? (Stone)new Stone.Basic((StoneType)(i / 5)) : new Stone.Elemental(Element.Fire)));

    [Fact]
    public void BasicAttacks_InterleaveTheTeams_AndSubtractDefenceBeforeTheElementMultiplier()
    {
        // Turns alternate between the teams: A:0, B:0, A:1, B:1, then A:0 again, so turn 6 belongs
        // to B:0.
        var engine = Engine([Fire, Wall], [Earth, Wall]);
        // (13-6)*1.5=10.5 -> 10; (9-4)*0.5=2.5 -> 2; max(1,1-6)*1=1; max(1,1-4)*0.5 -> 0 -> minimum 1; max(1,13-50)*1.5 -> 1
        (string Actor, string Target, int Damage)[] turns = [("A:0", "B:0", 10), ("B:0", "A:0", 2), ("A:1", "B:0", 1), ("B:1", "A:0", 1), ("A:0", "B:1", 1)];
        for (var i = 0; i < turns.Length; i++)
        {
            // The turn is checked before each action, so the test checks the order as well as the
            // damage.
            Assert.Equal(new TurnState(i + 1, turns[i].Actor, turns[i].Actor[0] == 'A' ? BattleSide.A : BattleSide.B), engine.State.Turn);
            var result = engine.Attack(turns[i].Target);
            Assert.True(result.Accepted);
            Assert.Equal(turns[i].Damage, Assert.Single(result.Damage).Amount);
        }
        Assert.Equal(new TurnState(6, "B:0", BattleSide.B), engine.State.Turn);
        // The five hits sum to 10+2+1+1+1 = 15. B:0 took 10 and 1, leaving 89; A:0 took 2 and 1,
        // leaving 97.
        Assert.Equal(15, engine.State.TotalDamage);
        Assert.Equal(89, engine.Unit("B:0").Health);
        Assert.Equal(97, engine.Unit("A:0").Health);
    }

    [Fact]
    public void Abilities_SpendMagic_DealScaledDamage_HealUpToMaximum_AndCapStatusDuration()
    {
        var engine = Engine([Fire], [Earth]);
        var flame = engine.Use(Flame, "B:0");
        // (10 + 13*0.5 - 6) * 1.5 = 15.75 -> 15
        Assert.Equal(15, Assert.Single(flame.Damage).Amount);
        Assert.Equal(new AbilityUseResult(Flame, 4, 0, false), flame.Ability);
        Assert.Equal(6, engine.Unit("A:0").Magic);

        // Rot lasts 5 but is capped at 3; A's next turn start ticks 7 damage and leaves 2 turns.
        Assert.True(engine.Use(Rot, "A:0").Ability!.StatusApplied);
        Assert.Equal(93, engine.Unit("A:0").Health);
        Assert.Equal(new StatusSnapshot(StatusEffectType.DamageOverTime, 2, 7), Assert.Single(engine.Unit("A:0").Statuses));

        engine.Attack("B:0"); // B: 85 - 10 = 75
        var mend = engine.Use(Mend, "B:0");
        // Mend heals 25 from 75, which reaches the 100 maximum. The three ability uses are Flame,
        // Rot and Mend.
        Assert.Equal(25, mend.Ability!.Healing);
        Assert.Equal(100, engine.Unit("B:0").Health);
        Assert.Equal(6, engine.Unit("B:0").Magic);
        Assert.Equal(3, engine.State.AbilityUses);
    }

    [Fact]
    public void ControlStatus_SkipsOneTurn_ThenShieldsFromFearAndStunUntilTheNextTurnStart()
    {
        var engine = Engine([Fire], [Earth, Wall]);
        // Stun lands on B:1, which would act on turn 3.
        Assert.True(engine.Use(Stun, "B:1").Ability!.StatusApplied);
        Assert.Equal(new StatusSnapshot(StatusEffectType.Stun, 1, 0), Assert.Single(engine.Unit("B:1").Statuses));

        engine.Attack("A:0"); // B:0; then B:1's turn 3 is skipped
        // Turn 3 is skipped, so play moves straight to A:0 on turn 4.
        Assert.Equal(new TurnState(4, "A:0", BattleSide.A), engine.State.Turn);
        Assert.Equal(1, engine.State.SkippedTurns);

        var blocked = engine.Use(Fear, "B:1");
        // The unit that just skipped its turn is shielded: Fear is not applied and leaves no
        // status.
        Assert.False(blocked.Ability!.StatusApplied);
        Assert.Empty(engine.Unit("B:1").Statuses);
        Assert.Equal(6, engine.Unit("A:0").Magic);

        engine.Attack("A:0"); // B:0; B:1 acts this time, its protection spent
        Assert.Equal(new TurnState(6, "B:1", BattleSide.B), engine.State.Turn);
        engine.Attack("A:0");
        // Once B:1 has acted on turn 6, its shield is gone and Fear applies on turn 7.
        Assert.True(engine.Use(Fear, "B:1").Ability!.StatusApplied);
        Assert.Equal(new StatusSnapshot(StatusEffectType.Fear, 1, 0), Assert.Single(engine.Unit("B:1").Statuses));
    }

    [Fact]
    public void StoneChains_ApplyTheirEffectScaledByLength_AndConsumeTheirCells()
    {
        var engine = Engine([Fire], [Earth], board: Board());
        engine.Use(Flame, "B:0"); // B 85, A magic 6
        // attack 3-chain: bonus 4*1; (9+4-4)*0.5 = 4.5 -> 4
        Assert.Equal(4, Assert.Single(engine.Chain("A:0", 0, 1, 2).Damage).Amount);
        Assert.True(engine.Chain("A:0", 10, 11, 12).Accepted); // magic 3*1
        // The magic chain raises A:0's magic from 6 to 9.
        Assert.Equal(9, engine.Unit("A:0").Magic);
        Assert.True(engine.Chain("B:0", 5, 6, 7, 8).Accepted); // health 6*2
        // The health chain raises B:0 from 85 by 12, to 97.
        Assert.Equal(97, engine.Unit("B:0").Health);
        Assert.True(engine.Chain("A:0", 15, 16, 17, 18, 19).Accepted); // element 10*3
        Assert.Equal(30, engine.Unit("A:0").ElementCharges[Element.Fire]);
        // Each accepted chain empties its cells. Of cells 0 to 19, only the unused 3, 4, 9, 13 and
        // 14 still hold stones.
        Assert.Equal([3, 4, 9, 13, 14], engine.State.Board!.Cells.Select((c, i) => (c, i)).Where(x => x.c is not null).Select(x => x.i));
    }

    [Fact]
    public void LastKnockout_EndsTheBattle_WithoutAdvancingTheTurn()
    {
        var engine = Engine([Fire], [Earth]);
        ActionResult last;
        // Each side attacks the other's only unit until the outcome changes.
        do last = engine.Attack(engine.State.Turn.Side == BattleSide.A ? "B:0" : "A:0");
        while (engine.State.Result.Outcome == BattleOutcome.InProgress);
        // B loses 10 a hit: the 10th A hit is turn 19; A took 9 * 2
        Assert.Equal(new BattleResult(BattleOutcome.SideAWins, 19, "Team defeated."), engine.State.Result);
        Assert.True(Assert.Single(last.Damage).KnockedOut);
        Assert.Equal(19, engine.State.Turn.Number);
        // A:0 took nine side B hits of 2 each: 100 - 18 = 82. Any further action is refused once
        // the battle is over.
        Assert.Equal(82, engine.Unit("A:0").Health);
        Assert.Equal("BattleFinished", engine.Attack("B:0").Error);
    }

    [Fact]
    public void MaxTurns_EndsTheBattleAsSafetyAbort()
    {
        // With maxTurns set to 3, the third action ends the battle as a safety abort instead of
        // starting turn 4.
        var engine = Engine([Fire], [Earth], new CombatRules(maxTurns: 3));
        engine.Attack("B:0"); engine.Attack("A:0");
        Assert.Equal(BattleOutcome.InProgress, engine.State.Result.Outcome);
        engine.Attack("B:0");
        Assert.Equal(new BattleResult(BattleOutcome.SafetyAbort, 3, "Maximum turn limit reached."), engine.State.Result);
        Assert.Equal("BattleFinished", engine.Attack("B:0").Error);
    }

    [Fact]
    public void RejectedActions_ChangeNothing()
    {
        var engine = Engine([Fire], [Earth], board: Board());
        var board = engine.State.Board;
        // The snapshot covers every combatant's health, magic and status count, plus the turn, the
        // action count, total damage and ability uses.
        string Snapshot() => string.Join("|", engine.State.Combatants.Select(c => $"{c.Health},{c.Magic},{c.Statuses.Count}"))
            + $"|{engine.State.Turn}|{engine.State.Actions}|{engine.State.TotalDamage}|{engine.State.AbilityUses}";
        var before = Snapshot();
        (BattleAction Action, string Error)[] cases =
        [
            (new BasicAttackAction(2, "A:0", "B:0"), "StaleTurn"),
            (new BasicAttackAction(1, "B:0", "A:0"), "NotYourTurn"),
            (new BasicAttackAction(1, "A:0", "C:0"), "UnknownTarget"),
            (new BasicAttackAction(1, "A:0", "A:0"), "EnemyTargetRequired"),
            (new UseAbilityAction(1, "A:0", "A:0", Mend), "UnknownAbility"),
            (new UseAbilityAction(1, "A:0", "B:0", Inferno), "InsufficientMagic"),
            (new UseAbilityAction(1, "A:0", "A:0", Flame), "InvalidAbilityTarget"),
            (new StoneChainAction(1, "A:0", "A:0", new StoneChain([0, 1, 2])), "InvalidStoneTarget"),
            (new StoneChainAction(1, "A:0", "B:0", new StoneChain([0, 1])), "ChainLengthMustBe3To5"),
        ];
        // Each case breaks one rule: the wrong turn number, the wrong actor, an unknown target id,
        // the actor's own side as the target of a basic attack, an ability A:0 lacks, one it
        // cannot pay for, Flame aimed at the actor itself, an attack-stone chain on its own side,
        // and a two-cell chain.
        foreach (var (action, error) in cases)
        {
            var result = engine.Execute(action);
            Assert.False(result.Accepted);
            Assert.Equal(error, result.Error);
            Assert.Empty(result.Damage);
        }
        // The state is unchanged and the board is the same instance, so no rejected stone chain
        // replaced it.
        Assert.Equal(before, Snapshot());
        Assert.Same(board, engine.State.Board);
    }
}
