/*
 * Shows one direction's tax invoices (매출 or 매입) as a grid with one row per trading partner, twelve
 * month columns, total and count columns, and a bold totals row. Reload works out the twelve-month
 * window from the year box and asks TaxInvoiceMonthly.Build for per-partner rows, which it keeps
 * in _rows. Render then filters those rows by the search text, sorts them by the chosen header key
 * and redraws the grid and summary without rebuilding them. Changing the year, measure or
 * direction goes through Reload, while typing in the search box only re-renders after a 250 ms
 * pause. Double-clicking a cell stores the partner key and date range in Picked and closes the
 * dialog with OK.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>세금계산서를 거래처·월별로 모아 보기 — 업무일지 ▶세금계산서탭 _taxInvoiceMonthlyDialog. 행=거래처, 열=12개월.
/// 칸을 두 번 누르면 그 달(합계 칸은 그 해 전체) 세금계산서 목록으로 가고, 제목을 누르면 정렬이 바뀝니다.</summary>
internal sealed class TaxInvoiceMonthlyDialog : FitDialogForm
{
    /// <summary>
    /// This is the first item in the year box. Selecting it makes the window end with the current
    /// month instead of covering a calendar year.
    /// </summary>
    private const string Recent = "최근 12개월";
    private readonly List<TaxInvoiceRecord> _all;
    private readonly DataGridView _grid;
    private readonly ComboBox _year;
    private readonly ComboBox _direction;
    private readonly ComboBox _measure;
    private readonly TextBox _search;
    private readonly Label _summary;
    /// <summary>
    /// Holds the rows from the last Reload, unfiltered and unsorted; Render reads them again on
    /// every search or sort change.
    /// </summary>
    private List<TaxMonthlyRow> _rows = [];
    /// <summary>
    /// First day of the first month column; Render uses it for tooltips and Pick uses it for date
    /// ranges.
    /// </summary>
    private DateTime _first;
    /// <summary>
    /// This is a sort key, not a column index: 0 is the name, 1–12 are the months, 13 is the total
    /// and 14 is the count. −1 means the default order, descending by total.
    /// </summary>
    private int _sortCol = -1;
    private bool _sortAsc;
    /// <summary>
    /// While this is true, Reload and the direction handler return at once, so refilling the year
    /// list causes no extra rebuild.
    /// </summary>
    private bool _loading;

    /// <summary>칸을 두 번 눌러 고른 위치 — 거래처 키(사업자번호, 없으면 이름) · 기간 · 매출/매입. 업무일지는 이걸 세금계산서탭에 보입니다.</summary>
    internal (string KeyName, DateTime From, DateTime To, bool Sales)? Picked { get; private set; }

    internal DataGridView GridForTest => _grid;
    internal string SummaryForTest => _summary.Text;

    internal void SetForTest(string year, bool sales, TaxInvoiceMonthly.Measure measure = TaxInvoiceMonthly.Measure.Total, string search = "")
    {
        // Events fired by the assignments below are ignored, and the single Reload at the end
        // builds the grid once.
        _loading = true;
        _direction.SelectedIndex = sales ? 0 : 1;
        FillYears();
        _year.SelectedItem = year;
        _measure.SelectedIndex = (int)measure;
        _search.Text = search;
        _loading = false;
        Reload();
    }

    internal void PickForTest(int row, int col) => Pick(row, col);

    public TaxInvoiceMonthlyDialog(List<TaxInvoiceRecord> all, bool sales)
    {
        _all = all;
        Text = "📅 세금계산서 업체별 월별";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1360, 700);
        MinimumSize = new Size(900, 480);
        Font = UiHelpers.BaseFont;

        _grid = UiHelpers.Grid("TaxInvoiceMonthly");
        _year = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        _direction = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
        _direction.Items.AddRange(["매출", "매입"]);
        _direction.SelectedIndex = sales ? 0 : 1;
        _measure = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
        _measure.Items.AddRange(TaxInvoiceMonthly.MeasureNames);
        _measure.SelectedIndex = 0;   // 총액
        _search = new TextBox { Width = 170, PlaceholderText = "거래처 이름·사업자번호" };
        _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 32, Font = UiHelpers.SummaryFont, ForeColor = Color.FromArgb(0x1E, 0x40, 0xAF), Padding = new Padding(4, 6, 0, 0) };

        // This runs before any handler is attached, so filling and selecting a year triggers no
        // Reload; the Reload at the end of the constructor builds the first view.
        FillYears();

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(10, 10, 10, 4) };
        void Caption(string t) => bar.Controls.Add(new StandardIconLabel { Text = t, AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(8, 7, 2, 0) });
        Caption("연도:"); bar.Controls.Add(_year);
        Caption("구분:"); bar.Controls.Add(_direction);
        Caption("금액:"); bar.Controls.Add(_measure);
        Caption("거래처:"); bar.Controls.Add(_search);
        var export = UiHelpers.SoftButton("📊 엑셀 내보내기");
        export.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, $"세금계산서_업체별월별_{_year.SelectedItem}_{_direction.SelectedItem}", false);
        bar.Controls.Add(export);
        bar.Controls.Add(new StandardIconLabel { Text = "칸을 두 번 누르면 그 달(합계 칸은 그 해) 세금계산서 목록으로 · 제목을 누르면 정렬", AutoSize = true, ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 9F), Padding = new Padding(10, 8, 0, 0) });

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = true;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "거래처", Width = 170, Frozen = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Biz", HeaderText = "사업자번호", Width = 100, Frozen = true });
        // Month headers stay blank here; Reload writes them once it knows whether the window is a
        // calendar year or the recent twelve months.
        for (var m = 0; m < 12; m++) _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "M" + m, HeaderText = "", Width = 84 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "합계", Width = 110 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Count", HeaderText = "장수", Width = 52 });
        foreach (DataGridViewColumn c in _grid.Columns)
        {
            // Programmatic mode stops the grid from sorting itself, so only the header handler and
            // Render decide row order and arrows, and the totals row stays last.
            c.SortMode = DataGridViewColumnSortMode.Programmatic;
            if (c.Index >= 2) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        _grid.Columns["Total"]!.DefaultCellStyle.Font = new Font("맑은 고딕", 9F, FontStyle.Bold);
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // 0=거래처, 1=사업자번호, 2~13=월(키 1~12), 합계(14)=키 13, 장수(15)=키 14
            var key = e.ColumnIndex == 1 ? 0 : e.ColumnIndex >= 2 ? e.ColumnIndex - 1 : 0;
            // A repeat click on the same key flips the direction. A new key starts ascending only
            // for the name, so numeric columns first show their largest values.
            _sortAsc = _sortCol == key ? !_sortAsc : key == 0;   // 사업자번호(열 1)는 거래처(키 0)와 같은 정렬
            _sortCol = key;
            Render();
        };
        _grid.CellDoubleClick += (_, e) => Pick(e.RowIndex, e.ColumnIndex);

        _year.SelectedIndexChanged += (_, _) => Reload();
        _measure.SelectedIndexChanged += (_, _) => Reload();
        _direction.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;   // FillYears의 Items.Clear/Add가 발생시키는 이벤트 무시
            // The year shown is kept so that switching direction stays on it if the other
            // direction also has invoices that year.
            var keep = Convert.ToString(_year.SelectedItem);
            _loading = true;
            FillYears(keep);
            _loading = false;
            Reload();   // 연도가 달라졌으면 FillYears가 바꾼 선택값대로 다시 그림
        };
        // 폼이 버려질 때 타이머도 함께 버립니다
        var timer = new System.Windows.Forms.Timer { Interval = 250 };
        // Render is enough here, not Reload, because the search only filters rows that are already
        // built.
        timer.Tick += (_, _) => { timer.Stop(); Render(); };
        // Each keystroke restarts the 250 ms countdown, so the grid redraws once, after typing
        // pauses.
        _search.TextChanged += (_, _) => { timer.Stop(); timer.Start(); };
        Disposed += (_, _) => timer.Dispose();

        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 0, 10, 6) };
        panel.Controls.Add(_grid); panel.Controls.Add(_summary);
        Controls.Add(panel); Controls.Add(bar);

        Reload();
    }

    private bool Sales => _direction.SelectedIndex == 0;

    /// <summary>구분에 해당하는 연도를 모아 채웁니다. <paramref name="keep"/>가 주어지고 그 연도가 항목 안에 있으면 그 연도를 유지하고(매입에만 있는 옛 연도를 본 뒤 매출로 돌려도 없는 연도로 리셋되지 않도록), 아니면 최신 연도, 그마저 없으면 Recent로 둡니다.</summary>
    private void FillYears(string? keep = null)
    {
        var direction = Sales ? "매출" : "매입";
        // Offers only years that have at least one invoice of this direction accepted by
        // VatAggregate.Includes, each year once, newest first.
        var years = _all
            .Where(r => r.Direction == direction && VatAggregate.Includes(r))
            .Select(r => r.IssueDate.Year)
            .Distinct().OrderByDescending(y => y)
            .Select(y => y.ToString(CultureInfo.InvariantCulture))
            .ToList();
        _year.Items.Clear();
        _year.Items.Add(Recent);
        foreach (var y in years) _year.Items.Add(y);
        _year.SelectedItem = keep != null && _year.Items.Contains(keep) ? keep : years.FirstOrDefault() ?? Recent;
    }

    private void Reload()
    {
        if (_loading || _year.SelectedItem == null) return;   // FillYears의 Items.Clear가 선택을 잠시 비우며 SelectedIndexChanged가 이 Reload로 돌아옵니다
        var sel = Convert.ToString(_year.SelectedItem) ?? Recent;
        // For Recent, the first day of today's month moves back 11 months, so in March the columns
        // run from April of last year to this March. Otherwise the window starts on January 1 of
        // the chosen year.
        _first = sel == Recent ? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-11) : new DateTime(int.Parse(sel, CultureInfo.InvariantCulture), 1, 1);
        for (var i = 0; i < 12; i++)
        {
            var d = _first.AddMonths(i);
            // Recent headers carry the year (yy-MM) because the window spans two years, while
            // calendar-year headers need only the month.
            _grid.Columns["M" + i]!.HeaderText = sel == Recent ? d.ToString("yy-MM", CultureInfo.InvariantCulture) : $"{d.Month}월";
        }
        // Math.Max turns a selected index of −1 into the first measure.
        _rows = TaxInvoiceMonthly.Build(_all, Sales ? "매출" : "매입", _first, (TaxInvoiceMonthly.Measure)Math.Max(0, _measure.SelectedIndex));
        Render();
    }

    /// <summary>장수는 원이 아니라 건수 — 원 표시 대신 #,##0으로 보입니다.</summary>
    private bool CountMode => _measure.SelectedIndex == (int)TaxInvoiceMonthly.Measure.Count;
    /// <summary>
    /// Zero shows as an empty cell in both modes; only the number format differs between count and
    /// money.
    /// </summary>
    private string Show(decimal v) => v == 0 ? "" : CountMode ? v.ToString("#,##0", CultureInfo.InvariantCulture) : UiHelpers.Money(v);

    private void Render()
    {
        var q = _search.Text.Trim();
        // An empty trimmed query keeps every row.
        var rows = _rows.Where(r => q.Length == 0 ||
            TaxInvoiceMonthly.Matches(new TaxInvoiceRecord(0, DateTime.Today, "", r.Name, r.BizNo, 0, 0, "", "", "", false, false, "", "청구", "과세", "", 0, 0, "", "", "", ""), q)).ToList();
        // Enumerable.OrderBy is stable, so rows with equal keys keep the order Build returned.
        IOrderedEnumerable<TaxMonthlyRow> ordered = _sortCol switch
        {
            // 키 0=거래처 이름, 1~12=월, 13=합계, 14=장수
            0 => _sortAsc ? rows.OrderBy(r => r.Name, StringComparer.CurrentCulture) : rows.OrderByDescending(r => r.Name, StringComparer.CurrentCulture),
            >= 1 and <= 12 => _sortAsc ? rows.OrderBy(r => r.Amounts[_sortCol - 1]) : rows.OrderByDescending(r => r.Amounts[_sortCol - 1]),
            14 => _sortAsc ? rows.OrderBy(r => r.Count) : rows.OrderByDescending(r => r.Count),
            13 => _sortAsc ? rows.OrderBy(r => r.Total) : rows.OrderByDescending(r => r.Total),
            _ => rows.OrderByDescending(r => r.Total),
        };
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in ordered)
        {
            var vals = new object[16];
            vals[0] = r.Name; vals[1] = r.BizNo;
            for (var m = 0; m < 12; m++) vals[2 + m] = Show(r.Amounts[m]);
            vals[14] = Show(r.Total); vals[15] = r.Count.ToString("#,##0", CultureInfo.InvariantCulture);
            var row = _grid.Rows.Add(vals);
            // The Tag hands the aggregated row to Pick; the totals row added below gets no Tag.
            _grid.Rows[row].Tag = r;
            // Tooltips appear only on months that have at least one invoice, showing that month
            // and its invoice count.
            for (var m = 0; m < 12; m++) if (r.Counts[m] > 0) _grid.Rows[row].Cells[2 + m].ToolTipText = $"{_first.AddMonths(m):yyyy-MM} · {r.Counts[m]}장";
        }
        // The totals row is added after the sorted rows so it stays at the bottom, and it is
        // skipped when the filter leaves no rows.
        if (rows.Count > 0)
        {
            var tot = new object[16];
            tot[0] = "합계"; tot[1] = $"{rows.Count}곳";
            // Sums cover only the rows that passed the search filter.
            for (var m = 0; m < 12; m++) tot[2 + m] = Show(rows.Sum(r => r.Amounts[m]));
            tot[14] = Show(rows.Sum(r => r.Total)); tot[15] = rows.Sum(r => r.Count).ToString("#,##0", CultureInfo.InvariantCulture);
            var row = _grid.Rows.Add(tot);
            _grid.Rows[row].DefaultCellStyle.Font = new Font("맑은 고딕", 9.5F, FontStyle.Bold);
            _grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(0xEF, 0xF6, 0xFF);
        }
        _grid.ResumeLayout();

        foreach (DataGridViewColumn c in _grid.Columns)
        {
            // Columns map to the same keys as the header handler. Column 1 gets −2, which never
            // equals _sortCol, so it never shows an arrow even though clicking it sorts by name.
            var k = c.Index == 1 ? -2 : c.Index == 0 ? 0 : c.Index - 1;   // 열0=거래처, 열1=사업자번호(표시 없음), 열2~13=월, 합계/장수
            c.HeaderCell.SortGlyphDirection = k == _sortCol ? (_sortAsc ? SortOrder.Ascending : SortOrder.Descending) : SortOrder.None;
        }
        var dir = Sales ? "매출" : "매입";
        var grand = rows.Sum(r => r.Total);
        // In count mode the money figure is left out, because the total would only repeat the
        // invoice count.
        _summary.Text = rows.Count == 0 ? (q.Length > 0 ? $"  '{q}' — 이 기간 {dir} 세금계산서가 없습니다" : $"  이 기간 {dir} 세금계산서가 없습니다")
            : $"  {dir} · 거래처 {rows.Count}곳 · {rows.Sum(r => r.Count):#,##0}장" + (CountMode ? "" : $" · {TaxInvoiceMonthly.MeasureNames[Math.Max(0, _measure.SelectedIndex)]} {UiHelpers.Money(grand)}원");
    }

    private void Pick(int row, int col)
    {
        // Rejects header double-clicks (row −1) and indexes outside the current rows.
        if (row < 0 || row >= _grid.Rows.Count) return;
        var r = _grid.Rows[row].Tag as TaxMonthlyRow;
        // Any column other than a month, including 합계 and the name columns, picks the whole
        // twelve-month window.
        DateTime from, to;
        // In a year view, column 4 gives the 1st through the last day of March. Stepping back one
        // day from the next month's first day handles every month length.
        if (col is >= 2 and <= 13) { from = _first.AddMonths(col - 2); to = from.AddMonths(1).AddDays(-1); }
        else { from = _first; to = _first.AddMonths(12).AddDays(-1); }
        // The business number is used when its normalized form has at least three characters,
        // otherwise the name. The totals row has no Tag, so it yields an empty key with the chosen
        // period.
        var key = r != null ? (r.BizNo.Length > 0 && VatAggregate.NormalizeBizNo(r.BizNo).Length >= 3 ? r.BizNo : r.Name) : "";
        Picked = (key, from, to, Sales);
        // OK tells the caller to read Picked, which records the direction in effect at the moment
        // of the pick.
        DialogResult = DialogResult.OK;
        Close();
    }
}
