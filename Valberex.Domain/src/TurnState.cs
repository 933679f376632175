namespace Valberex.Domain;

/// <summary>One deterministic action step.</summary>
public sealed record TurnState(int Number, string ActorId, BattleSide Side);
