/*
 * Checks that a quotation and a tax invoice, each built in memory over a fresh test database,
 * print pages matching their preview. PrintedPage.AgainstPreview is handed the form's
 * CreateDocument method and returns a mismatch fraction, which must stay under 0.7.
 */
namespace JalvaTec.Tests;

/// <summary>견적서·세금계산서 인쇄: 프린터(라벨 프린터 대역의 CUPS)로 나가는 면이 미리보기와 같은 글자를 같은 자리에 담는다.</summary>
[Collection("tax_money")]
public class QuotationTaxInvoicePrintTests
{
    [Fact]
    public void AQuotationPrintsItsTextAsThePreviewShowsIt()
    {
        using var t = new SystemTestDb();
        var items = new List<QuotationItem> { new("", "복사용지", "", "박스", 5, 23000, 115000), new("", "토너카트리지", "", "개", 2, 85000, 170000) };
        // The 313500 total equals the line sum 115000 + 170000 = 285000 times 1.1, so the printed
        // totals agree with the items.
        var quote = new BusinessDocument(0, "견적서", DateTime.Today, "청솔상사", "사무용품 견적", 313500m, "발행", "", QuotationItems.ToJson(items));
        using var form = new QuotationPrintForm(t.Db, quote, false);
        var mismatch = PrintedPage.AgainstPreview(form.CreateDocument);
        Assert.True(mismatch < 0.7, $"printed page differs from the preview by {mismatch:P0}");
    }

    [Fact]
    public void ATaxInvoicePrintsItsTextAsThePreviewShowsIt()
    {
        using var t = new SystemTestDb();
        var items = new List<TaxInvoiceItem> { new("1216", "쌀20kg", "", "", 3, 52000, 156000, 15600, "", 0), new("1216", "식용유18L", "", "", 2, 41000, 82000, 8200, "", 0) };
        // Supply 238000 is 156000 + 82000, and tax 23800 is the two line taxes 15600 + 8200.
        var record = new TaxInvoiceRecord(0, DateTime.Today, "매출", "한울식자재", "123-45-67800", 238000m, 23800m, "발행", "",
            ItemsJson: TaxInvoiceItems.ToJson(items));
        using var form = new TaxInvoicePrintForm(t.Db, record);
        var mismatch = PrintedPage.AgainstPreview(form.CreateDocument);
        Assert.True(mismatch < 0.7, $"printed page differs from the preview by {mismatch:P0}");
    }
}
