namespace Valberex.Domain;

/// <summary>Player action to resolve a legal (3-5) connected stone chain selected from the visible board.</summary>
public sealed record StoneChainAction(int ExpectedTurn, string ActorId, string TargetId, StoneChain Chain) : BattleAction(ExpectedTurn, ActorId, TargetId);
