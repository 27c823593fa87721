using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// The backoffice dashboard numbers (매입누락 / 매출누락 / 자동매입 /
/// 미처리 재고) read from the site's page text. A bare number (0) is
/// the platform's healthy state and is shown as such, not dropped.
/// Pure so the label grammar it peels apart is testable.
/// </summary>
internal static class MeatwatchDashboard
{
    public const string Setting = "meat.site_dashboard";
    static readonly string[] Labels = ["매입누락", "매출누락", "자동매입", "미처리 재고"];

    /// <summary>"사이트: 매입누락 0건 · 자동매입 3건 …" from page text;
    /// empty when no counter label is found.</summary>
    public static string Summarize(string bodyText)
    {
        // A plain space in the literal never matched a <br> / nbsp render,
        // so the whole widget was invisible to the scan.
        var text = Regex.Replace(bodyText ?? "", @"\s+", " ");
        var parts = new List<string>();
        foreach (var label in Labels)
        {
            // Escape turns the space in "미처리 재고" into "\ ", and \s* lets the label match with or
            // without that space.
            var pat = Regex.Escape(label).Replace(@"\ ", @"\s*");
            var m = Regex.Match(text,
                pat + @"[^0-9가-힣]{0,6}(?<n>[0-9,]+)\s*건(?:[^0-9]{0,6}(?<kg>[0-9,]+(?:\.[0-9]+)?)\s*(?:kg|Kg|KG))?");
            if (!m.Success)
            {
                // Weight-only layout: the label is followed by a kg value only.
                m = Regex.Match(text,
                    pat + @"[^0-9가-힣]{0,6}(?<kg>[0-9,]+(?:\.[0-9]+)?)\s*(?:kg|Kg|KG)");
            }
            if (!m.Success) continue;
            var p = label;
            if (m.Groups["n"].Success) p += " " + m.Groups["n"].Value + "건";
            if (m.Groups["kg"].Success) p += " " + m.Groups["kg"].Value + "kg";
            parts.Add(p);
        }
        // Gives, for example, "사이트: 매입누락 0건 · 자동매입 3건 12.5kg".
        return parts.Count == 0 ? "" : "사이트: " + string.Join(" · ", parts);
    }

    public static void Save(AppDb db, string summary)
    {
        // An empty summary keeps the previously saved value instead of blanking it.
        if (summary.Length > 0)
        {
            db.SaveSetting(Setting,
                $"{summary} ({DateTime.Now:MM-dd HH:mm} 확인)");
        }
    }
}
