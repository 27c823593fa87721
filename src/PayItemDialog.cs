/*
 * Shows a modal dialog that enters or edits one extra payment for an employee, saves it through
 * AppDb and exposes the stored record in Saved. The constructor builds a two-column layout, fills
 * the person list, loads an existing item's values or defaults, and only then attaches event
 * handlers, so loading does not fire them. The _busy flag is shared: FillPeople sets it while
 * rebuilding the list so the selection handler ignores those changes, and Multiply sets it around
 * its write to the amount box. Quantity times unit price fills the amount, and Save validates the
 * input, makes advance entries negative and writes the record.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>추가 지급(보너스·상여·성과급·퇴직금·알바비(건별 시간·금액)·식대·차량유지비·경조금·환급·가불) — 항목은 골라 넣거나 직접 적습니다. 시간(또는 일수, 선택)과 단가를 넣으면 금액이 자동으로 계산됩니다. 공제·과세 계산에 포함할지는 체크해서 정할 수 있습니다.</summary>
internal sealed class PayItemDialog : FitDialogForm
{
    // 받는 사람 목록 맨 아래 — 고르면 '새 사람 등록' 창이 열려 등록하고 돌아와 바로 이 사람으로 잡힘.
    private const string NewPerson = "＋ 새 사람 등록(알바·일용)…";

    /// <summary>저장하면 채워짐(저장된 항목).</summary>
    internal PayItem? Saved { get; private set; }

    private readonly AppDb _db;
    private readonly PayItem? _item;
    /// <summary>
    /// Items are the employees in _people order, followed by the NewPerson entry as the last item,
    /// so an index below _people.Count maps straight into _people.
    /// </summary>
    private readonly ComboBox _person = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _qty = new() { BorderStyle = BorderStyle.FixedSingle, Width = 70, TextAlign = HorizontalAlignment.Right };
    private readonly Label _qtyUnit = new StandardIconLabel { AutoSize = true, Padding = new Padding(2, 6, 4, 0) };
    private readonly TextBox _unit = new() { BorderStyle = BorderStyle.FixedSingle, Width = 100, TextAlign = HorizontalAlignment.Right };
    private readonly TextBox _amount = new() { BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Right, Font = new Font("맑은 고딕", 11, FontStyle.Bold) };
    private readonly CheckBox _taxable = new() { Text = "과세(공제 자동 계산에 포함)", AutoSize = true, Checked = true };
    private readonly TextBox _memo = new() { BorderStyle = BorderStyle.FixedSingle };

    /// <summary>
    /// Rebuilt by FillPeople; its order must stay in step with the first items of _person, because
    /// Person reads it by index.
    /// </summary>
    private List<Employee> _people = new();
    private bool _busy;

    public PayItemDialog(AppDb db, DateTime month, long employeeId, PayItem? item)
    {
        _db = db; _item = item;
        Text = item == null ? "＋ 추가 지급" : "✏ 추가 지급 수정";
        ClientSize = new Size(500, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont; BackColor = Color.White;

        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Controls.Add(root);
        var row = 0;
        AddRow("받는 사람", _person);
        AddRow("지급일", _date);
        AddRow("항목", _kind);
        var qtyRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        qtyRow.Controls.Add(_qty);
        qtyRow.Controls.Add(_qtyUnit);
        qtyRow.Controls.Add(new StandardIconLabel { Text = "×", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        qtyRow.Controls.Add(_unit);
        qtyRow.Controls.Add(new StandardIconLabel { Text = "원", AutoSize = true, Padding = new Padding(2, 6, 0, 0), ForeColor = UiTheme.TextMuted });
        AddRow("시간·일수(선택)", qtyRow);
        AddRow("금액", _amount, 38);
        AddRow("", _taxable);
        AddRow("메모", _memo);
        _kind.Items.AddRange(PayrollPage.ExtraKinds);
        InputFormat.Attach(_unit, MoneyText); InputFormat.Attach(_amount, MoneyText);   // 금액·단가는 자릿수 구분
        // An explicit employeeId wins, then the edited item's employee; 0 matches nobody, so
        // FillPeople falls back to the first person.
        FillPeople(employeeId > 0 ? employeeId : item?.EmployeeId ?? 0);
        var today = DateTime.Today;
        // Uses the stored PayDate if it parses, otherwise today when month is the current month,
        // otherwise the day before the next month starts: for a month value on the 1st of a 30-day
        // month, that is its 30th.
        _date.Value = item != null && DateTime.TryParse(item.PayDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (today.Year == month.Year && today.Month == month.Month ? today : month.AddMonths(1).AddDays(-1));
        if (item != null)
        {
            _kind.Text = item.Kind;
            // A zero quantity or unit price is shown as a blank box rather than 0.
            _qty.Text = item.Quantity > 0 ? item.Quantity.ToString("#,##0.##", CultureInfo.InvariantCulture) : "";
            _unit.Text = item.UnitPrice > 0 ? item.UnitPrice.ToString("#,##0", CultureInfo.InvariantCulture) : "";
            _amount.Text = item.Amount.ToString("#,##0", CultureInfo.InvariantCulture);
            _taxable.Checked = item.Taxable; _memo.Text = item.Memo;
        }
        else _kind.Text = "알바비";
        ApplyPerson(item == null);   // 새 항목이면 그 사람의 시간당/일당을 단가에 채움(수정일 땐 저장된 값을 그대로)

        // Picking the NewPerson entry opens registration; any other pick refills the unit price
        // from that person's pay.
        _person.SelectedIndexChanged += (_, _) => { if (!_busy) { if (Equals(_person.SelectedItem, NewPerson)) RegisterNew(); else ApplyPerson(fillUnit: true); } };
        // Rechecks taxable on every kind edit, so a kind containing "비과세" unchecks it and any
        // other text checks it again, overriding a manual choice; a loaded item's flag survives
        // because this runs only after setup.
        _kind.TextChanged += (_, _) => _taxable.Checked = !_kind.Text.Contains("비과세", StringComparison.Ordinal);
        _qty.TextChanged += (_, _) => Multiply();
        _unit.TextChanged += (_, _) => Multiply();
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = UiHelpers.PrimaryButton("저장"); save.Click += (_, _) => Save();
        var cancel = UiHelpers.SoftButton("취소(Esc)"); cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        // After the seven AddRow calls, row points one past the memo row, so the buttons take the
        // last row across both columns.
        root.Controls.Add(buttons, 0, row); root.SetColumnSpan(buttons, 2);
        AcceptButton = save; CancelButton = cancel;

        void AddRow(string label, Control c, int h = 34)
        {
            // The quantity row is skipped because it is already created with Dock.Fill.
            if (c is not FlowLayoutPanel) c.Dock = DockStyle.Fill;
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            root.Controls.Add(new StandardIconLabel { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, row);
            root.Controls.Add(c, 1, row); row++;
        }
    }

    /// <summary>
    /// Drops commas, then rewrites a number with thousands separators and no fraction, e.g.
    /// "1234567" becomes "1,234,567"; text that does not parse is returned unchanged.
    /// </summary>
    private static string MoneyText(string s) => decimal.TryParse((s ?? "").Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d.ToString("#,##0", CultureInfo.InvariantCulture) : s ?? "";

    private void FillPeople(long select)
    {
        _busy = true;
        // Keeps active employees plus the one being selected, so an inactive person on an edited
        // item still appears.
        _people = _db.GetEmployees(true).Where(e => e.IsActive || e.Id == select).ToList();
        _person.Items.Clear();
        foreach (var e in _people)
            _person.Items.Add(e.Name + "  (" + e.PayText + ")");
        _person.Items.Add(NewPerson);
        var i = _people.FindIndex(e => e.Id == select);
        // With no employees the index is -1 and only the NewPerson entry remains.
        _person.SelectedIndex = i >= 0 ? i : (_people.Count > 0 ? 0 : -1);
        _busy = false;
    }

    /// <summary>
    /// Null when nothing is selected or when the NewPerson entry (index equal to _people.Count) is
    /// selected.
    /// </summary>
    private Employee? Person => _person.SelectedIndex >= 0 && _person.SelectedIndex < _people.Count ? _people[_person.SelectedIndex] : null;

    /// <summary>고른 사람 방식에 맞춰 표기(시간당·일당은 시간/일 단가, 월급제는 개)와 기본 단가.</summary>
    private void ApplyPerson(bool fillUnit)
    {
        var e = Person;
        // Hourly pay shows "시간", daily pay "일", anything else, including no person, "개".
        _qtyUnit.Text = e?.PayType switch { "시급" => "시간", "일당" => "일", _ => "개" };
        // Only hourly or daily people with a positive BasePay refill the unit; otherwise the
        // current unit stays.
        if (fillUnit && e is { BasePay: > 0 } && e.PayType is "시급" or "일당")
            _unit.Text = e.BasePay.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    private void Multiply()
    {
        // Ignores changes while the flag is set.
        if (_busy) return;
        // Both boxes must parse as positive, otherwise a typed amount is left alone; e.g. 2.5 ×
        // 10,001 = 25,002.5, which rounds to 25,003.
        if (decimal.TryParse(_qty.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var q) && q > 0
            && decimal.TryParse(_unit.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var u) && u > 0)
        {
            _busy = true;
            _amount.Text = Math.Round(q * u, 0, MidpointRounding.AwayFromZero).ToString("#,##0", CultureInfo.InvariantCulture);
            _busy = false;
        }
    }

    private void RegisterNew()
    {
        // Opens a blank employee form preset to "알바(건별)".
        using var dlg = new EmployeeEditForm(null, "알바(건별)");
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // The id returned by SaveEmployee is what FillPeople selects next.
            var id = _db.SaveEmployee(dlg.Value);
            FillPeople(id);            // 방금 등록한 사람으로 잡힘
            ApplyPerson(fillUnit: true);
        }
        else
            FillPeople(_people.FirstOrDefault()?.Id ?? 0);   // 취소하면 목록의 첫 사람으로
    }

    private void Save()
    {
        var emp = Person;
        // Also catches the case where the NewPerson entry is still selected.
        if (emp == null) { MessageBox.Show(this, "받는 사람을 선택하세요(목록 맨 아래 \'새 사람 등록\'으로 바로 추가할 수 있습니다).", "추가 지급"); return; }
        // A zero or unparsable amount is rejected, but a negative one is allowed.
        if (!decimal.TryParse(_amount.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) || amount == 0)
        { MessageBox.Show(this, "금액을 넣으세요(가불을 돌려받은 것처럼 빼는 돈은 -로).", "추가 지급"); return; }
        // A blank kind is stored as "기타".
        var kind = _kind.Text.Trim().Length > 0 ? _kind.Text.Trim() : "기타";
        // An amount entered as 300,000 becomes -300,000, and an amount already negative stays as
        // it is.
        if (kind.StartsWith("가불", StringComparison.Ordinal) && amount > 0) amount = -amount;   // 가불금은 지급 합계에서 뺌
        // A failed parse leaves 0, which is stored as no quantity or unit price.
        decimal.TryParse(_qty.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var qty);
        decimal.TryParse(_unit.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var unit);
        // Id is 0 for a new item, or the edited item's id.
        var it = new PayItem(_item?.Id ?? 0, emp.Id, _date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), kind,
            amount, _taxable.Checked, _memo.Text.Trim(), qty, unit);
        // The id returned by SavePayItem is copied into the saved record with a with expression.
        Saved = it with { Id = _db.SavePayItem(it) };
        DialogResult = DialogResult.OK;
    }

    // ───────── 화면 대화 없이 검증할 때 쓰는 창 안의 접근점 ─────────
    internal void FillForTest(string kind, string qty, string unit, string amount = "", string memo = "")
    { _kind.Text = kind; _qty.Text = qty; _unit.Text = unit; if (amount.Length > 0) _amount.Text = amount; _memo.Text = memo; }
    internal string AmountForTest => _amount.Text;
    internal string UnitForTest => _unit.Text;
    internal string QtyUnitForTest => _qtyUnit.Text;
    internal bool TaxableForTest => _taxable.Checked;
    internal void SetDateForTest(DateTime d) => _date.Value = d;
    /// <summary>
    /// Returns false when validation stopped the save, after the message box for that case has been
    /// shown.
    /// </summary>
    internal bool SaveForTest() { Save(); return DialogResult == DialogResult.OK; }
}
