/*
 * Carries delivery work between the PC and the delivery staff's phones through a server, sending
 * every request through PostAsync. SyncOnceAsync lets only one sync run at a time. Inside it,
 * SyncCoreAsync pulls discount deals first. It pulls delivery records in cursor-paged rounds only
 * when every pending deal was handled and the app is writable. It then fetches correction
 * requests, signatures when needed, and photos, uploads changed receipts, the phone board and
 * store ledgers, and pulls balance confirmations. Progress is kept in AppDb settings as per-stream
 * cursors and as content hashes with upload times.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 배송 담당자 폰과 PC가 배송 기록을 주고받는 일을 맡는다.
/// </summary>
internal static partial class DeliveryLink
{
    /// <summary>
    /// Limit on skipping an unchanged upload: the board in SyncCoreAsync and the ledgers in
    /// UploadLedgersAsync are sent again once this much time has passed since the stored upload
    /// time, even when the content hash matches.
    /// </summary>
    private static readonly TimeSpan RefreshEvery = TimeSpan.FromMinutes(20);
    /// <summary>
    /// Guards both _fixes and SeenFixes; FetchFixesAsync and DecideFixAsync replace _fixes under
    /// it, and PendingFixes copies it under it.
    /// </summary>
    private static readonly object FixLock = new();
    /// <summary>
    /// Always replaced as a whole rather than edited in place, so a copy a reader took from
    /// PendingFixes never changes under it.
    /// </summary>
    private static List<DeliveryFix> _fixes = new();
    /// <summary>
    /// Grows for the life of the process and is never cleared: an id is added the first time
    /// FetchFixesAsync sees it, which keeps FixesArrived from announcing a request again while it
    /// stays pending on the server.
    /// </summary>
    private static readonly HashSet<string> SeenFixes = new();
    /// <summary>
    /// Shared by CachedPrice and CachedBase, covering both _prices and Bases.
    /// </summary>
    private static readonly object PriceLock = new();
    /// <summary>
    /// Sale-price cache tagged with the AppDb it was filled from and the time it was rebuilt; the
    /// initial null database and DateTime.MinValue make the first CachedPrice call rebuild it.
    /// </summary>
    private static (AppDb Db, DateTime At, Dictionary<(long, long), decimal> Prices) _prices = (null!, DateTime.MinValue, new Dictionary<(long, long), decimal>());
    /// <summary>
    /// Discount base prices per (partner, product); it has no timestamp of its own and is emptied
    /// only when CachedPrice rebuilds _prices.
    /// </summary>
    private static readonly Dictionary<(long, long), decimal> Bases = new();
    /// <summary>
    /// Allowed values of the per-store signature setting, with their labels; the empty value means
    /// no signature is asked, and SignMode turns any stored value not listed here into that empty
    /// value.
    /// </summary>
    internal static readonly (string Value, string Label)[] SignModes = new[]
    {
        ("", "안 받음"),
        ("screen", "폰 화면 서명"),
        ("paper", "종이 2장"),
        ("both", "서명 + 종이 2장"),
    };
    /// <summary>
    /// One slot, so SyncCoreAsync never runs twice at once; SemaphoreSlim is not re-entrant, so
    /// code running inside SyncCoreAsync must not call SyncOnceAsync or DecideFixAsync, which calls
    /// it, or it would wait forever.
    /// </summary>
    private static readonly SemaphoreSlim SyncGate = new(1, 1);
    public const string PageKey = "delivery_staff";

    // 서버에서 내려오는 배송 기록의 진행 위치 — 한 번 받은 기록은 다시 받지 않는다.
    public const string CursorSetting = "delivery.cursor";

    // 마지막으로 올려 보낸 화면 내용의 지문 — 바뀔 때만, 그래도 일정 간격으로는 다시 올린다.
    public const string HashSetting = "delivery.hash";
    /// <summary>
    /// Time of the last board upload, written as yyyy-MM-dd HH:mm:ss with the invariant culture; a
    /// missing or unreadable value parses to DateTime.MinValue, which makes the next sync upload.
    /// </summary>
    public const string UploadedSetting = "delivery.uploaded";

    // 배송 처리 때 전표를 자동으로 세우는지 — 기본은 세운다.
    public const string AutoSlipSetting = "delivery.auto_slip";

    // 할인 약속을 받아 가는 커서 — CursorSetting 과 따로 둔다.
    public const string DealCursorSetting = "delivery.deal_cursor";

    /// <summary>
    /// Passed with ItemsPerStore to GetRecentSaleItemsByPartner in Payload; the lists it returns
    /// are the fallback for stores without their own item list.
    /// </summary>
    internal const int RecentDays = 90;
    internal const int ItemsPerStore = 15;

    /// <summary>시험용 전송 — 잡혀 있으면 서버 대신 이 함수를 부른다.</summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;

    // 가게 원장 — 지난달 1일부터 오늘까지의 거래를 가게별로 올린다.
    // 내용 지문이 같으면 RefreshEvery 가 지날 때까지 다시 보내지 않는다.
    private const string LedgerHashSetting = "delivery.ledger_hash";
    /// <summary>
    /// Same time format as UploadedSetting, read back by UploadLedgersAsync.
    /// </summary>
    private const string LedgerUploadedSetting = "delivery.ledger_uploaded";

    // 잔액확인서를 받아 가는 커서 — CursorSetting 과 따로 둔다.
    private const string BalanceDocCursorSetting = "delivery.baldoc_cursor";

    /// <summary>영수증에 단가를 보내는지 — 기본은 보낸다.</summary>
    public const string ReceiptPriceSetting = "delivery.receipt_price";

    /// <summary>영수증에 받을 금액(미수)을 보내는지 — 기본은 보낸다.</summary>
    public const string ReceiptBalanceSetting = "delivery.receipt_balance";

    /// <summary>폰에서 서명을 받았는데 아직 PC로 받아 오지 않은 기록이 있음 — 맞추기 때 한 번 더 받는다</summary>
    public const string SignPendingSetting = "delivery.sign_pending";

    /// <summary>배송 기록 받기를 미룬 이유, 처음 미룬 시각과 횟수</summary>
    private static (DateTime Since, int Attempts, string Why)? _hold;

    /// <summary>
    /// Memo prefixes that MakeVisitSlips puts in front of the staff name on the sale slip and the
    /// return slip of a visit.
    /// </summary>
    private const string VisitSaleMemo = "🚚 방문 입고 ";
    /// <summary>
    /// IsVisitReturnMemo matches memos by this exact prefix with an ordinal comparison, so changing
    /// the text stops slips saved with the old text from matching.
    /// </summary>
    private const string VisitReturnMemo = "📦 방문 반품 ";

    /// <summary>
    /// Keeps only letters, digits, '-' and '_' of the server-sent id, so the file name cannot carry
    /// path separators or dots; ids that differ only in removed characters share one file, e.g.
    /// "a/b.1" and "ab1" both become baldoc_ab1.png.
    /// </summary>
    internal static string BalanceDocPath(string id) => Path.Combine(PhotoDir, "baldoc_"
        + new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray()) + ".png");

    /// <summary>받은 잔액확인서를 모으는 장부(jsonl) — 받을 때마다 한 줄씩 덧붙인다.</summary>
    private static string BalanceDocIndex => Path.Combine(PhotoDir, "baldocs.jsonl");

    // -- 가게 원장 --

    /// <summary>원장 올려보내기 본문 — 가게마다 (시작 잔액, 거래 줄들).</summary>
    internal static object LedgerPayload(AppDb db, DateTime today)
    {
        // First day of the previous month: a day in March gives February 1, and in January
        // AddMonths rolls back to December 1 of the year before.
        var firstDay = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
        // At most 800 active stores, taken in the order GetPartners returns them.
        var stores = db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive).Take(800).Select(p => p.Id).ToHashSet();
        var balances = db.GetReceivablesAll();
        // Ledger lines since firstDay for the chosen stores only, grouped per partner so each
        // store's list is looked up once in the loop.
        var lines = db.GetBalanceLedgerSince(firstDay).Where(l => stores.Contains(l.PartnerId)).GroupBy(l => l.PartnerId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var rows = new List<object>();
        foreach (var sid in stores)
        {
            var mine = lines.GetValueOrDefault(sid) ?? new List<BalanceLedgerLine>();
            var now = balances.GetValueOrDefault(sid);
            if (mine.Count == 0 && now == 0) continue; // 거래도 미수도 없는 거래처는 보낼 게 없다
            // 시작 잔액 = 지금 미수 − 보낸 거래의 합 — 그 위에 보낸 거래를 쌓으면 지금 미수와 같아진다
            var start = now - mine.Sum(l => l.Amount);
            rows.Add(new
            {
                pid = sid.ToString(CultureInfo.InvariantCulture),
                open = start,
                rows = mine.Take(400).Select(l => new[] { l.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), l.Kind, l.Text, (object)l.Amount }).ToArray()
            });
        }
        // made carries today's date, so the serialized payload, and with it the hash in
        // UploadLedgersAsync, differs on each new day.
        return new { from = firstDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), made = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), stores = rows };
    }

    /// <summary>가게 원장을 서버에 올린다 — 지문이 같고 마지막으로 보낸 지 얼마 안 됐으면 건너뛴다.</summary>
    internal static async Task UploadLedgersAsync(AppDb db, bool force)
    {
        // Both receipt settings must be on; with either off, nothing is built or sent.
        if (!ReceiptPrice(db) || !ReceiptBalance(db)) return; // 단가나 받을 금액을 보내지 않는 PC는 원장도 보내지 않는다
        var payload = LedgerPayload(db, DateTime.Today);
        // Fingerprint: the first 16 hex characters (64 bits) of a SHA-256 over the serialized
        // payload, compared with the stored LedgerHashSetting.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))))[..16];
        var last = DateTime.TryParse(db.GetSetting(LedgerUploadedSetting, ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastAt)
            ? lastAt : DateTime.MinValue;
        // Skips only when all three hold: not forced, hash unchanged, and last upload less than
        // RefreshEvery ago; a changed hash or an old or unreadable time sends.
        if (!force && hash == db.GetSetting(LedgerHashSetting, "") && DateTime.Now - last < RefreshEvery) return;
        // The hash and time are saved only after the post returns, so if it throws, the old values
        // stay and the next call tries again.
        using var _ = await PostAsync(db, "/d/pc/ledgers", payload).ConfigureAwait(false);
        db.SaveSetting(LedgerHashSetting, hash);
        db.SaveSetting(LedgerUploadedSetting, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    }

    // -- 거래처별 잔액확인서 받기 --

    /// <summary>담당자 폰에서 받은 잔액확인서를 이어서 받아 이미지와 장부에 저장한다.</summary>
    internal static async Task<int> FetchBalanceDocsAsync(AppDb db)
    {
        // got counts documents stored; each of at most 10 rounds re-reads the cursor setting so it
        // starts where the previous round saved it.
        var got = 0;
        for (int round = 0; round < 10; round++)
        {
            var cursor = long.TryParse(db.GetSetting(BalanceDocCursorSetting, ""), out var c) ? c : 0;
            using var doc = await PostAsync(db, "/d/pc/baldocs", new { after = cursor }).ConfigureAwait(false);
            var root = doc.RootElement;
            // count includes entries skipped for a missing id or image, so a full page of 20 still
            // leads to another round.
            var count = 0;
            if (root.TryGetProperty("docs", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                {
                    count++;
                    var id = Str(e, "id");
                    var png = Str(e, "doc");
                    if (id.Length == 0 || png.Length == 0) continue;
                    Directory.CreateDirectory(PhotoDir);
                    // Overwrites any earlier image with the same id. Convert.FromBase64String
                    // throws FormatException on bad data; that leaves the round before its cursor
                    // save, so the whole page comes again next time and entries already handled
                    // are appended to the index a second time.
                    await File.WriteAllBytesAsync(BalanceDocPath(id), Convert.FromBase64String(png)).ConfigureAwait(false);
                    // at is read as seconds since the Unix epoch, fractions allowed: 1.5 becomes
                    // 1,500 ms. A missing value gives 0, the epoch, converted to local time.
                    var at = DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(e, "at") * 1000)).LocalDateTime;
                    // NumberStyles.None admits plain digits only, without sign or spaces; anything
                    // else stores partner id 0.
                    var pid = long.TryParse(Str(e, "pid"), NumberStyles.None, CultureInfo.InvariantCulture, out var p) ? p : 0L;
                    var item = new BalanceDoc(id, pid, Str(e, "store"), Str(e, "asof"), Dec(e, "bal"), Str(e, "role"), Str(e, "name"), Str(e, "staff"), at);
                    // The index is append-only, one JSON object per line; BalanceDocs collapses
                    // repeated ids.
                    await File.AppendAllTextAsync(BalanceDocIndex, JsonSerializer.Serialize(item) + "\n").ConfigureAwait(false);
                    db.LogActivity("매출", "잔액확인서", $"{item.Store} {item.AsOf} 기준 잔액 {item.Balance:N0}원 — 확인 {item.Role} {item.Name} (담당 {item.Staff})", "partner", pid);
                    got++;
                }
            // Without a numeric cursor the setting stays put, so the next round asks for the same
            // page again; the 10-round limit bounds that.
            if (root.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Number)
                db.SaveSetting(BalanceDocCursorSetting, cur.GetInt64().ToString(CultureInfo.InvariantCulture));
            // A page shorter than 20 is taken as the last one.
            if (count < 20) break;
        }
        return got;
    }

    /// <summary>지금까지 받아 온 잔액확인서 목록(같은 id 가 여러 줄이면 마지막이 이긴다).</summary>
    internal static List<BalanceDoc> BalanceDocs()
    {
        // Builds the list from the jsonl index alone; image files are not checked.
        if (!File.Exists(BalanceDocIndex)) return new List<BalanceDoc>();
        var map = new Dictionary<string, BalanceDoc>();
        foreach (var line in File.ReadAllLines(BalanceDocIndex))
        {
            // Later lines overwrite earlier ones with the same Id, so the last appended copy is
            // kept.
            try { if (JsonSerializer.Deserialize<BalanceDoc>(line) is { } d) map[d.Id] = d; }
            catch (JsonException) { /* 손상된 줄은 건너뛴다 */ }
        }
        // Newest first by At.
        return map.Values.OrderByDescending(d => d.At).ToList();
    }

    internal static string BossKey(string sid) => "delivery.boss." + sid;

    /// <summary>
    /// A staff member counts as boss only when the setting is exactly "1".
    /// </summary>
    internal static bool IsBoss(AppDb db, string sid) => db.GetSetting(BossKey(sid), "") == "1";

    public static event Action? Changed;

    /// <summary>아직 처리하지 않은 담당자 수정 요청.</summary>
    public static IReadOnlyList<DeliveryFix> PendingFixes { get { lock (FixLock) { return _fixes.ToList(); } } }

    /// <summary>새 수정 요청이 왔을 때만 알린다(이미 본 것은 다시 알리지 않는다).</summary>
    public static event Action<IReadOnlyList<DeliveryFix>>? FixesArrived;

    /// <summary>배송 담당자가 한 명이라도 있을 때만 동작한다 — 아니면 서버 요청을 하지 않는다.</summary>
    public static bool Enabled(AppDb db) => db.GetDeliveryStaff().Count > 0;

    /// <summary>
    /// A missing setting counts as on; only the exact value "0" turns auto slips off. ReceiptPrice
    /// and ReceiptBalance below follow the same rule.
    /// </summary>
    public static bool AutoSlip(AppDb db) => db.GetSetting(AutoSlipSetting, "") != "0";

    public static bool ReceiptPrice(AppDb db) => db.GetSetting(ReceiptPriceSetting, "") != "0";

    public static bool ReceiptBalance(AppDb db) => db.GetSetting(ReceiptBalanceSetting, "") != "0";

    /// <summary>거래처·품목별 단가를 10분 동안 캐시한다 — 품목마다 DB 를 다시 읽지 않게.</summary>
    private static decimal CachedPrice(AppDb db, long partnerId, Product p)
    {
        // Entries are not timed one by one: the whole cache is dropped ten minutes after it was
        // built, or as soon as a different AppDb instance asks, so a price can be served up to ten
        // minutes after it changed in the database.
        lock (PriceLock)
        {
            if (!ReferenceEquals(_prices.Db, db) || DateTime.Now - _prices.At > TimeSpan.FromMinutes(10))
            {
                _prices = (db, DateTime.Now, new());
                Bases.Clear(); // 기준가도 같은 주기로 비운다
            }
            // A miss computes the sale price with TransactionEditForm.AutoPrice and stores it
            // under (partner, product).
            if (!_prices.Prices.TryGetValue((partnerId, p.Id), out var value))
                _prices.Prices[(partnerId, p.Id)] = value = TransactionEditForm.AutoPrice(db, TransactionKind.Sale, partnerId, p);
            return value;
        }
    }

    /// <summary>
    /// The lock is taken again inside CachedPrice; C# locks are re-entrant on one thread, so this
    /// does not block. Calling CachedPrice first lets its expiry clear Bases before the lookup. A
    /// null DiscountBase is cached as 0.
    /// </summary>
    private static decimal CachedBase(AppDb db, long partnerId, Product p)
    {
        lock (PriceLock)
        {
            CachedPrice(db, partnerId, p); // 캐시 주기를 먼저 맞춘다
            if (!Bases.TryGetValue((partnerId, p.Id), out var value))
                Bases[(partnerId, p.Id)] = value = TransactionEditForm.DiscountBase(db, partnerId, p) ?? 0;
            return value;
        }
    }

    internal static string PhotoDir => Path.Combine(AppPaths.LedgerDir, "delivery_photos");
    /// <summary>
    /// Same character filter as BalanceDocPath, with .jpg added.
    /// </summary>
    internal static string PhotoPath(string id) => Path.Combine(PhotoDir, new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray()) + ".jpg");

    internal static string SignSettingKey(long partnerId) => "delivery.sign." + partnerId.ToString(CultureInfo.InvariantCulture);

    /// <summary>이 거래처에 묻는 서명 종류 — 모르는 값이면 안 묻는다.</summary>
    internal static string SignMode(AppDb db, long partnerId)
    {
        // Any stored value not in SignModes reads as "", meaning no signature is asked.
        var v = db.GetSetting(SignSettingKey(partnerId), "");
        return SignModes.Any(m => m.Value == v) ? v : "";
    }

    /// <summary>앱에서 모은 서명 — "{배송기록 id}_sign.png" 로 저장하고, 추가 정보는 같은 이름의 .json 에 둔다.</summary>
    internal static string SignPath(string id) => Path.Combine(PhotoDir,
        new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray()) + "_sign.png");

    /// <summary>
    /// Same folder and name as the signature image with .json in place of .png, e.g. x_sign.png and
    /// x_sign.json.
    /// </summary>
    internal static string SignInfoPath(string id) => Path.ChangeExtension(SignPath(id), ".json");

    /// <summary>서명이 들어간 명세서 이미지 경로.</summary>
    internal static string SignDocPath(string id) => Path.Combine(PhotoDir,
        new string(id.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray()) + "_signdoc.png");

    /// <summary>받아 둔 서명의 서명자와 시각 — 없으면 null.</summary>
    internal static (string Name, DateTime At)? SignInfo(string id)
    {
        try
        {
            // Both the image and its info file must exist; either one missing gives null.
            if (!File.Exists(SignPath(id)) || !File.Exists(SignInfoPath(id))) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(SignInfoPath(id)));
            var name = Str(doc.RootElement, "name");
            // at is seconds since the Unix epoch, as in the other server timestamps.
            var at = DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(doc.RootElement, "at") * 1000)).LocalDateTime;
            return (name, at);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>서버로 보내기 — TransportForTest 가 잡혀 있으면 서버 대신 그 함수를 부른다.</summary>
    private static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        // With the hook set, its result is returned directly and the license check below is
        // skipped.
        if (TransportForTest is { } fake) return fake(path, payload);
        // 라이선스나 설치 비밀값 중 하나는 있어야 서버에 보낼 수 있다.
        if (db.GetSetting("license.key", "").Trim().Length == 0 && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException("배송 담당자 폰은 라이선스를 등록한 PC에서 켤 수 있습니다.");
        // Errors from PhoneLink.PostAsync are not caught here; each caller decides which ones to
        // absorb.
        return await PhoneLink.PostAsync(db, path, payload, 30).ConfigureAwait(false);
    }

    /// <summary>
    /// Str gives "" and Dec gives 0 when the property is missing or of another JSON kind, so a
    /// quoted number such as "5" reads as 0 through Dec.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static decimal Dec(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0;
    /// <summary>
    /// True for JSON true or any nonzero number; false, null, strings such as "true" and a missing
    /// property all read as false.
    /// </summary>
    private static bool Flag(JsonElement e, string name) => e.TryGetProperty(name, out var v)
        && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDecimal() != 0));

    // -- 담당자 두기 --

    /// <summary>담당자에게 폰 링크와 코드를 발급받아 저장한다.</summary>
    public static async Task<DeliveryStaff> IssueAsync(AppDb db, DeliveryStaff staff)
    {
        // The server call comes first; if it fails or returns no link or PIN, nothing is saved
        // locally.
        using var doc = await PostAsync(db, "/d/pc/staff", new { sid = staff.Sid, name = staff.Name }).ConfigureAwait(false);
        var link = Str(doc.RootElement, "link");
        var pin = Str(doc.RootElement, "pin");
        if (link.Length == 0 || pin.Length == 0) throw new InvalidOperationException("서버가 링크를 주지 않았습니다. 잠시 뒤 다시 눌러 주세요.");
        var updated = staff with { Link = link, Pin = pin };
        db.SaveDeliveryStaff(updated);
        // Clearing the board hash makes the next SyncCoreAsync upload the board, because a
        // computed hash is always 16 characters long, so phones receive the new staff list.
        db.SaveSetting(HashSetting, "");
        return updated;
    }

    public static async Task RemoveAsync(AppDb db, string sid)
    {
        // Local deletion happens only after the server accepted the removal; a failed call leaves
        // the staff member in the database.
        using var _ = await PostAsync(db, "/d/pc/staff-off", new { sid }).ConfigureAwait(false);
        db.DeleteDeliveryStaff(sid);
        db.SaveSetting(HashSetting, "");
    }

    /// <summary>거래처용 링크를 서버에서 받아 온다.</summary>
    public static async Task<string> StoreLinkAsync(AppDb db, long partnerId)
    {
        using var doc = await PostAsync(db, "/d/pc/store-link", new { pid = partnerId.ToString(CultureInfo.InvariantCulture) }).ConfigureAwait(false);
        // Returns "" when the response has no string link.
        return Str(doc.RootElement, "link");
    }

    // -- 담당자 폰 화면으로 내보내기 --

    public static object Payload(AppDb db)
    {
        // Builds the board the phones show: catalog, stores with their item lists and optional
        // prices and balances, staff, seller details and discount deals. SyncCoreAsync hashes its
        // JSON, so any value here that changes between calls causes an upload.
        var zones = db.GetDeliveryZones();
        var recent = db.GetRecentSaleItemsByPartner(RecentDays, ItemsPerStore);
        // 거래처별 품목은 한 번만 읽어 거래처마다 나눠 쓴다.
        var coItems = db.GetCoItems().Where(i => !i.Hidden).GroupBy(i => i.PartnerId)
            .ToDictionary(g => g.Key, g => g.OrderBy(i => i.SortNo).Select(i => i.ProductId).ToList());
        // Only active products; item lists and the catalog are filtered against this dictionary,
        // so inactive products never reach the phone.
        var products = db.GetProducts("").Where(p => p.IsActive).ToDictionary(p => p.Id);
        // 구역 순, 이름 순으로 가게를 보낸다(최대 800곳).
        var stores = db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive)
            .OrderBy(p => zones.GetValueOrDefault(p.Id, "\uFFFF"), StringComparer.Ordinal)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture).Take(800).ToList();
        var used = new HashSet<long>();
        var withPrice = ReceiptPrice(db);
        // Balances are sent only when prices are sent too.
        var withBalance = withPrice && ReceiptBalance(db);
        var balances = withBalance ? db.GetReceivablesAll() : new Dictionary<long, decimal>();
        // 최근 14일 안에 전표가 선 배송 기록 — 받을 금액에 이미 들어간 기록이다.
        var inBalance = withBalance
            ? db.GetDeliveryRecordsWithSlip(DateTime.Today.AddDays(-14)).Where(r => !r.Cancelled)
                .GroupBy(r => r.PartnerId).ToDictionary(g => g.Key, g => g.Select(r => r.Id).ToArray())
            : new Dictionary<long, string[]>();
        // The projection runs inside ToArray, and used fills as each store is projected, so it is
        // complete only after this statement.
        var customers = stores.Select(p =>
        {
            // 거래처에 정해 둔 품목이 있으면 그것을, 없으면 최근 판 품목을 보낸다.
            var itemIds = (coItems.TryGetValue(p.Id, out var found) && found.Count > 0 ? found
                : recent.GetValueOrDefault(p.Id) ?? new List<long>())
                .Where(products.ContainsKey).Take(40).ToList();
            // Collects every product sent in any store's list; the catalog below favours these
            // when the cap cuts it.
            used.UnionWith(itemIds);
            // CachedPrice and CachedBase keep each (store, product) price for up to ten minutes,
            // so board builds within that time reuse them.
            return new
            {
                pid = p.Id.ToString(CultureInfo.InvariantCulture),
                name = p.Name,
                zone = zones.GetValueOrDefault(p.Id, ""),
                sign = SignMode(db, p.Id),
                bal = withBalance ? balances.GetValueOrDefault(p.Id) : (decimal?)null, // 받을 금액 — 보내지 않을 때는 비운다
                bal_ids = withBalance ? inBalance.GetValueOrDefault(p.Id) ?? Array.Empty<string>() : Array.Empty<string>(), // 받을 금액에 이미 들어간 기록
                bizno = withPrice ? p.BusinessNumber.Trim() : "",
                owner = withPrice ? p.Representative.Trim() : "",
                items = itemIds.Select(id => new
                {
                    k = id.ToString(CultureInfo.InvariantCulture),
                    qty = (decimal?)null,
                    price = withPrice ? CachedPrice(db, p.Id, products[id]) : (decimal?)null, // 단가를 보내지 않는 PC는 단가칸을 비운다
                    @base = withPrice ? CachedBase(db, p.Id, products[id]) : (decimal?)null // 할인 전 기준 단가
                }).ToList()
            };
        }).ToArray();
        // The scanreturn feature adds barcodes to the catalog and raises its cap from 1000 to 8000
        // products.
        var scanReturn = FeatureAccess.IsOpen(db, "scanreturn");
        // Null when the feature is off, which picks the catalog shape without bc below. In order,
        // Distinct keeps each product's first position, so the priority decides only which
        // products survive the cap; the kept list is then sorted by name and spec.
        var barcodes = scanReturn ? db.GetHhtBarcodeMap() : null;
        // 거래처에 쓴 품목과 최근 품목을 먼저 싣고, 남는 자리는 나머지 품목으로 채운다.
        var order = used.Concat(recent.Values.SelectMany(v => v)).Where(products.ContainsKey)
            .Concat(products.Keys).Distinct().Take(scanReturn ? 8000 : 1000).Select(id => products[id])
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Spec).ToList();
        // Tier-1 price when PriceTiers gives a positive one, else the default sale price; null
        // when prices are off. Example: tier price 0 and default 1,200 sends 1,200.
        decimal? SendPrice(Product p) => withPrice ? PriceTiers.Load(db, p.Id, 1) is var t && t > 0 ? t : p.DefaultSalePrice : null;
        var catalog = barcodes is null
            ? order.Select(p => (object)new { k = p.Id.ToString(CultureInfo.InvariantCulture), name = p.Name, spec = p.Spec, unit = p.Unit, price = SendPrice(p) }).ToArray()
            : order.Select(p => (object)new
            {
                // bc keeps codes that pass ScanCode, one entry per code, at most six, each as
                // [code, number], where a number that is not positive is sent as 1.
                k = p.Id.ToString(CultureInfo.InvariantCulture), name = p.Name, spec = p.Spec, unit = p.Unit, price = SendPrice(p),
                bc = (barcodes.GetValueOrDefault(p.Id) ?? new List<(string, decimal)>()).Where(b => ScanCode(b.Item1)).DistinctBy(b => b.Item1).Take(6)
                    .Select(b => new object[] { b.Item1, b.Item2 > 0 ? b.Item2 : 1m }).ToArray()
            }).ToArray();
        // Local function, so the staff list and boss flags are read when the payload object is
        // built.
        object[] staff() => db.GetDeliveryStaff().Select(s => new { sid = s.Sid, name = s.Name, zones = s.ZoneList.ToArray(), boss = IsBoss(db, s.Sid) }).ToArray();
        // 명세서에 찍을 회사 정보 — 단가를 보낼 때만.
        var company = withPrice ? new
        {
            bizno = db.GetSetting("company.business_number", "").Trim(),
            owner = db.GetSetting("company.representative", "").Trim(),
            tel = db.GetSetting("company.phone", "").Trim(),
            addr = db.GetSetting("company.address", "").Trim(),
        } : null;
        // The stored deal cursor is sent as deal_ack, so the board hash also changes whenever
        // FetchDealsFullAsync moves that cursor.
        var cursor = long.TryParse(db.GetSetting(DealCursorSetting, ""), out var dc) ? dc : 0L;
        var payload = new
        {
            store = db.GetSetting("company.name", "").Trim(),
            catalog,
            stores = customers,
            staff = staff(),
            seller = company,
            // 할인 약속 — 폰에서도 전표가 약속대로 적히게 보내 둔다.
            deals = withPrice ? DealsPayload(db, stores, products) : Array.Empty<object>(),
            deal_ack = cursor,
            scan_return = scanReturn,
        };
        return payload;
    }

    /// <summary>폰에서 찍을 수 있는 바코드인지 — 6~14자리 숫자.</summary>
    private static bool ScanCode(string code) => code.Length is >= 6 and <= 14 && code.All(char.IsAsciiDigit);

    /// <summary>할인 약속을 보낸다 — 끝난 지 14일이 지나지 않은 약속만, 보내는 거래처·품목에 닿는 것만.</summary>
    private static object[] DealsPayload(AppDb db, List<Partner> stores, Dictionary<long, Product> products)
    {
        // Keeps deals whose end date is no more than 14 days past; start dates are not checked, so
        // deals that have not started yet are included.
        var deals = PriceDiscounts.Load(db).Where(d => d.To.Date >= DateTime.Today.AddDays(-14)).ToList();
        if (deals.Count == 0) return Array.Empty<object>();
        // 등급으로 고른 약속이 있을 때만 거래처 등급을 구한다.
        var tiers = deals.Any(d => d.PartnerScope == PriceDiscounts.Scope.Grade)
            ? stores.ToDictionary(p => p.Id, p => PriceTiers.PartnerTier(db, p.Id)) : new Dictionary<long, int>();
        // tiers is filled only when some deal is scoped by grade; otherwise it stays empty and the
        // Grade branch is never reached.
        var result = new List<object>();
        foreach (var d in deals)
        {
            string[]? partners;
            // partners and items use null for all partners or all items and an array for a list;
            // Picked ids are sent as stored, without checking them against the stores or products
            // sent.
            switch (d.PartnerScope)
            {
                case PriceDiscounts.Scope.All: partners = null; break;
                case PriceDiscounts.Scope.Grade:
                    // A store whose tier is not in the deal's Tiers is left out, and stores come
                    // only from the sent list.
                    partners = stores.Where(p => d.Tiers.Contains(tiers.GetValueOrDefault(p.Id))).Select(p => p.Id.ToString(CultureInfo.InvariantCulture)).ToArray(); break;
                default: partners = d.PartnerIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray(); break;
            }
            string[]? items;
            switch (d.ProductScope)
            {
                case PriceDiscounts.ItemScope.All: items = null; break;
                case PriceDiscounts.ItemScope.Category:
                    // Products with an empty category never match, even if an empty category name
                    // is listed.
                    items = products.Values.Where(p => p.Category.Length > 0 && d.Categories.Contains(p.Category))
                        .Select(p => p.Id.ToString(CultureInfo.InvariantCulture)).ToArray(); break;
                default: items = d.ProductIds.Select(id => id.ToString(CultureInfo.InvariantCulture)).ToArray(); break;
            }
            // A null scope passes; only an empty list drops the deal, e.g. a grade deal whose
            // grades no sent store has.
            if (partners is { Length: 0 } || items is { Length: 0 }) continue; // 닿는 거래처나 품목이 없는 약속은 보내지 않는다
            // how is pct, amt, or price for any other kind; TryApplyDeal maps these same three
            // codes back.
            result.Add(new
            {
                id = d.Id, name = d.Name,
                from = d.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                to = d.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                how = d.How == PriceDiscounts.Kind.Percent ? "pct" : d.How == PriceDiscounts.Kind.Amount ? "amt" : "price", value = d.Value, round = d.RoundDown,
                off = d.Off, pids = partners, ks = items, memo = d.Memo,
                // 거래처를 직접 고른 약속은 폰에서 고칠 수 있다(분류로 고른 품목은 제외)
                edit = d.PartnerScope == PriceDiscounts.Scope.Picked && d.ProductScope != PriceDiscounts.ItemScope.Category,
            });
        }
        return result.ToArray();
    }

    /// <summary>
    /// Saved: stored. Skipped: not stored, and the cursor moves past it. Later: not stored now; the
    /// fetch stops so the deal is asked for again.
    /// </summary>
    internal enum DealApply { Saved, Skipped, Later }

    /// <summary>
    /// Keeps only the count; the hold reason and CanAdvance are dropped.
    /// </summary>
    internal static async Task<int> FetchDealsAsync(AppDb db) => (await FetchDealsFullAsync(db).ConfigureAwait(false)).Applied;

    /// <summary>할인 약속을 서버에서 받아 차례대로 넣는다 — 넣은 약속까지만 커서를 옮기고,
    /// 넣지 못한 약속이 있으면 다음 맞추기 때 그 약속부터 다시 받는다.</summary>
    internal static async Task<(int Applied, bool CanAdvance, string? Reason)> FetchDealsFullAsync(AppDb db)
    {
        // 조회 모드에서는 약속을 넣지 않는다
        if (AppMode.ReadOnly) return (0, false, "조회 전용이라 할인 약속을 넣을 수 없음");
        // applied counts Saved deals over all rounds; stop means a Later was met, and done means a
        // page shorter than 300 arrived.
        var applied = 0;
        var stop = false;
        var done = false;
        string? why = null;
        // At most five pages of 300 per call; if all five are full, the call ends with done still
        // false and CanAdvance false.
        for (int round = 0; round < 5; round++)
        {
            var cursor = long.TryParse(db.GetSetting(DealCursorSetting, ""), out var c) ? c : 0L;
            using var doc = await PostAsync(db, "/d/pc/deals", new { after = cursor }).ConfigureAwait(false);
            var got = 0;
            // nextSeq becomes the highest seq among deals handled before any Later, Skipped ones
            // included. Example: cursor 100, deals 101 and 102 saved, 103 returns Later: the
            // cursor is saved as 102.
            var nextSeq = cursor; // 넣은 약속까지만 커서를 옮긴다
            if (doc.RootElement.TryGetProperty("deals", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                {
                    got++;
                    var outcome = TryApplyDeal(db, e);
                    // The break comes before the seq read, so the deferred deal does not move
                    // nextSeq.
                    if (outcome == DealApply.Later) { stop = true; break; } // 지금 넣지 못함 — 이 약속부터 다음에 다시 받는다
                    if (outcome == DealApply.Saved) applied++;
                    if (e.TryGetProperty("seq", out var s) && s.ValueKind == JsonValueKind.Number && s.GetInt64() > nextSeq) nextSeq = s.GetInt64();
                }
            // The server's cursor is used only when no Later occurred, and only if it is ahead of
            // the seqs seen.
            if (!stop && doc.RootElement.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Number && cur.GetInt64() > nextSeq) nextSeq = cur.GetInt64();
            // Saved only when it moved forward, so a page with nothing usable leaves the setting
            // untouched.
            if (nextSeq > cursor) db.SaveSetting(DealCursorSetting, nextSeq.ToString(CultureInfo.InvariantCulture));
            if (stop) { why = "넣지 못한 할인 약속이 있음(활동 기록 '태블릿 할인 약속' 참고)"; break; }
            if (got < 300) { done = true; break; } // 한 번에 300건까지 온다
        }
        // All five rounds came back full: not an error, but delivery records wait until a later
        // call finishes the deals.
        if (!stop && !done) why = "할인 약속이 많아 나눠 받는 중(다음 맞추기 때 이어 받음)";
        // CanAdvance needs both no deferred deal and a short final page.
        return (applied, !stop && done, why);
    }

    /// <summary>배송 기록 받기를 미루고 있을 때 보일 안내 — 미루지 않으면 null</summary>
    public static string? HoldText()
    {
        // _hold is set and cleared only by NoteHold.
        if (_hold is not { } h) return null;
        return $"⚠ 배송 기록을 잠시 받지 않고 있습니다 — {h.Why}. {h.Since:M/d HH:mm}부터 {h.Attempts}번째. 배송 기록은 서버에 그대로 있고, 풀리면 할인 약속 단가로 들어옵니다.";
    }

    /// <summary>미룬 이유가 바뀔 때만 활동 기록에 남긴다 — 자동 맞추기 때마다 쌓이지 않도록</summary>
    private static void NoteHold(AppDb db, string? why)
    {
        // Attempts counts calls made while held, and Since keeps the first hold time. A log line
        // and Changed come only when the hold starts, its reason text changes, or it ends: three
        // syncs held for one reason log once and show Attempts 3.
        var prev = _hold;
        if (why is null)
        {
            _hold = null;
            if (prev is { } p)
            {
                db.LogActivity("매출", "배송 기록 받기", $"다시 받음 — {p.Since:M/d HH:mm}부터 {p.Attempts}번 미뤘음({p.Why})");
                Changed?.Invoke();
            }
            return;
        }
        _hold = (prev?.Since ?? DateTime.Now, (prev?.Attempts ?? 0) + 1, why);
        if (prev is null || prev.Value.Why != why)
        {
            db.LogActivity("매출", "배송 기록 받기", "미룸 — " + why + "(배송 기록은 서버에 그대로, 다음 맞추기 때 다시)");
            Changed?.Invoke();
        }
    }

    /// <summary>응답의 ID 배열 — 없으면 null(전체)</summary>
    private static List<long>? Ids(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String && long.TryParse(x.GetString(), out var id) ? id : 0L).Where(id => id > 0).Distinct().ToList()
            : null;

    /// <summary>
    /// True only for Saved; Skipped and Later both read as false.
    /// </summary>
    internal static bool ApplyDeal(AppDb db, JsonElement x) => TryApplyDeal(db, x) == DealApply.Saved;

    internal static DealApply TryApplyDeal(AppDb db, JsonElement x)
    {
        var id = Str(x, "id");
        // id, from and to are required, with dates exactly yyyy-MM-dd; anything else is Skipped,
        // which lets FetchDealsFullAsync move its cursor past it.
        if (id.Length == 0 || !DateTime.TryParseExact(Str(x, "from"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
            || !DateTime.TryParseExact(Str(x, "to"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)) return DealApply.Skipped;
        if (AppMode.ReadOnly) return DealApply.Later; // 조회 모드에서는 약속을 넣지 않고 다음에 다시 받는다
        var off = Flag(x, "off");
        if (to < from) { to = from; off = true; } // 기간이 거꾸로 온 약속은 하루짜리로 줄이고 꺼 둔다
        // Any how other than pct or amt, including a missing one, becomes a fixed price.
        var how = Str(x, "how") switch { "pct" => PriceDiscounts.Kind.Percent, "amt" => PriceDiscounts.Kind.Amount, _ => PriceDiscounts.Kind.Price };
        // Ids returns null when the property is missing or not an array, meaning all; an empty
        // array gives an empty list. Only string elements that parse to a positive number count,
        // duplicates removed: ["5", 5, "5", "-1"] gives [5].
        var ks = Ids(x, "ks");
        var pids = Ids(x, "pids");
        // Matched by id among all stored deals; a match is updated, otherwise a new deal is built.
        var existing = PriceDiscounts.Load(db).FirstOrDefault(d => d.Id == id);
        PriceDiscounts.Discount incoming;
        if (existing is not null)
        {
            // 분류로 고른 품목 범위는 PC 쪽 값을 지킨다
            var keepItems = existing.ProductScope == PriceDiscounts.ItemScope.Category;
            // Only the listed fields change, so an existing deal keeps its name, partner scope and
            // partner ids. Without a category scope, items follow ks: null gives all items, a list
            // gives picked ones.
            incoming = existing with { From = from, To = to, How = how, Value = Dec(x, "value"), Off = off,
                Memo = Str(x, "memo"), ProductScope = keepItems ? existing.ProductScope : (ks is null ? PriceDiscounts.ItemScope.All : PriceDiscounts.ItemScope.Picked),
                ProductIds = keepItems ? existing.ProductIds : ks ?? new() };
        }
        else
        {
            // 새 약속 — 받은 거래처(없으면 전체)·받은 품목(없으면 전체)으로 만든다.
            var name = Str(x, "name");
            // The partner list sets the scope the same way ks sets the item scope: null means all
            // partners.
            incoming = new PriceDiscounts.Discount(id, name.Length > 0 ? name : "태블릿 할인 약속", from, to,
                pids is null ? PriceDiscounts.Scope.All : PriceDiscounts.Scope.Picked, new(),
                pids ?? new List<long>(), ks is null ? PriceDiscounts.ItemScope.All : PriceDiscounts.ItemScope.Picked, new(), ks ?? new(),
                how, Dec(x, "value"), 0, off, DateTime.Now, Str(x, "memo"), false);
        }
        // The exception type decides the outcome: ArgumentException means the deal can never be
        // stored, so it is logged and Skipped, while ReadOnlyModeException and
        // InvalidOperationException return Later so it is fetched again.
        try { PriceDiscounts.Upsert(db, incoming); }
        catch (ReadOnlyModeException) { return DealApply.Later; } // 조회 모드 — 다음에 다시 받는다
        catch (ArgumentException e) { db.LogActivity("품목", "태블릿 할인 약속", $"넣지 못함: {incoming.Name} — {e.Message}"); return DealApply.Skipped; } // 넣을 수 없는 약속 — 건너뛴다
        catch (InvalidOperationException e) { db.LogActivity("품목", "태블릿 할인 약속", $"지금 넣지 못함(다음에 다시): {incoming.Name} — {e.Message}"); return DealApply.Later; } // 잠시 넣을 수 없음 — 다음에 다시 받는다
        // by names who made the deal on the tablet; an empty value logs it as the admin.
        var by = Str(x, "by");
        db.LogActivity("품목", "태블릿 할인 약속", $"{(by.Length > 0 ? by : "관리자")} 태블릿 · {incoming.Name} {PriceDiscounts.KindText(incoming)} {incoming.From:M/d}~{incoming.To:M/d}" + (incoming.Off ? " (끔)" : ""));
        return DealApply.Saved;
    }

    public static async Task<int> SyncOnceAsync(AppDb db, bool force = false)
    {
        // Without any delivery staff, returns 0 before waiting on the gate or calling the server.
        if (!Enabled(db)) return 0;
        await SyncGate.WaitAsync().ConfigureAwait(false);
        // The gate is released in finally, so an exception from SyncCoreAsync does not block later
        // syncs.
        try { return await SyncCoreAsync(db, force).ConfigureAwait(false); }
        finally { SyncGate.Release(); }
    }

    /// <summary>
    /// Returns the number of delivery records applied. Errors from the delivery pull, the
    /// correction-request fetch, receipts and the board upload are not caught here and reach the
    /// caller, and the steps after the failing one do not run.
    /// </summary>
    private static async Task<int> SyncCoreAsync(AppDb db, bool force)
    {
        int applied = 0;
        var pending = new List<(string Id, decimal At)>();
        var dealApplied = 0;
        var canAdvance = false;
        string? holdWhy = null;
        // 할인 약속을 먼저 받는다 — 넣지 못한 약속이 남으면 배송 기록은 받지 않고 다음 맞추기 때 다시 받는다.
        try { (dealApplied, canAdvance, holdWhy) = await FetchDealsFullAsync(db).ConfigureAwait(false); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        { holdWhy = "할인 약속을 서버에서 받지 못함(인터넷·서버 연결 확인): " + e.Message; }
        // A hold is recorded when deals could not all be applied or the app is read-only; the
        // fallback text covers read-only mode with all deals applied. Passing null clears a
        // previous hold.
        NoteHold(db, !canAdvance || AppMode.ReadOnly ? holdWhy ?? "조회 전용이라 전표를 만들 수 없음" : null);
        // The loop body never runs while held, so delivery records stay on the server and the
        // cursor does not move.
        for (int round = 0; canAdvance && !AppMode.ReadOnly && round < 10; round++)
        {
            var cursor = long.TryParse(db.GetSetting(CursorSetting, ""), out var c) ? c : 0L;
            // Each round re-reads the cursor saved by the previous round.
            using var doc = await PostAsync(db, "/d/pc/pull", new { after = cursor }).ConfigureAwait(false);
            var got = 0;
            var root = doc.RootElement;
            if (root.TryGetProperty("deliveries", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var e in list.EnumerateArray())
                {
                    // 서명이 붙은 기록은 뒤에서 서명 파일을 받아 온다
                    if (Dec(e, "sign_at") > 0) pending.Add((Str(e, "id"), Dec(e, "sign_at")));
                    // Signed records are queued above before Apply and whatever it returns, so a
                    // record skipped as already stored still has its signature fetched.
                    if (Apply(db, e)) applied++;
                    got++;
                }
            // The cursor is saved after its page was applied: an exception later in the sync does
            // not refetch the page, while one inside the page leaves the cursor, so the page is
            // pulled again and Apply skips records whose rev is already stored.
            if (root.TryGetProperty("cursor", out var cur) && cur.ValueKind == JsonValueKind.Number)
                db.SaveSetting(CursorSetting, cur.GetInt64().ToString(CultureInfo.InvariantCulture));
            if (got < 500) break; // 한 번에 500건까지 온다
        }
        // Runs on every sync, held or not, so correction requests keep arriving during a hold.
        await FetchFixesAsync(db).ConfigureAwait(false);
        // Runs when this sync saw signed records or SignPendingSetting holds any text.
        if (pending.Count > 0 || db.GetSetting(SignPendingSetting, "").Length > 0)
        {
            await FetchSignsAsync(db, pending).ConfigureAwait(false);
            Changed?.Invoke();
        }
        await FetchPhotosAsync(db).ConfigureAwait(false);
        await UploadReceiptsAsync(db).ConfigureAwait(false);
        // Listeners may get several Changed calls from one sync.
        if (dealApplied > 0) Changed?.Invoke();
        // 담당자 폰이 보는 화면 내용 — 바뀌었거나 RefreshEvery 가 지났을 때만 올린다
        var payload = Payload(db);
        // Same 16-character fingerprint as the ledgers, over the board built by Payload.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))))[..16];
        var last = DateTime.TryParse(db.GetSetting(UploadedSetting, ""), CultureInfo.InvariantCulture, DateTimeStyles.None, out var lastAt)
            ? lastAt : DateTime.MinValue;
        // Sends when forced, changed, or older than RefreshEvery; the hash and time are saved only
        // after the post succeeds.
        if (force || hash != db.GetSetting(HashSetting, "") || DateTime.Now - last > RefreshEvery)
        {
            using var _ = await PostAsync(db, "/d/pc/board", payload).ConfigureAwait(false);
            db.SaveSetting(HashSetting, hash);
            db.SaveSetting(UploadedSetting, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        }
        // Ledger and balance-confirmation errors of the listed kinds are absorbed so they do not
        // fail the sync; other exception types still propagate.
        try
        {
            await UploadLedgersAsync(db, force).ConfigureAwait(false);
            if (await FetchBalanceDocsAsync(db).ConfigureAwait(false) > 0) Changed?.Invoke();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or FormatException)
        {
            // 원장·잔액확인서는 다음 맞추기 때 다시 한다
        }
        // Changed for applied records comes last, after all uploads.
        if (applied > 0) Changed?.Invoke();
        return applied;
    }

    private static List<DeliveryFixLine> FixLines(JsonElement e, string name)
    {
        // A missing or non-array property gives an empty list.
        if (!e.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) return new List<DeliveryFixLine>();
        return list.EnumerateArray().Select(i => new DeliveryFixLine(Str(i, "name"), Str(i, "spec"), Str(i, "unit"), Dec(i, "qty"))).ToList();
    }

    /// <summary>담당자 수정 요청을 서버에서 받아 온다 — 새로 온 것만 알린다.</summary>
    internal static async Task FetchFixesAsync(AppDb db)
    {
        // The server returns the full current list of pending correction requests, with no cursor.
        using var doc = await PostAsync(db, "/d/pc/fixes", new { }).ConfigureAwait(false);
        var fixes = new List<DeliveryFix>();
        if (doc.RootElement.TryGetProperty("fixes", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var e in list.EnumerateArray())
            {
                // created is seconds since the Unix epoch, like the other timestamps.
                var created = DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(e, "created") * 1000)).LocalDateTime;
                fixes.Add(new DeliveryFix(Str(e, "id"), Str(e, "did"), Str(e, "staff"), Str(e, "store"), Str(e, "day"), Str(e, "reason"),
                    Str(e, "old_memo"), Str(e, "memo"), FixLines(e, "old_items"), FixLines(e, "items"), created));
            }
        bool changed;
        List<DeliveryFix> arrived;
        lock (FixLock)
        {
            // changed compares ids in order, so the same requests in another order also count as a
            // change. Example: before [a, b], now [b, c]: changed, and only c arrives, if it was
            // never seen.
            changed = !_fixes.Select(x => x.Id).SequenceEqual(fixes.Select(x => x.Id));
            _fixes = fixes;
            // SeenFixes.Add returns true only for a new id, so arrived holds exactly the first
            // sightings.
            arrived = fixes.Where(x => SeenFixes.Add(x.Id)).ToList();
        }
        // Events fire after the lock is released, so handlers can read PendingFixes.
        if (arrived.Count > 0) FixesArrived?.Invoke(arrived);
        if (changed) Changed?.Invoke();
    }

    /// <summary>수정 요청을 승인하거나 거절한다 — 승인하면 바로 한 번 맞춘다.</summary>
    public static async Task DecideFixAsync(AppDb db, DeliveryFix fix, bool ok, string note = "")
    {
        // The empty using block disposes the response at once; if the post throws, nothing is
        // logged and the request stays in the local list.
        using (await PostAsync(db, "/d/pc/fix-decide", new { id = fix.Id, ok, note }).ConfigureAwait(false)) { }
        db.LogActivity("매출", ok ? "배송 수정 승인" : "배송 수정 거절",
            $"{fix.Staff} · {fix.Store} {fix.Day} 배송: {DeliveryFix.Text(fix.Old)} → {DeliveryFix.Text(fix.New)}"
            + (fix.Reason.Length > 0 ? " (" + fix.Reason + ")" : "") + (note.Length > 0 ? " · " + note : ""));
        // Removed locally right away so the list updates before the next FetchFixesAsync.
        lock (FixLock) { _fixes = _fixes.Where(x => x.Id != fix.Id).ToList(); }
        // After an approval the changed record is pulled in the same call; this waits on SyncGate
        // if a sync is already running.
        if (ok) await SyncOnceAsync(db).ConfigureAwait(false);
        Changed?.Invoke();
    }

    /// <summary>서버에서 받은 배송 기록 하나를 DB 에 반영한다 — 이미 받은 판(rev)은 건너뛴다.</summary>
    internal static bool Apply(AppDb db, JsonElement d)
    {
        // Returns true when the record was stored or its cancellation recorded, false when it was
        // rejected or already current.
        var id = Str(d, "id");
        if (id.Length == 0 || !DateTime.TryParseExact(Str(d, "day"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)) return false;
        // rev is truncated to int; a stored record with the same or a higher rev is left alone, so
        // a replayed page changes nothing. Example: stored rev 3, incoming 3 or 2 is skipped, 4 is
        // applied.
        var rev = (int)Dec(d, "rev");
        var existing = db.GetDeliveryRecord(id);
        if (existing is not null && existing.Rev >= rev) return false;
        // A missing or unparsable pid leaves partner 0.
        long partnerId = 0; long.TryParse(Str(d, "pid"), out partnerId);
        // items keeps the server JSON as raw text; a missing items property becomes "[]", which
        // ShadowLines and UnlinkedBarcodes can parse.
        var items = d.TryGetProperty("items", out var iarr) ? iarr.GetRawText() : "[]";
        // done_at is seconds since the Unix epoch.
        var doneAt = DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(d, "done_at") * 1000)).LocalDateTime;
        // Slip id, slip rev, receipt hash and return slip id are carried over from the stored
        // record, so a new rev keeps its link to existing slips.
        var rec = new DeliveryRecord(id, Str(d, "sid"), Str(d, "staff_name"), day, partnerId, Str(d, "store_label"),
            items, Str(d, "memo"), Flag(d, "photo"), doneAt, rev, Flag(d, "cancelled"),
            existing?.TxId ?? 0, existing?.TxRev ?? 0, existing?.ReceiptHash ?? "", "", "",
            existing?.ReturnTxId ?? 0);
        if (rec.Cancelled)
        {
            // 연결된 전표는 자동으로 지우지 않고 확인하도록 남긴다.
            rec = rec with { Status = rec.TxId > 0 ? "취소됨 — 전표 확인" : "취소됨",
                Note = rec.TxId > 0 ? "담당자가 배송을 취소했습니다. 전표를 지울지 확인하세요." : "" };
            // Saved before the return holds are cleared and the activity logged; the slip itself
            // is left in place.
            db.SaveDeliveryRecord(rec);
            // An empty list removes any return holds recorded for this record.
            db.ReplaceReturnHolds(rec.Id, rec.Day, Array.Empty<(long, decimal, string)>());
            db.LogActivity("매출", "배송 취소", $"{rec.StaffName} · {rec.StoreLabel} {rec.Day:yyyy-MM-dd} 배송을 담당자가 취소" + (rec.TxId > 0 ? $"(전표 #{rec.TxId} 확인)" : ""),
                "transaction", rec.TxId);
            return true;
        }
        // Visit records and records that already have a slip always go through MakeSlip, whatever
        // AutoSlip says.
        var visit = IsVisit(rec.Id);
        // The record is first saved with an interim status: processing when a slip follows,
        // waiting for a slip otherwise.
        db.SaveDeliveryRecord(rec with { Status = AutoSlip(db) || rec.TxId > 0 || visit ? "처리 중" : "전표 대기" });
        if (AutoSlip(db) || rec.TxId > 0 || visit)
        {
            var made = MakeSlip(db, rec);
            // A planned visit keeps MakeSlip's status with a planned-delivery prefix.
            if (visit && Flag(d, "planned"))
                Save(db, made with { Status = "납품 예정 · " + made.Status });
            else if (visit && existing is not null)
            {
                // 방문 기록이 예정과 달라졌으면 전표 메모와 활동 기록에 남긴다.
                var sent = VisitChanges(existing.ItemsJson, rec.ItemsJson);
                // An empty difference string means quantities match the stored version, so nothing
                // is noted.
                if (sent is { Length: > 0 })
                {
                    // The difference goes in front of any note MakeSlip left, joined by " / ".
                    Save(db, made with { Note = "예정과 다름: " + sent + (made.Note.Length > 0 ? " / " + made.Note : "") });
                    db.LogActivity("매출", "방문 납품 확인", $"{rec.StaffName} · {rec.StoreLabel} {rec.Day:yyyy-MM-dd} 예정과 다름: {sent}",
                        "transaction", made.TxId);
                }
            }
        }
        return true;
    }

    /// <summary>배송 기록에서 어느 품목에도 연결되지 않은 바코드 목록</summary>
    internal static List<string> UnlinkedBarcodes(AppDb db, DeliveryRecord rec)
    {
        // rec.ItemsJson must be a JSON array; each code is reported once.
        var missing = new List<string>();
        using var doc = JsonDocument.Parse(rec.ItemsJson);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            var code = Str(e, "bc");
            // A line counts as linked when its k names an existing product; otherwise its bc is
            // listed only if FindProductIdByBarcode does not know it.
            var linked = long.TryParse(Str(e, "k"), out var k) && db.GetProduct(k) is not null;
            if (!linked && code.Length > 0 && db.FindProductIdByBarcode(code) <= 0 && !missing.Contains(code)) missing.Add(code);
        }
        return missing;
    }

    /// <summary>바코드를 품목에 연결하고 전표를 다시 만든다</summary>
    internal static DeliveryRecord LinkBarcode(AppDb db, DeliveryRecord rec, string barcode, long productId)
    {
        // The barcode is saved with quantity 1 and the single-unit label before the slip is
        // rebuilt, so MakeSlip can resolve it.
        db.SaveProductBarcode(barcode, productId, 1m, "낱개", "배송 반품"); db.LogActivity("품목", "바코드 연결", $"배송 반품 바코드 {barcode} → {db.GetProduct(productId)?.Name}");
        // A cancelled record gets no new slip and is returned as is.
        return rec.Cancelled ? rec : MakeSlip(db, rec);
    }

    /// <summary>
    /// Visit records are recognised only by the ordinal "visit-" prefix of their id.
    /// </summary>
    internal static bool IsVisit(string id) => id.StartsWith("visit-", StringComparison.Ordinal);

    internal static bool IsVisitReturnMemo(string memo) => memo.StartsWith(VisitReturnMemo, StringComparison.Ordinal);

    /// <summary>방문 기록의 입고·반품 전표 id — 기존 전표가 반품 줄뿐이면 반품 전표로 본다.</summary>
    private static (long SlipOf, long ReturnOf) VisitSlipIds(AppDb db, DeliveryRecord rec)
    {
        // Cases: a stored return id means both ids are known; a single slip whose lines are all
        // negative is taken as the return slip; anything else is the sale slip. Example: TxId 12
        // with quantities -2 and -1 gives (0, 12).
        if (rec.ReturnTxId > 0) return (rec.TxId, rec.ReturnTxId);
        if (rec.TxId > 0)
        {
            var uploaded = db.GetTransaction(rec.TxId);
            // A slip with no lines stays a sale slip.
            if (uploaded is not null && uploaded.Lines.Count > 0 && uploaded.Lines.All(l => l.Quantity < 0)) return (0, rec.TxId);
        }
        return (rec.TxId, 0);
    }

    /// <summary>방문 기록을 입고 전표와 반품 전표로 나눠 저장한다.</summary>
    private static DeliveryRecord MakeVisitSlips(AppDb db, DeliveryRecord rec, Partner partner, List<TransactionLine> lines, List<(long ProductId, decimal Quantity, string Unit)> holds, List<string> notes, bool check)
    {
        // SaveOne: an id whose slip is gone throws, which the catch below turns into a note; an
        // empty part deletes the existing slip and returns 0; otherwise the slip is inserted or
        // updated with the visit's date, partner and memo.
        long SaveOne(long id, List<TransactionLine> part, string memo)
        {
            var existing = id > 0 ? db.GetTransaction(id) : null;
            if (id > 0 && existing is null) throw new InvalidOperationException($"전표 #{id}가 지워져 있습니다");
            if (part.Count == 0) { if (id > 0) db.DeleteTransaction(id); return 0; }
            return existing is null
                ? db.SaveTransaction(new TransactionDraft(0, rec.Day, TransactionKind.Sale, partner.Id, partner.Name, memo, part), null, null, false)
                : db.SaveTransaction(existing with { Date = rec.Day, PartnerId = partner.Id, PartnerName = partner.Name, Memo = memo, Lines = part }, null, null, false);
        }
        var who = rec.StaffName + (rec.Memo.Length > 0 ? " · " + rec.Memo : "");
        try
        {
            var (txId, retId) = VisitSlipIds(db, rec);
            // Positive quantities go to the sale slip and negative ones to the return slip; lines
            // with quantity 0 go to neither.
            var saledId = SaveOne(txId, lines.Where(l => l.Quantity > 0).ToList(), VisitSaleMemo + who);
            // When the sale slip id changed, the record is saved pointing at it before the return
            // step, so a failure there does not lose the new slip id.
            if (saledId != txId)
                // 입고 전표가 바뀌었으면 반품 전표를 만들기 전에 먼저 기록해 둔다
                rec = Save(db, rec with { TxId = saledId > 0 ? saledId : retId, ReturnTxId = saledId > 0 ? retId : 0,
                    Status = "확인 필요", Note = "반품 전표를 아직 만들지 못했습니다." });
            var returnId = SaveOne(retId, lines.Where(l => l.Quantity < 0).ToList(), VisitReturnMemo + who);
            // Return holds for this record and day are replaced as a whole.
            db.ReplaceReturnHolds(rec.Id, rec.Day, holds);
            // Names whichever of the two slips exist, joined by " · " only when both do.
            var made = (saledId > 0 ? $"입고 전표 #{saledId}" : "") + (saledId > 0 && returnId > 0 ? " · " : "") + (returnId > 0 ? $"반품 전표 #{returnId}" : "");
            db.LogActivity("매출", "방문 전표", $"{rec.StaffName} · {partner.Name} {rec.Day:yyyy-MM-dd} 방문 → {made}",
                "transaction", saledId > 0 ? saledId : returnId);
            // notes is the caller's list and is changed in place, with the slip summary first.
            notes.Insert(0, made);
            if (holds.Count > 0) notes.Add($"파손·유통기한 반품 {holds.Count}줄은 팔 수 있는 재고로 돌리지 않음(재고 조정 '반품 불량')");
            // With a sale slip, TxId is the sale slip and ReturnTxId the return slip; without one,
            // the return slip moves into TxId and ReturnTxId is 0. TxRev records the rev the slips
            // were built from.
            return Save(db, rec with { TxId = saledId > 0 ? saledId : returnId, ReturnTxId = saledId > 0 ? returnId : 0, TxRev = rec.Rev,
                Status = check ? "전표 · 확인 필요" : "전표", Note = string.Join(" / ", notes) });
        }
        catch (Exception e) when (e is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only InvalidOperationException and SqliteException become a note; slips saved before
            // the failure stay.
            return Save(db, rec with { Status = "확인 필요", Note = "전표를 만들지 못했습니다: " + e.Message });
        }
    }

    /// <summary>예정과 실제 배송의 수량 차이를 한 줄로 적는다.</summary>
    internal static string VisitChanges(string oldJson, string newJson)
    {
        // Format example: 1234.5 prints as 1,234.5 and 2 as 2.
        string Q(decimal v) => v.ToString("#,0.###", CultureInfo.InvariantCulture);
        var oldQty = ShadowLines(oldJson);
        var newQty = ShadowLines(newJson);
        var changes = new List<string>();
        // Keys from both sides; a key present on one side counts as 0 on the other, so a new line
        // reads 0→3.
        foreach (var code in oldQty.Keys.Concat(newQty.Keys).Distinct())
        {
            var was = oldQty.GetValueOrDefault(code);
            var now = newQty.GetValueOrDefault(code);
            // Name from the new version, else from the old one.
            var name = now.Name ?? was.Name ?? "";
            if (was.Qty != now.Qty) changes.Add($"{name} {Q(was.Qty)}→{Q(now.Qty)}");
            if (was.Ret != now.Ret) changes.Add($"{name} 반품 {Q(was.Ret)}→{Q(now.Ret)}");
        }
        // Empty when nothing differs.
        return string.Join(", ", changes);
    }

    // -- 방문 예정 --

    /// <summary>서버에 올라온 방문 예정 목록을 받아 온다.</summary>
    internal static async Task<List<DeliveryVisit>> FetchVisitsAsync(AppDb db)
    {
        // The server returns the whole current list; nothing is stored locally.
        using var doc = await PostAsync(db, "/d/pc/visits", new { }).ConfigureAwait(false);
        var items = new List<DeliveryVisit>();
        if (doc.RootElement.TryGetProperty("visits", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var e in list.EnumerateArray())
            {
                // Entries with a non-numeric pid or a plan_day not in yyyy-MM-dd are skipped.
                if (!long.TryParse(Str(e, "pid"), out var pid)
                    || !DateTime.TryParseExact(Str(e, "plan_day"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var planDay)) continue;
                // GetProperty throws when items is missing, which ends the whole fetch.
                items.Add(new DeliveryVisit(Str(e, "id"), Str(e, "staff"), pid, Str(e, "store"), planDay,
                    e.GetProperty("items").GetRawText(), Str(e, "memo"),
                    DateTimeOffset.FromUnixTimeMilliseconds((long)(Dec(e, "at") * 1000)).LocalDateTime));
            }
        return items;
    }

    /// <summary>방문 예정을 확정하고, 만들어진 배송 기록 id 를 돌려받는다.</summary>
    internal static async Task<string> ConfirmVisitAsync(AppDb db, string id, DateTime day)
    {
        // The server creates the delivery record; its id comes back as did, or "" when absent.
        using var doc = await PostAsync(db, "/d/pc/visit-confirm", new { id, day = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) }).ConfigureAwait(false);
        return Str(doc.RootElement, "did");
    }

    /// <summary>방문 예정을 버린다.</summary>
    internal static async Task DiscardVisitAsync(AppDb db, string id)
    {
        using var _ = await PostAsync(db, "/d/pc/visit-discard", new { id }).ConfigureAwait(false);
    }

    // -- 영수증 --
    private static DeliveryRecord Save(AppDb db, DeliveryRecord rec) { db.SaveDeliveryRecord(rec); return rec; }

    /// <summary>배송 기록의 영수증 본문과 그 지문 — 전표가 없으면 null.</summary>
    internal static (object Payload, string Hash)? Receipt(AppDb db, DeliveryRecord rec)
    {
        // Returns null when the slip is not found.
        var tx = db.GetTransaction(rec.TxId);
        if (tx is null) return null;
        // 반품 전표가 따로 있으면 그 줄도 함께 싣는다.
        var ret = rec.ReturnTxId > 0 ? db.GetTransaction(rec.ReturnTxId) : null;
        // Return slip lines follow the sale lines, so total is the net of both.
        var lines = (ret is null ? tx.Lines : tx.Lines.Concat(ret.Lines) as IEnumerable<TransactionLine>).ToList();
        var items = lines.Select(l => new { name = l.ProductName, spec = l.Spec, unit = l.Unit, qty = l.Quantity, price = l.UnitPrice, amount = l.Amount }).ToArray();
        var total = lines.Sum(l => l.Amount);
        // 받을 금액은 이 전표까지의 미수로 다시 구한다 — 단가나 받을 금액을 보내지 않으면 비운다.
        var balance = ReceiptBalance(db) && ReceiptPrice(db)
            ? db.GetReceivableThrough(tx.PartnerId, Math.Max(tx.Id, ret?.Id ?? 0)) : (decimal?)null;
        // balance is the receivable through the higher of the two slip ids, and prev_bal = bal −
        // total: 80,000 and 30,000 give 50,000. When balances are off, balance is null and
        // prev_bal is null too, since decimal? arithmetic with null yields null.
        var payload = new { did = rec.Id, slip = rec.TxId.ToString(CultureInfo.InvariantCulture), total, lines = items, prev_bal = balance - total, bal = balance };
        // The hash is stored as ReceiptHash after upload, so an unchanged receipt is not sent
        // again.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(payload))))[..16];
        return (payload, hash);
    }

    private static async Task UploadReceiptsAsync(AppDb db)
    {
        var pending = new List<(DeliveryRecord Rec, object Payload, string Hash)>();
        // Only records with slips from the last 14 days; any whose receipt hash differs, including
        // one never uploaded, is queued.
        foreach (var r in db.GetDeliveryRecordsWithSlip(DateTime.Today.AddDays(-14)))
        {
            if (Receipt(db, r) is not (var payload, var hash)) continue;
            if (hash != r.ReceiptHash) pending.Add((r, payload, hash));
        }
        // Up to 100 receipts per request.
        foreach (var chunk in pending.Chunk(100))
        {
            using var doc = await PostAsync(db, "/d/pc/receipt", new { receipts = chunk.Select(x => x.Payload).ToArray() }).ConfigureAwait(false);
            // Each record is read again before saving the hash, so fields written since the list
            // was taken are kept; a failing chunk throws and leaves its records and later chunks
            // unmarked.
            foreach (var (rec, _, hash) in chunk) db.SaveDeliveryRecord((db.GetDeliveryRecord(rec.Id) ?? rec) with { ReceiptHash = hash });
        }
    }

    private static async Task FetchPhotosAsync(AppDb db)
    {
        int fetched = 0;
        // Only today's and yesterday's records are checked, today first.
        foreach (var rec in db.GetDeliveryRecords(DateTime.Today).Concat(db.GetDeliveryRecords(DateTime.Today.AddDays(-1))))
        {
            // At most 10 photos are downloaded per call; records without a photo flag, cancelled
            // ones and ones already on disk are passed over.
            if (!rec.Photo || rec.Cancelled || File.Exists(PhotoPath(rec.Id)) || fetched >= 10) continue;
            try
            {
                using var doc = await PostAsync(db, "/d/pc/photo", new { id = rec.Id }).ConfigureAwait(false);
                var jpeg = Str(doc.RootElement, "jpeg");
                // An empty jpeg skips this record without counting it.
                if (jpeg.Length == 0) continue;
                Directory.CreateDirectory(PhotoDir);
                await File.WriteAllBytesAsync(PhotoPath(rec.Id), Convert.FromBase64String(jpeg)).ConfigureAwait(false);
                fetched++;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or FormatException) { /* 받지 못한 사진만 건너뛴다 */ }
        }
    }

    /// <summary>품목별(품목이 없으면 바코드별) 배송 수량과 반품 수량.</summary>
    internal static Dictionary<string, (string? Name, decimal Qty, decimal Ret)> ShadowLines(string json)
    {
        var result = new Dictionary<string, (string? Name, decimal Qty, decimal Ret)>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            // Lines with a product id are keyed by it, others by "?" plus the barcode.
            var key = Str(e, "k") is { Length: > 0 } k ? k : "?" + Str(e, "bc");
            var qty = Dec(e, "qty");
            (string? Name, decimal Qty, decimal Ret) cur = result.GetValueOrDefault(key, (Str(e, "name"), 0m, 0m));
            // Negative quantities add to Ret as positive amounts and others add to Qty; the first
            // line of a key supplies the name. Example: k 7 qty 4 and k 7 qty -1 give (name, 4,
            // 1).
            result[key] = qty < 0 ? (cur.Name, cur.Qty, cur.Ret - qty) : (cur.Name, cur.Qty + qty, cur.Ret);
        }
        return result;
    }
    /// <summary>
    /// Message for a staff member with the company name, PIN and link; the link comes last on its
    /// own line.
    /// </summary>
    internal static string GuideText(AppDb db, DeliveryStaff s) =>
        $"{s.Name} 님, {db.GetSetting("company.name", "").Trim()} 배송 기록 링크예요.\n" +
        $"1) 폰에서 아래 링크를 열고\n2) 고유 코드 {s.Pin} 를 넣은 뒤 '이 폰 기억하기'를 켜 두세요.\n" +
        $"배송할 때마다 거래처를 선택해 수량만 넣고 [배송 완료]를 누르면 돼요(사진은 선택).\n{s.Link}";
}
