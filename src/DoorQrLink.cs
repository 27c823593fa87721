/*
 * Keeps the desktop ledger in step with a phone-based store QR service. SyncOnceAsync posts a
 * payload built from settings, products, partners and price tiers, then applies the reply: layout,
 * phone payments, auction purchases, sale slips and their later revisions, payment-method changes,
 * signatures, assist results and order drafts. A single semaphore lets only one sync run at a
 * time. Nearly all bookkeeping lives in settings under the keys below, stored as comma lists or as
 * JSON lists and maps capped at a fixed size. Sale transactions end their memo with a " · #rid"
 * tag, which ties ledger rows back to phone slips for lookup, revision, payment changes and
 * signatures.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static partial class DoorQrLink
{
    public const string PageKey = "door_qr";
    public const string OnKey = "door.on";
    /// <summary>
    /// Comma list of product ids the phone shows. SaveIds stores it sorted, so it carries no
    /// display order.
    /// </summary>
    public const string ItemsKey = "door.items";
    /// <summary>
    /// Comma list of highlighted product ids. AdoptLayout trims it to the ids in ItemsKey.
    /// </summary>
    public const string HotKey = "door.hot";
    public const string KindKey = "door.kind";
    public const string TelKey = "door.tel";
    public const string SayKey = "door.say";
    public const string StaffKey = "door.staff";
    public const string ClerkKey = "door.clerk";
    public const string LinkKey = "door.link";
    /// <summary>
    /// Numeric cursor returned by the server and sent back as "after" on the next request.
    /// </summary>
    public const string CursorKey = "door.cursor";
    /// <summary>
    /// JSON list of slip rids already turned into ledger entries, capped at the newest 2000 by
    /// MarkDone.
    /// </summary>
    public const string DoneKey = "door.done";
    public const string AtKey = "door.at";
    public const string LayoutDirtyKey = "door.layout_dirty"; // 손으로 바꾼 배치 — 한 번 보내면 지움
    /// <summary>
    /// Comma list of product ids in display order. Ordered sorts by it and SaveOrder writes it.
    /// </summary>
    public const string OrderKey = "door.order";
    public const string PaysDoneKey = "door.pays_done";         // 받은 폰 입금
    public const string RepaysDoneKey = "door.repays_done";     // 받은 결제 바꾸기
    public const string SlipTxKey = "door.slip_tx";             // rid → 이 장부가 만든 매출 전표 번호
    public const string AuctionsDoneKey = "door.auctions_done"; // 매입 전표에 넣은 경매 묶음 번호
    public const string AuctionSupplierKey = "door.auction_supplier"; // 매입처가 없을 때 만들 거래처 이름(기본: 경매 매입처)
    public const string TodaySummaryKey = "door.today_summary";
    /// <summary>
    /// Store partner that takes any slip whose recipient cannot be resolved. It is left out of
    /// partner lists and credits sent to the phone, and CashPartner creates it on first use.
    /// </summary>
    public const string CashPartnerName = "현금 손님";
    /// <summary>
    /// When set, SyncOnceAsync hands the payload to this delegate instead of posting it through
    /// PhoneLink. Being set also disables the fallback path in EnsureReadyAsync.
    /// </summary>
    internal static Func<object, JsonDocument>? TransportForTest;
    public const string SlipRevKey = "door.slip_rev";           // {rid: 적용한 수정 판}
    /// <summary>
    /// Runs right after an amended transaction is saved, while the pending fingerprint for that rid
    /// is still stored.
    /// </summary>
    internal static Action<string>? AfterAmendSaveForTest;
    public const string SlipSumKey = "door.slip_sum";           // {rid: 우리가 적용한 합계}
    public const string SlipFpKey = "door.slip_fp";             // {rid: 적용한 품목의 지문} — 장부에서 고친 전표인지 구별
    public const string SlipPendingKey = "door.slip_pending";   // 우리가 전표를 고치는 동안의 임시 지문
    public const string OrdersDoneKey = "door.orders_done";     // 주문서 묶음(id:rev)
    public const string OrderStateKey = "door.order_state";     // {id: 우리가 적용한 마지막 상태}

    /// <summary>
    /// Per-partner cap on favourite products. It is passed to the frequency query and applied again
    /// when favourites are sent.
    /// </summary>
    internal const int FavPerPartner = 600;
    /// <summary>
    /// Upper bound on picked plus favourite items in one payload.
    /// </summary>
    internal const int MaxSentItems = 1200;
    /// <summary>
    /// Static ten-minute cache of FrequentProducts. Last maps (partner id, product id) to a
    /// last-sale date string, and PartnerFavoriteDays reads it.
    /// </summary>
    private static (DateTime Made, Dictionary<long, List<long>> Freq, Dictionary<(long, long), string> Last)? _favCache;
    /// <summary>
    /// JSON list of "rid:at" keys for stored signatures, reported back to the server in the
    /// payload.
    /// </summary>
    public const string SignsDoneKey = "door.signs_done";
    /// <summary>
    /// JSON map from transaction id to TxView, written by StatementQrAsync.
    /// </summary>
    public const string TxViewKey = "door.tx_view";
    /// <summary>
    /// Must be exactly "1" for SignQrAvailable to allow view slips.
    /// </summary>
    public const string SignQrKey = "statement.sign_qr";
    internal static Func<object, JsonDocument>? ViewTransportForTest;

    /// <summary>
    /// Only the exact value "1" counts as on. An empty or other value means off.
    /// </summary>
    public static bool Enabled(AppDb db) => db.GetSetting(OnKey, "") == "1";

    /// <summary>
    /// Turns the link on, seeds the shown items when none are chosen, and then syncs if anything
    /// changed or if the door link or staff key is still missing.
    /// </summary>
    public static async Task EnsureReadyAsync(AppDb db, Func<string, object?, JsonDocument>? fallbackTestTransport = null)
    {
        // Records whether this call changed something the phone has to learn about, which forces a
        // sync below.
        var turnedOn = false;
        if (!Enabled(db)) { db.SaveSetting(OnKey, "1"); turnedOn = true; }
        // With no chosen items, seeds up to 200 active products in display order. Names matching
        // the regex (a fixed word followed by 1 or 2) are left out.
        if (Ids(db, ItemsKey).Count == 0)
        {
            var order = Ordered(db, db.GetProducts("").Where(p => p.IsActive
                && !System.Text.RegularExpressions.Regex.IsMatch(p.Name.Trim(), @"^기타\s*[12]$")))
                .Take(200).Select(p => p.Id).ToList();
            // Marking the layout dirty makes the next sync send this pick to the server rather
            // than adopt the server's layout, because AdoptLayout skips adoption when sentDirty is
            // true.
            if (order.Count > 0) { SaveIds(db, ItemsKey, order); db.SaveSetting(LayoutDirtyKey, "1"); turnedOn = true; }
        }
        if (turnedOn || db.GetSetting(LinkKey, "").Length == 0 || db.GetSetting(StaffKey, "").Length == 0)
        {
            // The fallback transport is used only when TransportForTest is unset. It takes a route
            // and a payload, sends cursor 0, and stores only the door, staff and clerk values.
            // Slips and other lists in the reply are not applied.
            if (TransportForTest == null && fallbackTestTransport != null)
            {
                // Takes the same gate as SyncOnceAsync, so this request never overlaps a normal
                // sync.
                await Gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    var payload = Payload(db, 0d, false, false);
                    using var doc = fallbackTestTransport("/q/pc/sync", payload);
                    var r = doc.RootElement;
                    var door = Str(r, "door"); if (door.Length > 0) db.SaveSetting(LinkKey, door);
                    var staff = Str(r, "staff"); if (staff.Length > 0) db.SaveSetting(StaffKey, staff);
                    var clerk = Str(r, "clerk"); if (clerk.Length > 0) db.SaveSetting(ClerkKey, clerk);
                }
                finally { Gate.Release(); }
                return;
            }
            // Enabled is true by this point, since OnKey was set above when it was off, so
            // SyncOnceAsync does not return early.
            await SyncOnceAsync(db).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Unparsable or non-positive entries become 0 and are dropped. For example "3,x,-1,3,7" gives
    /// {3, 7}.
    /// </summary>
    public static HashSet<long> Ids(AppDb db, string key)
        => db.GetSetting(key, "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var v) ? v : 0L).Where(v => v > 0).ToHashSet();

    /// <summary>
    /// Removes duplicates and sorts ascending before saving.
    /// </summary>
    public static void SaveIds(AppDb db, string key, IEnumerable<long> ids)
        => db.SaveSetting(key, string.Join(",", ids.Distinct().OrderBy(x => x)));

    /// <summary>
    /// Adopts the server's display order and shown-item choice, unless this sync has just sent a
    /// hand-edited layout.
    /// </summary>
    internal static void AdoptLayout(AppDb db, JsonElement r, bool sentDirty)
    {
        // Accepts only strings of the form "p<number>" with a positive number. For example ["p12",
        // "x3", "p0"] gives [12].
        List<long> IdsOf(JsonElement h, string name) => h.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.StartsWith('p'))
                .Select(x => long.TryParse(x[1..], out var v) ? v : 0L).Where(v => v > 0).ToList()
            : new List<long>();
        // The dirty flag is cleared only after a sync that actually sent it.
        if (sentDirty && db.GetSetting(LayoutDirtyKey, "") == "1") db.SaveSetting(LayoutDirtyKey, "");
        // When the local layout was sent in this sync, the reply's layout is ignored so the local
        // edit is kept. A reply with no layout object is also ignored.
        if (sentDirty || !(r.TryGetProperty("layout", out var lay) && lay.ValueKind == JsonValueKind.Object)) return;
        var order = IdsOf(lay, "order");
        var show = IdsOf(lay, "show").ToHashSet();
        // An empty server order leaves the local order and picks unchanged.
        if (order.Count == 0) return;
        var known = order.ToHashSet();
        // Active products the server did not list are appended after the server's order, in their
        // current local order, so every active product keeps a position.
        var tail = Ordered(db, db.GetProducts("").Where(p => p.IsActive && !known.Contains(p.Id))).Select(p => p.Id);
        SaveOrder(db, order.Concat(tail));
        // For products the server listed, the shown flag follows the server's "show" list.
        // Products it did not list keep their local flag, and ids in "show" are added even if they
        // are missing from "order".
        var confirmed = Ids(db, ItemsKey);
        confirmed.RemoveWhere(known.Contains);
        confirmed.UnionWith(show);
        SaveIds(db, ItemsKey, confirmed);
        // Hot ids that are no longer shown are dropped.
        var hot = Ids(db, HotKey);
        hot.IntersectWith(confirmed);
        SaveIds(db, HotKey, hot);
    }

    /// <summary>
    /// Store partners with a non-zero receivable balance, largest first, capped at 300. Partners
    /// missing from the balance map count as 0 and are dropped. Negative balances are kept and sort
    /// last.
    /// </summary>
    internal static object[] Credits(AppDb db)
    {
        var bal = db.GetReceivablesAll();
        return db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive && p.Name != CashPartnerName
                && p.Name.Trim().Length > 0)
            .Select(p => (Name: p.Name.Trim(), Bal: bal.TryGetValue(p.Id, out var b) ? b : 0m))
            .Where(x => x.Bal != 0).OrderByDescending(x => x.Bal).Take(300)
            .Select(x => new { name = x.Name, bal = x.Bal })
            .ToArray<object>();
    }

    /// <summary>
    /// A missing, "null" or malformed setting gives an empty list, so every id then counts as not
    /// yet done.
    /// </summary>
    internal static List<string> DoneList(AppDb db, string key)
    {
        try { return JsonSerializer.Deserialize<List<string>>(db.GetSetting(key, "[]")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Turns each new auction batch into one purchase transaction and returns how many were posted.
    /// Batches are marked done even when they yield no lines.
    /// </summary>
    internal static int ApplyAuctions(AppDb db, JsonElement r)
    {
        if (!r.TryGetProperty("auctions", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        var done = DoneList(db, DoorQrLink.AuctionsDoneKey);
        var made = 0;
        foreach (var batch in arr.EnumerateArray())
        {
            var batchId = Str(batch, "batch");
            // Skips batches with no id or ones already in the done list.
            if (batchId.Length == 0 || done.Contains(batchId)) continue;
            // If a transaction already carries this batch's memo tag, the batch is only marked
            // done. This covers ids that have aged out of the 500-entry done list.
            if (db.FindTransactionIdByMemoTag(" · #" + batchId) > 0) { done.Add(batchId); db.SaveSetting(DoorQrLink.AuctionsDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList())); continue; }
            // Supplier name precedence: the batch's own supplier, then the AuctionSupplierKey
            // setting, then a fixed default name.
            var supplierName = Str(batch, "supplier") is { Length: > 0 } s ? s : db.GetSetting(AuctionSupplierKey, "").Trim() is { Length: > 0 } cfg ? cfg : "경매 매입처";
            // Matches only active suppliers by exact trimmed name. If none matches, a supplier
            // with that name is created.
            var supplier = db.GetPartners(PartnerKind.Supplier, "").FirstOrDefault(p => p.IsActive && p.Name.Trim() == supplierName);
            if (supplier == null)
            {
                var sid = db.SavePartner(new Partner(0, PartnerKind.Supplier, supplierName, "", "", "", "", "경매 매입처(매장 QR 경매 모드가 만듦)", true));
                supplier = db.GetPartners(PartnerKind.Supplier, "").First(p => p.Id == sid);
            }
            // A missing or malformed day falls back to today.
            var day = DateTime.TryParseExact(Str(batch, "day"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var od) ? od : DateTime.Today;
            var byId = db.GetProducts("").ToDictionary(x => x.Id);
            var lines = new List<TransactionLine>();
            var added = new List<string>();
            foreach (var ln in batch.TryGetProperty("lines", out var la) && la.ValueKind == JsonValueKind.Array ? la.EnumerateArray() : Enumerable.Empty<JsonElement>())
            {
                var id = Str(ln, "item"); var name = Str(ln, "name"); var unit = Str(ln, "unit");
                var qty = Dec(ln, "qty") ?? 0; var price = Dec(ln, "price") ?? 0;
                // Lines with zero or negative quantity, or a blank name, are skipped.
                if (qty <= 0 || name.Length == 0) continue;
                // Resolution order is a "p<id>" reference first, which may hit an inactive
                // product. Otherwise it takes the first active product with the same name and the
                // same unit, and the unit is ignored when blank.
                var p = id.StartsWith('p') && long.TryParse(id[1..], out var pid2) && byId.TryGetValue(pid2, out var hit) ? hit
                    : byId.Values.FirstOrDefault(x => x.IsActive && x.Name == name && (unit.Length == 0 || x.Unit == unit));
                if (p == null)
                {
                    // 장부에 없는 품목은 장부에 등록하고 받는다.
                    var pid = db.SaveProduct(new Product(0, "", name, "", "", unit, price, 0, true), "매장 QR 경매 낙찰", "경매 " + Str(batch, "day"));
                    // The product map is reloaded so the new id resolves on the next line.
                    byId = db.GetProducts("").ToDictionary(x => x.Id);
                    p = byId[pid];
                    added.Add(name);
                }
                // Rounds to a whole amount, halves away from zero. For example 2.5 × 1,001 =
                // 2,502.5 gives 2,503.
                var amount = Math.Round(qty * price, 0, MidpointRounding.AwayFromZero);
                lines.Add(new TransactionLine(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit, qty, price, amount, "", p.Grade));
            }
            // A batch with no usable lines posts nothing but is still marked done below, so it is
            // not looked at again.
            if (lines.Count > 0)
            {
                // The memo must end with " · #batchId" because the tag check above searches for
                // it.
                var memo = $"경매 낙찰 {Str(batch, "day")} · 매장 폰" + (added.Count > 0 ? " · 신규 품목: " + string.Join(", ", added) : "") + " · #" + batchId;
                db.SaveTransaction(new TransactionDraft(0, day, TransactionKind.Purchase, supplier.Id, supplier.Name, memo, lines));
                db.LogActivity("매입", "매장 QR 경매", $"낙찰 {lines.Count}줄 → {supplier.Name} 매입 전표", "");
                made++;
            }
            done.Add(batchId);
            // Progress is saved after each batch, so batches already handled stay done if a later
            // one throws. Only the newest 500 ids are kept.
            db.SaveSetting(DoorQrLink.AuctionsDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
        }
        db.SaveSetting(DoorQrLink.AuctionsDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
        return made;
    }

    /// <summary>
    /// Same rule as DoneList, applied to the phone-payment id list.
    /// </summary>
    internal static List<string> PaysDone(AppDb db)
    {
        try { return JsonSerializer.Deserialize<List<string>>(db.GetSetting(PaysDoneKey, "[]")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Posts each new phone payment as a receipt for the named store and returns how many were
    /// posted.
    /// </summary>
    internal static int ApplyPays(AppDb db, JsonElement r)
    {
        if (!r.TryGetProperty("pays", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        var done = PaysDone(db); var made = 0;
        foreach (var p in arr.EnumerateArray())
        {
            var id = Str(p, "id");
            if (id.Length == 0 || done.Contains(id)) continue;
            var name = Str(p, "name"); var amount = Dec(p, "amount") ?? 0;
            // Only an exact trimmed-name match among active store partners is accepted. There is
            // no whitespace-insensitive match here, unlike ResolveStorePartner.
            var partner = db.GetPartners(PartnerKind.Store, "").FirstOrDefault(x => x.IsActive && x.Name.Trim() == name);
            // Only the part of "at" before the first space is parsed as the date. Otherwise today
            // is used.
            var day = DateTime.TryParseExact(Str(p, "at").Split(' ')[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd) ? dd : DateTime.Today;
            // An unknown partner or a non-positive amount is logged as a warning. The id is still
            // marked done below, so that payment is never retried.
            if (partner != null && amount > 0)
            {
                var method = Str(p, "method");
                // The memo starts with the method only when it is one of CashBook.PayMethods.
                // Otherwise it starts with a fixed phone-payment label.
                var memo = (method.Length > 0 && CashBook.PayMethods.Contains(method) ? $"{method} · {Str(p, "memo")}" : $"매장 QR 입금(관리자 폰) {Str(p, "memo")}").Trim();
                db.SavePayment(new PaymentRecord(0, partner.Id, "수금", day, amount, memo));
                db.LogActivity("매출", "매장 QR", $"폰 입금 {partner.Name} {amount:#,0}원 → 수금", "");
                made++;
            }
            else db.LogActivity("매출", "매장 QR", $"⚠ 폰 입금을 넣지 못함(거래처 없음): {name} {amount:#,0}원", "");
            done.Add(id);
        }
        // The done list is written once, after the loop, and capped at the newest 500.
        db.SaveSetting(PaysDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
        return made;
    }

    /// <summary>
    /// Sorts by position in OrderKey. Products without a position follow, sorted by name in the
    /// current culture. For a duplicate id the first position wins: OrderKey "5,2,5" with products
    /// 2, 5 and 9 gives 5, 2, 9.
    /// </summary>
    public static List<Product> Ordered(AppDb db, IEnumerable<Product> products)
    {
        var pos = db.GetSetting(OrderKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select((x, i) => new { Id = long.TryParse(x, out var v) ? v : 0L, Pos = i })
            .Where(t => t.Id > 0).GroupBy(t => t.Id)
            .ToDictionary(g => g.Key, g => g.First().Pos);
        return products.OrderBy(p => pos.TryGetValue(p.Id, out var i) ? i : int.MaxValue)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Keeps the given order and drops later duplicates.
    /// </summary>
    public static void SaveOrder(AppDb db, IEnumerable<long> ids)
        => db.SaveSetting(OrderKey, string.Join(",", ids.Distinct()));

    /// <summary>
    /// An empty key gives an empty string instead of a link.
    /// </summary>
    public static string StaffLink(string key) => key.Length > 0 ? $"https://qr-door.example/q/#s={key}" : "";

    /// <summary>
    /// Builds the anonymous request object for /q/pc/sync. Every list is capped so the payload
    /// stays bounded.
    /// </summary>
    internal static object Payload(AppDb db, double after, bool newStaff, bool newClerk)
    {
        var pick = Ids(db, ItemsKey);
        var hot = Ids(db, HotKey);
        var ordered = Ordered(db, db.GetProducts("").Where(p => p.IsActive));
        var freq = FrequentProducts(db);
        // Union of the first FavPerPartner products in every partner's frequency list.
        var favIds = freq.Values.SelectMany(x => x.Take(FavPerPartner)).ToHashSet();
        // Favourites are up to 400 picked products in display order, then unpicked favourites,
        // with the total capped at MaxSentItems.
        var fav = ordered.Where(p => pick.Contains(p.Id)).Take(400)
            .Concat(ordered.Where(p => !pick.Contains(p.Id) && favIds.Contains(p.Id)))
            .Take(MaxSentItems).ToList();
        // Unpicked, non-favourite products only fill the gap up to 400 items. For example 150
        // favourites let 250 fillers through, while 500 favourites let none through.
        var keep = fav.Concat(ordered.Where(p => !pick.Contains(p.Id) && !favIds.Contains(p.Id))
            .Take(Math.Max(0, 400 - fav.Count))).Select(p => p.Id).ToHashSet();
        var itemTiers = PriceTiers.LoadAll(db);
        // Items go out in display order, whichever rule put them in keep.
        var items = ordered.Where(p => keep.Contains(p.Id)).Select(p =>
        {
            // Tier arrays are read at indexes 1 to 3. A missing array, or a zero or negative tier,
            // is sent as null.
            itemTiers.TryGetValue(p.Id, out var t);
            return new
            {
                id = $"p{p.Id}", name = p.Name, spec = p.Spec, unit = p.Unit,
                price = p.DefaultSalePrice > 0 ? p.DefaultSalePrice : (decimal?)null,
                t1 = t != null && t[1] > 0 ? t[1] : (decimal?)null,
                t2 = t != null && t[2] > 0 ? t[2] : (decimal?)null,
                t3 = t != null && t[3] > 0 ? t[3] : (decimal?)null,
                hot = hot.Contains(p.Id) && p.DefaultSalePrice > 0,
                show = pick.Contains(p.Id)
            };
        }).ToArray();

        // The cash-customer partner and blank names are never sent as partners.
        var stores = db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive && p.Name != CashPartnerName && p.Name.Trim().Length > 0).ToList();
        // Names are trimmed, deduplicated, sorted in the current culture and capped at 300.
        var names = stores.Select(p => p.Name.Trim()).Distinct().OrderBy(n => n, StringComparer.CurrentCulture).Take(300).ToArray();
        var nameSet = names.ToHashSet(StringComparer.Ordinal);
        var priceBook = PriceTiers.PartnerTiers(db);
        // Tiers are sent only for names in the sent list with a tier from 1 to 3. When names
        // repeat, the first partner's tier wins.
        var tiers = stores.Select(p => new { Name = p.Name.Trim(), Tier = priceBook.GetValueOrDefault(p.Id) })
            .Where(x => x.Tier is >= 1 and <= 3 && nameSet.Contains(x.Name))
            .GroupBy(x => x.Name, StringComparer.Ordinal).Select(g => g.First()).ToDictionary(x => x.Name, x => x.Tier, StringComparer.Ordinal);
        // Up to 200 distinct trimmed names of active suppliers.
        var suppliers = db.GetPartners(PartnerKind.Supplier, "").Where(p => p.IsActive && p.Name.Trim().Length > 0)
            .Select(p => p.Name.Trim()).Distinct().OrderBy(n => n, StringComparer.CurrentCulture).Take(200).ToArray();
        return new
        {
            store = db.GetSetting("company.name", "").Trim(),
            kind = db.GetSetting(KindKey, "").Trim(),
            tel = db.GetSetting(TelKey, "").Trim(),
            say = db.GetSetting(SayKey, "").Trim(),
            items,
            partners = names,
            partner_tiers = tiers,
            after,
            new_staff = newStaff,
            new_clerk = newClerk,
            layout_dirty = db.GetSetting(LayoutDirtyKey, "") == "1",
            credits = Credits(db),
            credit_rule = CreditRules.Payload(db, stores),
            pays_done = PaysDone(db).TakeLast(200).ToArray(),
            repays_done = DoneList(db, RepaysDoneKey).TakeLast(200).ToArray(),
            signs = true,
            signs_done = DoneList(db, SignsDoneKey).TakeLast(200).ToArray(),
            card = true,
            amend = true,
            assist = true,
            assists_done = DoorQrAssist.Results(db),
            auctions_done = DoneList(db, AuctionsDoneKey).TakeLast(200).ToArray(),
            orders = true,
            orders_ver = 2,
            orders_done = DoneList(db, OrdersDoneKey).TakeLast(200).ToArray(),
            partner_items = PartnerFavorites(freq, keep, FavNames(stores)),
            partner_item_days = PartnerFavoriteDays(freq, keep, FavNames(stores)),
            suppliers,
            auction_default = db.GetSetting(AuctionSupplierKey, "").Trim(),
            bizno = db.GetSetting("company.business_number", "").Trim(),
            owner = db.GetSetting("company.representative", "").Trim(),
            addr = db.GetSetting("company.address", "").Trim()
        };
    }

    /// <summary>
    /// Runs up to five request rounds under the gate and returns how many new sale transactions
    /// came from slips. A disabled link returns 0 without any request.
    /// </summary>
    public static async Task<int> SyncOnceAsync(AppDb db, bool newStaff = false, bool newClerk = false)
    {
        if (!Enabled(db)) return 0;
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
        var made = 0;
        // Read once before the loop, so AdoptLayout in round 0 knows whether this sync is sending
        // the dirty layout.
        var sentDirty = db.GetSetting(LayoutDirtyKey, "") == "1";
        // Each round sends the stored cursor and applies the slips in the reply. A reply with 200
        // or more slips triggers another round, up to five.
        for (var round = 0; round < 5; round++)
        {
        // A missing or unparsable cursor is sent as 0.
        var after = double.TryParse(db.GetSetting(CursorKey, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var c) ? c : 0d;
        using var doc = TransportForTest != null
            ? TransportForTest(Payload(db, after, newStaff && round == 0, newClerk && round == 0))
            : await PhoneLink.PostAsync(db, "/q/pc/sync", Payload(db, after, newStaff && round == 0, newClerk && round == 0), 40).ConfigureAwait(false);
        var r = doc.RootElement;
        // Non-empty values replace the stored door link and keys. Empty ones leave them as they
        // are.
        var door = Str(r, "door"); if (door.Length > 0) db.SaveSetting(LinkKey, door);
        var staff = Str(r, "staff"); if (staff.Length > 0) db.SaveSetting(StaffKey, staff);
        var clerk = Str(r, "clerk"); if (clerk.Length > 0) db.SaveSetting(ClerkKey, clerk);
        // These lists are handled only in the first round. Later rounds only page through slips.
        if (round == 0)
        {
            if (r.TryGetProperty("today_summary", out var sum) && sum.ValueKind == JsonValueKind.Object) db.SaveSetting(TodaySummaryKey, sum.GetRawText());
            AdoptLayout(db, r, sentDirty);
            ApplyPays(db, r);    // 폰 화면의 입금
            ApplyAuctions(db, r);    // 폰 화면의 경매 낙찰 → 매입 전표
        }
        // Slips are applied in every round. Only calls that return a new transaction id add to
        // made.
        var slips = r.TryGetProperty("slips", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.EnumerateArray().ToList() : new List<JsonElement>();
        foreach (var s in slips)
            if (ApplySlip(db, s) > 0) made++;
        // Payment changes, signatures, assist results and orders run after the first page of slips
        // has been applied.
        if (round == 0)
        {
            ApplyRepays(db, r);
            ApplySigns(db, r);
            DoorQrAssist.Apply(db, r);
            // 폰 주문서 → 거래처별·납품일별 임시저장 전표
            var co = ApplyOrders(db, r);
            if (co > 0) db.LogActivity("매출", "폰 주문서", $"폰 주문서 {co}장 → 매출원장 임시저장", "");
        }
        // The cursor is stored in round-trip "R" form with the invariant culture, so the same
        // double is sent back next time.
        if (r.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Number)
            db.SaveSetting(CursorKey, cur.GetDouble().ToString("R", CultureInfo.InvariantCulture));
        db.SaveSetting(AtKey, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Fewer than 200 slips ends paging. Otherwise the loop continues with the newly stored
        // cursor.
        if (slips.Count < 200) break;
        }
        if (made > 0) db.LogActivity("매출", "매장 QR", $"폰 명세표 {made}장 → 매출 전표", "");
        return made;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Creates a sale transaction for a new slip and returns its id. It returns 0 for an
    /// already-done slip, a reused transaction or a slip with no usable lines. Done slips go to
    /// ApplyAmend.
    /// </summary>
    internal static long ApplySlip(AppDb db, JsonElement slip)
    {
        var rid = Str(slip, "rid");
        if (rid.Length == 0) return 0;
        if (Done(db).Contains(rid)) { ApplyAmend(db, slip, rid); return 0; }
        var pay = Str(slip, "pay");
        // A remembered transaction id is used only if that transaction still exists. Otherwise the
        // memo tag search recovers the link.
        var knownTx = SlipTx(db, rid);
        var txId = knownTx > 0 && db.GetTransaction(knownTx) != null ? knownTx : db.FindTransactionIdByMemoTag(" · #" + rid);
        // When a transaction already exists, the link is remembered, the payment is reconciled,
        // and the sum, fingerprint and revision are recorded. The slip is marked done without
        // creating anything new.
        if (txId > 0)
        {
            var existing = db.GetTransaction(txId);
            if (existing != null)
            {
                RememberSlipTx(db, rid, txId);
                var sum = existing.Lines.Sum(l => l.Amount);
                // A payment failure is logged and not rethrown, so the slip is still marked done.
                try { EnsureQrPayment(db, existing, txId, pay, sum, Str(slip, "no"), out _); }
                catch (Exception x) when (x is InvalidOperationException or LedgerClosedException)
                {
                    db.LogActivity("매출", "매장 QR", "⚠ 명세표 " + Str(slip, "no") + " 수금을 넣지 못함: " + x.Message, "");
                }
                RememberSum(db, rid, existing.PartnerId, existing.Lines);
                RememberRev(db, rid, Int(slip, "rev"));
                MarkDone(db, rid);
                return 0;
            }
        }
        // The date comes from the part of "at" before the first space. Otherwise today is used.
        var day = DateTime.TryParseExact(Str(slip, "at").Split(' ')[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var sd) ? sd : DateTime.Today;
        var to = Str(slip, "to");
        var unassigned = slip.TryGetProperty("unassigned", out var un) && un.ValueKind == JsonValueKind.True;
        var mark = Str(slip, "mark");
        var by = Str(slip, "by");
        // An empty, cash-customer or unmatched recipient falls back to the cash-customer partner.
        var partner = ResolveStorePartner(db, to) ?? CashPartner(db);
        var lines = BuildLines(db, slip, out var missing, out var added);
        var payName = PayName(pay);
        // The rid tag must stay last in the memo: RidOfMemo matches it only at the end, and
        // ApplyAmend strips it before rebuilding.
        var memo = "매장 QR 명세표 " + Str(slip, "no")
            + (payName.Length > 0 ? " · " + payName : "")
            + (by.Length > 0 ? " · 담당 " + by : "")
            + (unassigned && partner.Name == CashPartnerName ? " · ⚠ 거래처 미지정(즉판)" : "")
            + (mark.Length > 0 ? " · 구분 " + mark : "")
            + (partner.Name == CashPartnerName && to.Length > 0 ? " · 받는 분 " + to : "")
            + (missing.Count > 0 ? " · ⚠ 장부에 없는 품목: " + string.Join(", ", missing) : "")
            + (added.Count > 0 ? " · 직접 입력한 품목 신규 등록: " + string.Join(", ", added) : "")
            + " · #" + rid;
        long newTx = 0;
        // A slip with no usable lines creates no transaction, but its revision and done mark are
        // still recorded.
        if (lines.Count > 0)
        {
            newTx = db.SaveTransaction(new TransactionDraft(0, day, TransactionKind.Sale, partner.Id, partner.Name, memo, lines));
            RememberSlipTx(db, rid, newTx);
            var total = lines.Sum(l => l.Amount);
            // The payment is reconciled against the saved transaction so its date and partner come
            // from the ledger copy.
            EnsureQrPayment(db, db.GetTransaction(newTx)!, newTx, pay, total, Str(slip, "no"), out _);
            // Records the sum and fingerprint that ApplyAmend later compares to detect ledger-side
            // edits.
            RememberSum(db, rid, partner.Id, lines);
        }
        RememberRev(db, rid, Int(slip, "rev"));
        MarkDone(db, rid);
        return newTx;
    }

    /// <summary>
    /// Turns slip lines into transaction lines. Unresolvable lines are returned in missing, and
    /// free-entry products registered on the way in added.
    /// </summary>
    private static List<TransactionLine> BuildLines(AppDb db, JsonElement slip, out List<string> missing, out List<string> added)
    {
        var byId = db.GetProducts("").ToDictionary(p => p.Id);
        var lines = new List<TransactionLine>();
        missing = new List<string>();
        added = new List<string>();
        foreach (var ln in slip.TryGetProperty("lines", out var la) && la.ValueKind == JsonValueKind.Array ? la.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var id = Str(ln, "id");
            var name = Str(ln, "name");
            // A "p<id>" reference wins even for an inactive product. Otherwise the first active
            // product with exactly the same name and spec is used.
            var p = id.StartsWith('p') && long.TryParse(id[1..], out var pid) && byId.TryGetValue(pid, out var hit) ? hit
                : byId.Values.FirstOrDefault(x => x.IsActive && x.Name == name && x.Spec == Str(ln, "spec"));
            var qty = Dec(ln, "qty") ?? 0;
            var price = Dec(ln, "price") ?? 0;
            // A free-entry line with no match, a positive quantity and a non-empty name is
            // registered as a new product. The map is then reloaded to pick it up.
            if (p == null && qty > 0 && ln.TryGetProperty("free", out var free) && free.ValueKind == JsonValueKind.True && name.Length > 0)
            {
                var unit = Str(ln, "unit");
                var newId = db.SaveProduct(new Product(0, "", name, "", "", unit, 0, price, true), "매장 QR 직접 입력 품목", "명세표 " + Str(slip, "no"));
                byId = db.GetProducts("").ToDictionary(x => x.Id);
                p = byId.TryGetValue(newId, out var made) ? made : null;
                added.Add(name);
            }
            // Lines with no product or zero quantity are listed as "name qty" in missing. Negative
            // quantities pass through.
            if (p == null || qty == 0)
            {
                missing.Add($"{name} {qty:#,0.##}");
                continue;
            }
            // A numeric amount from the slip is used as given. Otherwise qty × price is rounded: 3
            // × 1,250.5 = 3,751.5 gives 3,752.
            var amount = Dec(ln, "amount") ?? Math.Round(qty * price, 0, MidpointRounding.AwayFromZero);
            lines.Add(new TransactionLine(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit, qty, price, amount, "", p.Grade));
        }
        return lines;
    }

    /// <summary>
    /// Read-modify-write through UpdateSettingAtomic. Past 3000 entries, the first entries in
    /// enumeration order are dropped.
    /// </summary>
    private static void RememberRev(AppDb db, string rid, int rev)
        => db.UpdateSettingAtomic(SlipRevKey, raw =>
        {
            Dictionary<string, int> map;
            try { map = JsonSerializer.Deserialize<Dictionary<string, int>>(raw.Length > 0 ? raw : "{}") ?? new(); }
            catch (JsonException) { map = new(); }
            map[rid] = rev;
            return JsonSerializer.Serialize(map.Count > 3000 ? map.Skip(map.Count - 3000).ToDictionary() : map);
        });

    /// <summary>
    /// A missing or unreadable entry gives 0, so any revision of 1 or more counts as new.
    /// </summary>
    private static int AppliedRev(AppDb db, string rid)
    {
        try { return (JsonSerializer.Deserialize<Dictionary<string, int>>(db.GetSetting(SlipRevKey, "{}")) ?? new()).TryGetValue(rid, out var v) ? v : 0; }
        catch (JsonException) { return 0; }
    }

    /// <summary>
    /// Blank or cash-customer names give null, so callers fall back to the cash partner. The match
    /// order is: exact trimmed name among active partners, then active partners equal when all
    /// whitespace is removed ("A B" matches "AB"), then an exact trimmed name that may be inactive.
    /// </summary>
    internal static Partner? ResolveStorePartner(AppDb db, string to)
    {
        to = to.Trim();
        if (to.Length == 0 || to == CashPartnerName) return null;
        var stores = db.GetPartners(PartnerKind.Store, "");
        var exact = stores.FirstOrDefault(p => p.IsActive && p.Name.Trim() == to);
        if (exact != null) return exact;
        var key = NoSpace(to);
        return stores.FirstOrDefault(p => p.IsActive && NoSpace(p.Name) == key)
            ?? stores.FirstOrDefault(p => p.Name.Trim() == to);
    }

    /// <summary>
    /// Applies a newer slip revision to its transaction, unless the transaction was changed in the
    /// ledger since it was last applied. Returns whether it was applied, and records the revision
    /// in every outcome that returns normally.
    /// </summary>
    internal static bool ApplyAmend(AppDb db, JsonElement slip, string rid)
    {
        var rev = Int(slip, "rev");
        // Only a strictly higher revision is applied. A slip with no revision counts as 0 and is
        // never applied.
        if (rev <= AppliedRev(db, rid)) return false;
        var txId = SlipTx(db, rid);
        var tx = txId > 0 ? db.GetTransaction(txId) : null;
        // If the transaction is gone, the revision is recorded after the warning so the same
        // revision is not warned about again.
        if (tx == null)
        {
            db.LogActivity("매출", "매장 QR", "⚠ 명세표 " + Str(slip, "no") + "에 더한 품목을 넣지 못함 — 매출 전표를 못 찾음(지운 전표·예전 명세표). 장부에서 직접 넣어 주세요.", "");
            RememberRev(db, rid, rev);
            return false;
        }
        var nowSum = tx.Lines.Sum(l => l.Amount);
        var nowFp = Fingerprint(tx.PartnerId, tx.Lines);
        var pending = PendingFp(db, rid);
        bool editedInLedger;
        // A pending fingerprint equal to the current state means the last change was this code's
        // own save, stopped before the pending mark was cleared. It is not a ledger edit.
        if (pending != null && pending == nowFp) editedInLedger = false;
        else
        {
            var fp = RememberedFp(db, rid);
            // The remembered fingerprint is compared first. Without one, the remembered sum is
            // compared. With neither recorded, the transaction counts as unedited.
            editedInLedger = fp != null ? fp != nowFp : RememberedSum(db, rid) is decimal was && was != nowSum;
        }
        // A ledger-edited transaction keeps its ledger contents. The phone revision is only logged
        // and recorded.
        if (editedInLedger)
        {
            db.LogActivity("매출", "매장 QR", $"⚠ 명세표 {Str(slip, "no")} 폰 수정을 넣지 않음 — 장부에서 이미 고친 전표(지금 {nowSum:#,0}원). 폰 명세표와 맞춰 직접 확인해 주세요.", "");
            RememberRev(db, rid, rev);
            return false;
        }
        try
        {
            var lines = BuildLines(db, slip, out var missing, out var added);
            // A revision with no usable lines leaves the transaction untouched.
            if (lines.Count == 0) { RememberRev(db, rid, rev); return false; }
            var to = Str(slip, "to");
            var unassigned = slip.TryGetProperty("unassigned", out var un) && un.ValueKind == JsonValueKind.True;
            var partner = ResolveStorePartner(db, to) ?? CashPartner(db);
            var moved = partner.Id != tx.PartnerId;
            var pay = Str(slip, "pay");
            var payName = PayName(pay);
            var tag = " · #" + rid;
            // The memo is rebuilt from its " · " parts with the rid tag taken off and put back at
            // the end.
            var body = tx.Memo.EndsWith(tag, StringComparison.Ordinal) ? tx.Memo[..^tag.Length] : tx.Memo;
            var parts = body.Split(" · ").Where(p => p.Length > 0).ToList();
            // The payment label replaces an existing cash, card or credit part in place. Otherwise
            // it is inserted after the first part, which holds the slip number.
            if (payName.Length > 0)
            {
                var at = parts.FindIndex(t => t is "현금" or "카드" or "외상");
                if (at >= 0) parts[at] = payName;
                else parts.Insert(Math.Min(1, parts.Count), payName);
            }
            // Recipient-related parts are removed and then re-added from the current slip, so
            // moving the slip to a named partner drops them.
            parts.RemoveAll(t => t == "⚠ 거래처 미지정(즉판)" || t.StartsWith("받는 분 ", StringComparison.Ordinal));
            if (unassigned && partner.Name == CashPartnerName) parts.Add("⚠ 거래처 미지정(즉판)");
            if (partner.Name == CashPartnerName && to.Length > 0) parts.Add("받는 분 " + to);
            if (added.Count > 0) parts.Add("직접 입력한 품목 신규 등록: " + string.Join(", ", added));
            // The missing-items warning is added only when the memo does not already have one.
            if (missing.Count > 0 && !parts.Any(t => t.Contains("장부에 없는 품목")))
                parts.Add("⚠ 장부에 없는 품목: " + string.Join(", ", missing));
            var updated = tx with { PartnerId = partner.Id, PartnerName = partner.Name, Lines = lines, Memo = string.Join(" · ", parts) + tag };
            // The pending fingerprint is stored before the save. If the run stops before it is
            // cleared below, the next revision sees pending equal to current and does not treat
            // the save as a ledger edit.
            SetPendingFp(db, rid, Fingerprint(partner.Id, lines));
            db.SaveTransaction(updated);
            AfterAmendSaveForTest?.Invoke(rid);
            var total = lines.Sum(l => l.Amount);
            // A conflict means receipts were entered in the ledger. The lines are still updated
            // but those receipts stay as they are.
            EnsureQrPayment(db, updated, txId, pay, total, Str(slip, "no"), out var conflict);
            if (conflict.Length > 0)
                db.LogActivity("매출", "매장 QR", "⚠ 명세표 " + Str(slip, "no") + " " + conflict, "");
            RememberSum(db, rid, partner.Id, lines);
            // Cleared only after the new sum and fingerprint are stored, so one of the two always
            // describes this save.
            SetPendingFp(db, rid, null);
            db.LogActivity("매출", "매장 QR", moved
                ? $"명세표 {Str(slip, "no")} 거래처 지정·변경 → {partner.Name} {total:#,0}원({lines.Count}줄)"
                : $"명세표 {Str(slip, "no")} 품목 더함 → {partner.Name} {total:#,0}원({lines.Count}줄)", "");
            RememberRev(db, rid, rev);
            return true;
        }
        catch (Exception x) when (x is InvalidOperationException or LedgerClosedException)
        {
            db.LogActivity("매출", "매장 QR", "⚠ 명세표 " + Str(slip, "no") + "에 더한 품목을 넣지 못함: " + x.Message, "");
            RememberRev(db, rid, rev);
            return false;
        }
    }

    /// <summary>
    /// A missing, non-numeric or out-of-range value gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;

    /// <summary>
    /// Unknown codes give an empty name, which callers treat as no payment label.
    /// </summary>
    internal static string PayName(string pay) => pay switch
    {
        "cash" => "현금",
        "card" => "카드",
        "credit" => "외상",
        _ => ""
    };

    /// <summary>
    /// Same capped, atomically updated map shape as RememberRev, holding rid to transaction id.
    /// </summary>
    private static void RememberSlipTx(AppDb db, string rid, long txId)
        => db.UpdateSettingAtomic(SlipTxKey, raw =>
        {
            Dictionary<string, long> map;
            try { map = JsonSerializer.Deserialize<Dictionary<string, long>>(raw.Length > 0 ? raw : "{}") ?? new(); }
            catch (JsonException) { map = new(); }
            map[rid] = txId;
            return JsonSerializer.Serialize(map.Count > 3000 ? map.Skip(map.Count - 3000).ToDictionary() : map);
        });

    /// <summary>
    /// Gives 0 when the rid is unknown or the setting is unreadable.
    /// </summary>
    private static long SlipTx(AppDb db, string rid)
    {
        try { return (JsonSerializer.Deserialize<Dictionary<string, long>>(db.GetSetting(SlipTxKey, "{}")) ?? new()).TryGetValue(rid, out var v) ? v : 0L; }
        catch (JsonException) { return 0L; }
    }

    /// <summary>
    /// Applies payment-method changes from the phone to transactions that came from slips, and
    /// returns how many were applied.
    /// </summary>
    internal static int ApplyRepays(AppDb db, JsonElement r)
    {
        if (!r.TryGetProperty("repays", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        var done = DoneList(db, RepaysDoneKey);
        var slips = Done(db);
        var made = 0;
        foreach (var rp in arr.EnumerateArray())
        {
            var rid = Str(rp, "rid");
            var pay = Str(rp, "pay");
            var at = Str(rp, "at");
            // Including "at" lets the same slip change method more than once, with each change
            // getting its own key.
            var key = at.Length > 0 ? $"{rid}:{pay}:{at}" : rid + ":" + pay;
            // Entries with no rid or an unknown pay code are skipped without being marked.
            if (rid.Length == 0 || PayName(pay).Length == 0) continue;
            // Only keys with a time are skipped once done. A key without one is
            // processed on every sync.
            if (done.Contains(key) && at.Length > 0) continue;
            var txId = SlipTx(db, rid);
            var tx = txId > 0 ? db.GetTransaction(txId) : null;
            // For a rid that was applied before, a missing transaction is warned about once and
            // marked. Rids never applied are neither logged nor marked, so they are looked at
            // again on the next sync.
            if (tx == null)
            {
                if (slips.Contains(rid))
                {
                    db.LogActivity("매출", "매장 QR", "⚠ 결제 바꾸기(" + PayName(pay) + ")를 넣지 못함 — 매출 전표를 못 찾음(예전 명세표·지운 전표). 장부에서 직접 고쳐 주세요.", "");
                    if (!done.Contains(key)) done.Add(key);
                }
                continue;
            }
            try
            {
                var total = tx.Lines.Sum(l => l.Amount);
                // The slip number comes from the request, or else from the first memo part with
                // its fixed prefix removed.
                var no = Str(rp, "no") is { Length: > 0 } n ? n : tx.Memo.Split(" · ")[0].Replace("매장 QR 명세표 ", "");
                EnsureQrPayment(db, tx, txId, pay, total, no, out var conflict);
                // When the ledger holds receipts entered by hand, the memo is left unchanged and
                // the key is marked so it is not retried.
                if (conflict.Length > 0)
                {
                    db.LogActivity("매출", "매장 QR", "⚠ 결제 바꾸기(" + PayName(pay) + ") — " + conflict, "");
                    if (!done.Contains(key)) done.Add(key);
                    continue;
                }
                // Swaps the payment label in the memo with the same rule ApplyAmend uses.
                var parts = tx.Memo.Split(" · ").ToList();
                var pos = parts.FindIndex(t => t is "현금" or "카드" or "외상");
                if (pos >= 0) parts[pos] = PayName(pay);
                else parts.Insert(Math.Min(1, parts.Count), PayName(pay));
                db.SetTransactionMemo(txId, tx.Date, string.Join(" · ", parts));
                db.LogActivity("매출", "매장 QR", $"폰에서 결제 바꿈 → {PayName(pay)} ({tx.PartnerName} {total:#,0}원)", "");
                made++;
            }
            catch (Exception x) when (x is InvalidOperationException or LedgerClosedException)
            {
                db.LogActivity("매출", "매장 QR", "⚠ 결제 바꾸기(" + PayName(pay) + ")를 넣지 못함: " + x.Message, "");
            }
            // Keys are also marked after a caught exception, so a failed change is not retried.
            if (!done.Contains(key)) done.Add(key);
        }
        db.SaveSetting(RepaysDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
        return made;
    }

    /// <summary>
    /// Keeps at most one receipt created by this link, matching the slip's method, partner and
    /// total. Returns whether anything changed. Receipts entered in the ledger block every change
    /// and fill conflict.
    /// </summary>
    internal static bool EnsureQrPayment(AppDb db, TransactionDraft tx, long txId, string pay, decimal total, string no, out string conflict)
    {
        conflict = "";
        var all = db.GetPaymentsByTransaction(txId).Where(p => p.Kind == "수금").ToList();
        // Every receipt memo written below contains this marker, which is how this link recognises
        // its own receipts.
        var ours = all.Where(p => p.Memo.Contains("매장 QR")).ToList();
        if (all.Count > ours.Count)
        {
            conflict = "장부에서 직접 넣거나 수정한 수금이 있어 수금은 손대지 않았습니다. 직접 확인해 주세요.";
            return false;
        }
        var changed = false;
        // Credit, an unknown method or a non-positive total means no receipt from this link should
        // remain.
        if (pay is not ("cash" or "card") || total <= 0)
        {
            foreach (var p in ours) { db.DeletePayment(p.Id); changed = true; }
            return changed;
        }
        var memo = PayName(pay) + " · 매장 QR 명세표 " + no;
        if (ours.Count == 0)
        {
            db.SavePayment(new PaymentRecord(0, tx.PartnerId, "수금", tx.Date, total, memo, txId, 0));
            return true;
        }
        // After a partner change the receipt is replaced rather than edited.
        if (ours[0].PartnerId != tx.PartnerId)
        {
            foreach (var p in ours) db.DeletePayment(p.Id);
            db.SavePayment(new PaymentRecord(0, tx.PartnerId, "수금", tx.Date, total, memo, txId, 0));
            return true;
        }
        // Example: card slip, total 12,000, one existing cash receipt of 10,000 for the same
        // partner. The receipt is updated to 12,000 with the card memo and the method returns
        // true.
        if (ours[0].Amount != total || ours[0].Memo != memo)
        {
            db.UpdatePayment(ours[0] with { Amount = total, Memo = memo }, false);
            changed = true;
        }
        // Any extra receipts beyond the first are deleted.
        foreach (var p in ours.Skip(1)) { db.DeletePayment(p.Id); changed = true; }
        return changed;
    }

    /// <summary>
    /// Stores the total and the partner-plus-lines fingerprint for a rid. Both are compared by
    /// ApplyAmend.
    /// </summary>
    private static void RememberSum(AppDb db, string rid, long partnerId, IEnumerable<TransactionLine> lines)
    {
        var list = lines.ToList();
        var total = list.Sum(l => l.Amount);
        db.UpdateSettingAtomic(SlipSumKey, raw =>
        {
            Dictionary<string, decimal> map;
            try { map = JsonSerializer.Deserialize<Dictionary<string, decimal>>(raw.Length > 0 ? raw : "{}") ?? new(); }
            catch (JsonException) { map = new(); }
            map[rid] = total;
            return JsonSerializer.Serialize(map.Count > 3000 ? map.Skip(map.Count - 3000).ToDictionary() : map);
        });
        SetFp(db, SlipFpKey, rid, Fingerprint(partnerId, list));
    }

    /// <summary>
    /// Example: partner 7 with one line for product 3, quantity 2, price 1500, amount 3000 gives
    /// "7|3,2,1500,3000". Line order changes the result.
    /// </summary>
    internal static string Fingerprint(long partnerId, IEnumerable<TransactionLine> lines)
        => partnerId.ToString(CultureInfo.InvariantCulture) + "|" + string.Join(";", lines.Select(l =>
            string.Join(",", l.ProductId.ToString(CultureInfo.InvariantCulture), N(l.Quantity), N(l.UnitPrice), N(l.Amount))));

    /// <summary>
    /// Up to four decimals with trailing zeros dropped, so 2.50 and 2.5 give the same text.
    /// </summary>
    private static string N(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null fingerprint removes the entry. Past 3000 entries, the first in enumeration order are
    /// dropped.
    /// </summary>
    private static void SetFp(AppDb db, string key, string rid, string? fp)
        => db.UpdateSettingAtomic(key, raw =>
        {
            Dictionary<string, string> map;
            try { map = JsonSerializer.Deserialize<Dictionary<string, string>>(raw.Length > 0 ? raw : "{}") ?? new(); }
            catch (JsonException) { map = new(); }
            if (fp == null) map.Remove(rid);
            else map[rid] = fp;
            return JsonSerializer.Serialize(map.Count > 3000 ? map.Skip(map.Count - 3000).ToDictionary() : map);
        });

    private static string? GetFp(AppDb db, string key, string rid)
    {
        try { return (JsonSerializer.Deserialize<Dictionary<string, string>>(db.GetSetting(key, "{}")) ?? new()).TryGetValue(rid, out var v) ? v : null; }
        catch (JsonException) { return null; }
    }

    private static string? RememberedFp(AppDb db, string rid) => GetFp(db, SlipFpKey, rid);

    private static string? PendingFp(AppDb db, string rid) => GetFp(db, SlipPendingKey, rid);

    private static void SetPendingFp(AppDb db, string rid, string? fp) => SetFp(db, SlipPendingKey, rid, fp);

    private static decimal? RememberedSum(AppDb db, string rid)
    {
        try { return (JsonSerializer.Deserialize<Dictionary<string, decimal>>(db.GetSetting(SlipSumKey, "{}")) ?? new()).TryGetValue(rid, out var v) ? v : null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Matches by exact name, active or not, and creates the partner when it is absent.
    /// </summary>
    private static Partner CashPartner(AppDb db)
    {
        var cash = db.GetPartners(PartnerKind.Store, "").FirstOrDefault(p => p.Name == CashPartnerName);
        if (cash != null) return cash;
        var id = db.SavePartner(new Partner(0, PartnerKind.Store, CashPartnerName, "", "", "", "", "매장 QR에서 받는 분을 비우거나 이름만 적은 명세표", true));
        return db.GetPartners(PartnerKind.Store, "").First(p => p.Id == id);
    }

    internal static HashSet<string> Done(AppDb db)
    {
        try { return JsonSerializer.Deserialize<List<string>>(db.GetSetting(DoneKey, "[]")) is { } list ? new HashSet<string>(list) : new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Adds the rid once and keeps only the newest 2000.
    /// </summary>
    private static void MarkDone(AppDb db, string rid)
        => db.UpdateSettingAtomic(DoneKey, raw =>
        {
            List<string> list;
            try { list = JsonSerializer.Deserialize<List<string>>(raw.Length > 0 ? raw : "[]") ?? new(); }
            catch (JsonException) { list = new(); }
            if (!list.Contains(rid)) list.Add(rid);
            return JsonSerializer.Serialize(list.TakeLast(2000).ToList());
        });

    /// <summary>
    /// A non-object element, or a missing or non-string property, gives "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static decimal? Dec(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : null;

    /// <summary>
    /// Returns the per-partner product lists for the last year, cached for ten minutes in a static
    /// field. The same query fills the last-sale dates that PartnerFavoriteDays reads.
    /// </summary>
    internal static Dictionary<long, List<long>> FrequentProducts(AppDb db)
    {
        if (_favCache is { } cache && (DateTime.Now - cache.Made).TotalMinutes < 10) return cache.Freq;
        var last = new Dictionary<(long, long), string>();
        var freq = db.GetPartnerFrequentProducts(DateTime.Today.AddYears(-1), FavPerPartner, last);
        _favCache = (DateTime.Now, freq, last);
        return freq;
    }

    /// <summary>
    /// For each partner, builds one character per sent favourite giving the age of its last sale in
    /// 31-day steps: 0–30 days gives '0', 31–61 gives '1', and 372 days or more gives 'c'. An
    /// unknown date counts as 365 days, which gives 'b'. Future dates count as 0.
    /// </summary>
    internal static Dictionary<string, string> PartnerFavoriteDays(Dictionary<long, List<long>> freq, IReadOnlySet<long> sentItems, IReadOnlyDictionary<long, string> partnerNames)
    {
        var last = _favCache?.Last ?? new Dictionary<(long, long), string>();
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (pid, items) in freq)
        {
            // When several partner ids share a name, the first id in freq wins.
            if (!partnerNames.TryGetValue(pid, out var name) || result.ContainsKey(name)) continue;
            // Uses the same filter and cap as PartnerFavorites, so the characters line up with
            // that method's ids.
            var days = items.Where(sentItems.Contains).Take(FavPerPartner)
                .Select(p => last.TryGetValue((pid, p), out var at) && DateTime.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when)
                    ? Math.Max(0, (DateTime.Today - when.Date).Days) : 365)
                .Select(d => "0123456789abc"[Math.Min(12, d / 31)]).ToArray();
            if (days.Length > 0) result[name] = new string(days);
        }
        return result;
    }

    /// <summary>
    /// Maps partner ids to trimmed names. Entries for partner id 0 go out under the key "*".
    /// </summary>
    internal static Dictionary<long, string> FavNames(IEnumerable<Partner> stores)
    {
        var names = stores.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First().Name.Trim());
        names[0] = "*";
        return names;
    }

    /// <summary>
    /// Per partner name, the favourite product ids that were sent, written as "p&lt;id&gt;".
    /// </summary>
    internal static Dictionary<string, string[]> PartnerFavorites(Dictionary<long, List<long>> freq, IReadOnlySet<long> sentItems, IReadOnlyDictionary<long, string> partnerNames)
    {
        var result = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var (pid, items) in freq)
        {
            if (!partnerNames.TryGetValue(pid, out var name) || result.ContainsKey(name)) continue;
            var ids = items.Where(sentItems.Contains).Take(FavPerPartner)
                .Select(x => "p" + x.ToString(CultureInfo.InvariantCulture)).ToArray();
            if (ids.Length > 0) result[name] = ids;
        }
        return result;
    }

    /// <summary>
    /// An empty or unreadable setting gives an empty map.
    /// </summary>
    internal static Dictionary<string, OrderState> OrderStates(AppDb db)
    {
        try { return JsonSerializer.Deserialize<Dictionary<string, OrderState>>(db.GetSetting(OrderStateKey, "")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// Keeps the 1000 states with the latest delivery dates. Ordinal order of "yyyy-MM-dd" strings
    /// is the same as date order.
    /// </summary>
    private static void SaveOrderStates(AppDb db, Dictionary<string, OrderState> states)
        => db.SaveSetting(OrderStateKey, JsonSerializer.Serialize(states.OrderByDescending(kv => kv.Value.Deliver, StringComparer.Ordinal)
            .Take(1000).ToDictionary(kv => kv.Key, kv => kv.Value)));

    /// <summary>
    /// Applies each new order revision to sale drafts. An order counts as new by its "id:rev" key,
    /// and revisions of 0 or less are ignored.
    /// </summary>
    internal static int ApplyOrders(AppDb db, JsonElement r)
    {
        if (!r.TryGetProperty("orders", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        var done = DoneList(db, OrdersDoneKey);
        var states = OrderStates(db);
        var made = 0;
        foreach (var o in arr.EnumerateArray())
        {
            var id = Str(o, "id");
            var rev = Int(o, "rev");
            var key = $"{id}:{rev}";
            if (id.Length == 0 || rev <= 0 || done.Contains(key)) continue;
            try
            {
                ApplyOrder(db, o, id, rev, states);
                made++;
            }
            catch (Exception x) when (x is InvalidOperationException or LedgerClosedException or JsonException)
            {
                db.LogActivity("매출", "폰 주문서", "⚠ " + Str(o, "partner") + " 주문서를 임시저장에 넣지 못함: " + x.Message, "");
                continue;
            }
            done.Add(key);
            // States and done keys are saved after each success, so later failures do not lose
            // earlier ones.
            SaveOrderStates(db, states);
            db.SaveSetting(OrdersDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
        }
        return made;
    }

    /// <summary>
    /// Collapses an order's lines by key: "P&lt;id&gt;" for matched products, "N&lt;name&gt;" for
    /// others. Two p5 lines of 2 and 3 become one line of 5. Zero quantities are dropped and
    /// negatives kept.
    /// </summary>
    private static List<OrderLineState> OrderLines(AppDb db, JsonElement o)
    {
        var byId = db.GetProducts("").ToDictionary(p => p.Id);
        var lines = new List<OrderLineState>();
        // A deleted order yields no lines, which Delta turns into removing everything applied
        // before.
        if (o.TryGetProperty("deleted", out var del) && del.ValueKind == JsonValueKind.True) return lines;
        foreach (var ln in o.TryGetProperty("lines", out var la) && la.ValueKind == JsonValueKind.Array ? la.EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var qty = Dec(ln, "qty") ?? 0;
            if (qty == 0) continue;
            var id = Str(ln, "id");
            var name = Str(ln, "name").Trim();
            var p = id.StartsWith('p') && long.TryParse(id[1..], out var pid) && byId.TryGetValue(pid, out var hit) ? hit : null;
            if (p == null && name.Length > 0)
                p = byId.Values.FirstOrDefault(x => x.IsActive && x.Name == name && (Str(ln, "spec").Length == 0 || x.Spec == Str(ln, "spec")));
            var line = p != null
                ? new OrderLineState("P" + p.Id.ToString(CultureInfo.InvariantCulture), p.Id, p.Name, p.Unit, qty)
                : new OrderLineState("N" + name, 0, name, Str(ln, "unit"), qty);
            // Unmatched lines with a blank name are dropped.
            if (line.Name.Length == 0) continue;
            var at = lines.FindIndex(x => x.Key == line.Key);
            if (at >= 0) lines[at] = lines[at] with { Qty = lines[at].Qty + qty };
            else lines.Add(line);
        }
        return lines;
    }

    /// <summary>
    /// With the same partner and delivery day as last time, only the difference is applied to the
    /// remembered draft. Otherwise the previous lines are reversed out of the old draft and all
    /// current lines go into a draft for the new partner and day.
    /// </summary>
    private static void ApplyOrder(AppDb db, JsonElement o, string id, int rev, Dictionary<string, OrderState> states)
    {
        var name = Str(o, "partner").Trim();
        var partner = ResolveStorePartner(db, name);
        var partnerId = partner?.Id ?? 0;
        var partnerName = partner?.Name ?? name;
        // A missing or malformed delivery date falls back to tomorrow.
        var deliver = DateTime.TryParseExact(Str(o, "deliver"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dd) ? dd : DateTime.Today.AddDays(1);
        var lines = OrderLines(db, o);
        var by = Str(o, "by");
        var memo = Str(o, "memo");
        // The memo tag uses at most the first eight characters of the order id.
        var tag = "#o:" + id[..Math.Min(8, id.Length)];
        var day = deliver.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        states.TryGetValue(id, out var prev);
        long draftId;
        if (prev != null && prev.PartnerId == partnerId && prev.Partner == partnerName && prev.Deliver == day)
        {
            draftId = ApplyDelta(db, prev.DraftId, Delta(prev.Lines, lines), partnerId, partnerName, deliver, by, memo, tag, rev);
        }
        else
        {
            if (prev != null)
                ApplyDelta(db, prev.DraftId, prev.Lines.Select(x => (x with { Qty = -x.Qty }, x.Qty < 0)).ToList(),
                    prev.PartnerId, prev.Partner, DateTime.ParseExact(prev.Deliver, "yyyy-MM-dd", CultureInfo.InvariantCulture), by, "", tag, rev, true);
            draftId = ApplyDelta(db, 0, lines.Select(x => (x, x.Qty < 0)).ToList(), partnerId, partnerName, deliver, by, memo, tag, rev);
        }
        // Stores the draft id actually used, which is 0 when none remains, with the lines the next
        // revision will be diffed against.
        states[id] = new OrderState(rev, draftId, partnerId, partnerName, day, lines);
    }

    /// <summary>
    /// Per-key quantity change between two revisions. A line whose sign flips is split into taking
    /// out the old side and adding the new one, so sale and return lines never net against each
    /// other. Examples: 5→3 gives (-2, sale); 2→-1 gives (-2, sale) and (-1, return); 0→4 gives
    /// (+4, sale).
    /// </summary>
    private static List<(OrderLineState Line, bool Neg)> Delta(List<OrderLineState> before, List<OrderLineState> after)
    {
        var keys = before.Select(x => x.Key).Concat(after.Select(x => x.Key)).Distinct().ToList();
        var delta = new List<(OrderLineState Line, bool Neg)>();
        foreach (var k in keys)
        {
            var was = before.FirstOrDefault(x => x.Key == k);
            var now = after.FirstOrDefault(x => x.Key == k);
            var q0 = was?.Qty ?? 0;
            var q1 = now?.Qty ?? 0;
            var line = now ?? was!;
            if (q0 != 0 && q1 != 0 && (q0 < 0) != (q1 < 0))
            {
                delta.Add((line with { Qty = -q0 }, q0 < 0));
                delta.Add((line with { Qty = q1 }, q1 < 0));
            }
            else if (q1 - q0 != 0)
                delta.Add((line with { Qty = q1 - q0 }, q1 != 0 ? q1 < 0 : q0 < 0));
        }
        return delta;
    }

    /// <summary>
    /// Matches only lines on the same side (return or sale). Product lines match by id, and
    /// free-entry lines by trimmed name with product id 0.
    /// </summary>
    private static bool SameLine(TransactionLine l, OrderLineState s, bool neg)
        => (l.Quantity < 0) == neg
            && (s.ProductId > 0
                ? l.ProductId == s.ProductId
                : l.ProductId == 0 && string.Equals(l.ProductName.Trim(), s.Name, StringComparison.Ordinal));

    /// <summary>
    /// True when the entry adds magnitude on its own side: a positive sale quantity or a negative
    /// return quantity. For example (Qty -2, sale) shrinks.
    /// </summary>
    private static bool Grows((OrderLineState Line, bool Neg) d) => d.Neg ? d.Line.Qty < 0 : d.Line.Qty > 0;

    /// <summary>
    /// Applies signed quantity changes to a sale draft and returns the draft id, or 0 when no draft
    /// remains.
    /// </summary>
    private static long ApplyDelta(AppDb db, long draftId, List<(OrderLineState Line, bool Neg)> delta, long partnerId, string partnerName,
        DateTime date, string by, string phoneMemo, string tag, int rev, bool movedAway = false)
    {
        // With nothing to apply, the old id is kept only if that draft still exists.
        if (delta.Count == 0) return draftId > 0 && db.GetDraftTransaction(draftId) != null ? draftId : 0;
        var draft = draftId > 0 ? db.GetDraftTransaction(draftId) : null;
        // A remembered id whose draft is gone is treated as already confirmed. Only growth can
        // then be applied, and it goes into a draft found by partner and date or a new one.
        var confirmed = draftId > 0 && draft == null;
        var shrunk = delta.Where(x => !Grows(x)).Select(x => x.Line).ToList();
        var grown = delta.Where(Grows).ToList();
        if (draft == null)
        {
            // With nothing growing, a shrink to a confirmed order is only logged for manual
            // checking.
            if (grown.Count == 0)
            {
                if (confirmed && shrunk.Count > 0)
                    db.LogActivity("매출", "폰 주문서", $"⚠ 확인 필요: {partnerName} {date:M/d} 주문서가 폰에서 줄었으나 이미 확정한 전표 — 줄어든 것: {Desc(shrunk)} {tag}", "");
                return 0;
            }
            draft = FindDraft(db, partnerId, partnerName, date);
            delta = grown;
        }
        var lines = draft?.Lines.ToList() ?? new List<TransactionLine>();
        var byId = db.GetProducts("").ToDictionary(p => p.Id);
        foreach (var (s, neg) in delta)
        {
            // A matched line is adjusted. If it reaches zero or crosses to the other side it is
            // removed. Otherwise its amount is recomputed from its unit price and rounded to a
            // whole amount.
            var at = lines.FindIndex(l => SameLine(l, s, neg));
            if (at >= 0)
            {
                var qty = lines[at].Quantity + s.Qty;
                if (qty == 0 || (qty < 0) != neg) lines.RemoveAt(at);
                else lines[at] = lines[at] with { Quantity = qty, Amount = Math.Round(qty * lines[at].UnitPrice, 0, MidpointRounding.AwayFromZero) };
            }
            else if (Grows((s, neg)))
            {
                var p = s.ProductId > 0 && byId.TryGetValue(s.ProductId, out var hit) ? hit : null;
                var note = (neg ? "반품(폰 주문서)" : "") + (p == null ? (neg ? " · " : "") + "직접 입력한 품목(장부에 없음)" : "");
                // New lines carry price and amount 0. Free-entry lines without a unit get a fixed
                // default unit, and return or free-entry lines get an explanatory note.
                lines.Add(p == null
                    ? new TransactionLine(0, "", s.Name, "", "", s.Unit.Length > 0 ? s.Unit : "개", s.Qty, 0, 0, note, "")
                    : new TransactionLine(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit, s.Qty, 0, 0, note, p.Grade));
            }
        }
        var memo = draft?.Memo ?? "";
        var head = movedAway ? "" : "폰 주문서" + (by.Length > 0 ? " · " + by : "") + (phoneMemo.Length > 0 ? " · " + phoneMemo : "");
        // The order header and tag are appended only once per tag. A moved-away reversal adds
        // nothing.
        if (!memo.Contains(tag, StringComparison.Ordinal) && !movedAway)
            memo = (memo.Length > 0 ? memo + " / " : "") + head + " " + tag;
        // Changes to a confirmed order are flagged in the memo with the revision number and any
        // shrinkage.
        if (confirmed && !movedAway)
            memo += $" · ⚠ 추가분(이미 확정한 주문서를 폰에서 고침 판{rev})" + (shrunk.Count > 0 ? " · 줄어든 것 확인 필요: " + Desc(shrunk) : "");
        // A draft left with no lines is deleted, so the order state then records 0.
        if (draft != null && lines.Count == 0)
        {
            db.DeleteDraftTransaction(draft.Id);
            db.LogActivity("매출", "폰 주문서", $"{partnerName} {date:M/d} 임시저장 지움(폰에서 주문서 지움) {tag}", "");
            return 0;
        }
        // An existing draft keeps its own partner. Otherwise the given partner is used.
        return db.SaveDraftTransaction(new TransactionDraft(draft?.Id ?? 0, date, TransactionKind.Sale, draft?.PartnerId ?? partnerId,
            draft?.PartnerName ?? partnerName, memo.Trim(), lines), draft?.Id ?? 0);
    }

    /// <summary>
    /// Finds the first sale draft on that date: by partner id when one is known, otherwise a
    /// partner-less draft with the same trimmed name.
    /// </summary>
    private static TransactionDraft? FindDraft(AppDb db, long partnerId, string partnerName, DateTime date)
    {
        foreach (var row in db.GetDraftLedgerRows(TransactionKind.Sale, partnerId > 0 ? partnerId : (long?)null, date.Date, date.Date))
        {
            var d = db.GetDraftTransaction(row.Id);
            if (d == null) continue;
            if (partnerId > 0 ? d.PartnerId == partnerId : d.PartnerId == 0 && d.PartnerName.Trim() == partnerName) return d;
        }
        return null;
    }

    /// <summary>
    /// Lists "name qty unit" using the absolute quantity, for example "X 2.5kg".
    /// </summary>
    private static string Desc(IEnumerable<OrderLineState> xs)
        => string.Join(", ", xs.Select(x => $"{x.Name} {Math.Abs(x.Qty):#,0.##}{x.Unit}"));

    /// <summary>
    /// Stores each valid signature image by rid and returns how many were stored. Entries are not
    /// checked against the done list here, since that list is reported back to the server in the
    /// payload.
    /// </summary>
    internal static int ApplySigns(AppDb db, JsonElement r)
    {
        if (!r.TryGetProperty("signs", out var arr) || arr.ValueKind != JsonValueKind.Array) return 0;
        const string pngPrefix = "data:image/png;base64,";
        var done = DoneList(db, SignsDoneKey);
        var made = 0;
        foreach (var s in arr.EnumerateArray())
        {
            var rid = Str(s, "rid");
            var at = Str(s, "at");
            var img = Str(s, "img");
            // Requires a 16-character lowercase hex rid, a non-empty "at" and a PNG data URL.
            if (!RidPattern().IsMatch(rid) || at.Length == 0 || !img.StartsWith(pngPrefix, StringComparison.Ordinal)) continue;
            byte[] png;
            try { png = Convert.FromBase64String(img[pngPrefix.Length..]); }
            catch (FormatException) { continue; }
            // Rejects images under 60 bytes or ones whose first two bytes differ from the PNG
            // signature.
            if (png.Length < 60 || png[0] != 0x89 || png[1] != 0x50) continue;
            db.SaveDoorSign(rid, png, Str(s, "name"), Str(s, "when"));
            var key = rid + ":" + at;
            if (!done.Contains(key)) done.Add(key);
            made++;
        }
        // The done list is saved only when at least one signature was stored.
        if (made > 0)
        {
            db.SaveSetting(SignsDoneKey, JsonSerializer.Serialize(done.TakeLast(500).ToList()));
            db.LogActivity("매출", "매장 QR", $"받는 분 서명 {made}장 → 장부에 보관", "");
        }
        return made;
    }

    /// <summary>
    /// Exactly 16 lowercase hex characters.
    /// </summary>
    private static readonly Regex RidPatternRegex = new("^[0-9a-f]{16}$");
    private static Regex RidPattern() => RidPatternRegex;

    /// <summary>
    /// The rid tag must end the memo. Trailing whitespace is allowed.
    /// </summary>
    private static readonly Regex MemoRidPatternRegex = new(@"#([0-9a-f]{16})\s*$");
    private static Regex MemoRidPattern() => MemoRidPatternRegex;

    /// <summary>
    /// A null memo or one with no tag gives "".
    /// </summary>
    internal static string RidOfMemo(string? memo)
    {
        var m = MemoRidPattern().Match(memo ?? "");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>
    /// Maps transaction ids to the rid of a stored signature. Memo tags are checked first, then the
    /// cached views, and a memo tag wins when both name the same transaction.
    /// </summary>
    internal static Dictionary<long, string> SignedTxIds(AppDb db)
    {
        var result = new Dictionary<long, string>();
        var signed = db.GetDoorSignInfos().Select(i => i.Rid).ToHashSet();
        if (signed.Count == 0) return result;
        foreach (var (id, memo) in db.GetTransactionsWithHashMemo())
        {
            var rid = RidOfMemo(memo);
            if (rid.Length > 0 && signed.Contains(rid)) result[id] = rid;
        }
        foreach (var (id, view) in TxViews(db))
            if (signed.Contains(view.Rid)) result.TryAdd(id, view.Rid);
        return result;
    }

    /// <summary>
    /// Only saved sale transactions that did not come from a phone slip qualify, and only while the
    /// link is on and the sign QR setting is "1".
    /// </summary>
    internal static bool SignQrAvailable(AppDb db, TransactionDraft tx)
        => Enabled(db) && db.GetSetting(SignQrKey, "") == "1" && tx.Kind == TransactionKind.Sale && tx.Id > 0 && RidOfMemo(tx.Memo).Length == 0;

    /// <summary>
    /// A missing or unreadable setting gives an empty map.
    /// </summary>
    internal static Dictionary<long, TxView> TxViews(AppDb db)
    {
        try { return JsonSerializer.Deserialize<Dictionary<long, TxView>>(db.GetSetting(TxViewKey, "{}")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>
    /// The memo tag wins, then the cached view.
    /// </summary>
    internal static string RidOfTx(AppDb db, TransactionDraft tx)
    {
        var rid = RidOfMemo(tx.Memo);
        if (rid.Length > 0) return rid;
        return TxViews(db).TryGetValue(tx.Id, out var view) ? view.Rid : "";
    }

    /// <summary>
    /// Builds the slip shown for an existing sale. It counts as card or cash only when receipts
    /// cover a positive total, with card chosen when the first receipt's method is card. For
    /// example, a total of 10,000 with 6,000 received is credit.
    /// </summary>
    internal static object ViewSlip(AppDb db, TransactionDraft tx, string? statementUrl = null)
    {
        var total = tx.Lines.Sum(l => l.Amount);
        var pay = db.GetPaymentsByTransaction(tx.Id).Where(p => p.Kind == "수금").ToList();
        var paid = pay.Sum(p => p.Amount);
        var method = pay.Count > 0 ? CashBook.MethodOf(pay[0].Memo) : "";
        var payment = total > 0 && paid >= total ? (method == "카드" ? "card" : "cash") : "credit";
        var partner = db.GetPartner(tx.PartnerId);
        return new
        {
            no = $"{tx.Date:yyyyMMdd}-P{tx.Id}",
            to = partner?.Name ?? tx.PartnerName,
            at = tx.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            total,
            pay = payment,
            lines = tx.Lines.Take(300).Select(l => new { name = l.ProductName, spec = l.Spec, unit = l.Unit,
                qty = l.Quantity, price = l.UnitPrice, amount = l.Amount }).ToArray(),
            s = StatementToken(statementUrl)
        };
    }

    /// <summary>
    /// Takes the 8–64 character URL-safe token from an https URL of the form host/s/token with an
    /// optional trailing slash. Anything else gives "".
    /// </summary>
    internal static string StatementToken(string? url) => Regex.Match(url ?? "", @"^https://[^/]+/s/([A-Za-z0-9_-]{8,64})/?$") is { Success: true } m
        ? m.Groups[1].Value : "";

    /// <summary>
    /// First 16 hex characters of the SHA-256 of the serialized slip. It detects when a view slip's
    /// content has changed.
    /// </summary>
    private static string Fingerprint(object slip)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(slip)))).Substring(0, 16);

    /// <summary>
    /// Returns a view link for a sale, reusing the cached one while the slip's fingerprint is
    /// unchanged. Otherwise it posts the slip with the previously known rid, or an empty one.
    /// </summary>
    internal static async Task<string?> StatementQrAsync(AppDb db, TransactionDraft tx, string? statementUrl = null)
    {
        if (!SignQrAvailable(db, tx)) return null;
        var slip = ViewSlip(db, tx, statementUrl);
        var fp = Fingerprint(slip);
        var views = TxViews(db);
        if (views.TryGetValue(tx.Id, out var known) && known.Fp == fp && known.View.Length > 0) return known.View;
        var body = new { rid = known?.Rid ?? "", slip };
        using var doc = ViewTransportForTest != null
            ? ViewTransportForTest(body)
            : await PhoneLink.PostAsync(db, "/q/pc/view", body, 15).ConfigureAwait(false);
        var rid = Str(doc.RootElement, "rid");
        var view = Str(doc.RootElement, "view");
        // A reply without a 16-character rid or an https view link returns null and caches
        // nothing.
        if (rid.Length != 16 || !view.StartsWith("https://", StringComparison.Ordinal)) return null;
        // Views are read again before writing, so entries saved meanwhile are kept. Only the 3000
        // highest transaction ids are stored.
        views = TxViews(db);
        views[tx.Id] = new TxView(rid, view, fp);
        db.SaveSetting(TxViewKey, JsonSerializer.Serialize(views.OrderByDescending(x => x.Key).Take(3000).ToDictionary(x => x.Key, x => x.Value)));
        return view;
    }

    /// <summary>
    /// One sync at a time, shared by SyncOnceAsync and the fallback in EnsureReadyAsync. It is not
    /// re-entrant, so code holding it must not call SyncOnceAsync.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Removes every whitespace character, including inner spaces.
    /// </summary>
    internal static string NoSpace(string s) => new(s.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// Key is "P&lt;product id&gt;" or "N&lt;name&gt;", and it is what Delta pairs revisions by.
    /// </summary>
    internal sealed record OrderLineState(string Key, long ProductId, string Name, string Unit, decimal Qty);

    /// <summary>
    /// Deliver is a "yyyy-MM-dd" string. Lines are the lines last applied, and DraftId is 0 when no
    /// draft remains.
    /// </summary>
    internal sealed record OrderState(int Rev, long DraftId, long PartnerId, string Partner, string Deliver, List<OrderLineState> Lines);

    /// <summary>
    /// Fp is the ViewSlip fingerprint the cached view link was made for.
    /// </summary>
    internal sealed record TxView(string Rid, string View, string Fp);
}
