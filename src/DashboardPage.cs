/*
 * Builds the start page from a notice row across the top and, below it, a calendar, a
 * weather-and-clock column and a switchable third card. The notice row and the third card are
 * rebuilt whole rather than updated. RefreshNoticeRow recounts every notice card, and BuildSlot
 * recreates the card for the kind stored in DeskSlot. Static change events from DeskSlot,
 * MarketNewsService and DeskSchedule reach these rebuilds through Post, and the page unsubscribes
 * from them when disposed. OnActivated refreshes the notices, the weather and the current third
 * card.
 */
namespace JalvaTec;

/// <summary>
/// 대시보드(시작 화면) — 위에 알림판(수신함·이력 신고·오늘 일정), 아래에 탁상달력, 날씨와
/// 탁상시계, 셋째 자리(시세 소식·세금 신고 일정·미수금·휴폐업 중 고른 것)를 둔다.
/// 알림판은 주 창이 2분마다, 수신함이 바뀔 때마다 RefreshNoticeRow로 다시 센다.
/// </summary>
internal sealed class DashboardPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly Panel _noticeHost = new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTheme.PageBg, Padding = new Padding(16, 12, 16, 0) };
    private readonly Panel _slotHost = new() { Dock = DockStyle.Fill, BackColor = UiTheme.PageBg, Margin = new Padding(8, 0, 0, 0) };
    private readonly WeatherCard _weather;
    private DashboardNoticeRow? _notices;
    private Control? _slot;

    internal DashboardNoticeRow? NoticeRowForTest => _notices;
    internal Control? SlotForTest => _slot;
    internal WeatherCard WeatherForTest => _weather;

    public DashboardPage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        Dock = DockStyle.Fill;
        BackColor = UiTheme.PageBg;
        Name = "DashboardPage";

        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(16, 12, 16, 16),
            BackColor = UiTheme.PageBg,
        };
        // The calendar, the middle column and the third card get 38, 30 and 32 percent of the
        // width.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var calendar = new DeskCalendarCard(db) { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
        var middle = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.PageBg, Margin = new Padding(8, 0, 8, 0) };
        _weather = new WeatherCard(db) { Dock = DockStyle.Top, Height = 236 };
        var gap = new Panel { Dock = DockStyle.Top, Height = 16, BackColor = UiTheme.PageBg };
        var clock = new DeskClockCard(db, DeskSky.PlaceOf(db)) { Dock = DockStyle.Top, Height = 118 };
        // The place is read again on each open, so a changed place is used without rebuilding the
        // card.
        clock.Opened += () => DeskClockForm.ShowFor(FindForm(), _db, DeskSky.PlaceOf(_db));
        // Docked Top controls stack from the last added, so the weather card sits on top.
        middle.Controls.Add(clock);
        middle.Controls.Add(gap);
        middle.Controls.Add(_weather);
        body.Controls.Add(calendar, 0, 0);
        body.Controls.Add(middle, 1, 0);
        body.Controls.Add(_slotHost, 2, 0);

        // The top-docked notice host is added after the body, so it is laid out first and the fill
        // body takes the remaining space.
        Controls.Add(body);
        Controls.Add(_noticeHost);

        RefreshNoticeRow();
        BuildSlot();
        DeskSlot.Changed += OnSlotChanged;
        MarketNewsService.Changed += OnMarketChanged;
        DeskSchedule.Changed += OnScheduleChanged;
        // The events are static. Without unsubscribing, they would keep calling into this page
        // after it is disposed.
        Disposed += (_, _) =>
        {
            DeskSlot.Changed -= OnSlotChanged;
            MarketNewsService.Changed -= OnMarketChanged;
            DeskSchedule.Changed -= OnScheduleChanged;
        };
    }

    public void OnActivated()
    {
        RefreshNoticeRow();
        _weather.Reload();
        // A forecast older than its hour is fetched again; the card redraws when it lands.
        if (WeatherService.NeedsRefresh(_db)) WeatherService.RefreshSoon(_db);
        // Only the card currently in the third slot is reloaded.
        switch (_slot)
        {
            case MarketNewsCard market: market.Reload(); break;
            case DeskInfoCard info: info.Reload(); break;
        }
    }

    private void OnSlotChanged() => Post(BuildSlot);
    private void OnMarketChanged() => Post(() => (_slot as MarketNewsCard)?.Reload());
    private void OnScheduleChanged() => Post(RefreshNoticeRow);

    /// <summary>이벤트는 다른 스레드에서 올 수 있어 화면 스레드로 넘긴다.</summary>
    private void Post(Action action)
    {
        if (IsDisposed) return;
        // Without a handle there is no UI thread to post to, so the action runs directly on the
        // calling thread.
        if (!IsHandleCreated) { action(); return; }
        // BeginInvoke can still throw if the handle goes away after the checks. In that case the
        // update is dropped.
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>셋째 자리를 고른 종류(DeskSlot)의 카드로 새로 만든다.</summary>
    private void BuildSlot()
    {
        if (IsDisposed) return;
        var kind = DeskSlot.Current(_db);
        _slotHost.SuspendLayout();
        // Disposing the old card also removes it from _slotHost, so only the new card remains.
        _slot?.Dispose();
        _slot = kind == DeskSlot.Market
            ? new MarketNewsCard(_db) { Dock = DockStyle.Top }
            : new DeskInfoCard(_db, kind) { Dock = DockStyle.Top };
        _slotHost.Controls.Add(_slot);
        _slotHost.ResumeLayout();
    }

    /// <summary>알림판을 다시 센다 — 설정(보이기·순서·색)도 새로 읽는다.</summary>
    internal void RefreshNoticeRow()
    {
        if (IsDisposed) return;
        // The row receives this method as a callback so it can trigger its own rebuild. The new
        // row is built before the old one is disposed.
        var row = new DashboardNoticeRow(NoticeCards(), _db, RefreshNoticeRow);
        _noticeHost.SuspendLayout();
        _notices?.Dispose();
        _notices = row;
        _noticeHost.Controls.Add(row);
        _noticeHost.ResumeLayout();
    }

    /// <summary>
    /// 알림판 카드 일곱 장: 매출 수신함, 매입 수신함, 텔레그램, 수입농산물 유통이력, 수입축산물 이력,
    /// 국내 축산물 이력, 오늘 일정. 쓰지 않는 기능(화면이 숨겨졌거나 꺼진 연결)의 카드는 OffTag로 뺀다.
    /// </summary>
    private List<Control> NoticeCards()
    {
        var today = DateTime.Today;
        var cards = new List<Control>
        {
            Count("매출 수신함", () => InboxSwitchBar.OrdersPending(_db), n => n > 0 ? $"주문 {n}곳 대기" : "대기 주문 없음",
                "문자·텔레그램·주문 링크로 받은 주문 중 아직 매출로 넣지 않은 거래처 수입니다.", UiHelpers.SaleColor, "order_inbox"),
            Count("매입 수신함", () => InboxSwitchBar.PurchasePending(_db), n => n > 0 ? $"{n}건 대기" : "대기 없음",
                "폰·텔레그램으로 받은 매입 사진·글 중 아직 매입으로 넣지 않은 건수입니다.", UiHelpers.PurchaseColor, "telegram_inbox"),
            Telegram(),
            Pass(),
            Count("수입축산물 이력", () => _db.GetMeatSalesDue(today).Count, n => n > 0 ? $"신고 {n}건" : "신고할 것 없음",
                "수입 축산물 판매 신고(5영업일 안) 대상 건수입니다.", UiTheme.WarningDark, "meat_management"),
            Count("국내 축산물 이력", () => _db.GetMtraceDue(today).Count, n => n > 0 ? $"신고 {n}건" : "신고할 것 없음",
                "국내산 축산물 이력 신고(5영업일 안) 대상 건수입니다.", UiTheme.WarningDark, "meat_management"),
            TodaySchedule(today),
        };
        return cards;
    }

    private Control Count(string title, Func<int> count, Func<int, string> detail, string tip, Color edge, string page)
    {
        // A hidden page or a database error gives an Off placeholder instead of a card.
        if (!PageCatalog.IsVisible(_db, page)) return Off(title);
        int n;
        try { n = count(); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return Off(title); }
        // With a nonzero count, the background is the edge color blended toward white by .85 and
        // the edge uses the color itself. At zero, both use neutral theme colors. For example, 3
        // waiting sale orders show '주문 3곳 대기'.
        return DashboardNoticeRow.Card(title, detail(n), tip, n > 0 ? UiTheme.Blend(edge, Color.White, .85) : UiTheme.PanelBg,
            n > 0 ? edge : UiTheme.TextMuted, () => _openPage?.Invoke(page));
    }

    private Control Telegram()
    {
        // The card shows only when the setting value is '1'. The running flag then chooses the
        // wording and colors.
        if (_db.GetSetting("telegram.enabled", "") != "1") return Off("텔레그램");
        bool running = TelegramService.IsRunning;
        return DashboardNoticeRow.Card("텔레그램", running ? "받는 중" : "연결 안 됨",
            running ? "텔레그램 봇이 사진·글을 받고 있습니다." : "텔레그램 봇이 멈춰 있습니다. 연동 설정에서 봇 토큰을 확인하세요.",
            running ? UiTheme.SuccessTint : UiTheme.WarningTint, running ? UiTheme.Success : UiTheme.WarningDark,
            () => _openPage?.Invoke("telegram_inbox"));
    }

    private Control Pass()
    {
        if (!PassService.IsEnabled(_db)) return Off("수입농산물 유통이력");
        // This goes through Count, so the card also needs the pass_report page to be visible.
        return Count("수입농산물 유통이력", () => _db.CountPassAttention(), n => n > 0 ? $"확인 {n}건" : "확인할 것 없음",
            "수입 농산물 유통이력 신고에서 확인이 필요한 건수입니다.", UiTheme.WarningDark, "pass_report");
    }

    private Control TodaySchedule(DateTime today)
    {
        int events = 0;
        (string Title, string Message, DateTime Date)? tax = null;
        try
        {
            // Counts saved schedule entries that have an occurrence today.
            events = DeskSchedule.Load(_db).Count(x => DeskSchedule.Occurrence(x, today) != null);
            tax = TaxDueAlert.Next(_db, today);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException) { }
        // A tax deadline takes the detail text. Otherwise, for example, 2 events show '일정 2개'.
        string detail = tax is { } t ? t.Title : events > 0 ? $"일정 {events}개" : "일정 없음";
        string tip = (events > 0 ? $"오늘 일정 {events}개" : "오늘 적어 둔 일정이 없습니다") + (tax is { } due ? "\n" + due.Message : "")
            + "\n누르면 탁상달력을 엽니다.";
        bool attention = tax != null || events > 0;
        // The edge is red for a tax deadline, accent for events only, and muted when nothing is
        // due.
        return DashboardNoticeRow.Card("오늘 일정", detail, tip, attention ? UiTheme.AccentSoft : UiTheme.PanelBg,
            tax != null ? UiTheme.Danger : attention ? UiTheme.Accent : UiTheme.TextMuted,
            () => DeskCalendarForm.OpenOrFocus(_db, DateTime.Today, FindForm()));
    }

    /// <summary>
    /// DashboardNoticeRow recognizes OffTag and leaves the card out.
    /// </summary>
    private static Control Off(string title) => new Label { Text = title, Tag = DashboardNoticeRow.OffTag };
}
