namespace JalvaTec;

/// <summary>
/// 대시보드 날씨 카드 — 지금 기온·하늘, 오늘 최저·최고·강수, 다음 나흘, 주의 문구, 출처를 그린다.
/// 자료는 WeatherService의 저장된 예보(카드는 네트워크를 타지 않는다). 누르면 자세히 보기,
/// '지역' 글자를 누르면 지역 선택. 지역이 없으면 고르라는 안내를 그린다.
/// </summary>
internal sealed class WeatherCard : Control
{
    private readonly AppDb _db;
    private WeatherView? _view;
    private WeatherData? _data;
    private WeatherRegion? _region;
    private WeatherCardLayout? _layout;
    private static readonly Font TitleFont = new("맑은 고딕", 10.5f, FontStyle.Bold);
    private static readonly Font TempFont = new("맑은 고딕", 24f, FontStyle.Bold);
    private static readonly Font TextFont = new("맑은 고딕", 9.5f);
    private static readonly Font SmallFont = new("맑은 고딕", 8.5f);

    internal WeatherView? ViewForTest => _view;

    internal WeatherCard(AppDb db)
    {
        _db = db;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = UiTheme.Surface;
        Cursor = Cursors.Hand;
        TabStop = true;
        AccessibleName = "날씨";
        MinimumSize = new Size(260, 190);
        WeatherService.Updated += OnUpdated;
        Reload();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) WeatherService.Updated -= OnUpdated;
        base.Dispose(disposing);
    }

    private void OnUpdated()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(new Action(Reload)); }
        catch (InvalidOperationException) { }
    }

    /// <summary>저장된 지역과 예보를 다시 읽어 그린다.</summary>
    internal void Reload()
    {
        if (IsDisposed) return;
        _region = WeatherService.GetRegion(_db);
        var cache = WeatherService.LoadCache(_db);
        var now = WeatherService.CurrentTime;
        _data = _region != null && cache != null && cache.RegionKey == _region.Key ? cache.Data : null;
        _view = _data != null && _region != null
            ? WeatherService.BuildView(_data, _region, now, cache!.Fetched, WeatherService.Offline) : null;
        AccessibleDescription = _view is null ? "날씨 예보 없음" : $"{_view.Place} {_view.CurrentTemp} {_view.CurrentSky}";
        _layout = null;
        Invalidate();
    }

    /// <summary>행사·주말 날짜의 글자색 — 토요일 파랑, 일요일·공휴일 빨강, 그 밖은 fallback.</summary>
    internal static Color ToneColor(WeatherDayTone tone, Color fallback) => tone switch
    {
        WeatherDayTone.Saturday => KoreanDayStyle.SaturdayBlue,
        WeatherDayTone.Holiday => KoreanDayStyle.HolidayRed,
        _ => fallback,
    };

    private WeatherCardLayout Layout()
    {
        if (_layout != null) return _layout;
        int pad = 14, header = 34, status = 20;
        var inner = Rectangle.FromLTRB(pad, header + 6, Width - pad, Height - status - 6);
        int hintCount = _view?.Hints.Count ?? 0;
        int hintHeight = 20;
        var body = Rectangle.FromLTRB(inner.Left, inner.Top, inner.Right, inner.Bottom - hintCount * hintHeight);
        int leftWidth = Math.Min(body.Width / 2, 190);
        var left = new Rectangle(body.Left, body.Top, leftWidth, body.Height);
        var right = Rectangle.FromLTRB(left.Right + 8, body.Top, body.Right, body.Bottom);
        int columns = Math.Max(1, Math.Min(_view?.Days.Count ?? 0, Math.Max(1, right.Width / 64)));
        var hints = Enumerable.Range(0, hintCount).Select(i => new Rectangle(inner.Left, body.Bottom + i * hintHeight, inner.Width, hintHeight)).ToArray();
        return _layout = new WeatherCardLayout(new Rectangle(pad, 0, Width - pad * 2, header), left, right, columns,
            right.Width / columns, hints, new Rectangle(pad, Height - status - 4, Width - pad * 2, status));
    }

    protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); _layout = null; }

    private Rectangle RegionLinkBounds => new(Width - 70, 0, 60, 34);

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        Focus();
        if (e.Button != MouseButtons.Left) return;
        if (_view is null || RegionLinkBounds.Contains(e.Location)) PickRegion();
        else OpenDetail();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode is Keys.Enter or Keys.Space) { if (_view is null) PickRegion(); else OpenDetail(); }
    }

    private void PickRegion()
    {
        using var dialog = new RegionPickerDialog(_db);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.Selected is not { } region) return;
        WeatherService.SaveRegion(_db, region);
        Reload();
        _ = RefreshThenReload();
    }

    private async Task RefreshThenReload()
    {
        await WeatherService.RefreshAsync(_db, force: true);
        if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Reload));
    }

    private void OpenDetail()
    {
        if (_view is null || _data is null || _region is null) return;
        DashboardPopup.Show(new WeatherDetailDialog(_data, _region, _view, WeatherService.CurrentTime), FindForm());
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int dpi = DashboardStyle.Dpi(this);
        DashboardStyle.Inset(g, ClientRectangle, dpi);
        var layout = Layout();
        DashboardStyle.Divider(g, Width, layout.Header.Bottom, 16);
        const TextFormatFlags line = TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix;
        var fit = MarketNewsCard.Fit;
        TextRenderer.DrawText(g, _view?.Header ?? "🌤 날씨", fit(TitleFont), Rectangle.FromLTRB(layout.Header.Left, 0, RegionLinkBounds.Left - 4, layout.Header.Height), UiTheme.TextStrong, line);
        TextRenderer.DrawText(g, "지역", fit(TextFont), RegionLinkBounds, UiTheme.TextSecondary, line | TextFormatFlags.Right);
        if (_view is null)
        {
            var text = _region is null ? "날씨 지역을 아직 고르지 않았습니다.\n눌러서 지역을 고르세요." : "아직 받은 예보가 없습니다.\n잠시 뒤 자동으로 받아 옵니다.";
            TextRenderer.DrawText(g, text, fit(TextFont), Rectangle.FromLTRB(layout.Left.Left, layout.Left.Top, layout.Right.Right, layout.Status.Top),
                UiTheme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        var v = _view;
        // 왼쪽: 아이콘과 지금 기온, 하늘, 오늘 범위·강수.
        var l = layout.Left;
        int icon = Math.Min(48, l.Height / 2);
        WeatherIcon.Draw(g, new Rectangle(l.Left, l.Top + 2, icon, icon), v.CurrentKind);
        TextRenderer.DrawText(g, v.CurrentTemp, fit(TempFont), new Rectangle(l.Left + icon + 8, l.Top, l.Width - icon - 8, icon + 4), UiTheme.TextStrong, line);
        int y = l.Top + icon + 8;
        foreach (var (text, color) in new[]
        {
            (v.CurrentSky, UiTheme.TextPrimary),
            ((v.TodayLabel.Length > 0 ? v.TodayLabel + " " : "") + v.TodayRange, ToneColor(v.TodayTone, UiTheme.TextSecondary)),
            (v.TodayRain, v.TodayRainHigh ? UiTheme.Accent : UiTheme.TextSecondary),
        })
        {
            if (text.Trim().Length == 0) continue;
            TextRenderer.DrawText(g, text, fit(TextFont), new Rectangle(l.Left, y, l.Width, fit(TextFont).Height + 4), color, line);
            y += fit(TextFont).Height + 4;
        }
        // 오른쪽: 다음 날들, 칸마다 날짜·그림·범위·강수.
        var r = layout.Right;
        for (int i = 0; i < Math.Min(layout.DayColumns, v.Days.Count); i++)
        {
            var d = v.Days[i];
            var col = new Rectangle(r.Left + i * layout.DayWidth, r.Top, layout.DayWidth, r.Height);
            int cy = col.Top;
            var center = line | TextFormatFlags.HorizontalCenter;
            TextRenderer.DrawText(g, d.Label, fit(SmallFont), new Rectangle(col.Left, cy, col.Width, 18), ToneColor(d.Tone, UiTheme.TextSecondary), center);
            cy += 20;
            int size = Math.Min(30, col.Width - 12);
            WeatherIcon.Draw(g, new Rectangle(col.Left + (col.Width - size) / 2, cy, size, size), d.Kind);
            cy += size + 2;
            TextRenderer.DrawText(g, d.Range, fit(SmallFont), new Rectangle(col.Left, cy, col.Width, 18), UiTheme.TextPrimary, center);
            cy += 18;
            if (d.Rain.Length > 0)
                TextRenderer.DrawText(g, d.Rain, fit(SmallFont), new Rectangle(col.Left, cy, col.Width, 18), d.RainHigh ? UiTheme.Accent : UiTheme.TextMuted, center);
        }
        for (int i = 0; i < layout.Hints.Length && i < v.Hints.Count; i++)
            TextRenderer.DrawText(g, "⚠ " + v.Hints[i], fit(TextFont), layout.Hints[i], UiTheme.WarningDark, line);
        TextRenderer.DrawText(g, v.Status, fit(SmallFont), layout.Status, v.Offline ? UiTheme.WarningDark : UiTheme.TextFaint, line);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(ClientRectangle, -3, -3));
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
