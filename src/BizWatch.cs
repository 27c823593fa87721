/*
 * Checks active partners' business numbers with the tax office about weekly, keeping only
 * suspended ("02") and closed ("03") results as a JSON list in a setting. RefreshSoon runs
 * RunAsync in the background when Due allows and no run is active; RunAsync queries in batches,
 * passes results to Merge, stamps the checked date and raises Changed. Hits joins the stored list
 * to active partners and their balances, and Alert and Rows build on Hits. Dismiss and Deactivate
 * change what later Hits calls return.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>일주일에 한 번, 거래처 사업자번호를 국세청에 조회해 휴업·폐업인 곳을 찾는다.
/// 잔액이 남은 거래처를 먼저 묻고, 결과는 설정에 저장해 두었다가 알림과 목록으로 보여 준다.
/// 이미 비활성인 거래처는 건너뛴다.</summary>
static class BizWatch
{
    internal const string CheckedKey = "bizwatch.checked";
    internal const string TriedKey = "bizwatch.tried";
    /// <summary>
    /// Holds the serialized list of Found records written by Merge and Dismiss.
    /// </summary>
    internal const string FoundKey = "bizwatch.found";
    internal const int EveryDays = 7;
    // 100개씩 10묶음 = 1000개.
    internal const int BatchSize = 100;
    internal const int MaxBatches = 10;
    /// <summary>
    /// Run flag, 0 or 1, swapped with Interlocked so only one background run exists at a time.
    /// </summary>
    static int _running;
    public static event Action? Changed;

    /// <summary>
    /// Returns null when the setting is missing or not in yyyy-MM-dd form, which Due treats as
    /// never done.
    /// </summary>
    static DateTime? Day(AppDb db, string key) =>
        DateTime.TryParseExact(db.GetSetting(key, ""), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Due when the last successful check is absent or at least 7 days old, and no attempt was made
    /// today; a run that fails today still blocks retries until tomorrow.
    /// </summary>
    internal static bool Due(AppDb db, DateTime today) =>
        (Day(db, CheckedKey) is not { } done || (today - done).TotalDays >= EveryDays)
        && (Day(db, TriedKey) is not { } tried || tried < today);

    public static void RefreshSoon(AppDb db)
    {
        // Exchange returns the previous value; 1 means a run is in progress, so this call leaves
        // without touching the flag.
        if (!Due(db, DateTime.Today) || Interlocked.Exchange(ref _running, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try { await RunAsync(db, DateTime.Today); }
            catch { /* 주기 갱신은 부가 기능입니다. 이전 결과는 그대로 보입니다. */ }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    internal static async Task RunAsync(AppDb db, DateTime today)
    {
        // The attempt is recorded before any network call, while CheckedKey is written only after
        // Merge succeeds.
        db.SaveSetting(TriedKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var own = TaxInvoiceRules.Digits(db.GetSetting("company.business_number", ""));
        // Numbers are reduced to digits, must be 10 long and differ from the company's own;
        // duplicates collapse, a number goes first if any partner sharing it has a nonzero
        // balance, and at most 1000 (BatchSize × MaxBatches) are sent.
        var balances = PartnerNetBalance.All(db);
        // 활성 거래처 중 잔액이 남은 곳을 먼저 물어본다.
        var numbers = db.GetPartners(null, "").Where(p => p.IsActive).Select(p =>
            (no: TaxInvoiceRules.Digits(p.BusinessNumber),
             needed: balances.GetValueOrDefault(p.Id) != 0))
            .Where(x => x.no.Length == 10 && x.no != own)
            .GroupBy(x => x.no).OrderByDescending(g => g.Any(x => x.needed)).Select(g => g.Key).Take(1000).ToList();

        var results = new List<BizStatus>();
        // Batches of up to 100 are queried one after another; an exception in any batch ends the
        // run before Merge, so the stored list stays as it was.
        foreach (var batch in numbers.Chunk(BatchSize))
            results.AddRange(await BizCheckClient.StatusAsync(db, batch));

        // Merge replaces the whole list, so numbers no longer suspended or closed drop out.
        Merge(db, results, today);
        db.SaveSetting(CheckedKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        Changed?.Invoke();
    }

    /// <summary>휴업·폐업만 남긴다. 이전과 같은 상태가 이어지면 처음 뜬 날과 숨김 표시를 이어 받고,
    /// 새로 뜨거나 상태가 바뀐 곳은 오늘 날짜로 새로 친다.</summary>
    internal static void Merge(AppDb db, IEnumerable<BizStatus> results, DateTime today)
    {
        var previous = Load(db).GroupBy(x => x.BizNo).ToDictionary(g => g.Key, g => g.First());
        var found = new List<Found>();
        foreach (var r in results.Where(r => r.StateCode is "02" or "03").DistinctBy(r => r.BizNo))
        {
            // Since and Dismissed carry over only when the code is unchanged; a number going from
            // 02 to 03 gets today's date and shows again even if hidden.
            var same = previous.TryGetValue(r.BizNo, out var p) && p.Code == r.StateCode;
            found.Add(new(r.BizNo, r.StateCode, r.State, r.ClosedDate,
                same ? p!.Since : today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                same && p!.Dismissed));
        }
        db.SaveSetting(FoundKey, JsonSerializer.Serialize(found));
    }

    internal static List<Found> Load(AppDb db)
    {
        // A missing setting reads as "[]", and malformed JSON gives an empty list instead of an
        // exception.
        try { return JsonSerializer.Deserialize<List<Found>>(db.GetSetting(FoundKey, "[]")) ?? []; }
        catch (JsonException) { return []; }
    }

    internal static List<Hit> Hits(AppDb db, bool includeDismissed = false)
    {
        var found = Load(db).Where(f => includeDismissed || !f.Dismissed).ToList();
        if (found.Count == 0) return [];
        // Partner records sharing a number form one hit; only active partners count, so
        // deactivated ones stop appearing.
        var byNo = db.GetPartners(null, "").Where(p => p.IsActive)
            .GroupBy(p => TaxInvoiceRules.Digits(p.BusinessNumber)).ToDictionary(g => g.Key, g => g.ToList());
        var balances = PartnerNetBalance.All(db);
        // Balances are summed over a number's partners; order is nonzero balance first, then
        // closed before suspended, then most recent Since.
        return found.Where(f => byNo.ContainsKey(f.BizNo))
            .Select(f => new Hit(f, byNo[f.BizNo], byNo[f.BizNo].Sum(p => balances.GetValueOrDefault(p.Id))))
            .OrderByDescending(h => h.Balance != 0)
            .ThenByDescending(h => h.Status.Code).ThenByDescending(h => h.Status.Since).ToList();
    }

    /// <summary>휴업·폐업으로 걸린 거래처를 한 줄씩 내주고, 잔액·최근 거래일·임시저장 전표를 함께 붙인다.
    /// 폐업이면서 붙은 것이 없는 거래처는 정리해도 되는 곳으로 표시한다.</summary>
    internal static List<Row> Rows(AppDb db, PartnerKind? kind = null, bool includeDismissed = false)
    {
        var hits = Hits(db, includeDismissed);
        if (hits.Count == 0) return [];
        var net = PartnerNetBalance.All(db);
        var last = db.AggCachedLastTransactionDates(new DateTime(2000, 1, 1), DateTime.Today.AddYears(1));
        var drafts = db.CleanupPartnerLinkCounts().Drafts;
        return hits.SelectMany(h => h.Partners.Where(p => kind is null || p.Kind == kind).Select(p =>
        {
            var b = net.GetValueOrDefault(p.Id);
            // 폐업일(없으면 1년 전) 뒤에 거래가 있으면 새 번호를 확인하도록 알린다.
            var lastDate = last.TryGetValue(p.Id, out var l) ? (DateTime?)l.Date : null;
            var closed = DateTime.TryParseExact(h.Status.Closed, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var c) ? (DateTime?)c : null;
            // Only closed partners qualify; the cutoff is the closing date, or one year ago when
            // Closed is empty or unparseable.
            var revived = h.Status.Code == "03" && lastDate is { } d && d > (closed ?? DateTime.Today.AddYears(-1));
            var note = new List<string>();
            if (revived) note.Add("폐업 뒤 거래 있음 · 새 번호 확인");
            if (b != 0) note.Add("잔액 있음");
            if (drafts.GetValueOrDefault(p.Id) > 0) note.Add("임시저장 전표 있음");
            // Safe only for closed partners with no note at all; rows sort closed first, safe
            // first, oldest last transaction first (none counts as oldest), then by name.
            return new Row(p, h.Status, b, lastDate, string.Join(" · ", note),
                h.Status.Code == "03" && note.Count == 0);
        })).OrderByDescending(r => r.Status.Code).ThenByDescending(r => r.Safe)
            .ThenBy(r => r.Last ?? DateTime.MinValue)
            .ThenBy(r => r.Partner.Name, StringComparer.CurrentCulture).ToList();
    }

    internal static int Deactivate(AppDb db, IReadOnlyCollection<long> partnerIds)
    {
        var done = db.CleanupDeactivatePartners(partnerIds, "국세청 휴·폐업");
        // Changed is raised only when at least one partner was deactivated.
        if (done > 0) Changed?.Invoke();
        return done;
    }

    internal static void Dismiss(AppDb db, IEnumerable<string> bizNos)
    {
        // Marks matching entries hidden and rewrites the list; Hits then skips them unless
        // includeDismissed is set.
        var set = bizNos.ToHashSet();
        db.SaveSetting(FoundKey, JsonSerializer.Serialize(
            Load(db).Select(f => set.Contains(f.BizNo) ? f with { Dismissed = true } : f).ToList()));
    }

    internal static (string title, string body)? Alert(AppDb db)
    {
        var hits = Hits(db);
        if (hits.Count == 0) return null;
        // When Closed has exactly 8 characters, the last four become month/day with leading zeros
        // dropped, so "0305" shows as "(3/5)".
        string Describe(Hit h) => $"{h.Names} {h.Label}" + (h.Status.Closed is [_, _, _, _, var m1, var m2, var d1, var d2]
            ? $"({int.Parse(string.Concat(m1, m2))}/{int.Parse(string.Concat(d1, d2))})" : "");
        // Names the first two hits and counts the rest, so five hits read as two names plus " 외
        // 3곳".
        var head = string.Join(" · ", hits.Take(2).Select(Describe));
        var extra = hits.Count > 2 ? $" 외 {hits.Count - 2}곳" : "";
        var kept = hits.Count(h => h.Balance != 0);
        return ($"거래처 휴·폐업 {hits.Count}곳", head + extra + (kept > 0 ? $"\n잔액 남은 곳 {kept}곳" : ""));
    }

    /// <summary>
    /// Closed holds the service's yyyyMMdd text as received, while Since uses yyyy-MM-dd.
    /// </summary>
    internal sealed record Found(string BizNo, string Code, string State, string Closed, string Since, bool Dismissed);
    internal sealed record Hit(Found Status, IReadOnlyList<Partner> Partners, decimal Balance)
    {
        internal string Names => string.Join(", ", Partners.Select(p => p.Name).Distinct());
        // 상태코드 '02' 휴업 · '03' 폐업.
        internal string Label => Status.Code == "03" ? "폐업" : "휴업";
        /// <summary>
        /// Reformats an 8-character Closed value with dashes; any other length gives an empty
        /// string.
        /// </summary>
        internal string ClosedText => Status.Closed is [var y1, var y2, var y3, var y4, var m1, var m2, var d1, var d2]
            ? $"{y1}{y2}{y3}{y4}-{m1}{m2}-{d1}{d2}" : "";
    }
    internal sealed record Row(Partner Partner, Found Status, decimal Balance, DateTime? Last, string Note, bool Safe)
    {
        internal string Label => Status.Code == "03" ? "폐업" : "휴업";
    }
}
