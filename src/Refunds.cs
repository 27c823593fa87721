/*
 * Keeps in one place the rule for recognising refund payment rows and the memo text that rule
 * matches. RefundDialog collects the date, a positive amount, the method and a note, then hands
 * them to AppDb.SaveRefund. The amount box reformats itself as the user types, and OK is refused
 * until the amount is greater than zero.
 */
namespace JalvaTec;

/// <summary>
/// «환불» 기록의 약속 한 곳: 메모가 '환불'로 시작하고 금액이 음수인 지급·수금 행이다.
/// </summary>
internal static class Refunds
{
    /// <summary>메모 첫 머리. 부분 일치가 아니라 접두어(StartsWith Ordinal)로만 판정.</summary>
    public const string Memo = "환불";

    /// <summary>
    /// Both conditions are needed: a negative amount alone, or the memo prefix alone, does not mark
    /// a refund; leading spaces in the memo are ignored.
    /// </summary>
    public static bool IsRefund(PaymentRecord p) =>
        p.Amount < 0m && p.Memo.TrimStart().StartsWith(Memo, StringComparison.Ordinal);

    /// <summary>
    /// Only the exact kind "지급" gets the first label; any other kind gets the second.
    /// </summary>
    public static string Label(string payKind) => payKind == "지급" ? "환불(환급받은 금액)" : "환불(환급한 금액)";

    /// <summary>메모 본문 — 접두어로 판별하는 약속을 여기 한 곳에 둔다.</summary>
    public static string MemoText(string method, string note) =>
        (string.IsNullOrWhiteSpace(method) ? Memo : $"{Memo} · {method.Trim()}")
        + (string.IsNullOrWhiteSpace(note) ? "" : $" · {note.Trim()}");
}

/// <summary>
/// 환불 입력(날짜·금액·수단·메모) 대화상자.
/// </summary>
internal sealed class RefundDialog : FitDialogForm
{
    private readonly DateTimePicker _date = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
    private readonly TextBox _amount = new() { Width = 160, TextAlign = HorizontalAlignment.Right, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold) };
    private readonly ComboBox _method = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _memo = new() { Width = 240 };
    private readonly string _payKind;
    internal bool QuietForTest;

    public RefundDialog(string payKind, string partnerName, decimal suggested = 0m)
    {
        _payKind = payKind;
        Text = $"{Refunds.Label(payKind)} — {partnerName}";
        ClientSize = new Size(390, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;
        Controls.Add(new StandardIconLabel { Text = payKind == "지급" ? "매입처에서 돌려받은 돈 — 미지급금이 그만큼 늘어납니다." : "손님에게 돌려준 돈 — 미수금이 그만큼 늘어납니다.", Location = new Point(20, 12), AutoSize = true, ForeColor = UiTheme.TextMuted });
        Row("날짜", _date, 40);
        Row("환불 금액*", _amount, 76);
        _method.Items.AddRange(new object[] { "현금", "계좌이체", "카드 취소", "기타" });
        _method.SelectedIndex = 0;
        Row("수단", _method, 112);
        Row("메모", _memo, 148);
        // Keeps only digits (after UiHelpers.ToAsciiDigit maps each character) and re-adds
        // thousands separators, e.g. "12a345" becomes "12,345"; the caret moves to the end.
        // Setting Text re-enters this handler, but the second pass finds the text unchanged and
        // stops.
        _amount.TextChanged += (_, _) =>
        {
            var digits = new string(_amount.Text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
            var shown = digits.Length == 0 ? "" : decimal.Parse(digits, System.Globalization.CultureInfo.InvariantCulture).ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
            if (_amount.Text != shown) { _amount.Text = shown; _amount.SelectionStart = shown.Length; }
        };
        // A suggested amount is prefilled in the same "#,0" form the formatter produces.
        if (suggested > 0m) _amount.Text = suggested.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        var ok = UiHelpers.PrimaryButton("환불 기록"); ok.Location = new Point(110, 194); ok.Width = 110;
        ok.Click += (_, _) => TryAccept();
        var no = UiHelpers.SoftButton("취소"); no.Location = new Point(230, 194); no.DialogResult = DialogResult.Cancel;
        Controls.Add(ok);
        Controls.Add(no);
        AcceptButton = ok;
        CancelButton = no;
    }

    public DateTime Date => _date.Value.Date;
    public decimal Amount => UiHelpers.DecimalFrom(_amount.Text);
    public string Method => Convert.ToString(_method.SelectedItem) ?? "";

    /// <summary>
    /// The dialog closes with OK only for a positive amount; otherwise focus returns to the amount
    /// box, and QuietForTest skips the message box.
    /// </summary>
    private void TryAccept()
    {
        if (Amount <= 0m)
        {
            if (!QuietForTest) MessageBox.Show(this, "돌려준 금액을 입력하세요.", "환불");
            _amount.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Passes the positive amount as entered; the sign and memo of the stored row are left to
    /// AppDb.SaveRefund.
    /// </summary>
    public long Save(AppDb db, long partnerId) =>
        db.SaveRefund(partnerId, _payKind, Date, Amount, Method, _memo.Text);

    internal void SetForTest(DateTime date, decimal amount, string method = "현금", string memo = "")
    {
        _date.Value = date.Date;
        // Zero or less leaves the box empty, which TryAccept then rejects.
        _amount.Text = amount > 0m ? amount.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) : "";
        _method.SelectedItem = method;
        _memo.Text = memo;
    }

    /// <summary>
    /// Runs the same validation as the OK button and reports whether it accepted.
    /// </summary>
    internal bool AcceptForTest()
    {
        TryAccept();
        return DialogResult == DialogResult.OK;
    }

    private void Row(string label, Control input, int y)
    {
        // The label sits 4 px lower than its input so their text lines up; every input starts at x
        // = 110.
        Controls.Add(new StandardIconLabel { Text = label, Location = new Point(20, y + 4), AutoSize = true });
        input.Location = new Point(110, y);
        Controls.Add(input);
    }
}
