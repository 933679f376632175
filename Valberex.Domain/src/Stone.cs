/*
 * Models a stone as a closed hierarchy: the private constructor lets only the nested Basic and
 * Elemental records derive from Stone.
 */
namespace Valberex.Domain;

public abstract record Stone
{
    public abstract StoneType Type { get; }

    private Stone()
    {
    }

    public sealed record Basic : Stone
    {
        public override StoneType Type { get; }

        /// <summary>
        /// Only Attack, Health or Magic are accepted, so a Basic stone can never carry the
        /// Elemental type.
        /// </summary>
        public Basic(StoneType type) =>
            Type = type is StoneType.Attack or StoneType.Health or StoneType.Magic
                ? type
                : throw new ArgumentOutOfRangeException(nameof(type));
    }

    public sealed record Elemental : Stone
    {
        public override StoneType Type => StoneType.Elemental;

        public Element Element { get; }

        public Elemental(Element element) =>
            Element = Guard.Element(element);
    }
}
