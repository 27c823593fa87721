/*
 * Collects one payment against a single receipt: the amount received, an optional discount, a
 * payment method and a note. After an OK result, the caller reads the outcome from Amount,
 * Discount and PaymentMemo, or from DeleteRequested. The constructor lays out the controls top to
 * bottom using a running y position. Passing an existing payment or discount puts the dialog into
 * edit mode, which prefills the fields and adds a delete button. Each amount box reformats itself
 * and recomputes the remaining balance as the user types, and Confirm validates the inputs before
 * writing the results.
 */
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 빠른 결제 창.
///  · 받은 돈(현금)과 깎아 준 돈(에누리)을 입력하고, 이번 전표에서 남은 돈은 외상으로 넘어갑니다.
/// existing/existingDiscount가 주어지면 '결제 내역 수정' 모드.
/// </summary>
internal sealed class PaymentQuickDialog : FitDialogForm
{
    /// <summary>
    /// The order here sets the order of the radio buttons. An existing memo's method is restored
    /// only when its first segment exactly matches one of these names.
    /// </summary>
    private static readonly string[] KnownMethods = { "현금", "카드", "계좌이체", "기타" };
    private readonly TextBox _amount = new();
    private readonly TextBox _memo = new();
    private readonly List<RadioButton> _methods = new();
    private readonly TextBox _discount = new();
    private readonly Label _remain = new() { AutoSize = true };
    /// <summary>
    /// When this is false, the discount box and the remainder label are never added, UpdateRemain
    /// returns at once, and Confirm treats the discount as 0.
    /// </summary>
    private readonly bool _discountEnabled;
    private readonly decimal _receiptTotal;

    public decimal Amount { get; private set; }
    /// <summary>
    /// Stays "현금" until Confirm sets it to the chosen method alone or to "method · note".
    /// </summary>
    public string PaymentMemo { get; private set; } = "현금";
    public decimal Discount { get; private set; }
    public bool DeleteRequested { get; private set; }
    public PaymentRecord? ExistingPayment { get; }
    public PaymentRecord? ExistingDiscount { get; }

    public PaymentQuickDialog(TransactionKind kind, string partnerName, decimal receiptTotal,
        decimal prevBalance, PaymentRecord? existing = null, PaymentRecord? existingDiscount = null,
        bool discountEnabled = false, decimal? startAmount = null)
    {
        _discountEnabled = discountEnabled;
        _receiptTotal = receiptTotal;
        ExistingPayment = existing;
        // A passed existing discount is ignored when discounts are disabled, so it affects neither
        // edit mode nor the balance shown.
        ExistingDiscount = discountEnabled ? existingDiscount : null;
        // 기존 에누리는 다시 입력받으므로 잔액에 되돌려 보여 준다.
        if (ExistingDiscount != null)
            prevBalance += ExistingDiscount.Amount;
        bool editing = existing != null || ExistingDiscount != null;
        bool sale = kind == TransactionKind.Sale;
        string PayWord = sale ? "수금" : "지급";

        Text = editing ? $"결제 내역 수정 ({PayWord})" : $"결제 ({PayWord})";
        // The extra 26 in edit mode is the height of the "기존 결제" summary row. The 66 for discounts
        // is the 40 for the discount row plus the 26 for the remainder label.
        ClientSize = new Size(480, (editing ? 314 : 288) + (discountEnabled ? 66 : 0));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        ScaleLayoutWithDpi = true;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        ModalWindowGuard.Attach(this);
        // The local Row function below captures y and advances it by 26 on each call, so the order
        // of the calls sets the vertical order of the rows.
        int y = 16;

        // 요약 (색 점 없이 크고 진한 글씨만 — 중요한 숫자는 크게)
        void Row(string label, string value, System.Drawing.Color? color = null)
        {
            Controls.Add(new StandardIconLabel { Text = label, Location = new Point(20, y),
                AutoSize = true, ForeColor = UiTheme.TextMuted });
            Controls.Add(new StandardIconLabel { Text = value, Location = new Point(150, y),
                AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold),
                ForeColor = color ?? UiTheme.TextPrimary });
            y += 26;
        }
        Row("거래처", partnerName);
        Row("이번 전표 금액", $"{UiHelpers.Money(receiptTotal)}원");
        // A zero or negative balance is shown as "없음", with the default text colour.
        Row(sale ? "현재 미수 잔액" : "현재 미지급 잔액",
            prevBalance > 0 ? $"{UiHelpers.Money(prevBalance)}원 (이번 전표 제외)" : "없음",
            prevBalance > 0 ? UiTheme.DangerDark : null);
        if (editing)
        {
            var done = new List<string>();
            if (existing != null) done.Add($"{existing.Date:yyyy-MM-dd} · {UiHelpers.Money(existing.Amount)}원 · {existing.Memo}");
            if (ExistingDiscount != null) done.Add($"에누리 {UiHelpers.Money(ExistingDiscount.Amount)}원");
            Row("기존 결제", string.Join(" · ", done), UiTheme.Success);
        }
        y += 4;

        Controls.Add(new StandardIconLabel { Text = $"{PayWord} 금액", Location = new Point(20, y + 8), AutoSize = true });
        _amount.Location = new Point(150, y);
        // Picks the start value in this order: startAmount, then the existing payment's amount,
        // then 0 when only a discount is being edited, and otherwise the full receipt total. For
        // example, editing a discount-only record on a 254,900 receipt starts the box at 0.
        decimal initial = startAmount
            ?? existing?.Amount
            ?? (ExistingDiscount != null ? 0 : receiptTotal);
        _amount.Text = initial.ToString("#,0.##");
        // The handler is attached after the initial text is set, so prefilling does not trigger a
        // reformat.
        _amount.TextChanged += (_, _) => { ReformatAmount(_amount); UpdateRemain(); };
        Controls.Add(_amount);
        y += 44;

        // 에누리 (할인) 입력란
        if (discountEnabled)
        {
            Controls.Add(new StandardIconLabel { Text = "에누리(할인)", Location = new Point(20, y + 6), AutoSize = true });
            _discount.Location = new Point(150, y);
            _discount.Text = ExistingDiscount == null ? "" : ExistingDiscount.Amount.ToString("#,0.##");
            _discount.TextChanged += (_, _) => { ReformatAmount(_discount); UpdateRemain(); };
            Controls.Add(_discount);
            var fill = UiHelpers.SoftButton("나머지 할인");
            fill.Location = new Point(290, y);
            fill.Width = 110;
            new HelpTip().SetToolTip(fill,
                "전표 금액에서 받은 돈을 뺀 나머지를 에누리(깎아 준 돈)로 넣습니다.\n" +
                "예: 254,900원 전표에 250,000원 받고 4,900원 깎아 줄 때.");
            fill.Click += (_, _) => FillRemainderDiscount();
            Controls.Add(fill);
            y += 40;

            _remain.Location = new Point(150, y);
            Controls.Add(_remain);
            y += 26;
            // Called once here because no TextChanged event has fired yet, and the label would
            // otherwise start empty.
            UpdateRemain();
        }

        string selectedMethod = "현금";
        string note = "";
        if (existing != null)
        {
            // Splits at the first " · " only, which is the format Confirm writes. "카드 · 3월분"
            // restores 카드 with the note 3월분. A memo with no known method prefix becomes the whole
            // note, and 현금 stays selected.
            string[] parts = existing.Memo.Split(" · ", 2);
            if (KnownMethods.Contains(parts[0].Trim()))
            {
                selectedMethod = parts[0].Trim();
                note = parts.Length > 1 ? parts[1] : "";
            }
            else note = existing.Memo;
        }
        Controls.Add(new StandardIconLabel { Text = "결제 수단", Location = new Point(20, y + 2), AutoSize = true });
        int x = 150;
        foreach (string m in KnownMethods)
        {
            var rb = new RadioButton { Text = m, Location = new Point(x, y), AutoSize = true, Checked = m == selectedMethod };
            _methods.Add(rb);
            Controls.Add(rb);
            // Four-letter names such as 계좌이체 get a 92-pixel step, and two-letter names get 64.
            x += m.Length > 2 ? 92 : 64;
        }
        y += 32;

        Controls.Add(new StandardIconLabel { Text = "메모", Location = new Point(20, y + 2), AutoSize = true });
        _memo.Location = new Point(150, y);
        _memo.Text = note;
        Controls.Add(_memo);
        y += 40;

        var save = UiHelpers.PrimaryButton(editing ? "✔ 이대로 수정" : $"💰 {PayWord} 처리");
        save.Location = new Point(252, y);
        save.Width = 130;
        save.Click += (_, _) => Confirm();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new Point(392, y);
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { save, cancel });

        if (editing)
        {
            var del = UiHelpers.SoftButton("🗑 이 결제 삭제");
            del.Location = new Point(20, y);
            // Empty parts are dropped, so the confirmation names only the records that exist,
            // joined by " + ".
            string what = string.Join(" + ", new[]
            {
                existing == null ? "" : $"{existing.Date:yyyy-MM-dd} {UiHelpers.Money(existing.Amount)}원 {PayWord}",
                ExistingDiscount == null ? "" : $"에누리 {UiHelpers.Money(ExistingDiscount.Amount)}원",
            }.Where(s => s.Length > 0));
            del.Click += (_, _) =>
            {
                if (MessageBox.Show(this, $"{what} 기록을 삭제할까요?\n(전표는 그대로 두고 {PayWord}만 삭제합니다 — 외상으로 돌아갑니다.)",
                        "결제 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Deletion also closes with OK, so callers must check DeleteRequested first.
                // Amount and Discount stay at their defaults in that case.
                DeleteRequested = true;
                DialogResult = DialogResult.OK;
            };
            Controls.Add(del);
        }

        AcceptButton = save;
        CancelButton = cancel;
        Shown += (_, _) => { _amount.Focus(); _amount.SelectAll(); };
    }

    /// <summary>입력칸의 숫자에 천 단위 콤마를 붙입니다.</summary>
    private static void ReformatAmount(TextBox box)
    {
        // Unparseable text is left untouched. Setting Text raises TextChanged again, but the
        // second pass finds the text already formatted and stops. For example, "1234567" becomes
        // "1,234,567".
        if (!decimal.TryParse(box.Text.Replace(",", "").Trim(), out decimal value)) return;
        string formatted = value.ToString("#,0.##");
        if (box.Text != formatted)
        {
            box.Text = formatted;
            // Moves the caret to the end, because replacing the text would otherwise reset its
            // position mid-typing.
            box.SelectionStart = box.Text.Length;
        }
    }

    /// <summary>
    /// Returns 0 for an empty box and null for unparseable text. UpdateRemain and
    /// FillRemainderDiscount treat null as 0, while Confirm rejects it.
    /// </summary>
    private static decimal? ParseMoney(TextBox box)
    {
        string t = box.Text.Replace(",", "").Trim();
        if (t.Length == 0) return 0m;
        return decimal.TryParse(t, out decimal v) ? v : null;
    }

    /// <summary>에누리란에 전표 금액과 받은 돈의 차액(나머지 할인)을 넣습니다.</summary>
    private void FillRemainderDiscount()
    {
        decimal received = ParseMoney(_amount) ?? 0;
        // For example, 254,900 − 250,000 = 4,900 goes into the discount box. When the received
        // amount is equal to or above the total, the box is cleared instead.
        decimal remainder = _receiptTotal - received;
        _discount.Text = remainder > 0 ? remainder.ToString("#,0.##") : "";
        UpdateRemain();
    }

    /// <summary>전표·받은 돈·에누리가 만든 외상 잔액을 표시합니다.</summary>
    private void UpdateRemain()
    {
        if (!_discountEnabled) return;
        // The remainder is the total minus the amount minus the discount. For example, 254,900 −
        // 250,000 − 4,900 = 0 shows that the receipt is closed, and a negative result shows the
        // overpayment, which comes off older credit.
        decimal remainder = _receiptTotal - (ParseMoney(_amount) ?? 0) - (ParseMoney(_discount) ?? 0);
        _remain.Text = remainder > 0
            ? "이번 전표에서 외상으로 남는 돈: " + UiHelpers.Money(remainder) + "원"
            : remainder < 0
                ? "전표 금액보다 " + UiHelpers.Money(-remainder) + "원 더 받음 (예전 외상에서 빠집니다)"
                : "이번 전표는 외상 없이 종료";
        _remain.ForeColor = remainder > 0 ? UiTheme.DangerDark : UiTheme.TextMuted;
    }

    private void Confirm()
    {
        var amount = ParseMoney(_amount);
        // When discounts are disabled this is 0, so the discount check passes and the hidden
        // discount box is never focused.
        var discount = _discountEnabled ? ParseMoney(_discount) : 0;
        if (discount == null || discount < 0)
        {
            MessageBox.Show(this, "에누리(할인)는 숫자로 입력해 주세요 (예: 4,900). 없으면 비워 두세요.", "결제");
            _discount.Focus();
            _discount.SelectAll();
            return;
        }
        // A zero amount is allowed only together with a positive discount, which allows a
        // discount-only record.
        if (amount == null || amount < 0 || (amount == 0 && discount == 0))
        {
            MessageBox.Show(this, "금액을 숫자로 입력해 주세요 (예: 150,000).", "결제");
            _amount.Focus();
            _amount.SelectAll();
            return;
        }
        Amount = amount.Value;
        Discount = discount.Value;
        // Falls back to "현금" if no radio button is checked.
        string method = _methods.FirstOrDefault(r => r.Checked)?.Text ?? "현금";
        string note = _memo.Text.Trim();
        PaymentMemo = note.Length > 0 ? method + " · " + note : method;
        DialogResult = DialogResult.OK;
    }

    /// <summary>테스트용</summary>
    internal void SetInputsForTest(string amount, string discount)
    {
        // Setting Text fires the same TextChanged handlers that typing does, so reformatting and
        // the remainder update run here as well.
        _amount.Text = amount;
        _discount.Text = discount;
    }
    internal void FillRemainderDiscountForTest() => FillRemainderDiscount();
    internal void ConfirmForTest() => Confirm();
    internal void RequestDeleteForTest()
    {
        DeleteRequested = true;
        DialogResult = DialogResult.OK;
    }
    internal string DiscountTextForTest => _discount.Text;
    internal string AmountTextForTest => _amount.Text;
    internal decimal ReceiptTotalForTest => _receiptTotal;
    internal string RemainTextForTest => _remain.Text;
    internal bool DiscountShownForTest => Controls.Contains(_discount);
}
