/*
 * Syncs records between an HQ PC and workshop (branch) PCs by posting JSON to /y/pc paths through
 * the replaceable Transport. TickAsync drives one round. StatusAsync records this PC's role and
 * siblings. A branch then pushes stock, its orders, print records, layout and day closes, while HQ
 * pushes stores and items, plus texts and HQ orders when full push is on; both finish with
 * PullAsync from the last saved rev. Incoming rows pass through Apply and ApplyOne, which skip
 * kinds this role sends itself, cache catalogue names when full push is off, and hold HQ orders
 * for closed days. All state lives in AppDb settings and sync-sent hashes.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 형제 PC 동기화 — 본사 PC와 작업장 PC 사이.
/// 폰 중개소를 거치므로 공인 IP가 없어도 된다.
///
/// 본사 PC:  품목·업체(표시 이름까지)와 본사 주문, 화면 배치를 보낸다.
/// 작업장 PC: 주문·출력 기록·마감 여부·재고 현황을 보낸다. 형식·기본값은 보내지 않는다 —
///            품목을 두 곳에서 적어 넣으면 어긋난다.
///
/// 마지막 동기화 시각은 설정(kv)에 둔다.
/// </summary>
internal static class SiblingSync
{
    /// <summary>
    /// Written by StatusAsync from the server's answer. ApplyOne treats any value other than "hq"
    /// as the workshop side.
    /// </summary>
    public const string RoleKey = "sync.role";           // "hq" | "branch"
    /// <summary>
    /// PullAsync starts after this number and saves the new value after every page it applies.
    /// </summary>
    public const string RevKey = "sync.rev";             // 받은 묶음 마지막 번호
    public const string LastPullKey = "sync.last_pull";
    public const string LastPushKey = "sync.last_push";

    // ---- 보내는 묶음의 종류 ----
    public const string Store = "label_store";
    /// <summary>
    /// These kind names travel on the wire and are matched in ApplyOne. Store, Item, Text, HqOrder
    /// and HqLayout come from HQ; ShopOrder, LabelPrint, ShopClose, ShopStock and ShopLayout come
    /// from the workshop.
    /// </summary>
    public const string Item = "label_item";
    public const string Text = "label_text";
    public const string HqOrder = "hq_order";
    public const string ShopOrder = "shop_order";
    public const string LabelPrint = "label_print";
    public const string ShopClose = "shop_close";
    public const string HqLayout = "hq_layout";         // 본사 → 작업장, 화면 배치
    public const string ShopStock = "shop_stock";       // 작업장 → 본사, 품목별 재고 현황
    public const string ShopLayout = "shop_layout";     // 작업장 → 본사, 화면 배치
    /// <summary>
    /// Holds the raw JSON of a received layout until ApplyPendingLayout writes it into LayoutKeys
    /// and clears this setting.
    /// </summary>
    public const string LayoutPendingKey = "label.layout.pending";
    public const string LayoutBackupKey = "label.layout.backup";  // 적용하기 전 배치 — 한 번 되돌릴 수 있게
    /// <summary>
    /// SendLayoutAsync stores here the time it last pushed a layout.
    /// </summary>
    public const string LayoutSentKey = "label.layout.sent";

    // ---- 화면 배치 보내기 ----
    /// <summary>화면 배치로 보내는 설정 — 칸 목록·나눔·테마·글자 크기·품목 칸.</summary>
    internal static readonly string[] LayoutKeys =
    [
        "label.board.rows", "label.board.cols", "label.board.theme",
        "label.board.fonts", "label.item_slots", "label.board.split",
        "label.board.origin_colors"
    ];
    /// <summary>작업장에서 자동으로 보낸 배치 — 사람이 보낸 것과 구별한다.</summary>
    const string LayoutAutoKey = "auto";
    /// <summary>배치 묶음이 이 크기를 넘으면 보내지 않는다.</summary>
    internal const int LayoutMaxBytes = 60 * 1024;

    /// <summary>보내는 주문·출력의 날짜 창 — 지난 7일부터 앞으로 30일까지.</summary>
    public const int WindowBackDays = 7;
    /// <summary>
    /// For day D the window runs from D-7 to D+30. Sent rows dated before D-7 are dropped from the
    /// sent record without a delete being pushed.
    /// </summary>
    public const int WindowAheadDays = 30;

    /// <summary>
    /// These flags are read with On, so an unset key counts as on and only "0" turns them off.
    /// </summary>
    public const string SendEnabledKey = "label.send_enabled"; // 본사: 작업장으로 보낸다
    public const string ReceiveHqKey = "label.receive_hq";     // 본사 주문을 받는다
    public const string CloseEnabledKey = "label.close_enabled"; // 본사: 마감을 보낸다
    /// <summary>
    /// StatusAsync sets this to "1" only on HQ with at least one branch listed, and to ""
    /// otherwise. FlushOnClose and ShipmentCheck depend on it.
    /// </summary>
    public const string HasBranchKey = "sync.has_branch";        // 본사: 작업장 PC가 한 번이라도 왔는지
    public const string BranchSeenKey = "sync.branch_seen";      // 본사: 작업장 PC가 마지막으로 보인 시각
    /// <summary>본사: 가게·품목뿐 아니라 문구·본사 주문까지 보낸다.</summary>
    public const string HqPushKey = "sync.hq_push_enabled";
    /// <summary>작업장 PC가 받아 둔 본사 기준정보의 표시 이름.</summary>
    public const string HqCatalogKey = "sync.hq_catalog";

    /// <summary>
    /// When this is "1" on HQ, an incoming workshop layout is also queued as pending. SetStockMode
    /// clears it.
    /// </summary>
    public const string OwnBoardKey = "label.board.own";
    /// <summary>본사에서 받아 둔 작업장의 화면.</summary>
    public const string MirrorPrefix = "label.mirror.";
    /// <summary>
    /// Shares MirrorPrefix, but no LayoutKeys entry is "at", so MirrorKey never produces this name.
    /// </summary>
    public const string MirrorAtKey = "label.mirror.at";
    /// <summary>작업장 화면의 품목(표시 이름·재고).</summary>
    public const string MirrorItemsKey = "label.mirror.items";

    /// <summary>본사 재고 기준.</summary>
    public const string StockModeKey = "label.stock_mode";
    public const string StockModeOwn = "own";
    /// <summary>
    /// StockMode reports StockModeOwn for any stored value other than this one.
    /// </summary>
    public const string StockModeExternal = "external";
    /// <summary>작업장이 보낸 재고 현황의 원본(JSON).</summary>
    public const string ShopStockRawKey = "sync.shop_stock_raw";

    /// <summary>
    /// The default is "", so a missing setting reads as on; only exactly "0" reads as off.
    /// </summary>
    public static bool On(AppDb db, string key) => db.GetSetting(key, "") != "0";

    /// <summary>본사가 기준정보 전체와 본사 주문까지 보내는지.</summary>
    public static bool HqPushOn(AppDb db) => db.GetSetting(HqPushKey, "") == "1";

    /// <summary>작업장 화면이 담긴 KV의 이름.</summary>
    public static string MirrorKey(string key) => MirrorPrefix + key;

    /// <summary>끄기 직전에 한 번 주고받는다 — waitSec 넘게 기다리지 않는다.
    /// 프로그램을 끄지 못하게 잡아 두지 않는다.</summary>
    public static void FlushOnClose(AppDb db, int waitSec = 5)
    {
        // Only runs for a known role, and HQ skips it until a branch has been seen. After the
        // timeout the wait returns but the tick is not cancelled; it keeps running on the thread
        // pool. Every exception is swallowed so closing is never blocked.
        var role = db.GetSetting(RoleKey, "");
        if (role != "hq" && role != "branch") return;
        if (role == "hq" && db.GetSetting(HasBranchKey, "") != "1") return;
        try { Task.Run(() => TickAsync(db)).Wait(TimeSpan.FromSeconds(waitSec)); }
        catch (Exception) { }
    }

    /// <summary>지금 주고받으라고 알린다.</summary>
    public static event Action? SyncRequested;
    /// <summary>
    /// With no subscribers, nothing happens.
    /// </summary>
    public static void RequestSync() => SyncRequested?.Invoke();

    /// <summary>묶음을 받았을 때 — 이 PC의 폼이 새로고침하도록.</summary>
    public static event Action<AppDb>? Pulled;

    // ---------- 명부 ----------

    public static async Task<SiblingStatus> StatusAsync(AppDb db)
    {
        // A missing or non-integer last_rev or rev becomes 0, and missing strings become ""
        // through Str.
        var root = await CallAsync(db, "/y/pc/status", new { }).ConfigureAwait(false);
        var me = root.GetProperty("me");
        var siblings = new List<SiblingPc>();
        if (root.TryGetProperty("siblings", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray())
                siblings.Add(new SiblingPc(Str(s, "name"), Str(s, "role"),
                    Str(s, "last_seen"), Str(s, "last_pull"),
                    s.TryGetProperty("last_rev", out var rv) && rv.TryGetInt64(out var n) ? n : 0));

        var status = new SiblingStatus(Str(me, "role"), Str(me, "label"), siblings,
            (root.TryGetProperty("rev", out var rv2) && rv2.TryGetInt64(out var r) ? r : 0));

        db.SaveSetting(RoleKey, status.Role);
        // Cleared to "" whenever this PC is not HQ or has no branch listed, so the shipment check
        // turns itself off.
        db.SaveSetting(HasBranchKey, status.IsHq && status.Branches.Any() ? "1" : "");

        // 작업장 PC가 마지막으로 보인 시각을 남겨 둔다.
        var seen = status.Branches
            .SelectMany(b => new[] { b.LastPull, b.LastSeen })
            .Where(s => s.Length >= 16)
            .DefaultIfEmpty("")
            .Max(StringComparer.Ordinal) ?? "";
        // The value is the highest LastPull or LastSeen string of at least 16 characters across
        // branches, compared as plain strings, so it depends on the ISO form sorting like time. It
        // is "" when there are none, which SeenLine reports as never contacted. Only HQ saves it.
        if (status.IsHq) db.SaveSetting(BranchSeenKey, seen);

        return status;
    }

    /// <summary>이 PC를 연결하는 코드를 받는다.</summary>
    public static async Task<(string Pin, string ExpiresAt)> IssuePinAsync(AppDb db, string mode, string label)
    {
        // Returns the pin and expiry strings, each "" when absent from the response.
        var root = await CallAsync(db, "/y/pc/pin-issue", new { mode, label }).ConfigureAwait(false);
        return (Str(root, "pin"), Str(root, "expires_at"));
    }

    // ---------- 보내기 ----------

    static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>가게 이름 → 이 PC의 항목.</summary>
    internal static Func<string, LabelStore?> StoreFinder(AppDb db)
    {
        // Stores and partner names are read once. The returned function reuses these snapshots, so
        // rows added later are not seen until a new finder is built.
        var stores = db.GetLabelStores();
        // 거래처 쪽 이름으로도 찾는다 — 가게 대장의 이름과 거래처 이름이 어긋나도 잡는다.
        var partners = db.GetPartners(PartnerKind.Store).ToDictionary(p => p.Id, p => p.Name.Trim());
        return name =>
        {
            name = name.Trim();
            // A partner-name match wins, but only for stores linked to a partner (PartnerId > 0).
            // Otherwise the first store whose Name or PrintName equals the trimmed name is used.
            return stores.FirstOrDefault(s => s.PartnerId > 0 && partners.TryGetValue(s.PartnerId, out var p) && p == name)
                ?? stores.FirstOrDefault(s => s.Name == name || s.PrintName == name);
        };
    }
    /// <summary>품목 이름·원산지 → 이 PC의 품목(숨김 포함). 원산지가 맞는 것이 없으면 이름이 유일할 때만.</summary>
    internal static Func<string, string, LabelItem?> ItemFinder(AppDb db)
    {
        // Item list snapshot is taken once. With items A/X and A/Y, looking up ("A","Z") gives
        // null. With only A/X, looking up ("A","Z") gives A/X. A null origin is treated as "".
        var items = db.GetLabelItems(true);
        return (name, origin) =>
        {
            name = name.Trim();
            origin = (origin ?? "").Trim();
            var same = items.Where(i => i.Name == name).ToList();
            var pick = same.FirstOrDefault(i => i.Origin == origin);
            return pick ?? (same.Count == 1 ? same[0] : null);
        };
    }

    /// <summary>형제에게 보낼 본사 주문 줄.
    /// 이 PC에 없는 품목·가게는 보내지 않는다.</summary>
    internal static List<(string Key, object Data, string Date)> HqOrderItems(AppDb db, DateTime today)
    {
        // The anonymous field names here (date, store, store_key, item, item_key, qty) are exactly
        // the ones ApplyOne's HqOrder case reads back.
        return HqOrderLines(db, today.AddDays(-WindowBackDays), today.AddDays(WindowAheadDays))
            .Select(l => (l.Key, (object)new { date = l.Date, store = l.Store, store_key = l.StoreKey,
                item = l.Item, item_key = l.ItemKey, qty = l.Qty }, l.Date)).ToList();
    }
    internal sealed record HqOrderLine(string Key, string Date, string Store, string StoreKey,
        string Item, string ItemKey, int Qty);

    /// <summary>이 기계가 적은 납품 주문 줄과 보냄 표시한 날의 라벨 주문 줄.</summary>
    internal static List<HqOrderLine> HqOrderLines(AppDb db, DateTime from, DateTime to)
    {
        // A delivery order needs both its store and its item found locally, and a rounded quantity
        // above 0. Rounding is away from zero, so 2.5 gives 3 and 0.4 gives 0 and is dropped.
        // Delivery lines use "o:" keys and label lines "h:" keys, so the two sources never share a
        // key.
        var storeOf = StoreFinder(db);
        var itemOf = ItemFinder(db);
        var lines = new List<HqOrderLine>();
        foreach (var o in db.GetDeliveryOrders(from, to))
        {
            var store = storeOf(o.StoreName);
            var item = store == null ? null : itemOf(o.ProductName, o.Origin);
            var qty = (int)Math.Round(o.Quantity, MidpointRounding.AwayFromZero);
            if (store != null && item != null && qty > 0)
                lines.Add(new HqOrderLine("o:" + o.Id, Day(o.DeliveryDate), store.Name,
                    "s:" + store.Id, item.FullName, "i:" + item.Id, qty));
        }
        lines.AddRange(SentLabelLines(db, Day(from), Day(to)));
        return lines;
    }

    /// <summary>보냄 표시한 날의 라벨 주문 줄(수량이 있는 것만).</summary>
    internal static List<HqOrderLine> SentLabelLines(AppDb db, string from, string to)
    {
        // Only days flagged "sent" contribute, and only rows with Qty above 0.
        var days = db.GetLabelDayFlags("sent", from, to).Select(x => x.Item1).ToHashSet(StringComparer.Ordinal);
        if (days.Count == 0) return [];
        // Grouping first means duplicate names do not break ToDictionary; the first store or item
        // with a name supplies its id. Names with no local match get a "" key, and the receiver
        // then falls back to the plain name.
        var stores = db.GetLabelStores().GroupBy(s => s.Name).ToDictionary(g => g.Key, g => g.First().Id);
        var items = db.GetLabelItems().GroupBy(i => i.FullName).ToDictionary(g => g.Key, g => g.First().Id);
        return db.GetLocalLabelOrdersBetween(from, to)
            .Where(o => days.Contains(o.Date) && o.Qty > 0)
            .Select(o => new HqOrderLine("h:" + o.Id, o.Date, o.Store,
                stores.TryGetValue(o.Store, out var sid) ? "s:" + sid : "", o.Item,
                items.TryGetValue(o.Item, out var iid) ? "i:" + iid : "", o.Qty))
            .ToList();
    }

    /// <summary>작업장이 그날을 마감한 시각(없으면 "").</summary>
    public static string WorkshopClosedAt(AppDb db, string date) =>
        db.GetLabelRemote(date, date).FirstOrDefault(r => r.Kind == ShopClose)?.At ?? "";

    /// <summary>그날을 보냄으로 표시하고 바로 주고받는다. 보낸 줄 수를 돌려준다.</summary>
    public static async Task<int> SendDayAsync(AppDb db, string date)
    {
        // The day is flagged before the tick so that HqOrderLines includes it in this push. The
        // returned count is recomputed from local data, not taken from what the push accepted.
        db.SetLabelDayFlag(date, "sent", true);
        await TickAsync(db).ConfigureAwait(false);
        return SentLabelLines(db, date, date).Count;
    }

    /// <summary>그날의 마감을 걸거나 푼다. 풀면 붙들어 둔 본사 주문을 적용하고 그 바뀐 수를 돌려준다.</summary>
    public static int SetClosed(AppDb db, string date, bool closed)
    {
        // Closing returns 0. Reopening replays held HQ orders through Reopened, logs each late
        // change, and counts them.
        db.SetLabelDayFlag(date, "closed", closed);
        var changed = closed ? 0 : Reopened(db).Count;
        RequestSync();
        return changed;
    }

    /// <summary>오늘 전에 마감한 날은 마감을 푼다 — 붙들어 둔 본사 주문의 바뀜을 돌려준다.</summary>
    public static List<LabelLateChange> AutoReopen(AppDb db, DateTime? now = null)
    {
        // A closed flag is cleared when the first 10 characters of its stored close time (Item2)
        // sort before today, or when that time is shorter than 10 characters. A day closed earlier
        // than today is reopened; one closed today stays closed.
        var today = Day((now ?? DateTime.Now).Date);
        var stale = db.GetLabelDayFlags("closed", "0000-01-01", "9999-12-31")
            .Where(c => c.Item2.Length < 10 || string.CompareOrdinal(c.Item2[..10], today) < 0)
            .ToList();
        if (stale.Count == 0) return [];
        foreach (var c in stale) db.SetLabelDayFlag(c.Item1, "closed", false);
        var changes = Reopened(db);
        RequestSync();
        return changes;
    }

    /// <summary>
    /// Same replay as ReplayHeld, but each resulting change is also recorded with AddHqLate.
    /// </summary>
    static List<LabelLateChange> Reopened(AppDb db)
    {
        var changes = ReplayHeldChanges(db);
        foreach (var c in changes) db.AddHqLate(c);
        return changes;
    }

    /// <summary>
    /// Replays held orders without recording late changes, returning only how many changed.
    /// </summary>
    public static int ReplayHeld(AppDb db) => ReplayHeldChanges(db).Count;

    /// <summary>붙들어 둔 본사 주문을 다시 적용하고, 주문이 어떻게 바뀌었는지 모은다.</summary>
    static List<LabelLateChange> ReplayHeldChanges(AppDb db)
    {
        var changes = new List<LabelLateChange>();
        // For each held row, the current order is snapshotted, the hold is cleared, and the stored
        // JSON is applied again through ApplyOne, which may hold it again. Before and after are
        // then compared. Qty 5 to 8 on the same date, store and item gives one quantity change. A
        // moved date gives a cancel plus an add.
        foreach (var (key, _, raw) in db.GetHqHeld())
        {
            using var doc = JsonDocument.Parse(raw);
            var before = db.GetHqLabelOrder(key);
            // The hold must be cleared first so that HoldHqOrder decides afresh. If the day is
            // still closed, HoldHqOrder writes the hold back and the check below skips the row.
            db.SetHqHeld(key, null, "");
            ApplyOne(db, doc.RootElement);
            if (db.GetHqHeld().Any(h => h.Item1 == key)) continue; // 아직 마감된 날이라 다시 붙들렸다
            var after = db.GetHqLabelOrder(key);
            if (before == null && after != null)
                changes.Add(new LabelLateChange(after.Date, "추가", after.Store, after.Item, 0, after.Qty));
            else if (before != null && after == null)
                changes.Add(new LabelLateChange(before.Date, "취소", before.Store, before.Item, before.Qty, 0));
            else if (before != null && after != null)
            {
                if (before.Date != after.Date || before.Store != after.Store || before.Item != after.Item)
                {
                    changes.Add(new LabelLateChange(before.Date, "취소", before.Store, before.Item, before.Qty, 0));
                    changes.Add(new LabelLateChange(after.Date, "추가", after.Store, after.Item, 0, after.Qty));
                }
                else if (before.Qty != after.Qty)
                    changes.Add(new LabelLateChange(after.Date, "수량 변경", after.Store, after.Item, before.Qty, after.Qty));
            }
        }
        return changes;
    }

    /// <summary>본사 주문을 붙들어 둘지 — 받기가 꺼졌거나, 예전 날짜나 새 날짜가 마감됐으면 붙든다.</summary>
    static bool HoldHqOrder(AppDb db, JsonElement it, string key, string newDate)
    {
        // Tests run in order. If receiving is off, the row is held under the new date, or under
        // the old date for a delete. Otherwise it is held under the old date if that day is
        // closed, else under the new date if that day is closed. When nothing holds it, SetHqHeld
        // clears any earlier hold for the key. An order moving off a closed day stays held under
        // that old day.
        var oldDate = db.GetHqLabelOrderDate(key);
        string? heldDate = !On(db, ReceiveHqKey) ? (newDate.Length > 0 ? newDate : oldDate)
            : db.GetLabelDayFlag(oldDate, "closed").Length > 0 ? oldDate
            : db.GetLabelDayFlag(newDate, "closed").Length > 0 ? newDate
            : null;
        db.SetHqHeld(key, heldDate, heldDate == null ? "" : it.GetRawText());
        return heldDate != null;
    }

    /// <summary>붙들어 둔 본사 주문 수(날짜를 주면 그날 것만).</summary>
    public static int HeldCount(AppDb db, string? date = null) =>
        db.GetHqHeld().Count(h => date == null || h.Item2 == date);

    /// <summary>받아 둔 본사 기준정보의 이름(가게는 표시 이름도)으로 본사 쪽 번호(FK)를 찾는 표.
    /// 같은 품목 이름에 번호가 여럿이면 이름만으로는 찾지 않는다.</summary>
    internal static Dictionary<string, long> HqCatalogIds(AppDb db, bool stores)
    {
        // Stores map their trimmed name and any non-blank label to the partner id; the first
        // mapping for a text wins. Items map "name|origin", and map the bare name only when every
        // id under that name is the same. For example, A with ids 5 and 7 gets no bare entry,
        // while ids 5 and 5 map A to 5. Ids must be plain digits above 0.
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        if (!LoadCatalog(db).TryGetValue(stores ? "stores" : "items", out var catalog)) return map;
        var key = stores ? "partner" : "product";
        var byName = new Dictionary<string, List<long>>(StringComparer.Ordinal);
        foreach (var fields in catalog.Values)
        {
            if (!fields.TryGetValue(key, out var raw) || !long.TryParse(raw,
                    NumberStyles.None, CultureInfo.InvariantCulture, out var id) || id <= 0) continue;
            var name = fields.TryGetValue("name", out var n) ? n.Trim() : "";
            if (name.Length == 0) continue;
            if (stores)
            {
                map.TryAdd(name, id);
                if (fields.TryGetValue("label", out var lbl) && lbl.Trim().Length > 0) map.TryAdd(lbl.Trim(), id);
            }
            else
            {
                map.TryAdd(name + "|" + (fields.TryGetValue("origin", out var o) ? o.Trim() : ""), id);
                if (!byName.TryGetValue(name, out var ids)) byName[name] = ids = [];
                ids.Add(id);
            }
        }
        foreach (var (name, ids) in byName)
            if (ids.Distinct().Count() == 1) map.TryAdd(name, ids[0]);
        return map;
    }

    /// <summary>
    /// A blank or unreadable setting yields an empty catalogue. Callers change the returned
    /// dictionaries, and CacheCatalog saves them back.
    /// </summary>
    static Dictionary<string, Dictionary<string, Dictionary<string, string>>> LoadCatalog(AppDb db)
    {
        var raw = db.GetSetting(HqCatalogKey, "");
        if (raw.Length > 0)
            try { return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(raw)
                      ?? new(StringComparer.Ordinal); }
            catch (JsonException) { }
        return new(StringComparer.Ordinal);
    }

    /// <summary>본사 기준정보에는 있고 이 기계에는 없는 가게.</summary>
    public static List<HqStoreChoice> HqStoreChoices(AppDb db)
    {
        // A catalogue store is offered only when its name matches no local Name or PrintName.
        // Entries with blank names are left out, and the list is sorted by ordinal name.
        var have = new HashSet<string>(db.GetLabelStores().SelectMany(s => new[] { s.Name, s.PrintName }), StringComparer.Ordinal);
        return (LoadCatalog(db).GetValueOrDefault("stores") ?? new()).Select(kv => new HqStoreChoice(kv.Key,
                kv.Value.GetValueOrDefault("name") ?? "", kv.Value.GetValueOrDefault("label") ?? ""))
            .Where(c => c.Name.Length > 0 && !have.Contains(c.Name)).OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
    }
    /// <summary>
    /// Items are compared by FullName (name plus origin), so the same name with another origin is
    /// still offered.
    /// </summary>
    public static List<HqItemChoice> HqItemChoices(AppDb db)
    {
        var have = new HashSet<string>(db.GetLabelItems().Select(i => i.FullName), StringComparer.Ordinal);
        return (LoadCatalog(db).GetValueOrDefault("items") ?? new()).Select(kv => new HqItemChoice(kv.Key,
                kv.Value.GetValueOrDefault("name") ?? "", kv.Value.GetValueOrDefault("origin") ?? "",
                kv.Value.GetValueOrDefault("spec") ?? "", kv.Value.GetValueOrDefault("alias") ?? ""))
            .Where(c => c.Name.Length > 0 && !have.Contains(c.FullName)).OrderBy(c => c.FullName, StringComparer.Ordinal).ToList();
    }

    internal sealed record HqStoreChoice(string Key, string Name, string Label);
    internal sealed record HqItemChoice(string Key, string Name, string Origin, string Spec, string Alias)
    { public string FullName => LabelOrderParser.FullName(Name, Origin); }

    /// <summary>
    /// Counts catalogue entries with a non-blank name, whether or not they already exist locally.
    /// </summary>
    public static int HqCatalogCount(AppDb db, bool stores) =>
        (LoadCatalog(db).GetValueOrDefault(stores ? "stores" : "items") ?? new())
            .Values.Count(fields => (fields.GetValueOrDefault("name") ?? "").Trim().Length > 0);

    /// <summary>서버의 가게·품목을 처음부터 받아 이름표에만 담는다 — 대장에는 쓰지 않는다.</summary>
    public static async Task<int> PullCatalogAsync(AppDb db)
    {
        // Always starts after 0 and never saves RevKey, so the regular PullAsync position is
        // untouched. It reads at most 200 pages of 500 rows and keeps only Store and Item rows.
        // The result counts entries not yet present locally, not rows received.
        var after = 0L;
        for (var guard = 0; guard < 200; guard++)
        {
            var root = await CallAsync(db, "/y/pc/pull", new { after, limit = 500 }).ConfigureAwait(false);
            foreach (var it in root.GetProperty("items").EnumerateArray())
            {
                var kind = Str(it, "kind");
                if (kind != Store && kind != Item) continue;
                var data = it.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
                CacheCatalog(db, kind, Str(it, "key"), it.TryGetProperty("deleted", out var dl) && dl.ValueKind == JsonValueKind.True, data);
            }
            after = root.TryGetProperty("rev", out var ev) && ev.TryGetInt64(out var n) ? n : after;
            if (!(root.TryGetProperty("more", out var more) && more.ValueKind == JsonValueKind.True)) break;
        }
        return HqStoreChoices(db).Count + HqItemChoices(db).Count;
    }

    /// <summary>
    /// Id 0 is used for a new row, as ApplyOne does. A LabelDuplicateException skips that pick
    /// silently, so the count includes only saved rows.
    /// </summary>
    public static int AddHqStores(AppDb db, IEnumerable<HqStoreChoice> picks)
    {
        int n = 0;
        foreach (var c in picks)
            try { db.SaveLabelStore(new LabelStore(0, c.Name, c.Label, 0, true, 0)); n++; }
            catch (LabelDuplicateException) { }
        return n;
    }
    /// <summary>
    /// A blank alias from HQ is replaced with LabelLogic.DefaultAlias built from the name, spec and
    /// origin.
    /// </summary>
    public static int AddHqItems(AppDb db, IEnumerable<HqItemChoice> picks)
    {
        int n = 0;
        foreach (var c in picks)
            try { db.SaveLabelItem(new LabelItem(0, c.Name, c.Spec, c.Origin, "", 0, true, 0,
                    c.Alias.Trim().Length > 0 ? c.Alias : LabelLogic.DefaultAlias(c.Name, c.Spec, c.Origin), false, "")); n++; }
            catch (LabelDuplicateException) { }
        return n;
    }

    /// <summary>작업장 PC: 보낼 주문 줄과 출력 기록 — 본사 키를 아는 가게·품목은 그 키를 붙인다.</summary>
    internal static (List<(string Key, object Data, string Date)> Current,
        List<(string Key, object Data, string Date)> Prints) ShopItems(AppDb db, DateTime today)
    {
        // Local ids that carry an HQ key are turned into name-to-key maps; the first local row per
        // name supplies the key. A name with no HQ key sends "" and the receiver uses the plain
        // name. Orders use "w:" keys and prints use "p:" keys.
        var from = Day(today.AddDays(-WindowBackDays));
        var to = Day(today.AddDays(WindowAheadDays));
        // GetLabelHqKeys maps HQ key to local id; this reverses it, which assumes each local id
        // has only one HQ key.
        var storeKeys = db.GetLabelHqKeys("label_stores").ToDictionary(kv => kv.Value, kv => kv.Key);
        var storeByName = db.GetLabelStores().Where(s => storeKeys.ContainsKey(s.Id))
            .GroupBy(s => s.Name).ToDictionary(g => g.Key, g => storeKeys[g.First().Id]);
        var itemKeys = db.GetLabelHqKeys("label_items").ToDictionary(kv => kv.Value, kv => kv.Key);
        var itemByName = db.GetLabelItems().Where(i => itemKeys.ContainsKey(i.Id))
            .GroupBy(i => i.FullName).ToDictionary(g => g.Key, g => itemKeys[g.First().Id]);

        string sk(string store) => storeByName.TryGetValue(store, out var k) ? k : "";

        var lines = db.GetLocalLabelOrdersBetween(from, to)
            .Select(o => ("w:" + o.Id, (object)new { date = o.Date, store = o.Store, store_key = sk(o.Store),
                item = o.Item, item_key = itemByName.TryGetValue(o.Item, out var k) ? k : "", qty = o.Qty }, o.Date))
            .ToList();

        var prints = db.GetLabelPrintsBetween(from, to)
            .Select(p => ("p:" + p.Item1, (object)new { date = p.Item2, store = p.Item3, store_key = sk(p.Item3),
                pages = p.Item4, at = p.Item5 }, p.Item2))
            .ToList();

        return (lines, prints);
    }

    /// <summary>한 종류를 날짜 창 안에서 다시 쓴다 — 바뀐 줄만 보내고,
    /// 창 안에서 사라진 줄은 삭제로 보낸다. 창 밖으로 나간 줄은 보낸 기록만 지운다.</summary>
    internal static async Task<int> PushDailyAsync(AppDb db, string kind,
        List<(string Key, object Data, string Date)> current, string windowFrom)
    {
        // Each row's fingerprint is the first 16 hex characters of the SHA-256 of its default JSON
        // serialization. Unchanged rows are skipped. Previously sent keys missing from current are
        // pushed as deletes only when their date is on or after windowFrom, and are always dropped
        // from the sent record.
        var sent = db.GetSyncSent(kind);
        var items = new List<object>();
        var updates = new List<(string Key, string? Hash, string Date)>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (key, data, date) in current)
        {
            var hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(data)))[..16];
            keys.Add(key);
            if (sent.TryGetValue(key, out var old) && old.Item1 == hash) continue;
            items.Add(new { kind, key, data });
            updates.Add((key, hash, date));
        }
        foreach (var (key, (_, date)) in sent)
            if (!keys.Contains(key))
            {
                if (string.CompareOrdinal(date, windowFrom) >= 0) items.Add(new { kind, key, deleted = true });
                updates.Add((key, null, date)); // 창 밖이면 보낼 필요 없이 기록만 지운다
            }
        // Sent in batches of 1000, so 2500 items take three calls of 1000, 1000 and 500. A failed
        // call throws before the sent record is updated, so the whole change set is sent again
        // next tick.
        for (int at = 0; at < items.Count; at += 1000)
            await CallAsync(db, "/y/pc/push", new { items = items.Skip(at).Take(1000).ToList() }).ConfigureAwait(false);
        foreach (var (key, hash, date) in updates) db.SetSyncSent(kind, key, hash, date);
        return items.Count;
    }

    /// <summary>한 번 주고받는다.</summary>
    public static async Task<int> TickAsync(AppDb db, DateTime? today = null)
    {
        // Returns the number of rows the final pull applied, or 0 when this PC is neither a branch
        // nor an HQ with a branch listed. StatusAsync runs first because the role and branch list
        // it saves decide the path.
        var day = (today ?? DateTime.Today).Date;
        var status = await StatusAsync(db).ConfigureAwait(false);
        var from = Day(day.AddDays(-WindowBackDays));

        if (status.IsBranch)
        {
            // Only InvalidOperationException is skipped, which is what CallAsync throws on a
            // non-200 reply. Any other exception ends the tick.
            try { await PushShopStockAsync(db).ConfigureAwait(false); }
            catch (InvalidOperationException) { } // 다음 번에 다시 보낸다

            var (current, prints) = ShopItems(db, day);
            await PushDailyAsync(db, ShopOrder, current, from).ConfigureAwait(false);
            await PushDailyAsync(db, LabelPrint, prints, from).ConfigureAwait(false);
            // 배치는 바뀐 게 있을 때만 보낸다.
            try { await AutoSendLayoutAsync(db).ConfigureAwait(false); }
            catch (InvalidOperationException) { } // 다음 번에 다시 보낸다
            var applied = await PullAsync(db).ConfigureAwait(false);
            // 마감은 출력 묶음보다 먼저 가지 않게 출력 뒤에 보낸다.
            try
            {
                // Close rows are keyed "c:" plus the date and carry the stored close time. They
                // use the same window as orders.
                var closed = db.GetLabelDayFlags("closed", from, Day(day.AddDays(WindowAheadDays)))
                    .Select(c => ("c:" + c.Item1, (object)new { date = c.Item1, at = c.Item2 }, c.Item1)).ToList();
                await PushDailyAsync(db, ShopClose, closed, from).ConfigureAwait(false);
            }
            catch (InvalidOperationException) { } // 다음 번에 다시 보낸다
            return applied;
        }
        if (status.IsHq && status.Branches.Any())
        {
            // Full push requires the setting to be exactly "1". Otherwise only stores and items
            // are sent, through PushCatalogAsync.
            if (HqPushOn(db))
            {
                await PushMasterAsync(db).ConfigureAwait(false);
                await PushDailyAsync(db, HqOrder, HqOrderItems(db, day), from).ConfigureAwait(false);
            }
            else
            {
                // 품목을 못 받으면 작업장은 적을 수 없다 — 가게·품목만 보낸다.
                await PushCatalogAsync(db).ConfigureAwait(false);
            }
            return await PullAsync(db).ConfigureAwait(false);
        }
        return 0;
    }

    // ---------- 받기 ----------

    /// <summary>보낼 기준정보 — 가게·품목·문구.</summary>
    internal static List<object> MasterItems(AppDb db)
    {
        // Keys "s:"+id and "i:"+id match the store_key and item_key values in HqOrderLines, so the
        // branch can resolve an order's store and item through the keys it saved in ApplyOne.
        // Texts go as a single row keyed "texts".
        var items = new List<object>();
        foreach (var s in db.GetLabelStores())
            items.Add(new { kind = Store, key = "s:" + s.Id,
                data = new { name = s.Name, label = s.LabelText, active = s.IsActive, sort = s.Sort, partner = s.PartnerId } });
        foreach (var i in db.GetLabelItems())
            items.Add(new { kind = Item, key = "i:" + i.Id,
                data = new { name = i.Name, origin = i.Origin, spec = i.Spec, active = i.IsActive,
                    sort = i.Sort, alias = i.Alias, nolabel = i.NoLabel, product = i.ProductId } });
        items.Add(new { kind = Text, key = "texts", data = new
        {
            seller = db.GetSetting("label.seller", ""),
            phones = db.GetSetting("label.phones", ""), process = db.GetSetting("label.process", ""),
            storage = db.GetSetting("label.storage", ""), @return = db.GetSetting("label.return", ""),
            company = CompanyKeys.ToDictionary(k => k, k => db.GetSetting(k, ""))
        } });
        return items;
    }

    /// <summary>본사 PC: 가게·품목만 보낸다.</summary>
    public static async Task<int> PushCatalogAsync(AppDb db)
    {
        // The rows are anonymous objects, so kind is read back by reflection to keep only Store
        // and Item. The result is the server's "changed" count, or 0 when that is absent.
        var items = MasterItems(db).Where(i => i.GetType().GetProperty("kind")?.GetValue(i) as string is Store or Item).ToList();
        var root = await CallAsync(db, "/y/pc/push", new { items, replace = new[] { Store, Item } }).ConfigureAwait(false);
        return root.TryGetProperty("changed", out var ch) && ch.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>본사 PC: 기준정보 전체(가게·품목·문구)를 보낸다.</summary>
    public static async Task<int> PushMasterAsync(AppDb db)
    {
        // Same as PushCatalogAsync but also sends Text, and records the push time in LastPushKey
        // after a successful call.
        var root = await CallAsync(db, "/y/pc/push", new { items = MasterItems(db), replace = new[] { Store, Item, Text } }).ConfigureAwait(false);
        db.SaveSetting(LastPushKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        return root.TryGetProperty("changed", out var ch) && ch.TryGetInt32(out var n) ? n : 0;
    }

    /// <summary>마지막으로 받은 번호 다음부터 받아 적용한다.</summary>
    public static async Task<int> PullAsync(AppDb db)
    {
        // Resumes after the saved rev; an unreadable value starts from 0. The rev is saved after
        // each page, so if a later page fails, earlier pages are not fetched again. Pulled fires
        // only when something was applied.
        var after = long.TryParse(db.GetSetting(RevKey, ""), out var rev0) ? rev0 : 0;
        int applied = 0, rounds = 0;
        for (; ; )
        {
            var root = await CallAsync(db, "/y/pc/pull", new { after, limit = 500 }).ConfigureAwait(false);
            applied += Apply(db, root.GetProperty("items"));
            after = root.TryGetProperty("rev", out var r) && r.TryGetInt64(out var n) ? n : after;
            db.SaveSetting(RevKey, after.ToString(CultureInfo.InvariantCulture));
            bool more = root.TryGetProperty("more", out var m) && m.ValueKind == JsonValueKind.True;
            // With the first page counted as round 0, at most 200 pages are read in one call.
            if (!more || ++rounds >= 200) break;   // 끝없는 반복을 막는 안전장치
        }
        db.SaveSetting(LastPullKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        if (applied > 0) Pulled?.Invoke(db);
        return applied;
    }

    /// <summary>
    /// Rows that fail with LabelDuplicateException are retried for up to 3 passes. Example: local A
    /// has key k1 and B has key k2, and the batch renames k1 to B and k2 to A. Both fail at first.
    /// In the first pass, FreeName renames the local B to "B~id", k1 becomes B, and then k2 becomes
    /// A without conflict.
    /// </summary>
    internal static int Apply(AppDb db, JsonElement items)
    {
        int applied = 0;
        var leftover = new List<JsonElement>();
        // 표시 이름이 겹쳐 못 들어간 줄은 모아 두었다가, 같은 묶음에 함께 온 줄이 쥔 이름을 비킨 뒤
        // 세 번까지 다시 푼다.
        foreach (var it in items.EnumerateArray())
            if (TryApplyOne(db, it)) applied++;
            else leftover.Add(it);
        for (int pass = 0; pass < 3 && leftover.Count > 0; pass++)
        {
            // Built once per pass, so rows applied earlier in the same pass still count as pending
            // for FreeName.
            var avoid = leftover.Select(x => (Str(x, "kind"), Str(x, "key"))).ToHashSet();
            var next = new List<JsonElement>();
            foreach (var it in leftover)
                if (TryApplyOne(db, it) || (FreeName(db, it, avoid) && TryApplyOne(db, it))) applied++;
                else next.Add(it);
            leftover = next;
        }
        return applied;
    }

    /// <summary>이 줄이 쓰려는 이름을 이미 가진 다른 줄을 "이름~번호"로 비킨다 —
    /// 그 줄도 이번 묶음에 함께 와서 곧 제 이름으로 다시 적힐 때만.</summary>
    static bool FreeName(AppDb db, JsonElement it, HashSet<(string Kind, string Key)> pendingKeys)
    {
        // Only Store and Item rows can free a name. It returns false when no local row holds the
        // name, the holder has no HQ key, the holder is this same key, or the holder's key is not
        // pending in this batch. Otherwise the holder becomes "Name~Id" until its own row rewrites
        // it.
        var kind = Str(it, "kind");
        var key = Str(it, "key");
        var data = it.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;
        if (kind == Store)
        {
            var keyOf = db.GetLabelHqKeys("label_stores").ToDictionary(kv => kv.Value, kv => kv.Key);
            var other = db.GetLabelStores().FirstOrDefault(s => s.Name == Str(data, "name").Trim());
            if (other == null || !keyOf.TryGetValue(other.Id, out var otherKey) || otherKey == key
                || !pendingKeys.Contains((Store, otherKey)))
                return false;
            db.SaveLabelStore(other with { Name = $"{other.Name}~{other.Id}" });
            return true;
        }
        if (kind == Item)
        {
            var keyOf = db.GetLabelHqKeys("label_items").ToDictionary(kv => kv.Value, kv => kv.Key);
            var name = LabelOrderParser.FullName(Str(data, "name").Trim(), Str(data, "origin").Trim());
            var other = db.GetLabelItems().FirstOrDefault(i => i.FullName == name);
            if (other == null || !keyOf.TryGetValue(other.Id, out var otherKey) || otherKey == key
                || !pendingKeys.Contains((Item, otherKey)))
                return false;
            db.SaveLabelItem(other with { Name = $"{other.Name}~{other.Id}" });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only LabelDuplicateException becomes false. Any other exception escapes Apply, so PullAsync
    /// stops before saving the rev for that page.
    /// </summary>
    static bool TryApplyOne(AppDb db, JsonElement it)
    {
        try { ApplyOne(db, it); return true; }
        catch (LabelDuplicateException) { return false; }
    }

    static void ApplyOne(AppDb db, JsonElement it)
    {
        var kind = Str(it, "kind");
        var key = Str(it, "key");
        var deleted = it.TryGetProperty("deleted", out var dl) && dl.ValueKind == JsonValueKind.True;
        var data = it.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.Object ? d : default;

        // The role is read for each row from settings, which StatusAsync refreshed at the start of
        // the tick.
        var role = db.GetSetting(RoleKey, "");
        if (role == "hq" && kind is Store or Item or Text or HqOrder or HqLayout) return; // 본사가 보낸 것 — 본사는 다시 적지 않는다
        if (role != "hq" && kind is ShopOrder or LabelPrint or ShopClose or ShopStock or ShopLayout) return; // 작업장이 보낸 것 — 작업장은 다시 적지 않는다
        // The `is ... or ...` pattern binds before &&, so this reads as a kind check combined with
        // full push being off. In that case a branch caches Store and Item names and drops Text,
        // HqOrder and HqLayout.
        if (role != "hq" && kind is Store or Item or Text or HqOrder or HqLayout && !HqPushOn(db))
        {
            // 대장에 쓰지 않는다 — 가게·품목의 이름표만 받아 둔다.
            if (kind is Store or Item) CacheCatalog(db, kind, key, deleted, data);
            return;
        }

        switch (kind)
        {
            // On HQ, a workshop layout is always mirrored under MirrorPrefix keys, and is also
            // queued as pending only when OwnBoardKey is "1".
            case ShopLayout when role == "hq":
                // 작업장 화면은 따로 담아 두고, 이 PC의 보드를 쓰면 받아 둔 배치로도 둔다.
                if (!deleted && data.ValueKind == JsonValueKind.Object)
                { SaveMirrorLayout(db, data); if (db.GetSetting(OwnBoardKey, "") == "1") db.SaveSetting(LayoutPendingKey, data.GetRawText()); }
                break;
            case ShopLayout:
            case HqLayout:
                if (!deleted && data.ValueKind == JsonValueKind.Object)
                    db.SaveSetting(LayoutPendingKey, data.GetRawText()); // 받아 두었다가 사용자가 적용한다
                break;
            case ShopStock:
                ApplyShopStock(db, data);
                break;
            case HqOrder:
                // 받기가 꺼졌거나 마감된 날이면 붙들어 두고 적용하지 않는다.
                if (HoldHqOrder(db, it, key, deleted ? "" : Str(data, "date"))) break;
                if (deleted) { db.DeleteHqLabelOrder(key); break; }
                var sk = Str(data, "store_key");
                var ik = Str(data, "item_key");
                // The HQ keys resolve to local ids, so the order is stored under this PC's current
                // store and item names. When a key is unknown, the name sent by HQ is used.
                var storeId = db.GetLabelHqKeys("label_stores").TryGetValue(sk, out var sv) ? sv : 0L;
                var itemId = db.GetLabelHqKeys("label_items").TryGetValue(ik, out var iv) ? iv : 0L;
                var store = db.GetLabelStores().FirstOrDefault(x => x.Id == storeId)?.Name ?? Str(data, "store");
                var item = db.GetLabelItems().FirstOrDefault(x => x.Id == itemId)?.FullName ?? Str(data, "item");
                db.UpsertHqLabelOrder(key, Str(data, "date"), store, item, Int(data, "qty"));
                break;
            // Workshop rows are stored as remote records on HQ. Fields a kind lacks come back as
            // "" or 0 from Str and Int.
            case LabelPrint: case ShopOrder: case ShopClose:
                if (deleted) db.DeleteLabelRemote(kind, key);
                else db.UpsertLabelRemote(new(kind, key, Str(data, "date"),
                    Str(data, "store"), Str(data, "store_key"), Str(data, "item"),
                    Int(data, "qty"), Int(data, "pages"), Str(data, "at")));
                break;
            // An unknown key first adopts a local store with the same name that has no HQ key yet,
            // so existing rows are not duplicated. The local PartnerId is kept. The partner id
            // sent by HQ is saved separately through LabelHqIds.
            case Store:
                // 본사 키로 찾고, 없으면 아직 키가 없는 같은 이름의 가게를 맡는다.
                var map = db.GetLabelHqKeys("label_stores");
                var id = map.TryGetValue(key, out var sid) ? db.GetLabelStores().FirstOrDefault(s => s.Id == sid) : null;
                if (deleted) { if (id != null) db.DeleteLabelStore(id.Id); break; }
                var name = Str(data, "name").Trim();
                if (name.Length == 0) break; // 빈 이름은 만들지 않는다
                id ??= db.GetLabelStores().FirstOrDefault(s => s.Name == name && !map.ContainsValue(s.Id));
                var data2 = new LabelStore(id?.Id ?? 0, name, Str(data, "label"),
                    id?.PartnerId ?? 0, Bool(data, "active", true), Int(data, "sort"));
                var sid2 = db.SaveLabelStore(data2);
                db.SetLabelHqKey("label_stores", sid2, key);
                LabelHqIds.Save(db, LabelHqIds.StoreKey(sid2), data, "partner");
                break;
            case Item:
                var imap = db.GetLabelHqKeys("label_items");
                var iid = imap.TryGetValue(key, out var ii) ? db.GetLabelItems().FirstOrDefault(x => x.Id == ii) : null;
                if (deleted) { if (iid != null) db.DeleteLabelItem(iid.Id); break; }
                var iname = Str(data, "name").Trim();
                if (iname.Length == 0) break; // 빈 이름은 만들지 않는다
                var iorigin = Str(data, "origin").Trim();
                // Items are adopted by both name and origin. Stock and ProductId stay local, while
                // spec, alias, sort, active and nolabel come from HQ.
                iid ??= db.GetLabelItems().FirstOrDefault(x => x.Name == iname && x.Origin == iorigin && !imap.ContainsValue(x.Id));
                var idata = new LabelItem(iid?.Id ?? 0, iname, Str(data, "spec"), iorigin,
                    iid?.Stock ?? "", iid?.ProductId ?? 0, Bool(data, "active", true), Int(data, "sort"),
                    Str(data, "alias"), Bool(data, "nolabel", false), "");
                var iid2 = db.SaveLabelItem(idata);
                db.SetLabelHqKey("label_items", iid2, key);
                LabelHqIds.Save(db, LabelHqIds.ItemKey(iid2), data, "product");
                break;
            case Text:
                // Company settings are overwritten only with non-blank values. The five label
                // settings below are written even when HQ sends "".
                if (deleted || data.ValueKind != JsonValueKind.Object) break;
                if (data.TryGetProperty("company", out var comp) && comp.ValueKind == JsonValueKind.Object)
                    foreach (var k in CompanyKeys)
                        if (Str(comp, k).Trim() is { Length: > 0 } cv) db.SaveSetting(k, cv); // 빈 값으로는 지우지 않는다
                db.SaveSetting("label.seller", Str(data, "seller"));
                db.SaveSetting("label.phones", Str(data, "phones"));
                db.SaveSetting("label.process", Str(data, "process"));
                db.SaveSetting("label.storage", Str(data, "storage")); db.SaveSetting("label.return", Str(data, "return"));
                break;
        }
    }

    // ---------- 화면 배치 ----------

    /// <summary>이 PC의 배치 설정을 묶는다.</summary>
    internal static Dictionary<string, string> BuildLayoutPackage(AppDb db) =>
        LayoutKeys.ToDictionary(k => k, k => db.GetSetting(k, ""), StringComparer.Ordinal);

    /// <summary>화면 배치를 형제에게 보낸다 — 작업장은 작업장 배치로, 본사는 본사 배치로.</summary>
    public static Task<int> SendLayoutAsync(AppDb db) =>
        SendLayoutAsync(db, db.GetSetting(RoleKey, "") == "branch" ? ShopLayout : HqLayout);

    /// <summary>배치를 보낸다 — 작업장 배치에는 칸의 이름이 가리키는 본사 키를 함께 싣는다.</summary>
    internal static async Task<int> SendLayoutAsync(AppDb db, string kind)
    {
        // ShopLayout packages also carry name-to-HQ-key maps, so HQ can match renamed rows. The
        // size is measured with Relaxed, meaning unescaped UTF-8; above 61440 bytes it throws
        // InvalidOperationException, which TickAsync skips.
        var b = BuildLayoutPackage(db);
        var at = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        object data = kind != ShopLayout
            ? new { at, settings = b }
            : new { at, settings = b, keys = LayoutHqKeys(db, b) };
        if (JsonSerializer.SerializeToUtf8Bytes(data, Relaxed).Length > LayoutMaxBytes)
            throw new InvalidOperationException("화면 설정이 너무 큽니다. 글자 크기를 정한 칸을 [기본으로] 줄여 주세요.");
        await CallAsync(db, "/y/pc/push", new { items = new[] { new { kind, key = "layout", data } } }).ConfigureAwait(false);
        db.SaveSetting(LayoutSentKey, at);
        // 자동 보내기 지문 갱신 — 사람이 보낸 뒤 같은 내용을 또 자동으로 보내지 않게
        if (kind == ShopLayout)
            db.SetSyncSent(ShopLayout, LayoutAutoKey,
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    JsonSerializer.SerializeToUtf8Bytes(b)))[..16], "");
        // The package has one entry per LayoutKeys entry, so this is always that count.
        return b.Count;
    }

    /// <summary>배치가 가리키는 품목·가게 이름 → 본사 키.</summary>
    static object LayoutHqKeys(AppDb db, Dictionary<string, string> settings)
    {
        // Only names that exist locally and have an HQ key are included. SortedDictionary gives a
        // stable order in the JSON.
        var (itemNames, storeNames) = LayoutNames(settings);
        var itemKey = db.GetLabelHqKeys("label_items").ToDictionary(kv => kv.Value, kv => kv.Key);
        var storeKey = db.GetLabelHqKeys("label_stores").ToDictionary(kv => kv.Value, kv => kv.Key);
        var items = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var i in db.GetLabelItems().Where(i => itemNames.Contains(i.FullName) && itemKey.ContainsKey(i.Id)))
            items[i.FullName] = itemKey[i.Id];
        var stores = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in db.GetLabelStores().Where(s => storeNames.Contains(s.Name) && storeKey.ContainsKey(s.Id)))
            stores[s.Name] = storeKey[s.Id];
        return new { items, stores };
    }

    /// <summary>칸 목록과 품목 칸이 가리키는 품목·가게의 이름.</summary>
    static (HashSet<string> Items, HashSet<string> Stores) LayoutNames(IReadOnlyDictionary<string, string> settings)
    {
        var items = new HashSet<string>(StringComparer.Ordinal);
        var stores = new HashSet<string>(StringComparer.Ordinal);
        // Rows and item_slots name items, and cols name stores. Blank slot names are left out.
        items.UnionWith(SlotList(settings.GetValueOrDefault("label.board.rows") ?? "").Where(n => n.Length > 0));
        stores.UnionWith(SlotList(settings.GetValueOrDefault("label.board.cols") ?? "").Where(n => n.Length > 0));
        items.UnionWith(LabelItemBoard.Parse(settings.GetValueOrDefault("label.item_slots") ?? "").Keys);
        return (items, stores);
    }

    static List<string> SlotList(string raw)
    {
        // Expects a JSON array of strings. Null entries become "", and unreadable JSON gives an
        // empty list.
        if (raw.Length == 0) return [];
        try { return JsonSerializer.Deserialize<List<string>>(raw)?.Select(s => s ?? "").ToList() ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>맞추지 못한 이름이 있을 때 메시지에 덧붙일 안내(빈 칸으로 두었다는 사실).</summary>
    internal static string MissingNote(IReadOnlyList<string> missing) => missing.Count == 0
        ? ""
        : $"{missing.Count}개는 메인 PC에 없는 이름이라 빈 칸으로 두었습니다: {string.Join(", ", missing)}";

    /// <summary>받은 배치를 이 PC의 품목·가게에 맞춘다. 이름이 이 PC에 없으면 함께 온 본사 키로
    /// 이 PC의 지금 이름을 찾고, 그래도 없으면 빈 칸으로 두고 이름을 적어 둔다.</summary>
    static Dictionary<string, string> MatchToHq(AppDb db, Dictionary<string, string> incoming,
        Dictionary<string, string> itemKeys, Dictionary<string, string> storeKeys, List<string> missing)
    {
        // Map keeps a name when it is blank, starts with '#', or exists locally. Otherwise it uses
        // the sent HQ key with the right prefix: for example, row A with key "i:7", where local
        // item 7 is now "A2", becomes "A2". Failing both, the name is added once to missing and
        // the slot becomes "".
        var itemById = db.GetLabelItems().ToDictionary(i => i.Id, i => i.FullName);
        var storeById = db.GetLabelStores().ToDictionary(s => s.Id, s => s.Name);
        string Json(object value) => JsonSerializer.Serialize(value, Relaxed);
        var itemNames = itemById.Values.ToHashSet(StringComparer.Ordinal);
        var storeNames = storeById.Values.ToHashSet(StringComparer.Ordinal);
        string? Map(string name, HashSet<string> names, Dictionary<string, string> keys,
            Dictionary<long, string> byId, string prefix, bool report)
        {
            if (name.Length == 0 || name.StartsWith('#') || names.Contains(name)) return name;
            if (keys.TryGetValue(name, out var key) && key.StartsWith(prefix, StringComparison.Ordinal)
                && long.TryParse(key[prefix.Length..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)
                && byId.TryGetValue(id, out var now)) return now;
            if (report && !missing.Contains(name)) missing.Add(name);
            return null;
        }
        string? M(string n, bool report = true) => Map(n, itemNames, itemKeys, itemById, "i:", report);
        string? S(string n, bool report = true) => Map(n, storeNames, storeKeys, storeById, "s:", report);
        // Starts as a copy of incoming. Each setting is rewritten only when mapping actually
        // changed it, so other settings keep their original text.
        var result = new Dictionary<string, string>(incoming, StringComparer.Ordinal);
        if (incoming.TryGetValue("label.board.rows", out var rows) && rows.Length > 0)
        {
            var list = SlotList(rows);
            var mapped = list.Select(n => M(n) ?? "").ToList();
            if (!mapped.SequenceEqual(list)) result["label.board.rows"] = Json(mapped);
        }
        if (incoming.TryGetValue("label.board.cols", out var cols) && cols.Length > 0)
        {
            var list = SlotList(cols);
            var mapped = list.Select(n => S(n) ?? "").ToList();
            if (!mapped.SequenceEqual(list)) result["label.board.cols"] = Json(mapped);
        }
        if (incoming.TryGetValue("label.item_slots", out var slots) && slots.Length > 0)
        {
            var slotsParsed = LabelItemBoard.Parse(slots);
            var sm = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
            // Unmatched items are dropped. When two sent names map to the same local name, the
            // first one's size is kept.
            foreach (var (o, size) in slotsParsed)
                if (M(o) is { } no) sm.TryAdd(no, size);
            if (sm.Count != slotsParsed.Count || sm.Keys.Any(k => !slotsParsed.ContainsKey(k)))
                result["label.item_slots"] = LabelItemBoard.Format(sm);
        }
        if (incoming.TryGetValue("label.board.fonts", out var fonts) && fonts.Length > 0)
            try
            {
                var f = JsonSerializer.Deserialize<Dictionary<string, int>>(fonts) ?? new();
                var mf = new Dictionary<string, int>(StringComparer.Ordinal);
                // i:품목, h:가게, n:품목|가게 — 맞추지 못한 칸의 크기는 버린다.
                foreach (var (k, v) in f)
                {
                    // Keys with other prefixes are kept unchanged. An "n:" key needs a '|' after
                    // position 2, and both halves must map. For example, "n:A|S" becomes "n:A2|S"
                    // when A now maps to A2. Font misses are not reported.
                    string? p = k;
                    var sep = k.IndexOf('|');
                    if (k.StartsWith("i:", StringComparison.Ordinal)) { var id = M(k[2..], report: false); p = id == null ? null : "i:" + id; }
                    else if (k.StartsWith("h:", StringComparison.Ordinal)) { var id = S(k[2..], report: false); p = id == null ? null : "h:" + id; }
                    else if (k.StartsWith("n:", StringComparison.Ordinal) && sep > 2)
                    {
                        var id = M(k[2..sep], report: false);
                        var storeId = id == null ? null : S(k[(sep + 1)..], report: false);
                        p = storeId == null ? null : "n:" + id + "|" + storeId;
                    }
                    if (p != null) mf.TryAdd(p, v);
                }
                if (mf.Count != f.Count || mf.Keys.Any(k => !f.ContainsKey(k)))
                    result["label.board.fonts"] = Json(mf);
            }
            catch (JsonException) { }
        return result;
    }

    /// <summary>배치에 실려 온 이름표에서 이름 → 본사 키를 꺼낸다(없거나 깨지면 빈 것).</summary>
    static Dictionary<string, string> NameKeys(JsonElement keys, string name)
    {
        // Values that are not strings are skipped. A missing or non-object section gives an empty
        // map.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (keys.ValueKind == JsonValueKind.Object && keys.TryGetProperty(name, out var nk)
            && nk.ValueKind == JsonValueKind.Object)
            foreach (var kv in nk.EnumerateObject())
                if (kv.Value.ValueKind == JsonValueKind.String) map[kv.Name] = kv.Value.GetString() ?? "";
        return map;
    }

    /// <summary>받아 둔 배치가 있으면 보낸 시각(없으면 "").</summary>
    public static string PendingLayoutAt(AppDb db)
    {
        // Valid JSON without an "at" value returns "?", so HasPendingLayout still reports true.
        // Unreadable JSON returns "", which reports false.
        var raw = db.GetSetting(LayoutPendingKey, "");
        if (raw.Length == 0) return "";
        try { using var doc = JsonDocument.Parse(raw); var at = Str(doc.RootElement, "at"); return at.Length > 0 ? at : "?"; }
        catch (JsonException) { return ""; }
    }

    public static bool HasPendingLayout(AppDb db) => PendingLayoutAt(db).Length > 0;
    public static bool CanUndoLayout(AppDb db) => db.GetSetting(LayoutBackupKey, "").Length > 0;

    /// <summary>받아 둔 배치를 이 PC에 적용한다 — 적용하기 전 현재 배치를 보관해 두어 한 번 되돌릴 수 있게 한다.
    /// 본사에서는 보낸 이름을 이 PC의 품목으로 맞추고(MatchToHq), 맞추지 못한 이름은 빈 칸으로 둔다.</summary>
    public static int ApplyPendingLayout(AppDb db) => ApplyPendingLayout(db, out _);
    /// <summary>
    /// Only string values for LayoutKeys are taken from the package. On HQ the names are matched to
    /// local rows first. The current layout is saved as the backup just before writing, replacing
    /// any earlier backup, so only one undo exists. The pending setting is cleared even when
    /// nothing applied, for example when the JSON is unreadable.
    /// </summary>
    public static int ApplyPendingLayout(AppDb db, out List<string> missing)
    {
        missing = [];
        var raw = db.GetSetting(LayoutPendingKey, "");
        if (raw.Length == 0) return 0;
        var settings = new Dictionary<string, string>(StringComparer.Ordinal);
        var itemKeys = new Dictionary<string, string>();
        var storeKeys = new Dictionary<string, string>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("settings", out var st) && st.ValueKind == JsonValueKind.Object)
                foreach (var kv in st.EnumerateObject())
                    if (LayoutKeys.Contains(kv.Name) && kv.Value.ValueKind == JsonValueKind.String)
                        settings[kv.Name] = kv.Value.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("keys", out var nk))
            { itemKeys = NameKeys(nk, "items"); storeKeys = NameKeys(nk, "stores"); }
        }
        catch (JsonException) { }
        if (settings.Count > 0 && db.GetSetting(RoleKey, "") == "hq")
            settings = MatchToHq(db, settings, itemKeys, storeKeys, missing);
        if (settings.Count > 0)
        {
            db.SaveSetting(LayoutBackupKey, JsonSerializer.Serialize(BuildLayoutPackage(db), Relaxed));
            foreach (var (k, v) in settings) db.SaveSetting(k, v);
        }
        db.SaveSetting(LayoutPendingKey, "");
        return settings.Count;
    }

    /// <summary>배치 적용 취소 — 적용 전에 보관해 둔 배치로 되돌린다(한 번).</summary>
    public static bool UndoLayout(AppDb db)
    {
        // Only LayoutKeys are restored. An unreadable backup returns false and is left in place. A
        // successful undo clears it, so a second undo returns false.
        var raw = db.GetSetting(LayoutBackupKey, "");
        if (raw.Length == 0) return false;
        try
        {
            foreach (var (k, v) in JsonSerializer.Deserialize<Dictionary<string, string>>(raw) ?? new())
                if (LayoutKeys.Contains(k)) db.SaveSetting(k, v ?? "");
        }
        catch (JsonException) { return false; }
        db.SaveSetting(LayoutBackupKey, "");
        return true;
    }

    // ---------- 본사 재고 기준 ----------

    /// <summary>본사 품목 키 → 이 PC의 재고.</summary>
    internal static SortedDictionary<string, string> ShopStockMap(AppDb db)
    {
        // Only items with an HQ key are included; the map goes from HQ key to trimmed stock text.
        var itemKey = db.GetLabelHqKeys("label_items").ToDictionary(kv => kv.Value, kv => kv.Key);
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var it in db.GetLabelItems())
            if (itemKey.TryGetValue(it.Id, out var key))
                map[key] = (it.Stock ?? "").Trim();
        return map;
    }

    /// <summary>품목 이름 → 보드에 보이는 이름·재고.</summary>
    internal static SortedDictionary<string, object> ShopBoardItems(AppDb db)
    {
        // When several items share a FullName, the first one's label and stock are kept.
        var kept = new SortedDictionary<string, object>(StringComparer.Ordinal);
        foreach (var it in db.GetLabelItems())
            kept.TryAdd(it.FullName, new { label = LabelBoardPage.RowLabel(it), stock = (it.Stock ?? "").Trim() });
        return kept;
    }

    /// <summary>작업장 PC: 재고 현황과 품목 이름표를 올린다(달라졌을 때만). 둘 다 비어 있으면 올리지 않는다.</summary>
    internal static async Task<bool> PushShopStockAsync(AppDb db)
    {
        // The fingerprint covers stock and board items but not the timestamp, so a new time alone
        // does not cause a resend. When the full package exceeds 61440 bytes, only the stock part
        // is sent, but it keeps the same fingerprint. The fingerprint is saved only after the push
        // succeeds.
        var stock = ShopStockMap(db);
        var items = ShopBoardItems(db);
        if (stock.Count == 0 && items.Count == 0) return false;
        var hash = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { map = stock, boardItems = items })))[..16];
        if (db.GetSyncSent(ShopStock).TryGetValue("stock", out var old) && old.Item1 == hash) return false;
        var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        object data = new { at = ts, stock, items };
        if (JsonSerializer.SerializeToUtf8Bytes(data, Relaxed).Length > LayoutMaxBytes) data = new { at = ts, stock }; // 너무 크면 재고 현황만
        await CallAsync(db, "/y/pc/push", new { items = new[] { new { kind = ShopStock, key = "stock", data } } }).ConfigureAwait(false);
        db.SetSyncSent(ShopStock, "stock", hash, "");
        return true;
    }

    /// <summary>본사 PC: 작업장 재고 현황을 그대로 보관하고, 이름표는 작업장 화면의 품목으로 담아 둔다.</summary>
    static void ApplyShopStock(AppDb db, JsonElement data)
    {
        // A package without a stock object is ignored. The mirrored items are replaced only when
        // the package includes them, so a stock-only package leaves the earlier items in place.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("stock", out var st) || st.ValueKind != JsonValueKind.Object) return;
        db.SaveSetting(ShopStockRawKey, data.GetRawText());
        if (data.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Object) db.SaveSetting(MirrorItemsKey, its.GetRawText());
        var at = Str(data, "at");
        db.SaveSetting(ShopStockAtKey, at.Length > 0 ? at : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>작업장 화면을 보여 주고 있어야 하는 PC인지 — 지금은 어느 PC도 아니다.</summary>
    public static bool MirrorsShop(AppDb db) => false;

    public const string ShopStockAtKey = "sync.shop_stock_at";
    /// <summary>작업장이 품목별 재고를 쥐는 외부 모드인지.</summary>
    public static string StockMode(AppDb db) => db.GetSetting(StockModeKey, "") == StockModeExternal ? StockModeExternal : StockModeOwn;
    /// <summary>
    /// True only on HQ in external mode with LabelFeature enabled.
    /// </summary>
    public static bool ExternalStock(AppDb db) => db.GetSetting(RoleKey, "") == "hq" && StockMode(db) == StockModeExternal && LabelFeature.Enabled(db);
    /// <summary>
    /// Any mode other than external is stored as own. OwnBoardKey is cleared on every change.
    /// </summary>
    public static void SetStockMode(AppDb db, string mode)
    {
        db.SaveSetting(StockModeKey, mode == StockModeExternal ? StockModeExternal : StockModeOwn);
        db.SaveSetting(OwnBoardKey, "");
    }

    /// <summary>재고를 작업장에서 받아 쓰는지(외부 모드이고 한 번이라도 받았는지).</summary>
    public static bool StockFromShop(AppDb db) =>
        ExternalStock(db) && db.GetSetting(ShopStockAtKey, "").Length > 0;

    /// <summary>화면에 보일 작업장 재고 기준 시각의 안내(외부 모드가 아니면 "").</summary>
    public static string ShopStockLine(AppDb db, DateTime? now = null)
    {
        // Uses the later of the package time and the branch's last-seen time. The same day shows
        // only HH:mm; an earlier day shows M/d HH:mm. When neither time parses, a line without a
        // time is shown.
        if (!StockFromShop(db)) return "";
        var at = DateTime.TryParseExact(db.GetSetting(ShopStockAtKey, ""), "yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : DateTime.MinValue;
        if (DateTimeOffset.TryParse(db.GetSetting(BranchSeenKey, ""), CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var seen) && seen.LocalDateTime > at)
            at = seen.LocalDateTime;
        if (at == DateTime.MinValue) return "작업장 재고 기준";
        var today = (now ?? DateTime.Now).Date;
        return at.Date == today ? $"작업장 재고 {at:HH:mm} 기준" : $"작업장 재고 {at:M/d HH:mm} 기준";
    }

    /// <summary>품목 이름 → 작업장이 보낸 재고(없으면 빠진다).</summary>
    public static Dictionary<string, string> ShopStockByName(AppDb db)
    {
        // Mirrored board items fill the map first. Raw stock is then added by mapping HQ key to
        // local id to FullName, only for names not already present, so mirrored values win. A JSON
        // error stops processing and returns what was collected so far.
        var stock = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            var items = db.GetSetting(MirrorItemsKey, "");
            if (items.Length > 0)
            {
                using var doc = JsonDocument.Parse(items);
                foreach (var kv in doc.RootElement.EnumerateObject())
                    if (kv.Value.ValueKind == JsonValueKind.Object) stock[kv.Name] = Str(kv.Value, "stock").Trim();
            }
            var raw = db.GetSetting(ShopStockRawKey, "");
            if (raw.Length > 0)
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("stock", out var st) && st.ValueKind == JsonValueKind.Object)
                {
                    var itemKey = db.GetLabelHqKeys("label_items");
                    var itemById = db.GetLabelItems().ToDictionary(i => i.Id, i => i.FullName);
                    foreach (var kv in st.EnumerateObject().Where(k => k.Value.ValueKind == JsonValueKind.String))
                        if (itemKey.TryGetValue(kv.Name, out var id) && itemById.TryGetValue(id, out var name))
                            stock.TryAdd(name, (kv.Value.GetString() ?? "").Trim());
                }
            }
        }
        catch (JsonException) { }
        return stock;
    }

    /// <summary>작업장 화면의 배치를 따로 담아 둔다.</summary>
    static void SaveMirrorLayout(AppDb db, JsonElement data)
    {
        // Every layout key is written, and keys missing from the package are stored as "", so
        // stale mirror values do not linger.
        if (!data.TryGetProperty("settings", out var st) || st.ValueKind != JsonValueKind.Object) return;
        foreach (var k in LayoutKeys)
            db.SaveSetting(MirrorKey(k),
                st.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "");
        var at = Str(data, "at");
        db.SaveSetting(MirrorAtKey, at.Length > 0 ? at : DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>작업장 화면이 아는 품목 — 이름 → 품목.
    /// 작업장이 보낸 이름표가 이 PC의 품목보다 앞선다.</summary>
    public static Dictionary<string, LabelItem> MirrorItems(AppDb db)
    {
        // Mirrored entries become placeholder items with id 0 that carry the sent stock and label.
        // Local items fill in only names the mirror lacks.
        var dict = new Dictionary<string, LabelItem>(StringComparer.Ordinal);
        var items = db.GetSetting(MirrorItemsKey, "");
        if (items.Length > 0)
            try
            {
                using var doc = JsonDocument.Parse(items);
                foreach (var kv in doc.RootElement.EnumerateObject().Where(p => p.Value.ValueKind == JsonValueKind.Object))
                {
                    var label = Str(kv.Value, "label"); // 없으면 이름을 그대로 쓴다
                    dict[kv.Name] = new(0, kv.Name, "", "", Str(kv.Value, "stock"), 0, true, 0, label.Length > 0 ? label : kv.Name, false, "");
                }
            }
            catch (JsonException) { }
        foreach (var i in db.GetLabelItems())
            dict.TryAdd(i.FullName, i);
        return dict;
    }

    /// <summary>보드에 보일 주문 — 본사 PC는 작업장이 보낸 주문 중 이 PC에 없는 것을 더한다.</summary>
    public static List<LabelOrder> BoardOrders(AppDb db, string date)
    {
        // When the order source is "ledger", ledger orders replace everything. A non-HQ PC shows
        // only its own orders. On HQ, a shop row is dropped only when its "w:" id, date, store and
        // item all equal a local order; if any of them differs, the row is added.
        if (BoardSources.OrderSource(db) == "ledger") return BoardSources.LedgerOrders(db, date);
        var orders = db.GetLabelOrders(date);
        if (db.GetSetting(RoleKey, "") != "hq") return orders;
        var mine = orders.Select(o => (o.Id, o.Date, o.Store, o.Item)).ToHashSet();
        var shop = db.GetLabelRemote(date, date)
            .Where(r => r.Kind == ShopOrder &&
                        (!r.Key.StartsWith("w:", StringComparison.Ordinal) || !long.TryParse(r.Key[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var lid) || !mine.Contains((lid, r.Date, r.Store, r.Item))))
            .Select(r => new LabelOrder(0, r.Date, r.Store, r.Item, r.Qty, "", "shop"));
        var merged = new List<LabelOrder>();
        merged.AddRange(orders);
        merged.AddRange(shop);
        return merged;
    }
    /// <summary>작업장이 보낸 그날의 주문 줄.</summary>
    public static List<LabelOrder> MirrorOrders(AppDb db, string date)
        => db.GetLabelRemote(date, date)
            .Where(r => r.Kind == ShopOrder)
            .Select(r => new LabelOrder(0, r.Date, r.Store, r.Item, r.Qty, "", "shop"))
            .ToList();

    /// <summary>작업장 PC: 배치가 지난번 보낸 것과 다를 때만 본사로 보낸다(force면 늘).</summary>
    public static async Task<bool> AutoSendLayoutAsync(AppDb db, bool force = false)
    {
        // Only runs on a branch, and skips when every layout setting is blank. It compares against
        // the fingerprint saved after the last successful send, and does not store one itself.
        var role = db.GetSetting(RoleKey, "");
        if (role != "branch") return false;
        var pkg = BuildLayoutPackage(db);
        if (pkg.Values.All(v => v.Length == 0)) return false; // 맞춘 배치가 없다
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(pkg)))[..16];
        if (!force && db.GetSyncSent(ShopLayout).TryGetValue(LayoutAutoKey, out var old) && old.Item1 == hash) return false;
        await SendLayoutAsync(db, ShopLayout).ConfigureAwait(false); // 지문은 보내기가 성공한 뒤 거기서 남긴다
        return true;
    }

    // ---------- 업체·품목 표시 이름의 거울 ----------

    /// <summary>받은 가게·품목을 이름표로만 담아 둔다 — 대장에는 쓰지 않는다.</summary>
    static void CacheCatalog(AppDb db, string kind, string key, bool deleted, JsonElement data)
    {
        // Loads the whole catalogue, changes one entry, and saves everything back. A delete or a
        // non-object payload removes the key. Store labels and item aliases are kept untrimmed,
        // and ids pass through Num, so 0 or a missing id becomes "".
        var world = LoadCatalog(db);
        var section = kind == Store ? "stores" : "items";
        if (!world.TryGetValue(section, out var items)) world[section] = items = new(StringComparer.Ordinal);
        if (deleted || data.ValueKind != JsonValueKind.Object) items.Remove(key);
        else items[key] = kind == Store
            ? new() { ["name"] = Str(data, "name").Trim(), ["label"] = Str(data, "label"),
                      ["partner"] = Num(data, "partner") }
            : new() { ["name"] = Str(data, "name").Trim(), ["origin"] = Str(data, "origin").Trim(),
                      ["spec"] = Str(data, "spec").Trim(), ["alias"] = Str(data, "alias"),
                      ["product"] = Num(data, "product") };
        db.SaveSetting(HqCatalogKey, JsonSerializer.Serialize(world, Relaxed));
    }

    /// <summary>번호(FK) 칸 — 빈 것과 0은 "모름"이라 ""로 둔다.</summary>
    static string Num(JsonElement data, string name) =>
        data.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) && n > 0
            ? n.ToString(CultureInfo.InvariantCulture) : "";

    // ---------- 설정 ----------

    static async Task<JsonElement> CallAsync(AppDb db, string path, object body)
    {
        // Any non-200 status becomes an InvalidOperationException carrying PhoneLink's message.
        // The root is cloned because the document is disposed when this method returns.
        var (status, text) = await Transport(db, path, body).ConfigureAwait(false);
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// A non-object element, a missing property, or a non-string value all give "".
    /// </summary>
    static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";
    /// <summary>
    /// A missing property gives the fallback. true and false are taken as they are. Any other kind,
    /// such as a string, also gives the fallback.
    /// </summary>
    static bool Bool(JsonElement e, string name, bool fallback) =>
        e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v) ? fallback
            : v.ValueKind == JsonValueKind.True || (v.ValueKind != JsonValueKind.False && fallback);
    /// <summary>
    /// A missing property, or a number that is not a whole 32-bit value, gives 0; for example, 2.5
    /// gives 0.
    /// </summary>
    static int Int(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var n) ? n : 0;

    /// <summary>중개소의 오류는 호출한 화면으로 번지지 않는다.</summary>
    public static async Task<int> RefreshForLabelAsync(AppDb db)
    {
        // Any exception, not only relay errors, ends as 0 applied rows.
        try { return await TickAsync(db).ConfigureAwait(false); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// Used both when sending texts from HQ and when applying them on a branch, so both sides read
    /// and write the same settings.
    /// </summary>
    internal static readonly string[] CompanyKeys = ["company.name", "company.business_number",
        "company.representative", "company.phone", "company.fax", "company.address"];

    /// <summary>
    /// Returns the HTTP status and body text for CallAsync. Because it is a field, it can be
    /// replaced to redirect every call.
    /// </summary>
    internal static Func<AppDb, string, object, Task<(int Status, string Text)>> Transport =
        (db, path, body) => PhoneLink.PostRawAsync(db, path, body, 20);

    /// <summary>
    /// Leaves non-ASCII text such as Korean unescaped, so stored JSON and size checks use plain
    /// UTF-8 bytes.
    /// </summary>
    static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}
