/*
 * Renders a reason-document page onto a fixed-size, opaque white bitmap at 200 dpi. Render first
 * runs the Painter's Body and Footer with draw=false to learn their heights. If they fit, it draws
 * them at natural size with the footer pinned above the bottom margin; otherwise it scales
 * everything uniformly so it fits. Every Painter layout method takes x, y, a width and a draw flag
 * and returns the height it consumed, so one code path both measures and paints. Blocks stack
 * vertically by adding up those returned heights, and the Painter's fonts, brushes and pens are
 * shared across all calls.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace JalvaTec;

// ── 동적 본문 레이아웃

internal static class ReasonDocRenderer
{
    public const int PageWidth = 1654, PageHeight = 2339;   // A4 세로, 200dpi
    /// <summary>
    /// Margins in pixels: the content width is 1654 - 2*150 = 1354 and the available height is 2339
    /// - 130 - 120 = 2089.
    /// </summary>
    private const float SideMargin = 150, TopMargin = 130, BottomMargin = 120;

    /// <summary>
    /// Builds the page layout from the raw data, then renders it with the overload below.
    /// </summary>
    public static Bitmap Render(ReasonDocData d) => Render(ReasonDocLayout.Build(d));

    public static Bitmap Render(ReasonDocPage page)
    {
        // The 24bpp format has no alpha channel, so the Clear(White) call below sets the
        // background of the whole image.
        var bmp = new Bitmap(PageWidth, PageHeight, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        bmp.SetResolution(200, 200);
        using var g = Graphics.FromImage(bmp);
        // With pixel page units, the pixel-sized fonts and all layout coordinates map 1:1 onto the
        // 1654x2339 bitmap.
        g.PageUnit = GraphicsUnit.Pixel;
        g.Clear(Color.White);
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        using var p = new Painter(g);

        float width = PageWidth - SideMargin * 2;
        float avail = PageHeight - TopMargin - BottomMargin;
        // Measuring passes at the origin: with draw=false only the returned heights matter and
        // nothing is painted.
        float bodyH = p.Body(page, 0, 0, width, false);
        float footH = p.Footer(page, 0, 0, width, false);
        // Minimum space between body and footer; only the scaled branch places the footer at
        // exactly this distance below the body.
        float gap = 40;

        // 넘치지 않으면 그대로, 넘치면 비율 맞춰서 줄인다.
        if (bodyH + gap + footH <= avail)
        {
            p.Body(page, SideMargin, TopMargin, width, true);
            p.Footer(page, SideMargin, TopMargin + avail - footH, width, true);
        }
        else
        {
            // Example: bodyH 2200, footH 60, avail 2089 gives k = 2089/2300 ≈ 0.908, so the scaled
            // content ends exactly at the bottom margin.
            float k = avail / (bodyH + gap + footH);
            var state = g.Save();
            // Shifts right by half the width lost to scaling (1354 * 0.092 / 2 ≈ 62 px in the
            // example), which centres the narrower content.
            g.TranslateTransform(SideMargin + width * (1 - k) / 2, TopMargin);
            g.ScaleTransform(k, k);
            p.Body(page, 0, 0, width, true);
            // Here the footer follows the body after the gap rather than being pinned, but because
            // k fills avail exactly, it still ends at the bottom margin.
            p.Footer(page, 0, bodyH + gap, width, true);
            g.Restore(state);
        }
        // The Graphics and the Painter are disposed on return; the caller owns and must dispose
        // the bitmap.
        return bmp;
    }

    /// <summary>
    /// Owns the fonts, brushes, pens and the base StringFormat used for drawing, but not the
    /// Graphics it draws on.
    /// </summary>
    private sealed class Painter : IDisposable
    {
        private readonly Graphics _g;
        private readonly Font _title = new("맑은 고딕", 60, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _heading = new("맑은 고딕", 34, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _body = new("맑은 고딕", 30, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _bodyBold = new("맑은 고딕", 30, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _cell = new("맑은 고딕", 28, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _cellBold = new("맑은 고딕", 28, FontStyle.Bold, GraphicsUnit.Pixel);
        private readonly Font _small = new("맑은 고딕", 23, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly Font _meta = new("맑은 고딕", 25, FontStyle.Regular, GraphicsUnit.Pixel);
        private readonly SolidBrush _ink = new(Color.FromArgb(17, 24, 39));
        private readonly SolidBrush _muted = new(Color.FromArgb(75, 85, 99));
        private readonly SolidBrush _accent = new(Color.FromArgb(30, 58, 138));
        private readonly SolidBrush _labelBg = new(Color.FromArgb(238, 242, 247));
        private readonly SolidBrush _boxBg = new(Color.FromArgb(248, 250, 252));
        private readonly SolidBrush _rule = new(Color.FromArgb(51, 65, 85));
        private readonly Pen _pen = new(Color.FromArgb(71, 85, 105), 2);
        private readonly Pen _thick = new(Color.FromArgb(31, 41, 55), 3);
        private readonly Pen _thin = new(Color.FromArgb(148, 163, 184), 1.5f);
        /// <summary>
        /// Base format with trimming off; Fmt clones it, so measured and drawn text wrap the same
        /// way.
        /// </summary>
        private readonly StringFormat _wrap = new(StringFormat.GenericDefault) { Trimming = StringTrimming.None };

        public Painter(Graphics g) => _g = g;

        /// <summary>
        /// Returns a new StringFormat that the caller must dispose; Text does this with using.
        /// </summary>
        private StringFormat Fmt(StringAlignment h, StringAlignment v = StringAlignment.Near) =>
            new(_wrap) { Alignment = h, LineAlignment = v };

        /// <summary>
        /// Empty text is measured as a space so it still takes one line's height; the width is
        /// clamped to at least 10 and the height is effectively unbounded, so the result is the
        /// full wrapped height.
        /// </summary>
        private float Measure(string text, Font font, float width) =>
            _g.MeasureString(text.Length == 0 ? " " : text, font, new SizeF(Math.Max(10, width), 100000), _wrap).Height;

        private void Text(string text, Font font, Brush brush, RectangleF r, StringAlignment h,
            StringAlignment v = StringAlignment.Near)
        {
            using var fmt = Fmt(h, v);
            // The drawing rectangle is 4 px taller than the measured one, leaving slack below the
            // last line.
            _g.DrawString(text, font, brush, new RectangleF(r.X, r.Y, r.Width, r.Height + 4), fmt);
        }

        // ── 본문

        public float Body(ReasonDocPage p, float x, float y, float w, bool draw)
        {
            float top = y;
            float titleH = Measure(p.Title, _title, w);
            if (draw) Text(p.Title, _title, _ink, new RectangleF(x, y, w, titleH), StringAlignment.Center);
            // The title is followed by a 12 px gap; y then points at the top of the two rules.
            y += titleH + 12;
            if (draw)
            {
                // A 5 px accent bar, then a 2 px rule 11 px down; the y += 29 below clears both
                // rules plus spacing.
                _g.FillRectangle(_accent, x, y, w, 5);
                _g.FillRectangle(_rule, x, y + 11, w, 2);
            }
            y += 29;

            // The stamp and document-number lines are right-aligned, 2 px apart.
            foreach (var line in new[] { p.StampLine, p.DocNoLine })
            {
                float h = Measure(line, _meta, w);
                if (draw) Text(line, _meta, _muted, new RectangleF(x, y, w, h), StringAlignment.Far);
                y += h + 2;
            }
            y += 14;

            // Each block returns its height including its own trailing padding.
            foreach (var block in p.Blocks) y += Block(block, x, y, w, draw);
            return y - top;
        }

        public float Footer(ReasonDocPage p, float x, float y, float w, bool draw)
        {
            // The footer is a thin rule, then its text 12 px below; the returned h + 12 lets
            // Render pin it so the text ends at the bottom margin.
            float h = Measure(p.Footer, _small, w);
            if (draw)
            {
                _g.DrawLine(_thin, x, y, x + w, y);
                Text(p.Footer, _small, _muted, new RectangleF(x, y + 12, w, h), StringAlignment.Near);
            }
            return h + 12;
        }

        private float Block(RBlock b, float x, float y, float w, bool draw)
        {
            const float padX = 16, padY = 12;
            switch (b)
            {
                case RHeading h:
                {
                    // Headings get 30 px of space above them, and an 8 px accent bar starts 6 px
                    // below the text top and is at least 10 px tall.
                    float height = Measure(h.Text, _heading, w - 24);
                    if (draw)
                    {
                        _g.FillRectangle(_accent, x, y + 30 + 6, 8, Math.Max(10, height - 12));
                        Text(h.Text, _heading, _accent, new RectangleF(x + 22, y + 30, w - 22, height), StringAlignment.Near);
                    }
                    return 30 + height + padY;
                }
                case RPara par:
                {
                    // Small takes precedence over Bold.
                    var font = par.Small ? _small : par.Bold ? _bodyBold : _body;
                    if (par.Boxed)
                    {
                        // Boxed text is inset 16 px on each side (w - 32) and 12 px top and bottom
                        // (+24); e.g. a 40 px line gives 64, which is raised to the 96 px minimum.
                        float h = Measure(par.Text, font, w - 32) + 24;
                        h = Math.Max(h, 96);
                        if (draw)
                        {
                            _g.FillRectangle(_boxBg, x, y, w, h);
                            _g.DrawRectangle(_pen, x, y, w, h);
                            Text(par.Text, font, _ink, new RectangleF(x + padX, y + padY, w - 32, h - 24), StringAlignment.Near);
                        }
                        return h + padY;
                    }
                    float hh = Measure(par.Text, font, w);
                    if (draw) Text(par.Text, font, _ink, new RectangleF(x, y, w, hh),
                        par.Center ? StringAlignment.Center : StringAlignment.Near);
                    return hh + padY;
                }
                case RTable t:
                    return Table(t, x, y, w, draw) + padY;
                case RSign s:
                    return Sign(s, x, y, w, draw) + 10;
                case RSpace sp:
                    // Spacers only reserve height and draw nothing.
                    return sp.Height;
            }
            // Any other block type takes no space and draws nothing.
            return 0;
        }

        /// <summary>표 — 행 높이는 가장 긴 칸에 맞추고, 그 폭에 가운데 놓는다.</summary>
        private float Table(RTable t, float x, float y, float w, bool draw)
        {
            // Every row is at least 58 px tall, and text is inset 16 px horizontally and 12 px
            // vertically.
            const float padX = 16, padY = 12, minRow = 58;
            float top = y;
            for (int r = 0; r < t.Rows.Count; r++)
            {
                var row = t.Rows[r];
                bool head = t.HeaderRow && r == 0;

                // 칸마다 시작 X와 폭
                var cells = new List<(RCell Cell, float CellX, float CellW)>();
                int col = 0;
                float cx = x;
                foreach (var cell in row)
                {
                    // Spans of zero or less are treated as 1.
                    int span = Math.Max(1, cell.Span);
                    float cw = 0;
                    // A cell's width is the sum of its spanned column fractions times w; columns
                    // beyond Widths add nothing. E.g. Widths {0.25, 0.75} with w 1354 gives 338.5
                    // for span 1 at column 0, and 1354 for span 2.
                    for (int i = col; i < col + span && i < t.Widths.Length; i++) cw += t.Widths[i] * w;
                    cells.Add((cell, cx, cw));
                    cx += cw;
                    col += span;
                }

                // 행 높이
                float rowH = minRow;
                // The row height is the tallest wrapped cell plus 24, using the same bold rule as
                // drawing, so the measured and drawn sizes agree.
                foreach (var (cell, _, cw) in cells)
                {
                    var font = cell.Label || head || cell.Bold ? _cellBold : _cell;
                    rowH = Math.Max(rowH, Measure(cell.Text, font, cw - padX * 2) + padY * 2);
                }

                if (draw)
                    foreach (var (cell, cellX, cw) in cells)
                    {
                        // Label cells and header-row cells are shaded, bold and centred regardless
                        // of cell.Align; all cells are vertically centred.
                        bool shade = cell.Label || head;
                        if (shade) _g.FillRectangle(_labelBg, cellX, y, cw, rowH);
                        _g.DrawRectangle(_pen, cellX, y, cw, rowH);

                        var font = shade || cell.Bold ? _cellBold : _cell;
                        Text(cell.Text, font, _ink, new RectangleF(cellX + padX, y + padY, cw - padX * 2, rowH - padY * 2),
                            shade ? StringAlignment.Center : cell.Align, StringAlignment.Center);
                    }
                y += rowH;
            }
            // The thick outer border is drawn after the rows, so it overlays the outer cell
            // borders.
            if (draw) _g.DrawRectangle(_thick, x, top, w, y - top);
            return y - top;
        }

        /// <summary>서명란 — 당사자마다 칸을 나눠 역할·상호·성명을 적는다.</summary>
        private float Sign(RSign s, float x, float y, float w, bool draw)
        {
            const float padX = 16, minRow = 58;
            // n is at least 1 so that an empty party list does not divide by zero; in that case
            // nothing is drawn but 208 px is still reserved.
            int n = Math.Max(1, s.Parties.Count);
            // Example: two parties at w 1354 gives cellW = (1354 - 36) / 2 = 659.
            float gap = 36, cellW = (w - gap * (n - 1)) / n;
            if (draw)
            {
                for (int i = 0; i < s.Parties.Count; i++)
                {
                    var p = s.Parties[i];
                    float cx = x + i * (cellW + gap);
                    _g.FillRectangle(_labelBg, cx, y, cellW, minRow);
                    // Each box is a 58 px shaded role header plus a 150 px area for the two text
                    // lines.
                    _g.DrawRectangle(_thick, cx, y, cellW, minRow + 150);
                    _g.DrawLine(_pen, cx, y + minRow, cx + cellW, y + minRow);
                    Text(p.Role, _cellBold, _ink, new RectangleF(cx, y, cellW, minRow),
                        StringAlignment.Center, StringAlignment.Center);
                    // No wrapping and ellipsis trimming keep each value on a single line inside
                    // its 56 px slot.
                    using var inline = new StringFormat(StringFormat.GenericDefault)
                    {
                        FormatFlags = StringFormatFlags.NoWrap,
                        Trimming = StringTrimming.EllipsisCharacter,
                        LineAlignment = StringAlignment.Center
                    };
                    _g.DrawString("상호   " + p.Company, _cell, _ink,
                        new RectangleF(cx + padX, y + minRow + 14, cellW - padX * 2, 56), inline);
                    // The person line is 96 px narrower to leave room for the mark drawn
                    // right-aligned in the last 96 px.
                    _g.DrawString(p.PersonLabel + "   " + p.Person, _cell, _ink,
                        new RectangleF(cx + padX, y + minRow + 78, cellW - padX * 2 - 96, 56), inline);
                    using var right = new StringFormat(inline) { Alignment = StringAlignment.Far };
                    _g.DrawString("(인)", _cell, _muted,
                        new RectangleF(cx + cellW - padX - 96, y + minRow + 78, 96, 56), right);
                }
            }
            // The height is fixed whether or not anything was drawn, so measuring matches
            // painting.
            return minRow + 150;
        }

        /// <summary>
        /// Disposes every owned resource; the Graphics is left to Render.
        /// </summary>
        public void Dispose()
        {
            foreach (var r in new IDisposable[]
                { _title, _heading, _body, _bodyBold, _cell, _cellBold, _small, _meta,
                  _ink, _muted, _accent, _labelBg, _boxBg, _rule, _pen, _thick, _thin, _wrap })
                r.Dispose();
        }
    }
}
