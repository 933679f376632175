/*
 * Pairs a creature with its current health and magic, throwing if the creature is null or if
 * either value lies outside zero to that creature's maximum.
 */
using System;
using Valberex.Domain;

namespace Valberex.UI.Cards;

public sealed class CreatureCardData
{
    public Creature Creature { get; }
    public int Health { get; }
    public int Magic { get; }

    public CreatureCardData(Creature creature, int health, int magic)
    {
        ArgumentNullException.ThrowIfNull(creature);
        if (health < 0 || health > creature.Stats.MaxHealth) throw new ArgumentOutOfRangeException(nameof(health));
        if (magic < 0 || magic > creature.Stats.MaxMagic) throw new ArgumentOutOfRangeException(nameof(magic));
        Creature = creature; Health = health; Magic = magic;
    }
}
