/*
 * Drives each HR page against a fresh ledger from HrDb.New, as the app would. Employees, payroll
 * rows, deductions and pay items are seeded through AppDb, and then the page's cells or the ledger
 * are read back. Tests that need insurance rates or the income-tax table call HrDb.Tables first,
 * so that PayrollTables holds them before a page computes anything. Pages that would show message
 * boxes get their static SuppressMessagesForTest flag set before they run, so the run is never
 * blocked on a dialog.
 */
using System.Globalization;

namespace JalvaTec.Tests;

/// <summary>Each HR page does its job over a real ledger, as MainForm opens it.</summary>
public class HrJobsTests
{
    [Fact]
    public void EmployeeFormKeepsOnlyTheMaskedNumberInTheLedger()
    {
        using var f = new EmployeeEditForm(null);
        // The form is filled the way a user would fill it. The ledger keeps only a masked number
        // plus a protected form of it, and Reveal turns that protected form back into the full
        // number.
        f.FillForTest("김하나", "2024-03-02", "월급", 2_500_000m, "900101-1234567");
        Assert.True(f.Save());
        Assert.Equal("900101-1******", f.Value.RrnMasked);
        Assert.Equal("900101-1234567", EmployeeRrn.Reveal(f.Value.RrnProtected));
        Assert.Equal("1990년 1월 1일", EmployeeRrn.BirthText(f.Value.RrnMasked));
        // The century comes from the digit after the hyphen: "900101-1" gives 1990 above, and
        // "050304-4" gives 2005 here.
        Assert.Equal(new DateTime(2005, 3, 4), EmployeeRrn.BirthDate("050304-4"));
        // Text that was never protected reveals to null rather than being echoed back.
        Assert.Null(EmployeeRrn.Reveal("plain text"));
    }

    [Fact]
    public void EmployeePageListsAndDeletesWithPayroll()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        // This second employee is hourly and inactive. The default list therefore shows one row,
        // and ShowLeftForTest(true) brings it to two.
        HrDb.Emp(db, "나", "2021-01-01", 10_030m, "시급", active: false);
        // The payroll row is dated in the current month so that GetPayrollsByYear for today's year
        // finds it. After Delete, the empty result proves that the employee's payroll went with
        // them.
        db.SavePayroll(new PayrollRecord(0, a.Id, DateTime.Today.ToString("yyyy-MM", CultureInfo.InvariantCulture), 2_000_000m, 0, 0, 2_000_000m, "", ""));
        using var page = new EmployeePage(db);
        Assert.Equal(1, page.RowCountForTest);
        page.ShowLeftForTest(true);
        Assert.Equal(2, page.RowCountForTest);
        EmployeePage.SuppressMessagesForTest = true;
        page.SelectForTest(a.Id);
        page.Delete();
        Assert.DoesNotContain(db.GetEmployees(true), e => e.Id == a.Id);
        Assert.Empty(db.GetPayrollsByYear(DateTime.Today.Year));
    }

    [Fact]
    public void AttendanceSavesChangedCellsAndLeaveShowsInTheLeaveLedger()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        AttendancePage.SuppressMessagesForTest = true;
        using var page = new AttendancePage(db);
        page.SetMonthForTest(new DateTime(2025, 3, 1));
        int row = page.RowOfForTest(a.Id);
        // Each SetCell call marks a change, not a write. Nothing reaches the ledger until Save
        // runs.
        page.SetCell(row, 5, "결근");
        page.SetCell(row, 12, "휴가");
        page.SetCell(row, 6, "출근");
        page.SetCell(row, 6, "");                         // typed and cleared again: nothing to save
        // The cell that was typed and then cleared is back to its loaded empty value, so only the
        // 결근 and 휴가 cells count as changes.
        Assert.Equal(2, page.ChangedCountForTest);
        page.Save();
        Assert.Equal(2, db.GetAttendanceMonth("2025-03").Count);
        Assert.Contains("결근 1일", page.SummaryForTest(page.RowOfForTest(a.Id)));
        // The single 휴가 day saved through attendance is what GetLeaveUsed reports for the year.
        Assert.Equal(1m, db.GetLeaveUsed(a.Id, 2025));
    }

    [Fact]
    public void AnnualPayrollSumsMonthsAndExtraPay()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        // The last argument, 200,000, is added into the month: M1 shows 2,000,000 + 200,000 =
        // 2,200,000.
        db.SavePayroll(new PayrollRecord(0, a.Id, "2024-01", 2_000_000m, 0, 0, 2_000_000m, "", "", 200_000m));
        // An extra pay item lands in the month of its date, so this 500,000 shows under M2.
        db.SavePayItem(new PayItem(0, a.Id, "2024-02-10", "상여금", 500_000m, true, ""));
        using var page = new PayrollAnnualPage(db);
        page.SetYearForTest(2024);
        Assert.Equal("2,200,000", page.CellForTest(0, "M1"));
        Assert.Equal("500,000", page.CellForTest(0, "M2"));
        // Row index 1 holds the year total: 2,200,000 + 500,000 = 2,700,000.
        Assert.Equal("2,700,000", page.CellForTest(1, "Total"));
    }

    [Fact]
    public void SeveranceRecordFeedsWithholdingAndTheLossList()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2022-01-03", 3_000_000m, active: false);
        foreach (var ym in new[] { "2024-12", "2025-01", "2025-02" })
            db.SavePayroll(new PayrollRecord(0, a.Id, ym, 3_000_000m, 0, 0, 3_000_000m, "", ""));
        SeverancePage.SuppressMessagesForTest = true;
        using var page = new SeverancePage(db);
        // The employee is chosen with a leave date after three saved months of 3,000,000 each.
        // Those months are what the severance is averaged over.
        page.SetForTest(a.Id, new DateTime(2025, 3, 1));
        Assert.True(page.Record() > 0);
        // The pay item is filed under the current year, because
        // GetPayItemsByYear(DateTime.Today.Year) finds it. Its memo carries the leave date.
        var item = Assert.Single(db.GetPayItemsByYear(DateTime.Today.Year), i => i.Kind == "퇴직금");
        Assert.Contains("퇴직일 2025-03-01", item.Memo);
        // The insurance loss report reads the leave date back out of that severance record.
        Assert.Equal("2025-03-01", InsuranceReport.LossDate(db, a));
        Assert.Contains("퇴직일", page.LinesForTest);
    }

    [Fact]
    public void InsuranceReportListsNewHiresWithTheirPay()
    {
        var db = HrDb.New();
        HrDb.Emp(db, "가", "2025-05-12", 2_100_000m);
        HrDb.Emp(db, "나", "2024-01-02", 2_000_000m);
        using var page = new InsuranceReportPage(db);
        // With acquire set, only the employee hired within May is listed. all: true adds the
        // earlier hire as well.
        page.SetForTest(new DateTime(2025, 5, 1), acquire: true);
        Assert.Equal(1, page.RowCountForTest);
        Assert.Equal("2,100,000", page.CellForTest(0, "Pay"));
        page.SetForTest(new DateTime(2025, 5, 1), acquire: true, all: true);
        Assert.Equal(2, page.RowCountForTest);
    }

    [Fact]
    public void YearEndTaxUsesTheLedgerTotalsAndKeepsTheInput()
    {
        var db = HrDb.New();
        HrDb.Tables();
        var a = HrDb.Emp(db, "가", "2020-01-01", 3_000_000m);
        for (int m = 1; m <= 12; m++)
        {
            var ym = $"2025-{m:00}";
            db.SavePayroll(new PayrollRecord(0, a.Id, ym, 3_000_000m, 0, 400_000m, 2_600_000m, ym + "-25", ""));
            // Each month withholds 107,170 of income tax. That is the figure the year-end
            // difference is measured against.
            db.SavePayrollDeduction(a.Id, ym, new PayrollCalc.Deductions(135_000, 106_350, 13_770, 27_000, 107_170, 10_710));
        }
        using var page = new YearEndTaxPage(db);
        page.SetForTest(2025, a.Id);
        page.SetFieldForTest("Credit", "12,000,000");
        var r = page.Calculate(save: true)!;
        // Diff is the decided tax minus the twelve months withheld (12 × 107,170), truncated
        // through Truncate10.
        Assert.Equal(YearEndTaxCalc.Truncate10(r.DecidedTax - 107_170m * 12), r.Diff);
        // The typed "12,000,000" is kept under the per-year, per-employee InputKey setting as
        // plain digits, with the commas gone.
        Assert.Contains("12000000", db.GetSetting(YearEndTaxPage.InputKey(2025, a.Id), ""));
    }

    [Fact]
    public void PayrollMonthFillsDeductionsAndGoesOnThePayslipAndTheStatement()
    {
        var db = HrDb.New();
        HrDb.Tables();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        using var page = new PayrollPage(db);
        page.SetMonthForTest(2025, 3);
        Assert.Equal(1, page.AutoCalc(showMessage: false));
        page.SetAllPayDatesForTest(new DateTime(2025, 3, 25));
        page.SaveAllForTest();
        // This sums to 209,530, so the saved net pay is 2,000,000 − 209,530 = 1,790,470.
        const decimal ded = 90_000 + 70_900 + 9_180 + 18_000 + 19_500 + 1_950;
        Assert.Equal(2_000_000m - ded, Assert.Single(db.GetPayrolls("2025-03")).NetPay);
        Assert.Equal(ded, Payslip.For(db, a, "2025-03")!.DeductionTotal);
        PayslipForm.SuppressMessagesForTest = true;
        // SaveAll stores one payslip, and that payslip becomes the employee's single HR document.
        using (var slip = new PayslipForm(db, "2025-03", a.Id)) Assert.Equal(1, slip.SaveAll());
        Assert.Single(db.GetHrDocuments(a.Id));
        using var statement = new PayStatementPage(db);
        statement.SetForTest(0, 2025, "상반기(1~6월)");
        var line = Assert.Single(statement.LinesForTest);
        // The first-half statement has the one March line, with the taxable pay and the 19,500 of
        // income tax taken from the saved deduction.
        Assert.Equal((2_000_000m, 19_500m), (line.Taxable, line.IncomeTax));
    }

    [Fact]
    public void PayrollReloadKeepingEditsShowsTheNetOfTheKeptPay()
    {
        var db = HrDb.New();
        HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        using var page = new PayrollPage(db);
        page.SetMonthForTest(2025, 3);
        // Only the base cell is edited, and AutoCalc is not run here.
        page.EditCellForTest(0, "Base", "2,500,000");
        page.ReloadKeepingEditsForTest();              // as after adding an extra pay item
        // After the reload keeps the edit, both net and paid follow the kept base of 2,500,000
        // rather than the employee's stored pay.
        Assert.Equal("2,500,000", page.CellForTest(0, "Net"));
        Assert.Equal("2,500,000", page.CellForTest(0, "Paid"));
    }

    [Fact]
    public void LeaveLedgerSubtractsTakenDaysFromTheGrant()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2023-03-02", 2_000_000m);
        // One full day of 휴가 and one 반차 count as 1 + 0.5 = 1.5 days used.
        db.SetAttendanceMany([(a.Id, "2025-04-10", "휴가", ""), (a.Id, "2025-04-11", "반차", "")]);
        using var page = new LeaveManagePage(db);
        page.SetAsOfForTest(new DateTime(2025, 6, 1));
        Assert.Equal("1.5", page.CellForTest(0, "Used"));
        // The remaining leave is whatever is granted minus the 1.5 days, read with invariant
        // culture so the decimal point parses.
        Assert.Equal(decimal.Parse(page.CellForTest(0, "Granted"), CultureInfo.InvariantCulture) - 1.5m, decimal.Parse(page.CellForTest(0, "Left"), CultureInfo.InvariantCulture));
    }

    [Fact]
    public void YearEndSummaryTotalsTheYearAndKeepsChecklistTicks()
    {
        var db = HrDb.New();
        var a = HrDb.Emp(db, "가", "2020-01-01", 2_000_000m);
        db.SavePayroll(new PayrollRecord(0, a.Id, "2025-04", 2_000_000m, 0, 0, 2_000_000m, "2025-04-25", ""));
        using var page = new YearEndSummaryPage(db);
        page.SetYearForTest(2025);
        Assert.Equal("2,000,000", page.CellForTest(0, "Taxable"));
        // The tick is made in the grid. The reload then proves that it was stored, and the
        // progress cell counts 1 ticked of 5.
        page.SetCheckForTest(0, 1, true);
        page.ReloadForTest();
        Assert.Equal("1/5", page.CheckCellForTest(0, "Progress"));
    }
}
