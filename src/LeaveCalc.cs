/*
 * Computes statutory annual leave, either per hire-date year or per calendar year, and returns a
 * Period with its span, day count, explanation text, years served and next grant date. Both paths
 * build on CompletedYears, CompletedMonths and AnnualDays; the calendar-year path splits into the
 * hire year, the year after it, and later years.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>연차휴가 법정 산정. 근속 연수·발생 일수·다음 부여일을 한곳에서 계산합니다.</summary>
internal static class LeaveCalc
{
    /// <summary>산정 기준이 되는 1년. 입사일 기준 또는 회계연도 기준.</summary>
    internal enum Basis { HireDate, FiscalYear }

    internal sealed record Period(DateTime Start, DateTime End, decimal Legal, string Explain, int Years, DateTime NextGrant);

    /// <summary>기준일 asOf까지 채운 근속 연수.</summary>
    public static int CompletedYears(DateTime hire, DateTime asOf)
    {
        var y = asOf.Year - hire.Year;
        // The anniversary in asOf's year may not have come yet: hire 2020-06-10 and asOf
        // 2023-06-09 give 3, then drop to 2.
        if (hire.AddYears(y) > asOf) y--;
        return Math.Max(0, y);
    }

    /// <summary>기준일 asOf까지 채운 개월 수.</summary>
    public static int CompletedMonths(DateTime hire, DateTime asOf)
    {
        var m = (asOf.Year - hire.Year) * 12 + (asOf.Month - hire.Month);
        // Same idea by months, so a month counts only once its day-of-month is reached.
        if (hire.AddMonths(m) > asOf) m--;
        return Math.Max(0, m);
    }

    /// <summary>근속 1년 이상이면 15일, 1년을 넘는 계속 근로 매 2년마다 1일 가산(25일 한도). 1년 미만은 0.</summary>
    public static int AnnualDays(int years) => years < 1 ? 0 : Math.Min(25, 15 + (years - 1) / 2);

    /// <summary>입사일 기준.</summary>
    public static Period? ByHireDate(DateTime hire, DateTime asOf)
    {
        hire = hire.Date;
        asOf = asOf.Date;
        if (asOf < hire) return null;
        var y = CompletedYears(hire, asOf);
        if (y < 1)
        {
            // Under one year, each completed month earns one day, capped at 11.
            var m = Math.Min(11, CompletedMonths(hire, asOf));
            return new Period(hire, hire.AddYears(1).AddDays(-1), m, $"1년 미만: 한 달 개근마다 1일(최대 11일) — {m}개월", 0,
                m < 11 ? hire.AddMonths(m + 1) : hire.AddYears(1));
        }
        var start = hire.AddYears(y);
        var days = AnnualDays(y);
        // Only the days above the base 15 are shown as extra; 3 years gives 16 days, so extra is
        // 1.
        var extra = days - 15;
        return new Period(start, start.AddYears(1).AddDays(-1), days,
            $"근속 {y}년: 15일" + (extra > 0 ? $" + 가산 {extra}일" : ""), y, start.AddYears(1));
    }

    /// <summary>회계연도(1월 1일~12월 31일) 기준. year는 산정할 해.</summary>
    public static Period? ByFiscalYear(DateTime hire, int year, DateTime asOf)
    {
        hire = hire.Date;
        var begin = new DateTime(year, 1, 1);
        var last = new DateTime(year, 12, 31);
        if (hire > last) return null;
        // Months are counted no further than asOf or the year's last day, whichever is earlier.
        var cap = asOf.Date < last ? asOf.Date : last;
        if (hire.Year == year)
        {
            var m = cap < hire ? 0 : Math.Min(11, CompletedMonths(hire, cap));
            return new Period(hire, last, m, $"입사한 해: 한 달 개근마다 1일 — {m}개월", 0, hire.AddMonths(m + 1));
        }
        if (hire.Year == year - 1)   // 입사 다음 해: 전년 근무 비례분과 아직 남은 월차
        {
            var mergeEnd = new DateTime(year - 1, 12, 31);
            var worked = (mergeEnd - hire).Days + 1;
            // Hire 2023-07-01 gives worked 184 and 15×184/365 ≈ 7.56, rounded to 7.6.
            var prop = Math.Round(15m * worked / 365, 1);
            var monthlyUntil = Math.Min(11, CompletedMonths(hire, mergeEnd));
            var monthly2 = hire.AddYears(1).AddDays(-1);
            var monthlyCap = cap < monthly2 ? cap : monthly2;
            var monthly = monthlyCap < hire ? 0 : Math.Min(11, CompletedMonths(hire, monthlyCap));
            // Monthly days are counted up to the first anniversary's eve, minus those already
            // earned by the end of the hire year.
            var left = Math.Max(0, monthly - monthlyUntil);
            return new Period(begin, last, prop + left, $"입사 다음 해: 비례 {prop:0.#}일(15×{worked}/365)" + (left > 0 ? $" + 월차 {left}일" : ""),
                0, new DateTime(year + 1, 1, 1));
        }
        // Years are counted from the year after hire: hire 2020 and year 2023 give 2, so 15 days.
        var y = year - hire.Year - 1;
        var days = AnnualDays(y);
        return new Period(begin, last, days, $"회계연도 {y}년차: 15일" + (days > 15 ? $" + 가산 {days - 15}일" : ""), y, new DateTime(year + 1, 1, 1));
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture.
    /// </summary>
    public static bool TryParseDate(string? text, out DateTime date) =>
        DateTime.TryParse((text ?? "").Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
        || DateTime.TryParse((text ?? "").Trim(), out date);
}
