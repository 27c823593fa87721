/*
 * Drives AutoPurchasePage the way its screen does: pasting text, dropping a photo, scanning a
 * barcode and merging scan results. Each test then checks the rows or the saved records in its own
 * database. The constructor turns page messages off and Dispose turns them back on before
 * disposing the database. This matters because the flag is static and would otherwise leak into
 * other tests.
 */
namespace JalvaTec.Tests;

/// <summary>자동매입 화면 — 글·사진 붙여넣기에서 매입 저장까지, 화면이 쓰는 그대로.</summary>
public class AutoPurchaseTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh database.
    /// </summary>
    private readonly SystemTestDb _t = new();

    public AutoPurchaseTests() => AutoPurchasePage.SuppressMessagesForTest = true;

    public void Dispose()
    {
        AutoPurchasePage.SuppressMessagesForTest = false;
        _t.Dispose();
    }

    private long Supplier(string name) =>
        _t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, name, "", "", "", "", "", true));

    private long Product(string name, string spec, string unit) =>
        _t.Db.SaveProduct(new Product(0, "", name, "국산", spec, unit, 0m, 0m, true));

    [Fact]
    public void PastedTextBecomesASavedPurchase()
    {
        long supplier = Supplier("가락상회");
        long onion = Product("양파", "15kg", "망");
        using var page = new AutoPurchasePage(_t.Db);
        page.SetPartnerForTest("가락상회");
        // The text "양파 15kg 3 12,000" matches onion by name and spec. Saving records a purchase of
        // 3 × 12,000 = 36,000 for the supplier, found within a yesterday-to-tomorrow window.
        page.PasteTextForTest("양파 15kg 3 12,000");
        Assert.Equal(onion, page.FirstRowProductIdForTest);
        Assert.True(page.SaveManualForTest());
        var saved = Assert.Single(_t.Db.GetLedgerRows(TransactionKind.Purchase, supplier, DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1)));
        Assert.Equal(36000m, saved.TotalAmount);
    }

    [Fact]
    public async Task DroppedPhotoIsListedThenReadByTheScan()
    {
        // The free offline reader, with the AI consent already given.
        _t.Db.SaveSetting("ai.provider", "offline");
        _t.Db.SaveSetting("ai.consent.granted_at", "2026-03-01 09:00");
        var photo = Path.Combine(_t.Dir, "receipt.png");
        using (var bmp = new Bitmap(60, 40)) bmp.Save(photo);
        using var page = new AutoPurchasePage(_t.Db);
        // The page's awaits would wait for a Windows Forms loop that no test pumps.
        SynchronizationContext.SetSynchronizationContext(null);
        var drop = new DataObject();
        // A real drop carries the paths as string[] (Mono's SetFileDropList would store a StringCollection).
        drop.SetData(DataFormats.FileDrop, new[] { photo });
        // The dropped photo is listed once with status "대기". RunScanAsync then marks that same
        // entry "스캔완료" and stores a non-empty result.
        Assert.True(await page.PasteScanForTest(drop, true));
        var listed = Assert.Single(_t.Db.GetAutoScanItemsForList("purchase", DateTime.Today));
        Assert.Equal("대기", listed.Status);
        // The same photo again is not listed twice.
        Assert.True(await page.PasteScanForTest(drop, true));
        Assert.Single(_t.Db.GetAutoScanItemsForList("purchase", DateTime.Today));

        await page.RunScanAsync();
        var read = Assert.Single(_t.Db.GetAutoScanItemsForList("purchase", DateTime.Today));
        Assert.Equal("스캔완료", read.Status);
        Assert.NotEmpty(read.ResultJson);
    }

    [Fact]
    public void ScannedBarcodeFillsARowThatShowsItsStock()
    {
        long supplier = Supplier("가락상회");
        long onion = Product("양파", "15kg", "망");
        // The barcode maps to onion at quantity 1. Yesterday's purchase of 5 nets is what the
        // stock column must show as "5".
        _t.Db.SaveProductBarcode("8801234567893", onion, 1m, "낱개", "시험");
        _t.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today.AddDays(-1), TransactionKind.Purchase, supplier, "가락상회", "",
            new List<TransactionLine> { new(onion, "", "양파", "국산", "15kg", "망", 5, 12000, 60000) }));
        // The page is docked in a shown form so its grid has a current cell for the scan to fill.
        using var form = new Form { Size = new Size(1400, 900) };
        var page = new AutoPurchasePage(_t.Db) { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        form.Show();
        Assert.True(page.Scan!.ScanForTest("8801234567893"));
        var grid = page.ItemsGridForTest;
        Assert.Equal(onion, page.FirstRowProductIdForTest);
        var row = grid.Rows[grid.CurrentCell.RowIndex];
        Assert.Equal(1m, UiHelpers.DecimalFrom(row.Cells["Qty"].Value));
        Assert.Equal("5", row.Cells[EntryStockColumn.ColumnName].FormattedValue);
        // A code no product has is only written down on the row.
        Assert.False(page.Scan.ScanForTest("8809999999990"));
    }

    [Fact]
    public void SecondReceiptMergesIntoTheOpenOne()
    {
        // Read turns name, quantity and price lines into a scan result for receipt id. The first
        // merge adds 2 rows and the second adds 1, across 2 merged receipts. The amounts are 3 ×
        // 12,000 = 36,000, then 2 × 5,000 = 10,000, then 1 × 20,000 = 20,000.
        static AutoScanItem Read(long id, params (string Name, int Qty, int Price)[] lines) => AutoPurchasePage.ApplyScanResult(
            new AutoScanItem(id, "purchase", DateTime.Today, "", $"r{id}.jpg", "대기", 0m, "", "PC 배치"),
            new GeminiScanResult { PartnerName = "가락상회", Items = lines.Select(l => new GeminiScanLine { Name = l.Name, Quantity = l.Qty, UnitPrice = l.Price }).ToList() });
        using var page = new AutoPurchasePage(_t.Db);
        Assert.Equal(2, page.MergeScanForTest(Read(1, ("양파", 3, 12000), ("대파", 2, 5000))));
        Assert.Equal(1, page.MergeScanForTest(Read(2, ("감자", 1, 20000))));
        Assert.Equal(2, page.MergedCountForTest);
        Assert.Equal([36000m, 10000m, 20000m], page.RowsForTest().Select(r => r.Amount));
    }

    [Fact]
    public void ScanResultKeepsReceivedDateAndNotesChecks()
    {
        // The item was received before the date printed on the receipt. Its one line of 2 × 5,000
        // gives the total of 10,000.
        var item = new AutoScanItem(0, "purchase", new DateTime(2026, 3, 10, 9, 0, 0), "", "x.jpg", "대기", 0m, "", "PC 배치");
        var result = new GeminiScanResult
        {
            PartnerName = "가락상회", Date = "2026-03-20",
            Items = { new GeminiScanLine { Name = "양파", Quantity = 2, UnitPrice = 5000 } },
        };
        var done = AutoPurchasePage.ApplyScanResult(item, result);
        Assert.Equal("스캔완료", done.Status);
        Assert.Equal(10000m, done.TotalAmount);
        // A receipt dated after it was received keeps the received date and says so in the memo.
        Assert.Equal(new DateTime(2026, 3, 10), done.ScanDate.Date);
        // The memo keeps its "PC 배치" text and has a note added after it.
        Assert.StartsWith("PC 배치", done.Memo);
        Assert.NotEqual("PC 배치", done.Memo);
    }

    [Fact]
    public void StatusRulesForTheList()
    {
        // "실패" counts as unfinished and "저장완료" does not. The list shows "대기" as "스캔 전" and "저장완료"
        // as "저장됨".
        Assert.True(AutoPurchasePage.IsUnfinished("실패"));
        Assert.False(AutoPurchasePage.IsUnfinished("저장완료"));
        Assert.Equal("스캔 전", AutoPurchasePage.StatusLabel("대기"));
        Assert.Equal("저장됨", AutoPurchasePage.StatusLabel("저장완료"));
    }
}
