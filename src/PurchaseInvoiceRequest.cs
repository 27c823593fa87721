/*
 * Builds, for each purchase partner with a nonzero invoiced total between from and to, a row that
 * splits that partner's counted payments into no-invoice-method amounts and other amounts, and
 * adds no-invoice payments made up to 62 days after the window that have no known period. Rows are
 * sorted by Target descending, then by partner name.
 */
namespace JalvaTec;

internal static class PurchaseInvoiceRequest
{
    public static List<Row> Plan(AppDb db, DateTime from, DateTime to)
    {
        var invoiced = db.GetPeriodLinesByPartner(TransactionKind.Purchase, from.Date, to.Date);
        // The fetch spans 13 months either side so that period-covering payments dated outside the
        // window can still be counted by Counts; discount memos are dropped.
        var payments = db.GetPayments(null, "지급", from.Date.AddMonths(-13),
            to.Date.AddMonths(13)).Where(p => !PaymentKinds.IsDiscount(p.Memo)).ToList();
        var partners = db.GetPartners().ToDictionary(p => p.Id);
        var rows = new List<Row>();
        foreach (var (id, inv) in invoiced)
        {
            if (!partners.TryGetValue(id, out var partner) || inv.Total == 0m) continue;
            var theirs = payments.Where(p => p.PartnerId == id).ToList();
            var periods = db.GetPayDcPeriods(id, "지급");
            var counted = theirs.Where(p => Counts(db, p, periods, from.Date, to.Date)).ToList();
            var noInv = counted.Where(p => TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo))
                               .Sum(p => p.Amount);
            // Only payments dated 1 to 62 days after to, with no known period, count here.
            var carded = theirs
                .Where(p => p.Date.Date > to.Date && p.Date.Date <= to.Date.AddDays(62)
                            && TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo)
                            && PayDc.KnownPeriod(db, p, TransactionKind.Purchase, periods) == null)
                .Sum(p => p.Amount);
            var other = counted.Sum(p => p.Amount) - noInv;
            rows.Add(new Row(partner, inv.Total, noInv, other, carded));
        }
        return rows.OrderByDescending(r => r.Target)
                   .ThenBy(r => r.Partner.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// The invoice window counts a payment by the day it was made — except a
    /// 카드·간편 payment that covers a whole period, which counts in the period
    /// it paid for.
    /// </summary>
    internal static bool Counts(AppDb db, PaymentRecord p, IReadOnlyDictionary<long, PayDcPeriod> periods,
        DateTime from, DateTime to)
    {
        var byDay = p.Date.Date >= from && p.Date.Date <= to;
        if (!TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo) ||
            PayDc.KnownPeriod(db, p, TransactionKind.Purchase, periods) is not { } period)
        {
            return byDay;
        }
        // A period wholly outside the window excludes the payment even if it was paid inside the
        // window.
        if (period.From > to || period.To < from) return false;
        // && binds before ||, so a period inside the window counts; otherwise the payment day
        // decides. For example, a period of Jan 20–Feb 10 with a February window counts only if
        // the payment was made in February.
        return period.From >= from && period.To <= to || byDay;
    }

    internal sealed record Row(Partner Partner, decimal Purchases, decimal NoInvoice, decimal OtherPaid,
        decimal LaterCard = 0m)
    {
        /// <summary>
        /// For example, Purchases 1,000 and NoInvoice 1,200 give a Target of 0, not -200.
        /// </summary>
        public decimal Target => Math.Max(0m, Purchases - NoInvoice);
    }
}
