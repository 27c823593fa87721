/*
 * One month's employees are listed from InsuranceReport, either as acquisitions (hires) or as
 * losses (leavers). Edits to the monthly pay or loss date are saved as settings for each employee.
 * Every filter change and each page activation calls LoadRows, which refills the grid and switches
 * the Date column, the loss-only columns and the guide text. _loading stops CellEndEdit from
 * saving while the grid is being filled. The hidden Id column carries the employee id that
 * SaveCell uses to build the setting key.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 4대보험 취득·상실 — 그 달에 들어온 직원(취득)과 그만둔 직원(상실)을 4대사회보험 정보연계센터에 옮겨 적을 값(주민번호·날짜·
/// 월 보수액·보수총액)으로 보여 준다(<see cref="InsuranceReport"/>). 월 보수액과 상실일은 표에서 고쳐 쓴다.
/// </summary>
internal sealed class InsuranceReportPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    /// <summary>
    /// Only the year and month are shown; the constructor sets the day to 1.
    /// </summary>
    private readonly DateTimePicker _month = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy년 M월", ShowUpDown = true, Width = 110 };
    private readonly RadioButton _acquire = new() { Text = "취득(입사)", AutoSize = true, Checked = true, Margin = new Padding(8, 5, 0, 0) };
    /// <summary>
    /// _loss has no handler of its own. It sits in the same bar as _acquire, so choosing it
    /// unchecks _acquire, and that CheckedChanged reloads the rows.
    /// </summary>
    private readonly RadioButton _loss = new() { Text = "상실(퇴사)", AutoSize = true, Margin = new Padding(4, 5, 0, 0) };
    private readonly CheckBox _all = new() { Text = "재직자 전원", AutoSize = true, Margin = new Padding(8, 5, 0, 0) };
    private readonly CheckBox _full = new() { Text = "주민번호 전체", AutoSize = true, Margin = new Padding(8, 5, 0, 0) };
    private readonly DataGridView _grid = UiHelpers.Grid("InsuranceReport");
    private readonly Label _guide = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(1300, 0), ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 6, 0, 0) };
    private List<InsuranceReport.Row> _rows = [];
    private bool _loading;

    /// <summary>
    /// Reloading on activation picks up employee changes made on other screens.
    /// </summary>
    public void OnActivated() => LoadRows();

    public InsuranceReportPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        _month.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🏥 4대보험 취득·상실",
            "입사한 달·그만둔 달의 직원을 4대사회보험 정보연계센터에 옮겨 적을 값으로 보여 줍니다.\n· 월 보수액·상실일 칸은 고쳐 쓸 수 있습니다.\n· 상실일 = 마지막으로 일한 날의 다음 날."));
        var copy = UiHelpers.ToolbarButton("📋 표 복사");
        copy.Click += (_, _) =>
        {
            // Only visible cells are copied, tab-separated by column and one line per row, so the
            // Id column and the hidden loss-only columns are left out. An empty grid copies
            // nothing.
            var text = string.Join(Environment.NewLine,
                _grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("\t", r.Cells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible).Select(c => Convert.ToString(c.Value)))));
            if (text.Length > 0) UiHelpers.CopyText(copy, text);
        };
        _month.ValueChanged += (_, _) => LoadRows();
        _acquire.CheckedChanged += (_, _) => LoadRows();
        _all.CheckedChanged += (_, _) => LoadRows();
        _full.CheckedChanged += (_, _) => LoadRows();
        bar.Controls.AddRange([_month, _acquire, _loss, _all, _full, copy]);
        main.Controls.Add(bar, 0, 0);

        _grid.AllowUserToAddRows = false;
        // Id gets width 50 but stays hidden. Only Pay and Date are editable here, and LoadRows
        // then locks Date again in acquisition mode.
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Name", "이름", 90), ("Rrn", "주민번호", 130), ("Date", "취득일", 100), ("Pay", "월 보수액", 110),
                     ("ThisYear", "올해 보수총액", 120), ("LastYear", "작년 보수총액", 120), ("Months", "일한 달", 70), ("Note", "참고", 420) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id", ReadOnly = n is not ("Pay" or "Date") });
        _grid.Columns["Note"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellEndEdit += (_, e) => SaveCell(e.RowIndex, e.ColumnIndex);
        main.Controls.Add(_grid, 0, 1);
        main.Controls.Add(_guide, 0, 2);
        LoadRows();
    }

    /// <summary>
    /// Month key in invariant "yyyy-MM" form, so March gives a key ending in "-03" whatever the
    /// user's culture.
    /// </summary>
    private string Ym => _month.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    internal void LoadRows()
    {
        _loading = true;
        bool acquire = _acquire.Checked;
        // The whole-staff option only applies to acquisitions; Loss never receives it.
        _all.Enabled = acquire;
        _rows = acquire ? InsuranceReport.Acquire(_db, Ym, _all.Checked, _full.Checked) : InsuranceReport.Loss(_db, Ym, _full.Checked);
        _grid.Columns["Date"].HeaderText = acquire ? "취득일(입사일)" : "상실일";
        // The date can be edited only as a loss date, and the editable cells are shaded yellow.
        _grid.Columns["Date"].ReadOnly = acquire;
        _grid.Columns["Date"].DefaultCellStyle.BackColor = acquire ? Color.Empty : Color.FromArgb(255, 249, 196);
        _grid.Columns["Pay"].DefaultCellStyle.BackColor = Color.FromArgb(255, 249, 196);
        // This year's pay, last year's pay and months worked only appear for losses.
        foreach (var c in new[] { "ThisYear", "LastYear", "Months" }) _grid.Columns[c].Visible = !acquire;
        _grid.Rows.Clear();
        foreach (var r in _rows)
            _grid.Rows.Add(r.EmployeeId, r.Name, r.Rrn, r.Date, UiHelpers.Money(r.MonthlyPay), UiHelpers.Money(r.ThisYear), UiHelpers.Money(r.LastYear), r.Months, r.Note);
        // With no rows, a line saying nobody joined or left that month comes before the guide.
        _guide.Text = (_rows.Count == 0 ? $"{_month.Value:yyyy년 M월}에 {(acquire ? "입사한" : "그만둔")} 직원이 없습니다.\n" : "") + InsuranceReport.Guide(acquire, Ym);
        _loading = false;
    }

    /// <summary>월 보수액·상실일을 직원별 설정으로 남긴다(빈 칸이면 지워서 기본값으로).</summary>
    private void SaveCell(int row, int col)
    {
        // Edits made while the grid is being filled, and header cells, are ignored.
        if (_loading || row < 0) return;
        var id = Convert.ToInt64(_grid.Rows[row].Cells["Id"].Value);
        var text = (Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "").Trim();
        switch (_grid.Columns[col].Name)
        {
            case "Pay":
                // Commas are stripped, so "1,500,000" saves 1500000. Zero, negative or unreadable
                // input saves an empty string, which clears the setting.
                var pay = decimal.TryParse(text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0 ? p : 0;
                _db.SaveSetting(InsuranceReport.MonthlyKey(id), pay > 0 ? pay.ToString(CultureInfo.InvariantCulture) : "");
                break;
            case "Date":
                // A readable date is stored as yyyy-MM-dd; anything else stores an empty string.
                _db.SaveSetting(InsuranceReport.LossKey(id), LeaveCalc.TryParseDate(text, out var d) ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "");
                break;
        }
        // The reload is posted instead of run here, so the grid is not cleared while it is still
        // finishing the edit; it then shows the stored, reformatted values.
        BeginInvoke(new Action(LoadRows));
    }

    /// <summary>
    /// Both radios are set explicitly so the test gets the intended mode.
    /// </summary>
    internal void SetForTest(DateTime month, bool acquire, bool all = false) { _month.Value = month; _acquire.Checked = acquire; _loss.Checked = !acquire; _all.Checked = all; LoadRows(); }
    internal int RowCountForTest => _grid.Rows.Count;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
}
