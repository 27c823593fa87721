/*
 * Computes Korean payroll deductions (national pension, health, long-term care and employment
 * insurance, and table-based income tax) and builds preview and warning strings from rate tables
 * passed in or looked up by year and month. Compute is the core; NetPreview wraps it for a
 * contract preview, and SplitIncomeTax reverses the combined income-plus-local tax. The attendance
 * helpers walk a month day by day, using one shared definition of a scheduled day (weekday and not
 * a public holiday) to count absences, leave, full weeks and holiday work. The pay helpers then
 * price weekly holiday pay and holiday work from an hourly wage.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 4대보험·소득세 공제 계산. 소득세·지방소득세는 국세청 간이세액표.
/// </summary>
internal static class PayrollCalc
{
    /// <summary>고용안정 사업주 부담분을 계산할 직원 구간.</summary>
    internal enum BizSize { Under5, Under150, Priority150, Under1000, Over1000 }
    /// <summary>
    /// Under5 and Under150 both fall to the default branch of EmployerStability, so they share the
    /// StabLt150 rate.
    /// </summary>
    public static readonly (BizSize Size, string Label)[] SizeLabels =
    {
        (BizSize.Under5, "5인 미만"),
        (BizSize.Under150, "5~149인"),
        (BizSize.Priority150, "150인 이상(우선지원)"),
        (BizSize.Under1000, "150~999인"),
        (BizSize.Over1000, "1,000인 이상"),
    };

    /// <summary>소득세+지방소득세 합계를 소득세와 지방소득세(소득세의 10%, 10원 미만 절사)로 나눈다.
    /// 맞는 조합이 없으면 null.</summary>
    public static (decimal IncomeTax, decimal LocalTax)? SplitIncomeTax(decimal remainder)
    {
        // Only ten-won multiples can match, because every candidate is a multiple of ten. For
        // example, 11,000 gives start 10,000, tries 9,970 to 10,030, and matches 10,000 + 1,000. A
        // total such as 11,005 returns null.
        if (remainder <= 0) return null;
        var start = Floor10(remainder / 1.1m);
        for (decimal c = start - 30; c <= start + 30; c += 10)
            if (c > 0 && c + Floor10(c * 0.1m) == remainder)
                return (c, Floor10(c * 0.1m));
        return null;
    }

    /// <summary>
    /// Math.Floor rounds toward negative infinity, so 1,234.5 becomes 1,230 and -5 becomes -10.
    /// </summary>
    public static decimal Floor10(decimal v) => Math.Floor(v / 10) * 10;

    internal sealed record Deductions(
        decimal Pension, decimal Health, decimal Ltc, decimal Employment,
        decimal? IncomeTax, decimal? LocalTax)
    {
        /// <summary>
        /// A null income tax adds nothing, so Total then covers only the four insurances.
        /// </summary>
        public decimal Total => Pension + Health + Ltc + Employment + (IncomeTax ?? 0) + (LocalTax ?? 0);
        public string Describe() => $"연금 {M(Pension)} · 건강 {M(Health)} · 요양 {M(Ltc)} · 고용 {M(Employment)} · " +
            (IncomeTax is null ? "소득세 직접" : $"소득세 {M(IncomeTax.Value)} · 지방 {M(LocalTax ?? 0)}");
        static string M(decimal v) => v.ToString("#,##0", CultureInfo.InvariantCulture);
    }

    /// <param name="emp">기준소득월액·가입여부 오버라이드. null 이면 기본값.</param>
    public static Deductions Compute(DateTime month, decimal taxable, int family,
        PayrollTables.Insurance ins, PayrollTables.TaxTable? tax, PayrollEmpInsurance? emp = null)
    {
        emp ??= PayrollEmpInsurance.Default;
        taxable = Math.Max(0, taxable);
        // Second-half pension bounds apply from July only when both are positive. Otherwise the
        // first-half pair is used all year.
        bool useH2 = month.Month >= 7 && ins.PensionLowerH2 is > 0 && ins.PensionUpperH2 is > 0;
        var lower = useH2 ? ins.PensionLowerH2!.Value : ins.PensionLowerH1;
        var upper = useH2 ? ins.PensionUpperH2!.Value : ins.PensionUpperH1;
        // An override base replaces taxable pay for pension only, but pension is still zero when
        // taxable pay is zero.
        var pensionBase = emp.PensionBase is > 0 ? emp.PensionBase.Value : taxable;
        // A bound of zero or less means no bound on that side. If both bounds are positive and
        // lower exceeds upper, Math.Clamp throws. Example: base 3,000,000 at a total rate of 9
        // gives 3,000,000 × 9 / 2 / 100 = 135,000.
        var pension = emp.Pension && taxable > 0
            ? Floor10(Math.Clamp(pensionBase, lower > 0 ? lower : 0, upper > 0 ? upper : decimal.MaxValue) * ins.PensionTotal / 2m / 100m) : 0;
        var health = emp.Health ? Floor10(taxable * ins.HealthTotal / 2m / 100m) : 0;
        // Care insurance is derived from the worker's health amount scaled by LtcIncomeRate over
        // HealthTotal, so it is zero whenever health insurance is off.
        var ltc = ins.HealthTotal > 0 ? Floor10(health * ins.LtcIncomeRate / ins.HealthTotal) : 0;
        var employment = emp.Employment ? Floor10(taxable * ins.EmpWorker / 100m) : 0;
        // A missing tax table leaves both tax fields null, which Describe and NetPreview show as
        // income tax to be worked out by hand.
        var incomeTax = tax is null ? (decimal?)null : PayrollTables.IncomeTax(tax, taxable, family);
        var localTax = incomeTax is null ? (decimal?)null : Floor10(incomeTax.Value * 0.1m);
        return new Deductions(pension, health, ltc, employment, incomeTax, localTax);
    }

    /// <summary>근로계약서 금액 창 — 실수령액은 예측값일 뿐 계약서와 무관하다는 선을 고정한다.</summary>
    public static string? NetPreview(decimal monthly, int family, DateTime month,
        bool pension = true, bool health = true, bool employment = true)
    {
        static string M(decimal v) => v.ToString("#,##0", CultureInfo.InvariantCulture);
        if (monthly <= 0) return null;
        // There is no preview at all when no insurance table exists for the year, while a missing
        // tax table still yields one.
        var ins = PayrollTables.InsuranceFor(month.Year, out _);
        if (ins is null) return null;
        var tax = PayrollTables.TaxFor(month, out _);
        // The with block zeroes each insurance whose flag is off, and care insurance follows the
        // health flag.
        var d = Compute(month, monthly, family, ins, tax) with
        {
            Pension = pension ? Compute(month, monthly, family, ins, tax).Pension : 0,
            Health = health ? Compute(month, monthly, family, ins, tax).Health : 0,
            Ltc = health ? Compute(month, monthly, family, ins, tax).Ltc : 0,
            Employment = employment ? Compute(month, monthly, family, ins, tax).Employment : 0,
        };
        var tax2 = d.IncomeTax is null ? "소득세는 표 밖이라 직접 계산"
            : $"소득세 {M(d.IncomeTax.Value)} · 지방소득세 {M(d.LocalTax ?? 0)}";
        return $"예상 실수령 {M(monthly - d.Total)}원 (국민연금 {M(d.Pension)} · 건강 {M(d.Health)} · " +
               $"장기요양 {M(d.Ltc)} · 고용 {M(d.Employment)} · {tax2}, 공제가족 {family}명, {ins.Year}년 기준표) — 계약서에는 안 들어가고 매달 임금명세서에 적습니다";
    }

    /// <summary>직원 구간별 고용안정·직업능력개발 사업주 부담률.</summary>
    public static decimal EmployerStability(PayrollTables.Insurance ins, BizSize size) => size switch
    {
        BizSize.Priority150 => ins.StabPriority,
        BizSize.Under1000 => ins.StabLt1000,
        BizSize.Over1000 => ins.StabGe1000,
        _ => ins.StabLt150,
    };

    /// <summary>기본급을 월 소정근로시간으로 나눈 시급이 최저임금보다 낮으면 경고 문구.</summary>
    public static string? MinWageWarning(decimal monthlyBase, PayrollTables.MinWage mw)
    {
        if (monthlyBase <= 0 || mw.Hourly <= 0) return null;
        var hourly = monthlyBase / MonthlyHours;
        // The small tolerance stops a division that lands just under the minimum from raising the
        // warning. Example: 2,000,000 / 209 ≈ 9,569, which warns against an hourly minimum of
        // 10,000.
        if (hourly + 0.0001m >= mw.Hourly) return null;
        return $"최저임금 미달 가능 — 기본급 ÷ 209시간 = {hourly:#,##0}원 < {mw.Year}년 최저 {mw.Hourly:#,##0}원(월 {mw.Monthly:#,##0}원, 주 40시간 기준)";
    }

    internal sealed record AttendanceSummary(
        int ScheduledDays,          // 이달 소정근로일(토·일·공휴일 제외)
        int AbsentDays,             // 결근
        int Weeks,                  // 이달 걸친 주 수
        int WeeksEligible,          // 주휴를 받을 주(만근)
        IReadOnlyList<DateTime> HolidayWork, // 휴일근로(일요일·공휴일 출근) — 별도 가산 대상
        decimal LeaveDays)          // 이달 연차·반차
    {
        public string Describe()
        {
            var s = $"소정 {ScheduledDays}일";
            if (AbsentDays > 0) s += $" · 결근 {AbsentDays}일";
            s += $" · 주휴 {WeeksEligible}/{Weeks}주";
            if (LeaveDays > 0) s += $" · 연차 {LeaveDays:0.#}일";
            if (HolidayWork.Count > 0)
            {
                var days = string.Join(", ", HolidayWork.Select(d =>
                {
                    var nm = KoreanDayStyle.HolidayName(d);
                    // A holiday name is appended when one exists. A plain Sunday is marked with
                    // the Sunday character, and a weekday holiday without a name gets no suffix.
                    return d.ToString("M/d", CultureInfo.InvariantCulture) + (nm.Length > 0 ? " " + nm : d.DayOfWeek == DayOfWeek.Sunday ? " 일" : "");
                }));
                s += $" · 휴일근로 {HolidayWork.Count}일({days})";
            }
            return s;
        }
    }

    /// <summary>
    /// Only these statuses count as having worked, for holiday-work detection.
    /// </summary>
    public static readonly string[] WorkedStatuses = { "출근", "지각", "조퇴" };

    /// <summary>근태 상태별 연차 사용일수(휴가 1일, 반차 0.5일).</summary>
    static decimal LeaveValue(string status) => status switch
    {
        "휴가" => 1m,
        "반차" => 0.5m,
        _ => 0m,
    };

    /// <summary>연차·반차만 센다(기록일 yyyy-MM-dd). 소정근로일에 든 것만 친다.</summary>
    public static decimal LeaveUsed(IEnumerable<(string WorkDate, string Status)> records)
    {
        decimal t = 0;
        // Unparsable dates and leave on weekends or holidays are skipped. Duplicate records for
        // one date are each counted, unlike Summarize, which keeps the last.
        foreach (var (wd, st) in records)
            if (DateTime.TryParseExact(wd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                && IsScheduledDay(d)) t += LeaveValue(st);
        return t;
    }

    /// <summary>
    /// Saturday attendance never counts as holiday work, because only Sunday or a public holiday
    /// qualifies.
    /// </summary>
    public static bool IsHolidayWork(DateTime d, string status)
        => WorkedStatuses.Contains(status) && (d.DayOfWeek == DayOfWeek.Sunday || IsPublicHoliday(d));

    public static AttendanceSummary Summarize(int year, int month,
        IEnumerable<AttendanceRecord> records)
    {
        var map = new Dictionary<DateTime, string>();
        foreach (var r in records)
            if (DateTime.TryParseExact(r.WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                map[d.Date] = r.Status ?? "";
        string St(DateTime d) => map.TryGetValue(d, out var s) ? s : "";

        int scheduled = 0, absent = 0, weeks = 0, weeksEligible = 0;
        decimal leave = 0;
        var holidayWork = new List<DateTime>();
        // Holiday work is checked on every day, scheduled or not, so work on a Sunday or a public
        // holiday lands in the list.
        for (var d = new DateTime(year, month, 1); d.Month == month; d = d.AddDays(1))
        {
            string st = St(d);
            if (IsScheduledDay(d))
            {
                scheduled++;
                if (st == "결근") absent++;
                leave += LeaveValue(st);
            }
            // 공휴일·일요일 출근은 휴일근로(별도 가산금).
            if (IsHolidayWork(d, st)) holidayWork.Add(d);
            // A week is counted only when its Sunday falls in this month, so a trailing
            // Monday–Wednesday after the last Sunday adds no week.
            if (d.DayOfWeek == DayOfWeek.Sunday)
            {
                // 주는 일요일에 끝나는 7일. 만근 = 주휴 받을 수 있는 주.
                weeks++;
                bool full = true;
                // The look-back can reach into the previous month, and those days count as absent
                // only if records for them were passed in.
                for (var p = d.AddDays(-6); p < d; p = p.AddDays(1))
                    if (IsScheduledDay(p) && St(p) == "결근") { full = false; break; }
                if (full) weeksEligible++;
            }
        }
        return new AttendanceSummary(scheduled, absent, weeks, weeksEligible, holidayWork, leave);
    }

    public static bool IsPublicHoliday(DateTime d) => TaxInvoiceRules.IsPublicHoliday(d);

    /// <summary>이 날이 소정근로일인가. 토·일과 대체공휴일을 포함한 공휴일은 빠진다.</summary>
    public static bool IsScheduledDay(DateTime d)
        => d.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday) && !IsPublicHoliday(d);

    /// <summary>
    /// Gives the same count as ScheduledDays in Summarize for the same month.
    /// </summary>
    public static int WorkDays(int year, int month)
    {
        int t = 0;
        for (var d = new DateTime(year, month, 1); d.Month == month; d = d.AddDays(1))
            if (IsScheduledDay(d)) t++;
        return t;
    }

    /// <summary>주 40시간 기준 월 소정근로시간(209시간).</summary>
    public const decimal MonthlyHours = 209m;

    /// <summary>주휴수당(근로기준법 제55조). 주 15시간 미만이면 0, 주 40시간을 상한으로 비례해 최대 8시간분. 1원 미만 절사.</summary>
    public static decimal WeeklyHolidayPay(decimal hourly, decimal weeklyHours)
        => weeklyHours >= 15m ? Math.Floor(Math.Min(weeklyHours, 40m) / 40m * 8m * hourly) : 0m;

    /// <summary>휴일근로 수당. 5인 이상은 하루 8시간까지 시급의 1.5배, 넘는 시간은 2배, 5인 미만은 가산 없이 1배.
    /// 일수를 곱하고 1원 미만 절사.</summary>
    public static decimal HolidayWorkPay(decimal hourly, int days, decimal hoursPerDay, bool under5)
    {
        if (days <= 0 || hourly <= 0 || hoursPerDay <= 0) return 0m;
        decimal basic = Math.Min(hoursPerDay, 8m), extra = Math.Max(0m, hoursPerDay - 8m);
        // Example: hourly 10,000, 10 hours, 2 days, five or more staff gives (8 × 15,000 + 2 ×
        // 20,000) × 2 = 320,000, whereas five or fewer staff gives 200,000.
        decimal plus = under5 ? hoursPerDay * hourly
            : basic * hourly * 1.5m + extra * hourly * 2m;
        return Math.Floor(plus * days);
    }
}
