/*
 * Declares a card identity contract and an exclusive-bound random integer source.
 */
namespace Valberex.Domain;

public interface ICard
{
    Guid Id { get; }
}

public interface IRandomSource
{
    int Next(int exclusiveMax);
}
