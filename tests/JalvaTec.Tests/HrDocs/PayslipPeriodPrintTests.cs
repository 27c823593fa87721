/*
 * Sends documents through their real print paths and compares what reaches the printer with what
 * the preview draws. PrintedPage.AgainstPreview returns a mismatch fraction, and each test needs
 * it under 0.7. The annual pay table is also printed to a PostScript file, rendered with
 * Ghostscript, and checked for dark pixels where its last columns should fall.
 */
using System.Drawing.Printing;

namespace JalvaTec.Tests;

/// <summary>The payslip and the period summary reach the printer with their text.</summary>
public class PayslipPeriodPrintTests
{
    [Fact]
    public void PrintedPayslipCarriesTheWholePageWithItsText()
    {
        var db = HrDb.New();
        HrDb.Tables();
        var a = HrDb.Emp(db, "김하나", "2020-01-01", 2_000_000m);
        using (var page = new PayrollPage(db))
        {
            page.SetMonthForTest(2025, 3);
            Assert.Equal(1, page.AutoCalc(showMessage: false));
            // The payroll is saved first so that the payslip form has a month to show.
            page.SaveAllForTest();
        }
        using var form = new PayslipForm(db, "2025-03", a.Id);
        PrintDocument? built = null;
        // The hook captures the form's PrintDocument and answers false, so the dialog never
        // prints. The document is then handed back to the comparison.
        PayslipForm.PrintDialogForTest = d => { built = d; return false; };   // the form's own document, not yet printed
        double mismatch;
        try { mismatch = PrintedPage.AgainstPreview(() => { form.Print(); return built!; }); }
        finally { PayslipForm.PrintDialogForTest = null; }
        Assert.True(mismatch < 0.7, $"printed page differs from the preview by {mismatch:P0}");
    }

    [Fact]
    public void PrintedPeriodSummaryCarriesItsNamesAndAmounts()
    {
        var summary = new PeriodSummaryPrint(TransactionKind.Sale, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), "바른정육",
            [new("가나상회", 50_000m, 1_230_000m, 800_000m, 480_000m), new("다라식당", 0m, 456_000m, 456_000m, 0m)]);
        var mismatch = PrintedPage.AgainstPreview(summary.CreateDocument);
        Assert.True(mismatch < 0.7, $"printed page differs from the preview by {mismatch:P0}");
    }

    [Fact]
    public void PrintedAnnualPayTableKeepsItsRightColumnsOnTheLandscapePage()
    {
        var db = HrDb.New();
        HrDb.Tables();
        HrDb.Emp(db, "김하나", "2020-01-01", 2_000_000m);
        HrDb.Emp(db, "박두리", "2021-05-01", 2_400_000m);
        using (var payroll = new PayrollPage(db))
        {
            payroll.SetMonthForTest(DateTime.Today.Year, 12);
            payroll.AutoCalc(showMessage: false);
            payroll.SaveAllForTest();
        }
        using var page = new PayrollAnnualPage(db);
        // CreateControl builds the child controls so that the print button can be found and
        // clicked.
        page.CreateControl();
        var print = PartnerEditForm.EnumerateChildren(page).OfType<Button>().Single(b => b.Text == "🖨 인쇄");
        // The 12월 and 합계 columns lie in the landscape page's right quarter.
        var rightInk = PrintedPage.OnLabelPrinter(dir =>
        {
            var (ps, png) = (Path.Combine(dir, "page.ps"), Path.Combine(dir, "page.png"));
            SlipsFoundByUseTests.Answering(print.PerformClick, f =>
            {
                var doc = ((PrintPreviewDialog)f).Document;
                (doc.PrinterSettings.PrinterName, doc.PrinterSettings.PrintToFile, doc.PrinterSettings.PrintFileName) = ("LabelPrinter", true, ps);
                PrintSupport.PrintFromPreview(f, doc);
                f.Close();
            });
            // Ghostscript renders the PostScript to a grayscale PNG at 50 dpi, and the test waits
            // for it to finish before opening the image.
            using (var gs = System.Diagnostics.Process.Start("gs", $"-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=pnggray -r50 -o \"{png}\" \"{ps}\""))
                gs.WaitForExit();
            using var bmp = new Bitmap(png);
            // The count covers the right quarter of the image, columns from three-quarters of the
            // width onward. A pixel counts as ink when its red channel is below 128.
            return Enumerable.Range(bmp.Width * 3 / 4, bmp.Width / 4).Sum(x => Enumerable.Range(0, bmp.Height).Count(y => bmp.GetPixel(x, y).R < 128));
        });
        Assert.True(rightInk > 20, $"the right quarter of the page holds {rightInk} dark dots");
    }
}
