/*
 * Shows money coming in and going out on three tabs. The first is a dated list of cash rows from
 * CashBook.Build, filtered by source. The second is a per-category, month-by-month grid from
 * CashBook.Monthly for a chosen year. The third lists expected receipts and payments for a chosen
 * month from CashSchedule.Build. Each tab has its own loader, wired to its own picker and also run
 * once at the end of the constructor. Only LoadRows writes the bottom summary line, so it always
 * describes the 입출금 list, whichever tab is showing.
 */
namespace JalvaTec;

/// <summary>자금 흐름 — 통장·수금/지급·비용·카드·급여를 한 줄로 모은 입출금(<see cref="CashBook.Build"/>),
/// 분류별 월간 집계(<see cref="CashBook.Monthly"/>), 이달 들어오고 나갈 예정(<see cref="CashSchedule.Build"/>).</summary>
internal sealed class CashFlowPage : UserControl
{
    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly ComboBox _source = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    private readonly DataGridView _rows = UiHelpers.Grid("CashFlow");
    private readonly DataGridView _monthly = UiHelpers.Grid("CashFlowMonthly");
    private readonly DataGridView _schedule = UiHelpers.Grid("CashSchedule");
    /// <summary>
    /// The year is bounded to 2000–2100 and starts at the current year. Its value is the only input
    /// LoadMonthly takes.
    /// </summary>
    private readonly NumericUpDown _year = new() { Minimum = 2000, Maximum = 2100, Width = 70, Value = DateTime.Today.Year };
    /// <summary>
    /// The custom format with up-down arrows turns this into a month picker. LoadSchedule reads
    /// only the year and month of its value.
    /// </summary>
    private readonly DateTimePicker _month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM", ShowUpDown = true, Width = 90 };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };

    internal DataGridView RowsForTest => _rows;
    internal DataGridView MonthlyForTest => _monthly;
    internal DataGridView ScheduleForTest => _schedule;
    internal string SummaryForTest => _summary.Text;

    public CashFlowPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("💰 자금 흐름",
            "통장·수금·지급·비용·카드·급여로 들고 난 돈을 날짜순으로 모읍니다. 통장 줄은 장부 기록과 이어지면 그 분류로 보입니다."));
        layout.Controls.Add(bar, 0, 0);

        var tabs = UiHelpers.Tabs();
        tabs.Dock = DockStyle.Fill;
        var daily = new TabPage("입출금");
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        // "전체" sits at index 0, which shifts each CashBook.Sources entry down by one. LoadRows
        // undoes that shift.
        _source.Items.Add("전체");
        _source.Items.AddRange(CashBook.Sources);
        _source.SelectedIndex = 0;
        top.Controls.Add(_period);
        top.Controls.Add(_source);
        foreach (var (k, t) in new[] { ("Date", "날짜"), ("Source", "출처"), ("Category", "분류"), ("Who", "거래처·내용"), ("In", "들어옴"), ("Out", "나감"), ("Account", "계좌·결제"), ("Memo", "메모") })
            _rows.Columns.Add(k, t);
        UiHelpers.RightAlign(_rows, "In", "Out");
        _rows.ReadOnly = true;
        _rows.Dock = DockStyle.Fill;
        daily.Controls.Add(_rows);
        // WinForms docks from the end of the control collection first. The Top bar, added after
        // the Fill grid, therefore takes its strip first and the grid fills the rest. The other
        // two tabs repeat this order.
        daily.Controls.Add(top);

        var monthly = new TabPage("월간 집계");
        var mtop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        mtop.Controls.Add(new Label { Text = "연도:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        mtop.Controls.Add(_year);
        _monthly.Columns.Add("Category", "분류");
        _monthly.Columns.Add("Dir", "구분");
        // The month columns are named M1 to M12 so RightAlign below can list them. LoadMonthly
        // adds its cells in this same column order.
        for (int m = 1; m <= 12; m++) _monthly.Columns.Add("M" + m, m + "월");
        _monthly.Columns.Add("Total", "합계");
        UiHelpers.RightAlign(_monthly, Enumerable.Range(1, 12).Select(m => "M" + m).Append("Total").ToArray());
        _monthly.ReadOnly = true;
        _monthly.Dock = DockStyle.Fill;
        monthly.Controls.Add(_monthly);
        monthly.Controls.Add(mtop);

        var schedule = new TabPage("이달 예정");
        var stop = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        stop.Controls.Add(new Label { Text = "달:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        stop.Controls.Add(_month);
        foreach (var (k, t) in new[] { ("Date", "날짜"), ("Title", "내용"), ("Kind", "구분"), ("In", "들어올 돈"), ("Out", "나갈 돈"), ("Source", "근거"), ("Done", "확인") })
            _schedule.Columns.Add(k, t);
        UiHelpers.RightAlign(_schedule, "In", "Out");
        _schedule.ReadOnly = true;
        _schedule.Dock = DockStyle.Fill;
        schedule.Controls.Add(_schedule);
        schedule.Controls.Add(stop);
        tabs.TabPages.AddRange(new[] { daily, monthly, schedule });
        layout.Controls.Add(tabs, 0, 1);
        layout.Controls.Add(_summary, 0, 2);

        // Handlers are attached before the first loads below. Each picker reloads only its own
        // tab.
        _period.Changed += LoadRows;
        _source.SelectedIndexChanged += (_, _) => LoadRows();
        _year.ValueChanged += (_, _) => LoadMonthly();
        _month.ValueChanged += (_, _) => LoadSchedule();
        LoadRows();
        LoadMonthly();
        LoadSchedule();
    }

    internal void LoadRows()
    {
        // Example: SelectedIndex 2 selects CashBook.Sources[1]. Index 0 leaves src empty, and the
        // filter then keeps every row.
        var src = _source.SelectedIndex > 0 ? CashBook.Sources[_source.SelectedIndex - 1] : "";
        // OrderBy is stable, so rows on the same date keep the order Build produced.
        var rows = CashBook.Build(_db, _period.From, _period.To).Where(r => src.Length == 0 || r.Source == src).OrderBy(r => r.Date).ToList();
        // Layout is suspended while the grid is cleared and refilled, and resumed once after the
        // last row.
        _rows.SuspendLayout();
        _rows.Rows.Clear();
        foreach (var r in rows)
        {
            int i = _rows.Rows.Add(r.Date.ToString("yyyy-MM-dd"), r.Source, r.Category, r.Who,
                r.In == 0 ? "" : UiHelpers.Money(r.In), r.Out == 0 ? "" : UiHelpers.Money(r.Out), r.Account, r.Memo);
            // Unconfirmed rows are coloured as a warning and also counted in the summary below.
            if (r.Unconfirmed) _rows.Rows[i].DefaultCellStyle.ForeColor = UiTheme.WarningDark;
        }
        _rows.ResumeLayout();
        var unconfirmed = rows.Count(r => r.Unconfirmed);
        // Totals cover only the filtered list. The difference is in minus out: for example,
        // 500,000 in and 120,000 out give 380,000. The unconfirmed note is added only when at
        // least one such row exists.
        _summary.Text = $"들어옴 {UiHelpers.Money(rows.Sum(r => r.In))}원 · 나감 {UiHelpers.Money(rows.Sum(r => r.Out))}원 · 차액 {UiHelpers.Money(rows.Sum(r => r.In - r.Out))}원"
                        + (unconfirmed > 0 ? $"   · 장부와 잇지 않은 통장 줄 {unconfirmed}건" : "");
    }

    private void LoadMonthly()
    {
        _monthly.Rows.Clear();
        foreach (var l in CashBook.Monthly(_db, (int)_year.Value))
        {
            var cells = new List<object> { l.Category, l.IsIn ? "들어옴" : "나감" };
            // Zero months are left blank, but the total cell is always written, so a row can show
            // a total of 0.
            cells.AddRange(l.Months.Select(v => (object)(v == 0 ? "" : UiHelpers.Money(v))));
            cells.Add(UiHelpers.Money(l.Total));
            int i = _monthly.Rows.Add(cells.ToArray());
            // Only the direction cell is coloured: the sale colour for in, the purchase colour for
            // out.
            _monthly.Rows[i].Cells["Dir"].Style.ForeColor = l.IsIn ? UiHelpers.SaleColor : UiHelpers.PurchaseColor;
        }
    }

    private void LoadSchedule()
    {
        _schedule.Rows.Clear();
        // Items are sorted by date. IsIn decides which amount column gets the money, and the other
        // column stays blank.
        foreach (var s in CashSchedule.Build(_db, _month.Value.Year, _month.Value.Month).OrderBy(s => s.Date))
        {
            int i = _schedule.Rows.Add(s.Date.ToString("MM-dd (ddd)"), s.Title, s.Kind, s.IsIn ? UiHelpers.Money(s.Amount) : "",
                s.IsIn ? "" : UiHelpers.Money(s.Amount), s.Source, s.Done ? s.DoneText : "");
            // Done items are greyed and show DoneText in the 확인 column. Items not yet done leave
            // it blank.
            if (s.Done) _schedule.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
    }
}
