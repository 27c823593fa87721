/*
 * Builds an in-memory catalog of items for HHT devices from product, barcode-map, last-purchase
 * and stock data, and caches it. Get holds a lock and returns the cached catalog only if four
 * things hold: the same database instance is passed, AppDb.DataVersion is unchanged, the catalog
 * is less than a minute old and the clock has not gone back past its build time. Otherwise Get
 * rebuilds the catalog, and Invalidate drops it. Build gathers each product's barcodes, packs, buy
 * price and stock, hashes them into a signature and has StampHhtItems turn the signatures into
 * per-item timestamps. It then assembles the list, the id index and the sorted barcode index.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// HHT 로 보내는 품목 카탈로그 — 한 번 계산해 1분간 재사용한다. data_version 이 바뀌거나 다른 DB를 넘기면
/// 즉시 다시 만든다. 시계가 뒤로 간 경우에도 다시 만든다.
/// </summary>
internal sealed class HhtCatalog
{
    /// <summary>
    /// A single lock shared by Get and Invalidate, so a rebuild and the store of its result happen
    /// as one step and concurrent callers wait instead of building twice.
    /// </summary>
    private static readonly object Gate = new();
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Swappable time source; the same value drives the age check, BuiltAt and the fallback stamps.
    /// </summary>
    internal static Func<DateTime> Clock = () => DateTime.Now;

    /// <summary>
    /// Null means nothing is cached; the stored Db is compared by reference, not by contents.
    /// </summary>
    private static (AppDb Db, long Version, HhtCatalog Catalog)? _cache;

    public required List<HhtItem> Items { get; init; }
    public required Dictionary<long, HhtItem> ById { get; init; }

    /// <summary>바코드 → (품목, 그 바코드 한 번에 들어가는 수량). 수량 오름차순·사용 중 품목 먼저·Id 순.</summary>
    public required Dictionary<string, List<(HhtItem Item, decimal Qty)>> ByBarcode { get; init; }

    public DateTime BuiltAt { get; init; }

    public static HhtCatalog Get(AppDb db, bool force = false)
    {
        lock (Gate)
        {
            var version = AppDb.DataVersion;
            var now = Clock();
            // Worked case: built at 10:00:00, a call at 10:00:59 reuses it, while at 10:01:00 the
            // difference equals MaxAge, is not less, and forces a rebuild.
            if (!force && _cache is { } cached && ReferenceEquals(cached.Db, db) && cached.Version == version
                && now - cached.Catalog.BuiltAt < MaxAge && now >= cached.Catalog.BuiltAt)
                return cached.Catalog;
            var built = Build(db, now);
            // The cache is replaced only after Build returns, so an exception in Build leaves the
            // previous entry in place.
            _cache = (db, version, built);
            return built;
        }
    }

    internal static void Invalidate()
    {
        lock (Gate)
        {
            _cache = null;
        }
    }

    /// <summary>상품코드가 12~14자리 숫자이고 검증 숫자가 맞으면 바코드로 본다.</summary>
    private static bool LooksLikeBarcode(string code) =>
        code.Length is >= 12 and <= 14 && code.All(char.IsAsciiDigit) && BarcodeCheck.IsValid(code);

    private static HhtCatalog Build(AppDb db, DateTime now)
    {
        var products = db.GetProducts("");
        var barcodeMap = db.GetHhtBarcodeMap();
        var lastPurchases = db.GetHhtLastPurchase();
        var onHand = db.GetStockRows("", "", false).ToDictionary(r => r.ProductId, r => r.OnHand);

        var prepared = new List<(Product Product, List<string> Barcodes, List<HhtPack> Packs, decimal BuyPrice, long LastPurchase, decimal OnHand)>(products.Count);
        var signatures = new Dictionary<long, string>(products.Count);
        // Sorting by Id fixes the order of the prepared list and therefore of Items.
        foreach (var product in products.OrderBy(x => x.Id))
        {
            var barcodes = new List<string>();
            var packs = new List<HhtPack>();
            if (barcodeMap.TryGetValue(product.Id, out var mapped))
            {
                // Barcodes go in by ascending quantity, then ordinal text; for (B,6),(A,1) this
                // gives barcodes [A,B] and packs [B×6].
                foreach (var (barcode, qty) in mapped.OrderBy(x => x.Item2).ThenBy(x => x.Item1, StringComparer.Ordinal))
                {
                    if (!barcodes.Contains(barcode))
                        barcodes.Add(barcode);
                    // A quantity of 1 or less is a single unit and does not count as a pack.
                    if (qty > 1m)
                        packs.Add(new HhtPack(barcode, qty));
                }
            }

            var code = (product.Code ?? "").Trim();
            // The product's own code is added last, and only when it is not already mapped; having
            // no pack entry, it later resolves to quantity 1.
            if (LooksLikeBarcode(code) && !barcodes.Contains(code))
                barcodes.Add(code);

            decimal buyPrice;
            long lastPurchase;
            // Without a recorded purchase, the default purchase price is used and the
            // last-purchase value is 0.
            if (lastPurchases.TryGetValue(product.Id, out var last))
            {
                buyPrice = last.Item1;
                lastPurchase = last.Item2;
            }
            else
            {
                buyPrice = product.DefaultPurchasePrice;
                lastPurchase = 0L;
            }
            // A product with no stock row gets 0 on hand.
            var stock = onHand.GetValueOrDefault(product.Id);
            prepared.Add((product, barcodes, packs, buyPrice, lastPurchase, stock));

            // 내용이 바뀌었는지 판단하는 서명 — 필드를 구분 문자로 이어 SHA-256 앞 12바이트를 쓴다.
            var signature = string.Join("\u001F",
                product.Code,
                product.Name,
                product.Spec,
                product.Unit,
                product.Origin,
                product.Category,
                product.DefaultSalePrice.ToString(CultureInfo.InvariantCulture),
                buyPrice.ToString(CultureInfo.InvariantCulture),
                lastPurchase,
                stock.ToString(CultureInfo.InvariantCulture),
                product.IsActive ? "1" : "0",
                string.Join(",", barcodes),
                string.Join(",", packs.Select(x => x.Barcode + "x" + x.Qty.ToString(CultureInfo.InvariantCulture))));
            // Only the first 12 bytes of the hash are kept, giving 24 hex characters; any change
            // to stock, price or barcodes changes it.
            signatures[product.Id] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)), 0, 12);
        }

        Dictionary<long, DateTime> stamps;
        try
        {
            stamps = db.StampHhtItems(signatures, now);
        }
        catch (Exception)
        {
            // If stamping throws, every item is stamped with the build time instead.
            stamps = signatures.Keys.ToDictionary(k => k, _ => now);
        }

        var items = new List<HhtItem>(prepared.Count);
        var byId = new Dictionary<long, HhtItem>(prepared.Count);
        var byBarcode = new Dictionary<string, List<(HhtItem Item, decimal Qty)>>(StringComparer.Ordinal);
        foreach (var entry in prepared)
        {
            var product = entry.Product;
            // The unit falls back to "개". Pack quantity is the largest pack or 1, and a missing
            // stamp uses now, formatted to the second.
            var item = new HhtItem(
                product.Id,
                product.Code ?? "",
                entry.Barcodes,
                product.Name,
                product.Spec ?? "",
                string.IsNullOrWhiteSpace(product.Unit) ? "개" : product.Unit,
                product.Origin ?? "",
                product.Category ?? "",
                entry.BuyPrice,
                product.DefaultSalePrice,
                entry.OnHand,
                entry.LastPurchase,
                entry.Packs.Count > 0 ? entry.Packs.Max(x => x.Qty) : 1m,
                entry.Packs,
                product.IsActive,
                stamps.GetValueOrDefault(product.Id, now).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            items.Add(item);
            byId[product.Id] = item;
            foreach (var code in entry.Barcodes)
            {
                if (!byBarcode.TryGetValue(code, out var list))
                    byBarcode[code] = list = new List<(HhtItem Item, decimal Qty)>();
                // Each barcode records the quantity that barcode stands for in this item: its pack
                // quantity, or 1 when it is not a pack.
                list.Add((item, entry.Packs.FirstOrDefault(x => x.Barcode == code)?.Qty ?? 1m));
            }
        }

        foreach (var list in byBarcode.Values)
        {
            // Order is ascending quantity, then active before inactive (true compares above
            // false), then Id; with the same barcode at quantity 1, active item 9 precedes
            // inactive item 5.
            list.Sort((a, b) =>
            {
                var cmp = a.Qty.CompareTo(b.Qty);
                if (cmp == 0)
                    cmp = b.Item.Active.CompareTo(a.Item.Active);
                if (cmp == 0)
                    return a.Item.Id.CompareTo(b.Item.Id);
                return cmp;
            });
        }

        // BuiltAt is the same instant used for the stamps, so the age check measures from the
        // start of this build.
        return new HhtCatalog { Items = items, ById = byId, ByBarcode = byBarcode, BuiltAt = now };
    }
}

/// <summary>HHT 로 보내는 품목 한 줄.</summary>
internal sealed record HhtLine(int No, string Barcode, string MatchedBarcode, long GoodsId, string Name, string Spec,
    string Unit, string Origin, string Code, decimal Qty, decimal BuyPrice, decimal? SalePrice, decimal UnitQty,
    string Note, bool Unknown);
