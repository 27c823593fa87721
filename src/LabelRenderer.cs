/*
 * Draws a 100×70 mm label as a five-row, two-column table with GDI+, and can also report which
 * texts come out unreadable. Draw works out row and column edges from the layout's proportions,
 * draws the grid and frame, then places each text through Fit, DrawTitle or DrawStore. Each of
 * those picks a point size by stepping down through FitSize, which shares one memo across threads.
 * TooSmall runs Draw on a throwaway bitmap with the thread-static _probe list set, so every
 * drawing path records its text, chosen size and whether it fit. Draw does not scale the Graphics
 * itself, so millimetre coordinates and fonts only line up when the caller has scaled it, as
 * TooSmall does.
 */
namespace JalvaTec;

/// <summary>
/// 100×70 mm 레이블 표를 GDI+로 그리는 공용 렌더러.
/// 캔버스는 mm 단위이고 글꼴 크기는 pt로 고른 뒤 mm(World)로 만든다. 각 칸의 글꼴은 칸 안에 맞을 때까지 줄인다.
/// </summary>
internal static class LabelRenderer
{
    public const float WidthMm = 100f;
    public const float HeightMm = 70f;
    private const string FontName = "맑은 고딕";
    private const float Px = 0.75f;

    /// <summary>pt 크기의 글꼴을 캔버스 단위(mm)로 — 좌표를 mm로 바꾸는 Graphics 어디서나 같은 크기로 재고 그린다.</summary>
    private static Font MmFont(float pt, FontStyle style) => new(FontName, pt * 25.4f / 72f, style, GraphicsUnit.World);
    /// <summary>
    /// Compared with the chosen size, not with fit: a text that fits at 4.75 pt is still reported
    /// by TooSmall.
    /// </summary>
    public const float MinReadablePt = 5f;

    /// <summary>
    /// Each thread has its own probe, so concurrent renders don't mix records; while it is null on
    /// a thread, drawing records nothing.
    /// </summary>
    [ThreadStatic]
    private static List<(string Text, float Pt, bool Ok)>? _probe;

    /// <summary>칸에 맞지 않거나 읽을 수 있는 최소 글꼴보다 작게 그려지는 글을 돌려준다.</summary>
    public static List<string> TooSmall(LabelPage p, LabelTexts t)
    {
        // The bitmap is only a surface to measure on; it is never drawn to a screen or saved.
        // Scaling to millimetres makes measurements match the units Draw uses.
        using var bmp = new Bitmap(400, 280);
        using var g = Graphics.FromImage(bmp);
        // Multiplies by dots per millimetre, e.g. 96 DPI gives 96/25.4 ≈ 3.78 device units per mm.
        g.ScaleTransform(g.DpiX / 25.4f, g.DpiY / 25.4f);
        // Setting the list before Draw turns on recording for every Fit, DrawStore and DrawTitle
        // call made on this thread.
        _probe = new List<(string, float, bool)>();
        try
        {
            Draw(g, p, t, PointF.Empty);
            // Newlines become spaces so multi-line texts list on one line, and Distinct drops repeated texts.
            return _probe.Where(x => !x.Ok || x.Pt < MinReadablePt).Select(x => x.Text.Replace("\n", " ")).Distinct().ToList();
        }
        finally
        {
            // Reset in finally so that an exception inside Draw cannot leave recording on for
            // later Draw calls on this thread.
            _probe = null;
        }
    }

    /// <summary>
    /// Re-measures the text at the size already chosen; this is how the 2 pt fallback of
    /// MeasureFit, which is returned unchecked, gets Ok = false when even 2 pt doesn't fit.
    /// </summary>
    static void Record(Graphics g, string text, float pt, SizeF box, bool bold, bool wrap)
    {
        if (_probe == null) return;
        using var f = MmFont(pt, bold ? FontStyle.Bold : FontStyle.Regular);
        using var fmt = Format(StringAlignment.Near, wrap);
        _probe.Add((text, pt, Fits(g, text, f, box, fmt, wrap)));
    }

    public static void Draw(Graphics g, LabelPage p, LabelTexts t, PointF origin)
    {
        // Paired with Restore at the end so the caller's transform, smoothing and text hint are
        // unchanged afterwards.
        var save = g.Save();
        g.TranslateTransform(origin.X, origin.Y);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

        var layout = t.Layout;
        // Page minus the layout margins, floored at 10 mm each way; margins of 3 and 3 give a 94
        // mm wide table.
        var table = new RectangleF(layout.Left, layout.Top, Math.Max(10, WidthMm - layout.Left - layout.Right), Math.Max(10, HeightMm - layout.Top - layout.Bottom));
        var total = layout.Rows.Sum();
        var rows = new float[6];
        rows[0] = table.Top;
        // Row edges come from the first five weights; weights 2,1,1,1,1 on a 60 mm table give a 20
        // mm top row and four 10 mm rows.
        for (var i = 0; i < 5; i++) rows[i + 1] = rows[i] + table.Height * layout.Rows[i] / total;
        // Split is given on a 100 mm scale and mapped onto the table, so 50 on a 94 mm table puts
        // the divider 47 mm from its left edge.
        var split = table.Left + table.Width * layout.Split / WidthMm;
        RectangleF Cell(int row, bool left) => left
            ? RectangleF.FromLTRB(table.Left, rows[row], split, rows[row + 1])
            : RectangleF.FromLTRB(split, rows[row], table.Right, rows[row + 1]);
        {
            // Scales every base size below; TextPct 100 keeps the 19.5 pt title, 80 makes it 15.6
            // pt.
            float textScale = layout.TextPct / WidthMm;

            using (var thinPen = new Pen(Color.Black, 0.26f))
            {
                // Only the four inner row lines are drawn; the outer edges come from the frame.
                for (var i = 1; i < 5; i++) g.DrawLine(thinPen, table.Left, rows[i], table.Right, rows[i]);
                g.DrawLine(thinPen, split, table.Top, split, table.Bottom);
            }
            // Inset alignment keeps the thicker frame inside the table rectangle, so a zero margin
            // doesn't push it off the page.
            using (var framePen = new Pen(Color.Black, 0.66f) { Alignment = System.Drawing.Drawing2D.PenAlignment.Inset })
                g.DrawRectangle(framePen, table.X, table.Y, table.Width, table.Height);

            DrawTitle(g, "품 명: ", p.ItemName, Pad(Cell(0, true)), 19.5f * textScale);
            Fit(g, "원산지: " + p.Origin, Pad(Cell(0, false)), 10.5f * textScale, false, StringAlignment.Center, true);
            Fit(g, "생산일: " + p.Date,               Pad(Cell(1, true)),  15f * textScale, true,  StringAlignment.Near,   false);
            Fit(g, t.Process,                     Pad(Cell(1, false)), 10.5f * textScale, false, StringAlignment.Center, true);
            Fit(g, "중 량: " + p.Weight,          Pad(Cell(2, true)),  10.5f * textScale, true,  StringAlignment.Center, true);
            Fit(g, t.Storage,                     Pad(Cell(2, false)), 10.5f * textScale, false, StringAlignment.Center, true);
            Fit(g, t.Return,                      Pad(Cell(3, true)),  10.5f * textScale, false, StringAlignment.Center, true);
            Fit(g, t.Phones,                      Pad(Cell(3, false)), 10.5f * textScale, false, StringAlignment.Center, true);
            {
                var sellerBuyerRect = Pad(Cell(4, true));
                // Only the left edge moves, to 2.65 mm from the cell edge instead of the 1.06 mm
                // padding; the other sides keep Pad's insets.
                sellerBuyerRect = RectangleF.FromLTRB(Cell(4, true).Left + 2.65f, sellerBuyerRect.Top, sellerBuyerRect.Right, sellerBuyerRect.Bottom);
                Fit(g, t.Seller, sellerBuyerRect, 9f * textScale, false, StringAlignment.Near, true);
            }
            // The store name has its own scale, StorePct, rather than TextPct.
            DrawStore(g, p.Store, Pad(Cell(4, false)), 22.5f * layout.StorePct / WidthMm);
        }
        g.Restore(save);
    }

    /// <summary>
    /// Insets 1.06 mm left and right and 0.53 mm top and bottom, so a 47×10 mm cell becomes
    /// 44.88×8.94 mm.
    /// </summary>
    static RectangleF Pad(RectangleF r) => RectangleF.FromLTRB(r.Left + 1.06f, r.Top + 0.53f, r.Right - 1.06f, r.Bottom - 0.53f);

    static StringFormat Format(StringAlignment align, bool wrap = false)
    {
        // Cloned so each caller can change and dispose its own copy.
        var fmt = (StringFormat)StringFormat.GenericTypographic.Clone();
        fmt.Alignment = align;
        fmt.LineAlignment = StringAlignment.Center;
        fmt.Trimming = StringTrimming.None;
        // Trailing spaces are measured so a prefix ending in a space keeps its full width in
        // DrawTitle.
        fmt.FormatFlags = (wrap ? 0 : StringFormatFlags.NoWrap) | StringFormatFlags.MeasureTrailingSpaces;
        return fmt;
    }

    /// <summary>
    /// Keyed by text, box size in hundredths of a millimetre, base size, weight and wrap mode.
    /// </summary>
    static readonly Dictionary<(string, int, int, float, bool, bool), float> FitMemo = new();

    internal static float FitSize(Graphics g, string text, SizeF box, float basePt, bool bold, bool wrap)
    {
        // A 44.884 mm wide box becomes 4488, so boxes within 0.005 mm share an entry.
        var key = (text, (int)MathF.Round(box.Width * WidthMm), (int)MathF.Round(box.Height * WidthMm), basePt, bold, wrap);
        // The lock covers only lookup and store, so two threads may measure the same key at once
        // and store the same value.
        lock (FitMemo) if (FitMemo.TryGetValue(key, out var s)) return s;
        float result;
        {
            result = MeasureFit(g, text, box, basePt, bold, wrap);
        }
        // The whole memo is dropped once it passes 4000 entries, which bounds its memory.
        lock (FitMemo) { if (FitMemo.Count > 4000) FitMemo.Clear(); FitMemo[key] = result; }
        return result;
    }

    private static float MeasureFit(Graphics g, string text, SizeF box, float basePt, bool bold, bool wrap)
    {
        using var fmt = Format(StringAlignment.Near, wrap);
        // Tries sizes downward in 0.25 pt steps and returns the first that fits; a 10.5 pt base
        // that first fits at 9.75 pt is measured four times.
        for (var pt = basePt; pt > 2; pt -= 0.25f)
        {
            using var font = MmFont(pt, bold ? FontStyle.Bold : FontStyle.Regular);
            if (Fits(g, text, font, box, fmt, wrap)) return pt;
        }
        return 2;
    }

    static bool Fits(Graphics g, string text, Font font, SizeF box, StringFormat fmt, bool wrap)
    {
        // Wrapped text is measured at the box width with 1000 mm of height, as DrawString would
        // lay it out; unwrapped text is measured unconstrained.
        var size = g.MeasureString(text, font, wrap ? new SizeF(box.Width, 1000) : new SizeF(1000, 1000), fmt);
        // Each word is also measured alone, so a word too long for the width counts as not fitting
        // instead of passing as a mid-word break.
        if (wrap) foreach (var line in text.Split([' ', '\n'], StringSplitOptions.RemoveEmptyEntries)) if (g.MeasureString(line, font, new SizeF(1000, 1000), fmt).Width > box.Width + 0.05f) return false;
        // The 0.05 mm tolerance absorbs measurement rounding.
        return size.Width <= box.Width + 0.05f && size.Height <= box.Height + 0.05f;
    }

    static void Fit(Graphics g, string text, RectangleF box, float basePt, bool bold, StringAlignment align, bool wrap)
    {
        // Blank texts draw nothing and are not recorded.
        if (string.IsNullOrWhiteSpace(text)) return;
        var pt = FitSize(g, text, box.Size, basePt, bold, wrap);
        Record(g, text, pt, box.Size, bold, wrap);
        using var font = MmFont(pt, bold ? FontStyle.Bold : FontStyle.Regular);
        using var fmt = Format(align, wrap);
        g.DrawString(text, font, Brushes.Black, box, fmt);
    }

    static void DrawStore(Graphics g, string store, RectangleF box, float basePt)
    {
        store = (store ?? "").Trim();
        if (store.Length == 0) return;
        var pt = FitSize(g, store, box.Size, basePt, true, false);
        var text = store;
        var chosen = pt;
        // Two lines are tried only for names of four or more characters whose one-line size falls
        // below 62% of the base, e.g. under 13.95 pt for a 22.5 pt base.
        if (pt < basePt * 0.62f && store.Length >= 4)
        {
            var twoLine = SplitTwo(store);
            var twoLinePt = FitSize(g, twoLine, box.Size, basePt, true, true);
            // The split is used only if it gains more than 1 pt and no line is wider than the box,
            // so neither line rewraps into a third.
            if (twoLinePt > pt + 1 && !Overflows(g, twoLine, twoLinePt, box))
            {
                text = twoLine;
                chosen = twoLinePt;
            }
        }
        // Wrapping is on only for the two-line text, so a one-line name is recorded and drawn with
        // NoWrap.
        Record(g, text, chosen, box.Size, true, text.Contains('\n'));
        using var font = MmFont(chosen, FontStyle.Bold);
        using var fmt = Format(StringAlignment.Center, text.Contains('\n'));
        g.DrawString(text, font, Brushes.Black, box, fmt);
    }

    static bool Overflows(Graphics g, string text, float pt, RectangleF box)
    {
        using var font = MmFont(pt, FontStyle.Bold);
        using var fmt = Format(StringAlignment.Center, true);
        return text.Split('\n').Any(line => g.MeasureString(line, font, new SizeF(1000, 1000), fmt).Width > box.Width + 0.05f);
    }

    internal static string SplitTwo(string s)
    {
        s = (s ?? "").Trim();
        int bestI = -1, best = int.MaxValue;
        bool bestTake = false;
        for (var i = 1; i < s.Length; i++)
        {
            bool space = s[i] == ' ';
            // Break points are a space (which is dropped), after ')' or ']', before '(' or '[',
            // or, on the next line, where a digit follows a character that is neither a digit nor
            // '-'.
            bool sep = space || s[i-1] == ')' || s[i-1] == ']' || s[i] == '(' || s[i] == '[';
            if (!sep && !(char.IsDigit(s[i]) && !char.IsDigit(s[i-1]) && s[i-1] != '-')) continue;
            var left = s[..i].Trim();
            var right = (space ? s[(i + 1)..] : s[i..]).Trim();
            if (left.Length == 0 || right.Length == 0) continue;
            // Twice the length difference minus 1 for a space; for "AB CD(EF)" the space scores 7
            // and the '(' scores 2, giving "AB CD" and "(EF)". Ties keep the earliest break.
            var score = Math.Abs(left.Length - right.Length) * 2 - (space ? 1 : 0);
            if (score < best) { best = score; bestI = i; bestTake = space; }
        }
        // With no break point the string is cut in the middle, the first half taking the extra
        // character: "ABCDE" becomes "ABC" and "DE".
        return bestI > 0
            ? s[..bestI].Trim() + "\n" + (bestTake ? s[(bestI + 1)..] : s[bestI..]).Trim()
            : s[..((s.Length + 1) / 2)] + "\n" + s[((s.Length + 1) / 2)..];
    }

    static void DrawTitle(Graphics g, string prefix, string name, RectangleF box, float basePt)
    {
        var whole = prefix + name;
        var whole_pt = FitSize(g, whole, box.Size, basePt, true, false);
        // A one-line title is kept if it reaches 70% of the base size, or the name has at most two
        // characters; otherwise the prefix stays on one line and the name wraps beside it.
        if (whole_pt >= basePt * 0.7f || name.Length <= 2)
        {
            Record(g, whole, whole_pt, box.Size, true, false);
            using var f0 = MmFont(whole_pt, FontStyle.Bold);
            using var fmt0 = Format(StringAlignment.Near);
            g.DrawString(whole, f0, Brushes.Black, box, fmt0);
            return;
        }
        using var fmt1 = Format(StringAlignment.Near, true);
        using var fmt2 = Format(StringAlignment.Near);
        for (var spt = basePt; spt > 2; spt -= 0.25f)
        {
            using var f = MmFont(spt, FontStyle.Bold);
            var w = g.MeasureString(prefix, f, new SizeF(1000, 1000), fmt2).Width;
            var nameBox = new SizeF(box.Width - w, box.Height);
            if (nameBox.Width > 2 && Fits(g, name, f, nameBox, fmt1, true))
            {
                // Recorded directly because Record would re-measure the whole title as a single
                // line.
                _probe?.Add((whole, spt, true));
                var nameFit = g.MeasureString(name, f, new SizeF(nameBox.Width, 1000), fmt1);
                // The name block is centred vertically and the prefix is drawn from the same top,
                // lining up with the name's first line.
                var y = box.Top + (box.Height - nameFit.Height) / 2f;
                // Set to Near so the rectangles placed at y are not centred again.
                fmt2.LineAlignment = StringAlignment.Near;
                fmt1.LineAlignment = StringAlignment.Near;
                // The extra 1 mm keeps the unwrapped prefix from being clipped.
                g.DrawString(prefix, f, Brushes.Black, new RectangleF(box.Left, y, w + 1, nameFit.Height), fmt2);
                g.DrawString(name, f, Brushes.Black, new RectangleF(box.Left + w, y, nameBox.Width, nameFit.Height + 0.5f), fmt1);
                return;
            }
        }
        // When no size above 2 pt fits, the whole title is drawn wrapped at 2 pt and recorded as
        // not fitting.
        _probe?.Add((whole, 2, false));
        using var fx = MmFont(2, FontStyle.Bold);
        g.DrawString(whole, fx, Brushes.Black, box, fmt1);
    }
}
