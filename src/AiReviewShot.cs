/*
 * Builds one fixed sample scan for on-screen review and capture: seven hard-coded lines become
 * both a fake AI response and a drawn receipt image, and BuildSampleDb stores them in a throwaway
 * database. The row positions in the image and the highlight boxes in the response come from the
 * same permille formula, so each box sits over its drawn row. The supplier and buyer registration
 * numbers are shared constants. This keeps the partner and settings in the database, the text on
 * the image and the response consistent with each other. Pump and Save let a caller render a form
 * and write a PNG of it.
 */
namespace JalvaTec;

using System.IO;
using System.Text.Json;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

/// <summary>
/// 업체 검수용 — 고정 견본 AI 응답과 가상 거래명세서 그림으로 인식 화면을 펼쳐 보고 캡처한다.
/// </summary>
internal static class AiReviewShot
{
    /// <summary>
    /// Used in the image text, the response and the partner record, so all three agree.
    /// </summary>
    public const string SupplierName = "가락청과";
    public const string SupplierBizNo = "124-81-00998";
    public const string OurBizNo = "123-45-67890";

    /// <summary>견본 행의 강조 박스 — [yTop, x1, yBottom, x2] permille.</summary>
    public static int[] BoxOf(int index) => new[] { 330 + index * 62, 60, 330 + index * 62 + 52, 940 };

    /// <summary>견본 거래명세서의 한 행.</summary>
    public sealed record SampleLine(string Name, string Spec, string Unit, string Origin,
        decimal Qty, decimal Price, decimal Amount, double Confidence, bool WithBox);

    /// <summary>
    /// Order matters: a line's index picks its box and its drawn row, and only rows with WithBox
    /// set get a box.
    /// </summary>
    public static readonly SampleLine[] Lines =
    {
        new SampleLine("꽈리고추 4kg", "4kg", "kg", "",     2,  18000,  36000, 0.90, true),
        new SampleLine("대파",        "1단", "단", "국산", 10,   3000,  30000, 0.95, true),
        new SampleLine("양파(중)망",  "15kg","망", "",      3,  15000,  45000, 0.92, true),
        new SampleLine("알수없는채소","",    "",  "",      1,   5000,   5000, 0.80, true),
        new SampleLine("애호박",      "",    "박스","",     2,  20000,  40000, 0.90, true),
        new SampleLine("깻잎",        "",    "",  "",      3,   5000,  16000, 0.55, true),
        new SampleLine("깐마늘",      "1kg", "kg", "",     1,   9000,   9000, 0.97, false),
    };

    /// <summary>가상 거래명세서의 AI 응답 견본.</summary>
    public static GeminiScanResult SampleResult()
    {
        // For these lines supply is 181,000, so VAT is 18,100 and GrandTotal is 199,100;
        // TotalAmount carries supply, not the grand total.
        decimal supply = Lines.Sum(x => x.Amount);
        decimal vat = supply / 10m;

        // The date is two days before today, matching the date drawn on the receipt.
        return new GeminiScanResult
        {
            PartnerName = SupplierName + "(주)",
            BizNo = SupplierBizNo,
            Representative = "김가락",
            Address = "서울 송파구 가락동 600",
            Date = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd"),
            SceneType = "receipt",
            Provider = "gemini",
            SupplyTotal = supply,
            VatTotal = vat,
            GrandTotal = supply + vat,
            TotalAmount = supply,
            Items = Lines.Select((x, i) => new GeminiScanLine
            {
                Name = x.Name,
                Spec = x.Spec,
                Unit = x.Unit,
                Origin = x.Origin,
                Quantity = x.Qty,
                UnitPrice = x.Price,
                Amount = x.Amount,
                Confidence = x.Confidence,
                Box = x.WithBox ? BoxOf(i) : Array.Empty<int>(),
                Page = x.WithBox ? 1 : 0,
            }).ToList(),
        };
    }

    /// <summary>
    /// A null naming policy keeps the C# property names unchanged in the JSON.
    /// </summary>
    public static string SampleJson()
        => JsonSerializer.Serialize(SampleResult(), new JsonSerializerOptions { PropertyNamingPolicy = null });

    /// <summary>가상 거래명세서 사진을 그린다.</summary>
    public static Bitmap DrawSampleReceipt()
    {
        // The caller owns the returned bitmap and must dispose it. The width of 1000 lets x pixels
        // equal permille, while Y scales permille to the 1400-pixel height.
        var bmp = new Bitmap(1000, 1400);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var title = new Font("맑은 고딕", 34f, FontStyle.Bold);
        using var body = new Font("맑은 고딕", 17f);
        using var small = new Font("맑은 고딕", 13f);
        using var pen = new Pen(Color.FromArgb(0x33, 0x33, 0x33), 2);
        const string SampleCompany = "푸른들상회";

        // For example, Y(330) is 462 pixels, the top of the first row and of box 0.
        float Y(int permille) => permille * 1400f / 1000f;

        g.DrawString("거 래 명 세 표", title, Brushes.Black, 300, 60);
        g.DrawString($"공급자: {SupplierName}(주)   등록번호 {SupplierBizNo}   대표 김가락", small, Brushes.Black, 60, 170);
        g.DrawString($"공급받는자: {SampleCompany}   등록번호 {OurBizNo}", small, Brushes.Black, 60, 205);
        g.DrawString($"거래일자: {DateTime.Today.AddDays(-2):yyyy-MM-dd}", small, Brushes.Black, 60, 240);

        float top = Y(270);
        g.DrawLine(pen, 50, top, 950, top);
        g.DrawString("품목                         규격       수량        단가           금액", body, Brushes.Black, 60, top + 12);

        float rowTop = Y(318);
        g.DrawLine(pen, 50, rowTop, 950, rowTop);
        for (int i = 0; i < Lines.Length; i++)
        {
            var line = Lines[i];
            // Uses the same 330 + i·62 top as BoxOf, so for i = 2 the row starts at permille 454,
            // or 635.6 pixels.
            float rowTopOfLine = Y(330 + i * 62);
            g.DrawString(line.Name, body, Brushes.Black, 70, rowTopOfLine + 18f);
            g.DrawString(line.Spec, body, Brushes.Black, 420, rowTopOfLine + 18f);
            g.DrawString(line.Qty.ToString("0"), body, Brushes.Black, 560, rowTopOfLine + 18f);
            g.DrawString(line.Price.ToString("#,0"), body, Brushes.Black, 650, rowTopOfLine + 18f);
            g.DrawString(line.Amount.ToString("#,0"), body, Brushes.Black, 820, rowTopOfLine + 18f);
            g.DrawLine(Pens.Gainsboro, 50, Y(330 + i * 62 + 56), 950, Y(330 + i * 62 + 56));
        }

        decimal supply2 = Lines.Sum(l => l.Amount);
        // The footer rule sits 30 permille below the last row's top: Y(330 + 7·62 + 30) = Y(794),
        // about 1111.6 pixels.
        float foot = Y(330 + Lines.Length * 62 + 30);
        g.DrawLine(pen, 50, foot, 950, foot);
        // Totals are recomputed from Lines with the same tenth-of-supply VAT as SampleResult, so
        // the image and the response show the same figures.
        g.DrawString($"공급가액 {supply2:#,0}   세액 {supply2 / 10:#,0}   합계 {supply2 + supply2 / 10:#,0}", body, Brushes.Black, 300, foot + 16);
        return bmp;
    }

    /// <summary>
    /// Keeps the UI thread handling messages for roughly ms milliseconds so pending layout and
    /// painting finish before a capture. The 15 ms sleep keeps the loop from spinning a core.
    /// </summary>
    public static void Pump(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end) { Application.DoEvents(); System.Threading.Thread.Sleep(15); }
    }

    /// <summary>
    /// Captures the form's whole window area, including borders, into a PNG in the temp folder and
    /// returns its path.
    /// </summary>
    public static string Save(Form host, string name)
    {
        var path = Path.Combine(Path.GetTempPath(), name);
        using var bmp = new Bitmap(host.Width, host.Height);
        host.DrawToBitmap(bmp, new Rectangle(Point.Empty, host.Size));
        bmp.Save(path, ImageFormat.Png);
        return path;
    }

    /// <summary>업체 검수용 임시 표본 DB — 임시 폴더에 만들고 스캔 견본 한 건을 넣는다.</summary>
    public static AppDb BuildSampleDb(out long scanId, string tag = "shot")
    {
        // A fresh GUID in the file name gives every call its own database, so repeated runs with
        // the same tag do not collide.
        var db = new AppDb(Path.Combine(Path.GetTempPath(), $"bjb_aireview_{tag}_{Guid.NewGuid():N}.db"));
        db.SaveSetting("company.name", "푸른들상회");
        db.SaveSetting("company.business_number", OurBizNo);

        long supplierId = db.SavePartner(new Partner(0, PartnerKind.Supplier, SupplierName, SupplierBizNo, "김가락", "", "서울 송파구 가락동", "", true));
        db.SaveProduct(new Product(0, "", "대파", "국산", "1단", "단", 3000m, 0m, true));
        db.SaveProduct(new Product(0, "", "꽈리고추4kg", "국산", "4kg", "박스", 0m, 0m, true));
        long onionId = db.SaveProduct(new Product(0, "", "양파", "국산", "15kg", "망", 0m, 0m, true));
        long hojakId = db.SaveProduct(new Product(0, "", "애호박", "국산", "", "박스", 0m, 0m, true));
        db.SaveProduct(new Product(0, "", "깻잎", "국산", "", "kg", 0m, 0m, true));
        db.SaveProduct(new Product(0, "", "깐마늘", "중국", "1kg", "kg", 0m, 0m, true));
        // Maps the scanned name for the onion line to the onion product for this supplier.
        db.LearnItemAlias(supplierId, "양파(중)망", onionId);

        // Adds three purchases of the squash product at 10, 20 and 30 days ago, giving the
        // supplier a purchase history.
        for (int i = 1; i <= 3; i++)
            db.SaveTransaction(new TransactionDraft(0, DateTime.Today.AddDays(-10 * i), TransactionKind.Purchase, supplierId, SupplierName, "견본",
                new List<TransactionLine> { new(hojakId, "", "애호박", "국산", "", "박스", 2, 12000, 24000) }), null, null);

        var image = Path.Combine(Path.GetTempPath(), $"bjb_aireview_receipt_{Guid.NewGuid():N}.jpg");
        // The receipt is written to disk first because the scan item refers to the image path and
        // its hash is taken from the file.
        using (var bmp = DrawSampleReceipt()) bmp.Save(image, ImageFormat.Jpeg);

        var result = SampleResult();
        // The scan item starts with no id and is then filled from the sample response by the
        // page's own apply logic. The new id returns through scanId.
        var scanned = AutoPurchasePage.ApplyScanResult(new AutoScanItem(0, "purchase", DateTime.Now.AddMinutes(-5), "", image, "대기", 0m, "", "", "",
            ScanChecks.ComposeImageHash(ScanChecks.FileSha256(image), ""), null), result);
        scanId = db.SaveAutoScanItem(scanned);
        return db;
    }
}
