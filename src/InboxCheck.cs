// 받은 목록 앞머리의 선택 칸 열(SMS 받은 목록과 같은 방식).
// Down/Up으로 배그리드의 한 줄 강조 이동은 그대로 두고, 칸은 클릭·스페이스로 따로 만듭니다.
// 머리말 칸을 누르면 전체 선택/해제합니다.
using System.Drawing;

namespace JalvaTec;

internal static class InboxCheck
{
    public const string Column = "Pick";
    private static readonly Color CheckedBack = Color.FromArgb(224, 242, 254);  // 하늘색 — 체크된 줄 한눈에

    public static void Attach(DataGridView grid)
    {
        // The cell is read-only so the grid never flips the box on its own; the value changes only
        // through Set, and a click toggles once.
        var col = new DataGridViewCheckBoxColumn
        {
            Name = Column,
            HeaderText = "☐",
            Width = 46,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            Resizable = DataGridViewTriState.False,
            AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
        };
        col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        // 체크박스가 작게 그려져 가운데가 비어 보이던 것 — 머리말과 같이 굵게 키워 보입니다.
        col.HeaderCell.Style.Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        grid.Columns.Insert(0, col);

        grid.CellMouseClick += (_, e) =>
        {
            // The column index is looked up by name on every click, so moving columns later
            // doesn't break the hit test.
            if (e.RowIndex >= 0 && e.ColumnIndex == grid.Columns[Column].Index && e.Button == MouseButtons.Left)
                Toggle(grid, grid.Rows[e.RowIndex]);
        };
        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.ColumnIndex != grid.Columns[Column].Index || e.Button != MouseButtons.Left) return;
            // The header click checks every row unless all are already checked. An empty grid
            // counts as not all checked, so the loop simply has nothing to set.
            bool all = grid.Rows.Count > 0 && grid.Rows.Cast<DataGridViewRow>().All(IsChecked);
            foreach (DataGridViewRow row in grid.Rows) Set(row, !all);
            UpdateHeader(grid);
        };
        grid.KeyDown += (_, e) =>
        {
            // Space is consumed here so the grid doesn't also act on it. Up and Down still move
            // the current row untouched.
            if (e.KeyCode != Keys.Space) return;
            var row = grid.CurrentRow;
            if (row == null) return;
            Toggle(grid, row);
            e.Handled = true;
            e.SuppressKeyPress = true;
        };
    }

    /// <summary>
    /// A null or unset cell value counts as unchecked.
    /// </summary>
    public static bool IsChecked(DataGridViewRow row) => row.Cells[Column].Value is true;

    public static void Toggle(DataGridView grid, DataGridViewRow row)
    {
        Set(row, !IsChecked(row));
        UpdateHeader(grid);
    }

    private static void Set(DataGridViewRow row, bool on)
    {
        row.Cells[Column].Value = on;
        row.Cells[Column].Style.BackColor = on ? CheckedBack : Color.Empty;
    }

    /// 머리말 칸 글자: 모두 해제 ☐ · 다 골라짐 ☑ · 일부 ▣.
    public static void UpdateHeader(DataGridView grid)
    {
        int n = grid.Rows.Cast<DataGridViewRow>().Count(IsChecked);
        // An empty grid gives n = 0 and shows the unchecked mark.
        grid.Columns[Column].HeaderText = n == 0 ? "☐" : n == grid.Rows.Count ? "☑" : "▣";
    }

    public static List<DataGridViewRow> CheckedRows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Where(IsChecked).ToList();
}
