/*
 * Checks the severance and withholding rules: SeveranceCalc for eligibility, the average daily
 * wage and the retirement tax, WithholdingCalc for daily-worker tax, and the two report builders.
 * WithholdingPage and YearEndCalc read saved payroll, deductions and pay items from a fresh ledger
 * and turn them into report rows.
 */
using System.Globalization;

namespace JalvaTec.Tests;

public class SeveranceWithholdingTests
{
    /// <summary>
    /// Each month spans its first to its last calendar day with 30 days on both counts, and the
    /// wage is passed twice.
    /// </summary>
    private static SeveranceCalc.MonthPay Month(string ym, decimal wage) =>
        new(ym, DateTime.Parse(ym + "-01", CultureInfo.InvariantCulture), DateTime.Parse(ym + "-01", CultureInfo.InvariantCulture).AddMonths(1).AddDays(-1), 30, 30, wage, wage, "");

    [Fact]
    public void SeveranceNeedsAYearAndUsesTheLargerDailyWage()
    {
        var months = new[] { Month("2025-01", 3_000_000m), Month("2025-02", 3_000_000m), Month("2025-03", 3_000_000m) };
        // The final three zeros leave the extra amounts and the ordinary daily wage unset. Exactly
        // three years of service are eligible.
        var r = SeveranceCalc.Compute(new(new DateTime(2022, 4, 1), new DateTime(2025, 4, 1), months, 0, 0, 0));
        Assert.True(r.Eligible);
        Assert.Equal(90, r.PeriodDays);
        // The three months cover 31 + 28 + 31 = 90 days, and 9,000,000 ÷ 90 = 100,000 a day.
        Assert.Equal(100_000m, r.AverageDaily);
        // Thirty days' average pay is scaled by the 1,096 days served (three years including one
        // leap day) over 365, then floored.
        Assert.Equal(Math.Floor(100_000m * 30 * 1096 / 365), r.Severance);
        Assert.Equal(r.Severance - r.Tax.IncomeTax - r.Tax.LocalTax, r.Net);
        // An ordinary daily wage of 150,000 is above the 100,000 average, so the larger of the two
        // is used.
        var ordinary = SeveranceCalc.Compute(new(new DateTime(2022, 4, 1), new DateTime(2025, 4, 1), months, 0, 0, 150_000m));
        Assert.True(ordinary.UsedOrdinary);
        // One day short of a full year leaves no severance and no tax.
        var young = SeveranceCalc.Compute(new(new DateTime(2024, 4, 2), new DateTime(2025, 4, 1), months, 0, 0, 0));
        Assert.False(young.Eligible);
        Assert.Equal(0m, young.Severance);
        Assert.Equal(0m, young.Tax.IncomeTax);
    }

    [Fact]
    public void RetirementTaxUsesServiceYearsRoundedUp()
    {
        // Three years and one day count as 4 service years, because part of a year rounds up.
        Assert.Equal(4, SeveranceCalc.ServiceYears(new DateTime(2021, 4, 1), new DateTime(2024, 4, 2)));
        Assert.Equal(5_000_000m, SeveranceCalc.ServiceDeduction(5));
        var t = SeveranceCalc.RetirementTax(30_000_000m, new DateTime(2015, 1, 1), new DateTime(2025, 1, 1));
        Assert.Equal(10, t.Years);
        Assert.Equal(15_000_000m, t.ServiceDeduction);
        Assert.Equal(0, t.IncomeTax % 10);
        // The local tax is 10% of the income tax, floored to 10 won.
        Assert.Equal(Math.Floor(t.IncomeTax * 0.1m / 10) * 10, t.LocalTax);
    }

    [Fact]
    public void DailyWorkerTaxIsCutBelowThousandWon()
    {
        // The daily tax is (200,000 − 150,000) × 2.7% = 1,350. At 180,000 it is 810, which is
        // under 1,000 and is dropped. Over two days it is 1,620, which is kept.
        Assert.Equal(1_350m, WithholdingCalc.DailyTaxOf(200_000m, 1));
        Assert.Equal(0m, WithholdingCalc.DailyTaxOf(180_000m, 1));
        Assert.Equal(1_620m, WithholdingCalc.DailyTaxOf(180_000m, 2));
        Assert.Equal(0m, WithholdingCalc.DailyTaxOf(100_000m, 10));
    }

    [Fact]
    public void WithholdingReportTakesSavedPayrollAndSeverance()
    {
        var db = HrDb.New();
        HrDb.Tables();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        var b = HrDb.Emp(db, "나", "2024-01-01", 200_000m, "일당");
        db.SavePayroll(new PayrollRecord(0, a.Id, "2025-03", 2_000_000m, 0, 221_530m, 1_778_470m, "2025-03-25", ""));
        db.SavePayrollDeduction(a.Id, "2025-03", new PayrollCalc.Deductions(90_000, 70_900, 9_180, 18_000, 30_410, 3_040));
        db.SavePayItem(new PayItem(0, b.Id, "2025-03-10", "알바비", 400_000m, true, "", 2, 200_000m));
        // The severance amounts are written only in the memo, and the report must read them back
        // from there.
        db.SavePayItem(new PayItem(0, a.Id, "2025-03-31", "퇴직금", 5_000_000m, false, "퇴직일 2025-03-31 · 퇴직소득세 12,340 · 지방소득세 1,230"));
        using var page = new WithholdingPage(db);
        page.SetForTest(new DateTime(2025, 3, 1), half: false);
        var r = page.ReportForTest;
        var earn = Assert.Single(r.Rows, x => x.Code == "A01");
        // The A01 row takes the saved deduction's 30,410 as it is, so it is not marked as
        // estimated.
        Assert.Equal(30_410m, earn.IncomeTax);
        Assert.False(earn.Estimated);
        var daily = Assert.Single(r.Rows, x => x.Code == "A03");
        Assert.Equal(2_700m, daily.IncomeTax);                  // (200,000 − 150,000) × 2.7% × 2 days
        var sev = Assert.Single(r.Rows, x => x.Code == "A22");
        Assert.Equal(12_340m, sev.IncomeTax);
        Assert.Equal(1_230m, sev.LocalTax);
    }

    [Fact]
    public void YearEndCellsEstimateAHandEditedDeduction()
    {
        var db = HrDb.New();
        HrDb.Tables();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        // 197,480 of insurance on 2,100,000 plus 13,570 of income and local tax, typed by hand without a breakdown.
        db.SavePayroll(new PayrollRecord(0, a.Id, "2025-04", 2_000_000m, 0, 211_050m, 1_788_950m, "2025-04-25", ""));
        db.SavePayItem(new PayItem(0, a.Id, "2025-04-30", "상여금", 100_000m, true, ""));
        // The cells are keyed by employee and month.
        var line = YearEndCalc.Cells(db, 2025)[(a.Id, "2025-04")];
        // 2,000,000 of pay plus the 100,000 bonus make 2,100,000 taxable.
        Assert.Equal(2_100_000m, line.Taxable);
        Assert.Equal(1, line.Estimated);
        // With no breakdown saved, the 13,570 of tax is split into 12,340 of income tax, and the
        // line is counted as estimated. Gap stays 0.
        Assert.Equal(12_340m, line.IncomeTax);
        Assert.Equal(0m, line.Gap);
        // Paid is the hand-typed net plus the bonus: 1,788,950 + 100,000.
        Assert.Equal(1_888_950m, line.Paid);
        var total = Assert.Single(YearEndCalc.ByEmployee(db, 2025, new Dictionary<long, Employee> { [a.Id] = a }));
        Assert.Equal("가", total.Label);
        Assert.Equal(1, total.Months);
    }
}
