/*
 * Wraps a card as a reward, rejecting a null card or one whose Id fails the Guard.Id check.
 */
namespace Valberex.Domain;
public sealed record CardReward : Reward
{
    public ICard Card { get; }

    public CardReward(ICard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        Guard.Id(card.Id, nameof(card));
        Card = card;
    }
}
