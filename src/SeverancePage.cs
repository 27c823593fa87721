/*
 * Severance calculator page: the user picks an employee and a retire date, and Calculate turns the
 * payroll data into a SeveranceCalc result shown as text lines plus a one-line total. Choosing an
 * employee first runs Restore, which refills the retire date and leave pay saved by an earlier
 * Record, and then recalculates; changing any other input also recalculates. Record recalculates,
 * asks before adding a second 퇴직금 item for the same employee, saves a PayItem dated today and
 * writes a JSON setting under SeveranceKey that Restore reads back. _emps and the combo items are
 * filled together by FillWho and share indexes.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 퇴직금 계산 — 직원과 퇴직일(마지막 근무일 다음 날)을 고르면 급여대장의 퇴직 전 3개월 임금·지난 1년 상여금으로 1일 평균임금을
/// 구하고 퇴직금·퇴직소득세를 계산한다(<see cref="SeveranceCalc"/>). [지급 기록]하면 '퇴직금' 추가 지급으로 남아 원천세·지급명세서
/// 자료에 들어간다.
/// </summary>
internal sealed class SeverancePage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly ComboBox _who = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
    private readonly DateTimePicker _retire = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 110 };
    private readonly TextBox _leavePay = new() { Width = 100, TextAlign = HorizontalAlignment.Right, PlaceholderText = "0" };
    private readonly NumericUpDown _hours = new() { Minimum = 0, Maximum = 12, DecimalPlaces = 1, Value = 8, Width = 55 };
    private readonly CheckBox _ordinary = new() { Text = "통상임금과 비교", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 0, 0) };
    private readonly TextBox _lines = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Font = new Font("맑은 고딕", 10f) };
    private readonly Label _total = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(0, 6, 0, 6) };
    /// <summary>
    /// Filled together with the _who items so combo index i is employee i; Current depends on that.
    /// </summary>
    private List<Employee> _emps = [];
    /// <summary>
    /// Cleared at the start of each Calculate so a failed calculation leaves no stale result.
    /// </summary>
    private SeveranceCalc.Result? _result;
    /// <summary>
    /// When true, Record writes without asking about an earlier 퇴직금 record and shows no messages.
    /// </summary>
    internal static bool SuppressMessagesForTest;

    /// <summary>
    /// Keeps the current employee selected by id across a reload; if that id is gone the first
    /// employee is chosen.
    /// </summary>
    public void OnActivated() { var keep = Current()?.Id ?? 0; FillWho(keep); }

    public SeverancePage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("💼 퇴직금 계산",
            "퇴직일은 마지막으로 일한 날의 다음 날입니다.\n· 급여관리대장에 저장한 퇴직 전 3개월 임금과 지난 1년 상여금으로 계산합니다.\n· [지급 기록]하면 원천세 신고·지급명세서 자료에 들어갑니다."));
        _leavePay.KeyPress += (_, k) => UiHelpers.FilterDecimal(k);
        _retire.Value = DateTime.Today;
        var calc = UiHelpers.ToolbarPrimaryButton("계산");
        calc.Click += (_, _) => Calculate();
        var record = UiHelpers.ToolbarButton("💾 지급 기록");
        record.Click += (_, _) => Record();
        var copy = UiHelpers.ToolbarButton("📋 내역 복사");
        copy.Click += (_, _) => { if (_lines.Text.Length > 0) UiHelpers.CopyText(copy, _lines.Text); };
        // Restore runs before Calculate so the restored retire date and leave pay feed the new
        // result.
        _who.SelectedIndexChanged += (_, _) => { Restore(); Calculate(); };
        _retire.ValueChanged += (_, _) => Calculate();
        _ordinary.CheckedChanged += (_, _) => Calculate();
        _hours.ValueChanged += (_, _) => Calculate();
        // Leave pay recalculates on leaving the box rather than on each keystroke.
        _leavePay.Leave += (_, _) => Calculate();
        Label L(string t) => new StandardIconLabel { Text = t, AutoSize = true, Padding = new Padding(8, 5, 4, 0) };
        bar.Controls.AddRange([L("직원:"), _who, L("퇴직일:"), _retire, L("작년 미사용 연차수당:"), _leavePay, L("하루 소정근로시간:"), _hours, _ordinary, calc, record, copy]);
        main.Controls.Add(bar, 0, 0);
        main.Controls.Add(_total, 0, 1);
        main.Controls.Add(_lines, 0, 2);
        FillWho(0);
    }

    private void FillWho(long keep)
    {
        // The list includes employees who have left, marked with (퇴사), since severance is usually
        // computed for them.
        _emps = _db.GetEmployees(true);
        _who.Items.Clear();
        foreach (var e in _emps) _who.Items.Add(e.Name + (e.IsActive ? "" : " (퇴사)"));
        var i = _emps.FindIndex(e => e.Id == keep);
        // An id not found gives -1, turned into 0, so the first employee is selected; an empty
        // list shows the registration hint instead.
        if (_who.Items.Count > 0) _who.SelectedIndex = Math.Max(0, i);
        else { _lines.Text = "사원관리대장에 직원을 먼저 등록하세요."; _total.Text = ""; }
    }

    /// <summary>
    /// For example, id 42 gives "hr.severance.42"; the invariant culture keeps the key free of
    /// culture-specific digits.
    /// </summary>
    internal static string SeveranceKey(long id) => "hr.severance." + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Grouping commas are removed before parsing, so "1,200,000" gives 1200000; blank or
    /// unparsable text gives 0.
    /// </summary>
    private decimal LeavePay() => decimal.TryParse(_leavePay.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var lp) ? lp : 0;

    /// <summary>직원을 고르면 전에 기록한 퇴직일·연차수당을 다시 채운다.</summary>
    private void Restore()
    {
        if (Current() is not { } e) return;
        try
        {
            // A missing setting falls back to "{}", which restores nothing; malformed JSON is
            // caught below and also leaves the inputs as they are.
            using var doc = System.Text.Json.JsonDocument.Parse(_db.GetSetting(SeveranceKey(e.Id), "{}"));
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            if (root.TryGetProperty("Retire", out var r) && r.ValueKind == System.Text.Json.JsonValueKind.String && LeaveCalc.TryParseDate(r.GetString(), out var rd)) _retire.Value = rd;
            // A saved 0 clears the box so its "0" placeholder shows instead of a typed zero.
            if (root.TryGetProperty("LeavePay", out var l) && l.TryGetDecimal(out var lv)) _leavePay.Text = lv > 0 ? lv.ToString("#,0", CultureInfo.InvariantCulture) : "";
        }
        catch (System.Text.Json.JsonException) { }
    }

    private Employee? Current() => _who.SelectedIndex >= 0 && _who.SelectedIndex < _emps.Count ? _emps[_who.SelectedIndex] : null;

    internal SeveranceCalc.Result? Calculate()
    {
        _result = null;
        if (Current() is not { } e) return null;
        // The hire date is required; without it no result is produced and the total line is
        // cleared.
        if (!LeaveCalc.TryParseDate(e.HireDate, out var hire))
        {
            _lines.Text = $"{e.Name} 님의 입사일이 사원관리대장에 없습니다. 입사일을 넣어야 퇴직금을 계산할 수 있습니다.";
            _total.Text = "";
            return null;
        }
        var retire = _retire.Value.Date;
        // An equal date is rejected too, since the retire date is the day after the last working
        // day.
        if (retire <= hire) { _lines.Text = "퇴직일이 입사일보다 뒤여야 합니다."; _total.Text = ""; return null; }
        decimal leavePay = LeavePay();
        var birth = EmployeeRrn.BirthDate(e.RrnMasked);
        // The ordinary daily wage is passed as 0 when the comparison box is unchecked.
        var input = new SeveranceCalc.Input(hire, retire, SeveranceCalc.Months(_db, e.Id, retire), SeveranceCalc.BonusYear(_db, e.Id, retire), leavePay,
            _ordinary.Checked ? SeveranceCalc.OrdinaryDaily(e, _hours.Value) : 0, birth);
        _result = SeveranceCalc.Compute(input);
        _lines.Text = string.Join(Environment.NewLine, _result.Lines);
        _total.Text = _result.Eligible
            ? $"  퇴직금 {UiHelpers.Money(_result.Severance)}원 · 퇴직소득세 {UiHelpers.Money(_result.Tax.IncomeTax)}원 · 지방소득세 {UiHelpers.Money(_result.Tax.LocalTax)}원 → 실지급 {UiHelpers.Money(_result.Net)}원"
            : "  1년이 안 되어 퇴직금이 없습니다.";
        // Ineligible results show the under-one-year message in muted colour while the calculation
        // lines still appear.
        _total.ForeColor = _result.Eligible ? UiTheme.TextStrong : UiTheme.TextMuted;
        return _result;
    }

    /// <summary>계산한 퇴직금을 '퇴직금' 추가 지급으로 남긴다 — 메모에 퇴직일과 원천징수한 세금을 적어 원천세 자료가 읽게 한다.</summary>
    internal long Record()
    {
        // Record calls Calculate again so the saved amount always matches the current inputs; a
        // result with zero severance is refused.
        if (Current() is not { } e || Calculate() is not { Severance: > 0 } r) { if (!SuppressMessagesForTest) MessageBox.Show(this, "기록할 퇴직금이 없습니다.", "퇴직금"); return 0; }
        var retire = _retire.Value.Date;
        // Looks in both this year's and the retire year's pay items, so a record made at a year
        // boundary is still found.
        var existing = _db.GetPayItemsByYear(DateTime.Today.Year).Concat(_db.GetPayItemsByYear(retire.Year))
            .FirstOrDefault(i => i.EmployeeId == e.Id && i.Kind == "퇴직금");
        if (existing != null && !SuppressMessagesForTest && MessageBox.Show(this, $"{e.Name} 님 퇴직금 기록({existing.PayDate}, {UiHelpers.Money(existing.Amount)}원)이 이미 있습니다. 하나 더 기록할까요?",
                "퇴직금", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // Invariant formatting fixes the memo layout, e.g. "퇴직일 2024-03-01 · 퇴직소득세 1,234,000 · …",
        // regardless of the PC's culture.
        var memo = string.Create(CultureInfo.InvariantCulture,
            $"퇴직일 {retire:yyyy-MM-dd} · 퇴직소득세 {r.Tax.IncomeTax:#,0} · 지방소득세 {r.Tax.LocalTax:#,0} · 실지급 {r.Net:#,0}");
        // The pay date is today, not the retire date; the retire date travels in the memo and the
        // setting below.
        var id = _db.SavePayItem(new PayItem(0, e.Id, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), "퇴직금", r.Severance, false, memo));
        // The 4-insurance loss list reads the retire date back from this record.
        _db.SaveSetting(SeveranceKey(e.Id), System.Text.Json.JsonSerializer.Serialize(new
        {
            Retire = retire.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), LeavePay = LeavePay(), Hours = _hours.Value,
            r.Severance, r.Tax.IncomeTax, r.Tax.LocalTax, Paid = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }));
        // Logged after both writes succeed, with the employee name and amount.
        _db.LogActivity("인사", "퇴직금 기록", $"{e.Name} {UiHelpers.Money(r.Severance)}원");
        if (!SuppressMessagesForTest) MessageBox.Show(this, $"{e.Name} 님 퇴직금 {UiHelpers.Money(r.Severance)}원을 오늘 지급으로 기록했습니다.\n원천세 신고 자료·지급명세서 자료에 들어갑니다.", "퇴직금");
        return id;
    }

    /// <summary>
    /// Selecting by id through FillWho also runs Restore and Calculate before the retire date is
    /// overridden.
    /// </summary>
    internal void SetForTest(long employeeId, DateTime retire) { FillWho(employeeId); _retire.Value = retire; }
    internal string LinesForTest => _lines.Text;
}
