/*
 * Builds one year's hygiene-training binder as a PDF: a drawn cover page followed by the stored
 * certificate files, each rendered to a bitmap, JPEG-encoded and joined by ImagePdf.FromJpegs.
 * BuildYearPdf loads the year's certs once and passes the same list to Cover, then resolves each
 * cert's file through db.HygieneCertFile. A file that does not resolve, or a PDF that fails to
 * open, becomes a line in Skipped and the build continues. Thumbnail reuses the same lookup and
 * rendering helpers to give a scaled preview or null.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 위생교육·수료증철 PDF 묶음 — 받아야 할 교육 표시 + 등록 수료증 첨부.
///
/// 필수 교육은 등록 여부와 무관하게 *받아야 할 것*으로 표시하고, 그 밖의 교육은 등록한 것만 표시.
///
/// 수료증 파일이 보관 후 바뀌었거나 없으면 넣지 않고 그 사실을 목록에 남김.
/// </summary>
internal static class HygieneEduBinder {
    /// <summary>
    /// Pages is the count of JPEG pages added, cover included; Skipped holds one line per
    /// certificate that was left out.
    /// </summary>
    internal sealed record Result(byte[] Pdf, int Pages, List<string> Skipped);

    /// <summary>해 기준 묶음. 커버 + (PDF는 쪽별 한 장, 이미지는 한 장).</summary>
    public static Result BuildYearPdf(AppDb db, int year) {
        List<string> skipped = [];
        List<HygieneCert> certs = db.GetHygieneCerts(year);
        List<ImagePdf.JpegPage> jpegs = [];
        // The cover bitmap is disposed as soon as it is encoded; it uses quality 85, while
        // certificate pages use 80.
        using (var cover = Cover(db, year, certs, DateTime.Today))
            jpegs.Add(ImagePdf.Jpeg(cover, 0.5f, 85));
        // OrderBy is stable, so "정기" certs come first and the rest keep the order GetHygieneCerts
        // returned.
        foreach (var c in certs.OrderBy(c => c.Kind == "정기" ? 0 : 1)) {
            // These certs add nothing to Skipped; they still appear on the cover through the certs
            // list.
            if (c.DocId <= 0) continue;                             // 기록만 있는 교육
            (MeatDocument doc, string path)? f;
            if (db.HygieneCertFile(c) is { } got) f = got;
            else {                                                  // 보관 때와 안 맞으면 넣지 않는다
                skipped.Add(HygieneEduRules.Title(c.Kind) + ": 보관 후 바뀌었거나 없는 파일 — 넣지 않음");
                continue;
            }
            // Example: year 2024, DoneDate "2024-03-05" and an empty Org give "2024년 {title} 수료증 ·
            // 이수 2024-03-05" with no org suffix.
            string head = $"{year}년 {HygieneEduRules.Title(c.Kind)} 수료증 · 이수 {c.DoneDate}" + (c.Org.Length > 0 ? " · " + c.Org : "");
            if (Path.GetExtension(f.Value.path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) {
                int pages;
                // The page count comes from a stream that is closed before rendering starts; any
                // exception adds the exception type name to Skipped and moves on to the next cert.
                try { using var s = File.OpenRead(f.Value.path); pages = PDFtoImage.Conversion.GetPageCount(s); }
                catch (Exception ex) { skipped.Add($"{HygieneEduRules.Title(c.Kind)}: PDF를 열지 못함 ({ex.GetType().Name})"); continue; }
                // The label still shows the full count, so a 45-page file yields "1/45" through
                // "30/45", and the cut is not recorded in Skipped.
                int take = Math.Min(pages, 30);                    // 수료증 PDF는 쪽이 많아도 30쪽까지
                for (int page = 0; page < take; page++) {
                    // The copy gives the render closure this iteration's index instead of the
                    // shared loop variable.
                    int p = page;
                    using var bmp = MeatInspectionPdf.ImagePage($"{head} ({p + 1}/{pages}쪽)", () => MeatInspectionPdf.RenderPdfPage(f.Value.path, p));
                    jpegs.Add(ImagePdf.Jpeg(bmp, 0.5f, 80));
                }
            }
            else {
                // Every extension other than .pdf is loaded as an image.
                using var bmp = MeatInspectionPdf.ImagePage(head, () => MeatInspectionPdf.LoadImage(f.Value.path));
                jpegs.Add(ImagePdf.Jpeg(bmp, 0.5f, 80));
            }
        }
        return new(ImagePdf.FromJpegs(jpegs), jpegs.Count, skipped);
    }

    internal static Bitmap Cover(AppDb db, int year, List<HygieneCert> certs, DateTime today) {
        var (bmp, g) = MeatInspectionPdf.NewPage();
        using (g) {
            using var title = MeatInspectionPdf.F(28, FontStyle.Bold);
            using var sub = MeatInspectionPdf.F(15, FontStyle.Bold);
            using var body = MeatInspectionPdf.F(12.5f);
            using var small = MeatInspectionPdf.F(10.5f);
            using var ok = new SolidBrush(Color.FromArgb(0x16, 0x65, 0x34));
            using var bad = new SolidBrush(Color.FromArgb(0xB9, 0x1C, 0x1C));
            g.DrawString($"{year}년 위생교육·수료증철", title, Brushes.Black, 56f, 80f);
            string co = db.GetSetting("company.name", "").Trim();
            string rep = db.GetSetting("company.representative", "").Trim();
            g.DrawString((co.Length > 0 ? co : "(상호 없음)") + (rep.Length > 0 ? "  ·  대표 " + rep : ""), body, Brushes.DimGray,
                58f, 126);

            float y = 180;
            g.DrawString("받아야 할 교육", sub, Brushes.Black, 56f, y); y += 32;
            // 필수 종류와 등록된 종류를 한 줄씩 — 등록이 없어도 필수 종류는 보인다.
            foreach (string kind in HygieneEduRules.RequiredKinds(db).Union(certs.Select(c => c.Kind)).Distinct()) {
                // With several certs of one kind, the first is shown; a null here selects the red
                // brush.
                var c = certs.FirstOrDefault(c => c.Kind == kind);
                g.DrawString(HygieneEduRules.TitleLong(kind), body, Brushes.Black, 70f, y); y += 24;
                g.DrawString(HygieneEduRules.StatusText(db, c, year, kind, today), body, c is null ? bad : ok,
                    90f, y);
                y += 34;
            }
            y += 10;
            // 자체 종사자 위생교육 기록도 함께 낸다.
            g.DrawString("매장 자체 교육 기록(종사자 위생교육)", sub, Brushes.Black, 56f, y); y += 32;
            // Records are matched by the year prefix of their Date text, so 2024 matches
            // "2024-05-01".
            var edu = db.GetHygieneEdu().Where(e => e.Date.StartsWith(year.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
                .OrderBy(e => e.Date).ToList();
            if (edu.Count == 0) {
                g.DrawString("이 해의 자체 교육 기록 없음", body, Brushes.Gray, 70f, y); y += 26;
            }
            foreach (var e in edu) {
                // Drawing stops past y 1003 so the notice at 1027 stays clear; with 10 records and
                // a stop at index 7, this prints "외 3건".
                if (y > 1003f) { g.DrawString($"… 외 {edu.Count - edu.IndexOf(e)}건", body, Brushes.Gray, 70f, y); break; }
                string line = $"{e.Date} · {e.Hours:0.#}시간 · 대상 {e.Attendees}" + (e.Teacher.Length > 0 ? " · 강사 " + e.Teacher : "");
                g.DrawString(line, body, Brushes.Black, new RectangleF(70f, y, 664f, 22));
                y += 22;
                g.DrawString("   " + e.Content, small, Brushes.DimGray, new RectangleF(70f, y, 664f, 20));
                y += 24;
            }
            g.DrawString("영업자 정기 위생교육: 축산물 위생관리법 시행규칙 제49조 — 매년(시간·대상은 업종별로 확인)\n" +
                         "수료증 원본은 다음 쪽부터 — 바로장부 축산물 서류함에 보관(보관 때 SHA-256 값과 대조해 바뀌지 않은 것만 넣음)",
                small, Brushes.DimGray, new RectangleF(56f, 1027, 684f, 44));
            MeatInspectionPdf.Footer(g, $"{year}년 위생교육·수료증철");
        }
        return bmp;
    }

    /// <summary>카드 미리보기용. PDF면 첫 쪽을 max 크기에 맞춘 그림. 파일이 없거나 읽지 못하면 null.</summary>
    internal static Bitmap? Thumbnail(AppDb db, HygieneCert cert, Size max) {
        // A null lookup fails the pattern and yields null without touching any file.
        if (db.HygieneCertFile(cert) is not (_, var path)) return null;
        // Any load or render failure returns null; the returned bitmap belongs to the caller.
        try {
            using var raw = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase)
                ? MeatInspectionPdf.RenderPdfPage(path, 0) : MeatInspectionPdf.LoadImage(path);
            // For a 1000x2000 source and a 200x200 max, the ratio is 0.1, giving 100x200; smaller
            // sources are scaled up, and Max(1) keeps each side at least one pixel.
            float ratio = Math.Min((float)max.Width / raw.Width, (float)max.Height / raw.Height);
            int w = Math.Max(1, (int)(raw.Width * ratio)), h = Math.Max(1, (int)(raw.Height * ratio));
            var bmp = new Bitmap(w, h);
            using var g = Graphics.FromImage(bmp);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(raw, 0, 0, w, h);
            return bmp;
        }
        catch (Exception) { return null; }
    }
}
