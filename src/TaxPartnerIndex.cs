/*
 * Groups a period's tax invoice records by partner key into list entries and attaches the trading
 * partner cards (stores and suppliers) that match each key, either by 10-digit business number or,
 * when a card has none, by trimmed name under an "이름:" key. Build counts issued sales and purchase
 * documents per partner, takes the display name from a record's card or the newest record, can add
 * cards that have no invoices, and sorts the result by name. Make derives each entry's status
 * mark, Matches filters entries by a search query, and MarkFromSaved and CheckedAt read a saved
 * "date|result" string.
 */
namespace JalvaTec;

/// <summary>
/// 거래처별 매출·매입 건수 목록 — 세금계산서 이력을 거래처(사업자번호)로 묶는다.
/// </summary>
static class TaxPartnerIndex
{
    /// <summary>발급분(작성·취소 아님).</summary>
    internal static bool Counted(TaxInvoiceRecord r) => r.Status is not ("취소" or "작성");
    /// <summary>
    /// Tax-exempt records ("면세") are counted as 계산서, and every other tax type as 세금계산서.
    /// </summary>
    static string KindName(TaxInvoiceRecord r) => r.TaxType == "면세" ? "계산서" : "세금계산서";
    /// <summary>"매출: 세금계산서 3 · 계산서 1 (건수에서 뺀 것: 임시보관 1)" — 같은 거래처·방향 안에서 종류별로 센다.</summary>
    internal static string DetailOf(IReadOnlyCollection<TaxInvoiceRecord> recs)
    {
        var parts = new List<string>();
        foreach (var dir in new[] { "매출", "매입" })
        {
            // Any direction other than 매출 falls under 매입, the same split Build uses for purchases,
            // and a direction with no records adds no line.
            var rows = recs.Where(r => (r.Direction == "매출") == (dir == "매출")).ToList();
            if (rows.Count == 0) continue;
            // Only issued records are grouped by kind, and ordering on the boolean key puts 세금계산서
            // ahead of 계산서.
            var kinds = rows.Where(Counted).GroupBy(KindName)
                .OrderByDescending(g => g.Key == "세금계산서")
                .Select(g => $"{g.Key} {g.Count()}").ToList();
            var extra = new List<string>();
            int temp = rows.Count(r => r.Status == "작성");
            if (temp > 0) extra.Add($"임시보관 {temp}");
            int canc = rows.Count(r => r.Status == "취소");
            if (canc > 0) extra.Add($"취소 {canc}");
            // 발급분은 있는데 건수에서 왜 빠졌는지를 숨기지 않는다 — 종류 칸도 비우지 않는다.
            parts.Add(dir + ": " + (kinds.Count > 0 ? string.Join(" · ", kinds) : "발급분 없음")
                      + (extra.Count > 0 ? " (건수에서 뺀 것: " + string.Join(" · ", extra) + ")" : ""));
        }
        return string.Join("\n", parts);
    }
    static bool IsTrading(Partner p) => p.Kind is PartnerKind.Store or PartnerKind.Supplier;

    /// <summary>이 거래처에 연결할 수 있는 열 거래처 — 사업자번호가 같으면 한 사람으로 묶는다.</summary>
    internal static List<Partner> CardsFor(IEnumerable<Partner> cards, string key)
    {
        // A key starting with "이름:" stands for a partner without a 10-digit number, so only cards
        // whose number does not reduce to 10 digits and whose trimmed name equals the rest of the
        // key are returned.
        string? name = key.StartsWith("이름:", StringComparison.Ordinal)
            ? key["이름:".Length..].Trim() : null;
        // Active cards come first, then the lowest Id, so a FirstOrDefault on the result picks an
        // active card when there is one.
        return cards.Where(IsTrading)
            .Where(p => name is null
                ? TaxInvoiceRules.Digits(p.BusinessNumber) == key
                : TaxInvoiceRules.Digits(p.BusinessNumber).Length != 10 && p.Name.Trim() == name)
            .OrderByDescending(p => p.IsActive).ThenBy(p => p.Id).ToList();
    }

    internal static List<Entry> Build(IEnumerable<TaxInvoiceRecord> period, IReadOnlyList<Partner> cards,
        Func<TaxInvoiceRecord, Partner?> cardOf, Func<string, string> markOf, bool includeIdle)
    {
        var trading = cards.Where(IsTrading).ToList();
        var seen = new Dictionary<string, Entry>();
        foreach (var g in period.GroupBy(TaxInvoiceNav.PartnerKey))
        {
            // The list is sorted newest first by issue date, then by Id, so the newest record's
            // card is preferred and rows[0] gives the fallback name.
            var rows = g.OrderByDescending(x => x.IssueDate).ThenByDescending(x => x.Id).ToList();
            var own = CardsFor(trading, g.Key);
            var card = rows.Select(cardOf).FirstOrDefault(c => c != null) ?? own.FirstOrDefault();
            string shownName = card != null && card.Name.Trim().Length > 0 ? card.Name.Trim() : rows[0].PartnerName.Trim();
            // Sales counts only issued 매출 records, and purchases count issued records of any other
            // direction, while Docs keeps every record.
            seen[g.Key] = Make(g.Key, shownName,
                rows.Count(x => x.Direction == "매출" && Counted(x)),
                rows.Count(x => x.Direction != "매출" && Counted(x)), own, markOf) with {
                    Docs = rows.Count, Detail = DetailOf(rows)
                };
        }
        if (includeIdle)
        {
            // 사업자번호로 묶고, 없으면 이름으로 묶는다 — 이름도 빈 것(이름:)은 빼고 만든다.
            foreach (var grp in trading.GroupBy(p =>
                         { string d = TaxInvoiceRules.Digits(p.BusinessNumber); return d.Length == 10 ? d : "이름:" + p.Name.Trim(); }))
                if (!seen.ContainsKey(grp.Key) && grp.Key != "이름:")
                {
                    // Each card in the group passes CardsFor's filter for its own key, so own
                    // holds at least that card and own[0] exists.
                    var own = CardsFor(trading, grp.Key);
                    seen[grp.Key] = Make(grp.Key, own[0].Name.Trim(), 0, 0, own, markOf);
                }
        }
        return seen.Values.OrderBy(e => e.Name, StringComparer.CurrentCulture).ThenBy(e => e.BizNo, StringComparer.Ordinal).ToList();
    }

    /// <summary>Docs: 그 거래처의 이력 전체 건수(임시보관·취소 포함) / Detail: 방향·종류별 분포.</summary>
    internal sealed record Entry(string Key, string Name, string BizNo, int Sales, int Purchase,
        bool Active, bool HasCard, string Mark, int Docs = 0, string Detail = "");

    static Entry Make(string key, string name, int sales, int purchase, List<Partner> own, Func<string, string> markOf)
    {
        string biz = key.StartsWith("이름:", StringComparison.Ordinal) ? "" : key;
        // With no cards the entry counts as active; with cards, it is active only when at least
        // one of them is active.
        bool active = own.Count == 0 || own.Any(p => p.IsActive);
        // Name keys, and any key that is not 10 characters long, get no lookup mark and an empty
        // BizNo.
        string mark = biz.Length == 10 ? markOf(biz) : "";
        if (mark.Length == 0 && !active) mark = "중지";   // 열 거래처가 모두 중지됨 — 조회 표시가 없을 때만
        return new Entry(key, name, biz.Length == 10 ? InputFormat.BusinessNumber(biz) : "",
            sales, purchase, active, own.Count > 0, mark);
    }

    internal static bool Matches(Entry e, string query)
    {
        var q = query.Replace(" ", "").Trim();
        if (q.Length == 0) return true;
        var name = e.Name.Replace(" ", "");
        if (name.Contains(q, StringComparison.CurrentCultureIgnoreCase)) return true;
        // A query made only of consonants from ㄱ to ㅎ is compared with ScaleCatalog.Chosung of the
        // space-free name.
        if (q.All(c => c >= 'ㄱ' && c <= 'ㅎ') && ScaleCatalog.Chosung(name).Contains(q, StringComparison.Ordinal)) return true;
        string d = TaxInvoiceRules.Digits(q);
        // A digit search needs at least 3 digits and nothing but digits and hyphens, so "123-45"
        // becomes 12345 on both sides and is looked up in the BizNo digits, while "a123" fails.
        return d.Length >= 3 && d.Length == q.Replace("-", "").Length
               && TaxInvoiceRules.Digits(e.BizNo).Contains(d, StringComparison.Ordinal);
    }

    /// <summary>저장해 둔 "2026-07-10|휴업" → "휴업". 구형 저장값·미확인은 "".</summary>
    internal static string MarkFromSaved(string saved)
    {
        int i = saved.IndexOf('|');
        if (i < 0) return "";
        string tail = saved[(i + 1)..];
        // 폐업 is checked before 휴업, so a tail that contains both reads as 폐업.
        return tail.Contains("폐업") ? "폐업" : tail.Contains("휴업") ? "휴업"
            : tail.Contains("등록되지 않은") ? "미등록" : "";
    }

    /// <summary>저장해 둔 "2026-07-10|폐업"에서 확인일 "2026-07-10".</summary>
    internal static string CheckedAt(string saved)
    {
        int i = saved.IndexOf('|');
        // When '|' is missing or is the first character, the result is ""; otherwise it is at most
        // the first 10 characters before the '|'.
        return i > 0 ? saved[..Math.Min(10, i)] : "";
    }
}
