/*
 * Runs a weekly check for active partners whose businesses are suspended or closed. RefreshSoon
 * starts RunAsync in the background when Due allows. RunAsync sends partner numbers to
 * BizCheckClient in batches, and Merge stores only 02 and 03 results as JSON in a setting. Hits
 * joins that list back to active partners and their balances for the dialog and Alert, and Dismiss
 * hides entries until their state code changes.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>거래처 휴/폐업 감시 — 매주 1회 국세청 일괄 조회.</summary>
internal static class BizWatch
{
    internal const string CheckedKey = "bizwatch.checked";
    internal const string TriedKey = "bizwatch.tried";
    internal const string FoundKey = "bizwatch.found";
    // 잔액 남은 곳을 알려면 사업자번호가 있는 거래처 전부 조회 — 100개씩 묶어 10번까지.
    internal const int EveryDays = 7;
    internal const int BatchSize = 100;
    internal const int MaxBatches = 10;
    internal sealed record Found(string BizNo, string Code, string State, string Closed, string Since, bool Dismissed);
    internal sealed record Hit(Found Status, IReadOnlyList<Partner> Partners, decimal Balance)
    {
        internal string Names => string.Join(", ", Partners.Select(p => p.Name).Distinct());
        internal string Label => Status.Code == "03" ? "폐업" : "휴업";

        /// <summary>
        /// Expects an eight-character yyyyMMdd closing date and inserts hyphens; any other length,
        /// including empty, shows nothing.
        /// </summary>
        internal string ClosedText => Status.Closed.Length != 8 ? ""
            : $"{Status.Closed[..4]}-{Status.Closed.Substring(4, 2)}-{Status.Closed[6..]}";
    }

    /// <summary>
    /// Set to 1 while a background run is in progress; RefreshSoon swaps it atomically so
    /// overlapping runs never start.
    /// </summary>
    private static int _running;

    public static event Action? Changed;

    private static DateTime? Day(AppDb db, string key) =>
        DateTime.TryParseExact(db.GetSetting(key, ""), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    internal static bool Due(AppDb db, DateTime today)
    {
        var last = Day(db, CheckedKey);
        if (last != null && (today - last.Value).TotalDays < EveryDays) return false;
        var tried = Day(db, TriedKey);
        // TriedKey allows one attempt per day, so a run that failed before saving CheckedKey is
        // retried tomorrow rather than on every call today.
        return tried == null || tried.Value < today;
    }

    public static void RefreshSoon(AppDb db)
    {
        if (!Due(db, DateTime.Today) || Interlocked.Exchange(ref _running, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            // Exceptions are swallowed, and the flag is cleared in finally so a failed run does
            // not block later ones.
            try { await RunAsync(db, DateTime.Today); }
            catch { }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    internal static async Task RunAsync(AppDb db, DateTime today)
    {
        db.SaveSetting(TriedKey, today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        var own = TaxInvoiceRules.Digits(db.GetSetting("company.business_number", ""));
        var balances = db.GetPartnerBalances();
        // Only ten-digit numbers that differ from the company's own are kept, and duplicates
        // become one query. Numbers where any partner has a nonzero balance go first, and the 1000
        // cap equals MaxBatches times BatchSize.
        var numbers = db.GetPartners().Where(p => p.IsActive)
            .Select(p => (No: TaxInvoiceRules.Digits(p.BusinessNumber),
                Owed: balances.GetValueOrDefault(p.Id) != 0))
            .Where(x => x.No.Length == 10 && x.No != own)
            .GroupBy(x => x.No).OrderByDescending(g => g.Any(x => x.Owed)).Select(g => g.Key).Take(1000).ToList();
        var results = new List<BizStatus>();
        // Batches are awaited one after another; an exception skips Merge and CheckedKey, leaving
        // the stored list as it was.
        foreach (var batch in numbers.Chunk(BatchSize))
            results.AddRange(await BizCheckClient.StatusAsync(db, batch));
        Merge(db, results, today);
        db.SaveSetting(CheckedKey, today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        Changed?.Invoke();
    }

    /// <summary>확인 결과와 저장해 둔 결과를 합친다 — 같은 상태로 다시 나온 곳은 처음 인지한 날짜와 숨김 여부를 그대로 이어 간다.</summary>
    internal static void Merge(AppDb db, IEnumerable<BizStatus> results, DateTime today)
    {
        var prev = Load(db).GroupBy(f => f.BizNo).ToDictionary(g => g.Key, g => g.First());
        var found = new List<Found>();
        foreach (var r in results.Where(r => r.StateCode is "02" or "03").DistinctBy(r => r.BizNo))
        {
            // Keeps the earlier Since and dismissal only when the code is unchanged, so a move
            // from 02 to 03 resurfaces with today's date. Numbers missing from this run drop out
            // entirely.
            var kept = prev.TryGetValue(r.BizNo, out var last) && last.Code == r.StateCode;
            found.Add(new(r.BizNo, r.StateCode, r.State, r.ClosedDate,
                kept ? last!.Since : today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), kept && last!.Dismissed));
        }
        db.SaveSetting(FoundKey, JsonSerializer.Serialize(found));
    }

    internal static List<Found> Load(AppDb db)
    {
        try { return JsonSerializer.Deserialize<List<Found>>(db.GetSetting(FoundKey, "[]")) ?? new(); }
        catch (JsonException) { return new(); }
    }

    internal static List<Hit> Hits(AppDb db, bool includeDismissed = false)
    {
        var found = Load(db).Where(f => includeDismissed || !f.Dismissed).ToList();
        if (found.Count == 0) return new();
        // Found numbers that no longer belong to an active partner are dropped, and a number
        // shared by several partners sums their balances.
        var byNo = db.GetPartners().Where(p => p.IsActive)
            .GroupBy(p => TaxInvoiceRules.Digits(p.BusinessNumber)).ToDictionary(g => g.Key, g => g.ToList());
        // After the balance key, codes sort descending so closed (03) precede suspended (02), and
        // the yyyy-MM-dd Since strings sort newest first.
        var balances = db.GetPartnerBalances();
        // 잔액이 남은 곳을 위로 — 따로 받아 적을 일이 없는 곳은 그 다음.
        return found.Where(f => byNo.ContainsKey(f.BizNo))
            .Select(f => new Hit(f, byNo[f.BizNo], byNo[f.BizNo].Sum(p => balances.GetValueOrDefault(p.Id))))
            .OrderByDescending(h => h.Balance != 0).ThenByDescending(h => h.Status.Code).ThenByDescending(h => h.Status.Since).ToList();
    }

    internal static void Dismiss(AppDb db, IEnumerable<string> bizNos)
    {
        var ids = bizNos.ToHashSet();
        var all = Load(db).Select(f => ids.Contains(f.BizNo) && !f.Dismissed ? f with { Dismissed = true } : f).ToList();
        db.SaveSetting(FoundKey, JsonSerializer.Serialize(all));
    }

    /// <summary>대시보드·바로차기에 보여 줄 알림 문구 — 잔액이 남은 곳을 함께 센다.</summary>
    internal static (string Title, string Detail)? Alert(AppDb db)
    {
        var hits = Hits(db);
        if (hits.Count == 0) return null;
        // Only the first two hits are named. An eight-digit closing date adds month/day, and
        // int.Parse drops leading zeros, so 0105 becomes (1/5).
        var head = string.Join(" · ", hits.Take(2).Select(h => h.Names + " " + h.Label
            + (h.Status.Closed.Length == 8 ? $"({int.Parse(h.Status.Closed.Substring(4, 2))}/{int.Parse(h.Status.Closed[6..])})" : "")));
        var more = hits.Count > 2 ? $" 외 {hits.Count - 2}곳" : "";
        int owed = hits.Count(h => h.Balance != 0);
        return ($"거래처 휴·폐업 {hits.Count}곳",
            head + more + (owed > 0 ? $"\n잔액 남은 곳 {owed}곳" : ""));
    }
}
