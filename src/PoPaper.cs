/*
 * Turns purchase-order board vendors into printable A4 order sheets. Vendors with returns get
 * extra negative-quantity rows, and vendors left with no rows are dropped. Layout packs the
 * remaining vendors into three vertical columns per page as segments (vendor, first row, row
 * count, continued flag), splitting long vendors across columns. DrawPage renders one page in
 * 100-dpi pixel units, and RenderPage and Print both drive it. Print runs Filter, then Layout,
 * then a preview dialog and a print dialog, and prints only when both return OK.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 발주서 A4 — 업체를 세로 3열로 배치하는 양식 · 거래없음 업체 제외.
/// 재고·발주 값은 수량 입력 때만; 추가열 머리글은 항상 찍힘.
/// </summary>
internal sealed record PoPaperSegment(PoBoardVendor Vendor, int Start, int Count, bool Continued);

/// <summary>
/// One printed sheet; each list holds the segments drawn top to bottom in that column.
/// </summary>
internal sealed class PoPaperPage
{
    /// <summary>
    /// The array length of three matches ColumnCount, and Layout only indexes it with a column
    /// counter kept below ColumnCount.
    /// </summary>
    public List<PoPaperSegment>[] Columns = [[], [], []];
}

internal static class PoPaper
{
    public const int ColumnCount = 3;               // 세로 줄(열) — 한 페이지 3열
    /// <summary>
    /// DrawPage relies on this order: indices 0–4 are name, stock, order, unit and price, and extra
    /// columns start at index 5.
    /// </summary>
    private static readonly string[] BaseHeads =
        ["품목", "재고", "발주", "단위", "단가"];

    /// <summary>추가열 개수에 맞춘 열별 항목·폭.</summary>
    private static (string[] Heads, float[] Widths) ColumnsFor(IReadOnlyList<string> extras)
    {
        // Extra columns get weight 15 each when there are more than four, otherwise 18.
        float each = extras.Count > 4 ? 15f : 18f;
        // The item column shrinks as extras are added but never goes below 60. With 3 extras it is
        // 164 − 54 = 110, with 6 it is 164 − 90 = 74, and with 7 it would be 164 − 105 = 59, which
        // is raised to 60.
        float item = Math.Max(60f, 164f - each * extras.Count);
        string[] heads = [.. BaseHeads, .. extras];
        // The widths are relative weights; DrawPage rescales them so they sum to one column's
        // width.
        return (heads, [item, 22f, 27f, 22f, 33f, .. extras.Select(_ => each)]);
    }

    /// <summary>
    /// Capacity is counted in row units, which include each segment's title row, header row and the
    /// blank gap row after it.
    /// </summary>
    public static int RowsPerColumn { get; } = 60;   // 기본 한 줄(열) 60칸 — 업체당 품목 많음

    /// <summary>
    /// When set, Print passes the prepared document and page count here instead of showing dialogs;
    /// true returns the page count, false returns 0.
    /// </summary>
    internal static Func<PrintDocument, int, bool>? PreviewForTest;

    /// <summary>반품이 있는 업체는 반품 행을 음수 수량으로 덧붙인 보드로 바꿈.</summary>
    public static List<PoBoardVendor> WithReturns(IEnumerable<PoBoardVendor> vendors) =>
        [.. vendors.Select(v => v.Returns.Count == 0 ? v : new PoBoardVendor
        {
            PartnerId = v.PartnerId, Name = v.Name, Phone = v.Phone,
            IncludeBalance = v.IncludeBalance, PayableBefore = v.PayableBefore,
            BalanceAsOf = v.BalanceAsOf, Note = v.Note, Returns = v.Returns,
            Rows = [.. v.Rows,
                .. v.Returns.Select(r => new PoBoardRow
                {
                    PartnerId = r.PartnerId, ProductId = r.ProductId,
                    Name = $"↩ 반품 {r.VendorName} ({r.FromDate:M/d})",
                    Spec = r.Spec, Unit = r.Unit, Qty = -r.Qty,
                    Memo = r.Price is { } rp ? $"{rp:#,0}원" : ""
                })]
        })];

    /// <summary>품목 없는 매입처 = 거래 없는 업체 → 출력 제외. onlyOrdered = 수량(발주) 입력된 품목만.</summary>
    public static List<PoBoardVendor> Filter(IEnumerable<PoBoardVendor> vendors, bool onlyOrdered) =>
        [.. vendors
            .Select(v => onlyOrdered ? new PoBoardVendor
            {
                PartnerId = v.PartnerId, Name = v.Name, Phone = v.Phone,
                IncludeBalance = v.IncludeBalance, PayableBefore = v.PayableBefore,
                BalanceAsOf = v.BalanceAsOf,
                Rows = [.. v.Rows.Where(r => PurchaseOrders.IsOrdered(r.Qty))]
            } : v)
            .Where(v => v.Rows.Count > 0)];

    /// <summary>세로 양식 3열 × N페이지로 자동 배치.</summary>
    public static List<PoPaperPage> Layout(IReadOnlyList<PoBoardVendor> vendors, int? rowsPerColumn = null)
    {
        // Callers can override the capacity; otherwise the default is 60 units per column.
        int cap = rowsPerColumn ?? RowsPerColumn;
        // Starting with one empty page means pages[^1] always exists, even when there are no
        // vendors.
        var pages = new List<PoPaperPage> { new() };
        int col = 0;
        int left = cap;
        // Moves to the next column and starts a new page after the third column, always giving a
        // full capacity again.
        void NextColumn()
        {
            if (++col >= ColumnCount) { pages.Add(new PoPaperPage()); col = 0; }
            left = cap;
        }
        foreach (var v in vendors)
        {
            // Each vendor needs a title row and a header row on top of its item rows.
            int need = 2 + v.Rows.Count;
            // A vendor jumps to a fresh column only if it would fit there whole. A vendor larger
            // than the capacity starts in the current column and is split.
            if (need > left && need <= cap) NextColumn();
            int s = 0;
            bool cont = false;
            while (s < v.Rows.Count)
            {
                // Fewer than 3 units cannot hold a title, a header and at least one item row.
                if (left < 3) NextColumn();
                // Example: cap 60, a fresh column and 70 rows. The first segment takes 58 rows, so
                // left becomes 60 − 61 = −1. The next column takes the other 12 rows marked as
                // continued, leaving 60 − 15 = 45.
                int n = Math.Min(v.Rows.Count - s, left - 2);
                pages[^1].Columns[col].Add(new PoPaperSegment(v, s, n, cont));
                s += n;
                // Negative results are fine, because the next vendor or segment then triggers the
                // checks above.
                left -= 2 + n + 1;   // 헤드 + 행들 + 줄 사이 여백
                cont = true;
                if (s < v.Rows.Count) NextColumn();
            }
        }
        // Drops a final page with no segments while always keeping at least one page.
        if (pages.Count > 1 && pages[^1].Columns.All(c => c.Count == 0)) pages.RemoveAt(pages.Count - 1);
        return pages;
    }

    /* ------------------------------ 그리기 ------------------------------ */

    public const float PageW = 827f;  // px (100 dpi)
    /// <summary>
    /// 827 × 1169 px at 100 dpi is the A4 sheet size.
    /// </summary>
    public const float PageH = 1169f;
    public const float Margin = 30f;
    public const float TitleH = 62f;
    public const float FooterH = 16f;
    /// <summary>
    /// Used as the height of every table row and also as the title font size in points.
    /// </summary>
    public const float RowH = 17f;
    public const float GapRows = 1f;

    /// <summary>
    /// Converts points to world units at 100 px per inch so fonts match the pixel layout. For
    /// example, 9 pt becomes 12.5 px.
    /// </summary>
    static Font F(float pt, FontStyle style = FontStyle.Regular) => new("맑은 고딕", pt * 100f / 72f, style, GraphicsUnit.World);

    /// <summary>한 페이지(발주서)를 g에 (x0,y0)부터 PageW×PageH px로 그리기. date=입고일. withQty가 꺼지면 재고·발주 값을 비움.</summary>
    public static void DrawPage(Graphics g, float x0, float y0, PoPaperPage page, int pageNo, int pageCount,
        DateTime date, string storeName, string storePhone, bool withQty, IReadOnlyList<string>? extraColumns = null)
    {
        // When no extra column list is given, the default columns from PurchaseOrders are used for
        // both heads and widths.
        var (heads, widths) = ColumnsFor(extraColumns ?? PurchaseOrders.DefaultColumns);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        Color ink = Color.FromArgb(31, 41, 55), head = Color.FromArgb(30, 58, 95),
              grid = Color.FromArgb(156, 163, 175), band = Color.FromArgb(243, 246, 250),
              shade = Color.FromArgb(229, 234, 241);
        // All drawing is offset by (x0, y0). The usable width is 827 − 60 = 767 px.
        float ml = x0 + Margin, mt = y0 + Margin, avail = PageW - 2 * Margin;

        using (var big = F(RowH, FontStyle.Bold)) // 제목
        using (var sub = F(10.5f, FontStyle.Bold))
        using (var small = F(8.5f, FontStyle.Regular))
        using (var ink1 = new SolidBrush(ink))
        using (var muted = new SolidBrush(Color.FromArgb(75, 85, 99)))
        {
            // An empty store name leaves a leading space, which the Trim in the next call removes.
            string who = (storeName.Trim().Length > 0 ? storeName.Trim() : "") + " 발주서";
            g.DrawString(who.Trim(), big, ink1, new RectangleF(ml, mt, avail, 34f),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            // The weekday name comes from the Korean culture regardless of the current thread
            // culture.
            string dow = CultureInfo.GetCultureInfo("ko-KR").DateTimeFormat.GetDayName(date.DayOfWeek);
            g.DrawString($"입고일 {date:yyyy년 M월 d일} {dow}", small, ink1,
                new RectangleF(ml, mt + 4f, avail / 3, 26f), new StringFormat { LineAlignment = StringAlignment.Center });
            // Page numbers appear only when there is more than one page.
            g.DrawString(pageCount > 1 ? $"{pageNo} / {pageCount}" : "", sub, ink1,
                new RectangleF(ml + avail * 2 / 3, mt + 4f, avail / 3, 26f),
                new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
            if (storePhone.Trim().Length > 0)
                g.DrawString("☎ " + storePhone.Trim(), small, muted, new RectangleF(ml, mt + 34f, avail, 18f),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
            // 구분선
            using var rule = new Pen(head, 2.2f);
            // The rule sits 8 px above mt + TitleH, where the column tables begin.
            g.DrawLine(rule, ml, mt + TitleH - 8f,
                       ml + avail, mt + TitleH - 8f);
        }

        // 14 px covers two 7 px gutters. For example, (767 − 14) / 3 = 251 px per column.
        float colW = (avail - 14f) / ColumnCount;
        float sum = widths.Sum();
        // Example with 3 extras at weight 18: the weights sum to 110+22+27+22+33+54 = 268, so the
        // item cell gets 251 × 110 / 268 ≈ 103 px.
        float[] w = widths.Select(r => colW * r / sum).ToArray();
        using var headOut = new SolidBrush(head);
        using var shadeOut = new SolidBrush(shade);
        using var bandOut = new SolidBrush(band);
        using var inkOut = new SolidBrush(ink);
        using var white = new SolidBrush(Color.White);
        using var gridLine = new Pen(grid, 0.6f);
        using var ledger = new Pen(ink, 1.4f);
        using var bold = F(8.6f, FontStyle.Bold);
        using var smallBold = F(7.4f, FontStyle.Bold);
        using var normal = F(8.2f, FontStyle.Regular);
        using var qty = F(9f, FontStyle.Bold);
        // Neither format wraps. Centered cells do not trim, while the left-aligned item name trims
        // with an ellipsis.
        var vCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
                                         FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.None };
        var vLeft = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center,
                                       FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };

        for (int cIdx = 0; cIdx < ColumnCount; cIdx++)
        {
            // Each column sits one column width plus a 7 px gutter to the right of the previous
            // one.
            float cx = ml + cIdx * (colW + 7f);
            // Every column restarts just below the title area.
            float y = mt + TitleH;
            foreach (var seg in page.Columns[cIdx])
            {
                var ven = seg.Vendor;
                var t = new RectangleF(cx, y, colW, RowH);
                // Each segment opens with a filled title band, and split vendors get a continued
                // marker.
                g.FillRectangle(headOut, t);
                g.DrawString(ven.Title + (seg.Continued ? " (이어서)" : ""), bold, white,
                    RectangleF.Inflate(t, -4f, 0), vCenter);
                y += RowH;
                g.FillRectangle(shadeOut, cx, y, colW, RowH);
                float hx = cx;
                for (int c = 0; c < heads.Length; c++)
                {
                    // Header labels may shrink to half size before they overflow their cell.
                    DrawFit(g, heads[c], smallBold, inkOut, new RectangleF(hx + 1, y, w[c] - 2, RowH), vCenter, 0.5f);
                    hx += w[c];
                }
                // The grid starts at the header row, so the vertical lines pass through the
                // headers but not the title band.
                float tableTop = y;   // 표 격자 시작
                y += RowH;
                for (int i = 0; i < seg.Count; i++)
                {
                    var row = ven.Rows[seg.Start + i];
                    // Odd rows get a light band so rows are easier to follow.
                    if (i % 2 == 1) g.FillRectangle(bandOut, cx, y, colW, RowH);
                    float tx = cx;
                    DrawFit(g, row.DisplayName, normal, inkOut, new RectangleF(tx + 3f, y, w[0] - 4f, RowH), vLeft, 0.75f);
                    tx += w[0];
                    // With quantities off, the stock and order cells stay blank but keep their
                    // widths.
                    if (withQty)
                    {
                        g.DrawString(PurchaseOrders.Num(row.Stock), normal, inkOut, new RectangleF(tx, y, w[1], RowH), vCenter);
                        g.DrawString(PurchaseOrders.Num(row.Qty), qty, inkOut, new RectangleF(tx + w[1], y, w[2], RowH), vCenter);
                    }
                    DrawFit(g, row.Unit, normal, inkOut, new RectangleF(tx + w[1] + w[2], y, w[3], RowH), vCenter, 0.75f);
                    // Skips the stock, order, unit and price cells so that extra column c lands at
                    // w[5 + c].
                    tx += w[1] + w[2] + w[3] + w[4];
                    // 추가열: 품목이 고른 칸(Slot)에만 ● 표시 — 수량 입력 때만.
                    int showCol = withQty && row.Slot.Length > 0
                        ? (extraColumns ?? PurchaseOrders.DefaultColumns).ToList().IndexOf(row.Slot) : -1;
                    // Only the cell matching the row's Slot gets a mark. An unknown slot, an empty
                    // slot or quantities off give −1, so no cell is marked.
                    for (int c = 0; c < (extraColumns ?? PurchaseOrders.DefaultColumns).Count; c++)
                    {
                        if (c == showCol)
                        {
                            g.DrawString("●", normal, inkOut, new RectangleF(tx, y, w[5 + c], RowH), vCenter);
                        }
                        tx += w[5 + c];
                    }
                    g.DrawLine(gridLine, cx, y + RowH, cx + colW, y + RowH);   // 행 아래 가는 격자
                    y += RowH;
                }
                // 세로 격자선
                float lx = cx;
                // Draws the inner vertical lines only; the outer rectangle below supplies the two
                // edges.
                for (int c = 0; c < w.Length - 1; c++) { lx += w[c]; g.DrawLine(gridLine, lx, tableTop, lx, y); }
                g.DrawLine(gridLine, cx, tableTop + RowH, cx + colW, tableTop + RowH);   // 표 헤드 아래
                // The heavy outline runs from the top of the title band to the bottom of the last
                // row.
                g.DrawRectangle(ledger, cx, t.Y, colW, y - t.Y);
                // This blank row is the extra unit Layout subtracts after each segment, keeping
                // layout and drawing in step.
                y += RowH;   // 줄 하나 비움
            }
        }
        using var marker = F(6.8f, FontStyle.Regular);
        using var footInk = new SolidBrush(Color.FromArgb(156, 163, 175));
        // Fixed footer text, right-aligned in the FooterH band just above the bottom margin.
        g.DrawString("바로장부로 만든 발주서 · ledger-app.example", marker, footInk,
            new RectangleF(ml, y0 + PageH - Margin - FooterH, avail, FooterH),
            new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center });
    }

    static void DrawFit(Graphics g, string text, Font font, Brush brush, RectangleF rect, StringFormat fmt, float minScale = 0.75f)
    {
        // Measures with the typographic format, so no extra padding is counted in the width.
        var s = g.MeasureString(text, font, PointF.Empty, StringFormat.GenericTypographic);
        if (s.Width <= rect.Width) { g.DrawString(text, font, brush, rect, fmt); return; }
        // The shrink factor is clamped at minScale. For example, text 120 px wide in a 60 px cell
        // would need 0.5 but gets 0.75 by default, leaving the rest of the overflow to fmt.
        float sc = Math.Max(minScale, rect.Width / s.Width);
        // The smaller font uses the same world unit as F and is disposed right after drawing.
        using var small = new Font(font.FontFamily, font.Size * sc, font.Style, GraphicsUnit.World);
        g.DrawString(text, small, brush, rect, fmt);
    }

    /// <summary>페이지 하나를 배율(scale)만큼 키운 비트맵으로.</summary>
    public static Bitmap RenderPage(PoPaperPage page, int pageNo, int pageCount, DateTime date,
        string storeName, string storePhone, bool withQty, float scale = 2f, IReadOnlyList<string>? extraColumns = null)
    {
        // For example, scale 2 gives a 1654 × 2338 bitmap.
        var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
        // Raising the resolution by the same factor keeps the image's physical size at A4.
        bmp.SetResolution(100f * scale, 100f * scale);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.PageUnit = GraphicsUnit.Pixel;
        // The scale transform lets DrawPage keep its 100-dpi coordinates on the larger bitmap.
        g.ScaleTransform(scale, scale);
        DrawPage(g, 0, 0, page, pageNo, pageCount, date, storeName, storePhone, withQty, extraColumns);
        return bmp;
    }

    /// <summary>「발주할 것」을 업체별로 A4 용지에 모아서 인쇄. 인쇄한 페이지 수(취소 0).</summary>
    public static int Print(IWin32Window owner, AppDb db, IReadOnlyList<PoBoardVendor> vendors,
        DateTime date, bool withQty, bool onlyOrdered)
    {
        // 수량 없이 인쇄할 때는 반품을 합치지 않음.
        var chosen = Filter(withQty ? WithReturns(vendors) : vendors, onlyOrdered && withQty);
        // The error message depends on whether only ordered items were requested.
        if (chosen.Count == 0)
            throw new InvalidOperationException(onlyOrdered && withQty ? "발주 수량을 입력한 품목이 없습니다." : "매입처 발주품목관리에서 발주 품목을 먼저 등록하세요.");
        // Layout runs once, and its page list is reused by the preview and the real print.
        var pages = Layout(chosen);
        string store = db.GetSetting("company.name", "");
        string phone = db.GetSetting("company.phone", "");
        var extras = PurchaseOrders.Columns(db);
        using var prn = new PicturePrintDocument { DocumentName = $"바로장부 발주서 {date:yyyy-MM-dd}" };
        PrintSupport.ApplySavedPrinter(prn.PrinterSettings, db, PrintSupport.A4DocumentPrinterKeys);
        // Forces A4 portrait with zero margins so DrawPage coordinates map to the whole sheet.
        prn.DefaultPageSettings.PaperSize = PrintSupport.A4(prn);   // A4로 고정
        prn.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        prn.DefaultPageSettings.Landscape = false;
        prn.OriginAtMargins = false;
        int i = 0;
        // The preview and the print each run through the pages, so the counter must restart at
        // page 1 on every print job.
        prn.BeginPrint += (_, _) => i = 0;
        prn.PrintPage += (_, e) =>
        {
            var G = e.Graphics!;
            float headX = e.PageSettings.HardMarginX, headY = e.PageSettings.HardMarginY;
            // With OriginAtMargins off, the origin sits at the printable area. Shifting back by
            // the hard margins puts DrawPage's (0, 0) at the paper corner.
            G.TranslateTransform(-headX, -headY);
            DrawPage(G, 0, 0, pages[i], i + 1, pages.Count, date, store, phone, withQty, extras);
            // Stops requesting pages after the last one in the layout.
            e.HasMorePages = ++i < pages.Count;
        };
        if (PreviewForTest is { } preview)
        {
            // 테스트 훅: 미리보기·인쇄창 대신 준비된 문서를 넘김.
            return preview(prn, pages.Count) ? pages.Count : 0;
        }

        // If the preview is closed without OK, nothing is printed and 0 is returned.
        using var preview2 = new DocPrintPreviewForm(prn, pages.Count);
        if (preview2.ShowDialog(owner) != DialogResult.OK) return 0;
        using (var dlg = PrintSupport.CreatePrintDialog(prn))
        {
            // Cancelling the printer dialog also returns 0.
            if (dlg.ShowDialog(owner) != DialogResult.OK) return 0;
        }
        // A4 portrait is applied again because the print dialog can switch printers and their
        // paper settings.
        prn.DefaultPageSettings.PaperSize = PrintSupport.A4(prn);
        prn.DefaultPageSettings.Landscape = false;
        prn.Print();
        // Reports the laid-out page count, not a count confirmed by the printer.
        return pages.Count;
    }
}
