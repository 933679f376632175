/*
 * Checks StoneEffectResolver against one fixed 4 by 3 board, laid out row by row as the grid
 * comment shows, so a cell index is row * 4 + column. Illegal chains come back as a failed
 * StoneResolveResult with an error code and no effect. A legal chain yields an effect.
 */
using Valberex.Domain;

namespace Valberex.Tests.Domain;

public class StoneEffectResolverTests
{
    // 0 A  1 A  2 A  3 H
    // 4 A  5 H  6 H  7 -
    // 8 F  9 F 10 W 11 F
    private static readonly StoneBoard Board = new(4, 3,
    [
        Basic(StoneType.Attack), Basic(StoneType.Attack), Basic(StoneType.Attack), Basic(StoneType.Health),
        Basic(StoneType.Attack), Basic(StoneType.Health), Basic(StoneType.Health), null,
        new Stone.Elemental(Element.Fire), new Stone.Elemental(Element.Fire), new Stone.Elemental(Element.Water), new Stone.Elemental(Element.Fire),
    ]);

    private static Stone Basic(StoneType type) => new Stone.Basic(type);

    /// <summary>
    /// In order, the cases cover a length outside 3 to 5, a repeated or off-board cell, mixed kinds
    /// or the empty cell 7, and steps between cells that do not touch, such as 2 to 4 or 11 to 8
    /// across the row's end.
    /// </summary>
    [Theory]
    [InlineData(new[] { 0, 1 }, "ChainLengthMustBe3To5")]
    [InlineData(new[] { 2, 1, 0, 4, 5, 6 }, "ChainLengthMustBe3To5")]
    [InlineData(new[] { 0, 1, 0 }, "InvalidChainCells")]
    [InlineData(new[] { 0, 1, 12 }, "InvalidChainCells")]
    [InlineData(new[] { 1, 2, 3 }, "MixedOrConsumedStones")]
    [InlineData(new[] { 8, 9, 10 }, "MixedOrConsumedStones")]
    [InlineData(new[] { 5, 6, 7 }, "MixedOrConsumedStones")]
    [InlineData(new[] { 7, 6, 5 }, "MixedOrConsumedStones")]
    [InlineData(new[] { 2, 1, 4 }, "NonAdjacentChain")]
    [InlineData(new[] { 0, 2, 1 }, "NonAdjacentChain")]
    [InlineData(new[] { 11, 8, 9 }, "NonAdjacentChain")]
    public void Resolve_RejectsIllegalChains_WithoutAnEffect(int[] cells, string error) =>
        Assert.Equal(new StoneResolveResult(false, error, null), new StoneEffectResolver().Resolve(Board, new StoneChain(cells)));

    [Fact]
    public void Resolve_AcceptsABentPath_OfOneStoneKind() =>
        Assert.Equal(new StoneResolveResult(true, "", new AttackStoneResolution(8)), new StoneEffectResolver().Resolve(Board, new StoneChain([2, 1, 0, 4])));
}
