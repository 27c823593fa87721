/*
 * Tracks purchases of chosen products for a food traceability report, and keeps its configuration
 * as string settings in AppDb. Each target product has a quantity multiplier and a starting stock.
 * SyncTransaction turns a purchase transaction into FoodIn rows through BuildRows and replaces
 * that transaction's earlier rows while holding a shared lock. WriteExcel writes the "대기" rows
 * that HoldOf finds no problem with to a spreadsheet, then marks them as exported. Stock adds
 * starting stock and recorded receipts, then subtracts converted sales for each target.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

internal static class FoodTrace
{
    public const string EnabledKey = "foodtrace.enabled";
    public const string SinceKey = "foodtrace.since";
    public const string TargetsKey = "foodtrace.targets";
    public const string InTypeKey = "foodtrace.intype";
    public const string StockDoneKey = "foodtrace.stock_done";

    /// <summary>
    /// Per converts one purchased unit into report units, and Start is the opening stock that Stock
    /// adds.
    /// </summary>
    internal sealed record Target(decimal Per = 1m, decimal Start = 0m);

    /// <summary>
    /// Matched as substrings against a product name with its spaces removed. A name qualifies only
    /// if it contains one of these and none of NotWords.
    /// </summary>
    private static readonly string[] Words =
    [
        "분유", "조제유", "조제식", "성장기", "이유식", "영유아", "영아", "유아식", "특수의료", "환자용", "당뇨",
        "균형영양", "영양조제", "뉴케어", "그린비아", "당케어", "엔커버", "하이웨이", "앱솔루트", "임페리얼",
        "아이엠마더", "위드맘", "트루맘", "압타밀", "힙", "베이비", "킨더밀쉬",
    ];

    private static readonly string[] NotWords = ["분유맛", "분유통", "젖병", "기저귀", "물티슈", "과자", "음료"];

    private static string PermitKey(long partnerId) => $"foodtrace.permit.{partnerId}";

    public static bool IsEnabled(AppDb db) => db.GetSetting(EnabledKey, "") == "1";

    /// <summary>
    /// Falls back to today when the setting is missing or not in yyyy-MM-dd form, so with no
    /// setting only purchases dated today or later are synced.
    /// </summary>
    public static DateTime Since(AppDb db) =>
        DateTime.TryParseExact(db.GetSetting(SinceKey, ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : DateTime.Today;

    public static Dictionary<long, Target> Targets(AppDb db)
    {
        try
        {
            // An empty or malformed setting makes Deserialize throw JsonException, which yields an
            // empty map. Keys that are not numbers are dropped, and a Per of zero or less becomes
            // 1, so quantities are never zeroed or negated.
            var raw = JsonSerializer.Deserialize<Dictionary<string, Target>>(db.GetSetting(TargetsKey, "")) ?? [];
            return raw.Where(kv => long.TryParse(kv.Key, out _))
                .ToDictionary(kv => long.Parse(kv.Key, CultureInfo.InvariantCulture),
                              kv => kv.Value with { Per = kv.Value.Per > 0 ? kv.Value.Per : 1m });
        }
        catch (JsonException) { return []; }
    }

    public static void SaveTargets(AppDb db, Dictionary<long, Target> t) =>
        db.SaveSetting(TargetsKey, JsonSerializer.Serialize(
            t.ToDictionary(kv => kv.Key.ToString(CultureInfo.InvariantCulture), kv => kv.Value)));

    /// <summary>
    /// Rewrites the whole map; passing null removes the product.
    /// </summary>
    public static void SetTarget(AppDb db, long productId, Target? t)
    {
        var cur = Targets(db);
        if (t == null) cur.Remove(productId); else cur[productId] = t;
        SaveTargets(db, cur);
    }

    /// <summary>
    /// Partner 0 has no permit. Stored values are filtered to digits again on read.
    /// </summary>
    public static string Permit(AppDb db, long partnerId) =>
        partnerId == 0 ? "" : Digits(db.GetSetting(PermitKey(partnerId), ""));

    public static void SetPermit(AppDb db, long partnerId, string permit) =>
        db.SaveSetting(PermitKey(partnerId), Digits(permit));

    /// <summary>
    /// Null gives "". char.IsDigit also keeps non-ASCII decimal digits.
    /// </summary>
    internal static string Digits(string s) => new((s ?? "").Where(char.IsDigit).ToArray());

    public static bool LooksLikeTarget(string name)
    {
        var n = (name ?? "").Replace(" ", "");
        return Words.Any(w => n.Contains(w, StringComparison.Ordinal))
            && !NotWords.Any(w => n.Contains(w, StringComparison.Ordinal));
    }

    public static List<Product> Candidates(AppDb db)
    {
        var t = Targets(db);
        return db.GetProducts("").Where(p => p.IsActive && !t.ContainsKey(p.Id) && LooksLikeTarget(p.Name)).ToList();
    }

    public static string BarcodeOf(AppDb db, long productId)
    {
        var bs = db.GetProductBarcodes(productId);
        // Prefers a barcode that counts one unit per scan, then the first barcode, then "".
        return (bs.FirstOrDefault(b => b.QtyPerScan == 1) ?? bs.FirstOrDefault())?.Barcode.Trim() ?? "";
    }

    public static void TrySyncTransaction(AppDb db, long transactionId)
    {
        // Every exception is swallowed, so a traceability failure never reaches the caller.
        // Nothing happens while the feature is disabled.
        try { if (IsEnabled(db)) SyncTransaction(db, transactionId); } catch { }
    }

    public static void TryOnTransactionDeleted(AppDb db, long transactionId)
    {
        try { if (IsEnabled(db)) db.ReplaceFoodIns(transactionId, []); } catch { }
    }

    public static void SyncTransaction(AppDb db, long transactionId)
    {
        lock (Gate)
        {
            var tx = db.GetTransaction(transactionId);
            // A missing, non-purchase or too-early transaction has its rows cleared, so editing a
            // transaction out of scope leaves no stale rows.
            if (tx == null || tx.Kind != TransactionKind.Purchase || tx.Date.Date < Since(db).Date)
            {
                db.ReplaceFoodIns(transactionId, []);
                return;
            }
            db.ReplaceFoodIns(transactionId, BuildRows(db, tx));
        }
    }

    public static int Recalculate(AppDb db)
    {
        // Covers Since through the end of today. Returns the number of transactions resynced, not
        // rows, and each sync takes the lock separately.
        var ids = db.GetPurchaseTransactionIdsForFood(Since(db), DateTime.Today.AddDays(1));
        foreach (var id in ids) SyncTransaction(db, id);
        return ids.Count;
    }

    internal static List<FoodIn> BuildRows(AppDb db, TransactionDraft draft)
    {
        var targets = Targets(db);
        var partner = db.GetPartner(draft.PartnerId);
        var permit = Permit(db, draft.PartnerId);
        var due = draft.Date.Date;
        // The report's receipt date comes from PassService.AddBusinessDays with 5, counted from
        // the transaction date.
        var inDate = PassService.AddBusinessDays(db, due, 5);
        var rows = new List<FoodIn>();
        for (var i = 0; i < draft.Lines.Count; i++)
        {
            var l = draft.Lines[i];
            if (l.ProductId == 0 || !targets.TryGetValue(l.ProductId, out var tg) || l.Quantity <= 0) continue;
            // Quantity 3 with Per 12 gives 36, and 2.5 with Per 1 rounds away from zero to 3. The
            // line index i lets rows be matched back to lines. The trace number starts empty and
            // the status starts as "대기".
            var qty = Math.Round(l.Quantity * tg.Per, 0, MidpointRounding.AwayFromZero);
            rows.Add(new FoodIn(0, draft.Id, i, due, l.ProductId, l.ProductName.Trim(), BarcodeOf(db, l.ProductId),
                "", qty, draft.PartnerId, partner?.Name ?? draft.PartnerName, permit, inDate, "대기", "", ""));
        }
        return rows;
    }

    public static string HoldOf(AppDb db, FoodIn r)
    {
        var why = new List<string>();
        // An empty return means the row is ready. A trace number is needed, and a row without a
        // permit needs a partner address of at least 10 characters after trimming.
        if (r.TraceNo.Length == 0) why.Add("이력추적관리번호 없음");
        else if (r.TraceNo.Any(c => !char.IsLetterOrDigit(c))) why.Add("이력번호에 특수문자");
        if (r.Permit.Length == 0 && (db.GetPartner(r.PartnerId)?.Address ?? "").Trim().Length < 10)
            why.Add("입고처 인허가번호나 주소 없음");
        return string.Join(" · ", why);
    }

    /// <summary>
    /// The barcode's digits followed by the expiry date as eight yyyyMMdd digits.
    /// </summary>
    public static string TraceFrom(string barcode, DateTime expiry) =>
        Digits(barcode) + expiry.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    public static readonly string[] ExcelHeaders =
        ["", "입고일자", "식품이력추적관리번호", "제품명", "입고수량", "입고유형", "입고처명", "입고처 주소", "인허가번호", "비고"];

    public static List<FoodIn> ReadyRows(AppDb db) => db.GetFoodIns(true).Where(r => r.Status == "대기" && HoldOf(db, r).Length == 0).ToList();

    public static List<object[]> ExcelRows(AppDb db, IEnumerable<FoodIn> rows)
    {
        var type = db.GetSetting(InTypeKey, "").Trim();
        var list = new List<object[]> { ExcelHeaders.Cast<object>().ToArray() };
        foreach (var r in rows)
        {
            var p = db.GetPartner(r.PartnerId);
            // A missing partner yields "", because null + " " + null trims to empty. The address
            // column is left blank whenever a permit is present.
            var addr = (p?.Address + " " + p?.AddressDetail).Trim();
            list.Add(["", r.InDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture), r.TraceNo, r.ProductName,
                      r.Quantity.ToString("0", CultureInfo.InvariantCulture), type, r.PartnerName,
                      r.Permit.Length > 0 ? "" : addr, r.Permit, ""]);
        }
        return list;
    }

    public static int WriteExcel(AppDb db, string path)
    {
        var rows = ReadyRows(db);
        // No file is written when nothing is ready. Statuses change only after Write returns, so a
        // failed write leaves the rows waiting.
        if (rows.Count == 0) return 0;
        MiniXlsx.Write(path, "입고정보", ExcelRows(db, rows), false);
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        foreach (var r in rows) db.SetFoodInStatus(r.Id, "엑셀 만듦", now);
        return rows.Count;
    }

    // 시작재고 + Σ입고 − Σ매출환산(이력추적 시점 이후). 시작재고는 품목별로 등록한 숫자.
    public static List<StockLine> Stock(AppDb db)
    {
        var since = Since(db);
        // Receipts are summed over all rows except those in "정정 필요", while sales count only from
        // Since.
        var inByProduct = db.GetFoodIns(false).Where(r => r.Status != "정정 필요")
            .GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.Sum(r => r.Quantity));
        var outByProduct = db.GetSaleQtyByProduct(since);
        var lines = new List<StockLine>();
        foreach (var (id, t) in Targets(db))
        {
            var p = db.GetProduct(id);
            var inQty = inByProduct.GetValueOrDefault(id);
            // Math.Round without a mode rounds to even: sales of 2.5 with Per 1 give 2.
            var outQty = Math.Round(outByProduct.GetValueOrDefault(id) * t.Per, 0);
            lines.Add(new StockLine(id, p?.Name ?? $"(품목 {id})", BarcodeOf(db, id), t.Start, inQty, outQty, t.Start + inQty - outQty));
        }
        return lines.OrderBy(s => s.Name, StringComparer.CurrentCulture).ToList();
    }

    public static DateTime? StockDone(AppDb db) =>
        DateTime.TryParseExact(db.GetSetting(StockDoneKey, ""), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Due seven days after the last recorded completion, or after Since if none is recorded.
    /// </summary>
    public static DateTime StockDue(AppDb db) => (StockDone(db) ?? Since(db)).Date.AddDays(7);

    internal sealed record StockLine(long ProductId, string Name, string Barcode, decimal Start, decimal In, decimal Out, decimal Now);
    /// <summary>
    /// Serializes SyncTransaction so two syncs cannot interleave their read and replace of the same
    /// rows.
    /// </summary>
    private static readonly object Gate = new();
}
