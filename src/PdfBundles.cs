using System.Drawing;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// PDF 묶음 나누기 — 쪽들을 이웃 쪽과 견줘 묶음(전표)을 자동으로 잡고, 묶음을 합치고 나누고, 묶음마다 PDF로 뽑아낸다.
/// 한 PDF가 여러 거래처의 전표를 품은 "섞인 PDF"를 쪽별로 나누는 데 쓴다.
/// 같은 묶음의 쪽은 업체(사업자번호·상호)·날짜·합계행 유무로 판단한다 — 앞 쪽이 합계행으로 닫히면 그 다음 쪽은 새 전표의 앞쪽.
/// </summary>
internal static class PdfBundles
{
    public const string SplitStatus = "영역으로 나눔";

    /// <summary>
    /// 속성의 쪽들을 사람이 읽는 말로 — 1~3쪽으로 이어지면 1~3쪽, 떨어져 있으면 3, 1, 8쪽으로, 하나면 3쪽으로.
    /// </summary>
    internal static string PagesText(IEnumerable<string> keys)
    {
        var p = keys.ToList();
        var pages = p.Select(k => int.TryParse(k, out var n) ? n : -1).ToList();
        // Only all-positive numeric keys rising in steps of one give a range, e.g. 1,2,3 gives
        // "1~3쪽". Keys like "2-0" are listed as given.
        if (p.Count > 1 && pages.All(n => n > 0)
                       && pages.Zip(pages.Skip(1)).All(x => x.Second == x.First + 1))
            return $"{pages[0]}~{pages[^1]}쪽";
        return string.Join(", ", p) + "쪽";
    }

    private static readonly Regex RegionName = new(@"^([0-9A-F]{24})_(\d{3})_r(\d+)\.jpg$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// 쪽 이미지가 어느 PDF의 몇 쪽인지 — 원본 쪽 이미지는 저장된 원본 경로로, 영역 조각은 같은 폴더의 같은 이름 PDF로 찾는다.
    /// 그 PDF가 없으면 못 찾는다.
    /// </summary>
    internal static (string Pdf, int Page, int Region)? Locate(string imagePath)
    {
        if (PcScanDocument.OriginalOf(imagePath) is { } original)
            return (original.Item1, original.Item2, 0);
        var m = RegionName.Match(Path.GetFileName(imagePath));
        if (!m.Success) return null;
        // The first group names the PDF in the same folder, the second is the three-digit page
        // number and the third the region number.
        var origin = Path.Combine(Path.GetDirectoryName(imagePath)!, m.Groups[1].Value + ".pdf");
        return File.Exists(origin) ? (origin, int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) : null;
    }

    /// <summary>
    /// 각 쪽을 어느 묶음에 넣을지 차례로 짚는다 — 업체를 못 읽은 쪽은 앞 묶음에 붙인다. 그 밖의 쪽은 묶음 첫 쪽과 업체가 같고,
    /// 날짜가 같거나 한쪽 날짜를 못 읽었고, 앞 쪽에 합계행이 없을 때만 같은 묶음이다. 아니면 새 묶음을 연다.
    /// </summary>
    internal static void AutoGroup(IList<PdfBundlePage> pages)
    {
        var next = 0;
        PdfBundlePage? first = null, prev = null;
        foreach (var p in pages)
        {
            var empty = p.Biz.Length == 0 && p.Partner.Length == 0;
            // The very first page has no prev, so it always opens bundle 1. A page with neither
            // Biz nor Partner joins the current bundle whatever its date or total.
            var same = prev != null && first != null
                       && (empty
                           || (SameVendor(first, p) && (p.Date.Length == 0 || first.Date.Length == 0
                               || p.Date == first.Date) && !prev.HasTotal));
            if (!same)
            {
                next++;
                first = p;
            }
            p.Bundle = next;
            prev = p;
        }
    }

    /// <summary>
    /// Business numbers decide when both pages have one; otherwise normalised names decide, and an
    /// empty name never matches.
    /// </summary>
    private static bool SameVendor(PdfBundlePage a, PdfBundlePage b) => a.Biz.Length > 0 && b.Biz.Length > 0
        ? a.Biz == b.Biz : Norm(a.Partner) == Norm(b.Partner) && Norm(a.Partner).Length > 0;

    /// <summary>
    /// Drops company-form marks and whitespace, so "(주)가나 상사" and "가나상사" compare equal.
    /// </summary>
    private static string Norm(string name) => Regex.Replace(name, @"\(주\)|㈜|주식회사|\s", "");

    /// <summary>
    /// 묶음별 요약을 만든다 — 확인할 것을 모으고, 인식 줄수는 묶음의 모든 쪽에서 센다. 금액은 마지막으로 읽힌 합계를 쓰고,
    /// 합계가 없으면 줄 금액(없으면 수량×단가)을 더한다.
    /// </summary>
    internal static List<PdfBundleSummary> Summarize(IEnumerable<PdfBundlePage> pages)
    {
        var list = new List<PdfBundleSummary>();
        foreach (var group in pages.GroupBy(p => p.Bundle).OrderBy(g => g.Key))
        {
            var p = group.OrderBy(x => x.Page).ThenBy(x => x.Region).ToList();
            var checks = new List<string>();
            if (p.Any(x => !x.Read)) checks.Add("아직 안 읽은 쪽");
            var bizNos = p.Select(x => x.Biz).Where(b => b.Length > 0).Distinct().ToList();
            var names = p.Select(x => Norm(x.Partner)).Where(n => n.Length > 0).Distinct().ToList();
            if (bizNos.Count == 0 && names.Count == 0) checks.Add("업체를 못 읽음");
            else if (p.Any(x => x.Read && x.Biz.Length == 0 && x.Partner.Length == 0)) checks.Add("업체 못 읽은 쪽 포함");
            if (bizNos.Count > 1 || (bizNos.Count == 0 && names.Count > 1)) checks.Add("업체가 여럿");
            var dates = p.Select(x => x.Date).Where(d => d.Length > 0).Distinct().ToList();
            if (dates.Count > 1) checks.Add("날짜가 여럿");
            if (p.Count > 1 && p.Any(x => x.Read && x.Date.Length == 0)) checks.Add("날짜 못 읽은 쪽 포함");
            // A total before the last page suggests two vouchers. When every page is read, the
            // last page is left out because its total is expected.
            if (p.Where(x => x.Read).Take(p.Count - 1).Any(x => x.HasTotal)) checks.Add("중간 쪽에 합계 — 전표 둘?");
            if (p.Count > 0 && p[^1].Read && !p[^1].HasTotal) checks.Add("합계 없음");

            var lines = p.SelectMany(x => x.Result?.Items ?? new List<GeminiScanLine>()).ToList();
            // The last positive grand total in page order wins; 0 means none was read.
            var total = p.Select(x => x.Result?.GrandTotal ?? 0m).LastOrDefault(t => t > 0);
            var computed = total > 0 ? total
                : lines.Sum(l => l.Amount != 0 ? l.Amount : l.Quantity * l.UnitPrice);
            var counted = p.FirstOrDefault(x => x.Partner.Length > 0 || x.Biz.Length > 0);
            list.Add(new PdfBundleSummary(group.Key, p, counted?.Partner ?? "",
                counted is null ? "" : InputFormat.BusinessNumber(counted.Biz),
                dates.FirstOrDefault() ?? "", lines.Count, computed, checks));
        }
        // 이웃 묶음과 사업자번호가 한 자리만 다른 묶음 — 스캔에서 잘못 읽혔을 수 있음(같은 거래처 둘을 따로 두지 않게 알림)
        for (var i = 1; i < list.Count; i++)
        {
            var a = ScanChecks.Digits(list[i - 1].BizNo);
            var b = ScanChecks.Digits(list[i].BizNo);
            var pa = Norm(list[i - 1].Partner);
            var pb = Norm(list[i].Partner);
            // Exactly one of ten digits differs, e.g. 1234567890 and 1234567891, and the names
            // match or one is missing.
            if (a.Length == 10 && b.Length == 10 && a.Zip(b).Count(x => x.First != x.Second) == 1
                && (pa == pb || pa.Length == 0 || pb.Length == 0))
            {
                // A middle bundle can be flagged from both neighbours, so the note is added only
                // once.
                if (!list[i].Checks.Contains("사업자번호가 이웃 묶음과 한 자리 다름 — 같은 업체?"))
                    ((List<string>)list[i].Checks).Add("사업자번호가 이웃 묶음과 한 자리 다름 — 같은 업체?");
                if (!list[i - 1].Checks.Contains("사업자번호가 이웃 묶음과 한 자리 다름 — 같은 업체?"))
                    ((List<string>)list[i - 1].Checks).Add("사업자번호가 이웃 묶음과 한 자리 다름 — 같은 업체?");
            }
        }
        return list;
    }

    /// <summary>
    /// 묶음 번호를 쪽 순서대로 1부터 다시 — 묶음을 합치거나 나누면 묶음 번호가 쪽 순서와 어긋난다
    /// </summary>
    internal static void Renumber(IList<PdfBundlePage> pages)
    {
        // Bundles are numbered by first appearance in page order, e.g. bundles 3,1,1,2 in that
        // order become 1,2,2,3.
        var map = pages.OrderBy(p => p.Page).ThenBy(p => p.Region)
            .Select(p => p.Bundle).Distinct()
            .Select((b, i) => (Old: b, New: i + 1))
            .ToDictionary(x => x.Old, x => x.New);
        foreach (var p in pages) p.Bundle = map[p.Bundle];
    }

    /// <summary>앞 쪽의 묶음에 붙임 — 잘못 나뉜 전표를 다시 붙이기. 첫 쪽이거나 범위 밖이면 아무 일도 없다</summary>
    internal static void AttachToPrevious(IList<PdfBundlePage> pages, int index)
    {
        if (index <= 0 || index >= pages.Count) return;
        pages[index].Bundle = pages[index - 1].Bundle;
        Renumber(pages);
    }

    /// <summary>이 쪽부터 새 묶음 — 하나로 묶인 전표를 다시 나누기(두 전표를 한 묶음으로 잡았을 때)</summary>
    internal static void SplitAt(IList<PdfBundlePage> pages, int index)
    {
        if (index <= 0 || index >= pages.Count) return;
        var old = pages[index].Bundle;
        // Max+1 is a number no page uses yet; Renumber then closes the gap.
        var next = pages.Max(p => p.Bundle) + 1;
        // Only the run of following pages still in the old bundle moves; it stops at the first
        // page of another bundle.
        for (var i = index; i < pages.Count && pages[i].Bundle == old; i++) pages[i].Bundle = next;
        Renumber(pages);
    }

    /// <summary>이 묶음의 쪽만 모은 PDF — 쪽 단위 묶음이고 암호화되지 않은 원본이면 쪽을 그대로 옮기고, 아니면 그림으로 만든다</summary>
    internal static byte[] SplitPdf(string pdfPath, IReadOnlyList<PdfBundlePage> pages)
        => SplitPdf(pdfPath, pages, out _);

    /// <summary>
    /// 위와 같되, 나온 PDF가 그림 모음으로 만들어졌는지를 알려 준다(쪽을 그대로 옮겼으면 false)
    /// </summary>
    internal static byte[] SplitPdf(string pdfPath, IReadOnlyList<PdfBundlePage> pages, out bool rasterized)
    {
        rasterized = true;
        // Latin1 maps every byte to one char, so the raw file can be searched for the "/Encrypt"
        // key. An encrypted source always takes the picture route.
        var encrypted = File.Exists(pdfPath) && System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(pdfPath)).Contains("/Encrypt");
        if (pages.All(p => p.Region == 0) && !encrypted)
        {
            // 쪽 단위로만 묶였으면 원본에서 쪽을 옮긴다 — 원본의 해상도와 글자를 그대로 살린다
            try
            {
                byte[] moved;
                using (var source = PdfSharp.Pdf.IO.PdfReader.Open(pdfPath, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                using (var split = new PdfSharp.Pdf.PdfDocument())
                {
                    // Page numbers here are 1-based, while PdfSharp's page list is 0-based.
                    foreach (var p in pages) split.AddPage(source.Pages[p.Page - 1]);
                    using var stream = new MemoryStream();
                    split.Save(stream, false);
                    moved = stream.ToArray();
                }
                // 옮긴 쪽이 원본과 달리 비어 나올 수 있어 쪽마다 잉크를 견준다 — 다르면 그림 경로로
                if (LooksSame(pdfPath, pages, moved))
                {
                    rasterized = false;
                    return moved;
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* 옮기기 실패 → 그림 경로로 */ }
        }
        // Without the source file, every page falls back to its stored image.
        var src = File.Exists(pdfPath) ? File.ReadAllBytes(pdfPath) : null;
        var jpegs = new List<ImagePdf.JpegPage>();
        foreach (var sp in pages)
        {
            SizeF? panel = null;
            if (src != null)
                try { using var ms = new MemoryStream(src); panel = PDFtoImage.Conversion.GetPageSize(ms, sp.Page - 1); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { /* 쪽 크기를 못 읽음 — 기본 폭으로 */ }
            // 원본 쪽이면 원본 PDF에서 200dpi 크기로 다시 그려 JPEG로 넣는다
            if (sp.Region == 0 && src != null && panel is { Width: > 0 and var pw, Height: > 0 and var ph })
                try
                {
                    // Points to 200 dpi pixels: a 595.32 pt wide page gives 595.32 × 200 / 72 =
                    // 1653.67, truncated to 1653 px. The fixed width and height set the output
                    // size, not the Dpi value.
                    int pxW = Math.Max(1, (int)(pw * 200 / 72f)), pxH = Math.Max(1, (int)(ph * 200 / 72f));
                    using var ms = new MemoryStream(src);
                    using var page = PDFtoImage.Conversion.ToImage(ms, sp.Page - 1, false, null,
                        new PDFtoImage.RenderOptions(Dpi: 300, Width: pxW, Height: pxH, WithAnnotations: true, WithFormFill: true));
                    using var data = page.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);
                    // The last argument is points per pixel, so the page keeps its source width in
                    // points.
                    jpegs.Add(new ImagePdf.JpegPage(data.ToArray(), page.Width, page.Height, pw / page.Width));
                    continue;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException) { /* 그리기 실패 → 쪽 이미지로 */ }
            using var img = Image.FromFile(sp.ImagePath);
            using var bmp = new Bitmap(img);
            // For a region piece, Area.Width is used as a fraction of the page width. Without a
            // page size, 595.32 points (A4 width) is used.
            float width = panel is { Width: > 0 } p
                ? p.Width * (sp.Region > 0 && sp.Area is { Width: > 0 } a ? a.Width : 1f)
                : 595.32f;
            jpegs.Add(ImagePdf.Jpeg(bmp, width / bmp.Width, 85));
        }
        return ImagePdf.FromJpegs(jpegs);
    }

    /// <summary>
    /// 만든 PDF가 바탕 PDF의 대상 쪽과 쪽 수가 같고, 원본에 잉크가 있는 쪽이 비어 나오지 않았는지
    /// </summary>
    private static bool LooksSame(string pdfPath, IReadOnlyList<PdfBundlePage> pages, byte[] result)
    {
        // A unique name keeps concurrent checks from sharing one file. A failed delete is ignored.
        var tmp = Path.Combine(Path.GetTempPath(), "bjb_split_check_" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            File.WriteAllBytes(tmp, result);
            if (DocCabinet.PdfPageCount(tmp) != pages.Count) return false;
            for (var i = 0; i < pages.Count; i++)
            {
                using var original = DocCabinet.RenderPdfPage(pdfPath, pages[i].Page - 1, 400);
                using var copy = DocCabinet.RenderPdfPage(tmp, i, 400);
                // Only a page that lost all its ink fails; differing amounts of ink still pass.
                if (Ink(original) > 0 && Ink(copy) == 0) return false;
            }
            return true;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
        finally
        {
            try { File.Delete(tmp); } catch (IOException) { }
        }
    }

    internal static int Ink(Bitmap bmp)
    {
        var dark = 0;
        for (var y = 0; y < bmp.Height; y += 4)
            for (var x = 0; x < bmp.Width; x += 4)
            {
                var c = bmp.GetPixel(x, y);
                // Every fourth pixel in each direction is sampled. R+G+B below 600 of 765 counts
                // as dark, e.g. (200,200,199) sums to 599.
                if (c.R + c.G + c.B < 600) dark++;
            }
        return dark;
    }

    // 쪽 키("2-0", "5-2" 식)의 쪽 번호
    internal static int PageOf(string key) => int.Parse(key.Split('-')[0], CultureInfo.InvariantCulture);

    /// <summary>
    /// 영역을 memo에 담는 글 — [왼,위,오른,아래]를 소수점 셋째 자리까지
    /// </summary>
    internal static string AreaText(RectangleF a) => string.Create(CultureInfo.InvariantCulture,
        $"[{a.Left:0.###},{a.Top:0.###},{a.Right:0.###},{a.Bottom:0.###}]");

    /// <summary>memo의 영역 숫자 — 같은 PDF에 영역 조각이 여럿일 때 어느 조각인지 짚는 귀퉁이 숫자. 숫자가 없으면 null</summary>
    private static readonly Regex AreaRe = new(@"영역 \d+ \[(?<l>[\d.]+),(?<t>[\d.]+),(?<r>[\d.]+),(?<b>[\d.]+)\]",
        RegexOptions.Compiled);

    internal static RectangleF? AreaOf(string memo)
    {
        var m = AreaRe.Match(memo ?? "");
        float F(string g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return m.Success ? RectangleF.FromLTRB(F("l"), F("t"), F("r"), F("b")) : null;
    }

    /// <summary>
    /// 두 영역이 실제로 겹치는지 — 겹치는 부분이 작은 쪽 면적의 20%를 넘으면 겹친다.
    /// 영역을 알 수 없으면 겹친다고 본다
    /// </summary>
    internal static bool Overlaps(RectangleF? a, RectangleF? b)
    {
        if (a is not { } ra || b is not { } rb) return true;
        var overlap = RectangleF.Intersect(ra, rb);
        if (overlap.Width <= 0 || overlap.Height <= 0) return false;
        var smaller = Math.Min(ra.Width * ra.Height, rb.Width * rb.Height);
        // Overlap must exceed 20% of the smaller area, e.g. a 2×2 inside a 10×10 gives 4 > 0.8. A
        // zero-area rectangle counts as overlapping.
        return smaller <= 0 || overlap.Width * overlap.Height > smaller * 0.2f;
    }

    internal static string FileHash12(string path)
    {
        using var stream = File.OpenRead(path);
        // The first 12 hex characters are the first 48 bits of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(stream))[..12];
    }
}
