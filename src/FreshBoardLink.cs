/*
 * Links the desktop ledger to a tablet warehouse board through a server. It sets up or pairs the
 * link, uploads the partner and item lists and a price table, reads and writes warehouse stock,
 * and pulls tablet events that it turns into sale slips. A periodic tick calls SyncOnceAsync,
 * which pulls event pages by a saved cursor, stores each event and queues slip-type events by
 * partner and day; ApplyPending then rebuilds those slips, and a price upload runs if one is due.
 * RebuildCore gathers a day's events under one slip key per ledger partner, totals and prices
 * them, and creates or updates one transaction, or leaves a status note when it cannot. State is
 * kept in AppDb settings and fresh tables, and the one-permit Gate serializes syncing, price
 * uploads and rebuilds.
 */
namespace JalvaTec;

/// <summary>
/// Has only static members, so all state is in AppDb or in the shared Gate and Changed event.
/// </summary>
internal static class FreshBoardLink
{
    public const string PageKey = "fresh_board";
    /// <summary>
    /// Setting keys. Flags are stored as "1" or "0", and the cursor and price time are stored as
    /// invariant integer text.
    /// </summary>
    public const string OnSetting = "fresh.on";
    public const string CursorSetting = "fresh.cursor";
    public const string LinkSetting = "fresh.link";
    public const string PinSetting = "fresh.pin";
    public const string AutoSlipSetting = "fresh.auto_slip";
    /// <summary>
    /// Holds the raw JSON object of the last master the server returned; Master() parses it back.
    /// </summary>
    public const string MasterSetting = "fresh.master";
    /// <summary>
    /// The master revision is sent back as rev when replacing the master or saving warehouses.
    /// </summary>
    public const string MasterRevSetting = "fresh.mrev";
    /// <summary>
    /// The hash and Unix-second time of the last price check let UploadPricesCoreAsync skip uploads
    /// that are unchanged or too recent.
    /// </summary>
    public const string PriceHashSetting = "fresh.price_hash";
    public const string PriceAtSetting = "fresh.price_at";
    /// <summary>
    /// Comma-separated ledger ids from the last master upload, in the format that Ids() reads.
    /// </summary>
    public const string UploadedPartnersSetting = "fresh.up_partners";
    public const string UploadedItemsSetting = "fresh.up_items";

    // 명단과 가격표는 건수 제한이 있습니다.
    internal const int MaxItems = 60;
    /// <summary>
    /// Items over MaxItems make the upload throw, but partners over MaxPartners are silently cut by
    /// Take.
    /// </summary>
    internal const int MaxPartners = 300;

    // 전표 묶음에 들어가는 전표 종류입니다.
    private static readonly string[] SlipKinds = { "take", "deliver", "ret" };

    /// <summary>
    /// Raised after a sync that stored events or applied slips. Because the awaits use
    /// ConfigureAwait(false), handlers may run off the UI thread.
    /// </summary>
    public static event Action? Changed;

    // 서버 호출을 대신합니다. 테스트에서 서버 없이 흐름만 돌려 볼 때 씁니다.
    internal static Func<string, object, System.Text.Json.JsonDocument>? TransportForTest;

    /// <summary>지금 태블릿 창고판을 쓰는 중인지입니다.</summary>
    public static bool Enabled(AppDb db) => db.GetSetting(OnSetting, "") == "1";

    /// <summary>전표를 저절로 넣을지입니다(기본 넣음).</summary>
    public static bool AutoSlip(AppDb db) => db.GetSetting(AutoSlipSetting, "") != "0";

    // ---------- 공통 ----------

    private static async Task<System.Text.Json.JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        // A test transport skips the license check as well as the network.
        if (TransportForTest is not null) return TransportForTest(path, payload);
        // 라이선스를 등록하지 않은 PC는 서버가 받지 않으므로, 원인을 알 수 있는 말로 알립니다.
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
        {
            throw new InvalidOperationException("태블릿 창고판은 라이선스를 등록한 PC에서 켤 수 있습니다.");
        }
        // Errors are not caught here. SyncOnceCoreAsync catches this InvalidOperationException
        // along with network and JSON errors, so a PC without a license just ends the tick
        // quietly.
        return await PhoneLink.PostAsync(db, path, payload, 30).ConfigureAwait(false);
    }

    // 서버가 돌려준 명단과 명단 판번호를 저장해 둡니다.
    private static void SaveMaster(AppDb db, System.Text.Json.JsonElement r)
    {
        // Only an object-valued master replaces the stored copy. A response without one, or with
        // the wrong type, keeps the previous copy.
        if (r.TryGetProperty("master", out var m) && m.ValueKind == System.Text.Json.JsonValueKind.Object)
            db.SaveSetting(MasterSetting, m.GetRawText());
        if (r.TryGetProperty("master_rev", out var mr) && mr.ValueKind == System.Text.Json.JsonValueKind.String)
            db.SaveSetting(MasterRevSetting, mr.GetString() ?? "");
    }

    /// <summary>
    /// Gives "" for a missing field, a null, or a non-string value such as a JSON number, so
    /// callers check Length instead of null.
    /// </summary>
    private static string Str(System.Text.Json.JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? (v.GetString() ?? "") : "";

    /// <summary>
    /// A missing or non-number field gives 0m.
    /// </summary>
    private static decimal Dec(System.Text.Json.JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.Number ? v.GetDecimal() : 0m;

    // ---------- 연결 ----------

    /// <summary>링크와 PIN을 새로 만들어 설정에 저장합니다(예전 링크는 못 씁니다).</summary>
    public static async Task<(string Link, string Pin)> SetupAsync(AppDb db)
    {
        // The response document is disposed when the method ends; only link and pin are read from
        // it.
        using var j = await PostAsync(db, "/t/pc/setup", new { }).ConfigureAwait(false);
        var link = Str(j.RootElement, "link");
        var pin = Str(j.RootElement, "pin");
        // Throws before saving anything, so an empty reply never overwrites a working link or PIN.
        if (link.Length == 0 || pin.Length == 0) throw new InvalidOperationException("서버가 링크를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");
        db.SaveSetting(LinkSetting, link);
        db.SaveSetting(PinSetting, pin);
        // The board is switched on only after a link and PIN are stored.
        db.SaveSetting(OnSetting, "1");
        db.LogActivity("매출", "태블릿 창고판", "태블릿 링크를 만들었습니다(예전 링크는 못 씀).");
        return (link, pin);
    }

    /// <summary>태블릿 화면에 나온 글자로 다른 PC의 태블릿에 연결합니다(글자를 다시 만들지 않음).</summary>
    public static async Task PairAsync(AppDb db, string code)
    {
        // Uppercases the code and keeps only ASCII letters and digits, so "ab-12 cd" becomes
        // "AB12CD". A null code becomes empty and fails the length check.
        var c = new string((code ?? "").ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        if (c.Length != 6) throw new InvalidOperationException("태블릿 화면에 나온 글자 6개를 넣어 주세요.");
        using var j = await PostAsync(db, "/t/pc/pair", new { code = c }).ConfigureAwait(false);
        var link = Str(j.RootElement, "link");
        var pin = Str(j.RootElement, "pin");
        // Unlike SetupAsync, a reply without a link or PIN is not an error. The saved ones stay,
        // and the board is still switched on.
        if (link.Length > 0 && pin.Length > 0)
        {
            db.SaveSetting(LinkSetting, link);
            db.SaveSetting(PinSetting, pin);
        }
        db.SaveSetting(OnSetting, "1");
        db.LogActivity("매출", "태블릿 창고판", "태블릿을 연결했습니다(연결 글자).");
    }

    /// <summary>태블릿을 끕니다(저장한 링크·PIN도 지움).</summary>
    public static async Task OffAsync(AppDb db)
    {
        // The server is told first. If the call throws, the local settings are left as they were.
        using var j = await PostAsync(db, "/t/pc/off", new { }).ConfigureAwait(false);
        db.SaveSetting(OnSetting, "0");
        db.SaveSetting(LinkSetting, "");
        db.SaveSetting(PinSetting, "");
        db.LogActivity("매출", "태블릿 창고판", "태블릿을 껐습니다.");
    }

    // ---------- 명단·가격 올리기 ----------

    // 태블릿에 올리는 거래처 번호(c+번호)·품목 번호(i+번호)입니다.
    internal static string PartnerKey(long id) => "c" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// For example, product 42 becomes "i42"; OnBoard and ResolveItem strip the prefix again.
    /// </summary>
    internal static string ItemKey(long id) => "i" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>거래처·품목 명단을 올립니다.</summary>
    public static async Task UploadMasterAsync(AppDb db, IReadOnlyList<Partner> partners, IReadOnlyList<Product> products, bool replace = false)
    {
        // Checked before any request, so an oversized list sends nothing.
        if (products.Count > MaxItems) throw new InvalidOperationException($"품목은 {MaxItems}개까지 올릴 수 있습니다(지금 {products.Count}개).");
        // rev is filled only when replace is true; otherwise it is an empty string.
        var payload = new
        {
            replace,
            rev = replace ? db.GetSetting(MasterRevSetting, "") : "",
            partners = partners.Take(MaxPartners).Select(p => new { pid = PartnerKey(p.Id), name = Short(p.Name, 30) }).ToArray(),
            items = products.Select(p => new { k = ItemKey(p.Id), name = Short(ItemName(p), 30), unit = Short(p.Unit, 8) }).ToArray(),
        };
        using var r = await PostAsync(db, "/t/pc/master", payload).ConfigureAwait(false);
        // The stored master is what Master, OnBoard and PriceTable read later, so it must be saved
        // before prices are built from it.
        SaveMaster(db, r.RootElement);
        // Ids are joined as text such as "3,7,12".
        db.SaveSetting(UploadedPartnersSetting, string.Join(",", partners.Select(p => p.Id)));
        db.SaveSetting(UploadedItemsSetting, string.Join(",", products.Select(p => p.Id)));
    }

    /// <summary>
    /// Stock is 0 when the server sends no usable number.
    /// </summary>
    internal sealed record Warehouse(string Wid, string Name, double Stock);

    /// <summary>태블릿 창고판에 들어갈 창고 목록·고르기·재고예요. save를 넘기면 고른 칸을 같이 보냅니다.</summary>
    public static async Task<List<Warehouse>> WarehousesAsync(AppDb db, IReadOnlyList<(string Wid, string Name)>? save = null)
    {
        // Without save this only reads. With save, warehouse names are trimmed and cut to 20
        // characters, and the current master rev goes along.
        var payload = save is null
            ? (object)new { }
            : new
            {
                save = true,
                rev = db.GetSetting(MasterRevSetting, ""),
                warehouses = save.Select(w => new { wid = w.Wid, name = Short(w.Name, 20) }).ToArray(),
            };
        using var r = await PostAsync(db, "/t/pc/warehouses", payload).ConfigureAwait(false);
        var j = r.RootElement;
        SaveMaster(db, j);
        var list = new List<Warehouse>();
        if (j.TryGetProperty("warehouses", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            // Warehouses with a missing wid or name still get added, with empty strings.
            foreach (var w in a.EnumerateArray())
                list.Add(new Warehouse(Str(w, "wid"), Str(w, "name"),
                    w.TryGetProperty("stock", out var s) && s.TryGetDouble(out var v) ? v : 0));
        }
        // The log lists the names the server returned, not the names that were sent.
        if (save is not null)
            db.LogActivity("매출", "태블릿 창고판", "창고를 정했습니다: " + string.Join(", ", list.Select(w => w.Name)));
        return list;
    }

    /// <summary>재고(칸·품목·창고 목록)예요. counts를 넘기면 PC에서 고친 칸을 서버에 씁니다(opened는 열었을 때의 재고).</summary>
    internal sealed record StockSheet(List<(string K, string Name, string Unit)> Items,
        List<(string Wid, string Name)> Warehouses, Dictionary<(string Wid, string K), double> Stock);

    /// <summary>
    /// Counts are grouped by warehouse. Each line carries the new qty and "was", the stock in
    /// opened for that cell, or 0 when opened is null or lacks the cell. For example, with opened
    /// (w1,i5)=3 and counts (w1,i5)=5, the line sent is k i5, qty 5, was 3.
    /// </summary>
    public static async Task<StockSheet> StockAsync(AppDb db, IReadOnlyDictionary<(string Wid, string K), double>? counts = null, StockSheet? opened = null)
    {
        var payload = counts is null
            ? (object)new { }
            : new
            {
                save = true,
                counts = counts.GroupBy(c => c.Key.Wid).Select(g => new
                {
                    wid = g.Key,
                    lines = g.Select(c => new { k = c.Key.K, qty = c.Value, was = opened is not null && opened.Stock.TryGetValue(c.Key, out var old) ? old : 0.0 }).ToArray(),
                }).ToArray(),
            };
        using var j = await PostAsync(db, "/t/pc/stock", payload).ConfigureAwait(false);
        var r = j.RootElement;
        // Missing or non-array items and warehouses become empty lists, not errors.
        var items = r.TryGetProperty("items", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.Array
            ? a.EnumerateArray().Select(i => (K: Str(i, "k"), Name: Str(i, "name"), Unit: Str(i, "unit"))).ToList()
            : new List<(string K, string Name, string Unit)>();
        var wids = r.TryGetProperty("warehouses", out var w) && w.ValueKind == System.Text.Json.JsonValueKind.Array
            ? w.EnumerateArray().Select(x => (Wid: Str(x, "wid"), Name: Str(x, "name"))).ToList()
            : new List<(string Wid, string Name)>();
        var map = new Dictionary<(string Wid, string K), double>();
        // Stock is nested as warehouse, then item key, then quantity. {"w1":{"i5":3}} gives
        // map[("w1","i5")]=3, and entries that are not numbers are skipped.
        if (r.TryGetProperty("stock", out var s) && s.ValueKind == System.Text.Json.JsonValueKind.Object)
            foreach (var wp in s.EnumerateObject())
                if (wp.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
                    foreach (var q in wp.Value.EnumerateObject())
                        if (q.Value.TryGetDouble(out var v)) map[(wp.Name, q.Name)] = v;
        // Logged only for a non-empty save, not for a plain read.
        if (counts is not null && counts.Count > 0) db.LogActivity("매출", "태블릿 창고판", "PC에서 재고를 한번에 넣었습니다(" + counts.Count + "칸, 재고조사).");
        return new StockSheet(items, wids, map);
    }

    /// <summary>가격표를 올립니다(장부가 정한 거래처·품목별 단가).</summary>
    public static async Task<bool> UploadPricesAsync(AppDb db, bool force = true)
    {
        // Shares Gate with sync and rebuilds, so a forced upload cannot interleave with a running
        // tick.
        await Gate.WaitAsync().ConfigureAwait(false);
        try { return await UploadPricesCoreAsync(db, force).ConfigureAwait(false); }
        finally { Gate.Release(); }
    }

    private static async Task<bool> UploadPricesCoreAsync(AppDb db, bool force)
    {
        // When the board is off, returns false without touching any settings.
        if (!Enabled(db)) return false;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Without force, a check less than 600 seconds after the last one is skipped. A missing or
        // unreadable time counts as due.
        if (!force && long.TryParse(db.GetSetting(PriceAtSetting, ""), out var at) && now - at < 600) return false;
        var (prices, hash) = PriceTable(db);
        // The time is saved before the hash check and the post. A failed post therefore also waits
        // out the 600 seconds before the next non-forced try.
        db.SaveSetting(PriceAtSetting, now.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Without force, an unchanged table is not sent; force skips both this check and the time
        // check.
        if (!force && hash == db.GetSetting(PriceHashSetting, "")) return false;
        // Only success matters, so the response is disposed at once. The hash is stored only after
        // the post returns, so a failed post is retried when next due.
        using (await PostAsync(db, "/t/pc/prices", prices).ConfigureAwait(false)) { }
        db.SaveSetting(PriceHashSetting, hash);
        return true;
    }

    /// <summary>
    /// Builds the price payload and a 16-hex-character hash of it. UploadPricesCoreAsync compares
    /// that hash with the last one sent.
    /// </summary>
    internal static (object Payload, string Hash) PriceTable(AppDb db)
    {
        // Uses the product ids from the uploaded master, dropping products that no longer exist or
        // are inactive.
        var products = OnBoard(db).Products.Select(id => db.GetProduct(id)).Where(p => p is not null && p!.IsActive)
            .Select(p => p!).ToList();
        // Store partners are loaded once and passed to every ResolvePartner call below.
        var partners = db.GetPartners(PartnerKind.Store).ToList();

        // 태블릿에 올린 거래처마다 장부의 자동 단가를 모읍니다.
        var map = new SortedDictionary<string, SortedDictionary<string, decimal>>(StringComparer.Ordinal);
        // The map is keyed by tablet pid, and the ordinal sorted dictionaries fix the key order so
        // equal data always serializes to the same text and hash.
        foreach (var (pid, pname) in Master(db).Partners)
        {
            var p = ResolvePartner(db, pid, pname, partners);
            // A tablet partner that maps to no ledger partner is left out of the table.
            if (p is null) continue;
            var sub = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
            foreach (var prod in products)
            {
                var v = TransactionEditForm.AutoPrice(db, TransactionKind.Sale, p.Id, prod, null, false);
                // Only positive prices are kept, so an item priced at 0 is absent from that
                // partner's entry.
                if (v > 0) sub[ItemKey(prod.Id)] = v;
            }
            // A resolved partner with no priced items still gets an empty entry.
            map[pid] = sub;
        }
        var lastOnly = new SortedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var prod in products)
        {
            // Partner id 0 gives the base price per item. It is sent as the fallback table.
            var v = TransactionEditForm.AutoPrice(db, TransactionKind.Sale, 0, prod, null, false);
            if (v > 0) lastOnly[ItemKey(prod.Id)] = v;
        }
        // The seller details come from the company settings, trimmed.
        var tenant = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = db.GetSetting("company.name", "").Trim(), ["bizno"] = db.GetSetting("company.business_number", "").Trim(),
            ["owner"] = db.GetSetting("company.representative", "").Trim(), ["tel"] = db.GetSetting("company.phone", "").Trim(),
            ["addr"] = db.GetSetting("company.address", "").Trim(),
        };
        // @base is needed because base is a C# keyword; the property is serialized as "base".
        var payload = new { prices = map, @base = lastOnly, seller = tenant };
        // The hash is the first 16 hex characters (8 bytes) of the SHA-256 of the serialized
        // payload. Any change to a price, a partner entry or the seller fields changes it.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(payload)))).Substring(0, 16);
        return (payload, hash);
    }

    // 태블릿에 올리는 품명에는 규격을 붙입니다(품명에 이미 들어 있으면 그대로).
    internal static string ItemName(Product p)
        => p.Spec.Length > 0 && !p.Name.Contains(p.Spec, StringComparison.Ordinal) ? p.Name + " " + p.Spec : p.Name;

    /// <summary>
    /// Trims, then cuts to n characters. With n 3, "  Apples " gives "App".
    /// </summary>
    private static string Short(string s, int n) => s.Trim().Length > n ? s.Trim()[..n] : s.Trim();

    /// <summary>
    /// Turns the stored master's tablet keys back into ledger ids, in the order the master lists
    /// them.
    /// </summary>
    internal static (List<long> Partners, List<long> Products) OnBoard(AppDb db)
    {
        var (parts, items) = Master(db);
        // Keeps only keys made of the head letter followed by ASCII digits. "c15" gives 15, while
        // "c", "cx1", "c0" and numbers too long for long are dropped.
        List<long> Keyed(IEnumerable<string> keys, char head) => keys.Where(k => k.Length > 1 && k[0] == head && k[1..].All(char.IsAsciiDigit))
            .Select(k => long.TryParse(k.AsSpan(1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0L)
            .Where(v => v > 0).ToList();
        // 태블릿에 올린 바로 그 목록이에요.
        return (Keyed(parts.Select(p => p.Pid), 'c'), Keyed(items.Select(i => i.K), 'i'));
    }

    /// <summary>
    /// Entries that are empty, not numbers, or not positive are dropped, so "3,,x,-2,7" gives [3,
    /// 7].
    /// </summary>
    internal static List<long> Ids(string csv)
        => csv.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out var v) ? v : 0L).Where(v => v > 0).ToList();

    /// <summary>
    /// Returns the partner (pid, name) and item (k, name) lists from the stored master, or empty
    /// lists when none is stored.
    /// </summary>
    internal static (List<(string Pid, string Name)> Partners, List<(string K, string Name)> Items) Master(AppDb db)
    {
        var parts = new List<(string, string)>();
        var items = new List<(string, string)>();
        try
        {
            // An empty setting is parsed as "{}". Malformed JSON is caught below, and the method
            // then returns empty lists.
            using var j = System.Text.Json.JsonDocument.Parse(db.GetSetting(MasterSetting, "") is { Length: > 0 } raw ? raw : "{}");
            if (j.RootElement.TryGetProperty("partners", out var ps) && ps.ValueKind == System.Text.Json.JsonValueKind.Array)
                parts.AddRange(ps.EnumerateArray().Select(p => (Str(p, "pid"), Str(p, "name"))));
            if (j.RootElement.TryGetProperty("items", out var its) && its.ValueKind == System.Text.Json.JsonValueKind.Array)
                items.AddRange(its.EnumerateArray().Select(i => (Str(i, "k"), Str(i, "name"))));
        }
        catch (System.Text.Json.JsonException) { }
        return (parts, items);
    }

    /// <summary>
    /// Drops the (주) and ㈜ marks and all whitespace before comparing, so "㈜ Green Farm" and "Green
    /// Farm" both become "GreenFarm".
    /// </summary>
    private static string NameKey(string s)
        => new(s.Replace("(주)", "").Replace("㈜", "").Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>태블릿 거래처 번호를 장부 거래처로 찾아요(번호 → 기억한 붙임 → 이름, 아니면 null).</summary>
    internal static Partner? ResolvePartner(AppDb db, string pid, string name, IReadOnlyList<Partner>? stores = null)
    {
        // The first step takes a key of the form "c" plus a number as a ledger partner id, used
        // when that partner exists.
        if (pid.Length > 1 && pid[0] == 'c' && long.TryParse(pid[1..], out var id) && db.GetPartner(id) is { } byId) return byId;
        // The second step uses a remembered pairing from an earlier name match.
        if (db.GetFreshMap("p").TryGetValue(pid, out var mapped) && db.GetPartner(mapped) is { } m) return m;
        var key = NameKey(name);
        // An empty name never matches, so a nameless event cannot be paired by name.
        if (key.Length == 0) return null;
        // Only active partners whose normalized name equals the key count as matches.
        var hits = (stores ?? db.GetPartners(PartnerKind.Store)).Where(p => p.IsActive && NameKey(p.Name) == key).ToList();
        // A single match is remembered, so later lookups for this pid stop at the second step. No
        // match, or two or more, returns null.
        if (hits.Count == 1) { db.SaveFreshMap("p", pid, hits[0].Id); return hits[0]; }
        return null;   // 없거나 둘이면 맞추지 않아요 — 틀린 거래처로 붙이지 않음
    }

    /// <summary>태블릿 품목 번호를 장부 품목으로 찾아요.</summary>
    internal static Product? ResolveItem(AppDb db, string k, string name, IReadOnlyList<Product>? products = null)
    {
        // Same three steps as ResolvePartner, for items, with the "k" pairing table.
        if (k.Length > 1 && k[0] == 'i' && long.TryParse(k[1..], out var id) && db.GetProduct(id) is { } byId) return byId;
        if (db.GetFreshMap("k").TryGetValue(k, out var mapped) && db.GetProduct(mapped) is { } m) return m;
        var key = NameKey(name);
        if (key.Length == 0) return null;
        // Matches the bare name or the name with its spec. A tablet name "Apple 5kg" matches a
        // product named "Apple" with spec "5kg".
        var hits = (products ?? db.GetProducts("")).Where(p => p.IsActive && (NameKey(p.Name) == key || NameKey(ItemName(p)) == key)).ToList();
        if (hits.Count == 1) { db.SaveFreshMap("k", k, hits[0].Id); return hits[0]; }
        return null;
    }

    // 서비스 틱마다 불립니다. 한 번에 10쪽까지 받습니다.
    public static async Task<int> SyncOnceAsync(AppDb db)
    {
        // Gate keeps ticks, price uploads and rebuilds from running at the same time.
        await Gate.WaitAsync().ConfigureAwait(false);
        try { return await SyncOnceCoreAsync(db).ConfigureAwait(false); }
        finally { Gate.Release(); }
    }

    private static async Task<int> SyncOnceCoreAsync(AppDb db)
    {
        // Does nothing while the board is off, including the price check further down.
        if (!Enabled(db)) return 0;
        var got = 0;
        try
        {
            // At most 10 pages per tick; whatever is left is pulled on later ticks.
            for (var page = 0; page < 10; page++)
            {
                // The cursor is read again on every page because each page saves the new one
                // below.
                var cur = long.TryParse(db.GetSetting(CursorSetting, ""), out var c) ? c : 0L;
                using var j = await PostAsync(db, "/t/pc/pull", new { cursor = cur }).ConfigureAwait(false);
                var r = j.RootElement;
                var raw = 0;
                // Every page may carry a newer master, and it is saved before that page's events
                // are handled.
                SaveMaster(db, r);
                if (r.TryGetProperty("events", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    foreach (var e in arr.EnumerateArray())
                    {
                        // raw counts every element, even ones Parse rejects, so the page-size test
                        // below follows the server's count.
                        raw++;
                        var ev = Parse(e);
                        // Rejected events are neither stored nor counted in got.
                        if (ev is null) continue;
                        db.SaveFreshEvent(ev);
                        got++;
                        // 출고/배달/반품을 전표 대기 줄에 둡니다. 이동은 재고만 바꾸고 전표에 들지 않습니다.
                        if (SlipKinds.Contains(ev.Kind) && ev.Pid.Length > 0) db.AddFreshPending(ev.Pid, ev.Day);
                    }
                }
                // The cursor is saved only after the page's events are stored. If an error ends
                // the tick before this line, the same page is pulled again next tick.
                if (r.TryGetProperty("cursor", out var cj) && cj.ValueKind == System.Text.Json.JsonValueKind.Number)
                    db.SaveSetting(CursorSetting, cj.GetInt64().ToString(System.Globalization.CultureInfo.InvariantCulture));
                // A page with fewer than 500 elements is treated as the last one. A page of 500
                // leads to another pull, while a page of 120 stops the loop.
                if (raw < 500) break;
            }
            // Runs even when no new events arrived, so queued days that were blocked before get
            // retried.
            var applied = ApplyPending(db);
            if (got > 0 || applied > 0) Changed?.Invoke();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // 통신이 실패해도 받은 몫은 알리고 이 틱만 건너뜁니다. 커서는 그대로라 다음 틱에 이어서 받습니다.
            if (got > 0) Changed?.Invoke();
        }
        // 가격표도 같은 틱에서 봅니다(10분에 한 번, 바뀌었을 때만 올림).
        try { await UploadPricesCoreAsync(db, force: false).ConfigureAwait(false); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
        // Returns how many events were stored, not how many slips were applied.
        return got;
    }

    // ---------- 전표 묶음 ----------

    // 자동 전표를 끈 경우, 아직 전표가 없는 거래처·날짜는 '전표 대기'로만 둡니다.
    private static int ApplyPending(AppDb db)
    {
        // Works through every queued tablet-pid and day pair; auto-slip is read once for the whole
        // pass.
        var done = 0; var auto = AutoSlip(db);
        var stores = db.GetPartners(PartnerKind.Store).ToList();
        foreach (var (pid, day) in db.GetFreshPending())
        {
            // The partner name for matching is taken from the last event that tablet pid had on
            // that day.
            var key = SlipKey(db, pid, NameOf(db, pid, day), stores);
            var row = db.GetFreshSlip(key, day);
            // With auto-slip off, a day with no transaction for this key or its leftover
            // tablet-key rows is only marked as waiting and taken off the queue. A day that
            // already has a transaction is still rebuilt.
            if (!auto && (row is null || row.TxId <= 0) && !RawSlips(db, key, day).Any(s => s.TxId > 0))
            {
                db.SaveFreshSlip(new FreshSlip(key, day, 0, "", "전표 대기", ""));
                db.RemoveFreshPending(pid, day);
                continue;
            }
            var r = RebuildCore(db, key, day, force: false);
            // Only closed-ledger and SQLite errors come back as Blocked; those entries stay queued
            // for the next tick. Every other outcome, including a needs-check note, removes the
            // entry.
            if (!r.Blocked) { db.RemoveFreshPending(pid, day); done++; }
        }
        return done;
    }

    /// <summary>
    /// Gives "" when that pid has no event on that day.
    /// </summary>
    private static string NameOf(AppDb db, string pid, DateTime day)
        => db.GetFreshEvents(day, day, pid).LastOrDefault()?.Partner ?? "";

    // 장부 거래처를 찾으면 거래처 칸으로, 못 찾으면 태블릿 번호로 둡니다.
    internal static string SlipKey(AppDb db, string pid, string name, IReadOnlyList<Partner>? stores = null)
    {
        var p = ResolvePartner(db, pid, name, stores);
        // Partner 12 gives the key "P12". An unresolved tablet pid such as "c99" is used as the
        // key itself.
        return p is not null ? PartnerSlipKey(p.Id) : pid;
    }

    internal static string PartnerSlipKey(long partnerId) => "P" + partnerId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads "P12" as 12. Any other form, including tablet keys such as "c12" with a lowercase c,
    /// gives 0.
    /// </summary>
    private static long SlipPartnerId(string key)
        => key.Length > 1 && key[0] == 'P' && long.TryParse(key[1..], out var v) ? v : 0;

    // 같은 거래처+날짜인데 태블릿 번호로 남아 있는 전표 줄들입니다.
    private static List<FreshSlip> RawSlips(AppDb db, string key, DateTime day)
    {
        // For a partner key, returns the day's rows that are still keyed by a tablet pid resolving
        // to this partner. For a tablet key, returns an empty list.
        var stores = db.GetPartners(PartnerKind.Store).ToList();
        if (SlipPartnerId(key) == 0) return new List<FreshSlip>();
        return db.GetFreshSlips(day, day)
            .Where(s => s.Pid != key && SlipPartnerId(s.Pid) == 0 && SlipKey(db, s.Pid, NameOf(db, s.Pid, day), stores) == key).ToList();
    }

    /// <summary>
    /// Builds one FreshEvent from a pulled JSON event. Returns null when id is empty or day is not
    /// in yyyy-MM-dd form.
    /// </summary>
    internal static FreshEvent? Parse(System.Text.Json.JsonElement e)
    {
        var id = Str(e, "id");
        if (id.Length == 0 || !DateTime.TryParseExact(Str(e, "day"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)) return null;
        // The lines are kept as raw JSON text for Totals, and anything other than an array is
        // stored as "[]".
        var linesJson = e.TryGetProperty("lines", out var lj) && lj.ValueKind == System.Text.Json.JsonValueKind.Array ? lj.GetRawText() : "[]";
        // at is read as seconds, possibly with a fraction, and converted to milliseconds in local
        // time, so 1.5 becomes 1500 ms. A missing at gives time zero of the Unix clock.
        var at = DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(e, "at") * 1000)).LocalDateTime;
        // Only JSON true counts as cancelled; a string "true" does not.
        var cancelled = e.TryGetProperty("cancelled", out var cv) && cv.ValueKind == System.Text.Json.JsonValueKind.True;
        // seq goes through decimal and a cast to long, which drops any fraction.
        return new FreshEvent(id, (long)Dec(e, "seq"), day, Str(e, "kind"), Str(e, "pid"), Str(e, "partner"),
            Str(e, "ret_mode"), linesJson, cancelled, at, WarnText(e));
    }

    /// <summary>
    /// Turns the event's warn entries into one display line. An acknowledged event, or one without
    /// a warn array, gives "".
    /// </summary>
    internal static string WarnText(System.Text.Json.JsonElement e)
    {
        if (e.TryGetProperty("ack", out var a) && a.ValueKind == System.Text.Json.JsonValueKind.True) return "";
        if (!e.TryGetProperty("warn", out var w) || w.ValueKind != System.Text.Json.JsonValueKind.Array) return "";
        var texts = new List<string>();
        foreach (var it in w.EnumerateArray())
        {
            // Item names are joined with commas, and entries that are not strings become empty.
            var items = it.TryGetProperty("items", out var iv) && iv.ValueKind == System.Text.Json.JsonValueKind.Array
                ? string.Join(", ", iv.EnumerateArray().Select(v => v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : ""))
                : "";
            // A numeric at becomes a local "HH:mm " prefix that only the duplicate warning shows.
            var time = it.TryGetProperty("at", out var av) && av.TryGetDouble(out var d)
                ? DateTimeOffset.FromUnixTimeMilliseconds((long)(d * 1000)).LocalDateTime.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " " : "";
            // An unknown warning type maps to "" and is dropped by the filter below.
            texts.Add(Str(it, "type") switch
            {
                "dup" => $"2중 입력 의심({time}{Str(it, "who")} 먼저: {items})",
                "short" => "재고보다 많이 가져감(" + items + ")",
                "big" => "평소보다 많음(" + items + ")",
                _ => "",
            });
        }
        return string.Join(" · ", texts.Where(t => t.Length > 0));
    }

    /// <summary>
    /// Sums quantities per item key over non-cancelled take, deliver and ret events. Returns go to
    /// Import and the other kinds to Export, so take 5 plus ret 2 of "i7" gives Export 5 and Import
    /// 2. The name and unit are those first seen for the key.
    /// </summary>
    internal static List<(string K, string Name, string Unit, decimal Export, decimal Import)> Totals(IEnumerable<FreshEvent> events)
    {
        var agg = new Dictionary<string, (string Name, string Unit, decimal E, decimal I)>(StringComparer.Ordinal);
        foreach (var e in events.Where(e => !e.Cancelled && SlipKinds.Contains(e.Kind)))
        {
            // Expects LinesJson to be an array, which Parse ensures by storing "[]" when it is
            // not.
            using var j = System.Text.Json.JsonDocument.Parse(e.LinesJson);
            foreach (var it in j.RootElement.EnumerateArray())
            {
                var k = Str(it, "k");
                var cur = agg.TryGetValue(k, out var v) ? v : (Name: Str(it, "name"), Unit: Str(it, "unit"), E: 0m, I: 0m);
                var q = Dec(it, "qty");
                cur = e.Kind == "ret" ? (cur.Name, cur.Unit, cur.E, cur.I + q) : (cur.Name, cur.Unit, cur.E + q, cur.I);
                agg[k] = cur;
            }
        }
        // The list follows the dictionary's order, not any sorted order.
        return agg.Select(kv => (kv.Key, kv.Value.Name, kv.Value.Unit, kv.Value.E, kv.Value.I)).ToList();
    }

    // 예전 방식의 줄 해시입니다(품목·수량·단가).
    internal static string LinesHash(IEnumerable<TransactionLine> lines)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join("|", lines.Select(l => FormattableString.Invariant($"{l.ProductId}:{l.Quantity:0.####}:{l.UnitPrice:0.####}")))))).Substring(0, 16);

    // 전표 날짜·거래처·비고와 줄(품목·수량·단가·금액·비고)을 덮는 해시입니다.
    internal static string SlipHash(TransactionDraft tx)
        => "2:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            FormattableString.Invariant($"{tx.Date:yyyy-MM-dd}|{tx.PartnerId}|{tx.Memo}|") + string.Join("|",
                tx.Lines.Select(l => FormattableString.Invariant($"{l.ProductId}:{l.Quantity:0.####}:{l.UnitPrice:0.####}:{l.Amount:0.##}:{l.Memo}")))))).Substring(0, 16);

    /// <summary>
    /// An empty hash counts as unchanged, so such a slip may be overwritten. A hash with the "2:"
    /// prefix is checked with SlipHash, and any other hash with LinesHash.
    /// </summary>
    private static bool SameAsSaved(TransactionDraft tx, string hash)
        => hash.Length == 0 || (hash.StartsWith("2:", StringComparison.Ordinal) ? SlipHash(tx) == hash : LinesHash(tx.Lines) == hash);

    /// <summary>거래처·날짜의 기록으로 전표를 맞춥니다.</summary>
    internal static FreshSlip Rebuild(AppDb db, string key, DateTime day, bool force = false)
    {
        // Takes Gate synchronously and returns only the slip, dropping the Blocked flag.
        Gate.Wait();
        try { return RebuildCore(db, key, day, force).Slip; }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Returns the saved slip row and whether the failure is one worth retrying. Every path saves
    /// the row before returning.
    /// </summary>
    private static (FreshSlip Slip, bool Blocked) RebuildCore(AppDb db, string key, DateTime day, bool force)
    {
        // 같은 거래처의 기록은 같은 전표 칸으로 묶습니다 — 같은 거래처·날짜에 전표 두 장이 생기지 않게.
        var stores = db.GetPartners(PartnerKind.Store).ToList();
        // 태블릿 번호로 된 칸은 장부 거래처를 찾으면 거래처 칸으로 옮겨 맞춥니다.
        var pid = SlipPartnerId(key);
        // A tablet-pid key is moved to its partner key once a ledger partner is found.
        if (pid == 0)
        {
            var evs0 = db.GetFreshEvents(day, day, key);
            var legacyName = evs0.LastOrDefault()?.Partner ?? "";
            var mapped = ResolvePartner(db, key, legacyName, stores);
            // Recurses once with a "P" key, whose id is non-zero, so it cannot loop.
            if (mapped is not null) return RebuildCore(db, PartnerSlipKey(mapped.Id), day, force);
            var legacy = db.GetFreshSlip(key, day) ?? new FreshSlip(key, day, 0, "", "", "");
            // An unresolved partner is not Blocked, so ApplyPending drops it from the queue until
            // someone pairs the name.
            return (Save(db, legacy with { Status = "확인 필요", Note = $"거래처 '{legacyName}'를 장부에서 찾지 못했습니다. [이름 맞추기]에서 선택하세요." }), false);
        }
        var p = db.GetPartner(pid);
        // The slip stays, with a note, when its ledger partner no longer exists.
        if (p is null) return (Save(db, (db.GetFreshSlip(key, day) ?? new FreshSlip(key, day, 0, "", "", "")) with { Status = "확인 필요", Note = "장부 거래처가 지워졌습니다." }), false);
        // Collects every event of the day whose pid resolves to this key, so events filed under
        // several tablet pids for one partner end up on one slip.
        var evs = db.GetFreshEvents(day, day).Where(e => e.Pid.Length > 0 && SlipKey(db, e.Pid, e.Partner, stores) == key).ToList();
        var slipRow = db.GetFreshSlip(key, day);
        var warns = new List<string>();
        // 같은 거래처의 태블릿 번호 칸에 남은 행을 이 하나로 모읍니다 — 그대로 두면 전표가 두 장이 됩니다.
        foreach (var other in RawSlips(db, key, day))
        {
            // A leftover tablet-key row is adopted when there is no row yet, or when only the
            // leftover has a transaction. A second, different transaction is only warned about.
            // Either way the leftover row is deleted below.
            if (slipRow is null || (slipRow.TxId == 0 && other.TxId > 0)) slipRow = other with { Pid = key };
            else if (other.TxId > 0 && other.TxId != slipRow.TxId)
                warns.Add($"같은 거래처의 예전 전표 #{other.TxId}도 있습니다 — 겹치면 삭제하세요.");
            db.DeleteFreshSlip(other.Pid, day);
        }
        // With no existing row, a fresh one starts with no transaction and no hash.
        slipRow ??= new FreshSlip(key, day, 0, "", "", "");
        var lines = new List<TransactionLine>();
        var missed = new List<string>();
        var noPrice = new List<string>();
        var products = db.GetProducts("");
        // Each item gives up to two lines: positive Export and negative Import, with zero
        // quantities skipped. Export 5, Import 2 at 1200 gives 6000 and -2400, and the negative
        // line is marked as a return.
        foreach (var (k, name, _, ex, im) in Totals(evs))
        {
            var prod = ResolveItem(db, k, name, products);
            // Items the ledger cannot match are left off the slip and named in a warning.
            if (prod is null) { missed.Add(name); continue; }
            var price = TransactionEditForm.AutoPrice(db, TransactionKind.Sale, p.Id, prod, null, false);
            // Zero-price items still get lines, with amount 0, plus a warning.
            if (price <= 0) noPrice.Add(prod.Name);
            foreach (var q in new[] { ex, -im }.Where(q => q != 0))
                lines.Add(new TransactionLine(prod.Id, prod.Code, prod.Name, prod.Origin, prod.Spec, prod.Unit,
                    q, price, Math.Round(q * price, 0, MidpointRounding.AwayFromZero), q < 0 ? "반품" : "",
                    prod.Grade, 0, 0, 0, "", 0, "", "", null));
        }
        if (missed.Count > 0) warns.Add("장부에서 못 찾은 품목 뺌: " + string.Join(", ", missed) + " — [이름 매칭]");
        if (noPrice.Count > 0) warns.Add("⚠ 단가 0원: " + string.Join(", ", noPrice) + "(보상·서비스면 그대로, 아니면 [💰 단가 정하기] 뒤 [전표 다시 맞추기])");
        // An existing transaction is loaded so it can be compared, then updated rather than
        // duplicated.
        var tx = slipRow.TxId > 0 ? db.GetTransaction(slipRow.TxId) : null;
        // A deleted transaction is not recreated here; ForceRebuild clears the id first.
        if (slipRow.TxId > 0 && tx is null)
            return (Save(db, slipRow with { Status = "확인 필요", Note = $"전표 #{slipRow.TxId}가 지워져 있습니다. 다시 만들려면 [전표 다시 맞추기]." }), false);
        // 사람이 고친 전표는 [전표 다시 맞추기] 없이 덮지 않습니다.
        if (tx is not null && !force && !SameAsSaved(tx, slipRow.Hash))
            return (Save(db, slipRow with { Status = "확인 필요", Note = "전표를 손으로 고쳐서 새 기록을 넣지 않았습니다. 창고판대로 맞추려면 [전표 다시 맞추기]." }), false);
        // With nothing left to post, an existing transaction is not deleted; only the row's status
        // changes.
        if (lines.Count == 0)
        {
            if (tx is not null)
                return (Save(db, slipRow with { Status = "취소됨 — 전표 확인", Note = missed.Count > 0 ? string.Join(" / ", warns) : "그날 기록이 모두 취소됐습니다. 전표를 지울지 확인하세요." }), false);
            return (Save(db, slipRow with
            {
                TxId = 0,
                Hash = "",
                Status = missed.Count > 0 ? "확인 필요" : "취소됨",
                Note = string.Join(" / ", warns),
            }), false);
        }
        // 전표 일자는 태블릿 기록의 날짜입니다.
        var memo = "태블릿 창고판(가져감·배달·반품)";
        try
        {
            // A new slip gets a sale draft with the fixed memo. An existing one keeps its other
            // fields and has its date, partner and lines replaced.
            var draft = slipRow.TxId == 0
                ? new TransactionDraft(0, day, TransactionKind.Sale, p.Id, p.Name, memo, lines)
                : tx! with { Date = day, PartnerId = p.Id, PartnerName = p.Name, Lines = lines };
            var id = db.SaveTransaction(draft, tx, null, false);
            var saved = db.GetTransaction(id);
            db.LogActivity("매출", "태블릿 창고판 전표", $"{p.Name} {day:yyyy-MM-dd} → 전표 #{id}" + (tx is not null ? " 고침" : ""),
                "transaction", id);
            // The hash of the saved transaction is stored, so a later hand edit fails SameAsSaved
            // and is not overwritten without force.
            return (Save(db, new FreshSlip(key, day, id, saved is null ? "" : SlipHash(saved),
                warns.Count > 0 ? "전표 · 확인 필요" : "전표", string.Join(" / ", warns))), false);
        }
        catch (LedgerClosedException ex)
        {
            // Blocked is true here and for the SQLite case, so ApplyPending keeps the day queued
            // and retries it.
            return (Save(db, slipRow with { Status = "확인 필요", Note = "마감한 날짜라 전표를 넣지 못했습니다(마감을 풀면 저절로 넣음): " + ex.Message }), true);
        }
        catch (Microsoft.Data.Sqlite.SqliteException ex)
        {
            return (Save(db, slipRow with { Status = "확인 필요", Note = "장부가 잠겨 전표를 넣지 못했습니다(잠시 뒤 다시): " + ex.Message }), true);
        }
        catch (InvalidOperationException ex)
        {
            // 저장하는 사이 다른 작업이 전표를 고쳤으면 고친 전표를 덮지 않았다고 알립니다.
            var note = tx is not null && ex.Message.Contains("다른 작업")
                ? "방금 전표를 손으로 고쳐서 새 기록을 넣지 않았습니다. 창고판대로 맞추려면 [전표 다시 맞추기]."
                : "전표를 만들지 못했습니다: " + ex.Message;
            // Not Blocked, so the day leaves the queue and waits for a manual rebuild.
            return (Save(db, slipRow with { Status = "확인 필요", Note = note }), false);
        }
    }

    /// <summary>
    /// Saves the row and returns it, so each return path in RebuildCore is one expression.
    /// </summary>
    private static FreshSlip Save(AppDb db, FreshSlip s) { db.SaveFreshSlip(s); return s; }

    /// <summary>
    /// Used by the manual rebuild. Force skips the hand-edit check in RebuildCore.
    /// </summary>
    internal static FreshSlip ForceRebuild(AppDb db, string key, DateTime day)
    {
        Gate.Wait();
        try
        {
            // [전표 다시 맞추기]는 전표에 적힌 줄을 버리고 창고판대로 다시 세웁니다. 전표를 장부에서 지웠다면
            // 전표칸(tx_id)을 비우고 세워요 — 그대로 두면 이미 지운 전표 번호가 남아 다시 만들지 못합니다.
            var target = SlipPartnerId(key) == 0 ? SlipKey(db, key, NameOf(db, key, day)) : key;
            // Clears the stored transaction id on this key's row and on its leftover tablet-key
            // rows whenever that transaction no longer exists.
            foreach (var s in new[] { db.GetFreshSlip(target, day) }.Concat(RawSlips(db, target, day)))
                if (s is not null && s.TxId > 0 && db.GetTransaction(s.TxId) is null)
                    db.SaveFreshSlip(s with { TxId = 0, Hash = "" });
            // Runs inside the same Gate hold. RebuildCore and its helpers never take Gate again,
            // which matters because it is not reentrant.
            return RebuildCore(db, target, day, true).Slip;
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// One permit shared by the async waits and the blocking Wait in Rebuild and ForceRebuild. Code
    /// holding it must not call any method that takes it again.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
}
