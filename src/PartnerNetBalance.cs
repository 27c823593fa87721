/*
 * Builds a net balance for every partner, keyed by partner id.
 */
namespace JalvaTec;

/// <summary>거래처별 순잔액 — 원장 잔액에서 수금(매출처)·지급(매입처) 합계를 뺀 값.</summary>
internal static class PartnerNetBalance {
    internal static Dictionary<long, decimal> All(AppDb db) {
        var raw = db.GetPartnerBalances();
        var collected = db.GetPaymentTotals("수금");
        var paid = db.GetPaymentTotals("지급");
        // For stores this is ledger minus collections; otherwise it is negated ledger minus
        // payments, so ledger -500 and paid 200 give 300. Missing totals count as zero.
        return db.GetPartners().ToDictionary(p => p.Id, p => p.Kind == PartnerKind.Store
            ? raw.GetValueOrDefault(p.Id) - collected.GetValueOrDefault(p.Id)
            : -raw.GetValueOrDefault(p.Id) - paid.GetValueOrDefault(p.Id));
    }
}
