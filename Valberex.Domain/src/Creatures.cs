/*
 * Holds a creature's identity, element, level and stats; CreatureStats is an immutable record of
 * five base values, each passed through a Guard helper when it is built.
 */
namespace Valberex.Domain;

public sealed class Creature
{
    public CreatureStats Stats { get; }
    public Guid Id { get; }
    public string Name { get; }
    public Element Element { get; }
    public int Level { get; }

    /// <summary>
    /// Stats are stored exactly as given and are not adjusted for level here.
    /// </summary>
    public Creature(Guid id, string name, Element element, CreatureStats stats, int level = 1)
    {
        ArgumentNullException.ThrowIfNull(stats);
        Id = Guard.Id(id);
        Name = Guard.Name(name, nameof(name));
        Element = Guard.Element(element);
        Stats = stats;
        Level = Guard.Positive(level, nameof(level));
    }
}

public sealed record CreatureStats
{
    /// <summary>
    /// MaxHealth goes through Guard.Positive, while magic, attack, defense and speed go through
    /// Guard.NonNegative.
    /// </summary>
    public CreatureStats(int maxHealth, int maxMagic, int attack, int defense, int speed)
    {
        MaxHealth = Guard.Positive(maxHealth, nameof(maxHealth));
        MaxMagic = Guard.NonNegative(maxMagic, nameof(maxMagic));
        Attack = Guard.NonNegative(attack, nameof(attack));
        Defense = Guard.NonNegative(defense, nameof(defense));
        Speed = Guard.NonNegative(speed, nameof(speed));
    }
    public int MaxHealth { get; }
    public int MaxMagic { get; }
    public int Attack { get; }
    public int Defense { get; }
    public int Speed { get; }
}
