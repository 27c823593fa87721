/*
 * Dialog that shows one partner's transaction totals by month and, for the chosen month, by day.
 * LoadData fetches the day totals once into _all and builds month rows from them.
 * ShowDaysOfSelectedMonth rebuilds the day grid from _all each time the month selection changes,
 * without querying the database again. The ledger and edit actions open nothing themselves: they
 * set LedgerRequested or EditRequested and close, and the caller reads those flags.
 */
using System.Globalization;

namespace JalvaTec;

// 거래처 상세 — 항목의 월별·일별 거래량 (참조 프로그램 거래처카드 참고).
// 월(최근 24개월) 목록에서 달을 누르면 그 달의 날짜별이 오른쪽에 나옵니다.
// 날짜 더블클릭 → 원장, 버튼으로 원장·거래처 수정 이동.
internal sealed class PartnerCardDetailForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly Partner _partner;
    private readonly TransactionKind _kind;
    private readonly DataGridView _months = UiHelpers.Grid();
    private readonly DataGridView _days = UiHelpers.Grid();
    private readonly Label _daysTitle = new() { AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 0, 4) };
    /// <summary>
    /// Day totals for the whole loaded range; each month row sum and each day list is filtered from
    /// this in memory.
    /// </summary>
    private List<AppDb.PartnerDayTotal> _all = [];

    /// <summary>
    /// Only set by the button and double-click handlers just before Close, so they are meaningful
    /// once the dialog has closed.
    /// </summary>
    public bool EditRequested { get; private set; }
    public bool LedgerRequested { get; private set; }

    public PartnerCardDetailForm(AppDb db, Partner partner, decimal balance)
    {
        _db = db;
        _partner = partner;
        // Only suppliers load purchases; every other kind, Store included, loads sales.
        _kind = partner.Kind == PartnerKind.Supplier ? TransactionKind.Purchase : TransactionKind.Sale;
        // Store partners get sale-side labels (매출처, 수금, 미수, 선입금); every other kind gets the
        // purchase-side wording.
        bool store = partner.Kind == PartnerKind.Store;
        Text = partner.Name + " — 월별·일별 거래";
        Size = new Size(1040, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.MenuFont;
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(16);

        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1 };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(outer);

        var hint = new Label
        {
            Text = partner.Name,
            AutoSize = true,
            Font = new Font("맑은 고딕", 15, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary,
        };
        var meta = new List<string> { store ? "매출처" : "매입처" };
        // The mobile number is preferred over the phone number, and nothing is added when both are
        // empty.
        string phone = partner.Mobile.Length > 0 ? partner.Mobile : partner.Phone;
        if (phone.Length > 0) meta.Add(phone);
        // A positive balance is shown as owed (미수/미지급) and a negative one as prepaid (선입금/선지급)
        // with the sign flipped; a zero balance is left out.
        if (balance != 0)
            meta.Add(balance > 0
                ? (store ? "미수" : "미지급") + " " + UiHelpers.Money(balance) + "원"
                : (store ? "선입금" : "선지급") + " " + UiHelpers.Money(-balance) + "원");
        if (!partner.IsActive) meta.Add("무효");

        var metaLabel = new Label
        {
            Text = string.Join("  ·  ", meta),
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Padding = new Padding(12, 8, 0, 0),
        };
        var header = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 0, 0, 8) };
        header.Controls.Add(hint);
        header.Controls.Add(metaLabel);
        outer.Controls.Add(header, 0, 0);

        // 두 목록 — 월별(왼쪽) / 일별(오른쪽)
        var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
        // The month list keeps a fixed width of 470 and the day list takes the rest.
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470F));
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        lists.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        lists.Controls.Add(new Label
        {
            Text = "월별 (최근 24개월) — 달을 누르면 오른쪽에 날짜별",
            AutoSize = true,
            Font = UiHelpers.HeaderFont,
            Padding = new Padding(0, 6, 0, 4),
        }, 0, 0);
        lists.Controls.Add(_daysTitle, 1, 0);

        string paidWord = store ? "수금" : "지급";
        SetupGrid(_months,
        [
            ("Month", "월", 90), ("Count", "건수", 60), ("Amount", "거래금액", 130), ("Paid", paidWord, 130),
        ]);
        SetupGrid(_days,
        [
            ("Day", "날짜", 120), ("Count", "건수", 60), ("Amount", "거래금액", 130), ("Paid", paidWord, 130),
        ]);
        _months.Margin = new Padding(0, 0, 12, 0);
        lists.Controls.Add(_months, 0, 1);
        lists.Controls.Add(_days, 1, 1);
        outer.Controls.Add(lists, 0, 1);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 10, 0, 0),
        };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        var ledger = UiHelpers.OutlineButton("📒 거래내역 (원장)");
        ledger.Click += (_, _) => { LedgerRequested = true; Close(); };
        var edit = UiHelpers.OutlineButton("✏ 거래처 수정");
        edit.Click += (_, _) => { EditRequested = true; Close(); };
        // With RightToLeft flow, controls added first sit furthest right, so 닫기 ends up at the
        // right edge, followed by the ledger and edit buttons.
        buttons.Controls.Add(close);
        buttons.Controls.Add(ledger);
        buttons.Controls.Add(edit);
        outer.Controls.Add(buttons, 0, 2);

        // LoadData also calls ShowDaysOfSelectedMonth directly after choosing the starting row.
        _months.SelectionChanged += (_, _) => ShowDaysOfSelectedMonth();
        // A RowIndex of -1 is the header, so double-clicking a column title does not open the
        // ledger.
        _days.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) { LedgerRequested = true; Close(); } };

        // LoadData is internal and takes the reference date as an argument; the constructor passes
        // the current date.
        LoadData(DateTime.Today);
    }

    private static void SetupGrid(DataGridView grid, (string, string, int)[] cols)
    {
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.Font = UiHelpers.MenuFont;
        grid.RowTemplate.Height = 34;
        grid.ColumnHeadersHeight = 36;
        foreach (var (name, title, width) in cols)
        {
            var col = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = title, Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            // The numeric columns are right-aligned; the date column keeps the default alignment.
            if (name is "Count" or "Amount" or "Paid")
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(col);
        }
    }

    internal DataGridView MonthsForTest => _months;
    internal DataGridView DaysForTest => _days;
    internal string DaysTitleForTest => _daysTitle.Text;

    internal void LoadData(DateTime today)
    {
        DateTime monthStart = new(today.Year, today.Month, 1);
        // from is the first day of the month 23 months before the current one, so the window spans
        // 24 months including this month; the upper bound of one year past today also brings in
        // future-dated entries.
        DateTime from = monthStart.AddMonths(-23);
        _all = _db.GetPartnerDayTotals(_partner.Id, _kind, from, today.AddYears(1));

        // 월 행 = 최근 24개월 전부(빈 달도) + 거래가 있는 달, 내림차순
        var months = new SortedSet<DateTime>(Comparer<DateTime>.Create((a, b) => b.CompareTo(a)));
        // Month starts never go past today, so the current month is always included and later
        // months appear only if they have data.
        for (DateTime m = from; m <= today; m = m.AddMonths(1)) months.Add(m);
        foreach (var d in _all) months.Add(new DateTime(d.Day.Year, d.Day.Month, 1));
        _months.Rows.Clear();
        var monthRows = new List<DataGridViewRow>();
        foreach (var m in months)
        {
            var inMonth = _all.Where(d => d.Day.Year == m.Year && d.Day.Month == m.Month).ToList();
            int count = inMonth.Sum(d => d.Count);
            var row = new DataGridViewRow { Tag = m };
            row.CreateCells(_months,
                m.ToString("yyyy-MM", CultureInfo.InvariantCulture),
                count > 0 ? count.ToString("N0") : "",
                count > 0 ? UiHelpers.Money(inMonth.Sum(d => d.Amount)) : "",
                Paid(inMonth.Sum(d => d.Paid)));
            // A row is greyed out only when there are neither transactions nor payments.
            if (count == 0 && inMonth.Sum(d => d.Paid) == 0)
                row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            monthRows.Add(row);
        }
        _months.Rows.AddRange(monthRows.ToArray());
        int curRow = monthRows.FindIndex(r =>
            r.Tag is DateTime dt && dt.Year == today.Year && dt.Month == today.Month);
        // 이번 달 행이 비어 있으면 거래가 있는 가장 최근 달로
        if (curRow >= 0 && string.IsNullOrEmpty(monthRows[curRow].Cells[1].Value as string))
        {
            int nonEmpty = monthRows.FindIndex(r => !string.IsNullOrEmpty(r.Cells[1].Value as string));
            if (nonEmpty >= 0) curRow = nonEmpty;
        }
        if (curRow >= 0) _months.CurrentCell = _months.Rows[curRow].Cells[0];
        ShowDaysOfSelectedMonth();
    }

    private static string Paid(decimal v) => v == 0 ? "" : UiHelpers.Money(v);

    private void ShowDaysOfSelectedMonth()
    {
        _days.Rows.Clear();
        // With no selected month, the day grid stays empty and the title is reset.
        if (_months.CurrentRow?.Tag is not DateTime m)
        {
            _daysTitle.Text = "일별";
            return;
        }
        // Only days present in _all get rows, newest first, so days without activity are not
        // listed.
        var dayRows = _all.Where(d => d.Day.Year == m.Year && d.Day.Month == m.Month)
            .OrderByDescending(d => d.Day).ToList();
        var ko = new CultureInfo("ko-KR");
        var drows = new List<DataGridViewRow>();
        foreach (var d in dayRows)
        {
            var row = new DataGridViewRow { Tag = d.Day };
            row.CreateCells(_days,
                $"{d.Day.Month}/{d.Day.Day} ({d.Day.ToString("ddd", ko)})",
                d.Count > 0 ? d.Count.ToString("N0") : "",
                d.Count > 0 ? UiHelpers.Money(d.Amount) : "",
                Paid(d.Paid));
            // Sundays have their date cell drawn in the danger colour.
            if (d.Day.DayOfWeek == DayOfWeek.Sunday) row.Cells[0].Style.ForeColor = UiTheme.Danger;
            drows.Add(row);
        }
        _days.Rows.AddRange(drows.ToArray());
        // The sum covers every listed day, while the day count in the title includes only days
        // with at least one transaction, so days with payments only are summed but not counted.
        decimal sum = dayRows.Sum(d => d.Amount);
        _daysTitle.Text = dayRows.Count > 0
            ? $"일별 — {m:yyyy년 M월}  {dayRows.Count(d => d.Count > 0)}일 거래 · {UiHelpers.Money(sum)}원"
            : $"일별 — {m:yyyy년 M월} 거래 없음";
    }
}
