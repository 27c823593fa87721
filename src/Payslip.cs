/*
 * Builds one employee's monthly pay statement from stored payroll data, splits it into A4 pages,
 * draws each page with GDI+, and can archive the result as a PDF. For gathers the earning and
 * deduction lines into a PayslipData. Layout turns that data into a row height and a page split.
 * Draw, PageCount, RenderPages and SaveToArchive each call Layout again, so they agree on the page
 * count as long as they get the same data. Apart from the per-thread LastBottomForTest value, the
 * class holds no state.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;

namespace JalvaTec;

/// <summary>임금명세서 — 월급계산에서 한 명을 골라 A4에 그린다(항목이 많으면 여러 쪽).
/// 양식: 제목 띠 → 인적사항 → 지급/공제 표(총액 굵게) → 실수령액 강조 → 비고·각주.
/// ※ 공제 4대보험·소득세는 급여관리대장의 계산 결과다. 실제 고지·신고 금액과 다를 수 있다.</summary>
internal static class Payslip
{
    public const string DocType = "임금명세서";

    /// <summary>
    /// Page size in pixels. Every drawing coordinate below is in these units, and RenderPages
    /// scales them to the bitmap.
    /// </summary>
    public const int PageW = 794, PageH = 1123; // A4 세로 96DPI

    /// <summary>
    /// Each thread keeps its own value. Each call to Draw overwrites it with the lowest y its body
    /// content reached.
    /// </summary>
    [ThreadStatic]
    internal static float LastBottomForTest;

    /// <summary>
    /// Returns null only when the month has neither a payroll master row nor any extra pay items
    /// for this employee. Otherwise either part may be missing.
    /// </summary>
    public static PayslipData For(AppDb db, Employee e, string ym)
    {
        // If several master rows match, the first one is used.
        var h = db.GetPayrolls(ym).FirstOrDefault(p => p.EmployeeId == e.Id);          // 당월 급여 마스터
        var rows = db.GetPayItems(ym).Where(i => i.EmployeeId == e.Id).OrderBy(i => i.PayDate).ThenBy(i => i.Id).ToList();  // 지급일·ID 순
        if (h is null && rows.Count == 0) return null;                                 // 계산 전 사람

        var earnings = new List<(string Label, decimal Amount)>();
        var deds = new List<(string Label, decimal Amount)>();
        if (h is not null)
        {
            // Base pay, allowance and non-taxable pay get a line only when they are non-zero, so
            // an empty month shows no zero lines.
            if (h.BasePay != 0) earnings.Add((PayslipCalc.BaseLabel(h.BasePay, e), h.BasePay));
            if (h.Allowance != 0) earnings.Add(("수당", h.Allowance));
            if (h.NonTax != 0) earnings.Add(("비과세 수당", h.NonTax));

            // 공제 내역 — 저장된 공제 항목의 합계가 공제액과 맞으면 그대로 쓰고,
            // 아니면 계산된 공제 내역이 공제액과 맞을 때 0원이 아닌 항목만 보여준다.
            var deds0 = db.GetDeductionItems(ym, e.Id);
            // Stored deduction items are used only if their sum equals the master's deduction
            // total. For example, items of 100,000 and 25,000 against a total of 125,000 are used
            // as they are.
            if (deds0.Count > 0 && deds0.Sum(m => m.Item2) == h.Deduction) deds.AddRange(deds0);
            else if (db.GetPayrollDeductions(ym).TryGetValue(e.Id, out var d)
                     && d.Total == h.Deduction)
            {
                // Fixed display order. Missing income taxes count as 0, and any zero amount is
                // dropped, so the lines shown still add up to the reconciled total.
                foreach ((string lab, decimal amt) in new (string, decimal)[] {
                    ("국민연금", d.Pension), ("건강보험", d.Health), ("장기요양보험", d.Ltc),
                    ("고용보험", d.Employment), ("소득세", d.IncomeTax ?? 0), ("지방소득세", d.LocalTax ?? 0),
                })
                    if (amt != 0) deds.Add((lab, amt));
            }
            else if (h.Deduction != 0) deds.Add(("공제", h.Deduction));   // 대조 실패 — 합계만이라도 맞춘다
        }

        // 기타지급·기타공제. 양수는 지급 칸, 음수는 절댓값으로 공제 칸.
        foreach (var r in rows)
        {
            // A zero amount produces no line. A negative amount such as -30,000 appears as a
            // 30,000 deduction.
            string lab = PayslipCalc.ItemLabel(r, e);
            if (r.Amount < 0) deds.Add((lab, -r.Amount));
            else if (r.Amount > 0) earnings.Add((lab, r.Amount));
        }

        // The master's pay date wins if it is non-empty. Otherwise the date of the last item in
        // pay-date order is used, and if there are no items, the date is empty.
        string payDate = h?.PayDate is { Length: > 0 } ? h.PayDate : rows.LastOrDefault()?.PayDate ?? "";
        return new PayslipData(db.GetSetting("company.name", ""), ym, payDate, e.Name,
            e.RrnMasked.Length > 0 ? EmployeeRrn.BirthText(e.RrnMasked) : "",
            e.Position, e.Department, earnings, deds, h?.Memo ?? "");
    }

    /// <summary>
    /// Whole-won amounts with comma grouping that does not depend on the machine's culture, e.g.
    /// 2500000 → "2,500,000".
    /// </summary>
    static string M(decimal v) => v.ToString("#,##0", CultureInfo.InvariantCulture);

    static string KDate(string text)   // "2026-07-25" → "2026년 7월 25일" (명세서에 인쇄되는 표현)
    {
        // Text that cannot be parsed is printed as it is.
        if (!LeaveCalc.TryParseDate(text, out var d)) return text;
        return $"{d.Year}년 {d.Month}월 {d.Day}일";
    }

    /// <summary>쪽 배치. 한 쪽에 들어가도록 줄 높이(최대 38)를 정하고, 22보다 작아지면 줄 높이 22로 여러 쪽에 나눈다.
    /// 마지막 쪽에는 실수령액·비고·각주 자리를 남긴다.</summary>
    internal static (float LineH, List<(int From, int Count)> Pages) Layout(PayslipData d)
    {
        // Space reserved on the last page: the net-pay box and gap (110), the memo (52, only if
        // the memo has text), and the footnote (22).
        int asides = 110 + (d.Memo.Trim().Length > 0 ? 52 : 0) + 22;      // 마지막 쪽의 실수령액·비고·각주
        // Both columns share one row count, which is never below 8, so short statements still fill
        // a full-size table.
        int rows = Math.Max(8, Math.Max(d.Earnings.Count, d.Deductions.Count));
        float avail = 711f - asides;                                       // 표 줄 영역
        // With no memo, avail is 579, so the row height is min(38, 503 / rows). For 8 rows it is
        // capped at 38. For 22 rows it is about 22.9, which still fits on one page.
        float lineH = Math.Min(38f, (avail - 76f) / rows);                 // 머리 칸·총액 칸(38씩) 제외
        if (lineH >= 22f)                                                  // 한 쪽에 들어간다
            return (lineH, new List<(int, int)> { (0, rows) });
        // With no memo, fitAll is 29 and fitOne is 22. A 60-row table becomes pages (0,29),
        // (29,29) and (58,2).
        int fitAll = (int)((681f - 38f) / 22f), fitOne = (int)((avail - 76f) / 22f);   // 앞 쪽들은 표만, 마지막 쪽은 실수령액 자리를 뺀 만큼
        var pages = new List<(int, int)>();
        for (int o = 0; rows - o > fitOne; o += fitAll) pages.Add((o, fitAll));
        // The last page starts after all earlier pages and takes the remaining rows.
        pages.Add((pages.Sum(p => p.Item1 == p.Item1 ? p.Item2 : 0), rows - pages.Sum(p => p.Item2)));
        return (22, pages);
    }
    public static int PageCount(PayslipData d) => Layout(d).Pages.Count;

    public static void Draw(Graphics g, PayslipData d) => Draw(g, d, 0);

    public static void Draw(Graphics g, PayslipData d, int page)
    {
        var (lineH, pages) = Layout(d);
        // An out-of-range page number is clamped to the first or last page rather than throwing.
        page = Math.Clamp(page, 0, pages.Count - 1);
        bool last = page == pages.Count - 1;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var navyC = Color.FromArgb(31, 42, 68);
        using var title = new Font("맑은 고딕", 30, FontStyle.Bold, GraphicsUnit.Pixel);
        using var sub = new Font("맑은 고딕", 15, FontStyle.Regular, GraphicsUnit.Pixel);
        using var headF = new Font("맑은 고딕", 14, FontStyle.Bold, GraphicsUnit.Pixel);
        using var bodyF = new Font("맑은 고딕", 15, FontStyle.Regular, GraphicsUnit.Pixel);
        using var boldF = new Font("맑은 고딕", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        using var big = new Font("맑은 고딕", 24, FontStyle.Bold, GraphicsUnit.Pixel);
        using var tiny = new Font("맑은 고딕", 11.5f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.FromArgb(0x1A, 0x1A, 0x1A));
        using var navy = new SolidBrush(navyC);
        using var gray = new SolidBrush(Color.FromArgb(107, 114, 128));
        using var soft = new SolidBrush(Color.FromArgb(244, 245, 248));
        using var rule = new Pen(Color.FromArgb(196, 201, 210));
        using var navyPen = new Pen(navyC, 2);
        var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var leftMid = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        var rightMid = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };

        // Left and right margins are 70. The y value is a cursor that moves down as each band is
        // drawn, and infoRow and section read and advance it.
        float left = 70, right = PageW - 70, width = right - left, y = 70;   // 좌우 여백 70

        g.DrawString("임 금 명 세 서", title, navy, new RectangleF(left, y, width, 44), center); y += 46;
        // The page counter appears only when there is more than one page.
        g.DrawString(d.MonthText + "  ·  지급일 " + KDate(d.PayDate) + (pages.Count > 1 ? $"  ·  {page + 1}/{pages.Count}쪽" : ""),
            sub, gray, new RectangleF(left, y, width, 24), center); y += 46;

        g.DrawLine(navyPen, left, y, right, y);
        // Splits the width evenly among the cells. Each cell has a 100-wide shaded header followed
        // by its value, which is trimmed with an ellipsis if too long. The helper moves y down by
        // one 38-high row.
        void infoRow(params (string Head, string Value)[] cells)
        {
            float cw = width / cells.Length;
            for (int k = 0; k < cells.Length; k++)
            {
                float x = left + cw * k;
                g.FillRectangle(soft, x, y, 100, 38);
                g.DrawString(cells[k].Head, headF, ink, new RectangleF(x, y, 100, 38), center);
                g.DrawString(cells[k].Value, bodyF, ink, new RectangleF(x + 100 + 12, y, cw - 100 - 16, 38), leftMid);
                if (k > 0) g.DrawLine(rule, x, y, x, y + 38);
            }
            y += 38; g.DrawLine(rule, left, y, right, y);
        }
        infoRow(("성 명", d.Name), ("생년월일", d.Birth));      // 주민번호 대신 생년월일만
        infoRow(("소 속", d.Department), ("직 위", d.Position));
        infoRow(("회 사", d.Company));
        g.DrawLine(navyPen, left, y, right, y);
        y += 30;

        // Two columns with a 24 gap between them. With a 654 content width, each column is 315
        // wide.
        float colW = (width - 24) / 2;
        var (from, count) = pages[page];
        // Tall rows use a fixed size of 15. Otherwise the size is scaled to the row height with a
        // minimum of 11.5, e.g. a row height of 22 gives 12.1.
        using var lineF = new Font("맑은 고딕", lineH >= 34 ? 15 : Math.Max(11.5f, lineH * 0.55f), FontStyle.Regular, GraphicsUnit.Pixel);
        // Draws one column: a navy header, the row slice for this page, and, on the last page
        // only, a total row. It returns the column's bottom y.
        float section(float x, string head, List<(string Label, decimal Amount)> rows, string totalLabel, decimal total)
        {
            float top = y;
            g.FillRectangle(navy, x, top, colW, 38);
            using (var wf = new SolidBrush(Color.White)) g.DrawString(head, boldF, wf, new RectangleF(x, top, colW, 38), center);
            top += 38;
            for (int k = from; k < from + count; k++)
            {
                // Rows past the end of this column's list are drawn as empty ruled lines, which
                // keeps both columns the same height.
                if (k < rows.Count)
                {
                    // 이름이 칸보다 길면 글자 크기를 줄인다(최소 10)
                    var lr = new RectangleF(x + 12, top, colW - 140, lineH);
                    // The label area is colW - 140 wide, 175 at the default width. The font
                    // shrinks in 0.5 steps until the label fits, but not below 10. The amount
                    // keeps the normal size.
                    float fs = lineF.Size;
                    while (fs > 10)
                    {
                        using var probe = new Font(lineF.FontFamily, fs, FontStyle.Regular, GraphicsUnit.Pixel);
                        if (g.MeasureString(rows[k].Label, probe).Width <= lr.Width) break;
                        fs -= 0.5f;
                    }
                    using (var labelF = new Font(lineF.FontFamily, fs, FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString(rows[k].Label, labelF, ink, lr, leftMid);
                    g.DrawString(M(rows[k].Amount), lineF, ink, new RectangleF(x, top, colW - 12, lineH), rightMid);
                }
                top += lineH; g.DrawLine(rule, x, top, x + colW, top);
            }
            if (!last) return top;                           // 지급 총액·공제 총액 줄은 마지막 쪽에만
            g.FillRectangle(soft, x, top, colW, 38);
            g.DrawString(totalLabel, boldF, ink, new RectangleF(x + 12, top, colW, 38), leftMid);
            g.DrawString(M(total), boldF, ink, new RectangleF(x, top, colW - 12, 38), rightMid);
            top += 38;
            g.DrawLine(navyPen, x, top, x + colW, top);
            return top;
        }

        // The bottom of the earnings column is used for both columns, because both draw the same
        // number of rows.
        float bottom = section(left, "지 급 내 역", d.Earnings, "지급 총액", d.Gross);
        section(left + colW + 24, "공 제 내 역", d.Deductions, "공제 총액", d.DeductionTotal);

        y = bottom + 26;
        if (!last)
        {
            // Drawn 18 above the advanced y, so the continuation note sits just under the table.
            g.DrawString("다음 쪽에 이어집니다 — 지급 총액·공제 총액·실수령액은 마지막 쪽에 있습니다.", sub, gray, new RectangleF(left, y - 18, width, 24), center);
            LastBottomForTest = y + 6;
        }
        else
        {
            using (var hi = new SolidBrush(Color.FromArgb(238, 242, 255))) g.FillRectangle(hi, left, y, width, 62);
            g.DrawRectangle(navyPen, left, y, width, 62);
            g.DrawString("실 수 령 액", boldF, navy, new RectangleF(left + 20, y, 200, 62), leftMid);
            g.DrawString(M(d.Net) + " 원", big, navy, new RectangleF(left, y, width - 24, 62), rightMid);
            y += 62 + 22;
            if (d.Memo.Trim().Length > 0)
            {
                g.DrawString("비고: " + d.Memo.Trim(), bodyF, ink, new RectangleF(left, y, width, 48));
                y += 52;
            }
            g.DrawString("※ 공제 내역의 4대보험·소득세는 급여관리대장의 계산 결과이며, 실제 고지·신고 금액과 다를 수 있습니다.", tiny, gray, new RectangleF(left, y, width, 20));
            // The footnote band ends at y + 20. If this overlapped the footer rule at 1027, the
            // reserve in Layout would be too small.
            LastBottomForTest = y + 20;                      // 테스트용(마지막 쪽 각주까지의 한계)
        }

        // The footer is placed at fixed positions on every page, no matter how tall the body is.
        g.DrawLine(rule, left, 1027, right, 1027);
        g.DrawString("귀하의 노고에 감사드립니다.", sub, gray, new RectangleF(left, 1033, width, 24), center);
        g.DrawString(d.Company, boldF, ink, new RectangleF(left, 1059, width, 26), center);
    }

    /// <summary>쪽마다 비트맵 한 장(scale배 크기).</summary>
    public static List<Bitmap> RenderPages(PayslipData d, float scale = 1f)
    {
        // Each bitmap is scaled by scale, while ScaleTransform lets Draw keep using page units.
        // The caller owns and must dispose the returned bitmaps.
        return Enumerable.Range(0, PageCount(d))
            .Select(i => { var bmp = new Bitmap((int)(PageW * scale), (int)(PageH * scale));
                           using var g = Graphics.FromImage(bmp); g.Clear(Color.White); g.ScaleTransform(scale, scale);
                           Draw(g, d, i); return bmp; })
            .ToList();
    }

    /// <summary>한 장 그림으로 합친다 — 여러 쪽이면 세로로 잇는다.</summary>
    public static Bitmap Render(PayslipData d, float scale = 1f)
    {
        var pages = RenderPages(d, scale);
        // A single page is returned directly with no extra copy.
        if (pages.Count == 1) return pages[0];
        int gap = (int)(16 * scale);
        var all = new Bitmap(pages[0].Width, pages.Sum(p => p.Height) + gap * (pages.Count - 1));
        using (var g = Graphics.FromImage(all))
        {
            g.Clear(Color.FromArgb(229, 231, 235));
            int yy = 0;
            // Pages are stacked with a gray gap of 16 × scale, and each page bitmap is disposed
            // once it has been copied.
            foreach (var p in pages) { g.DrawImage(p, 0, yy, p.Width, p.Height); yy += p.Height + gap; p.Dispose(); }
        }
        return all;
    }

    /// <summary>보관 문서 메모의 접두 — 월 표현 + " · ".</summary>
    public static string NotePrefix(string ym) =>
        FromYm(ym) + " · ";
    /// <summary>
    /// Builds an empty PayslipData only to read its month text, so the note prefix matches what the
    /// statement shows.
    /// </summary>
    static string FromYm(string ym) => new PayslipData("", ym, "", "", "", "", "", new(), new(), "").MonthText;   // 월 표현만 쓰려고

    /// <summary>명세서를 PDF로 만들어 인사 문서 보관함에 넣고, 같은 달의 이전 명세서는 지운다.
    /// 보관함 추가가 내준 문자열을 돌려준다.</summary>
    public static string SaveToArchive(AppDb db, Employee e, PayslipData d)
    {
        string prefix = NotePrefix(d.Ym);
        // Rendered at twice the page size. The finally block disposes every page bitmap even if
        // building the PDF throws.
        var pages = RenderPages(d, 2f);                 // 쪽 수만큼 한 파일로 묶는다
        byte[] bytes;
        try { bytes = ImagePdf.Build(pages, 0.375f, 85L); }
        finally { foreach (var p in pages) p.Dispose(); }
        // The new file is added before any old ones are deleted, so its id is known and can be
        // excluded from the cleanup.
        long newId = PayTaxDocs.AddFileFirst(db, e.Id, DocType, $"임금명세서_{e.Name}_{d.Ym.Replace("-", "")}.pdf", prefix + "실수령 " + M(d.Net) + "원", bytes, out string ocr);
        // 같은 달의 이전 명세서는 새것으로 대체한다
        foreach (var old in db.GetHrDocuments(e.Id).Where(x => x.Id != newId && x.DocType == DocType && x.Note.StartsWith(prefix, StringComparison.Ordinal)))
            PayTaxDocs.Delete(db, old);
        // Returns the string that AddFileFirst gave through its out parameter.
        return ocr;
    }
}
