/*
 * Shows a modal dialog after a return is saved, asking whether cash or a transfer was also
 * refunded, and returns the choice. The message wording depends on whether the transaction is a
 * sale or a purchase.
 */
namespace JalvaTec;

internal static class RefundPrompt
{
    internal static Func<decimal, RefundChoice>? ChoiceForTest;

    public static RefundChoice Ask(IWin32Window owner, TransactionKind kind, decimal amount)
    {
        using var form = new Form
        {
            Text = "반품 — 환불도 기록할까요?",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false,
            Font = UiHelpers.BaseFont,
            ClientSize = new Size(470, 170),
            BackColor = Color.White
        };
        var sale = kind == TransactionKind.Sale;
        form.Controls.Add(new StandardIconLabel
        {
            Text = "반품 " + UiHelpers.Money(amount) + "원을 저장했습니다. "
                + (sale ? "미수금에서 빠졌습니다.\n이미 받은 돈을 손님에게 돌려줬다면 환불도 기록하세요."
                        : "미지급금에서 빠졌습니다.\n이미 낸 돈을 매입처에서 돌려받았다면 환불도 기록하세요."),
            Location = new Point(18, 16), AutoSize = true
        });
        // Defaults to deducting only, so closing the window without clicking any button also
        // returns DeductOnly.
        var choice = RefundChoice.DeductOnly;
        Button Make(string text, RefundChoice c, int x, bool primary)
        {
            var button = primary ? UiHelpers.PrimaryButton(text) : UiHelpers.SoftButton(text);
            button.Location = new Point(x, 110);
            button.Width = 140;
            button.Height = 38;
            // Each button records its own choice, then setting DialogResult closes the modal form.
            button.Click += (_, _) => { choice = c; form.DialogResult = DialogResult.OK; };
            form.Controls.Add(button);
            return button;
        }
        Make("💵 현금 환불", RefundChoice.Cash, 18, false);
        Make("🏦 계좌 환불", RefundChoice.Transfer, 166, false);
        var deduct = Make(sale ? "미수금에서 차감만" : "미지급에서 차감만", RefundChoice.DeductOnly, 314, true);
        // Enter and Esc both map to the deduct-only button, so neither key can record a refund by
        // accident.
        form.AcceptButton = deduct;
        form.CancelButton = deduct;
        form.ShowDialog(owner);
        return choice;
    }
}
