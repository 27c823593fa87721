/*
 * Draws a transparent desk clock card, scaled to the control's DPI, and raises Opened when it is
 * clicked or when Enter or Space is pressed. The card shows the current time in seven-segment
 * digits with one status line below it. The alarm list is cached in _alarms and reloaded whenever
 * DeskAlarms.Changed fires. DeskAlarmClock.Tick only triggers a repaint, so each paint reads the
 * time, ringing state and timers fresh. Dispose removes both static event subscriptions, so those
 * events stop calling a disposed card.
 */
namespace JalvaTec;

/// <summary>탁상시계 — 현재 시각과 가까운 알람, 울리는 상태를 보여 준다.
/// 누르면 시계 창을 열어 달라고 알린다. 배경은 투명하다.</summary>
sealed class DeskClockCard : Control
{
    readonly AppDb _db;
    readonly DeskSky.Place _place;
    /// <summary>
    /// Cached result of DeskAlarms.Load, replaced as a whole on each reload and read by OnPaint to
    /// find the next alarm.
    /// </summary>
    List<DeskAlarm> _alarms = [];

    internal DeskClockCard(AppDb db, DeskSky.Place place)
    {
        _db = db;
        _place = place;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleName = "탁상시계";
        AccessibleDescription = "누르면 탁상시계 창을 엽니다";
        LoadAlarms();
        // 알람 목록이 바뀌면 다시 읽는다.
        DeskAlarms.Changed += LoadAlarms;
        DeskAlarmClock.Tick += OnTick;
        Click += (_, _) => Opened?.Invoke();
        KeyDown += (_, e) => { if (e.KeyCode is Keys.Enter or Keys.Space) Opened?.Invoke(); };
    }

    /// <summary>사용자가 시계 창을 열어 달라고 했을 때</summary>
    internal event Action? Opened;

    void LoadAlarms()
    {
        _alarms = DeskAlarms.Load(_db);
        if (!IsDisposed) Invalidate();
    }

    void OnTick()
    {
        // Repaints only a live, visible card that has a window handle, so a hidden card does no
        // drawing work on each tick.
        if (IsDisposed || !IsHandleCreated || !Visible) return;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Scale factor from the control's DPI: at 144 DPI f is 1.5, so S(14) gives a 21 px corner
        // radius.
        float f = DashboardStyle.Dpi(this) / 96f;
        float S(float v) => v * f;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var now = DateTime.Now;
        bool ringing = DeskAlarmClock.Instance?.Ringing ?? false;
        var board = new RectangleF(S(1), S(1), Width - S(2), Height - S(2));
        var prev = g.Save();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        DeskArt.Inset(g, board, S(14), Color.FromArgb(38, 42, 48), Color.FromArgb(67, 72, 81), 170, S(5f));
        if (ringing) DeskArt.StrokeRound(g, DeskArt.IosRed, S(2.5f), board, S(14));
        g.Restore(prev);
        const TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        using (var font = new Font("맑은 고딕", 13 * f, FontStyle.Regular, GraphicsUnit.Pixel))
        {
            // Digit height is 46 logical pixels but never more than 45% of the control height; a
            // 100 px tall card at 96 DPI gets min(46, 45) = 45.
            float height = Math.Min(S(46), Height * 0.45f);
            string digits = now.ToString("HH:mm");
            float digitWidth = SevenSeg.Width(digits, height, S(4));
            SevenSeg.Draw(g, digits, (Width - digitWidth) / 2, S(18), height, S(4),
                ringing ? Color.FromArgb(255, 138, 128) : Color.White, Color.Transparent);
            var next = DeskAlarms.Next(_alarms, now);
            var timer = DeskAlarmClock.Instance?.Timers
                .OrderBy(t => t.Left(now)).FirstOrDefault();
            // Status priority is ringing, then the timer with the least time left, then the next
            // alarm, else alarms off; a timer with 125 seconds left shows 타이머 02:05.
            string line = ringing
                ? "알람이 울리고 있습니다"
                : timer is not null
                ? $"타이머 {(int)timer.Left(now).TotalMinutes:00}:{timer.Left(now).Seconds:00}{(timer.PausedLeft.HasValue ? " (멈춤)" : "")}"
                : next is { } n
                    ? $"알람 {DeskAlarms.WhenText(n.Item2, now)} · {n.Item1.Label}"
                    : "알람 꺼짐";
            TextRenderer.DrawText(g, line, font,
                new Rectangle((int)S(10), Height - (int)S(32), Width - (int)S(20), (int)S(22)),
                ringing ? Color.FromArgb(255, 138, 128) : DeskArt.GraphiteSub, center);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            DeskAlarms.Changed -= LoadAlarms;
            DeskAlarmClock.Tick -= OnTick;
        }
        base.Dispose(disposing);
    }
}
