/*
 * Draws small weather pictograms with GDI+ shapes inside a given rectangle, choosing the picture
 * by WeatherKind. Draw saves the Graphics state, enables antialiasing, combines the Sun, Cloud and
 * SnowFlake helpers at positions given as fractions of the rectangle's width and height, then
 * restores the state. Because every size is proportional, the same picture scales to any box, such
 * as the 22 px cells in the detail grids. Rectangles under 4 px on either side draw nothing, and
 * any kind without its own case gets one grey horizontal line.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>
/// 날씨 표시용 도식 아이콘 — 외부 이미지·폰트 없이 코드로 그린다.
///
/// 종류마다 그림이 달라서 날씨 표보다 눈에 먼저 들어온다: 해·구름·구름 사이 해·비·섞임·눈·소나기.
/// </summary>
internal static class WeatherIcon
{
    private static readonly Color SunCore = Color.FromArgb(0xFB, 0xBF, 0x24);
    private static readonly Color SunEdge = Color.FromArgb(0xF5, 0x9E, 0x0B);
    private static readonly Color Drop = Color.FromArgb(0x3B, 0x82, 0xF6);
    private static readonly Color Flake = Color.FromArgb(0x60, 0xA5, 0xFA);

    public static void Draw(Graphics g, Rectangle r, WeatherKind kind)
    {
        if (r.Width < 4 || r.Height < 4) return;
        // The matching Restore in finally undoes the antialiasing change even if a drawing call
        // throws, so the caller's Graphics settings are left as they were.
        var state = g.Save();
        try
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float w = r.Width, h = r.Height;
            switch (kind)
            {
                case WeatherKind.Clear:
                    // For a 22 px box, the sun's core radius is 5.28 and its rays reach 9.68 from
                    // the centre.
                    Sun(g, r.X + w / 2, r.Y + h / 2, w * 0.24f, w * 0.44f);
                    break;

                case WeatherKind.PartlyCloudy:
                    // 해를 오른쪽 위로 물리고 구름을 앞줄에 — '맑았다 흐렸다'.
                    Sun(g, r.X + w * 0.64f, r.Y + h * 0.34f, w * 0.17f, w * 0.30f);
                    // The cloud is drawn after the sun, so it covers the sun's lower left and
                    // leaves the upper right visible.
                    Cloud(g, new RectangleF(r.X, r.Y + h * 0.22f, w * 0.86f, h * 0.70f), Color.FromArgb(0xF8, 0xFA, 0xFC), Color.FromArgb(0xCB, 0xD5, 0xE1));
                    break;

                case WeatherKind.Cloudy:
                    // The smaller, darker back cloud is drawn first, and the larger, lighter front
                    // cloud overlaps it.
                    Cloud(g, new RectangleF(r.X + w * 0.22f, r.Y + h * 0.06f, w * 0.74f, h * 0.60f), Color.FromArgb(0xCB, 0xD5, 0xE1), Color.FromArgb(0xA8, 0xB4, 0xC4));
                    Cloud(g, new RectangleF(r.X, r.Y + h * 0.24f, w * 0.86f, h * 0.70f), Color.FromArgb(0xE2, 0xE8, 0xF0), Color.FromArgb(0x94, 0xA3, 0xB8));
                    break;

                case WeatherKind.Rain:
                case WeatherKind.RainSnow:
                case WeatherKind.Snow:
                case WeatherKind.Shower:
                    // Shower is the only precipitation kind that adds a sun, drawn before the
                    // cloud so the cloud sits in front of it.
                    if (kind == WeatherKind.Shower) Sun(g, r.X + w * 0.66f, r.Y + h * 0.26f, w * 0.15f, w * 0.27f);
                    var cloudRect = new RectangleF(r.X + w * 0.04f, r.Y + h * 0.06f, w * 0.9f, h * 0.62f);
                    // Snow uses a lighter base tone. The fill is the tone blended 35% toward
                    // white, e.g. 0x94 becomes 148+(255−148)×0.35 ≈ 185, and the shade is the tone
                    // blended 12% toward black.
                    var tone = kind == WeatherKind.Snow ? Color.FromArgb(0xCB, 0xD5, 0xE1) : Color.FromArgb(0x94, 0xA3, 0xB8);
                    Cloud(g, cloudRect, kind == WeatherKind.Shower ? Color.FromArgb(0xE2, 0xE8, 0xF0) : Blend(tone, Color.White, 0.35f), Blend(tone, Color.Black, 0.12f));

                    // 구름 아래로 비·눈 방울.
                    string falls = kind == WeatherKind.Snow ? "***" : kind == WeatherKind.RainSnow ? "/*/" : kind == WeatherKind.Shower ? "//" : "///";
                    // Each character produces one mark below the cloud: '*' draws a flake and any
                    // other character draws a slanted drop.
                    for (int i = 0; i < falls.Length; i++)
                    {
                        // With three marks, x falls at 30%, 50% and 70% of the width. Math.Max
                        // prevents division by zero if there is only one mark.
                        float x = r.X + w * (0.30f + i * (0.40f / Math.Max(1, falls.Length - 1)));
                        // Two marks would otherwise land at 30% and 70%, so they are moved to 36%
                        // and 62%.
                        if (falls.Length == 2) x = r.X + w * (0.36f + i * 0.26f);
                        float y = r.Y + h * 0.84f;
                        if (falls[i] == '*')
                        {
                            SnowFlake(g, x, y, w * 0.09f);
                        }
                        else
                        {
                            using var pen = new Pen(Drop, Math.Max(1.6f, w * 0.07f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
                            // Each drop runs from the upper right to the lower left, spanning ±9%
                            // of the height around its centre point.
                            g.DrawLine(pen, x + w * 0.04f, y - h * 0.09f, x - w * 0.04f, y + h * 0.09f);
                        }
                    }
                    break;

                default:
                    using (var fogPen = new Pen(UiTheme.TextFaint, Math.Max(1.5f, w * 0.06f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(fogPen, r.X + w * 0.30f, r.Y + h / 2, r.X + w * 0.70f, r.Y + h / 2);
                    }
                    break;
            }
        }
        finally
        {
            g.Restore(state);
        }
    }

    /// <summary>
    /// Eight rays, one every 45°, start at 1.35× the radius so there is a gap before the outlined
    /// core. The core is filled first and then stroked.
    /// </summary>
    private static void Sun(Graphics g, float cx, float cy, float radius, float rayOuter)
    {
        using (var rays = new Pen(SunEdge, Math.Max(1.4f, radius * 0.28f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            for (int i = 0; i < 8; i++)
            {
                double angle = i * Math.PI / 4;
                float inner = radius * 1.35f;
                g.DrawLine(rays, cx + (float)Math.Cos(angle) * inner, cy + (float)Math.Sin(angle) * inner, cx + (float)Math.Cos(angle) * rayOuter, cy + (float)Math.Sin(angle) * rayOuter);
            }
        }
        using var core = new SolidBrush(SunCore);
        g.FillEllipse(core, cx - radius, cy - radius, radius * 2, radius * 2);
        using var edge = new Pen(SunEdge, Math.Max(1f, radius * 0.12f));
        g.DrawEllipse(edge, cx - radius, cy - radius, radius * 2, radius * 2);
    }

    /// <summary>구름 — 겹친 원과 밑줄. 그림자는 한 톤 아래 색으로 조금 아래에 한 겹만.</summary>
    private static void Cloud(Graphics g, RectangleF b, Color fill, Color shade)
    {
        // Winding fill mode fills the overlapping ellipses and rectangle as a single union.
        // Alternate mode would leave holes where they overlap.
        using var path = new GraphicsPath { FillMode = FillMode.Winding };
        path.AddEllipse(b.X + b.Width * 0.02f, b.Y + b.Height * 0.40f, b.Width * 0.40f, b.Height * 0.52f);
        path.AddEllipse(b.X + b.Width * 0.24f, b.Y + b.Height * 0.08f, b.Width * 0.48f, b.Height * 0.72f);
        path.AddEllipse(b.X + b.Width * 0.56f, b.Y + b.Height * 0.34f, b.Width * 0.40f, b.Height * 0.56f);
        // The rectangle fills in the gap between the lower parts of the three ellipses, giving the
        // cloud a flat bottom.
        path.AddRectangle(new RectangleF(b.X + b.Width * 0.20f, b.Y + b.Height * 0.60f, b.Width * 0.58f, b.Height * 0.32f));

        var state = g.Save();
        // The shadow is the same path shifted down by 6% of the height, at least 1 px, and filled
        // first. The fill then covers it except for a thin strip along the bottom.
        g.TranslateTransform(0, Math.Max(1f, b.Height * 0.06f));
        using (var shadeBrush = new SolidBrush(shade))
        {
            g.FillPath(shadeBrush, path);
        }
        g.Restore(state);

        using var fillBrush = new SolidBrush(fill);
        g.FillPath(fillBrush, path);
    }

    private static void SnowFlake(Graphics g, float cx, float cy, float radius)
    {
        using var pen = new Pen(Flake, Math.Max(1.3f, radius * 0.38f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // 여섯 갈래를 세 개의 직선으로.
        for (int i = 0; i < 3; i++)
        {
            // The lines sit at 90°, 150° and 210°. Each passes through the centre, giving two arms
            // apiece and six in total.
            double angle = i * Math.PI / 3 + Math.PI / 2;
            float dx = (float)Math.Cos(angle) * radius, dy = (float)Math.Sin(angle) * radius;
            g.DrawLine(pen, cx - dx, cy - dy, cx + dx, cy + dy);
        }
    }

    /// <summary>
    /// Each RGB channel is interpolated linearly, so t=0 returns a and t=1 returns b. The result is
    /// always opaque because the alpha of both inputs is ignored.
    /// </summary>
    private static Color Blend(Color a, Color b, float t)
        => Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
}
