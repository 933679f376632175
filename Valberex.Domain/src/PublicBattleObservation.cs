/*
 * Captures one turn as seen publicly: the turn number, the acting unit and side, the visible
 * combatants and the bot's action candidates. The constructor copies both sequences. It rejects
 * them unless the actor is present, on the acting side and not knocked out, and every candidate
 * belongs to this turn and actor and targets a standing unit.
 */
namespace Valberex.Domain;

/// <summary>Immutable turn snapshot that contains no player inventory or encounter preview.</summary>
public sealed class PublicBattleObservation
{
    public int TurnNumber { get; }
    public string ActorId { get; }
    public BattleSide ActingSide { get; }
    public IReadOnlyList<PublicCombatantObservation> Combatants { get; }
    public IReadOnlyList<BotActionCandidate> Candidates { get; }
    /// <summary>
    /// First cannot fail on an instance built by this constructor, because a matching unit is
    /// required there.
    /// </summary>
    public PublicCombatantObservation Actor => Combatants.First(unit => unit.Id == ActorId);

    public PublicBattleObservation(
        int turnNumber,
        string actorId,
        BattleSide actingSide,
        IEnumerable<PublicCombatantObservation> combatants,
        IEnumerable<BotActionCandidate> candidates)
    {
        TurnNumber = Guard.Positive(turnNumber, nameof(turnNumber));
        ActorId = Guard.Name(actorId, nameof(actorId));
        if (!Enum.IsDefined(actingSide)) throw new ArgumentOutOfRangeException(nameof(actingSide));
        ActingSide = actingSide;
        ArgumentNullException.ThrowIfNull(combatants);
        ArgumentNullException.ThrowIfNull(candidates);
        var units = combatants.ToArray();
        var moves = candidates.ToArray();
        // The null check runs first and short-circuits, so Select never reads Id from a null unit.
        // Ids must be unique under ordinal comparison.
        if (units.Any(unit => unit is null) || units
                .Select(unit => unit.Id).Distinct(StringComparer.Ordinal).Count() != units.Length ||
            !units.Any(unit => unit.Id == actorId && unit.Side == actingSide && !unit.IsKnockedOut))
        {
            throw new ArgumentException("Invalid public acting unit.");
        }
        // At least one candidate is required. For example, on turn 5 a candidate with ExpectedTurn
        // 4 throws, as does one aimed at a knocked-out unit.
        if (moves.Length == 0 || moves.Any(move => move is null ||
                move.Action.ExpectedTurn != turnNumber || move.Action.ActorId != actorId ||
                !units.Any(unit => unit.Id == move.Action.TargetId && !unit.IsKnockedOut)))
        {
            throw new ArgumentException("Candidates must belong to this public turn.");
        }
        Combatants = Array.AsReadOnly(units);
        Candidates = Array.AsReadOnly(moves);
    }
}
