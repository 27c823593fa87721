using ImgDrawing = System.Drawing.Imaging;
using PdfDrawing = PdfSharp.Drawing;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 원천징수 세액감면 신청서 직인 합성·병합.
/// 위치 = 정규화 좌표(x=중심비, y=중심 세로비, size=쪽 폭 대비 길이비) → DB <c>docstamp.withholding.pos</c>.
/// </summary>
internal static class DocStamp
{
    public const string PosKey = "docstamp.withholding.pos";
    public static readonly (float X, float Y, float Size) DefaultPos = (0.876f, 0.87f, 0.095f);
    /// <summary>PDF 쪽 렌더 크기(픽셀).</summary>
    public const int RenderLong = 2339;

    public static (float X, float Y, float Size) LoadPos(AppDb db)
    {
        var p = db.GetSetting(PosKey, "").Split(',');
        // Anything other than three invariant-culture numbers with x and y strictly between 0 and
        // 1 and size between 0.02 and 0.4 falls back to the default position.
        if (p.Length == 3
            && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
            && float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            && x > 0 && x < 1 && y > 0 && y < 1 && s > 0.02f && s < 0.4f)
            return (x, y, s);
        return DefaultPos;
    }

    /// <summary>
    /// Uses invariant culture so a comma decimal separator cannot break the comma split in LoadPos.
    /// Values keep at most four decimals.
    /// </summary>
    public static void SavePos(AppDb db, (float X, float Y, float Size) p) =>
        db.SaveSetting(PosKey, $"{p.X.ToString("0.####", CultureInfo.InvariantCulture)},{p.Y.ToString("0.####", CultureInfo.InvariantCulture)},{p.Size.ToString("0.####", CultureInfo.InvariantCulture)}");

    /// <summary>대상(이미지/PDF) → 쪽별 Bitmap. PDF는 쪽별 렌더, 이미지는 불투명 캔버스(직인 비침 방지).</summary>
    public static List<Bitmap> LoadPages(string path)
    {
        if (DocCabinet.IsPdf(path))
        {
            var n = DocCabinet.PdfPageCount(path);
            // The returned bitmaps belong to the caller to dispose.
            return Enumerable.Range(0, n).Select(i => DocCabinet.RenderPdfPage(path, i, RenderLong)).ToList();
        }
        using var img = StampImage.LoadArgb(path);
        // The white canvas keeps transparent parts of the source from showing through around the
        // seal.
        var opaque = new Bitmap(img.Width, img.Height);
        using (var g = Graphics.FromImage(opaque)) { g.Clear(Color.White); g.DrawImage(img, 0, 0, img.Width, img.Height); }
        return [opaque];
    }

    /// <summary>쪽 Graphics에 직인 합성(비율·상대위치 그대로, 불투명 0.93).</summary>
    public static void Stamp(Graphics g, Size page, Image stamp, (float X, float Y, float Size) pos)
    {
        var side = pos.Size * page.Width;
        // Fits the seal inside a side×side square while keeping its aspect ratio. For a 2000 px
        // page, size 0.095 gives side 190; a 400×200 seal scales by 0.475 to 190×95.
        var s = Math.Min(side / stamp.Width, side / stamp.Height);
        var tw = stamp.Width * s; var th = stamp.Height * s;
        var cx = pos.X * page.Width; var cy = pos.Y * page.Height;
        using var attrs = new ImgDrawing.ImageAttributes();
        attrs.SetColorMatrix(new ImgDrawing.ColorMatrix { Matrix33 = 0.93f });
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // Centred on (cx, cy); the float-to-int casts truncate.
        g.DrawImage(stamp, new Rectangle((int)(cx - tw / 2), (int)(cy - th / 2), (int)tw, (int)th),
            0, 0, stamp.Width, stamp.Height, GraphicsUnit.Pixel, attrs);
    }

    /// <summary>이미지 쪽들 + 직인 1쪽 → PDF(화질 90).</summary>
    public static byte[] BuildPdf(IReadOnlyList<Bitmap> pages, Image stamp, (float X, float Y, float Size) pos)
    {
        var composed = new List<Bitmap>();
        try
        {
            for (var i = 0; i < pages.Count; i++)
            {
                // Works on a copy so the caller's pages stay unstamped, and only the first page
                // gets the seal.
                var c = new Bitmap(pages[i]);
                if (i == 0) using (var g = Graphics.FromImage(c)) Stamp(g, c.Size, stamp, pos);
                composed.Add(c);
            }
            // Points per pixel, so the first page becomes 595.32 pt wide and later pages use the
            // same scale.
            return ImagePdf.Build(composed, 595.32f / pages[0].Width, 90L);
        }
        finally { foreach (var c in composed) c.Dispose(); }
    }

    /// <summary>
    /// 원본 PDF 첫 쪽 위에 직인을 덧그리는 경로 — 본문은 래스터화하지 않고 그대로 둔다.
    /// 쪽 크기 비례로 위치를 잡으므로 A4가 아닌 쪽에도 맞는다.
    /// 회전된 쪽이나 MediaBox와 다른 CropBox를 가진 PDF는 null을 돌려 호출부가 래스터 경로로 본다.
    /// </summary>
    public static byte[]? OverlayPdf(string path, Image stamp, (float X, float Y, float Size) pos)
    {
        if (!DocCabinet.IsPdf(path)) return null;
        // Any failure except out-of-memory returns null, so the caller can fall back to the raster
        // path.
        try
        {
            using var original = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            if (original.PageCount == 0) return null;
            var page = original.Pages[0];
            if (page.Rotate % 360 != 0) return null; // 페이지 회전은 벡터 좌표 조작과 맞지 않음
            // CropBox가 MediaBox와 0.5pt 이상 다르면 좌표계가 다른 구성으로 보고 포기.
            var mb = page.MediaBox;
            if (page.Elements.ContainsKey("/CropBox"))
            {
                var cb = page.CropBox;
                if (cb.IsEmpty || Math.Abs(cb.X1 - mb.X1) > 0.5 || Math.Abs(cb.Y1 - mb.Y1) > 0.5
                    || Math.Abs(cb.X2 - mb.X2) > 0.5 || Math.Abs(cb.Y2 - mb.Y2) > 0.5)
                    return null;
            }
            var w = page.Width.Point;
            var h = page.Height.Point;
            var side = pos.Size * w;
            // Example: size 0.095 on a 595 pt page gives a side of about 56.5 pt, which makes a
            // buffer of about 235 px. The buffer is never smaller than 64 px.
            var px = Math.Max(64, (int)Math.Round(side / 72.0 * 300)); // 직인 포인트 크기 기준 300dpi 버퍼
            using var hard = new Bitmap(px, px, ImgDrawing.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(hard))
            {
                g.Clear(Color.Transparent);
                // The seal fills the square buffer and keeps its aspect ratio, leaving transparent
                // margins.
                Stamp(g, new Size(px, px), stamp, (0.5f, 0.5f, 1f));
            }
            // Append draws over the existing page content instead of replacing it.
            using var gfx = PdfDrawing.XGraphics.FromPdfPage(page, PdfDrawing.XGraphicsPdfPageOptions.Append);
            using var png = new MemoryStream();
            hard.Save(png, ImgDrawing.ImageFormat.Png);
            png.Position = 0;
            using var xi = PdfDrawing.XImage.FromStream(png);
            var s = pos.Size * w;
            // This uses the same centre ratios as Stamp. The square buffer goes into an s×s box,
            // so the seal keeps its proportions.
            gfx.DrawImage(xi, pos.X * w - s / 2, pos.Y * h - s / 2, s, s);
            using var ms = new MemoryStream();
            // 네 좌표가 모두 0인 페이지 박스는 제거.
            foreach (var key in new[] { "/CropBox", "/BleedBox", "/TrimBox", "/ArtBox" })
            {
                if (page.Elements.GetValue(key) is PdfSharp.Pdf.PdfArray arr && arr.Elements.Count == 4
                    && arr.Elements.All(e => e is PdfSharp.Pdf.PdfInteger i && i.Value == 0
                                          || e is PdfSharp.Pdf.PdfReal r && r.Value == 0))
                    page.Elements.Remove(key);
            }
            // Passing false leaves the stream open so it can be read right after.
            original.Save(ms, false);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }
}
