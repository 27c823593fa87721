using System.Diagnostics;
using System.Drawing.Printing;
using System.Runtime.ExceptionServices;

namespace JalvaTec.Tests;

/// <summary>The payslip and the period summary reach the printer with their text.</summary>
public class PayslipPeriodPrintTests
{
    /// <summary>
    /// Keeps each printed page as a 300 dpi picture whose graphics work in points, as Mono's printer
    /// page (a PostScript page in points) does: there DrawString text falls below its box and is
    /// clipped away, and pixel units shrink the page, while pictures land right.
    /// </summary>
    private sealed class PrinterPages : PrintController
    {
        public List<Bitmap> Pages { get; } = [];

        public override Graphics OnStartPage(PrintDocument document, PrintPageEventArgs e)
        {
            var page = new Bitmap(e.PageBounds.Width * 3, e.PageBounds.Height * 3);
            page.SetResolution(300, 300);
            Pages.Add(page);
            var g = Graphics.FromImage(page);
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Point;
            g.ScaleTransform(0.72f, 0.72f);   // 쪽 단위는 프린터처럼 1/100인치
            return g;
        }

        public override void OnEndPage(PrintDocument document, PrintPageEventArgs e) => e.Graphics?.Dispose();
    }

    /// <summary>
    /// Runs the print with the label-printer stand-in as the machine's printer (Mono checks for one before any
    /// page), on a new thread, whose libcups reads CUPS_SERVER afresh.
    /// </summary>
    private static void OnLabelPrinter(Action print)
    {
        var port = LicenseTests.FreePort();
        var dir = Path.Combine(Path.GetTempPath(), "jt_print_" + Guid.NewGuid().ToString("N"));
        var pid = int.Parse(CentralStandIn.RunScript("stubs/labelprinter/run.sh", $"\"{dir}\" {port}")[0]);
        Environment.SetEnvironmentVariable("CUPS_SERVER", "127.0.0.1:" + port);
        Exception? error = null;
        try
        {
            var thread = new Thread(() => { try { print(); } catch (Exception ex) { error = ex; } });
            thread.Start();
            thread.Join();
        }
        finally
        {
            Environment.SetEnvironmentVariable("CUPS_SERVER", null);
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }

    /// <summary>Which cells of a 40×56 grid over the page hold ink, with the page brought to the given size.</summary>
    private static bool[,] Ink(Bitmap page, Size size)
    {
        using var a = new Bitmap(page, size);
        var ink = new bool[40, 56];
        for (var y = 0; y < size.Height; y++)
            for (var x = 0; x < size.Width; x++)
                if (a.GetPixel(x, y).GetBrightness() < 0.5f) ink[x * 40 / size.Width, y * 56 / size.Height] = true;
        return ink;
    }

    /// <summary>
    /// Share of the inked cells of the page as the preview draws it (which is right) that the same page
    /// printed through <see cref="PrinterPages"/> inks too.
    /// </summary>
    private static double PrintedShareOfPreview(PrintDocument document)
    {
        var preview = new PreviewPrintController();
        document.PrintController = preview;
        document.Print();
        var pages = new PrinterPages();
        document.PrintController = pages;
        document.Print();
        var shown = (Bitmap)preview.GetPreviewPageInfo().Single().Image;
        var (want, got) = (Ink(shown, shown.Size), Ink(pages.Pages.Single(), shown.Size));
        var both = want.Cast<bool>().Zip(got.Cast<bool>(), (w, g) => (w, g)).ToList();
        return both.Count(x => x.w && x.g) / (double)both.Count(x => x.w);
    }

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
            page.SaveAllForTest();
        }
        var share = 0.0;
        PayslipForm.PrintDialogForTest = d => { share = PrintedShareOfPreview(d); return true; };
        try { OnLabelPrinter(() => { using var form = new PayslipForm(db, "2025-03", a.Id); form.Print(); }); }
        finally { PayslipForm.PrintDialogForTest = null; }
        Assert.True(share > 0.95, $"{share:P0}");
        Assert.Single(db.GetHrDocuments(a.Id));
    }

    [Fact]
    public void PrintedPeriodSummaryCarriesItsNamesAndAmounts()
    {
        var summary = new PeriodSummaryPrint(TransactionKind.Sale, new DateTime(2025, 3, 1), new DateTime(2025, 3, 31), "바른정육",
            [new("가나상회", 50_000m, 1_230_000m, 800_000m, 480_000m), new("다라식당", 0m, 456_000m, 456_000m, 0m)]);
        var share = 0.0;
        OnLabelPrinter(() =>
        {
            using var document = summary.CreateDocument();
            share = PrintedShareOfPreview(document);
        });
        Assert.True(share > 0.95, $"{share:P0}");
    }
}
