/*
 * Finds trading partners and products with no activity since a cutoff, which is today minus a
 * number of months, and turns each one into a candidate row ready for display. Each finder loads
 * its usage, creation dates, import flags and link counts from AppDb in one batch. It then skips
 * inactive records unless asked for them, tests dormancy, and builds the amount text, warnings and
 * a summary of links. Any warning added here makes the row's Safe false, which keeps it out of
 * bulk deactivation. Both finders sort their rows with the same Order method.
 */
namespace JalvaTec;

/// <summary>정리 후보 한 줄 -- 장기 미거래 거래처나 미사용 품목. UI 에 그대로 뿌리므로 이름은 이미 완성된 형태.</summary>
internal sealed record CleanupCandidate(long Id, string Code, string Name, string Group, string LastDate,
                                        int Count, decimal Amount, string AmountText, string Links,
                                        string Memo, string Warning, bool IsActive)
{
    /// <summary>활성 상태이고 경고가 없을 때만 일괄 비활성화 대상</summary>
    public bool Safe => IsActive && Warning.Length == 0;
}

/// <summary>
/// 정리 후보 산정 -- 기준 기간 동안 거래가 없는 거래처·품목.
/// DB 쿼리는 AppDb 에만 둔다.
/// </summary>
internal static class CleanupReview
{
    public const int DefaultMonths = 12;

    /// <summary>
    /// When no entry matches, FirstOrDefault returns a default tuple whose Label is null, and that
    /// null lets PeriodLabel fall back to the "N개월" text; for example, 18 gives "18개월".
    /// </summary>
    public static readonly (string Label, int Months)[] Periods =
        [("6개월", 6), ("1년", 12), ("2년", 24), ("3년", 36)];

    /// <summary>표시용 라벨 (지정값이 목록 밖이면 "N개월" 형식)</summary>
    public static string PeriodLabel(int months)
        => Periods.FirstOrDefault(p => p.Months == months).Label ?? $"{months}개월";

    /// <summary>
    /// The time of day is dropped first, and AddMonths clamps a month-end day to the last valid day
    /// of the target month.
    /// </summary>
    public static DateTime Cutoff(DateTime today, int months) => today.Date.AddMonths(-months);

    /// <summary>
    /// The invariant culture keeps the text in fixed yyyy-MM-dd form, so IsDormant can compare
    /// dates with plain ordinal string comparison.
    /// </summary>
    private static string D(DateTime d) => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>마지막 거래가 기준일보다 이전 = 오래됨 (날짜는 yyyy-MM-dd 라 사전순 비교가 곧 날짜순)</summary>
    private static bool IsDormant(string last, string created, bool imported, string cutoff)
        => last.Length > 0
            ? string.CompareOrdinal(last, cutoff) < 0
            : imported || created.Length == 0 || string.CompareOrdinal(created, cutoff) < 0;

    /// <summary>금액 천 단위 구분 표기</summary>
    private static string Money(decimal v) => v.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    public static List<CleanupCandidate> FindPartners(AppDb db, int months,
                                                      PartnerKind? kind, bool includeInactive, DateTime today)
    {
        string cutoff = D(CleanupReview.Cutoff(today, months));
        // Every lookup is fetched once before the loop and keyed by partner id (or by trimmed
        // name), so the loop only does dictionary reads.
        var last = db.CleanupPartnerUsage();
        var created = db.CleanupCreatedDates(false);
        var imported = db.CleanupImportedIds(false);
        var links = db.CleanupPartnerLinkCounts();
        var balances = db.AggCachedPartnerBalances();
        var collected = db.GetPaymentTotals("수금");
        var paid = db.GetPaymentTotals("지급");
        var rows = new List<CleanupCandidate>();
        foreach (var q in db.GetPartners(kind, ""))
        {
            if (!q.IsActive && !includeInactive) continue;
            var (lastDate, count) = last.GetValueOrDefault(q.Id, ("", 0));
            // A partner with a last transaction is dormant only if that date is before the cutoff.
            // One with no transactions is dormant if it was imported, has no creation date, or was
            // created before the cutoff, so new records that were never used stay out.
            if (!IsDormant(lastDate, created.GetValueOrDefault(q.Id, ""), imported.Contains(q.Id), cutoff)) continue;
            bool store = q.Kind == PartnerKind.Store;
            // Example for a supplier: a cached balance of -500 with 200 paid gives 500 - 200 =
            // 300, which shows as "미지급 300원".
            decimal bal = store
                ? balances.GetValueOrDefault(q.Id) - collected.GetValueOrDefault(q.Id)
                : -balances.GetValueOrDefault(q.Id) - paid.GetValueOrDefault(q.Id);
            // Rounding to two places makes tiny residues count as zero, so they add no warning.
            bal = Math.Round(bal, 2);
            string amt = bal == 0 ? "0"
                : store ? (bal > 0 ? "미수 " + Money(bal) + "원" : "선입금 " + Money(-bal) + "원")
                        : (bal > 0 ? "미지급 " + Money(bal) + "원" : "선지급 " + Money(-bal) + "원");
            var warns = new List<string>();
            if (bal != 0) warns.Add(amt + " 남음");
            int ndrafts = links.Drafts.GetValueOrDefault(q.Id);
            if (ndrafts > 0) warns.Add($"임시저장 전표 {ndrafts}건");
            // The trimmed name is the display name and also the key for the name-based order and
            // invoice counts.
            string key = q.Name.Trim();
            var parts = new List<string>();
            void Link(string label, int n) { if (n > 0) parts.Add($"{label} {n}"); }
            Link("가격표", links.Prices.GetValueOrDefault(q.Id));
            Link("주문장", links.OrdersByName.GetValueOrDefault(key));
            Link("코너", Partner.CornerList(q.Corners).Count);
            // Invoices matched by id and invoices matched by name are added together into one
            // count.
            Link("세금계산서", links.Invoices.GetValueOrDefault(q.Id) + links.InvoicesByName.GetValueOrDefault(key));
            Link("유통이력", links.PassReports.GetValueOrDefault(q.Id));
            Link("임시저장", links.Drafts.GetValueOrDefault(q.Id));
            if (links.Pos.Contains(q.Id)) parts.Add("포스");
            // The code is the id zero-padded to four digits, so 7 becomes "0007"; longer ids are
            // left as they are.
            rows.Add(new CleanupCandidate(q.Id, q.Id.ToString("D4", System.Globalization.CultureInfo.InvariantCulture),
                key, store ? "매출처" : "매입처",
                lastDate, count, bal, amt, string.Join(" · ", parts), q.Notes.Trim(),
                string.Join(" · ", warns), q.IsActive));
        }
        return CleanupReview.Order(rows);
    }

    /// <summary>부대비용·구독료 카테고리이거나 이름이 부대 비용 항목이면 true</summary>
    public static bool IsSpecial(Product p)
    {
        string c = p.Category.Trim();
        return c == "부대비용" || c == "구독료" || ReceiptCharges.IsChargeName(p.Name);
    }

    public static List<CleanupCandidate> FindProducts(AppDb db, int months, bool includeInactive, DateTime today)
    {
        string cutoff = D(CleanupReview.Cutoff(today, months));
        var last = db.CleanupProductUsage();
        var created = db.CleanupCreatedDates(true);
        var imported = db.CleanupImportedIds(true);
        var products = db.GetProducts("");
        // 표준명 그룹별 품목 수
        var group = products.Select(p => p.StandardName.Trim()).Where(s => s.Length > 0)
                            .GroupBy(s => s, StringComparer.Ordinal)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        var pending = new List<(Product p, string lastDate, int count)>();
        foreach (var q in products)
        {
            if (!q.IsActive && !includeInactive) continue;
            var (lastDate, count) = last.GetValueOrDefault(q.Id, ("", 0));
            if (!IsDormant(lastDate, created.GetValueOrDefault(q.Id, ""), imported.Contains(q.Id), cutoff)) continue;
            pending.Add((q, lastDate, count));
        }
        // Returning early here skips the stock and link queries when nothing is dormant.
        if (pending.Count == 0) return [];
        var onHand = db.GetOnHandByProducts(pending.Select(x => x.p.Id));
        var links = db.CleanupProductLinkCounts();
        var rows = new List<CleanupCandidate>(pending.Count);
        foreach (var (q, lastDate, count) in pending)
        {
            // Example: 1234.5 with unit "kg" shows as "1,234.5 kg", because "#,0.##" shows at most
            // two decimals.
            decimal st = Math.Round(onHand.GetValueOrDefault(q.Id), 4);
            string unit = q.Unit.Trim();
            string amt = st == 0 ? "0" : st.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)
                                       + (unit.Length > 0 ? " " + unit : "");
            var warns = new List<string>();
            if (st != 0) warns.Add("재고 " + amt + " 남음");
            // The label uses the category, or the name when the category is blank.
            if (IsSpecial(q)) warns.Add("특수 품목(" + (q.Category.Trim().Length > 0 ? q.Category.Trim() : q.Name.Trim()) + ")");
            var parts = new List<string>();
            void Link(string label, int n) { if (n > 0) parts.Add($"{label} {n}"); }
            Link("가격표", links.Prices.GetValueOrDefault(q.Id));
            Link("별칭", links.Aliases.GetValueOrDefault(q.Id));
            Link("주문장", links.OrdersByName.GetValueOrDefault(q.Name.Trim()));
            Link("바코드", links.Barcodes.GetValueOrDefault(q.Id));
            if (links.Pos.Contains(q.Id)) parts.Add("포스");
            string std = q.StandardName.Trim();
            if (std.Length > 0 && group.GetValueOrDefault(std) > 1) parts.Add($"그룹 '{std}' {group[std]}개");
            // Name and spec are joined with a space, and blank parts are left out.
            string nm = string.Join(" ", new[] { q.Name.Trim(), q.Spec.Trim() }.Where(x => x.Length > 0));
            rows.Add(new CleanupCandidate(q.Id, q.Code.Trim(), nm, q.Category.Trim(),
                lastDate, count, st, amt, string.Join(" · ", parts), "",
                string.Join(" · ", warns), q.IsActive));
        }
        return CleanupReview.Order(rows);
    }

    /// <summary>
    /// Rows with no last date come first, then the oldest dates, then names in Korean culture order
    /// ignoring case.
    /// </summary>
    private static List<CleanupCandidate> Order(List<CleanupCandidate> rows)
        => rows.OrderBy(r => r.LastDate.Length > 0 ? 1 : 0)
               .ThenBy(r => r.LastDate, StringComparer.Ordinal)
               .ThenBy(r => r.Name, StringComparer.Create(new System.Globalization.CultureInfo("ko-KR"), true)).ToList();
}
