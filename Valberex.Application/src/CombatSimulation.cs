/*
 * Runs a batch of AI-versus-AI battles and totals their outcomes and activity into a
 * SimulationReport. Each battle gets its own SeededRandom seeded from the base seed plus the
 * battle index. That generator first picks side A, then side B, and then drives the AI. An inner
 * loop executes AI actions until the battle ends or the action cap is reached.
 */
using Valberex.Domain;

namespace Valberex.Application;

public static class CombatSimulation
{
    public static SimulationReport Run(ContentCatalog content, int battles = 1000, uint seed = 4242, int safetyMaxTurns = 500)
    {
        // Keeping battles at least 1 also keeps the averages computed at the end from dividing by
        // zero.
        if (battles is < 1 or > 1000000) throw new ArgumentOutOfRangeException(nameof(battles));
        var rules = new CombatRules(1, 1m, .5m, safetyMaxTurns, 3, 1, 100);
        int completed = 0, aborted = 0, maxTurns = 0, sideAWins = 0, sideBWins = 0, draws = 0;
        long turns = 0, damage = 0, abilityUses = 0, statusApplications = 0, skipped = 0;
        string firstAbortReason = "";
        // Pick draws teams of three or four, so fewer than three definitions could not fill a
        // minimum team.
        if (content.Creatures.Count < 3) throw new ArgumentException("Simulation requires at least three creature definitions.");
        for (int index = 0; index < battles; index++)
        {
            // Unsigned addition wraps on overflow; with seed 4242, battle index 9 uses seed 4251.
            var rng = new SeededRandom(seed + (uint)index);
            var engine = new CombatEngine(content, Pick(content, rng), Pick(content, rng), rules, null!, null!, null!);
            var ai = new SimpleBattleAi(content, rng, null!);
            // Bounds the number of actions per battle; a battle still in progress afterwards is
            // aborted.
            for (int safety = 0; safety < safetyMaxTurns && engine.State.Result.Outcome == BattleOutcome.InProgress; safety++)
            {
                var result = engine.Execute(ai.ChooseAction(engine));
                // A rejected action aborts the battle with the engine's error instead of retrying.
                if (!result.Accepted) engine.Abort("AI action rejected: " + result.Error);
            }
            if (engine.State.Result.Outcome == BattleOutcome.InProgress) engine.Abort("Simulator action limit reached.");
            var state = engine.State;
            switch (state.Result.Outcome)
            {
                case BattleOutcome.SideAWins: sideAWins++; completed++; break;
                case BattleOutcome.SideBWins: sideBWins++; completed++; break;
                // A draw counts as completed, like a win: completed means battles that finished
                // without an abort.
                case BattleOutcome.Draw: draws++; completed++; break;
                // Only the first abort is recorded, with a 1-based battle number and its seed,
                // e.g. "Battle 3, seed 4244: …".
                default: aborted++; if (firstAbortReason.Length == 0) firstAbortReason = $"Battle {index + 1}, seed {seed + (uint)index}: {state.Result.Reason}"; break;
            }
            // Aborted battles are included in these sums, so the averages divide by all battles.
            turns += state.Result.Turns;
            maxTurns = Math.Max(maxTurns, state.Result.Turns);
            damage += state.TotalDamage;
            abilityUses += state.AbilityUses;
            statusApplications += state.StatusApplications;
            skipped += state.SkippedTurns;
        }
        return new SimulationReport(battles, completed, aborted, (double)turns / battles, maxTurns, sideAWins, sideBWins, draws,
            (double)damage / battles, abilityUses, statusApplications, skipped, seed, safetyMaxTurns, firstAbortReason);
    }

    private static Guid[] Pick(ContentCatalog content, SeededRandom rng)
    {
        // Sorting first makes the shuffle depend only on the generator and the set of ids, not on
        // dictionary order.
        var ids = content.Creatures.Keys.Order().ToArray();
        for (int i = ids.Length - 1; i > 0; i--) { int j = rng.Next(i + 1); (ids[i], ids[j]) = (ids[j], ids[i]); }
        // rng.Next(2) yields 0 or 1, so a team has three or four creatures, capped by the catalog
        // size.
        return ids.Take(Math.Min(ids.Length, 3 + rng.Next(2))).ToArray();
    }
}
