/*
 * Builds an image-only PDF in memory, one picture per page. Each bitmap is JPEG-encoded into a
 * JpegPage, and FromJpegs turns every page into three objects: an image XObject holding the JPEG
 * bytes under DCTDecode, a content stream that scales the image to the page, and the page itself.
 * It then fills the reserved catalog and page-tree objects, writes all objects in order while
 * recording their byte offsets, and closes with the cross-reference table and trailer.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;

namespace JalvaTec;

// 장(Bitmap)을 JPEG로 묶은 PDF를 바이트로 만든다.
internal static class ImagePdf
{
    // pointsPerPixel은 픽셀을 PDF 포인트로 옮기는 배율이다.
    public static byte[] Build(IReadOnlyList<Bitmap> bitmaps, float pointsPerPixel, long jpegQuality = 85)
    {
        if (bitmaps.Count == 0) throw new ArgumentException("장이 없습니다", nameof(bitmaps));
        // Select is lazy, so each bitmap is encoded only as FromJpegs enumerates it.
        return FromJpegs(bitmaps.Select(bmp => Jpeg(bmp, pointsPerPixel, jpegQuality)));
    }

    internal sealed record JpegPage(byte[] Data, int Width, int Height, float PointsPerPixel);

    internal static JpegPage Jpeg(Bitmap bmp, float pointsPerPixel, long jpegQuality = 85)
    {
        // First throws if no JPEG encoder is registered.
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var ep = new EncoderParameters(1);
        ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, jpegQuality);
        using var ms = new MemoryStream();
        bmp.Save(ms, encoder, ep);
        return new JpegPage(ms.ToArray(), bmp.Width, bmp.Height, pointsPerPixel);
    }

    static byte[] Concat(params byte[][] parts)
    {
        var all = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var p in parts)
        {
            Buffer.BlockCopy(p, 0, all, at, p.Length);
            at += p.Length;
        }
        return all;
    }

    // PDF에 적힌 장수를 읽는다.
    internal static int PageCount(byte[] pdf)
    {
        // Only the first "/Count N" match counts; with no match the result is 0.
        var m = System.Text.RegularExpressions.Regex.Match(
            System.Text.Encoding.ASCII.GetString(pdf), @"/Count (\d+)");
        return m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
    }

    internal static byte[] FromJpegs(IEnumerable<JpegPage> pages)
    {
        byte[] B(string s) => Encoding.ASCII.GetBytes(s);
        string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
        var objects = new List<byte[]>();
        // Object IDs are the list index plus one, so objects[i] is later written as object i+1.
        int Add(byte[] body) { objects.Add(body); return objects.Count; } // 1-based 객체 ID
        // IDs 1 and 2 are reserved up front so every page can refer to its parent as "2 0 R"
        // before the Kids list is known.
        Add(Array.Empty<byte>()); // 1: Catalog (나중에 채움)
        Add(Array.Empty<byte>()); // 2: Pages (나중에 채움)
        var pageIds = new List<int>();
        foreach (var (bytes, w, h, ppp) in pages)
        {
            // At 0.75 points per pixel, an 800×600 image gives a 600×450 point page.
            var pw = w * ppp; var ph = h * ppp;
            var img = Add(Concat(
                B($"<< /Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {bytes.Length} >>\nstream\n"),
                bytes, B("\nendstream")));
            // The cm matrix stretches the unit-square image to the full page, for example "q 600 0
            // 0 450 0 0 cm /Im3 Do Q".
            var content = B($"q {F(pw)} 0 0 {F(ph)} 0 0 cm /Im{img} Do Q");
            var contents = Add(Concat(
                B($"<< /Length {content.Length} >>\nstream\n"), content, B("\nendstream")));
            var page = Add(B(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(pw)} {F(ph)}] /Resources << /XObject << /Im{img} {img} 0 R >> >> /Contents {contents} 0 R >>"));
            pageIds.Add(page);
        }
        // The check comes after the loop because an enumerable's count is known only once it has
        // been read.
        if (pageIds.Count == 0) throw new ArgumentException("장이 없습니다", nameof(pages));
        objects[0] = B("<< /Type /Catalog /Pages 2 0 R >>");
        objects[1] = B($"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(p => $"{p} 0 R"))}] /Count {pageIds.Count} >>");
        using var outp = new MemoryStream();
        void W(byte[] b) => outp.Write(b, 0, b.Length);
        W(B("%PDF-1.4\n%âãÏÓ\n"));
        var offsets = new List<long>();
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is taken before the "N 0 obj" header, which is where the xref entry must
            // point.
            offsets.Add(outp.Position);
            W(B($"{i + 1} 0 obj\n"));
            W(objects[i]);
            W(B("\nendobj\n"));
        }
        var xref = outp.Position;
        var sb = new StringBuilder();
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets)
            sb.Append(off.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        W(B(sb.ToString()));
        return outp.ToArray();
    }
}
