/*
 * Edits or deletes one receipt or payment record, and for sales also the discount (DC) row grouped
 * with it. The constructor lays out the form from top to bottom with a shared running y, splits
 * the stored memo into a method and a note, and disables editing when LockReason gives a reason.
 * TrySave checks the amount and DC, does nothing when no value changed, checks closed periods, and
 * then SaveParts fixes up the main row, the DC row and their group link. TryDelete hands off to
 * the static ConfirmAndDelete, which other callers can also use. The test hooks drive the same
 * paths without message boxes when QuietForTest is set.
 */
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>수금/지급 한 건을 따로 고치거나 지우는 창.</summary>
internal sealed class PaymentEditDialog : FitDialogForm
{
    /// <summary>
    /// Combo item meaning no method. JoinMemo drops it, so it is never written into a memo.
    /// </summary>
    private const string NoMethod = "(없음)";
    /// <summary>
    /// SplitMemo treats the memo's head as a method only if it is in this list. Any other head
    /// stays part of the note.
    /// </summary>
    private static readonly string[] KnownMethods = ["계좌이체", "현금", "카드", "현금영수증", "상계", "기타"];

    private readonly AppDb _db;
    private readonly PaymentRecord _payment;
    /// <summary>
    /// Discount row grouped with the payment, or null when there is none. It is only edited when
    /// _showDc is true, which means sales.
    /// </summary>
    private readonly PaymentRecord? _dcRow;
    private readonly bool _showDc;
    private readonly string _kindLabel;
    private readonly TransactionKind _kind;
    private readonly DateTimePicker _date = UiHelpers.MakeDateControl();
    private readonly TextBox _amount = new() { Width = 140 };
    private readonly ComboBox _method = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _memo = new() { Width = 250 };
    private readonly TextBox _dc = new() { Width = 140 };
    private readonly Label _sum = new() { AutoSize = true, ForeColor = UiTheme.TextMuted, Font = new System.Drawing.Font("맑은 고딕", 9, System.Drawing.FontStyle.Bold) };
    private readonly CheckBox _onStatement = new() { Text = "거래명세서에 적힌 수금" };
    private readonly bool _askStatement;
    /// <summary>
    /// Checkbox state when the dialog opened. TrySave compares against it to tell whether the flag
    /// needs writing.
    /// </summary>
    private readonly bool _onStatementBefore;
    private readonly Button? _save;
    private readonly Button? _delete;
    /// <summary>
    /// Assigned near the end of the constructor. When non-null, save and delete are disabled and
    /// both TrySave and TryDelete only warn.
    /// </summary>
    private readonly string? _lockReason;

    /// <summary>
    /// When true, Warn stores the message in LastErrorForTest, and delete skips its confirmation
    /// box.
    /// </summary>
    internal bool QuietForTest;

    /// <summary>방금 저장한 기록(호출하는 곳에서 화면을 새로고침할 때 쓴다).</summary>
    public PaymentRecord? Saved { get; private set; }

    /// <summary>
    /// Stays None unless a save or a delete succeeds.
    /// </summary>
    public PaymentEditOutcome Outcome { get; private set; } = PaymentEditOutcome.None;

    /// <summary>
    /// Read-only mode is checked before the ledger close date. The record's time of day is dropped
    /// and compared with &lt;=, so a record dated on the closing day itself is locked.
    /// </summary>
    internal static string? LockReason(AppDb db, PaymentRecord payment)
    {
        if (AppMode.ReadOnly)
        {
            return "지금은 조회만 가능합니다(사용 기간 종료). 사용 기간을 연장하면 고칠 수 있습니다.";
        }
        var closedUntil = db.GetLedgerClosedUntil();
        if (closedUntil is { } closed && payment.Date.Date <= closed)
        {
            return $"{closed:yyyy-MM-dd}까지 마감된 기간의 기록이라 고칠 수 없습니다.\n(8.시스템 > 장부 관리에서 마감을 풀면 고칠 수 있습니다)";
        }
        return null;
    }

    /// <summary>원장·작업 기록의 한 줄에서 연다 — 묶인 본건과 DC 줄을 나눠 받는다.</summary>
    public PaymentEditDialog(AppDb database, TransactionKind kind, string partnerName, PaymentRecord payment)
        : this(database, MainPart(database, payment), PaymentGroups.Split(PaymentGroups.Parts(database, payment)).Dc, kind)
    {
    }

    /// <summary>
    /// Falls back to the given row when the group split finds no main part, for example when the
    /// row stands alone.
    /// </summary>
    private static PaymentRecord MainPart(AppDb database, PaymentRecord payment)
        => PaymentGroups.Split(PaymentGroups.Parts(database, payment)).Main ?? payment;

    public PaymentEditDialog(AppDb database, PaymentRecord payment, PaymentRecord? dcRow, TransactionKind kind)
    {
        _db = database;
        _payment = payment;
        _dcRow = dcRow;
        _kind = kind;
        _showDc = kind == TransactionKind.Sale;
        _kindLabel = kind == TransactionKind.Sale ? "수금" : "지급";
        _askStatement = kind == TransactionKind.Sale;
        // The database flag is read once. It is both the checkbox's starting value and the
        // baseline for detecting a change.
        _onStatementBefore = _onStatement.Checked = database.IsPaymentOnStatement(payment.Id);
        Text = _kindLabel + " 수정";
        // Sales get a taller window to make room for the statement checkbox row.
        Size = new System.Drawing.Size(500, _askStatement ? 410 : 370);

        var source = MoneyHelperPage.SourceOf(database, payment);
        var y = 18;
        // Row and Field share y. Each call puts the label at x=20 and the value at x=110 and then
        // moves y down (26 for rows, 36 for fields), so the order of calls sets the vertical
        // layout.
        void Row(string label, string value, Color? color = null)
        {
            Controls.Add(new StandardIconLabel { Text = label, Location = new System.Drawing.Point(20, y), AutoSize = true, ForeColor = UiTheme.TextMuted });
            Controls.Add(new StandardIconLabel { Text = value, Location = new System.Drawing.Point(110, y), AutoSize = true, ForeColor = color ?? UiTheme.TextPrimary, Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold) });
            y += 26;
        }
        Row("거래처", database.GetPartner(payment.PartnerId)?.Name ?? "?");
        if (source != null)
        {
            var link = new LinkLabel { Text = MoneyHelperPage.SourceLabel(source), Location = new System.Drawing.Point(110, y), AutoSize = true };
            link.Click += (_, _) => MoneyHelperPage.ShowSource(this, source);
            Controls.Add(link);
            y += 26;
        }
        // A TransactionId of 0 means no linked voucher, so this row is left out.
        if (payment.TransactionId != 0)
        {
            Row("연결 전표", $"{payment.Date:yyyy-MM-dd} {database.GetPartner(payment.PartnerId)?.Name ?? ""}");
        }
        void Field(string label, Control input)
        {
            Controls.Add(new StandardIconLabel { Text = label, Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
            input.Location = new System.Drawing.Point(110, y);
            Controls.Add(input);
            y += 36;
        }
        Field("날짜", _date);
        Field("받은 돈", _amount);
        _amount.KeyPress += (_, e) => UiHelpers.FilterDecimal(e);
        _amount.Leave += (_, _) => ReformatAmount();
        Field("수단", _method);
        UiHelpers.FillPaymentMethodCombo(_method);
        // Only a method from KnownMethods is selected. Anything else shows NoMethod, and the full
        // text goes to the memo box.
        _method.SelectedItem = KnownMethods.Contains(SplitMemo(payment.Memo).Method) ? SplitMemo(payment.Memo).Method : NoMethod;
        Field("메모", _memo);
        _memo.Text = SplitMemo(payment.Memo).Note;
        if (_showDc)
        {
            _dc.Text = dcRow != null ? UiHelpers.Money(dcRow.Amount) : "";
            _dc.KeyPress += (_, e) => UiHelpers.FilterInteger(e);
            _dc.Leave += (_, _) => { ReformatDc(); UpdateSum(); };
            // The sum is refreshed on every amount keystroke, but the DC field only refreshes it
            // when it loses focus.
            _amount.TextChanged += (_, _) => UpdateSum();
            Field("DC", _dc);
            Controls.Add(new StandardIconLabel { Text = "합계", Location = new System.Drawing.Point(110, y - 4), AutoSize = true, ForeColor = UiTheme.TextMuted });
            _sum.Location = new System.Drawing.Point(156, y - 4);
            Controls.Add(_sum);
            y += 26;
        }
        _date.Value = payment.Date.Date;
        // This is set after the TextChanged handler is attached, so for sales UpdateSum runs once
        // at open and shows the starting total. Example: 150000.5 is shown as "150,000.5".
        _amount.Text = payment.Amount.ToString("#,0.##", CultureInfo.InvariantCulture);
        if (_askStatement)
        {
            _onStatement.AutoSize = true;
            _onStatement.Location = new System.Drawing.Point(110, y + 4);
            Controls.Add(_onStatement);
            y += 34;
        }

        _delete = BarobillDialog.DangerButton(this, 18, y, "삭제", (_, _) => TryDelete(confirm: true));
        _save = BarobillDialog.AccentButton(this, 354, y, "저장", (_, _) => TrySave());
        StandardForm.CancelButton(this, 436, y, click: (_, _) => DialogResult = DialogResult.Cancel);
        UiHelpers.ClientHeight(this, y + 40);
        // The handler reads _lockReason when the form is shown, after the assignment below, so it
        // sees the final value.
        Shown += (_, _) => { if (_lockReason == null) { _amount.Focus(); _amount.SelectAll(); } };
        _lockReason = LockReason(database, payment);
        if (_lockReason != null)
        {
            foreach (var control in Controls.OfType<Control>())
            {
                // Only the delete button and any button whose text is "닫기" stay enabled here. The
                // next lines then turn off delete and save.
                control.Enabled = _delete != null && ReferenceEquals(control, _delete) || ReferenceEquals(control, Controls.OfType<Button>().FirstOrDefault(b => b.Text == "닫기"));
            }
            if (_delete != null) { _delete.Enabled = false; }
            if (_save != null) { _save.Enabled = false; }
        }
    }

    /// <summary>
    /// Examples: "현금 · 선금" gives ("현금", "선금"), "메모만" gives (NoMethod, "메모만"), and null gives
    /// (NoMethod, ""). The separator is three characters long, hence the +3.
    /// </summary>
    internal static (string Method, string Note) SplitMemo(string memo)
    {
        var text = memo ?? "";
        var separator = text.IndexOf(" · ", StringComparison.Ordinal);
        var head = (separator < 0 ? text : text[..separator]).Trim();
        if (!KnownMethods.Contains(head))
        {
            return (NoMethod, text.Trim());
        }
        return (head, separator < 0 ? "" : text[(separator + 3)..].Trim());
    }

    /// <summary>
    /// Reverses SplitMemo. ("카드", "") gives "카드", (NoMethod, "x") gives "x", and ("현금", "선금") gives
    /// "현금 · 선금".
    /// </summary>
    internal static string JoinMemo(string method, string note)
    {
        var m = method == NoMethod ? "" : method.Trim();
        var n = note.Trim();
        if (m.Length == 0)
        {
            return n;
        }
        return n.Length == 0 ? m : $"{m} · {n}";
    }

    private void ReformatAmount()
    {
        var digits = _amount.Text.Replace(",", "").Trim();
        // Partial input such as "-" or "12." is left alone, so reformatting does not get in the
        // way while the user is still typing.
        if (digits.Length == 0 || digits == "-" || digits.EndsWith('.'))
        {
            return;
        }
        if (!decimal.TryParse(digits, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var number))
        {
            return;
        }
        // Example: "1234.5" becomes "1,234.5". The caret moves to the end only when the text
        // actually changed.
        var text = number.ToString("#,0.##", CultureInfo.InvariantCulture);
        if (_amount.Text != text)
        {
            _amount.Text = text;
            _amount.SelectionStart = _amount.Text.Length;
        }
    }

    private void ReformatDc()
    {
        // Keeps digits only, after converting each character through ToAsciiDigit, so signs and
        // decimal points are dropped. "1,2a3" becomes "123".
        var digits = new string(_dc.Text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        var text = digits.Length == 0 ? "" : decimal.Parse(digits, CultureInfo.InvariantCulture).ToString("#,0", CultureInfo.InvariantCulture);
        if (_dc.Text != text)
        {
            _dc.Text = text;
            _dc.SelectionStart = _dc.Text.Length;
        }
    }

    /// <summary>
    /// Always zero for purchases, so no DC row is ever created or kept on that path.
    /// </summary>
    private decimal DcValue => _showDc ? UiHelpers.DecimalFrom(_dc.Text) : 0m;

    private void UpdateSum()
    {
        var dc = DcValue;
        // The total appears only when DC is positive and the amount parses. Example: 95,000 +
        // 5,000 shows 합계 100,000.
        _sum.Text = dc > 0 && TryReadAmount(out var amount) ? $"합계 {UiHelpers.Money(amount + dc)}" : "";
    }

    private bool TryReadAmount(out decimal value)
    {
        return decimal.TryParse(_amount.Text.Replace(",", "").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>입력한 값을 검사하고 수금/지급+DC 줄을 적는다. 저장했으면 true.</summary>
    private bool TrySave()
    {
        if (_lockReason != null)
        {
            Warn(_lockReason);
            return false;
        }
        var dc = DcValue;
        // A blank amount with a positive DC becomes 0, which means a DC-only record. Any other
        // unparsable text becomes decimal.MinValue and is rejected below.
        var amount = TryReadAmount(out var number)
            ? number
            : _amount.Text.Trim().Length == 0 && dc > 0 ? 0m : decimal.MinValue;
        if (amount == decimal.MinValue || (amount == 0 && dc <= 0))
        {
            Warn("금액을 숫자로 입력해 주세요 (예: 150,000).");
            _amount.Focus();
            _amount.SelectAll();
            return false;
        }
        // A negative amount is accepted only when the stored record was already negative.
        if (amount < 0 && _payment.Amount >= 0)
        {
            Warn("금액은 0보다 커야 합니다.");
            _amount.Focus();
            _amount.SelectAll();
            return false;
        }
        // The `with` copy keeps Id, partner, kind, transaction and group. Only date, amount and
        // memo change.
        var updated = _payment with
        {
            Date = _date.Value.Date,
            Amount = amount,
            Memo = JoinMemo(Convert.ToString(_method.SelectedItem) ?? NoMethod, _memo.Text),
        };
        var oldDc = _dcRow?.Amount ?? 0m;
        var onStatementChanged = _askStatement && _onStatement.Checked != _onStatementBefore;
        // When nothing changed, the dialog closes as Cancel and returns true, leaving Saved and
        // Outcome untouched.
        if (updated.Date == _payment.Date.Date && updated.Amount == _payment.Amount && updated.Memo == _payment.Memo && dc == oldDc && !onStatementChanged)
        {
            DialogResult = DialogResult.Cancel;
            return true;
        }
        try
        {
            // The old dates and the new date are all checked, so moving a record into or out of a
            // closed period is refused before anything is written.
            AppMode.EnsureWritable();
            _db.EnsureNotClosed(_payment.Date, "수정");
            if (_dcRow != null)
            {
                _db.EnsureNotClosed(_dcRow.Date, "수정");
            }
            _db.EnsureNotClosed(updated.Date, "수정");
            updated = SaveParts(updated, dc);
            // SaveParts may return a newly saved row, so its Id decides which record gets the
            // statement flag.
            if (onStatementChanged && updated.Id > 0)
            {
                _db.SetPaymentOnStatement(updated.Id, _onStatement.Checked);
            }
        }
        catch (Exception exception) when (exception is ReadOnlyModeException or LedgerClosedException)
        {
            Warn(exception.Message);
            return false;
        }
        Saved = updated;
        Outcome = PaymentEditOutcome.Saved;
        DialogResult = DialogResult.OK;
        return true;
    }

    /// <summary>
    /// Has three outcomes. With a zero amount and a positive DC, the main row is deleted and the DC
    /// row is kept on its own or created with group 0. Otherwise the main row is updated, and an
    /// existing DC row is updated, or deleted with the group cleared. A new DC row is grouped under
    /// the main row's Id.
    /// </summary>
    private PaymentRecord SaveParts(PaymentRecord updated, decimal dcValue)
    {
        if (updated.Amount == 0 && dcValue > 0)
        {
            _db.DeletePayment(_payment.Id);
            if (_dcRow != null)
            {
                _db.UpdatePayment(_dcRow with { Date = updated.Date, Amount = dcValue });
                _db.SetPaymentGroup(_dcRow.Id, 0);
                return _dcRow with { Date = updated.Date, Amount = dcValue, GroupId = 0 };
            }
            var x = new PaymentRecord(0, _payment.PartnerId, _payment.Kind, updated.Date, dcValue, "에누리", _payment.TransactionId, 0);
            return x with { Id = _db.SavePayment(x) };
        }
        _db.UpdatePayment(updated);
        if (_dcRow != null)
        {
            if (dcValue > 0)
            {
                // The DC row always follows the main row's date.
                _db.UpdatePayment(_dcRow with { Date = updated.Date, Amount = dcValue });
            }
            else
            {
                _db.DeletePayment(_dcRow.Id);
                _db.SetPaymentGroup(_payment.Id, 0);
                return updated with { GroupId = 0 };
            }
        }
        else if (dcValue > 0)
        {
            _db.SavePayment(new PaymentRecord(0, _payment.PartnerId, _payment.Kind, updated.Date, dcValue, "에누리", _payment.TransactionId, _payment.Id));
            _db.SetPaymentGroup(_payment.Id, _payment.Id);
            return updated with { GroupId = _payment.Id };
        }
        return updated;
    }

    /// <summary>필요하면 확인을 받고 수금/지급 기록을 묶인 줄과 함께 지운다. 지웠으면 true.</summary>
    internal static bool ConfirmAndDelete(IWin32Window owner, AppDb db, TransactionKind kind, PaymentRecord payment, bool confirm, Action<string>? warn = null)
    {
        // The record's own Kind text is used first. The sale/purchase label is only a fallback.
        var kindLabel = payment.Kind.Length > 0 ? payment.Kind : (kind == TransactionKind.Sale ? "수금" : "지급");
        // Messages go to the warn callback when one is given, otherwise to a message box.
        void Say(string text)
        {
            if (warn != null) { warn(text); return; }
            MessageBox.Show(owner, text, kindLabel + " 삭제");
        }
        var lockReason = LockReason(db, payment);
        if (lockReason != null)
        {
            Say(lockReason);
            return false;
        }
        var parts = PaymentGroups.Parts(db, payment);
        var total = parts.Sum(x => x.Amount);
        // DC is only split out when the group has more than one row. Example: total 100,000 with a
        // 5,000 discount row reads "받은 돈 95,000원 + DC 5,000원".
        var dc = parts.Count > 1 ? parts.Where(x => PaymentKinds.IsDiscount(x.Memo)).Sum(x => x.Amount) : 0m;
        var extra = dc > 0 ? $" (받은 돈 {UiHelpers.Money(total - dc)}원 + DC {UiHelpers.Money(dc)}원)" : "";
        // The second button (No) is the default, so pressing Enter does not delete.
        if (confirm && MessageBox.Show(owner, $"{payment.Date:yyyy-MM-dd} {kindLabel} {UiHelpers.Money(total)}원{extra} 기록을 삭제할까요?\n\n" + (kind == TransactionKind.Sale ? "삭제하면 그만큼 미수금이 다시 늘어납니다." : "삭제하면 그만큼 미지급이 다시 늘어납니다.") + (payment.TransactionId != 0 ? "\n(전표는 그대로 두고 " + kindLabel + " 기록만 삭제합니다.)" : ""), kindLabel + " 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return false;
        }
        try
        {
            db.DeletePaymentWithGroup(payment);
        }
        catch (Exception exception) when (exception is ReadOnlyModeException or LedgerClosedException)
        {
            Say(exception.Message);
            return false;
        }
        return true;
    }

    private bool TryDelete(bool confirm)
    {
        if (_lockReason != null)
        {
            Warn(_lockReason);
            return false;
        }
        // In quiet mode the confirmation is skipped and failures are routed to Warn, so they land
        // in LastErrorForTest.
        if (!ConfirmAndDelete(this, _db, _kind, _payment, confirm && !QuietForTest, QuietForTest ? Warn : null))
        {
            return false;
        }
        Outcome = PaymentEditOutcome.Deleted;
        DialogResult = DialogResult.OK;
        return true;
    }

    /// <summary>
    /// The title uses the sale or purchase label chosen in the constructor.
    /// </summary>
    private void Warn(string text)
    {
        if (QuietForTest)
        {
            LastErrorForTest = text;
            return;
        }
        MessageBox.Show(this, text, _kindLabel + " 수정");
    }

    internal string? LastErrorForTest { get; private set; }
    /// <summary>
    /// True only when a lock reason exists and both buttons were actually disabled.
    /// </summary>
    internal bool LockedForTest => _lockReason != null && _save?.Enabled == false && _delete?.Enabled == false;
    internal string MethodForTest => Convert.ToString(_method.SelectedItem) ?? "";
    internal string NoteForTest => _memo.Text;
    internal string AmountTextForTest => _amount.Text;
    internal string DcTextForTest => _dc.Text;
    internal bool DcVisibleForTest => _showDc;
    internal void SetOnStatementForTest(bool on) => _onStatement.Checked = on;
    /// <summary>
    /// Zero or a negative value clears the field, which DcValue then reads as 0.
    /// </summary>
    internal void SetDcForTest(decimal dc) => _dc.Text = dc > 0 ? dc.ToString("#,0", CultureInfo.InvariantCulture) : "";
    /// <summary>
    /// Sets the text directly, so no Leave reformatting happens. Method and note stay unchanged
    /// when null.
    /// </summary>
    internal void SetForTest(DateTime date, decimal amount, string? method = null, string? note = null)
    {
        _date.Value = date.Date;
        _amount.Text = amount.ToString("#,0.##", CultureInfo.InvariantCulture);
        if (method != null) _method.SelectedItem = method;
        if (note != null) _memo.Text = note;
    }
    internal bool SaveForTest() => TrySave();
    internal bool DeleteForTest() => TryDelete(confirm: false);
}
