/*
 * A card implementing ICard that pairs a non-null creature with its owner's Guid. Both the card id
 * and the owner id go through Guard.Id.
 */
namespace Valberex.Domain;

public sealed class BindingCard : ICard
{
    public Guid Id { get; }
    public Creature Creature { get; }
    public Guid OwnerEosId { get; }

    public BindingCard(Guid id, Creature creature, Guid ownerEosId)
    {
        ArgumentNullException.ThrowIfNull(creature);
        Id = Guard.Id(id, nameof(id));
        Creature = creature;
        OwnerEosId = Guard.Id(ownerEosId, nameof(ownerEosId));
    }
}
