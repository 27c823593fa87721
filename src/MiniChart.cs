/*
 * Draws a bar or line chart of up to two series of labelled decimal values directly onto a panel,
 * without a chart library. Callers set Kind, the colours and the legend texts, then call SetData,
 * which stores the arrays and triggers a repaint. OnPaint hands the work to Draw, which scales
 * every value against the largest value of both series, draws the legend and the bars or lines,
 * and then writes the X labels from series 1. Series 1 sets the number of slots, so series 2 only
 * fills slots that series 1 also has.
 */
namespace JalvaTec;

// 차트 라이브러리 없이 손으로 그리는 막대/선.
internal sealed class MiniChart : Panel
{
    public enum ChartKind { Bar, Line }

    /// <summary>
    /// Kind is read on each paint, so changing it takes effect only at the next repaint.
    /// </summary>
    public ChartKind Kind;
    /// <summary>
    /// Series 1 fixes the slot count n and supplies every X label; series 2 is optional and only
    /// its first n points are drawn.
    /// </summary>
    private (string Label, decimal Value)[] _s1 = Array.Empty<(string, decimal)>();
    private (string Label, decimal Value)[] _s2 = Array.Empty<(string, decimal)>();
    public Color Color1 = UiTheme.Success, Color2 = Color.FromArgb(124, 58, 237);
    public string Legend1 = "", Legend2 = "";

    public MiniChart()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
    }

    public void SetData((string Label, decimal Value)[] series1, (string Label, decimal Value)[]? series2 = null)
    {
        // A null series becomes an empty array, so Draw never has to test for null.
        _s1 = series1 ?? Array.Empty<(string, decimal)>();
        _s2 = series2 ?? Array.Empty<(string, decimal)>();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Any exception thrown while drawing is caught and discarded, which leaves only the white
        // background for that paint.
        try { Draw(e.Graphics); } catch (Exception) { }
    }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        int w = Width, h = Height;
        // The top margin holds the legend row and the bottom margin holds the X labels.
        int left = 8, right = 8, top = 22, bottom = 26;
        int plotW = w - left - right, plotH = h - top - bottom;
        // A plot area under 20 pixels in either direction, or an empty series 1, shows only the
        // placeholder text; series 2 alone is never drawn.
        if (plotW < 20 || plotH < 20 || _s1.Length == 0)
        {
            using var f = new Font("맑은 고딕", 9f);
            g.DrawString("데이터 없음", f, Brushes.Gray, left + 4, top + 4);
            return;
        }

        int n = _s1.Length;
        decimal maxVal = 0;
        foreach (var (_, v) in _s1) maxVal = Math.Max(maxVal, v);
        foreach (var (_, v) in _s2) maxVal = Math.Max(maxVal, v);
        // Falling back to 1 when every value is zero or negative avoids dividing by zero in y.
        if (maxVal <= 0) maxVal = 1;

        using var axis = new Pen(UiTheme.GridLine);
        using var labelFont = new Font("맑은 고딕", 8f);
        using var legendFont = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
        int baseY = top + plotH;
        g.DrawLine(axis, left, baseY, left + plotW, baseY);
        // Each slot is the centre of one of n equal columns, e.g. plotW 300 and n 6 give columns
        // 50 wide and slot(0) = 8 + 25 = 33.
        float slot(int i) => left + plotW * (i + 0.5f) / n;
        // Values scale linearly from the baseline, e.g. plotH 100, maxVal 200 and v 50 give a
        // point 25 pixels above baseY.
        float y(decimal v) => baseY - (float)(v / maxVal) * plotH;

        // 범례
        int legendX = left + 4;
        // After the first entry, legendX moves past the swatch and the measured text width plus a
        // small gap, so the second entry follows it on the same row.
        if (Legend1.Length > 0) { using var b = new SolidBrush(Color1); g.FillRectangle(b, legendX, 6, 12, 10); g.DrawString(Legend1, legendFont, new SolidBrush(Color1), legendX + 14, 3); legendX += 20 + (int)g.MeasureString(Legend1, legendFont).Width; }
        if (Legend2.Length > 0 && _s2.Length > 0) { using var b = new SolidBrush(Color2); g.FillRectangle(b, legendX, 6, 12, 10); g.DrawString(Legend2, legendFont, new SolidBrush(Color2), legendX + 14, 3); }

        if (Kind == ChartKind.Bar)
        {
            float groupW = (float)plotW / n;
            // Bars take 30% of a column when two series share it and 55% otherwise, but are never
            // narrower than 3 pixels.
            float barW = Math.Max(3f, groupW * (_s2.Length > 0 ? 0.30f : 0.55f));
            for (int i = 0; i < n; i++)
            {
                float x = slot(i);
                using (var b = new SolidBrush(Color1))
                {
                    // With two series, the series 1 bar ends 1 pixel left of the slot centre and
                    // the series 2 bar starts 1 pixel right of it; a single series is centred on
                    // the slot.
                    float bx = _s2.Length > 0 ? x - barW - 1 : x - barW / 2;
                    g.FillRectangle(b, bx, y(_s1[i].Value), barW, baseY - y(_s1[i].Value));
                    if (_s2.Length > 0 && i < _s2.Length)
                    {
                        using var b2 = new SolidBrush(Color2);
                        g.FillRectangle(b2, x + 1, y(_s2[i].Value), barW, baseY - y(_s2[i].Value));
                    }
                }
            }
        }
        else
        {
            DrawLineSeries(g, _s1, Color1, n, slot, y);
            if (_s2.Length > 0) DrawLineSeries(g, _s2, Color2, n, slot, y);
        }

        // X 라벨 — 너무 촘촘하면 하나씩 건너뜀
        int skip = Math.Max(1, n / Math.Max(1, plotW / 60));
        for (int i = 0; i < n; i += skip)
        {
            string lab = _s1[i].Label;
            var size = g.MeasureString(lab, labelFont);
            g.DrawString(lab, labelFont, Brushes.Gray, slot(i) - size.Width / 2f, baseY + 4);
        }
    }

    private void DrawLineSeries(Graphics g, (string Label, decimal Value)[] s, Color color, int n, Func<int, float> slot, Func<decimal, float> yOf)
    {
        using var pen = new Pen(color, 2f);
        using var brush = new SolidBrush(color);
        PointF? prev = null;
        // Points past n are ignored so both series share series 1's slots; each point after the
        // first is joined to the previous one by a line.
        for (int i = 0; i < s.Length && i < n; i++)
        {
            var p = new PointF(slot(i), yOf(s[i].Value));
            if (prev is { } pr) g.DrawLine(pen, pr, p);
            g.FillEllipse(brush, p.X - 3, p.Y - 3, 6, 6);
            prev = p;
        }
    }

    /// <summary>
    /// Uses the invariant culture, so output always has comma grouping and no decimals, e.g.
    /// 1234567.8 becomes "1,234,568".
    /// </summary>
    public static string Won(decimal v) =>
        v.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture);
}
