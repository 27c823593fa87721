/*
 * Builds a year's table of what each employee was paid month by month, taken from
 * YearEndCalc.Cells. The view combo picks which figure of each line to show. LoadRows rebuilds
 * everything on activation, on a year change and on a view change. It groups the cells by
 * employee, places each value in its month column, keeps column totals and appends a bold total
 * row. Excel export and print both take the grid as it currently stands.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 연간급여지급내역 — 한 해 동안 직원마다 달별로 준 급여(급여대장 + 추가 지급, <see cref="YearEndCalc.Cells"/>)를 한 표로.
/// 보기를 총지급액·공제·실지급액으로 바꿀 수 있고, 엑셀로 내보내거나 인쇄한다.
/// </summary>
internal sealed class PayrollAnnualPage : UserControl, IPageActivated
{
    /// <summary>
    /// The order must match Pick: 0 is gross (taxable plus non-taxable), 1 deductions, 2 net paid,
    /// 3 severance.
    /// </summary>
    private static readonly string[] Views = ["총지급액(비과세 포함)", "공제 합계", "실지급액", "퇴직금"];

    private readonly AppDb _db;
    private readonly ComboBox _year = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly ComboBox _view = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly DataGridView _grid = UiHelpers.Grid("PayrollAnnual");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };

    public void OnActivated() => LoadRows();

    public PayrollAnnualPage(AppDb db)
    {
        _db = db;
        var (main, bar) = ContractArchivePage.PageFrame(this, "📅 연간급여지급내역",
            "급여관리대장에 저장한 달별 급여와 추가 지급(알바비·상여 등)을 직원별로 모았습니다.\n· 귀속 월 기준입니다.\n· 퇴직금은 따로 봅니다.");
        // The year list runs from the current year back six years.
        for (int y = DateTime.Today.Year; y >= DateTime.Today.Year - 6; y--) _year.Items.Add(y.ToString(CultureInfo.InvariantCulture));
        _year.SelectedIndex = 0;
        _view.Items.AddRange(Views);
        _view.SelectedIndex = 0;
        _year.SelectedIndexChanged += (_, _) => LoadRows();
        _view.SelectedIndexChanged += (_, _) => LoadRows();
        var excel = UiHelpers.ToolbarButton("📊 엑셀");
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, $"연간급여지급내역_{_year.SelectedItem}");
        var print = UiHelpers.ToolbarButton("🖨 인쇄");
        print.Click += (_, _) => UiHelpers.PrintGrid(this, _grid, $"{_year.SelectedItem}년 연간급여지급내역", (string)_view.SelectedItem!, _db);
        bar.Controls.AddRange([new StandardIconLabel { Text = "연도:", AutoSize = true, Padding = new Padding(0, 5, 4, 0) }, _year,
            new StandardIconLabel { Text = "보기:", AutoSize = true, Padding = new Padding(8, 5, 4, 0) }, _view, excel, print]);
        main.Controls.Add(bar, 0, 0);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        // The frozen name column stays visible while the month columns scroll.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "직원", Width = 90, Frozen = true });
        for (int m = 1; m <= 12; m++)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "M" + m, HeaderText = m + "월", Width = 92, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Total", HeaderText = "합계", Width = 110, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = UiHelpers.HeaderFont } });
        main.Controls.Add(_grid, 0, 1);
        main.Controls.Add(_status, 0, 2);
        LoadRows();
    }

    /// <summary>
    /// Any index other than 1 to 3, including 0, gives taxable plus non-taxable pay.
    /// </summary>
    private static decimal Pick(YearEndCalc.Line l, int view) => view switch
    {
        1 => l.Deduction,
        2 => l.Paid,
        3 => l.Severance,
        _ => l.Taxable + l.NonTaxable,
    };

    internal void LoadRows()
    {
        int year = int.Parse((string)_year.SelectedItem!, CultureInfo.InvariantCulture);
        int view = _view.SelectedIndex;
        var cells = YearEndCalc.Cells(_db, year);
        var emps = _db.GetEmployees(true).ToDictionary(e => e.Id);
        _grid.Rows.Clear();
        // Slots 1 to 12 hold month column totals, and slot 0 is reused as the grand total.
        var monthTotals = new decimal[13];
        // Employees are sorted by name in the current culture. Ids with no matching employee sort
        // as "" and are shown as "(삭제된 직원)".
        foreach (var g in cells.GroupBy(kv => kv.Key.EmployeeId).OrderBy(g => emps.GetValueOrDefault(g.Key)?.Name ?? "", StringComparer.CurrentCulture))
        {
            // values[0] is the name, values[1] to values[12] are the months and values[13] is the
            // row total.
            var values = new object[15];
            values[0] = emps.GetValueOrDefault(g.Key)?.Name ?? "(삭제된 직원)";
            decimal sum = 0;
            foreach (var kv in g)
            {
                // Takes the month from characters 5 and 6 of YearMonth. For example, "2025-03"
                // gives "03", so the value lands in column M3. Keys shorter than seven characters,
                // or not a month from 1 to 12, are skipped.
                if (!int.TryParse(kv.Key.YearMonth.Length >= 7 ? kv.Key.YearMonth[5..7] : "", out var m) || m is < 1 or > 12) continue;
                var v = Pick(kv.Value, view);
                // A zero shows as a blank cell but still counts toward the totals.
                values[m] = v == 0 ? "" : UiHelpers.Money(v);
                monthTotals[m] += v;
                sum += v;
            }
            values[13] = UiHelpers.Money(sum);
            monthTotals[0] += sum;
            int row = _grid.Rows.Add(values);
            // Inactive employees keep their row with a grey name.
            if (emps.GetValueOrDefault(g.Key) is { IsActive: false }) _grid.Rows[row].Cells["Name"].Style.ForeColor = Color.Gray;
        }
        // The total row is added only when at least one employee row exists.
        if (_grid.Rows.Count > 0)
        {
            var totals = new object[15];
            totals[0] = "합계";
            for (int m = 1; m <= 12; m++) totals[m] = monthTotals[m] == 0 ? "" : UiHelpers.Money(monthTotals[m]);
            totals[13] = UiHelpers.Money(monthTotals[0]);
            int row = _grid.Rows.Add(totals);
            _grid.Rows[row].DefaultCellStyle.Font = UiHelpers.HeaderFont;
            _grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
        }
        // The employee count subtracts one for the total row, which exists whenever there is any
        // row at all.
        _status.Text = _grid.Rows.Count == 0
            ? $"  {year}년에 저장한 급여가 없습니다 — 급여관리대장에서 달마다 [저장]하면 여기에 쌓입니다"
            : $"  {year}년 {Views[view]} 합계 {UiHelpers.Money(monthTotals[0])}원 · 직원 {_grid.Rows.Count - 1}명";
    }

    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal int RowCountForTest => _grid.Rows.Count;
    internal void SetYearForTest(int year) => _year.SelectedItem = year.ToString(CultureInfo.InvariantCulture);
}
