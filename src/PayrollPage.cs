/*
 * Shows and edits one month's payroll: a grid with one row per employee holding base pay,
 * allowances, non-taxable pay, deductions, net pay, extra payments, pay date, save state,
 * attendance notes and a deduction breakdown, and below it a grid of that month's extra payments.
 * LoadRows rebuilds both grids from the database for the chosen year and month, and can re-apply
 * unsaved row edits. Cell edits tag a row "changed", and RecalcRow then recomputes net pay, total
 * paid and the minimum-wage flags. AutoCalc fills deductions from the insurance and tax tables and
 * keeps each breakdown in _detail. SaveAll writes every row, consults _detail to decide which
 * breakdown to store, then reloads.
 */
namespace JalvaTec;

/// <summary>업무자동화 > 급여대장 — 4대보험·간이소득세 공제, 지급일 자동 계산, 최저임금·시급제·공휴일 주의 안내.</summary>
internal sealed class PayrollPage : UserControl
{
    private readonly AppDb _db;
    private readonly ComboBox _year = new() { Width = 90, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _month = new() { Width = 70, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _size = new() { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Main payroll grid. Every method looks up its cells by column name, so the names given in the
    /// constructor are the contract between them.
    /// </summary>
    private readonly DataGridView _grid = UiHelpers.Grid("Payroll");
    /// <summary>
    /// Settings key for the business size. It stores the BizSize enum name, which CurrentSize
    /// parses back.
    /// </summary>
    internal const string SizeKey = "payroll.biz_size";
    /// <summary>
    /// The employee id is appended to this prefix to form one settings key per employee, holding
    /// that employee's deduction-family count.
    /// </summary>
    internal const string FamilyKeyPrefix = "payroll.family.";
    /// <summary>
    /// Deduction breakdown per employee id. A plain reload seeds it from the saved breakdowns,
    /// AutoCalc overwrites entries, and SaveAll stores an entry only when its total matches the
    /// grid's deduction.
    /// </summary>
    private Dictionary<long, PayrollCalc.Deductions> _detail = new();
    private readonly DataGridView _items = UiHelpers.Grid("PayItems");
    private readonly Label _itemsHead = new StandardIconLabel { AutoSize = true, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 8, 10, 0) };
    internal static readonly string[] ExtraKinds =
    [
        "알바비", "상여금", "연장·야간수당", "성과급", "식대(비과세)", "교통비(비과세)", "경조금", "퇴직금", "가불(차감)", "기타"
    ];
    /// <summary>
    /// Background for editable cells. CellFormatting applies it only where a cell has no back
    /// colour of its own, so the red minimum-wage colour on Base wins while it is set.
    /// </summary>
    private static readonly Color EditBack = Color.FromArgb(255, 251, 235);
    /// <summary>
    /// Banner for the month's notice text. In compact screen mode UpdateNotice shortens it to the
    /// first item plus a count.
    /// </summary>
    private readonly Label _notice = new StandardIconLabel
    {
        AutoSize = true, Visible = false, BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14),
        Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 6), Font = new Font("맑은 고딕", 9f, FontStyle.Bold)
    };
    private readonly Label _status = new StandardIconLabel
    {
        Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 4, 0, 0)
    };
    /// <summary>
    /// Holds the info mark that lists every notice item when the banner has been shortened.
    /// </summary>
    private readonly FlowLayoutPanel _noticeMore = new() { AutoSize = true, Visible = false, Margin = new Padding(0, 6, 0, 0), Padding = Padding.Empty };
    /// <summary>
    /// Full notice text, kept even when the banner shows a shortened form.
    /// </summary>
    private string _noticeFull = "";
    /// <summary>
    /// Extra payments for the shown month. LoadRows reloads the list; ShowExtra, AutoCalc,
    /// UpdateStatus and LoadItems read it.
    /// </summary>
    private List<PayItem> _monthItems = [];
    /// <summary>
    /// Id-to-name map that includes inactive employees, so extra-payment rows can still show a
    /// name.
    /// </summary>
    private Dictionary<long, string> _names = [];
    /// <summary>
    /// Number of rows currently flagged below minimum wage. Each LoadRows and RecalcRow pass resets
    /// it and recounts it through MarkMinWage.
    /// </summary>
    private int _minWageWarnings;
    /// <summary>
    /// True while LoadRows is adding rows, so that RecalcRow returns at once instead of recomputing
    /// half-built rows.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Pay-date text from before the current edit. SetPayDate restores it when the new text cannot
    /// be read, and compares against it to decide whether the row changed.
    /// </summary>
    private string _payDateBefore = "";

    /// <summary>
    /// Returns the full notice text only while the banner is visible, and an empty string
    /// otherwise.
    /// </summary>
    internal string NoticeForTest => _notice.Visible ? _noticeFull : "";
    internal string StatusForTest => _status.Text;
    internal int MinWageWarningsForTest => _minWageWarnings;
    /// <summary>
    /// Reads a cell as a string and returns "" when the value is null.
    /// </summary>
    internal string CellForTest(int row, string col) => Convert.ToString(_grid.Rows[row].Cells[col].Value) ?? "";
    internal int RowCountForTest => _grid.Rows.Count;
    internal int ItemRowsForTest => _items.Rows.Count;
    internal string ItemsHeadForTest => _itemsHead.Text;

    /// <summary>
    /// Setting each combo can itself raise SelectedIndexChanged and reload. The explicit LoadRows
    /// makes sure a reload happens even when both values were already selected.
    /// </summary>
    internal void SetMonthForTest(int year, int month)
    {
        _year.SelectedItem = year.ToString();
        _month.SelectedItem = month.ToString();
        LoadRows();
    }

    /// <summary>편집 중인(저장 전) 표를 유지한 채 새로고침 테스트.</summary>
    internal void ReloadKeepingEditsForTest() => LoadRows(keepEdits: true);

    /// <summary>
    /// A cell counts as editable when its ReadOnly is false, whether that comes from the column or
    /// from the grid.
    /// </summary>
    internal bool EditableForTest(int row, string col) => !_grid.Rows[row].Cells[col].ReadOnly;

    /// <summary>
    /// Mirrors the CellEndEdit path for the money and memo columns: it marks the row changed and
    /// recalculates. It does not run SaveFamily or SetPayDate.
    /// </summary>
    internal void EditCellForTest(int row, string col, string value)
    {
        _grid.Rows[row].Cells[col].Value = value;
        MarkChanged(row);
        RecalcRow(row);
    }

    /// <summary>
    /// Mirrors a real pay-date edit: it captures the value before the edit as CellBeginEdit would,
    /// then normalizes. It returns false when the text could not be read and the old value was put
    /// back.
    /// </summary>
    internal bool EditPayDateForTest(int row, string text)
    {
        _payDateBefore = CellForTest(row, "PayDate");
        var ok = SetPayDate(row, text);
        UpdateStatus();
        return ok;
    }

    internal void SetAllPayDatesForTest(DateTime date) => SetAllPayDates(date);

    internal void SaveAllForTest() => SaveAll(showMessage: false);

    /// <summary>
    /// Returns the index of the first row whose Name equals the given text, or -1 when no row
    /// matches.
    /// </summary>
    internal int RowOfForTest(string name) => _grid.Rows.Cast<DataGridViewRow>()
        .FirstOrDefault(r => Equals(r.Cells["Name"].Value, name))?.Index ?? -1;

    /// <summary>
    /// Builds a four-row layout (toolbar, notice line, payroll grid, extra-payment panel), wires
    /// every event, and ends with LoadRows so the current month is shown straight away.
    /// </summary>
    public PayrollPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(6) };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 표 제목줄(설명 포함)
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 안내줄
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 60));   // 급여 표
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 40));    // 추가 지급
        Controls.Add(root);

        var prow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
        prow.Controls.Add(_notice);
        prow.Controls.Add(_noticeMore);

        var tools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        tools.Controls.Add(UiHelpers.ToolbarTitle("💵 급여관리대장",
            "노란 칸(기본급·수당·공제·비고)은 이 달만 바로 고쳐 쓰는 칸입니다 — 달마다 달라도 됩니다. 수정한 뒤 [저장]을 눌러야 이 달 급여가 확정됩니다.\n알바비·상여·연장수당처럼 그때그때 더 준 돈은 아래 [＋ 추가 지급]으로 날짜별로 몇 번이든 입력하세요(적는 즉시 저장). [공제 자동 계산]은 과세 추가 지급까지 더해 4대보험·소득세를 채웁니다."));
        tools.Controls.Add(new StandardIconLabel { Text = "지급 월:", AutoSize = true, Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        // The year list runs from five years back to next year; in 2025, for example, it holds
        // 2020 to 2026. Ym and Month parse these strings, so every item must be a number.
        for (var y = DateTime.Today.Year - 5; y <= DateTime.Today.Year + 1; y++) _year.Items.Add(y.ToString());
        _year.SelectedItem = DateTime.Today.Year.ToString();
        for (var m = 1; m <= 12; m++) _month.Items.Add(m.ToString());
        _month.SelectedItem = DateTime.Today.Month.ToString();
        _year.Margin = _month.Margin = new Padding(0, 2, 2, 2);
        // These handlers are attached after the initial selections, so setting those selections
        // does not start a reload before the grid columns exist.
        _year.SelectedIndexChanged += (_, _) => LoadRows();
        _month.SelectedIndexChanged += (_, _) => LoadRows();
        tools.Controls.Add(_year);
        tools.Controls.Add(new StandardIconLabel { Text = "년", AutoSize = true, Padding = new Padding(2, 5, 4, 0) });
        tools.Controls.Add(_month);
        tools.Controls.Add(new StandardIconLabel { Text = "월", AutoSize = true, Padding = new Padding(2, 5, 8, 0) });
        var save = UiHelpers.ToolbarPrimaryButton("💾 저장");
        save.Click += (_, _) => SaveAll(true);
        tools.Controls.Add(save);
        var extra = UiHelpers.ToolbarButton("＋ 추가 지급");
        // SelectedEmployeeId returns 0 when no payroll row is current, so the dialog then opens
        // with employee 0.
        extra.Click += (_, _) => AddItem(SelectedEmployeeId());
        tools.Controls.Add(extra);
        var calc = UiHelpers.ToolbarButton("🧮 공제 자동 계산");
        calc.Click += (_, _) => AutoCalc(true);
        tools.Controls.Add(calc);
        var dates = UiHelpers.ToolbarButton("📅 지급일 일괄 변경");
        new HelpTip().SetToolTip(dates, "이 달 모든 직원의 지급일을 한 날로 — 한 사람만 다르면 그 줄 지급일 칸을 수정하세요");
        dates.Click += (_, _) => PickAllPayDates();
        tools.Controls.Add(dates);
        var excel = UiHelpers.ToolbarButton("📊 엑셀");
        excel.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, "급여대장_" + Ym());
        tools.Controls.Add(excel);
        var slip = UiHelpers.ToolbarButton("🧾 임금명세서");
        new HelpTip().SetToolTip(slip, "이 달 [저장]한 급여로 직원별 임금명세서(월급내역서)를 만들어 인쇄하거나 6-09 급여·세금 서류함에 넣습니다");
        // Opens the payslip dialog as a modal for this month and the selected employee. The using
        // statement disposes it when it closes.
        slip.Click += (_, _) => { using var f = new PayslipForm(_db, Ym(), SelectedEmployeeId()); f.ShowDialog(this); };
        tools.Controls.Add(slip);
        tools.Controls.Add(new StandardIconLabel { Text = "사업장 규모:", AutoSize = true, Padding = new Padding(10, 5, 4, 0) });
        // The combo is filled in SizeLabels order, and the next line casts the enum straight to an
        // index. The two line up only while SizeLabels lists the sizes in enum order.
        foreach (var (_, txt) in PayrollCalc.SizeLabels) _size.Items.Add(txt);
        _size.SelectedIndex = (int)CurrentSize();
        _size.Margin = new Padding(0, 2, 0, 2);
        _size.SelectedIndexChanged += (_, _) =>
        {
            // Index -1 means nothing is selected, so nothing is saved. The size is written before
            // LoadRows because LoadRows reads it back for the holiday-pay estimate and the notice.
            if (_size.SelectedIndex >= 0)
            {
                _db.SaveSetting(SizeKey, PayrollCalc.SizeLabels[_size.SelectedIndex].Size.ToString());
                LoadRows();
            }
        };
        tools.Controls.Add(_size);

        root.Controls.Add(tools, 0, 0);
        root.Controls.Add(prow, 0, 1);

        // Whole-grid ReadOnly is off so that the columns left without ReadOnly can be edited:
        // Family, Base, Allowance, NonTax, Deduction, PayDate and Memo.
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = false;
        // Hidden column holding the employee id. Every per-row method reads it to find out whose
        // row it is.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EmpId", Visible = false, Frozen = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "직원", Width = 100, ReadOnly = true, Frozen = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Type", HeaderText = "형태", Width = 64, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Family", HeaderText = "공제가족", Width = 70, ToolTipText = "간이세액표의 공제대상가족 수(본인 포함, 1~11)", DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = EditBack } });
        // Read-only column; a double-click opens the insurance dialog through EditInsurance.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ins", HeaderText = "4대보험", Width = 110, ReadOnly = true, ToolTipText = "가입한 보험·국민연금 기준소득월액 — 두 번 누르면 수정합니다(자동 계산이 따름)", DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        // The four hand-edited money columns. Their text is read back through Parse, so a
        // thousands separator and "원" are both tolerated.
        foreach (var (name, header) in new[] { ("Base", "기본급"), ("Allowance", "수당(과세)"), ("NonTax", "비과세 수당"), ("Deduction", "공제") })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = 105, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = EditBack }, ToolTipText = name == "NonTax" ? "자가운전보조금·식대(각 월 20만 원까지) 등 — 실지급에는 더하고 4대보험·소득세 계산에는 안 넣습니다" : "" });
        // Net, Extra and Paid are computed: Net in RecalcRow and LoadRows, Extra and Paid in
        // ShowExtra.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Net", HeaderText = "급여 실지급", Width = 110, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Extra", HeaderText = "추가 지급", Width = 105, ReadOnly = true, ToolTipText = "알바비·상여 등 — 두 번 누르면 이 직원 추가 지급 적기", DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, ForeColor = Color.FromArgb(15, 118, 110) } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Paid", HeaderText = "이 달 총 지급", Width = 120, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold) } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PayDate", HeaderText = "지급일", Width = 96, ToolTipText = "이 달 월급을 준 날 — '25'·'10/25'·'말일'처럼 적어도 됩니다(처음 값은 사원관리대장의 월급날)", DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter, BackColor = EditBack } });
        // State shows "✔" for a saved row, "저장 전" for a row not yet saved and "고침" for an edited
        // row. UpdateStatus treats anything other than "✔" as unsaved.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "State", HeaderText = "저장", Width = 64, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Memo", HeaderText = "비고", Width = 140, DefaultCellStyle = { BackColor = EditBack } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Attend", HeaderText = "근태·휴일(공휴일 반영)", Width = 260, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Detail", HeaderText = "공제 내역(자동 계산)", Width = 280, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 200 });
        GridLayoutKit.Apply(_grid, "Payroll",
            required: new[] { "Type", "Base", "Allowance", "NonTax", "Deduction", "Net", "Extra", "PayDate", "State" },
            widths: new Dictionary<string, int> { ["Attend"] = -1, ["Detail"] = 280 },
            essential: new[] { "Name", "Paid" });
        // 지급일: 편집 전 값을 기억해 두었다가, 읽지 못한 글씨는 편집이 끝날 때 되돌린다.
        _grid.CellBeginEdit += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "PayDate") _payDateBefore = Convert.ToString(_grid.Rows[e.RowIndex].Cells["PayDate"].Value) ?? ""; };
        // A negative row index is the header and is ignored. Family goes to settings at once,
        // without waiting for SaveAll. PayDate is normalized. The money and memo columns tag the
        // row changed. RecalcRow then runs for every column, except while loading.
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].Name == "Family") SaveFamily(e.RowIndex);
            if (_grid.Columns[e.ColumnIndex].Name == "PayDate") SetPayDate(e.RowIndex, Convert.ToString(_grid.Rows[e.RowIndex].Cells["PayDate"].Value));
            if (_grid.Columns[e.ColumnIndex].Name is "Base" or "Allowance" or "NonTax" or "Deduction" or "Memo") MarkChanged(e.RowIndex);
            RecalcRow(e.RowIndex);
        };
        // Reapplies the yellow edit colour only when the cell's own style has no back colour. The
        // red that MarkMinWage puts on Base therefore shows, and yellow returns once MarkMinWage
        // resets it to Color.Empty.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && e.CellStyle is not null
                && _grid.Columns[e.ColumnIndex].Name is "Family" or "NonTax" or "Base" or "Memo" or "Allowance" or "Deduction" or "PayDate"
                && _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor.IsEmpty)
                e.CellStyle.BackColor = EditBack;
        };
        // A double-click on Extra, Paid or Name opens a new extra payment for that row's employee;
        // a double-click on Ins opens the insurance editor.
        _grid.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name is "Extra" or "Paid" or "Name")
                AddItem(Convert.ToInt64(_grid.Rows[e.RowIndex].Cells["EmpId"].Value));
            else if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Ins")
                EditInsurance(e.RowIndex);
        };

        // The extra-payment grid is read-only and selects whole rows, so SelectedItem can rely on
        // the current row's hidden Id.
        _items.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _items.AllowUserToAddRows = false;
        _items.ReadOnly = true;
        _items.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        foreach (var (name, header, width, right) in new[] { ("Date", "지급일", 95, false), ("Name", "받은 사람", 100, false), ("Kind", "항목", 120, false), ("Qty", "시간·일수 × 단가", 150, true), ("Amount", "금액", 110, true), ("Tax", "과세", 60, false), ("Memo", "메모", 200, false) })
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width };
            if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _items.Columns.Add(c);
        }
        _items.Columns["Amount"]!.DefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
        _items.Columns["Memo"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // A double-click edits the current row, because EditItem reads the selection rather than
        // the clicked index.
        _items.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditItem(); };

        // 추가 지급 — 표 밖(아래)의 전표식 표
        var itemPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
        var itemTools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
        _itemsHead.Padding = new Padding(0, 5, 8, 0);
        itemTools.Controls.Add(_itemsHead);
        var iAdd = UiHelpers.ToolbarButton("＋ 추가 지급"); iAdd.Click += (_, _) => AddItem(SelectedEmployeeId());
        var iEdit = UiHelpers.ToolbarButton("✏ 수정"); iEdit.Click += (_, _) => EditItem();
        var iDel = UiHelpers.ToolbarButton("🗑 삭제"); iDel.Click += (_, _) => DeleteItem();
        itemTools.Controls.Add(iAdd); itemTools.Controls.Add(iEdit); itemTools.Controls.Add(iDel);
        // The filling grid is added before the top-docked toolbar. Under WinForms docking the
        // toolbar then claims its strip first and the grid fills the rest; the payroll grid and
        // its bottom status label follow the same order.
        itemPanel.Controls.Add(_items);
        itemPanel.Controls.Add(itemTools);
        var gridPanel = new Panel { Dock = DockStyle.Fill };
        gridPanel.Controls.Add(_grid);
        gridPanel.Controls.Add(_status);
        root.Controls.Add(gridPanel, 0, 2);
        root.Controls.Add(itemPanel, 0, 3);
        LoadRows();
    }

    /// <summary>
    /// Month key in "yyyy-MM" form; year "2025" and month "3" give "2025-03". It keys every
    /// payroll, deduction and extra-payment lookup and save.
    /// </summary>
    private string Ym() => $"{_year.SelectedItem}-{int.Parse((string)_month.SelectedItem!):00}";
    private DateTime Month() => new(int.Parse((string)_year.SelectedItem!), int.Parse((string)_month.SelectedItem!), 1);

    /// <summary>
    /// Falls back to Under150 when the setting is missing or does not parse as a BizSize name.
    /// </summary>
    private PayrollCalc.BizSize CurrentSize() =>
        Enum.TryParse(_db.GetSetting(SizeKey, ""), out PayrollCalc.BizSize s) ? s : PayrollCalc.BizSize.Under150;

    /// <summary>공제 가족 수 — 설정에 직원별로 저장(사원등록대장에 칸을 두지 않고 여기서만 씁니다).</summary>
    private int Family(long empId)
    {
        // Defaults to 1 when the setting is missing, is not a number, or lies outside 1 to 20.
        return int.TryParse(_db.GetSetting(FamilyKeyPrefix + empId, ""), out var v) && v is >= 1 and <= 20 ? v : 1;
    }

    /// <summary>공제 가족 수를 직원별 설정에 저장(1~20으로 보정) — CellEndEdit에서만 호출.</summary>
    private void SaveFamily(int rowIndex)
    {
        // Rows without an employee id are skipped. Input is clamped and written back so the grid
        // shows what was stored: "0" becomes 1, "25" becomes 20 and "abc" becomes 1. The int.Parse
        // below cannot fail, because the cell was just set to a number.
        var row = _grid.Rows[rowIndex];
        if (row.Cells["EmpId"].Value is null) return;
        row.Cells["Family"].Value = (int.TryParse(Convert.ToString(row.Cells["Family"].Value), out var v) ? Math.Clamp(v, 1, 20) : 1).ToString();
        _db.SaveSetting(FamilyKeyPrefix + Convert.ToInt64(row.Cells["EmpId"].Value), int.Parse((string)row.Cells["Family"].Value!).ToString());
    }

    /// <summary>한 줄의 맡긴 4대보험 칸을 고친다(두 번 누르기) — 저장하면 그 줄 표시가 바뀌고, 자동 계산이 요율을 다시 곱합니다.</summary>
    private void EditInsurance(int rowIndex)
    {
        // A null result means the dialog was cancelled. The callback lets the dialog work out the
        // pension base from pay for this month only when it needs it. The saved setting changes
        // only the Ins text; deductions stay as they are until AutoCalc runs again.
        var row = _grid.Rows[rowIndex];
        if (row.Cells["EmpId"].Value is null) return;
        var id = Convert.ToInt64(row.Cells["EmpId"].Value);
        var saved = PayrollEmpInsurance.Load(_db, id);
        var result = PayrollEmpInsuranceDialog.Show(FindForm(), Convert.ToString(row.Cells["Name"].Value) ?? "", saved,
            () => PayrollEmpInsurance.PensionBaseFromPay(_db, id, Month()));
        if (result is null) return;
        PayrollEmpInsurance.Save(_db, id, result);
        row.Cells["Ins"].Value = result.ShortText;
    }

    private long SelectedEmployeeId()
    {
        // Returns 0 when no row is current or the current row has no employee id.
        var v = _grid.CurrentRow?.Cells["EmpId"].Value;
        return v is null ? 0L : Convert.ToInt64(v);
    }

    private void LoadRows(bool keepEdits = false)
    {
        // 저장하지 않은 수정은 추가 지급을 고친 뒤 다시 읽을 때도 유지한다 — 손으로 고친 급여를 잃지 않게.
        Dictionary<long, string[]> kept = [];
        // Captures only rows tagged "changed", as seven strings in a fixed order: Base, Allowance,
        // Deduction, Memo, Detail, PayDate, NonTax. The restore further down reads them back by
        // the same indices.
        if (keepEdits)
            foreach (DataGridViewRow r in _grid.Rows)
                if (r.Cells["EmpId"].Value is { } idV && Equals(r.Tag, "changed"))
                    kept[Convert.ToInt64(idV)] = [Convert.ToString(r.Cells["Base"].Value) ?? "", Convert.ToString(r.Cells["Allowance"].Value) ?? "", Convert.ToString(r.Cells["Deduction"].Value) ?? "", Convert.ToString(r.Cells["Memo"].Value) ?? "", Convert.ToString(r.Cells["Detail"].Value) ?? "", Convert.ToString(r.Cells["PayDate"].Value) ?? "", Convert.ToString(r.Cells["NonTax"].Value) ?? ""];
        _loading = true;
        var month = Month();
        // Previous month's key, so January 2025 gives "2024-12". It is used for the non-taxable
        // carry-over and for attendance.
        var prev = month.AddMonths(-1).ToString("yyyy-MM");
        var under5 = CurrentSize() == PayrollCalc.BizSize.Under5;
        // MinWageFor may return null, and then MarkMinWage flags no row.
        var mw = PayrollTables.MinWageFor(month.Year, out _);
        _minWageWarnings = 0;
        _grid.Rows.Clear();
        // Assumes at most one payroll record per employee and month, since ToDictionary throws on
        // a duplicate employee id.
        var existing = _db.GetPayrolls(Ym()).ToDictionary(p => p.EmployeeId);
        var lastNonTax = _db.GetPayrolls(prev).ToDictionary(p => p.EmployeeId);
        var lastDetail = _db.GetPayrollDeductions(Ym());
        // A plain reload replaces _detail with the saved breakdowns. With keepEdits, breakdowns
        // from an AutoCalc that has not been saved survive.
        if (!keepEdits) _detail = new Dictionary<long, PayrollCalc.Deductions>(lastDetail);
        _monthItems = _db.GetPayItems(Ym());
        var employees = _db.GetEmployees(includeInactive: true);
        _names = employees.ToDictionary(e => e.Id, e => e.Name);
        // Active employees always get a row; inactive ones get a row only if they have a saved
        // record or an extra payment this month.
        foreach (var e in employees.Where(e => e.IsActive || existing.ContainsKey(e.Id) || _monthItems.Any(i => i.EmployeeId == e.Id)))
        {
            var saved = existing.GetValueOrDefault(e.Id);
            // For an unsaved row, only monthly-paid employees are prefilled with their record's
            // base pay; everyone else starts at 0.
            var basePay = saved?.BasePay ?? (e.Monthly ? e.BasePay : 0);
            // 저장한 줄은 저장한 지급일, 저장 안 한 줄은 사원관리대장의 월급날로 정한 기본 지급일
            var payDate = saved?.PayDate
                ?? (PayDates.For(e.PayDay, month) is { } auto ? auto.ToString("yyyy-MM-dd") : "");
            // Non-taxable pay carries over from last month's saved record only for unsaved rows of
            // active employees. Last month's 200,000 appears again, and Net starts at base plus
            // 200,000.
            decimal nonTax = saved is not null || !e.IsActive ? 0 : lastNonTax.GetValueOrDefault(e.Id)?.NonTax ?? 0;
            // The Rows.Add arguments must follow the order of the 17 columns added in the
            // constructor, from EmpId through Detail. Extra, Paid, Attend and Detail start empty
            // and are filled below.
            var idx = saved is not null
                ? _grid.Rows.Add(e.Id, e.Name, ShortType(e), Family(e.Id).ToString(), PayrollEmpInsurance.Load(_db, e.Id).ShortText, Money(saved.BasePay), Money(saved.Allowance),
                    Money(saved.NonTax), Money(saved.Deduction), Money(saved.NetPay), "", "", payDate, "✔", saved.Memo, "", "")
                : _grid.Rows.Add(e.Id, e.Name, ShortType(e), Family(e.Id).ToString(), PayrollEmpInsurance.Load(_db, e.Id).ShortText, Money(basePay), "", Money(nonTax), "", Money(basePay + nonTax), "", "", payDate, "저장 전", "", "", "");
            var row = _grid.Rows[idx];
            if (saved is null)
            {
                row.Cells["State"].Style.ForeColor = UiTheme.TextMuted;
                row.Cells["State"].ToolTipText = "아직 이 달 급여를 저장하지 않았습니다 — 기본급은 사원관리대장의 금액으로 채워 둔 것입니다.";
            }
            // The saved breakdown is shown only when its total equals the saved deduction. A
            // deduction edited by hand after the calculation leaves Detail blank.
            if (saved is not null && lastDetail.TryGetValue(e.Id, out var d0) && d0.Total == saved.Deduction)
            {
                row.Cells["Detail"].Value = d0.Describe();
                row.Cells["Detail"].ToolTipText = d0.Describe();
            }
            // Re-applies the kept edits, recomputes Net from them, and updates basePay so the
            // holiday-pay estimate and the minimum-wage check use the edited base.
            if (kept.TryGetValue(e.Id, out var k))
            {
                row.Cells["Base"].Value = k[0]; row.Cells["Allowance"].Value = k[1]; row.Cells["Deduction"].Value = k[2];
                row.Cells["Memo"].Value = k[3]; row.Cells["Detail"].Value = k[4]; row.Cells["PayDate"].Value = k[5]; row.Cells["NonTax"].Value = k[6];
                row.Tag = "changed"; row.Cells["State"].Value = "고침"; basePay = Parse(row.Cells["Base"]);
                row.Cells["Net"].Value = Money(basePay + Parse(row.Cells["Allowance"]) + Parse(row.Cells["NonTax"]) - Parse(row.Cells["Deduction"]));
            }
            // Attendance for the previous and the current month is combined before Summarize works
            // on the shown year and month.
            var attend = _db.GetAttendance(e.Id, prev).Concat(_db.GetAttendance(e.Id, Ym()));
            var summary = PayrollCalc.Summarize(month.Year, month.Month, attend);
            var extra = summary.Describe();
            // 참고용 안내 — 실제 가산액은 당일 각각의 통상시급으로 계산됩니다(근로기준법 §56)
            if (summary.HolidayWork.Count > 0 && basePay > 0 && e.Monthly)
            {
                // The hourly rate passed in is basePay divided by 209, so 2,090,000 becomes
                // 10,000. It is passed with the count of holiday-work days, 8 hours, and the
                // under-five flag that the text below reports as "no premium".
                var est = PayrollCalc.HolidayWorkPay(basePay / 209m, summary.HolidayWork.Count, 8, under5);
                extra += $" → 휴일근로수당 예상 {UiHelpers.Money(est)}원(하루 8시간, {(under5 ? "5인 미만 가산 없음" : "1.5배")})";
            }
            row.Cells["Attend"].Value = extra;
            row.Cells["Attend"].ToolTipText = extra;
            row.Cells["Type"].ToolTipText = e.PayText;
            // Must run after Net is final, because Paid is built from Net plus this month's extra
            // payments.
            ShowExtra(row);
            // Rows that are not monthly-paid pass 0, which clears any earlier warning on their
            // Base cell.
            MarkMinWage(idx, e.Monthly ? basePay : 0, mw);
        }
        // Cleared before the follow-up refreshes so later edits recalculate normally.
        _loading = false;
        LoadItems();
        UpdateNotice();
        UpdateStatus();
    }

    /// <summary>
    /// "알바(건별)" becomes "알바", an empty type becomes "월급", and any other type is shown unchanged.
    /// </summary>
    private static string ShortType(Employee e) => e.PayType switch { "알바(건별)" => "알바", "" => "월급", var t => t };

    private void MarkChanged(int rowIndex)
    {
        // The "changed" tag is what LoadRows(keepEdits) looks for. "고침" differs from "✔", so
        // UpdateStatus counts the row as unsaved while it has any pay.
        var row = _grid.Rows[rowIndex];
        row.Tag = "changed";
        row.Cells["State"].Value = "고침";
        row.Cells["State"].Style.ForeColor = Color.FromArgb(180, 83, 9);
        row.Cells["State"].ToolTipText = "수정한 값은 [저장]을 눌러야 반영됩니다.";
    }

    private void ShowExtra(DataGridViewRow row)
    {
        // Negative items such as an advance reduce the sum. With Net 2,000,000 and items of
        // 300,000 and -100,000, Extra is 200,000 and Paid is 2,200,000. The [5..] slice drops the
        // first five characters of PayDate, leaving "MM-dd" for a "yyyy-MM-dd" date.
        var empId = Convert.ToInt64(row.Cells["EmpId"].Value);
        var sum = _monthItems.Where(i => i.EmployeeId == empId).Sum(i => i.Amount);
        var cnt = _monthItems.Count(i => i.EmployeeId == empId);
        row.Cells["Extra"].Value = cnt == 0 ? "" : UiHelpers.Money(sum);
        row.Cells["Extra"].ToolTipText = cnt == 0 ? "두 번 누르면 이 직원 추가 지급 입력"
            : string.Join("\n", _monthItems.Where(i => i.EmployeeId == empId).Select(i => $"{i.PayDate[5..]} {i.Kind} {UiHelpers.Money(i.Amount)}"));
        // 이 달 총 지급 = 급여 실지급 + 이 달 추가 지급
        var net = Parse(row.Cells["Net"]);
        row.Cells["Paid"].Value = Money(net + sum);
    }

    private void LoadItems()
    {
        // The quantity text appears only when both quantity and unit price are positive. Negative
        // amounts are shown in the danger colour, and the header gives the count and total, or an
        // empty-state message.
        _items.Rows.Clear();
        foreach (var i in _monthItems)
        {
            var qty = i.Quantity > 0 && i.UnitPrice > 0 ? $"{i.Quantity:#,##0.##} × {UiHelpers.Money(i.UnitPrice)}" : "";
            var r = _items.Rows.Add(i.Id, i.PayDate, _names.GetValueOrDefault(i.EmployeeId, "(삭제된 직원)"), i.Kind, qty,
                UiHelpers.Money(i.Amount), i.Taxable ? "과세" : "비과세", i.Memo);
            if (i.Amount < 0) _items.Rows[r].Cells["Amount"].Style.ForeColor = UiTheme.Danger;
        }
        var m = Month();
        _itemsHead.Text = _monthItems.Count == 0 ? $"➕ {m.Month}월 추가 지급 — 아직 없음(알바비·상여·연장수당·식대 등)"
            : $"➕ {m.Month}월 추가 지급 {_monthItems.Count}건 · {UiHelpers.Money(_monthItems.Sum(i => i.Amount))}원";
    }

    private void AddItem(long empId)
    {
        // Only an OK result reloads. keepEdits keeps unsaved grid changes while the new item
        // totals appear.
        using var dlg = new PayItemDialog(_db, Month(), empId, null);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) LoadRows(keepEdits: true);
    }

    private PayItem? SelectedItem()
    {
        // Finds the item by the hidden Id of the current row; returns null when no row is current.
        var id = _items.CurrentRow?.Cells["Id"].Value;
        return id is null ? null : _monthItems.FirstOrDefault(i => i.Id == Convert.ToInt64(id));
    }

    private void EditItem()
    {
        var item = SelectedItem();
        if (item is null) { MessageBox.Show(this, "아래 추가 지급 목록에서 고칠 행을 선택하세요.", "추가 지급"); return; }
        using var dlg = new PayItemDialog(_db, Month(), item.EmployeeId, item);
        if (dlg.ShowDialog(FindForm()) == DialogResult.OK) LoadRows(keepEdits: true);
    }

    private void DeleteItem()
    {
        // With nothing selected it returns without a message, unlike EditItem. The delete goes to
        // the database after the Yes confirmation, and the reload keeps grid edits.
        var item = SelectedItem();
        if (item is null) return;
        if (MessageBox.Show(this, $"{item.PayDate} {_names.GetValueOrDefault(item.EmployeeId)} {item.Kind} {UiHelpers.Money(item.Amount)}원을 뺄까요?",
                "추가 지급", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _db.DeletePayItem(item.Id);
        LoadRows(keepEdits: true);
    }

    private void MarkMinWage(int idx, decimal basePay, PayrollTables.MinWage? mw)
    {
        // Nothing is checked when there is no minimum-wage table or the base is zero or less. Each
        // warning adds one to _minWageWarnings, so callers reset the counter before a full pass.
        var cell = _grid.Rows[idx].Cells["Base"];
        var warn = mw is null || basePay <= 0 ? null : PayrollCalc.MinWageWarning(basePay, mw);
        cell.Style.BackColor = warn is null ? Color.Empty : Color.FromArgb(254, 226, 226);
        cell.ToolTipText = warn ?? "";
        if (warn is not null) _minWageWarnings++;
    }

    private void UpdateNotice()
    {
        // The notice is split on " · ". In compact mode three items show as "⚠ first 외 2건", and
        // all three go into the info mark. Old marks are removed and disposed on every call so
        // they do not pile up.
        var month = Month();
        var n = PayrollTables.Notice(month.Year, month, CurrentSize());
        _noticeFull = n.Length == 0 ? "" : "⚠ " + n;
        _notice.Text = _noticeFull;
        _notice.Visible = n.Length > 0;
        // 좁은 화면에서는 여러 건 중 첫 건만 보이고, 전부는 옆의 안내 표시에 모은다
        var parts = n.Split(" · ", StringSplitOptions.RemoveEmptyEntries);
        if (ScreenMode.IsCompact && parts.Length > 1)
            _notice.Text = $"⚠ {parts[0]} 외 {parts.Length - 1}건";
        foreach (var c in _noticeMore.Controls.Cast<Control>().ToList())
        {
            _noticeMore.Controls.Remove(c);
            c.Dispose();
        }
        if (ScreenMode.IsCompact && parts.Length > 1)
            _noticeMore.Controls.Add(UiHelpers.InfoMark(string.Join(Environment.NewLine, parts.Select(p => "⚠ " + p))));
        _noticeMore.Visible = ScreenMode.IsCompact && parts.Length > 1;
    }

    // ------------------------------------------------------------ 공제 자동 계산

    /// <summary>급여 표의 전 직원 공제를 자동 계산해 채웁니다 — 과세 추가 지급도 더해 4대보험·소득세 산정에 반영합니다.</summary>
    internal int AutoCalc(bool showMessage)
    {
        // Returns the number of rows filled. With no insurance rates for the year it fills nothing
        // and returns 0.
        var month = Month();
        var ins = PayrollTables.InsuranceFor(month.Year, out _);
        if (ins is null)
        {
            if (showMessage) MessageBox.Show(this, "4대보험 요율을 아직 받지 못했습니다.\n인터넷 연결·라이선스를 확인하거나 공제는 직접 입력하세요.", "공제 자동 계산", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }
        // The tax table may be null. Income tax then stays empty unless the previous-month
        // fallback below applies.
        var tax = PayrollTables.TaxFor(month, out _);
        var filled = 0; var noTax = 0; var fallback = 0;
        var prev = month.AddMonths(-1).ToString("yyyy-MM");
        // 간이세액표가 없는 달은 비교용으로 전달 공제 내역과 과세 급여를 읽어 둔다
        var lastDed = tax is null ? _db.GetPayrollDeductions(prev) : new();
        var lastTaxable = new Dictionary<long, decimal>();
        if (tax is null)
        {
            // Last month's taxable pay is base plus allowance plus positive taxable items, built
            // the same way as basePay below, so the fallback compares like with like.
            foreach (var p in _db.GetPayrolls(prev)) lastTaxable[p.EmployeeId] = p.BasePay + p.Allowance;
            foreach (var it in _db.GetPayItems(prev).Where(i => i.Taxable && i.Amount > 0)) lastTaxable[it.EmployeeId] = lastTaxable.GetValueOrDefault(it.EmployeeId) + it.Amount;
        }
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (r.Cells["EmpId"].Value is null) continue;
            var empId = Convert.ToInt64(r.Cells["EmpId"].Value);
            // 과세되는 추가 지급(양수)만 4대보험·소득세 계산에 더한다
            var otMonth = _monthItems.Where(i => i.EmployeeId == empId && i.Taxable && i.Amount > 0).Sum(i => i.Amount);
            // Example: Base 2,000,000 plus Allowance 100,000 plus a taxable item of 150,000 gives
            // 2,250,000. Non-taxable pay is left out of this figure.
            var basePay = Parse(r.Cells["Base"]) + Parse(r.Cells["Allowance"]) + otMonth;
            // Rows whose taxable pay is zero or less are skipped and keep their current deduction.
            // They are not counted as filled.
            if (basePay <= 0) continue;
            // Falls back to 1 when the Family cell is not a number; no range check is done here.
            var family = int.TryParse(Convert.ToString(r.Cells["Family"].Value), out var f) ? f : 1;
            var emp = PayrollEmpInsurance.Load(_db, empId);
            var d = PayrollCalc.Compute(month, basePay, family, ins, tax, emp);
            // When Compute leaves income tax empty, last month had positive income tax and this
            // month's taxable pay exactly equals last month's, last month's income tax is reused.
            // Local tax then comes from last month, or from Floor10 of 10 percent of that income
            // tax.
            var note = "";
            // 소득세가 비었으면 과세 급여가 전달과 같을 때만 전달 소득세를 그대로 쓴다
            if (d.IncomeTax is null && lastDed.TryGetValue(empId, out var last) && last.IncomeTax is > 0
                && lastTaxable.GetValueOrDefault(empId) == basePay)
            { d = d with { IncomeTax = last.IncomeTax, LocalTax = last.LocalTax ?? PayrollCalc.Floor10(last.IncomeTax.Value * 0.1m) }; note = " (소득세는 전월과 동일)"; fallback++; }
            // Writes the total and the breakdown, then tags the row changed, so nothing is stored
            // until SaveAll.
            r.Cells["Deduction"].Value = Money(d.Total);
            _detail[empId] = d;
            var text = d.Describe() + note + emp.Note + (otMonth > 0 ? $" (과세 추가 지급 {UiHelpers.Money(otMonth)} 포함)" : "");
            r.Cells["Detail"].Value = text;
            r.Cells["Detail"].ToolTipText = text;   // 폭이 좁아 잘려도 전문은 풍선 도움말로 보여 준다
            // Counts rows that still have no income tax after the fallback.
            if (d.IncomeTax is null) noTax++;
            MarkChanged(r.Index);
            RecalcRow(r.Index);
            filled++;
        }
        UpdateNotice();
        UpdateStatus();
        if (showMessage)
        {
            // The message reports the insurance year and either the tax-table date or the missing
            // table. The note about manual income tax appears only when a table exists, because
            // without one every row lacks it.
            var msg = $"{filled}명의 공제를 {ins.Year}년 4대보험 요율"
                + (tax is null ? "로 채웠습니다(간이세액표가 없어 소득세는 빠짐)." : $"·{tax.Effective:yyyy-MM-dd} 간이세액표로 채웠습니다.");
            if (fallback > 0) msg += $"\n{fallback}명은 소득세를 지난달과 같게 넣었습니다(급여가 같아서).";
            if (noTax > 0 && tax is not null) msg += $"\n월급여 1천만 원 이상 {noTax}명은 간이세액표 밖이라 소득세를 직접 더하세요.";
            msg += "\n확인 후 [저장]을 누르세요.";
            MessageBox.Show(this, msg, "공제 자동 계산", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        return filled;
    }

    // ------------------------------------------------------------ 계산·저장

    private void RecalcRow(int rowIndex)
    {
        // Net is Base plus Allowance plus NonTax minus Deduction; 2,000,000 + 100,000 + 200,000 -
        // 180,000 gives 2,120,000. The minimum-wage check then reruns over all rows, not just this
        // one.
        if (_loading) return;
        var row = _grid.Rows[rowIndex];
        var net = Parse(row.Cells["Base"]) + Parse(row.Cells["Allowance"]) + Parse(row.Cells["NonTax"]) - Parse(row.Cells["Deduction"]);
        row.Cells["Net"].Value = Money(net);
        ShowExtra(row);
        var mw = PayrollTables.MinWageFor(Month().Year, out _);
        _minWageWarnings = 0;
        // 월급제만 최저임금을 검토한다
        var monthlyIds = _db.GetEmployees(includeInactive: true).Where(e => e.Monthly).Select(e => e.Id).ToHashSet();
        foreach (DataGridViewRow r in _grid.Rows)
            MarkMinWage(r.Index, monthlyIds.Contains(Convert.ToInt64(r.Cells["EmpId"].Value)) ? Parse(r.Cells["Base"]) : 0, mw);
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // paid counts rows with a nonzero Paid. unsaved counts rows not marked "✔" that have any
        // base, allowance or non-taxable pay, so an unsaved row with all three at zero is not
        // counted.
        decimal total = 0, paidTotal = 0;
        var paid = 0; var unsaved = 0; var noPayDate = 0;
        foreach (DataGridViewRow r in _grid.Rows)
        {
            var paidRow = Parse(r.Cells["Paid"]);
            total += Parse(r.Cells["Net"]);
            if (paidRow != 0) { paidTotal += paidRow; paid++; }
            if (!Equals(r.Cells["State"].Value, "✔")
                && (Parse(r.Cells["Base"]) != 0 || Parse(r.Cells["Allowance"]) != 0 || Parse(r.Cells["NonTax"]) != 0)) unsaved++;
            // 급여는 있는데 지급일이 빈 줄을 센다
            if (Parse(r.Cells["Net"]) != 0 && string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["PayDate"].Value))) noPayDate++;
        }
        // The extra total covers every item this month; LoadRows makes a row for each employee who
        // has one.
        var extraTotal = _monthItems.Sum(i => i.Amount);
        var m = Month();
        _status.Text = $"  {Ym()} 지급 {paid}명 · 총 지급 {UiHelpers.Money(paidTotal)}원(급여 실지급 {UiHelpers.Money(total)}원 + 추가 지급 {UiHelpers.Money(extraTotal)}원)"
            + (unsaved > 0 ? $" · 저장 전 {unsaved}명" : "")
            + (noPayDate > 0 ? $" · 지급일 미정 {noPayDate}명" : "")
            + $" · 소정근로일 {PayrollCalc.WorkDays(m.Year, m.Month)}일(공휴일 제외)"
            + (_minWageWarnings > 0 ? $" · ⚠ 최저임금 확인 {_minWageWarnings}명(빨간 기본급 칸에 마우스)" : "");
    }

    private void SaveAll(bool showMessage)
    {
        // EndEdit commits a cell still being edited, which raises CellEndEdit, before any value is
        // read.
        _grid.EndEdit();
        // Holds the month key from Ym(), not a date. Each row's own pay date is read from its
        // PayDate cell.
        var payDate = Ym();
        foreach (DataGridViewRow r in _grid.Rows)
        {
            // Every row with an employee id is written, untouched and zero rows included. Net is
            // recomputed here rather than read from the Net cell.
            if (r.Cells["EmpId"].Value is null) continue;
            var empId = Convert.ToInt64(r.Cells["EmpId"].Value);
            var basePay = Parse(r.Cells["Base"]);
            var allowance = Parse(r.Cells["Allowance"]);
            var deduction = Parse(r.Cells["Deduction"]);
            var nonTax = Parse(r.Cells["NonTax"]);
            var net = basePay + allowance + nonTax - deduction;   // 비과세 수당도 실지급에는 더한다
            _db.SavePayroll(new PayrollRecord(0, empId, payDate, basePay, allowance, deduction, net, Convert.ToString(r.Cells["PayDate"].Value)?.Trim() ?? "", r.Cells["Memo"].Value?.ToString() ?? "", nonTax));
            // 공제 내역은 표의 공제 합계와 같을 때만 저장한다 — 소득세가 빈 내역에 더한 공제는 소득세·지방소득세로 나눈다
            var detail = _detail.GetValueOrDefault(empId);
            // The adjustment applies only when the grid deduction exceeds the breakdown total and
            // the breakdown has no income or local tax. Total 180,000 against a grid value of
            // 200,000 sends the 20,000 difference to SplitIncomeTax, and a result replaces both
            // taxes so the totals can match.
            if (detail is not null && deduction > detail.Total)   // 공제 자동 계산 뒤 추가 공제가 있는 줄만
                if (detail.IncomeTax is null or 0 && detail.LocalTax is null or 0
                    && PayrollCalc.SplitIncomeTax(deduction - detail.Total) is var split && split.HasValue)
                    detail = detail with { IncomeTax = split.Value.IncomeTax, LocalTax = split.Value.LocalTax };
            // The breakdown is stored only when the deduction is nonzero and equals its total;
            // otherwise null is passed.
            _db.SavePayrollDeduction(empId, payDate, detail is not null && deduction != 0 && detail.Total == deduction ? detail : null);
            // Deduction items are rewritten only where items already exist for this month and
            // employee, and zero amounts are dropped from them.
            if (detail is not null && deduction != 0 && detail.Total == deduction && _db.GetDeductionItems(payDate, empId).Count > 0)
                _db.SaveDeductionItems(payDate, empId, new (string Name, decimal Amount)[] { ("국민연금", detail.Pension), ("건강보험", detail.Health), ("장기요양보험", detail.Ltc), ("고용보험", detail.Employment), ("소득세", detail.IncomeTax ?? 0), ("지방소득세", detail.LocalTax ?? 0) }.Where(x => x.Amount != 0).ToList());
        }
        // A full reload clears every "changed" tag and re-seeds _detail from what was just saved.
        LoadRows();
        if (showMessage) MessageBox.Show(this, payDate + " 급여를 저장했습니다.", "급여 저장");
    }

    private static decimal Parse(DataGridViewCell cell)
        => decimal.TryParse((cell.Value?.ToString() ?? "").Replace(",", "").Replace("원", "").Trim(), out var v) ? v : 0;

    /// <summary>
    /// Zero is shown as an empty cell, which Parse reads back as 0.
    /// </summary>
    private static string Money(decimal v) => v == 0 ? "" : UiHelpers.Money(v);

    /// <summary>지급일 칸 글을 표준 형식으로 정리해 놓고, 읽지 못하면 편집 전 값으로 되돌린다.</summary>
    private bool SetPayDate(int rowIndex, string? text)
    {
        // Normalize reads the text against the shown month. On failure the cell goes back to the
        // value from before the edit and a toast explains the accepted forms. On success the row
        // is tagged changed only if the text differs, and the remembered value moves on for the
        // next edit.
        var cell = _grid.Rows[rowIndex].Cells["PayDate"];
        var d = PayDates.Normalize(text, Month());
        if (d is null)
        {
            cell.Value = _payDateBefore;
            UiHelpers.ShowToast(this, "지급일 '" + text + "'을 날짜로 읽지 못했습니다 — 25 · 10/25 · 2026-10-25 · 말일처럼 입력해 주세요", UiHelpers.PurchaseColor);
            return false;
        }
        cell.Value = d;
        if (d != _payDateBefore) MarkChanged(rowIndex);
        _payDateBefore = d;
        return true;
    }

    /// <summary>이 달 모든 직원의 지급일을 한 날로 — 달력에서 고른다.</summary>
    private void PickAllPayDates()
    {
        // The picker starts at the first non-empty pay date, parsed with the invariant culture.
        // Without one it starts at today when the current month is shown, and otherwise at the
        // last day of the shown month; February 2024 gives 2024-02-29.
        var month = Month();
        var existing = _grid.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["PayDate"].Value) ?? "")
            .FirstOrDefault(s => s.Length > 0);
        var now = DateTime.TryParse(existing, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var ed) ? ed
            : DateTime.Today.Year == month.Year && DateTime.Today.Month == month.Month ? DateTime.Today : month.AddMonths(1).AddDays(-1);
        // The using statement disposes the dialog. Cancel or closing it leaves every pay date as
        // it was.
        using var form = new FitDialogForm { Text = "📅 지급일 일괄 변경", ClientSize = new Size(340, 130), FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont, BackColor = Color.White };
        var picker = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = now, Location = new Point(110, 20), Width = 140 };
        form.Controls.Add(new StandardIconLabel { Text = $"{month.Month}월 지급일:", AutoSize = true, Location = new Point(18, 24) });
        form.Controls.Add(picker);
        var ok = UiHelpers.PrimaryButton("전체 날짜 적용");
        ok.Location = new Point(110, 70); ok.Click += (_, _) => form.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new Point(240, 70); cancel.Click += (_, _) => form.DialogResult = DialogResult.Cancel;
        form.Controls.Add(ok); form.Controls.Add(cancel);
        form.AcceptButton = ok; form.CancelButton = cancel;
        if (form.ShowDialog(FindForm()) != DialogResult.OK) return;
        SetAllPayDates(picker.Value.Date);
    }

    private void SetAllPayDates(DateTime date)
    {
        // Rows already holding this date are skipped so they are not tagged changed; every other
        // row is tagged, even a row with no pay. Amounts do not depend on the pay date, so only
        // the status is refreshed.
        var next = date.ToString("yyyy-MM-dd");
        foreach (DataGridViewRow r in _grid.Rows)
        {
            if (Equals(r.Cells["PayDate"].Value, next)) continue;
            r.Cells["PayDate"].Value = next;
            MarkChanged(r.Index);
        }
        UpdateStatus();
    }
}
