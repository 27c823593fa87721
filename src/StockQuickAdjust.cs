/*
 * Corrects a linked product's stock from a counted quantity. Run reads the current on-hand figure
 * and gets the count from a small dialog or a test hook. It then saves the difference as one stock
 * adjustment dated today, and returns true only when an adjustment was written.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>입력 화면의 재고 칸에서 바로 재고 고치기 — 지금 장부 재고를 보여 주고, 센 수량(실사)을 넣으면
/// 그 차이를 재고 조정으로 남긴다. 고쳤으면 true. 품목이 연결되지 않은 줄은 고칠 수 없다.</summary>
internal static class StockQuickAdjust
{
    public const string Reason = "재고 바로 고침";

    /// <summary>테스트: 창 대신 새 재고 수량을 돌려준다(null = 취소).</summary>
    internal static Func<decimal, decimal?>? AnswerForTest;

    public static bool Run(IWin32Window owner, AppDb db, long productId, string name, string unit, bool suppressMessages)
    {
        // An unlinked row has no product id to adjust. The explanation is skipped when messages
        // are suppressed.
        if (productId <= 0)
        {
            if (!suppressMessages) MessageBox.Show(owner, "품목을 먼저 연결해야 재고를 고칠 수 있습니다.", "재고 고치기");
            return false;
        }
        // A product missing from the result counts as zero on hand.
        var onHand = db.GetOnHandByProducts(new[] { productId }).GetValueOrDefault(productId);
        // The test hook takes priority. With messages suppressed and no hook, nothing is asked and
        // the call ends as cancelled.
        decimal? counted = AnswerForTest is { } answer ? answer(onHand) : suppressMessages ? null : Ask(owner, name, unit, onHand);
        // A cancel or an unchanged count writes nothing. Otherwise the difference is saved: 12 on
        // hand and 9 counted stores -3, with the memo ending "12 → 9".
        if (counted is not { } now || now == onHand) return false;
        db.SaveStockAdjustments(new[] { (productId, now - onHand) }, DateTime.Today, Reason, $"{name} {onHand:0.##} → {now:0.##}");
        return true;
    }

    private static decimal? Ask(IWin32Window owner, string name, string unit, decimal onHand)
    {
        using var form = new FitDialogForm
        {
            Text = "재고 고치기 — " + name, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(380, 170), Font = UiHelpers.BaseFont,
        };
        var label = new Label { Location = new Point(16, 14), AutoSize = true, Text = $"지금 장부 재고: {onHand:#,0.##} {unit}\n센 수량(실제 남은 수량)을 넣으세요." };
        // The start value is clamped to the box's range, because NumericUpDown throws when given a
        // value outside its minimum and maximum.
        var box = new NumericUpDown { Location = new Point(16, 66), Width = 160, Minimum = -1_000_000, Maximum = 1_000_000, DecimalPlaces = 2, Value = Math.Max(-1_000_000m, Math.Min(1_000_000m, onHand)), TextAlign = HorizontalAlignment.Right };
        form.Controls.Add(new Label { Location = new Point(182, 70), AutoSize = true, Text = unit });
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Location = new Point(196, 118); ok.Size = new Size(80, 32);
        ok.DialogResult = DialogResult.OK;
        form.Controls.AddRange(new Control[] { label, box, ok });
        StandardForm.CancelButton(form, 284, 118, "취소", (_, _) => form.DialogResult = DialogResult.Cancel);
        form.AcceptButton = ok;
        form.Shown += (_, _) => { box.Focus(); box.Select(0, box.Text.Length); };
        return form.ShowDialog(owner) == DialogResult.OK ? box.Value : null;
    }
}
