using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// The cost-side data behind the profit report: per purchased item, the
// purchase line's commission is folded into the unit cost.

internal sealed partial class AppDb
{
    // ---------- Profit report data (읽기 전용, purchase side only) ----------
    // Purchase cost per item = the most recent purchase's unit cost with its commission;
    // items never purchased fall back to the product's default purchase price.
    // The purchase scan is cached against the ledger stamp.

    public (Dictionary<long, decimal> ById, Dictionary<string, decimal> ByName) BuildPurchaseCostMap()
    {
        using var conn = Open();
        var stamp = ReadLedgerStamp(conn);
        var cached = _purchaseCostCache;
        // Rescan purchases only when the ledger stamp differs from the cached one.
        if (cached is null || cached.Stamp != stamp)
        {
            var scanned = (new Dictionary<long, decimal>(), new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase));
            using (var cmd = conn.CreateCommand())
            {
                // Newest purchase first (by date, then line id), so the first row seen per product
                // id or name is the latest cost.
                cmd.CommandText = """
                    select coalesce(ti.product_id, 0), ti.product_name, abs(ti.unit_price), abs(coalesce(ti.commission_amount, 0)), abs(ti.quantity)
                    from transaction_items ti
                    join transactions t on t.id = ti.transaction_id
                    where t.kind = 'Purchase' and abs(ti.quantity) > 0 and abs(ti.unit_price) > 0
                    order by t.tx_date desc, ti.id desc
                    """;
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    long pid = r.GetInt64(0);
                    var n = r.GetString(1).Trim();
                    // Absolute values keep negative or return entries from turning the cost
                    // negative.
                    decimal price = r.GetDecimal(2), commission = r.GetDecimal(3), qty = r.GetDecimal(4);
                    decimal cost = PurchaseMath.EffectiveUnitCost(price, qty, commission, 0m);
                    // Keep only the first, newest cost per key. Id 0 means the line has no product
                    // link, so it is keyed by name only.
                    if (pid > 0 && !scanned.Item1.ContainsKey(pid)) scanned.Item1[pid] = cost;
                    if (n.Length > 0 && !scanned.Item2.ContainsKey(n)) scanned.Item2[n] = cost;
                }
            }
            cached = new Cached<(Dictionary<long, decimal> ById, Dictionary<string, decimal> ByName)>(stamp, scanned);
            _purchaseCostCache = cached;
        }
        // Hand back copies, topped up with the products' default purchase prices.
        var byId = new Dictionary<long, decimal>(cached.Value.Item1);
        // Pass the comparer again, or the copy would match names case-sensitively. The copies keep
        // callers from changing the cached maps.
        var byName = new Dictionary<string, decimal>(cached.Value.Item2, StringComparer.OrdinalIgnoreCase);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "select id, name, default_purchase_price from products where default_purchase_price > 0";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long pid = r.GetInt64(0); var n = r.GetString(1).Trim(); decimal p = r.GetDecimal(2);
                // Default prices only fill gaps and never replace a purchased cost. They are read
                // on every call, not cached.
                if (!byId.ContainsKey(pid)) byId[pid] = p;
                if (n.Length > 0 && !byName.ContainsKey(n)) byName[n] = p;
            }
        }
        return (byId, byName);
    }

    /// <summary>Sale profit grouped per partner (or per transaction). A line's cost is its manual unit cost × quantity
    /// when set, otherwise its FIFO cost, otherwise the purchase cost map (counted as estimated); lines without any
    /// cost are counted apart as unknown and left out of the profit.</summary>
    public List<ProfitRow> GetSaleProfit(DateTime from, DateTime to, bool byTransaction, long partnerId = 0)
    {
        var costs = BuildPurchaseCostMap();
        var costById = costs.ById;
        var costByName = costs.ByName;
        var saleCosts = FifoCostsShared();
        var rows = new List<ProfitRow>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"""
            select t.id, t.tx_date, t.partner_id, p.name,
                   coalesce(ti.product_id, 0), ti.product_name, ti.quantity, ti.amount, ti.id, ti.manual_unit_cost
            from transactions t
            join partners p on p.id = t.partner_id
            join transaction_items ti on ti.transaction_id = t.id
            where t.kind = 'Sale' and t.tx_date between @from and @to{(partnerId != 0 ? " and t.partner_id = @partner_id" : string.Empty)}
            order by t.tx_date, t.id
            """;
        // Dates are passed as invariant yyyy-MM-dd text, and between includes both ends.
        AddParam(cmd, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@partner_id", partnerId);
        var buckets = new Dictionary<string, Bucket>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            long txId = reader.GetInt64(0);
            var txDate = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
            var partnerName = reader.GetString(3);
            long productId = reader.GetInt64(4);
            var productName = reader.GetString(5).Trim();
            decimal qty = reader.GetDecimal(6), amount = reader.GetDecimal(7);
            long saleItemId = reader.GetInt64(8);
            // Zero-amount lines are skipped entirely and count toward neither items nor
            // transactions.
            if (amount == 0) continue;
            // Per-partner buckets are keyed by name, so partners with the same name share a row.
            var key = byTransaction ? txId.ToString(CultureInfo.InvariantCulture) : partnerName;
            if (!buckets.TryGetValue(key, out var bucket))
                buckets[key] = bucket = new Bucket { Date = txDate, TransactionId = byTransaction ? txId : 0, PartnerName = partnerName };
            // A bucket's date is its latest transaction date.
            if (txDate > bucket.Date) bucket.Date = txDate;
            bucket.SaleAmount += amount; bucket.Transactions.Add(txId); bucket.Items++;
            if (!reader.IsDBNull(9))
            {
                // Manual unit cost: the line's cost is quantity × that cost.
                bucket.Cost += reader.GetDecimal(9) * qty;
            }
            else if (saleCosts.TryGetValue(saleItemId, out var saleCost) && !saleCost.Unknown)
            {
                // FIFO cost is already a line total, so it is not multiplied by quantity.
                bucket.Cost += saleCost.Cost;
                if (saleCost.Estimated) bucket.EstimatedCount++;
            }
            else
            {
                // No FIFO cost: fall back to the purchase cost by product id, then by name, else unknown.
                decimal? c = productId > 0 && costById.TryGetValue(productId, out var cid) ? cid
                           : costByName.TryGetValue(productName, out var cn) ? cn : null;
                if (c is decimal cv)
                {
                    bucket.Cost += cv * qty;
                    bucket.EstimatedCount++; // no lot link → fallback cost, flagged as estimated
                }
                else { bucket.UnknownCount++; bucket.UnknownAmount += amount; }
            }
        }
        foreach (var (key, bucket) in buckets)
        {
            // Unknown-cost lines are left out of both revenue and cost. For example, sales 1000
            // with 200 unknown and cost 500 give profit 300.
            decimal saleKnown = bucket.SaleAmount - bucket.UnknownAmount;
            // Per-transaction rows count lines; per-partner rows count transactions.
            rows.Add(new ProfitRow(bucket.Date, bucket.TransactionId, bucket.PartnerName,
                byTransaction ? bucket.Items : bucket.Transactions.Count,
                bucket.SaleAmount, bucket.Cost, saleKnown - bucket.Cost,
                bucket.UnknownCount, bucket.UnknownAmount, bucket.EstimatedCount));
        }
        // Per-transaction rows are listed newest first; per-partner rows by highest profit.
        return byTransaction
            ? rows.OrderByDescending(x => x.Date).ThenByDescending(x => x.TransactionId).ToList()
            : rows.OrderByDescending(x => x.Profit).ToList();
    }
}
