/*
 * Builds an annual-leave ledger grid of active employees as of a chosen reference date. LeaveCalc
 * computes each person's leave period and statutory days, either from the hire date or per fiscal
 * year. AppDb supplies manual overrides, memos and days already booked as leave. LoadRows discards
 * and rebuilds every row whenever the page is activated, the basis or date changes, or an edit is
 * saved. Edits to the override or memo cells are stored under the year key remembered in _rowKeys.
 * The name filter is reapplied after each rebuild.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 연월차관리대장 — 입사일로부터 근로기준법 제60조에 따른 연차를 자동으로 매긴다.
/// 굳은 날수 대신 (입사일 + 기준일)로 산정하므로 해가 바뀌어도 숫자가 그대로 선다.
/// 사용 = 근태관리대장 연·반차(1일·0.5일). 출근율 80% 미만의 경감은 담지 않는다.
/// </summary>
sealed class LeaveManagePage : UserControl, IPageActivated
{
    /// <summary>기준 방식. hire = 입사일 기준 산정, fiscal = 회계연도(1월 1일) 일괄 지급.</summary>
    internal const string BasisKey = "leave.basis";

    readonly AppDb _db;
    readonly DataGridView _grid;
    readonly ComboBox _basis;
    readonly DateTimePicker _asOf;
    readonly Label _notice;
    readonly Label _help;
    /// <summary>
    /// Employee id to the storage year key and statutory days, filled only for rows that got a
    /// leave period, so placeholder rows have no entry and their edits are never saved.
    /// </summary>
    readonly Dictionary<long, (int Year, decimal Legal)> _rowKeys = new();
    readonly TextBox _search;
    /// <summary>
    /// True while LoadRows fills the grid, so OnCellEdited ignores edits raised during the rebuild.
    /// </summary>
    bool _loading;

    public void OnActivated()
    {
        LoadRows();
    }

    /// <summary>이름 검색 — 검색어가 이름에 든 행만 보인다.</summary>
    void ApplySearch()
    {
        var q = _search.Text.Trim();
        // Clears the current cell first so no hidden row is left holding the grid's current
        // position.
        _grid.CurrentCell = null;
        // An empty query shows every row; otherwise the match is a case-insensitive substring
        // test, with a null name treated as empty.
        foreach (DataGridViewRow row in _grid.Rows)
            row.Visible = q.Length == 0
                || (Convert.ToString(row.Cells["Name"].Value) ?? "").Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Assigning Text raises TextChanged, which runs ApplySearch just as typing would.
    /// </summary>
    internal void SearchForTest(string text) => _search.Text = text;

    internal int VisibleRowCountForTest => _grid.Rows.Cast<DataGridViewRow>().Count(r => r.Visible);

    /// <summary>사용 칸 풍선에 미리 쓸 연차가 적혔는가.</summary>
    internal string UsedTipForTest(int row) => _grid.Rows[row].Cells["Used"].ToolTipText;

    public LeaveManagePage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 3,
            Padding = new Padding(6),
        };
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(outer);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🏖 연월차관리대장",
            "입사일이 입력되면 연차가 자동 산정됩니다.\n"
            + "· 사용 = 근태관리대장의 연차(1일)·반차(0.5일)\n"
            + "· 별도 기준 적용 시 '직접 지정' 칸에 일수를 입력하세요."));
        _basis = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190 };
        _basis.Items.AddRange(new object[] { "입사일 기준(법 원칙)", "회계연도 기준(1월 1일)" });
        // Any stored value other than "fiscal", including a missing setting, selects the hire-date
        // basis.
        _basis.SelectedIndex = db.GetSetting(BasisKey, "") == "fiscal" ? 1 : 0;
        _basis.Margin = new Padding(0, 2, 6, 2);
        // Attached after the initial selection above, so opening the page does not rewrite the
        // setting; only a user change saves it and rebuilds.
        _basis.SelectedIndexChanged += (_, _) =>
        {
            _db.SaveSetting(BasisKey, _basis.SelectedIndex == 1 ? "fiscal" : "hire");
            LoadRows();
        };
        _asOf = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today };
        _asOf.Margin = new Padding(0, 2, 6, 2);
        // Changing the reference date recomputes every period and balance from scratch.
        _asOf.ValueChanged += (_, _) => LoadRows();

        bar.Controls.Add(new StandardIconLabel { Text = "기준:", AutoSize = true, Padding = new Padding(0, 5, 4, 0) });
        bar.Controls.Add(_basis);
        bar.Controls.Add(new StandardIconLabel { Text = "기준일:", AutoSize = true, Padding = new Padding(8, 5, 4, 0) });
        bar.Controls.Add(_asOf);
        bar.Controls.Add(new StandardIconLabel { Text = "🔍 이름:", AutoSize = true, Padding = new Padding(8, 5, 4, 0) });
        _search = new TextBox { Width = 150, PlaceholderText = "직원 이름", AccessibleName = "직원 이름 검색" };
        _search.Margin = new Padding(0, 2, 6, 2);
        _search.TextChanged += (_, _) => ApplySearch();
        bar.Controls.Add(_search);
        _help = new StandardIconLabel
        {
            Text = "1년 미만은 한 달 개근마다 1일(최대 11일, 입사 1년 안에 써야 함) · 1년 15일 · "
                 + "3년부터 2년마다 1일 더(최대 25일) · 출근율 80% 미만인 해는 "
                 + "'직접 지정'으로 맞추세요(근로기준법 제60조).",
            Dock = DockStyle.Fill, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft,
        };
        var calcBtn = new HrCompactNote("연차 계산 기준", UiTheme.TextMuted);
        // Reuses the help text as the note's content.
        calcBtn.SetText(_help.Text, "연차 계산 기준(근로기준법 제60조)");
        calcBtn.Margin = new Padding(10, 5, 0, 0);
        bar.Controls.Add(calcBtn);
        outer.Controls.Add(bar, 0, 0);

        _notice = new StandardIconLabel
        {
            AutoSize = true, ForeColor = UiTheme.DangerDark, Padding = new Padding(0, 4, 0, 4),
            MaximumSize = new Size(1400, 0),
        };
        outer.Controls.Add(_notice, 0, 1);

        _grid = UiHelpers.Grid("LeaveManage2");
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // Width 0 keeps the default width; only Manual and Memo are editable and get the yellow
        // tint.
        foreach (var (name, header, width, editable) in new (string, string, int, bool)[]
        {
            ("Id", "", 0, false),
            ("Name", "이름", 90, false),
            ("Hire", "입사일", 92, false),
            ("Years", "근속", 70, false),
            ("Period", "연차 기간", 190, false),
            ("Legal", "법정 발생", 76, false),
            ("Manual", "직접 지정", 76, true),
            ("Granted", "발생", 60, false),
            ("Used", "사용", 60, false),
            ("Left", "잔여", 60, false),
            ("Next", "다음 발생", 92, false),
            ("Explain", "계산", 260, false),
            ("Memo", "메모", 0, true),
        })
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = !editable };
            if (width > 0)
                col.Width = width;
            if (name == "Id")
                col.Visible = false;
            if (name == "Memo")
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            if (editable)
                col.DefaultCellStyle.BackColor = Color.FromArgb(0xFF, 0xF9, 0xC4);
            // Numeric day columns are right-aligned.
            if (name is "Legal" or "Manual" or "Granted" or "Used" or "Left")
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(col);
        }
        _grid.Columns["Left"].DefaultCellStyle.Font = UiHelpers.HeaderFont;
        GridLayoutKit.Apply(_grid, "LeaveManage2",
            required: new[] { "Name", "Left" },
            essential: new[] { "Years", "Manual", "Granted", "Used", "Next" });
        // Committing an edit in Manual or Memo persists it through OnCellEdited.
        _grid.CellEndEdit += (_, e) => OnCellEdited(e.RowIndex);
        outer.Controls.Add(_grid, 0, 2);
        LoadRows();
    }

    LeaveCalc.Basis CurrentBasis => _basis.SelectedIndex == 1 ? LeaveCalc.Basis.FiscalYear : LeaveCalc.Basis.HireDate;

    void LoadRows()
    {
        _loading = true;
        // 5인 미만은 연차가 법적 의무가 아니므로 급여관리대장 설정을 보고 알린다.
        var under5 = Enum.TryParse<PayrollCalc.BizSize>(_db.GetSetting("payroll.biz_size", ""), out var size)
            && size == PayrollCalc.BizSize.Under5;
        // The notice appears only when the payroll size setting parses to Under5; a missing or
        // unparsable value hides it.
        _notice.Text = under5
            ? "ⓘ 급여관리대장에서 '5인 미만' 사업장으로 정해 두었습니다 — 5인 미만은 연차휴가가 법적 의무가 아닙니다(근로기준법 제11조). 회사 규정으로 주는 경우 참고로 쓰세요."
            : "";
        _notice.Visible = under5;
        var asOf = _asOf.Value.Date;
        // Keys are rebuilt with the rows so none refer to a removed row.
        _rowKeys.Clear();
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var e in _db.GetEmployees(true).Where(x => x.IsActive))
        {
            // An unparsable hire date yields a placeholder row with a red hint and no key.
            if (!LeaveCalc.TryParseDate(e.HireDate, out var hire))
            {
                var noHire = _grid.Rows.Add(e.Id, e.Name, e.HireDate, "", "", "", "", "", "", "", "", "사원관리대장에 입사일을 입력하면 자동 계산됩니다", "");
                _grid.Rows[noHire].Cells["Explain"].Style.ForeColor = UiTheme.DangerDark;
                continue;
            }
            // The fiscal basis uses the reference date's calendar year; the hire basis lets
            // LeaveCalc pick the period containing the date.
            var period = CurrentBasis == LeaveCalc.Basis.FiscalYear
                ? LeaveCalc.ByFiscalYear(hire, asOf.Year, asOf) : LeaveCalc.ByHireDate(hire, asOf);
            // A null period means the reference date precedes employment.
            if (period is null)
            {
                _grid.Rows.Add(e.Id, e.Name, e.HireDate, "", "", "", "", "", "", "", "", "기준일에 아직 입사 전", "");
                continue;
            }
            // Under the hire basis a period spanning two years is keyed by the year it starts in,
            // so overrides follow the period rather than the calendar.
            var key = CurrentBasis == LeaveCalc.Basis.FiscalYear ? asOf.Year : period.Start.Year;
            var (manual, memo) = _db.GetLeaveGrant(e.Id, key);
            // A stored override above zero replaces the statutory figure; for example legal 15
            // with override 0 grants 15, with override 17 grants 17.
            var granted = manual > 0 ? manual : period.Legal;
            // Counts leave booked anywhere in the period, including days after the reference date.
            var used = _db.GetLeaveUsedBetween(e.Id, period.Start, period.End);
            // Can go negative when more is booked than granted.
            var left = granted - used;
            var years = LeaveCalc.CompletedYears(hire, asOf);
            // Months beyond whole years; for example 30 completed months with 2 completed years
            // gives 6, shown as "2년 6개월".
            var leftMonths = LeaveCalc.CompletedMonths(hire, asOf) - years * 12;
            var r = _grid.Rows.Add(e.Id, e.Name, hire.ToString("yyyy-MM-dd"),
                years > 0 ? $"{years}년 {leftMonths}개월" : $"{leftMonths}개월",
                $"{period.Start:yyyy-MM-dd} ~ {period.End:yyyy-MM-dd}",
                period.Legal.ToString("0.#"), manual > 0 ? manual.ToString("0.#") : "",
                granted.ToString("0.#"), used.ToString("0.#"), left.ToString("0.#"),
                period.NextGrant.ToString("yyyy-MM-dd"),
                period.Explain,
                memo);
            // Remembers the key used above so an edit saves to the same year this row was read
            // from.
            _rowKeys[e.Id] = (key, period.Legal);
            var row = _grid.Rows[r];
            // Red when overdrawn, amber when 2 or fewer days remain of a non-zero grant, otherwise
            // green; for example 1.5 left of 15 is amber, and 0 left of 0 is green.
            row.Cells["Left"].Style.ForeColor = left < 0 ? UiTheme.DangerDark
                : left <= 2 && granted > 0 ? Color.FromArgb(180, 83, 9) : Color.FromArgb(22, 101, 52);
            if (manual > 0)
                row.Cells["Granted"].ToolTipText = $"직접 지정 {manual:0.#}일(법정 {period.Legal:0.#}일)";
            // 계획된 미래 사용 — 기준일 다음 날부터 기준기간 끝까지.
            var planned = asOf < period.End ? _db.GetLeaveUsedBetween(e.Id, asOf.AddDays(1), period.End) : 0m;
            // Only bookings after the reference date within the period count as planned.
            if (planned > 0)
            {
                // 굵게 해 눈에 띄게 한다.
                row.Cells["Used"].Style.ForeColor = AttendancePage.LeaveInk;
                row.Cells["Used"].Style.Font = UiHelpers.HeaderFont;
                row.Cells["Used"].ToolTipText = $"사용 {used:0.#}일 중 {asOf:M월 d일} 뒤에 쓸 예정 {planned:0.#}일 — 근태관리대장에 미리 넣은 연차";
            }
        }
        _grid.ResumeLayout();
        // Rebuilt rows are all visible, so the current filter has to be applied again.
        ApplySearch();
        _loading = false;
    }

    /// <summary>
    /// 칸을 고치면 그 행의 지정 일수와 메모를 해당 해에 저장하고 화면을 다시 그린다.
    /// </summary>
    void OnCellEdited(int rowIndex)
    {
        // Skips edits raised while loading and header-row indices.
        if (_loading || rowIndex < 0)
            return;
        var row = _grid.Rows[rowIndex];
        var id = Convert.ToInt64(row.Cells["Id"].Value);
        // Rows without a key have no period to store against.
        if (!_rowKeys.TryGetValue(id, out var key))
            return;
        // Negative input is clamped to 0, which clears the override and restores the statutory
        // figure.
        var manual = UiHelpers.DecimalFrom(row.Cells["Manual"].Value);
        var memo = Convert.ToString(row.Cells["Memo"].Value) ?? "";
        _db.SetLeaveGrant(id, key.Year, Math.Max(0, manual), memo);
        // Queues the reload on the message loop instead of clearing rows inside CellEndEdit while
        // the grid is still finishing the edit.
        BeginInvoke(LoadRows);
    }

    internal int RowCountForTest => _grid.Rows.Count;
    /// <summary>
    /// Raises ValueChanged, so the grid reloads for the new date.
    /// </summary>
    internal void SetAsOfForTest(DateTime d) => _asOf.Value = d;
    /// <summary>
    /// Goes through SelectedIndexChanged, so it also saves the basis setting and reloads.
    /// </summary>
    internal void SetFiscalForTest(bool fiscal) => _basis.SelectedIndex = fiscal ? 1 : 0;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal bool NoticeVisibleForTest => _notice.Visible;
}
