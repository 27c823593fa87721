/*
 * Builds a period statement for one partner by grouping its sale or purchase lines by product
 * name, spec and unit, listing each line by date with a per-group subtotal and a grand total, and
 * then splitting those rows into pages. The constructor runs Build at once, so Rows, Pages,
 * TotalAmount and ItemGroups are settled before any output is made, and every output reads them.
 * Printing, PDF saving, the first-page preview and the stacked full-period image all draw through
 * DrawPage. PublishToCloudAsync fills CloudUrl, which the last page's QR code prefers, so
 * publishing before rendering makes the paper point to the public address.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>기간 + 품목 집계 명세서. 기간 중 판매·매입에서 잡힌 품목별로 묶고,
/// 각 묶음 안에서는 일자순으로 합니다. 매출원장처럼 품목당 한 줄이 아니라
/// 품목마다 「일자·수량·금액」을 펼치고 소계를 붙입니다.</summary>
sealed class PartnerItemStatementRenderer : IStatementRenderer
{
    /// <summary>
    /// Cap on table rows per page, subtotal and total rows included; Paginate uses it both to keep
    /// a group together and as a hard split point.
    /// </summary>
    public const int RowsPerPage = 32;

    private readonly AppDb _db;

    public TransactionKind Kind { get; }
    public Partner Partner { get; }
    public DateTime From { get; }
    public DateTime To { get; }
    public decimal TotalAmount { get; private set; }
    public int ItemGroups { get; private set; }
    /// <summary>공개 주소 발행이 성공하면 채워집니다 — 종이(QR)·폰 화면(링크)이 이 주소를 먼저 씁니다.</summary>
    public string CloudUrl { get; set; }

    /// <summary>품명/규격 글자 필터(쉼표로 여러 개 · 완전일치 우선, 없으면 부분일치).</summary>
    public string ItemFilter { get; } = "";

    public PartnerItemStatementRenderer(AppDb db, TransactionKind kind, Partner partner, DateTime from, DateTime to, string itemFilter = "")
    {
        // Both dates are cut to midnight so a time of day cannot narrow the range, and the filter
        // is trimmed before FilterTerms splits it.
        _db = db; Kind = kind; Partner = partner; From = from.Date; To = to.Date; ItemFilter = itemFilter.Trim();
        Build();
    }

    /// <summary>
    /// Splits on both the ASCII comma and the full-width comma, and drops blank terms, so "사과, ,배"
    /// gives two terms.
    /// </summary>
    private static string[] FilterTerms(string filter) => filter.Split(new[] { ',', '，' },
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Where(t => t.Length > 0).ToArray();

    /// <summary>기간에 거래처와 거래한 품목 이름(품명/규격)을 가나다순으로(도움창 목록용).</summary>
    public static List<string> PeriodItemNames(AppDb db, TransactionKind kind, long partnerId, DateTime from, DateTime to) =>
        db.AggPartnerPeriodItems(kind, partnerId, from.Date, to.Date).Select(x => x.Item2)
            .Where(l => l.ProductName.Trim().Length > 0)
            .Select(l => l.Spec.Trim().Length > 0 ? l.ProductName.Trim() + "/" + l.Spec.Trim() : l.ProductName.Trim())
            .Distinct().OrderBy(n => n, StringComparer.CurrentCulture).ToList();

    public List<Row> Rows { get; } = new();
    public List<List<Row>> Pages { get; } = new();

    private string AmountHeader => Kind == TransactionKind.Sale ? "판매액" : "매입액";
    public string Title => Kind == TransactionKind.Sale ? "기간 고객 품목집계" : "기간 매입 품목집계";

    /// <summary>일자는 묶기에 영향 없이 줄마다 남습니다(원장이라서). 비고도 줄마다 붙습니다.</summary>
    private void Build()
    {
        // 거래처 기준 기간 라인.
        var src = new List<(DateTime date, TransactionLine line)>();
        // Lines with a blank product name are dropped here, so they are in neither the name set,
        // the groups nor the totals.
        foreach (var (date, line) in _db.AggPartnerPeriodItems(Kind, Partner.Id, From, To))
            if (line.ProductName.Trim().Length > 0) src.Add((date, line));

        // An empty term list means no filtering: every group passes the Where below.
        var terms = FilterTerms(ItemFilter);
        // 기간에 있는 품목 이름 — 필터 글자가 이 중 하나와 같으면 완전일치로 찾습니다.
        HashSet<string> names = src.Select(x => x.line.Spec.Trim().Length > 0 ? x.line.ProductName.Trim() + "/" + x.line.Spec.Trim() : x.line.ProductName.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A term that equals some period item name (case-insensitive) matches only that exact
        // name; any other term matches by substring. With names "사과" and "사과/대", term "사과" keeps
        // only "사과", while term "과" keeps both.
        bool M(string display, string term) => names.Contains(term) ? display.Equals(term, StringComparison.OrdinalIgnoreCase) : display.Contains(term, StringComparison.OrdinalIgnoreCase);
        var showShipper = ShipperPrintSettings.On(_db); // 꺼진 창고는 출하처를 비고에 내보내지 않음(로컬·클라우드 공통)
        // Unit is part of the key, so one name/spec bought in two units gives two groups with the
        // same label and separate subtotals. The filter looks only at name/spec, and the stable
        // sort leaves such unit twins in first-appearance order.
        var groups = src.GroupBy(x => (name: x.line.ProductName.Trim(), spec: x.line.Spec.Trim(), unit: x.line.Unit.Trim()))
            .Where(g => terms.Length == 0 || terms.Any(t => M(g.Key.name + (g.Key.spec.Length > 0 ? "/" + g.Key.spec : ""), t)))
            .OrderBy(g => g.Key.name, StringComparer.CurrentCulture).ThenBy(g => g.Key.spec, StringComparer.CurrentCulture)
            .ToList();
        // Both lists are emptied before filling so rows are never appended twice.
        Rows.Clear(); Pages.Clear();
        var chunks = new List<List<Row>>();
        decimal grand = 0m;

        foreach (var g in groups)
        {
            var disp = g.Key.spec.Length > 0 ? g.Key.name + "/" + g.Key.spec : g.Key.name;
            decimal qty = 0m, amt = 0m;
            var chunk = new List<Row>();
            // The sort is stable, so lines on the same date keep the order the database returned.
            foreach (var (date, line) in g.OrderBy(x => x.date))
            {
                // A stored amount of zero falls back to quantity × unit price: qty 3, price 1,500,
                // amount 0 gives 4,500.
                var lineAmt = line.Amount != 0 ? line.Amount : line.Quantity * line.UnitPrice;
                // A zero unit price is derived from amount ÷ quantity (4,500 ÷ 3 = 1,500); with
                // zero quantity as well the price is 0 and no division happens.
                var price = line.UnitPrice != 0 ? line.UnitPrice : (line.Quantity != 0 ? lineAmt / line.Quantity : 0);
                qty += line.Quantity; amt += lineAmt;
                chunk.Add(new Row(RowKind.Item, date.ToString("yyyy-MM-dd"), disp, g.Key.unit, line.Quantity.ToString("0.##"),
                    UiHelpers.Money(price), UiHelpers.Money(lineAmt), NoteFor(line, showShipper)));
            }
            // The subtotal row leaves date and price empty; its quantity allows at most one
            // decimal place, while item rows allow two.
            chunk.Add(new Row(RowKind.Subtotal, "", "소   계", "", qty.ToString("0.#"), "", UiHelpers.Money(amt), ""));
            chunks.Add(chunk);
            grand += amt;
        }
        // The grand total is its own one-row chunk so Paginate can recognise it, and it is added
        // only when at least one group exists.
        if (groups.Count > 0) chunks.Add(new List<Row> { new(RowKind.Total, "", "총   계", "", "", "", UiHelpers.Money(grand), "") });
        TotalAmount = grand;
        ItemGroups = groups.Count;
        // Rows is the flat form of the chunks in page order; CloudRows publishes from it.
        Rows.AddRange(chunks.SelectMany(c => c));
        Paginate(chunks);
    }

    /// <summary>비고란 내용. 글씨 등급(grade)은 출하처에 붙는 게 관례라 출하처가 있으면 그쪽을 씁니다.
    /// 비고(로컬)·괄호 메모(클라우드)는 겹칠 때 한 번만 — 받는 사람이 헷갈리게 두 번 찍지 않습니다.</summary>
    internal static string NoteFor(TransactionLine line, bool showShipper)
    {
        // Origin wins over Memo; the memo is used only when origin is blank.
        var originMemo = line.Origin.Trim().Length > 0 ? line.Origin.Trim() : line.Memo.Trim();
        // With the shipper option off, neither shipper nor grade reaches the note.
        var ship = showShipper ? (line.Shipper ?? "").Trim() : "";   // 비고 칸에도 출하처 표시 옵션 적용
        // When shipping text is shown but the shipper is blank, the grade takes its place.
        if (showShipper && ship.Length == 0) ship = (line.Grade ?? "").Trim();
        if (ship.Length == 0) return originMemo;
        // Shipping text is prefixed unless the memo already contains it. Shipper "A농장" with memo
        // "국산" gives "A농장 · 국산"; with memo "A농장 특" only the memo is kept.
        return originMemo.Length != 0 && !originMemo.Contains(ship, StringComparison.OrdinalIgnoreCase) ? ship + " · " + originMemo
            : originMemo.Length != 0 ? originMemo : ship;
    }

    private void Paginate(List<List<Row>> chunks)
    {
        var page = new List<Row>();
        foreach (var c in chunks)
        {
            // Only the lone total chunk reserves FooterRows, so it is pushed to a new page unless
            // the sum line and QR can follow it on the same page.
            var canPush = c.Count == 1 && c[0].Kind == RowKind.Total; // 총계는 합계·QR 칸에 들어가도록 떼어 붙임
            var need = c.Count + (canPush ? FooterRows : 0);
            // A chunk moves to a fresh page when it would overflow the current one but fits a
            // whole page. With 28 rows used, a 6-row group moves; with 25 rows used, the total
            // needs 1 + 8 = 9 and moves too. A group longer than 32 rows starts in place and is
            // split by the check below.
            if (page.Count > 0 && page.Count + need > RowsPerPage && need <= RowsPerPage) { Pages.Add(page); page = new List<Row>(); }
            foreach (var r in c)
            {
                if (page.Count >= RowsPerPage) { Pages.Add(page); page = new List<Row>(); }
                page.Add(r);
            }
        }
        // An empty result still gets one blank page, so printing and images always have a page to
        // draw.
        if (page.Count > 0 || Pages.Count == 0) Pages.Add(page);
    }

    /// <summary>
    /// At least 1, matching Pages.Count because Paginate always leaves one page.
    /// </summary>
    public int TotalPages => Math.Max(1, Pages.Count);

    public PrintDocument CreateDocument()
    {
        var doc = new PicturePrintDocument();
        PrintSupport.ApplySavedPrinter(doc.PrinterSettings, _db, PrintSupport.PartnerStatementPrinterKeys);
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        doc.DefaultPageSettings.Margins = PrintSupport.WithOffset(_db, new Margins(30, 30, 30, 30));
        var pageIndex = 0;
        // The page counter resets on each print run, so printing the same document again starts
        // over at page 1.
        doc.BeginPrint += (_, _) => pageIndex = 0;
        doc.PrintPage += (_, e) =>
        {
            var page = pageIndex < Pages.Count ? Pages[pageIndex] : new List<Row>();
            // The last page is judged by index; it stops the run through HasMorePages and gets the
            // footer in DrawPage.
            var last = pageIndex >= Pages.Count - 1;
            DrawPage(e.Graphics, PrintSupport.SafeBounds(e), page, pageIndex == 0, last,
                TotalPages > 1 ? $"{pageIndex + 1} / {TotalPages}" : null);
            pageIndex++;
            e.HasMorePages = !last;
        };
        return doc;
    }

    public bool SavePdf(string path)
    {
        // Returns false when no printer with this exact name is installed; otherwise printing to
        // file writes the PDF at path.
        if (!PrinterSettings.InstalledPrinters.Cast<string>().Any(x => x.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase))) return false;
        using var doc = CreateDocument();
        doc.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        doc.PrinterSettings.PrintToFile = true;
        doc.PrinterSettings.PrintFileName = path;
        doc.Print();
        return true;
    }

    public Bitmap RenderFirstPage(Size size)
    {
        var bmp = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // The preview keeps a 24px margin on each side and counts as last page only when there is
        // a single page.
        DrawPage(g, new Rectangle(24, 24, size.Width - 48, size.Height - 48), Pages.Count > 0 ? Pages[0] : new List<Row>(), true, Pages.Count <= 1,
            Pages.Count > 1 ? $"1 / {TotalPages}" : null);
        return bmp;
    }

    /// <summary>기간 전체. scale 0 = 4쪽 이하면 2배 선명(폰·고객 사진용).</summary>
    public Bitmap RenderImage(int scale = 0)
    {
        var totalPages = TotalPages;
        // The default is scale 2 for up to four pages and 1 beyond: 3 pages give 2, 5 pages give
        // 1.
        if (scale <= 0) scale = totalPages <= 4 ? 2 : 1;
        var width = A4Pixels.Width * scale;
        var pageHeight = A4Pixels.Height * scale;
        // Pages are stacked vertically with 14 output pixels of gray gap; 3 pages give 3 ×
        // pageHeight + 28 pixels in height.
        var bmp = new Bitmap(width, pageHeight * totalPages + 14 * (totalPages - 1));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.FromArgb(229, 231, 235));
        for (var i = 0; i < totalPages; i++)
        {
            var rows = i < Pages.Count ? Pages[i] : new List<Row>();
            var state = g.Save();
            // Translating before scaling keeps the gap in output pixels while DrawPage works in
            // unscaled A4 units; Save/Restore drops both transforms before the next page.
            g.TranslateTransform(0, i * (pageHeight + 14));
            g.FillRectangle(Brushes.White, 0, 0, width, pageHeight);
            g.ScaleTransform(scale, scale);
            DrawPage(g, new Rectangle(24, 24, A4Pixels.Width - 48, A4Pixels.Height - 48), rows, i == 0, i == totalPages - 1,
                totalPages > 1 ? $"{i + 1} / {totalPages}" : null);
            g.Restore(state);
        }
        return bmp;
    }

    /// <summary>
    /// Uses RenderImage's default scale and writes a PNG.
    /// </summary>
    public void SaveImage(string path) { using var bmp = RenderImage(); bmp.Save(path, ImageFormat.Png); }

    // ---- 클라우드 발행(공개 주소 — 폰·이메일·QR 공용) ----
    private static readonly string[] CloudOrder = { "specification", "name", "unit", "quantity", "unit_price", "amount", "remark" };

    /// <summary>
    /// Subtotal and total labels lose their triple spacing; quantity, price and amount text is
    /// turned back into decimals for the published table.
    /// </summary>
    internal List<CentralPublisher.PublishRow> CloudRows() =>
        Rows.Select(r => new CentralPublisher.PublishRow(
            r.Kind == RowKind.Item ? r.Name : r.Name.Replace("   ", " "), // 「소   계」류는 한 칸으로
            r.Date, r.Unit, UiHelpers.DecimalFrom(r.Qty),
            UiHelpers.DecimalFrom(r.Price), UiHelpers.DecimalFrom(r.Amount), r.Note)).ToList();

    /// <summary>
    /// The supplier is the partner for purchases and this company for sales; the "specification"
    /// column is relabelled as the date column.
    /// </summary>
    internal Dictionary<string, object> CloudMeta() => new()
    {
        ["title"] = Title, ["period"] = $"{From:yyyy-MM-dd} ~ {To:yyyy-MM-dd}", ["printed"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
        ["supplier"] = Kind == TransactionKind.Purchase ? Partner.Name : _db.GetSetting("company.name", ""),
        ["columns"] = new Dictionary<string, object> { ["specification"] = "일자", ["name"] = "품명", ["amount"] = AmountHeader },
        ["order"] = CloudOrder,
        ["widths"] = new Dictionary<string, object> { ["specification"] = "84px", ["unit"] = "36px", ["quantity"] = "40px", ["unit_price"] = "60px", ["amount"] = "70px", ["remark"] = "56px" },
        ["remark_label"] = "비고",
        ["total_label"] = "기간 " + AmountHeader + " 합계",
        ["total"] = (double)TotalAmount,
        ["footer"] = new[] { $"기간 {AmountHeader} 합계: {UiHelpers.Money(TotalAmount)}원   ({ItemGroups}품목)" },
    };

    /// <summary>폰에서 단가·금액까지 보이도록 발행합니다. 실패해도 예전 동작으로 흘려보냅니다.</summary>
    public async Task<bool> PublishToCloudAsync(AppDb db)
    {
        // Any exception yields false and leaves CloudUrl as it was, so the QR falls back to the
        // phone link or the summary text.
        try
        {
            var pub = await CentralPublisher.PublishTableAsync(
                db, Partner.Name, To, CloudRows(), TotalAmount, "itemsum", CloudMeta(), FooterRows);
            CloudUrl = pub.Url;
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Eight rows kept free under the grand total for the sum line and QR; the same count is passed
    /// to the publisher.
    /// </summary>
    private const int FooterRows = 8;

    /// <summary>클라우드 주소 → 폰 주소 → 요약 순으로.</summary>
    internal string QrPayload() =>
        CloudUrl
        ?? (Kind == TransactionKind.Sale && WebShareService.PhoneReachable
            ? WebShareService.GetOrCreateReceivablePortalUrl(_db, Partner.Id) : null)
        ?? $"{Title} {Partner.Name} {From:yyyy-MM-dd}~{To:yyyy-MM-dd} {AmountHeader} {UiHelpers.Money(TotalAmount)}원 {ItemGroups}품목";

    /// <summary>표 한 줄을 그립니다 — 칸마다 테두리를 두르고, 머리줄은 회색, 소계·총계 줄은 옅은 음영입니다.</summary>
    private static void DrawRow(Graphics g, Pen pen, Font font, Brush brush, int x, int y, int[] widths, string[] values, bool header, bool shade)
    {
        // Row height is the font height plus 10px; DrawPage advances y by the same amount after
        // each row.
        var h = font.Height + 10;
        var cx = x;
        for (var i = 0; i < widths.Length; i++)
        {
            var rect = new Rectangle(cx, y, widths[i], h);
            if (header) g.FillRectangle(Brushes.Gainsboro, rect);
            else if (shade) g.FillRectangle(Brushes.WhiteSmoke, rect);
            g.DrawRectangle(pen, rect);
            // The name column (index 1) is left-aligned except on shaded rows, columns 3–5
            // (quantity, price, amount) are right-aligned, and the rest are centred.
            using var sf = new StringFormat { Alignment = i == 1 && !shade ? StringAlignment.Near : (i >= 3 && i <= 5 ? StringAlignment.Far : StringAlignment.Center),
                LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
            // A column with no value draws blank, and the text is inset 3px from each side border.
            g.DrawString(i < values.Length ? values[i] : "", font, brush, Rectangle.Inflate(rect, -3, 0), sf);
            cx += widths[i];
        }
    }

    /// <summary>
    /// Every field is already formatted text; only CloudRows turns the numeric ones back into
    /// decimals.
    /// </summary>
    public sealed record Row(RowKind Kind, string Date, string Name, string Unit, string Qty, string Price, string Amount, string Note);
    public enum RowKind { Item, Subtotal, Total }

    /// <summary>
    /// Shares the pixel size of PartnerStatementRenderer, so images from both renderers have
    /// matching page dimensions.
    /// </summary>
    public static readonly Size A4Pixels = PartnerStatementRenderer.A4Pixels;

    /// <summary>
    /// The title and column header repeat on every page; the parties and period appear only on the
    /// first page, and the sum line and QR only on the last page.
    /// </summary>
    public void DrawPage(Graphics g, Rectangle bounds, List<Row> rows, bool isFirstPage, bool isLastPage, string? pageInfo)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var x = bounds.Left;
        var y = bounds.Top;
        var w = bounds.Width;
        using var pen = new Pen(Color.Black, 1);
        using var titleFont = new Font("맑은 고딕", 18, FontStyle.Bold);
        using var headFont = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var small = new Font("맑은 고딕", 9);
        using var item = new Font("맑은 고딕", 9, FontStyle.Bold);
        using var totalFont = new Font("맑은 고딕", 13, FontStyle.Bold);
        using var br = new SolidBrush(Color.Black);

        var tw = g.MeasureString(Title, titleFont).Width;
        g.DrawString(Title, titleFont, br, x + (w - tw) / 2, y);
        y += 40;

        if (isFirstPage)
        {
            // HeaderParties chooses which side shows the partner and which shows the company,
            // based on Kind.
            var (lt, rt) = PartnerStatementRenderer.HeaderParties(
                Kind, Partner.Name, _db.GetSetting("company.name", ""), _db.GetSetting("company.phone", ""));
            g.DrawString(lt, headFont, br, x, y);
            var cw = g.MeasureString(rt, small).Width;
            g.DrawString(rt, small, br, x + w - cw, y + 2);
            y += 24;
            // The item filter appears only when one was given, followed by the time of printing.
            var infoText = $"기간: {From:yyyy-MM-dd} ~ {To:yyyy-MM-dd}" + (ItemFilter.Length > 0 ? $"    품목: {ItemFilter}" : "") + $"    (출력 {DateTime.Now:yyyy-MM-dd HH:mm})";
            g.DrawString(infoText, small, br, x, y);
            y += 26;
        }

        // Column widths are percentages of the width that add up to 100; at w = 700 they come to
        // 91, 217, 56, 63, 84, 98 and 91 pixels, exactly 700.
        var scale = w / 100f;
        int[] wd = { (int)(13 * scale), (int)(31 * scale), (int)(8 * scale), (int)(9 * scale), (int)(12 * scale),
                     (int)(14 * scale), (int)(13 * scale) };
        DrawRow(g, pen, headFont, br, x, y, wd, new[] { "일자", "품명", "단위", "수량", "단가", AmountHeader, "비고" }, true, false);
        y += headFont.Height + 10;

        foreach (var row in rows)
        {
            // Item rows use the regular font, while subtotal and total rows are bold and shaded.
            var rf = row.Kind == RowKind.Item ? small : item; // 소계·총계는 한 단계 진하게
            DrawRow(g, pen, rf, br, x, y, wd, new[] { row.Date, row.Name, row.Unit, row.Qty, row.Price, row.Amount, row.Note },
                false, row.Kind != RowKind.Item);
            y += rf.Height + 10;
        }

        if (isLastPage)
        {
            y += 14;
            g.DrawLine(pen, x, y, x + w, y);
            y += 10;
            var total = $"기간 {AmountHeader} 합계: {UiHelpers.Money(TotalAmount)}원   ({ItemGroups}품목)";
            var tsz = g.MeasureString(total, totalFont);
            g.DrawString(total, totalFont, br, x + w - tsz.Width, y);
            y += 44;

            // 종이에서 폰으로 — CloudUrl이 있으면 그 공개 주소
            var shareUrl = QrPayload();
            // The caption claims a phone view only when the payload is a web address, not the
            // summary text.
            var isHttp = shareUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase);
            // The 128px QR is drawn only if it fits 10px above the bottom edge, and the caption
            // appears only when drawing succeeded.
            if (y + 128 < bounds.Bottom - 10 && QrRender.Draw(g, new Rectangle(x, y, 128, 128), shareUrl))
                g.DrawString(isHttp ? "QR을 찍으면 폰에서 이 내역을 볼 수 있습니다" : "QR을 찍으면 요약을 확인할 수 있습니다", small, br, x + 128 + 8, y + 64 - small.Height / 2);
        }

        // The page number sits at the bottom right, 60px in from the right edge.
        if (pageInfo is not null) g.DrawString(pageInfo, small, br, x + w - 60, bounds.Bottom - small.Height - 2);
    }
}
