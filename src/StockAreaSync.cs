/*
 * Keeps per-area stock in step with the phone ordering board. Payload gathers the areas, their
 * active items, pending local edits, known revisions, the stock ledger and workshop stock into one
 * anonymous object. SyncAsync posts that object through PoMobile and hands the response root to
 * db.MergeStockAreaCounts. It then stores the returned hash, which the next Payload sends back as
 * base_hash. Gate lets only one sync run at a time.
 */
using System.Globalization;

namespace JalvaTec;

internal static class StockAreaSync
{
    /// <summary>
    /// One slot, so a second SyncAsync waits for the running one to finish rather than being
    /// skipped.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// 창고별 재고를 폰 발주판과 맞춘다 — 위치·품목·PC 수정분을 올리고, 폰에서 센 수량을 받아 합친다.
    /// 폰 발주판이 꺼져 있으면 하지 않는다. 한 번에 하나만 돈다.
    /// </summary>
    internal static async Task SyncAsync(AppDb db)
    {
        // The enabled check comes before the gate, so a disabled board returns at once without
        // waiting.
        if (!PoMobile.Enabled(db)) return;
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The payload is built inside the gate, so it already reflects what the previous sync
            // merged.
            using var r = await PoMobile.PostStockAsync(db, Payload(db)).ConfigureAwait(false);
            db.MergeStockAreaCounts(r.RootElement);
            // The hash is saved only when the response holds it as a string; otherwise the old
            // value stays and is sent again as base_hash.
            if (r.RootElement.TryGetProperty("hash", out var h) && h.ValueKind == System.Text.Json.JsonValueKind.String)
                db.SaveSetting("stock.areas.remote_hash", h.GetString() ?? "");
        }
        finally { Gate.Release(); }
    }

    internal static object Payload(AppDb db)
    {
        // Only active products are keyed here. Area items for inactive or unknown products are
        // left out of areas, but edits and known do not filter on this.
        var products = db.GetProducts().Where(p => p.IsActive).ToDictionary(p => p.Id);
        var rows = db.GetStockAreaItems();
        // Product keys are sent as invariant-culture strings. Edits carry only rows that are
        // Pending and not in Conflict. The ledger is capped at 6000 rows, and its origin falls
        // back to "" when the product is not active.
        return new
        {
            base_hash = db.GetSetting("stock.areas.remote_hash", ""),
            areas = db.GetStockAreas().Select(a => new
            {
                id = a.Id,
                name = a.Name,
                items = rows.Where(i => i.AreaId == a.Id && products.ContainsKey(i.ProductId))
                    .Select(i =>
                    {
                        // Safe to index because the Where above already checked ContainsKey.
                        var p = products[i.ProductId];
                        return new
                        {
                            k = p.Id.ToString(CultureInfo.InvariantCulture),
                            name = p.Name,
                            origin = p.Origin,
                            spec = p.Spec,
                            unit = p.Unit
                        };
                    })
                    .ToArray()
            }).ToArray(),
            edits = rows.Where(i => i.Pending && !i.Conflict)
                .Select(i => new
                {
                    area = i.AreaId,
                    k = i.ProductId.ToString(CultureInfo.InvariantCulture),
                    qty = i.Quantity,
                    rev = i.LocalRevision,
                    base_rev = i.Revision
                })
                .ToArray(),
            known = rows.Select(i => new
            {
                area = i.AreaId,
                k = i.ProductId.ToString(CultureInfo.InvariantCulture),
                rev = i.Revision
            }).ToArray(),
            ledger = db.GetStockRows()
                .Select(s => new
                {
                    k = s.ProductId.ToString(CultureInfo.InvariantCulture),
                    name = s.Name,
                    origin = products.GetValueOrDefault(s.ProductId)?.Origin ?? "",
                    spec = s.Spec,
                    unit = s.Unit,
                    qty = s.OnHand
                })
                .Take(6000)
                .ToArray(),
            workshop = Workshop(db)
        };
    }

    /// <summary>
    /// Items are built only when the label feature is on; otherwise an empty array is sent
    /// alongside the flags.
    /// </summary>
    internal static object Workshop(AppDb db) => new
    {
        at = db.GetSetting("sync.shop_stock_at", ""),
        linked = SiblingSync.StockFromShop(db),
        enabled = LabelFeature.Enabled(db),
        items = LabelFeature.Enabled(db) ? WorkshopItems(db) : Array.Empty<object>()
    };

    private static object[] WorkshopItems(AppDb db)
    {
        var rows = db.GetLabelItems(true);
        // When not linked to the shop, each label item's own Stock text is used, and blank or
        // whitespace-only stock is skipped.
        if (!SiblingSync.StockFromShop(db))
        {
            // The display name is Alias when it is non-empty, else FullName.
            return rows.Where(i => i.Stock.Trim().Length > 0)
                .Select(i => new { name = i.Alias.Length > 0 ? i.Alias : i.FullName, qty = i.Stock })
                .Cast<object>().ToArray();
        }
        // When linked, shop stock is matched by FullName, not by Alias. Items without a non-empty
        // shop entry are dropped.
        var shop = SiblingSync.ShopStockByName(db);
        return rows.Where(i => shop.TryGetValue(i.FullName, out var s) && s.Length > 0)
            .Select(i => new { name = i.Alias.Length > 0 ? i.Alias : i.FullName, qty = shop[i.FullName] })
            .Cast<object>().ToArray();
    }
}
