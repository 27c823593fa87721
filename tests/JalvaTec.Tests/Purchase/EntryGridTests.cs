namespace JalvaTec.Tests;

/// <summary>입력 표 — Enter 흐름, Delete 비우기, 바코드 스캔.</summary>
public class EntryGridTests
{
    private static EnterFlowGrid Grid(out List<(int Row, int Col)> cleared)
    {
        var grid = new EnterFlowGrid { AllowUserToAddRows = false, EnterMovesRight = true, EnterCommitColumn = "Price" };
        foreach (var name in new[] { "Name", "Stock", "Qty", "Origin", "Price", "Memo" })
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, ReadOnly = name == "Stock" });
        grid.FlowSkipColumns.Add("Origin");
        grid.Rows.Add();
        var log = new List<(int, int)>();
        grid.CellCleared = (r, c) => log.Add((r, c));
        grid.AddRowRequested = () => grid.Rows.Add();
        cleared = log;
        return grid;
    }

    [Fact]
    public void EnterWalksRightAndCommitsTheRowAtThePrice()
    {
        using var form = new Form();
        var grid = Grid(out _);
        form.Controls.Add(grid);
        form.Show();
        grid.CurrentCell = grid.Rows[0].Cells["Name"];
        grid.DataGridViewKeyForTest(Keys.Enter);
        // The read-only stock cell is passed over.
        Assert.Equal("Qty", grid.CurrentCell.OwningColumn.Name);
        grid.DataGridViewKeyForTest(Keys.Enter);
        // Origin is a skipped column, so the flow lands on the price.
        Assert.Equal("Price", grid.CurrentCell.OwningColumn.Name);
        grid.DataGridViewKeyForTest(Keys.Enter);
        // The price ends the row: a new row is asked for and its first input cell taken.
        Assert.Equal((1, "Name"), (grid.CurrentCell.RowIndex, grid.CurrentCell.OwningColumn.Name));
    }

    [Fact]
    public void DeleteClearsOnlyEditableCellsAndReportsThem()
    {
        using var form = new Form();
        var grid = Grid(out var cleared);
        form.Controls.Add(grid);
        form.Show();
        grid.Rows[0].Cells["Qty"].Value = 3;
        grid.Rows[0].Cells["Stock"].Value = 9;
        grid.CurrentCell = grid.Rows[0].Cells["Qty"];
        grid.Rows[0].Cells["Stock"].Selected = true;
        Assert.True(grid.DataGridViewKeyForTest(Keys.Delete));
        Assert.Null(grid.Rows[0].Cells["Qty"].Value);
        Assert.Equal(9, grid.Rows[0].Cells["Stock"].Value);
        Assert.Equal(new[] { (0, grid.Columns["Qty"].Index) }, cleared);
    }
}
