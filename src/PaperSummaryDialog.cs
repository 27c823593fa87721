/*
 * Lists, for one business, how many paper tax invoices went to each customer in a date range, with
 * supply and tax totals. The range defaults to the current half-year. LoadRows is the only refresh
 * path: it fetches invoices in the range, keeps this business's ones, summarizes them, then
 * rebuilds Rows, the grid and the status line. It runs when the dialog opens, on every date change
 * and on the search button. The CSV export saves whatever the grid shows, including the total row.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 종이 세금계산서 발급 합계표 창. 종이 증빙은 국세청에 자동 전송되지 않으므로 부가세 신고서의
/// '전자 세금계산서 외 발급분' 칸을 채우려면 거래처별 발급 매수와 합계가 필요하다.
/// </summary>
internal sealed class PaperSummaryDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly string _corpKey;
    private readonly DateTimePicker _from = new() { Width = 118, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 118, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly Label _status = new StandardIconLabel { AutoSize = true, Font = UiHelpers.HeaderFont, ForeColor = Color.FromArgb(30, 64, 175), Margin = new Padding(0, 6, 0, 0) };

    /// <summary>
    /// Holds only the per-customer summary rows. The total line exists only in the grid.
    /// </summary>
    internal List<PaperInvoice.SumRow> Rows { get; private set; } = new();

    public PaperSummaryDialog(AppDb db, string corpKey)
    {
        _db = db;
        // The key is normalized once, so the title and every query use the same key.
        _corpKey = IssuerProfiles.NormalizeKey(db, corpKey);
        Text = "종이 발급 합계표 — " + IssuerProfiles.Find(db, _corpKey).DisplayName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 600);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(14),
        };
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(body);

        body.Controls.Add(UiHelpers.PageHeader("🖨 종이 발급분 합계표",
                "종이 세금계산서는 국세청에 자동 전송되지 않으므로 부가세 신고 때 '전자 외 발급분'에 반영해 주세요."),
            0, 0);

        var toolbar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var range = PaperInvoice.CurrentHalf(DateTime.Today);
        _from.Value = range.From;
        _to.Value = range.To;
        toolbar.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 9, 4, 0), Font = UiHelpers.HeaderFont });
        toolbar.Controls.Add(_from);
        toolbar.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(4, 9, 4, 0) });
        toolbar.Controls.Add(_to);
        var search = UiHelpers.SoftButton("🔍 조회");
        search.AccessibleName = "종이 발급 합계표 조회";
        search.Click += (_, _) => LoadRows();
        toolbar.Controls.Add(search);
        // Each quick button uses the year of the current start date. Setting both pickers fires
        // ValueChanged, which reloads the rows.
        foreach (var (label, half) in new[] { ("1기(1~6월)", 1), ("2기(7~12월)", 2) })
        {
            var quickRange = UiHelpers.QuickRangeButton(label);
            quickRange.Click += (_, _) =>
            {
                var halfRange = VatAggregate.HalfPeriod(_from.Value.Year, half);
                _from.Value = halfRange.Start;
                _to.Value = halfRange.End;
            };
            toolbar.Controls.Add(quickRange);
        }
        var excel = UiHelpers.SoftButton("📊 엑셀");
        excel.Margin = new Padding(12, 2, 0, 0);
        // The export file name carries both range ends as yyyyMMdd.
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, $"종이세금계산서_합계표_{_from.Value:yyyyMMdd}_{_to.Value:yyyyMMdd}");
        toolbar.Controls.Add(excel);
        body.Controls.Add(toolbar, 0, 1);

        // Turning off auto-sizing lets the fixed widths below take effect.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (var (name, header, width) in new[]
        {
            ("BizNo", "사업자등록번호", 125), ("Name", "상호", 230), ("Count", "매수", 60),
            ("Supply", "공급가액", 130), ("Tax", "세액", 110),
        })
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        }
        foreach (var name in new[] { "Supply", "Tax" })
        {
            _grid.Columns[name]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        _grid.Columns["Count"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        body.Controls.Add(_grid, 0, 2);

        var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true };
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        footer.Controls.Add(_status, 0, 0);
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        footer.Controls.Add(close, 1, 0);
        body.Controls.Add(footer, 0, 3);
        CancelButton = close;
        // The pickers are hooked only after their initial values are set, so opening the dialog
        // loads the rows once, through the explicit call below.
        _from.ValueChanged += (_, _) => LoadRows();
        _to.ValueChanged += (_, _) => LoadRows();
        LoadRows();
        DialogFit.Apply(this);
    }

    private void LoadRows()
    {
        // Only the date parts of the pickers are passed, so the time of day never narrows the
        // range.
        Rows = PaperInvoice.Summary(IssuerProfiles.ForBusiness(
            _db.GetTaxInvoices(_from.Value.Date, _to.Value.Date), _corpKey));
        // The grid is cleared before refilling, so repeated loads do not stack rows.
        _grid.Rows.Clear();
        foreach (var row in Rows)
        {
            _grid.Rows.Add(VatAggregate.FormatBizNo(row.BizNo), row.Name, row.Count,
                UiHelpers.Money(row.Supply), UiHelpers.Money(row.Tax));
        }
        // The total row is added only when there is data. Its second cell counts customers, and
        // its other cells sum the rows: counts of 2, 1 and 4 give 3곳 and 7 sheets.
        if (Rows.Count > 0)
        {
            var index = _grid.Rows.Add("합  계", $"{Rows.Count}곳", Rows.Sum(r => r.Count),
                UiHelpers.Money(Rows.Sum(r => r.Supply)), UiHelpers.Money(Rows.Sum(r => r.Tax)));
            // The total row is drawn bold on a light blue background to set it apart from the data
            // rows.
            _grid.Rows[index].DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            _grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
        }
        // The status line repeats the grid totals, or shows a message when the range has no paper
        // invoices.
        _status.Text = Rows.Count == 0
            ? "이 기간에 종이로 발급한 세금계산서가 없습니다."
            : $"거래처 {Rows.Count}곳 · 매수 {Rows.Sum(r => r.Count)} · 공급가액 {UiHelpers.Money(Rows.Sum(r => r.Supply))}원 · 세액 {UiHelpers.Money(Rows.Sum(r => r.Tax))}원";
    }

    /// <summary>
    /// Sets both ends and then reloads, so the result reflects both dates even if ValueChanged
    /// already fired for the first.
    /// </summary>
    internal void SetRangeForTest(DateTime from, DateTime to)
    {
        _from.Value = from;
        _to.Value = to;
        LoadRows();
    }

    internal string StatusForTest => _status.Text;
    /// <summary>
    /// This count includes the total row whenever any data rows exist.
    /// </summary>
    internal int GridRowsForTest => _grid.Rows.Count;
}
