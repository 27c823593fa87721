/*
 * Evens out uneven lighting on a receipt photo and increases contrast, returning a new 32-bit
 * bitmap that the caller owns and leaving the source untouched. Enhance reads the pixels into an
 * int array with Read, takes the brightest luma in each 8×8 cell as a coarse background map,
 * widens that map with MaxFilter and smooths it with BoxBlur. It then scales all three channels of
 * every pixel by the same factor, so paper lands near 245, and applies Tone's S-curve before Write
 * copies the result out.
 */
namespace JalvaTec;

/// <summary>
/// 영수증 사진의 조명 얼룩·그림자를 고르게 펴고 글씨 대비를 높인다.
/// 8×8 칸마다 가장 밝은 값을 배경으로 잡아 그 밝기로 나눠 정규화하고 S자 톤 곡선을 입힌다.
/// 그레이스케일로 바꾸지 않고 색은 그대로 둔다.
/// </summary>
internal static class ReceiptEnhance
{
    public static System.Drawing.Bitmap Enhance(System.Drawing.Bitmap src)
    {
        // 1) 32비트 ARGB 로 다시 그려 픽셀을 읽는다
        int w = src.Width, h = src.Height;
        // Redrawing gives a known 32bpp ARGB layout whatever the source format, so Read can treat
        // every pixel as a single int.
        using var draw = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(draw)) g.DrawImage(src, 0, 0, w, h);
        int[] pix = Read(draw);          // 0xAARRGGBB

        // 2) 칸마다 가장 밝은 값 → 최대 필터 → 흐림으로 배경 밝기를 추정
        const int cell = 8;
        // Pixels past the last full cell are mapped to the last row or column of cells. Clamping
        // inside the loop also covers images smaller than 8 pixels.
        int cols = Math.Max(1, w / cell), rows = Math.Max(1, h / cell);
        var hi = new float[cols * rows];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                float m = 0f;
                for (int j = 0; j < cell; j++)
                    for (int i = 0; i < cell; i++)
                    {
                        int x = Math.Min(w - 1, c * cell + i), y = Math.Min(h - 1, r * cell + j);
                        int p = pix[y * w + x];
                        m = Math.Max(m, Luma(p));
                    }
                hi[r * cols + c] = m;            // 로컬 배경(가장 밝은 값)
            }
        // The radius grows with image size. A 1200×1600 image has 150×200 cells, so dr = 12 and
        // the blur radius is 24. The max filter spreads paper brightness over cells that ink
        // covers entirely, before the blur smooths out the blocky steps.
        int dr = Math.Max(2, Math.Min(cols, rows) / 12);
        var bg = BoxBlur(MaxFilter(hi, cols, rows, dr), cols, rows, dr * 2);

        // 3) 배경 밝기로 정규화한 뒤 S자 톤 곡선
        var outp = new int[pix.Length];
        const float kCap = 245f;          // 배경을 이 밝기로 맞춘다
        for (int y = 0; y < h; y++)
        {
            int row = Math.Min(rows - 1, y / cell);
            for (int x = 0; x < w; x++)
            {
                // The floor of 40 caps the gain at 245/40 ≈ 6.1 in very dark areas. For a
                // background of 196 the gain is 1.25, so paper at 196 becomes 245 and ink at 80
                // becomes 100 before the tone curve.
                float back = Math.Max(40f, bg[row * cols + Math.Min(cols - 1, x / cell)]);
                int p = pix[y * w + x];
                float s = kCap / back;
                // Alpha is forced to opaque. Each channel is scaled independently, with the same
                // factor.
                outp[y * w + x] = unchecked((int)0xFF000000)
                                | (Tone((p >> 16 & 255) * s) << 16)
                                | (Tone((p >> 8 & 255) * s) << 8)
                                | Tone((p & 255) * s);
            }
        }

        var outBmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        Write(outBmp, outp);
        return outBmp;
    }

    private static float Luma(int c) => 0.299f * (c >> 16 & 255) + 0.587f * (c >> 8 & 255) + 0.114f * (c & 255);

    /// <summary>0~255 입력을 S자 곡선으로 바꿔 0~255 정수로 돌려준다.</summary>
    private static int Tone(float v)
    {
        v = Math.Clamp(v, 0f, 255f) / 255f;
        // The midpoint 0.5 stays fixed, while lower values are pushed down and higher values up.
        // An input of 64 (0.25) gives 0.5·0.5^1.12 ≈ 0.230, so 59, and 245 becomes 248.
        float k = v < 0.5f ? 0.5f * MathF.Pow(2f * v, 1.12f)
                           : 1f - 0.5f * MathF.Pow(2f * (1f - v), 1.12f);
        return (int)MathF.Round(Math.Clamp(k, 0f, 1f) * 255f);
    }

    private static float[] MaxFilter(float[] a, int w, int h, int r)
    {
        var t = new float[a.Length]; var o = new float[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // A row pass followed by a column pass equals a (2r+1)-square window. Starting at
                // 0 works because luma is never negative.
                float m = 0; for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++) m = Math.Max(m, a[y * w + i]);
                t[y * w + x] = m;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float m = 0; for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y + r); j++) m = Math.Max(m, t[j * w + x]);
                o[y * w + x] = m;
            }
        return o;
    }

    private static float[] BoxBlur(float[] a, int w, int h, int r)
    {
        var t = new float[a.Length]; var o = new float[a.Length];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0; int n = 0;
                // n counts only in-bounds cells, so the edges average a smaller window instead of
                // treating missing cells as zeros.
                for (int i = Math.Max(0, x - r); i <= Math.Min(w - 1, x + r); i++) { s += a[y * w + i]; n++; }
                t[y * w + x] = s / n;
            }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float s = 0; int n = 0;
                for (int j = Math.Max(0, y - r); j <= Math.Min(h - 1, y + r); j++) { s += t[j * w + x]; n++; }
                o[y * w + x] = s / n;
            }
        return o;
    }

    private static int[] Read(System.Drawing.Bitmap b)
    {
        var d = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var px = new int[b.Width * b.Height];
            for (int y = 0; y < b.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, px, y * b.Width, b.Width);
            return px;
        }
        finally { b.UnlockBits(d); }
    }

    private static void Write(System.Drawing.Bitmap b, int[] px)
    {
        var d = b.LockBits(new System.Drawing.Rectangle(0, 0, b.Width, b.Height),
            System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            for (int y = 0; y < b.Height; y++)
                System.Runtime.InteropServices.Marshal.Copy(px, y * b.Width, d.Scan0 + y * d.Stride, b.Width);
        }
        finally { b.UnlockBits(d); }
    }
}
