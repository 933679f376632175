/*
 * Holds an avatar owner's roster of at most four distinct creatures, with every addition going
 * through one validated path.
 */
namespace Valberex.Domain;

public sealed class Team
{
    public const int MaxCreatures = 4;
    private readonly List<Creature> _creatures = [];

    public EosAvatar Owner { get; }
    /// <summary>
    /// A read-only view over the backing list, so it reflects later Add and Remove calls.
    /// </summary>
    public IReadOnlyList<Creature> Creatures { get; }

    public Team(EosAvatar owner) : this(owner, Array.Empty<Creature>()) { }

    public Team(EosAvatar owner, IEnumerable<Creature> creatures)
    {
        ArgumentNullException.ThrowIfNull(owner); ArgumentNullException.ThrowIfNull(creatures);
        Owner = owner; Creatures = _creatures.AsReadOnly();
        // Routing through Add applies the size cap and duplicate-id check, so a fifth or repeated
        // creature throws mid-construction.
        foreach (var creature in creatures) Add(creature);
    }

    public void Add(Creature creature)
    {
        ArgumentNullException.ThrowIfNull(creature);
        if (_creatures.Count >= MaxCreatures) throw new InvalidOperationException("A team can contain at most four creatures.");
        if (_creatures.Any(member => member.Id == creature.Id)) throw new InvalidOperationException("This creature is already in the team.");
        _creatures.Add(creature);
    }

    public bool Remove(Guid creatureId)
    {
        Guard.Id(creatureId);
        var index = _creatures.FindIndex(creature => creature.Id == creatureId);
        // An unknown id is reported as false rather than an error.
        if (index < 0) return false;
        _creatures.RemoveAt(index); return true;
    }
}
