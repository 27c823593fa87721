/*
 * Links the local ledger to a remote order-link server: it uploads each linked customer's order
 * sheet, layout and view, the product catalog, sale documents and recommended-price (🔥) items, and
 * it imports the orders customers send back. Every call goes through PostAsync, which needs a
 * license key or install secret unless TransportForTest is set. Sync methods build a JSON body
 * from AppDb, hash it, and post only when the hash differs from the one saved in settings.
 * PollOnceAsync fetches orders and hands each to ImportOrder, which writes a text customer order
 * and an inbox item before the server is acknowledged. The class also keeps shared state: settings
 * keys, a one-minute hidden-items cache, a document-sync timestamp, a phone-consent throttle, and
 * two semaphores that keep sheet and document syncs from running twice at once.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// All members are static, so the caches, throttles and locks below are shared by every caller in
/// the process.
/// </summary>
internal static class StoreOrderLink
{
    /// <summary>
    /// Holds "version|timestamp". HasConsent matches only the version prefix, so changing
    /// ConsentVersion makes every stored consent count as missing.
    /// </summary>
    public const string ConsentSetting = "co.link_consent";
    /// <summary>
    /// AdoptPhoneLinksAsync also compares this value with the version the server reports for
    /// consent given on a phone.
    /// </summary>
    public const string ConsentVersion = "co-2026-10-v1";
    /// <summary>
    /// Holds the first 16 hex characters of the SHA-256 of the last catalog JSON that was uploaded.
    /// </summary>
    public const string CatalogHashSetting = "co.catalog_hash";
    public const string MaxDaysSetting = "co.max_days";
    /// <summary>
    /// Remembers the last max-days value pushed to the server, so PushMaxDaysAsync can skip a post
    /// when nothing changed.
    /// </summary>
    public const string MaxDaysSentSetting = "co.max_days_sent";
    public const int DefaultMaxDays = 14;
    /// <summary>
    /// Every choice lies in the 1..31 range that MaxDays accepts.
    /// </summary>
    public static readonly (int Days, string Label)[] MaxDaysChoices =
    [(1, "내일까지"), (2, "모레까지"), (3, "3일 뒤까지"), (7, "1주 뒤까지"),
     (14, "2주 뒤까지"), (31, "한 달 뒤까지")];
    /// <summary>
    /// Any stored value that fails invariant integer parsing or falls outside 1..31 gives the
    /// default. For example, "0" or "abc" gives 14, and "31" gives 31.
    /// </summary>
    public static int MaxDays(AppDb db)
    {
        return int.TryParse(db.GetSetting(MaxDaysSetting, ""), NumberStyles.Integer,
                   CultureInfo.InvariantCulture, out var d) && d is >= 1 and <= 31
            ? d : DefaultMaxDays;
    }

    // 이 PC에서 바꾸면 서버에도 보낸다(양쪽이 어긋나지 않게).
    public static async Task SetMaxDaysAsync(AppDb db, int days)
    {
        // Rejected before saving, so an invalid value is never written to settings.
        if (days is < 1 or > 31) throw new ArgumentOutOfRangeException(nameof(days));
        // Saved before the push. If the push throws, the sent marker keeps its old value, so the
        // next call posts again even if it uses the same number.
        db.SaveSetting(MaxDaysSetting, days.ToString(CultureInfo.InvariantCulture));
        await PushMaxDaysAsync(db).ConfigureAwait(false);
    }

    private static async Task PushMaxDaysAsync(AppDb db)
    {
        // Read back through MaxDays so the value sent is the normalised one, not the raw setting.
        var days = MaxDays(db).ToString(CultureInfo.InvariantCulture);
        if (db.GetSetting(MaxDaysSentSetting, "") == days) return;
        // The response body is not used. If the post throws, the next line is skipped and the sent
        // marker stays old.
        using var _ = await PostAsync(db, "/j/pc/settings", new { max_days = MaxDays(db) }).ConfigureAwait(false);
        db.SaveSetting(MaxDaysSentSetting, days);
    }

    /// <summary>
    /// Default sender name for ImportOrder and the sender written on every polled order.
    /// </summary>
    public const string OrderSender = "📝 주문 링크";
    /// <summary>
    /// Status given to an earlier waiting order once a revision that replaces it arrives.
    /// </summary>
    public const string ChangedStatus = "바뀜(고친 주문 있음)";

    // 주문이 담는 반품 한 줄 — ReturnsFromText가 같은 모양을 다시 읽는다.
    internal const string ReturnLinePrefix = "※ ↩ 반품: ";

    /// <summary>테스트 전용 — null이 아니면 PostAsync가 서버 대신 이 대화와 말을 건다.</summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;
    internal const string LayoutSetting = "co.layout";
    public const string DocsSetting = "co.docs.enabled"; // 기본 켬
    public const int DocWindowDays = 35;

    // 🔥 추천가 — 고른 품목과 기간을 저장하고 주문 링크로 내보낸다.
    public const string HotSetting = "co.hot";
    /// <summary>
    /// Holds a JSON array of partner ids. HotSetting, just above it, holds the from/until dates and
    /// items written by UploadHotAsync.
    /// </summary>
    public const string HotTargetsSetting = "co.hot_targets";

    /// <summary>고친 주문의 앞뒤 줄을 비교해 바뀐 것(새로·수량·빠짐)을 한 줄씩 돌려준다.</summary>
    internal static List<string> DiffLines(List<JsonElement> before, List<JsonElement> after)
    {
        // A line's key combines an optional return date "r<date>|" with either "k:<product id>"
        // or, when k is empty, "n:<trimmed name>". This stops a return and an order of the same
        // product from overwriting each other.
        string Key(JsonElement m)
        {
            string ret = ReturnFrom(m) is DateTime r ? $"r{r:yyyy-MM-dd}|" : "";
            string k = Str(m, "k");
            return ret + (k.Length > 0 ? "k:" + k : "n:" + Str(m, "name").Trim());
        }
        // Formats with at most two decimals, so 2.50 becomes "2.5" and 3 becomes "3".
        string Q(decimal q) => q.ToString("0.##", CultureInfo.InvariantCulture);

        // If a key appears twice in the old lines, the later line wins.
        var old = new Dictionary<string, (string Name, decimal Qty)>();
        foreach (var e in before)
            old[Key(e)] = (Str(e, "name"), Dec(e, "qty") ?? 0m);
        // A line that is new gives "name +qty(새로)", a changed quantity gives "name old→new", and a
        // line that disappeared gives "name 빠짐". For example, before {k:5,name:A,qty:2} and after
        // {k:5,name:A,qty:3} plus {name:B,qty:1} give "A 2→3" and "B +1(새로)".
        var changes = new List<string>();
        var seen = new HashSet<string>();
        foreach (var e in after)
        {
            string key = Key(e);
            seen.Add(key);
            decimal qty = Dec(e, "qty") ?? 0m;
            string label = (ReturnFrom(e).HasValue ? "반품 " : "") + Str(e, "name");
            // A line whose quantity is unchanged produces no entry, even if its name differs.
            if (!old.TryGetValue(key, out var prev))
                changes.Add(label + " +" + Q(qty) + "(새로)");
            else if (prev.Qty != qty)
                changes.Add($"{label} {Q(prev.Qty)}→{Q(qty)}");
        }
        // Removals are listed after additions and changes. Ordinary keys start with "k:" or "n:",
        // so a leading 'r' marks a return key.
        changes.AddRange(old.Where(kv => !seen.Contains(kv.Key))
            .Select(kv => (kv.Key.StartsWith('r') ? "반품 " : "") + kv.Value.Name + " 빠짐"));
        return changes;
    }

    /// <summary>
    /// A line counts as a return only when "ret" is an object whose "from" is exactly yyyy-MM-dd.
    /// Any other shape is treated as an ordinary order line.
    /// </summary>
    internal static DateTime? ReturnFrom(JsonElement l) =>
        l.TryGetProperty("ret", out var r) && r.ValueKind == JsonValueKind.Object
        && DateTime.TryParseExact(Str(r, "from"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
            ? d : null;
    internal static bool IsReturnLine(JsonElement l) => ReturnFrom(l) is not null;

    /// <summary>
    /// Reads back the return lines that ImportOrder writes. Group 1 is the label, group 2 the
    /// quantity, group 3 the product id (may be empty, giving 0) and group 4 the received date.
    /// Lines whose quantity is not positive or whose date does not parse are dropped.
    /// </summary>
    public static List<CoReturn> ReturnsFromText(string text)
    {
        var list = new List<CoReturn>();
        // Carriage returns are removed so that the Multiline "$" anchor matches at each "\n" in
        // text with Windows line endings.
        foreach (Match m in ReturnLineRe.Matches(text.Replace("\r", "")))
            if (decimal.TryParse(m.Groups[2].Value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal qty)
                && qty > 0
                && DateTime.TryParseExact(m.Groups[4].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var from))
                list.Add(new CoReturn(m.Groups[1].Value.Trim(), qty,
                    long.TryParse(m.Groups[3].Value, out long pid) ? pid : 0, from));
        return list;
    }

    // ─── 보내기 도우미 ───
    private static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload, int timeout = 20)
    {
        // The test hook also skips the license check below.
        if (TransportForTest != null) return TransportForTest(path, payload);
        // Requires at least one of a non-blank license key or an install secret. Without either,
        // every server call fails with this message.
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException(
                "주문 링크는 라이선스를 등록한 PC에서 만들 수 있습니다. 링크 없이 카톡 양식만 복사해 보내 주세요.");
        return await PhoneLink.PostAsync(db, path, payload, timeout).ConfigureAwait(false);
    }

    public static string ConsentText => LegalDocs.Load("co_link_consent.txt");
    /// <summary>
    /// Ordinal prefix match, so consent saved under any other version string counts as absent.
    /// </summary>
    public static bool HasConsent(AppDb db) =>
        db.GetSetting(ConsentSetting, "").StartsWith(ConsentVersion + "|", StringComparison.Ordinal);

    /// <summary>
    /// Withdrawing writes an empty string. The timestamp is local time, for display only.
    /// </summary>
    public static void SetConsent(AppDb db, bool agree) =>
        db.SaveSetting(ConsentSetting, agree ? $"{ConsentVersion}|{DateTime.Now:yyyy-MM-dd HH:mm}" : "");

    /// <summary>
    /// "store|&lt;id&gt;" is the reference format that PollOnceAsync uses to map orders and that
    /// ApplyPhoneGroupsAsync parses back from character 6 onward.
    /// </summary>
    public static string Ref(long partnerId) => $"store|{partnerId}";

    // ─── 양식의 줄 모양(전화기 '양식 그룹') ───
    internal sealed record LayoutGroup(string Color, bool NewPage, bool Half = false);
    /// <summary>
    /// Page defaults to 20 when no layout is stored. CatCells 0 means no cell count has been
    /// chosen.
    /// </summary>
    internal sealed record LayoutData(int Page, Dictionary<string, LayoutGroup> Groups, int CatCells = 0);
    internal static readonly (string Value, string Label)[] LayoutColors =
    [("", "없음"), ("blue", "파랑"), ("orange", "주황"), ("green", "초록"), ("purple", "보라"), ("gray", "회색")];

    internal static LayoutData LoadLayout(AppDb db)
    {
        try
        {
            // An empty setting is not valid JSON and throws JsonException, which gives the default
            // below. The literal "null" deserializes to null and also falls back.
            var l = JsonSerializer.Deserialize<LayoutData>(db.GetSetting(LayoutSetting, ""));
            // Older saved JSON without Groups deserializes it as null. It is replaced so callers
            // can use Groups.Count without a null check.
            return l != null ? l with { Groups = l.Groups ?? [] } : new(20, [], 0);
        }
        catch (JsonException) { return new(20, [], 0); }
    }

    internal static void SaveLayout(AppDb db, LayoutData layout) =>
        db.SaveSetting(LayoutSetting, JsonSerializer.Serialize(layout));

    /// <summary>양식의 꾸밈을 주문서에 내릴 모양으로 만든다. 바꾼 것이 없으면 null. 그룹은 이 매출처 주문함 품목의 실제 그룹 순서대로.</summary>
    internal static object? LayoutFor(AppDb db, long partnerId)
    {
        // Returns null when nothing differs from the defaults (no groups, page 20, cat buttons
        // off), so the upload body then carries a null layout.
        var lay = LoadLayout(db);
        bool cat = CatButtons(db, partnerId);
        if (lay.Groups.Count == 0 && lay.Page == 20 && !cat) return null;
        // Distinct keeps the first occurrence, so groups come out in the order their first item
        // appears by SortNo. Blank group names are skipped and names are trimmed. For example,
        // items in groups B, A, B give [B, A].
        var counts = db.GetCoItems(partnerId).OrderBy(i => i.SortNo).Select(i => i.Group.Trim())
            .Where(g => g.Length > 0).Distinct().ToList();
        // Groups that the saved layout does not mention are sent with no color, no page break and
        // no half width.
        var rows = counts.Select(n => lay.Groups.TryGetValue(n, out var g)
            ? new { name = n, color = g.Color, np = g.NewPage, half = g.Half }
            : new { name = n, color = "", np = false, half = false }).ToArray();
        if (!cat) return new { page = lay.Page, groups = rows };
        // A saved CatCells value outside CatCellChoices, including 0, is left out so the receiver
        // uses its own default.
        if (!CatCellChoices.Contains(lay.CatCells)) return new { page = lay.Page, groups = rows, cat = true };
        return new { page = lay.Page, groups = rows, cat = true, cells = lay.CatCells };
    }

    internal static readonly int[] CatCellChoices = [4, 6, 8, 9, 12, 15, 16, 20];

    // 🐾 고양이 칸 표 — 매출처별 주문서 꾸밈.
    internal static bool CatButtons(AppDb db, long partnerId)
        => db.GetSetting($"co.catbtn.{partnerId}", "") == "1";

    /// <summary>
    /// Turning the option off writes an empty string, which CatButtons reads as off.
    /// </summary>
    internal static void SaveCatButtons(AppDb db, long partnerId, bool on)
        => db.SaveSetting($"co.catbtn.{partnerId}", on ? "1" : "");

    // 품목 늘리기 — 이 매출처 양식에 그릴 주문함 밖 거래품목 기간. 폰에도 내보낸다.
    internal static readonly (string Value, string Label)[] Views =
    [("", "기본(정한 품목, 없으면 1년)"), ("m12", "최근 1년 거래품목"), ("m9", "최근 9개월 거래품목"),
     ("m6", "최근 6개월 거래품목"), ("m3", "최근 3개월 거래품목"), ("sheet", "정한 품목만"),
     ("search", "찾기만(단순 연결)")];

    /// <summary>
    /// An unknown stored view falls back to "", the default view.
    /// </summary>
    internal static string View(AppDb db, long partnerId)
    {
        string v = db.GetSetting($"co.view.{partnerId}", "");
        return Views.Any(x => x.Value == v) ? v : "";
    }

    internal static void SaveView(AppDb db, long partnerId, string view) =>
        db.SaveSetting($"co.view.{partnerId}", view);

    /// <summary>
    /// Strips every whitespace character so that "우유 1L" and "우유1L" share a key. HotPriceFor first
    /// tries name+spec, then the name alone, and returns 0 when neither matches or the table is
    /// empty.
    /// </summary>
    private static string HotKey(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>받은 주문 안의 🔥 추천가 줄에서 품목별 가격을 다시 읽는다.</summary>
    public static Dictionary<string, decimal> HotPricesFromText(string? text)
    {
        // Parses the line ImportOrder writes, "…: name 1,200원, name 900원". Parts are split on ",
        // ", so thousands commas inside prices, which have no following space, stay in place.
        // Commas are then removed and "1,200" becomes 1200. A later entry with the same key
        // overwrites an earlier one, and prices of 0 or below are skipped.
        var map = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (Match ln in HotLineRe.Matches(text ?? ""))
            foreach (string part in ln.Groups[1].Value.Split(", "))
            {
                Match m = HotItemRe.Match(part.Trim());
                if (m.Success && decimal.TryParse(m.Groups[2].Value.Replace(",", ""),
                        NumberStyles.Number, CultureInfo.InvariantCulture, out decimal price) && price > 0)
                    map[HotKey(m.Groups[1].Value)] = price;
            }
        return map;
    }

    /// <summary>추천가 표 + 품목으로 이 칸의 가격 — 이름+규격, 이름만. 없으면 0.</summary>
    public static decimal HotPriceFor(IReadOnlyDictionary<string, decimal> hot, string name, string spec) =>
        hot.Count == 0 ? 0m
        : hot.TryGetValue(HotKey(name + spec), out decimal p) || hot.TryGetValue(HotKey(name), out p) ? p : 0m;

    /// <summary>고객이 주문서에서 숨긴 품목 이름(매출처 ref별). 1분간 다시 묻지 않는다.</summary>
    private static (DateTime Stamp, Dictionary<string, List<string>> Hidden)? _guestHidden;

    public static async Task<Dictionary<string, List<string>>> GuestHiddenAsync(AppDb db, bool fresh = false)
    {
        // Cached results are reused for one minute by the local clock unless fresh is set. If a
        // fetch throws, the old cache is left as it was.
        if (!fresh && _guestHidden is { } h && DateTime.Now - h.Stamp < TimeSpan.FromMinutes(1))
            return h.Hidden;
        using var doc = await PostAsync(db, "/j/pc/guest-hidden", new { }, 15).ConfigureAwait(false);
        var hidden = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (doc.RootElement.TryGetProperty("refs", out var refs) && refs.ValueKind == JsonValueKind.Object)
            foreach (var p in refs.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.Array)
                    hidden[p.Name] = p.Value.EnumerateArray().Select(x => Str(x, "name")).Where(n => n.Length > 0).ToList();
        // The cache is replaced only after a successful parse.
        _guestHidden = (DateTime.Now, hidden);
        return hidden;
    }

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string, so callers can test Length
    /// instead of null.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// Returns null for a missing or non-numeric property. Callers choose the fallback value with
    /// ??.
    /// </summary>
    private static decimal? Dec(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>이 매출처 양식의 품목 목록(숨김 제외, 별칭이 있으면 별칭).</summary>
    public static List<CoSheetItem> Sheet(AppDb db, long partnerId) =>
        db.GetCoItems(partnerId).Where(i => !i.Hidden).ToList() is var items
        && db.GetProductsByIds(items.Select(i => i.ProductId)) is var byId
            ? [.. items.Where(i => byId.ContainsKey(i.ProductId)).Select(i =>
                  byId[i.ProductId] is var prod
                      ? new CoSheetItem(prod.Id, i.Alias.Length > 0 ? i.Alias : prod.Name,
                          prod.Spec, prod.Unit, i.Group)
                      : null)
                .Cast<CoSheetItem>()]
            : [];

    /// <summary>업로드용 — Sheet과 달리 숨김 품목도 싣는다. k는 제품 번호 문자열. 순서는 주문함 순서 그대로.</summary>
    internal static object[] OrderItems(AppDb db, long partnerId)
    {
        // Only active products are included. Items whose product is missing or inactive are
        // dropped, while hidden items are kept and flagged so the server has the full sheet.
        var products = db.GetProducts("").Where(p => p.IsActive).ToDictionary(p => p.Id);
        return db.GetCoItems(partnerId).Where(i => products.ContainsKey(i.ProductId)).Select(i =>
            products[i.ProductId] is var prod
                ? new
                {
                    k = prod.Id.ToString(CultureInfo.InvariantCulture),
                    name = i.Alias.Length > 0 ? i.Alias : prod.Name,
                    spec = prod.Spec, unit = prod.Unit, group = i.Group, hidden = i.Hidden,
                }
                : null)
            .Where(x => x != null).Cast<object>().ToArray();
    }

    /// <summary>전화기에서 바꾼 양식 그룹·고양이 칸을 이 PC의 주문함에 싣고, 적용된 만큼 센다.</summary>
    internal static event Action? PhoneGroupsApplied;
    /// <summary>
    /// Fetches group-change requests made on the phone (cat=true also asks for cat-button toggles)
    /// and applies each one locally. It then marks every fetched request id as done, including
    /// those that could not be parsed or applied, so none is fetched again. It returns only the
    /// number of real changes.
    /// </summary>
    internal static async Task<int> ApplyPhoneGroupsAsync(AppDb db)
    {
        // Without consent or any link, no network call is made.
        if (!HasConsent(db) || db.GetCoLinks().Count == 0) return 0;
        List<(long Id, string Ref, string K, string Group)> reqs = [];
        using (var rjs = await PostAsync(db, "/j/pc/group-requests", new { cat = true }, 15).ConfigureAwait(false))
            if (rjs.RootElement.TryGetProperty("requests", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var r in arr.EnumerateArray())
                    reqs.Add(((long)(Dec(r, "id") ?? 0), Str(r, "ref"), Str(r, "k"), Str(r, "group")));
        // With no requests, the done post is skipped as well.
        if (reqs.Count == 0) return 0;
        int n = 0;
        foreach (var (_, rref, k, group) in reqs)
            if (rref.StartsWith("store|", StringComparison.Ordinal) && long.TryParse(
                rref.AsSpan(6), NumberStyles.None, CultureInfo.InvariantCulture, out long pid))
            {
                // The value "1" turns cat buttons on and anything else turns them off. The current
                // state is compared first, so repeating a request changes and counts nothing.
                if (k == "#cat") // 고양이 칸 표(전화기 제어판 토글) — 주문함 그룹이 아니라 이 매출처의 주문서 꾸밈이다.
                {
                    bool on = group == "1";
                    if (CatButtons(db, pid) != on) { SaveCatButtons(db, pid, on); n++; }
                }
                else if (long.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out long prd)
                    && db.SetCoItemGroup(pid, prd, group)) n++;
            }
        // Posted after applying. If this call throws, local changes stay and the requests come
        // back on the next call.
        using var _ = await PostAsync(db, "/j/pc/group-requests",
            new { done = reqs.Select(r => r.Id).ToArray() }, 15).ConfigureAwait(false);
        // The event fires once per run, and only when something changed.
        if (n > 0) PhoneGroupsApplied?.Invoke();
        return n;
    }

    /// <summary>
    /// UTC time before which an unconsented PC will not ask the server about phone consent again.
    /// </summary>
    internal static DateTime PhoneConsentNextCheck = DateTime.MinValue;
    /// <summary>
    /// Claims links created on a phone for this store. The pending label must match an active store
    /// partner by name, and that partner must not already have a link.
    /// </summary>
    internal static async Task<int> AdoptPhoneLinksAsync(AppDb db)
    {
        bool consented = HasConsent(db);
        // Without consent, the server is asked at most once every ten minutes.
        if (!consented && DateTime.UtcNow < PhoneConsentNextCheck) return 0;
        // The throttle is set before the request, so a failed request also waits ten minutes.
        if (!consented) PhoneConsentNextCheck = DateTime.UtcNow.AddMinutes(10);
        List<(string Id, string Label)> pending = [];
        using (var ljs = await PostAsync(db, "/j/pc/links", new { }, 15).ConfigureAwait(false))
        {
            if (!consented)
            {
                // Consent is taken from the phone only when the server reports the same
                // ConsentVersion. Otherwise nothing is adopted.
                if (!ljs.RootElement.TryGetProperty("phone_consent", out var pc)
                    || pc.ValueKind != JsonValueKind.Object || Str(pc, "ver") != ConsentVersion) return 0;
                SetConsent(db, true);
                // Records that consent came from a phone, and by whom.
                db.SaveSetting("co.link_consent.from", "phone|" + Str(pc, "by"));
            }
            if (ljs.RootElement.TryGetProperty("links", out var arr))
                foreach (var l in arr.EnumerateArray())
                    pending.Add((Str(l, "link_id"), Str(l, "label")));
        }
        if (pending.Count == 0) return 0;
        var stores = db.GetPartners(PartnerKind.Store, "");
        var mine = db.GetCoLinks();
        int adopted = 0;
        foreach (var (id, label) in pending)
        {
            // Entries without an id or a label cannot be matched and are skipped.
            if (id.Length == 0 || label.Length == 0) continue;
            var partner = PartnerEntryFilter.FindByName(stores.Where(x => x.IsActive), label, true);
            // mine is reloaded after each adoption, so two pending links with the same label
            // cannot both attach to one partner.
            if (partner == null || mine.Any(l => l.PartnerId == partner.Id)) continue;
            // Any InvalidOperationException from PostAsync, including the missing-license error,
            // skips only this link.
            try { using var _ = await PostAsync(db, "/j/pc/adopt", new { link_id = id, @ref = Ref(partner.Id) }, 15).ConfigureAwait(false); }
            catch (InvalidOperationException) { continue; } // 이미 다른 PC가 가져감 — 건너뜀
            // The link is stored with an empty address and PIN. UploadAsync later finds the
            // address empty and reissues one.
            db.SaveCoLink(partner.Id, id, "", "", "");
            db.AddCoStores([partner.Id]);
            mine = db.GetCoLinks();
            adopted++;
        }
        return adopted;
    }

    /// <summary>거래명세서 보내기 여부 — 기본 켬.</summary>
    public static bool DocsEnabled(AppDb db) => db.GetSetting(DocsSetting, "") != "0";

    /// <summary>매출 거래 한 장을 서버에 싣는 꼴로. fp는 내용이 바뀌면 바뀐다.</summary>
    internal static (object X, string Fp, string Date)? DocPayload(AppDb db, string linkId, long txId)
    {
        // Only sale transactions produce a payload. Anything else, or a missing transaction, gives
        // null.
        if (db.GetTransaction(txId) is not { Kind: TransactionKind.Sale } d) return null;
        string date = d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // A line without a product sends k as "".
        var items = d.Lines.Select(l => new
        {
            k = l.ProductId > 0 ? l.ProductId.ToString(CultureInfo.InvariantCulture) : "",
            name = l.ProductName, spec = l.Spec, unit = l.Unit,
            qty = l.Quantity, price = l.UnitPrice, amount = l.Amount,
        }).ToArray();
        decimal total = d.Lines.Sum(l => l.Amount);
        // The fingerprint covers the date, lines and total, but not the link id or transaction
        // number. Changing any quantity, price or amount changes it, and SyncDocsAsync re-sends
        // when it differs.
        string fp = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(new { date, lines = items, total }))));
        // The same "tx<id>" document id is used for deletion markers, so the server can match
        // them.
        string no = txId.ToString(CultureInfo.InvariantCulture);
        return (new { link_id = linkId, doc_id = "tx" + no, no, date, lines = items, total }, fp, date);
    }

    /// <summary>
    /// WaitAsync(0) does not wait. A second concurrent sync returns 0 at once instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim SheetSyncLock = new(1, 1);

    /// <summary>주문함 양식(품목·보기·배치)이 바뀐 링크만 서버에 다시 올린다. 올린 링크 수를 돌려준다.</summary>
    internal static async Task<int> SyncSheetsAsync(AppDb db)
    {
        // Consent is required, because the body sends customer names and items to the server.
        if (!HasConsent(db)) return 0;
        if (!await SheetSyncLock.WaitAsync(0).ConfigureAwait(false)) return 0;
        try
        {
            int sent = 0;
            foreach (var link in db.GetCoLinks())
            {
                // A link whose partner no longer exists is skipped.
                if (db.GetPartner(link.PartnerId) is not { } customer) continue;
                // Same body as the upsert in UploadAsync, with the note taken from the saved link.
                var body = new
                {
                    @ref = Ref(customer.Id), label = customer.Name, note = link.Note, items = OrderItems(db, customer.Id),
                    view = View(db, customer.Id), layout = LayoutFor(db, customer.Id),
                };
                string key = "co.sheet_hash." + link.LinkId;
                // The hash covers the whole body, including items, view and layout, so any change
                // in these triggers an upload.
                string hash = Convert.ToHexString(
                    System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body))))[..16];
                // Unchanged sheets are skipped. A failed post throws out of the loop, and hashes
                // already saved for earlier links stay saved.
                if (db.GetSetting(key, "") == hash) continue;
                using (await PostAsync(db, "/j/pc/upsert", body).ConfigureAwait(false)) { }
                // The hash is saved only after the post succeeds, so a failed upload is retried on
                // the next sync.
                db.SaveSetting(key, hash);
                sent++;
            }
            return sent;
        }
        finally { SheetSyncLock.Release(); }
    }

    internal static async Task<int> SyncDocsAsync(AppDb db, bool force = false, DateTime? today = null)
    {
        if (!HasConsent(db) || !DocsEnabled(db)) return 0;
        // Runs at most once every five minutes unless force is set.
        if (!force && DateTime.Now - _docSyncAt < TimeSpan.FromMinutes(5)) return 0;
        if (!await DocSyncLock.WaitAsync(0).ConfigureAwait(false)) return 0;
        try
        {
            // Stamped at the start, so a failing sync also waits five minutes.
            _docSyncAt = DateTime.Now;
            var links = db.GetCoLinks();
            if (links.Count == 0) return 0;
            DateTime day = (today ?? DateTime.Today).Date;
            // The window runs from 35 days before the given day up to the day after it. For
            // example, day D queries D−35 to D+1.
            DateTime from = day.AddDays(-DocWindowDays);
            int sent = 0;
            foreach (var link in links)
            {
                // Fingerprints already sent for this link within the window, keyed by transaction
                // id.
                var sentFps = db.GetCoDocSent(link.LinkId, from);
                var ids = db.GetSaleTxIds(link.PartnerId, from, day.AddDays(1));
                var docs = new List<object>();
                var marks = new List<(long TxId, string Date, string Fp)>();
                // A transaction is queued when it was never sent or its fingerprint changed.
                foreach (long id in ids)
                    if (DocPayload(db, link.LinkId, id) is var (x, fp, date))
                        if (!sentFps.TryGetValue(id, out var prev) || prev.hash != fp)
                        {
                            docs.Add(x);
                            marks.Add((id, date, fp));
                        }
                // 기간 안에서 사라진 거래는 서버에서도 지운다.
                var ghosts = sentFps.Where(kv => !ids.Contains(kv.Key)).ToArray();
                // Transactions sent earlier that no longer appear as sales in the window get a
                // deletion marker. Their mark has an empty date and no fingerprint.
                foreach (var (id, _) in ghosts)
                {
                    docs.Add(new { link_id = link.LinkId, doc_id = "tx" + id.ToString(CultureInfo.InvariantCulture), deleted = true });
                    marks.Add((id, "", null!));
                }
                // One link's failure throws and stops the links after it.
                sent += await UploadDocsAsync(db, link.LinkId, docs, marks).ConfigureAwait(false);
            }
            // Requests from the server for older date ranges are answered in the same run.
            sent += await AnswerDocRequestsAsync(db, links).ConfigureAwait(false);
            return sent;
        }
        finally { DocSyncLock.Release(); }
    }

    private static readonly SemaphoreSlim DocSyncLock = new(1, 1);
    private static DateTime _docSyncAt = DateTime.MinValue;
    /// <summary>
    /// Posts in batches of 200, for example 450 documents go as 200, 200 and 50. After each batch
    /// succeeds, the matching slice of marks is recorded as sent. An empty marks list, as for
    /// resends, records nothing.
    /// </summary>
    private static async Task<int> UploadDocsAsync(AppDb db, string linkId, List<object> docs,
        List<(long TxId, string Date, string Fp)> marks)
    {
        for (int i = 0; i < docs.Count; i += 200)
        {
            int n = Math.Min(200, docs.Count - i);
            using var _ = await PostAsync(db, "/j/pc/docs", new { docs = docs.GetRange(i, n) }, 60).ConfigureAwait(false);
            // Marks are built one-for-one with docs in SyncDocsAsync, so slice i..i+n matches the
            // batch just posted.
            if (marks.Count > 0) db.SaveCoDocSent(linkId, marks.GetRange(i, Math.Min(n, marks.Count - i)));
        }
        // Returns the full count only when every batch succeeds. Otherwise the exception
        // propagates.
        return docs.Count;
    }

    private static async Task<int> AnswerDocRequestsAsync(AppDb db, List<CoLink> links)
    {
        List<(long Id, string Link, DateTime From, DateTime To)> reqs = [];
        // Requests whose from or to date is not exactly yyyy-MM-dd are not collected, so they are
        // not in the done list either.
        using (var rjs = await PostAsync(db, "/j/pc/doc-requests", new { }, 15).ConfigureAwait(false))
            if (rjs.RootElement.TryGetProperty("requests", out var arr))
                foreach (var r in arr.EnumerateArray())
                    if (DateTime.TryParseExact(Str(r, "from"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var a) && DateTime.TryParseExact(Str(r, "to"), "yyyy-MM-dd",
                            CultureInfo.InvariantCulture, DateTimeStyles.None, out var b))
                        reqs.Add(((long)(Dec(r, "id") ?? 0), Str(r, "link_id"), a, b));
        if (reqs.Count == 0) return 0;

        int sent = 0;
        var done = new List<long>();
        foreach (var (id, lid, from, to) in reqs)
        {
            var link = links.FirstOrDefault(l => l.LinkId == lid);
            if (link != null)
            {
                var docs = new List<object>();
                // The payload is round-tripped through a dictionary only to add resend=true. The
                // fingerprint is ignored and nothing is recorded as sent.
                foreach (long txId in db.GetSaleTxIds(link.PartnerId, from, to))
                    if (DocPayload(db, link.LinkId, txId) is var (x, _, _))
                        docs.Add(new Dictionary<string, object>(
                            JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(x))!)
                            { ["resend"] = true });
                sent += await UploadDocsAsync(db, link.LinkId, docs, []).ConfigureAwait(false);
            }
            done.Add(id); // 올릴 수가 없는(링크 사라짐) 것도 정리 — 영영 남지 않게
        }
        // All handled ids are marked done in one post after every upload. If an upload throws,
        // none is marked.
        using var _ = await PostAsync(db, "/j/pc/doc-requests", new { done }, 15).ConfigureAwait(false);
        return sent;
    }

    /// <summary>카톡으로 보낼 주문서 글(수신/발신 + 그룹별 품목과 수량 칸). 링크가 있으면 링크와 PIN 안내를 붙인다.</summary>
    public static string TemplateText(string storeName, string customerName,
        IReadOnlyList<CoSheetItem> items, string link = "", string pin = "")
    {
        var sb = new StringBuilder();
        // A blank store name falls back to a fixed sender label.
        string from = storeName.Trim().Length > 0 ? storeName.Trim() : "바로장부";
        sb.Append("주문서\n");
        if (customerName.Trim().Length > 0)
            sb.Append("수신: ").Append(customerName.Trim()).Append('\n');
        sb.Append("발신: ").Append(from).Append('\n');

        string? group = null;
        // Label width is the longest display name, capped at 10 characters. Length counts UTF-16
        // characters, not on-screen width.
        int labelW = items.Count == 0 ? 0 : Math.Min(10, items.Max(i => i.DisplayName.Length));
        foreach (var it in items)
        {
            // A group header is written whenever the group changes, so items are expected in group
            // order. A group that shows up again later gets a second header.
            if (it.Group != group)
            {
                group = it.Group;
                sb.Append('\n');
                if (group.Length > 0) sb.Append("■ ").Append(group).Append('\n');
            }
            string label = it.DisplayName;
            // Pads so the quantity boxes line up. With a width of 4, "우유" gets 3 spaces, and names
            // of 10 or more characters get one space.
            sb.Append(label).Append(new string(' ', Math.Max(1, labelW - label.Length + 1)))
              .Append("(     )\n");
        }
        if (link.Length > 0)
        {
            sb.Append("\n▼ 링크로 주문하기 (바로장부)\n");
            // The PIN line is written only when a PIN is given.
            if (pin.Length > 0) sb.Append(PinBadge.Line(pin)).Append(" (처음 한 번만)\n");
            sb.Append(link).Append('\n');
            if (pin.Length > 0) sb.Append("※ '이 폰 기억하기'를 켜면 다음부터 바로 열려요\n");
        }
        else sb.Append("\n— 바로장부로 만든 주문서 (order-ledger.example)\n");
        // Removes the trailing newline so the text can be pasted as-is.
        return sb.ToString().TrimEnd();
    }

    /// <summary>제품 카탈로그를 서버에 올린다. 목록이 바뀌었을 때만 다시 보낸다.</summary>
    public static async Task<bool> EnsureCatalogAsync(AppDb db, bool force = false)
    {
        // The catalog is every active product except one excluded category, sorted by the current
        // culture and capped at 6000 entries. Because the sort depends on culture, a culture
        // change can change the hash and cause an upload.
        var items = db.GetProducts("")
            .Where(p => p.IsActive && p.Category != "부대비용")
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => new { k = p.Id.ToString(CultureInfo.InvariantCulture), name = p.Name, spec = p.Spec, unit = p.Unit })
            .Take(6000)
            .ToArray();
        string json = JsonSerializer.Serialize(items);
        string hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(json)))[..16];
        // Skipped when the hash matches, unless force is set. The hash is saved only after a
        // successful post.
        if (!force && db.GetSetting(CatalogHashSetting, "") == hash) return false;
        using var _ = await PostAsync(db, "/j/pc/catalog", new { items }, 60).ConfigureAwait(false);
        db.SaveSetting(CatalogHashSetting, hash);
        return true;
    }

    public static async Task<PoLinkResult> UploadAsync(AppDb db, Partner customer, string note = "")
    {
        // Catalog errors of these three kinds are ignored so that creating the link still goes
        // ahead.
        try { await EnsureCatalogAsync(db).ConfigureAwait(false); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
        string id, link, pin;
        using (var doc = await PostAsync(db, "/j/pc/upsert", new
        {
            @ref = Ref(customer.Id), label = customer.Name, note, items = OrderItems(db, customer.Id),
            view = View(db, customer.Id), layout = LayoutFor(db, customer.Id),
        }).ConfigureAwait(false))
        {
            // The server always returns link_id. link and pin come back only when the link is
            // first created.
            id = Str(doc.RootElement, "link_id");
            link = Str(doc.RootElement, "link");
            pin = Str(doc.RootElement, "pin");
        }
        // Thrown before anything is saved, so no local link record is written without an id.
        if (id.Length == 0) throw new InvalidOperationException("서버가 링크 번호를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");
        // An empty address means the server kept an existing link.
        bool kept = link.Length == 0;
        if (kept)
        {
            // 이미 있는 링크 — 주소는 처음 만들 때만 오므로 저장해 둔 것을 쓰고, 없으면 다시 발급한다.
            var mine = db.GetCoLinks().FirstOrDefault(l => l.PartnerId == customer.Id && l.LinkId == id);
            // Reuses the address and PIN saved when this link id was created for this customer.
            if (mine is { Link.Length: > 0 })
            {
                link = mine.Link;
                pin = mine.Pin;
            }
            else
            {
                // With no local record or no saved address for this id the address is unknown. A
                // new address and PIN are issued, and the result is not reported as kept.
                using var re = await PostAsync(db, "/j/pc/reissue", new { link_id = id }).ConfigureAwait(false);
                link = Str(re.RootElement, "link");
                pin = Str(re.RootElement, "pin");
                kept = false;
            }
        }
        // Overwrites the local record, including the note, whichever branch was taken.
        db.SaveCoLink(customer.Id, id, link, pin, note);
        return new PoLinkResult(id, link, pin, kept);
    }

    public static async Task<string> InviteAsync(AppDb db, Partner customer, string who, string note = "")
    {
        // Uploads first, so the invite always refers to a link that exists and is up to date.
        var result = await UploadAsync(db, customer, note).ConfigureAwait(false);
        using var doc = await PostAsync(db, "/j/pc/invite", new { link_id = result.OrderId, who }).ConfigureAwait(false);
        // Returns the invite text that the server builds for who, or "" if none is returned.
        return Str(doc.RootElement, "text");
    }

    public static async Task<PoLinkResult> ReissueAsync(AppDb db, long partnerId)
    {
        // Needs an existing link. The link id stays the same, and only the address and PIN change.
        var mine = db.GetCoLinks().FirstOrDefault(l => l.PartnerId == partnerId)
            ?? throw new InvalidOperationException("아직 주문 링크를 만들지 않은 매출처입니다.");
        using var doc = await PostAsync(db, "/j/pc/reissue", new { link_id = mine.LinkId }).ConfigureAwait(false);
        string link = Str(doc.RootElement, "link");
        string pin = Str(doc.RootElement, "pin");
        // The note is kept from the old record.
        db.SaveCoLink(partnerId, mine.LinkId, link, pin, mine.Note);
        return new PoLinkResult(mine.LinkId, link, pin, false);
    }

    public static async Task DisableAsync(AppDb db, long partnerId)
    {
        var mine = db.GetCoLinks().FirstOrDefault(l => l.PartnerId == partnerId);
        // A partner without a link needs no server call.
        if (mine == null) return;
        using (await PostAsync(db, "/j/pc/disable", new { link_id = mine.LinkId }).ConfigureAwait(false)) { }
        // The local record is deleted only after the server accepts the disable.
        db.DeleteCoLink(partnerId);
    }

    // ─── 🔥 추천가 ───
    internal sealed record HotItem(long ProductId, decimal? Price, string Note, DateTime? Until = null, decimal? Limit = null);

    /// <summary>
    /// Convenience overload that discards the start date.
    /// </summary>
    public static List<HotItem> LoadHot(AppDb db, out DateTime until) => LoadHot(db, out _, out until);

    public static List<HotItem> LoadHot(AppDb db, out DateTime from, out DateTime until)
    {
        // Both dates default to today when the stored JSON has none.
        from = DateTime.Today;
        until = DateTime.Today;
        try
        {
            string saved = db.GetSetting(HotSetting, "");
            // An empty setting is parsed as "{}", which gives no items and today's dates.
            using var doc = JsonDocument.Parse(saved is { Length: > 0 } ? saved : "{}");
            var root = doc.RootElement;
            if (DateOf(root, "until") is DateTime u) until = u;
            if (DateOf(root, "from") is DateTime f) from = f;
            return root.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(x => new HotItem(x.GetProperty("id").GetInt64(), Dec(x, "price"),
                    Str(x, "note"), DateOf(x, "until"), Dec(x, "limit"))).ToList()
                : [];
        }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// Returns sales progress per product id. Sold defaults to 0, Left is null when absent, and
    /// SoldOut is true only for a JSON true.
    /// </summary>
    public static async Task<Dictionary<long, (decimal Sold, decimal? Left, bool SoldOut)>> HotStatusAsync(AppDb db)
    {
        using var doc = await PostAsync(db, "/j/pc/hot-status", new { }, 15).ConfigureAwait(false);
        var status = new Dictionary<long, (decimal Sold, decimal? Left, bool SoldOut)>();
        if (doc.RootElement.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var x in arr.EnumerateArray())
                if (long.TryParse(Str(x, "k"), out long id))
                    status[id] = (Dec(x, "sold") ?? 0m, Dec(x, "left"),
                        x.TryGetProperty("soldout", out var so) && so.ValueKind == JsonValueKind.True);
        return status;
    }

    /// <summary>추천가를 보낼 매출처. 저장된 것이 없으면 링크가 있고 같은 이름·사업자번호의 매입처가 없는 매출처.</summary>
    public static List<long> LoadHotTargets(AppDb db)
    {
        try
        {
            // A saved list is used as stored, even an empty "[]". Only unreadable JSON falls
            // through to the defaults.
            string saved = db.GetSetting(HotTargetsSetting, "");
            if (saved is { Length: > 0 }) return JsonSerializer.Deserialize<List<long>>(saved) ?? [];
        }
        catch (JsonException) { }
        var links = db.GetCoLinks().Select(l => l.PartnerId).ToHashSet();
        var stores = db.GetPartners(PartnerKind.Store, "").ToDictionary(p => p.Id);
        // Default targets are registered stores that have a link, are still store partners, and
        // have no supplier with the same name or business number.
        return db.GetCoStores()
            .Where(id => links.Contains(id) && stores.TryGetValue(id, out var p) && SupplierTwin(db, p) == null)
            .ToList();
    }

    /// <summary>
    /// Removes whitespace and company-form markers, then upper-cases. For example, "(주) Abc 상사"
    /// becomes "ABC상사".
    /// </summary>
    private static string NameKey(string name) =>
        Regex.Replace(name, @"\s|\(주\)|㈜|주식회사|\(유\)|유한회사", "").ToUpperInvariant();

    /// <summary>
    /// Returns the name of the first supplier that matches the store, or null.
    /// </summary>
    public static string? SupplierTwin(AppDb db, Partner store)
    {
        string key = NameKey(store.Name);
        // Keeps only ASCII digits after ToAsciiDigit, so "123-45-67890" becomes "1234567890".
        string biz = new(store.BusinessNumber.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        // && binds tighter than ||. A match is either an equal non-empty name key or an equal
        // number of at least 10 digits.
        return db.GetPartners(PartnerKind.Supplier, "").FirstOrDefault(s =>
            key.Length > 0 && NameKey(s.Name) == key
            || biz.Length >= 10
               && new string(s.BusinessNumber.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray()) == biz)?.Name;
    }

    public static async Task UploadHotAsync(AppDb db, IReadOnlyList<HotItem> items, DateTime until,
        IReadOnlyList<long>? targets = null, DateTime? from = null)
    {
        // The start defaults to today, with any time of day dropped.
        DateTime start = (from ?? DateTime.Today).Date;
        targets ??= LoadHotTargets(db);
        // Targets without a link are left out. An empty list still posts, so the server receives
        // the items with no links attached.
        var linkIds = db.GetCoLinks().Where(l => targets.Contains(l.PartnerId)).Select(l => l.LinkId).ToArray();
        var products = db.GetProductsByIds(items.Select(i => i.ProductId));
        // Items whose product is no longer found are left out of the upload but kept in the saved
        // setting below.
        var rows = items.Where(i => products.ContainsKey(i.ProductId)).Select(i =>
            products[i.ProductId] is var p
                ? new
                {
                    k = p.Id.ToString(CultureInfo.InvariantCulture), name = p.Name, spec = p.Spec, unit = p.Unit,
                    price = i.Price, note = i.Note,
                    until = i.Until?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), limit = i.Limit,
                }
                : null)
            .ToArray();
        using (await PostAsync(db, "/j/pc/hot", new
        {
            items = rows,
            until_date = until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            from_date = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            link_ids = linkIds,
        }).ConfigureAwait(false)) { }
        // Both settings are written only after the server accepts the post, so LoadHot and
        // LoadHotTargets show what was last sent.
        db.SaveSetting(HotTargetsSetting, JsonSerializer.Serialize(targets));
        db.SaveSetting(HotSetting, JsonSerializer.Serialize(new
        {
            until = until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            from = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            items = items.Select(i => new
            {
                id = i.ProductId, price = i.Price, note = i.Note,
                until = i.Until?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), limit = i.Limit,
            }),
        }));
    }

    // ─── 주문 접수 ───
    public static async Task CloseDayAsync(AppDb db, DateTime date, bool closed)
    {
        // Opens or closes order taking for one delivery date.
        using var _ = await PostAsync(db, "/j/pc/close", new
        {
            delivery_date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), closed,
        }).ConfigureAwait(false);
    }

    public static async Task<bool> IsDayClosedAsync(AppDb db, DateTime date)
    {
        using var doc = await PostAsync(db, "/j/pc/close-status", new
        {
            delivery_date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }).ConfigureAwait(false);
        // Throws instead of guessing when the reply has no boolean "closed", so the caller cannot
        // take an unknown state as open.
        if (!doc.RootElement.TryGetProperty("closed", out var c)
            || c.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidOperationException("서버에서 주문 접수 상태를 확인하지 못했습니다.");
        return c.GetBoolean();
    }

    public static async Task<JsonElement?> FindOrderAsync(AppDb db, string no)
    {
        using var doc = await PostAsync(db, "/j/pc/find", new { no }, 15).ConfigureAwait(false);
        // Clone copies the element, because the document is disposed when the method returns.
        return doc.RootElement.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Object
            ? o.Clone() : null;
    }

    public static async Task<List<JsonElement>> DayOrdersAsync(AppDb db, DateTime day)
    {
        using var doc = await PostAsync(db, "/j/pc/day-orders", new
        {
            delivery_date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        }, 15).ConfigureAwait(false);
        // Each order is cloned for the same reason: the document is disposed on return.
        return doc.RootElement.TryGetProperty("orders", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Select(x => x.Clone()).ToList()
            : [];
    }

    /// <summary>서버에 쌓인 새 주문을 받아 고객 주문함에 넣고 받았다고 알린다. 넣은 건수를 돌려준다.</summary>
    public static async Task<int> PollOnceAsync(AppDb db)
    {
        var links = db.GetCoLinks();
        // With no links, the server is not polled.
        if (links.Count == 0) return 0;
        List<JsonElement> orders;
        using (var doc = await PostAsync(db, "/j/pc/orders", new { }).ConfigureAwait(false))
            orders = doc.RootElement.TryGetProperty("orders", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(x => x.Clone()).ToList()
                : [];
        // Maps "store|<id>" to the local link so each order reaches its customer.
        var byRef = links.ToDictionary(l => Ref(l.PartnerId));
        int added = 0;
        foreach (var o in orders)
        {
            // Orders for refs this PC has no link for are skipped and not acknowledged.
            if (!byRef.TryGetValue(Str(o, "ref"), out var link)) continue;
            // The order is saved locally before the ack. If the ack fails with one of the caught
            // exceptions, the order stays unacknowledged on the server.
            ImportOrder(db, link.PartnerId, o, OrderSender);
            added++;
            try
            {
                // rev defaults to 1 when the order does not carry one.
                using var _ = await PostAsync(db, "/j/pc/ack", new
                {
                    order_id = Str(o, "order_id"), rev = (int)(Dec(o, "rev") ?? 1m),
                }).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException) { }
        }
        // Raised once per poll, and only when something was imported.
        if (added > 0) InboxEvents.Raise();
        return added;
    }

    internal static long ImportOrder(AppDb db, long partnerId, JsonElement o, string sender = OrderSender)
    {
        // Uses the local partner name, or the server label if the partner is gone.
        string name = db.GetPartner(partnerId)?.Name ?? Str(o, "label");
        // A missing or malformed delivery date falls back to today.
        DateTime day = DateTime.TryParseExact(Str(o, "delivery_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var dd) ? dd : DateTime.Today;
        var sb = new StringBuilder();
        string kind = Str(o, "kind");
        string revises = Str(o, "revises");
        var lines = o.TryGetProperty("lines", out var ls) && ls.ValueKind == JsonValueKind.Array
            ? ls.EnumerateArray().ToList() : [];
        // The header shows the order type: added to an earlier order, a revision (followed by a
        // diff line), or a plain order.
        if (kind == "add")
            sb.Append("※ ➕ 추가 주문(먼저 보낸 주문에 더하기) · 받을 날 ").Append(PurchaseOrders.DayText(day)).Append('\n');
        else if (revises.Length > 0)
        {
            sb.Append("※ ✏ 고친 주문(앞 주문을 이것으로 바꿈) · 받을 날 ").Append(PurchaseOrders.DayText(day)).Append('\n');
            // Without prev_lines, every line of the revision is reported as new.
            var diff = DiffLines(o.TryGetProperty("prev_lines", out var pl) && pl.ValueKind == JsonValueKind.Array
                ? pl.EnumerateArray().ToList() : [], lines);
            sb.Append("※ 바뀐 것: ").Append(diff.Count == 0 ? "수량 같음(전할 말만 바뀜)" : string.Join(", ", diff)).Append('\n');
        }
        else
            sb.Append("※ 주문 링크로 받은 주문 · 받을 날 ").Append(PurchaseOrders.DayText(day)).Append('\n');

        var free = new List<string>();
        var hot = new List<string>();
        var returns = new List<string>();
        // Unparsable k values look up id 0, which matches no product.
        var products = db.GetProductsByIds(lines.Select(l => long.TryParse(Str(l, "k"), out long id) ? id : 0L));
        foreach (var l in lines)
        {
            // Return lines are collected apart and written after the ordered items.
            if (ReturnFrom(l) is DateTime retFrom)
            {
                Product? prod = long.TryParse(Str(l, "k"), out long rid) && products.TryGetValue(rid, out var rp) ? rp : null;
                string rname = prod?.Name ?? Str(l, "name");
                string rspec = prod?.Spec ?? Str(l, "spec");
                decimal rqty = Dec(l, "qty") ?? 0m;
                if (rname.Length > 0 && rqty > 0)
                {
                    // The spec is appended only when the name does not already contain it. For
                    // example, "우유" with "1L" gives "우유 1L", and "우유 1L" with "1L" stays "우유 1L".
                    string label = rspec.Length > 0 && !rname.Contains(rspec, StringComparison.Ordinal) ? rname + " " + rspec : rname;
                    // Written in the shape ReturnLineRe reads back. An unknown product is written
                    // as id 0, and ReturnsFromText reads that back as 0.
                    returns.Add($"{ReturnLinePrefix}{label} ({rqty.ToString("0.##", CultureInfo.InvariantCulture)}) · {retFrom:M/d} 받은 것 [r:{(prod?.Id ?? 0L).ToString(CultureInfo.InvariantCulture)}:{retFrom:yyyy-MM-dd}]");
                }
                continue;
            }
            string n = Str(l, "name");
            string s = Str(l, "spec");
            // Known products use the local name and spec instead of what the customer's order
            // sent.
            if (long.TryParse(Str(l, "k"), out long pid) && products.TryGetValue(pid, out var p))
            {
                n = p.Name;
                s = p.Spec;
            }
            decimal qty = Dec(l, "qty") ?? 0m;
            // Lines without a name or with a quantity of 0 or less are left out of the order text.
            if (n.Length == 0 || qty <= 0) continue;
            string line = s.Length > 0 && !n.Contains(s, StringComparison.Ordinal) ? n + " " + s : n;
            sb.Append(line).Append(" (").Append(qty.ToString("0.##", CultureInfo.InvariantCulture)).Append(")\n");
            if (l.TryGetProperty("free", out var fr) && fr.ValueKind == JsonValueKind.True)
                free.Add(line);
            // The price is formatted with "#,0", so 1200 becomes "1,200원". HotItemRe later reads
            // it back.
            if (l.TryGetProperty("hot_price", out var hp) && hp.ValueKind == JsonValueKind.Number)
                hot.Add(line + " " + hp.GetDecimal().ToString("#,0", CultureInfo.InvariantCulture) + "원");
        }
        // Sections follow a fixed order: items, returns, 🔥 prices, free-text items, message, order
        // number.
        foreach (string r in returns) sb.Append(r).Append('\n');
        if (hot.Count > 0)
            sb.Append("※ 🔥 추천가로 주문(이 가격으로): ").Append(string.Join(", ", hot)).Append('\n');
        if (free.Count > 0)
            sb.Append("※ 직접 쓴 품목(품목 확인 필요): ").Append(string.Join(", ", free)).Append('\n');
        string memo = Str(o, "memo");
        if (memo.Length > 0)
            sb.Append("※ 전할 말: ").Append(memo.Replace("\n", " ")).Append('\n');
        sb.Append("※ 주문 번호 ").Append(Str(o, "order_id"));

        long orderId = db.SaveCustomerOrder(partnerId, name, day, sender, "", sb.ToString());
        db.MarkCoOrdered(partnerId);
        // The earlier order is marked changed only while its status is still waiting. Orders
        // already handled are left alone.
        if (revises.Length > 0 && db.FindCustomerOrderByCoOrderId(revises) is { } prev && prev.Item2 == "대기")
            db.UpdateCustomerOrderStatus(prev.Item1, ChangedStatus);

        string tag = kind == "add" ? " · ➕ 추가 주문" : revises.Length > 0 ? " · ✏ 고친 주문" : "";
        // The inbox item is keyed "co:<order id>". Its summary holds the line count minus written
        // returns, the return count, the date, the type tag and the message.
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now, "📝 " + name, "co:" + Str(o, "order_id"), "대기",
            $"{name} / {lines.Count - returns.Count}품목{(returns.Count > 0 ? $" · 반품 {returns.Count}" : "")} · 받을 날 {PurchaseOrders.DayText(day)}{tag}"
                + (memo.Length > 0 ? " · 💬 " + memo : ""),
            "주문 링크 · 고객 주문함에서 확인", "sale", "corder"));
        return orderId;
    }

    /// <summary>
    /// Matches a whole line: the label, the quantity in parentheses, and then
    /// "[r:&lt;id&gt;:&lt;date&gt;]" at the end of the line.
    /// </summary>
    private static readonly Regex ReturnLineRe = new(
        @"^※\s*↩\s*반품:\s*(.+?)\s*\(([0-9.]+)\).*\[r:(\d*):(\d{4}-\d{2}-\d{2})\]\s*$", RegexOptions.Multiline);
    /// <summary>
    /// Accepts either an ASCII or a full-width colon. Group 1 is the rest of the line.
    /// </summary>
    private static readonly Regex HotLineRe = new(@"※\s*🔥\s*추천가로 주문[^:：]*[:：](.+)$", RegexOptions.Multiline);
    /// <summary>
    /// The greedy name runs up to the last whitespace before the number. For example, "우유 1L
    /// 1,200원" gives "우유 1L" and "1,200".
    /// </summary>
    private static readonly Regex HotItemRe = new(@"^(.*\S)\s+([\d,]+(?:\.\d+)?)원$");

    /// <summary>
    /// Unlike the exact yyyy-MM-dd parsing elsewhere, this accepts any invariant date form.
    /// </summary>
    internal static DateTime? DateOf(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
        && DateTime.TryParse(v.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;

    /// <summary>
    /// ProductId is 0 when the return line named no known product.
    /// </summary>
    public sealed record CoReturn(string Name, decimal Qty, long ProductId, DateTime From);
}
