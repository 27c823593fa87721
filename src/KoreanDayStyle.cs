namespace JalvaTec;

/// <summary>
/// 달력 글자색의 기준 — 일요일·공휴일은 빨강, 토요일은 파랑, 평일은 부르는 쪽의 기본색.
/// Holidays come from <see cref="TaxInvoiceRules.IsPublicHoliday"/> (the published list of
/// <see cref="HolidayService"/> first), and a holiday wins over the weekend.
/// </summary>
internal static class KoreanDayStyle
{
    internal static readonly Color HolidayRed = Color.FromArgb(220, 38, 38);
    internal static readonly Color SaturdayBlue = Color.FromArgb(37, 99, 235);

    private static readonly Dictionary<(int Month, int Day), string> FixedNames = new()
    {
        [(1, 1)] = "신정", [(3, 1)] = "삼일절", [(5, 5)] = "어린이날", [(6, 6)] = "현충일",
        [(8, 15)] = "광복절", [(10, 3)] = "개천절", [(10, 9)] = "한글날", [(12, 25)] = "성탄절",
    };

    public static KoreanDayKind Kind(DateTime date)
    {
        if (TaxInvoiceRules.IsPublicHoliday(date)) return KoreanDayKind.Holiday;
        return date.DayOfWeek switch
        {
            DayOfWeek.Sunday => KoreanDayKind.Sunday,
            DayOfWeek.Saturday => KoreanDayKind.Saturday,
            _ => KoreanDayKind.Weekday,
        };
    }

    /// <summary>공휴일 이름 — 공휴일이 아니면 "".</summary>
    public static string HolidayName(DateTime date)
    {
        date = date.Date;
        if (!TaxInvoiceRules.IsPublicHoliday(date)) return "";
        if (HolidayService.TryGetYear(date.Year, out var published)
            && published.TryGetValue(date, out var name) && name.Length > 0) return name;
        return FixedNames.TryGetValue((date.Month, date.Day), out var fixedName) ? fixedName : "공휴일";
    }

    public static Color ColorOf(DateTime date, Color weekday) => Kind(date) switch
    {
        KoreanDayKind.Sunday or KoreanDayKind.Holiday => HolidayRed,
        KoreanDayKind.Saturday => SaturdayBlue,
        _ => weekday,
    };
}
