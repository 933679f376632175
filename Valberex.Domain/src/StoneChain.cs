/*
 * Keeps the indices of board cells in a chain, copied into an array so later changes to the source
 * sequence don't affect it.
 */
namespace Valberex.Domain;

public sealed class StoneChain
{
    public IReadOnlyList<int> CellIndices { get; }
    public StoneChain(IEnumerable<int> cellIndices)
    {
        ArgumentNullException.ThrowIfNull(cellIndices);
        CellIndices = Array.AsReadOnly(cellIndices.ToArray());
    }
}
