using System.Linq;

namespace JalvaTec;

/// <summary>전표를 저장할 때 결제를 장부에 함께 반영하는 쪽 / 에누리를 별건으로 나누고 같은 전표에 묶습니다.</summary>
internal static class SlipPayments
{
    internal const string DiscountMemo = "에누리";
    /// <summary>이 전표의 결제(에누리·환불이 아닌 마지막 건)를 찾습니다.</summary>
    public static PaymentRecord? MainPayment(AppDb db, long transactionId)
    {
        if (transactionId <= 0) return null;
        // Discount and refund rows are skipped. With several plain payments, the last one is
        // treated as the main one.
        return db.GetPaymentsByTransaction(transactionId).LastOrDefault(p => !PaymentKinds.IsDiscount(p.Memo) && !Refunds.IsRefund(p));
    }

    /// <summary>에누리 결제(없으면 null) — 본 결제와 별건으로 읽습니다.</summary>
    public static PaymentRecord? DiscountPayment(AppDb db, long transactionId)
    {
        if (transactionId <= 0) return null;
        return db.GetPaymentsByTransaction(transactionId).LastOrDefault(p => PaymentKinds.IsDiscount(p.Memo));
    }

    /// <summary>대화상자 결과를 장부에 반영 — 기존 결제가 다른 전표에 묶여 있으면 차액만 이 전표에 새로 넣고 <c>true</c>를 돌려줍니다.</summary>
    public static bool Apply(AppDb db, PaymentQuickDialog dialog, long partnerId, string payKind, DateTime date, long transactionId)
    {
        var existing = dialog.ExistingPayment ?? dialog.ExistingDiscount;
        // These rows belong to another slip, so they are left untouched and only the increase is
        // added here. E.g. existing 30,000 and dialog 50,000 → a new 20,000 row; a lower amount
        // gives 0 and adds nothing.
        if (existing != null && existing.TransactionId != transactionId)
        {
            // A delete request on rows tied to another slip changes nothing, yet still returns
            // true.
            if (!dialog.DeleteRequested)
            {
                // 에누리는 본 결제와 별건으로 묶습니다.
                Upsert(db, null, Math.Max(0m, dialog.Amount - (dialog.ExistingPayment?.Amount ?? 0m)), dialog.PaymentMemo, partnerId, payKind, date, transactionId);
                Upsert(db, null, Math.Max(0m, dialog.Discount - (dialog.ExistingDiscount?.Amount ?? 0m)), DiscountMemo, partnerId, payKind, date, transactionId);
                db.RelinkSlipPaymentGroup(transactionId);
            }
            return true;
        }
        var main = dialog.ExistingPayment;
        var disc = dialog.ExistingDiscount;
        if (dialog.DeleteRequested)
        {
            if (main != null) db.DeletePayment(main.Id);
            if (disc != null) db.DeletePayment(disc.Id);
            return false;
        }
        Upsert(db, main, dialog.Amount, dialog.PaymentMemo, partnerId, payKind, date, transactionId);
        Upsert(db, disc, dialog.Discount, DiscountMemo, partnerId, payKind, date, transactionId);
        // Relinked after both rows are settled, so the group reflects the final rows.
        db.RelinkSlipPaymentGroup(transactionId);
        return false;
    }

    /// <summary>한 종류 결제칸의 반영 — 금액이 있으면 기존 행을 고치거나 새로 넣고, 비면 기존 행을 지웁니다.</summary>
    private static void Upsert(AppDb db, PaymentRecord? existing, decimal amount, string memo, long partnerId, string payKind, DateTime date, long transactionId)
    {
        if (amount > 0)
        {
            if (existing != null)
            {
                // The recheck flag is set only when the partner or pay kind changes.
                bool recheck = existing.PartnerId != partnerId || existing.Kind != payKind;
                db.UpdatePayment(existing with { PartnerId = partnerId, Kind = payKind, Date = date, Amount = amount, Memo = memo }, recheck);
            }
            else db.SavePayment(new PaymentRecord(0, partnerId, payKind, date, amount, memo, transactionId, 0));
        }
        else if (existing != null) db.DeletePayment(existing.Id);
    }
}
