/*
 * Builds the label printer's main window: a navy header with tool buttons, a row of tab buttons,
 * and a body in which every page is added once and shown by toggling visibility. ShowPage picks
 * the visible page and RefreshCurrent reloads only that page, so dialogs, sync pulls and the
 * calendar and work pages' Open events all funnel through it. The order-entry page checks pasted
 * text against active stores and items, colours lines after a typing pause, writes orders to
 * AppDb, then asks SiblingSync to exchange. A one-minute timer and the SiblingSync events drive
 * background exchanges. The static Grid, Card and Prompt helpers give the other label screens a
 * shared look.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 바로장부 라벨출력기 본창(--label). 위쪽 큰 단추로 화면을 바꾼다:
/// 주문 입력(붙여 넣은 주문 글 → 품목 대조 → 라벨 주문), 장부·라벨 인쇄, 달력, 작업, 재고주문판, 품목.
/// 공용 모양(색·표·카드·입력창)도 여기 두어 라벨 화면들이 같이 쓴다.
/// </summary>
internal sealed class LabelMainForm : Form
{
    /// <summary>
    /// Navy marks the active tab and the header, and Blue marks the selected store button. Both are
    /// public so the other label screens use the same colours.
    /// </summary>
    public static readonly Color Navy = Color.FromArgb(11, 31, 58);
    public static readonly Color Blue = Color.FromArgb(37, 99, 235);

    /// <summary>테스트: 메인 PC·작업장 주고받기를 하지 않는다.</summary>
    internal static bool SuppressSyncForTest;
    /// <summary>테스트: 입력창 대신 이 값을 돌려준다(제목 → 답, null = 취소).</summary>
    internal static Func<string, string?>? PromptForTest;

    private readonly AppDb _db;
    private readonly Panel _head = new() { Dock = DockStyle.Top, Height = 64, BackColor = Navy, Padding = new Padding(12, 8, 12, 8) };
    private readonly FlowLayoutPanel _tabs = new() { Dock = DockStyle.Top, Height = 66, BackColor = Color.FromArgb(226, 232, 240), Padding = new Padding(8, 6, 8, 4), WrapContents = false };
    private readonly Panel _body = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(244, 246, 248) };
    /// <summary>
    /// Shown only while SiblingSync.HasPendingLayout is true (see ShowBanner). Clicking it applies
    /// that layout.
    /// </summary>
    private readonly Label _banner = new()
    {
        Dock = DockStyle.Top, Height = 40, Visible = false, Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleCenter,
        BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14), Font = new Font("맑은 고딕", 12f, FontStyle.Bold),
        Text = "📥 메인 PC에서 보낸 화면 설정이 있습니다 — 눌러서 [적용]",
    };
    /// <summary>
    /// Page key to page. The keys are "input", "ledger", "calendar", "work", "board" and "setup",
    /// but "board" is only present when LabelFeature is enabled. ShowPage therefore maps any
    /// missing key to "input".
    /// </summary>
    private readonly Dictionary<string, Control> _pages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> _tabButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// 60,000 ms is one minute, and every tick calls SyncSoon.
    /// </summary>
    private readonly System.Windows.Forms.Timer _syncTimer = new() { Interval = 60_000 };
    /// <summary>
    /// Set on the UI thread before the background exchange starts and cleared in its finally. A
    /// timer tick or request that arrives while an exchange is running is skipped, not queued.
    /// </summary>
    private bool _syncing;

    // 주문 입력 화면
    private readonly LabelDateBox _inputDate;
    /// <summary>
    /// Height is capped at 150 with AutoScroll on, so a long list of stores scrolls instead of
    /// pushing the text box down. A width of 0 means no width limit.
    /// </summary>
    private readonly FlowLayoutPanel _storeBar = new() { Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(0, 150), AutoScroll = true, Padding = new Padding(0, 4, 0, 4) };
    private readonly RichTextBox _text = new() { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 16f), AcceptsTab = false, DetectUrls = false };
    private readonly Label _inputNote = new() { Dock = DockStyle.Bottom, Height = 52, Font = new Font("맑은 고딕", 11.5f, FontStyle.Bold), ForeColor = Color.FromArgb(71, 85, 105) };
    private readonly DataGridView _orders = Grid(13f);
    private readonly LabelOrderDetail _detail;
    private readonly ListBox _online = new() { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 12f), IntegralHeight = false };
    /// <summary>
    /// 400 ms debounce. Each text change restarts it, so ColorLines runs once after typing pauses
    /// instead of on every keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer _colorTimer = new() { Interval = 400 };
    /// <summary>
    /// Kept in the same order as _online.Items. TakeOnline uses the list box index to pick the row.
    /// </summary>
    private List<LabelOnlineOrders.Order> _onlineRows = new();
    /// <summary>
    /// Name of the chosen store button, or null when none is chosen. SubmitOrder then tries to
    /// detect the store from the text.
    /// </summary>
    private string? _store;
    /// <summary>
    /// Number of the web order currently copied into the text. After a successful submit that order
    /// is marked applied. The clear button and a successful submit reset this to null.
    /// </summary>
    private string? _fromOnline;
    /// <summary>
    /// True while ColorLines recolours the text. During that time the TextChanged handler does not
    /// restart the colour timer, so recolouring cannot schedule another pass.
    /// </summary>
    private bool _coloring;

    public LabelMainForm(AppDb db)
    {
        _db = db;
        Text = "바로장부 라벨출력기 Ver " + LabelMode.Version + AppPaths.LedgerMark;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1366, 860);
        MinimumSize = new Size(1000, 640);
        WindowState = FormWindowState.Maximized;
        Font = new Font("맑은 고딕", 12f);
        KeyPreview = true;

        var title = new Label
        {
            Dock = DockStyle.Left, AutoSize = true, ForeColor = Color.White, Font = new Font("맑은 고딕", 18f, FontStyle.Bold),
            Text = "🏷 바로장부 라벨출력기" + (AppMode.ReadOnly ? "  (보기 전용)" : ""), TextAlign = ContentAlignment.MiddleLeft,
        };
        var tools = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, BackColor = Navy };
        // The view is refreshed when settings were saved with OK, or when the layout changed even
        // though the dialog was cancelled. The banner is rechecked in every case.
        tools.Controls.Add(HeadButton("⚙ 설정", () => { using var f = new LabelSettingsForm(_db); if (f.ShowDialog(this) == DialogResult.OK || f.LayoutChanged) RefreshCurrent(); ShowBanner(); }));
        tools.Controls.Add(HeadButton("🏷 납품처·품목", () => { using var f = new LabelSetupForm(_db); f.ShowDialog(this); RefreshCurrent(); }));
        tools.Controls.Add(HeadButton("📐 라벨 모양", () => { using var f = new LabelLayoutForm(_db); f.ShowDialog(this); }));
        // The role is read once, here. Only a PC set to "hq" gets the workshop-status button. The
        // lambda reads _inputDate when the button is clicked, after the constructor has assigned
        // it further down.
        if (_db.GetSetting(SiblingSync.RoleKey, "") == "hq")
            tools.Controls.Add(HeadButton("🏭 작업장 현황", () => { using var f = new WorkshopStatusForm(_db, _inputDate!.Value); f.ShowDialog(this); }));
        _head.Controls.Add(title);
        _head.Controls.Add(tools);
        // Applies the pending layout through a settings form that is never shown. It then hides
        // the banner if nothing is left pending and redraws the current page.
        _banner.Click += (_, _) =>
        {
            using var f = new LabelSettingsForm(_db);
            f.ApplyLayout();
            ShowBanner();
            RefreshCurrent();
        };

        // Both controls must exist before BuildInputPage runs, because that method places them in
        // its layout.
        _inputDate = new LabelDateBox(db, DateTime.Today);
        _detail = new LabelOrderDetail(db) { Dock = DockStyle.Bottom, Height = 230 };
        AddPage("input", "📝 주문 입력", BuildInputPage());
        var ledger = new LabelLedgerPage(db) { Dock = DockStyle.Fill };
        AddPage("ledger", "🖨 장부·라벨", ledger);
        var calendar = new LabelCalendarPage(db) { Dock = DockStyle.Fill };
        calendar.Open += OpenPage;
        AddPage("calendar", "📅 달력", calendar);
        var work = new LabelWorkPage(db) { Dock = DockStyle.Fill };
        work.Open += OpenPage;
        AddPage("work", "🔪 작업", work);
        var board = new LabelBoardPage(db) { Dock = DockStyle.Fill };
        board.EnableFocusButton();
        // Focus mode hides the header and tab row so the board fills the window. Turning it off
        // shows them again.
        board.FocusRequested += on =>
        {
            _head.Visible = _tabs.Visible = !on;
            board.SetFocusMode(on);
        };
        // The board opens in its own window and the main window moves to the input page.
        board.DetachRequested += () => { LabelBoardWindow.Open(this, _db); ShowPage("input"); };
        // The board control is always created and wired up, but it gets a tab only when the
        // feature is enabled.
        if (LabelFeature.Enabled(db)) AddPage("board", "📋 재고주문판", board);
        AddPage("setup", "🏷 품목", new LabelSetupPage(db) { Dock = DockStyle.Fill });

        // WinForms docks the last-added control first. _head therefore ends up at the very top,
        // _tabs under it, then _banner, and _body fills what is left.
        Controls.Add(_body);
        Controls.Add(_banner);
        Controls.Add(_tabs);
        Controls.Add(_head);
        // ShowPage also runs the first RefreshInput, through RefreshCurrent.
        ShowPage("input");
        ShowBanner();

        // These are static events. The Disposed handler removes both handlers so that a closed
        // form is no longer referenced or called.
        SiblingSync.SyncRequested += OnSyncRequested;
        SiblingSync.Pulled += OnPulled;
        _syncTimer.Tick += (_, _) => SyncSoon();
        Shown += (_, _) =>
        {
            // Reopens the separate board window when its setting is "1" and the feature is
            // enabled. The sync timer starts only once the window is shown, with one exchange
            // straight away.
            if (_db.GetSetting(LabelBoardWindow.OpenKey, "") == "1" && LabelFeature.Enabled(_db)) LabelBoardWindow.Open(this, _db);
            _syncTimer.Start();
            SyncSoon();
        };
        // The timer is stopped first so no new exchange starts while the closing flush runs.
        FormClosing += (_, _) =>
        {
            _syncTimer.Stop();
            LabelBoardWindow.CloseForAppExit();
            if (!SuppressSyncForTest) SiblingSync.FlushOnClose(_db);
        };
        Disposed += (_, _) =>
        {
            SiblingSync.SyncRequested -= OnSyncRequested;
            SiblingSync.Pulled -= OnPulled;
            _syncTimer.Dispose();
            _colorTimer.Dispose();
        };
    }

    /// <summary>지금 보이는 화면 키.</summary>
    internal string Current { get; private set; } = "";
    /// <summary>
    /// Test-only accessors that expose inner controls and the input date.
    /// </summary>
    internal T PageForTest<T>(string key) where T : Control => (T)_pages[key];
    internal RichTextBox OrderTextForTest => _text;
    internal DataGridView OrdersForTest => _orders;
    internal DateTime InputDate { get => _inputDate.Value; set => _inputDate.Value = value; }
    internal string InputNoteForTest => _inputNote.Text;

    /// <summary>
    /// Every page starts hidden and gets a tab button that calls ShowPage with its key. Tabs appear
    /// in the order AddPage is called.
    /// </summary>
    private void AddPage(string key, string title, Control page)
    {
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        _pages[key] = page;
        _body.Controls.Add(page);
        var b = new Button
        {
            Text = title, AutoSize = true, MinimumSize = new Size(150, 52), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            Font = new Font("맑은 고딕", 14f, FontStyle.Bold), Margin = new Padding(0, 0, 6, 0), FlatAppearance = { BorderSize = 0 },
        };
        b.Click += (_, _) => ShowPage(key);
        _tabButtons[key] = b;
        _tabs.Controls.Add(b);
    }

    /// <summary>화면을 바꾸고 새로 읽는다.</summary>
    internal void ShowPage(string key)
    {
        // A key with no page, such as "board" when the feature is off, falls back to "input".
        if (!_pages.ContainsKey(key)) key = "input";
        Current = key;
        foreach (var (k, page) in _pages) page.Visible = k == key;
        foreach (var (k, b) in _tabButtons)
        {
            b.BackColor = k == key ? Navy : Color.White;
            b.ForeColor = k == key ? Color.White : Navy;
        }
        RefreshCurrent();
    }

    /// <summary>달력·작업 화면의 [이 날 주문 넣기]·[이 날 장부·라벨].</summary>
    internal void OpenPage(string key, DateTime day)
    {
        // The page's date is set before ShowPage so that the refresh ShowPage triggers loads that
        // day.
        if (key == "ledger") ((LabelLedgerPage)_pages["ledger"]).DateBox.Value = day;
        else if (key == "work") ((LabelWorkPage)_pages["work"]).ShowDate(day);
        else if (key == "input") _inputDate.Value = day;
        ShowPage(key);
    }

    private void RefreshCurrent()
    {
        // Dispatches on the page's type. The input page is a plain Panel, so it falls to default
        // and runs RefreshInput. The null case covers a Current that is not a page key, such as
        // the empty value before the first ShowPage.
        switch (_pages.GetValueOrDefault(Current))
        {
            case null: return;
            case LabelLedgerPage p: p.RefreshAll(); break;
            case LabelCalendarPage p: p.RefreshAll(); break;
            case LabelWorkPage p: p.RefreshAll(); break;
            case LabelBoardPage p: p.RefreshAll(); break;
            case LabelSetupPage p: p.RefreshAll(); break;
            default: RefreshInput(); break;
        }
    }

    private void ShowBanner() => _banner.Visible = SiblingSync.HasPendingLayout(_db);

    private Button HeadButton(string text, Action click)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, Height = 46, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = Color.FromArgb(30, 58, 95),
            Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(6, 0, 0, 0), FlatAppearance = { BorderSize = 0 },
        };
        b.Click += (_, _) => click();
        return b;
    }

    // ───────── 메인 PC·작업장 주고받기 ─────────

    private void OnSyncRequested()
    {
        // The event may come from a background thread, so the work is moved to the UI thread with
        // BeginInvoke. BeginInvoke needs a window handle, so a disposed form or one without a
        // handle returns early.
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(SyncSoon));
    }

    private void OnPulled(AppDb db)
    {
        // Pulled is raised for a specific database. Only pulls into this form's _db refresh the
        // view and the banner.
        if (!ReferenceEquals(db, _db) || IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() => { if (!IsDisposed) { RefreshCurrent(); ShowBanner(); } }));
    }

    /// <summary>메인 PC·작업장으로 묶인 PC면 뒤에서 한 번 주고받는다(겹치지 않게).</summary>
    private void SyncSoon()
    {
        // Exchanges run only on a PC whose role is "hq" or "branch" and that has a non-empty
        // install secret. Any other PC returns without touching the flag.
        if (SuppressSyncForTest || _syncing) return;
        var role = _db.GetSetting(SiblingSync.RoleKey, "");
        if (role is not ("hq" or "branch") || CentralPublisher.InstallSecret(_db).Length == 0) return;
        _syncing = true;
        Task.Run(async () =>
        {
            // Failures are swallowed. The next timer tick tries again, and finally always clears
            // _syncing, even after an error.
            try { await SiblingSync.TickAsync(_db, null).ConfigureAwait(false); }
            catch (Exception) { /* 다음 주기에 다시 */ }
            finally { _syncing = false; }
        });
    }

    // ───────── 주문 입력 ─────────

    private Control BuildInputPage()
    {
        // The right column is a fixed 560 pixels wide, docked right, and holds the day's orders
        // and the web orders. The left side fills the rest.
        var page = new Panel { Padding = new Padding(10) };
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
        var right = new Panel { Dock = DockStyle.Right, Width = 560 };

        var dateRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
        dateRow.Controls.Add(_inputDate);
        dateRow.Controls.Add(new Label { Text = "납품 날짜", AutoSize = true, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Margin = new Padding(8, 14, 0, 0), ForeColor = Navy });
        // Changing the delivery date reloads the store buttons, the day's orders and the web
        // orders.
        _inputDate.DateChanged += (_, _) => RefreshInput();

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = false, Padding = new Padding(0, 6, 0, 0) };
        var add = LabelPreviewForm.BigButton("✔ 주문 넣기", Color.FromArgb(5, 150, 105), 60);
        var clear = LabelPreviewForm.BigButton("지우기", Color.FromArgb(100, 116, 139), 60);
        add.Width = 260; clear.Width = 120;
        add.Margin = clear.Margin = new Padding(0, 0, 8, 0);
        add.Click += (_, _) => SubmitOrder();
        // Clearing also drops the link to a web order, so a later submit does not mark that order
        // applied.
        clear.Click += (_, _) => { _text.Clear(); _fromOnline = null; SelectStore(null); };
        buttons.Controls.Add(add);
        buttons.Controls.Add(clear);
        _text.TextChanged += (_, _) => { if (_coloring) return; _colorTimer.Stop(); _colorTimer.Start(); };
        _text.KeyDown += (_, e) =>
        {
            // Ctrl+V and Shift+Insert are intercepted so the clipboard text goes through
            // PasteOrder's filter. SuppressKeyPress stops the box's own paste from also running.
            if (!(e.Control && e.KeyCode == Keys.V || e.Shift && e.KeyCode == Keys.Insert)) return;
            e.Handled = e.SuppressKeyPress = true;
            PasteOrder(Clipboard.GetText());
        };
        _colorTimer.Tick += (_, _) => { _colorTimer.Stop(); ColorLines(); };
        var textWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 6, 0, 0) };
        textWrap.Controls.Add(_text);
        // The fill card is added first and the edge-docked rows after it. Because later controls
        // dock first, dateRow sits at the top above _storeBar, the buttons sit at the bottom below
        // _inputNote, and the text card fills the middle.
        left.Controls.Add(Card(textWrap, "주문 글 붙여 넣기 (한 줄에 품목 하나 · 빨강 = 모르는 품목, 주황 = 비슷한 품목)"));
        left.Controls.Add(_inputNote);
        left.Controls.Add(buttons);
        left.Controls.Add(_storeBar);
        left.Controls.Add(dateRow);

        _orders.Columns.Add(new DataGridViewTextBoxColumn { Name = "store", HeaderText = "납품처", Width = 150 });
        _orders.Columns.Add(new DataGridViewTextBoxColumn { Name = "item", HeaderText = "품목" });
        _orders.Columns.Add(new DataGridViewTextBoxColumn { Name = "qty", HeaderText = "장", Width = 70, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _orders.Columns.Add(new DataGridViewTextBoxColumn { Name = "time", HeaderText = "넣은 시각", Width = 100 });
        // Grid turns multi-select off by default. It is switched back on here so Delete and the
        // delete button can remove several rows at once.
        _orders.MultiSelect = true;
        _orders.SelectionChanged += (_, _) => ShowDetail();
        _orders.KeyDown += (_, e) => { if (e.KeyCode == Keys.Delete) { DeleteSelected(); e.Handled = true; } };
        // An edit in the detail panel reloads the whole input page.
        _detail.Changed += _ => RefreshInput();
        var del = LabelPreviewForm.BigButton("🗑 고른 주문 지우기", Color.FromArgb(220, 38, 38), 44);
        del.Dock = DockStyle.Bottom;
        del.Click += (_, _) => DeleteSelected();
        var list = new Panel { Dock = DockStyle.Fill };
        list.Controls.Add(Card(_orders, "이 날 주문"));
        list.Controls.Add(del);
        list.Controls.Add(_detail);

        _online.DoubleClick += (_, _) => TakeOnline();
        var onlineCard = Card(_online, "웹으로 받은 주문 (두 번 누르면 주문 글로)");
        onlineCard.Dock = DockStyle.Bottom;
        onlineCard.Height = 170;
        right.Controls.Add(list);
        right.Controls.Add(onlineCard);

        page.Controls.Add(left);
        page.Controls.Add(right);
        return page;
    }

    /// <summary>
    /// Rebuilds the store buttons from the active stores, keeping the selected store if it still
    /// exists. It reloads the day's orders while keeping the current row, refreshes the web-order
    /// list, and sets the note line.
    /// </summary>
    private void RefreshInput()
    {
        var stores = _db.GetLabelStores(true);
        _storeBar.SuspendLayout();
        // The list is copied first because disposing a control removes it from _storeBar.Controls
        // during the loop.
        foreach (Control c in _storeBar.Controls.Cast<Control>().ToList()) c.Dispose();
        foreach (var s in stores)
        {
            var b = new Button
            {
                Text = s.Name, Tag = s.Name, AutoSize = true, MinimumSize = new Size(110, 46), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
                Font = new Font("맑은 고딕", 13f, FontStyle.Bold), Margin = new Padding(0, 0, 6, 6),
            };
            b.Click += (_, _) => SelectStore(s.Name);
            _storeBar.Controls.Add(b);
        }
        if (stores.Count == 0)
            _storeBar.Controls.Add(new Label { AutoSize = true, ForeColor = Color.FromArgb(194, 65, 12), Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Text = "납품처가 없습니다 — 위의 [🏷 납품처·품목]에서 먼저 넣어 주세요." });
        _storeBar.ResumeLayout();
        // The selection survives only if that store is still among the active stores; otherwise it
        // is cleared.
        SelectStore(_store is not null && stores.Any(s => s.Name == _store) ? _store : null);

        // The current order's Id is remembered before Rows.Clear so the same order stays current
        // after the reload.
        var keep = (_orders.CurrentRow?.Tag as LabelOrder)?.Id;
        _orders.Rows.Clear();
        foreach (var o in _db.GetLabelOrders(_inputDate.Day))
        {
            // Orders from the main PC show "메인 PC" in the time column. Other orders show the first
            // five characters of Time, so 09:30:15 shows as 09:30, and a shorter value is shown as
            // it is.
            int r = _orders.Rows.Add(o.Store, o.Item, o.Qty, o.FromHq ? "메인 PC" : o.Time.Length >= 5 ? o.Time[..5] : o.Time);
            _orders.Rows[r].Tag = o;
            // Main-PC rows are greyed out, and DeleteSelected skips them.
            if (o.FromHq) _orders.Rows[r].DefaultCellStyle.ForeColor = Color.FromArgb(100, 116, 139);
            if (o.Id == keep) _orders.CurrentCell = _orders.Rows[r].Cells[0];
        }
        ShowDetail();

        // Each entry starts with ✔ when the web order was already applied and ● otherwise.
        _onlineRows = LabelOnlineOrders.For(_db, _inputDate.Value);
        _online.Items.Clear();
        foreach (var o in _onlineRows)
            _online.Items.Add($"{(o.Applied ? "✔" : "●")} {o.Store} · {o.Lines}줄 {o.Received}{o.Tag}");

        // Stock alerts are checked against today, not the chosen delivery date. At most six are
        // listed, so eight alerts show six names plus " 외 2". With no alerts, the line shows
        // upcoming orders instead.
        var alerts = LabelLogic.StockAlerts(_db, DateTime.Today);
        _inputNote.ForeColor = alerts.Count > 0 ? Color.FromArgb(194, 65, 12) : Color.FromArgb(71, 85, 105);
        _inputNote.Text = alerts.Count > 0
            ? "⚠ 재고 확인: " + string.Join(", ", alerts.Take(6).Select(a => $"{a.Item.FullName} 재고 {a.Stock}/주문 {a.OrderQty}")) + (alerts.Count > 6 ? $" 외 {alerts.Count - 6}" : "")
            : UpcomingText();
    }

    /// <summary>
    /// Lists up to four upcoming orders and then a count of the rest. Date[5..] drops the first
    /// five characters, which for a yyyy-MM-dd string leaves MM-dd.
    /// </summary>
    private string UpcomingText()
    {
        var next = LabelLogic.Upcoming(_db, DateTime.Today);
        return next.Count == 0 ? "다가올 주문 없음"
            : "다가올 주문: " + string.Join(" · ", next.Take(4).Select(u => $"{u.Date[5..]} {u.Store} {u.Total}장")) + (next.Count > 4 ? $" 외 {next.Count - 4}건" : "");
    }

    /// <summary>
    /// Passing null unselects every button. A button is highlighted when its Tag, the store name,
    /// equals name.
    /// </summary>
    private void SelectStore(string? name)
    {
        _store = name;
        foreach (Button b in _storeBar.Controls.OfType<Button>())
        {
            bool on = (string?)b.Tag == name;
            b.BackColor = on ? Blue : Color.White;
            b.ForeColor = on ? Color.White : Navy;
        }
    }

    private void ShowDetail()
    {
        var o = _orders.CurrentRow?.Tag as LabelOrder;
        // The warning appears when more than one order on that order's date has the same store and
        // item. This queries the database on every selection change.
        var dup = o is null ? "" : _db.GetLabelOrders(o.Date).Count(x => x.Store == o.Store && x.Item == o.Item) > 1
            ? $"⚠ [{o.Store}] {o.Item} 주문이 이 날 여러 줄 있습니다. 겹쳐 넣은 것인지 확인하세요." : "";
        _detail.Display(o, dup);
    }

    /// <summary>줄마다 색을 입힌다 — 모르는 품목 빨강, 비슷한 품목 주황, 납품처 줄 파랑.</summary>
    private void ColorLines()
    {
        // Splits the text on '\n' and colours each line by what LabelOrderParser.Classify says it
        // is. The user's selection is saved before and restored after, so the caret does not jump.
        var stores = _db.GetLabelStores(true).Select(s => s.Name).ToList();
        var active = _db.GetLabelItems(true);
        int keep = _text.SelectionStart, keepLen = _text.SelectionLength;
        _coloring = true;
        _text.SuspendLayout();
        int at = 0;
        foreach (var line in _text.Text.Split('\n'))
        {
            var kind = LabelOrderParser.Classify(line, stores, active);
            // Selecting the line's range and then setting SelectionColor colours just that line.
            _text.Select(at, line.Length);
            _text.SelectionColor = kind switch
            {
                LabelLineKind.Error => Color.FromArgb(220, 38, 38),
                LabelLineKind.Typo => Color.FromArgb(217, 119, 6),
                LabelLineKind.Store => Blue,
                _ => Color.FromArgb(15, 23, 42),
            };
            // The +1 steps over the '\n' that Split removed. For the lines "a" and "bc", the
            // second line starts at offset 2.
            at += line.Length + 1;
        }
        _text.Select(keep, keepLen);
        _text.ResumeLayout();
        _coloring = false;
    }

    /// <summary>
    /// 주문 글을 라벨 주문으로 넣는다. 납품처는 고른 단추, 없으면 글에서 찾는다. 모르는 품목(빨간 줄)이 있으면 멈춘다. 애매한 품목은 확인 창에서 고른다. 넣은 줄 수를 돌려준다(안 넣으면 0).
    /// </summary>
    internal int SubmitOrder()
    {
        // Runs before any parsing or writing.
        AppMode.EnsureWritable();
        var stores = _db.GetLabelStores(true).Select(s => s.Name).ToList();
        var active = _db.GetLabelItems(true);
        var text = _text.Text;
        // A chosen store button wins over the text. '\r' is stripped only for store detection, and
        // Prepare still gets the original text.
        var store = _store ?? LabelOrderParser.DetectStore(text.Replace("\r", ""), stores);
        if (string.IsNullOrEmpty(store)) { Note("납품처를 먼저 누르세요.", true); return 0; }
        var parsed = LabelOrderParser.Prepare(text, stores, active);
        // A single unknown item name stops the whole order and nothing is written.
        if (parsed.UnknownName is { } unknown)
        {
            Note($"'{unknown}' — 라벨 품목에 없는 이름입니다. 고치거나 [🏷 품목]에서 넣어 주세요.", true);
            return 0;
        }
        if (parsed.Confirmed.Count + parsed.Ambiguous.Count == 0) { Note("넣을 품목 줄이 없습니다.", true); return 0; }
        // Starts from the confirmed lines and then adds the picks from the review dialog, summing
        // quantities for the same item. For example, confirmed A 3 plus picked A 2 gives A 5.
        var lines = new Dictionary<string, int>(parsed.Confirmed, StringComparer.Ordinal);
        if (parsed.Ambiguous.Count > 0)
        {
            var picked = LabelReviewDialog.Run(this, store, parsed, active);
            if (picked is null) { Note("주문 확인을 취소했습니다.", false); return 0; }
            foreach (var (item, qty) in picked) lines[item] = lines.TryGetValue(item, out var q) ? q + qty : qty;
        }
        // The limit is checked after merging, so summed quantities count against it. Any item over
        // the limit stops the whole order.
        var over = lines.Where(l => l.Value > LabelLogic.MaxPagesPerItem).Select(l => $"{l.Key} {l.Value}장").ToList();
        if (over.Count > 0) { Note($"한 품목에 {LabelLogic.MaxPagesPerItem}장까지입니다: " + string.Join(", ", over), true); return 0; }
        // After the write, the linked web order is marked applied, a sync is requested, and the
        // input is reset. RefreshInput runs before the success note because RefreshInput rewrites
        // the note line itself.
        _db.AddLabelOrders(_inputDate.Day, store, lines.Select(l => (l.Key, l.Value)));
        if (_fromOnline is not null) LabelOnlineOrders.MarkApplied(_db, _fromOnline, "주문 넣기");
        SiblingSync.RequestSync();
        _text.Clear();
        _fromOnline = null;
        SelectStore(null);
        RefreshInput();
        Note($"✔ [{store}] {lines.Count}품목 {lines.Values.Sum()}장을 {_inputDate.Value:M/d}에 넣었습니다.", false);
        return lines.Count;
    }

    /// <summary>붙여 넣는 주문 글에서 품목·납품처 줄만 남긴다 — 인사·머리말·운송 메모 줄은 빼고 알려 준다.</summary>
    internal void PasteOrder(string text)
    {
        // The kept lines replace the current selection, or are inserted at the caret, joined with
        // '\n'. Up to three dropped lines are quoted in the note.
        var (kept, ignored) = LabelOrderParser.FilterPaste(text, _db.GetLabelStores(true).Select(s => s.Name).ToList(), _db.GetLabelItems(true));
        _text.SelectedText = string.Join("\n", kept);
        if (ignored.Count > 0) Note($"품목이 아닌 줄 {ignored.Count}개는 뺐습니다: " + string.Join(" / ", ignored.Take(3)) + (ignored.Count > 3 ? " …" : ""), false);
    }

    /// <summary>
    /// Red for a problem, green otherwise. The next RefreshInput replaces this message with alerts
    /// or upcoming orders.
    /// </summary>
    private void Note(string text, bool bad)
    {
        _inputNote.ForeColor = bad ? Color.FromArgb(220, 38, 38) : Color.FromArgb(5, 150, 105);
        _inputNote.Text = text;
    }

    private void DeleteSelected()
    {
        // Main-PC rows are left out. If only such rows are selected, nothing happens.
        var picked = _orders.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<LabelOrder>().Where(o => !o.FromHq).ToList();
        if (picked.Count == 0) return;
        // Asks for confirmation with No as the default button. The question is skipped when the
        // Prompt test hook is set.
        if (PromptForTest is null && MessageBox.Show(this, $"고른 주문 {picked.Count}줄을 지울까요?", "주문 지우기",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _db.DeleteLabelOrders(picked.Select(o => o.Id));
        SiblingSync.RequestSync();
        RefreshInput();
    }

    /// <summary>웹 주문 한 건을 주문 글로 옮긴다 — 납품처가 라벨 대장에 있으면 함께 고른다.</summary>
    private void TakeOnline()
    {
        // Ignores a double-click with no selection, or an index outside _onlineRows.
        if (_online.SelectedIndex < 0 || _online.SelectedIndex >= _onlineRows.Count) return;
        var o = _onlineRows[_online.SelectedIndex];
        var raw = o.RawText;
        // When the order has no raw text, the text is rebuilt from its JSON "lines". Only numeric
        // quantities above 0 that are not return lines are kept, each written as "name qty" with
        // at most two decimals in invariant culture, so 3.50 becomes "3.5".
        if (raw.Length == 0 && o.Json is { } json && json.TryGetProperty("lines", out var ls) && ls.ValueKind == System.Text.Json.JsonValueKind.Array)
            raw = string.Join("\n", ls.EnumerateArray()
                .Where(l => l.TryGetProperty("qty", out var q) && q.ValueKind == System.Text.Json.JsonValueKind.Number && q.GetDecimal() > 0 && !StoreOrderLink.IsReturnLine(l))
                .Select(l => (l.TryGetProperty("name", out var n) ? n.GetString() : "") + " " + l.GetProperty("qty").GetDecimal().ToString("0.##", CultureInfo.InvariantCulture)));
        // The text is replaced outright, not appended.
        _text.Text = LabelOnlineOrders.PlainLines(raw);
        _fromOnline = o.No;
        // The web order's store is chosen only if an active label store has exactly that name.
        if (_db.GetLabelStores(true).Any(s => s.Name == o.Store)) SelectStore(o.Store);
        // Applied orders can still be loaded, but the note warns that submitting again would add
        // duplicate orders.
        if (o.Applied) Note($"이 주문은 이미 넣었습니다({LabelOnlineOrders.AppliedText(_db, o.No)}). 또 넣으면 겹칩니다.", true);
    }

    // ───────── 공용 모양 ─────────

    /// <summary>라벨 화면 공용 표 — 큰 글씨, 읽기 전용, 줄 단위 선택.</summary>
    public static DataGridView Grid(float fontSize)
    {
        // Header and row heights scale with the font size. At 13 the header is 33 and each row is
        // 32 (13 × 2.6 = 33.8 and 13 × 2.5 = 32.5, both truncated).
        var g = new DataGridView
        {
            ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
            RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            ColumnHeadersHeight = (int)(fontSize * 2.6f), GridColor = Color.FromArgb(226, 232, 240),
            Font = new Font("맑은 고딕", fontSize),
        };
        g.RowTemplate.Height = (int)(fontSize * 2.5f);
        g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(241, 245, 249);
        g.ColumnHeadersDefaultCellStyle.ForeColor = Navy;
        g.ColumnHeadersDefaultCellStyle.Font = new Font("맑은 고딕", fontSize, FontStyle.Bold);
        g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
        g.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);
        g.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(248, 250, 252);
        return g;
    }

    /// <summary>제목을 단 흰 카드 — content가 남는 자리를 채운다.</summary>
    public static Panel Card(Control content, string title)
    {
        // The content is added before the title so that the title, added last, docks to the top
        // first and the content fills the space below it.
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10, 6, 10, 10) };
        content.Dock = DockStyle.Fill;
        card.Controls.Add(content);
        card.Controls.Add(new Label
        {
            Dock = DockStyle.Top, Height = 34, Text = title, ForeColor = Navy, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("맑은 고딕", 12.5f, FontStyle.Bold), AutoEllipsis = true,
        });
        return card;
    }

    /// <summary>한 줄 입력 창. [확인]이면 앞뒤 공백을 뗀 글, [취소]면 null.</summary>
    public static string? Prompt(IWin32Window? owner, string title, string message, string value = "")
    {
        // When the test hook is set, no dialog is shown and the hook gets only the title.
        if (PromptForTest is { } hook) return hook(title);
        using var form = new Form
        {
            Text = title, StartPosition = owner is null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            ClientSize = new Size(560, 200), Font = new Font("맑은 고딕", 12f),
        };
        var label = new Label { Text = message, Location = new Point(16, 12), Size = new Size(528, 70) };
        var box = new TextBox { Text = value, Location = new Point(16, 88), Width = 528, Font = new Font("맑은 고딕", 14f) };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, Location = new Point(338, 140), Size = new Size(100, 42) };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Location = new Point(444, 140), Size = new Size(100, 42) };
        form.Controls.AddRange(new Control[] { label, box, ok, cancel });
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Enter triggers OK through AcceptButton and Esc triggers Cancel through CancelButton.
        // Closing the window any other way also returns null.
        return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
    }
}
