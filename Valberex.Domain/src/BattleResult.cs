namespace Valberex.Domain;

/// <summary>Public outcome, turn count and reason for deterministic presentation and campaign flow.</summary>
public sealed record BattleResult(BattleOutcome Outcome, int Turns, string Reason);
