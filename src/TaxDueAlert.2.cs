/*
 * Picks the nearest upcoming tax filing from TaxCalendar within a per-title window and formats it
 * as a title and detail line.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>가까워진 세금 신고(부가세·원천세·종합소득세 등) — 대시보드와 바로차기에 한 줄로 보여 준다.</summary>
internal static class TaxDueAlert
{
    /// <summary>
    /// Titles with 원천세 or 간소화 look 5 days ahead, all others 14.
    /// </summary>
    internal static int WindowDays(string title)
        => title.Contains("원천세") || title.Contains("간소화") ? 5 : 14;

    internal static (string Title, string Detail, DateTime Due)? Next(AppDb db, DateTime today)
    {
        if (!TaxCalendar.Enabled(db)) return null;
        var profile = TaxCalendar.ProfileOf(db);
        var taxFree = IssuerProfiles.Find(db).TaxTypeCd.Trim() == "04";
        // Adding next year lets late-December checks see January deadlines; 면세사업자 items appear
        // only when the issuer's tax type is 04.
        var rows = TaxCalendar.Year(today.Year, profile).Concat(TaxCalendar.Year(today.Year + 1, profile))
            .Where(e => !e.Title.Contains("성실신고") && (taxFree || !e.Title.Contains("면세사업자")))
            .Where(e => e.Start.Date >= today.Date && (e.Start.Date - today.Date).Days <= WindowDays(e.Title))
            .OrderBy(e => e.Start).ToList();
        if (rows.Count == 0) return null;
        var first = rows[0];
        var due = first.Start.Date;
        var days = (due - today.Date).Days;
        var ko = CultureInfo.GetCultureInfo("ko-KR");
        // Due in 3 days reads D-3.
        var title = days == 0 ? $"세금 신고 오늘 마감" : $"세금 신고 기한 D-{days}";
        var detail = $"{first.Title}\n{due.Month}월 {due.Day}일({due.ToString("ddd", ko)})까지"
            + (rows.Count > 1 ? $" · 그 뒤 {rows.Count - 1}건 더" : "");
        return (title, detail, due);
    }
}
