/*
 * Builds one raster PDF of meat-shop inspection records for a date range, from stored documents,
 * employee health checks, training logs, hygiene logs and meat purchase rows. Build first resolves
 * every stored document to a verified path, then keeps the newest certificate per group and the
 * in-range attachments. It assembles four sections, each a list of page-producing delegates, and
 * renders the cover last because its table of contents needs each section's page count. Pages are
 * drawn only when Build enumerates them, and each bitmap is JPEG-encoded and disposed before the
 * next is made. All drawing uses a 794x1123 logical canvas scaled 1.5 times.
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace JalvaTec;

// 전산 보관 파일로 점검을 대비하는 서류 묶음 (식육 매장 컷). 한글 래스터 PDF.
//
// 보관한 데이터(거래처·직원·교육·점검일지·서류함)를 읽어 한 벌로 만든다. 이미 넣어 둔 서류는
// 보관할 때의 SHA-256 값과 대조해 바뀌지 않은 것만 넣는다.
internal static class MeatInspectionPdf
{
    // NOTE: 래스터 캔버스(A4 세로 794x1123, 1.5배 해상도). 페이지 단위로
    //       끌어오는(lazy) 생산 함수를 만들어 이미지 조작을 1페이지씩 낸다.
    internal const int PW = 794, PH = 1123; internal const float Scale = 1.5f, Ppp = 0.5f;
    // NOTE: PDF 서류 하나는 이 쪽 수까지만 합친다. 넘는 서류는 몇 쪽까지만 넣었다고 적는다.
    internal const int MaxPdfPagesPerDoc = 30;
    /// <summary>
    /// A document counts as a certificate when any of these substrings appears, ordinally, in its
    /// Kind or its Title.
    /// </summary>
    static readonly string[] CertWords = new[] { "영업신고", "영업 신고", "수료", "위생교육", "보건증", "건강진단" };

    public static Result Build(AppDb db, DateTime from, DateTime to)
    {
        // The range is checked before any database read, so a reversed range fails fast with no
        // partial output.
        if (from > to) throw new ArgumentException("기간을 확인하세요.");
        var skipped = new List<string>();
        var docs = db.GetMeatDocuments();
        // Only I/O, invalid-data and access errors are caught. Such a document is kept with a null
        // path so the list page can flag it, and its message goes to Skipped. Any other exception
        // propagates out of Build.
        var resolved = docs.Select(d =>
        {
            try { return (d, path: (string?)db.VerifiedMeatDocumentPath(d)); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
            { skipped.Add(d.Title + ": " + ex.Message); return (d, path: (string?)null); }
        }).ToList();

        // 영업신고증·수료·보건증은 종류마다 최신 것을 대표로 한다(여러 장 나가지 않게).
        var certs = resolved.Where(i => IsCert(i.d)).GroupBy(i => CertGroup(i.d))
            .Select(g => g.OrderByDescending(i => i.d.Date).First()).ToList();
        // Non-certificates from the "서류함" source are left out entirely, so only certificates come
        // from there. A Date that does not parse as yyyy-MM-dd fails InRange and drops the
        // document.
        var attach = resolved.Where(i => !IsCert(i.d) && i.d.Source != "서류함" && InRange(i.d.Date, from, to))
            .OrderBy(i => i.d.Date).ToList();
        // Certificates come first, then attachments. This combined list feeds both the file
        // listing and the embedded originals, so certificate files are listed and embedded too.
        var all = certs.Concat(attach).ToList();

        // The order here fixes both the output order and the page numbers printed in the cover's
        // table of contents.
        var sections = new List<Section>
        {
            new("서류 목록(영업신고증·수료증·보건증·첨부)", ListPages(db, certs, all, from, to)),
            new("위생점검일지(최근 3개월)", HygienePages(db, to)),
            new("거래내역서", TradePages(db, from, to)),
            new("서류함 첨부 원본", AttachmentPages(all, skipped)),
        };

        // Only the encoded JPEG pages are kept. The cover is encoded at quality 85 and every other
        // page at 80.
        var images = new List<ImagePdf.JpegPage>();
        using (var cover = Cover(db, from, to, sections)) images.Add(ImagePdf.Jpeg(cover, Ppp, 85));
        // Each delegate is invoked here, one at a time, and its bitmap is disposed right after
        // encoding.
        foreach (var gen in sections.SelectMany(s => s.Pages))
            using (var page = gen()) images.Add(ImagePdf.Jpeg(page, Ppp, 80));

        // The page count is one cover page plus the sum of the section delegate counts, because
        // each delegate yields exactly one image.
        return new Result(ImagePdf.FromJpegs(images), images.Count,
            sections.Select(s => $"{s.Name} {s.Pages.Count}쪽").ToList(), skipped);
    }

    static bool IsCert(MeatDocument d) => CertWords.Any(w => d.Kind.Contains(w, StringComparison.Ordinal) || d.Title.Contains(w, StringComparison.Ordinal));

    // 서류함 서류는 종류와 사람(없으면 제목)으로 묶는다.
    // 그 밖에는 영업신고증은 하나로, 보건증·수료증은 제목별로 묶는다.
    static string CertGroup(MeatDocument d)
    {
        var text = d.Kind + " " + d.Title;
        // Example: a cabinet document of Kind 보건증 with an empty Person groups under "보건증:"
        // followed by its Title. With a Person, it groups under that person instead.
        if (d.Source == "서류함") return d.Kind + ":" + (d.Person.Length > 0 ? d.Person : d.Title);
        // This check runs before the health-certificate check, so a text containing both 영업 and
        // 보건증 joins the single business-registration group.
        if (text.Contains("영업", StringComparison.Ordinal)) return "영업신고증";
        if (text.Contains("보건증", StringComparison.Ordinal) || text.Contains("건강진단", StringComparison.Ordinal)) return "보건증:" + d.Title;
        // Anything left, such as a document matched only by 수료 or 위생교육, groups by its title.
        return "위생교육 수료증:" + d.Title;
    }

    /// <summary>
    /// Both ends are inclusive and compared by date only, so any time of day in from or to is
    /// ignored.
    /// </summary>
    static bool InRange(string date, DateTime from, DateTime to) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d) && d >= from.Date && d <= to.Date;

    /// <summary>
    /// Pages includes the cover. Skipped collects a one-line reason for each document left out or
    /// cut short.
    /// </summary>
    internal sealed record Result(byte[] Pdf, int Pages, List<string> Sections, List<string> Skipped);

    /// <summary>
    /// Pages.Count is known before anything is drawn, which lets the cover number the sections
    /// ahead of rendering.
    /// </summary>
    sealed record Section(string Name, List<Func<Bitmap>> Pages);

    // ---- 래스터 캔버스 ----

    internal static (Bitmap bmp, Graphics g) NewPage(bool landscape = false)
    {
        // Landscape only swaps the logical width and height.
        int w = landscape ? PH : PW, h = landscape ? PW : PH;
        // A portrait page is 1191x1684 pixels (794x1.5 and 1123x1.5, truncated). The caller owns
        // and must dispose both the bitmap and the Graphics.
        var bmp = new Bitmap((int)(w * Scale), (int)(h * Scale));
        var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // After this transform, every coordinate and pixel-unit font size in the drawing code is
        // in logical 794-wide units.
        g.ScaleTransform(Scale, Scale);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        return (bmp, g);
    }

    /// <summary>
    /// A new Font is made on each call, and the caller must dispose it. Pixel units make the size
    /// follow the page scale transform.
    /// </summary>
    internal static Font F(float px, FontStyle style = FontStyle.Regular) => new("맑은 고딕", px, style, GraphicsUnit.Pixel);

    /// <summary>
    /// Tries sizes from basePx downward in 0.5 steps, measuring with wrapping at the given width,
    /// and returns the first size whose height fits. For example, basePx 8 tries 8, 7.5 and so on
    /// down to 5.5. It returns 0 when even 5.5 is too tall.
    /// </summary>
    internal static float FitPx(Graphics g, string text, float width, float height, float basePx)
    {
        for (float px = basePx; px >= 5.5f; px -= 0.5f)
        using (var font = F(px))
            if (g.MeasureString(text, font, (int)width).Height <= height) return px;
        return 0;
    }

    internal static void DrawFitted(Graphics g, string text, RectangleF rect, float basePx)
    {
        // Empty text skips measuring. A 0 result from FitPx falls back to the 5.5 minimum, which
        // can still be taller than rect.
        float px = text.Length == 0 ? basePx : FitPx(g, text, rect.Width, rect.Height, basePx);
        using var font = F(px > 0 ? px : 5.5f);
        g.DrawString(text, font, Brushes.Black, rect);
    }

    // 표 안의 글씨를 미리 잴 때 쓰는 화면(대상 없음). 출력과 같은 렌더링 설정으로 잰다.
    internal static Graphics MeasureGraphics(out Bitmap owner)
    {
        // The 4x4 bitmap exists only to back the Graphics. The caller disposes it after disposing
        // the Graphics.
        owner = new Bitmap(4, 4);
        var g = Graphics.FromImage(owner);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        return g;
    }

    /// <summary>
    /// Px is the font size for the trace-number cell. Height is the full row height, and
    /// LayoutTradeRows later adds the detail band to it.
    /// </summary>
    internal readonly record struct TraceCell(float Px, float Height);
    internal const float TraceMinPx = 9f, TraceBasePx = 10.5f, TraceWrapPx = 10f;
    // 이력번호는 건별로 길이가 제각각이라, 기본 크기부터 줄여 가며 이 칸 폭에 맞는 크기를 찾고,
    // 그것도 안 맞으면 줄을 늘려 칸 높이를 키운다.
    internal static TraceCell LayoutTrace(Graphics g, string text, float innerWidth, float rowH)
    {
        // An empty trace number keeps the base size and the standard row height.
        if (text.Length == 0) return new TraceCell(TraceBasePx, rowH);
        // Tries 10.5, 10, 9.5 and 9. The bound is rowH - 2 because DrawTrace insets the text 2 px
        // from the top.
        for (float px = TraceBasePx; px >= TraceMinPx; px -= 0.5f)
        using (var font = F(px))
            if (g.MeasureString(text, font, (int)innerWidth).Height <= rowH - 2) return new TraceCell(px, rowH);
        using var small = F(TraceWrapPx);
        float need = g.MeasureString(text, small, (int)innerWidth).Height;
        // Example: wrapped text measuring 27.3 px gives ceil 28 + 4 = 32, which is taller than the
        // 20 px row, so the row grows to 32.
        return new TraceCell(TraceWrapPx, Math.Max(rowH, (float)Math.Ceiling(need) + 4));
    }

    /// <summary>
    /// The last of the ten columns. Each row array carries one more element after the columns, the
    /// detail text, at index TradeCols.Length.
    /// </summary>
    internal const int TradeTraceIndex = 9; // 거래내역서 표의 이력번호 칸
    internal const float TradeRowH = 20f, TradePageBody = 600f;

    /// <summary>
    /// The 2 px insets mirror the innerWidth (column width - 4) and the rowH - 2 height used by
    /// LayoutTrace.
    /// </summary>
    internal static void DrawTrace(Graphics g, string text, RectangleF cell, TraceCell layout)
    {
        using var font = F(layout.Px);
        g.DrawString(text, font, Brushes.Black, new RectangleF(cell.X + 2, cell.Y + 2, cell.Width - 4, cell.Height - 2));
    }

    // 거래내역서 페이지 나누기 — 행 높이가 제각각이라 개수로 자르면 잘린다.
    internal static List<(int Skip, int Take)> Paginate(IReadOnlyList<float> heights, float available)
    {
        // Splits greedily. A row moves to the next page only if the current page already holds a
        // row, so one row taller than available still gets its own page. Example: heights 300,
        // 250, 100 with 600 available gives parts (0,2) and (2,1).
        var parts = new List<(int Skip, int Take)>();
        int start = 0; float used = 0;
        for (int i = 0; i < heights.Count; i++)
        {
            if (i > start && used + heights[i] > available) { parts.Add((start, i - start)); start = i; used = 0; }
            used += heights[i];
        }
        // Empty input still yields one part, (0,0). That gives the trade section one page that can
        // carry its "no purchases" message.
        if (heights.Count > start || parts.Count == 0) parts.Add((start, heights.Count - start));
        return parts;
    }

    // 표 그리기 — LayoutTradeRows 가 높이를 재는 것과 같은 계산을 쓴다(어긋나면 줄이 잘린다).
    internal static float DrawTradeTable(Graphics g, (string Title, float W)[] cols, IReadOnlyList<string[]> rows, IReadOnlyList<TraceCell> layouts, int traceIndex, float x0, float y, float headH)
    {
        using var font = F(TraceBasePx);
        using var pen = new Pen(Color.FromArgb(85, 85, 85), 0.8f);
        using var center = new StringFormat { Alignment = StringAlignment.Center };
        float x = x0;
        foreach (var c in cols) { g.FillRectangle(Brushes.Gainsboro, x, y, c.W, headH); g.DrawRectangle(pen, x, y, c.W, headH); g.DrawString(c.Title, font, Brushes.Black, new RectangleF(x, y + 3, c.W, headH), center); x += c.W; }
        y += headH;
        for (int r = 0; r < rows.Count; r++)
        {
            float rowH = layouts[r].Height;
            // The detail text is the extra element after the last column. It is empty when a row
            // has no such element.
            string detailT = rows[r].Length > cols.Length ? rows[r][cols.Length] : "";
            // The same width and font as in LayoutTradeRows, so the detail height subtracted here
            // equals the height added there.
            float detailH = TradeDetailHeight(g, detailT, cols.Sum(c => c.W) - 12);
            // cellH is the row's own cell height, including any growth from a wrapped trace
            // number.
            float cellH = rowH - detailH;
            x = x0;
            for (int i = 0; i < cols.Length; i++)
            {
                var c = cols[i];
                g.DrawRectangle(pen, x, y, c.W, cellH);
                string text = i < rows[r].Length ? rows[r][i] : "";
                if (i == traceIndex) DrawTrace(g, text, new RectangleF(x, y, c.W, cellH), layouts[r]);
                else g.DrawString(text, font, Brushes.Black, new RectangleF(x + 2, y + 3, c.W - 4, Math.Min(cellH, TradeRowH) - 2));
                x += c.W;
            }
            // 상세 내용은 표의 난으로 두면 칸 폭 때문에 끊겨서, 행 아래에 칸을 합쳐 한 줄로 적는다.
            if (detailH > 0)
            {
                // The detail band spans the full table width, directly under the row's cells.
                g.FillRectangle(Brushes.WhiteSmoke, x0, y + cellH, cols.Sum(c => c.W), detailH);
                g.DrawRectangle(pen, x0, y + cellH, cols.Sum(c => c.W), detailH);
                g.DrawString(detailT, font, Brushes.Black, new RectangleF(x0 + 6, y + cellH + 3, cols.Sum(c => c.W) - 12, detailH - 4));
            }
            // The function returns the y just below the last row.
            y += rowH;
        }
        return y;
    }

    static float TradeDetailHeight(Graphics g, string text, float width)
    {
        if (text.Length == 0) return 0;
        using var font = F(TraceBasePx);
        var need = g.MeasureString(text, font, (int)width);
        // Example: a measured height of 13.6 gives 14 + 6 = 20 px. Empty text adds nothing.
        return (float)Math.Ceiling(need.Height) + 6;
    }

    internal static (List<TraceCell> Layouts, List<(int Skip, int Take)> Parts) LayoutTradeRows(IReadOnlyList<string[]> rows, float available)
    {
        var mg = MeasureGraphics(out var owner);
        using (owner)
        using (mg)
        {
            var heights = rows.Select(r =>
            {
                // The trace width is the last column's width minus the 4 px that DrawTrace insets.
                // Heights are measured without a target page, before any page exists.
                var t = LayoutTrace(mg, r.Length > TradeTraceIndex ? r[TradeTraceIndex] : "", TradeCols[TradeTraceIndex].W - 4, TradeRowH);
                return t with { Height = t.Height + TradeDetailHeight(mg, r.Length > TradeCols.Length ? r[TradeCols.Length] : "", TradeCols.Sum(c => c.W) - 12) };
            }).ToList();
            // Each layout's Height is the trace row height plus the detail band. Only those totals
            // drive pagination.
            return (heights, Paginate(heights.Select(l => l.Height).ToList(), available));
        }
    }

    internal static void Footer(Graphics g, string text, bool landscape = false)
    {
        using var f = F(9.5f);
        // The time is taken when each page is rendered, so pages can differ by a minute. The text
        // sits 30 logical px above the page bottom, and in landscape the height is PW.
        g.DrawString($"{text} · 출력 {DateTime.Now:yyyy-MM-dd HH:mm} · 바로장부", f, Brushes.Gray, 40, (landscape ? PW : PH) - 30);
    }

    // ---- 표지 ----

    static Bitmap Cover(AppDb db, DateTime from, DateTime to, List<Section> sections)
    {
        // The Graphics is disposed here. The caller owns the returned bitmap.
        var (bmp, g) = NewPage();
        using (g)
        {
            using var title = F(30, FontStyle.Bold);
            using var head = F(15, FontStyle.Bold);
            using var body = F(13.5f);
            g.DrawString("위생 점검 대비 서류 묶음", title, Brushes.Black, 60, 110);
            g.DrawString("축산물 판매 매장 — 점검 때 이 파일 하나로 보여 주세요", body, Brushes.DimGray, 62, 160);

            float y = 230;
            // The local function advances the shared y by 34 per row. An empty value prints a gray
            // placeholder instead.
            void Row(string label, string value)
            {
                g.DrawString(label, head, Brushes.Black, 62, y);
                g.DrawString(value.Length > 0 ? value : "(환경설정에 없음)", body, value.Length > 0 ? Brushes.Black : Brushes.Gray, 200, y + 1);
                y += 34;
            }
            Row("상호", db.GetSetting("company.name", "").Trim());
            Row("대표자", db.GetSetting("company.representative", "").Trim());
            Row("사업자번호", InputFormat.BusinessNumber(db.GetSetting("company.business_number", "")));
            Row("주소", db.GetSetting("company.address", "").Trim());
            Row("전화", db.GetSetting("company.phone", "").Trim());
            Row("기간", $"{from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}");

            y += 30;
            g.DrawString("목차", head, Brushes.Black, 62, y); y += 34;
            // Numbering starts at 2 because the cover is page 1. It is correct only because each
            // delegate renders exactly one page.
            int page = 2;
            foreach (var s in sections)
            {
                // Example: a 3-page section starting at page 2 shows "2~4쪽". An empty section
                // shows "없음".
                var range = s.Pages.Count == 0 ? "없음" : s.Pages.Count == 1 ? $"{page}쪽" : $"{page}~{page + s.Pages.Count - 1}쪽";
                g.DrawString("·  " + s.Name, body, Brushes.Black, 80, y);
                g.DrawString(range, body, Brushes.Black, 560, y);
                page += s.Pages.Count;
                y += 28;
            }

            y += 30;
            using var note = F(11.5f);
            g.DrawString("전산 보관: 점검일지는 작성자·저장 시각·수정한 기록을 함께 보관합니다. 서류는 보관할 때의 SHA-256 값과 대조해\n바뀌지 않은 것만 넣었습니다. 법정 보관 기간·게시 의무는 매장 업종에 따라 다르니 관할 관청 안내를 따르세요.", note, Brushes.DimGray,
                new RectangleF(62, y, PW - 120, 80));
            Footer(g, "표지");
        }
        return bmp;
    }

    // ---- 서류 묶음 (영업신고증·교육·보건증·첨부) ----

    static List<Func<Bitmap>> ListPages(AppDb db, List<(MeatDocument d, string? path)> certs, List<(MeatDocument d, string? path)> attach, DateTime from, DateTime to)
    {
        // Each line carries its text, a bold flag for headings and a red flag for problems.
        var lines = new List<(string Text, bool Head, bool Red)>();
        lines.Add(("영업신고증·위생교육 수료증·보건증 (서류함, 종류별 최근)", true, false));
        if (certs.Count == 0) lines.Add(("  서류함에 보관한 영업신고증·수료증·보건증이 없습니다 — [PDF·사진 보관]으로 넣어 두세요.", false, true));
        foreach (var (d, path) in certs)
        {
            // Only an Expires value that parses and lies before today counts as expired. An empty
            // or malformed value does not.
            var expired = DateTime.TryParseExact(d.Expires, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var e) && e < DateTime.Today;
            // A line turns red when the certificate has expired or its original failed
            // verification.
            lines.Add(($"  {d.Kind} · {d.Title} · 서류일 {d.Date}{(d.Expires.Length > 0 ? " · 만료 " + d.Expires + (expired ? " (지남)" : "") : "")}{(path == null ? " · ⚠ 원본 확인 필요" : "")}", false, expired || path == null));
        }

        lines.Add(("", false, false));
        lines.Add(("직원 보건증(식품위생 종사자 건강진단 — 매년)", true, false));
        var hr = db.GetEmployeeHrInfo();
        var staff = db.GetEmployees(true).Where(x => x.IsActive).ToList();
        if (staff.Count == 0) lines.Add(("  재직 직원 기록 없음", false, false));
        foreach (var e in staff)
        {
            // An employee with no health record leaves info null. That shows as "기록 없음" and in
            // red.
            hr.TryGetValue(e.Id, out var info);
            var exp = info?.FoodCheckExpires;
            var state = exp == null ? "기록 없음" : exp.Value < DateTime.Today ? $"⚠ {exp:yyyy-MM-dd} 만료" : $"{exp:yyyy-MM-dd}까지";
            lines.Add(($"  {e.Name}{(e.Position.Length > 0 ? "(" + e.Position + ")" : "")} · 최근 검진 {(info?.FoodCheck is { Length: > 0 } check ? check : "-")} · {state}", false, exp == null || exp.Value < DateTime.Today));
        }

        lines.Add(("", false, false));
        lines.Add(("위생교육 기록(기간)", true, false));
        var edu = db.GetHygieneEdu().Where(x => InRange(x.Date, from, to)).OrderBy(x => x.Date).ToList();
        if (edu.Count == 0) lines.Add(("  기간 안의 교육 기록 없음", false, false));
        foreach (var x in edu) lines.Add(($"  {x.Date} · {x.Hours:0.#}시간 · {x.Attendees} · {x.Content}", false, false));

        lines.Add(("", false, false));
        lines.Add(("첨부 서류 목록 (파일 이름 · SHA-256)", true, false));
        if (attach.Count == 0) lines.Add(("  첨부할 서류 없음", false, false));
        foreach (var (d, path) in attach)
        {
            // The hash line prints even for documents whose file is missing or altered.
            lines.Add(($"  #{d.Id} {d.Kind} · {d.Title} · {d.Date} · {d.FileName}{(path == null ? " · ⚠ 보관 후 바뀌었거나 없음 — 넣지 않음" : "")}", false, path == null));
            lines.Add(("      SHA-256 " + d.Hash, false, false));
        }

        var pageGens = new List<Func<Bitmap>>();
        // 38 lines at 26 px from y 86 end at 1074, which is above the footer at 1093.
        const int per = 38;
        for (int off = 0; off < lines.Count; off += per)
        {
            // The chunk and the page number are captured per iteration, so each delegate draws its
            // own slice.
            var chunk = lines.Skip(off).Take(per).ToList();
            int page = pageGens.Count + 1;
            pageGens.Add(() =>
            {
                var (bmp, g) = NewPage();
                using (g)
                {
                    using var title = F(TradeRowH, FontStyle.Bold);
                    using var bold = F(13.5f, FontStyle.Bold);
                    using var body = F(11.5f);
                    using var red = new SolidBrush(Color.FromArgb(185, 28, 28));
                    g.DrawString(page == 1 ? "서류 목록" : $"서류 목록 ({page})", title, Brushes.Black, 40, 40);
                    float y = 86;
                    foreach (var (text, head, red2) in chunk)
                    {
                        g.DrawString(text, head ? bold : body, red2 ? red : Brushes.Black, new RectangleF(40, y, PW - 80, 26));
                        y += 26;
                    }
                    Footer(g, "서류 목록");
                }
                return bmp;
            });
        }
        return pageGens;
    }

    // ---- 위생점검일지 (최근 3개월, 문서 서식 = HygieneSheet) ----

    static List<Func<Bitmap>> HygienePages(AppDb db, DateTime to)
    {
        var template = db.GetSetting("hygiene.template", "");
        // An empty setting falls back to the butcher-shop template name.
        template = template.Length > 0 ? template : "정육점(식육판매업)";
        // NOTE: 마지막 달부터 거슬러 3개월치를 한 달에 한 쪽씩 낸다.
        var last = new DateTime(to.Year, to.Month, 1);
        // For i = 0, 1, 2 this yields the months two before, one before and the month of `to`, in
        // ascending order. The logs are queried only when a page is rendered.
        return Enumerable.Range(0, 3).Select(i => last.AddMonths(i - 2)).Select<DateTime, Func<Bitmap>>(month => () =>
        {
            // The query covers the first through the last day of that month.
            var logs = db.GetHygieneLogs(month.ToString("yyyy-MM-dd"), month.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));
            // The template name saved on the month's first log wins over the current setting. This
            // keeps a month in the form it was recorded in.
            return HygieneSheet.Render(db, month, logs.FirstOrDefault()?.Template is { Length: > 0 } used ? used : template, logs, Scale);
        }).ToList();
    }

    // ---- 거래내역서 ----

    internal static readonly (string Title, float W)[] TradeCols = { ("매입일자", 80), ("매입처", 160), ("사업자번호", 100), ("종류", 190), ("규격", 70), ("수량", 60), ("단위", 45), ("물량(kg)", 70), ("원산지", 80), ("이력번호", 208) };

    /// <summary>
    /// Each row has ten column values plus the detail text. A weight of zero or less prints blank.
    /// </summary>
    static List<Func<Bitmap>> TradePages(AppDb db, DateTime from, DateTime to)
    {
        // NOTE: MeatTradeLedgerPage.LooksLikeMeat 기준으로 축산물 행만 고른다.
        var rows = db.GetMeatTradeRows(from, to)
            .Where(r => MeatTradeLedgerPage.LooksLikeMeat(r.Name, db.MeatCategoryOf(r.ItemId)))
            .Select(r => new[] { r.Date.ToString("yyyy-MM-dd"), r.Supplier, InputFormat.BusinessNumber(r.SupplierBiz), r.Name, r.Spec, r.Qty.ToString("0.###"), r.Unit, r.WeightKg > 0 ? r.WeightKg.ToString("0.##") : "", r.Origin, r.TraceNo, r.DetailText }).ToList();
        const float avail = TradePageBody;
        // Layout and pagination are computed up front, because the page count must be known before
        // the cover is drawn.
        var (layouts, parts) = LayoutTradeRows(rows, avail);
        int total = parts.Count;
        var company = db.GetSetting("company.name", "");
        // Each delegate captures its part and its zero-based index p, which is shown as p+1 of
        // total.
        return parts.Select<(int Skip, int Take), Func<Bitmap>>((part, p) => () =>
        {
            var (bmp, g) = NewPage(landscape: true);
            using (g)
            {
                using var title = F(18, FontStyle.Bold);
                using var sub = F(TraceBasePx);
                g.DrawString("거 래 내 역 서", title, Brushes.Black, new RectangleF(0, 26, PH, 30), new StringFormat { Alignment = StringAlignment.Center });
                g.DrawString($"영업소: {company}   기간: {from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}   ({p + 1}/{total}쪽)", sub, Brushes.DimGray, 30, 62);
                float y = 86;
                // Only this page's slice of rows and layouts is drawn, and the two slices stay
                // aligned by index.
                y = DrawTradeTable(g, TradeCols, rows.GetRange(part.Skip, part.Take), layouts.GetRange(part.Skip, part.Take), TradeTraceIndex, 30, y, TradeRowH);
                // Take is 0 only when there are no rows at all, because Paginate then returns a
                // single empty part.
                if (part.Take == 0) g.DrawString("기간 안의 축산물 매입이 없습니다.", sub, Brushes.DimGray, 34, y + 6);
                Footer(g, "거래내역서(축산물 위생관리법 시행규칙 별지 제38호서식 항목) · 보관: 매입일부터 1년", landscape: true);
            }
            return bmp;
        }).ToList();
    }

    // ---- 서류함 첨부 원본 ----

    static List<Func<Bitmap>> AttachmentPages(List<(MeatDocument d, string? path)> attach, List<string> skipped)
    {
        // Originals follow the order of the combined list: certificates first, then dated
        // attachments.
        var pageGens = new List<Func<Bitmap>>();
        foreach (var (d, path) in attach)
        {
            // A failed verification was already reported in the list and in Skipped, so it is
            // passed over here without a second note.
            if (path == null) continue;
            if (!DocCabinet.IsPrintable(path)) { skipped.Add(d.Title + ": " + Path.GetExtension(path) + " 파일은 그 프로그램에서 따로 인쇄"); continue; }
            var caption = $"#{d.Id} {d.Kind} · {d.Title} · {d.Date}";
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                int count;
                // The page count is read now, but each page's file is opened again later, when its
                // delegate runs. Any failure while counting skips the whole document.
                try { using var fs = File.OpenRead(path); count = PDFtoImage.Conversion.GetPageCount(fs); }
                catch (Exception ex) { skipped.Add(d.Title + ": PDF를 열지 못함 (" + ex.GetType().Name + ")"); continue; }
                if (count > MaxPdfPagesPerDoc) skipped.Add($"{d.Title}: {count}쪽 중 앞 {MaxPdfPagesPerDoc}쪽만 넣음");
                for (int i = 0; i < Math.Min(count, MaxPdfPagesPerDoc); i++)
                {
                    // The loop variable is copied so each closure renders its own page and not the
                    // final value of i.
                    int page = i;
                    pageGens.Add(() => ImagePage($"{caption} ({page + 1}/{count}쪽)", () => RenderPdfPage(path, page)));
                }
            }
            else pageGens.Add(() => ImagePage(caption, () => LoadImage(path)));
        }
        return pageGens;
    }

    internal static Bitmap LoadImage(string path)
    {
        // The whole file is read into memory, so the file is not held open while the image is in
        // use.
        using var src = new MemoryStream(File.ReadAllBytes(path));
        using var img = Image.FromStream(src);
        // NOTE: 휴대폰 사진은 회전 정보를 EXIF에 적어 둔다 — 안 바로잡으면 옆으로 누운 사진이 된다.
        if (img.PropertyIdList.Contains(0x0112))
        {
            var orientation = img.GetPropertyItem(0x0112)?.Value is { Length: > 0 } v ? v[0] : 1;
            // Only orientations 3, 6 and 8 are corrected. Any other value leaves the image as
            // loaded.
            var flip = orientation switch { 3 => RotateFlipType.Rotate180FlipNone, 6 => RotateFlipType.Rotate90FlipNone, 8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone };
            img.RotateFlip(flip);
        }
        return new Bitmap(img); // 원본 스트림/파일과 따로 쥔다(그 핸들을 잡은 채로 두지 않는다)
    }

    internal static Bitmap RenderPdfPage(string path, int page)
    {
        // NOTE: 페이지 생산 함수가 끌려갈 때마다 호출되는 경로라 새지 않게 전부 using 으로 묶는다.
        var bytes = File.ReadAllBytes(path);
        // The bytes are read once and wrapped in separate streams for the size query and the
        // render.
        using var ms = new MemoryStream(bytes);
        var full = PDFtoImage.Conversion.GetPageSize(ms, page); // PDF points는 72/inch
        // The longer side is scaled to 1600 px. Example: a 595x842-point page gives scale 1.9 and
        // 1130x1600 pixels. Max(1, …) guards against a zero size.
        float scale = 1600f / Math.Max(1f, Math.Max(full.Width, full.Height));
        using var mem = new MemoryStream(bytes);
        using var sk = PDFtoImage.Conversion.ToImage(mem, page, options: new PDFtoImage.RenderOptions(
            300, (int)Math.Max(1, full.Width * scale), (int)Math.Max(1, full.Height * scale), false, true, false));
        // The Skia image is encoded to PNG and decoded again by GDI+, then copied into a Bitmap so
        // no stream stays tied to it.
        using var data = sk.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using var imgStream = new MemoryStream(data.ToArray());
        using var img = Image.FromStream(imgStream);
        return new Bitmap(img);
    }

    internal static Bitmap ImagePage(string caption, Func<Bitmap> load)
    {
        var (bmp, g) = NewPage();
        using (g)
        {
            using var head = F(12, FontStyle.Bold);
            g.DrawString(caption, head, Brushes.Black, new RectangleF(30, 22, PW - 60, 22));
            try
            {
                // load runs inside the try block, so a missing file or a render failure becomes an
                // error message on this page instead of stopping Build.
                using var img = load();
                var box = new RectangleF(30, 52, PW - 60, PH - 90);
                // Fits the image while keeping its aspect ratio, centered horizontally and aligned
                // to the top. Example: 1600x1130 into 734x1033 gives ratio min(0.459, 0.914),
                // about 734x518.
                float ratio = Math.Min(box.Width / img.Width, box.Height / img.Height);
                float w = img.Width * ratio, h = img.Height * ratio;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, box.X + (box.Width - w) / 2, box.Y, w, h);
                g.DrawRectangle(Pens.Gainsboro, box.X + (box.Width - w) / 2, box.Y, w, h);
            }
            catch (Exception ex)
            {
                using var f = F(12);
                g.DrawString("원본을 그리지 못했습니다: " + ex.Message, f, Brushes.Firebrick, 30, 70);
            }
            Footer(g, "서류함 첨부 원본");
        }
        return bmp;
    }
}
