/*
 * Picks the nearest tax filing event that falls inside its alert window and turns it into a title,
 * a message and the due date. Events for this year and next are combined, so late in the year the
 * following year's deadlines are still found.
 */
namespace JalvaTec;

/// <summary>세금 신고 임박·지난 알림(Express `refreshTaxDueNotice`·`taxDueNoticeWindowDays`·`showTaxDueNoticeModal`).
/// 홈 마감 카드와 타이틀바 경보가 같은 근거를 쓰도록 한 곳에 모았습니다.</summary>
internal static class TaxDueAlert {
    // 원천세·간소화는 마감이 "전월분" 직전에만 붙어 뜬금없이 떠서, 5일 전부터만 띄운다(Express와 같은 규칙).
    internal static int WindowDays(string title) => title.Contains("원천세") || title.Contains("간소화") ? 5 : 14;

    /// <summary>앞으로 닥치는 다음 신고 건. (제목, 본문, 마감일). 없거나 사업자가 아니면 null.</summary>
    internal static (string Title, string Message, DateTime Date)? Next(AppDb db, DateTime today) {
        if (!TaxCalendar.Enabled(db)) return null;
        var profile = TaxCalendar.ProfileOf(db);
        // Entries whose titles contain 면세사업자 are kept only when the issuer profile's trimmed tax
        // type code equals "04".
        var taxFree = IssuerProfiles.Find(db, "").TaxTypeCd.Trim() == "04";
        // Keeps events from today onward that are at most WindowDays away, with 성실신고 titles always
        // dropped; an ordinary event 9 days out passes (9 ≤ 14), but a 원천세 one 9 days out does not
        // (9 > 5).
        var ev = TaxCalendar.Year(today.Year, profile).Concat(TaxCalendar.Year(today.Year + 1, profile))
            .Where(e => !e.Title.Contains("성실신고") && (taxFree || !e.Title.Contains("면세사업자")))
            .Where(e => e.Start.Date >= today.Date && (e.Start.Date - today.Date).Days <= WindowDays(e.Title))
            .OrderBy(e => e.Start).ToList();
        if (ev.Count == 0) return null;
        var first = ev[0];
        var due = first.Start.Date;
        var dueDays = (due - today.Date).Days;
        var dow = due.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
        // A due date of today gives the "오늘 마감" title; three days out gives "D-3".
        var title = dueDays == 0 ? "세금 신고 오늘 마감" : $"세금 신고 기한 D-{dueDays}";
        // The count of other events that also passed the window filter is appended, so three
        // matches add "그 뒤 2건 더".
        var message = $"{first.Title}\n{due.Month}월 {due.Day}일({dow})까지"
                      + (ev.Count > 1 ? $" · 그 뒤 {ev.Count - 1}건 더" : "");
        return (title, message, due);
    }
}
