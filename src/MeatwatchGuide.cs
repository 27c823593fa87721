namespace JalvaTec;

/// <summary>
/// Text of the report tab so the buttons explain themselves. The op
/// walks every morning and the whole feature only pays off if they know
/// what order to do it in.
/// </summary>
internal static class MeatwatchGuide
{
    public const string HowTo =
        "이 화면 쓰는 법\n" +
        "① [사이트 자료 받기]: 사이트 매입 목록과 장부를 맞춰 봅니다(사이트는 바꾸지 않음). 표의 '할 일' 칸을 따르세요.\n" +
        "② [신고 파일 만들기]: 업체에 판 것(매출)과 체크한 '장부에만 있음' 매입으로 일괄등록 파일을 만듭니다.\n" +
        "③ [사이트 열어 올리기] → 사이트에서 [일괄등록]은 직접 누르고, ④ 목록에서 확인한 뒤 [신고 완료 표시].";
    public const string NothingToReport = "신고할 매출이 없습니다 — 매입만 하는 매장은 ① 대조만 하면 됩니다";
    public const string SiteOnlyHint = "거래처가 이미 신고함(자동매입) — 사이트에선 할 일 없음. 바로장부에 매입만 넣으세요";
    public const string SameHint = "완료 — 사이트에 이미 등록됨(거래처 신고·자동매입), 할 일 없음";
    public const string LedgerOnlyHint = "거래처가 아직 신고 안 함 — 먼저 거래처에 요청, 안 되면 체크해서 ②에 포함";
    public const string WeightDiffHint = "명세서 확인, 사이트가 틀리면 거래처에 정정 요청";

    /// <summary>
    /// States other than these four, including empty or null, get an empty hint rather than an
    /// error, so a label spelled differently elsewhere just shows no hint.
    /// </summary>
    public static string Hint(string state) => state switch
    {
        "일치" => SameHint,
        "사이트에만 있음" => SiteOnlyHint,
        "장부에만 있음" => LedgerOnlyHint,
        "중량 차이" => WeightDiffHint,
        _ => "",
    };

    /// <summary>
    /// True when ledger-only purchases are ticked, batches are pending,
    /// or a business sale is still unreported or only exported to a file.
    /// </summary>
    public static bool HasSomethingToReport(
        IEnumerable<MeatSaleLine> sales, int tickedLedgerOnly, int pendingBatches)
        => tickedLedgerOnly > 0 || pendingBatches > 0
           || System.Linq.Enumerable.Any(sales, l => l.Business && (l.State is "미신고" or "파일 만듦"));

    /// <summary>
    /// Ledger rows with stock, ranked by how well they fit the site row
    /// (supplier, trace number, part name, date distance, weight), best
    /// first and then by date. Ranked, not filtered to exactly one.
    /// </summary>
    public static List<MeatTradeRow> LotCandidates(MeatSiteRow site, IEnumerable<MeatTradeRow> rows)
    {
        // Only letters and digits are compared, so spacing, brackets or punctuation in a name
        // cannot block the supplier and part matches below.
        var partner = Compact(site.Partner);
        var part = Compact(site.Part);
        return rows
            .Where(x => x.Qty > 0)
            .OrderByDescending(x =>
            {
                // Best case is 200 (trace) + 100 (supplier) + 30 (part) + 20 (weight) = 350, less
                // the date penalty.
                var score = 0;
                var sup = Compact(x.Supplier);
                // Both lengths are checked because Contains with an empty string is always true,
                // and an empty name would otherwise match every supplier.
                if (partner.Length > 0 && sup.Length > 0 &&
                    (sup.Contains(partner, StringComparison.Ordinal)
                     || partner.Contains(sup, StringComparison.Ordinal)))
                {
                    score += 100;
                }
                // A trace number taken from the lots does not count as an exact match.
                if (!x.TraceFromLots && MeatwatchRows.NormalizeTrace(x.TraceNo) == site.TraceNo)
                {
                    score += 200;
                }
                if (part.Length > 0 && Compact(x.Name).Contains(part, StringComparison.Ordinal))
                {
                    score += 30;
                }
                if (site.Date is { } d)
                {
                    // Two points per day apart, capped at 30 days; a lot 3 days off loses 6, and
                    // one 40 days off loses 60.
                    score -= Math.Min(30, (int)Math.Abs((x.Date.Date - d.Date).TotalDays)) * 2;
                }
                // Within 0.1 kg inclusive, so 12.3 against 12.4 still counts.
                if (site.Kg > 0 && x.WeightKg > 0 && Math.Abs(x.WeightKg - site.Kg) <= 0.1m)
                {
                    score += 20;
                }
                return score;
            })
            .ThenBy(x => x.Date)
            .ToList();
    }

    /// <summary>
    /// Editor defaults for a ledger-only row, from what the site already
    /// holds: trace number, total weight, total boxes, and a memo with the
    /// site's date, partner and part.
    /// </summary>
    public static string[] LotPrefill(MeatReconRow r)
    {
        var s = r.FirstSite;
        // The weight is the total over every site row, and a total of zero leaves the field blank
        // instead of showing 0. The current culture matches how the dialog's answer is parsed.
        var kg = r.SiteRows.Sum(x => x.Kg);
        return
        [
            r.TraceNo,
            kg > 0 ? kg.ToString(System.Globalization.CultureInfo.CurrentCulture) : "",
            r.SiteRows.Sum(x => x.Boxes).ToString(System.Globalization.CultureInfo.CurrentCulture),
            $"사이트 매입 목록 {s?.Date:yyyy-MM-dd} {s?.Partner} {s?.Part}".Trim(),
        ];
    }

    /// <summary>
    /// Null counts as empty.
    /// </summary>
    internal static string Compact(string? s) => new(
        (s ?? "").Where(char.IsLetterOrDigit).ToArray());
}
