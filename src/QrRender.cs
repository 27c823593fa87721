using QRCoder;

namespace JalvaTec;

/// <summary>
/// Draws a QR code with INTEGER module geometry. GDI+ DrawImage from a raw
/// ModuleMatrix picks fractional module positions when the source and
/// destination rectangle ratios differ, which blurs the modules once fit
/// to a small printed size.
/// </summary>
internal static class QrRender
{
    /// <summary>
    /// Integer-module geometry snapped to DEVICE pixels — otherwise printer
    /// and preview scale factors re-introduce fractionals.
    /// Returns false if drawing failed (caller falls back).
    /// </summary>
    public static bool Draw(Graphics g, Rectangle target, string payload)
        => Draw(g, (RectangleF)target, payload);

    public static bool Draw(Graphics g, RectangleF target, string payload)
    {
        try
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
            int modules = data.ModuleMatrix.Count;
            // The code is a square on the shorter side, centred horizontally and aligned to the
            // top.
            float side = Math.Min(target.Width, target.Height);
            float left = target.Left + (target.Width - side) / 2f;
            float top = target.Top;

            // map one world unit step in x and y to device pixels
            var pts = new[] { new PointF(left, top), new PointF(left + 1f, top), new PointF(left, top + 1f) };
            g.TransformPoints(System.Drawing.Drawing2D.CoordinateSpace.Device,
                System.Drawing.Drawing2D.CoordinateSpace.World, pts);
            // Device pixels per world unit along each axis.
            float sx = pts[1].X - pts[0].X, sy = pts[2].Y - pts[0].Y;
            // ~0 tolerance, and never divide by a (numerically) zero scale
            bool rotated = Math.Abs(pts[1].Y - pts[0].Y) > 0.001 || Math.Abs(pts[2].X - pts[0].X) > 0.001
                                                                 || sx <= 0f || sy <= 0f;
            if (rotated) { sx = sy = 1f; } // can't snap; draw plainly below
            float devLeft = MathF.Round(pts[0].X), devTop = MathF.Round(pts[0].Y);

            // Each of the modules+1 edges is rounded in device pixels, then mapped back.
            // Neighbouring modules share an edge, so there are no gaps or overlaps. For example,
            // 200 device pixels over 21 modules gives widths of 9 or 10.
            float[] xs = Enumerable.Range(0, modules + 1)
                .Select(i => rotated ? left + MathF.Round(i * side / modules)
                                     : left + (devLeft + MathF.Round(i * side * sx / modules) - pts[0].X) / sx)
                .ToArray();
            float[] ys = Enumerable.Range(0, modules + 1)
                .Select(i => rotated ? top + MathF.Round(i * side / modules)
                                     : top + (devTop + MathF.Round(i * side * sy / modules) - pts[0].Y) / sy)
                .ToArray();

            var old = g.SmoothingMode;
            // Antialiasing would grey the module edges, so it is off while filling and restored
            // afterwards.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            g.FillRectangle(Brushes.White, xs[0], ys[0], xs[modules] - xs[0], ys[modules] - ys[0]);
            for (int r = 0; r < modules; r++)
                for (int c = 0; c < modules; c++)
                    if (data.ModuleMatrix[r][c])
                        g.FillRectangle(Brushes.Black, xs[c], ys[r], xs[c + 1] - xs[c], ys[r + 1] - ys[r]);
            g.SmoothingMode = old;
            return true;
        }
        catch (Exception) { return false; }
    }

    internal static int ModuleCountForTest(string payload)
    {
        using var gen = new QRCodeGenerator();
        // Uses the same ECC level as Draw, so the count matches what gets drawn.
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return data.ModuleMatrix.Count;
    }
}
