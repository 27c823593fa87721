namespace JalvaTec;

/// <summary>
/// 입력 표에서 바코드 스캐너(키보드 웨지: 아주 빠른 숫자열 + Enter)를 받아 품목 줄로 바꾼다.
/// 명령 바코드면 그 명령을, 품목 바코드면 그 품목 줄을 채운다. 포스식이면 이미 있는 같은 품목 줄의
/// 수량에 더하고, 아니면 새 줄을 채운 뒤 수량 칸으로 간다. 사람이 치는 숫자는 느리므로 스캔이 아니다.
/// </summary>
internal sealed class GridBarcodeScan
{
    private readonly EnterFlowGrid _grid;
    private readonly AppDb _db;
    private readonly ScanKeyBuffer _keys = new();

    /// <summary>스캔을 받는 열(null 이면 어느 칸에서든).</summary>
    public string[]? ScanColumns { get; init; }

    /// <summary>수량 열.</summary>
    public string QtyColumn { get; init; } = "Qty";

    /// <summary>줄의 품목 id(없으면 0, 손으로 고친 줄은 −1).</summary>
    public Func<int, long>? RowProductId { get; init; }

    /// <summary>바코드 표에 없을 때 자체 품목코드로 찾기(없으면 0).</summary>
    public Func<string, long>? ProductIdByCode { get; init; }

    /// <summary>줄 채우기 대신 화면이 직접 처리(품목 id, 한 번 찍을 때 수량) — 처리했으면 true.</summary>
    public Func<long, decimal, bool>? ApplyOverride { get; init; }

    /// <summary>줄에 품목을 채운다 — 못 채웠으면 false.</summary>
    public Func<int, long, bool>? FillRow { get; init; }

    /// <summary>줄 수량을 바꾼 뒤(금액·합계 다시 계산).</summary>
    public Action<int>? QtyChanged { get; init; }

    /// <summary>포스식(같은 품목은 수량에 더하기)인지.</summary>
    public Func<bool>? PosMode { get; init; }

    /// <summary>명령 바코드 처리(없으면 ScanCommands.Run) — 처리했으면 true.</summary>
    public Func<ScanCommands.Command, bool>? OnCommand { get; init; }

    /// <summary>빈 줄 하나(없으면 만들어) 번호.</summary>
    public Func<int>? BlankRow { get; init; }

    /// <summary>찍은 바코드를 줄에 적는다(줄 번호, 바코드).</summary>
    public Action<int, string>? FillBarcode { get; init; }

    public GridBarcodeScan(EnterFlowGrid grid, AppDb db)
    {
        _grid = grid;
        _db = db;
        grid.ScanKeyHandler = OnKey;
    }

    /// <summary>스캐너 값처럼 보이는지 — 6~14자리 숫자(명령 바코드 10자리 포함).</summary>
    public static bool LooksLikeScan(string value) =>
        value.Length is >= 6 and <= 14 && value.All(char.IsAsciiDigit);

    /// <summary>화면별 포스식 스캔 설정(scan.pos.{화면}). 없으면 fallback.</summary>
    public static bool PosModeFor(AppDb db, string screen, bool fallback) =>
        db.GetSetting("scan.pos." + screen, fallback ? "1" : "0") == "1";

    // 숫자는 그대로 흘려보내며 기록하고, Enter 에서 빠른 숫자열이면 스캔으로 가져간다.
    private bool OnKey(Keys keyData)
    {
        var code = keyData & Keys.KeyCode;
        bool plain = (keyData & (Keys.Control | Keys.Alt)) == 0;
        if (plain && code is >= Keys.D0 and <= Keys.D9 && (keyData & Keys.Shift) == 0)
        {
            _keys.OnChar((char)('0' + (code - Keys.D0)));
            return false;
        }
        if (plain && code is >= Keys.NumPad0 and <= Keys.NumPad9)
        {
            _keys.OnChar((char)('0' + (code - Keys.NumPad0)));
            return false;
        }
        if (code == Keys.Enter && plain)
        {
            var value = _keys.TakeOnEnter();
            if (value is null || !InScanColumn()) return false;
            // The digits went into the cell being edited; they are taken back out first.
            if (_grid.IsCurrentCellInEditMode)
            {
                ScanKeyBuffer.RemoveTyped(_grid.EditingControl as Control, value);
                try { _grid.EndEdit(); } catch (InvalidOperationException) { }
            }
            if (!Scan(value)) System.Media.SystemSounds.Hand.Play();
            return true;
        }
        if (code is not (Keys.ShiftKey or Keys.ControlKey or Keys.Menu))
            _keys.OnChar('\0');
        return false;
    }

    private bool InScanColumn() =>
        ScanColumns is null || (_grid.CurrentCell?.OwningColumn?.Name is { } name && ScanColumns.Contains(name));

    /// <summary>찍은 값 하나를 처리한다 — 처리 못 했으면 false.</summary>
    internal bool Scan(string value)
    {
        var cmd = ScanCommands.Of(value);
        if (cmd != ScanCommands.Command.None)
            return OnCommand?.Invoke(cmd) ?? ScanCommands.Run(cmd);

        var hit = _db.FindBarcode(value);
        long pid = hit?.ProductId ?? ProductIdByCode?.Invoke(value) ?? 0;
        decimal pack = hit?.QtyPerScan is > 0 ? hit.QtyPerScan : 1m;
        if (pid <= 0)
        {
            // 모르는 바코드 — 지금 줄에 바코드만 적어 두고 품목은 사람이 고른다.
            if (FillBarcode is not null && _grid.CurrentCell is { RowIndex: >= 0 } cell) FillBarcode(cell.RowIndex, value);
            return false;
        }
        if (ApplyOverride is not null) return ApplyOverride(pid, pack);

        int row = -1;
        if (PosMode?.Invoke() == true)
            for (int r = 0; r < _grid.Rows.Count && row < 0; r++)
                if (!_grid.Rows[r].IsNewRow && RowProductId?.Invoke(r) == pid) row = r;
        if (row >= 0)
        {
            var qtyCell = _grid.Rows[row].Cells[QtyColumn];
            qtyCell.Value = UiHelpers.DecimalFrom(qtyCell.Value) + pack;
        }
        else
        {
            row = CurrentBlankRow() ?? BlankRow?.Invoke() ?? _grid.Rows.Add();
            if (FillRow is not null && !FillRow(row, pid)) return false;
            _grid.Rows[row].Cells[QtyColumn].Value = pack;
        }
        FillBarcode?.Invoke(row, value);
        QtyChanged?.Invoke(row);
        try { _grid.CurrentCell = _grid.Rows[row].Cells[QtyColumn]; }
        catch (InvalidOperationException) { }
        return true;
    }

    // 지금 줄이 아직 비어 있으면(품목도 품명도 없음) 그 줄을 쓴다.
    private int? CurrentBlankRow()
    {
        if (_grid.CurrentCell is not { RowIndex: >= 0 } cur || _grid.Rows[cur.RowIndex].IsNewRow) return null;
        var row = _grid.Rows[cur.RowIndex];
        if ((RowProductId?.Invoke(row.Index) ?? 0) != 0) return null;
        if (_grid.Columns.Contains("Name") && !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) return null;
        return row.Index;
    }

    /// <summary>테스트용 — 스캐너가 value 를 찍은 것처럼.</summary>
    internal bool ScanForTest(string value) => Scan(value);
}
