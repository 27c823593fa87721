/*
 * A self-drawn bar or line chart panel that plots one or two labelled decimal series. SetData
 * replaces both series and invalidates, so the next paint calls Draw. Draw sets margins and scales
 * every value against the largest value in either series. It draws the axis and the legend, then
 * the bars or the lines, then a sampled row of x-axis labels. The first series sets the slot count
 * and supplies all labels, so the second series is drawn only where its indices fall inside that
 * count.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 가벼운 커스텀 차트(막대/꺾은선). 외부 의존성 없이 Graphics로 직접 그린다.
/// </summary>
sealed class MiniChart : Panel
{
    /// <summary>
    /// Kind, colors and legends are public fields, not properties, so changing them does not
    /// repaint on its own; call SetData or Invalidate afterwards.
    /// </summary>
    public enum ChartKind { Bar, Line }
    public ChartKind Kind = ChartKind.Bar;
    public Color Color1 = UiTheme.Success;        // 매출(초록)
    public Color Color2 = Color.FromArgb(124, 58, 237); // 매입(보라/파랑 대체)
    public string Legend1 = "";
    public string Legend2 = "";

    /// <summary>
    /// Each series is an array of label/value pairs; only _s1 labels are ever drawn on the x-axis.
    /// </summary>
    private (string Label, decimal Value)[] _s1 = Array.Empty<(string, decimal)>();
    private (string Label, decimal Value)[] _s2 = Array.Empty<(string, decimal)>();

    public MiniChart()
    {
        // Double buffering avoids flicker, because the whole chart is repainted on every
        // invalidation.
        DoubleBuffered = true;
        BackColor = Color.White;
    }

    public void SetData((string, decimal)[] series1, (string, decimal)[]? series2 = null)
    {
        // A null series becomes an empty array, so Draw can test Length without null checks; an
        // empty _s2 switches to single-series layout.
        _s1 = series1 ?? Array.Empty<(string, decimal)>();
        _s2 = series2 ?? Array.Empty<(string, decimal)>();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Any exception thrown while drawing is swallowed, so a bad value leaves a partly drawn
        // chart rather than ending the paint.
        try { Draw(e.Graphics); } catch (System.Exception) { }
    }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        int w = Width, h = Height;
        int left = 8, bottom = 26, top = 22, right = 8;
        int plotW = w - left - right, plotH = h - top - bottom;
        // An empty first series or a plot area under 20 pixels in either direction shows only the
        // no-data text.
        if (plotW < 20 || plotH < 20 || _s1.Length == 0)
        {
            using var f = new Font("맑은 고딕", 9f);
            g.DrawString("데이터 없음", f, Brushes.Gray, left + 4, top + 4);
            return;
        }

        int n = _s1.Length;
        decimal max = 0;
        foreach (var p in _s1) max = Math.Max(max, p.Value);
        foreach (var p in _s2) max = Math.Max(max, p.Value);
        // When every value is zero or below, max is set to 1 so that YOf never divides by zero.
        if (max <= 0) max = 1;

        using var grid = new Pen(UiTheme.GridLine);
        using var f1 = new Font("맑은 고딕", 8f);
        using var f2 = new Font("맑은 고딕", 8.5f, FontStyle.Bold);

        int baseY = top + plotH;
        g.DrawLine(grid, left, baseY, left + plotW, baseY); // X축

    // 범례
        int legendX = left + 4;
        if (Legend1.Length > 0)
        {
            using var b = new SolidBrush(Color1); g.FillRectangle(b, legendX, 6, 12, 10);
            g.DrawString(Legend1, f2, new SolidBrush(Color1), legendX + 14, 3);
            legendX += 20 + (int)g.MeasureString(Legend1, f2).Width;
        }
        if (Legend2.Length > 0 && _s2.Length > 0)
        {
            using var b = new SolidBrush(Color2); g.FillRectangle(b, legendX, 6, 12, 10);
            g.DrawString(Legend2, f2, new SolidBrush(Color2), legendX + 14, 3);
        }

        // 슬롯(날짜별 라벨 x)
        float SlotX(int i) => left + plotW * (i + 0.5f) / n;
        // Maps a value linearly from baseY (zero) up to the top of the plot (max); with max 200
        // and plotH 100, a value of 50 lands 25 pixels above the axis.
        float YOf(decimal v) => baseY - (float)(v / max) * plotH;

        if (Kind == ChartKind.Bar)
        {
            float slot = (float)plotW / n;
            // Paired bars take 30% of a slot each, on either side of the centre with a 2-pixel
            // gap; a lone bar takes 55% and is centred. No bar is narrower than 3 pixels.
            float barW = Math.Max(3f, slot * (_s2.Length > 0 ? 0.30f : 0.55f));
            for (int i = 0; i < n; i++)
            {
                float x = SlotX(i);
                using var b1 = new SolidBrush(Color1);
                float bx1 = _s2.Length > 0 ? x - barW - 1 : x - barW / 2;
                g.FillRectangle(b1, bx1, YOf(_s1[i].Value), barW, baseY - YOf(_s1[i].Value));
                if (_s2.Length > 0 && i < _s2.Length)
                {
                    using var b2 = new SolidBrush(Color2);
                    g.FillRectangle(b2, x + 1, YOf(_s2[i].Value), barW, baseY - YOf(_s2[i].Value));
                }
            }
        }
        else // Line
        {
            DrawLineSeries(g, _s1, Color1, n, SlotX, YOf);
            if (_s2.Length > 0)
                DrawLineSeries(g, _s2, Color2, n, SlotX, YOf);
        }

        // 날짜 라벨(샘플링)
        int step = Math.Max(1, n / Math.Max(1, plotW / 60));
        for (int i = 0; i < n; i += step)
        {
            var s = _s1[i].Label;
            var sz = g.MeasureString(s, f1);
            g.DrawString(s, f1, Brushes.Gray, SlotX(i) - sz.Width / 2, baseY + 4);
        }
    }

    private void DrawLineSeries(Graphics g, (string Label, decimal Value)[] s, Color color, int n,
        Func<int, float> slot, Func<decimal, float> yOf)
    {
        using var pen = new Pen(color, 2f);
        using var brush = new SolidBrush(color);
        PointF? prev = null;
        // Stops at the shorter of the series and n, so extra points in a second series are not
        // drawn.
        for (int i = 0; i < s.Length && i < n; i++)
        {
            var p = new PointF(slot(i), yOf(s[i].Value));
            if (prev != null) g.DrawLine(pen, prev.Value, p);
            g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
            prev = p;
        }
    }

    /// <summary>
    /// Formats with thousands separators and no decimals, independent of the current culture, so
    /// 1234567.8 becomes "1,234,568".
    /// </summary>
    public static string Won(decimal v) => v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
}
