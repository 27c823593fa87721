/*
 * Draws transaction statements with GDI+ in two forms: a paged portrait sheet and one continuous
 * thermal receipt. For the portrait sheet, a caller first asks MeasureCapacity or
 * MeasureSinglePageCapacity how many item rows a page holds, splits the items into pages, then
 * calls RenderPortrait once per page. Each of these calls builds a PortraitFonts that fixes every
 * font and block height, and ItemAreaHeight and BottomHeight add up the same heights the drawing
 * code uses, so measured capacity and drawn layout agree. PortraitOptions.Legible chooses between
 * the scale-based classic layout and the legible layout, which plans row heights with RowPlan.
 * RenderThermal draws the receipt top to bottom and returns the height it used. The static
 * Last…ForTest fields are shared and are overwritten by every table or page drawn, so they
 * describe only the most recent call.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static class StatementTemplates
{
    /// <summary>
    /// Multiplier on font height for line heights in the classic layout (PortraitFonts.H); the
    /// legible layout uses the raw font height (PortraitFonts.L).
    /// </summary>
    private const float LineFactor = 1.13f;
    private const string FontName = "맑은 고딕";
    /// <summary>
    /// Lower bound for the item text size that TdPtFor derives from a row height in the legible
    /// layout.
    /// </summary>
    private const float MinItemPt = 7.5f;
    /// <summary>
    /// Points per millimetre (72 / 25.4); multiplied by k it turns millimetre values such as stamp
    /// sizes and legible row-height limits into drawing units.
    /// </summary>
    private const float MmToPt = 2.8346457f;
    /// <summary>
    /// Serves as the width of the product-code strip before the name in the legible table, as the
    /// base width of the classic tax column, and as the supplier label width on wide thermal
    /// receipts.
    /// </summary>
    private const float CodePadPt = 42f;
    /// <summary>
    /// Smallest size FitCellFont may reach for a product name in the legible table when no code
    /// strip is drawn.
    /// </summary>
    private const float NameMinPt = 8f;
    /// <summary>
    /// Smallest size for memo text before a corner memo falls back to the compact separator.
    /// </summary>
    private const float MemoMinPt = 7f;
    /// <summary>
    /// Hard floor for the compact corner memo in the legible table; below this the text is trimmed
    /// with an ellipsis instead.
    /// </summary>
    private const float CornerMemoMinPt = 6f;

    /// <summary>
    /// Stays null unless a caller assigns a list; NoteBalance then appends every balance label and
    /// value it passes through.
    /// </summary>
    internal static List<(string Label, string Text)>? BalanceCellsForTest;
    /// <summary>
    /// When assigned, Text appends each string it actually draws; empty strings and zero-size boxes
    /// are skipped before this point.
    /// </summary>
    internal static List<string>? DrawnTextsForTest;
    /// <summary>
    /// These scalars and lists are replaced at the end of each table or page drawn, so they hold
    /// results of the latest drawing only.
    /// </summary>
    internal static int LastDrawnRowsForTest;
    internal static float LastRenderBottomForTest;
    internal static float LastItemPtForTest;
    internal static float LastRowHeightForTest;
    internal static int LastNumberOverflowForTest;
    internal static int LastNoUnitOverflowForTest;
    internal static int LastOriginSpecOverflowForTest;
    internal static float LastOriginSpecPtForTest;
    internal static List<string> LastColumnsForTest = new();
    internal static List<string> LastShrunkCellsForTest = new();
    internal static List<(string Text, float Pt)> LastOriginSpecCellsForTest = new();
    internal static List<(string Text, float Pt, bool Squeezed, bool CornerKept)> LastCornerMemoCellsForTest = new();
    internal static List<(int No, string Name)> LastDrawnItemsForTest = new();
    internal static List<(string Amount, string Tax)> LastLineMoneyForTest = new();
    internal static List<string> LastThermalCornerHeadersForTest = new();

    private static readonly Color ColLine = Color.FromArgb(31, 41, 55);
    private static readonly Color ColLineLight = Color.FromArgb(148, 163, 184);
    private static readonly Color ColTextMain = Color.FromArgb(15, 23, 42);
    private static readonly Color ColTextMute = Color.FromArgb(71, 85, 105);
    private static readonly Color ColTextFaint = Color.FromArgb(148, 163, 184);
    private static readonly Color LblBg = Color.FromArgb(239, 239, 239);
    private static readonly Color HdrBg = Color.FromArgb(217, 217, 217);
    private static readonly Color ThBg = Color.FromArgb(241, 245, 249);
    private static readonly Color MetaBg = Color.FromArgb(248, 250, 252);
    private static readonly Color HlBg = Color.FromArgb(238, 242, 255);
    /// <summary>
    /// Darker body line colour; the legible layout swaps it in for ColLineLight so row rules print
    /// more clearly.
    /// </summary>
    private static readonly Color ColRowDark = Color.FromArgb(75, 85, 99);

    /// <summary>
    /// Preset point sizes and millimetre limits for the legible layout; PortraitFonts reads them
    /// through PortraitOptions.Legible, and the compact set uses smaller values throughout.
    /// </summary>
    internal static readonly LegibleSizes A5PortraitSizes = new LegibleSizes(15f, 8f, 9.5f, 10.5f, 9f, 9.5f, 10f, 12f, 8f, 4.5f, 4.5f, 3f, 6.5f, 4.5f);
    internal static readonly LegibleSizes A5CompactSizes = new LegibleSizes(12f, 7f, 8f, 9f, 7.5f, 8f, 9.5f, 10f, 7f, 2.5f, 4f, 2f, 6f, 4f);

    /// <summary>
    /// Formats with group separators from the current culture and no decimals, so 1234567.4m
    /// becomes "1,234,567" and negatives keep their minus sign.
    /// </summary>
    internal static string Money(decimal v) => v.ToString("#,0");

    /// <summary>
    /// True only for a negative payment with no discount; for example Paid -5000 and Discount 0
    /// gives true, and the bottom blocks then use refund labels and show -Paid, that is 5000.
    /// </summary>
    internal static bool IsRefundOnly(StatementRenderData d) => d.Paid < 0 && d.Discount == 0;

    // 합계·잔액계산 문구(게시물 2023429422227) — 인쇄·캡처 문구 보관
    private static string NoteBalance(string label, string text)
    {
        // Records the pair only when the list is assigned and returns the text unchanged, so it
        // can wrap any value at the point where it is drawn.
        BalanceCellsForTest?.Add((label, text));
        return text;
    }

    /// <summary>
    /// Korean weekday letter; Sunday falls through to the default arm.
    /// </summary>
    private static string WeekdayKr(DateTime d) => d.DayOfWeek switch
    {
        DayOfWeek.Monday => "월",
        DayOfWeek.Tuesday => "화",
        DayOfWeek.Wednesday => "수",
        DayOfWeek.Thursday => "목",
        DayOfWeek.Friday => "금",
        DayOfWeek.Saturday => "토",
        _ => "일"
    };

    /// <summary>
    /// Year-month-day followed by the weekday letter in parentheses; FmtDt appends 24-hour hours
    /// and minutes.
    /// </summary>
    private static string FmtDate(DateTime d) => $"{d:yyyy-MM-dd} ({WeekdayKr(d)})";
    private static string FmtDt(DateTime d) => $"{d:yyyy-MM-dd} ({WeekdayKr(d)}) {d:HH:mm}";

    // 사업자등록번호 XXX-XX-XXXXX 로 표시 (다른 양식과 동일)
    private static string FmtReg(string? v)
    {
        // Passes each character through UiHelpers.ToAsciiDigit and keeps only ASCII digits, so
        // separators and spaces are dropped before counting.
        var digits = new string((v ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        // Exactly ten digits are regrouped 3-2-5, for example "1234567890" becomes "123-45-67890";
        // any other count returns the input as given, and null becomes an empty string.
        return digits.Length == 10 ? $"{digits[..3]}-{digits[3..5]}-{digits[5..]}" : v ?? "";
    }

    /// <summary>
    /// Null becomes empty and surrounding spaces are removed, so a corner of only spaces counts as
    /// no corner everywhere.
    /// </summary>
    internal static string CornerOf(TransactionLine line) => (line.Corner ?? "").Trim();

    internal static bool AnyCorner(IEnumerable<TransactionLine> lines) => lines.Any(l => CornerOf(l).Length > 0);

    // 코너 표시 시 코너(재고분리) 단위로 재정렬 — 라벨 없는 줄은 처음(코너=""), 나머지는 첫 등장순하되 preferred가 우선.
    // 개별 코너 안 순서는 지키고(stable), 코너 라벨이 없으면 원본 그대로.
    internal static List<TransactionLine> OrderByCorner(List<TransactionLine> lines,
        IEnumerable<string>? preferred = null)
    {
        // With no corner labels the same list instance is returned, not a copy.
        if (!AnyCorner(lines)) return lines;
        // Unlabelled lines get rank 0 so they come first; preferred names take the next ranks in
        // their given order, with blanks skipped and duplicates ignored by TryAdd.
        var rank = new Dictionary<string, int>(StringComparer.Ordinal) { [""] = 0 };
        foreach (var c in (preferred ?? []).Select(n => (n ?? "").Trim()).Where(n => n.Length > 0))
            rank.TryAdd(c, rank.Count);
        // Corners not in the preferred list are ranked by first appearance; for corners B, "", A,
        // B with preferred [A], the ranks are ""=0, A=1, B=2.
        foreach (var e in lines) rank.TryAdd(CornerOf(e), rank.Count);
        // OrderBy is a stable sort, so lines inside one corner keep their input order; the example
        // above yields "", A, B, B.
        return lines.OrderBy(l => rank[CornerOf(l)]).ToList();
    }

    // 비고 텍스트 규칙(게시물 2023441211063): 코너가 정해지면 상품비고 없이 코너만 표시, 상품비고가 있으면 "코너명 · 비고".
    // 발주 무게 검수 메모는 코너와 합치면 비고 칸이 넘치므로 비고에서는 뺀다.
    internal static string MemoWithCorner(TransactionLine line, bool compact = false)
    {
        // Builds the memo cell text for a line; without a corner the memo is returned untrimmed.
        var corner = CornerOf(line);
        var memo = line.Memo ?? "";
        if (corner.Length == 0) return memo;
        var m = memo.Trim();
        // A weight-check note is dropped only when a corner is present; without a corner it stays
        // in the memo.
        if (IsWeightCheckNote(m)) m = "";
        // With corner "X" and memo "2kg" this gives "X · 2kg", or "X·2kg" when compact; an empty
        // memo gives just the corner.
        return m.Length == 0 ? corner : corner + (compact ? "·" : " · ") + m;
    }

    // 발주 입력 때 박제된 무게 검수 메모.
    internal static bool IsWeightCheckNote(string? memo) =>
        Regex.IsMatch(memo ?? "", "^발주 [\\d.,]+kg( → [\\d.,]+\\S*)?$");

    // 코너가 붙은 비고 칸: "코너명 · 비고"로 맞추고, 그래도 넘치면 구분자를 좁혀 더 작은 글자까지 줄인다(게시물 2023441182258).
    private static (string Text, Font Cell, bool Squeezed, bool CornerKept) FitCornerMemo(
        Graphics g, Font basis, TransactionLine line, float width, float minPt, float hardMinPt)
    {
        // First tries the spaced form, shrinking from the basis size down to minPt.
        var full = MemoWithCorner(line);
        var cell = FitCellFont(g, basis, full, width, minPt);
        // The spaced form fitted, so it reports no overflow and the corner as fully visible.
        if (g.MeasureString(full, cell).Width <= width) return (full, cell, false, true);

        // The probe font is released before a second font is made for the compact form.
        cell.Dispose();
        var squeezed = MemoWithCorner(line, compact: true);
        // The compact form may shrink further, down to hardMinPt.
        cell = FitCellFont(g, basis, squeezed, width, hardMinPt);
        // A 0.5-unit tolerance absorbs measuring noise so text that is only fractionally wide does
        // not count as overflowing.
        bool doesNotFit = g.MeasureString(squeezed, cell).Width > width + 0.5f;
        // The last flag tells whether the whole corner name stays visible: true when the text
        // fits, or when the corner plus an ellipsis fits, since Text trims from the end. The
        // caller owns the returned font and must dispose it.
        return (squeezed, cell, doesNotFit,
            !doesNotFit || g.MeasureString(CornerOf(line) + "…", cell).Width <= width + 0.5f);
    }

    private static void Text(Graphics g, Font font, Color color, float x, float y, float w, float h, string text,
        StringAlignment align = StringAlignment.Near, bool wrap = false)
    {
        // Drawing nothing for empty text or non-positive boxes keeps blank table rows cheap and
        // keeps them out of DrawnTextsForTest.
        if (string.IsNullOrEmpty(text) || w <= 0 || h <= 0) return;
        DrawnTextsForTest?.Add(text);
        using var brush = new SolidBrush(color);
        // Text is always centred vertically in its box and trimmed with an ellipsis; lines break
        // only when wrap is requested.
        using var fmt = new StringFormat
        {
            Alignment = align,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = wrap ? 0 : StringFormatFlags.NoWrap
        };
        g.DrawString(text, font, brush, new RectangleF(x, y, w, h), fmt);
    }

    private static void HLine(Graphics g, float x1, float x2, float y, Color color, float width, bool dashed = false)
    {
        using var pen = new Pen(color, width);
        // Dashed lines use a dotted pattern; callers use it for light row separators.
        if (dashed) pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
        g.DrawLine(pen, x1, y, x2, y);
    }

    private static void VLine(Graphics g, float x, float y1, float y2, Color color, float width)
    {
        using var pen = new Pen(color, width);
        g.DrawLine(pen, x, y1, x, y2);
    }

    private static void Fill(Graphics g, float x, float y, float w, float h, Color color)
    {
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, x, y, w, h);
    }

    private static void Box(Graphics g, float x, float y, float w, float h, float lineW, Color? fill = null)
    {
        // The fill goes first so the outline is drawn on top of it.
        if (fill is { } c) Fill(g, x, y, w, h, c);
        using var pen = new Pen(ColLine, lineW);
        g.DrawRectangle(pen, x, y, w, h);
    }

    // ---------------- 포트레이트 렌더링 (세로 A4/A5) ----------------

    // 포트레이트 한 장에 들어가는 품목 줄 수 — 마지막 페이지 / 중간 페이지
    public static int MeasureCapacity(Graphics g, RectangleF rect, StatementRenderData d, PortraitOptions o, float k, bool isLastPage)
    {
        // The fonts are built exactly as RenderPortrait builds them, so the capacity matches what
        // will be drawn.
        using var f = new PortraitFonts(g, o, k, rect.Width, d);
        if (f.Legible)
            return Math.Max(1, PlanRows(f, rect, o, k, isLastPage, 0, 2).Rows);
        // Classic capacity is the item area divided by the row height; with avail 500 and HTd 20
        // that is 25 rows.
        float avail = ItemAreaHeight(f, rect, o, k, isLastPage);
        // With RowsLess set, rows are taller (ClassicRowH) and FitRows adds a small epsilon so an
        // exact division is not lost to rounding.
        return Math.Max(1, o.RowsLess > 0 ? FitRows(avail, ClassicRowH(f, rect, o, k)) : (int)(avail / f.HTd));
    }

    private static float ClassicRowH(PortraitFonts f, RectangleF rect, PortraitOptions o, float k)
    {
        // Without RowsLess the classic row is the item font line height.
        if (o.RowsLess <= 0) return f.HTd;
        // Always measured on the last-page area, so every page of a document shares the same
        // stretched row height.
        float avail = ItemAreaHeight(f, rect, o, k, true);
        // Removes RowsLess rows from the natural count; avail 400 and HTd 20 give 20 rows, and
        // RowsLess 2 leaves 18.
        int rows = f.HTd > 0 ? (int)(avail / f.HTd) - o.RowsLess : 0;
        // Spreads the area over the remaining rows (400 / 18 ≈ 22.2) so the table still fills it;
        // if fewer than one row would remain, the natural height is used.
        return rows < 1 ? f.HTd : avail / rows;
    }

    public static int MeasureSinglePageCapacity(Graphics g, RectangleF rect, StatementRenderData d, PortraitOptions o, float k)
    {
        using var f = new PortraitFonts(g, o, k, rect.Width, d);
        // The classic layout has no compression, so its single-page capacity is the last-page
        // capacity.
        if (!f.Legible) return MeasureCapacity(g, rect, d, o, k, true);
        int rows = PlanRows(f, rect, o, k, true, 0, 2).Rows;
        if (o.TargetRows <= 0) return Math.Max(1, rows);
        // With a target row count, a single page may also hold as many rows as fit at
        // CompressMinRowH, matching the compression PlanRows applies to a crowded last page;
        // lastArea 300 with CompressMinRowH 15 allows 20 rows.
        return Math.Max(1, Math.Max(rows, FitRows(ItemAreaHeight(f, rect, o, k, true), f.CompressMinRowH)));
    }

    private static float ItemAreaHeight(PortraitFonts f, RectangleF rect, PortraitOptions o, float k, bool isLastPage)
    {
        // Subtracts everything above the item rows in the same order RenderPortrait draws it:
        // title block, gap, header grid, gap, meta strip, gap.
        float gap = f.Gap;
        float top = TitleBlockHeight(f) + gap + HeaderGridHeight(f, o) + gap + f.MetaH + gap;
        // Last pages reserve the totals and balance block, other pages only the continuation
        // footer; a change to either drawing path needs the matching change here.
        float bottom = isLastPage ? BottomHeight(f, o, k, gap) : f.ContFooterH;
        // The table header row is also excluded, leaving only the space for item rows.
        return rect.Height - top - bottom - f.ThH;
    }

    private static int FitRows(float available, float rowH)
    {
        // A zero, negative or NaN row height yields zero rows; the negated comparison also catches
        // NaN.
        if (!(rowH > 0)) return 0;
        // The 0.001 epsilon turns a quotient such as 19.9999 back into 20; a negative available
        // height still gives zero.
        return Math.Max(0, (int)(available / rowH + 0.001f));
    }

    private static RowPlan PlanRows(PortraitFonts f, RectangleF rect, PortraitOptions o, float k, bool isLastPage,
        int pageItemCount, int pageTotal)
    {
        // The last-page area is always computed because target row heights are based on it for
        // every page.
        float lastArea = ItemAreaHeight(f, rect, o, k, true);
        float area = isLastPage ? lastArea : ItemAreaHeight(f, rect, o, k, false);
        float rowH;
        if (o.TargetRows > 0)
        {
            // The target row height is the last-page area divided by TargetRows, clamped between
            // MinRowH and MaxRowH, with MaxRowH raised to MinRowH if it is smaller.
            rowH = Math.Clamp(lastArea / o.TargetRows, f.MinRowH, Math.Max(f.MinRowH, f.MaxRowH));
            int fit = FitRows(lastArea, rowH);
            // Compression applies only on the last page when its items exceed the regular fit but
            // would still fit at CompressMinRowH.
            if (isLastPage && pageItemCount > fit && pageItemCount <= FitRows(lastArea, f.CompressMinRowH))
            {
                // Rows shrink to divide the area exactly by the item count; lastArea 360,
                // TargetRows 20 and MinRowH 15 give rowH 18 and a fit of 20, and 22 items with
                // CompressMinRowH 15 (fit 24) give rowH 360 / 22 ≈ 16.4.
                rowH = lastArea / pageItemCount;
                return new RowPlan(rowH, pageItemCount, TdPtFor(f, rowH, k));
            }
        }
        else
        {
            // Without a target the row height comes from the font, so middle pages and the last
            // page differ only in their area.
            rowH = f.NaturalRowH;
        }
        // The row count uses this page's own area, while the item size follows the chosen row
        // height.
        return new RowPlan(rowH, FitRows(area, rowH), TdPtFor(f, rowH, k));
    }

    private static float TdPtFor(PortraitFonts f, float rowH, float k) =>
        Math.Clamp((float)Math.Floor(rowH / k / 1.4f * 2f + 0.001f) / 2f, MinItemPt, Math.Max(MinItemPt, f.TdMaxPt));

    /// <summary>
    /// Matches RenderPortrait: optional top line, padding, title band, padding.
    /// </summary>
    private static float TitleBlockHeight(PortraitFonts f) => f.AddonTopH + f.TitlePad + f.TitleH + f.TitlePad;

    private static float HeaderGridHeight(PortraitFonts f, PortraitOptions o)
    {
        float rh = f.GridRowH;
        // The simple grid has no phone row: header, registration row, name row, address, and
        // business row.
        if (o.CustomerSimple) return f.GridHdrH + rh + rh + f.GridAddrH + rh;
        // The full grid adds the phone and fax row.
        return f.GridHdrH + rh + rh + f.GridAddrH + rh + rh;
    }

    private static float BottomHeight(PortraitFonts f, PortraitOptions o, float k, float gap)
    {
        // Starts with the gap RenderPortrait adds after the table and the optional
        // combined-quantity line.
        float h = gap + f.DayCombinedH;
        if (o.CompactAccount && o.CustomerSimple)
        {
            // A5 variant: totals row, the QR and balance box with half a gap below it, then the
            // contact line.
            h += f.SumRowH;
            h += f.A5BoxH + gap * 0.5f;
            h += f.HMeta;
        }
        else if (o.CompactAccount)
        {
            // Compact variant: totals row, balance and signature row plus gap, then two meta lines
            // or the QR side when the QR footer is on, whichever is taller.
            h += f.SumRowH;
            h += f.CompactBalRowH + gap;
            h += o.FooterQr ? Math.Max(f.HMeta * 2f, CompactQrSide(f)) : f.HMeta * 2f;
        }
        else
        {
            // A4 variant: the four-row box from DrawBottomA4 plus its trailing gap, then the
            // contact line.
            h += RowHA4(f, k) * 4f + gap;
            h += f.HMeta;
        }
        // A final gap keeps a margin above the rect bottom.
        return h + gap;
    }

    internal static PortraitMetrics MeasureForTest(Graphics g, RectangleF rect, StatementRenderData d, PortraitOptions o, float k)
    {
        using var f = new PortraitFonts(g, o, k, rect.Width, d);
        // Capacities are measured through the public paths so the reported figures match real page
        // splitting.
        int capLast = MeasureCapacity(g, rect, d, o, k, true);
        int capMid = MeasureCapacity(g, rect, d, o, k, false);
        int capSingle = MeasureSinglePageCapacity(g, rect, d, o, k);
        if (!f.Legible)
        {
            float s = o.Scale;
            // Repeats DrawItemsTable's layout: its fixed columns add up to 360 scaled units
            // without a corner column, and the name column takes the rest with a 60k minimum.
            float nameW = Math.Max(60f * k, rect.Width - 360f * s * k);
            // The text part of the name column loses the 50-unit code strip in the full layout and
            // only the 4k side padding in the simple one.
            float nameText = o.CustomerSimple ? nameW - 4f * k : nameW - 50f * s * k;
            return new PortraitMetrics(f.Td.SizeInPoints, f.Th.SizeInPoints, f.Value.SizeInPoints, f.Label.SizeInPoints,
                ClassicRowH(f, rect, o, k), capLast, capMid, nameText, f.Td.GetHeight(g), capSingle,
                f.Company.SizeInPoints, f.Title.SizeInPoints);
        }
        var plan = PlanRows(f, rect, o, k, true, 0, 2);
        // Name column width from the same column set the legible table uses, minus the 4k padding
        // and, in the full layout, the code strip less its 2k inset, which equals the width given
        // to the name text when drawn.
        float nameTextW = LegibleColumns(k, rect.Width, d.Items, f.TdMaxPt, LineTaxColumn(d, o)).First(c => c.Field == 1).W
            - 4f * k - (o.CustomerSimple ? 0f : CodePadPt * k - 2f * k);
        // Line height is taken from a font at the planned item size, not from the preset size.
        using var td = new Font(FontName, plan.TdPt);
        return new PortraitMetrics(plan.TdPt, f.Th.SizeInPoints, f.Value.SizeInPoints, f.Label.SizeInPoints,
            plan.RowH, capLast, capMid, nameTextW, td.GetHeight(g), capSingle,
            f.Company.SizeInPoints, f.Title.SizeInPoints);
    }

    /// <summary>
    /// Per-line tax gets its own column only when the data has line tax and the full layout is
    /// used.
    /// </summary>
    internal static bool LineTaxColumn(StatementRenderData d, PortraitOptions o) => d.HasLineTax && !o.CustomerSimple;

    /// <summary>
    /// Position of the total value as a fraction of the page width from its left edge.
    /// </summary>
    internal static float LastMetaTotalXForTest;

    /// <summary>메타줄 합계금액 값의 x — 공급자 칸의 사업자번호 값 위치에 맞추되, 라벨과 겹치거나 오른쪽 여백을 넘지 않게 한다.</summary>
    private static float MetaTotalX(Graphics g, PortraitFonts f, float k, float left, float width, float segW,
        PortraitOptions o, string text)
    {
        // Left edge of the supplier half of the header grid, which sits at the right.
        float supW = width * o.SupplierWidthRatio;
        float supLeft = left + width - supW;
        // 공급자 grid의 '사업자번호' 값 칸 x
        float supVal = o.CustomerSimple
            ? supLeft + supW * f.SupLabelRatio + supW * 0.34f
            : supLeft + supW * 0.2f + supW * 0.3f;
        // The same small gap is added after the grid value position and after the meta label.
        const float gapX = 4f;
        supVal += gapX * k;

        // End of the meta label in the right half, the smallest x the value may start at.
        float labelEnd = left + segW + 6f * k + f.MetaLabelW + gapX * k;
        float textW = g.MeasureString(text, f.Value).Width;
        float rightClamp = left + width - 8f * k - textW;   // 오른쪽 여백 보장
        // The value aims at the supplier registration value, moves left if it would cross the
        // right margin, but never starts left of the label end, which wins when the two limits
        // conflict. With left 0, width 500, ratio 0.5, k 1, s 1 and a 60-wide value: supVal 379,
        // labelEnd 330, rightClamp 432, result 379.
        return Math.Max(labelEnd, Math.Min(supVal, rightClamp));
    }

    /// <summary>A4 하단 블록 한 줄 높이 — 높이 계산(BottomHeight)과 실제 그리기(DrawBottomA4)가 같이 쓴다.</summary>
    private static float RowHA4(PortraitFonts f, float k) => Math.Max(f.HMeta + 6f * k, 26f * k);

    /// <summary>
    /// Draws one page; on the last page it also draws the totals block and footer. Items are not
    /// dropped: if pageItems holds more than the measured capacity, the table extends past its
    /// area.
    /// </summary>
    public static void RenderPortrait(Graphics g, RectangleF rect, StatementRenderData d, PortraitOptions o, float k,
        List<TransactionLine> pageItems, int startNo, (int Page, int Total) pageInfo)
    {
        // Lines are drawn without anti-aliasing while text is anti-aliased.
        g.SmoothingMode = SmoothingMode.None;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using var f = new PortraitFonts(g, o, k, rect.Width, d);
        float gap = f.Gap;
        float left = rect.Left;
        float right = rect.Right;
        float width = rect.Width;
        float y = rect.Top;
        // Any page number at or above the total counts as the last page.
        bool isLast = pageInfo.Page >= pageInfo.Total;

        if (!string.IsNullOrEmpty(d.AddonTopLine))
        {
            Text(g, f.Value, ColTextMain, left, y, width, f.AddonTopH, d.AddonTopLine);
            y += f.AddonTopH;
        }
        HLine(g, left, right, y, ColLine, 2f);
        y += f.TitlePad;
        float titleH = f.TitleH;
        // A return slip adds a prefix to the title text.
        Text(g, f.Title, ColTextMain, left, y, width, titleH, o.ReturnSlip ? "[반품] 거 래 명 세 표" : "거 래 명 세 표", StringAlignment.Center);
        // The page counter sits left-aligned in the title band; the retention label, when set, is
        // right-aligned in the same band.
        Text(g, f.Meta, ColTextMute, left + 8f * k, y, width - 16f * k, titleH, $"({pageInfo.Page}/{pageInfo.Total})");
        if (o.RetentionLabel != null)
            Text(g, f.Meta, ColTextMute, left, y, width - 8f * k, titleH, o.RetentionLabel, StringAlignment.Far);
        y += titleH + f.TitlePad;
        HLine(g, left, right, y, ColLine, 2f);
        y += gap;

        // The simple grid replaces the customer details with a greeting and signature box; both
        // grids return the y below themselves.
        y = o.CustomerSimple
            ? DrawHeaderGridSimple(g, f, k, left, y, width, d, o.SupplierWidthRatio, o.Scale / 0.92f)
            : DrawHeaderGridFull(g, f, k, left, y, width, d, o.SupplierWidthRatio, o.Scale / 0.92f);
        y += gap;

        float metaH = f.MetaH;
        // Meta strip: issue date in the left half and the grand total in the right half.
        Box(g, left, y, width, metaH, 0.5f, MetaBg);
        float half = width / 2f;
        Text(g, f.Label, ColTextMute, left + 6f * k, y, f.MetaLabelW, metaH, "거래일자");
        Text(g, f.Value, ColTextMain, left + f.MetaLabelW + 2f * k, y, half - f.MetaLabelW - 8f * k, metaH, FmtDate(d.IssueDate));
        VLine(g, left + half, y, y + metaH, f.BodyLine, 0.5f);
        Text(g, f.Label, ColTextMute, left + half + 6f * k, y, f.MetaLabelW, metaH, "합계금액");
        string totalText = "₩ " + Money(d.GrandTotal);
        float totalX = MetaTotalX(g, f, k, left, width, half, o, totalText);
        Text(g, f.Value, ColTextMain, totalX, y, right - 6f * k - totalX, metaH, totalText);
        LastMetaTotalXForTest = (totalX - left) / width;
        y += metaH + gap;

        // The bottom reservation matches ItemAreaHeight; only the classic table uses fillToY to
        // add blank rows down to it.
        float bottomH = isLast ? BottomHeight(f, o, k, gap) : f.ContFooterH;
        float fillToY = rect.Bottom - bottomH;
        // The legible table plans rows with this page's real item count so a crowded last page can
        // compress, and gets a tax callback only when the tax column is shown; the classic table
        // always receives VatOf.
        y = f.Legible
            ? DrawItemsTableLegible(g, f, k, left, right, y, d.Items, pageItems, startNo,
                PlanRows(f, rect, o, k, isLast, pageItems.Count, pageInfo.Total), !o.CustomerSimple,
                LineTaxColumn(d, o) ? new Func<TransactionLine, LineVat?>(d.VatOf) : null)
            : DrawItemsTable(g, f, k, left, right, y, o, pageItems, startNo, fillToY, AnyCorner(d.Items),
                new Func<TransactionLine, LineVat?>(d.VatOf), ClassicRowH(f, rect, o, k));
        y += gap;

        if (!isLast)
        {
            // Non-last pages end with a continuation note pinned to the rect bottom and skip the
            // totals block.
            Text(g, f.Footer, ColTextMute, left, rect.Bottom - f.HFooter - 4f * k, width, f.HFooter + 4f * k,
                $"— 다음 장 계속 ({pageInfo.Page}/{pageInfo.Total}) —", StringAlignment.Center);
            return;
        }

        // Optional line summarising quantities combined for the day, reserved as DayCombinedH in
        // BottomHeight.
        if (!string.IsNullOrEmpty(d.DayCombinedQtyLine))
        {
            Text(g, f.Value, ColTextMain, left, y, width, f.DayCombinedH, d.DayCombinedQtyLine);
            y += f.DayCombinedH;
        }

        // The variant choice must match the one in BottomHeight.
        if (o.CompactAccount && o.CustomerSimple)
            y = DrawBottomA5Portrait(g, f, k, left, right, y, width, d);
        else if (o.CompactAccount)
            y = DrawBottomCompact(g, f, k, left, right, y, width, d, gap, o.FooterQr);
        else
            y = DrawBottomA4(g, f, k, left, right, y, width, d, gap);

        var sup = d.Supplier;
        var contact = new List<string>();
        // Contact details are left-aligned on the last meta line.
        if (!string.IsNullOrEmpty(sup.Representative)) contact.Add("담당: " + sup.Representative);
        if (!string.IsNullOrEmpty(sup.Phone)) contact.Add("TEL: " + sup.Phone);
        if (contact.Count > 0)
            Text(g, f.Meta, ColTextMute, left, y, width, f.HMeta, string.Join("    ", contact));
        // The right footer shows the QR validity or program line except in the compact full
        // layout, where the QR footer already carries that text or only the program line is shown.
        if (!o.CompactAccount || o.CustomerSimple)
            Text(g, f.Meta, ColTextMute, left, y, width - 4f * k, f.HMeta, FooterRight(d), StringAlignment.Far);
        else if (!o.FooterQr)
            Text(g, f.Meta, ColTextMute, left, y, width - 4f * k, f.HMeta, "바로장부 프로그램  https://www.ledger-app.example", StringAlignment.Far);
        // Exposes where the page content ends so the layout can be checked against rect.Bottom.
        LastRenderBottomForTest = y + f.HMeta;
    }

    /// <summary>
    /// x where the representative's name ends when centred in the cell, with its width capped to
    /// the cell; blank names give null. A cell at 100 wide 80 with a name 40 wide gives 100 + 40 +
    /// 20 = 160.
    /// </summary>
    private static float? NameEnd(Graphics g, Font font, string? name, RectangleF cell)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        return cell.Left + cell.Width / 2f + Math.Min(cell.Width, g.MeasureString(name.Trim(), font).Width) / 2f;
    }

    /// <summary>
    /// Full two-sided grid: each side is split 20/36/20/24 percent into label, value, label and
    /// value columns, and rows are drawn one by one while cy moves down.
    /// </summary>
    private static float DrawHeaderGridFull(Graphics g, PortraitFonts f, float k, float left, float y, float width,
        StatementRenderData d, float supRatio, float stampScale = 1f)
    {
        var sup = d.Supplier;
        var cus = d.Customer;
        float rh = f.GridRowH;
        float supW = width * supRatio;
        float cusW = width - supW;
        float supLeft = left + cusW;
        float pad = 2f * k;
        float[] cw = [cusW * 0.2f, cusW * 0.36f, cusW * 0.2f, cusW * 0.24f, supW * 0.2f, supW * 0.36f, supW * 0.2f, supW * 0.24f];
        // Value spans across the three right-hand columns of a side, used by single-value rows
        // such as registration number and address.
        float cusSpan = cw[1] + cw[2] + cw[3];
        float supSpan = cw[5] + cw[6] + cw[7];
        // Half of the two value columns, so label 20 + value 30 + label 20 + value 30 still adds
        // up to the full side width.
        float cusHalf = (cw[1] + cw[3]) / 2f;
        float supHalf = (cw[5] + cw[7]) / 2f;
        float cy = y;

        // Draws one row at the current cy, which it captures; the caller must advance cy by rh
        // after each call.
        void Row((string? Value, bool Label, float W, bool Company)[] segs)
        {
            float x = left;
            foreach (var (value, isLabel, w, isCompany) in segs)
            {
                VLine(g, x, cy, cy + rh, ColLine, 0.5f);
                // Only label cells get the grey background; label entries are always literal
                // strings.
                if (isLabel && value!.Length > 0) Fill(g, x, cy, w, rh, LblBg);
                // Company names use the company font; other values use the value font.
                var font = isLabel ? f.Label : isCompany ? f.Company : f.Value;
                Text(g, font, isLabel ? ColTextMute : ColTextMain, x + pad, cy, w - pad * 2f, rh, value ?? "", StringAlignment.Center);
                x += w;
            }
            VLine(g, x, cy, cy + rh, ColLine, 0.5f);
            HLine(g, left, left + width, cy + rh, ColLine, 0.5f);
        }

        float hdrH = f.GridHdrH;
        HLine(g, left, left + width, cy, ColLine, 1.2f);
        Fill(g, left, cy, cusW, hdrH, HdrBg);
        Fill(g, supLeft, cy, supW, hdrH, HdrBg);
        Text(g, f.Label, ColTextMain, left, cy, cusW, hdrH, "공 급 받 는 자", StringAlignment.Center);
        Text(g, f.Label, ColTextMain, supLeft, cy, supW, hdrH, "공   급   자", StringAlignment.Center);
        VLine(g, supLeft, cy, cy + hdrH, ColLine, 0.8f);
        HLine(g, left, left + width, cy + hdrH, ColLine, 0.6f);
        cy += hdrH;

        Row([("등록번호", true, cw[0], false), (FmtReg(cus.RegNo), false, cusSpan, false),
             ("등록번호", true, cw[4], false), (FmtReg(sup.RegNo), false, supSpan, false)]);
        cy += rh;
        Row([("상   호", true, cw[0], false), (cus.Name, false, cw[1], true), ("대표자", true, cw[2], false), (cus.Representative, false, cw[3], false),
             ("상   호", true, cw[4], false), (sup.Name, false, cw[5], true), ("대표자", true, cw[6], false), (sup.Representative, false, cw[7], false)]);
        cy += rh;

        // The address row is taller and wraps, left-aligned with a 6k inset on both sides, which
        // FitAddress assumes when sizing the address font.
        float addrH = f.GridAddrH;
        float ax = left;
        foreach (var (value, isLabel, w) in new (string?, bool, float)[]
                 { ("주  소", true, cw[0]), (cus.Address, false, cusSpan), ("주  소", true, cw[4]), (sup.Address, false, supSpan) })
        {
            VLine(g, ax, cy, cy + addrH, ColLine, 0.5f);
            if (isLabel)
            {
                Fill(g, ax, cy, w, addrH, LblBg);
                Text(g, f.Label, ColTextMute, ax + pad, cy, w - pad * 2f, addrH, value ?? "", StringAlignment.Center);
            }
            else
            {
                Text(g, f.AddrFont, ColTextMain, ax + 6f * k, cy, w - 12f * k, addrH, value ?? "", StringAlignment.Near, wrap: true);
            }
            ax += w;
        }
        VLine(g, left + width, cy, cy + addrH, ColLine, 0.5f);
        HLine(g, left, left + width, cy + addrH, ColLine, 0.5f);
        cy += addrH;

        Row([("업   태", true, cw[0], false), (cus.BizType, false, cusHalf, false), ("종   목", true, cw[2], false), (cus.BizCategory, false, cusHalf, false),
             ("업   태", true, cw[4], false), (sup.BizType, false, supHalf, false), ("종   목", true, cw[6], false), (sup.BizCategory, false, supHalf, false)]);
        cy += rh;
        Row([("전   화", true, cw[0], false), (cus.Phone, false, cusHalf, false), ("FAX", true, cw[2], false), (cus.Fax, false, cusHalf, false),
             ("전   화", true, cw[4], false), (sup.Phone, false, supHalf, false), ("FAX", true, cw[6], false), (sup.Fax, false, supHalf, false)]);
        cy += rh;

        // The stamp anchor is the supplier representative value cell in the name row, one row
        // below the header.
        var stampCell = new RectangleF(supLeft + cw[4] + cw[5] + cw[6], y + hdrH + rh, cw[7], rh);
        // Receives the anchor cell, the whole supplier body as a wider bound, and the x where the
        // representative name ends.
        StampRender.Draw(g, d.Stamp, stampCell, k * MmToPt,
            new RectangleF(supLeft + 1f, y + hdrH, supW - 1f, cy - y - hdrH),
            NameEnd(g, f.Value, sup.Representative, stampCell), stampScale);
        return cy;
    }

    /// <summary>
    /// Simple grid: the supplier side keeps its rows, while the customer side becomes one block
    /// spanning the whole body with a greeting and a receiver box.
    /// </summary>
    private static float DrawHeaderGridSimple(Graphics g, PortraitFonts f, float k, float left, float y, float width,
        StatementRenderData d, float supRatio, float stampScale = 1f)
    {
        var sup = d.Supplier;
        var cus = d.Customer;
        float rh = f.GridRowH;
        float pad = 2f * k;
        float supW = width * supRatio;
        float cusW = width - supW;
        float supLeft = left + cusW;
        float cy = y;

        // Fills and labels a cell at the current cy, then closes it with its right border.
        void LabelCell(float x, float w, float rowH, string label)
        {
            Fill(g, x, cy, w, rowH, LblBg);
            Text(g, f.Label, ColTextMute, x + 1.5f * k, cy, w - 3f * k, rowH, label, StringAlignment.Center);
            VLine(g, x + w, cy, cy + rowH, ColLine, 0.5f);
        }

        float hdrH = f.GridHdrH;
        HLine(g, left, left + width, cy, ColLine, 1.2f);
        Fill(g, left, cy, cusW, hdrH, HdrBg);
        Fill(g, supLeft, cy, supW, hdrH, HdrBg);
        Text(g, f.Label, ColTextMain, left, cy, cusW, hdrH, "공 급 받 는 자", StringAlignment.Center);
        Text(g, f.Label, ColTextMain, supLeft, cy, supW, hdrH, "공  급  자", StringAlignment.Center);
        VLine(g, supLeft, cy, cy + hdrH, ColLine, 0.8f);
        HLine(g, left, left + width, cy + hdrH, ColLine, 0.6f);
        cy += hdrH;

        float addrH = f.GridAddrH;
        // Body height equals the supplier rows it sits beside: registration, name, address and
        // business rows.
        float bodyH = rh + rh + addrH + rh;
        VLine(g, left, cy, cy + bodyH, ColLine, 0.5f);
        VLine(g, supLeft, cy, cy + bodyH, ColLine, 0.8f);

        // 공급받는자: 상호 + 귀하, 안내 문구, 인수자 칸
        float greetH = bodyH * 0.76f;
        float nameH = greetH * 0.62f;
        // Without a customer name a placeholder addressee is shown.
        string greet = string.IsNullOrEmpty(cus.Name) ? "(공급받는자) 귀하" : cus.Name + "  귀하";
        Text(g, f.Company, ColTextMain, left, cy, cusW - 8f * k, nameH, greet, StringAlignment.Far);
        Text(g, f.Value, ColTextMute, left, cy + nameH, cusW, greetH - nameH, "- 아래와 같이 계산합니다 -", StringAlignment.Center);
        float signY = cy + greetH;
        HLine(g, left, left + cusW, signY, ColLine, 0.5f);
        float signH = bodyH - greetH;
        float signLblW = cusW * 0.3f;
        Fill(g, left, signY, signLblW, signH, LblBg);
        Text(g, f.Label, ColTextMute, left, signY, signLblW, signH, "인수자", StringAlignment.Center);
        VLine(g, left + signLblW, signY, signY + signH, ColLine, 0.5f);
        Text(g, f.Label, f.Faint, left + cusW - 28f * k, signY, 24f * k, signH, "(인)", StringAlignment.Center);
        HLine(g, left, left + cusW, cy + bodyH, ColLine, 0.5f);

        // 공급자
        float lblW = supW * f.SupLabelRatio;
        LabelCell(supLeft, lblW, rh, "등록번호");
        Text(g, f.Value, ColTextMain, supLeft + lblW + pad, cy, supW - lblW - pad * 2f, rh, FmtReg(sup.RegNo), StringAlignment.Center);
        HLine(g, supLeft, supLeft + supW, cy + rh, ColLine, 0.5f);
        cy += rh;

        // Name row: label, 40 percent name, 14 percent representative label, remainder for the
        // representative; at ratio 0.16 the remainder is 30 percent.
        float repLblW = supW * 0.14f;
        float nameW = supW * 0.4f;
        float repW = supW - lblW - nameW - repLblW;
        LabelCell(supLeft, lblW, rh, "상   호");
        Text(g, f.Company, ColTextMain, supLeft + lblW + pad, cy, nameW - pad * 2f, rh, sup.Name ?? "", StringAlignment.Center);
        VLine(g, supLeft + lblW + nameW, cy, cy + rh, ColLine, 0.5f);
        LabelCell(supLeft + lblW + nameW, repLblW, rh, "대표자");
        Text(g, f.Value, ColTextMain, supLeft + lblW + nameW + repLblW + pad, cy, repW - pad * 2f, rh, sup.Representative ?? "", StringAlignment.Center);
        HLine(g, supLeft, supLeft + supW, cy + rh, ColLine, 0.5f);
        cy += rh;

        LabelCell(supLeft, lblW, addrH, "주   소");
        // The supplier address wraps and is right-aligned in its cell.
        Text(g, f.AddrFont, ColTextMain, supLeft + lblW + pad, cy + 1f * k, supW - lblW - pad * 2f, addrH - 2f * k, sup.Address ?? "", StringAlignment.Far, wrap: true);
        HLine(g, supLeft, supLeft + supW, cy + addrH, ColLine, 0.5f);
        cy += addrH;

        // Business row: label, 34 percent type, 14 percent category label, remainder for the
        // category (36 percent at ratio 0.16).
        float typeW = supW * 0.34f;
        float catLblW = supW * 0.14f;
        float catW = supW - lblW - typeW - catLblW;
        LabelCell(supLeft, lblW, rh, "업   태");
        Text(g, f.Value, ColTextMain, supLeft + lblW + pad, cy, typeW - pad * 2f, rh, sup.BizType ?? "", StringAlignment.Center);
        VLine(g, supLeft + lblW + typeW, cy, cy + rh, ColLine, 0.5f);
        LabelCell(supLeft + lblW + typeW, catLblW, rh, "종 목");
        Text(g, f.Value, ColTextMain, supLeft + lblW + typeW + catLblW + pad, cy, catW - pad * 2f, rh, sup.BizCategory ?? "");
        HLine(g, supLeft, supLeft + supW, cy + rh, ColLine, 0.5f);
        cy += rh;

        // Outer verticals are drawn last across the whole grid height, including the header.
        VLine(g, left, y, cy, ColLine, 0.8f);
        VLine(g, left + width, y, cy, ColLine, 0.8f);

        // The stamp sits on the representative value cell, with the supplier body as its wider
        // bound.
        var stampCell = new RectangleF(supLeft + lblW + nameW + repLblW, y + hdrH + rh, repW, rh);
        StampRender.Draw(g, d.Stamp, stampCell, k * MmToPt,
            new RectangleF(supLeft + 1f, y + hdrH, supW - 1f, cy - y - hdrH),
            NameEnd(g, f.Value, sup.Representative, stampCell), stampScale);
        return cy;
    }

    /// <summary>
    /// Classic item table: fixed columns scale with o.Scale and k, the name column takes the rest
    /// with a 60k minimum, and blank rows fill the table down to fillToY.
    /// </summary>
    private static float DrawItemsTable(Graphics g, PortraitFonts f, float k, float left, float right, float y,
        PortraitOptions o, List<TransactionLine> items, int startNo, float fillToY, bool hasCorner = false,
        Func<TransactionLine, LineVat?>? vat = null, float rowH = 0f)
    {
        float width = right - left;
        float s = o.Scale;
        bool showCode = !o.CustomerSimple;
        var cols = new (string Title, float W, StringAlignment A)[]
        {
            ("NO", 24f * s * k, StringAlignment.Center),
            ("품목명", 0f, StringAlignment.Near),
            ("원산지", 54f * s * k, StringAlignment.Center),
            ("규격", 40f * s * k, StringAlignment.Center),
            ("단위", 32f * s * k, StringAlignment.Center),
            ("수량", 32f * s * k, StringAlignment.Far),
            ("단가", 45f * s * k, StringAlignment.Far),
            ("공급가액", 60f * s * k, StringAlignment.Far),
            ("세액", CodePadPt * s * k, StringAlignment.Far),
            ("비고", (hasCorner ? 70 : 31) * s * k, StringAlignment.Center),
        };
        float fixedW = cols.Where(c => c.W > 0).Sum(c => c.W);
        float nameW = Math.Max(60f * k, width - fixedW);
        for (int i = 0; i < cols.Length; i++)
            if (cols[i].W == 0) cols[i].W = nameW;

        // 머리줄
        float thH = f.HTh + 4f * k;
        Fill(g, left, y, width, thH, ThBg);
        HLine(g, left, right, y, ColLine, 1f);
        HLine(g, left, right, y + thH, ColLine, 0.6f);
        float x = left;
        foreach (var (title, w, _) in cols)
        {
            VLine(g, x, y, y + thH, ColLine, 0.5f);
            Text(g, f.Th, ColTextMain, x, y, w, thH, title, StringAlignment.Center);
            x += w;
        }
        VLine(g, right, y, y + thH, ColLine, 0.5f);
        y += thH;

        // A stretched row height from ClassicRowH is used when given; otherwise the item font line
        // height.
        float rh = rowH > 0 ? rowH : f.HTd;
        // With RowsLess the epsilon-aware FitRows is used, matching MeasureCapacity; a row height
        // of zero or less fits nothing.
        int fitRows = rh <= 0 ? 0 : o.RowsLess > 0 ? FitRows(fillToY - y, rh) : Math.Max(0, (int)((fillToY - y) / rh));
        // Rows never drop below the item count or o.MinRows, so short pages are padded with blank
        // rows.
        int totalRows = Math.Max(items.Count, Math.Max(fitRows, o.MinRows));
        // Space at the start of the name column for the product code in the full layout.
        float codePad = showCode ? 50f * s * k : 0f;
        var cornerMemoCells = new List<(string Text, float Pt, bool Squeezed, bool CornerKept)>();
        var drawnItems = new List<(int No, string Name)>();
        var lineMoney = new List<(string Amount, string Tax)>();
        for (int ri = 0; ri < totalRows; ri++)
        {
            string[] texts;
            string code = "";
            TransactionLine? cornerLine = null;
            if (ri < items.Count)
            {
                var it = items[ri];
                // Quantity keeps up to two decimals, so 1234.5 shows as "1,234.5" and 3 as "3".
                texts = [(startNo + ri).ToString(), it.ProductName, it.Origin, it.Spec, it.Unit,
                    it.Quantity.ToString("#,0.##"), Money(it.UnitPrice), Money(it.Amount), "", it.Memo];
                // When VAT has a nonzero tax the amount column shows the supply amount and the tax
                // column the tax; otherwise the line amount shows and the tax column stays empty.
                var v = vat?.Invoke(it);
                if (v is { Tax: not 0 })
                {
                    texts[7] = Money(v.Supply);
                    texts[8] = Money(v.Tax);
                }
                code = it.ProductCode;
                drawnItems.Add((startNo + ri, it.ProductName));
                lineMoney.Add((texts[7], texts[8]));
                if (CornerOf(it).Length > 0) cornerLine = it;
            }
            else
            {
                // Blank rows hold nulls, which draw nothing, so only the grid lines appear.
                texts = new string[cols.Length];
            }

            x = left;
            for (int ci = 0; ci < cols.Length; ci++)
            {
                VLine(g, x, y, y + rh, ColLineLight, 0.4f);
                float w = cols[ci].W;
                var align = cols[ci].A;
                // Name column: the code in muted text within the strip, then the name after it.
                if (ci == 1 && showCode)
                {
                    if (code.Length > 0)
                        Text(g, f.Td, ColTextMute, x + 4f * k, y, codePad - 4f * k, rh, code);
                    Text(g, f.Td, ColTextMain, x + codePad, y, w - codePad, rh, texts[ci] ?? "", align);
                }
                else if (ci == 9 && cornerLine is not null)
                {
                    // Corner memos shrink to 6.5pt, and to 5.5pt with the compact separator; the
                    // fitted font is released once drawn.
                    var (t, fit, doesNotFit, cornerKept) = FitCornerMemo(g, f.Td, cornerLine, w - 4f * k, 6.5f, 5.5f);
                    using (fit)
                    {
                        Text(g, fit, ColTextMain, x + 2f * k, y, w - 4f * k, rh, t, align);
                        cornerMemoCells.Add((t, fit.SizeInPoints, doesNotFit, cornerKept));
                    }
                }
                else
                {
                    Text(g, f.Td, ColTextMain, x + 2f * k, y, w - 4f * k, rh, texts[ci] ?? "", align);
                }
                x += w;
            }
            VLine(g, right, y, y + rh, ColLineLight, 0.4f);
            // Item rows are separated by light dotted lines, and a heavier line closes the table
            // below.
            HLine(g, left, right, y + rh, ColLineLight, 0.3f, dashed: true);
            y += rh;
        }
        HLine(g, left, right, y, ColLine, 0.8f);
        LastDrawnRowsForTest = totalRows;
        LastCornerMemoCellsForTest = cornerMemoCells;
        LastDrawnItemsForTest = drawnItems;
        LastLineMoneyForTest = lineMoney;
        return y;
    }

    /// <summary>
    /// Legible item table: columns from LegibleColumns, row height and item size from a RowPlan,
    /// and individual cells shrink to keep one line.
    /// </summary>
    private static float DrawItemsTableLegible(Graphics g, PortraitFonts f, float k,
        float left, float right, float y,
        IReadOnlyList<TransactionLine> allItems, List<TransactionLine> items, int startNo,
        RowPlan plan, bool showCode, Func<TransactionLine, LineVat?>? vat = null)
    {
        // Code strip width; zero in the simple layout, which hides the code.
        float codePad = showCode ? CodePadPt * k : 0;
        float width = right - left;
        // Columns come from all items, not only this page, so every page has the same columns and
        // widths.
        var cols = LegibleColumns(k, width, allItems, f.TdMaxPt, hasTax: vat != null);

        // 머리줄
        float y0 = f.ThH;
        Fill(g, left, y, width, y0, ThBg);
        HLine(g, left, right, y, ColLine, 1f);
        HLine(g, left, right, y + y0, ColLine, 0.6f);
        float cx = left;
        foreach (var c in cols)
        {
            VLine(g, cx, y, y + y0, ColLine, 0.5f);
            Text(g, f.Th, ColTextMain, cx, y, c.W, y0, c.Title, StringAlignment.Center);
            cx += c.W;
        }
        VLine(g, right, y, y + y0, ColLine, 0.5f);
        y += y0;

        float rowH = plan.RowH;
        // The plan's row count pads short pages with blank rows.
        int totalRows = Math.Max(items.Count, plan.Rows);
        using var td = new Font(FontName, plan.TdPt);
        // 원산지·규격은 전용 열에 본문보다 조금 작은 글자로 표시(게시물 2023464577042).
        using var osPt = new Font(FontName, OriginSpecPt(plan.TdPt));
        // Overflow counters: NO and unit cells, money and quantity cells, and origin or
        // specification cells.
        int shrunk = 0, numShrunk = 0, osShrunk = 0;
        var shrunkNames = new List<string>();
        var osCells = new List<(string Text, float Pt)>();
        var cornerMemoCells = new List<(string Text, float Pt, bool Squeezed, bool CornerKept)>();
        var drawnItems = new List<(int No, string Name)>();
        var lineMoney = new List<(string Amount, string Tax)>();
        for (int ri = 0; ri < totalRows; ri++)
        {
            string[]? texts = null;
            string code = "";
            TransactionLine? cornerLine = null;
            if (ri < items.Count)
            {
                var it = items[ri];
                code = it.ProductCode;
                texts = [(startNo + ri).ToString(), it.ProductName, it.Origin, it.Spec, it.Unit,
                    it.Quantity.ToString("#,0.##"), Money(it.UnitPrice), Money(it.Amount), "", it.Memo];
                var v = vat?.Invoke(it);
                if (v is { Tax: not 0 })
                {
                    texts[7] = Money(v.Supply);
                    texts[8] = Money(v.Tax);
                }
                drawnItems.Add((startNo + ri, it.ProductName));
                lineMoney.Add((texts[7], texts[8]));
                if (CornerOf(it).Length > 0)
                {
                    cornerLine = it;
                    // A line with a corner shows the combined corner memo instead of its raw memo.
                    texts[9] = MemoWithCorner(it);
                }
            }
            float x2 = left;
            foreach (var c in cols)
            {
                VLine(g, x2, y, y + rowH, f.BodyLine, f.BodyVLineW);
                // Blank rows have no texts, so every cell is empty and skipped.
                var txt = texts?[c.Field] ?? "";
                if (txt.Length > 0)
                {
                    float tw = c.W - 4f * k;
                    const float MinPt = 5f;
                    // Origin and specification start from the smaller OriginSpecPt font and may
                    // shrink to 5pt; text still too wide is counted and trimmed.
                    if (c.Field is 2 or 3) // 원산지·규격
                    {
                        using var fit = FitCellFont(g, osPt, txt, tw, MinPt);
                        if (g.MeasureString(txt, fit).Width > tw + 0.5f) osShrunk++;
                        osCells.Add((txt, fit.SizeInPoints));
                        Text(g, fit, ColTextMain, x2 + 2f * k, y, tw, rowH, txt, c.A);
                    }
                    else if (c.Field == 9 && cornerLine is not null)
                    {
                        // 코너가 정해진 비고는 줄바꿈하지 않고 글자 크기를 줄여 1줄에 맞춘다(게시물 2023441182258).
                        var (t, pt, doesNotFit, cornerKept) = FitCornerMemo(g, td, cornerLine, tw, MemoMinPt, CornerMemoMinPt);
                        // The tuple's font is taken into a using so it is disposed after drawing.
                        using var fit = pt;
                        Text(g, fit, ColTextMain, x2 + 2f * k, y, tw, rowH, t, c.A);
                        cornerMemoCells.Add((t, fit.SizeInPoints, doesNotFit, cornerKept));
                    }
                    else if (c.Field is 0 or (>= 4 and <= 8)) // NO·단위·수량·단가·금액·세액
                    {
                        using var fit = FitCellFont(g, td, txt, tw, MinPt);
                        if (g.MeasureString(txt, fit).Width > tw + 0.5f) { if (c.Field is 0 or 4) shrunk++; else numShrunk++; }
                        // Any cell drawn below the item size is recorded, even if it fits after
                        // shrinking.
                        if (fit.SizeInPoints < td.SizeInPoints - 0.01f) shrunkNames.Add(txt);
                        Text(g, fit, ColTextMain, x2 + 2f * k, y, tw, rowH, txt, c.A);
                    }
                    else if (c is { Field: 1 } && codePad > 0)
                    {
                        Text(g, td, ColTextMute, x2 + 2f * k, y, codePad - 2f * k, rowH, code, StringAlignment.Near);
                        Text(g, td, ColTextMain, x2 + codePad, y, c.W - codePad - 2f * k, rowH, txt, c.A);
                    }
                    else if (c.Field is 1 or 9)
                    {
                        // 품목명·비고는 글자를 줄여 1줄에 맞춘다
                        using var fit = FitCellFont(g, td, txt, tw, c.Field == 1 ? NameMinPt : MemoMinPt);
                        Text(g, fit, ColTextMain, x2 + 2f * k, y, tw, rowH, txt, c.A);
                    }
                    else
                    {
                        Text(g, td, ColTextMain, x2 + 2f * k, y, tw, rowH, txt, c.A);
                    }
                }
                x2 += c.W;
            }
            VLine(g, right, y, y + rowH, f.BodyLine, f.BodyVLineW);
            HLine(g, left, right, y + rowH, f.BodyLine, f.BodyHLineW, f.BodyHLineDashed);
            y += rowH;
        }
        HLine(g, left, right, y, ColLine, 0.8f);
        LastDrawnRowsForTest = totalRows;
        LastItemPtForTest = plan.TdPt;
        LastRowHeightForTest = rowH;
        LastColumnsForTest = cols.Select(c => c.Title).ToList();
        LastNumberOverflowForTest = numShrunk;
        LastNoUnitOverflowForTest = shrunk;
        LastShrunkCellsForTest = shrunkNames;
        LastOriginSpecOverflowForTest = osShrunk;
        LastOriginSpecPtForTest = osPt.SizeInPoints;
        LastOriginSpecCellsForTest = osCells;
        LastCornerMemoCellsForTest = cornerMemoCells;
        LastDrawnItemsForTest = drawnItems;
        LastLineMoneyForTest = lineMoney;
        return y;
    }

    /// <summary>
    /// 가독성 레이아웃의 품목표 열 — 품목명 열의 폭은 0으로 두고, 실제 폭은 <see cref="LegibleColumns"/>가 남은 폭으로 채운다.
    /// </summary>
    internal readonly record struct ItemColumn(int Field, string Title, float W, StringAlignment A);

    /// <summary>
    /// Row height, rows per page and item font size chosen together by PlanRows.
    /// </summary>
    private readonly record struct RowPlan(float RowH, int Rows, float TdPt);

    /// <summary>
    /// Measured sizes and capacities returned to callers that size or compare layouts.
    /// </summary>
    internal sealed record PortraitMetrics(float ItemPt, float HeaderPt, float ValuePt, float LabelPt, float RowPx,
        int CapacityLast, int CapacityMid, float NameTextPx, float ItemFontPx, int CapacitySingle = 0,
        float CompanyPt = 0f, float TitlePt = 0f);

    internal static List<ItemColumn> LegibleColumns(float k, float width,
        IReadOnlyList<TransactionLine> allItems, float basePt = 8.5f, bool hasTax = false)
    {
        // 원산지·규격은 상품에 실제 값이 있을 때만 열로 넣는다.
        bool useOrigin = allItems.Any(x => !string.IsNullOrWhiteSpace(x.Origin));
        bool useSpec = allItems.Any(x => !string.IsNullOrWhiteSpace(x.Spec));
        // 표폭이 넓으면 비고 열을 넓힌다.
        bool wideEnough = width >= 450f * k;
        // 기준 글자 크기(basePt)에 맞춰 열 폭을 키운다, 기본값(8.5)에서는 이전과 똑같다
        float w = Math.Max(1f, basePt / 8.5f);
        // NO widens once there are 100 or more items, whose numbers need three digits.
        float wNo = (allItems.Count >= 100 ? 22 : 17) * w;
        var cols = new List<ItemColumn>
        {
            new(0, "NO", wNo * k, StringAlignment.Center),
            new(1, "품목명", 0, StringAlignment.Near),
        };
        if (useOrigin) cols.Add(new ItemColumn(2, "원산지", (wideEnough ? 36 : 38) * k, StringAlignment.Center));
        if (useSpec) cols.Add(new ItemColumn(3, "규격", 34 * k, StringAlignment.Center));
        cols.Add(new ItemColumn(4, "단위", 31 * w * k, StringAlignment.Center));
        cols.Add(new ItemColumn(5, "수량", 34 * k, StringAlignment.Far));
        cols.Add(new ItemColumn(6, "단가", 44 * k, StringAlignment.Far));
        // 세액이 있으면 「금액」 대신 「공급가액」과 「세액」으로 나뉜다(게시물 2023464577042)
        cols.Add(new ItemColumn(7, hasTax ? "공급가액" : "금액", 50 * k, StringAlignment.Far));
        if (hasTax) cols.Add(new ItemColumn(8, "세액", 38 * k, StringAlignment.Far));
        // On narrower tables any corner adds 6 units to the memo column.
        int cornerExtra = !wideEnough && AnyCorner(allItems) ? 6 : 0;
        // Wide tables use 96 units; otherwise 38 times the scale capped at 1.1, so basePt 10 with
        // a corner gives 38 × 1.1 + 6 = 47.8 units.
        cols.Add(new ItemColumn(9, "비고", (wideEnough ? 96 : 38 * Math.Min(w, 1.1f) + cornerExtra) * k, StringAlignment.Near));

        // 품목명은 남은 폭을 쓰되 최소 폭을 보장한다
        float fixedW = cols.Sum(c => c.W);
        // With k 1, width 400, basePt 8.5, fewer than 100 items, no origin, spec, tax or corner,
        // the fixed columns add up to 214 and the name column gets 186.
        float namew = Math.Max(60 * k, width - fixedW);
        for (int i = 0; i < cols.Count; i++)
            if (cols[i].Field == 1) cols[i] = cols[i] with { W = namew };
        return cols;
    }

    /// <summary>원산지·규격 칸의 글자 크기 — 본문보다 조금 작다. 본문이 작으면 함께 줄어들되 6.5pt 아래로는 내려가지 않는다.</summary>
    internal static float OriginSpecPt(float itemPt) => Math.Max(6.5f, itemPt - (itemPt >= 9.5f ? 1.5f : 1f));

    /// <summary>
    /// 칸 폭에 맞는 글자 크기 — 기준 글자에서 0.5pt씩 줄이며, 하한(<paramref name="minPt"/>)에서 멈춘다(게시물 2023441754480).
    /// </summary>
    private static Font FitCellFont(Graphics g, Font basis, string text, float width, float minPt = 5f)
    {
        // Always builds regular fonts of FontName; the basis contributes only its size, not its
        // style or family.
        float pt = basis.SizeInPoints;
        // Steps down in half points until the text fits or pt reaches minPt. The last size is
        // returned without being measured, so it may still overflow and can end up to half a point
        // below minPt when the basis is not on a half-point step; callers re-measure to detect
        // overflow and must dispose the result.
        while (pt > minPt)
        {
            using var probe = new Font(FontName, pt);
            if (g.MeasureString(text, probe).Width <= width) break;
            pt -= 0.5f;
        }
        return new Font(FontName, pt);
    }

    // -------- a4 세로 하단: QR·안내문구 + 공급가액/부가세/합계, 잔액, 인수자, 계좌 --------
    private static float DrawBottomA4(Graphics g, PortraitFonts f, float k, float left, float right, float y, float width,
        StatementRenderData d, float gap)
    {
        // Box of four equal rows: amounts, balance, signature and account.
        float rowH = RowHA4(f, k);
        float boxH = rowH * 4f;
        // The left 36 percent holds the QR and notes; the rest holds the rows.
        float leftW = width * 0.36f;
        Box(g, left, y, width, boxH, 0.5f);
        VLine(g, left + leftW, y, y + boxH, ColLine, 0.5f);
        float margin = 8f * k;
        // The QR side is the smaller of the box height minus margins and 45 percent of the left
        // part.
        float qr = Math.Min(boxH - margin * 2f, leftW * 0.45f);
        DrawQrOrPlaceholder(g, f, d, new RectangleF(left + margin, y + margin, qr, qr));
        float notesX = left + margin + qr + margin;
        float notesW = left + leftW - notesX - 4f * k;
        DrawNotes(g, f, d, notesX, y + margin, notesW, boxH - margin * 2f);
        // Without a balance row the remaining three rows share the whole box height.
        if (!d.ShowBalance) rowH = boxH / 3f;

        float rightX = left + leftW;
        float rightW = width - leftW;
        float seg3 = rightW / 3f;
        float lblW = LabelWidth(g, f);
        float ry = y;

        // Draws three equal cells at the current ry and advances it; each label gets at least the
        // width of the longest standard label, and zero values stay blank unless ShowZero is set.
        void AmountRow((string Label, decimal Value, bool ShowZero, Color? Bg)[] cells)
        {
            for (int i = 0; i < cells.Length; i++)
            {
                float cellX = rightX + i * seg3;
                var (label, value, showZero, bg) = cells[i];
                if (bg is { } c) Fill(g, cellX, ry, seg3, rowH, c);
                if (i > 0) VLine(g, cellX, ry, ry + rowH, ColLine, 0.5f);
                float lw = Math.Max(lblW, g.MeasureString(label, f.Label).Width + 2f);
                Text(g, f.Label, ColTextMute, cellX + 4f * k, ry, lw, rowH, label);
                string shown = value != 0 || showZero ? Money(value) : "";
                Text(g, f.Value, ColTextMain, cellX + 4f * k + lw + 4f * k, ry, seg3 - lw - 16f * k, rowH,
                    NoteBalance(label, shown), StringAlignment.Far);
            }
            HLine(g, rightX, right, ry + rowH, ColLine, 0.5f);
            ry += rowH;
        }

        AmountRow([("공급가액", d.SupplyTotal, false, MetaBg), ("부가세액", d.TaxTotal, false, MetaBg), ("합  계", d.GrandTotal, true, HlBg)]);
        if (d.ShowBalance)
        {
            // The payment label is the refund label for refunds, a paid-and-discount label when a
            // discount exists, and the paid label with any payment note appended otherwise.
            string paidLabel = IsRefundOnly(d) ? "환   불"
                : d.Discount != 0 ? "입금·할인" + d.PaidNote
                : d.PaidNote.Length > 0 ? "입금" + d.PaidNote : "입   금";
            AmountRow([("전 잔 액", d.PrevBalance, true, null),
                (paidLabel, IsRefundOnly(d) ? -d.Paid : d.Paid + d.Discount, false, null),
                ("총 잔 액", d.FinalBalance, true, HlBg)]);
        }

        // Signature row split in half: receiver on the left with an optional signature image,
        // confirmation on the right.
        float half = rightW / 2f;
        VLine(g, rightX + half, ry, ry + rowH, ColLine, 0.5f);
        Text(g, f.Label, ColTextMute, rightX + 6f * k, ry, half * 0.4f, rowH, "인 수 자");
        var sign = d.ReceiverSign;
        if (sign is not null)
        {
            float lw = g.MeasureString("인 수 자", f.Label).Width;
            DrawReceiverSign(g, new RectangleF(rightX + lw + 12f * k, ry + 1f * k, half - lw - 16f * k, rowH - 2f * k),
                sign, f.Footer, true, d.GrandTotal);
        }
        Text(g, f.Label, ColTextMute, rightX + half + 6f * k, ry, half * 0.4f, rowH, "확   인");
        Text(g, f.Subtitle, ColTextFaint, right - 40f * k, ry, 34f * k, rowH, "(인)", StringAlignment.Center);
        HLine(g, rightX, right, ry + rowH, ColLine, 0.5f);
        ry += rowH;

        // Bank, account and holder, skipping empty parts; the line is omitted if all are empty.
        string account = string.Join("  ", new[] { d.BankName, d.AccountNumber, d.AccountHolder }.Where(v => !string.IsNullOrEmpty(v)));
        if (account.Length > 0)
            Text(g, f.Meta, ColTextMain, rightX + 6f * k, ry, rightW - 12f * k, rowH, account, StringAlignment.Center);
        // Returns the box bottom plus gap, the same height BottomHeight reserves.
        return y + boxH + gap;
    }

    // -------- a5 세로 하단: 공급가액/부가세/합계 줄 + QR·서명·계좌 + 잔액 표 --------
    private static float DrawBottomA5Portrait(Graphics g, PortraitFonts f, float k, float left, float right, float y,
        float width, StatementRenderData d)
    {
        // Totals row first, then a box with QR, notes or signature and account on the left, and
        // the balance table on the right.
        y = DrawSupplyVatTotalRow(g, f, k, left, right, y, width, d);
        float boxH = f.A5BoxH;
        float leftW = width * 0.6f;
        Box(g, left, y, width, boxH, 0.5f);
        VLine(g, left + leftW, y, y + boxH, ColLine, 0.5f);
        float margin = f.QrMargin;
        // In the legible layout the QR side is bound by the box; in the classic layout by four and
        // a half meta lines; both stay within 45 percent of the left part.
        float qr = f.Legible ? Math.Min(boxH - margin * 2f, leftW * 0.45f) : Math.Min(f.HMeta * 4.5f, leftW * 0.45f);
        DrawQrOrPlaceholder(g, f, d, new RectangleF(left + margin, y + margin, qr, qr));
        float notesX = left + qr + margin * 3f;
        float notesW = left + leftW - notesX - 4f * k;
        float notesH = boxH - margin * 2f - f.HMeta * 2f;
        var sign = d.ReceiverSign;
        // A receiver signature replaces the notes; either call returns the y where its content
        // ends.
        float ty = sign is not null
            ? DrawReceiverSign(g, new RectangleF(notesX, y + margin, notesW, notesH), sign, f.Footer, true, d.GrandTotal)
            : DrawNotes(g, f, d, notesX, y + margin, notesW, notesH);
        ty += 2f * k;

        var lines = new List<string>();
        string bank = string.Join(" ", new[] { d.BankName, d.AccountNumber }.Where(v => !string.IsNullOrEmpty(v)));
        if (bank.Length > 0) lines.Add(bank);
        if (!string.IsNullOrEmpty(d.AccountHolder)) lines.Add("(" + d.AccountHolder + ")");
        if (!string.IsNullOrEmpty(d.Supplier.Phone)) lines.Add("TEL: " + d.Supplier.Phone);
        foreach (var line in lines)
        {
            // Account lines stop before any line that would cross the box bottom less 2k.
            if (ty + f.HMeta > y + boxH - 2f * k) break;
            Text(g, f.Meta, ColTextMain, notesX, ty, notesW, f.HMeta, line, StringAlignment.Far);
            ty += f.HMeta;
        }

        float balX = left + leftW;
        float balW = width - leftW;
        // With balances the table has five rows, the last emphasised; otherwise one emphasised
        // grand total row.
        var rows = d.ShowBalance
            ? new (string Label, decimal Value, bool Strong, bool ShowZero, bool Blank)[]
            {
                ("전 잔 액", d.PrevBalance, false, true, false),
                ("합계금액", d.GrandTotal, false, false, false),
                IsRefundOnly(d)
                    ? ("환 불 액", -d.Paid, false, false, false)
                    : (d.PaidNote.Length > 0 ? "입금" + d.PaidNote : "입 금 액", d.Paid, false, false, false),
                ("할 인 액", d.Discount, false, false, false),
                ("현 잔 액", d.FinalBalance, true, true, false),
            }
            : new (string Label, decimal Value, bool Strong, bool ShowZero, bool Blank)[]
            {
                ("합계금액", d.GrandTotal, true, true, false),
            };
        // Rows share the box height equally, so the table always fills the box.
        float rowH = boxH / rows.Length;
        float lblW = balW * 0.42f;
        for (int i = 0; i < rows.Length; i++)
        {
            float ry = y + i * rowH;
            // Label cells alternate between a light fill and white.
            Fill(g, balX, ry, lblW, rowH, i % 2 == 0 ? Color.FromArgb(241, 245, 249) : Color.White);
            Text(g, f.Label, rows[i].Strong ? ColTextMain : ColTextMute, balX + 4f * k, ry, lblW - 8f * k, rowH, rows[i].Label, StringAlignment.Center);
            VLine(g, balX + lblW, ry, ry + rowH, ColLine, 0.5f);
            string shown = rows[i].Blank ? "" : rows[i].Value != 0 || rows[i].ShowZero ? Money(rows[i].Value) : "";
            Text(g, rows[i].Strong ? f.Total : f.Value, ColTextMain, balX + lblW + 4f * k, ry, balW - lblW - 12f * k, rowH,
                NoteBalance(rows[i].Label, shown), StringAlignment.Far);
            // No rule after the last row because the box outline closes it.
            if (i < rows.Length - 1)
                HLine(g, balX, balX + balW, ry + rowH, f.BodyLine, f.BodyVLineW);
        }
        // A5BoxTail adds a small space below the box.
        return y + boxH + f.A5BoxTail;
    }

    /// <summary>
    /// Shared by BottomHeight and DrawBottomCompact so the reserved QR height matches the drawn
    /// one.
    /// </summary>
    private static float CompactQrSide(PortraitFonts f) => f.HMeta * 4.5f;

    // -------- 간편 하단: 공급가액/부가세/합계 줄 + 잔액 3칸 + 인수자·확인 + 계좌·QR --------
    private static float DrawBottomCompact(Graphics g, PortraitFonts f, float k, float left, float right, float y,
        float width, StatementRenderData d, float gap, bool footerQr = false)
    {
        // Totals row, then one row of three balance cells plus the signature area, then the
        // account line and an optional QR footer.
        y = DrawSupplyVatTotalRow(g, f, k, left, right, y, width, d);
        float seg = width / 3f;
        float rowH = f.CompactBalRowH;
        // Each balance cell is 60 percent of a third of the width, leaving 40 percent for two
        // signature cells of 20 percent each; without balances they split the full width.
        float balW = d.ShowBalance ? seg * 0.6f : 0f;
        float signW = (width - balW * 3f) / 2f;
        // The discount form of the label appears only with balances; refunds carry no payment
        // note.
        string paidLabel = (IsRefundOnly(d) ? "환불" : d.ShowBalance && d.Discount != 0 ? "입금·할인" : "입금")
            + (IsRefundOnly(d) ? "" : d.PaidNote);
        // Same combined figure as in the A4 block: the refund as a positive amount, otherwise
        // payment plus discount.
        decimal paid = IsRefundOnly(d) ? -d.Paid : d.Paid + d.Discount;
        var cells = new (string Label, string Value, bool Highlight)[]
        {
            ("전잔액", d.ShowBalance ? Money(d.PrevBalance) : "", false),
            (paidLabel, d.ShowBalance && paid != 0 ? Money(paid) : "", false),
            ("총잔액", d.ShowBalance ? Money(d.FinalBalance) : "", true),
        };
        float x = left;
        // Balance cells are skipped entirely when balances are hidden.
        foreach (var (label, value, highlight) in d.ShowBalance ? cells : Array.Empty<(string, string, bool)>())
        {
            if (highlight) Fill(g, x, y, balW, rowH, HlBg);
            VLine(g, x, y, y + rowH, ColLine, 0.5f);
            float lw = Math.Max(balW * 0.45f, g.MeasureString(label, f.Label).Width + 2f);
            Text(g, f.Label, ColTextMute, x + 4f * k, y, lw, rowH, label);
            Text(g, f.Value, ColTextMain, x + 4f * k + lw, y, balW - lw - 8f * k, rowH, NoteBalance(label, value), StringAlignment.Far);
            x += balW;
        }

        x = left + balW * 3f;
        var sign = d.ReceiverSign;
        // A signature image spans both signature cells; otherwise separate receiver and
        // confirmation boxes are drawn.
        if (sign is not null)
        {
            Box(g, x, y, signW * 2f, rowH, 0.5f);
            float labelW = g.MeasureString("인 수 자", f.Label).Width;
            Text(g, f.Label, ColTextMute, x + 6f * k, y + 3f * k, labelW + 4f * k, f.HValue, "인 수 자");
            DrawReceiverSign(g, new RectangleF(x + labelW + 12f * k, y + 1f * k, signW * 2f - labelW - 18f * k, rowH - 2f * k),
                sign, f.Footer, true, d.GrandTotal);
        }
        else
        {
            Box(g, x, y, signW, rowH, 0.5f);
            Text(g, f.Label, ColTextMute, x + 6f * k, y + 3f * k, signW * 0.4f, f.HValue, "인 수 자");
            x += signW;
            Box(g, x, y, signW, rowH, 0.5f);
            Text(g, f.Label, ColTextMute, x + 6f * k, y + 3f * k, signW * 0.4f, f.HValue, "확  인");
            Text(g, f.Subtitle, f.Faint, right - 40f * k, y, 34f * k, rowH, "(인)", StringAlignment.Center);
        }
        HLine(g, left, right, y + rowH, ColLine, 0.5f);
        y += rowH + gap;

        string account = string.Join("  ", new[] { d.BankName, d.AccountNumber, d.AccountHolder }.Where(v => !string.IsNullOrEmpty(v)));
        // The account line sits one meta line below the current y, in the second of the two lines
        // BottomHeight reserves.
        if (account.Length > 0)
            Text(g, f.Meta, ColTextMute, left, y + f.HMeta, width - 4f * k, f.HMeta, account);

        // The QR sits at the right edge; proof code, validity and program lines are centred
        // vertically beside it in a block right-aligned against it.
        if (footerQr)
        {
            float side = CompactQrSide(f);
            var qrRect = new RectangleF(right - side - 2f * k, y, side, side);
            DrawQrOrPlaceholder(g, f, d, qrRect);
            float textRight = qrRect.Left - 6f * k;
            float textW = width * 0.42f;
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(d.ProofCode)) lines.Add("발행번호 " + d.ProofCode);
            // Validity is shown only if ValidUntil parses as a date under the current culture.
            if (DateTime.TryParse(d.ValidUntil, out var until)) lines.Add($"QR 확인 {until:MM}/{until:dd}까지");
            lines.Add("바로장부 ledger-app.example");
            float ly = y + (side - f.HMeta * lines.Count) / 2f;
            foreach (var line in lines)
            {
                Text(g, f.Meta, ColTextMute, textRight - textW, ly, textW, f.HMeta, line, StringAlignment.Far);
                ly += f.HMeta;
            }
        }
        // Returns the y at the top of the account and QR band; RenderPortrait draws the contact
        // line from there.
        return y;
    }

    private static float DrawSupplyVatTotalRow(Graphics g, PortraitFonts f, float k, float left, float right, float y,
        float width, StatementRenderData d)
    {
        // Three equal cells: label in the left 42 percent and the value right-aligned in the next
        // 55 percent; the grand total always shows even at zero.
        float seg = width / 3f;
        float rowH = f.SumRowH;
        HLine(g, left, right, y, ColLine, 0.5f);
        var cells = new (string Label, decimal Value, bool ShowZero)[]
        {
            ("공급가액", d.SupplyTotal, false),
            ("부가세액", d.TaxTotal, false),
            ("합  계", d.GrandTotal, true),
        };
        for (int i = 0; i < cells.Length; i++)
        {
            float x = left + i * seg;
            Fill(g, x, y, seg, rowH, i == 2 ? HlBg : MetaBg);
            VLine(g, x, y, y + rowH, ColLine, 0.5f);
            Text(g, f.Label, ColTextMute, x + 4f * k, y, seg * 0.42f, rowH, cells[i].Label);
            string shown = cells[i].Value != 0 || cells[i].ShowZero ? Money(cells[i].Value) : "";
            Text(g, f.Value, ColTextMain, x + seg * 0.42f, y, seg * 0.55f, rowH, shown, StringAlignment.Far);
        }
        VLine(g, right, y, y + rowH, ColLine, 0.5f);
        HLine(g, left, right, y + rowH, ColLine, 0.5f);
        return y + rowH;
    }

    /// <summary>
    /// Width of the longest standard amount label plus 2, used as the minimum label width in the A4
    /// amount rows.
    /// </summary>
    private static float LabelWidth(Graphics g, PortraitFonts f) => g.MeasureString("공급가액", f.Label).Width + 2f;

    private static void DrawQrOrPlaceholder(Graphics g, PortraitFonts f, StatementRenderData d, RectangleF rect)
    {
        // The QR callback receives a rectangle rounded to whole units.
        var r = Rectangle.Round(rect);
        // Without a callback nothing is drawn; when the callback returns false an outlined
        // placeholder marks where the QR goes.
        if (d.DrawQr != null && d.DrawQr(g, r)) return;
        if (d.DrawQr == null) return;
        using var pen = new Pen(ColLine, 0.5f);
        g.DrawRectangle(pen, r);
        Text(g, f.Label, ColTextMute, rect.X, rect.Y, rect.Width, rect.Height, "QR", StringAlignment.Center);
    }

    internal static string FooterRight(StatementRenderData d)
    {
        // The validity text needs both a proof code and a parseable ValidUntil; otherwise the
        // program line is returned.
        if (string.IsNullOrEmpty(d.ProofCode) || !DateTime.TryParse(d.ValidUntil, out var until))
            return "바로장부 프로그램  https://www.ledger-app.example";
        return $"QR 확인 {until:MM}/{until:dd}까지 · 바로장부 ledger-app.example";
    }

    private static IEnumerable<string> NoteLines(StatementRenderData d)
    {
        // Custom notes replace the two default lines; each line is trimmed, which also removes a
        // trailing carriage return, and blank lines are kept.
        string custom = (d.CustomNotes ?? "").Trim();
        if (custom.Length > 0)
        {
            foreach (var line in custom.Split('\n'))
                yield return line.Trim();
        }
        else
        {
            yield return "계산과 입금에 문제 있을 시";
            yield return "즉시 연락 바랍니다.";
        }
        // The proof code line is appended after either set of notes.
        if (!string.IsNullOrEmpty(d.ProofCode))
            yield return "발행번호 " + d.ProofCode;
    }

    private static float DrawNotes(Graphics g, PortraitFonts f, StatementRenderData d, float x, float y, float w, float h)
    {
        // Each line is at least one meta line tall, grows to its wrapped height at width w, and is
        // clipped to the remaining space.
        float ty = y;
        foreach (var line in NoteLines(d))
        {
            // Stops at the first line that lacks a full meta line of space.
            if (ty + f.HMeta > y + h) break;
            float lh = Math.Max(f.HMeta, g.MeasureString(line, f.Meta, (int)Math.Max(1f, w)).Height + 1f);
            lh = Math.Min(lh, y + h - ty);
            Text(g, f.Meta, ColTextMute, x, ty, w, lh, line, StringAlignment.Far, wrap: true);
            ty += lh;
        }
        // Returns the y after the last drawn line, which callers use to place text below.
        return ty;
    }

    // ---------------- 감열지 영수증 ----------------
    public static float RenderThermal(Graphics g, RectangleF rect, StatementRenderData d, bool narrow, float k)
    {
        // Thermal line heights are the font height times 1.2.
        float H(Font font) => font.GetHeight(g) * 1.2f;

        g.SmoothingMode = SmoothingMode.None;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using var title = new Font(FontName, narrow ? 9f : 11f, FontStyle.Bold);
        using var customer = new Font(FontName, narrow ? 9f : 12f, FontStyle.Bold);
        using var small = new Font(FontName, narrow ? 7f : 8f);
        using var head = new Font(FontName, narrow ? 7f : 8f, FontStyle.Bold);
        using var item = new Font(FontName, narrow ? 7f : 8f);
        using var totalFont = new Font(FontName, narrow ? 9f : 11f, FontStyle.Bold);
        using var finalFont = new Font(FontName, narrow ? 9f : 12f, FontStyle.Bold);
        using var tiny = new Font(FontName, narrow ? 6f : 7f);

        float pad = (narrow ? 4f : 6f) * k;
        float hTitle = H(title);
        float hCustomer = H(customer);
        float hSmall = H(small);
        float hItem = H(item);
        float hTiny = H(tiny);
        float left = rect.Left;
        float right = rect.Right;
        float width = rect.Width;
        float y = rect.Top;
        var sup = d.Supplier;

        Text(g, title, ColTextMain, left, y, width, hTitle, "거래명세서", StringAlignment.Center);
        y += hTitle + 2f * k;
        if (!string.IsNullOrEmpty(d.AddonTopLine))
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, d.AddonTopLine);
            y += hSmall;
        }
        string bank = string.Join(" / ", new[] { d.BankName, d.AccountHolder }.Where(v => !string.IsNullOrEmpty(v)));
        if (bank.Length > 0)
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, bank);
            // Bank lines are pulled up by 2k so the header block stays compact.
            y += hSmall - 2f * k;
        }
        if (!string.IsNullOrEmpty(d.AccountNumber))
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, "계좌번호: " + d.AccountNumber);
            y += hSmall - 2f * k;
        }
        y += 2f * k;
        HLine(g, left, right, y, ColLine, 1.2f);
        y += pad * 0.4f;

        var cus = d.Customer;
        // Customer details appear only when the customer has a name.
        if (!string.IsNullOrEmpty(cus.Name))
        {
            Text(g, customer, ColTextMain, left, y, width, hCustomer, cus.Name + "  귀하", StringAlignment.Center);
            y += hCustomer + 2f * k;
            var info = new List<string>();
            if (!string.IsNullOrEmpty(cus.RegNo)) info.Add("사업자 " + FmtReg(cus.RegNo));
            if (!string.IsNullOrEmpty(cus.Representative)) info.Add("대표 " + cus.Representative);
            if (!string.IsNullOrEmpty(cus.Phone)) info.Add("TEL " + cus.Phone);
            foreach (var line in info)
            {
                Text(g, small, ColTextMute, left, y, width, hSmall, line);
                y += hSmall;
            }
            if (info.Count > 0) y += 2f * k;
        }
        Text(g, small, ColTextMain, left, y, width, hSmall, "거래일시: " + FmtDt(d.IssueDate));
        y += hSmall;
        Text(g, small, ColTextMain, left, y, width, hSmall, "출력일시: " + FmtDt(d.PrintTime));
        y += hSmall;
        y += pad * 0.5f;
        HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
        y += pad * 0.5f;

        (string Title, float W, StringAlignment A)[] cols;
        // Narrow receipts show item, quantity with unit, and amount; wide ones add NO and unit
        // price. The item column keeps at least 50k.
        if (narrow)
        {
            float qtyW = 34f * k;
            float amtW = 50f * k;
            cols =
            [
                ("품목", Math.Max(50f * k, width - qtyW - amtW), StringAlignment.Near),
                ("수량", qtyW, StringAlignment.Far),
                ("금액", amtW, StringAlignment.Far),
            ];
        }
        else
        {
            float noW = 24f * k;
            float qtyW = 36f * k;
            float priceW = 44f * k;
            float amtW = 54f * k;
            cols =
            [
                ("NO", noW, StringAlignment.Center),
                ("품목", Math.Max(50f * k, width - noW - qtyW - priceW - amtW), StringAlignment.Near),
                ("수량", qtyW, StringAlignment.Far),
                ("단가", priceW, StringAlignment.Far),
                ("금액", amtW, StringAlignment.Far),
            ];
        }
        Fill(g, left, y, width, hItem, ThBg);
        HLine(g, left, right, y, ColLine, 0.8f);
        HLine(g, left, right, y + hItem, ColLine, 0.4f);
        float x = left;
        foreach (var (colTitle, w, a) in cols)
        {
            Text(g, head, ColTextMain, x, y, w, hItem, colTitle, a);
            x += w;
        }
        y += hItem;

        // When any line has a corner, a bracketed header is drawn whenever the corner changes from
        // the previous line; lines are not reordered here.
        bool hasCorner = AnyCorner(d.Items);
        var cornerHeaders = new List<string>();
        string lastCorner = "";
        var lineMoney = new List<(string Amount, string Tax)>();
        for (int i = 0; i < d.Items.Count; i++)
        {
            var it = d.Items[i];
            if (hasCorner)
            {
                string corner = CornerOf(it);
                if (corner.Length > 0 && corner != lastCorner)
                {
                    // A dotted separator precedes each corner header except before the first item.
                    if (i > 0) HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
                    Text(g, head, ColTextMain, left, y, width, hItem, "[" + corner + "]");
                    cornerHeaders.Add(corner);
                    y += hItem;
                }
                // lastCorner is updated for unlabelled lines too, so corners A, "", A produce two
                // A headers.
                lastCorner = corner;
            }
            // The unit is appended to the quantity, as the unit has no column of its own here.
            string qty = it.Quantity.ToString("#,0.##") + it.Unit;
            string[] cells = narrow
                ? new[] { it.ProductName, qty, Money(it.Amount) }
                : new[] { (i + 1).ToString(), it.ProductName, qty, Money(it.UnitPrice), Money(it.Amount) };
            x = left;
            for (int ci = 0; ci < cols.Length; ci++)
            {
                Text(g, item, ColTextMain, x, y, cols[ci].W, hItem, cells[ci], cols[ci].A);
                x += cols[ci].W;
            }
            y += hItem;
            // Records each amount with an empty tax, since the receipt has no tax column.
            lineMoney.Add((Money(it.Amount), ""));
        }
        LastThermalCornerHeadersForTest = cornerHeaders;
        LastLineMoneyForTest = lineMoney;

        if (d.Items.Count > 0)
        {
            HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
            string totalQty = d.TotalQty.ToString("#,0.##");
            x = left;
            // The total quantity sits under the quantity column; wide receipts put its label
            // left-aligned in the item column.
            string[] sums = narrow ? new[] { "수량합계", totalQty, "" } : new[] { "", "수량합계", totalQty, "", "" };
            for (int ci = 0; ci < cols.Length; ci++)
            {
                Text(g, head, ColTextMain, x, y, cols[ci].W, hItem, sums[ci],
                    ci == 1 && !narrow ? StringAlignment.Near : cols[ci].A);
                x += cols[ci].W;
            }
            y += hItem;
        }
        if (!string.IsNullOrEmpty(d.DayCombinedQtyLine))
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, d.DayCombinedQtyLine);
            y += hSmall;
        }
        y += pad * 0.5f;
        HLine(g, left, right, y, ColLine, 1f);
        y += pad * 0.7f;

        float labelW = width * 0.45f;
        float totalH = hSmall * 1.4f;
        // Supply and tax lines appear only when the tax total is nonzero; the grand total is
        // always shown.
        if (d.TaxTotal != 0)
        {
            foreach (var (label, value) in new[] { ("공급가액", d.SupplyTotal), ("부가세액", d.TaxTotal) })
            {
                Text(g, small, ColTextMute, left + 4f * k, y, labelW, hSmall, label);
                Text(g, small, ColTextMain, left + labelW, y, width - labelW - 4f * k, hSmall, Money(value), StringAlignment.Far);
                y += hSmall;
            }
        }
        HLine(g, left, right, y, ColLine, 1.5f);
        Text(g, totalFont, ColTextMain, left + 4f * k, y, labelW, totalH, "합 계 액");
        Text(g, totalFont, ColTextMain, left + labelW, y, width - labelW - 4f * k, totalH, Money(d.GrandTotal), StringAlignment.Far);
        y += totalH;
        HLine(g, left, right, y, ColLine, 0.6f);

        if (d.ShowBalance)
        {
            y += pad * 0.5f;
            HLine(g, left, right, y, ColLineLight, 0.4f);
            y += pad * 0.5f;
            // Balance rows: previous balance, payment or refund method, and the paid or refunded
            // amount, with refunds shown as positive.
            var rows = new List<(string Label, string Value)>
            {
                ("전잔액", Money(d.PrevBalance)),
                (IsRefundOnly(d) ? "환불방법" : "수금방법", d.PayMethod),
                IsRefundOnly(d) ? ("환불액", Money(-d.Paid)) : ("수금액" + d.PaidNote, Money(d.Paid)),
            };
            // A discount row is added only when a discount exists.
            if (d.Discount != 0) rows.Add(("할인액", Money(d.Discount)));
            foreach (var (label, value) in rows)
            {
                Text(g, small, ColTextMute, left + 4f * k, y, labelW, hSmall, label);
                Text(g, small, ColTextMain, left + labelW, y, width - labelW - 4f * k, hSmall, NoteBalance(label, value), StringAlignment.Far);
                y += hSmall;
            }
            HLine(g, left, right, y, ColLine, 0.8f);
            y += 2f * k;
            float finalH = hSmall * 1.5f;
            // The final balance is printed as white text on a black band.
            Fill(g, left, y, width, finalH, Color.Black);
            Text(g, finalFont, Color.White, left + 4f * k, y, labelW, finalH, "최종잔액");
            Text(g, finalFont, Color.White, left + labelW, y, width - labelW - 4f * k, finalH,
                NoteBalance("최종잔액", Money(d.FinalBalance) + " 원"), StringAlignment.Far);
            y += finalH;
        }
        y += pad * 0.7f;
        HLine(g, left, right, y, ColLineLight, 0.6f);
        y += pad * 0.5f;

        // 공급자 정보 (도장은 이 영역에 겹쳐 찍는다)
        float supTop = y;
        float supLblW = (narrow ? 38f : CodePadPt) * k;
        var supRows = new List<(string Label, string Value)>();
        if (!string.IsNullOrEmpty(sup.Name)) supRows.Add(("상호명", sup.Name));
        if (!string.IsNullOrEmpty(sup.RegNo)) supRows.Add(("사업자", FmtReg(sup.RegNo)));
        if (!string.IsNullOrEmpty(sup.Representative)) supRows.Add(("대표자", sup.Representative));
        if (!string.IsNullOrEmpty(sup.Phone)) supRows.Add(("전 화", sup.Phone));
        if (!string.IsNullOrEmpty(sup.Fax)) supRows.Add(("팩 스", sup.Fax));
        foreach (var (label, value) in supRows)
        {
            Text(g, small, ColTextMute, left, y, supLblW, hSmall, label);
            Text(g, small, ColTextMain, left + supLblW + 2f * k, y, width - supLblW - 2f * k, hSmall, value);
            y += hSmall;
        }
        if (!string.IsNullOrEmpty(sup.Address))
        {
            Text(g, small, ColTextMute, left, y, supLblW, hSmall, "주   소");
            float addrW = width - supLblW - 2f * k;
            // The address wraps within its column, and its measured height moves y, with at least
            // one small line.
            float addrH = g.MeasureString(sup.Address, small, (int)addrW).Height + 2f * k;
            using (var brush = new SolidBrush(ColTextMain))
                g.DrawString(sup.Address, small, brush,
                    new RectangleF(left + supLblW + 2f * k, y + (hSmall - small.GetHeight(g)) / 2f, addrW, addrH));
            y += Math.Max(hSmall, addrH);
        }
        var stamp = d.ThermalStamp;
        // The stamp is drawn only if at least one supplier row was printed.
        if (stamp is not null && y > supTop)
        {
            float ptPerMm = k * MmToPt;
            var area = new RectangleF(left, supTop, width, y - supTop);
            // The stamp size is capped at 12 mm and at the supplier area height in millimetres,
            // and offsets are cleared; with k 1, an area 40 units tall is about 14.1 mm, so a
            // larger stamp becomes 12 mm.
            var fitted = stamp with
            {
                SizeMm = Math.Min(Math.Min(stamp.SizeMm, 12f), area.Height / ptPerMm),
                OffsetXMm = 0f,
                OffsetYMm = 0f
            };
            StampRender.Draw(g, fitted, area, ptPerMm, area, null, 1f);
        }
        y += pad * 0.5f;
        HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
        y += pad * 0.5f;

        // Notes are centred, one small line each, with no wrapping.
        foreach (var line in NoteLines(d))
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, line, StringAlignment.Center);
            y += hSmall;
        }

        if (d.DrawQr != null)
        {
            y += pad * 0.5f;
            HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
            y += pad * 0.5f;
            // The QR side is at least 128 units or 70 percent of the width when narrow, and 150
            // units or 55 percent when wide, then capped at the width less 8k; width 200 narrow
            // gives 140.
            float side = narrow ? Math.Max(128f, width * 0.7f) : Math.Max(150f, width * 0.55f);
            side = Math.Min(side, width - 8f * k);
            var qrRect = new Rectangle((int)(left + (width - side) / 2f), (int)y, (int)side, (int)side);
            // When the callback draws nothing, y is not advanced for the QR and its captions are
            // skipped.
            if (d.DrawQr(g, qrRect))
            {
                y += side + 2f * k;
                if (!string.IsNullOrEmpty(d.QrLabel))
                {
                    Text(g, small, ColTextMute, left, y, width, hSmall, d.QrLabel, StringAlignment.Center);
                    y += hSmall;
                }
                Text(g, tiny, ColTextFaint, left, y, width, hTiny + 2f * k, d.QrCaption, StringAlignment.Center);
                y += hTiny + 2f * k;
                if (!string.IsNullOrEmpty(d.ProofCode) && DateTime.TryParse(d.ValidUntil, out var until))
                {
                    Text(g, tiny, ColTextFaint, left, y, width, hTiny + 2f * k, $"QR 확인 {until:MM}/{until:dd}까지", StringAlignment.Center);
                    y += hTiny + 2f * k;
                }
            }
        }

        y += pad;
        HLine(g, left, right, y, ColLineLight, 0.4f, dashed: true);
        y += pad * 0.5f;
        Text(g, tiny, ColTextFaint, left, y, width, hTiny + 2f * k, "위와 같이 거래하였음을 확인합니다.", StringAlignment.Center);
        y += hTiny + 3f * k;

        // With a signature, a caption line, the image at up to 38 percent of the width and at most
        // 140 units, then a line with the signing time and total are added.
        var sign = d.ReceiverSign;
        if (sign is not null)
        {
            Text(g, small, ColTextMain, left, y, width, hSmall, "받는 분 서명" + (sign.Name.Length > 0 ? " · " + sign.Name : ""), StringAlignment.Center);
            y += hSmall;
            float signH = Math.Min(width * 0.38f, 140f);
            DrawReceiverSign(g, new RectangleF(left + width * 0.1f, y, width * 0.8f, signH), sign, tiny, false, null);
            y += signH;
            Text(g, small, ColTextMain, left, y, width, hSmall, $"서명 {sign.When} · 합계 {Money(d.GrandTotal)}원", StringAlignment.Center);
            y += hSmall + 3f * k;
        }
        // Height used, measured from the rect top.
        return y - rect.Top;
    }

    /// <summary>
    /// Draws a receiver signature image in area, optionally with a caption, and returns
    /// area.Bottom; an area 4 units or less in either direction draws nothing and returns area.Top.
    /// </summary>
    internal static float DrawReceiverSign(Graphics g, RectangleF area, ReceiverSignDraw s, Font small,
        bool caption = false, decimal? total = null)
    {
        if (area.Width <= 4f || area.Height <= 4f) return area.Top;
        float lineH = small.GetHeight(g) + 1f;
        string when = s.When;

        // When the full signing time is too wide and the string has at least 16 characters, the
        // first five characters are dropped.
        string Line1(float w) =>
            !(g.MeasureString("서명 " + when, small).Width <= w) && when.Length >= 16
                ? "서명 " + when.Substring(5)
                : "서명 " + when;

        // Amount with the won suffix only when a total is given; the name follows, separated by "
        // · " only if an amount precedes it.
        string amount = total is { } sum ? Money(sum) + "원" : "";
        string detail = amount + (s.Name.Length > 0 ? (total.HasValue ? " · " : "") + s.Name : "");

        RectangleF imgArea;
        if (!caption)
        {
            // Without a caption the image uses the whole area.
            imgArea = area;
        }
        else if (area.Height >= lineH * 4f)
        {
            // 서명 아래에 캡션 줄
            string full = "서명 " + when + (detail.Length > 0 ? " · " + detail : "");
            string[] lines = g.MeasureString(full, small).Width <= area.Width
                ? new[] { full }
                : new[] { Line1(area.Width), detail }.Where(t => t.Length > 0).ToArray();
            // The image area loses exactly the caption height.
            imgArea = new RectangleF(area.Left, area.Top, area.Width, area.Height - lineH * lines.Length);
            for (int i = 0; i < lines.Length; i++)
                Text(g, small, ColTextMute, area.Left, imgArea.Bottom + i * lineH, area.Width, lineH, lines[i], StringAlignment.Center);
        }
        else
        {
            // 높이가 낮으면 캡션을 오른쪽에 두 줄로
            using var shrunk = lineH * 2f > area.Height
                ? new Font(small.FontFamily, small.Size * area.Height / (lineH * 2f), small.Style, small.Unit)
                : null;
            var font = shrunk ?? small;
            float fh = font.GetHeight(g) + 1f;
            // Math.Min keeps Substring valid for times shorter than five characters.
            string shortWhen = "서명 " + when.Substring(Math.Min(5, when.Length));
            // The caption column takes no more than 60 percent of the width, and the image gets
            // what is left to its left.
            float textW = Math.Min(area.Width * 0.6f,
                Math.Max(g.MeasureString(shortWhen, font).Width, g.MeasureString(detail, font).Width) + 4f);
            imgArea = new RectangleF(area.Left, area.Top, area.Width - textW, area.Height);
            float ty = area.Top + Math.Max(0f, (area.Height - fh * 2f) / 2f);
            Text(g, font, ColTextMute, imgArea.Right, ty, textW, fh,
                g.MeasureString("서명 " + when, font).Width <= textW ? "서명 " + when : shortWhen, StringAlignment.Far);
            Text(g, font, ColTextMute, imgArea.Right, ty + fh, textW, fh, detail, StringAlignment.Far);
        }

        try
        {
            using var ms = new MemoryStream(s.Png);
            using var img = Image.FromStream(ms);
            // The image is scaled uniformly to fit and centred in its area.
            float scale = Math.Min(imgArea.Width / img.Width, imgArea.Height / img.Height);
            float w = img.Width * scale;
            float h = img.Height * scale;
            // The previous interpolation mode is restored so later drawing is unaffected.
            var prev = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(img, imgArea.Left + (imgArea.Width - w) / 2f, imgArea.Top + (imgArea.Height - h) / 2f, w, h);
            g.InterpolationMode = prev;
        }
        catch (ArgumentException)
        {
        }
        return area.Bottom;
    }

    /// <summary>
    /// Fonts and block heights for one portrait render, from the classic scale or the legible
    /// preset; the same values drive measuring and drawing, and the instance must be disposed.
    /// </summary>
    private sealed class PortraitFonts : IDisposable
    {
        public Font Title;
        public Font Subtitle;
        public Font Company;
        public Font Label;
        public Font Value;
        public Font Meta;
        public Font Th;
        public Font Td;
        public Font Total;
        public Font Footer;
        public float HTitle;
        public float HSubtitle;
        public float HCompany;
        public float HLabel;
        public float HValue;
        public float HMeta;
        public float HTh;
        public float HTd;
        public float HTotal;
        public float HFooter;
        public readonly bool Legible;
        public Font AddrFont;
        /// <summary>
        /// In the classic layout AddrFont is the same object as Value, so it is disposed only when
        /// the legible path created it.
        /// </summary>
        private readonly bool _ownsAddrFont;
        public readonly float TdMaxPt;
        public float Gap;
        public float TitlePad;
        public float TitleH;
        public float GridHdrH;
        public float GridRowH;
        public float GridAddrH;
        public float MetaH;
        public float MetaLabelW;
        public float ThH;
        public float ContFooterH;
        public float SumRowH;
        public float A5BoxH;
        public float A5BoxTail;
        public float CompactBalRowH;
        public float QrMargin;
        public float NaturalRowH;
        public float MinRowH;
        public float CompressMinRowH;
        public float MaxRowH;
        public float AddonTopH;
        public float DayCombinedH;
        /// <summary>
        /// Defaults for the classic layout; the legible constructor path replaces them.
        /// </summary>
        public float SupLabelRatio = 0.16f;
        public Color BodyLine = ColLineLight;
        public Color Faint = ColTextFaint;
        public float BodyVLineW = 0.4f;
        public float BodyHLineW = 0.3f;
        public bool BodyHLineDashed = true;

        public PortraitFonts(Graphics g, PortraitOptions o, float k, float width, StatementRenderData d)
        {
            float s = o.Scale;
            var sizes = o.Legible;
            if (sizes is null)
            {
                float titlePt = o.CustomerSimple ? 15f : 16f;
                Title = new Font(FontName, titlePt * s, FontStyle.Bold);
                Subtitle = new Font(FontName, 9f * s);
                Company = new Font(FontName, 10f * s, FontStyle.Bold);
                Label = new Font(FontName, 7f * s, FontStyle.Bold);
                Value = new Font(FontName, 8f * s);
                Meta = new Font(FontName, 8f * s);
                Th = new Font(FontName, 8f * s, FontStyle.Bold);
                Td = new Font(FontName, 8f * s);
                Total = new Font(FontName, 12f * s, FontStyle.Bold);
                Footer = new Font(FontName, 8f * s);
                HTitle = H(g, Title);
                HSubtitle = H(g, Subtitle);
                HCompany = H(g, Company);
                HLabel = H(g, Label);
                HValue = H(g, Value);
                HMeta = H(g, Meta);
                HTh = H(g, Th);
                HTd = H(g, Td);
                HTotal = H(g, Total);
                HFooter = H(g, Footer);
                Gap = 5.5f * s * k;
                TitlePad = 4f * k;
                TitleH = o.CustomerSimple ? HTitle * 0.63f : HTitle;
                GridRowH = HValue + 2f * k;
                GridHdrH = o.CustomerSimple ? (HValue + 4f * k) * 0.7f : HValue + 4f * k;
                GridAddrH = o.CustomerSimple ? GridRowH * 1.65f : GridRowH * 2f;
                MetaH = HMeta + 4f * k;
                MetaLabelW = 70f * s * k;
                ThH = HTh + 4f * k;
                ContFooterH = HFooter + 8f * k + Gap;
                SumRowH = (HMeta + 6f * k) * 0.85f;
                A5BoxH = HMeta * 6f;
                A5BoxTail = HMeta * 0.5f;
                CompactBalRowH = (HTotal + 20f * k) * 0.64f * 0.85f;
                QrMargin = 8f * k;
                // Classic row heights all equal the item line height; classic tables take their
                // row height from ClassicRowH instead.
                NaturalRowH = MinRowH = CompressMinRowH = MaxRowH = HTd;
                // The item font never grows beyond its classic size.
                TdMaxPt = Td.SizeInPoints;
                AddrFont = Value;
                AddonTopH = string.IsNullOrEmpty(d.AddonTopLine) ? 0f : HValue + 2f * k;
                DayCombinedH = string.IsNullOrEmpty(d.DayCombinedQtyLine) ? 0f : HValue + 2f * k;
                return;
            }

            Legible = true;
            Title = new Font(FontName, sizes.TitlePt, FontStyle.Bold);
            Subtitle = new Font(FontName, sizes.ValuePt);
            Company = new Font(FontName, sizes.CompanyPt, FontStyle.Bold);
            Label = new Font(FontName, sizes.LabelPt, FontStyle.Bold);
            Value = new Font(FontName, sizes.ValuePt);
            Meta = new Font(FontName, sizes.MetaPt);
            Th = new Font(FontName, sizes.ThPt, FontStyle.Bold);
            Td = new Font(FontName, sizes.TdPt);
            Total = new Font(FontName, sizes.TotalPt, FontStyle.Bold);
            Footer = new Font(FontName, sizes.FooterPt);
            TdMaxPt = sizes.TdPt;
            HTitle = L(g, Title);
            HSubtitle = L(g, Subtitle);
            HCompany = L(g, Company);
            HLabel = L(g, Label);
            HValue = L(g, Value);
            HMeta = L(g, Meta);
            HTh = L(g, Th);
            HTd = L(g, Td);
            HTotal = L(g, Total);
            HFooter = L(g, Footer);
            // Padding from the preset, scaled by k, used around most legible rows.
            float pad = sizes.PadPt * k;
            SupLabelRatio = 0.19f;
            Gap = sizes.GapPt * k;
            TitlePad = 3f * k;
            TitleH = HTitle * 0.9f;
            GridHdrH = HLabel + pad;
            GridRowH = HValue + pad;
            // The address font is the largest size from ValuePt down to 8pt that fits every
            // address on one line; otherwise ValuePt is kept with two lines of height.
            var (addrPt, addrLines) = FitAddress(g, o, k, width, d, sizes.ValuePt);
            AddrFont = new Font(FontName, addrPt);
            _ownsAddrFont = true;
            GridAddrH = addrLines == 1 ? GridRowH : HValue * 2f + pad;
            MetaH = HMeta + pad + 1f * k;
            MetaLabelW = 44f * k;
            ThH = HTh + pad + 0.5f * k;
            ContFooterH = HFooter + 4f * k + Gap;
            SumRowH = HValue + pad + 1f * k;
            A5BoxH = (HValue + 5f * k) * 5f;
            A5BoxTail = Gap * 0.5f;
            CompactBalRowH = HTotal + pad + 2f * k;
            QrMargin = 6f * k;
            // Row limits are given in millimetres and converted to drawing units with MmToPt and
            // k.
            MinRowH = sizes.MinRowMm * MmToPt * k;
            CompressMinRowH = sizes.CompressMinRowMm * MmToPt * k;
            MaxRowH = sizes.MaxRowMm * MmToPt * k;
            // The natural row is slightly taller than the item line, never below MinRowH.
            NaturalRowH = Math.Max(MinRowH, HTd * 1.05f);
            BodyLine = ColRowDark;
            BodyVLineW = 0.5f;
            BodyHLineW = 0.5f;
            BodyHLineDashed = false;
            Faint = ColTextMute;
            AddonTopH = string.IsNullOrEmpty(d.AddonTopLine) ? 0f : HValue + 2f * k;
            DayCombinedH = string.IsNullOrEmpty(d.DayCombinedQtyLine) ? 0f : HValue + 2f * k;
        }

        /// <summary>
        /// Classic line height with LineFactor applied.
        /// </summary>
        private static float H(Graphics g, Font f) => f.GetHeight(g) * LineFactor;

        /// <summary>
        /// Legible line height without extra spacing.
        /// </summary>
        private static float L(Graphics g, Font f) => f.GetHeight(g);

        // 주소가 한 줄에 들어가는 가장 큰 글자(8pt까지) — 안 되면 기본 크기로 두 줄
        private static (float Pt, int Lines) FitAddress(Graphics g, PortraitOptions o, float k, float width,
            StatementRenderData d, float valuePt)
        {
            float supW = width * o.SupplierWidthRatio;
            float cusW = width - supW;
            var cells = new List<(string? Text, float Width)>();
            if (o.CustomerSimple)
            {
                // Simple grid: the supplier cell minus its 19 percent label and two pads.
                cells.Add((d.Supplier.Address, supW - supW * 0.19f - 2f * k * 2f));
            }
            else
            {
                // Full grid: 80 percent of each side, the value span, minus the 6k inset on each
                // side used when drawing.
                cells.Add((d.Customer.Address, cusW * 0.8f - 12f * k));
                cells.Add((d.Supplier.Address, supW * 0.8f - 12f * k));
            }
            // Tries ValuePt downward in half points while at least 8pt, where 7.99 absorbs float
            // drift, so 9.5 tries 9.5, 9, 8.5 and 8; a ValuePt below 8 skips the loop and yields
            // two lines.
            for (float pt = valuePt; pt >= 7.99f; pt -= 0.5f)
            {
                using var probe = new Font(FontName, pt);
                // Empty addresses count as fitting, so with no addresses the first size is chosen.
                if (cells.All(c => string.IsNullOrEmpty(c.Text) || g.MeasureString(c.Text, probe).Width <= c.Width))
                    return (pt, 1);
            }
            return (valuePt, 2);
        }

        /// <summary>
        /// Releases every font this instance created; the address font only when owned.
        /// </summary>
        public void Dispose()
        {
            Title.Dispose();
            Subtitle.Dispose();
            Company.Dispose();
            Label.Dispose();
            Value.Dispose();
            Meta.Dispose();
            Th.Dispose();
            Td.Dispose();
            Total.Dispose();
            Footer.Dispose();
            if (_ownsAddrFont) AddrFont.Dispose();
        }
    }
}
