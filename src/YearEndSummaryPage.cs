/*
 * Builds a year-end tax settlement screen with three tabs for the chosen tax year: a ledger
 * summary of pay and deductions, a per-employee checklist of settlement steps, and a form that
 * compares numbers typed from a withholding receipt against the ledger. Changing the year runs
 * LoadAll, which rebuilds the schedule text, the summary rows, the checklist and the receipt
 * employee list in that order. The shared _loading flag is raised while code fills combos or
 * grids, so selection and cell-change events skip their reload or save work. Checklist ticks,
 * memos and receipt numbers are written to AppDb as soon as they change.
 */
using System.Diagnostics;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 연말정산 도우미. 1년 치 장부를 직원별로 모아 「누계표」를 보여주고, 챙길 것(공제신고서·간소화 PDF·원천징수영수증)을
/// 「체크리스트」에서 확인합니다. 회계사무실·홈택스가 최종 신고를 하지만, 담당자가 장부에서 숫자를 바로 뽑아 쓸 수 있게 합니다.
/// </summary>
internal sealed class YearEndSummaryPage : UserControl
{
    /// <summary>
    /// Constant key string for this page; nothing else in this class reads it.
    /// </summary>
    internal const string PageKey = "payroll_yearend";

    /// <summary>추정(공제를 손으로 고친 달을 그 달 공제율로 나눈 값) 셀의 회색</summary>
    private static readonly Color EstimateFore = Color.FromArgb(107, 114, 128);
    /// <summary>
    /// Background for a checklist Progress cell once every step is ticked; ShowProgress sets it
    /// back to Color.Empty otherwise.
    /// </summary>
    private static readonly Color DoneBack = Color.FromArgb(220, 252, 231);

    private readonly AppDb _db;
    private readonly ComboBox _year = new() { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _who = new() { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The checkbox state is read from and written to the "payroll.yearend.alert" setting in the
    /// constructor; this class only stores the flag.
    /// </summary>
    private readonly CheckBox _alert = new()
    {
        Text = "대시보드에 일정 알림(12월~3월 10일)", AutoSize = true, Margin = new Padding(16, 8, 0, 0)
    };
    /// <summary>
    /// Never made visible; its Text holds the full schedule that LoadSchedule builds and passes to
    /// _scheduleShort.
    /// </summary>
    private readonly Label _schedule = new StandardIconLabel
    {
        AutoSize = true, BackColor = Color.FromArgb(239, 246, 255), ForeColor = Color.FromArgb(30, 58, 138),
        Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 8),
        Font = new Font("맑은 고딕", 9f, FontStyle.Bold)
    };
    private readonly HrCompactNote _scheduleShort = new("연말정산 일정", Color.FromArgb(30, 58, 138));
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Summary grid whose columns are made by AddCol. In all-employee view it shows one row per
    /// employee; with one employee picked it shows one row per month. A bold 합계 row is appended
    /// whenever there are rows.
    /// </summary>
    private readonly DataGridView _grid = UiHelpers.Grid("PayrollYearEnd");
    private readonly DataGridView _checks = UiHelpers.Grid("YearEndChecklist");
    private readonly Label _status = new StandardIconLabel
    {
        Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont,
        ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 5, 0, 0)
    };
    /// <summary>
    /// Footer of the checklist tab, filled by UpdateCheckStatus with counts of gathered and
    /// finished employees.
    /// </summary>
    private readonly Label _checkStatus = new StandardIconLabel
    {
        Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont,
        ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 5, 0, 0)
    };
    /// <summary>
    /// Employees ordered with active ones first, then by name. Index i here matches item i + 1 of
    /// _who, because item 0 is the all-employee entry.
    /// </summary>
    private List<Employee> _emps = new();
    /// <summary>
    /// True while code fills controls. Handlers check it so that filling a combo or assigning a
    /// cell value does not start a reload or a database write.
    /// </summary>
    private bool _loading;
    private readonly ComboBox _rcWho = new() { Width = 260, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DataGridView _rc = UiHelpers.Grid("YearEndReceipt");
    private readonly Label _rcResult = new StandardIconLabel
    {
        Dock = DockStyle.Bottom, Height = 58, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
        Padding = new Padding(6, 6, 0, 0)
    };
    /// <summary>
    /// Parallel to the items of _rcWho: the selected index of _rcWho is an index into this list,
    /// rebuilt by FillReceiptWho.
    /// </summary>
    private List<Employee> _rcTargets = new();
    /// <summary>
    /// Ledger line per employee id for the current year, rebuilt in FillReceiptWho and read by
    /// LoadReceipt for the "Ours" column.
    /// </summary>
    private Dictionary<long, YearEndCalc.Line> _lines = new();

    /// <summary>
    /// Builds the toolbar and the three tabs, wires their events, and then loads data once through
    /// FillWho and LoadAll.
    /// </summary>
    public YearEndSummaryPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        // Row 0 is sized to the toolbar and row 1 takes the remaining height for the tab control.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        // 일정 안내는 경계선 아래로 내려가 숨는 일이 없도록 툴바와 같은 표의 행에 둡니다(양쪽 화면 동일).
        _schedule.Visible = false;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true,
            Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧾 연말정산 누계표 · 체크리스트",
            "누계표: 직원별 1년 급여·비과세·4대보험(근로자 몫)·소득세 합계 — [엑셀]로 회계사무실에 보내고, 받은 원천징수영수증 숫자와 맞춰 보세요. 최종 신고 숫자는 회계사무실·홈택스가 기준입니다.\n공제 항목은 급여관리대장에서 [공제 자동 계산] 뒤 저장한 달은 실제 금액, 공제를 손으로 수정한 달은 그 달 요율로 나눈 추정(회색)입니다. 퇴직금은 총급여에서 빼고 따로 봅니다.\n체크리스트: 직원마다 서류 받기 → 회계사무실 → 원천징수영수증까지 확인. 📎로 서류를 붙이면 그 칸이 저절로 확인됩니다."));
        bar.Controls.Add(new StandardIconLabel { Text = "귀속 연도:", AutoSize = true, Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        // Year to preselect; the combo lists only the current year and the five years before it,
        // so this string is matched against those items.
        int taxYear = YearEndChecklist.TaxYearFor(DateTime.Today);
        for (int y = DateTime.Today.Year - 5; y <= DateTime.Today.Year; y++)
            _year.Items.Add(y.ToString(CultureInfo.InvariantCulture));
        _year.SelectedItem = taxYear.ToString(CultureInfo.InvariantCulture);
        _year.Margin = new Padding(0, 2, 6, 2);
        // Changing the year reloads every tab unless the change comes from code running under
        // _loading.
        _year.SelectedIndexChanged += (_, _) => { if (!_loading) LoadAll(); };
        bar.Controls.Add(_year);
        // Defaults to "1", so the alert is on unless the setting is stored as exactly "0".
        _alert.Checked = db.GetSetting("payroll.yearend.alert", "1") != "0";
        _alert.Margin = new Padding(6, 5, 0, 0);
        _alert.CheckedChanged += (_, _) => _db.SaveSetting("payroll.yearend.alert", _alert.Checked ? "1" : "0");
        bar.Controls.Add(_alert);
        _scheduleShort.Margin = new Padding(12, 5, 0, 0);
        bar.Controls.Add(_scheduleShort);
        layout.Controls.Add(bar, 0, 0);

        var summary = new TabPage("📊 누계표") { BackColor = Color.White, Padding = new Padding(4) };
        var sBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, AutoSize = true,
            Margin = new Padding(0, 0, 0, 2) };
        sBar.Controls.Add(new StandardIconLabel { Text = "보기:", AutoSize = true, Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        _who.Margin = new Padding(0, 2, 6, 2);
        _who.SelectedIndexChanged += (_, _) => { if (!_loading) LoadRows(); };
        sBar.Controls.Add(_who);
        var sx = UiHelpers.ToolbarButton("📊 엑셀");
        new HelpTip().SetToolTip(sx, "회계사무실 전달용 연말정산 누계표 엑셀(CSV)로 내보냅니다.");
        // File name is the year, plus the shown text of the selected employee when a single
        // employee is picked (index above 0).
        sx.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid,
            $"연말정산누계_{_year.SelectedItem}" + (_who.SelectedIndex > 0 ? $"_{_who.SelectedItem}" : ""), false);
        sBar.Controls.Add(sx);
        var sp = UiHelpers.ToolbarButton("🖨 인쇄");
        sp.Click += (_, _) => UiHelpers.PrintGrid(this, _grid, $"{_year.SelectedItem}년 연말정산 누계표",
            Convert.ToString(_who.SelectedItem) ?? "", _db);
        sBar.Controls.Add(sp);
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = true;
        // Name and Hire are left-aligned text; the remaining money and count columns use AddCol's
        // default right alignment.
        AddCol("Name", "직원", 110, left: true);
        AddCol("Hire", "입사일", 88, left: true);
        AddCol("Months", "지급월", 58);
        AddCol("Taxable", "과세 급여(총급여)", 120, bold: true);
        AddCol("NonTax", "비과세", 86);
        AddCol("Pension", "국민연금", 88);
        AddCol("Health", "건강보험", 88);
        AddCol("Ltc", "장기요양", 80);
        AddCol("Employment", "고용보험", 80);
        AddCol("IncomeTax", "소득세", 88);
        AddCol("LocalTax", "지방소득세", 86);
        AddCol("Deduction", "공제 계", 96, bold: true);
        AddCol("Paid", "실제 지급액", 110);
        AddCol("Severance", "퇴직금(별도)", 96);
        AddCol("Note", "비고", 230, left: true);
        _grid.Dock = DockStyle.Fill;
        // Fill control is added before the Bottom and Top controls, because WinForms docks the
        // last added control first; added this way the grid gets the space left between toolbar
        // and status label.
        summary.Controls.Add(_grid);
        summary.Controls.Add(_status);
        summary.Controls.Add(sBar);
        _tabs.TabPages.Add(summary);

        var check = new TabPage("✅ 체크리스트") { BackColor = Color.White, Padding = new Padding(4) };
        var cBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, AutoSize = true,
            Margin = new Padding(0, 0, 0, 2) };
        var cx = UiHelpers.ToolbarButton("📊 엑셀");
        cx.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _checks, $"연말정산체크_{_year.SelectedItem}", false);
        cBar.Controls.Add(cx);
        cBar.Controls.Add(new StandardIconLabel { Text = "칸 클릭 = 확인 날짜 기록 · 📎 서류 첨부 시 자동 확인",
            AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 5, 4, 0) });
        cBar.Controls.Add(UiHelpers.InfoMark("칸을 누르면 확인 날짜가 남고, 📎 서류에 공제신고서·간소화 PDF·원천징수영수증을 붙이면 해당 칸이 자동으로 확인됩니다. 메모 칸은 입력 즉시 저장됩니다."));
        _checks.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _checks.AllowUserToAddRows = false;
        // Hidden column holding the employee id, which OnCheckChanged and OpenDocs read back with
        // Convert.ToInt64.
        _checks.Columns.Add(new DataGridViewTextBoxColumn { Name = "EmpId", Visible = false });
        _checks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "직원", Width = 110, ReadOnly = true });
        _checks.Columns.Add(new DataGridViewTextBoxColumn { Name = "Hire", HeaderText = "입사일", Width = 88, ReadOnly = true });
        // One checkbox column per step, named S1, S2 and so on. OnCheckChanged recovers the step
        // number from the single digit after 'S'. The header prefixes the circled digit at
        // position i of a five-character string.
        for (int i = 0; i < YearEndChecklist.Steps.Length; i++)
            _checks.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "S" + (i + 1),
                HeaderText = $"{"①②③④⑤"[i]} {YearEndChecklist.Steps[i]}",
                Width = 118
            });
        _checks.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Progress", HeaderText = "진행", Width = 60, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter,
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold) }
        });
        _checks.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Docs", HeaderText = "서류", Width = 96, FlatStyle = FlatStyle.Flat
        });
        _checks.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Compare", HeaderText = "영수증 대조", Width = 90, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });
        _checks.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Memo", HeaderText = "메모(부양가족 바뀜 등)",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 160,
            DefaultCellStyle = { BackColor = Color.FromArgb(255, 251, 235) }
        });
        // A checkbox edit stays uncommitted until the cell loses focus. Committing on the dirty
        // event makes CellValueChanged fire on the click itself, so each tick is saved at once.
        _checks.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_checks.IsCurrentCellDirty && _checks.CurrentCell is DataGridViewCheckBoxCell)
                _checks.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Fires for committed checkbox and memo edits; also fires while LoadChecks assigns cell
        // values, which OnCheckChanged ignores through _loading.
        _checks.CellValueChanged += (_, e) => OnCheckChanged(e.RowIndex, e.ColumnIndex);
        _checks.CellContentClick += (_, e) =>
        {
            // Header clicks give negative indices, so only real cells in the Docs button column
            // open the document dialog.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _checks.Columns[e.ColumnIndex].Name == "Docs") OpenDocs(e.RowIndex);
        };
        _checks.Dock = DockStyle.Fill;
        _checkStatus.Height = 26;
        check.Controls.Add(_checks);
        check.Controls.Add(_checkStatus);
        check.Controls.Add(cBar);
        _tabs.TabPages.Add(check);

        // 회계사무실이 돌려준 「원천징수영수증」의 노란 칸에 숫자를 적으면 장부 누계와 바로 대조합니다.
        var receipt = new TabPage("🔎 영수증 대조") { BackColor = Color.White, Padding = new Padding(4) };
        var rBar = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, AutoSize = true,
            Margin = new Padding(0, 0, 0, 2) };
        rBar.Controls.Add(new StandardIconLabel { Text = "직원:", AutoSize = true,
            Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        _rcWho.Margin = new Padding(0, 2, 6, 2);
        _rcWho.SelectedIndexChanged += (_, _) => { if (!_loading) LoadReceipt(); };
        rBar.Controls.Add(_rcWho);
        var rOpen = UiHelpers.ToolbarButton("📎 영수증 파일 보기");
        rOpen.Click += (_, _) => OpenReceiptFile();
        rBar.Controls.Add(rOpen);
        rBar.Controls.Add(new StandardIconLabel { Text = "원천징수영수증 숫자를 노란 칸에 적으면 장부와 바로 비교합니다.",
            AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 5, 0, 0) });
        _rc.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _rc.AllowUserToAddRows = false;
        // Hidden column holding the field key from YearEndCompare.Fields; OnReceiptEdited uses it
        // to save, and the test helpers use it to find rows.
        _rc.Columns.Add(new DataGridViewTextBoxColumn { Name = "Key", Visible = false });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Item", HeaderText = "항목", Width = 190, ReadOnly = true,
            DefaultCellStyle = { Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold) }
        });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Where", HeaderText = "영수증 검색 위치", Width = 250, ReadOnly = true,
            DefaultCellStyle = { ForeColor = UiTheme.TextMuted }
        });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Ours", HeaderText = "바로장부 누계", Width = 130, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        // Only editable column of this grid; its yellow background marks where receipt numbers are
        // typed.
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Receipt", HeaderText = "✏ 원천징수영수증", Width = 130,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight,
                BackColor = Color.FromArgb(254, 249, 195), Font = new Font("맑은 고딕", 10f, FontStyle.Bold) }
        });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Diff", HeaderText = "차이(영수증 − 장부)", Width = 130, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight }
        });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Result", HeaderText = "판정", Width = 70, ReadOnly = true,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter }
        });
        _rc.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Hint", HeaderText = "다르면 살펴볼 것",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 200, ReadOnly = true,
            DefaultCellStyle = { ForeColor = UiTheme.TextMuted }
        });
        // Saving happens when editing ends, not per keystroke; OnReceiptEdited parses the whole
        // cell text.
        _rc.CellEndEdit += (_, e) => OnReceiptEdited(e.RowIndex);
        _rc.Dock = DockStyle.Fill;
        _status.Height = 26;
        receipt.Controls.Add(_rc);
        receipt.Controls.Add(_rcResult);
        receipt.Controls.Add(rBar);
        _tabs.TabPages.Add(receipt);
        layout.Controls.Add(_tabs, 0, 1);

        // 1~3월·12월은 정산 시기이므로 체크리스트를 먼저 보여 줍니다.
        if (DateTime.Today.Month is >= 1 and <= 3 || DateTime.Today.Month == 12) _tabs.SelectedIndex = 1;

        // FillWho must run first, because LoadRows, LoadChecks and FillReceiptWho all read _emps.
        FillWho();
        LoadAll();
    }

    /// <summary>
    /// Reads the selected year string with the invariant culture, matching how the items were
    /// written.
    /// </summary>
    private int Year => int.Parse((string)_year.SelectedItem!, CultureInfo.InvariantCulture);

    /// <summary>귀속 연도를 바꿀 때 화면을 전부 다시 읽습니다.</summary>
    private void LoadAll()
    {
        // Order matters at the end: FillReceiptWho rebuilds _lines before calling LoadReceipt,
        // which reads it.
        LoadSchedule();
        LoadRows();
        LoadChecks();
        FillReceiptWho();
    }

    // ───────── 영수증 대조(회계사무실이 돌려준 원천징수영수증의 숫자를 장부와 대조) ─────────

    /// <summary>직원 목록을 채우고, 고르던 직원을 그대로 다시 고릅니다.</summary>
    private void FillReceiptWho(long keep = 0)
    {
        // Selection changes made here must not trigger LoadReceipt through the event; it is called
        // once explicitly after the finally block.
        _loading = true;
        try
        {
            var emps = _emps.ToDictionary(e => e.Id);
            _lines = YearEndCalc.ByEmployee(_db, Year, emps).ToDictionary(l => l.EmployeeId);
            var receipts = _db.GetYearEndReceipts(Year);
            // With keep == 0 the current selection is kept, so its id is captured before
            // _rcTargets is replaced. Passing an id, as OnReceiptEdited does, keeps that employee
            // instead.
            if (keep == 0 && _rcWho.SelectedIndex >= 0 && _rcWho.SelectedIndex < _rcTargets.Count)
                keep = _rcTargets[_rcWho.SelectedIndex].Id;
            _rcTargets = YearEndChecklist.Targets(_db, Year);
            _rcWho.Items.Clear();
            foreach (var e in _rcTargets)
            {
                string st = YearEndCompare.StatusText(receipts.GetValueOrDefault(e.Id),
                    _lines.GetValueOrDefault(e.Id));
                // Each item shows the name plus the comparison status text; an empty status
                // becomes "— 입력 전" (nothing typed yet).
                _rcWho.Items.Add(e.Name + (st.Length == 0 ? " — 입력 전" : " — " + st));
            }
            int keepAt = _rcTargets.FindIndex(e => e.Id == keep);
            // If the kept id is no longer a target, FindIndex gives -1 and Math.Max selects the
            // first employee instead.
            if (_rcWho.Items.Count > 0) _rcWho.SelectedIndex = Math.Max(0, keepAt);
        }
        finally { _loading = false; }
        LoadReceipt();
    }

    /// <summary>
    /// Null when nothing is selected or the index is outside _rcTargets, for example when there are
    /// no target employees.
    /// </summary>
    private Employee? ReceiptEmployee =>
        _rcWho.SelectedIndex >= 0 && _rcWho.SelectedIndex < _rcTargets.Count
            ? _rcTargets[_rcWho.SelectedIndex] : null;

    /// <summary>
    /// Rebuilds one row per comparison field for the selected employee, marks matching and
    /// differing rows, and writes a two-line verdict to _rcResult.
    /// </summary>
    private void LoadReceipt()
    {
        _rc.Rows.Clear();
        var emp = ReceiptEmployee;
        if (emp == null)
        {
            _rcResult.Text = $"  {Year}년 연말정산 대상 직원이 없습니다";
            _rcResult.ForeColor = UiTheme.TextMuted;
            return;
        }
        var line = _lines.GetValueOrDefault(emp.Id);
        // Reads stored receipt values freshly from the database, not from a cache, so a value
        // saved by OnReceiptEdited shows on reload.
        var rec = _db.GetYearEndReceipts(Year).GetValueOrDefault(emp.Id);

        _loading = true;
        try
        {
            foreach (var f in YearEndCompare.Fields)
            {
                int n = _rc.Rows.Add(f.Key, f.Label, f.Where, "", "", "", "", "");
                var row = _rc.Rows[n];
                // A field counts as entered only if its key is stored; a stored 0 still compares,
                // while a missing key leaves the cell blank and skips the diff.
                bool hasRec = rec != null && rec.ContainsKey(f.Key);
                decimal rv = hasRec ? rec![f.Key] : 0;
                row.Cells["Receipt"].Value = hasRec ? UiHelpers.Money(rv) : ""; // 비어 있으면 비워 둠(미입력 구분)

                // Fields with Compare false are input-only: there is no ledger value, diff or
                // verdict, and their yellow input cell is recoloured after the row's grey
                // background is set.
                if (!f.Compare)
                {
                    row.Cells["Ours"].Value = "—";
                    row.DefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
                    row.Cells["Receipt"].Style.BackColor = Color.FromArgb(254, 249, 195); // 입력 칸은 노란색 유지
                    row.Cells["Hint"].Value = "2월 급여 정산 계산에 씀(결정세액 − 기납부세액)";
                    continue;
                }
                decimal ours = line == null ? 0 : YearEndCompare.Ours(f.Key, line);
                row.Cells["Ours"].Value = UiHelpers.Money(ours)
                        + (line is { Estimated: > 0 } && f.Key is not ("total" or "nontax") ? " (추정 포함)" : "");
                if (!hasRec) continue;

                // Receipt minus ledger. For example, 1,200,000 typed against 1,150,000 in the
                // ledger gives "+" and the formatted 50,000. A negative diff uses the U+2212 minus
                // sign, which OnReceiptEdited maps back to '-' when parsing.
                decimal diff = rv - ours;
                row.Cells["Diff"].Value = diff == 0 ? "0" : (diff > 0 ? "+" : "−") + UiHelpers.Money(Math.Abs(diff));
                row.Cells["Result"].Value = diff == 0 ? "✔ 같음" : "⚠ 차이";
                row.Cells["Result"].Style.ForeColor = diff == 0 ? UiTheme.Success : Color.FromArgb(180, 35, 24);
                row.Cells["Diff"].Style.ForeColor = diff == 0 ? UiTheme.TextMuted : Color.FromArgb(180, 35, 24);
                if (diff != 0) row.Cells["Hint"].Value = f.Hint; // 차이 난 칸만 점검 힌트를 보여 줍니다
            }
        }
        finally { _loading = false; }

        // compared counts entered comparable fields and diffs counts those that differ. For
        // example, with 6 comparable fields, 4 entered and 0 different, the message reads "✔ 적은
        // 4항목 …" followed by "(나머지 2항목은 아직)".
        var (compared, diffs) = YearEndCompare.Status(rec, line);
        int total = YearEndCompare.Fields.Count(f => f.Compare);
        string pad = compared == 0 ? "영수증 숫자를 노란 칸에 적으면 비교합니다"
            : diffs == 0 ? $"✔ 적은 {compared}항목 모두 장부와 같습니다" + (compared < total ? $" (나머지 {total - compared}항목은 아직)" : "")
            : $"⚠ {diffs}항목이 장부와 다릅니다 — '다르면 살펴볼 것'을 보고 회계사무실과 확인하세요";
        // 결정세액을 적으면 2월에 환급(+)·추가 징수(−) 금액을 함께 보여 줍니다.
        var settle = YearEndCompare.Settlement(rec, line);
        // The second line shows the settlement text only when Settlement returns a value;
        // otherwise it prompts for the determined tax amount.
        _rcResult.Text = $"  {emp.Name}: {pad}" + (settle is { } eff ? $"\n  {YearEndCompare.SettlementText(eff)}" : "\n  결정세액을 적으면 2월 급여 때 환급·추가 징수할 금액을 계산합니다");
        _rcResult.ForeColor = compared == 0 ? UiTheme.TextMuted : diffs == 0 ? UiTheme.Success : Color.FromArgb(180, 35, 24);
    }

    /// <summary>원천징수영수증 숫자를 적으면 저장하고 대조합니다(비우면 다시 미입력).</summary>
    private void OnReceiptEdited(int rowIndex)
    {
        // Ignores edits raised while LoadReceipt fills the grid, and header-row indices.
        if (_loading || rowIndex < 0) return;
        var emp = ReceiptEmployee;
        if (emp == null) return;
        var row = _rc.Rows[rowIndex];
        string key = Convert.ToString(row.Cells["Key"].Value) ?? "";
        // Strips thousands commas, the 원 suffix and spaces, and turns U+2212 into ASCII '-'. For
        // example, "1,234,500원" becomes "1234500" and "−50,000" becomes "-50000".
        string raw = (Convert.ToString(row.Cells["Receipt"].Value) ?? "").Replace(",", "").Replace("원", "")
            .Replace(" ", "").Replace("−", "-").Trim();
        // Empty text gives null, which clears the stored value so the field counts as not entered
        // again.
        decimal? v = raw.Length == 0 ? null
            : decimal.TryParse(raw, NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null;
        if (raw.Length > 0 && v == null) // 숫자가 아님 → 되돌림
        {
            // A non-numeric entry is not saved; the grid is rebuilt from stored values. It is
            // posted with BeginInvoke so the grid finishes its end-edit handling before its rows
            // are cleared.
            if (IsHandleCreated) BeginInvoke(new Action(LoadReceipt));
            else LoadReceipt();
            return;
        }
        _db.SetYearEndReceiptValue(Year, emp.Id, key, v);
        // 영수증 숫자를 적으면 4번(영수증 대조) 확인이 저절로 기록됩니다.
        if (v != null && !(_db.GetYearEndChecks(Year).GetValueOrDefault(emp.Id)?.Has(4) ?? false))
            _db.SetYearEndStep(Year, emp.Id, 4, true);
        // Refreshes the dropdown status text while keeping the same employee, then the checklist's
        // Compare and step cells. It is deferred like the revert above when the control has a
        // handle.
        Action reload = () => { FillReceiptWho(emp.Id); LoadChecks(); };
        if (IsHandleCreated) BeginInvoke(reload);
        else reload();
    }

    private void OpenReceiptFile()
    {
        var emp = ReceiptEmployee;
        if (emp == null) return;
        // Takes the first document of this type for the employee; its file name is resolved under
        // ContractArchivePage.DocDir.
        var doc = _db.GetHrDocuments(emp.Id).FirstOrDefault(d => d.DocType == "원천징수영수증");
        string path = doc == null ? "" : Path.Combine(ContractArchivePage.DocDir, doc.FileName);
        // 서류가 이미 있으면 바로 열고, 없으면 서류 등록창으로 받습니다.
        if (doc != null && File.Exists(path)) { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return; }
        using var dlg = new EmployeeDocsDialog(_db, emp, "원천징수영수증");
        dlg.ShowDialog(FindForm());
        // After the dialog closes the checklist is reloaded, because LoadChecks runs SyncFromDocs
        // and an attached receipt can tick its step.
        LoadChecks();
    }

    private void LoadSchedule()
    {
        var today = DateTime.Today;
        // The next upcoming schedule entry for the year, or null; it decides the ▶ mark and the
        // D-day text.
        var next = YearEndChecklist.Next(Year, today);
        var pieces = YearEndChecklist.Schedule(Year).Select(e =>
        {
            // Past entries get ✓, the next one gets ▶, and later ones get no mark.
            string mark = e.Date < today ? "✓" : e == next ? "▶" : "";
            // Day count for the next entry: 0 shows 오늘, otherwise D-n. For example, an entry on
            // 2/28 seen on 2/20 shows (D-8).
            return $"{mark}{e.Date.Month}/{e.Date.Day} {e.Title}" + (e == next ? $"({(e.Date - today).Days switch { 0 => "오늘", int d => $"D-{d}" }})" : "");
        });
        _schedule.Text = $"📅 {Year}년 귀속 연말정산 일정 — " + string.Join(" · ", pieces)
            + (next == null ? "" : $"\n    ▶ 다음: {next.Detail}");

        // 툴바에는 짧은 상태 문장을 보여 주고, 전체 일정은 함께 넘겨 둡니다.
        int days = next == null ? 0 : (next.Date - today).Days;
        // The full schedule text and a short status line go to the compact note; the short line
        // says the schedule is over when there is no next entry.
        _scheduleShort.SetText(_schedule.Text,
            next == null ? $"📅 {Year}년 귀속 연말정산 일정 종료" : $"📅 다음 일정: {next.Date.Month}/{next.Date.Day} {next.Title}({(days == 0 ? "오늘" : $"D-{days}")})");
    }

    /// <summary>
    /// Adds a summary grid column. Numbers are right-aligned unless left is set. Sorting is turned
    /// off, so a header click cannot move the appended 합계 row away from the bottom.
    /// </summary>
    private void AddCol(string name, string head, int width, bool left = false, bool bold = false)
    {
        var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = width,
            SortMode = DataGridViewColumnSortMode.NotSortable };
        c.DefaultCellStyle.Alignment = left ? DataGridViewContentAlignment.MiddleLeft
            : DataGridViewContentAlignment.MiddleRight;
        if (bold) c.DefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        _grid.Columns.Add(c);
    }

    /// <summary>
    /// Fills the employee filter with an all-employee entry at index 0, then one entry per employee
    /// in _emps order. Resigned employees get the (퇴사) tag.
    /// </summary>
    private void FillWho()
    {
        _loading = true;
        _emps = _db.GetEmployees(true).OrderBy(e => e.IsActive ? 0 : 1)
            .ThenBy(e => e.Name, StringComparer.CurrentCulture).ToList();
        _who.Items.Clear();
        _who.Items.Add("전 직원 (1년 합계)");
        foreach (var e in _emps) _who.Items.Add(e.Name + (e.IsActive ? "" : " (퇴사)") + " — 달별");
        // Runs while _loading is true, so selecting index 0 here does not trigger LoadRows.
        _who.SelectedIndex = 0;
        _loading = false;
    }

    /// <summary>
    /// Zero is shown as an empty cell so that unused columns stay blank instead of filled with
    /// zeros.
    /// </summary>
    private static string M(decimal v) => v == 0 ? "" : UiHelpers.Money(v);

    /// <summary>
    /// Joins the remarks for one line with " · ": estimated months, a deduction Gap that was not
    /// split into items, and taxable pay with no deduction at all.
    /// </summary>
    private static string Note(YearEndCalc.Line l)
    {
        var notes = new List<string>();
        // Shows a count when more than one month is involved. For example, Months 12 and Estimated
        // 2 gives "추정 2달", while a monthly row with Months 1 and Estimated 1 gives just "추정".
        if (l.Estimated > 0) notes.Add(l.Months > 1 || l.Estimated > 1 ? $"추정 {l.Estimated}달" : "추정");
        if (l.Gap != 0) notes.Add("항목으로 못 나눈 공제 " + UiHelpers.Money(l.Gap));
        if (l.Deduction == 0 && l.Taxable > 0) notes.Add("공제 없음(원천징수 안 함)");
        return string.Join(" · ", notes);
    }

    private void LoadRows()
    {
        _grid.Rows.Clear();
        int year = Year;
        // Any index above 0 means one employee; because item 0 is the all-employee entry,
        // _emps[index − 1] is that employee.
        bool one = _who.SelectedIndex > 0;
        var only = one ? _emps[_who.SelectedIndex - 1] : null;
        // 한 사람을 고르면 그 사람의 달별 내역을 보여 줍니다(회계사무실·본인 확인용).
        _grid.Columns["Name"].HeaderText = one ? "월" : "직원";
        _grid.Columns["Hire"].Visible = !one;
        _grid.Columns["Months"].Visible = !one;
        var emps = _emps.ToDictionary(e => e.Id);
        // In one-employee view the rows come from ByMonth for that id; otherwise ByEmployee gives
        // one line per employee.
        var lines = one ? YearEndCalc.ByMonth(_db, year, only!.Id) : YearEndCalc.ByEmployee(_db, year, emps);
        var total = YearEndCalc.Line.Empty("합계", 0);
        foreach (var l in lines)
        {
            var e = emps.GetValueOrDefault(l.EmployeeId);
            int row = _grid.Rows.Add(l.Label, e?.HireDate ?? "", l.Months == 0 ? "" : $"{l.Months}달",
                M(l.Taxable), M(l.NonTaxable), M(l.Pension), M(l.Health), M(l.Ltc), M(l.Employment),
                M(l.IncomeTax), M(l.LocalTax), M(l.Deduction), M(l.Paid), M(l.Severance), Note(l));
            var r = _grid.Rows[row];
            // Only the six deduction columns are greyed for estimated lines; pay, paid and
            // severance keep the normal colour.
            if (l.Estimated > 0)
                foreach (string c in new[] { "Pension", "Health", "Ltc", "Employment", "IncomeTax", "LocalTax" })
                {
                    r.Cells[c].Style.ForeColor = EstimateFore;
                    r.Cells[c].ToolTipText = "공제를 손으로 수정한 달 — 그 달 요율로 나눈 추정입니다. 정확한 숫자는 회계사무실 자료로 확인하세요.";
                }
            // In all-employee view, names of inactive employees are shown in grey.
            if (!one && e is { IsActive: false }) r.Cells["Name"].Style.ForeColor = Color.Gray;
            // Running total built with Line.Add from an empty 합계 line; its Months and Estimated
            // sums drive the footer row and the status text.
            total = total.Add(l);
        }
        if (lines.Count > 0)
        {
            int row = _grid.Rows.Add("합계", "", total.Months == 0 ? "" : $"{total.Months}달",
                M(total.Taxable), M(total.NonTaxable), M(total.Pension), M(total.Health), M(total.Ltc),
                M(total.Employment), M(total.IncomeTax), M(total.LocalTax), M(total.Deduction),
                M(total.Paid), M(total.Severance), total.Estimated > 0 ? $"추정 {total.Estimated}달 포함" : "");
            _grid.Rows[row].DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            _grid.Rows[row].DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
        }
        string who = one ? only!.Name : $"{lines.Count}명";
        // Total months of 0 means nothing was saved for the year (or the employee), so the status
        // shows how to fill the ledger instead of totals.
        _status.Text = total.Months == 0
            ? $"  {year}년 {(one ? only!.Name + " " : "")}저장한 급여·추가 지급이 없습니다 — 급여관리대장에서 달마다 [저장]하면 여기에 쌓입니다"
            : $"  {year}년 {who} · 총급여 {UiHelpers.Money(total.Taxable)}원 · 4대보험 {UiHelpers.Money(total.Insurance)}원 · 소득세 {UiHelpers.Money(total.IncomeTax)}원 · 지방소득세 {UiHelpers.Money(total.LocalTax)}원"
              + (total.Estimated > 0 ? $" · 추정 {total.Estimated}달(회색)" : "");
    }

    internal int RowCountForTest => _grid.Rows.Count;
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal Color ForeForTest(int row, string col) => _grid.Rows[row].Cells[col].Style.ForeColor;
    internal string StatusForTest => _status.Text;
    internal void SetYearForTest(int year) => _year.SelectedItem = year.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// A name not in the list gives FindIndex -1, which selects index 0, the all-employee view.
    /// </summary>
    internal void SetWhoForTest(string name) => _who.SelectedIndex = 1 + _emps.FindIndex(e => e.Name == name);

    // ───────── 체크리스트(직원×연말정산 단계) ─────────

    /// <summary>직원마다 1줄, 단계마다 체크 상자. 서류 첨부 등으로 이미 된 단계는 잠그지 않고 그대로 둡니다
    /// (자동 확인된 칸도 사람이 고칠 수 있어야 하므로).</summary>
    private void LoadChecks()
    {
        int year = Year;
        // Document-driven ticks are synced into the database before the checks are read, so rows
        // show steps completed by attachments.
        YearEndChecklist.SyncFromDocs(_db, year);
        var checks = _db.GetYearEndChecks(year);
        var receipts = _db.GetYearEndReceipts(year);
        var lines = YearEndCalc.ByEmployee(_db, year, _emps.ToDictionary(e => e.Id)).ToDictionary(l => l.EmployeeId);
        // Counts only the three year-end document types per employee id, for the "📎 서류 n" button
        // label.
        var docCount = _db.GetHrDocuments(0).GroupBy(d => d.EmployeeId)
            .ToDictionary(g => g.Key, g => g.Count(d => d.DocType is "연말정산 공제신고서" or "연말정산 간소화 PDF" or "원천징수영수증"));
        _loading = true;
        try
        {
            // Rows are rebuilt under _loading, so assigning checkbox and memo values does not go
            // back through OnCheckChanged into the database.
            _checks.Rows.Clear();
            foreach (var e in YearEndChecklist.Targets(_db, year))
            {
                var c = checks.GetValueOrDefault(e.Id);
                int row = _checks.Rows.Add();
                var r = _checks.Rows[row];
                r.Cells["EmpId"].Value = e.Id;
                r.Cells["Name"].Value = e.Name + (e.IsActive ? "" : " (퇴사)");
                r.Cells["Hire"].Value = e.HireDate;
                for (int i = 1; i <= YearEndChecklist.Steps.Length; i++)
                {
                    bool done = c != null && c.Has(i);
                    r.Cells["S" + i].Value = done;
                    // The tooltip shows the stored confirmation value for that step, taken from
                    // Done at index i − 1 because steps start at 1.
                    r.Cells["S" + i].ToolTipText = done ? c!.Done[i - 1] + " 확인" : "";
                }
                int dc = docCount.GetValueOrDefault(e.Id);
                r.Cells["Docs"].Value = dc > 0 ? $"📎 서류 {dc}" : "📎 서류";
                string cmp = YearEndCompare.StatusText(receipts.GetValueOrDefault(e.Id), lines.GetValueOrDefault(e.Id));
                r.Cells["Compare"].Value = cmp;
                // Comparison text starting with ⚠ is shown in red; any other text, including
                // empty, uses the success colour.
                r.Cells["Compare"].Style.ForeColor = cmp.StartsWith('⚠') ? Color.FromArgb(180, 35, 24) : UiTheme.Success;
                r.Cells["Memo"].Value = c?.Memo ?? "";
                ShowProgress(r);
            }
        }
        finally { _loading = false; }
        UpdateCheckStatus();
    }

    /// <summary>단계가 모두 확인되면 진행 칸을 초록색으로 바꿔 다음 줄과 구분되게 합니다.</summary>
    private void ShowProgress(DataGridViewRow row)
    {
        // Counts ticked S columns. For example, with five steps and three ticked the cell reads
        // "3/5" in amber; none ticked is muted, and all ticked is green on DoneBack.
        int done = Enumerable.Range(1, YearEndChecklist.Steps.Length)
            .Count(s => row.Cells["S" + s].Value is bool b && b);
        row.Cells["Progress"].Value = $"{done}/{YearEndChecklist.Steps.Length}";
        bool full = done == YearEndChecklist.Steps.Length;
        row.Cells["Progress"].Style.BackColor = full ? DoneBack : Color.Empty;
        row.Cells["Progress"].Style.ForeColor = full ? UiTheme.Success
            : done == 0 ? UiTheme.TextMuted : Color.FromArgb(180, 83, 9);
    }

    private void UpdateCheckStatus()
    {
        var rows = _checks.Rows.Cast<DataGridViewRow>().ToList();
        // Counts as "documents received" only employees with both step 1 and step 2 ticked.
        int gathered = rows.Count(r => r.Cells["S1"].Value is true && r.Cells["S2"].Value is true);
        int complete = rows.Count(r => Enumerable.Range(1, YearEndChecklist.Steps.Length)
            .All(s => r.Cells["S" + s].Value is true));
        _checkStatus.Text = rows.Count == 0
            ? $"  {Year}년 연말정산 대상 직원이 없습니다(그해 급여를 받았거나 재직 중인 직원)"
            : $"  {Year}년 귀속 {rows.Count}명 · 서류 받음 {gathered}명 · 다 끝남 {complete}명"
              + (complete == rows.Count ? " ✔ 모두 완료되었습니다" : "");
        // Tab index 1 is the checklist by insertion order; its caption shows complete/total, for
        // example "✅ 체크리스트 (3/7)".
        _tabs.TabPages[1].Text = rows.Count == 0 ? "✅ 체크리스트" : $"✅ 체크리스트 ({complete}/{rows.Count})";
    }

    private void OnCheckChanged(int rowIndex, int colIndex)
    {
        if (_loading || rowIndex < 0 || colIndex < 0) return;
        var row = _checks.Rows[rowIndex];
        long empId = Convert.ToInt64(row.Cells["EmpId"].Value, CultureInfo.InvariantCulture);
        string col = _checks.Columns[colIndex].Name;
        // Step columns are exactly 'S' plus one digit, so "S3" gives step 3. Other columns are
        // ignored, except Memo.
        if (col.Length == 2 && col[0] == 'S' && char.IsDigit(col[1]))
        {
            int step = col[1] - '0';
            bool done = row.Cells[col].Value is true;
            _db.SetYearEndStep(Year, empId, step, done);
            // The tooltip is set locally to today's date instead of reloading the whole grid after
            // each tick.
            row.Cells[col].ToolTipText = done ? $"{DateTime.Today:yyyy-MM-dd} 확인" : "";
            ShowProgress(row);
            UpdateCheckStatus();
        }
        else if (col == "Memo")
            _db.SetYearEndMemo(Year, empId, Convert.ToString(row.Cells["Memo"].Value) ?? "");
    }

    private void OpenDocs(int rowIndex)
    {
        long empId = Convert.ToInt64(_checks.Rows[rowIndex].Cells["EmpId"].Value, CultureInfo.InvariantCulture);
        // The employee is read fresh from the database; if the id is no longer found, nothing
        // opens.
        var emp = _db.GetEmployees(true).FirstOrDefault(e => e.Id == empId);
        if (emp == null) return;
        // 아직 받지 않은 서류를 서류 대화창의 입력칸에 미리 담아 보여 드립니다.
        var row = _checks.Rows[rowIndex];
        // Suggests the first document step that is not yet ticked. When all are ticked,
        // FirstOrDefault returns a default tuple whose Item2 is null, so the receipt type is
        // suggested.
        string suggested = YearEndChecklist.DocSteps.FirstOrDefault(s => row.Cells["S" + s.Item1].Value is not true).Item2 ?? "원천징수영수증";
        using var d = new EmployeeDocsDialog(_db, emp, suggested);
        d.ShowDialog(FindForm());
        // Reloaded after the dialog so SyncFromDocs can tick steps and update the document count.
        LoadChecks();
    }

    internal void SetCheckForTest(int row, int step, bool done) => _checks.Rows[row].Cells["S" + step].Value = done;
    internal void SetMemoForTest(int row, string memo) => _checks.Rows[row].Cells["Memo"].Value = memo;
    internal int CheckRowsForTest => _checks.Rows.Count;
    internal string CheckCellForTest(int row, string col) => Convert.ToString(_checks.Rows[row].Cells[col].Value) ?? "";
    internal string CheckStatusForTest => _checkStatus.Text;
    internal string ScheduleForTest => _schedule.Text;
    internal string ChecklistTabTextForTest => _tabs.TabPages[1].Text;
    internal bool AlertCheckedForTest => _alert.Checked;

    internal void ReloadForTest() => LoadAll();

    // 영수증 대조 화면 검증용
    internal int ReceiptRowsForTest => _rc.Rows.Count;
    internal string ReceiptCellForTest(string key, string col) =>
        Convert.ToString(_rc.Rows.Cast<DataGridViewRow>().First(r => Equals(r.Cells["Key"].Value, key))
            .Cells[col].Value) ?? "";
    internal string ReceiptResultForTest => _rcResult.Text;
    internal string ReceiptWhoTextForTest => Convert.ToString(_rcWho.SelectedItem) ?? "";
    internal void SelectReceiptEmployeeForTest(string name) =>
        _rcWho.SelectedIndex = _rcTargets.FindIndex(e => e.Name == name);
    /// <summary>직원을 고른 뒤 해당 항목의 칸에 값을 입력합니다(저장·되돌림 경로까지 한 번에 검증).</summary>
    internal void TypeReceiptForTest(string key, string text)
    {
        var row = _rc.Rows.Cast<DataGridViewRow>().First(r => Equals(r.Cells["Key"].Value, key));
        row.Cells["Receipt"].Value = text;
        // Calls the end-edit handler directly, then pumps messages so the reload queued with
        // BeginInvoke runs before the test reads the grid.
        OnReceiptEdited(row.Index);
        Application.DoEvents();
    }
    internal void SelectTabForTest(int index) => _tabs.SelectedIndex = index;
}
