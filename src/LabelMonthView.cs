/*
 * Owner-drawn month calendar: a 30-pixel weekday header above a fixed 6 × 7 grid that starts on
 * the Sunday on or before the 1st. Owners fill Totals and Notes under the key LabelLogic.Day gives
 * for a date, and OnPaint looks each cell up with that key. Clicks and arrow keys set Selected,
 * which moves Month when the day leaves the shown month and raises SelectedChanged only on a real
 * change. A double-click, or Enter on the selected day, raises DayDoubleClicked.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>라벨출력기 달력 — 6주(42칸) 한 달 판. 칸마다 날짜(휴일은 빨강), 메모 표시, 그날 줄(납품처·품목별 수량)을 적는다.
/// 누르면 그 날을 고르고(SelectedChanged), 두 번 누르면 DayDoubleClicked.</summary>
internal sealed class LabelMonthView : Control
{
    /// <summary>
    /// Always the 1st of a month. The Month setter normalises any date it is given.
    /// </summary>
    private DateTime _month = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime _selected = DateTime.Today;

    /// <summary>날짜(yyyy-MM-dd) → 그날 줄(이름, 수량).</summary>
    public Dictionary<string, List<(string, int)>> Totals { get; set; } = new(StringComparer.Ordinal);
    /// <summary>날짜(yyyy-MM-dd) → 메모.</summary>
    public Dictionary<string, string> Notes { get; set; } = new(StringComparer.Ordinal);
    /// <summary>좁은 화면 — 칸에는 합계만 적는다.</summary>
    public bool Brief { get; set; }
    /// <summary>다 못 적은 줄 수 뒤에 붙는 말("+3곳").</summary>
    public string MoreWord { get; set; } = "곳";
    /// <summary>
    /// In Brief mode the line font is capped at 10.
    /// </summary>
    public float LineFontSize { get; set; } = 11f;
    public bool LineBold { get; set; }

    public event EventHandler? SelectedChanged;
    public event EventHandler<DateTime>? DayDoubleClicked;

    public LabelMonthView()
    {
        DoubleBuffered = true;
        // ResizeRedraw repaints the whole grid when the control is resized. Selectable lets it
        // take focus, so arrow keys reach it.
        SetStyle(ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        BackColor = Color.White;
        Font = new Font("맑은 고딕", 12f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    /// <summary>보이는 달의 1일.</summary>
    public DateTime Month
    {
        get => _month;
        set => _month = new DateTime(value.Year, value.Month, 1);
    }

    /// <summary>고른 날. 다른 달의 날을 고르면 그 달로 넘어간다.</summary>
    public DateTime Selected
    {
        get => _selected;
        set
        {
            var d = value.Date;
            // The month switches before the equality test, so picking the already-selected day in
            // another month still changes the page. An unchanged day only repaints and raises no
            // event.
            if (d.Year != _month.Year || d.Month != _month.Month) Month = d;
            if (d == _selected) { Invalidate(); return; }
            _selected = d;
            Invalidate();
            SelectedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>판 첫 칸(1일이 든 주의 일요일).</summary>
    public DateTime GridStart => _month.AddDays(-(int)_month.DayOfWeek);

    private const int HeadHeight = 30;
    private float CellW => Width / 7f;
    /// <summary>
    /// Floors the cell height at 1 so a very short control does not divide by zero or a negative in
    /// DayAt.
    /// </summary>
    private float CellH => Math.Max(1f, (Height - HeadHeight) / 6f);

    private DateTime? DayAt(Point p)
    {
        // Clicks in the header row return null. Min clamps the edge pixels: X equal to Width would
        // give column 7 and is clamped to 6.
        if (p.Y < HeadHeight || Width <= 0) return null;
        int col = Math.Min(6, (int)(p.X / CellW)), row = Math.Min(5, (int)((p.Y - HeadHeight) / CellH));
        return GridStart.AddDays(row * 7 + col);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on every click so the arrow keys that follow come to this control.
        Focus();
        if (e.Button == MouseButtons.Left && DayAt(e.Location) is { } d) Selected = d;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left && DayAt(e.Location) is { } d) DayDoubleClicked?.Invoke(this, d);
    }

    /// <summary>
    /// Arrow keys are claimed as input keys; otherwise the form would use them to move focus
    /// between controls.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Left and Right move one day and Up and Down one week. Crossing into another month goes
        // through Selected, which changes the visible month.
        int step = e.KeyCode switch { Keys.Left => -1, Keys.Right => 1, Keys.Up => -7, Keys.Down => 7, _ => 0 };
        if (step != 0) Selected = _selected.AddDays(step);
        else if (e.KeyCode == Keys.Enter) DayDoubleClicked?.Invoke(this, _selected);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        float w = CellW, h = CellH;
        string[] names = { "일", "월", "화", "수", "목", "금", "토" };
        using var head = new Font("맑은 고딕", 11f, FontStyle.Bold);
        using var line = new Font("맑은 고딕", Brief ? Math.Min(LineFontSize, 10f) : LineFontSize, LineBold ? FontStyle.Bold : FontStyle.Regular);
        using var grid = new Pen(Color.FromArgb(226, 232, 240));
        for (int c = 0; c < 7; c++)
        {
            var color = c == 0 ? Color.FromArgb(220, 38, 38) : c == 6 ? Color.FromArgb(37, 99, 235) : Color.FromArgb(71, 85, 105);
            TextRenderer.DrawText(g, names[c], head, new Rectangle((int)(c * w), 0, (int)w, HeadHeight), color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        var start = GridStart;
        for (int i = 0; i < 42; i++)
        {
            var d = start.AddDays(i);
            var key = LabelLogic.Day(d);
            // Cell i sits in column i % 7 and row i / 7, so i = 9 is column 2, row 1.
            var r = new Rectangle((int)(i % 7 * w), (int)(HeadHeight + i / 7 * h), (int)w, (int)h);
            bool inMonth = d.Month == _month.Month;
            bool sel = d == _selected;
            // Background precedence is selected, then today, then in-month white, then a pale fill
            // for days of the neighbouring months.
            using (var back = new SolidBrush(sel ? Color.FromArgb(219, 234, 254) : d == DateTime.Today ? Color.FromArgb(254, 249, 195)
                       : inMonth ? Color.White : Color.FromArgb(248, 250, 252)))
                g.FillRectangle(back, r);
            g.DrawRectangle(grid, r);
            if (sel) using (var pen = new Pen(Color.FromArgb(37, 99, 235), 2)) g.DrawRectangle(pen, r.X + 1, r.Y + 1, r.Width - 3, r.Height - 3);

            // The day number uses KoreanDayStyle's colour for that date, but days outside the
            // month are always grey.
            var dayColor = KoreanDayStyle.ColorOf(d, Color.FromArgb(15, 23, 42));
            if (!inMonth) dayColor = Color.FromArgb(148, 163, 184);
            var hol = Brief ? "" : KoreanDayStyle.HolidayName(d);
            TextRenderer.DrawText(g, d.Day.ToString(CultureInfo.InvariantCulture) + (hol.Length > 0 ? " " + hol : ""), Font,
                new Rectangle(r.X + 4, r.Y + 2, r.Width - 8, 24), dayColor, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            // The memo mark is drawn only when the note has non-blank text.
            if (Notes.TryGetValue(key, out var note) && note.Trim().Length > 0)
                TextRenderer.DrawText(g, "📝", line, new Rectangle(r.Right - 26, r.Y + 2, 24, 22), Color.FromArgb(180, 83, 9),
                    TextFormatFlags.Right);

            if (!Totals.TryGetValue(key, out var lines) || lines.Count == 0) continue;
            // Item lines start 26 pixels below the cell top, under the date line.
            int y = r.Y + 26;
            int lh = line.Height + 1;
            if (Brief)
            {
                // Brief mode shows only the summed quantity, so lines of 10, 20 and 5 show "35장".
                TextRenderer.DrawText(g, $"{lines.Sum(l => l.Item2):#,0}장", line, new Rectangle(r.X + 4, y, r.Width - 8, lh),
                    Color.FromArgb(29, 78, 216), TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                continue;
            }
            // When the lines do not all fit, the last slot is kept for a "+N" line. With 5 lines
            // and room for 3, two are drawn and then "+3곳".
            int fit = Math.Max(0, (r.Bottom - y - 2) / lh);
            int shown = lines.Count > fit ? Math.Max(0, fit - 1) : lines.Count;
            for (int k = 0; k < shown; k++, y += lh)
                TextRenderer.DrawText(g, $"{lines[k].Item1} {lines[k].Item2}", line, new Rectangle(r.X + 4, y, r.Width - 8, lh),
                    Color.FromArgb(30, 41, 59), TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            // With no room at all (fit 0), neither lines nor the "+N" count are drawn.
            if (shown < lines.Count && fit > 0)
                TextRenderer.DrawText(g, $"+{lines.Count - shown}{MoreWord}", line, new Rectangle(r.X + 4, y, r.Width - 8, lh),
                    Color.FromArgb(100, 116, 139), TextFormatFlags.Left);
        }
    }
}
