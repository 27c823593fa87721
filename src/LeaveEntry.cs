using System.Globalization;
using System.Linq;

namespace JalvaTec;

/// <summary>사원별 연차 입력·계산의 공용 규칙 — 연월차 대장의 行규칙과 "정확히" 맞춰서
/// 대장에 입력 화면의 잔여·대장의 잔여가 어긋나지 않게 합니다.</summary>
internal static class LeaveEntry
{
    private static readonly CultureInfo Ko = new("ko-KR");

    internal sealed record Balance(DateTime Start, DateTime End, decimal Granted, decimal Used, decimal Left);

    /// <summary>기준일 현재 연차 기간과 잔여(대장과 같은 기간 기준).</summary>
    internal static Balance? BalanceOn(AppDb db, Employee emp, DateTime day)
    {
        if (!LeaveCalc.TryParseDate(emp.HireDate, out var hire)) return null;
        // Only the exact setting value "fiscal" selects fiscal-year periods; any other value uses
        // hire-date periods.
        var fiscal = db.GetSetting("leave.basis", "") == "fiscal";
        var p = fiscal ? LeaveCalc.ByFiscalYear(hire, day.Year, day) : LeaveCalc.ByHireDate(hire, day);
        if (p == null) return null;
        // The grant is keyed by calendar year for fiscal periods and by the period's start year
        // for hire-date periods.
        var y = fiscal ? day.Year : p.Start.Year;
        var (gDays, _) = db.GetLeaveGrant(emp.Id, y);
        // A stored grant above zero overrides the legal number of days for the period.
        var granted = gDays > 0 ? gDays : p.Legal;
        var used = db.GetLeaveUsedBetween(emp.Id, p.Start, p.End);
        return new Balance(p.Start, p.End, granted, used, granted - used);
    }

    /// <summary>기간에 들어가는 날짜(근무일 — 휴무일·입사일 전 날짜를 뺌).
    /// 반차면 from 하루뿐.</summary>
    internal static List<DateTime> Days(Employee emp, DateTime from, DateTime to, bool half)
    {
        // Without a readable hire date, MinValue keeps every day from being dropped as before
        // hire.
        var hire = LeaveCalc.TryParseDate(emp.HireDate, out var h) ? h.Date : DateTime.MinValue;
        var list = new List<DateTime>();
        if (half) to = from;
        // The list is capped at 366 days so a very long range stays bounded.
        for (var d = from.Date; d <= to.Date && list.Count < 366; d = d.AddDays(1))
        {
            if (d < hire) continue;
            if (!emp.IsWorkDay(d)) continue;
            list.Add(d);
        }
        return list;
    }

    /// <summary>다가오는 연차.</summary>
    internal sealed record Upcoming(long EmployeeId, string Name, DateTime From, DateTime To, decimal Days, bool Half);

    internal static List<Upcoming> UpcomingFrom(AppDb db, IReadOnlyList<Employee> employees, DateTime today, int days = 92)
    {
        var end = today.Date.AddDays(days);
        // 오늘~끝 근처의 달을 다 읽음(범위 소량).
        var recs = new List<AttendanceRecord>();
        // Starting from the first of the month includes the month that holds the end date. For
        // example, today Jan 15 plus 92 days ends Apr 17, so January to April are read.
        for (var m = new DateTime(today.Year, today.Month, 1); m <= end; m = m.AddMonths(1))
            recs.AddRange(db.GetAttendanceMonth(m.ToString("yyyy-MM", CultureInfo.InvariantCulture)));
        var byEmp = recs.Where(r => r.Status is "휴가" or "반차")
            .Select(r => (r, d: DateTime.TryParseExact(r.WorkDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var x) ? x : DateTime.MinValue))
            .Where(x => x.d >= today.Date && x.d <= end)
            .GroupBy(x => x.r.EmployeeId);
        var list = new List<Upcoming>();
        foreach (var g in byEmp)
        {
            var emp = employees.FirstOrDefault(e => e.Id == g.Key);
            if (emp == null) continue;
            // 같은 사원의 날짜를 묶음(연속된 근무일이면 기간 한 줄, 반차는 따로).
            Upcoming? run = null;
            foreach (var (r, d) in g.OrderBy(x => x.d))
            {
                var half = r.Status == "반차";
                var d1 = half ? 0.5m : 1m;
                // Two full days join one run when every day between them is a non-work day. Friday
                // then Monday with the weekend off checks days 1–2. Math.Max keeps the Range count
                // from going negative.
                if (run != null && !half && !run.Half && Enumerable.Range(1, Math.Max(0, (d - run.To).Days - 1)).All(i => !emp.IsWorkDay(run.To.AddDays(i))))
                {
                    run = run with { To = d, Days = run.Days + d1 };
                    // The open run is always the last entry, so the immutable record is replaced
                    // in place.
                    list[^1] = run;
                    continue;
                }
                run = new Upcoming(emp.Id, emp.Name, d, d, d1, half);
                list.Add(run);
            }
        }
        // Ordinal name order keeps rows on the same start date in a fixed order.
        return list.OrderBy(x => x.From).ThenBy(x => x.Name, StringComparer.Ordinal).ToList();
    }

    internal static string Describe(Upcoming u)
    {
        var from = u.From.ToString("M월 d일(ddd)", Ko);
        var to = u.From == u.To ? "" : u.To.Month == u.From.Month ? "~" + u.To.ToString("d일(ddd)", Ko) : "~" + u.To.ToString("M월 d일(ddd)", Ko);
        return $"{u.Name} {from}{to} {(u.Half ? "반차" : $"{u.Days:0.#}일")}";
    }
}
