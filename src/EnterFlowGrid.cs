namespace JalvaTec;

/// <summary>
/// 입력 표 — Enter 로 오른쪽 입력칸을 따라가고(건너뛸 열은 뺀다), 마무리 칸이나 마지막 칸에서 Enter 면
/// 다음 줄 첫 입력칸으로 간다(줄이 없으면 AddRowRequested 로 한 줄 받는다). Delete 는 선택 칸만 비우고
/// CellCleared 로 알린다. 자동완성 팝업이 떠 있으면 키를 먼저 PopupKeyHandler 에 준다.
/// </summary>
internal class EnterFlowGrid : DataGridView
{
    /// <summary>Enter 로 오른쪽 칸으로 간다(false 면 표 기본 — 아래 칸).</summary>
    public bool EnterMovesRight { get; set; }

    /// <summary>이 칸에서 Enter 면 줄 입력을 마치고 다음 줄로 간다. null 이면 마지막 입력칸에서.</summary>
    public string? EnterCommitColumn { get; set; }

    /// <summary>마지막 줄에서 다음 줄로 갈 때 줄을 더한다 — 새 줄의 번호를 돌려준다.</summary>
    public Func<int>? AddRowRequested { get; set; }

    /// <summary>Enter 흐름이 건너뛰는 열.</summary>
    public HashSet<string> FlowSkipColumns { get; } = new(StringComparer.Ordinal);

    /// <summary>Tab 이 건너뛰는 열.</summary>
    public HashSet<string> TabSkipColumns { get; } = new(StringComparer.Ordinal);

    /// <summary>Delete 로 칸을 비운 뒤 (행, 열).</summary>
    public Action<int, int>? CellCleared { get; set; }

    /// <summary>Delete 키 — 줄을 지웠으면 true(그때는 칸 비우기를 하지 않는다).</summary>
    public Func<bool>? DeleteSelectionRequested { get; set; }

    /// <summary>팝업(자동완성 등)이 키를 가져가면 true.</summary>
    public Func<Keys, bool>? PopupKeyHandler { get; set; }

    /// <summary>바코드 스캐너 입력을 읽는 쪽(GridBarcodeScan) — 스캔으로 가져간 Enter 면 true.</summary>
    internal Func<Keys, bool>? ScanKeyHandler { get; set; }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (ScanKeyHandler?.Invoke(keyData) == true) return true;
        if (PopupKeyHandler?.Invoke(keyData) == true) return true;
        return base.ProcessCmdKey(ref msg, keyData);
    }

    // 편집 중인 칸의 키는 여기로 온다.
    protected override bool ProcessDialogKey(Keys keyData)
    {
        if (HandleFlowKey(keyData)) return true;
        return base.ProcessDialogKey(keyData);
    }

    // 편집하지 않을 때의 키.
    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
        if (HandleFlowKey(e.KeyData)) return true;
        if (e.KeyData == Keys.Delete && !IsCurrentCellInEditMode && ClearSelected()) return true;
        return base.ProcessDataGridViewKey(e);
    }

    /// <summary>테스트용 — 편집하지 않는 상태에서 키 하나를 누른 것처럼 처리한다.</summary>
    internal bool DataGridViewKeyForTest(Keys keys) => ProcessDataGridViewKey(new KeyEventArgs(keys));

    private bool HandleFlowKey(Keys keyData)
    {
        if (CurrentCell is null) return false;
        if (keyData == Keys.Enter && EnterMovesRight) return MoveByEnter();
        if (keyData == Keys.Tab && TabSkipColumns.Count > 0) return MoveByTab();
        return false;
    }

    private bool MoveByEnter()
    {
        var cur = CurrentCell!;
        if (IsCurrentCellInEditMode && !EndEdit()) return true;
        int row = cur.RowIndex;
        string name = Columns[cur.ColumnIndex].Name;
        DataGridViewColumn? next = name == EnterCommitColumn ? null : NextColumn(cur.ColumnIndex, FlowSkipColumns);
        if (next is not null)
            return Go(row, next);
        // 줄 마무리 — 다음 줄의 첫 입력칸.
        int target = row + 1;
        if (target >= Rows.Count || Rows[target].IsNewRow)
        {
            if (AddRowRequested is null) return true;
            target = AddRowRequested();
        }
        var first = NextColumn(-1, FlowSkipColumns);
        return first is null || target < 0 || Go(target, first);
    }

    private bool MoveByTab()
    {
        var cur = CurrentCell!;
        if (IsCurrentCellInEditMode && !EndEdit()) return true;
        var next = NextColumn(cur.ColumnIndex, TabSkipColumns);
        if (next is not null) return Go(cur.RowIndex, next);
        var first = NextColumn(-1, TabSkipColumns);
        return cur.RowIndex + 1 < Rows.Count && first is not null && Go(cur.RowIndex + 1, first);
    }

    // 화면 순서로 columnIndex 다음(−1 이면 처음)의 보이고 입력 가능한 열.
    private DataGridViewColumn? NextColumn(int columnIndex, HashSet<string> skip)
    {
        int from = columnIndex < 0 ? -1 : Columns[columnIndex].DisplayIndex;
        return Columns.Cast<DataGridViewColumn>()
            .Where(c => c.DisplayIndex > from && c.Visible && !c.ReadOnly && !skip.Contains(c.Name)
                        && c is not DataGridViewButtonColumn)
            .OrderBy(c => c.DisplayIndex)
            .FirstOrDefault();
    }

    private bool Go(int row, DataGridViewColumn column)
    {
        if (row < 0 || row >= Rows.Count) return true;
        try { CurrentCell = Rows[row].Cells[column.Index]; }
        catch (InvalidOperationException) { /* 다른 칸의 검증이 이동을 막았다 */ }
        return true;
    }

    // 선택한 칸의 값을 비운다 — 읽기 전용 칸과 새 줄은 건드리지 않는다.
    private bool ClearSelected()
    {
        if (DeleteSelectionRequested?.Invoke() == true) return true;
        var cells = SelectedCells.Cast<DataGridViewCell>()
            .Where(c => !c.ReadOnly && !c.OwningRow.IsNewRow && c.OwningColumn is not DataGridViewButtonColumn)
            .OrderBy(c => c.RowIndex).ThenBy(c => c.ColumnIndex).ToList();
        if (cells.Count == 0) return false;
        foreach (var cell in cells)
        {
            cell.Value = null;
            CellCleared?.Invoke(cell.RowIndex, cell.ColumnIndex);
        }
        return true;
    }
}
