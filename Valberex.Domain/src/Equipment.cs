/*
 * Holds an immutable equipment item. Modifiers are null-checked before the id and name guards run,
 * and the name is stored trimmed.
 */
namespace Valberex.Domain;

public sealed class Equipment
{
    public Guid Id { get; }
    public string Name { get; }
    public StatModifiers Modifiers { get; }

    public Equipment(Guid id, string name, StatModifiers modifiers)
    {
        ArgumentNullException.ThrowIfNull(modifiers);
        Id = Guard.Id(id, nameof(id));
        Name = Guard.Name(name, nameof(name));
        Modifiers = modifiers;
    }
}
