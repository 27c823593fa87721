/*
 * Drives the tax invoice page, the business document page and the reason document dialog through
 * their real buttons and menus. Forms that open are answered by handlers passed to
 * SlipsFoundByUseTests.Answering. Printing goes to the CUPS label printer from
 * PrintedPage.OnLabelPrinter, and each printed page is counted as a PDF file in its folder. The
 * last test reads the built layout table and does not print. The "tax_money" collection keeps
 * xUnit from running these tests in parallel with others in that collection.
 */
namespace JalvaTec.Tests;

/// <summary>세금계산서 화면의 복사 발행과 목록 메뉴의 발행취소(팝빌 대역을 거쳐), 영수증·발주서와 사유서의 인쇄.</summary>
[Collection("tax_money")]
public class TaxCopyDocPrintTests
{
    [Fact]
    public void CopyIssueMakesANewIssuedInvoiceAndTheListMenuCancelsIt()
    {
        using var central = new OrdersCentral();
        var db = TaxInvoiceTests.ReadyLedger(central);
        // Issue returns the new invoice's id and a task whose result is the approval number,
        // compared with the copy's below.
        var (id, _, issue) = TaxInvoiceTests.Issue(db, TaxInvoiceTests.Buyer(db, "222-33-44402"), TaxInvoiceTests.Doc(DateTime.Today));
        var first = issue.GetAwaiter().GetResult();
        using var page = new TaxInvoicePage(db);
        page.CreateControl();
        var copyButton = PartnerEditForm.EnumerateChildren(page).OfType<Button>().Single(b => b.Text == "복사 발행");
        SlipsFoundByUseTests.Answering(copyButton.PerformClick, f =>
        {
            // The sync context is cleared before blocking on IssueForTest, so its awaits do not
            // try to resume on the UI thread this handler is blocking.
            SynchronizationContext.SetSynchronizationContext(null);
            ((TaxInvoiceCopyDialog)f).IssueForTest().GetAwaiter().GetResult();
            // If the dialog is still open after issuing, Cancel closes it so the click can return.
            if (f.Visible) f.DialogResult = DialogResult.Cancel;
        });
        // The copy is today's only invoice other than the original.
        var copy = db.GetTaxInvoices(DateTime.Today, DateTime.Today).Single(r => r.Id != id);
        Assert.Equal(("발행", 10000m, 1000m), (copy.Status, copy.SupplyAmount, copy.TaxAmount));
        Assert.NotEqual(first, copy.ApprovalNo);

        var grid = page.GridForTest;
        // The copy's row is found through the record in its Tag, and the menu acts on the current
        // cell's row.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => ((TaxInvoiceRecord)r.Tag).Id == copy.Id).Cells["Partner"];
        SynchronizationContext.SetSynchronizationContext(null);
        SlipsFoundByUseTests.Answering(grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(i => i.Text.StartsWith("발행취소", StringComparison.Ordinal)).PerformClick,
            f => { SynchronizationContext.SetSynchronizationContext(null); f.DialogResult = DialogResult.Yes; });
        // Cancellation finishes asynchronously. The loop pumps UI messages for up to 10 seconds
        // until the status changes.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (db.GetTaxInvoicesByIds([copy.Id]).Single().Status != "취소" && sw.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(20); }
        Assert.Equal("취소", db.GetTaxInvoicesByIds([copy.Id]).Single().Status);
        // Cancelling the copy must leave the original invoice issued.
        Assert.Equal("발행", db.GetTaxInvoicesByIds([id]).Single().Status);
    }

    /// <summary>인쇄 단추를 눌러 미리보기와 인쇄 창에서 [인쇄]·[OK]를 누르면 라벨 프린터 대역(CUPS)에 쌓이는 PDF 수.</summary>
    private static int PrintedPdfs(AppDb db, Action click) => PrintedPage.OnLabelPrinter(dir =>
    {
        // Points the A4 printer setting at LabelPrinter so that documents printed to A4 reach the
        // printer being counted.
        db.SaveSetting(PrintSupport.A4PrinterKey, "LabelPrinter");
        // The first handler gives the preview about half a second (10 × 50 ms) to render before
        // pressing OK. The second handler answers the print dialog.
        SlipsFoundByUseTests.Answering(click,
            f => { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(50); } f.DialogResult = DialogResult.OK; },
            f => f.DialogResult = DialogResult.OK);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (Directory.GetFiles(Path.Combine(dir, "pdf")).Length == 0 && sw.ElapsedMilliseconds < 10000) Thread.Sleep(100);
        return Directory.GetFiles(Path.Combine(dir, "pdf")).Length;
    });

    [Fact]
    public void AReceiptPrintsAfterItsPreview()
    {
        using var t = new SystemTestDb();
        t.Db.SaveBusinessDocument(new BusinessDocument(0, "영수증", DateTime.Today, "손님", "현금", 10_000m, "발행", ""));
        using var page = new BusinessDocumentPage(t.Db, "영수증");
        page.CreateControl();
        // The print button sits in the single flow panel of the page's first control.
        var print = page.Controls[0].Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == "🖨 인쇄");
        Assert.Equal(1, PrintedPdfs(t.Db, print.PerformClick));
    }

    [Fact]
    public void AReasonDocumentPrintsAfterItsPreview()
    {
        using var t = new SystemTestDb();
        var record = new TaxInvoiceRecord(0, DateTime.Today.AddMonths(-2), "매출", "한빛식당", "2223344444", 40000m, 4000m, "작성", "");
        // The dialog is offered only the late notice kind.
        using var dialog = new ReasonDocDialog(t.Db, ReasonDocData.ForLate(t.Db, record, "거래처 요청", DateTime.Today), [ReasonDocKind.LateNotice]);
        dialog.Show();
        var print = PartnerEditForm.EnumerateChildren(dialog).OfType<Button>().Single(b => b.Text == "🖨 인쇄");
        Assert.Equal(1, PrintedPdfs(t.Db, print.PerformClick));
    }

    [Fact]
    public void APriceChangeAgreementPrintsEachFigureUnderItsOwnHeading()
    {
        using var t = new SystemTestDb();
        var record = new TaxInvoiceRecord(0, DateTime.Today.AddMonths(-1), "매출", "한빛식당", "2223344444", 40000m, 4000m, "작성", "");
        var data = ReasonDocData.ForLate(t.Db, record, "", DateTime.Today);
        (data.Kind, data.PriceBefore, data.NewSupply, data.NewTax) = (ReasonDocKind.PriceChange, "단가 10,000원", -4000m, -400m);
        // Picks the table whose header row has a 세액 column.
        var table = ReasonDocLayout.Build(data).Blocks.OfType<RTable>().Single(b => b.HeaderRow && b.Rows[0].Any(c => c.Text == "세액"));
        // Under looks up the column by its heading in row 0 and reads that column in the given
        // row.
        string Under(string heading, int row) => table.Rows[row][Array.FindIndex(table.Rows[0], c => c.Text == heading)].Text;
        Assert.Equal(("40,000원", "4,000원"), (Under("공급가액", 1), Under("세액", 1)));
        // Row 2 holds the figures after the change: 40,000 − 4,000 = 36,000 and 4,000 − 400 =
        // 3,600.
        Assert.Equal(("36,000원", "3,600원"), (Under("공급가액", 2), Under("세액", 2)));
    }
}
