using System.Globalization;

namespace JalvaTec;

/// <summary>급여 지급일 — 사원관리대장의 월급날(1~31, 31은 말일)과 급여표 지급일 칸의 짧은 입력.</summary>
internal static class PayDates
{
    /// <summary>그 달의 지급일. 0 이하는 미지정(null), 그 달에 없는 날(31·30일 등)은 말일.</summary>
    public static DateTime? For(int payDay, DateTime month)
    {
        if (payDay <= 0) return null;
        int last = DateTime.DaysInMonth(month.Year, month.Month);
        return new DateTime(month.Year, month.Month, Math.Min(payDay, last));
    }

    /// <summary>
    /// '25' · '10/25' · '10-25' · '2026-10-25' · '2026.10.25' · '말일'을 "yyyy-MM-dd"로. 빈 칸은 ""(지급일 없음),
    /// 날짜로 읽지 못하면 null. 연도를 안 적으면 그 달의 연도, 달도 안 적으면 그 달.
    /// </summary>
    public static string? Normalize(string? text, DateTime month)
    {
        var s = (text ?? "").Trim().TrimEnd('일').Trim();
        if (s.Length == 0) return (text ?? "").Trim() == "" ? "" : null;
        if (s == "말") return For(31, month)!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var parts = s.Split(new[] { '-', '/', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is 0 or > 3 || parts.Any(p => !p.All(char.IsAsciiDigit))) return null;
        var n = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        int year = parts.Length == 3 ? n[0] : month.Year, mon = parts.Length >= 2 ? n[^2] : month.Month, day = n[^1];
        if (parts.Length == 3 && parts[0].Length == 2) year += 2000;
        if (year is < 1900 or > 2999 || mon is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, mon)) return null;
        return new DateTime(year, mon, day).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
