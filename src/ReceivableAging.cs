/*
 * Ages outstanding counterparty balances into four day-range buckets. Compute pools every credit
 * (positive payments and negative transaction deltas) and spends it on charges in date order, so
 * only the unpaid remainders are aged against today. ComputeAll loads sale or purchase data per
 * counterparty from AppDb and runs Compute for each id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

internal static class ReceivableAging
{
    /// <summary>
    /// Labels line up by index with the four entries of Aging.Buckets.
    /// </summary>
    internal static readonly string[] BucketNames = { "0~30일", "31~60일", "61~90일", "90일 넘음" };

    internal sealed record Aging(decimal[] Buckets, int OldestDays, DateTime? LastPayDate, DateTime? LastRecordDate = null)
    {
        public decimal Sum => Buckets.Sum();
    }

    internal static Aging Compute(
        IEnumerable<(DateTime Date, decimal Delta)> transactions,
        IEnumerable<(DateTime Date, decimal Amount)> payments,
        DateTime today)
    {
        var txs = transactions.ToList();
        var pays = payments.ToList();

        // FIFO carry-over payments/credits are applied against the oldest charges first.
        decimal carry = pays.Where(p => p.Amount > 0).Sum(p => p.Amount)
                      + txs.Where(t => t.Delta < 0).Sum(t => -t.Delta);

        // Negative payments are flipped into positive charges so that they are aged like sales or
        // purchases.
        var charges = txs.Where(t => t.Delta > 0)
            .Concat(pays.Where(p => p.Amount < 0).Select(p => (Date: p.Date, Delta: -p.Amount)))
            .OrderBy(t => t.Date);

        var buckets = new decimal[4];
        int oldest = 0;
        foreach (var (date, remaining0) in charges)
        {
            // With 100 of credit and charges of 60 (10 days old) then 80 (45 days old), the first
            // is fully covered and 40 of the second goes into bucket 1.
            var used = Math.Min(Math.Max(carry, 0), remaining0);
            carry -= used;
            var remaining = remaining0 - used;
            if (remaining <= 0) continue;
            // Dates after today clamp to 0 days, so they land in bucket 0.
            int days = Math.Max(0, (today.Date - date.Date).Days);
            int idx = days <= 30 ? 0 : days <= 60 ? 1 : days <= 90 ? 2 : 3;
            buckets[idx] += remaining;
            if (days > oldest) oldest = days;
        }
        // This is null when there are no positive payments.
        var lastPayDate = pays.Where(p => p.Amount > 0).Select(p => (DateTime?)p.Date).DefaultIfEmpty(null).Max();
        // 합계: 양수(미수↑/매입↑)·음수(수금/매출환입/매입환출) 모두 잡힌 가장 최근 거래일.
        var lastRecordDate = pays.Where(p => p.Amount != 0).Select(p => (DateTime?)p.Date)
            .Concat(txs.Where(t => t.Delta != 0).Select(t => (DateTime?)t.Date)).DefaultIfEmpty(null).Max();
        return new Aging(buckets, oldest, lastPayDate, lastRecordDate);
    }

    /// <summary>All counterparties' remaining-debt aging in two bulk queries (matches Compute semantics).</summary>
    internal static Dictionary<long, Aging> ComputeAll(AppDb db, bool receivable, DateTime today)
    {
        var txs = db.GetAgingTransactions(receivable ? TransactionKind.Sale : TransactionKind.Purchase, today);
        var pays = db.GetAgingPayments(receivable ? "수금" : "지급", today);
        var result = new Dictionary<long, Aging>();
        // An id found in only one source gets an empty list for the other.
        foreach (var id in txs.Keys.Union(pays.Keys))
            result[id] = Compute(txs.GetValueOrDefault(id) ?? new(), pays.GetValueOrDefault(id) ?? new(), today);
        return result;
    }
}
