/*
 * Provides the per-row "Corner" combo column in an order grid. The grid must already hold a column
 * from CreateColumn, or Refresh and the header menu do nothing. Callers pass the corner list
 * through SetCorners. Refresh rebuilds the drop-down items from that list plus any row values
 * outside it, and shows the column only when there is something to pick or show. The constructor
 * hooks grid events so a pick commits at once, a cell click opens the list, and a header click
 * offers to fill blank corners. Every path that changes a corner ends by calling the picked
 * callback with that corner.
 */
using System.Runtime.Versioning;

namespace JalvaTec;

// 행사장 코너별 주문 묶음을 고르는 '코너' 열.
//
// 코너 목록이 있거나 어느 행에 코너 값이 있을 때만 열이 나타난다.
// 목록은 쓰는 곳에서 SetCorners로 알려 준다. 이 클래스는 목록을 저장하지 않는다.
internal sealed class CornerColumn
{
    /// <summary>
    /// Every handler and cell lookup finds the column by this name, so it must match the Name set
    /// in CreateColumn.
    /// </summary>
    public const string ColumnName = "Corner";

    private readonly DataGridView _grid;
    private readonly Action<string> _picked;
    /// <summary>
    /// Holds the last header menu so it can be disposed when a new one opens or when the grid is
    /// disposed.
    /// </summary>
    private ContextMenuStrip? _menu;

    /// <summary>
    /// The column starts hidden with only an empty item; Refresh supplies the real items and
    /// decides visibility.
    /// </summary>
    public static DataGridViewComboBoxColumn CreateColumn() => new()
    {
        Name = ColumnName,
        HeaderText = "코너",
        Visible = false,
        Width = 84,
        MinimumWidth = 40,
        FlatStyle = FlatStyle.Flat,
        DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton,
        DisplayStyleForCurrentCellOnly = true,
        SortMode = DataGridViewColumnSortMode.NotSortable,
        ToolTipText = "이 행이 어느 코너 물건인지 선택합니다(칸을 누르면 목록).\n" +
            "제목 '코너'를 누르면 코너가 빈 행을 한 번에 채웁니다.\n" +
            "코너 목록은 거래처 수정에서 적습니다.",
        Items = { "" },
    };

    // Items의 지문 — 내용이 변한 때만 목록을 다시 채운다.
    private string _itemsKey = "\u0001";

    /// <summary>
    /// Empty until SetCorners is called; Refresh and the header menu both read it.
    /// </summary>
    public IReadOnlyList<string> Corners { get; private set; } = [];

    public CornerColumn(DataGridView grid, Action<string> picked)
    {
        _grid = grid;
        _picked = picked;

        // 콤보박스 셀은 Enter 입력 흐름에서 건너뛴다.
        if (grid is EnterFlowGrid flowGrid)
        {
            flowGrid.FlowSkipColumns.Add(ColumnName);
        }

        // 코너는 목록 밖의 값이 들어올 수 있다 — 예외를 내지 않고 그 값을 그대로 둔다.
        grid.DataError += (_, e) =>
        {
            // The index checks keep a row-level error (negative column index) from hitting
            // Columns[]; errors from other columns keep their default behaviour.
            if (e.ColumnIndex >= 0
                && e.ColumnIndex < grid.Columns.Count
                && grid.Columns[e.ColumnIndex].Name == ColumnName)
            {
                e.ThrowException = false;
            }
        };

        // Commits a combo change as soon as the cell turns dirty, so the new value reaches the
        // cell and the callback without the user leaving the cell.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (!grid.IsCurrentCellDirty || grid.CurrentCell?.OwningColumn?.Name != ColumnName)
            {
                return;
            }

            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);

            if (grid.CurrentRow is { } row)
            {
                // The callback gets the trimmed value from Get, which is an empty string when the
                // corner was cleared.
                _picked(Get(row));
            }
        };

        grid.CellClick += (_, e) =>
        {
            if (e.RowIndex >= 0
                && e.ColumnIndex >= 0
                && grid.Columns[e.ColumnIndex].Name == ColumnName
                && grid.IsHandleCreated)
            {
                // The drop-down is deferred with BeginInvoke so it runs after the grid finishes
                // handling the click; BeginInvoke needs a window handle, hence the IsHandleCreated
                // check.
                grid.BeginInvoke(DropDownCurrent);
            }
        };

        // 제목('코너')을 누르면 코너가 빈 행을 채우는 메뉴를 연다.
        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left
                && e.ColumnIndex >= 0
                && grid.Columns[e.ColumnIndex].Name == ColumnName)
            {
                ShowFillMenu();
            }
        };

        grid.Disposed += (_, _) => _menu?.Dispose();
    }

    /// <summary>
    /// Null and whitespace-only values both come back as an empty string, and " A " comes back as
    /// "A".
    /// </summary>
    public static string Get(DataGridViewRow row)
        => (Convert.ToString(row.Cells[ColumnName].Value) ?? "").Trim();

    public void SetCorners(IReadOnlyList<string> corners)
    {
        Corners = corners;
        Refresh();
    }

    // 콤보 목록 갱신 + 표시 여부 맞추기.
    public void Refresh()
    {
        // Does nothing when the column is missing or is not a combo column.
        if (_grid.Columns[ColumnName] is not DataGridViewComboBoxColumn comboColumn)
        {
            return;
        }

        // The leading empty item lets a cell be cleared back to no corner.
        var items = new List<string> { "" };
        items.AddRange(Corners);

        var hasCornerValue = false;

        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow)
            {
                continue;
            }

            var value = Get(row);

            if (value.Length == 0)
            {
                continue;
            }

            hasCornerValue = true;

            // Ordinal comparison, so "a" and "A" count as different items. Example: Corners [A, B]
            // and rows holding A and C give the items ["", A, B, C].
            if (!items.Contains(value, StringComparer.Ordinal))
            {
                items.Add(value);
            }
        }

        // 지문에는 목록 밖의 행 값까지 들어간다.
        var key = string.Join("\n", items);

        if (key != _itemsKey)
        {
            // 코너 셀을 편집 중이면 목록을 갈기 전에 편집을 끝낸다.
            if (_grid.IsCurrentCellInEditMode && _grid.CurrentCell?.OwningColumn == comboColumn)
            {
                _grid.EndEdit();
            }

            comboColumn.Items.Clear();
            comboColumn.Items.AddRange(items.Cast<object>().ToArray());
            _itemsKey = key;
        }

        // Rows that still hold a corner keep the column visible even when the list is empty, so
        // those values stay on screen.
        var wantVisible = Corners.Count > 0 || hasCornerValue;

        // Visibility and Refit are touched only when the state actually flips.
        if (GridLayoutKit.IsProgramVisible(comboColumn) != wantVisible)
        {
            GridLayoutKit.SetProgramVisible(comboColumn, wantVisible);
            GridColumnStore.Refit(_grid);
        }
    }

    // 한 행의 코너를 정한다(새 행은 건너뜀).
    public void Pick(DataGridViewRow row, string corner)
    {
        // The new placeholder row is skipped, and then neither Refresh nor the callback runs.
        if (row.IsNewRow)
        {
            return;
        }

        row.Cells[ColumnName].Value = corner;
        // Refresh runs after the assignment so a value outside the list joins the items and can
        // make the column visible.
        Refresh();
        _picked(corner);
    }

    // 지정한 행 여럿을 코너 하나로 맞춘다. 합계 다시 세기는 호출한 쪽이 한다.
    public void SetRows(IEnumerable<DataGridViewRow> rows, string corner)
    {
        // Any open cell edit is committed before the bulk assignment.
        if (_grid.IsCurrentCellInEditMode)
        {
            _grid.EndEdit();
        }

        foreach (var row in rows)
        {
            // Rows that belong to another grid are ignored.
            if (!row.IsNewRow && row.DataGridView == _grid)
            {
                row.Cells[ColumnName].Value = corner;
            }
        }

        Refresh();
        _picked(corner);
    }

    // 품목이 있고 코너가 비어 있는 행만 채운다 — 빈 줄은 건드리지 않는다.
    public void FillBlank(string corner)
    {
        if (_grid.IsCurrentCellInEditMode)
        {
            _grid.EndEdit();
        }

        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Rows whose "Name" cell is blank count as empty lines; the grid must have a "Name"
            // column.
            if (row.IsNewRow
                || Get(row).Length > 0
                || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value)))
            {
                continue;
            }

            row.Cells[ColumnName].Value = corner;
        }

        Refresh();
        _picked(corner);
    }

    // 코너 칸을 누르면 바로 목록이 펼쳐지게 한다.
    private void DropDownCurrent()
    {
        // This runs later through BeginInvoke, so the current cell is checked again; it may have
        // moved or become read-only.
        if (_grid.IsDisposed || _grid.CurrentCell is not { } cell || cell.OwningColumn?.Name != ColumnName || cell.ReadOnly)
        {
            return;
        }

        // An InvalidOperationException from entering edit mode or opening the list is swallowed,
        // and the cell stays as it was.
        try
        {
            if (!_grid.IsCurrentCellInEditMode)
            {
                _grid.BeginEdit(false);
            }

            if (_grid.EditingControl is ComboBox { DroppedDown: false } editing)
            {
                editing.DroppedDown = true;
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    // 제목('코너') 메뉴 — 코너별 채우기 항목을, 목록이 없으면 안내 줄을 보인다.
    private void ShowFillMenu()
    {
        // No menu is shown while the column is hidden.
        if (_grid.Columns[ColumnName] is not { Visible: true } column)
        {
            return;
        }

        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };

        // A disabled heading line; the corner items follow it indented.
        menu.Items.Add("코너가 빈 행 모두 ▶").Enabled = false;

        foreach (var corner in Corners)
        {
            // Each item's handler gets its own copy of the corner.
            var captured = corner;
            menu.Items.Add("   " + captured, null, (_, _) => FillBlank(captured));
        }

        if (Corners.Count == 0)
        {
            menu.Items.Add("코너 목록 없음").Enabled = false;
        }

        // The previous menu is disposed before it is replaced.
        _menu?.Dispose();
        _menu = menu;

        // Row index -1 gives the header cell's rectangle; the menu opens at its lower-left corner,
        // clamped to 0 when the column is scrolled partly out of view.
        var rect = _grid.GetCellDisplayRectangle(column.Index, -1, true);

        try
        {
            // If the grid is disposed or in a bad state while the menu opens, the exception is
            // swallowed and no menu appears.
            UiHelpers.ShowMenuSmart(menu, _grid, new Point(Math.Max(0, rect.Left), Math.Max(0, rect.Bottom)));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }
}
