/*
 * Lists every downloaded market price row in a grid. The user can filter by kind, by the store's
 * own items and by search text, and sort by clicking column headers. Fill rebuilds _rows and the
 * grid on every filter or sort change, keeping each grid row index equal to its _rows index, which
 * ToggleWatch relies on. Watch marks live in an in-memory set that is saved on close if changed.
 * The refresh button downloads again and closes with Retry.
 */
namespace JalvaTec;

/// <summary>
/// 시세 전체 보기 — 받아 둔 KAMIS 시세 전체를 표로 보여 준다. 도매·소매, 우리 가게 품목만, 검색어로 거르고
/// 머리를 눌러 정렬한다(값 없는 줄은 늘 뒤). ☆ 칸으로 카드에 먼저 보일 관심 시세를 고르고,
/// [다시 받기]는 중앙 사이트에서 새로 받아 창을 다시 연다(DialogResult.Retry).
/// </summary>
internal sealed class MarketNewsDialog : FitDialogForm
{
    private readonly MarketNewsData _data;
    private readonly IReadOnlyList<MarketStoreItem> _store;
    private readonly AppDb _db;
    /// <summary>
    /// Watch keys loaded at open, edited by ToggleWatch and written back only when _watchChanged is
    /// set.
    /// </summary>
    private readonly HashSet<string> _watch;
    private readonly DataGridView _grid = UiHelpers.MakeGrid(
        ("Watch", "☆", 36, DataGridViewContentAlignment.MiddleCenter),
        ("Item", "품목", 120, null),
        ("Vrty", "품종", 110, null),
        ("Grd", "등급", 60, DataGridViewContentAlignment.MiddleCenter),
        ("Unit", "단위", 80, DataGridViewContentAlignment.MiddleCenter),
        ("Price", "가격(원)", 90, DataGridViewContentAlignment.MiddleRight),
        ("D1", "전날", 80, DataGridViewContentAlignment.MiddleRight),
        ("W1", "전주", 80, DataGridViewContentAlignment.MiddleRight),
        ("M1", "전달", 80, DataGridViewContentAlignment.MiddleRight),
        ("Y1", "전년", 80, DataGridViewContentAlignment.MiddleRight));
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly CheckBox _storeOnly = new() { Text = "우리 가게 품목만", AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "품목·품종 찾기" };
    private readonly Label _count = new() { AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(8, 6, 0, 0) };
    /// <summary>
    /// The rows currently shown, in grid order.
    /// </summary>
    private List<MarketPriceRow> _rows = [];
    private string _sortColumn = "";
    private bool _sortDescending;
    private bool _watchChanged;

    internal DataGridView GridForTest => _grid;

    public MarketNewsDialog(MarketNewsData data, IReadOnlyList<MarketStoreItem> store, AppDb db)
    {
        _data = data;
        _store = store;
        _db = db;
        _watch = MarketWatch.Load(db);
        Text = "시세 전체 보기" + (data.Date is { } d ? $" — {d:yyyy-MM-dd} 기준" : "");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 620);
        MinimumSize = new Size(700, 420);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        _kind.Items.AddRange(["도매", "소매"]);
        _kind.SelectedIndex = 0;
        // The store-only filter starts on, and can be used, only when the store list has items.
        _storeOnly.Checked = store.Count > 0;
        _storeOnly.Enabled = store.Count > 0;
        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10, 8, 10, 4), WrapContents = false };
        filters.Controls.AddRange([_kind, _storeOnly, _search, _count]);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.Columns["Item"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Programmatic sort mode stops the grid from sorting itself, which would break the
        // row-to-_rows match; header clicks go to SortBy.
        foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.Programmatic;
        _grid.ColumnHeaderMouseClick += (_, e) => SortBy(_grid.Columns[e.ColumnIndex].Name);
        // A negative row index is the header row and is ignored.
        _grid.CellClick += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Watch") ToggleWatch(e.RowIndex); };

        var note = new Label
        {
            Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(10, 4, 10, 0), ForeColor = UiTheme.TextFaint,
            Text = MarketNewsService.SourceShort + " · ☆를 누르면 대시보드 카드에 그 시세를 먼저 보여 줍니다.",
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 6, 10, 6) };
        var ok = UiHelpers.PrimaryButton("확인");
        // The dialog is shown without a modal loop, so the buttons close it themselves.
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var retry = UiHelpers.SoftButton("다시 받기");
        retry.Click += async (_, _) =>
        {
            // Disabled during the download so repeated clicks cannot start overlapping refreshes.
            retry.Enabled = false;
            var changed = await MarketNewsService.RefreshAsync(_db, force: true);
            // The window may have closed while awaiting, so nothing is touched in that case.
            if (IsDisposed) return;
            if (changed) { DialogResult = DialogResult.Retry; Close(); return; }
            retry.Enabled = true;
            MessageBox.Show(this, "새 시세를 받지 못했습니다. 잠시 뒤 다시 해 보세요.", Text);
        };
        buttons.Controls.AddRange([ok, retry]);

        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(buttons);
        Controls.Add(filters);
        AcceptButton = ok;
        // Escape also acts as OK.
        CancelButton = ok;

        _kind.SelectedIndexChanged += (_, _) => Fill();
        _storeOnly.CheckedChanged += (_, _) => Fill();
        _search.TextChanged += (_, _) => Fill();
        // Saving in FormClosed covers every way of closing, including the window's close box.
        FormClosed += (_, _) => { if (_watchChanged) MarketWatch.Save(_db, _watch); };
        Fill();
    }

    private void Fill()
    {
        // The selected kind index picks the code passed to FilterRows.
        var seCd = _kind.SelectedIndex == 1 ? "01" : "02";
        _rows = MarketNewsService.FilterRows(_data, _store, _storeOnly.Checked, seCd, _search.Text);
        // Sorting is reapplied after each filter, so the chosen header order survives typing in
        // the search box.
        if (_sortColumn.Length > 0) _rows = MarketNewsService.SortRows(_rows, _sortColumn, _sortDescending);
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            int i = _grid.Rows.Add(_watch.Contains(MarketWatch.Key(r)) ? "★" : "☆", r.Item, r.Vrty, r.Grd, r.UnitText,
                r.Price is { } p ? UiHelpers.Money(p) : "-",
                MarketNewsService.ChangeCell(r.D1), MarketNewsService.ChangeCell(r.W1),
                MarketNewsService.ChangeCell(r.M1), MarketNewsService.ChangeCell(r.Y1));
            foreach (var (name, pct) in new[] { ("D1", r.D1), ("W1", r.W1), ("M1", r.M1), ("Y1", r.Y1) })
                if (pct is { } v && MarketNewsService.FormatPct(v) != "0")
                    _grid.Rows[i].Cells[name].Style.ForeColor = v > 0 ? MarketNewsService.UpColor : MarketNewsService.DownColor;
        }
        _count.Text = $"{_rows.Count}줄";
    }

    private void SortBy(string column)
    {
        if (column == "Watch") return;
        // Clicking the same header flips the direction; a new header starts ascending.
        _sortDescending = _sortColumn == column && !_sortDescending;
        _sortColumn = column;
        Fill();
    }

    private void ToggleWatch(int rowIndex)
    {
        var key = MarketWatch.Key(_rows[rowIndex]);
        // Remove returns false when the key was absent, so this single call toggles the mark.
        if (!_watch.Remove(key)) _watch.Add(key);
        _watchChanged = true;
        // Only the star cell is updated, so the grid is not rebuilt and keeps its sort and scroll
        // position.
        _grid.Rows[rowIndex].Cells["Watch"].Value = _watch.Contains(key) ? "★" : "☆";
    }
}
