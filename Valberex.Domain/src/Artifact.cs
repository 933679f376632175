/*
 * Holds an immutable artifact: an identifier, a name and a StatModifiers object. Null modifiers
 * are rejected before the Guard checks on id and name run.
 */
namespace Valberex.Domain;

public sealed class Artifact
{
    public Guid Id { get; }
    public string Name { get; }
    public StatModifiers Modifiers { get; }

    public Artifact(Guid id, string name, StatModifiers modifiers)
    {
        ArgumentNullException.ThrowIfNull(modifiers);
        Id = Guard.Id(id, nameof(id));
        Name = Guard.Name(name, nameof(name));
        Modifiers = modifiers;
    }
}
