/*
 * Builds a handover report for a finished setup and renders it as an image-only PDF. Build gathers
 * store and operator details, then fills six numbered sections from the PC probe, the findings,
 * the import checks, the handover lists and the apply result. Render only reads the Doc that Build
 * returns, so Build runs first. Render draws each section onto page bitmaps with wrapping and page
 * breaks, then hands the pages to ImagePdf.Build. Sections whose source is empty get a one-line
 * fallback sentence instead of disappearing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace JalvaTec;

internal static class SetupHandoverPdf
{
    /// <summary>
    /// The page is 1240×1754 pixels at 150 DPI, which is A4 (about 8.27×11.69 inches). Margin is in
    /// the same pixels, and the footer sits 70 pixels above the bottom edge.
    /// </summary>
    const int Dpi = 150, W = 1240, H = 1754, Margin = 90;

    /// <summary>받은 쪽·한 일·남은 일·가져온 숫자. 숫자는 검증표의 것 그대로.</summary>
    internal static Doc Build(SetupWorkspace ws, SetupPlan plan, SetupKitHandover h,
        IReadOnlyList<SetupFinding> findings, SetupApplyResult? applied, AppDb operatorDb)
    {
        // The store name falls back to the probed PC name when company.name is missing or empty,
        // so the title and footer never show a blank store.
        var doc = new Doc
        {
            Store = plan.Company.GetValueOrDefault("company.name") is { Length: > 0 } n ? n : ws.Probe.PcName,
            Biz = plan.Company.GetValueOrDefault("company.business_number", ""),
            PcName = ws.Probe.PcName,
            Operator = operatorDb.GetSetting("company.name"),
            OperatorPhone = operatorDb.GetSetting("company.phone"),
        };

        // 1. 이 PC에서 본 것
        var seen = new List<string>
        {
            $"{ws.Probe.OsCaption} · {ws.Probe.Cpu} · 메모리 {ws.Probe.RamGb:0.#}GB",
        };
        // && binds tighter than ||, so printer findings are always listed, even when Ok. Monitor,
        // power, disk and backup findings appear only when not Ok, and at most 14 of them follow
        // the hardware line.
        seen.AddRange(findings.Where(f => (f.Area is "프린터" or "모니터" or "전원" or "디스크" or "백업") && f.Severity != SetupFinding.Level.Ok
                                          || f.Area == "프린터")
            .Select(f => $"{f.Mark} {f.Area}: {f.Text}").Take(14));
        doc.Sections.Add(new("1. 이 PC 점검 결과", seen));

        // 2. 가져온 숫자 — 맞지 않는 곳은 따로 적는다
        var verify = new List<string>();
        foreach (var imp in ws.Imports)
        {
            verify.Add(imp.Summary());
            // Only mismatched counterpart balances are listed, largest absolute difference first,
            // capped at 15 per import; for example a -300,000 gap outranks a +120,000 one.
            foreach (var b in imp.Balances.Where(b => !b.Match).OrderByDescending(b => Math.Abs(b.Diff)).Take(15))
                verify.Add($"   ⚠ {(b.IsStore ? "매출처" : "매입처")} {b.Name}: 예전 {b.Source:N0}원 / 바로장부 {b.App:N0}원");
            // Tax invoice totals are listed whether or not they match; a mismatch gets the warning
            // mark, which Render then draws in dark red.
            foreach (var t in imp.Tax)
                verify.Add($"   {(t.Match ? "✔" : "⚠")} {t.Direction} 세금계산서 예전 {t.SourceCount:N0}장 {t.SourceTotal:N0}원 / 바로장부 {t.AppCount:N0}장 {t.AppTotal:N0}원");
        }
        // This is reached only when there are no imports at all; an import with no mismatches
        // still contributes its summary line.
        if (verify.Count == 0) verify.Add("가져온 기존 자료가 없습니다.");
        doc.Sections.Add(new("2. 가져온 자료와 검증", verify));

        // 3. 설정 — 한 일 목록
        doc.Sections.Add(new("3. 맞춤 설정", h.Done.Count > 0
            ? h.Done.Select(d => $"✔ {d}").ToList()
            : ["설정한 것이 없습니다."]));

        // 4. 적용 — 적용했으면 그 결과와 줄들, 아직이면 그렇다고 적는다.
        List<string> applyLines;
        if (applied is not null)
        {
            // T is replaced by a space and the text is cut to at most 16 characters. Replace keeps
            // the length, so the Min guard lets a shorter timestamp through whole instead of
            // throwing.
            var head = applied.Ok
                ? $"✔ {applied.AppliedAt.Replace('T', ' ')[..Math.Min(16, applied.AppliedAt.Length)]} 이 PC에 적용함"
                : $"✖ 적용 못 함: {applied.Error}";
            applyLines = [head, .. applied.Lines.Select(l => $"   {l}")];
        }
        else applyLines = ["아직 고객 PC에 적용하지 않았습니다."];
        doc.Sections.Add(new("4. 고객 PC 적용", applyLines));

        // 5. 남은 일 — 손으로 해야 할 것. 없으면 "없다"고 적는다.
        doc.Sections.Add(new("5. 남은 일", h.Remaining.Count > 0
            ? h.Remaining.Select(r => $"□ {r}").ToList()
            : ["남은 일이 없습니다."]));

        // 6. 받은 곳에 드리는 말 — 고정 문구.
        doc.Sections.Add(new("6. 사장님께 드리는 안내",
        [
            "· 바로장부는 켤 때마다 장부를 자동으로 백업합니다. 바깥 백업(USB·NAS)을 정했으면 그곳에도 복사됩니다.",
            "· 프로그램은 켤 때 새 판이 있으면 알아서 업데이트합니다. 업데이트 중에는 끄지 마세요.",
            "· 거래명세서가 이상하게 찍히면 [인쇄] 창에서 프린터와 양식(A4·A5·영수증)을 확인하세요.",
            "· 모르는 것이 있으면 [도움말 > 원격지원 요청]을 누르고 아래 번호로 전화 주세요.",
            "· 예전 프로그램 자료는 지우지 말고 한 달쯤 그대로 두세요(혹시 비교할 일이 있을 때).",
        ]));
        return doc;
    }

    /// <summary>페이지 이미지 → PDF. 한글이 깨질 수 없다(글꼴 대신 그림).</summary>
    internal static byte[] Render(Doc doc)
    {
        // The bitmaps are collected outside the try so the finally can dispose every page, even
        // when drawing or ImagePdf.Build throws.
        var pages = new List<Bitmap>();
        try
        {
        using var titleFont = new Font("맑은 고딕", 20f, FontStyle.Bold, GraphicsUnit.Point);
        using var sectionFont = new Font("맑은 고딕", 12.5f, FontStyle.Bold, GraphicsUnit.Point);
        using var bodyFont = new Font("맑은 고딕", 11f, FontStyle.Regular, GraphicsUnit.Point);
        using var noteFont = new Font("맑은 고딕", 13f, FontStyle.Regular, GraphicsUnit.Point);
        using var smallFont = new Font("맑은 고딕", 8.5f, FontStyle.Regular, GraphicsUnit.Point);

        float y = 0;
        Bitmap? page = null;
        Graphics? g = null;

        // Starts a page: disposes the previous Graphics, makes a white bitmap, resets y to the top
        // margin and draws the footer. pages.Count already includes the new page, so the first
        // footer reads page 1.
        void NewPage()
        {
            g?.Dispose();
            page = new Bitmap(W, H);
            page.SetResolution(Dpi, Dpi);
            pages.Add(page);
            g = Graphics.FromImage(page);
            g.Clear(Color.White);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            y = Margin;
            // 매장명과 쪽번호를 모든 쪽에 — 종이가 뒤섞여도 알 수 있게
            g.DrawString($"{doc.Store} · 세팅 인계서 · {pages.Count}쪽", smallFont, Brushes.Gray, Margin, H - 70);
        }
        NewPage();
        // ReSharper disable AccessToModifiedClosure — 클로저에서 NewPage()로 g/y를 교체
        float LineHeight(Font f) => f.GetHeight(Dpi) * 1.25f;
        // Measures the wrapped height at the available width and, if the block would cross the
        // bottom margin, starts a new page first. It then advances y by the larger of that height
        // and 80% of the line pitch, plus 6 pixels, so even an empty string takes space.
        void PutText(string text, Font f, Brush b, float indent = 0)
        {
            var w = W - Margin * 2 - indent;
            var size = g!.MeasureString(text, f, (int)w);
            if (y + size.Height > H - Margin) NewPage();
            g.DrawString(text, f, b, new RectangleF(Margin + indent, y, w, size.Height + 4));
            y += Math.Max(size.Height, LineHeight(f) * 0.8f) + 6;
        }

        PutText("바로장부 세팅 인계서", titleFont, Brushes.Black);
        y += 6;
        PutText($"매장: {doc.Store}" + (doc.Biz.Length > 0 ? $"  (사업자번호 {doc.Biz})" : ""), bodyFont, Brushes.Black);
        PutText($"PC: {doc.PcName}   ·   세팅한 날: {doc.Date}", bodyFont, Brushes.Black);
        PutText($"세팅한 곳: {(doc.Operator.Length > 0 ? doc.Operator : "바로장부")}" + (doc.OperatorPhone.Length > 0 ? $"  ☎ {doc.OperatorPhone}" : ""), bodyFont, Brushes.Black);
        y += 10;
        g.DrawLine(Pens.Silver, Margin, y, W - Margin, y);
        y += 16;

        foreach (var s in doc.Sections)
        {
            // Breaks early when fewer than three section-font lines of room remain, so a section
            // title is not left alone at the bottom of a page.
            if (y + LineHeight(sectionFont) * 3 > H - Margin) NewPage();
            PutText(s.Title, sectionFont, Brushes.Black);
            foreach (var line in s.Lines)
                PutText(line, s.Title.StartsWith("6.", StringComparison.Ordinal) ? noteFont : bodyFont,
                    line.Contains('⚠') || line.Contains('✖') ? Brushes.DarkRed : Brushes.Black, indent: 16);
            y += 14;
        }
        // 받은 쪽·세팅한 쪽 서명칸
        y += 20;
        PutText("받은 사람: ____________________ (서명)            세팅한 사람: ____________________ (서명)", bodyFont, Brushes.Black);
        // Only the last Graphics is still live here, because NewPage disposed each earlier one;
        // the bitmaps themselves are disposed in the finally after the PDF bytes are built.
        g!.Dispose();
        // ReSharper restore AccessToModifiedClosure

        return ImagePdf.Build(pages, 0.48f, 88L);
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    internal sealed record Section(string Title, List<string> Lines);

    internal sealed class Doc
    {
        public string Store { get; init; } = "";
        public string Biz { get; init; } = "";
        public string PcName { get; init; } = "";
        /// <summary>
        /// This is set when the Doc is constructed, so the printed date is the moment Build runs,
        /// in Korean year-month-day form.
        /// </summary>
        public string Date { get; init; } = DateTime.Now.ToString("yyyy년 M월 d일");
        public string Operator { get; init; } = "";
        public string OperatorPhone { get; init; } = "";
        public List<Section> Sections { get; } = [];
    }
}
