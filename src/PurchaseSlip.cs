using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매입전표 — a printed slip of a buy-in transaction.
///
/// Besides the book itself, the slip carries two columns a back office keeps no record of: what each
/// lot should be retailed at, and what that leaves as margin. Both are computed from the purchase price.
/// </summary>
internal static class PurchaseSlip
{
    /// <summary>
    /// The chosen columns: 쉼표로 이은 열 이름 순서표.
    /// </summary>
    internal const string ColumnsKey = "purchase_slip.columns";
    internal const string MarkupKey = "purchase_slip.markup";
    internal const string RoundKey = "purchase_slip.round";

    internal const string ShowCostKey = "purchase_slip.show_cost";

    /// <summary>
    /// Lines per printed sheet. Each sheet repeats the header and its 출력 timestamp, so a page
    /// stands on its own once it leaves the printer.
    /// </summary>
    internal const int RowsPerPage = 26;

    /// <summary>
    /// One setting per transaction id, so prices of different buy-ins never mix.
    /// </summary>
    internal static string PricesKey(long txId) => $"purchase_slip.prices.{txId}";

    public static List<PurchaseSlipLine> BuildLines(AppDb db, TransactionDraft tx)
    {
        // Saved prices are matched by position among the lines that have a name. Index i counts
        // only those lines, so blank lines never shift a price. Lines past the end of the saved
        // list get no price.
        var saved = LoadPrices(db, tx.Id);
        return tx.Lines.Where(l => !string.IsNullOrWhiteSpace(l.ProductName)).ToList()
            .Select((l, i) =>
            {
                var unitCost = PurchaseMath.EffectiveUnitCost(l.UnitPrice, l.Quantity, l.CommissionAmount, 0m);
                return new PurchaseSlipLine(i + 1, l.ProductName.Trim(), (l.Shipper ?? "").Trim(), l.Spec, l.Unit,
                    l.Quantity, unitCost, l.Amount, i < saved.Count ? saved[i] : null, (l.Origin ?? "").Trim(),
                    l.CommissionAmount);
            })
            .ToList();
    }

    /// <summary>
    /// The sale price a lot warrants: its cost marked up by <paramref name="percent"/>, rounded up to
    /// the nearest <paramref name="roundTo"/> won so the tag reads as a price a cashier would key in.
    ///
    /// Margin is taken on the selling price, which is how a retailer reads it - a 30% margin on a
    /// 10,000원 lot yields 14,286원, not 13,000원.
    /// </summary>
    public static decimal? Markup(decimal unitCost, decimal percent, int roundTo)
    {
        // A cost of zero or less gets no sale price, and the cell is left blank.
        if (unitCost <= 0) return null;
        // Clamped to 0–90% so the divisor below stays between 0.10 and 1 and is never zero. At
        // most the cost rises tenfold.
        var margin = Math.Clamp(percent, 0m, 90m) / 100m;
        var raised = unitCost / (1m - margin); // 30% margin => 100 / 0.70 = 142.86
        // A roundTo below 1 rounds to whole won. For 10,000원 at 30%, 14,285.71 becomes 14,300 with
        // roundTo 100 and 14,286 with roundTo 1.
        var step = Math.Max(1, roundTo);
        return Math.Ceiling(raised / step) * step;
    }

    /// <summary>Per-transaction 판매가 are stored as a setting rather than on the transaction itself:
    /// this is a shop aid printed from a past buy-in, not part of what was bought.</summary>
    public static List<decimal?> LoadPrices(AppDb db, long txId)
    {
        // An empty or malformed setting throws JsonException and reads as no prices. A stored JSON
        // null also gives an empty list.
        try { return JsonSerializer.Deserialize<List<decimal?>>(db.GetSetting(PricesKey(txId), "")) ?? []; }
        catch (JsonException) { return []; }
    }

    public static void SavePrices(AppDb db, long txId, IEnumerable<decimal?> prices)
    {
        var list = prices.ToList();
        // Nulls and zeros stay in the list so later prices keep their positions. If no price is
        // positive, the setting is cleared to "" instead.
        db.SaveSetting(PricesKey(txId), list.Any(p => p is > 0) ? JsonSerializer.Serialize(list) : "");
    }

    /// <summary>
    /// Never less than one page, so an empty slip still prints its header. For example, 26 lines
    /// give 1 page and 27 give 2.
    /// </summary>
    public static int PageCount(int lineCount) => Math.Max(1, (int)Math.Ceiling(lineCount / (double)RowsPerPage));

    /// <summary>
    /// A bare cost flag maps to the legacy column set.
    /// </summary>
    public static void DrawPage(Graphics g, Rectangle bounds, AppDb db, TransactionDraft tx, IReadOnlyList<PurchaseSlipLine> lines, bool showCost, int page, DateTime printTime)
        => DrawPage(g, bounds, db, tx, lines, PurchaseSlipOptions.Legacy(showCost), page, printTime);

    public static void DrawPage(Graphics g, Rectangle bounds, AppDb db, TransactionDraft tx, IReadOnlyList<PurchaseSlipLine> lines, PurchaseSlipOptions opt, int page, DateTime printTime)
    {
        var showCost = opt.Cost;
        g.SmoothingMode = SmoothingMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        float x = bounds.Left, y = bounds.Top, w = bounds.Width;

        using var title = new Font("맑은 고딕", 22, FontStyle.Bold);
        using var bold = new Font("맑은 고딕", 10, FontStyle.Bold);
        using var body = new Font("맑은 고딕", 10);
        using var small = new Font("맑은 고딕", 8);
        using var sale = new Font("맑은 고딕", 11.5f, FontStyle.Bold);
        using var pen = new Pen(Color.Black, 1);
        using var pen2 = new Pen(Color.FromArgb(176, 176, 176), 0.6f);
        using var black = new SolidBrush(Color.Black);
        using var gray = new SolidBrush(Color.FromArgb(85, 85, 85));
        using var header = new SolidBrush(Color.FromArgb(238, 238, 238));

        var pages = PageCount(lines.Count);
        var (caption, party) = PartnerStatementRenderer.HeaderParties(TransactionKind.Purchase, tx.PartnerName,
            db.GetSetting("company.name", ""), db.GetSetting("company.phone", ""));

        // The sale column carries the whole point of the slip, so a case with no sale prices keeps its
        // old columns rather than printing an empty one.
        var hasSale = opt.Sale && lines.Any(l => l.SalePrice is > 0);
        // An optional column appears only if it is switched on and at least one line has a value
        // for it.
        var hasShipper = opt.Shipper && lines.Any(l => l.Shipper.Length > 0);
        var hasOrigin = opt.Origin && lines.Any(l => l.Origin.Length > 0);
        var hasCommission = opt.Commission && lines.Any(l => l.Commission != 0);

        // Column proportions sum to the content width. 품목 is the only flexible column and gets the
        // width the optional ones leave behind, so switching 출하자 off widens the name rather than
        // shrinking other columns. 원산지 comes before 품목: it belongs to what the lot is.
        var cols = new List<(string Head, float W, bool Right, Func<PurchaseSlipLine, string> Text)>
        {
            ("No", 5, false, l => l.No.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("품목", hasShipper ? 24 : 34, false, l => l.Name),
        };
        if (hasOrigin) cols.Add(("원산지", 10, false, l => l.Origin));
        if (hasShipper) cols.Add((showCost && hasSale ? "출하자" : "출하자(생산자)", 14, false, l => l.Shipper));
        if (opt.Spec) cols.Add(("규격", 10, false, l => l.Spec));
        cols.Add(("단위", 6, false, l => l.Unit));
        cols.Add(("수량", 7, true, l => l.Quantity.ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture)));
        if (showCost) cols.Add(("매입단가", 10, true, l => UiHelpers.Money(l.UnitCost)));
        if (hasCommission) cols.Add(("상장수수료", 10, true, l => l.Commission != 0 ? UiHelpers.Money(l.Commission) : ""));
        if (opt.Amount) cols.Add(("금액", 12, true, l => UiHelpers.Money(l.Amount)));
        if (hasSale)
        {
            cols.Add(("판매가", 11, true, l => l.SalePrice is > 0 ? UiHelpers.Money((decimal)l.SalePrice) : ""));
            // Margin needs both the cost and the sale column, so it is only offered inside the
            // sale branch.
            if (showCost && opt.Margin) cols.Add(("마진율", 10, true, l => l.MarginPercent is { } m ? $"{m:0.#}%" : ""));
        }
        // The 비고 칸 is left blank to be filled in by hand.
        if (opt.Note) cols.Add(("비고", 10, false, _ => ""));

        var total = cols.Sum(c => c.W);
        // Each width is a share of the total weight. With only No, 품목, 단위 and 수량 the weights sum
        // to 52, so 품목 gets 34/52 of the width.
        var widths = cols.Select(c => w * c.W / total).ToArray();

        // Header, repeated on every sheet.
        var head = "매 입 전 표";
        var tsz = g.MeasureString(head, title);
        g.DrawString(head, title, black, x + (w - tsz.Width) / 2, y);
        y += tsz.Height + 6;

        g.DrawString(caption, bold, black, x, y);
        var rsz = g.MeasureString(party, body);
        g.DrawString(party, body, black, x + w - rsz.Width, y + 1);
        y += 22;
        // The date and page number share one line with the print timestamp.
        var meta = $"매입일: {tx.Date:yyyy-MM-dd (ddd)}" + (pages > 1 ? $"    {page + 1} / {pages}쪽" : "");
        g.DrawString(meta, body, black, x, y);
        var stamp = $"출력 {printTime:yyyy-MM-dd HH:mm}";
        var stampSize = g.MeasureString(stamp, small);
        g.DrawString(stamp, small, gray, x + w - stampSize.Width, y + 3);
        y += 26;

        // Table
        float tableTop = y;
        g.FillRectangle(header, x, y, w, 27);
        float cx2 = x;
        for (int i = 0; i < cols.Count; i++)
        {
            DrawCell(g, bold, black, cols[i].Head, cx2, y, widths[i], 27, center: true);
            cx2 += widths[i];
        }
        g.DrawRectangle(pen, x, y, w, 27);
        y += 27;

        // Takes this page's slice of 26 rows; the page index counts from zero.
        foreach (var l in lines.Skip(page * RowsPerPage).Take(RowsPerPage))
        {
            cx2 = x;
            for (int i = 0; i < cols.Count; i++)
            {
                // The sale font is picked by header text, so renaming the 판매가 header loses it.
                var f = cols[i].Head == "판매가" ? sale : body;
                DrawCell(g, f, black, cols[i].Text(l), cx2, y, widths[i], 27, right: cols[i].Right);
                cx2 += widths[i];
                // The last column gets no divider because the outer rectangle drawn after the rows
                // closes it.
                if (i < cols.Count - 1)
                    g.DrawLine(pen2, cx2, y, cx2, y + 27);
            }
            g.DrawLine(pen2, x, y + 27, x + w, y + 27);
            y += 27;
        }
        g.DrawRectangle(pen, x, tableTop, w, y - tableTop);

        // Totals and the sale-price footnote go on the last sheet only.
        if (page == pages - 1)
        {
            // Totals cover every line on every page, not just this sheet. The amount total also
            // prints when only cost is shown.
            if (showCost || opt.Amount)
            {
                g.FillRectangle(header, x, y, w, 27);
                var foot = $"합계  {lines.Count:N0}품목 · 수량 {lines.Sum(l => l.Quantity):#,0.##} · 금액 {UiHelpers.Money(lines.Sum(l => l.Amount))}원";
                DrawCell(g, bold, black, foot, x, y, w, 27, right: true);
                g.DrawRectangle(pen, x, y, w, 27);
                y += 27;
            }

            if (hasSale)
            {
                y += 8;
                g.DrawString("※ 판매가는 소포장·진열 참고용입니다. 매장 가격 정책에 따라 조정하세요.", small, gray, x, y);
            }
        }
    }

    private static void DrawCell(Graphics g, Font font, Brush brush, string text, float x, float y, float w, float h, bool right = false, bool center = false)
    {
        // Empty text draws nothing, leaving the cell blank.
        if (string.IsNullOrEmpty(text)) return;
        using var sf = new StringFormat
        {
            Alignment = center ? StringAlignment.Center : right ? StringAlignment.Far : StringAlignment.Near,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap
        };
        // Insets the text 4 units on each side; longer text is cut with an ellipsis, never
        // wrapped.
        g.DrawString(text, font, brush, new RectangleF(x + 4, y, w - 8, h), sf);
    }

}
