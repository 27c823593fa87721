/*
 * Fills in server IDs for label stores and items. It first reads the settings keyed by each local
 * id, then falls back to a catalog looked up by trimmed name. Save stores a positive numeric
 * field, or blanks a setting that already has a value. Stores and Items return records that
 * already have an ID unchanged; the others get copies with the found ID.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 라벨과 분류기가 같은 거래처·품목을 가리키는 서버 ID를 저장한다.
/// 값이 없는 예전 설치본은 이름으로 조회한다.
/// </summary>
internal static class LabelHqIds
{
    public static string StoreKey(long id) => "label.hq.partner."
        + id.ToString(CultureInfo.InvariantCulture);

    public static string ItemKey(long id) => "label.hq.product."
        + id.ToString(CultureInfo.InvariantCulture);

    public static void Save(AppDb db, string key, JsonElement data, string field)
    {
        // A missing, non-numeric or non-Int64 field gives 0.
        long id = data.TryGetProperty(field, out var v)
                  && v.ValueKind == JsonValueKind.Number
                  && v.TryGetInt64(out var n)
            ? n : 0;
        // Writes only to save an ID or to blank an existing value, so a missing field never
        // creates an empty setting.
        if (id > 0 || db.GetSetting(key, "").Length > 0)
            db.SaveSetting(key, id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, and an empty or unparsable setting reads as 0.
    /// </summary>
    private static long Read(AppDb db, string key)
        => long.TryParse(db.GetSetting(key, ""), NumberStyles.None,
                         CultureInfo.InvariantCulture, out var id) ? id : 0;

    public static List<LabelStore> Stores(AppDb db, IEnumerable<LabelStore> stores)
    {
        Dictionary<string, long>? catalog = null;
        return stores.Select(s =>
        {
            if (s.PartnerId > 0) return s;
            var id = Read(db, StoreKey(s.Id));
            if (id <= 0) {
                // The catalog is fetched at most once per call, and only when a store has no
                // stored ID.
                catalog ??= SiblingSync.HqCatalogIds(db, true);
                id = catalog.TryGetValue(s.Name.Trim(), out var byDisplay) ? byDisplay
                    : catalog.TryGetValue(s.LabelText.Trim(), out var byLabel) ? byLabel : 0;
            }
            return id > 0 ? s with { PartnerId = id } : s;
        }).ToList();
    }

    public static List<LabelItem> Items(AppDb db, IEnumerable<LabelItem> items)
    {
        Dictionary<string, long>? catalog = null;
        return items.Select(i =>
        {
            if (i.ProductId > 0) return i;
            var id = Read(db, ItemKey(i.Id));
            if (id <= 0) {
                catalog ??= SiblingSync.HqCatalogIds(db, false);
                // Tries "name|origin" first, such as "사과|국산", then the name alone.
                id = catalog.TryGetValue(i.Name.Trim() + "|" + i.Origin.Trim(), out var byFull) ? byFull
                    : catalog.TryGetValue(i.Name.Trim(), out var byName) ? byName : 0;
            }
            return id > 0 ? i with { ProductId = id } : i;
        }).ToList();
    }
}
