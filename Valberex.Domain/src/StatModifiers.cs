/*
 * Holds five integer stat adjustments, each defaulting to zero when omitted.
 */
namespace Valberex.Domain;

public sealed record StatModifiers(
    int MaxHealth = 0,
    int MaxMagic = 0,
    int Attack = 0,
    int Defense = 0,
    int Speed = 0);
