/*
 * Measures and draws strings of digits and colons as seven-segment glyphs, scaled from a 48x84
 * design grid to height h. Width and Draw use the same advance rule: a digit takes h*48/84 + gap,
 * a colon h*0.13 + gap, and any other character nothing, so Width matches what Draw returns. Draw
 * saves the Graphics state before turning on antialiasing and restores it when done.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>
/// 숫자시계용 7-세그먼트 표시기.
/// 각 칸은 48x84 규격의 6각 다각형을 글자 높이에 맞춰 늘려 그린다.
/// 켜진 칸은 글자색(on), 꺼진 칸은 흐린 색(off)으로 그리며,
/// off가 완전 투명이면 꺼진 칸은 그리지 않는다.
/// </summary>
static class SevenSeg
{
    /// <summary>
    /// Segments a to g in order: top, upper right, lower right, bottom, lower left, upper left,
    /// middle, all in 48x84 grid units.
    /// </summary>
    static readonly PointF[][] Segs =
    {
        new[] { new PointF(8, 2), new PointF(40, 2), new PointF(44, 6), new PointF(40, 10), new PointF(8, 10), new PointF(4, 6) },
        new[] { new PointF(42, 8), new PointF(46, 12), new PointF(46, 35), new PointF(42, 39), new PointF(38, 35), new PointF(38, 12) },
        new[] { new PointF(42, 45), new PointF(46, 49), new PointF(46, 72), new PointF(42, 76), new PointF(38, 72), new PointF(38, 49) },
        new[] { new PointF(8, 74), new PointF(40, 74), new PointF(44, 78), new PointF(40, 82), new PointF(8, 82), new PointF(4, 78) },
        new[] { new PointF(6, 45), new PointF(10, 49), new PointF(10, 72), new PointF(6, 76), new PointF(2, 72), new PointF(2, 49) },
        new[] { new PointF(6, 8), new PointF(10, 12), new PointF(10, 35), new PointF(6, 39), new PointF(2, 35), new PointF(2, 12) },
        new[] { new PointF(8, 38), new PointF(40, 38), new PointF(44, 42), new PointF(40, 46), new PointF(8, 46), new PointF(4, 42) }
    };

    /// <summary>숫자(0-9)마다 켜지는 칸(abcdefg 순).</summary>
    static readonly string[] On =
    {
        "abcdef", "bc", "abdeg", "abcdg", "bcfg",
        "acdfg", "acdefg", "abc", "abcdefg", "abcdfg"
    };

    const float DigitW = 48f;          // 칸 너비의 기준(높이 84에 대한 48)
    const float ColonW = 0.13f;        // ':' 칸 너비(높이에 대한 비율)
    const float DotD = 0.032f;         // 점 지름(높이에 대한 비율)

    /// <summary>표시할 문자열의 폭 — 숫자와 ':'만 센다.</summary>
    public static float Width(string text, float h, float gap)
    {
        var w = 0f;
        foreach (var c in text)
            w += c == ':' ? h * ColonW + gap
                : char.IsDigit(c) ? h * DigitW / 84f + gap : 0f;
        // The last glyph's trailing gap is dropped, and an empty string gives 0.
        return Math.Max(0, w - gap);
    }

    /// <summary>문자열을 글자 높이(h)로 그리고 폭을 돌려준다.</summary>
    public static float Draw(Graphics g, string text, float x, float y,
                             float h, float gap, Color on, Color off)
    {
        var st = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Digit width scales with height; at h=84, w=48, so grid points map one to one.
        var w = h * DigitW / 84f;
        var x0 = x;
        using var brOn = new SolidBrush(on);
        using var brOff = new SolidBrush(off);
        foreach (var c in text)
        {
            if (c == ':')
            {
                // The dot radius is at least 2; at h=100 it is 3.2, so two 6.4-wide circles sit at
                // y+31 and y+64.
                var dot = Math.Max(2f, h * DotD);
                g.FillEllipse(brOn, x + 2, y + h * 0.31f, dot * 2, dot * 2);
                g.FillEllipse(brOn, x + 2, y + h * 0.64f, dot * 2, dot * 2);
                x += h * ColonW + gap;
                continue;
            }
            // Other characters are skipped without advancing, the same as in Width.
            if (!char.IsDigit(c)) continue;
            var bits = On[c - '0'];
            for (var s = 0; s < 7; s++)
            {
                // Segment s is lit when the digit's letter string contains 'a'+s.
                var bit = bits.Contains((char)('a' + s));
                // Unlit segments are left out when the off colour is fully transparent.
                if (!bit && off.A == 0) continue;
                var pts = Segs[s].Select(p => new PointF(x + p.X * w / DigitW,
                                                         y + p.Y * h / 84f)).ToArray();
                g.FillPolygon(bit ? brOn : brOff, pts);
            }
            x += w + gap;
        }
        g.Restore(st);
        return Math.Max(0, x - x0 - gap);
    }
}
