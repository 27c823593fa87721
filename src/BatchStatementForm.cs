/*
 * Makes a statement run for every partner at once over a date range. LoadRows gets all partners'
 * totals from a single BulkTotals call and fills a grid with a check column. Printing, PDF export
 * and the period summary sheet all work on the checked rows only. _partners and _totals are
 * rebuilt each time a date or the balance filter changes, and CheckedPartners, SummaryPrint and
 * the double-click handler read them. Each per-partner document is built through RendererFor with
 * the current date range.
 */
namespace JalvaTec;

/// <summary>
/// 월말 일괄정산 — 기간에 거래·잔액이 있는 거래처를 모두 모아 이월·기간 거래·입금(지급)·잔액을 보여 주고,
/// 체크한 곳의 매출(매입)내역서를 한 번에 인쇄하거나 PDF로 한 폴더에 저장한다.
/// </summary>
internal sealed class BatchStatementForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TransactionKind _kind;
    private readonly DateTimePicker _from = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly CheckBox _onlyBalance = new() { Text = "잔액 있는 곳만", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 4, 0) };
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly Label _summary = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(4, 8, 4, 0) };
    private Dictionary<long, Partner> _partners = [];
    /// <summary>
    /// Kept from the last LoadRows so SummaryPrint can reuse the figures without recalculating.
    /// </summary>
    private Dictionary<long, PartnerStatementRenderer.Totals> _totals = [];

    public BatchStatementForm(AppDb db, TransactionKind kind)
    {
        _db = db;
        _kind = kind;
        Text = $"월말 일괄정산 — {PartnerStatementRenderer.DocName(kind)}";
        Size = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        var monthStart = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _from.Value = monthStart;
        // The range starts as the current month: the first day of the month to one day before the
        // first day of next month, so month length never has to be known.
        _to.Value = monthStart.AddMonths(1).AddDays(-1);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 4, 6, 2) };
        bar.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 7, 2, 0) });
        bar.Controls.Add(_from);
        bar.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 7, 2, 0) });
        bar.Controls.Add(_to);
        var lastMonth = UiHelpers.QuickRangeButton("지난 달");
        // Uses monthStart from when the form opened, so pressing it again still picks the same
        // month. Each date change reloads the grid through ValueChanged.
        lastMonth.Click += (_, _) => { _from.Value = monthStart.AddMonths(-1); _to.Value = monthStart.AddDays(-1); };
        bar.Controls.Add(lastMonth);
        bar.Controls.Add(_onlyBalance);
        var all = UiHelpers.QuickRangeButton("모두 체크");
        all.Click += (_, _) => SetAll(true);
        var none = UiHelpers.QuickRangeButton("체크 해제");
        none.Click += (_, _) => SetAll(false);
        bar.Controls.Add(all);
        bar.Controls.Add(none);

        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "☑", Width = 36 });
        // The hidden Id column gets width 5 instead of 0 because 5 is the DataGridView column's
        // default minimum width. A smaller value would be rejected.
        foreach (var (name, header, width) in new[] { ("Id", "Id", 0), ("Name", "거래처", 200), ("Opening", "이월 잔액", 110), ("Charges", "기간 거래", 110), ("Paid", _kind == TransactionKind.Sale ? "입금" : "지급", 110), ("Balance", "잔액", 110), ("Lines", "줄", 60) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = Math.Max(width, 5), ReadOnly = true, Visible = name != "Id" });
        UiHelpers.RightAlign(_grid, "Opening", "Charges", "Paid", "Balance", "Lines");
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.Dock = DockStyle.Fill;
        // The grid must be editable for the check boxes to toggle, while every text column stays
        // read-only on its own.
        _grid.ReadOnly = false;
        _grid.CellDoubleClick += (_, e) =>
        {
            // RowIndex −1 is the header row and is ignored. Opens the single-partner statement for
            // the row's hidden Id.
            if (e.RowIndex >= 0 && _partners.TryGetValue(Convert.ToInt64(_grid.Rows[e.RowIndex].Cells["Id"].Value), out var partner))
                using (var form = new PartnerStatementForm(_db, _kind, partner)) form.ShowDialog(this);
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var print = UiHelpers.PrimaryButton("🖨 체크한 곳 인쇄");
        print.Click += (_, _) => PrintChecked();
        var pdf = UiHelpers.OutlineButton("PDF로 폴더에 저장");
        pdf.Click += (_, _) => SavePdfs();
        var summary = UiHelpers.OutlineButton("🖨 기간 합계표");
        summary.Click += (_, _) => SummaryPrint().ShowPreview(this, _db);
        buttons.Controls.AddRange([close, print, pdf, summary]);

        // The Fill grid is added first. Docking gives the edges to later-added controls first, so
        // the bar sits at the very top, the summary below it, the buttons at the bottom, and the
        // grid fills what is left.
        Controls.Add(_grid);
        Controls.Add(_summary);
        _summary.Dock = DockStyle.Top;
        Controls.Add(bar);
        Controls.Add(buttons);
        // Handlers are attached after the pickers get their starting values, so construction loads
        // the rows once, at the final call.
        _from.ValueChanged += (_, _) => LoadRows();
        _to.ValueChanged += (_, _) => LoadRows();
        _onlyBalance.CheckedChanged += (_, _) => LoadRows();
        LoadRows();
    }

    internal DataGridView GridForTest => _grid;

    /// <summary>기간의 거래처별 합계를 한 번에 계산해 채운다. 처음엔 모두 체크.</summary>
    internal void LoadRows()
    {
        _partners = _db.GetPartners().ToDictionary(p => p.Id);
        // Totals may contain ids with no partner record; those are dropped in the loop below.
        var totals = _totals = PartnerStatementRenderer.BulkTotals(_db, _kind, _from.Value.Date, _to.Value.Date);
        _grid.Rows.Clear();
        decimal sum = 0;
        // Rows are sorted by partner name in the current culture.
        foreach (var (id, t) in totals.Where(x => _partners.ContainsKey(x.Key)).OrderBy(x => _partners[x.Key].Name, StringComparer.CurrentCulture))
        {
            // A partner with no lines in the period and no carried-over balance has nothing to
            // show and is always skipped.
            if (t.LineCount == 0 && t.OpeningBalance == 0) continue;
            if (_onlyBalance.Checked && t.FinalBalance == 0) continue;
            // The first value, true, checks every new row.
            _grid.Rows.Add(true, id, _partners[id].Name, UiHelpers.Money(t.OpeningBalance), UiHelpers.Money(t.TotalCharges),
                UiHelpers.Money(t.TotalPaid), UiHelpers.Money(t.FinalBalance), t.LineCount);
            // The summary adds up final balances of the rows shown only, so the balance filter
            // changes it.
            sum += t.FinalBalance;
        }
        _summary.Text = $"{_grid.Rows.Count}곳 · {(_kind == TransactionKind.Sale ? "미수" : "미지급")} 합계 {UiHelpers.Money(sum)}원";
    }

    private void SetAll(bool on)
    {
        foreach (DataGridViewRow row in _grid.Rows) row.Cells["Sel"].Value = on;
    }

    internal List<Partner> CheckedPartners()
    {
        // Commits a check box still being edited, so a click just made is counted.
        _grid.EndEdit();
        // Unchecked rows and rows whose cell was never set are both left out.
        return _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => r.Cells["Sel"].Value is true)
            .Select(r => _partners[Convert.ToInt64(r.Cells["Id"].Value)]).ToList();
    }

    /// <summary>체크한 거래처마다 한 줄: 이월·기간 거래·입금(지급)·잔액을 A4 합계표로.</summary>
    internal PeriodSummaryPrint SummaryPrint() =>
        new(_kind, _from.Value.Date, _to.Value.Date, _db.GetSetting("company.name", "").Trim(),
            CheckedPartners().Select(p => _totals.TryGetValue(p.Id, out var t)
                ? new PeriodSummaryPrint.Line(p.Name, t.OpeningBalance, t.TotalCharges, t.TotalPaid, t.FinalBalance)
                : new PeriodSummaryPrint.Line(p.Name, 0, 0, 0, 0)).ToList());

    internal PartnerStatementRenderer RendererFor(Partner partner) =>
        new(_db, _kind, partner, _from.Value.Date, _to.Value.Date);

    private void PrintChecked()
    {
        var partners = CheckedPartners();
        if (partners.Count == 0) { MessageBox.Show(this, "인쇄할 거래처를 체크하세요.", Text); return; }
        // The first partner's document is used only to show the print dialog and choose a printer.
        // Only the printer name is copied to each later document.
        using var first = RendererFor(partners[0]).CreateDocument();
        using var dialog = PrintSupport.CreatePrintDialog(first);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var printer = first.PrinterSettings.PrinterName;
        Cursor = Cursors.WaitCursor;
        try
        {
            foreach (var partner in partners)
            {
                using var doc = RendererFor(partner).CreateDocument();
                doc.PrinterSettings.PrinterName = printer;
                doc.Print();
            }
            UiHelpers.ShowToast(this, $"🖨 {partners.Count}곳의 {PartnerStatementRenderer.DocName(_kind)}를 보냈습니다.");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "인쇄하지 못했습니다.\n" + ex.Message, Text);
        }
        finally { Cursor = Cursors.Default; }
    }

    private void SavePdfs()
    {
        var partners = CheckedPartners();
        if (partners.Count == 0) { MessageBox.Show(this, "저장할 거래처를 체크하세요.", Text); return; }
        using var folder = new FolderBrowserDialog { Description = "내역서 PDF를 저장할 폴더" };
        if (folder.ShowDialog(this) != DialogResult.OK) return;
        int n = SavePdfsTo(folder.SelectedPath, partners);
        UiHelpers.ShowToast(this, $"PDF {n}개를 저장했습니다.");
    }

    /// <summary>거래처마다 「내역서_거래처_기간.pdf」 한 파일.</summary>
    internal int SavePdfsTo(string dir, IEnumerable<Partner> partners)
    {
        int n = 0;
        foreach (var partner in partners)
        {
            // The file name is the document name, the partner name and both dates as yyyyMMdd,
            // passed through UniqueFileName for this folder. Write errors are not caught, and
            // files written earlier stay on disk.
            var name = UiHelpers.UniqueFileName(dir, $"{PartnerStatementRenderer.DocName(_kind)}_{partner.Name}_{_from.Value:yyyyMMdd}_{_to.Value:yyyyMMdd}.pdf");
            File.WriteAllBytes(Path.Combine(dir, name), RendererFor(partner).BuildPdfDirect());
            n++;
        }
        return n;
    }
}
