using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

// 보낸 곳(거래처)의 품목과 우리 품목을 잇는 배움 — 거래처가 보낸 명세서의 줄을 저장할 때 배우고, 다음에
// 같은 거래처가 같은 품목을 보내면 바로 잇는다. 보낸 곳 품목코드가 있으면 코드로, 없으면 이름·규격으로.
// 거래처마다 settings 의 JSON 한 건(trade.item_links.{거래처id})에 둔다.
internal static partial class TradeLink
{
    private static string ItemLinksKey(long partnerId) => "trade.item_links." + partnerId.ToString(CultureInfo.InvariantCulture);

    private static string ItemLinkKey(string code, string name, string spec) =>
        (code ?? "").Trim().Length > 0 ? "code:" + NormKey(code!) : "name:" + NormKey(name) + "|" + NormKey(spec);

    /// <summary>이 거래처에서 배운 연결 — (품목 id, "code"|"name", 배운 때). 없으면 null.</summary>
    internal static (long ProductId, string By, DateTime LearnedAt)? FindItemLink(AppDb db, long partnerId, string code, string name, string spec)
    {
        if (partnerId <= 0) return null;
        var links = ReadItemLinks(db, partnerId);
        // A code link wins; the name and spec link is the fallback for senders without codes.
        foreach (var key in new[] { (code ?? "").Trim().Length > 0 ? ItemLinkKey(code!, "", "") : null, ItemLinkKey("", name, spec) })
        {
            if (key is null || !links.TryGetValue(key, out var link)) continue;
            if (db.GetProduct(link.ProductId) is not { IsActive: true }) continue;
            return (link.ProductId, key.StartsWith("code:", StringComparison.Ordinal) ? "code" : "name", link.At);
        }
        return null;
    }

    /// <summary>보낸 곳 품목(코드 또는 이름·규격)을 우리 품목으로 잇도록 배운다. 같은 열쇠면 새 품목으로 바꾼다.</summary>
    internal static void LearnItemLink(AppDb db, long partnerId, string code, string? rawName, string spec, long productId)
    {
        if (partnerId <= 0 || productId <= 0) return;
        if ((code ?? "").Trim().Length == 0 && (rawName ?? "").Trim().Length == 0) return;
        var links = ReadItemLinks(db, partnerId);
        links[ItemLinkKey(code ?? "", rawName ?? "", spec ?? "")] = (productId, DateTime.Now);
        var json = JsonSerializer.Serialize(links.ToDictionary(
            kv => kv.Key,
            kv => new Dictionary<string, object> { ["p"] = kv.Value.ProductId, ["at"] = kv.Value.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }));
        SaveIfChanged(db, ItemLinksKey(partnerId), json);
    }

    private static Dictionary<string, (long ProductId, DateTime At)> ReadItemLinks(AppDb db, long partnerId)
    {
        var result = new Dictionary<string, (long, DateTime)>(StringComparer.Ordinal);
        try
        {
            using var doc = JsonDocument.Parse(db.GetSetting(ItemLinksKey(partnerId), "{}") is { Length: > 0 } raw ? raw : "{}");
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var p in doc.RootElement.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object || !p.Value.TryGetProperty("p", out var pid) || !pid.TryGetInt64(out long id)) continue;
                DateTime at = p.Value.TryGetProperty("at", out var a) && DateTime.TryParse(a.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.MinValue;
                result[p.Name] = (id, at);
            }
        }
        catch (JsonException) { }
        return result;
    }
}
