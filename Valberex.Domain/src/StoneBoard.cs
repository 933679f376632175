/*
 * Holds a fixed grid of optional stones stored row by row, where a cell's index is row times Width
 * plus column. Consume builds a new board with a chain's cells emptied.
 */
namespace Valberex.Domain;

public sealed class StoneBoard
{
    public int Width { get; }
    public int Height { get; }
    public IReadOnlyList<Stone?> Cells { get; }

    public StoneBoard(int width, int height, IEnumerable<Stone?> cells)
    {
        Width = Guard.Positive(width);
        Height = Guard.Positive(height);
        // Capped at 1024 cells; the product is computed in long so huge dimensions are rejected
        // before the int length check below.
        checked { if ((long)width * height > 1024) throw new ArgumentException("V1 board capacity exceeded."); }
        ArgumentNullException.ThrowIfNull(cells);
        var all = cells.ToArray();
        if (all.Length != width * height) throw new ArgumentException("Board dimensions do not match cells.");
        Cells = Array.AsReadOnly(all);
    }

    /// <summary>
    /// Uses Manhattan distance on column and row, so only orthogonal neighbours count; with Width
    /// 4, cells 3 and 4 give 3 + 1 = 4, not adjacent.
    /// </summary>
    public bool AreAdjacent(int a, int b) =>
        Math.Abs(a % Width - b % Width) + Math.Abs(a / Width - b / Width) == 1;

    internal StoneBoard Consume(StoneChain chain)
    {
        var cells = Cells.ToArray();
        // A null cell marks an emptied slot.
        foreach (var index in chain.CellIndices) cells[index] = null;
        return new(Width, Height, cells);
    }
}
