using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 점장님 라벨 화면의 '온라인으로 받은 주문'을 그날 목록에 합쳐 넣는다.
/// 출처는 둘: (1) 서버 인박스 — 라벨/분류기 화면이 받아온 원본,
/// (2) 고객 주문(톡서재) — 주문 링크로 받은 주문. 같은 주문 번호면 서버 쪽이 우선.
/// </summary>
internal static class LabelOnlineOrders
{
    /// <summary>주문을 라벨에 넣었다는 표식 — 인박스 행을 DB에 쓰지 않으려고 설정값으로 남긴다.</summary>
    private const string AppliedPrefix = "label.co.applied.";

    /// <summary>
    /// Captures 8 to 32 hex digits after the order-number marker. The match is lowercased so it
    /// compares with server ids.
    /// </summary>
    private static readonly Regex NoRe = new(@"※\s*주문 번호\s*([0-9a-fA-F]{8,32})", RegexOptions.Compiled);

    /// <summary>server=라벨/분류기 화면이 받아온 인박스 원본. 없으면 null(고객 주문만)</summary>
    public static List<Order> For(AppDb db, DateTime day, IReadOnlyList<JsonElement>? server = null)
    {
        var list = new List<Order>();
        if (server is { Count: > 0 })
        {
            var stores = LabelHqIds.Stores(db, db.GetLabelStores(false));
            var catalog = LabelHqIds.Items(db, db.GetLabelItems(false))
                .Where(i => i.IsActive && i.ProductId > 0).Select(i => i.ProductId.ToString(CultureInfo.InvariantCulture))
                .ToHashSet(StringComparer.Ordinal);
            foreach (var e in server)
            {
                // Lowercased so the same order from both sources, and its applied key, match.
                // Entries without an id are dropped.
                var no = S(e, "order_id").ToLowerInvariant();
                if (no.Length == 0) continue;
                // Counts only lines with a positive numeric qty that are not return lines. A
                // missing or non-array "lines" gives 0.
                int n = e.TryGetProperty("lines", out var ln) && ln.ValueKind == JsonValueKind.Array
                    ? ln.EnumerateArray().Count(l => l.TryGetProperty("qty", out var q)
                        && q.ValueKind == JsonValueKind.Number && q.GetDecimal() > 0
                        && !StoreOrderLink.IsReturnLine(l)) : 0;
                var kind = S(e, "kind");
                // "add" wins over a "revises" value when both are present.
                string tag = kind == "add" ? " · ➕ 추가" : S(e, "revises").Length > 0 ? " · ✏ 고친 주문" : "";
                // "at" is in seconds and may be fractional: 1.5 becomes 1500 ms before conversion.
                string at = e.TryGetProperty("at", out var a) && a.ValueKind == JsonValueKind.Number
                    ? DateTimeOffset.FromUnixTimeMilliseconds((long)(a.GetDouble() * 1000)).ToLocalTime().ToString("HH:mm 받음", CultureInfo.InvariantCulture) : "";
                var store = LabelKakaoOrder.FindStore(e, stores)?.Name ?? S(e, "label");
                list.Add(new Order(no, store, n, at, tag, "", AppliedText(db, no).Length > 0, e));
            }
        }

        // 서버 인박스 항목의 주문 번호를 고객 주문과 합치기 전에 미리 모은다
        var seen = list.Select(o => o.No).ToHashSet(StringComparer.Ordinal);
        string S(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        // (2) 고객 주문(톡서재) — 같은 주문 번호면 서버 쪽이 우선
        foreach (var r in db.GetCustomerOrders(day.Date, day.Date))
        {
            // Only order-link rows count, and rows already replaced by a revised order are
            // skipped.
            if (r.Source != "📝 주문 링크" || r.Status == "바뀜(고친 주문 있음)") continue;
            var m = NoRe.Match(r.Body);
            if (!m.Success) continue;
            var no = m.Groups[1].Value.ToLowerInvariant();
            // Server entries filled seen first, so a number already here is dropped and the server
            // entry wins. Repeated customer rows keep only the first.
            if (!seen.Add(no)) continue;
            // Same filter as PlainLines: blank lines and ※ lines are not counted.
            int n = r.Body.Replace("\r", "").Split('\n').Count(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('※'));
            var tag = r.Body.Contains("➕ 추가 주문", StringComparison.Ordinal) ? " · ➕ 추가"
                : r.Body.Contains("✏ 고친 주문", StringComparison.Ordinal) ? " · ✏ 고친 주문" : "";
            string at = DateTime.TryParse(r.At, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                ? dt.ToString("HH:mm 받음", CultureInfo.InvariantCulture) : "";
            list.Add(new Order(no, r.From, n, at, tag, r.Body, AppliedText(db, no).Length > 0));
        }
        return list;
    }

    public static string AppliedText(AppDb db, string no)
        => db.GetSetting(AppliedPrefix + no.ToLowerInvariant(), "");

    /// <summary>
    /// Any non-empty value means applied. Its format is "M/d HH:mm" followed by via.
    /// </summary>
    public static void MarkApplied(AppDb db, string no, string via)
        => db.SaveSetting(AppliedPrefix + no.ToLowerInvariant(), $"{DateTime.Now:M/d HH:mm} {via}");

    /// <summary>원문에서 빈 줄과 ※ 딱지 줄을 걷어내고, 끝의 '(수량)'을 ' 수량'으로 바꾼다 (한 줄씩 품목 매칭)</summary>
    public static string PlainLines(string raw)
        => string.Join("\n", raw.Replace("\r", "").Split('\n')
            .Where(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith('※'))
            .Select(l => Regex.Replace(l.Trim(), @"\s*\(\s*([0-9.]+)\s*\)\s*$", " $1")));

    internal sealed record Order(string No, string Store, int Lines, string Received, string Tag, string RawText, bool Applied,
        JsonElement? Json = null);
}
