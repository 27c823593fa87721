/*
 * Registers a collection (수금) or a payment for one partner, with a date, an amount, a DC
 * (discount) amount, a method from a fixed list, a memo and, for collections only, a statement
 * checkbox. TryAccept closes the dialog with OK only when the amount or the DC is positive. The
 * caller then passes the same db and partner to Save. Save stores the payment and the DC together,
 * turns off statement display afterwards if the box was unchecked, and finally notifies the pet
 * based on the new balance.
 */
using Microsoft.Data.Sqlite;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>수금/지급 등록 창.</summary>
internal sealed class PaymentRegisterDialog : FitDialogForm
{
    /// <summary>
    /// Index 0, 계좌이체, is the default selection.
    /// </summary>
    private static readonly string[] Methods =
        ["계좌이체", "현금", "카드", "현금영수증", "상계", "기타"];

    private readonly DateTimePicker _date;
    private readonly TextBox _amount;
    private readonly TextBox _dc;
    private readonly Label _sum;
    private readonly ComboBox _method;
    private readonly TextBox _memo;
    private readonly string _kindLabel;
    private readonly CheckBox _onStatement;
    private readonly bool _askStatement;
    /// <summary>
    /// Suppresses only the message box in TryAccept. The accept decision itself is unchanged.
    /// </summary>
    internal bool QuietForTest;

    public PaymentRegisterDialog(string kindLabel, string partnerName, AppDb? db = null, long partnerId = 0)
    {
        _date = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
        _amount = new TextBox { Width = 160, TextAlign = HorizontalAlignment.Center, Font = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold) };
        _dc = new TextBox { Width = 160, TextAlign = HorizontalAlignment.Center, Font = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold) };
        _sum = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextMuted };
        _method = new ComboBox { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
        _memo = new TextBox { Width = 240 };
        _onStatement = new CheckBox
        {
            Text = "다음 거래명세표에 입금 내역 포함",
            AutoSize = true,
            Checked = true
        };
        _kindLabel = kindLabel;
        // 입금 내역을 거래명세표에 표시하지 않는 거래처에는 체크박스를 아예 없앤다.
        _askStatement = kindLabel == "수금"
            && (db == null || partnerId <= 0 || StatementBalanceSettings.ShowDeposits(db, partnerId));
        // The extra 30 pixels make room for the checkbox row at y 198.
        int bottom = _askStatement ? 234 : 204;

        Text = $"{kindLabel} 등록 — {partnerName}";
        ClientSize = new System.Drawing.Size(390, bottom + 54);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        ScaleLayoutWithDpi = true;

        void Row(string label, Control input, int y)
        {
            Controls.Add(new StandardIconLabel { Text = label, Location = new System.Drawing.Point(20, y + 4), AutoSize = true });
            input.Location = new System.Drawing.Point(110, y);
            Controls.Add(input);
        }
        Row("날짜", _date, 18);
        Row($"{kindLabel} 금액*", _amount, 54);
        Row("DC(할인·로스)", _dc, 90);
        _sum.Location = new System.Drawing.Point(276, 94);
        Controls.Add(_sum);
        // 결제수단은 선택형 (메모란에 결제수단을 따로 쓰지 않도록)
        _method.Items.AddRange(Methods);
        _method.SelectedIndex = 0;
        Row("결제수단", _method, 126);
        Row("메모", _memo, 162);
        if (_askStatement)
        {
            _onStatement.Location = new System.Drawing.Point(110, 198);
            Controls.Add(_onStatement);
        }
        new HelpTip
        {
            AutoPopDelay = 15000
        }.SetToolTip(_dc,
            "깎아 준 돈(에누리·할인·로스)을 적습니다.\n" +
            "받은 돈과 함께 원장에 한 줄로 보이고, 잔액에서는 둘 다 빠집니다.\n" +
            "거래명세서에는 '할인액'으로 따로 찍힙니다.");
        _amount.TextChanged += (_, _) => { Reformat(_amount); UpdateSum(); };
        _dc.TextChanged += (_, _) => { Reformat(_dc); UpdateSum(); };
        var ok = UiHelpers.PrimaryButton("등록");
        ok.Location = new System.Drawing.Point(110, bottom);
        ok.Click += (_, _) => TryAccept();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Location = new System.Drawing.Point(210, bottom);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(ok); Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        UpdateSum();
    }

    // ---- 입력값 ----
    public DateTime Date => _date.Value.Date;
    /// <summary>
    /// The value shown by the summary label and passed to Save comes from parsing the box text,
    /// which Reformat keeps as comma-grouped digits.
    /// </summary>
    public decimal Amount => UiHelpers.DecimalFrom(_amount.Text);
    public decimal Dc => UiHelpers.DecimalFrom(_dc.Text);
    public string Method => Convert.ToString(_method.SelectedItem) ?? "";
    /// <summary>
    /// Gives the method alone, or "method · memo", the same shape as the memos in
    /// PaymentQuickDialog.
    /// </summary>
    public string MemoText => string.IsNullOrWhiteSpace(_memo.Text)
        ? Method
        : Method + " · " + _memo.Text.Trim();

    /// <summary>숫자 칸에 3자리 콤마를 붙입니다(커서는 끝으로).</summary>
    private static void Reformat(TextBox box)
    {
        // Keeps only ASCII digits after ToAsciiDigit, so commas, letters and decimal points are
        // all dropped: "12,3a4" becomes "1,234", and "1.5" becomes "15".
        string digits = new(box.Text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        string formatted = digits.Length == 0 ? "" : decimal.Parse(digits).ToString("#,0");
        // The comparison stops the TextChanged re-entry caused by setting Text.
        if (box.Text != formatted)
        {
            box.Text = formatted;
            box.SelectionStart = formatted.Length;
        }
    }

    private void UpdateSum()
    {
        // Shows the total only when there is a DC. For example, 250,000 + 4,900 shows "합계
        // 254,900".
        _sum.Text = Dc > 0 ? "합계 " + UiHelpers.Money(Amount + Dc) : "";
    }

    private void TryAccept()
    {
        // Either a positive amount or a positive DC alone is enough to accept.
        if (Amount <= 0 && Dc <= 0)
        {
            if (!QuietForTest)
                MessageBox.Show(this, "금액을 입력하세요.", _kindLabel + " 등록");
            _amount.Focus();
            return;
        }
        DialogResult = DialogResult.OK;
    }

    /// <summary>결제와 에누리를 한 묶음으로 저장합니다.</summary>
    public long Save(AppDb db, long partnerId)
    {
        // The record is passed with id 0, and the id returned by the database is used for the
        // statement flag below. The DC memo is built from the raw memo text, so it does not
        // include the method.
        long paymentId = db.SavePaymentWithDc(
            new PaymentRecord(0, partnerId, _kindLabel, Date, Amount, MemoText, 0, 0), Dc,
            DcMemo(_memo.Text));
        // Runs after the save because it needs the new payment id. A checked box leaves the record
        // as stored.
        if (_askStatement && !_onStatement.Checked)
            db.SetPaymentOnStatement(paymentId, false);
        NotifyPet(db, partnerId);
        return paymentId;
    }

    /// <summary>
    /// 수금 후 잔액 상태에 맞는 순간을 펫에게 알려 줍니다.
    /// </summary>
    private void NotifyPet(AppDb db, long partnerId)
    {
        try
        {
            // A zero balance gives Match for both kinds. Otherwise only collections give Coin.
            if (db.GetPartnerBalance(partnerId) == 0)
                PetEvents.NotifyMoment(PetMoment.Match);
            else if (_kindLabel == "수금")
                PetEvents.NotifyMoment(PetMoment.Coin);
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException) { /* 펫 표현은 부차 */ }
    }

    /// <summary>
    /// DC 기록의 메모를 만듭니다 — 메모가 있으면 '에누리' 뒤에 붙입니다.
    /// </summary>
    internal static string DcMemo(string note) =>
        string.IsNullOrWhiteSpace(note) ? "에누리" : "에누리 · " + note.Trim();

    internal bool AskStatementForTest => _askStatement;
    internal void SetOnStatementForTest(bool on) => _onStatement.Checked = on;

    internal void TypeAmountForTest(string text) => _amount.Text = text;
    internal string AmountTextForTest => _amount.Text;

    /// <summary>테스트 등에서 입력값을 채웁니다.</summary>
    internal void SetForTest(DateTime date, decimal amount, decimal dc, string method = "현금", string memo = "")
    {
        _date.Value = date.Date;
        // Zero or negative values leave the box empty instead of showing "0".
        _amount.Text = amount > 0 ? amount.ToString("#,0") : "";
        _dc.Text = dc > 0 ? dc.ToString("#,0") : "";
        _method.SelectedItem = method;
        _memo.Text = memo;
    }
    internal string SumTextForTest => _sum.Text;
    internal bool AcceptForTest()
    {
        // 조용한 모드여도 TryAccept의 실제 판정(DialogResult)은 검증해야 한다 —
        // QuietForTest는 MessageBox 표시만 막는다.
        TryAccept();
        return DialogResult == DialogResult.OK;
    }
}
