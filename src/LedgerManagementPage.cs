namespace JalvaTec;

/// <summary>
/// 장부 관리 — 장부 마감(그 날짜까지의 전표·수금·지급은 고칠 수 없다)과 한 해의 달별 요약
/// (매출·매입·차익·수금·지급).
/// </summary>
internal sealed class LedgerManagementPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Label _closedText = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(0, 6, 12, 0) };
    private readonly DateTimePicker _closeDate = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly NumericUpDown _year = new() { Width = 80, Minimum = 2000, Maximum = 2100, TextAlign = HorizontalAlignment.Center };
    private readonly DataGridView _grid = UiHelpers.MakeGrid(
        ("Month", "월", 80, DataGridViewContentAlignment.MiddleCenter),
        ("Sale", "매출", 130, DataGridViewContentAlignment.MiddleRight),
        ("SaleCount", "매출 건", 70, DataGridViewContentAlignment.MiddleRight),
        ("Purchase", "매입", 130, DataGridViewContentAlignment.MiddleRight),
        ("PurchaseCount", "매입 건", 70, DataGridViewContentAlignment.MiddleRight),
        ("Net", "차익(매출-매입)", 140, DataGridViewContentAlignment.MiddleRight),
        ("Received", "수금", 130, DataGridViewContentAlignment.MiddleRight),
        ("Paid", "지급", 130, DataGridViewContentAlignment.MiddleRight),
        ("Closed", "마감", 60, DataGridViewContentAlignment.MiddleCenter));

    /// <summary>마감·마감 풀기 전에 묻는 말(시험에서는 바로 답한다).</summary>
    internal Func<string, bool>? ConfirmForTest;

    public LedgerManagementPage(AppDb db)
    {
        _db = db;
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        _year.Value = DateTime.Today.Year;
        _closeDate.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 4) };
        top.Controls.Add(UiHelpers.ToolbarTitle("📚 장부 관리", "마감한 날짜까지의 전표·수금·지급은 고칠 수 없습니다. 세무 신고를 마친 달은 마감해 두세요."));
        top.SetFlowBreak(top.Controls[0], true);
        top.Controls.Add(_closedText);
        top.Controls.Add(new StandardIconLabel { Text = "마감일", AutoSize = true, Padding = new Padding(0, 7, 2, 0) });
        top.Controls.Add(_closeDate);
        var close = UiHelpers.ToolbarPrimaryButton("🔒 이 날까지 마감");
        close.Click += (_, _) => CloseUntil(_closeDate.Value.Date);
        var open = UiHelpers.ToolbarButton("마감 풀기");
        open.Click += (_, _) => CloseUntil(null);
        top.Controls.AddRange([close, open]);

        var yearBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 8, 6, 4) };
        yearBar.Controls.Add(new StandardIconLabel { Text = "연간 요약", AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 6, 8, 0) });
        yearBar.Controls.Add(_year);
        var excel = UiHelpers.ToolbarButton("⬇ 엑셀 내보내기");
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, $"{_year.Value}년 장부 요약");
        var print = UiHelpers.ToolbarButton("🖨 인쇄");
        print.Click += (_, _) => UiHelpers.PrintGrid(this, _grid, $"{_year.Value}년 장부 요약", "달별 매출·매입·수금·지급", _db);
        yearBar.Controls.AddRange([excel, print]);

        _grid.Dock = DockStyle.Fill;
        Controls.Add(_grid);
        Controls.Add(yearBar);
        Controls.Add(top);
        _year.ValueChanged += (_, _) => LoadYear();
        RefreshClosed();
        LoadYear();
    }

    public void OnActivated()
    {
        RefreshClosed();
        LoadYear();
    }

    internal DataGridView GridForTest => _grid;
    internal string ClosedTextForTest => _closedText.Text;
    internal void SetYearForTest(int year) => _year.Value = year;

    private void RefreshClosed()
    {
        var closed = _db.GetLedgerClosedUntil();
        _closedText.Text = closed is { } d ? $"🔒 {d:yyyy-MM-dd}까지 마감됨" : "마감 안 됨";
        _closedText.ForeColor = closed is null ? UiTheme.TextSecondary : UiTheme.DangerDark;
    }

    /// <summary>마감일을 바꾼다(null이면 마감을 푼다). 묻고 나서 바꾼 뒤 표를 다시 그린다.</summary>
    internal void CloseUntil(DateTime? date)
    {
        var current = _db.GetLedgerClosedUntil();
        if (date is null && current is null) return;
        var question = date is { } d
            ? $"{d:yyyy-MM-dd}까지의 전표·수금·지급을 고칠 수 없게 마감할까요?"
            : $"{current:yyyy-MM-dd}까지의 마감을 풀까요? 지난 전표를 다시 고칠 수 있게 됩니다.";
        if (!(ConfirmForTest?.Invoke(question)
              ?? MessageBox.Show(this, question, "장부 마감", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            return;
        _db.SetLedgerClosedUntil(date);
        RefreshClosed();
        LoadYear();
    }

    /// <summary>고른 해의 1~12월: 전표 합계(매출·매입)와 결제(수금·지급), 그리고 합계 줄.</summary>
    internal void LoadYear()
    {
        int year = (int)_year.Value;
        var from = new DateTime(year, 1, 1);
        var to = new DateTime(year, 12, 31);
        var slips = _db.AggLedgerTotals(from, to);
        var received = _db.GetPayments(null, "수금", from, to);
        var paid = _db.GetPayments(null, "지급", from, to);
        var closed = _db.GetLedgerClosedUntil();
        _grid.Rows.Clear();
        decimal[] sum = new decimal[6];
        for (int month = 1; month <= 12; month++)
        {
            var start = new DateTime(year, month, 1);
            var end = start.AddMonths(1).AddDays(-1);
            var inMonth = slips.Where(s => DateTime.TryParse(s.Date, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && d >= start && d <= end).ToList();
            var sales = inMonth.Where(s => s.Kind == nameof(TransactionKind.Sale)).ToList();
            var purchases = inMonth.Where(s => s.Kind == nameof(TransactionKind.Purchase)).ToList();
            decimal sale = sales.Sum(s => s.Total), purchase = purchases.Sum(s => s.Total);
            decimal got = received.Where(p => p.Date.Date >= start && p.Date.Date <= end).Sum(p => p.Amount);
            decimal gave = paid.Where(p => p.Date.Date >= start && p.Date.Date <= end).Sum(p => p.Amount);
            _grid.Rows.Add($"{month}월", UiHelpers.Money(sale), sales.Count, UiHelpers.Money(purchase), purchases.Count,
                UiHelpers.Money(sale - purchase), UiHelpers.Money(got), UiHelpers.Money(gave), closed is { } c && end <= c ? "🔒" : "");
            sum[0] += sale; sum[1] += sales.Count; sum[2] += purchase; sum[3] += purchases.Count; sum[4] += got; sum[5] += gave;
        }
        int total = _grid.Rows.Add("합계", UiHelpers.Money(sum[0]), sum[1], UiHelpers.Money(sum[2]), sum[3],
            UiHelpers.Money(sum[0] - sum[2]), UiHelpers.Money(sum[4]), UiHelpers.Money(sum[5]), "");
        _grid.Rows[total].DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        _grid.Rows[total].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
    }
}
