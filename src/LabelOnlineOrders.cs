/*
 * Builds one day's list of online label orders from two sources: order JSON passed in from the
 * server, and order-link messages saved in the local database. Server rows are added first, and a
 * saved message whose order number was already listed is dropped. Each row gets a count of
 * delivered lines, an add or revised tag, a received time and an applied flag. The applied flag is
 * read from a setting keyed by the lowercased order number. LabelHqIds fills in missing partner
 * and product numbers, first from saved settings and then by name lookup in the head-office
 * catalog, so that server orders can be matched to local stores.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>웹 주문(서버 + 내 기기에 적힌 주문 페이지)을 라벨 주문 목록용으로 모은다.</summary>
internal static class LabelOnlineOrders
{
    /// <summary>
    /// Applied marks are settings named by this prefix plus the lowercased order number, so
    /// mixed-case numbers share one key.
    /// </summary>
    private const string AppliedPrefix = "label.co.applied.";

    public static List<Order> For(AppDb db, DateTime day, IReadOnlyList<JsonElement>? server = null)
    {
        var rows = new List<Order>();

        if (server is not null && server.Count > 0)
        {
            // Partner ids are filled in so FindStore can match a server order to a local store;
            // with no match, the order's own label text becomes the store name.
            var stores = LabelHqIds.Stores(db, db.GetLabelStores());
            var hqItems = LabelHqIds.Items(db, db.GetLabelItems()).Where(i => i.IsActive && i.ProductId > 0)
                .Select(i => i.ProductId.ToString(CultureInfo.InvariantCulture)).ToHashSet(StringComparer.Ordinal);
            foreach (var o in server)
            {
                // Orders without a string order_id are skipped. Lowercasing matches the lowercased
                // numbers taken from saved messages, so the duplicate check below lines them up.
                var no = S(o, "order_id").ToLowerInvariant();
                if (no.Length == 0) continue;
                // 배달하는 줄(qty > 0)만 센다. 반환(음수/0) 줄은 주문 줄 수에 넣지 않는다.
                var deliver = o.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array
                    ? ls.EnumerateArray().Count(l => l.TryGetProperty("qty", out var q) && q.ValueKind == JsonValueKind.Number
                                                     && q.GetDecimal() > 0 && !StoreOrderLink.IsReturnLine(l))
                    : 0;
                // An order of kind "add" gets only the add tag, even if it also has a revises
                // value.
                var tag = S(o, "kind") == "add" ? " · ➕ 추가" : S(o, "revises").Length > 0 ? " · ✏ 고친 주문" : "";
                // "at" is Unix time in seconds, possibly fractional; 1.5 becomes 1500 ms before it
                // is converted to local hour and minute.
                var at = o.TryGetProperty("at", out var on) && on.ValueKind == JsonValueKind.Number
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)(on.GetDouble() * 1000)).ToLocalTime().ToString("HH:mm 받음", CultureInfo.InvariantCulture) : "";
                var name = LabelKakaoOrder.FindStore(o, stores)?.Name ?? S(o, "label");
                rows.Add(new Order(no, name, deliver, at, tag, "", AppliedText(db, no).Length > 0, o));
            }
        }

        // Holds the server order numbers, so shown.Add below rejects a saved message for an order
        // the server already listed.
        var shown = rows.Select(r => r.No).ToHashSet(StringComparer.Ordinal);
        string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        foreach (var r in db.GetCustomerOrders(day.Date, day.Date))
        {
            // Only order-link messages count, and a message marked as replaced by a revised order
            // is skipped.
            if (r.ContactName != "📝 주문 링크" || r.Status == "바뀜(고친 주문 있음)")
                continue;
            // A message with no "※ 주문 번호" marker followed by 8 to 32 hex digits is ignored.
            var f = NoRe.Match(r.RawText);
            if (!f.Success) continue;
            var no = f.Groups[1].Value.ToLowerInvariant();
            if (!shown.Add(no)) continue;
            // Here every non-blank line not starting with ※ counts, unlike server rows, which
            // count only positive, non-return lines.
            var deliver = r.RawText.Replace("\r", "").Split('\n')
                .Count(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('※'));
            var tag = r.RawText.Contains("➕ 추가 주문", StringComparison.Ordinal) ? " · ➕ 추가"
                : r.RawText.Contains("✏ 고친 주문", StringComparison.Ordinal) ? " · ✏ 고친 주문" : "";
            // If At cannot be parsed, the received text stays empty.
            var at = DateTime.TryParse(r.CreatedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString("HH:mm 받음", CultureInfo.InvariantCulture) : "";
            rows.Add(new Order(no, r.StoreName, deliver, at, tag, r.RawText, AppliedText(db, no).Length > 0));
        }
        return rows;
    }

    public static string AppliedText(AppDb db, string no) => db.GetSetting(AppliedPrefix + no.ToLowerInvariant(), "");
    public static void MarkApplied(AppDb db, string no, string via) => db.SaveSetting(AppliedPrefix + no.ToLowerInvariant(), $"{DateTime.Now:M/d HH:mm} {via}");

    private static readonly Regex NoRe = new(@"※\s*주문 번호\s*([0-9a-fA-F]{8,32})", RegexOptions.Compiled);

    /// <summary>
    /// Drops blank and ※ lines and turns a trailing parenthesised number into a plain one: "사과 ( 3
    /// )" becomes "사과 3".
    /// </summary>
    public static string PlainLines(string raw) =>
        string.Join("\n", raw.Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('※'))
            .Select(l => Regex.Replace(l.Trim(), @"\s*\(\s*([0-9.]+)\s*\)\s*$", " $1")));

    /// <param name="Lines">배달하는 줄 수. 반환(음수)·0 줄은 뺀다.</param>
    internal sealed record Order(string No, string Store, int Lines, string Received, string Tag, string RawText, bool Applied, JsonElement? Json = null);
}

/// <summary>메인에서 받은 라벨 카탈로그를 '오늘 주문' 이름으로 되돌리는 이름표.
/// 웹은 partner_id/product_id로 묶어 보내지만 라벨 DB는 이름 문자열로 주문을 단다.
/// 묶음은 SaveSetting("label.hq.partner.파트너ID", 라벨매장ID)·("label.hq.product.상품번호", 라벨품목ID)로 적어 둔다.
/// 묶인 적 없으면 값을 새로 쓰지 않는다.</summary>
internal static class LabelHqIds
{
    public static string StoreKey(long id) => "label.hq.partner." + id.ToString(CultureInfo.InvariantCulture);
    public static string ItemKey(long id) => "label.hq.product." + id.ToString(CultureInfo.InvariantCulture);

    /// <summary>data의 field 번호를 key에 적는다. 번호가 없으면 이미 적힌 값만 비운다.</summary>
    public static void Save(AppDb db, string key, JsonElement data, string field)
    {
        // Anything other than a positive whole JSON number counts as 0.
        var id = data.TryGetProperty(field, out var el) && el.ValueKind == JsonValueKind.Number && el.TryGetInt64(out var v) ? v : 0L;
        // Writes when there is an id, or when an old mapping must be cleared; a missing id with
        // nothing stored creates no setting.
        if (id > 0 || db.GetSetting(key, "").Length > 0)
            db.SaveSetting(key, id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so an empty or malformed setting reads as 0.
    /// </summary>
    private static long Read(AppDb db, string key) =>
        long.TryParse(db.GetSetting(key, ""), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>묶인 매장에 묶음표(partner_id)를 채운다. 적어 둔 묶음이 없으면 메인 카탈로그에서 이름으로 찾는다.</summary>
    public static List<LabelStore> Stores(AppDb db, IEnumerable<LabelStore> stores)
    {
        // The catalog is fetched at most once per call, and only when a store has neither a
        // partner id nor a saved mapping.
        Dictionary<string, long>? catalog = null;
        return stores.Select(s =>
        {
            if (s.PartnerId > 0) return s;
            var id = Read(db, StoreKey(s.Id));
            // 이름 묶음은 매장 이름과 라벨 글씨 두 가지로만 붙인다.
            if (id <= 0)
            {
                catalog ??= SiblingSync.HqCatalogIds(db, true);
                // The store name is tried before the label text; if neither is found, the store is
                // returned unchanged.
                id = catalog.TryGetValue(s.Name.Trim(), out var v) ? v : catalog.TryGetValue(s.LabelText.Trim(), out var w) ? w : 0;
            }
            // Resolved ids go only onto the returned copies; no setting is written here.
            return id > 0 ? s with { PartnerId = id } : s;
        }).ToList();
    }

    /// <summary>품목도 같은 방식(상표|원산지)으로 묶음표(product_id)를 채운다.</summary>
    public static List<LabelItem> Items(AppDb db, IEnumerable<LabelItem> items)
    {
        Dictionary<string, long>? catalog = null;
        return items.Select(i =>
        {
            if (i.ProductId > 0) return i;
            var id = Read(db, ItemKey(i.Id));
            // 이름(상표|원산지) 또는 상표만으로 재해결 — 원산지 표기가 달라 카탈로그 이름이 갈릴 때.
            if (id <= 0)
            {
                catalog ??= SiblingSync.HqCatalogIds(db, false);
                // For name "한우" and origin "국내", "한우|국내" is tried first, then "한우" alone.
                id = catalog.TryGetValue(i.Name.Trim() + "|" + i.Origin.Trim(), out var v) ? v
                   : catalog.TryGetValue(i.Name.Trim(), out var w) ? w : 0;
            }
            return id > 0 ? i with { ProductId = id } : i;
        }).ToList();
    }
}
