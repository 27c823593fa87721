using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalvaTec;

/// <summary>인쇄에 쓸 도장 한 벌 — 이미지와 크기·위치 보정·불투명도.</summary>
internal sealed record StampDraw(Image Image, float SizeMm, float OffsetXMm, float OffsetYMm, int Opacity);

/// <summary>
/// 도장 그리기 — 위치 계산(<see cref="Place"/>), 칸 안으로 맞추기(<see cref="ClampInto"/>), 그리기(<see cref="Draw"/>).
/// </summary>
internal static class StampRender
{
    public const float MmToPt = 2.8346457f;              // = 72 / 25.4

    /// <summary>
    /// When set, every drawn rectangle is appended. When null, nothing is recorded.
    /// </summary>
    internal static List<RectangleF> DrawnRectsForTest;

    /// <summary>도장 사각형(PNG의 가로 비율 유지) — 기준점 = 대표자명 끝 (v2).</summary>
    public static RectangleF Place(StampDraw s, RectangleF anchor, float pxPerMm, float? nameEnd = null,
        float sizeScale = 1f)
    {
        // Example: 15mm at 4 px/mm gives h=60. A 300×150 image (aspect 2) then draws 60×30.
        var h = s.SizeMm * sizeScale * pxPerMm;          // SizeMm = 긴 쪽 길이
        var aspect = s.Image.Height == 0 ? 1f : (float)s.Image.Width / s.Image.Height;
        var w = aspect >= 1f ? h : h * aspect;
        var bh = aspect >= 1f ? h / aspect : h;
        // 대표자명이 있으면 그 끝에 일부 겹치고, 없으면 오른끝 인감란 안에.
        var cx = nameEnd.HasValue ? nameEnd.Value + w * 0.15f : anchor.Right - w / 2 - 1f * pxPerMm;
        cx += s.OffsetXMm * pxPerMm;
        var cy = anchor.Top + anchor.Height / 2 + s.OffsetYMm * pxPerMm;
        return new RectangleF(cx - w / 2, cy - bh / 2, w, bh);
    }

    public static RectangleF ClampInto(RectangleF rect, RectangleF box)
    {
        // Only shrinks, never enlarges. A single factor keeps the aspect ratio.
        var scale = Math.Min(1f, Math.Min(box.Width / rect.Width, box.Height / rect.Height));
        var w = rect.Width * scale;
        var h = rect.Height * scale;
        // Re-centred on the original centre, then pushed inside the box.
        var x = Math.Clamp(rect.X + (rect.Width - w) / 2, box.Left, box.Right - w);
        var y = Math.Clamp(rect.Y + (rect.Height - h) / 2, box.Top, box.Bottom - h);
        return new RectangleF(x, y, w, h);
    }

    /// <summary>도장을 한 칸 안에 그린다 — 경계 침범 방지를 위해 칸보다 크면 축소. <paramref name="sizeScale"/>로 도장 크기를 조절한다.</summary>
    public static void Draw(Graphics g, StampDraw s, RectangleF anchor, float pxPerMm, RectangleF clip,
        float? nameEnd = null, float sizeScale = 1f)
    {
        // A clip of 2px or less leaves nothing after the 1px inset.
        if (s == null || pxPerMm <= 0 || clip.Width <= 2 || clip.Height <= 2) return;
        // The 1px inset keeps the stamp off the cell's border lines.
        RectangleF box = RectangleF.Inflate(clip, -1f, -1f);
        var rect = ClampInto(Place(s, anchor, pxPerMm, nameEnd, sizeScale), box);
        // Save/Restore stops the clip and interpolation changes from leaking into the caller's
        // later drawing.
        var gs = g.Save();
        try
        {
            g.IntersectClip(clip);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var attrs = new ImageAttributes();
            // Opacity becomes the alpha multiplier; 90 gives 0.9.
            attrs.SetColorMatrix(new ColorMatrix { Matrix33 = Math.Clamp(s.Opacity, 20, 100) / 100f });
            // GDI+ Image는 스레드 안전하지 않으므로 같은 Image를 동시에 그리지 않게 잠근다.
            lock (s.Image)
                g.DrawImage(s.Image, [new PointF(rect.Left, rect.Top), new PointF(rect.Right, rect.Top),
                    new PointF(rect.Left, rect.Bottom)],
                    new RectangleF(0, 0, s.Image.Width, s.Image.Height), GraphicsUnit.Pixel, attrs);
        }
        finally { g.Restore(gs); }
        DrawnRectsForTest?.Add(rect);
    }
}
