using Valberex.Domain;

namespace Valberex.Application;

public static class CombatSimulation
{
    public static SimulationReport Run(ContentCatalog content, int battles = 1000, uint seed = 4242, int safetyMaxTurns = 500)
    {
        if (battles is < 1 or > 1000000) throw new ArgumentOutOfRangeException(nameof(battles));
        var rules = new CombatRules(1, 1m, .5m, safetyMaxTurns, 3, 1, 100);
        int wins = 0, losses = 0, maxTurns = 0, ai1Wins = 0, ai2Wins = 0, equilibria = 0;
        long turns = 0, damage = 0, abilityUses = 0, applications = 0, skipped = 0;
        string firstError = "";
        if (content.Creatures.Count < 3) throw new ArgumentException("Simulation requires at least three creature definitions.");
        for (int index = 0; index < battles; index++)
        {
            // Each battle gets its own generator seeded from the run seed plus its index, so any
            // single battle can be replayed alone; the seed wraps on uint overflow instead of
            // throwing.
            var rng = new SeededRandom(seed + (uint)index);
            var engine = new CombatEngine(content, Pick(content, rng), Pick(content, rng), rules, null!, null!, null!);
            var ai = new SimpleBattleAi(content, rng, null!);
            // Bounds the number of actions per battle; a battle still in progress afterwards is
            // aborted and counted as a loss.
            for (int safety = 0; safety < safetyMaxTurns && engine.State.Result.Outcome == BattleOutcome.InProgress; safety++)
            {
                var result = engine.Execute(ai.ChooseAction(engine));
                if (!result.Accepted) engine.Abort("AI action rejected: " + result.Error);
            }
            if (engine.State.Result.Outcome == BattleOutcome.InProgress) engine.Abort("Simulator action limit reached.");
            var state = engine.State;
            switch (state.Result.Outcome)
            {
                case BattleOutcome.SideAWins: ai1Wins++; wins++; break;
                case BattleOutcome.SideBWins: ai2Wins++; wins++; break;
                // A draw counts toward wins, so wins means battles that finished without an
                // abort.
                case BattleOutcome.Draw: equilibria++; wins++; break;
                // Only the first failing battle is kept, with its seed so it can be reproduced.
                default: losses++; if (firstError.Length == 0) firstError = $"Battle {index + 1}, seed {seed + (uint)index}: {state.Result.Reason}"; break;
            }
            turns += state.Result.Turns;
            maxTurns = Math.Max(maxTurns, state.Result.Turns);
            damage += state.TotalDamage;
            abilityUses += state.AbilityUses;
            applications += state.StatusApplications;
            skipped += state.SkippedTurns;
        }
        return new SimulationReport(battles, wins, losses, (double)turns / battles, maxTurns, ai1Wins, ai2Wins, equilibria,
            (double)damage / battles, abilityUses, applications, skipped, seed, safetyMaxTurns, firstError);
    }

    private static Guid[] Pick(ContentCatalog content, SeededRandom rng)
    {
        // Keys are sorted before shuffling so the team depends only on the seed, not on dictionary
        // enumeration order.
        var ids = content.Creatures.Keys.Order().ToArray();
        for (int i = ids.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); (ids[i], ids[j]) = (ids[j], ids[i]); }
        // Team size is three or four, capped by the number of creatures available.
        return ids.Take(Math.Min(ids.Length, 3 + rng.Next(2))).ToArray();
    }
}
