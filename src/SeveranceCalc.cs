/*
 * Works out Korean severance pay and its retirement income tax. Months, BonusYear and
 * OrdinaryDaily read payroll data or an employee into values that match the fields of Input.
 * Compute turns an Input into the daily wage, the severance, the tax and the net amount. It also
 * builds a list of human-readable statement lines that trace each figure. RetirementTax chains
 * ServiceYears, ServiceDeduction, ConvertedDeduction and BasicTax. Every amount is decimal, and
 * the code floors or rounds it at fixed steps.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 퇴직금 계산 — 퇴직 전 3개월 임금에 상여금·연차수당 가산분을 더해 1일 평균임금을 구하고, 1일 통상임금이 더 많으면 그쪽을 씁니다(근로기준법 제2조 ②).
/// - 퇴직금 = 1일 평균임금 × 30일 × 재직일수 ÷ 365 (1년 이상 재직한 경우).
/// - 퇴직소득세 = 2023년 이후 계산식, 지방소득세는 퇴직소득세의 10%.
/// - 계산 과정과 챙길 것을 내역서 줄로 만듭니다.
/// </summary>
internal static class SeveranceCalc
{
    // 3개월 임금에서 상여금(따로 가산)과 임금이 아닌 항목은 뺍니다.
    internal static readonly string[] BonusKinds = ["상여금", "성과급"];
    /// <summary>
    /// Kind strings are matched exactly. A kind found in neither array counts as ordinary wage in
    /// Months.
    /// </summary>
    internal static readonly string[] NotWageKinds = ["퇴직금", "가불(차감)", "경조금"];

    /// <summary>
    /// 퇴직 전 3개월(달력 단위)의 달별 임금 — 급여대장(기본급 + 수당)과 그 밖의 지급 항목을 합칩니다.
    /// 한 달 전부면 그대로, 1일부터 퇴직일 전날까지인 퇴직한 달은 실제 준 급여 그대로, 그 밖에 한 달이 안 되는 달은 그 달 달력일수로 나눠 날수만큼.
    /// </summary>
    internal static List<MonthPay> Months(AppDb db, long employeeId, DateTime retire)
    {
        // For example, retiring on 2024-04-15 gives from 2024-01-15 and lastDay 2024-04-14. The
        // loop visits Jan, Feb, Mar and Apr. Jan is 17 of 31 days (prorated), Feb and Mar are
        // whole months, and Apr is days 1–14 of the exit month (taken as paid).
        var from = retire.Date.AddMonths(-3);
        var lastDay = retire.Date.AddDays(-1);
        var list = new List<MonthPay>();
        for (var cur = new DateTime(from.Year, from.Month, 1); cur <= lastDay; cur = cur.AddMonths(1))
        {
            var ym = cur.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            var days = DateTime.DaysInMonth(cur.Year, cur.Month);
            // The first month is clipped to start at from. The last month is clipped to end at
            // lastDay, so the days across all months add up to Compute's periodDays.
            var start = cur < from ? from : cur;
            var mEnd = cur.AddMonths(1).AddDays(-1);
            var end = mEnd <= lastDay ? mEnd : lastDay;
            var daysWorked = (end - start).Days + 1;
            var tps = db.GetPayrolls(ym);
            var pis = db.GetPayItems(ym);
            // More than one payroll row for the employee in a month is summed, not overwritten.
            var wageOfLastRow = tps.Where(p => p.EmployeeId == employeeId).Sum(p => p.BasePay + p.Allowance);
            var otherWage = pis.Where(i => i.EmployeeId == employeeId
                && !BonusKinds.Contains(i.Kind) && !NotWageKinds.Contains(i.Kind)).Sum(i => i.Amount);
            var wage = wageOfLastRow + otherWage;
            decimal counted;
            string note;
            if (daysWorked == days) { counted = wage; note = "한 달 전부"; }
            else if (end == lastDay && start.Day == 1) { counted = wage; note = $"퇴사한 달 {daysWorked}일 — 실제 준 급여 그대로"; }
            else { counted = Math.Round(wage * daysWorked / days, 0, MidpointRounding.AwayFromZero); note = $"{days}일 중 {daysWorked}일만큼"; }
            list.Add(new MonthPay(ym, start, end, daysWorked, days, wage, counted, note));
        }
        return list;
    }

    /// <summary>지난 1년치 상여금(지급일 기준).</summary>
    internal static decimal BonusYear(AppDb db, long employeeId, DateTime retire)
    {
        // Counts bonuses paid from one year before retirement up to, but not including, the
        // retirement date. Both calendar years are fetched because the window crosses a year
        // boundary. Items whose PayDate does not parse are skipped silently.
        var from = retire.Date.AddYears(-1);
        decimal bonus = 0;
        for (var y = from.Year; y <= retire.Year; y++)
            foreach (var i in db.GetPayItemsByYear(y))
                if (i.EmployeeId == employeeId && BonusKinds.Contains(i.Kind)
                    && DateTime.TryParse(i.PayDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                    && d >= from && d < retire.Date)
                    bonus += i.Amount;
        return bonus;
    }

    /// <summary>1일 통상임금 — 월급은 월 209시간으로 나눠 하루 근로시간을 곱하고, 시급은 하루 근로시간을 곱하고, 일당은 그대로.</summary>
    internal static decimal OrdinaryDaily(Employee e, decimal hoursPerDay) => e.PayType switch
    {
        "월급" => Math.Round(e.BasePay / 209m * hoursPerDay, 2),
        "시급" => e.BasePay * hoursPerDay,
        "일당" => e.BasePay,
        _ => 0,
    };

    /// <summary>근속연수 — 입사일 기준으로 따져 1년 미만 끝수가 남으면 1년으로 올림(최소 1년).</summary>
    internal static int ServiceYears(DateTime hire, DateTime retire)
    {
        // Example: hire 2020-03-15 and retire 2023-03-10 give 3. The anniversary 2023-03-15 is
        // after retirement, so the count drops to 2. Then 2022-03-15 is before retirement, so the
        // leftover part-year rounds it back up to 3.
        var years = retire.Year - hire.Year;
        if (hire.Date.AddYears(years) > retire.Date) years--;
        if (hire.Date.AddYears(years) < retire.Date) years++; // 1년 미만 끝수 → 올림
        return Math.Max(1, years);
    }

    /// <summary>근속연수공제(5년까지 100만원씩, 10년까지 200만원씩, 20년까지 250만원씩, 그 넘으면 300만원씩).</summary>
    internal static decimal ServiceDeduction(int n) => n switch
    {
        <= 5 => 100m * 10000 * n,
        <= 10 => 200m * 10000 * (n - 5) + 500m * 10000,
        <= 20 => 250m * 10000 * (n - 10) + 1500m * 10000,
        _ => 300m * 10000 * (n - 20) + 4000m * 10000,
    };

    /// <summary>환산급여공제.</summary>
    internal static decimal ConvertedDeduction(decimal c)
    {
        // Piecewise and cumulative: each constant equals the previous band's total at its upper
        // edge. For example, 108,000,000 gives 61,700,000 + 8,000,000 × 0.45 = 65,300,000.
        if (c <= 800m * 10000) return c;
        if (c <= 7000m * 10000) return 800m * 10000 + (c - 800m * 10000) * 0.6m;
        if (c <= 10000m * 10000) return 4520m * 10000 + (c - 7000m * 10000) * 0.55m;
        if (c <= 30000m * 10000) return 6170m * 10000 + (c - 10000m * 10000) * 0.45m;
        return 15170m * 10000 + (c - 30000m * 10000) * 0.35m;
    }

    /// <summary>종합소득세 기본세율(8단계 누진)을 적용한 세액.</summary>
    internal static decimal BasicTax(decimal x)
    {
        // Each constant is the tax due at the lower edge of its band. For example, 42,700,000
        // gives 840,000 + 28,700,000 × 0.15 = 5,145,000.
        if (x <= 0) return 0;
        if (x <= 1400m * 10000) return x * 0.06m;
        if (x <= 5000m * 10000) return 84m * 10000 + (x - 1400m * 10000) * 0.15m;
        if (x <= 8800m * 10000) return 624m * 10000 + (x - 5000m * 10000) * 0.24m;
        if (x <= 15000m * 10000) return 1536m * 10000 + (x - 8800m * 10000) * 0.35m;
        if (x <= 30000m * 10000) return 3706m * 10000 + (x - 15000m * 10000) * 0.38m;
        if (x <= 50000m * 10000) return 9406m * 10000 + (x - 30000m * 10000) * 0.40m;
        if (x <= 100000m * 10000) return 17406m * 10000 + (x - 50000m * 10000) * 0.42m;
        return 38406m * 10000 + (x - 100000m * 10000) * 0.45m;
    }

    /// <summary>퇴직소득세(세액 끝전은 10원 미만 버림, 지방소득세는 퇴직소득세의 10%).</summary>
    internal static Tax RetirementTax(decimal amount, DateTime hire, DateTime retire)
    {
        var years = ServiceYears(hire, retire);
        // Capping at the amount keeps the converted salary from going negative. ServiceYears is at
        // least 1, so the division below is never by zero.
        var deduction = Math.Min(ServiceDeduction(years), amount);
        // Worked example: 30,000,000 over 3 years. Deduction is 3,000,000, converted is
        // 108,000,000, the converted deduction is 65,300,000, the base is 42,700,000 and convTax
        // is 5,145,000. Income tax is 1,286,250 and local tax is 128,620.
        var converted = Math.Floor((amount - deduction) * 12 / years);
        var convDeduction = Math.Floor(ConvertedDeduction(converted));
        var taxBase = Math.Max(0, converted - convDeduction);
        var convTax = Math.Floor(BasicTax(taxBase));
        var income = Math.Floor(convTax * years / 12 / 10) * 10; // 10원 미만 버림
        var local = Math.Floor(income * 0.1m / 10) * 10;
        return new Tax(years, deduction, converted, convDeduction, taxBase, convTax, income, local);
    }

    /// <summary>1년 이상 일했으면 퇴직금 대상입니다(근로자퇴직급여 보장법 제4조).</summary>
    internal static bool Eligible(DateTime hire, DateTime retire) => retire.Date >= hire.Date.AddYears(1);

    internal sealed record MonthPay(string Ym, DateTime From, DateTime To, int Days, int MonthDays, decimal MonthWage, decimal Counted, string Note);

    /// <summary>
    /// Birth is optional. Without it the statement omits the age and shows the under-55 IRP note.
    /// </summary>
    internal sealed record Input(DateTime Hire, DateTime Retire, IReadOnlyList<MonthPay> Months, decimal BonusYear, decimal LeavePay, decimal OrdinaryDaily, DateTime? Birth = null);

    internal sealed record Tax(int Years, decimal ServiceDeduction, decimal Converted, decimal ConvertedDeduction,
        decimal TaxBase, decimal ConvertedTax, decimal IncomeTax, decimal LocalTax);

    internal sealed record Result(
        int PeriodDays, decimal Wage3, decimal BonusAdd, decimal LeaveAdd,
        decimal AverageDaily, decimal OrdinaryDaily, bool UsedOrdinary, decimal UsedDaily,
        int ServiceDays, bool Eligible,
        decimal Severance, Tax Tax, decimal Net, IReadOnlyList<string> Lines);

    /// <summary>
    /// W prints whole won with thousands separators. W2 keeps up to two decimals for daily wages. D
    /// prints ISO dates.
    /// </summary>
    private static string W(decimal v) => v.ToString("#,0", CultureInfo.InvariantCulture);
    private static string W2(decimal v) => v.ToString("#,0.##", CultureInfo.InvariantCulture);
    private static string D(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static Result Compute(Input i)
    {
        var lines = new List<string>();

        var wage3Start = i.Retire.Date.AddMonths(-3);
        // The calendar length of the three-month window, for example 91 days for 2024-01-15 to
        // 2024-04-14. It is not a fixed 90.
        var periodDays = (i.Retire.Date - wage3Start).Days;
        var wage3 = i.Months.Sum(m => m.Counted);
        // 상여금·연차수당은 1년치의 3/12만큼 더합니다.
        var bonusAdd = Math.Round(i.BonusYear * 3m / 12, 0, MidpointRounding.AwayFromZero);
        var leaveAdd = Math.Round(i.LeavePay * 3m / 12, 0, MidpointRounding.AwayFromZero);
        // The daily wage is rounded to 2 decimals before comparison and multiplication, so the
        // statement and the severance use the same figure.
        var averageDaily = periodDays > 0 ? Math.Round((wage3 + bonusAdd + leaveAdd) / periodDays, 2) : 0;
        // A tie keeps the average wage. An OrdinaryDaily of 0 never wins.
        var ordinaryWins = i.OrdinaryDaily > averageDaily;
        var usedDaily = ordinaryWins ? i.OrdinaryDaily : averageDaily;
        var serviceDays = (i.Retire.Date - i.Hire.Date).Days;
        var eligible = Eligible(i.Hire, i.Retire);
        // Example: 100,000 × 30 × 1,096 ÷ 365 gives 9,008,219 after flooring. Ineligible employees
        // get 0.
        var severance = eligible ? Math.Floor(usedDaily * 30 * serviceDays / 365) : 0;
        var tax = RetirementTax(severance, i.Hire, i.Retire);
        // Tax is computed even on zero severance. This line guarantees that net then equals
        // severance, and the tax section below is skipped.
        if (severance == 0) tax = tax with { IncomeTax = 0, LocalTax = 0 };

        // Retire is treated as the first day off, so the last working day is the day before.
        lines.Add($"■ 재직 기간: {D(i.Hire)} 입사 ~ {D(i.Retire.AddDays(-1))} 마지막 근무 (퇴직일 {D(i.Retire)}) — 재직일수 {serviceDays:#,0}일");
        lines.Add(eligible
            ? "  · 1년 이상 일해 퇴직금 대상입니다(4주 평균 주 15시간 이상 일한 경우)."
            : "  · 1년이 안 되어 퇴직금이 생기지 않습니다(근로자퇴직급여 보장법 제4조).");

        lines.Add($"■ 평균임금 계산 기간: {D(wage3Start)} ~ {D(i.Retire.AddDays(-1))} ({periodDays}일)");
        foreach (var m in i.Months)
            lines.Add($"  · {m.Ym} ({m.From:M/d}~{m.To:M/d}, {m.Days}일): 그 달 임금 {W(m.MonthWage)}원 → 반영 {W(m.Counted)}원 ({m.Note})");
        lines.Add($"  ① 3개월 임금 합계 {W(wage3)}원");
        lines.Add($"  ② 상여금 가산: 지난 1년 상여금 {W(i.BonusYear)}원 × 3/12 = {W(bonusAdd)}원");
        lines.Add($"  ③ 연차수당 가산: 작년 미사용 연차수당 {W(i.LeavePay)}원 × 3/12 = {W(leaveAdd)}원");
        lines.Add($"  1일 평균임금 = (① + ② + ③) {W(wage3 + bonusAdd + leaveAdd)}원 ÷ {periodDays}일 = {W2(averageDaily)}원");
        lines.Add(i.OrdinaryDaily > 0
            ? $"  1일 통상임금 = {W2(i.OrdinaryDaily)}원(기본급 기준 — 고정 수당이 있으면 더 큼)" + (ordinaryWins ? " → 평균임금보다 많아 통상임금으로 계산합니다(근로기준법 제2조 ②)." : " → 평균임금이 더 많아 평균임금으로 계산합니다.")
            : "  1일 통상임금과 비교하지 않음(화면에서 끔)");

        lines.Add($"■ 퇴직금 = {W2(usedDaily)}원 × 30일 × {serviceDays:#,0}일 ÷ 365 = {W(severance)}원");

        // Tax detail lines appear only when there is severance. The net line is always written.
        if (severance > 0)
        {
            lines.Add("■ 퇴직소득세 (2023년 이후 계산식)");
            lines.Add($"  · 근속연수 {tax.Years}년 (1년 미만 끝수는 1년) → 근속연수공제 {W(tax.ServiceDeduction)}원");
            lines.Add($"  · 환산급여 = ({W(severance)} − {W(tax.ServiceDeduction)}) × 12 ÷ {tax.Years} = {W(tax.Converted)}원");
            lines.Add($"  · 환산급여공제 {W(tax.ConvertedDeduction)}원 → 과세표준 {W(tax.TaxBase)}원");
            lines.Add($"  · 환산산출세액 {W(tax.ConvertedTax)}원 × {tax.Years} ÷ 12 = 퇴직소득세 {W(tax.IncomeTax)}원 (10원 미만 버림)");
            lines.Add($"  · 지방소득세 {W(tax.LocalTax)}원 (퇴직소득세의 10%)");
        }
        var net = severance - tax.IncomeTax - tax.LocalTax;
        lines.Add($"■ 실지급액 = {W(severance)} − {W(tax.IncomeTax)} − {W(tax.LocalTax)} = {W(net)}원");

        lines.Add("■ 챙길 것");
        // AddDays(13) counts the retirement day itself as day 1 of the 14.
        lines.Add($"  · 지급 기한: 퇴직일부터 14일 안({D(i.Retire.AddDays(13))}까지) — 늦으면 연 20% 지연이자. 서로 합의하면 늦출 수 있음.");
        // Age in full years: the difference in years, minus one if the birthday has not yet come
        // in the retirement year.
        var age = i.Birth is { } b ? i.Retire.Year - b.Year - (i.Retire.Date < b.AddYears(i.Retire.Year - b.Year) ? 1 : 0) : (int?)null;
        lines.Add(age is null or < 55
            ? $"  · {(age is null ? "" : $"퇴직 때 만 {age}세 — ")}만 55세 전 퇴직이면 원칙은 직원 IRP(개인형 퇴직연금) 계좌로 보냅니다(퇴직금 300만원 이하 등은 예외). IRP로 보내면 퇴직소득세를 떼지 않습니다(과세이연)."
            : $"  · 퇴직 때 만 {age}세(55세 이상) — 직원 통장으로 바로 줘도 됩니다.");
        lines.Add("  · 신고: 퇴직소득세는 준 달의 다음 달 10일까지 원천징수 이행상황신고·납부, 퇴직소득 지급명세서는 다음 해 3월 10일까지(회계사무실에 이 내역서를 넘기면 됩니다).");
        lines.Add("  · 이 계산에 넣지 않은 것: 임원, 중간정산, 퇴직연금(DB·DC), 비과세 퇴직급여, 감면 — 해당하면 회계사무실과 확인하세요.");

        // Lines is returned as the same list built here, in statement order.
        return new Result(periodDays, wage3, bonusAdd, leaveAdd, averageDaily, i.OrdinaryDaily, ordinaryWins,
            usedDaily, serviceDays, eligible, severance, tax, net, lines);
    }
}
