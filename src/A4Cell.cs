namespace JalvaTec;

/// <summary>
/// One cell in the print grid: either a blank placeholder, the first cell of a store block
/// (carries the store name), or one order-item cell (carries a reference back to its block).
/// </summary>
internal readonly record struct A4Cell(A4CellKind Kind, A4Block? Block, int ItemIndex)
{
    /// <summary>
    /// Shared placeholder cell; an ItemIndex of -1 means the cell holds no item.
    /// </summary>
    public static readonly A4Cell Blank = new A4Cell(A4CellKind.Blank, null, -1);
}
