/*
 * Drives the combat engine and its bot adapter over the shipped content. One test runs a seeded
 * batch of simulated battles and checks the tally and that it can be reproduced. The other builds
 * a fixed stone board, knocks out one unit and checks which targets the bot offers for each action
 * kind.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class BattleTests
{
    [Fact] // job 14
    public void Combat_simulation_over_the_shipped_content_finishes_every_battle_reproducibly()
    {
        // Two hundred battles on seed 77. The same call is repeated below and must yield an equal
        // report, so every field the report compares must be reproducible.
        var report = CombatSimulation.Run(Game.Content, 200, 77);
        Assert.Equal((200, 200, 0, ""), (report.Battles, report.Completed, report.Aborted, report.FirstAbortReason));
        Assert.Equal(200, report.WinsSideA + report.WinsSideB + report.Draws);
        Assert.True(report.AverageTurns > 1 && report.AbilityUsage > 0 && report.StatusUsage > 0);
        Assert.Equal(report, CombatSimulation.Run(Game.Content, 200, 77));
        // A battle count of zero is rejected; this call leaves out the seed.
        Assert.Throws<ArgumentOutOfRangeException>(() => CombatSimulation.Run(Game.Content, 0));
    }

    [Fact]
    public void Bot_candidates_skip_knocked_out_units_and_give_each_stone_chain_only_its_allowed_targets()
    {
        Stone[] rows = [new Stone.Basic(StoneType.Attack), new Stone.Basic(StoneType.Health), new Stone.Basic(StoneType.Magic), new Stone.Elemental(Element.Earth)];
        // Each of the four stone kinds fills one row of five cells, so every row can give a chain
        // of three to five stones of one kind.
        var board = new StoneBoard(5, 4, rows.SelectMany(stone => Enumerable.Repeat(stone, 5)));
        // Every hit knocks out: Lady (A:0) takes out the Guardian (B:2); then Pegasus (B:0) is to move beside the Cat (B:1).
        var engine = new CombatEngine(Game.Content, [Game.Lady, Game.Salamander], [Game.Pegasus, Game.Cat, Game.Guardian], new CombatRules(minimumDamage: 100), null, board);
        Assert.True(engine.Execute(new BasicAttackAction(1, "A:0", "B:2")).Accepted);
        var bot = new BotBattleAdapter(Game.Content, BotDifficulty.Master, 7);
        var candidates = bot.Observe(engine).Candidates;

        Assert.DoesNotContain(candidates, c => c.Action.TargetId == "B:2");
        // The bot moves for side B here. Attack chains target only the two side A units, health
        // and magic chains target the two standing side B units, and element chains target only
        // B:0, the actor. The knocked-out B:2 is offered for no action.
        var chains = candidates.Where(c => c.Action is StoneChainAction).GroupBy(c => c.Kind)
            .ToDictionary(g => g.Key, g => g.Select(c => c.Action.TargetId).Distinct().Order().ToArray());
        Assert.Equal(["A:0", "A:1"], chains[BotActionKind.AttackChain]);
        Assert.Equal(["B:0", "B:1"], chains[BotActionKind.HealthChain]);
        Assert.Equal(["B:0", "B:1"], chains[BotActionKind.MagicChain]);
        Assert.Equal(["B:0"], chains[BotActionKind.ElementChain]);
        // The bot's own pick must also pass the engine's checks.
        Assert.True(engine.Execute(bot.ChooseAction(engine)).Accepted);
    }
}
