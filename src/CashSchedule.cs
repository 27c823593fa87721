/*
 * Builds the list of cash items expected in a given month from three sources: lease contracts,
 * active monthly salaries and fixed expenses. Each item is placed on its pay day, clamped to the
 * month. Lease and fixed-expense items are checked against actual cash-book rows from five days
 * before the month to five days after it. Salary items instead take saved net pay when a payroll
 * record exists for that month. The result is sorted by date, then by title.
 */
namespace JalvaTec;

/// <summary>앞으로 달에 돌아오는 일정 — 기입 화면의 "예정" 패널과 일정 화면이 함께 쓴다.</summary>
internal static class CashSchedule
{
    /// <summary>
    /// Clamps the day into 1 through the month's length, so day 31 in February 2024 gives the 29th,
    /// and 0 or less gives the 1st.
    /// </summary>
    internal static DateTime DayIn(int year, int month, int day)
        => new(year, month, Math.Min(Math.Max(1, day), DateTime.DaysInMonth(year, month)));

    /// <summary>
    /// A contract counts unless it starts after the month's last day or ends before its first, and
    /// a blank or unparsable date leaves that side open.
    /// </summary>
    private static bool Within(string start, string end, DateTime monthStart)
    {
        var monthEnd = monthStart.AddMonths(1).AddDays(-1);
        if (DateTime.TryParse(start, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var s) && s.Date > monthEnd) return false;
        if (DateTime.TryParse(end, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var e) && e.Date < monthStart) return false;
        return true;
    }

    internal static bool IsLeaseIncome(string kind)
        => kind.StartsWith("임대", StringComparison.Ordinal) || kind.StartsWith("코너", StringComparison.Ordinal);

    internal static List<Item> Build(AppDb db, int year, int month)
    {
        var start = new DateTime(year, month, 1);
        // The five-day margin lets Check match payments made up to three days outside the month.
        var actual = CashBook.Build(db, start.AddDays(-5), start.AddMonths(1).AddDays(5));
        var payMap = db.GetPayrolls($"{year}-{month:00}").ToDictionary(p => p.EmployeeId);
        var items = new List<Item>();

        // 임대차 계약 — 지급일마다 받을(세입·코너) 또는 낼(세출) 돈과 관리비
        foreach (var l in db.GetLeases().Where(l => Within(l.StartDate, l.EndDate, start)))
        {
            var full = l.MonthlyRent + l.ManageFee;
            if (full <= 0) continue;
            bool isIn = IsLeaseIncome(l.Kind);
            // A PayDay of 0 or less falls back to the 1st.
            var date = DayIn(year, month, l.PayDay > 0 ? l.PayDay : 1);
            items.Add(Check(new Item(date, (isIn ? "임대료 받기" : "임대료") + " — " + l.Party + (l.Place.Length > 0 ? " · " + l.Place : ""),
                "임대차", full, isIn, "임대차 계약철", false, ""), actual));
        }

        // 월급 — 급여를 저장한 달은 실지급액으로, 안 한 달은 세전 월급으로
        foreach (var e in db.GetEmployees(includeInactive: false).Where(e => e.IsActive && e.Monthly && e.BasePay > 0 && e.PayDay > 0))
        {
            var item = new Item(DayIn(year, month, e.PayDay >= 31 ? 31 : e.PayDay), "월급 — " + e.Name,
                "급여", e.BasePay, false, "사원관리대장(세전)", false, "");
            if (payMap.TryGetValue(e.Id, out var r) && r.NetPay > 0)
                item = item with { Amount = r.NetPay, Source = "급여관리대장(실지급)", Done = true, DoneText = "✔ 급여 저장됨" };
            items.Add(item);
        }

        // 고정 지출 — 내는 날(FixedId = 삭제 때 되찾을 표시)
        foreach (var f in db.GetFixedExpenses().Where(f => f.IsActive && f.Amount > 0 && Within(f.StartDate, f.EndDate, start)))
            items.Add(Check(new Item(DayIn(year, month, f.Day), f.Name, f.Category.Length > 0 ? f.Category : "고정 지출",
                f.Amount, false, "고정 지출", false, "", f.Id), actual));

        return items.OrderBy(i => i.Date).ThenBy(i => i.Title, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Takes the first actual row whose in or out amount equals the item's exactly and whose date
    /// is within three days, so rent due on the 5th and paid on the 8th matches, while a payment on
    /// the 9th does not.
    /// </summary>
    private static Item Check(Item i, List<CashRow> actual)
        => actual.FirstOrDefault(r => (i.IsIn ? r.In : r.Out) == i.Amount
                                      && Math.Abs((r.Date - i.Date).TotalDays) <= 3) is { } match
            ? i with { Done = true, DoneText = $"✔ {match.Date:MM-dd} {(i.IsIn ? "들어옴" : "나감")}({match.Source})" }
            : i;

    /// <summary>
    /// FixedId stays 0 except on fixed-expense items.
    /// </summary>
    internal sealed record Item(DateTime Date, string Title, string Kind, decimal Amount,
        bool IsIn, string Source, bool Done, string DoneText, long FixedId = 0);
}
