/*
 * Collects one money record of a given kind, either a cost, a card expense or a bank transfer, and
 * returns it through Value only when [저장] passes validation. The constructor fills the pickers and
 * combos from the database lists and from the record being edited, and it builds a two-column
 * label/control table. Save trims the inputs and rejects an empty category or a zero amount. It
 * then copies the record with `with` and sets DialogResult to OK, which closes the dialog.
 * Controls shared between the constructor and Save are the only state.
 */
namespace JalvaTec;

/// <summary>비용·카드지출·은행입출금 한 건 등록·수정 창 — 날짜·분류·거래처/사용처·금액·결제수단·(카드) 공제 구분·메모.</summary>
internal sealed class MoneyRecordEditForm : FitDialogForm
{
    /// <summary>
    /// The kind string chooses the window title, the method list, two label texts and whether the
    /// VAT row appears; "카드지출" is the only kind that shows the VAT row.
    /// </summary>
    private readonly string _kind;
    private readonly MoneyRecord? _record;
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130, MinimumSize = new Size(130, 0) };
    private readonly ComboBox _category = new() { Width = 240, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _partner = new() { Width = 240, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly TextBox _amount = new() { Width = 140, TextAlign = HorizontalAlignment.Right };
    private readonly ComboBox _method = new() { Width = 240, DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _vat = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _memo = new() { Width = 320 };
    /// <summary>
    /// Text is what the combo shows and Value is what gets stored, so plain "공제" is saved as an
    /// empty VatClass.
    /// </summary>
    private static readonly (string Text, string Value)[] VatChoices = { ("공제", ""), ("불공제", "불공제"), ("면세 매입", "면세매입"), ("해외", "해외") };

    /// <summary>[저장]을 누르면 채워진다.</summary>
    public MoneyRecord Value { get; private set; }

    /// <summary>
    /// Sets only date, category, partner, amount and method; VAT and memo keep whatever the
    /// constructor loaded.
    /// </summary>
    internal void FillForTest(DateTime date, string category, string partner, string amount, string method)
    { _date.Value = date; _category.Text = category; _partner.Text = partner; _amount.Text = amount; _method.Text = method; }
    /// <summary>
    /// Returns true only if Save got past both checks, because Save sets DialogResult to OK as its
    /// last step.
    /// </summary>
    internal bool SaveForTest() { Save(); return DialogResult == DialogResult.OK; }

    public MoneyRecordEditForm(string kind, MoneyRecord? record, AppDb db)
    {
        _kind = kind;
        _record = record;
        // When adding, Value starts as a blank record of this kind dated today, so the filling
        // code below has one path for add and edit.
        Value = record ?? new MoneyRecord(0, kind, DateTime.Today, "", "", 0m, "", "");
        Text = (record is null ? "등록" : "수정") + " — " + (kind == "카드지출" ? "카드지출" : kind == "은행입출금" ? "은행 입출금" : "비용");
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(470, 380);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MinimizeBox = MaximizeBox = false;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        _category.Items.AddRange(ExpenseLists.CategoryItems(db, kind).Cast<object>().ToArray());
        _partner.Items.AddRange(ExpenseLists.PartnerItems(db, kind).Cast<object>().ToArray());
        // For card spending the method list is the payment_method values already used on card
        // records, so the user picks a known card; other kinds get the fixed payment-method list.
        if (kind == "카드지출") _method.Items.AddRange(db.GetMoneyFieldUsage(new[] { kind }, "payment_method").Select(u => (object)u.Value).ToArray());
        else UiHelpers.FillPaymentMethodCombo(_method);
        _vat.Items.AddRange(VatChoices.Select(v => (object)v.Text).ToArray());
        // A record with an unset (default) date falls back to today.
        _date.Value = Value.Date == default ? DateTime.Today : Value.Date;
        _category.Text = Value.Category;
        _partner.Text = Value.PartnerName;
        // A zero amount shows as an empty box instead of "0"; Save rejects zero anyway.
        _amount.Text = Value.Amount == 0 ? "" : UiHelpers.Money(Value.Amount);
        // With no stored method, the combo's current text is left unchanged.
        _method.Text = Value.PaymentMethod.Length > 0 ? Value.PaymentMethod : _method.Text;
        // FindIndex gives -1 when VatClass matches no choice, and Max turns that into 0 ("공제").
        // For example, an old record with VatClass "x" opens showing 공제.
        _vat.SelectedIndex = Math.Max(0, Array.FindIndex(VatChoices, v => v.Value == Value.VatClass));
        _memo.Text = Value.Memo;
        _amount.KeyPress += (_, e) => UiHelpers.FilterDecimal(e);

        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 14, 18, 0) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds a label and then its control, and the two-column table places them left
        // and right in one row, so rows appear in call order.
        void Row(string label, Control c) { table.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }); table.Controls.Add(c); }
        Row("날짜", _date);
        Row("분류", _category);
        Row(kind == "카드지출" ? "사용처" : "거래처/사용처", _partner);
        Row("금액", _amount);
        Row(kind == "카드지출" ? "카드" : "결제수단", _method);
        if (kind == "카드지출") Row("부가세", _vat);
        Row("메모", _memo);

        // The flow runs right to left, so ok, added first, sits at the far right with cancel to
        // its left.
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(14, 10, 14, 0), BackColor = UiTheme.PanelBg };
        var ok = UiHelpers.PrimaryButton("저장");
        var cancel = UiHelpers.OutlineButton("취소");
        // The button carries no DialogResult of its own, so a failed check in Save leaves the
        // dialog open.
        ok.Click += (_, _) => Save();
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        bottom.Controls.AddRange(new Control[] { ok, cancel });
        Controls.Add(table);
        Controls.Add(bottom);
        // Enter runs Save through the ok button and Esc cancels.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    /// <summary>
    /// The amount is parsed before the checks, but the category is checked first, so a form with
    /// both fields empty reports only the category.
    /// </summary>
    private void Save()
    {
        var amount = UiHelpers.DecimalFrom(_amount.Text);
        if (_category.Text.Trim().Length == 0) { MessageBox.Show(this, "분류를 골라 주세요.", Text); _category.Focus(); return; }
        if (amount == 0) { MessageBox.Show(this, "금액을 넣어 주세요.", Text); _amount.Focus(); return; }
        // The "(없음)" list entry is stored as an empty method.
        var method = _method.Text.Trim() == "(없음)" ? "" : _method.Text.Trim();
        // `with` keeps the edited record's other properties and replaces only the listed ones; a
        // new record starts from the same blank as the constructor.
        Value = (_record ?? new MoneyRecord(0, _kind, DateTime.Today, "", "", 0m, "", "")) with
        {
            Kind = _kind, Date = _date.Value.Date, Category = _category.Text.Trim(), PartnerName = _partner.Text.Trim(),
            Amount = amount, PaymentMethod = method, Memo = _memo.Text.Trim(),
            VatClass = _kind == "카드지출" ? VatChoices[Math.Max(0, _vat.SelectedIndex)].Value : _record?.VatClass ?? "",
        };
        DialogResult = DialogResult.OK;
    }
}
