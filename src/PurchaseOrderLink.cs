/*
 * Sends one vendor's purchase order for one date to a server, gets back a reply link and PIN,
 * pulls in the vendor's replies, and remembers what was sent so that later edits can be told apart
 * as additions. UploadAsync builds the body from Payload, Catalog and the stored add-marks, and
 * posts it through PostAsync. It then saves the sent record, the marks and the per-product sent
 * quantities. Increases and ShouldAskAddition read those quantities back, so they only find
 * anything after an upload. PollOnceAsync fetches replies, passes each one through
 * AdoptVendorOrder and ImportReply, and acknowledges the ones that imported something.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 발주판 → 발주처 회신 링크. 발주서를 올려 링크·PIN을 받고, 재발급·닫기,
/// 회신을 받아 들이고(업체가 적은 주문 포함) 받았다고 알린다.
/// </summary>
internal static partial class PurchaseOrderLink
{
    /// <summary>
    /// The setting is stored as "version|timestamp", and HasConsent matches on the version prefix,
    /// so changing ConsentVersion makes every earlier consent stop counting.
    /// </summary>
    public const string ConsentSetting = "po.link_consent";
    public const string ConsentVersion = "po-2026-10-v2";
    public const string HashPrefix = "po:";

    /// <summary>테스트 전송기 — 네트워크 없이 검증하는 용도(기본 null = 실전송).</summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;

    /// <summary>
    /// The first mark for a product starts with this prefix, and later additions are appended after
    /// ", ".
    /// </summary>
    public const string AddMarkPrefix = "➕추가";
    /// <summary>
    /// IsVendorMadeLine and AdoptVendorOrder recognise vendor-written board lines by this memo
    /// prefix, using an ordinal comparison.
    /// </summary>
    internal const string VendorMadeMemo = "업체가 적음(말 주문)";

    /// <summary>라이선스 판정과 POST를 한 자리로 모은다.</summary>
    private static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        // The field is read once into a local, so the null check and the call use the same
        // delegate; when a test transport is set, the license check is skipped entirely.
        var test = TransportForTest;
        if (test != null) return test(path, payload);
        // 라이선스도 없고 서버 비밀도 없는 PC는 링크를 못 만든다.
        if (db.GetSetting("license.key", "").Trim().Length == 0
            && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException(
                "회신 링크는 라이선스를 등록한 PC에서 만들 수 있습니다. 링크 없이 글만 복사해 보내 주세요.");
        // ConfigureAwait(false) lets the continuation run without returning to the caller's
        // synchronization context.
        return await PhoneLink.PostAsync(db, path, payload, 20).ConfigureAwait(false);
    }

    /// <summary>처음 공유하기 전에 보여줄, 보내는 데이터 범위를 밝히는 문구.</summary>
    public static string ConsentText => LegalDocs.Load("po_link_consent.txt");

    /// <summary>
    /// A cleared setting (an empty string) or consent given under an older version both fail this
    /// prefix check.
    /// </summary>
    public static bool HasConsent(AppDb db) =>
        db.GetSetting(ConsentSetting, "").StartsWith(ConsentVersion + "|", StringComparison.Ordinal);

    /// <summary>
    /// Declining stores an empty string; agreeing stores the version, a bar, and the local time to
    /// the minute.
    /// </summary>
    public static void SetConsent(AppDb db, bool agree)
        => db.SaveSetting(ConsentSetting, agree ? $"{ConsentVersion}|{DateTime.Now:yyyy-MM-dd HH:mm}" : "");

    /// <summary>
    /// For partner 42 this gives the date as yyyy-MM-dd, then "|42"; the same string is the server
    /// ref and the suffix of the per-date, per-partner settings keys.
    /// </summary>
    public static string Ref(DateTime date, long partnerId) => $"{date:yyyy-MM-dd}|{partnerId}";

    /// <summary>
    /// A missing property, or one that is not a string, gives "" rather than null, so callers test
    /// Length == 0.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static decimal? Dec(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>
    /// A missing property gives 0, and the decimal-to-int cast truncates, so 3.7 becomes 3.
    /// </summary>
    private static int Int(JsonElement e, string name) => (int)Dec(e, name).GetValueOrDefault();

    /// <summary>이 발주처에 등록된 품목 카탈로그(사용 중인 품목만, 최대 max개).
    /// 발주처가 부르는 별칭이 있으면 그 이름을 쓴다.</summary>
    public static List<object> Catalog(AppDb db, long partnerId, int max = 400)
    {
        // Products with an empty or null alias fall back to the product name below.
        var aliases = db.GetPoVendorItems(partnerId).ToDictionary(i => i.ProductId, i => i.Alias);
        // The ids keep the vendor-item order, so Take(max) keeps the first max active products in
        // that order.
        var ids = db.GetPoVendorItems(partnerId).Select(i => i.ProductId).Distinct().ToList();
        var products = db.GetProductsByIds(ids);
        // Missing and inactive products are filtered out before Take, so the cap counts only
        // products that are actually listed.
        return ids.Where(id => products.TryGetValue(id, out var p) && p.IsActive)
            .Take(max).Select(id =>
            {
                var p = products[id];
                var name = aliases.GetValueOrDefault(id) is { Length: > 0 } a ? a : p.Name;
                // k is the invariant-culture product id, the same format used for item keys in
                // Payload and for the sent-quantity and mark maps.
                return (object)new { k = id.ToString(CultureInfo.InvariantCulture), name, spec = p.Spec, unit = p.Unit };
            }).ToList();
    }

    /// <summary>서버로 올리는 발주서 본문 — 발주 수량을 적은 품목과 반품(음수 수량).</summary>
    public static object Payload(DateTime date, PoBoardVendor v, List<object>? catalog = null,
        IReadOnlyDictionary<string, string>? addMarks = null) => new
    {
        catalog,
        @ref = Ref(date, v.PartnerId),
        order_date = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        vendor_label = v.Name,
        vendor_biz = PoSaleDraft.Digits(v.BusinessNumber),
        balance = v.IncludeBalance ? v.PayableBefore : (decimal?)null,
        note = $"입고일 {date:yyyy-MM-dd}" + (v.Note.Trim().Length > 0 ? " · " + v.Note.Trim() : ""),
        items = v.Rows.Where(r => PurchaseOrders.IsOrdered(r.Qty)).Select(r => new
            {
                k = r.ProductId.ToString(CultureInfo.InvariantCulture),
                name = r.VendorName,
                spec = r.Spec,
                unit = r.Unit,
                qty = r.Qty!.Value,
                slot = r.Slot,
                memo = WithMark(addMarks?.GetValueOrDefault(r.ProductId.ToString(CultureInfo.InvariantCulture)), r.Memo),
                barcodes = r.Barcodes,
                ret = (object?)null,
            })
            .Concat(v.Returns.Select(r => new
            {
                k = r.Key,
                name = r.VendorName,
                spec = r.Spec,
                unit = r.Unit,
                qty = -r.Qty,
                slot = "",
                memo = r.Memo,
                barcodes = Array.Empty<string>(),
                ret = (object?)new { from = r.FromDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), price = r.Price },
            }))
            .ToArray(),
    };

    internal static string SentQtyKey(DateTime date, long partnerId) => "po.sentqty." + Ref(date, partnerId);

    internal static string AddMarksKey(DateTime date, long partnerId) => "po.addmarks." + Ref(date, partnerId);

    /// <summary>
    /// An unset setting comes back as "", which Deserialize rejects with a JsonException, so a
    /// first read yields an empty map; a stored literal null also yields an empty map.
    /// </summary>
    private static Dictionary<string, T> ReadMap<T>(AppDb db, string key)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, T>>(db.GetSetting(key, "")) ?? new Dictionary<string, T>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, T>();
        }
    }

    private static string WithMark(string? mark, string memo)
    {
        // With a mark and memo " cold ", the result is "mark · cold"; a blank memo leaves the mark
        // alone; with no mark, the memo is returned untrimmed.
        var s = (mark ?? "").Length > 0 ? (memo.Trim().Length > 0 ? mark + " · " + memo.Trim() : mark!) : memo;
        // The result is cut to its first 100 UTF-16 characters.
        return s.Length <= 100 ? s : s.Substring(0, 100);
    }

    /// <summary>지난번 보낸 수량보다 늘어난 품목과 늘어난 양.</summary>
    internal static Dictionary<string, decimal> Increases(AppDb db, DateTime date, PoBoardVendor v)
    {
        var sent = ReadMap<decimal>(db, SentQtyKey(date, v.PartnerId));
        var result = new Dictionary<string, decimal>();
        // With no stored quantities, nothing counts as an increase, so the first upload for a date
        // and partner never reports additions.
        if (sent.Count == 0) return result;
        foreach (var row in v.Rows.Where(r => PurchaseOrders.IsOrdered(r.Qty) && r.Qty > 0))
        {
            var key = row.ProductId.ToString(CultureInfo.InvariantCulture);
            // A product that was not sent before counts at its full quantity: sent 5 and now 8
            // gives 3, and a new product at 4 gives 4; decreases are ignored.
            var more = row.Qty!.Value - sent.GetValueOrDefault(key);
            if (more > 0) result[key] = more;
        }
        return result;
    }

    /// <summary>추가가 필요한지 — 발주처가 이미 회신했고, 보낸 뒤 수량이 늘어난 품목이 있을 때만.</summary>
    internal static bool ShouldAskAddition(AppDb db, DateTime date, PoBoardVendor v)
    {
        var sent = db.GetPoSent(date).FirstOrDefault(s => s.PartnerId == v.PartnerId);
        // RepliedRev above 0 means at least one vendor reply revision has been recorded for this
        // order.
        return sent != null && sent.RepliedRev > 0 && Increases(db, date, v).Count > 0;
    }

    internal static string AdditionSummary(AppDb db, DateTime date, PoBoardVendor v)
    {
        var inc = Increases(db, date, v);
        // A row "Apple" raised by 2.5 with unit "kg" reads "Apple +2.5kg"; the 0.### format drops
        // trailing zeros, and no increases gives "".
        return string.Join(", ", v.Rows
            .Where(r => inc.ContainsKey(r.ProductId.ToString(CultureInfo.InvariantCulture)))
            .Select(r => r.VendorName + " +"
                + inc[r.ProductId.ToString(CultureInfo.InvariantCulture)].ToString("0.###", CultureInfo.InvariantCulture)
                + r.Unit));
    }

    /// <summary>발주서를 올리고 회신 링크·PIN을 받는다. addition이면 늘어난 품목에 추가 표시를 붙인다.</summary>
    public static async Task<PoLinkResult> UploadAsync(AppDb db, DateTime date, PoBoardVendor v, bool addition = false)
    {
        if (!v.HasAnything)
            throw new InvalidOperationException(v.Name + ": 발주 수량을 적은 품목이나 반품이 없습니다.");
        // Earlier marks are loaded even for a plain upload, so they stay in item memos on every
        // resend.
        var marks = ReadMap<string>(db, AddMarksKey(date, v.PartnerId));
        if (addition)
        {
            var time = DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
            foreach (var (key, more) in Increases(db, date, v))
            {
                var mark = time + " +" + more.ToString("0.###", CultureInfo.InvariantCulture);
                // A first addition of 3 at 10:05 gives "➕추가 10:05 +3"; a later +2 at 11:30 gives
                // "➕추가 10:05 +3, 11:30 +2", and WithMark then caps the memo at 100 characters.
                marks[key] = marks.TryGetValue(key, out var old) && old.Length > 0
                    ? old + ", " + mark
                    : AddMarkPrefix + " " + mark;
            }
        }

        string orderId, link, pin;
        bool reused;
        // The response values are copied out as strings inside the using block, so the
        // JsonDocument is disposed before the next await.
        using (var created = await PostAsync(db, "/o/pc/create", Payload(date, v, Catalog(db, v.PartnerId), marks)).ConfigureAwait(false))
        {
            var root = created.RootElement;
            orderId = Str(root, "order_id");
            link = Str(root, "link");
            pin = Str(root, "pin");
            // reused is true only when the property is the JSON literal true.
            reused = root.TryGetProperty("reused", out var flag) && flag.ValueKind == JsonValueKind.True;
        }
        // Stopping here happens before any local save, so a failed create leaves no sent record
        // behind.
        if (orderId.Length == 0)
            throw new InvalidOperationException("서버가 발주 번호를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");

        // When no link comes back, the link and PIN already stored for this same order id are
        // used; if there are none, a reissue returns fresh values, so reused is reported as false.
        if (link.Length == 0)
        {
            var prev = db.GetPoSent(date).FirstOrDefault(s => s.PartnerId == v.PartnerId && s.OrderId == orderId);
            if (prev != null && prev.Link is { Length: > 0 })
            {
                link = prev.Link;
                pin = prev.Pin;
            }
            else
            {
                using var reissued = await PostAsync(db, "/o/pc/reissue", new { order_id = orderId }).ConfigureAwait(false);
                link = Str(reissued.RootElement, "link");
                pin = Str(reissued.RootElement, "pin");
                reused = false;
            }
        }

        // Saving only after the link is settled keeps the sent record, the marks and the sent
        // quantities in step with a single successful upload.
        db.SavePoSent(date, v.PartnerId, orderId, link, pin);
        db.SaveSetting(AddMarksKey(date, v.PartnerId), JsonSerializer.Serialize(marks));
        // Ordered quantities are summed per product key, and this becomes the baseline that
        // Increases compares against next time; returns are not included.
        db.SaveSetting(SentQtyKey(date, v.PartnerId), JsonSerializer.Serialize(v.Rows
            .Where(r => PurchaseOrders.IsOrdered(r.Qty))
            .GroupBy(r => r.ProductId.ToString(CultureInfo.InvariantCulture))
            .ToDictionary(g => g.Key, g => g.Sum(r => r.Qty!.Value))));
        var after = db.FindPoSentByOrder(orderId);
        // Records the reply revision that had been seen at upload time for this order, or 0 if the
        // order is unknown.
        db.SaveSetting("po.reply_pending." + orderId, (after?.RepliedRev ?? 0).ToString(CultureInfo.InvariantCulture));
        return new PoLinkResult(orderId, link, pin, reused);
    }

    /// <summary>
    /// Keeps the existing order id and overwrites only the stored link and PIN, so the old link and
    /// PIN are replaced locally.
    /// </summary>
    public static async Task<PoLinkResult> ReissueAsync(AppDb db, DateTime date, long partnerId)
    {
        var sent = db.GetPoSent(date).FirstOrDefault(s => s.PartnerId == partnerId)
            ?? throw new InvalidOperationException("아직 회신 링크를 만들지 않은 발주처입니다.");
        using var doc = await PostAsync(db, "/o/pc/reissue", new { order_id = sent.OrderId }).ConfigureAwait(false);
        var link = Str(doc.RootElement, "link");
        var pin = Str(doc.RootElement, "pin");
        db.SavePoSent(date, partnerId, sent.OrderId, link, pin);
        return new PoLinkResult(sent.OrderId, link, pin, false);
    }

    public static async Task CloseAsync(AppDb db, DateTime date, long partnerId, bool closed)
    {
        var sent = db.GetPoSent(date).FirstOrDefault(s => s.PartnerId == partnerId)
            ?? throw new InvalidOperationException("아직 회신 링크를 만들지 않은 발주처입니다.");
        // The response is only disposed; no local state changes, and closed is passed through as
        // given.
        using var doc = await PostAsync(db, "/o/pc/close", new { order_id = sent.OrderId, closed }).ConfigureAwait(false);
    }

    /// <summary>열린 발주가 있으면 회신을 한 번 받아 온다. 새로 들인 회신 수를 돌려준다.</summary>
    public static async Task<int> PollOnceAsync(AppDb db)
    {
        // No request is made at all unless the database reports an open sent order.
        if (!db.HasOpenPoSent(8)) return 0;
        List<JsonElement> replies;
        using (var doc = await PostAsync(db, "/o/pc/replies", new { }).ConfigureAwait(false))
        {
            // Each element is cloned because elements of a disposed JsonDocument can no longer be
            // read; a missing or non-array "replies" gives an empty list.
            replies = doc.RootElement.TryGetProperty("replies", out var arr) && arr.ValueKind == JsonValueKind.Array
                ? arr.EnumerateArray().Select(x => x.Clone()).ToList()
                : new List<JsonElement>();
        }

        int added = 0;
        foreach (var reply in replies)
        {
            var orderId = Str(reply, "order_id");
            var rev = Int(reply, "rev");
            // Every reply goes through adoption, which returns immediately for replies that are
            // not vendor-made; its result does not affect the count.
            AdoptVendorOrder(db, reply);
            // Only replies whose import added something are counted and acknowledged.
            if (ImportReply(db, reply) > 0)
            {
                added++;
                // Acknowledgement failures of these three exception types are swallowed, so the
                // rest of the batch is still processed and the reply stays counted; other
                // exceptions propagate.
                try
                {
                    using var ack = await PostAsync(db, "/o/pc/ack", new { order_id = orderId, rev }).ConfigureAwait(false);
                }
                catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException)
                {
                }
            }
        }
        // Listeners are notified once per poll, and only when something was added.
        if (added > 0) InboxEvents.Raise();
        return added;
    }

    /// <summary>
    /// Only the JSON literal true counts; a string "true" does not.
    /// </summary>
    internal static bool IsVendorMade(JsonElement r) =>
        r.TryGetProperty("vendor_made", out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// A quantity of 2.50 gives the memo prefix followed by " 2.5".
    /// </summary>
    internal static string VendorMadeMark(decimal qty) =>
        VendorMadeMemo + " " + qty.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>업체가 적은 수량 그대로인 발주 줄인지(메모의 수량이 줄 수량과 같을 때만).</summary>
    internal static bool IsVendorMadeLine(PoLine? line)
    {
        if (line is not { Qty: not null } || !line.Memo.StartsWith(VendorMadeMemo, StringComparison.Ordinal)) return false;
        var rest = line.Memo.Substring(VendorMadeMemo.Length).Trim();
        // A bare prefix with no number counts as vendor-made whatever the quantity.
        if (rest.Length == 0) return true;
        // A memo quantity of 2.5 on a line of 2.5 matches; once the user changes the line to 3, or
        // the number cannot be parsed, the line is treated as the user's own.
        return decimal.TryParse(rest, NumberStyles.Number, CultureInfo.InvariantCulture, out var q) && q == line.Qty;
    }

    /// <summary>업체가 적은 주문을 발주판에 들인다. 이 PC가 만든 발주(또는 그 원본)에 딸린 것만.</summary>
    internal static bool AdoptVendorOrder(AppDb db, JsonElement r)
    {
        if (!IsVendorMade(r)) return false;
        var orderId = Str(r, "order_id");
        var parent = db.FindPoSentByOrder(Str(r, "parent_id"));
        var own = db.FindPoSentByOrder(orderId);
        // A reply is adopted only if its own order or its parent order was created on this PC.
        if (parent == null && own == null) return false;
        // A revision at or below the one already recorded, for example 2 when RepliedRev is 2, is
        // reported as handled without touching anything.
        if (own != null && Int(r, "rev") <= own.RepliedRev) return true;
        if (!DateTime.TryParseExact(Str(r, "order_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            return false;

        // The partner comes from the order's own record first, and otherwise from the parent
        // record.
        var partnerId = own?.PartnerId ?? parent!.PartnerId;
        if (own == null)
        {
            // A new vendor order is registered only if this partner has no other sent order on
            // that date, and it is stored with an empty link and PIN.
            if (db.GetPoSent(date).Any(s => s.PartnerId == partnerId && s.OrderId != orderId)) return false;
            db.SavePoSent(date, partnerId, orderId, "", "");
        }

        var lines = db.GetPoLines(date).Where(l => l.PartnerId == partnerId).ToDictionary(l => l.ProductId);
        var items = r.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().ToList()
            : new List<JsonElement>();
        var seen = new HashSet<long>();
        foreach (var item in items)
        {
            var id = ItemProductId(Str(item, "k"));
            var qty = Dec(item, "qty");
            // A null quantity fails the lifted comparison too, so items without a positive
            // quantity are skipped, as are unreadable keys.
            if (id <= 0 || !(qty > 0)) continue;
            // The product is recorded as seen even when its line is kept as it is below, so the
            // clearing pass further down leaves it alone.
            seen.Add(id);
            lines.TryGetValue(id, out var line);
            // A line the user filled in is left alone: Qty 5 with an empty memo is kept, while Qty
            // null with an empty memo is replaced by the vendor's quantity.
            if (line != null && !IsVendorMadeLine(line)
                && (line.Qty.HasValue || line.Memo.StartsWith(VendorMadeMemo, StringComparison.Ordinal)))
                continue;
            // Stock and Slot carry over from any existing line, and the memo records the quantity
            // so that IsVendorMadeLine recognises the line later.
            db.SavePoLine(new PoLine(date, partnerId, id, line?.Stock, qty, line?.Slot ?? "", VendorMadeMark(qty!.Value)), "");
        }

        // Vendor-made lines for products missing from this reply are cleared, so an item the
        // vendor dropped disappears from the board, while user-edited lines stay.
        foreach (var line in lines.Values.Where(l => !seen.Contains(l.ProductId) && IsVendorMadeLine(l)))
            db.SavePoLine(line with { Qty = null, Memo = "" }, "");
        return true;
    }

    /// <summary>스캔을 마친 회신의 사진을 받은 목록에 올린다. 같은 파일명은 다시 넣지 않는다.</summary>
    internal static void EnsureInbox(AppDb db, long scanId, bool vendorMade)
    {
        var scan = db.GetAutoScanItem(scanId);
        // Only scans marked "스캔완료" that have a non-blank image path go to the inbox.
        if (scan is not { Status: "스캔완료" } || string.IsNullOrWhiteSpace(scan.ImagePath)) return;
        var name = Path.GetFileName(scan.ImagePath);
        // Duplicates are detected by file name alone, so the same name in different folders is
        // added only once.
        if (db.HasTelegramInboxFile(name)) return;
        // The amount is grouped with the current culture's separator, and the text says whether
        // the vendor wrote the order or replied to one.
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, DateTime.Now, $"📦 {scan.PartnerName}",
            name, "대기", $"{scan.PartnerName} / {scan.TotalAmount:#,0}원 · {(vendorMade ? "업체가 적은 주문" : "발주 회신")}", scan.Memo,
            "purchase", "po"));
    }

    /// <summary>품목 키 → 품목 번호. 반품 키면 그 품목 번호, 아니면 숫자로 읽는다(못 읽으면 0).</summary>
    internal static long ItemProductId(string k)
    {
        // A return key resolves to its product id; otherwise "42" gives 42 and "abc" gives 0.
        if (PurchaseOrders.TryParseReturnKey(k, out var id, out _)) return id;
        return long.TryParse(k, out var p) ? p : 0;
    }

    /// <summary>같은 날 이 거래처에 잡힌 매입(금액이 있는 것만).</summary>
    internal static List<LedgerRow> SameDayPurchases(AppDb db, long partnerId, DateTime day)
    {
        try
        {
            // Using day.Date at both ends limits the query to that single day; rows with a zero or
            // negative total are dropped.
            return db.GetLedgerRows(TransactionKind.Purchase, partnerId, day.Date, day.Date, null)
                .Where(t => t.TotalAmount > 0).ToList();
        }
        catch (SqliteException)
        {
            // A database error yields an empty list instead of propagating.
            return new List<LedgerRow>();
        }
    }

    internal static string AutoSaveKey(long partnerId) => "po.reply.autosave." + partnerId.ToString();

    /// <summary>
    /// This is true only for a positive partner id whose setting is exactly "1".
    /// </summary>
    internal static bool AutoSave(AppDb db, long partnerId) =>
        partnerId > 0 && db.GetSetting(AutoSaveKey(partnerId), "") == "1";
}
