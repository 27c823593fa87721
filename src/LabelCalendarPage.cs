/*
 * Builds a label-printing calendar page with two panes. On the left is a month grid with month
 * navigation. On the right are the selected day's deliveries grouped by store, a memo box, and
 * buttons that raise Open with a target name and date. RefreshAll loads totals and notes for all
 * 42 cells the month grid shows, then calls ShowDay, which refills the right pane from the
 * database. A day selection calls only ShowDay, while navigation and memo saves go through
 * RefreshAll. The Resize handler switches between a narrow and a wide layout and records the mode
 * in _narrow, which ShowDay reads to shorten store names.
 */
namespace JalvaTec;

/// <summary>매장별 라벨 인쇄 달력 — 페이지 전용.</summary>
internal sealed class LabelCalendarPage : Panel
{
    private readonly AppDb _db;
    private readonly LabelMonthView _month;
    private readonly Label _monthTitle;
    private readonly Label _dayTitle;
    private readonly Label _daySum;
    private readonly DataGridView _dayGrid;
    private readonly TextBox _memo;
    /// <summary>
    /// True when the page is wider than 0 but under 1000 pixels; set only by the Resize handler.
    /// </summary>
    private bool _narrow;

    /// <summary>
    /// Raised with "ledger" or "input" and a date; the page never switches views itself, so the
    /// subscriber decides what each name opens.
    /// </summary>
    public event Action<string, DateTime>? Open;

    internal LabelMonthView MonthView => _month;

    /// <summary>
    /// No data is loaded here; the title, totals and notes stay empty until RefreshAll is called.
    /// </summary>
    public LabelCalendarPage(AppDb db)
    {
        _db = db;
        Padding = new Padding(12);
        _monthTitle = new Label
        {
            AutoSize = false, Width = 230, Height = 48,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 20f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 41, 59),
        };
        _dayTitle = new Label
        {
            Dock = DockStyle.Top, Height = 44, Font = new Font("맑은 고딕", 18f, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 78, 216), TextAlign = ContentAlignment.MiddleLeft,
        };
        _daySum = new Label
        {
            Dock = DockStyle.Top, Height = 32, Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(71, 85, 105), TextAlign = ContentAlignment.MiddleLeft,
        };
        _dayGrid = LabelMainForm.Grid(12f);
        _memo = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("맑은 고딕", 13f), Height = 120, Dock = DockStyle.Top };

        _month = new LabelMonthView { Dock = DockStyle.Fill };
        _month.SelectedChanged += OnDaySelected;
        // Uses the double-clicked date from the event, which may differ from the current
        // selection.
        _month.DayDoubleClicked += (_, d) => Open?.Invoke("ledger", d);
        var prev = NavButton("◀ 지난달");
        var next = NavButton("다음달 ▶");
        var today = NavButton("오늘");
        prev.Click += (_, _) => { _month.Month = _month.Month.AddMonths(-1); RefreshAll(); };
        next.Click += (_, _) => { _month.Month = _month.Month.AddMonths(1); RefreshAll(); };
        // Jumps to the first of the current month and also selects today, so the day pane shows
        // today after the reload.
        today.Click += (_, _) => { _month.Month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1); _month.Selected = DateTime.Today; RefreshAll(); };
        var nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 58, WrapContents = false, Padding = new Padding(0, 4, 0, 0),
        };
        nav.Controls.AddRange(new Control[] { prev, _monthTitle, next, today });
        var hint = new Label { Text = "두 번 누르면 그 날 장부", AutoSize = true, Margin = new Padding(16, 14, 0, 0), ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("맑은 고딕", 10.5f) };
        nav.Controls.Add(hint);
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
        // The Fill control is added before the Top bar because WinForms docks the last-added
        // control first; reversing the order would let the month view cover the nav bar.
        left.Controls.Add(_month);           // Fill
        left.Controls.Add(nav);              // Top

        _dayGrid.Columns.Add("store", "납품처");
        _dayGrid.Columns.Add("items", "품목");
        _dayGrid.Columns.Add("qty", "수량");
        _dayGrid.Columns["store"].Width = 120;
        _dayGrid.Columns["items"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _dayGrid.Columns["qty"].Width = 60;
        _dayGrid.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _dayGrid.Columns["items"].DefaultCellStyle.WrapMode = DataGridViewTriState.True;
        _dayGrid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;

        var memoSave = Small("💾 일정 저장", Color.FromArgb(37, 99, 235));
        // Clears Modified after saving so ShowDay will reload the memo from the database, and
        // refreshes the whole page so the month view's notes include the change.
        memoSave.Click += (_, _) => { _db.SaveLabelNote(LabelLogic.Day(_month.Selected), _memo.Text.Trim()); _memo.Modified = false; RefreshAll(); };

        var toInput = Small("📝 이 날 주문 넣기", Color.FromArgb(5, 150, 105));
        var toLedger = Small("🖨 이 날 장부·라벨", Color.FromArgb(124, 58, 237));
        toInput.Click += (_, _) => Open?.Invoke("input", _month.Selected);
        toLedger.Click += (_, _) => Open?.Invoke("ledger", _month.Selected);
        var links = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 58, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
        links.Controls.AddRange(new Control[] { toInput, toLedger });

        var memoBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, WrapContents = false };
        memoBar.Controls.Add(new Label { Text = "📝 일정·메모", AutoSize = true, Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold), Margin = new Padding(0, 12, 10, 0) });
        memoBar.Controls.Add(memoSave);
        var right = new Panel { Dock = DockStyle.Right, Width = 430, BackColor = Color.White, Padding = new Padding(16, 8, 16, 12) };
        Resize += (_, _) =>
        {
            // A width of 0 counts as wide.
            bool n = Width > 0 && Width < 1000;
            // Skips the work when the mode is unchanged and the right pane already has its width.
            // For example, resizing from 1200 to 1100 returns here, but resizing from 1100 to 900
            // switches to the narrow layout.
            if (n == _narrow && right.Width == (n ? 316 : 430)) return;
            _narrow = n;
            right.Width = n ? 316 : 430;
            _month.Brief = n;
            hint.Visible = !n;
            prev.Text = n ? "◀" : "◀ 지난달"; next.Text = n ? "▶" : "다음달 ▶";
            prev.Width = next.Width = n ? 52 : 110;
            today.Width = n ? 70 : 110;
            _monthTitle.Width = n ? 200 : 230;
            toInput.Text = n ? "📝 주문 넣기" : "📝 이 날 주문 넣기";
            toLedger.Text = n ? "🖨 장부·라벨" : "🖨 이 날 장부·라벨";
            toInput.Font = toLedger.Font = new Font("맑은 고딕", n ? 10.5f : 12f, FontStyle.Bold);
            toInput.AutoSize = toLedger.AutoSize = !n;
            toInput.MinimumSize = toLedger.MinimumSize = new Size(n ? 128 : 120, 44);
            // In narrow mode AutoSize is off, so this fixes both buttons at 128×44.
            toInput.Size = toLedger.Size = new Size(128, 44);
            _dayGrid.Columns["store"].Width = n ? 104 : 120;
            // ShowDay is re-run because store-name shortening depends on the new _narrow value.
            _month.Invalidate(); ShowDay();
        };
        // 납품 목록(그리드)이 남는 높이를 전부 — 내용이 안 잘리게
        var gridWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 6) };
        gridWrap.Controls.Add(_dayGrid);
        _dayGrid.Dock = DockStyle.Fill;
        // The Fill grid is added first, then the Top items in reverse order. As a result, the
        // title, sum, memo bar and memo stack from the top, the links sit at the bottom, and the
        // grid takes the rest.
        right.Controls.Add(gridWrap);
        right.Controls.Add(_memo);
        right.Controls.Add(memoBar);
        right.Controls.Add(_daySum);
        right.Controls.Add(_dayTitle);
        right.Controls.Add(links);
        Controls.Add(left);
        Controls.Add(right);
    }

    private static Button NavButton(string text) => new()
    {
        Text = text, Width = 110, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Color.White,
        Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Cursor = Cursors.Hand,
        Margin = new Padding(0, 2, 4, 0), FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) },
    };

    private static Button Small(string text, Color back) => new()
    {
        Text = text, AutoSize = true, Height = 44, MinimumSize = new Size(120, 44),
        FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White,
        Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Cursor = Cursors.Hand,
        Margin = new Padding(0, 0, 8, 0),
        FlatAppearance = { BorderSize = 0 },
    };

    public void RefreshAll()
    {
        // GridStart is the date in the first cell; adding 41 days covers the 42 cells of six
        // seven-day rows.
        DateTime grid = _month.GridStart;
        _month.Totals = LabelLogic.DayTotals(_db, grid, grid.AddDays(41));
        _month.Notes = _db.GetLabelNotesBetween(LabelLogic.Day(grid), LabelLogic.Day(grid.AddDays(41)));
        // Invariant culture keeps the digits fixed; the Korean characters are literal text around
        // the year and month number.
        _monthTitle.Text = _month.Month.ToString("yyyy년 M월", System.Globalization.CultureInfo.InvariantCulture);
        _month.Invalidate();
        ShowDay();
    }

    private void ShowDay()
    {
        DateTime d = _month.Selected;
        string key = LabelLogic.Day(d);
        string hol = KoreanDayStyle.HolidayName(d);
        // Two spaces and the holiday name are appended only when HolidayName returns a non-empty
        // string.
        _dayTitle.Text = d.ToString("M월 d일 (ddd)", System.Globalization.CultureInfo.GetCultureInfo("ko-KR")) + (hol.Length > 0 ? "  " + hol : "");
        _dayTitle.ForeColor = KoreanDayStyle.ColorOf(d, Color.FromArgb(29, 78, 216));

        // Print records are keyed by store name and used to mark stores whose labels have been
        // printed.
        var prints = _db.GetLabelPrints(key);
        _dayGrid.Rows.Clear();
        var orders = _db.GetLabelOrders(key);
        // 가게 이름 줄임 — 폭 안에서 품목까지 한 줄에
        var shorts = _narrow
            ? LabelLogic.ShortStoreNames(orders.Select(o => o.Store)) : null;
        // Makes one row per store. Its items are grouped again by item with quantities summed, so
        // orders (X,2), (Y,1), (X,3) become "X 5, Y 1" with a quantity of 6.
        foreach (var stores in orders.GroupBy(o => o.Store))
        {
            string item = string.Join(", ", stores.GroupBy(o => o.Item)
                .Select(x => $"{x.Key} {x.Sum(o => o.Qty)}"));
            int row = _dayGrid.Rows.Add((prints.ContainsKey(stores.Key) ? "✔ " : "") + (shorts?[stores.Key] ?? stores.Key),
                item, stores.Sum(o => o.Qty));
            // The tooltip always holds the full store name, even when the cell shows a shortened
            // one.
            _dayGrid.Rows[row].Cells["store"].ToolTipText = stores.Key; // 줄임 가게는 원래 이름
            if (prints.ContainsKey(stores.Key))
                _dayGrid.Rows[row].Cells["store"].Style.ForeColor = Color.FromArgb(5, 150, 105);
        }
        // Counts distinct stores and formats the total quantity with N0, so 1234 shows as "1,234".
        _daySum.Text = orders.Count == 0 ? "납품 없음" :
            $"납품 {orders.Select(o => o.Store).Distinct().Count()}곳 · {orders.Sum(o => o.Qty):N0}개   (✔ = 라벨 인쇄함)";
        // Reloads the memo unless it has unsaved edits for this same day. Resizes and refreshes
        // keep those edits, but selecting another day discards them. Tag records which day the box
        // holds.
        if (!_memo.Modified || _memo.Tag as string != key)
        {
            _memo.Text = _db.GetLabelNote(key);
            _memo.Modified = false;
            _memo.Tag = key;
        }
    }

    /// <summary>
    /// A new selection refills only the day pane; month totals and notes are left as they are.
    /// </summary>
    private void OnDaySelected(object? sender, EventArgs e) => ShowDay();
}
