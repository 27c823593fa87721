/*
 * Turns a file into bytes ready to send to the AI. A PDF passes through unchanged. Any other file
 * is decoded as an image, shrunk so its longer side fits the limit, drawn on white and re-encoded
 * as JPEG at quality 85.
 */
using System.Drawing.Imaging;

namespace JalvaTec;

internal static partial class AiVisionService
{
    /// <summary>읽힐 사진의 긴 변 기본 한도(픽셀) — 글자는 그대로 읽히고 보내는 양은 줄어든다.</summary>
    internal const int DefaultMaxSide = 1600;

    /// <summary>
    /// AI 에 보낼 모양으로 — PDF 는 그대로, 사진은 긴 변을 maxSide(없으면 1600) 안으로 줄여 JPEG 으로.
    /// </summary>
    public static (byte[] Bytes, string Mime) PrepareImage(string path, int? maxSide)
    {
        if (string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            return (File.ReadAllBytes(path), "application/pdf");
        // A null, zero or negative maxSide falls back to 1600.
        var limit = maxSide is > 0 ? maxSide.Value : DefaultMaxSide;
        using var source = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
        // The scale is capped at 1, so small images are never enlarged. For example, 3200×2400
        // with a limit of 1600 gives 0.5, which makes 1600×1200.
        var scale = Math.Min(1.0, (double)limit / Math.Max(source.Width, source.Height));
        // Math.Max keeps a very thin image at least one pixel in each dimension.
        var w = Math.Max(1, (int)Math.Round(source.Width * scale));
        var h = Math.Max(1, (int)Math.Round(source.Height * scale));
        using var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            // The white fill shows through any transparent areas, since JPEG keeps no
            // transparency.
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(source, 0, 0, w, h);
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 85L);
        using var ms = new MemoryStream();
        bmp.Save(ms, jpeg, quality);
        return (ms.ToArray(), "image/jpeg");
    }
}
