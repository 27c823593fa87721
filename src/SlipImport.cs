/*
 * Turns a pasted slip link or bare token into an item in the purchase review box without any AI
 * step. Find picks the link kind ("q" or "s") and its token. ImportAsync then checks for a
 * duplicate by Link.Hash, fetches the slip JSON (or asks the test hook), and maps it with
 * ToPayload into one shape: supplier, lines, total and date. It rejects demo slips, slips issued
 * under this store's own business number, and slips with no items. For the rest it archives a text
 * copy, saves the scan item under the link hash and logs the activity.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 바로장부 명세표(검증 링크 <c>/q/v#…</c>·보관 링크 <c>/s/…</c>·링크 없이 붙여 넣은 토큰)를 받아
/// AI 없이 그대로 매입 검수함에 넣습니다.
/// </summary>
internal static class SlipImport
{
    public const string MemoPrefix = "🧾 바로장부 명세표";
    public const string HashPrefix = "bjslip:";

    /// <summary>테스트용 — 서버 대신 (종류, 토큰)으로 JSON을 돌려줍니다.</summary>
    internal static Func<string, string, Task<string?>>? FetchForTest;

    /// <summary>글 안에서 명세표 링크(또는 토큰만)를 찾습니다 — 없으면 null.</summary>
    public static Link? Find(string? text)
    {
        // Blank or null text returns null before any regex runs.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The checks run in a fixed order: view link, then statement link, then bare token. Text
        // that holds both kinds of link therefore yields a "q" link.
        var view = ViewRe.Match(text);
        if (view.Success) return new Link("q", view.Groups[1].Value);
        var statement = StatementRe.Match(text);
        if (statement.Success) return new Link("s", statement.Groups[1].Value);
        // BareViewRe is anchored at both ends, so the trimmed text must be exactly one
        // 28-character token.
        var bare = BareViewRe.Match(text.Trim());
        if (!bare.Success) return null;
        return new Link("q", bare.Groups[1].Value);
    }

    /// <summary>서버에서 명세표 JSON을 받습니다 — 없는 명세표(404)면 null.</summary>
    private static async Task<string?> FetchAsync(AppDb db, Link link)
    {
        // When the test hook is set, HTTP and the base-URL setting are skipped entirely.
        if (FetchForTest != null) return await FetchForTest(link.Kind, link.Token);
        // The trailing slash is trimmed so that appending "/q/…" or "/s/…" does not produce a
        // double slash.
        var baseUrl = db.GetSetting("central.base_url", "https://api.slipbook.example").Trim().TrimEnd('/');
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // A "q" link POSTs the token as {"k": token} in the body. An "s" link GETs a path with the
        // token URL-escaped.
        using var resp = link.Kind == "q"
            ? await http.PostAsync(baseUrl + "/q/api/view",
                new StringContent(JsonSerializer.Serialize(new { k = link.Token }), Encoding.UTF8, "application/json"))
            : await http.GetAsync(baseUrl + "/s/" + Uri.EscapeDataString(link.Token) + "/data");
        // A 404 becomes null, which ImportAsync reports as "not found". Any other failing status
        // throws from EnsureSuccessStatusCode, and ImportAsync catches that throw.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadAsStringAsync();
    }

    /// <summary>받은 JSON을 거래처 명세서 형태(supplier·lines·total·date)로 옮깁니다.</summary>
    internal static (JsonObject Payload, string Name, string BizNo, string DocNo, bool Demo) ToPayload(string kind, string json)
    {
        // JSON that is null throws NullReferenceException here, and a non-object root throws
        // InvalidOperationException. ImportAsync catches both and reports the slip as unreadable.
        var root = JsonNode.Parse(json)!.AsObject();
        var lines = new JsonArray();
        var supplier = new JsonObject();
        string name, bizNo, docNo, date;
        decimal total;
        if (kind == "q")
        {
            name = StrOf(root, "store");
            bizNo = ScanChecks.Digits(StrOf(root, "bizno"));
            docNo = StrOf(root, "no");
            // Only the text before the first space is kept, so a date followed by a time keeps
            // just the date part.
            date = StrOf(root, "at").Split(' ')[0];
            total = NumOf(root, "total");
            supplier["name"] = name;
            supplier["rep"] = StrOf(root, "owner");
            supplier["address"] = StrOf(root, "addr");
            supplier["phone"] = StrOf(root, "tel");
            // A missing or non-array "lines" gives no lines. The import is then refused later as
            // having no items.
            foreach (var n in root["lines"] as JsonArray ?? new JsonArray())
            {
                lines.Add(new JsonObject
                {
                    ["name"] = StrOf(n, "name"),
                    ["spec"] = StrOf(n, "spec"),
                    ["unit"] = StrOf(n, "unit"),
                    ["qty"] = NumOf(n, "qty"),
                    ["price"] = NumOf(n, "price"),
                    ["amount"] = NumOf(n, "amount"),
                });
            }
        }
        else
        {
            var meta = root["meta"] as JsonObject;
            // In "s" data, meta.supplier may be a plain string or an object with a name. If both
            // give nothing, store_name is used.
            name = meta?["supplier"] is JsonValue supplierValue && supplierValue.TryGetValue<string>(out var supplierName)
                ? supplierName.Trim()
                : StrOf(meta?["supplier"], "name");
            if (name.Length == 0) name = StrOf(root, "store_name");
            bizNo = ScanChecks.Digits(StrOf(meta, "supplier_biz"));
            docNo = StrOf(root, "proof_code");
            date = StrOf(root, "sale_date");
            total = NumOf(root, "total");
            supplier["name"] = name;
            foreach (var r in root["items"] as JsonArray ?? new JsonArray())
            {
                lines.Add(new JsonObject
                {
                    ["name"] = StrOf(r, "name"),
                    ["spec"] = StrOf(r, "specification"),
                    ["unit"] = StrOf(r, "unit"),
                    ["qty"] = NumOf(r, "quantity"),
                    ["price"] = NumOf(r, "unit_price"),
                    ["amount"] = NumOf(r, "amount"),
                });
            }
        }
        var payload = new JsonObject();
        payload["supplier"] = supplier;
        payload["lines"] = lines;
        payload["total"] = total;
        payload["date"] = date;
        // Only a JSON boolean true marks the slip as demo. A missing field or any other value
        // counts as not demo.
        bool demo = root["demo"] is JsonValue demoValue && demoValue.TryGetValue<bool>(out var isDemo) && isDemo;
        return (payload, name, bizNo, docNo, demo);
    }

    /// <summary>명세표를 받아 매입 검수함에 넣습니다 — (성공, 안내 문구, 검수함 항목 번호).</summary>
    public static async Task<(bool Ok, string Message, long ItemId)> ImportAsync(AppDb db, Link link, string via)
    {
        // The duplicate check runs before any network call. A match returns Ok false but still
        // gives the existing item's id.
        var existing = db.GetAutoScanItemByHash(link.Hash);
        if (existing != null)
            return (false, "이미 넣은 명세표입니다 — 매입입력(자동) 목록에서 확인해 주세요(" + existing.PartnerName + ").", existing.Id);

        string? json;
        try
        {
            json = await FetchAsync(db, link);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            // Network errors, timeouts and invalid-URL errors all return this message with item id
            // 0.
            return (false, "명세표를 받아 오지 못했습니다 — 인터넷 연결을 확인하고 다시 해 주세요.", 0);
        }
        // Null here means the server answered 404.
        if (json == null)
            return (false, "명세표를 찾지 못했습니다 — 보관 기한이 지났거나 링크가 잘렸을 수 있습니다.", 0);

        JsonObject payload;
        string name, bizNo, docNo;
        bool demo;
        try
        {
            (payload, name, bizNo, docNo, demo) = ToPayload(link.Kind, json);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException)
        {
            return (false, "명세표 내용을 읽지 못했습니다.", 0);
        }
        // Demo slips are parsed but never saved.
        if (demo) return (false, "체험용 명세표라 매입으로 넣지 않습니다.", 0);

        // The own-number check applies only when the setting yields exactly 10 digits. An unset or
        // malformed business number never blocks an import.
        var ownBizNo = ScanChecks.Digits(db.GetSetting("company.business_number", ""));
        if (ownBizNo.Length == 10 && ownBizNo == bizNo)
            return (false, "우리 매장이 발행한 명세표입니다 — 매입으로 넣지 않습니다(매출은 이미 장부에 있습니다).", 0);

        // The payload is serialized and parsed again because TradeLink reads a JsonElement. An
        // empty supplier name falls back to "거래처".
        using var doc = JsonDocument.Parse(payload.ToJsonString());
        var scan = TradeLink.ToScanResult(doc.RootElement, name.Length > 0 ? name : "거래처", bizNo);
        scan.Provider = "bjslip";
        // Items are counted after TradeLink's conversion. If none survive, nothing is archived or
        // saved.
        if (scan.Items.Count == 0) return (false, "명세표에 품목이 없습니다.", 0);

        var now = DateTime.Now;
        // The statement text is reused with its header swapped for MemoPrefix, then archived as a
        // UTF-8 .txt file.
        var text = TradeLink.StatementText(doc.RootElement, scan.PartnerName, bizNo, 1)
            .Replace("📨 거래처 명세서", MemoPrefix, StringComparison.Ordinal);
        var filePath = ReceiptArchiveService.SaveBytes(Encoding.UTF8.GetBytes(text), ".txt");
        // With docNo "A12" and via "붙여넣기", the memo reads "🧾 바로장부 명세표 A12 · 붙여넣기 · AI 없이 그대로 넣음".
        // With an empty docNo, the "A12 · " part is left out.
        var memo = $"{MemoPrefix} {(docNo.Length > 0 ? docNo + " · " : "")}{via} · AI 없이 그대로 넣음";
        // The slip date is normalized against now. Any reason returned is appended to the memo as
        // a check reason.
        var date = ScanChecks.NormalizeScanDate(scan.Date, now, out var dateReason, false);
        if (dateReason != null) memo = ScanChecks.AppendCheckReasons(memo, [dateReason]);
        // The link hash is stored with the item, so the lookup in the first step finds it if the
        // same slip is imported again.
        var itemId = db.SaveAutoScanItem(new AutoScanItem(0, "purchase", date, scan.PartnerName, filePath, "스캔완료",
            scan.GrandTotal, JsonSerializer.Serialize(scan), memo, "", link.Hash, null));
        db.LogActivity("매입", "바로장부 명세표",
            $"{scan.PartnerName} 명세표 {docNo} → 매입 검수함({scan.Items.Count}품목 {scan.GrandTotal:#,0}원, {via})", "", 0, null, "");
        return (true, $"{scan.PartnerName} 명세표를 매입 검수함에 넣었습니다 — {scan.Items.Count}품목 {scan.GrandTotal:#,0}원. 확인하고 [저장]해 주세요.", itemId);
    }

    /// <summary>
    /// A view token is 16 lowercase hex characters followed by 12 URL-safe characters, 28 in all.
    /// The lookahead rejects a longer run, so a longer token is not cut short. Link.Hash keeps only
    /// the 16-character hex part.
    /// </summary>
    private static readonly Regex ViewRe = new(@"/q/v/?#([0-9a-f]{16}[A-Za-z0-9_-]{12})(?![A-Za-z0-9_-])");
    private static readonly Regex BareViewRe = new(@"^([0-9a-f]{16}[A-Za-z0-9_-]{12})$");
    /// <summary>
    /// A statement token is 16 to 40 URL-safe characters, and the lookahead again requires the
    /// token to end there.
    /// </summary>
    private static readonly Regex StatementRe = new(@"slipbook\.example/s/([A-Za-z0-9_-]{16,40})(?![A-Za-z0-9_-])");

    /// <summary>JSON 칸의 글자 값(앞뒤 공백 제거) — 없으면 빈 문자열.</summary>
    internal static string StrOf(JsonNode? node, string key)
    {
        // String values are trimmed. Any other node, such as a number, falls back to its ToString
        // text. A missing key gives "".
        if (node?[key] is JsonValue value && value.TryGetValue<string>(out var s)) return s.Trim();
        return node?[key]?.ToString().Trim() ?? "";
    }

    /// <summary>JSON 칸의 숫자 값 — 글자로 적힌 숫자도 읽고, 못 읽으면 0.</summary>
    internal static decimal NumOf(JsonNode? node, string key)
    {
        // A numeric JSON value is read directly. Otherwise the text is parsed, so "1200" gives
        // 1200. Text that cannot be parsed gives 0.
        if (node?[key] is JsonValue value && value.TryGetValue<decimal>(out var d)) return d;
        return decimal.TryParse(StrOf(node, key), out var parsed) ? parsed : 0m;
    }

    /// <summary>명세표 링크 — 종류("q" 검증 링크, "s" 보관 링크)와 토큰.</summary>
    public sealed record Link(string Kind, string Token)
    {
        /// <summary>중복 확인용 해시 — 검증 링크는 앞 16자(sid)만 씁니다.</summary>
        public string Hash => HashPrefix + Kind + ":" + (Kind == "q" ? Token.Substring(0, 16) : Token);
    }
}
