/*
 * Checks the payroll arithmetic in PayrollCalc and the rate tables in PayrollTables. The tables
 * are loaded by HrDb.Tables, or are normalised from server JSON and stored in a setting.
 * Deductions, income-tax lookups with their edge cases, fallbacks to an earlier year's rates, the
 * income/local tax split, the minimum-wage warning and the reading of pay-date input are each
 * traced against fixed numbers.
 */
namespace JalvaTec.Tests;

public class PayrollRulesTests
{
    [Fact]
    public void DeductionsFollowRatesBoundsAndTaxTable()
    {
        HrDb.Tables();
        // The exact flag is true because the 2025 rates were loaded for exactly that year.
        var ins = PayrollTables.InsuranceFor(2025, out var exact)!;
        Assert.True(exact);
        var d = PayrollCalc.Compute(new DateTime(2025, 3, 1), 2_000_000m, 1, ins, PayrollTables.TaxFor(new DateTime(2025, 3, 1), out _));
        Assert.Equal(90_000m, d.Pension);         // 2,000,000 × 9% ÷ 2
        Assert.Equal(70_900m, d.Health);          // 7.09% ÷ 2, floored to 10 won
        Assert.Equal(9_180m, d.Ltc);              // health × 0.9182 / 7.09
        Assert.Equal(18_000m, d.Employment);
        Assert.Equal(19_500m, d.IncomeTax);       // row 2,000,000 ~ 2,010,000, one dependant
        Assert.Equal(1_950m, d.LocalTax);
        // Above the upper bound the pension stops growing; July switches to the second-half bound.
        Assert.Equal(277_650m, PayrollCalc.Compute(new DateTime(2025, 3, 1), 9_000_000m, 1, ins, null).Pension);
        // The first-half upper bound is 6,170,000 and 6,170,000 × 4.5% = 277,650. From July the
        // bound is 6,370,000 and 6,370,000 × 4.5% = 286,650.
        Assert.Equal(286_650m, PayrollCalc.Compute(new DateTime(2025, 7, 1), 9_000_000m, 1, ins, null).Pension);
    }

    [Fact]
    public void TaxTableEdgesAndFallbackYears()
    {
        HrDb.Tables();
        // No 2026 table is loaded, so the one effective from the 2024 table is returned with exact
        // set to false.
        var t = PayrollTables.TaxFor(new DateTime(2026, 5, 1), out var exact)!;
        Assert.False(exact);                                              // 2024 table still in use
        Assert.Equal(0m, PayrollTables.IncomeTax(t, 1_000_000m, 1));     // below the table
        // 10,000,000 lies past the table's last row, so there is no answer rather than a zero.
        Assert.Null(PayrollTables.IncomeTax(t, 10_000_000m, 1));          // outside the table
        // Twenty dependants are clamped to the 11th column, and that column is 0 in the 1,990,000
        // row.
        Assert.Equal(0m, PayrollTables.IncomeTax(t, 1_995_000m, 20));     // more than 11 dependants use the 11th column
        // A date before the earliest effective table has no table at all.
        Assert.Null(PayrollTables.TaxFor(new DateTime(2024, 2, 1), out _));
        // The 2026 insurance lookup falls back to 2025 and clears its exact flag.
        Assert.Equal(2025, PayrollTables.InsuranceFor(2026, out var ins26)!.Year);
        Assert.False(ins26);
        Assert.Contains("2026년 4대보험 요율을 아직 받지 못해 2025년", PayrollTables.Notice(2026, new DateTime(2026, 1, 1), PayrollCalc.BizSize.Under5));
        Assert.Null(PayrollTables.MinWageFor(2024, out _));
        // 2026 still gets a minimum wage, but it is flagged as not fixed.
        Assert.NotNull(PayrollTables.MinWageFor(2026, out var fixedYear));
        Assert.False(fixedYear);
    }

    [Fact]
    public void TablesComeFromTheServerAndAreKept()
    {
        using var doc = System.Text.Json.JsonDocument.Parse("""{"insurance":[{"year":2026,"pension_total":9.5,"pension_lower_h1":400000,"pension_upper_h1":6370000,"health_total":7.19,"ltc_income_rate":0.9448,"emp_worker":0.9}],"tax":[{"effective":"2026-01-01","rows":[[1,2,[1,2,3]]]}]}""");
        // Normalize turns the server document into the text that is stored in the SettingKey
        // setting. Load then reads it back into the tables.
        var stored = PayrollTables.Normalize(doc.RootElement, new DateTime(2026, 1, 5))!;
        var db = HrDb.New();
        db.SaveSetting(PayrollTables.SettingKey, stored);
        PayrollTables.Load(db);
        Assert.Equal(9.5m, PayrollTables.InsuranceFor(2026, out _)!.PensionTotal);
        Assert.Null(PayrollTables.TaxFor(new DateTime(2026, 2, 1), out _));   // a row without 11 columns is dropped
        using var none = System.Text.Json.JsonDocument.Parse("{}");
        Assert.Null(PayrollTables.Normalize(none.RootElement, DateTime.Now));  // nothing usable keeps the held tables
    }

    [Fact]
    public void SplitsIncomeAndLocalTaxAndWarnsBelowMinimumWage()
    {
        // The two parts add back up to the whole: 12,340 + 1,230 = 13,570.
        Assert.Equal((12_340m, 1_230m), PayrollCalc.SplitIncomeTax(13_570m));
        Assert.Null(PayrollCalc.SplitIncomeTax(0));
        var mw = new PayrollTables.MinWage(2025, 10_030m, true);
        // At 10,030 × 209 hours = 2,096,270, the warning is silent. At 2,000,000, below that, it
        // warns.
        Assert.Null(PayrollCalc.MinWageWarning(2_096_270m, mw));           // 10,030 × 209 exactly
        Assert.NotNull(PayrollCalc.MinWageWarning(2_000_000m, mw));
    }

    [Fact]
    public void PayDatesReadShortInput()
    {
        var m = new DateTime(2025, 2, 1);
        // "말일" means the month's last day. A bare "25" takes this month. "10/25" is month/day in
        // the same year. Blank input gives "", and an impossible date such as 2/30 gives null.
        Assert.Equal("2025-02-28", PayDates.Normalize("말일", m));
        Assert.Equal("2025-02-25", PayDates.Normalize("25", m));
        Assert.Equal("2025-10-25", PayDates.Normalize("10/25", m));
        Assert.Equal("", PayDates.Normalize(" ", m));
        Assert.Null(PayDates.Normalize("2/30", m));
        // A day beyond the month's length is clamped to the last day, 28 in this February. Day 0
        // gives null.
        Assert.Equal(new DateTime(2025, 2, 28), PayDates.For(31, m));
        Assert.Null(PayDates.For(0, m));
    }
}
