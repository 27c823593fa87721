/*
 * Attaches a product suggestion popup to one text column of a DataGridView. When that column's
 * editing box appears, it subscribes to TextChanged, and each change restarts a 120 ms debouncer.
 * Flush then ranks the cands callback's list against the text with a limit of 12 and shows the
 * result in a list view placed at the cell. While the list is visible, an EnterFlowGrid routes
 * arrows, Enter/Tab and Escape to HandleKey. _editing and _row name the cell being tracked, and
 * Stop or disposal of the host or grid clears them.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>입력 표의 품목명 칸에 붙는 품목 자동완성.
/// <para>칸에 치는 글자로 후보(ItemSuggest.Rank)를 갱신하고 ↑↓로 고르고 Enter/Tab 이나 클릭으로
/// 확정한다. 확정하면 onPick(행, 후보) 뒤에 afterPick(행)(보통 수량 칸으로 이동)을 부른다.
/// Escape 는 팝업만 닫고 칸 편집은 유지한다.</para>
/// <para>후보 표시 형식: 품목 | 규격 | 원산지 | 단위 | 매입가 | 판매가 | 최근매입.</para></summary>
internal sealed class GridItemAutoComplete
{
    private readonly Control _host;
    private readonly DataGridView _grid;
    private readonly string _column;
    private readonly Func<List<ItemSuggest.Cand>> _cands;
    private readonly Action<int, ItemSuggest.Cand> _onPick;
    private readonly Action<int>? _afterPick;
    /// <summary>
    /// When true, Accept leaves the cell in edit mode instead of calling EndEdit before onPick.
    /// </summary>
    private readonly bool _pickLeavesEditing;
    /// <summary>
    /// Restarted on every text change, and cancelled whenever the selection moves, tracking stops,
    /// or the owners are disposed.
    /// </summary>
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
    /// <summary>
    /// These are the ranked candidates behind the list items, index for index. Accept and the test
    /// hooks index into this list, not into the ListView.
    /// </summary>
    private List<ItemSuggest.Cand> _shown = [];
    /// <summary>
    /// The grid's reused editing box while it is subscribed to OnTextChanged. It is null when
    /// nothing is tracked.
    /// </summary>
    private TextBox? _editing;
    /// <summary>
    /// The row being edited in the tracked column, or -1 when nothing is tracked. Update and Accept
    /// refuse to act while it is -1.
    /// </summary>
    private int _row = -1;
    private bool _disposed;

    public GridItemAutoComplete(
        Control host,
        DataGridView grid,
        string column,
        Func<List<ItemSuggest.Cand>> cands,
        Action<int, ItemSuggest.Cand> onPick,
        Action<int>? afterPick = null,
        bool pickLeavesEditing = false)
    {
        _host = host;
        _grid = grid;
        _column = column;
        _cands = cands;
        _onPick = onPick;
        _afterPick = afterPick;
        _pickLeavesEditing = pickLeavesEditing;
        _debouncer = new(host, Flush, 120);
        // A 1×26 image list is the usual way to set the row height of a details-view ListView,
        // which has no row-height property of its own.
        _list.SmallImageList = new ImageList { ImageSize = new Size(1, 26) };
        _list.Columns.Add("품목", 230);
        _list.Columns.Add("규격", 80);
        _list.Columns.Add("원산지", 64);
        _list.Columns.Add("단위", 48);
        _list.Columns.Add("매입가", 76, HorizontalAlignment.Right);
        _list.Columns.Add("판매가", 76, HorizontalAlignment.Right);
        _list.Columns.Add("최근매입", 78, HorizontalAlignment.Center);
        _list.ItemPressed += Accept;
        _host.Controls.Add(_list);
        // The list lives on the host rather than the grid and is kept in front so it can float
        // over the grid's cells.
        _list.BringToFront();
        // Disposal of the host or the grid only sets a flag and drops references. Every handler
        // checks _disposed before touching the list.
        _host.Disposed += (_, _) => MarkDisposed();
        _grid.Disposed += (_, _) => MarkDisposed();
        grid.EditingControlShowing += OnEditingControlShowing;
        grid.CellBeginEdit += (_, e) => { if (grid.Columns[e.ColumnIndex].Name == column) _row = e.RowIndex; };
        // Ending any cell edit stops tracking, hides the popup and resets _row.
        grid.CellEndEdit += (_, _) => Stop();
        // Scrolling would leave the popup beside the wrong cell, so it is hidden until the next
        // search.
        grid.Scroll += (_, _) => Hide();
        grid.SelectionChanged += (_, _) =>
        {
            if (grid.CurrentCell?.OwningColumn?.Name != _column) Stop();
        };
        // Keys reach HandleKey only through an EnterFlowGrid. With a plain DataGridView, only
        // clicking an item (ItemPressed) accepts.
        if (grid is EnterFlowGrid flow)
            flow.PopupKeyHandler = HandleKey;
    }

    /// <summary>팝업이 보이는 동안의 키만 가져간다 — 숨김이면 언제나 false.</summary>
    private bool HandleKey(Keys keyData)
    {
        if (_disposed || _list.IsDisposed || !_list.Visible) return false;
        switch (keyData & Keys.KeyCode)
        {
            // Down cancels any pending search first. Otherwise a late Flush would rebuild the list
            // and reset the selection to the first item. At the last item, the selection stays
            // put.
            case Keys.Down: _debouncer.Cancel(); Select(Math.Min(SelectedIndex + 1, _list.Items.Count - 1)); return true;
            // With no selection (index -1), the value clamps to the first item.
            case Keys.Up: _debouncer.Cancel(); Select(Math.Max(SelectedIndex - 1, 0)); return true;
            // Enter or Tab accepts the selected item. Returning true consumes the key, so the grid
            // does not move the current cell.
            case Keys.Enter or Keys.Tab: Accept(); return true;
            case Keys.Escape: Hide(); return true;
            default: return false;
        }
    }

    private void OnEditingControlShowing(object? _, DataGridViewEditingControlShowingEventArgs e)
    {
        // Editors other than a TextBox, such as combo or checkbox cells, are ignored.
        if (e.Control is not TextBox box) return;
        // The reused editing box is detached first, so another column never refreshes this list.
        box.TextChanged -= OnTextChanged;
        // For another column, tracking is reset and the IME mode is set back to NoControl. This
        // undoes the Hangul mode that the name column put on the same reused box.
        if (_grid.CurrentCell?.OwningColumn?.Name != _column)
        {
            Stop();
            box.ImeMode = ImeMode.NoControl;
            return;
        }
        // A different box that is still subscribed is detached, so only one box ever feeds the
        // debouncer.
        if (_editing is not null && _editing != box)
            _editing.TextChanged -= OnTextChanged;
        _editing = box;
        _row = _grid.CurrentCell.RowIndex;
        // 품명 칸은 들어가자마자 한글 입력이어야 첫 글자가 영문으로 새지 않는다.
        KoreanIme.Prepare(box);
        box.TextChanged += OnTextChanged;
    }

    private void OnTextChanged(object? sender, EventArgs e)
    {
        if (_disposed || sender is not TextBox) return;
        _debouncer.Restart();
    }

    // 120ms 동안 입력이 없을 때만 검색한다. 그 사이 편집이 끝났거나 다른 칸으로 갔으면 버린다.
    private void Flush()
    {
        // The box is read once, so the checks and the Update call use the same instance.
        var box = _editing;
        if (_disposed || box is null || box.IsDisposed ||
            _host.IsDisposed || _grid.IsDisposed || _list.IsDisposed ||
            !_grid.IsCurrentCellInEditMode ||
            _grid.CurrentCell?.OwningColumn?.Name != _column || _grid.CurrentCell.RowIndex != _row)
            return;
        Update(box.Text);
    }

    private void Update(string query)
    {
        if (_disposed || _host.IsDisposed || _grid.IsDisposed || _list.IsDisposed || _row < 0) return;
        // An empty query shows nothing — the list appears only once something is typed.
        _shown = (query ?? "").Trim().Length == 0 ? [] : ItemSuggest.Rank(query!, _cands(), 12);
        if (_shown.Count == 0)
        {
            Hide();
            return;
        }
        // BeginUpdate and EndUpdate batch the rebuild so the list does not redraw for each added
        // row.
        _list.BeginUpdate();
        _list.Items.Clear();
        // Prices of zero or less show a full-width dash. The date column uses the first non-null
        // of partner last date, last purchase date and group purchase date.
        foreach (var c in _shown)
            _list.Items.Add(new ListViewItem([
                Display(c),
                c.Spec,
                c.Origin,
                c.Unit,
                c.PurchasePrice > 0 ? UiHelpers.Money(c.PurchasePrice) : "－",
                c.SalePrice > 0 ? UiHelpers.Money(c.SalePrice) : "－",
                ShortDate(c.PartnerLastDate ?? c.LastPurchaseDate ?? c.GroupPurchaseDate)]));
        _list.EndUpdate();
        // The first suggestion is pre-selected, so Enter immediately accepts the top match.
        Select(0);
        // Positioning runs after the items are added, because the height is measured from the
        // first item's rectangle.
        PositionBelowCell();
        _list.BringToFront();
        _list.Visible = true;
    }

    // 품목그룹의 하위 상품은 들여 써서 대표 상품과 구분한다.
    private static string Display(ItemSuggest.Cand c) =>
        (c.GroupRole is ProductGroupRole.ChildSubdivided or ProductGroupRole.ChildVariant ? "└ " : "") + c.Name
        + (c.Grade.Trim().Length > 0 ? " [" + c.Grade.Trim() + "]" : "");

    /// <summary>
    /// A null date gives an empty string. Dates in the current year show as MM-dd, and other years
    /// add a two-digit year prefix.
    /// </summary>
    private static string ShortDate(DateTime? d) =>
        d is not { } day ? "" : day.Year == DateTime.Today.Year ? day.ToString("MM-dd") : day.ToString("yy.MM-dd");

    // 입력칸 바로 아래에 두고, 호스트 아래를 넘으면 입력칸 위로 뒤집는다.
    private void PositionBelowCell()
    {
        // If _row is past the last grid row, an empty rectangle is used. It matters only when the
        // editing box has no handle.
        var rect = _row < _grid.Rows.Count
            ? _grid.GetCellDisplayRectangle(_grid.Columns[_column].Index, _row, false)
            : Rectangle.Empty;
        Point top, bottom;
        // The live editing box gives exact screen edges, and the cell rectangle is the fallback.
        if (_editing is { IsHandleCreated: true } live)
        {
            top = live.PointToScreen(Point.Empty);
            bottom = live.PointToScreen(new Point(0, live.Height));
        }
        else
        {
            top = _grid.PointToScreen(rect.Location);
            bottom = _grid.PointToScreen(new Point(rect.Left, rect.Bottom));
        }
        // The width is the seven column widths (652 in total) plus a vertical scrollbar and 4
        // pixels, so no horizontal scrollbar is needed.
        int width = _list.Columns.Cast<ColumnHeader>().Sum(c => c.Width) + SystemInformation.VerticalScrollBarWidth + 4;
        int rowHeight = _list.Items.Count > 0 ? Math.Max(18, _list.GetItemRect(0).Height) : 22;
        // The height is the header height (the first item's Y, at least 20) plus up to 12 rows
        // plus 6. For example, 26-pixel rows and 5 shown items give header + 130 + 6.
        int height = (_list.Items.Count > 0 ? Math.Max(20, _list.GetItemRect(0).Y) : 24) + Math.Min(12, _shown.Count) * rowHeight + 6;
        var below = _host.PointToClient(bottom);
        int aboveY = _host.PointToClient(top).Y;
        // The left edge is clamped so the list stays inside the host horizontally and never starts
        // left of zero.
        int left = Math.Max(0, Math.Min(below.X, _host.ClientSize.Width - width));
        // The list goes below the cell if it fits in the host, or if it would not fit above
        // either. Otherwise its bottom edge sits at the cell's top.
        int y = below.Y + height <= _host.ClientSize.Height || aboveY - height < 0 ? below.Y : aboveY - height;
        _list.Bounds = new Rectangle(left, y, width, height);
    }

    private void Select(int index)
    {
        // Out-of-range indexes are ignored, so arrow keys on an empty list do nothing.
        if (index < 0 || index >= _list.Items.Count) return;
        _list.Items[index].Selected = true;
        _list.EnsureVisible(index);
    }

    private int SelectedIndex => _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;

    private void Accept() => Accept(SelectedIndex);

    private void Accept(int index)
    {
        // A hidden list, a bad index, or a row that no longer exists only hides the popup and
        // picks nothing.
        if (!_list.Visible || index < 0 || index >= _shown.Count || _row < 0 || _row >= _grid.Rows.Count)
        {
            Hide();
            return;
        }
        var cand = _shown[index];
        // The row is copied because Stop resets _row to -1 before onPick runs.
        int row = _row;
        // The chosen name is put into the box before the edit ends, without searching again.
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing.Text = cand.Name;
        }
        Stop();
        if (!_pickLeavesEditing)
        {
            // EndEdit commits the chosen name to the cell before onPick sees the row.
            try { _grid.EndEdit(); }
            catch (InvalidOperationException) { /* 편집이 이미 끝났다 */ }
        }
        // onPick fills the row first, then afterPick runs, usually moving focus on.
        _onPick(row, cand);
        _afterPick?.Invoke(row);
    }

    private void Hide()
    {
        if (!_disposed && !_list.IsDisposed && _list.Visible) _list.Visible = false;
    }

    private void Stop()
    {
        _debouncer.Cancel();
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing = null;
        }
        _row = -1;
        Hide();
    }

    /// <summary>
    /// Only flags and references are cleared here. The list itself belongs to the host and is not
    /// touched.
    /// </summary>
    private void MarkDisposed()
    {
        _disposed = true;
        _debouncer.Cancel();
        if (_editing is not null)
        {
            _editing.TextChanged -= OnTextChanged;
            _editing = null;
        }
        _row = -1;
        _shown = [];
    }

    // ── 테스트 후킹 ──

    internal int VisibleCountForTest => _list.Visible ? _list.Items.Count : 0;
    internal int SelectedIndexForTest => SelectedIndex;
    internal bool HandleKeyForTest(Keys k) => HandleKey(k);
    internal long ShownProductIdForTest(int index) => index >= 0 && index < _shown.Count ? _shown[index].ProductId : 0;
    internal string ShownNameForTest(int index) => index >= 0 && index < _shown.Count ? _shown[index].Name : "";
    internal string ShownSpecForTest(int index) => index >= 0 && index < _shown.Count ? _shown[index].Spec : "";
    internal string ShownDisplayForTest(int index) => index >= 0 && index < _shown.Count ? Display(_shown[index]) : "";

    /// <summary>품명 칸을 편집할 때 입력기가 한글로 준비되는지.</summary>
    internal bool NameImeReadyForTest => _editing?.ImeMode == ImeMode.Hangul;

    /// <summary>품명 편집 상자가 이 자동완성에 물려 있는지.</summary>
    internal bool NameEditorPreparedForTest => _editing is { IsDisposed: false };

    /// <summary>
    /// Bypasses the debouncer and the editing box and runs the search directly for the given row.
    /// </summary>
    internal void ShowForTest(int rowIndex, string query)
    {
        _grid.CurrentCell = _grid.Rows[rowIndex].Cells[_column];
        _row = rowIndex;
        Update(query);
    }

    internal void PickForTest(int index)
    {
        // The item is selected first so that Accept goes through the same path as Enter.
        if (index >= 0 && index < _list.Items.Count)
        {
            Select(index);
            Accept();
        }
    }
}
