using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>포스 매핑 그리드(상품 새로 만들기)의 매칭 대상 칸에 붙는 정본 자동완성.
/// <para>기존 상품 자동완성(ItemAutoComplete)과 같은 방식 — 시작 셀의 초성/부분 문자열로 후보를
/// 갱신하고 ↑↓로 고르고 Enter로 매칭 대상 포스 ITEMCODE를 칸에 박는다. Escape는 팝업만 닫고
/// 칸 편집은 유지한다(ItemAutoComplete 계약 — 취소 아님).</para>
/// <para>후보 표시 형식: 포스 상품 | 규격 | 포스 코드 | 매입가 | 판매가 | 최근매입.
/// 검색 결과가 없고 입력이 숫자 코드면 신규 코드 후보 한 건을 보인다.</para></summary>
internal sealed class PosItemAutoComplete
{
    private readonly Control _host;
    private readonly DataGridView _grid;
    private readonly string _column;
    private readonly Func<PosMatchIndex> _indexProvider;
    private readonly Func<int, string> _initialQuery;
    private readonly Action<int, PosItem> _onPick;
    private readonly ImeInputDebouncer _debouncer;
    private readonly PopupListView _list = new()
    {
        Visible = false,
        Font = new Font("맑은 고딕", 9.5f),
        View = View.Details,
        FullRowSelect = true,
        MultiSelect = false,
        HideSelection = false,
        HeaderStyle = ColumnHeaderStyle.Nonclickable,
        BorderStyle = BorderStyle.FixedSingle,
    };
    private List<PosItem> _shown = [];
    private TextBox? _editing;
    private int _row = -1;
    private bool _disposed;
    private int _generation;

    public PosItemAutoComplete(
        Control host,
        DataGridView grid,
        string column,
        Func<PosMatchIndex> indexProvider,
        Func<int, string> initialQuery,
        Action<int, PosItem> onPick)
    {
        _host = host;
        _grid = grid;
        _column = column;
        _indexProvider = indexProvider;
        _initialQuery = initialQuery;
        _onPick = onPick;
        _debouncer = new(host, Flush, 120);
        // A 1-pixel-wide image list 26 px tall makes every details row at least 26 px high.
        _list.SmallImageList = new ImageList { ImageSize = new Size(1, 26) };
        _list.Columns.Add("포스 상품", 290);
        _list.Columns.Add("규격", 76);
        _list.Columns.Add("포스 코드", 120);
        _list.Columns.Add("매입가", 78, HorizontalAlignment.Right);
        _list.Columns.Add("판매가", 78, HorizontalAlignment.Right);
        _list.Columns.Add("최근매입", 86, HorizontalAlignment.Center);
        _list.ItemPressed += Accept;
        _host.Controls.Add(_list);
        _list.BringToFront();
        _host.Disposed += (_, _) => MarkDisposed();
        _grid.Disposed += (_, _) => MarkDisposed();
        grid.EditingControlShowing += OnEditingControlShowing;
        // The row is recorded only for edits in the autocomplete column.
        grid.CellBeginEdit += (_, e) => { if (grid.Columns[e.ColumnIndex].Name == column) _row = e.RowIndex; };
        grid.CellEndEdit += (_, _) => Stop();
        // Scrolling only hides the popup. The next keystroke shows it again at the new position.
        grid.Scroll += (_, _) => Hide();
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentCell?.OwningColumn?.Name != _column) Stop();
        };
        if (grid is EnterFlowGrid flow)
            flow.PopupKeyHandler = HandleKey;
    }

    /// <summary>눌린 팝업 키가 자동완성의 것이면 true(팝업이 보이는 동안만 — 숨김 상태에선
    /// 언제나 false라 폼 단축키가 그대로 동작한다).</summary>
    private bool HandleKey(Keys keyData)
    {
        // While the popup is hidden every key goes back to the grid and form shortcuts.
        if (_disposed || _list.IsDisposed || !_list.Visible) return false;
        switch (keyData & Keys.KeyCode)
        {
            // Cancelling a pending search stops the list from being rebuilt under the arrow-key
            // selection. Select ignores out-of-range indices, so Down on an empty list does
            // nothing.
            case Keys.Down: _debouncer.Cancel(); Select(Math.Min(SelectedIndex + 1, _list.Items.Count - 1)); return true;
            case Keys.Up: _debouncer.Cancel(); Select(Math.Max(SelectedIndex - 1, 0)); return true;
            case Keys.Enter or Keys.Tab: Accept(); return true;
            case Keys.Escape: Hide(); return true;
            default: return false;
        }
    }

    public void StartEditing(int rowIndex)
    {
        if (_disposed || rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[_column];
        _row = rowIndex;
        KoreanIme.Prepare(_grid);
        if (!_grid.IsCurrentCellInEditMode) _grid.BeginEdit(true);
        if (_grid.EditingControl is TextBox box)
        {
            KoreanIme.Prepare(box);
            box.SelectAll();
        }
        // The initial query is shown at once, without waiting for the debounce.
        Update(_initialQuery(rowIndex));
    }

    private void OnEditingControlShowing(object? _, DataGridViewEditingControlShowingEventArgs e)
    {
        // 이전 편집 컨트롤의 로컬 핸들러는 WinForms 재사용으로 남을 수 있다. 개별 컨트롤의
        // 중복 연결을 막아 한 입력에 같은 갱신을 여러 번 실행하지 않게 한다.
        if (e.Control is not TextBox box) return;
        // Detach first on every box, so a reused editing box shown for another column stops
        // refreshing this list.
        box.TextChanged -= OnTextChanged;
        if (_grid.CurrentCell?.OwningColumn?.Name != _column)
        {
            Stop();
            // The reused box goes back to NoControl so other columns do not keep the Korean input
            // setup.
            box.ImeMode = ImeMode.NoControl;
            return;
        }
        if (_editing is not null && _editing != box)
            _editing.TextChanged -= OnTextChanged;
        _generation++;
        _editing = box;
        _row = _grid.CurrentCell.RowIndex;
        KoreanIme.Prepare(box);
        box.TextChanged += OnTextChanged;
    }

    private void OnTextChanged(object? sender, EventArgs e)
    {
        if (_disposed || sender is not TextBox) return;
        _generation++;
        _debouncer.Restart();
    }

    /// <summary>후행 디바운스 만료: 120ms 동안 아무 입력도 없었을 때만 포스 인덱스 검색.</summary>
    private void Flush()
    {
        var box = _editing;
        // The edit can end, move to another row or change column during the 120 ms wait; then the
        // expired search is dropped.
        if (_disposed || box is null || box.IsDisposed || !box.IsHandleCreated ||
            _host.IsDisposed || _grid.IsDisposed || _list.IsDisposed ||
            !_grid.IsCurrentCellInEditMode ||
            _grid.CurrentCell?.OwningColumn?.Name != _column || _grid.CurrentCell.RowIndex != _row)
            return;
        Update(box.Text);
    }

    /// <summary>후보 목록이 바뀌지 않았으면 갱신 뒤에도 현재 선택 후보를 유지한다.</summary>
    private void Update(string query)
    {
        if (_disposed || _host.IsDisposed || _grid.IsDisposed || _list.IsDisposed || _row < 0) return;
        var previous = _shown;
        // A hidden list may still hold an old selection, so that selection counts only while the
        // list is visible.
        var selectedIndex = _list.Visible ? SelectedIndex : -1;
        _shown = _indexProvider().Search(query, 12);
        // The new-code row is offered only when the index search finds nothing.
        if (_shown.Count == 0 && NewCodeCandidate(query) is { } newCode)
            _shown = [newCode];
        if (_shown.Count == 0)
        {
            Hide();
            return;
        }
        // Only a selection below the top row needs carrying over, because a fresh list selects row
        // 0 anyway. Rows are compared by name and barcode joined with U+001F, so ("AB","C") and
        // ("A","BC") do not count as the same row.
        var selectedIsSame = selectedIndex > 0 && previous.Count == _shown.Count &&
            previous.Select(x => x.Name + "\u001F" + x.Barcode).SequenceEqual(
                _shown.Select(x => x.Name + "\u001F" + x.Barcode));
        var newSelection = selectedIsSame
            ? Math.Min(selectedIndex, _shown.Count - 1)
            : 0;
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var item in _shown)
        {
            var row = new ListViewItem([
                item.Name,
                item.Spec,
                item.Barcode,
                item.BuyPrice > 0 ? UiHelpers.Money(item.BuyPrice) : "－",
                item.SellPrice > 0 ? UiHelpers.Money(item.SellPrice) : "－",
                ShortDate(item.LastBuyDate)]);
            _list.Items.Add(row);
        }
        _list.EndUpdate();
        Select(newSelection);
        PositionBelowEditingCell();
        _list.BringToFront();
        _list.Visible = true;
    }

    /// <summary>입력한 코드가 포스 인덱스에 없을 때 매칭 대상으로 제시하는 신규 코드 후보다.
    /// 6·8·12·13·14자리 숫자만 해당하고, 둘째 자리가 0인 6자리 코드는 제외한다.</summary>
    internal static PosItem? NewCodeCandidate(string query)
    {
        // "8801234567890" (13 digits) gives a candidate. "102345" (6 digits, second digit 0) and
        // "12345" (5 digits) give null.
        var normalized = (query ?? "").Trim();
        if (normalized.Length is not (6 or 8 or 12 or 13 or 14) ||
            !normalized.All(char.IsDigit) ||
            (normalized.Length == 6 && normalized[1] == '0'))
            return null;
        // Status 1 keeps the candidate from reading as retired. Its zero prices show as "－".
        return new(normalized, 0, "➕ 이 코드로 연결 (포스에 아직 없음)", "", 0, 0, 0, 1);
    }

    /// <summary>
    /// A date in the current year shows as "03-05". One from another year shows as "23.03-05". Text
    /// that does not parse shows blank.
    /// </summary>
    private static string ShortDate(string isoDate) =>
        DateTime.TryParse(isoDate, out var d)
            ? d.Year == DateTime.Today.Year ? d.ToString("MM-dd") : d.ToString("yy.MM-dd")
            : "";

    /// <summary>검색 입력칸의 실제 표시 영역 아래에 목록을 둔다. 편집 컨트롤이 있으면 그 위치를,
    /// 없으면 셀 표시 영역을, 그것도 없으면 헤더 아래 첫 행 자리를 기준으로 한다.</summary>
    private void PositionBelowEditingCell()
    {
        var columnIndex = _grid.Columns[_column].Index;
        // Rows can be removed while the popup is open, so a stale _row falls back to the other
        // anchors.
        var rect = _row < _grid.Rows.Count
            ? _grid.GetCellDisplayRectangle(columnIndex, _row, cutOverflow: false)
            : Rectangle.Empty;
        Point screenTopLeft;
        Point screenBottomLeft;
        if (_editing is { IsHandleCreated: true } live)
        {
            screenTopLeft = live.PointToScreen(Point.Empty);
            screenBottomLeft = live.PointToScreen(new(0, live.Height));
        }
        else if (rect.Width > 0)
        {
            screenTopLeft = _grid.PointToScreen(rect.Location);
            screenBottomLeft = _grid.PointToScreen(new(rect.Left, rect.Bottom));
        }
        else
        {
            // 행이 0개여도 헤더 아래 첫 행 자리인 세로
            // 2픽셀을 둬 선택창이 컬럼 헤더의 하단 경계선에 붙지 않게 한다.
            var rowHeaderWidth = _grid.RowHeadersVisible ? _grid.RowHeadersWidth : 0;
            // With a 30 px header and 26 px row template, the anchor spans 32 to 58, 2 px below
            // the header line.
            var firstRowTop = _grid.ColumnHeadersHeight + _grid.RowTemplate.Height + 2;
            screenTopLeft = _grid.PointToScreen(new(
                rowHeaderWidth, firstRowTop - _grid.RowTemplate.Height));
            screenBottomLeft = _grid.PointToScreen(new(rowHeaderWidth, firstRowTop));
        }
        // The six columns add up to 728 px, plus a scrollbar and a 4 px border.
        var width = _list.Columns.Cast<ColumnHeader>().Sum(c => c.Width) +
                    SystemInformation.VerticalScrollBarWidth + 4;
        var rowHeight = _list.Items.Count > 0
            ? Math.Max(18, _list.GetItemRect(0).Height)
            : 22;
        // 측정된 첫 행의 Y(헤더 상단 여백)와 실제 행 높이로 여백을 포함해 계산한다.
        var height = (_list.Items.Count > 0 ? Math.Max(20, _list.GetItemRect(0).Y) : 24) +
            Math.Min(12, _shown.Count) * rowHeight + 6;
        var parentPoint = _host.PointToClient(screenBottomLeft);
        var alternatePointY = _host.PointToClient(screenTopLeft).Y;
        // 그리드 폭에 묶지 않고 컬럼 폭 합계만큼의 너비를 유지하며, 호스트 오른쪽을
        // 넘으면 왼쪽으로 비킨다.
        var left = Math.Max(0, Math.Min(parentPoint.X, _host.ClientSize.Width - width));
        // 실제 입력 편집칸 바로 아래에 먼저 둔다.
        // 화면 하단을 넘을 때만 편집칸 위로 뒤집는다.
        var top = parentPoint.Y + height <= _host.ClientSize.Height ||
                  alternatePointY - height < 0
            ? parentPoint.Y
            : alternatePointY - height;
        _list.Bounds = new(left, top, width, height);
    }

    private void Select(int index)
    {
        if (index < 0 || index >= _list.Items.Count) return;
        _list.Items[index].Selected = true;
        _list.EnsureVisible(index);
    }

    private int SelectedIndex => _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;

    /// <summary>선택만으로는 칸에 반영하지 않고 Enter/Tab 확정이나
    /// 클릭(PopupListView.ItemPressed)에서만 반영한다.</summary>
    private void Accept() => Accept(SelectedIndex);

    private void Accept(int index)
    {
        // A hidden list or a stale row makes acceptance just close the popup.
        if (!_list.Visible || index < 0 || index >= _shown.Count ||
            _row < 0 || _row >= _grid.Rows.Count)
        {
            Hide();
            return;
        }
        var item = _shown[index];
        // Stop resets _row to -1, so the row is copied first.
        var row = _row;
        // 검색칸에 선택 이름을 넣기 전에 갱신 이벤트를 분리해
        // 선택으로 인한 재검색이 일어나지 않게 한다.
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing.Text = item.Name;
        }
        Stop();
        try { _grid.EndEdit(); }
        catch (InvalidOperationException) { /* 외부 데이터 갱신으로 편집이 이미 해제됨 */ }
        // The callback runs last, after editing has ended and the popup is closed.
        _onPick(row, item);
    }

    private void Hide()
    {
        if (!_disposed && !_list.IsDisposed && _list.Visible) _list.Visible = false;
    }

    private void Stop()
    {
        _generation++;
        _debouncer.Cancel();
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing = null;
        }
        _row = -1;
        Hide();
    }

    private void MarkDisposed()
    {
        _disposed = true;
        _debouncer.Cancel();
        // 자동완성 인스턴스가 마지막 편집 상태까지 붙잡지 않도록
        // 이벤트·행·후보를 끊는다.
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing = null;
        }
        _row = -1;
        _shown = [];
    }

    // ---------------------------------------------------------------
    //  테스트 후킹
    // ---------------------------------------------------------------

    internal int VisibleCountForTest => _list.Visible ? _list.Items.Count : 0;
    internal string ShownNameForTest(int index) =>
        index >= 0 && index < _shown.Count ? _shown[index].Name : "";
    internal int SelectedIndexForTest => SelectedIndex;
    internal bool HandleKeyForTest(Keys k) => HandleKey(k);

    internal void TypeForTest(int rowIndex, string text)
    {
        // Bypasses the editing box and the debounce, searching immediately.
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[_column];
        _row = rowIndex;
        Update(text);
    }

    internal void PickForTest(int index)
    {
        if (index >= 0 && index < _list.Items.Count)
        {
            Select(index);
            Accept();
        }
    }
}
