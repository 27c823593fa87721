/*
 * Borderless, always-on-top desk clock window with a large layout and a mini layout. Both are
 * drawn in OnPaint from DateTime.Now, the cached alarm list and the sky data for a place. ShowFor
 * keeps one instance in a static field and toggles it open and shut. The constructor restores the
 * saved mode, loads the alarms and subscribes to the alarm-change and clock-tick events, which
 * reload or repaint until the form closes. Clicks are tested against DPI-scaled hit rectangles
 * that mirror the painted buttons, and clicks elsewhere drag the window.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace JalvaTec;

/// 탁상시계 창. 테두리 없는 창으로 작업표시줄에 뜬다.
/// 크게 보면 날짜·음력·시각·초·일출·일몰과 다음 알람을, 작게 보면 시각과 알람 종만 그린다.
internal sealed class DeskClockForm : Form
{
    internal const string ModeKey = "desk.clock.mode";
    /// <summary>
    /// Holds the single open instance. The FormClosed handler attached in ShowFor clears it.
    /// </summary>
    private static DeskClockForm? _open;

    /// 열려 있으면 닫고, 아니면 연다.
    internal static DeskClockForm? ShowFor(IWin32Window? owner, AppDb db, DeskSky.Place place)
    {
        // A second call while the window is open closes it and returns the same, now closing,
        // instance, so repeated calls toggle the window.
        if (_open is { IsDisposed: false } open)
        {
            open.Close();
            return open;
        }

        _open = new DeskClockForm(db, place);
        // Clearing the field on close lets the next call create a new window instead of finding a
        // disposed one.
        _open.FormClosed += (_, _) => _open = null;
        _open.Show();
        return _open;
    }

    private readonly AppDb _db;
    private readonly DeskSky.Place _place;
    private bool _mini;
    private System.Collections.Generic.List<DeskAlarm> _alarms = new();

    /// 작게 보기 여부, 테스트용.
    internal bool MiniForTest => _mini;

    internal DeskClockForm(AppDb db, DeskSky.Place place)
    {
        _db = db;
        _place = place;
        Text = "탁상시계";
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        DoubleBuffered = true;
        // KeyPreview lets the form's own KeyDown handler see Escape before any child control does.
        KeyPreview = true;
        // If the settings read fails, _mini stays false and the big layout is used. Only the
        // stored value "mini" selects the small one.
        try { _mini = db.GetSetting(ModeKey, "") == "mini"; }
        catch (InvalidOperationException) { }
        _alarms = DeskAlarms.Load(db);
        // Both events are static, so the handlers are removed on FormClosed. Otherwise the static
        // publishers would keep calling into this closed form.
        DeskAlarms.Changed += OnAlarmsChanged;
        DeskAlarmClock.Tick += OnTick;
        FormClosed += (_, _) =>
        {
            DeskAlarms.Changed -= OnAlarmsChanged;
            DeskAlarmClock.Tick -= OnTick;
        };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        ApplyMode(first: true);
    }

    /// 드로잉 단위 — 96dpi가 1.0, 시스템 배율이면 창도 그림도 함께 커진다.
    private float F => DashboardStyle.Dpi(this) / 96f;
    /// <summary>
    /// Px converts a layout value given at 96 DPI into pixels. For example, 520 becomes 650 at 120
    /// DPI.
    /// </summary>
    private float Px(float v) => v * F;

    private void OnAlarmsChanged()
    {
        // The alarms are reloaded from the database rather than taken from the event. The repaint
        // then updates the next-alarm line and the bell icon.
        _alarms = DeskAlarms.Load(_db);
        Invalidate();
    }

    /// <summary>
    /// A tick can arrive after the form is disposed, and the guard skips Invalidate in that case.
    /// </summary>
    private void OnTick() { if (!IsDisposed) Invalidate(); }

    private void ApplyMode(bool first = false)
    {
        Size size = _mini ? new Size((int)Px(220), (int)Px(72)) : new Size((int)Px(520), (int)Px(300));
        // The first placement uses the screen under the mouse. Later switches use the screen the
        // window already sits on.
        Rectangle work = Screen.FromPoint(first ? Cursor.Position : Location).WorkingArea;
        // The old right edge and top are captured before resizing, so the window stays anchored at
        // its top-right corner.
        var prev = first ? Point.Empty : new Point(Right, Top);
        ClientSize = size;
        TopMost = true;             // 다른 앱 위에 둔다
        // On first show, the mini window goes 24 px inside the work area's top-right corner and
        // the big one is centred. Later switches keep the right edge at prev.X: a big window
        // ending at x 1500 that switches to a 220-wide mini starts at 1280. Both coordinates are
        // then clamped into the work area.
        Location = first
            ? (_mini ? new Point(work.Right - Width - 24, work.Top + 24)
                     : new Point(work.Left + (work.Width - Width) / 2, work.Top + (work.Height - Height) / 2))
            : new Point(Math.Clamp(prev.X - Width, work.Left, work.Right - Width), Math.Clamp(prev.Y, work.Top, work.Bottom - Height));
        // The mode is saved on every call, including the first. A failing save is ignored, just
        // like a failing read.
        try { _db.SaveSetting(ModeKey, _mini ? "mini" : "big"); }
        catch (InvalidOperationException) { }
        Invalidate();
    }

    /// 크기 전환 — 작게·펼치기 단추가 부른다.
    internal void SetMini(bool mini)
    {
        _mini = mini;
        ApplyMode();
    }

    // ---- 히트 영역(단위 px, 배율에 따라 Px()) -------------------------------
    private RectangleF TimerHit => new(Px(358), 0, Px(84), Px(38));        // 타이머 (제목줄)
    /// <summary>
    /// These rectangles mirror the coordinates drawn in PaintBig and PaintMini, so moving a drawn
    /// button means moving its rectangle too. RectangleF.Contains excludes the right edge, so x 486
    /// belongs only to CloseHit.
    /// </summary>
    private RectangleF ShrinkHit => new(Px(452), 0, Px(34), Px(38));
    private RectangleF CloseHit => new(Px(486), 0, Px(34), Px(38));
    private RectangleF AlarmHit => new(Px(392), Px(208), Px(104), Px(34)); // 알람 설정 (큰 창)
    private RectangleF ExpandHit => new(Px(185), Px(8), Px(26), Px(24));    // 작은 창 펼치기 — 오른쪽 위
    private RectangleF BellHit => new(Px(4), Px(14), Px(42), Px(44));       // 작은 창 종

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Only the left button is handled. Other buttons neither click nor drag.
        if (e.Button != MouseButtons.Left) return;
        Point p = e.Location;
        // Each layout tests only the rectangles it draws.
        if (_mini)
        {
            if (ExpandHit.Contains(p)) { SetMini(false); return; }
            if (BellHit.Contains(p)) { OpenAlarms(); return; }
        }
        else
        {
            if (CloseHit.Contains(p)) { Close(); return; }
            if (ShrinkHit.Contains(p)) { SetMini(true); return; }
            if (TimerHit.Contains(p)) { DeskTimerForm.ShowFor(this, _db); return; }
            if (AlarmHit.Contains(p)) { OpenAlarms(); return; }
        }
        // Any click that hits no button starts a drag. Capture keeps mouse moves arriving even
        // when a fast drag takes the cursor outside the window.
        _dragging = true; _dragFrom = p; Capture = true;   // 빈 곳은 잡고 끌어 옮긴다
    }

    private Point _dragFrom;
    private bool _dragging;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragging)
        {
            // The form moves by how far the cursor has drifted from the grab point in client
            // coordinates. Grabbed at (100, 20) and moved to (110, 25), Location shifts by (10,
            // 5), which brings the grab point back under the cursor.
            Location = new Point(Left + e.X - _dragFrom.X, Top + e.Y - _dragFrom.Y);
            return;
        }
        Point p = e.Location;
        bool hot;
        // When no drag is in progress, the cursor becomes a hand over any hit rectangle of the
        // current layout.
        if (!_mini) hot = CloseHit.Contains(p) || ShrinkHit.Contains(p) || TimerHit.Contains(p) || AlarmHit.Contains(p);
        else hot = ExpandHit.Contains(p) || BellHit.Contains(p);
        Cursor = hot ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Every mouse-up, from any button, ends the drag and releases capture.
        _dragging = false; Capture = false;
    }

    private void OpenAlarms()
    {
        // The dialog is modal, owned by this window and disposed when it closes.
        using var alarms = new DeskAlarmSettingsForm(_db, null);
        alarms.ShowDialog(this);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        // One timestamp per paint keeps the time, the seconds and the alarm text consistent within
        // a frame.
        DateTime now = DateTime.Now;
        if (_mini) PaintMini(g, now); else PaintBig(g, now);
    }

    private void PaintMini(Graphics g, DateTime now)
    {
        // Ringing takes priority over the next alarm for both the red border and the bell icon. A
        // missing DeskAlarmClock instance counts as not ringing.
        bool ringing = DeskAlarmClock.Instance?.Ringing == true;
        var next = DeskAlarms.Next(_alarms, now);
        g.Clear(DeskArt.Graphite);
        // Save and Restore limit antialiasing to the rounded shapes and the arrow. Later drawing
        // goes back to the earlier mode.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (ringing)
            DeskArt.StrokeRound(g, DeskArt.IosRed, Px(2.5f), new RectangleF(Px(1), Px(1), ClientSize.Width - Px(2), ClientSize.Height - Px(2)), Px(6));
        DeskArt.FillRound(g, Color.FromArgb(40, 255, 255, 255), ExpandHit, Px(7));
        using (var pen = new Pen(Color.White, Px(1.5f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            RectangleF zoom = ExpandHit;
            // Three strokes form an arrow pointing to the top-right corner of ExpandHit: the
            // diagonal shaft, plus two short arms from its tip.
            g.DrawLine(pen, zoom.Left + Px(8), zoom.Bottom - Px(7), zoom.Right - Px(8), zoom.Top + Px(7));   // ↗ 펼치기
            g.DrawLine(pen, zoom.Right - Px(8), zoom.Top + Px(7), zoom.Right - Px(14), zoom.Top + Px(7));
            g.DrawLine(pen, zoom.Right - Px(8), zoom.Top + Px(7), zoom.Right - Px(8), zoom.Top + Px(13));
        }
        g.Restore(state);
        DeskArt.Draw(g, ringing ? "bell_ring" : next is null ? "bell_off" : "bell_on", new RectangleF(Px(12), Px(22), Px(28), Px(28)));
        SevenSeg.Draw(g, now.ToString("HH:mm"), Px(52), Px(17), Px(38), Px(4), ringing ? Color.FromArgb(255, 138, 128) : Color.White, Color.Transparent);
    }

    private void PaintBig(Graphics g, DateTime now)
    {
        float z = F;
        // R turns 96-DPI layout coordinates into rounded pixel rectangles, because TextRenderer
        // takes integer rectangles.
        Rectangle R(float x, float y, float w, float h) => Rectangle.Round(new RectangleF(Px(x), Px(y), Px(w), Px(h)));
        // 장소의 하늘(낮·밤, 일출·일몰)을 구한다.
        DeskSky.SkyNow sky = DeskSky.Now(now, _place);

        // 흑연색 바닥에 흰 글씨와 옅은 보조 글씨
        Color onGraphite = Color.White, onGraphiteSub = DeskArt.GraphiteSub;
        g.Clear(DeskArt.Graphite);

        // Fonts are sized in pixels and multiplied by z, because pixel units do not follow the DPI
        // on their own.
        using var title = new Font("맑은 고딕", 15 * z, FontStyle.Bold, GraphicsUnit.Pixel);
        using var small = new Font("맑은 고딕", 13.5f * z, FontStyle.Regular, GraphicsUnit.Pixel);
        using var slot = new Font("맑은 고딕", 16 * z, FontStyle.Regular, GraphicsUnit.Pixel);
        using var twoLine = new Font("맑은 고딕", 15 * z, FontStyle.Regular, GraphicsUnit.Pixel);
        using var n = new Font("맑은 고딕", 17 * z, FontStyle.Bold, GraphicsUnit.Pixel);
        TextFormatFlags vc = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;

        // 제목줄: 타이머 알약 단추와 작게 · 닫기 단추
        TextRenderer.DrawText(g, "탁상시계", title, R(20, 0, 200, 38), onGraphiteSub, vc);
        // Only the timer pill is drawn with antialiasing, and the state is restored before the
        // text is drawn.
        GraphicsState pill = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        DeskArt.FillRound(g, Color.FromArgb(36, 255, 255, 255), new RectangleF(Px(362), Px(7), Px(76), Px(25)), Px(12.5f));
        g.Restore(pill);
        TextRenderer.DrawText(g, "타이머", small, R(362, 7, 76, 25), onGraphite, vc | TextFormatFlags.HorizontalCenter);
        using (var thin = new Pen(onGraphiteSub, Px(1.6f)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            // The minus glyph for shrinking and the cross for closing sit inside ShrinkHit and
            // CloseHit.
            g.DrawLine(thin, Px(464), Px(19), Px(476), Px(19));
            g.DrawLine(thin, Px(497), Px(13), Px(509), Px(25));
            g.DrawLine(thin, Px(509), Px(13), Px(497), Px(25));
        }

        string date = now.ToString("M월 d일 dddd");
        // A day is drawn in light red when KoreanDayStyle.ColorOf returns something other than the
        // default passed to it. Saturday is the exception and stays white.
        bool redDate = KoreanDayStyle.ColorOf(now, onGraphite) != onGraphite && now.DayOfWeek != DayOfWeek.Saturday;
        TextRenderer.DrawText(g, date, slot, R(26, 50, 300, 26), redDate ? Color.FromArgb(255, 138, 128) : onGraphite, vc);
        // Any "음 " in the lunar text is widened to "음력 " before the text is right-aligned in its
        // column.
        TextRenderer.DrawText(g, DeskSchedule.Lunar(now).Replace("음 ", "음력 "), twoLine, R(330, 50, 166, 26), onGraphiteSub, vc | TextFormatFlags.Right);

        // 시각과 초는 7세그로
        SevenSeg.Draw(g, now.ToString("HH:mm"), Px(26), Px(88), Px(90), Px(7), onGraphite, Color.Transparent);
        // The seconds are drawn smaller and in the sub colour, to the right of the hours and
        // minutes.
        SevenSeg.Draw(g, now.ToString("ss"), Px(306), Px(146), Px(32), Px(4), onGraphiteSub, Color.Transparent);

        // 해/달 아이콘
        DeskArt.Draw(g, sky.IsDay ? "sun" : DeskArt.MoonKey(now), new RectangleF(Px(432), Px(100), Px(44), Px(44)));

        // 알람 줄
        using (var hr = new Pen(Color.FromArgb(50, 255, 255, 255))) g.DrawLine(hr, Px(24), Px(200), Px(496), Px(200));
        var next = DeskAlarms.Next(_alarms, now);
        bool ringing = DeskAlarmClock.Instance?.Ringing == true;
        DeskArt.Draw(g, ringing ? "bell_ring" : next is null ? "bell_off" : "bell_on", new RectangleF(Px(24), Px(214), Px(22), Px(22)));
        // The line follows the same priority as the bell: ringing first, then the next alarm's
        // relative time and label, then alarm off.
        string line = ringing ? "울리는 중"
            : next is { } pair ? DeskAlarms.WhenText(pair.At, now) + "  " + pair.Alarm.Label : "알람 꺼짐";
        TextRenderer.DrawText(g, line, n, R(54, 208, 330, 34), ringing ? Color.FromArgb(255, 138, 128) : onGraphite, vc | TextFormatFlags.EndEllipsis);
        RectangleF ah = AlarmHit;
        GraphicsState alarmShape = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height gives the button round ends. It is filled over AlarmHit
        // itself, so the click area and the drawn button match.
        DeskArt.FillRound(g, DeskArt.IosBlue, ah, ah.Height / 2);
        g.Restore(alarmShape);
        TextRenderer.DrawText(g, "알람 설정", small, Rectangle.Round(ah), Color.White, vc | TextFormatFlags.HorizontalCenter);

        // 일출 · 일몰 · 장소
        string skyLine = sky.Rise is { } rise && sky.Set is { } set
            ? $"일출 {rise:HH:mm}   ·   일몰 {set:HH:mm}   ·   {_place.Name}"
            : "일출·일몰 정보 없음";
        // The full line needs both sunrise and sunset. If either is missing, a fixed fallback
        // replaces the whole line, place name included.
        TextRenderer.DrawText(g, skyLine, twoLine, R(26, 256, 470, 26), onGraphiteSub, vc | TextFormatFlags.EndEllipsis);
    }
}
