/*
 * Checks the leave and pay rules as pure calls, with no ledger. LeaveCalc grants days by years of
 * service or by hire date. PayrollCalc summarises a month of attendance and prices holiday work
 * and weekly rest. LeaveEntry expands a date range into the days that actually count as leave.
 */
namespace JalvaTec.Tests;

public class LeaveAndWorkRulesTests
{
    [Fact]
    public void AnnualLeaveGrowsWithServiceAndCapsAt25()
    {
        Assert.Equal(15, LeaveCalc.AnnualDays(1));
        // One extra day is added at three years of service. At 40 years the grant stops at 25.
        Assert.Equal(16, LeaveCalc.AnnualDays(3));
        Assert.Equal(25, LeaveCalc.AnnualDays(40));
        // About five months after hire, with four whole months done, the grant is 4 days. A
        // cut-off that falls before the hire date gives null.
        var first = LeaveCalc.ByHireDate(new DateTime(2025, 1, 10), new DateTime(2025, 6, 9))!;
        Assert.Equal(4m, first.Legal);                                  // one day per full month in the first year
        Assert.Equal(15m, LeaveCalc.ByHireDate(new DateTime(2024, 1, 10), new DateTime(2025, 1, 10))!.Legal);
        Assert.Null(LeaveCalc.ByHireDate(new DateTime(2025, 1, 10), new DateTime(2024, 12, 31)));
    }

    [Fact]
    public void AbsenceCostsTheWeeklyHolidayAndLeaveCountsOnWorkDaysOnly()
    {
        // March 2025: Sundays 2, 9, 16, 23, 30; the 3rd is the substitute holiday for 3·1.
        var recs = new[]
        {
            new AttendanceRecord(0, 1, "2025-03-05", "결근", ""),
            new AttendanceRecord(0, 1, "2025-03-12", "휴가", ""),
            new AttendanceRecord(0, 1, "2025-03-13", "반차", ""),
            new AttendanceRecord(0, 1, "2025-03-15", "휴가", ""),         // Saturday: not a work day
            new AttendanceRecord(0, 1, "2025-03-16", "출근", ""),         // Sunday work
        };
        // March has five Sundays, so there are five weeks. The one absence takes away a week's
        // eligibility, leaving 4. Leave is 1 + 0.5 = 1.5, because the Saturday 휴가 is not counted.
        var s = PayrollCalc.Summarize(2025, 3, recs);
        Assert.Equal(1, s.AbsentDays);
        Assert.Equal(5, s.Weeks);
        Assert.Equal(4, s.WeeksEligible);
        Assert.Equal(1.5m, s.LeaveDays);
        Assert.Single(s.HolidayWork);
        Assert.Equal(1.5m, PayrollCalc.LeaveUsed(recs.Select(r => (r.WorkDate, r.Status))));
    }

    [Fact]
    public void PayRulesForHolidaysAndWeeklyRest()
    {
        // Ten hours at 10,000 come to 100,000. At a workplace not under five employees this is
        // paid at 1.6 times, giving 160,000.
        Assert.Equal(160_000m, PayrollCalc.HolidayWorkPay(10_000m, 1, 10m, under5: false));
        Assert.Equal(100_000m, PayrollCalc.HolidayWorkPay(10_000m, 1, 10m, under5: true));
        // A 14-hour week earns no weekly rest pay. A 40-hour week earns 8 hours of it, 80,000.
        Assert.Equal(0m, PayrollCalc.WeeklyHolidayPay(10_000m, 14m));
        Assert.Equal(80_000m, PayrollCalc.WeeklyHolidayPay(10_000m, 40m));
    }

    [Fact]
    public void LeaveEntrySkipsRestDaysAndDaysBeforeHire()
    {
        var e = new Employee(1, "가", "", "2025-03-12", "", "", 0, true, "", RestDays: "일");
        // The range runs Monday to Sunday. The 10th and 11th fall before hire and the Sunday is
        // this employee's rest day, which leaves the 12th to the 15th.
        var days = LeaveEntry.Days(e, new DateTime(2025, 3, 10), new DateTime(2025, 3, 16), half: false);
        Assert.Equal(new[] { 12, 13, 14, 15 }, days.Select(d => d.Day));    // Saturday works for this employee; Sunday rests
    }
}
