/*
 * Turns pending POS PDA records into purchase ('P') and return ('R') statements without a
 * confirmation step. Run reads the pending groups and handles each group's purchase and return
 * rows separately. Unseen barcodes can become products on the spot, and the supplier is resolved
 * from the partner map. Each statement goes as a JSON body through HhtBatches.Receive, as if a
 * device had posted it. The shared _running flag keeps runs from overlapping, and StartBackground
 * schedules RunQuiet on a timer.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 포스에서 찍은 승인 전 PDA 기록을 공급사·날짜·시각별로 묶어, 확인 화면 없이
/// 자동 '매입승인'/'매입반품승인' 명세서로 만든다(HHT batch_key 자동 생성과 같은 방식).
/// </summary>
internal static class PosPdaImport
{
    public const string KeyPrefix = "pos:";
    public static readonly HhtDevice Device = new(0, "pos-purhht", "포스 수신리스트", "", DateTime.MinValue, DateTime.MinValue, "", false);

    private static int _running;
    private static System.Threading.Timer? _timer;

    /// <summary>
    /// The key makes a run repeatable: Run skips any group and direction whose key already has a
    /// batch.
    /// </summary>
    public static string KeyOf(PdaGroup g, bool isReturn) => $"{KeyPrefix}{g.Supplier}:{g.Day}:{g.Time}:{(isReturn ? "R" : "P")}";
    public static bool IsPosKey(string key) => (key ?? "").StartsWith(KeyPrefix, StringComparison.Ordinal);

    public static int Run(AppDb db, DateTime? today = null)
    {
        // Exchange returns the old value, so a second caller sees 1 and returns 0 at once instead
        // of waiting.
        if (Interlocked.Exchange(ref _running, 1) == 1) return 0; // 이미 도는 중(수동·타이머 겹침 방지)
        try
        {
            var anchor = today ?? DateTime.Today;
            // Passes the day before the anchor; the optional today lets a caller fix the date.
            var groups = PosPdaInbox.ReadAllPending(db, PosPdaInbox.DayOf(anchor.AddDays(-1)));
            if (groups.Count == 0) return 0;

            // Inverts the partner map (partner id → POS supplier code) into supplier code → every
            // partner id mapped to it.
            var children = db.GetPosPartnerMap().GroupBy(kv => kv.Value).ToDictionary(g => g.Key, g => g.Select(kv => kv.Key).ToList());
            var names = db.GetPosSuppliers().GroupBy(s => s.SupCode).ToDictionary(g => g.Key, g => g.First().Name.Trim());
            var productByBarcode = new Dictionary<string, long>();
            // Barcodes are matched after trimming and removing leading zeros, so "00012345" and
            // "12345" share the key "12345". TryAdd keeps the first product met for a key.
            foreach (var (productId, barcode) in db.GetPosItemMap()) productByBarcode.TryAdd(barcode.Trim().TrimStart('0'), productId);
            // 처음 보는 바코드는 자동 생성 설정이 켜져 있으면 그 자리에서 품목을 만든다.
            var cache = PosProductImport.AutoEnabled(db) ? PosProductImport.PosCache(db) : null;

            int inserted = 0;
            foreach (var g in groups)
            foreach (bool isReturn in new[] { false, true })
            {
                // Rows with zero or negative quantity are dropped, which also keeps the later
                // division by Qty away from zero.
                var rows = g.Rows.Where(r => r.IsReturn == isReturn && r.Qty > 0).ToList();
                if (rows.Count == 0) continue;
                var key = KeyOf(g, isReturn);
                if (db.GetHhtBatchByKey(key) != null) continue; // 이미 명세서로 만듦

                if (cache != null)
                    foreach (var r in rows.Where(r => !productByBarcode.ContainsKey(r.Barcode.Trim().TrimStart('0'))))
                    {
                        var pid = PosProductImport.CreateForBarcode(db, r.Barcode, cache);
                        // A result of 0 leaves the barcode unmapped, so the line is sent with
                        // goodsId 0.
                        if (pid > 0) productByBarcode[r.Barcode.Trim().TrimStart('0')] = pid;
                    }

                // Takes the first mapped partner that still exists, is active and is a supplier.
                // It yields 0 when none qualifies or the code has no mapping.
                var supplierId = children.TryGetValue(g.Supplier, out var ids)
                    ? ids.FirstOrDefault(id => { var p = db.GetPartner(id); return p != null && p.IsActive && p.Kind == PartnerKind.Supplier; })
                    : 0L;
                // Day is an int in yyyyMMdd form; ParseExact throws if it is not a valid 8-digit
                // date.
                var input = new
                {
                    key,
                    mode = isReturn ? "R" : "P",
                    tradeDay = DateTime.ParseExact(g.Day.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    supplierId,
                    supplierName = names.TryGetValue(g.Supplier, out var n) && n.Length > 0 ? n : $"포스 공급사 {g.Supplier}",
                    lines = rows.Select(r =>
                    {
                        var barcode = r.Barcode;
                        var pid = productByBarcode.TryGetValue(r.Barcode.Trim().TrimStart('0'), out var p) ? p : 0L;
                        return new
                        {
                            barcode,
                            goodsId = pid,
                            qty = r.Qty,
                            buyPrice = Math.Round((decimal)r.BPrice / r.Qty, 2),
                            salePrice = r.SPrice > 0 ? r.SPrice : (int?)null,
                            note = "포스 " + g.TimeText + " PDA",
                        };
                    }).ToList(),
                };
                var body = JsonSerializer.SerializeToUtf8Bytes(input);
                // Uses the same batch handler a device would, with the POS pseudo-device as
                // sender; only a 200 status counts as inserted.
                var r2 = HhtBatches.Receive(db, new HhtRequest("POST", ["batches"],
                    new System.Collections.Specialized.NameValueCollection(), "", "", body, "127.0.0.1", "localhost"), Device);
                if (r2.Status == 200) inserted++;
            }
            return inserted;
        }
        finally
        {
            // Cleared in finally so an exception does not leave later runs blocked.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>백그라운드 주기에서 한 바퀴 돈다 — 실패하면 -1을 돌려주고 조용히 넘어간다.</summary>
    public static int RunQuiet(AppDb db)
    {
        // While the POS link is locked out it reports 0 without touching the database.
        try { return PosLink.IsLockedOut ? 0 : Run(db); }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            // The description's result is not used; the failure is reported only as -1.
            PosLink.DescribeForSend(ex);
            return -1;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException) { return -1; }
    }

    public static void StartBackground(AppDb db)
    {
        // Creates the timer once; if POS is disabled or not configured at this call, no timer
        // starts.
        if (_timer != null || !PosSettings.IsEnabled(db) || !PosSettings.IsConfigured(db)) return;
        // First run 30 seconds after start, then every 5 minutes; RunQuiet's return value is
        // discarded.
        _timer = new System.Threading.Timer(_ => RunQuiet(db), null, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));
    }
}
