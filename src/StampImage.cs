using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 도장 이미지 처리 — 사진이 아니라 붉은 도장의 <b>번짐</b>을 분리해 낸다.
/// 잉크가 종이에 번지면 가장자리가 그라데이션이 되고, 배경을 그냥 지우면 글자가 죽는다.
/// 그래서 채도 기반이 아니라 <b>밝기 상한</b> 방식이다(기본 임계값 200 기준):
/// min(R,G,B) ≥ 200 → 완전 배경(투명), ≤ 168 → 도장 잉크(불투명), 그 사이 → 밝기로 따지는 알파(32단 소프트 램프).
/// </summary>
internal static class StampImage
{
    public const int DefaultThreshold = 200;
    public const int MinThreshold = 120;
    public const int MaxThreshold = 250;
    /// <summary>
    /// With threshold 200, min channel 168..200 fades from opaque to transparent.
    /// </summary>
    private const int Soft = 32;                           // 임계값 아래로 번짐을 잡는 폭(밝기 단계)

    /// <summary>파일을 메모리로 읽은 뒤 32비트 ARGB로 변환한다(파일을 잠그지 않는다).</summary>
    public static Bitmap LoadArgb(string path)
    {
        // Reading into memory first lets the file handle close at once. ToArgb copies the pixels
        // before the stream is disposed.
        var bytes = File.ReadAllBytes(path);
        using var ms = new MemoryStream(bytes);
        using var img = Image.FromStream(ms);
        return ToArgb(img);
    }

    /// <summary>PNG/JPG 어떤 형식이든 LockBits 가능한 32비트 ARGB(96dpi)로.</summary>
    public static Bitmap ToArgb(Image img)
    {
        var dst = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
        // A fixed 96 dpi keeps later DrawImage calls from rescaling by the source's own DPI.
        dst.SetResolution(96f, 96f);
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.Transparent);
        // Any input pixel format becomes 32bpp ARGB, so the LockBits passes can assume 4 bytes per
        // pixel.
        g.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height));
        return dst;
    }

    /// <summary>배경 제거 → 콘텐츠에 맞춰 자르기 → 긴 변 600px 이하로 축소.</summary>
    public static Bitmap Process(Bitmap src, int threshold)
    {
        // The crop reads alpha, so background removal must come first. Downscaling last keeps full
        // resolution through both passes.
        using var cleared = RemoveBackground(src, threshold);
        using var cropped = CropToContent(cleared);
        return Fit(cropped, 600);
    }

    /// <summary>
    /// 배경 픽셀의 알파를 0으로. 색조·채도로는 분리할 수 없다 — 채도로 지우면 번짐이 잘리고
    /// 남은 잉크 가장자리가 "반투명 핑크 테두리"로 보인다.
    /// min(R,G,B) ≥ 임계값이면 어차피 흰색이라 보이지도 않으면서 번짐까지 살린다.
    /// </summary>
    public static Bitmap RemoveBackground(Bitmap src, int threshold)
    {
        // Clamped here too, so callers that skip StampConfig get the same range.
        threshold = Math.Clamp(threshold, MinThreshold, MaxThreshold);
        using var bmp = ToArgb(src);
        var w = bmp.Width;
        var h = bmp.Height;
        var rect = new Rectangle(0, 0, w, h);
        var data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        // Rows are addressed by Stride, not w*4.
        var bytes = new byte[data.Stride * h];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        bmp.UnlockBits(data);

        // 번짐 픽셀은 흰 종이와 잉크가 섞인 색이다. 알파만 낮추고 색을 그대로 두면 가장자리가 옅게 보이므로,
        // 알파와 함께 색도 잉크 쪽으로 되돌린다 — c′ = 255 − (255 − c)/α.
        byte Unmix(int c, float a) => (byte)Math.Clamp(Math.Round(255 - (255 - c) / a), 0, 255);
        for (var y = 0; y < h; y++)
        {
            var row = y * data.Stride;
            for (var x = 0; x < w; x++)
            {
                var i = row + x * 4;
                // Format32bppArgb is laid out in memory as B, G, R, A.
                int b = bytes[i], g = bytes[i + 1], r = bytes[i + 2], a = bytes[i + 3];
                var minC = Math.Min(r, Math.Min(g, b));                   // 가장 어두운 채널
                // Example at threshold 200: minC 184 gives mix (200−184)/32 = 0.5.
                var mix = minC >= threshold ? 0f :                        // 거의 흰색 → 완전 배경
                          minC <= threshold - Soft ? 1f :               // 도장 잉크 → 원본 그대로
                          (threshold - minC) / (float)Soft;             // 번짐(가장자리) → 밝기로 따지는 알파
                // Transparent pixels get a fixed white colour instead of leftover paper tones.
                if (mix <= 0) { bytes[i] = bytes[i + 1] = bytes[i + 2] = 255; bytes[i + 3] = 0; continue; }
                // Here mix is strictly between 0 and 1, so Unmix never divides by zero. Example:
                // c=220, mix 0.5 gives 255 − 35/0.5 = 185.
                if (mix < 1)
                {
                    bytes[i] = Unmix(b, mix);                              // 번짐은 남기고 잉크색으로 복원
                    bytes[i + 1] = Unmix(g, mix);
                    bytes[i + 2] = Unmix(r, mix);
                }
                // The original alpha is multiplied, so input that is already transparent stays
                // transparent.
                bytes[i + 3] = (byte)Math.Clamp(Math.Round(a * mix), 0, 255);
            }
        }
        // Same size and format as the source, so its Stride matches the buffer copied back.
        var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        dst.SetResolution(96f, 96f);
        var outData = dst.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bytes, 0, outData.Scan0, bytes.Length);
        dst.UnlockBits(outData);
        return dst;
    }

    /// <summary>알파 바운딩박스(+여백 <paramref name="pad"/>)만 남기고 잘라낸다(투명 여백 제거 — 인쇄 시 크기를 계산하기 쉽게).</summary>
    public static Bitmap CropToContent(Bitmap src, int pad = 2)
    {
        using var bmp = ToArgb(src);
        var w = bmp.Width;
        var h = bmp.Height;
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var bytes = new byte[data.Stride * h];
        Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
        bmp.UnlockBits(data);

        var minX = w; var minY = h; var maxX = -1; var maxY = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                if (bytes[y * data.Stride + x * 4 + 3] > 24)
                {
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                }
        // maxX is still −1 when no pixel passed the alpha test.
        if (maxX < 0) return ToArgb(bmp);                  // 전부 배경이면 전체를 그대로 돌려준다
        // FromLTRB's right and bottom are exclusive, hence +1. The padding is clamped to the image
        // bounds.
        var rect = Rectangle.FromLTRB(Math.Max(0, minX - pad), Math.Max(0, minY - pad),
            Math.Min(w, maxX + 1 + pad), Math.Min(h, maxY + 1 + pad));
        return bmp.Clone(rect, PixelFormat.Format32bppArgb);
    }

    /// <summary>긴 변이 max를 넘으면 그에 맞춰 줄인 32비트 ARGB(고품질 보간, 확대는 하지 않는다).</summary>
    public static Bitmap Fit(Image src, int max)
    {
        // s is capped at 1, so images are never enlarged. Example: 3000×2000 with max 600 gives
        // s=0.2, so 600×400.
        var s = Math.Min(1f, max / (float)Math.Max(src.Width, src.Height));
        // Math.Max(1, …) keeps an extreme aspect ratio from producing a zero-pixel side.
        var w = Math.Max(1, (int)Math.Round(src.Width * s));
        var h = Math.Max(1, (int)Math.Round(src.Height * s));
        var dst = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        dst.SetResolution(96f, 96f);
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.Transparent);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(src, new Rectangle(0, 0, w, h));
        return dst;
    }
}
