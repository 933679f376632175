/*
 * Describes what resolving stones yields; each subtype passes its own value (bonus, healing, magic
 * or element charge) to the shared Amount.
 */
namespace Valberex.Domain;
public abstract record StoneResolution(int Amount)
{
}
public sealed record AttackStoneResolution(int Bonus) : StoneResolution(Bonus);
public sealed record HealthStoneResolution(int Healing) : StoneResolution(Healing);
public sealed record MagicStoneResolution(int Magic) : StoneResolution(Magic);
public sealed record ElementStoneResolution(Element Element, int Charge) : StoneResolution(Charge);
