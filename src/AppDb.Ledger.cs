using System.Data;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // ---------------- 세금계산서 합의 원장 ----------------

    /// <summary>A sale of a linked transaction as originally drafted.</summary>
    internal sealed partial record TaxLedgerSale;

    /// <summary>One row of the tax ledger history load.</summary>
    internal sealed record TaxLedgerHistory(long TransactionId, bool IsLinked, bool IsDeleted, bool Changed,
        decimal? LinkedTotal, decimal? LinkedTax, decimal? CurrentTotal, decimal? CurrentTax);

    private sealed class Lot
    {
        public long Id;
        public long ProductId;
        public DateTime Date;
        public decimal Remaining;
        public decimal UnitCost;
        public int Index;          // chronological position among the product's lots
        public long PartnerId;     // purchase partner (거래처) the lot was bought from; 0 = unknown
        public decimal Price;      // original receipt price
    }

    /// <summary>A receipt lot's live cost queue: taken quantities in allocation order + restore cursor.</summary>
    private sealed class LotQueue
    {
        public readonly List<Lot> Lots = new();
        private readonly List<(Lot Lot, decimal Qty, long PartnerId)> _taken =
            new();   // allocation order across consumers (last = most recently consumed)
        public int Head;    // restore/consume cursor: trailing exhausted lots are skipped on both sides

        /// <summary>
        /// Zero or negative quantities are not recorded, so Return never meets empty allocations.
        /// </summary>
        public void Took(Lot lot, decimal qty, long partnerId = 0L)
        { if (qty > 0) _taken.Add((lot, qty, partnerId)); }

        /// <summary>How many allocations this queue holds — a consumer snapshots this and hands it to
        /// TakenLotIdsSince.</summary>
        public int TakenCount => _taken.Count;
        public IEnumerable<long> TakenLotIdsSince(int start) => _taken.Skip(start).Select(t => t.Lot.Id);

        /// <summary>Hand <paramref name="qty"/> back, most recently consumed first: pass 1 restores only to
        /// allocations that drew from <paramref name="preferLotId"/> (and from <paramref name="partnerId"/>
        /// when given), pass 2 to allocations of <paramref name="partnerId"/>, pass 3 to the rest, reducing/
        /// dropping the allocations. Returns the quantity that could not be restored.</summary>
        public decimal Return(decimal qty, ref decimal cost, long partnerId = 0L, long preferLotId = 0L)
        {
            for (int pass = 0; pass < 3 && qty > 0; pass++)
                for (int i = _taken.Count - 1; i >= 0 && qty > 0; i--)
                {
                    var t = _taken[i];
                    // Pass 0 applies only when a lot id is given, and pass 1 only when a partner
                    // is given. Pass 2 accepts any allocation, so it reaches allocations the
                    // earlier passes skipped.
                    bool eligible = pass switch
                    {
                        0 => preferLotId > 0 && t.Lot.Id == preferLotId && (partnerId == 0 || t.PartnerId == partnerId),
                        1 => partnerId > 0 && t.PartnerId == partnerId,
                        _ => true,
                    };
                    if (!eligible) continue;
                    decimal give = Math.Min(t.Qty, qty);
                    t.Lot.Remaining += give;
                    // Cost is reduced at the lot's own unit cost, mirroring what Take added.
                    cost -= give * t.Lot.UnitCost;
                    qty -= give;
                    // Walking backwards lets RemoveAt drop a fully returned allocation without
                    // shifting the entries still to visit. A partial return keeps the allocation
                    // with its quantity reduced.
                    if (give == t.Qty) _taken.RemoveAt(i);
                    else _taken[i] = (t.Lot, t.Qty - give, t.PartnerId);
                    // Restored stock may sit before the cursor, so Head is pulled back to let the
                    // next Take draw from that lot again and keep allocation first-in, first-out.
                    if (t.Lot.Index < Head) Head = t.Lot.Index;
                }
            // Non-zero when the recorded allocations hold less than qty.
            return qty;
        }

        public decimal Take(decimal remaining, ref decimal cost, long partnerId = 0L)
        {
            SkipExhausted();
            for (int i = Head; i < Lots.Count && remaining > 0; i++)
            {
                var lot = Lots[i];
                if (lot.Remaining <= 0) continue;
                // With lots of 5 at 10 and 5 at 12, taking 7 adds 5×10 + 2×12 = 74 to cost and
                // returns 0. Asking for 12 returns the 2 that no lot could cover.
                decimal take = Math.Min(lot.Remaining, remaining);
                lot.Remaining -= take; remaining -= take; cost += take * lot.UnitCost;
                Took(lot, take, partnerId);
            }
            // Leaves Head on the first lot with stock, or at Lots.Count when every lot is empty.
            SkipExhausted();
            return remaining;
        }

        private void SkipExhausted() { while (Head < Lots.Count && Lots[Head].Remaining <= 0) Head++; }
    }

    private sealed class Bucket
    {
        public DateTime Date;
        public long TransactionId;
        public int Items;
        public decimal SaleAmount;
        public decimal Cost;
        public int UnknownCount;
        public decimal UnknownAmount;
        public readonly HashSet<long> Transactions = new();
        public int EstimatedCount;
        public string PartnerName = "";
    }

    /// <summary>Cost candidate for a product (name + specification + grade + unit + measure).</summary>
    private sealed record GroupCostCandidate(long ProductId, string ProductName, string Origin, string Spec,
        string Grade, string Unit, PackageMeasure Measure,
        decimal PurchasePrice, decimal CommissionRate, decimal CommissionPerUnit, DateTime Date, long ItemId);
}
