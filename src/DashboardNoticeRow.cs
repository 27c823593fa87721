/*
 * Builds the dashboard's notice strip. It is a docked panel that scrolls sideways and lays out
 * given card controls in one row under a painted header. It also provides a factory for the
 * custom-painted cards. With a settings store, the constructor maps each card position to a stable
 * setting number and applies the saved order, visibility and color. It also prepares a settings
 * action, run by the gear label, a right click, or Enter/Space, which saves the dialog's result
 * and then calls the change callback; the row does not rearrange itself. OnLayout sizes the cards,
 * then fixes its own height and asks the docked parent to lay out again.
 */
namespace JalvaTec;

internal sealed class DashboardNoticeRow : Panel
{
    /// <summary>
    /// Set while OnLayout moves cards and changes Height, so the nested layout passes those changes
    /// cause return early instead of recursing.
    /// </summary>
    private bool _arranging;
    /// <summary>
    /// True only when built with a settings store; gates the gear label.
    /// </summary>
    private readonly bool _hasSettings;
    /// <summary>
    /// Null without a store, so clicks and keys then do nothing.
    /// </summary>
    private readonly Action? _openSettings;
    /// <summary>
    /// Holds a comma-separated list of setting numbers, not positions, such as "3,1".
    /// </summary>
    public const string OrderKey = "dashboard.notice.order";
    /// <summary>
    /// When set, replaces the dialog: it receives the rows and returns whether to save them.
    /// </summary>
    internal static Func<List<NoticeSetting>, bool>? SettingsForTest;
    /// <summary>
    /// Cards tagged with this are left out of the row and out of the settings list, unlike cards
    /// hidden by the show setting.
    /// </summary>
    internal const string OffTag = "notice-off";
    /// <summary>
    /// Header band height at 96 dpi, scaled by dpi/96 wherever used, e.g. 45 at 144 dpi.
    /// </summary>
    private const int HeaderPx = 30;
    internal sealed class NoticeSetting
    {
        public int No { get; init; }
        public string Title { get; init; } = "";
        public bool Visible { get; set; }
        public string Color { get; set; } = "";
    }
    /// <summary>
    /// The first entry's empty value means no override: lookups skip it, so the card keeps the
    /// background it was created with.
    /// </summary>
    internal static readonly (string Value, string Label, Color Color)[] Colors =
    [
        ("", "자동(상태에 따라)", Color.Empty),
        ("red", "빨강", Color.FromArgb(253, 226, 226)),
        ("orange", "주황", Color.FromArgb(255, 235, 213)),
        ("yellow", "노랑", Color.FromArgb(255, 246, 200)),
        ("green", "초록", Color.FromArgb(220, 243, 228)),
        ("blue", "파랑", Color.FromArgb(223, 234, 255)),
        ("purple", "보라", Color.FromArgb(236, 227, 253)),
        ("gray", "회색", Color.FromArgb(236, 239, 243))];
    private static readonly Font DefaultHeaderFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private static readonly Font DefaultCardTitleFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private static readonly Font DefaultCardDetailFont = new("맑은 고딕", 11f, FontStyle.Bold);
    public static string ColorKey(int no) => $"dashboard.notice.color.{no}";

    internal DashboardNoticeRow(IEnumerable<Control> cards, AppDb? db = null, Action? changed = null)
    {
        SetStyle(ControlStyles.ResizeRedraw, true);
        Name = "DashboardNotices";
        Dock = DockStyle.Top;
        AutoScroll = true;
        Margin = new Padding(0, 0, 0, ScreenMode.IsCompact ? 10 : 16);
        DoubleBuffered = true;
        BackColor = UiTheme.Surface;
        var all = cards.ToArray();
        var off = all.Select(c => Equals(c.Tag, OffTag)).ToArray();
        if (db is not null)
        {
            _hasSettings = true;
            var titles = all.Length == 7 ? new[] { "매출 수신함", "매입 수신함", "텔레그램", "수입농산물 유통이력", "수입축산물 이력", "국내 축산물 이력", "오늘 일정" }
                : (all.Length == 6 ? new[] { "매입 수신함", "텔레그램", "수입농산물 유통이력", "수입축산물 이력", "국내 축산물 이력", "오늘 일정" }
                : new[] { "매입 수신함", "텔레그램", "수입농산물 유통이력", "수입축산물 이력", "오늘 일정" });
            // keyNo[i] is the setting number of the card at position i. With seven cards the first
            // card is number 6, and the last two positions map to numbers 5 and 4.
            var keyNo = all.Length == 7 ? new[] { 6, 0, 1, 2, 3, 5, 4 } : (all.Length == 6 ? new[] { 0, 1, 2, 3, 5, 4 } : Enumerable.Range(0, all.Length).ToArray());
            // Unparsable entries become -1 and are dropped, along with numbers not in keyNo and
            // repeats. With five cards, "3,x,1,3" gives [3, 1].
            var saved = db.GetSetting(OrderKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => int.TryParse(x, out var n) ? n : -1).Where(keyNo.Contains).Distinct().ToList();
            // Saved numbers come first, then the rest in keyNo order, each turned back into a
            // position. With seven cards and a saved "4,6", this gives positions [6, 0, 1, 2, 3,
            // 4, 5].
            var order = saved.Concat(keyNo.Where(n => !saved.Contains(n))).Select(n => Array.IndexOf(keyNo, n)).ToList();
            for (var i = 0; i < all.Length; i++)
            {
                // Hidden and excluded cards are disposed here and filtered out below by
                // IsDisposed.
                if (off[i] || db.GetSetting($"dashboard.notice.show.{keyNo[i]}", "1") == "0") { all[i].Dispose(); continue; }
                // A missing or unknown stored value yields the default tuple, whose Value is null,
                // hence the null-tolerant length check next.
                var color = Colors.FirstOrDefault(c => c.Value.Length > 0 && c.Value == db.GetSetting(ColorKey(keyNo[i]), "")).Value;
                if (color?.Length > 0) all[i].BackColor = Colors.First(c => c.Value == color).Color;
            }
            Controls.AddRange(order.Where(i => !all[i].IsDisposed).Select(i => all[i]).ToArray());
            // Reads the store afresh on each call, so every opening of the dialog shows the last
            // saved values.
            NoticeSetting Setting(int i) => new() { No = keyNo[i], Title = titles[i], Visible = db.GetSetting($"dashboard.notice.show.{keyNo[i]}", "1") != "0", Color = db.GetSetting(ColorKey(keyNo[i]), "") };
            _openSettings = () =>
            {
                // Cards hidden by setting stay listed so they can be shown again. Rows follow the
                // current display order.
                var rows = order.Where(i => !off[i]).Select(Setting).ToList();
                var ok = SettingsForTest?.Invoke(rows) ?? NoticeSettingsDialog.Show(FindForm(), rows);
                if (!ok) return;
                foreach (var s in rows)
                {
                    db.SaveSetting($"dashboard.notice.show.{s.No}", s.Visible ? "1" : "0");
                    db.SaveSetting(ColorKey(s.No), s.Color);
                }
                // The order comes from the rows list after the dialog. Excluded cards' numbers are
                // not written, so on the next build they fall in after the saved ones.
                db.SaveSetting(OrderKey, string.Join(",", rows.Select(s => s.No)));
                // Posted rather than called, so the callback runs after this click or key handler
                // has returned.
                if (!IsDisposed) BeginInvoke(new Action(() => changed?.Invoke()));
            };
            // Only a row with settings takes focus, which the Enter/Space shortcut needs.
            TabStop = true;
            AccessibleName = "알림판 설정";
        }
        else Controls.AddRange(all.Where((_, i) => !off[i]).ToArray());
    }

    internal void OpenSettingsForTest() => _openSettings?.Invoke();
    /// <summary>
    /// The header and gear label sit at fixed client positions, not scrolled with the cards, so the
    /// whole panel is repainted.
    /// </summary>
    protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Invalidate(); }
    /// <summary>
    /// Gear label area at the top right: 58×26 at 96 dpi, 64 from the right edge. At 144 dpi it is
    /// 87×39, starting 96 from the right and 3 down.
    /// </summary>
    private Rectangle SettingsBounds => new(ClientSize.Width - 64 * DashboardStyle.Dpi(this) / 96, 2 * DashboardStyle.Dpi(this) / 96, 58 * DashboardStyle.Dpi(this) / 96, 26 * DashboardStyle.Dpi(this) / 96);
    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // A right click anywhere on the row also opens settings.
        if (SettingsBounds.Contains(e.Location) || e.Button == MouseButtons.Right) _openSettings?.Invoke();
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) { _openSettings?.Invoke(); e.Handled = true; }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        bool relayout = false;
        base.OnLayout(e);
        if (_arranging) return;
        // With no cards the row shrinks to the header alone and drops its scroll range.
        if (Controls.Count == 0)
        {
            Height = HeaderPx * DashboardStyle.Dpi(this) / 96;
            AutoScrollMinSize = Size.Empty;
            return;
        }

        _arranging = true;
        try
        {
            int gap = 10 * DashboardStyle.Dpi(this) / 96;
            int minWidth = (ScreenMode.IsCompact ? 150 : 170) * DashboardStyle.Dpi(this) / 96;
            int inset = 10 * DashboardStyle.Dpi(this) / 96;
            int top = 36 * DashboardStyle.Dpi(this) / 96;
            // Cards share the width equally but not below minWidth. At 96 dpi with five cards, a
            // width of 1000 gives (1000 − 20 − 40) / 5 = 188; a width of 600 gives 108, so 170 is
            // used.
            int cardWidth = Math.Max(minWidth, (ClientSize.Width - inset * 2 - gap * (Controls.Count - 1)) / Controls.Count);
            int cardHeight = Math.Max(46 * DashboardStyle.Dpi(this) / 96, (Font.Height * 2) + 8);
            // AutoScrollPosition.X is zero or negative, so starting from it moves the cards with
            // the horizontal scroll.
            int x = AutoScrollPosition.X + inset;
            foreach (Control card in Controls)
            {
                card.SetBounds(x, top, cardWidth, cardHeight);
                x += cardWidth + gap;
            }
            // A zero height keeps scrolling horizontal only. The 600-wide case gives 180 × 5 − 10
            // + 20 = 910, wider than the client, so room for the scroll bar is added below.
            AutoScrollMinSize = new Size(((cardWidth + gap) * Controls.Count) - gap + (inset * 2), 0);
            int requiredHeight = top + cardHeight + inset +
                (AutoScrollMinSize.Width > ClientSize.Width ? SystemInformation.HorizontalScrollBarHeight + 2 : 0);
            if (Height != requiredHeight)
            {
                Height = requiredHeight;
                relayout = true;
            }
        }
        finally
        {
            _arranging = false;
            Invalidate();
        }
        if (relayout && Parent is { IsHandleCreated: true } parent)
        {
            // Height is the Dock.Top parent's layout input. Ask once after layout
            // completes so the next pass can reserve this panel's actual height.
            parent.BeginInvoke(() => { if (!IsDisposed && !parent.IsDisposed) parent.PerformLayout(); });
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        base.OnPaint(e);
        DashboardStyle.Inset(e.Graphics, ClientRectangle, DashboardStyle.Dpi(this));
        DashboardStyle.Divider(e.Graphics, Width, HeaderPx * DashboardStyle.Dpi(this) / 96, 16 * DashboardStyle.Dpi(this) / 96);
        // 설정이 기본(1.0)이면 기존 고정 폰트 그대로다.
        var s = DashboardStyle.FontScaleForTest;
        var hdrFont = s == 1f ? null : new Font("맑은 고딕", 10f * s, FontStyle.Bold);
        try
        {
        // The header text stops 100 scaled pixels short of the right edge, leaving room for the
        // gear label, and ends in an ellipsis when too long.
        TextRenderer.DrawText(e.Graphics, "알림판", hdrFont ?? DefaultHeaderFont,
            new Rectangle(16 * DashboardStyle.Dpi(this) / 96, 0, Width - 100 * DashboardStyle.Dpi(this) / 96, HeaderPx * DashboardStyle.Dpi(this) / 96),
            UiTheme.TextStrong, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
        finally { hdrFont?.Dispose(); }
        // Drawn inside SettingsBounds so the label matches the clickable area.
        if (_hasSettings)
            TextRenderer.DrawText(e.Graphics, "⚙ 설정", Font, SettingsBounds, UiTheme.TextSecondary, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// The caller supplies the colors and the click action. Each card owns its tooltip component,
    /// which is disposed with the card.
    /// </summary>
    internal static Button Card(string title, string detail, string tooltip, Color background, Color edge, Action open)
    {
        // Text holds both lines, but painting uses the separate title and detail fields instead.
        var button = new NoticeButton(title, detail, edge) { Text = title + "\n" + detail, BackColor = background, Cursor = Cursors.Hand, AccessibleName = title };
        var tips = new HelpTip { AutoPopDelay = 15_000 };
        tips.SetToolTip(button, tooltip);
        button.Disposed += (_, _) => tips.Dispose();
        button.Click += (_, _) => open();
        return button;
    }
    // 테마 색 API는 반투명 ARGB를 받지 못해, 표면 쪽으로 55%만 섞어 같은 종류의 알림색 차이를 낸다.
    private sealed class NoticeButton : Button
    {
        private readonly string _title, _detail;
        private readonly Color _edge;
        public NoticeButton(string title, string detail, Color edge) { _title = title; _detail = detail; _edge = edge; }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Painting fully replaces the button's own drawing, starting from the parent's
            // background color.
            e.Graphics.Clear(Parent?.BackColor ?? Color.White);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using var fill = new SolidBrush(UiTheme.Blend(BackColor, UiTheme.Surface, .55));
            e.Graphics.FillRectangle(fill, rect);
            using var outline = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawRectangle(outline, rect);
            using var accent = new SolidBrush(_edge);
            // Accent bar in the edge color along the left side, 3 pixels wide at 96 dpi.
            e.Graphics.FillRectangle(accent, 2, 2, 3 * DashboardStyle.Dpi(this) / 96, Height - 6);
            var s = DashboardStyle.FontScaleForTest;
            // Scaled fonts are created only when the scale differs from 1 and are disposed after
            // drawing; the shared default fonts are never disposed.
            var titleFont = s == 1f ? null : new Font("맑은 고딕", 10f * s, FontStyle.Bold);
            var detailFont = s == 1f ? null : new Font("맑은 고딕", 11f * s, FontStyle.Bold);
            try
            {
            var tf = titleFont ?? DashboardNoticeRow.DefaultCardTitleFont;
            var df = detailFont ?? DashboardNoticeRow.DefaultCardDetailFont;
            int pad = 13 * DashboardStyle.Dpi(this) / 96;
            TextRenderer.DrawText(e.Graphics, _title, tf, new Rectangle(pad, 3, Width - (pad * 2), tf.Height + 2), UiTheme.TextStrong,
                TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            // The detail line sits below the title, on a single line, in the edge color.
            TextRenderer.DrawText(e.Graphics, _detail, df,
                new Rectangle(pad, tf.Height + 4, Width - (pad * 2), Height - tf.Height - 6), _edge,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            }
            finally { titleFont?.Dispose(); detailFont?.Dispose(); }
            // The focus rectangle is drawn 6 pixels inside the border, only when keyboard cues are
            // shown.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rect, -6, -6));
        }
    }
}
