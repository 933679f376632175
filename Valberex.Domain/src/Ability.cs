/*
 * Holds an immutable ability definition with its identifier, name, element, magic cost and base
 * power. Each value passes through a Guard helper before being stored, and cost and power go
 * through its NonNegative check.
 */
namespace Valberex.Domain;

public sealed class Ability
{
    public Guid Id { get; }
    public string Name { get; }
    public Element Element { get; }
    public int MagicCost { get; }
    public int BasePower { get; }

    public Ability(Guid id, string name, Element element, int magicCost, int basePower)
    {
        Id = Guard.Id(id, nameof(id));
        Name = Guard.Name(name, nameof(name));
        Element = Guard.Element(element, nameof(element));
        MagicCost = Guard.NonNegative(magicCost, nameof(magicCost));
        BasePower = Guard.NonNegative(basePower, nameof(basePower));
    }
}
