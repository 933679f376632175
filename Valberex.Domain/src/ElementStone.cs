/*
 * Immutable record of an element stone, holding one element and a quantity, both checked on
 * construction.
 */
namespace Valberex.Domain;

public sealed record ElementStone
{
    public ElementStone(Element element, int quantity = 1)
    {
        Element = Guard.Element(element, nameof(element)); Quantity = Guard.Positive(quantity, nameof(quantity));
    }
    public Element Element { get; }
    public int Quantity { get; }
}
