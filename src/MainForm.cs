/*
 * Main window of the program. It builds the menu bar, icon toolbar, collapsible tree sidebar, tab
 * strip and page host, and sends every navigation request to ShowPage. Those requests come from
 * menus, toolbar, sidebar, tab chips, voice commands, scanned command barcodes and tray balloons.
 * ShowPage creates each page once, caches it by key and shows only one at a time, while AddTab,
 * TrimTabs and CloseTab keep the tab chips and the recent-use order in step with that cache. The
 * constructor also starts the periodic refresh timers and subscribes to static service events, and
 * most of these subscriptions are paired with a Disposed handler that releases them. Toolbar
 * choices are stored as comma-separated page keys in database settings, and closing the window
 * passes through a fixed chain of confirmations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// One instance owns the database handle for its lifetime; _openPages, _tabButtons and _recentTabs
/// describe the same set of open pages and must be updated together.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly AppDb _db;
    /// <summary>
    /// TrimTabs starts closing tabs once the chip count exceeds this, even if all chips still fit
    /// in the bar's width.
    /// </summary>
    internal const int MaxTabs = 12;
    private PetStage? _pet;
    private VoiceCommand? _voice;
    /// <summary>
    /// Set only by the pet departure callback, so the second Close call skips every confirmation
    /// step in FormClosing.
    /// </summary>
    private bool _closeAfterPet;
    private readonly TableLayoutPanel _root;
    /// <summary>
    /// Used as a 0/1 flag through Interlocked.Exchange so that only one background backup runs at a
    /// time, even if the hourly and first-run timers overlap.
    /// </summary>
    private int _backupRunning;
    /// <summary>
    /// Holds the chosen toolbar page keys as one comma-separated string, including keys that are
    /// currently hidden from the user.
    /// </summary>
    private const string ToolbarSettingKey = "toolbar.page_keys";
    /// <summary>
    /// Holds the comma-separated ids of right-side toolbar utilities that the user unchecked in the
    /// customize dialog.
    /// </summary>
    internal const string ToolbarRightHiddenKey = "toolbar.right_hidden";
    private readonly string _userName;
    private readonly string _userRole;
    private const string OperatorMenuName = "operatorMenu";
    internal const string OperatorMoveExportName = "operatorMoveExport";
    internal const string OperatorSetupName = "operatorSetupWizard";
    internal const string OperatorLegacyFixName = "operatorLegacyFix";
    internal const string OperatorGradeShipperName = "operatorGradeShipper";
    internal const string LegalTermsMenuName = "legalTermsMenu";
    internal const string OperatorResetPasswordName = "operatorResetPassword";
    internal const string LegalPrivacyMenuName = "legalPrivacyMenu";
    /// <summary>
    /// Guards SiblingSyncSoon. It is set on the UI thread and cleared in the worker's finally
    /// block, so a new sync starts only after the previous one ends.
    /// </summary>
    private bool _siblingSyncing;
    /// <summary>
    /// Highest inbox id already announced. long.MaxValue turns announcements off, because no id can
    /// be greater than it.
    /// </summary>
    private long _inboxNotifiedMaxId;
    private NotifyIcon? _orderTray;
    internal Action<string>? CreatingPageForTest;
    internal Action<string>? ActivatedPageForTest;
    /// <summary>
    /// Reentrancy guard for ShowPage. A navigation raised while a page is being built or activated
    /// is not run inside the first one.
    /// </summary>
    private bool _inShowPage;
    /// <summary>
    /// Only the latest request made during a ShowPage call is kept here. It is replayed after the
    /// outer call finishes.
    /// </summary>
    private string? _queuedPage;
    private bool _skipCloseConfirmForTest;
    internal static Func<bool>? CloseConfirmAnswerForTest;
    /// <summary>
    /// When this returns true for a closing event, the close is cancelled before any other check
    /// runs.
    /// </summary>
    internal Func<FormClosingEventArgs, bool>? HideInsteadOfClose;
    /// <summary>
    /// Created lazily by ShowOpeningCover and reused. It stays in _pageHost and is only hidden and
    /// shown.
    /// </summary>
    private Label? _openingCover;
    internal static Action<TransactionKind, bool>? OpenTransactionForTest;
    private readonly Panel _content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.PageBg };
    private readonly Panel _pageHost = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.PageBg };
    private readonly FlowLayoutPanel _tabBar = new FlowLayoutPanel
    {
        Dock = DockStyle.Top,
        AutoSize = true,
        MinimumSize = new Size(0, 34),
        BackColor = Color.FromArgb(232, 237, 243),
        WrapContents = true,
        Padding = new Padding(6, 4, 6, 4)
    };
    /// <summary>
    /// Keyed by the resolved page key (after pseudo-key and alias mapping), so two requested names
    /// that map to one key share a single page instance.
    /// </summary>
    private readonly Dictionary<string, Control> _openPages = new();
    /// <summary>
    /// Activation order, oldest first. ShowPage moves a key to the end, and TrimTabs closes from
    /// the front.
    /// </summary>
    private readonly List<string> _recentTabs = new();
    private readonly Dictionary<string, TabChip> _tabButtons = new();
    private readonly TreeSidebar _sidebar = new TreeSidebar { Dock = DockStyle.Fill };
    private readonly IconToolbar _toolbar = new IconToolbar { Dock = DockStyle.Top };
    private readonly StatusStrip _status = new StatusStrip();
    private string _currentKey = "dashboard";
    /// <summary>
    /// The page a tray balloon click opens. It is overwritten just before each balloon, so a click
    /// follows the most recent alert.
    /// </summary>
    private string _orderTrayPage = "telegram_inbox";
    /// <summary>
    /// Filled by BuildTopMenu so RefreshTopMenuVisibility can re-evaluate every section item on
    /// each navigation.
    /// </summary>
    private readonly List<(string Key, ToolStripMenuItem Item)> _topMenuPages = new();
    /// <summary>
    /// Collects characters from KeyPress so ProcessCmdKey can tell a scanned command barcode from
    /// normal typing when Enter arrives.
    /// </summary>
    private readonly ScanKeyBuffer _scanKeys = new ScanKeyBuffer();

    /// <summary>
    /// Most wiring happens here, and the order matters: the menu is built before the layout,
    /// services are started before the first ShowPage, and controls are added in reverse docking
    /// order.
    /// </summary>
    public MainForm(string userName = "관리자", string userRole = "관리자", string startPage = "dashboard", AppDb? db = null, bool startupBackup = false, bool legalNotice = false)
    {
        // A database is opened on the configured path only when the caller passes none.
        _db = db ?? new AppDb(AppPaths.DatabasePath);
        try { CreditRules.InitDefault(_db); } catch (Exception) { /* 기본값 채우기 실패해도 계속 */ }
        // The startup snapshot is marked right away, but it runs only after the window is first
        // shown, so startup is not delayed by it.
        if (startupBackup && LanConfig.RunsSharedJobs)
        {
            // 시작 스냅샷은 기록으로 표시해 두고, 창이 표시된 뒤 백그라운드에서 수행한다.
            BackupService.MarkStartupSnapshotPending(_db);
            Shown += (_, _) => BackupService.RunStartupSnapshotInBackground(_db);
        }
        _userName = userName;
        _userRole = userRole;
        Text = "바로장부 Ver 1.37.0" + AppPaths.LedgerMark + (DemoMode.Active ? " · 시연 장부(가상 자료)" : "");
        var icon = IconService.AppIcon();
        if (icon != null) Icon = icon;
        ScreenMode.Load(_db);
        // Window size is clamped to the working area. For example, a 1280x720 area gives
        // MinimumSize 1200x720 and Size 1280x720.
        var wa = ScreenMode.CurrentWorkingArea();
        MinimumSize = new Size(Math.Min(1200, wa.Width), Math.Min(800, wa.Height));
        Size = new Size(Math.Min(1400, wa.Width), Math.Min(900, wa.Height));
        WindowSizeStore.Attach(this, "Main");
        // 저장해 둔 창 크기가 작업 영역보다 클 수 있어 작업 영역 크기로 자른다.
        Size = new Size(Math.Min(Width, wa.Width), Math.Min(Height, wa.Height));
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterScreen;
        // 단축키(F1, F9, F12) 처리를 위해 폼 자체도 키 입력을 받도록 한다.
        KeyPreview = true;
        KeyDown += OnFormKeyDown;
        // 바코드 스캐너의 명령 바코드 문자 처리
        KeyPress += (_, e) => _scanKeys.OnChar(e.KeyChar);
        // Registers this form as the handler for scan commands that arrive through the static
        // ScanCommands entry point.
        ScanCommands.Handler = RunScanCommand;
        // Delegate equality compares target and method, so the handler is cleared only if it still
        // points at this form's RunScanCommand and not at a newer window's.
        FormClosed += (_, _) => { if (ScanCommands.Handler == new Func<ScanCommands.Command, bool>(RunScanCommand)) ScanCommands.Handler = null; };

        // BuildTopMenu also fills _topMenuPages. The voice order item is added only for the
        // administrator role value and only when the voice_order feature is not hidden.
        var menu = BuildTopMenu();
        if (_userRole == "관리자" && !Unfinished.IsHidden(_db, "voice_order"))
        {
            var voiceOrder = new ToolStripMenuItem("전화·음성 주문(준비)");
            voiceOrder.Click += (_, _) =>
            {
                try
                {
                    using var dialog = new VoicePreparationForm(_db, null);
                    dialog.ShowDialog(this);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "전화·음성 준비 화면을 열지 못했습니다.\n" + ex.Message, "전화·음성 주문");
                }
            };
            menu.Items.Add(voiceOrder);
        }
        // Null when OperatorClient.Hint is false. CheckOperatorSoon can still add or remove the
        // menu later from the server's answer.
        var operatorMenu = BuildOperatorMenu(_db, ShowPage);
        if (operatorMenu is not null) menu.Items.Add(operatorMenu);
        // ApplyOperatorMenu later finds the operator menu through MainMenuStrip, so this
        // assignment must stay.
        MainMenuStrip = menu;

        // Two columns: a fixed 230-pixel sidebar and a content area that takes the rest.
        // CollapseChanged shrinks the first column to 34 pixels.
        _root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = UiTheme.PageBg,
            Margin = new Padding(0)
        };
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230));
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _root.Controls.Add(_sidebar, 0, 0);
        _root.Controls.Add(_content, 1, 0);
        // _tabBar is added after _pageHost. Docking runs from the last-added control, so the tab
        // bar claims the top strip first and the page host fills what remains.
        _content.Controls.Add(_pageHost);
        _content.Controls.Add(_tabBar);
        UiHelpers.EnableDoubleBuffer(_content, true);
        UiHelpers.EnableDoubleBuffer(_pageHost, true);

        _sidebar.ApplyVisibility(_db);
        _sidebar.PageSelected += key => ShowPage(key);
        _sidebar.CollapseChanged += collapsed => _root.ColumnStyles[0].Width = collapsed ? 34 : 230;
        // 접기/펼치기 버튼으로 바꾼 쪽은 기억하고, 다음에 켤 때도 그대로 둔다.
        _sidebar.UserToggled += collapsed => _db.SaveSetting("ui.sidebar_collapsed", collapsed ? "1" : "0");
        ApplySidebarDefault();
        _toolbar.SetCompact(ScreenMode.IsCompact);
        // Empty entries and spaces are dropped, so a blank setting hides nothing.
        _toolbar.SetHiddenUtilities(_db.GetSetting(ToolbarRightHiddenKey, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // ScreenMode.Changed is static, so the handler is removed on Disposed to stop the event
        // from keeping this form alive.
        ScreenMode.Changed += OnScreenModeChanged;
        Disposed += (_, _) => ScreenMode.Changed -= OnScreenModeChanged;
        _toolbar.PageRequested += key => ShowPage(key);
        _toolbar.HelpClicked += () => ShowPage("help");
        _toolbar.RemoteSupportClicked += () => OperatorRemoteForm.OpenFor(this, _db);
        if (OperatorRemoteForm.IsOperator(_db)) _toolbar.SetRemoteCaption("원격지원", "원격지원 요청 보기(관리 화면·폰 QR)");
        _toolbar.PrintRequested += PrintCurrentPage;
        _toolbar.ExcelRequested += ExportCurrentGrid;
        _toolbar.TelegramRequested += () => ShowPage("telegram_inbox");
        _toolbar.PassRequested += () => ShowPage("pass_report");
        _toolbar.PointsRequested += ShowPoints;
        PointService.Changed += OnPointsChanged;
        Disposed += (_, _) => PointService.Changed -= OnPointsChanged;

        // 배송 수정 요청이 도착하면 트레이 풍선으로 알린다.
        DeliveryLink.FixesArrived += OnDeliveryFixes;
        Disposed += (_, _) => DeliveryLink.FixesArrived -= OnDeliveryFixes;
        Disposed += (_, _) => UiHelpers.DisposeQueued();
        // 600,000 ms is ten minutes. Each tick queues several service refreshes, and the license
        // sync runs on a pool thread so the UI thread is not blocked.
        var pointTimer = new System.Windows.Forms.Timer { Interval = 600000 };
        pointTimer.Tick += (_, _) => PointService.RefreshSoon(_db);
        pointTimer.Tick += (_, _) => HolidayService.RefreshSoon(_db);
        pointTimer.Tick += (_, _) => Task.Run(() => LicenseStartup.SyncInfoIfChangedAsync(_db));
        pointTimer.Tick += (_, _) => MarketNewsService.RefreshSoon(_db);
        pointTimer.Tick += (_, _) => WeatherService.RefreshSoon(_db);
        // 거래 알림 주기 확인은 공유(서버) PC만
        pointTimer.Tick += (_, _) => { if (LanConfig.RunsSharedJobs) BizWatch.RefreshSoon(_db); };
        pointTimer.Start();

        // These helpers receive the form and live exactly as long as it does. Each one is disposed
        // from Disposed.
        var deskReminder = new DeskReminder(this, _db);
        Disposed += (_, _) => deskReminder.Dispose();
        var deskAlarmClock = new DeskAlarmClock(this, _db);
        Disposed += (_, _) => deskAlarmClock.Dispose();
        var receiptNotifications = new ReceiptNetworkNotifications(this, _db);
        Disposed += (_, _) => receiptNotifications.Dispose();
        // Jobs in this block run only on the PC that runs shared jobs, so other PCs on the network
        // do not repeat them.
        if (LanConfig.RunsSharedJobs)
        {
            try { HhtBatches.HidePendingPurchases(_db); } catch (Exception) { /* 실패는 치명적이지 않음 */ }
            var hygieneAlarm = new MeatHygieneAlarm(_db, () => ShowPage("meat_management"));
            Disposed += (_, _) => hygieneAlarm.Dispose();
            // Recurring tax invoices and due price changes run once at startup. They then run
            // every hour on rentTimer (60 × 60 × 1000 = 3,600,000 ms).
            RecurringTaxInvoices.RunDueQuietly(_db);
            var rentTimer = new System.Windows.Forms.Timer { Interval = 60 * 60 * 1000 };
            rentTimer.Tick += (_, _) => RecurringTaxInvoices.RunDueQuietly(_db);
            PriceCenter.ApplyDueQuietly(_db);
            rentTimer.Tick += (_, _) => PriceCenter.ApplyDueQuietly(_db);
            // The card mail match runs on a pool thread. RunDailyIfDue is called hourly and
            // decides on its own whether a run is due.
            rentTimer.Tick += (_, _) => Task.Run(() => CardMailMatcher.RunDailyIfDue(_db));
            rentTimer.Start();
            Disposed += (_, _) => rentTimer.Dispose();
        }
        Disposed += (_, _) => pointTimer.Dispose();

        // Holiday and payroll tables are loaded synchronously so pages built during startup can
        // use them. Network refreshes follow after the window appears.
        HolidayService.Load(_db);
        PayrollTables.Load(_db);
        pointTimer.Tick += (_, _) => PayrollTables.RefreshSoon(_db);
        Shown += (_, _) => PointService.RefreshSoon(_db);
        // The refreshes are staggered 1.2, 2.2, 3.2 and 4.5 seconds after Shown, so they do not
        // all start at the same moment.
        ScheduleAfterShown(1200, () => HolidayService.RefreshSoon(_db));
        ScheduleAfterShown(2200, () => PayrollTables.RefreshSoon(_db));
        ScheduleAfterShown(3200, () => WeatherService.RefreshSoon(_db));
        ScheduleAfterShown(4500, () => MarketNewsService.RefreshSoon(_db));

        // 공유(서버) PC는 같은 계열 장부끼리 주기적으로 동기화한다.
        if (LanConfig.RunsSharedJobs)
        {
            // 3 × 60 × 1000 ms is three minutes. The first sync runs 1.8 seconds after the window
            // is shown instead of waiting a full interval.
            var siblingTimer = new System.Windows.Forms.Timer { Interval = 3 * 60 * 1000 };
            siblingTimer.Tick += (_, _) => SiblingSyncSoon();
            ScheduleAfterShown(1800, SiblingSyncSoon);
            siblingTimer.Start();
            Disposed += (_, _) => siblingTimer.Dispose();
        }

        // IsShared is tested here instead of RunsSharedJobs, so every PC in a shared setup watches
        // for changes made by others, not only the one running shared jobs.
        if (LanConfig.IsShared)
        {
            var lanWatcher = new LanChangeWatcher(_db, OnLanDataChanged);
            Disposed += (_, _) => lanWatcher.Dispose();
        }

        _toolbar.CustomizeRequested += OpenToolbarCustomizeDialog;
        _toolbar.PageRemoved += RemoveToolbarPage;
        _toolbar.ScreenModeRequested += choice => ScreenMode.Set(_db, choice);
        // Loaded after the CustomizeRequested and PageRemoved handlers are attached, so toolbar
        // events have handlers from the first page set.
        LoadToolbarPages();

        // Checks run in order and any one can cancel: hide instead of close, a departure scene
        // already running, the yes/no prompt, each page's unsaved entries, then the pet's
        // departure scene. Cleanup runs only when none of them cancels.
        FormClosing += (_, e) =>
        {
            if (HideInsteadOfClose?.Invoke(e) == true) { e.Cancel = true; return; }

            // True on the second pass after the departure scene. That pass skips every prompt and
            // goes straight to cleanup.
            var petReady = _closeAfterPet;
            // Closing again while the scene is still playing stops the scene and keeps the window
            // open.
            if (!petReady && _pet?.Departing == true) { e.Cancel = true; _pet.StopScene("다시 닫기"); return; }

            if (!petReady && !_skipCloseConfirmForTest && e.CloseReason == CloseReason.UserClosing)
            {
                // A set CloseConfirmAnswerForTest replaces the message box. The box defaults to
                // the second button, so pressing Enter does not close the program.
                var answer = CloseConfirmAnswerForTest?.Invoke()
                    ?? MessageBox.Show(this, "프로그램을 종료하시겠습니까?", "종료",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (!answer) { e.Cancel = true; return; }
            }
            // Any stops at the first page whose ConfirmClose returns false. Pages after it are not
            // asked, and the close is cancelled.
            if (!petReady && !_skipCloseConfirmForTest && _openPages.Values.Any(page => !UnsavedEntry.ConfirmClose(page)))
            {
                e.Cancel = true;
                return;
            }
            if (!petReady && !_skipCloseConfirmForTest && _pet?.WantsDeparture(e.CloseReason) == true)
            {
                e.Cancel = true;
                // The close is cancelled while the scene plays. The callback then sets
                // _closeAfterPet and calls Close again, which passes straight through.
                _pet.PlayDeparture(() =>
                {
                    _closeAfterPet = true;
                    Close();
                });
                return;
            }
            RemoteSupport.ShutdownAll();
            // On the shared-jobs PC, outside a development build, pending sibling changes are
            // flushed before exit.
            if (!_skipCloseConfirmForTest && !AppPaths.IsDevBuild && LanConfig.RunsSharedJobs) SiblingSync.FlushOnClose(_db, 5);
        };

        _status.Items.Add(new ToolStripStatusLabel($"  {_userName} ({_userRole}) | 바로장부 1.37.0"));
        _pet = PetStage.Attach(this, _status, null, _pageHost);
        // If the current page is an order input page, that page opens its own product links.
        // Otherwise a standalone dialog opens with no context.
        _pet.ProductLinksAction = () =>
        {
            if (_openPages.GetValueOrDefault(_currentKey) is OrderInputPage page) page.OpenPoProductLinks();
            else using (var dlg = new PoProductLinkDialog(_db, null, null, 0L)) dlg.ShowDialog(this);
        };
        _pet.RecognitionLinksAction = () =>
        {
            if (_openPages.GetValueOrDefault(_currentKey) is OrderInputPage page) page.OpenRecognitionLinks();
            else if (_openPages.GetValueOrDefault(_currentKey) is AutoPurchasePage page2) page2.OpenRecognitionLinks();
            else
            {
                using var dialog = new RecognitionLinksDialog(_db, PartnerKind.Store, 0L, null);
                dialog.ShowDialog(this);
            }
        };
        // The callback reports success only if navigation actually landed on the key. ShowPage can
        // return without switching for hidden keys, launcher keys, remote support or a queued
        // request.
        _voice = new VoiceCommand(this, _db, _pet, key =>
        {
            ShowPage(key);
            return _currentKey == key;
        });
        _pet.Voice = _voice;
        _pet.OwnerPhoneAction = () =>
        {
            using (var dialog = new OwnerPhoneDialog(_db))
                dialog.ShowDialog(this);
        };

        Shown += async (_, _) => await _voice.RefreshAsync();
        Disposed += (_, _) => _voice?.Dispose();

        Controls.Add(_root);
        Controls.Add(_status);
        if (LanConfig.RunsSharedJobs) Controls.Add(new BackupWarningBar(_db, () => ShowPage("backup_settings")));

        // 구독 기간 경고 또는 라이선스 상태 안내를 맨 위에 한 줄로 보여준다.
        var bannerText = AppMode.ReadOnly ? AppMode.BannerText : AppMode.ExpiryWarning(_db) ?? AppMode.TrialNotice(_db);
        // True only when the text came from TrialNotice. In that case it gets the blue colour pair
        // and not the amber warning one.
        var trialNotice = !AppMode.ReadOnly && AppMode.ExpiryWarning(_db) == null && !string.IsNullOrEmpty(bannerText);
        if (!string.IsNullOrEmpty(bannerText))
        {
            var banner = new StandardIconLabel
            {
                Dock = DockStyle.Top,
                Height = 30,
                Text = bannerText,
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = AppMode.ReadOnly ? Color.FromArgb(254, 243, 199) :
                            trialNotice ? Color.FromArgb(224, 242, 254) : Color.FromArgb(255, 247, 224),
                ForeColor = trialNotice ? Color.FromArgb(7, 89, 133) : Color.FromArgb(146, 64, 14),
                Font = UiHelpers.HeaderFont,
                Cursor = Cursors.Hand,
            };
            new HelpTip().SetToolTip(banner, "눌러서 라이선스 상태를 확인하거나 연장을 반영할 수 있습니다.");
            // After the license dialog the text is recomputed with a final empty-string fallback.
            // The banner hides itself when nothing is left to show.
            banner.Click += (_, _) =>
            {
                OpenLicenseDialog();
                banner.Text = AppMode.ReadOnly ? AppMode.BannerText : AppMode.ExpiryWarning(_db) ?? AppMode.TrialNotice(_db) ?? "";
                banner.Visible = banner.Text.Length > 0;
            };
            // Controls are added in reverse docking order. The menu is added last so it docks at
            // the very top, followed by the toolbar, the banner and the backup warning bar, while
            // the status strip docks at the bottom and _root fills the rest.
            Controls.Add(banner);
        }
        Controls.Add(_toolbar);
        Controls.Add(menu);
        _status.Dock = DockStyle.Bottom;
        RefreshTelegramBadge();

        // Every 20 seconds the inbox and pass badges are refreshed.
        var badgeTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        badgeTimer.Tick += (_, _) => RefreshTelegramBadge();
        // 대시보드 알림 줄은 여섯 번에 한 번(2분마다), 이 창이 활성일 때만 다시 그린다.
        int dashTicks = 0;
        badgeTimer.Tick += (_, _) =>
        {
            // The counter advances on every tick, so the dashboard notice row redraws only on
            // every sixth tick (every 120 seconds) and only while this window is the active form.
            if (++dashTicks % 6 != 0 || IsDisposed || ActiveForm != this) return;
            if (_openPages.TryGetValue(_currentKey, out var open) && open.Visible
                && open is DashboardPage dp && !LanChangeWatcher.IsUserEditing(dp))
                dp.RefreshNoticeRow();
        };
        badgeTimer.Start();
        Disposed += (_, _) => badgeTimer.Dispose();

        // 공유(서버) PC는 자동 백업을 30초 뒤 한 번, 이후 1시간마다 확인한다.
        if (LanConfig.RunsSharedJobs)
        {
            // Hourly backup check, plus a one-shot timer that stops itself and fires 30 seconds
            // after the window is first shown.
            var backupTimer = new System.Windows.Forms.Timer { Interval = 60 * 60 * 1000 };
            backupTimer.Tick += (_, _) => RunBackgroundBackup();
            backupTimer.Start();
            Disposed += (_, _) => backupTimer.Dispose();
            var firstBackupTimer = new System.Windows.Forms.Timer { Interval = 30 * 1000 };
            firstBackupTimer.Tick += (_, _) => { firstBackupTimer.Stop(); RunBackgroundBackup(); };
            Shown += (_, _) => firstBackupTimer.Start();
            Disposed += (_, _) => firstBackupTimer.Dispose();
        }

        // The current highest inbox id is the starting point, so messages already in the inbox at
        // startup are never announced as new arrivals.
        try { _inboxNotifiedMaxId = _db.MaxTelegramInboxId(); }
        catch (Exception) { _inboxNotifiedMaxId = long.MaxValue; } // 조회 실패 시 도착 알림은 끈다
        InboxEvents.Changed += OnInboxChanged;
        Disposed += (_, _) => InboxEvents.Changed -= OnInboxChanged;

        PoSaleInvite.Found += OnPoSaleInvite;
        Disposed += (_, _) => PoSaleInvite.Found -= OnPoSaleInvite;

        // The first page is opened before the window has a handle, so ShowOpeningCover does
        // nothing and any queued follow-up page is replayed synchronously.
        ShowPage(startPage);
        // Startup check with the flag set to true. The Help menu item calls the same method with
        // false.
        Shown += async (_, _) => await UpdateService.CheckAsync(this, _db, true);
        Shown += async (_, _) =>
        {
            if (PageCatalog.IsVisible(_db, "nonghal"))
                await NonghalLauncher.RefreshPassAsync(_db, 8);
        };

        if (LanConfig.RunsSharedJobs)
        {
            ScheduleAfterShown(2800, () => PosLink.AutoSyncOnStartup(_db));
            ScheduleAfterShown(3800, () => PosPdaImport.StartBackground(_db));
        }

        // The message may arrive off the UI thread, so it is shown through BeginInvoke as a
        // nine-second toast, and only while the form has a live handle.
        SignLink.Received += msg => { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(() => UiHelpers.ShowToast(this, msg, UiHelpers.SaleColor, 9000))); };
        Shown += (_, _) => CheckOperatorSoon();
        // The legal notice, the improvement prompt and the delayed resending of consents are set
        // up only when the caller asks for legalNotice.
        if (legalNotice)
        {
            Shown += (_, _) => LegalNotice.ScheduleAfterShown(this, _db);
            Shown += (_, _) => ImproveProgram.ScheduleAsk(this, _db);
            ScheduleAfterShown(5500, () => LegalAck.ResendOnStart(_db));  // 보내기 실패한 약관 동의를 뒤늦게 이어서
            ScheduleAfterShown(6000, () => AiConsent.ResendOnStart(_db)); // 보내기 실패한 외부기관 안내 동의를 뒤늦게 이어서
        }
    }

    /// <summary>
    /// Each call adds its own Shown handler, so the delay is counted from the first showing and not
    /// from construction. For example, delayMs 0 becomes a 100 ms timer. The timer stops and
    /// disposes itself before running the work on the UI thread, and it is also disposed with the
    /// form if it never fires.
    /// </summary>
    private void ScheduleAfterShown(int delayMs, Action work) => Shown += (_, _) =>
    {
        if (IsDisposed) return;
        var t = new System.Windows.Forms.Timer { Interval = Math.Max(100, delayMs) };
        t.Tick += (_, _) => { t.Stop(); t.Dispose(); if (!IsDisposed) work(); };
        Disposed += (_, _) => t.Dispose();
        t.Start();
    };

    /// <summary>
    /// Static and parameterised by db and showPage, so it can be built without a form. Dialogs
    /// therefore use ActiveForm as their owner. The method returns null when OperatorClient.Hint is
    /// false.
    /// </summary>
    internal static ToolStripMenuItem? BuildOperatorMenu(AppDb db, Action<string> showPage)
    {
        if (!OperatorClient.Hint(db)) return null;

        var root = new ToolStripMenuItem("운영자") { Name = OperatorMenuName };

        var open = new ToolStripMenuItem("🛠 운영자 화면 열기");
        open.Click += (_, _) => showPage("operator");
        root.DropDownItems.Add(open);

        var setup = new ToolStripMenuItem("🧰 세팅 도우미 (새 업장)") { Name = OperatorSetupName };
        setup.Click += (_, _) => SetupWizardForm.Open(ActiveForm, db);
        root.DropDownItems.Add(setup);

        var moveExport = new ToolStripMenuItem("📦 이전 파일 만들기") { Name = OperatorMoveExportName };
        moveExport.Click += (_, _) => MoveExportDialog.Open(ActiveForm, db);
        root.DropDownItems.Add(moveExport);

        var legacyFix = new ToolStripMenuItem("🧹 판매틀 자료 보정 (코너·출하자·옛 단가)") { Name = OperatorLegacyFixName };
        legacyFix.Click += (_, _) =>
        {
            // The hint is checked again at click time, so these two dialogs do not open once the
            // hint has turned false after the menu was built.
            if (!OperatorClient.Hint(db)) return;
            using var dialog = new LegacyFixDialog(db);
            dialog.ShowDialog(ActiveForm);
        };
        root.DropDownItems.Add(legacyFix);

        var gradeShipper = new ToolStripMenuItem("등급 항목 이름 → 출하자 이동") { Name = OperatorGradeShipperName };
        gradeShipper.Click += (_, _) =>
        {
            if (!OperatorClient.Hint(db)) return;
            using var dialog = new GradeShipperFixDialog(db);
            dialog.ShowDialog(ActiveForm);
        };
        root.DropDownItems.Add(gradeShipper);

        var resetPassword = new ToolStripMenuItem("🔑 관리자 비밀번호 재설정") { Name = OperatorResetPasswordName };
        resetPassword.Click += (_, _) => OperatorPasswordResetDialog.Open(ActiveForm, db);
        root.DropDownItems.Add(resetPassword);

        return root;
    }

    /// <summary>
    /// WhoAmIAsync runs on a pool thread, and any non-null result counts as operator. Any exception
    /// leaves the menu unchanged. BeginInvoke can throw InvalidOperationException if the handle
    /// goes away between the check and the call, and that is ignored.
    /// </summary>
    private void CheckOperatorSoon()
    {
        if (!OperatorClient.ShouldCheckOnStart(_db)) return;
        var db = _db;
        Task.Run(async () =>
        {
            bool isOperator;
            try
            {
                isOperator = await OperatorClient.WhoAmIAsync(db, null) != null;
            }
            catch (Exception)
            {
                return;
            }
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new Action(() => ApplyOperatorMenu(isOperator))); }
            catch (InvalidOperationException) { }
        });
    }

    /// <summary>
    /// Adds the operator menu when show is true and it is missing, and removes and disposes it when
    /// show is false and it is present. Items.Find with searchAllChildren false looks only at
    /// top-level items.
    /// </summary>
    private void ApplyOperatorMenu(bool show)
    {
        var menu = MainMenuStrip;
        if (menu == null || menu.IsDisposed) return;
        var existing = menu.Items.Find(OperatorMenuName, false).FirstOrDefault();
        if (show && existing == null)
        {
            var operatorMenu = BuildOperatorMenu(_db, ShowPage);
            // When BuildOperatorMenu returns null, nothing is added. The following !show branch is
            // also false, so the menu stays as it was.
            if (operatorMenu != null)
            {
                menu.Items.Add(operatorMenu);
                return;
            }
        }
        if (!show && existing != null)
        {
            menu.Items.Remove(existing);
            existing.Dispose();
        }
    }

    /// <summary>
    /// An empty or fully invalid setting falls back to the catalog defaults. The two PinOnce calls
    /// receive the setting key and return the list used next, and hidden keys are removed only for
    /// display.
    /// </summary>
    private void LoadToolbarPages()
    {
        var keys = ParseToolbarKeys(_db.GetSetting(ToolbarSettingKey, ""));
        if (keys.Count == 0) keys = PageCatalog.DefaultToolbarKeys.ToList();
        keys = MoneyHelperPage.PinOnce(_db, keys, ToolbarSettingKey);
        keys = NonghalLauncher.PinOnce(_db, keys, ToolbarSettingKey);
        _toolbar.SetPageKeys(VisibleToolbarKeys(keys));
    }

    /// <summary>
    /// Besides the Unfinished hidden flags, tax_prep and nonghal also depend on catalog visibility.
    /// ShowPage refuses any key that this method reports as hidden.
    /// </summary>
    private bool HiddenFromUser(string key) =>
        Unfinished.IsHidden(_db, key)
        || ((key == "tax_prep" || key == "nonghal") && !PageCatalog.IsVisible(_db, key));

    internal List<string> VisibleToolbarKeys(IEnumerable<string> keys) =>
        keys.Where(k => !HiddenFromUser(k)).ToList();

    /// <summary>
    /// Hidden keys are kept in the saved string but filtered out of the toolbar. A list that
    /// sanitizes to empty is replaced by the defaults, so the setting is never saved empty.
    /// </summary>
    private void SaveToolbarPages(IReadOnlyList<string> keys)
    {
        var clean = SanitizeToolbarKeys(keys);
        if (clean.Count == 0) clean = PageCatalog.DefaultToolbarKeys.ToList();
        _db.SaveSetting(ToolbarSettingKey, string.Join(",", clean));
        _toolbar.SetPageKeys(VisibleToolbarKeys(clean));
    }

    /// <summary>
    /// Keeps only candidate keys, removes duplicates after their first occurrence and caps the list
    /// at 18. For example, 20 valid distinct keys keep the first 18 in their given order.
    /// </summary>
    internal static List<string> SanitizeToolbarKeys(IEnumerable<string> keys) =>
        keys.Where(IsKnownPageKey).Distinct().Take(18).ToList();

    internal static List<string> ParseToolbarKeysInternal(string value) => ParseToolbarKeys(value);

    /// <summary>
    /// Starts from the saved list or the defaults and removes every copy of the key. Removing the
    /// last remaining key makes SaveToolbarPages restore the defaults.
    /// </summary>
    private void RemoveToolbarPage(string key)
    {
        var keys = ParseToolbarKeys(_db.GetSetting(ToolbarSettingKey, ""));
        if (keys.Count == 0) keys = PageCatalog.DefaultToolbarKeys.ToList();
        keys.RemoveAll(x => x == key);
        SaveToolbarPages(keys);
    }

    /// <summary>
    /// Skipped while a sync is still running, and in a development build unless BJB_SIBLING_DEV is
    /// "1". All callers are UI-thread timer ticks, so the check and the set of _siblingSyncing
    /// cannot interleave.
    /// </summary>
    private void SiblingSyncSoon()
    {
        if (_siblingSyncing || (AppPaths.IsDevBuild && Environment.GetEnvironmentVariable("BJB_SIBLING_DEV") != "1")) return;
        _siblingSyncing = true;
        Task.Run(async () =>
        {
            try
            {
                // A sync tick runs only when label stores exist and InstallSecret returns a
                // non-empty value. Errors are swallowed so the next timer tick can try again.
                if (_db.GetLabelStores(false).Count > 0 && CentralPublisher.InstallSecret(_db).Length > 0)
                    await SiblingSync.TickAsync(_db, null).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
            finally
            {
                _siblingSyncing = false;
            }
        });
    }

    /// <summary>
    /// Saved keys that are currently hidden are not shown in the list, but they are kept in
    /// hiddenSaved and appended on save. This way they come back if they are unhidden later.
    /// </summary>
    private void OpenToolbarCustomizeDialog()
    {
        var saved = ParseToolbarKeys(_db.GetSetting(ToolbarSettingKey, ""));
        if (saved.Count == 0) saved = PageCatalog.DefaultToolbarKeys.ToList();
        var hiddenSaved = saved.Where(k => HiddenFromUser(k)).ToList();
        // Saved keys come first in their saved order, followed by every other candidate. Distinct
        // keeps each key's first position, so the user's current arrangement leads the list.
        var choices = saved.Concat(AllToolbarCandidates().Select(x => x.Key))
            .Where(IsKnownPageKey)
            .Where(k => !HiddenFromUser(k))
            .Distinct()
            .ToList();

        using var dialog = new FitDialogForm
        {
            Text = "툴바 메뉴 설정",
            ClientSize = new Size(430, 620),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false,
            MinimizeBox = false,
            Font = UiHelpers.BaseFont
        };
        var list = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle
        };
        foreach (var key in choices)
            list.Items.Add(new ToolbarChoice(key, PageCatalog.LocationFor(key)), saved.Contains(key));
        // The callback shows the 18-item limit message. ToolbarSelection decides when it fires.
        ToolbarSelection.Attach(list, () => MessageBox.Show(dialog,
            "상단 메뉴는 최대 18개까지 선택할 수 있습니다.\n기존 메뉴의 체크를 하나 해제한 뒤 선택하세요.",
            "툴바 메뉴 개수", MessageBoxButtons.OK, MessageBoxIcon.Information));

        var header = new StandardIconLabel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Text = "상단에 꺼내둘 메뉴를 선택하세요. 최대 18개까지 표시됩니다.",
            Padding = new Padding(10, 12, 10, 0),
            ForeColor = UiTheme.TextSecondary
        };
        var side = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            Width = 88,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(8, 0, 8, 0)
        };
        var upButton = UiHelpers.SoftButton("위로");
        var downButton = UiHelpers.SoftButton("아래로");
        var defaultButton = UiHelpers.SoftButton("기본값");
        upButton.Width = downButton.Width = defaultButton.Width = 70;
        upButton.Click += (_, _) => MoveCheckedItem(list, -1);
        downButton.Click += (_, _) => MoveCheckedItem(list, 1);
        // Rebuilds the list as defaults (checked) followed by the other visible candidates
        // (unchecked). A second handler on the same button rechecks all the right-side utility
        // boxes.
        defaultButton.Click += (_, _) =>
        {
            list.Items.Clear();
            foreach (var key in PageCatalog.DefaultToolbarKeys.Concat(AllToolbarCandidates().Select(x => x.Key))
                         .Where(k => !HiddenFromUser(k))
                         .Distinct())
                list.Items.Add(new ToolbarChoice(key, PageCatalog.LocationFor(key)), PageCatalog.DefaultToolbarKeys.Contains(key));
        };
        side.Controls.Add(upButton);
        side.Controls.Add(downButton);
        side.Controls.Add(defaultButton);

        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(8)
        };
        // Ordinal set of utility ids that are currently hidden. A checkbox starts checked, meaning
        // shown, when its id is not in this set.
        var hiddenRight = _db.GetSetting(ToolbarRightHiddenKey, "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.Ordinal);
        var rightPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 40,
            Padding = new Padding(8, 8, 8, 0),
            WrapContents = false
        };
        rightPanel.Controls.Add(new StandardIconLabel
        {
            Text = "오른쪽 단추",
            AutoSize = true,
            Margin = new Padding(0, 4, 8, 0),
            ForeColor = UiTheme.TextSecondary
        });
        // Each utility tuple puts its id in Tag and its caption in Text. The ids are read back
        // from Tag on save.
        var rightChecks = IconToolbar.HideableUtilities
            .Select(u => new CheckBox
            {
                Text = u.Item2,
                Tag = u.Item1,
                AutoSize = true,
                Checked = !hiddenRight.Contains(u.Item1),
                Margin = new Padding(0, 2, 10, 0)
            })
            .ToList();
        rightPanel.Controls.AddRange(rightChecks.ToArray());
        defaultButton.Click += (_, _) => rightChecks.ForEach(c => c.Checked = true);

        var saveButton = UiHelpers.PrimaryButton("저장");
        var cancelButton = UiHelpers.SoftButton("취소");
        saveButton.DialogResult = DialogResult.OK;
        cancelButton.DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(saveButton);
        bottom.Controls.Add(cancelButton);
        // Controls are added in reverse docking order. The header docks at the top first, then the
        // bottom button row, the utility row and the side buttons, and the list fills what
        // remains.
        dialog.Controls.Add(list);
        dialog.Controls.Add(side);
        dialog.Controls.Add(rightPanel);
        dialog.Controls.Add(bottom);
        dialog.Controls.Add(header);
        dialog.AcceptButton = saveButton;
        dialog.CancelButton = cancelButton;

        // Cancelling leaves both settings and the toolbar unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // Checked keys are saved in list order, followed by the hidden saved keys. If the total
        // exceeds 18, Take(18) drops the hidden keys at the end first, and SaveToolbarPages
        // sanitizes the result again.
        SaveToolbarPages(list.CheckedItems.Cast<ToolbarChoice>()
            .Select(x => x.Key)
            .Concat(hiddenSaved)
            .Take(18)
            .ToList());
        // Unchecked utility boxes become the hidden list. It is saved and applied at once.
        var hiddenUtilities = rightChecks.Where(c => !c.Checked).Select(c => (string)c.Tag!).ToList();
        _db.SaveSetting(ToolbarRightHiddenKey, string.Join(",", hiddenUtilities));
        _toolbar.SetHiddenUtilities(hiddenUtilities);
    }

    /// <summary>
    /// Moves the selected row by offset and does nothing at either end or when no row is selected.
    /// For example, index 0 with offset -1 gives -1 and returns. The check state is reapplied
    /// because removing and reinserting an item does not keep it.
    /// </summary>
    private static void MoveCheckedItem(CheckedListBox list, int offset)
    {
        var from = list.SelectedIndex;
        var to = from + offset;
        if (from < 0 || to < 0 || to >= list.Items.Count) return;
        var item = list.Items[from];
        var isChecked = list.GetItemChecked(from);
        list.Items.RemoveAt(from);
        list.Items.Insert(to, item);
        list.SetItemChecked(to, isChecked);
        list.SelectedIndex = to;
    }

    /// <summary>
    /// transaction_statement is rewritten to sales before the known-key filter, so that entry
    /// survives only if sales is a candidate key. Blanks and duplicates are dropped.
    /// </summary>
    private static List<string> ParseToolbarKeys(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(k => k == "transaction_statement" ? "sales" : k)
            .Where(IsKnownPageKey)
            .Distinct()
            .ToList();

    /// <summary>
    /// Rebuilds the candidate list on every call and scans it in a line, so each check costs a full
    /// pass over the catalog.
    /// </summary>
    private static bool IsKnownPageKey(string key) =>
        AllToolbarCandidates().Any(x => x.Key == key);

    /// <summary>
    /// The toolbar candidates are the catalog's extra toolbar entries plus every item of every tree
    /// section.
    /// </summary>
    private static List<PageEntry> AllToolbarCandidates() =>
        PageCatalog.ToolbarExtraEntries
            .Concat(PageCatalog.TreePages.SelectMany(x => x.Items))
            .ToList();

    /// <summary>
    /// Returns false only when the visible current page is being edited, so that page is not
    /// refreshed under the user. Every other case returns true after the data version has been
    /// bumped, including a disposed form and a page without IPageActivated.
    /// </summary>
    private bool OnLanDataChanged()
    {
        if (IsDisposed) return true;
        AppDb.BumpDataVersion();
        if (!_openPages.TryGetValue(_currentKey, out var page) || !page.Visible || page is not IPageActivated activated)
            return true;
        if (LanChangeWatcher.IsUserEditing(page)) return false;
        activated.OnActivated();
        RefreshTelegramBadge();
        return true;
    }

    /// <summary>
    /// Invites are asked one after another on the UI thread, each awaited before the next. If any
    /// open form is modal when the delegate runs, this method does not ask about the batch.
    /// </summary>
    private void OnPoSaleInvite(List<PoSaleInvite.Invite> invites)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(async () =>
            {
                if (IsDisposed || Application.OpenForms.Cast<Form>().Any(f => f.Modal)) return;
                foreach (var invite in invites)
                    await PoSaleInvite.AskAsync(this, _db, invite);
            }));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// On the UI thread the badges and arrival alerts are refreshed first. The visible page is then
    /// refreshed in the way its type supports, and the dashboard is skipped while the user is
    /// editing it.
    /// </summary>
    private void OnInboxChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                RefreshTelegramBadge();
                NotifyInboxArrivals();
                if (!_openPages.TryGetValue(_currentKey, out var page) || !page.Visible) return;
                if (page is TelegramInboxPage inbox) inbox.OnActivated();
                else if (page is AutoPurchasePage auto) auto.RefreshScanList();
                else if (page is DashboardPage dash && !LanChangeWatcher.IsUserEditing(dash)) dash.RefreshNoticeRow();
            }));
        }
        catch (InvalidOperationException) { }
    }

    private void OnPointsChanged()
    {
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() => _toolbar.SetPoints(PointService.Last)));
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// First tries a fresh fetch and falls back to the last cached summary. When neither exists, a
    /// connection message is shown. Answering Yes sends a charge request with an empty string and
    /// shows the reply.
    /// </summary>
    private async void ShowPoints()
    {
        var summary = await PointService.RefreshAsync(_db) ?? PointService.Last;
        if (summary == null)
        {
            MessageBox.Show(this, "바로장부 서버에 연결하지 못해 포인트를 확인할 수 없습니다. 잠시 뒤 다시 눌러 주세요.", "포인트");
            return;
        }
        if (MessageBox.Show(this, PointService.DetailText(summary), "포인트 · 이번 달 기본 제공",
                MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            var reply = await PointService.RequestChargeAsync(_db, "");
            MessageBox.Show(this, reply, "포인트 충전 요청");
        }
    }

    /// <summary>
    /// Exchange returns the previous value, and a 1 means a backup is already running. The finally
    /// block resets the flag even when the snapshot throws, so the next tick can try again.
    /// </summary>
    private void RunBackgroundBackup()
    {
        if (Interlocked.Exchange(ref _backupRunning, 1) == 1) return;
        var db = _db;
        Task.Run(() =>
        {
            try
            {
                BackupService.RunDailySnapshot(db, true);
                RemoteBackupService.RunIfDue(db);
            }
            finally
            {
                Interlocked.Exchange(ref _backupRunning, 0);
            }
        });
    }

    /// <summary>
    /// The announced id advances to the highest id fetched, even for old items, so nothing is
    /// announced twice. Only items received in the last 30 minutes produce a toast, tray balloon or
    /// sound. For example, with a mark of 100 and new items 101–103 where 101 is an hour old, the
    /// mark becomes 103 and only 102 and 103 are announced.
    /// </summary>
    private void NotifyInboxArrivals()
    {
        if (_inboxNotifiedMaxId == long.MaxValue) return;
        try
        {
            var items = _db.GetTelegramInboxItemsAfter(_inboxNotifiedMaxId);
            if (items.Count == 0) return;
            _inboxNotifiedMaxId = items.Max(x => x.Id);
            var fresh = items.Where(x => x.ReceivedAt >= DateTime.Now.AddMinutes(-30)).ToList();
            var messages = MobileInbox.ArrivalMessages(fresh);
            if (messages.Count > 0)
                UiHelpers.ShowToast(this, string.Join("\n", messages) + "\n→ 위쪽 [매입 수신함]에서 확인하세요", UiHelpers.SaleColor, 6000);
            OrderArrivalAlert(fresh);
            if (fresh.Any(x => MobileInbox.SourceOf(x) is "xdoc" or "groupbuy" or "corder" or "po"))
                ArrivalSound.PlayArrival(_db);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Only the corder and po sources trigger a balloon, and customer orders win the title and the
    /// click target. For example, two customer orders and one po reply give a title about two
    /// orders, a body mentioning one reply, and a click that opens order_inbox.
    /// </summary>
    private void OrderArrivalAlert(IEnumerable<TelegramInboxItem> fresh)
    {
        var counts = fresh.GroupBy(MobileInbox.SourceOf).ToDictionary(g => g.Key, g => g.Count());
        var customerOrders = counts.GetValueOrDefault("corder");
        var poReplies = counts.GetValueOrDefault("po");
        if (customerOrders + poReplies == 0) return;
        // The tray icon is created once and shared with delivery fix alerts. Its Disposed handler
        // disposes it with the form.
        if (_orderTray == null)
        {
            _orderTray = new NotifyIcon { Icon = Icon ?? SystemIcons.Information, Text = "바로장부 주문 알림" };
            _orderTray.BalloonTipClicked += (_, _) => BringOrdersToFront();
            _orderTray.Click += (_, _) => BringOrdersToFront();
            Disposed += (_, _) => _orderTray?.Dispose();
        }
        _orderTray.Visible = true;
        var title = customerOrders > 0
            ? $"📝 매출처 주문 {customerOrders}건이 들어왔습니다"
            : $"📦 발주 회신 {poReplies}건이 들어왔습니다";
        var body = customerOrders > 0
            ? (poReplies > 0 ? $"발주 회신도 {poReplies}건 · " : "") + "눌러서 매출 수신함에서 확인하세요."
            : "눌러서 매입입력(자동)에서 확인하세요.";
        _orderTrayPage = customerOrders > 0 ? "order_inbox" : "auto_purchase";
        _orderTray.ShowBalloonTip(15000, title, body, ToolTipIcon.Info);
    }

    /// <summary>
    /// Marshals to the UI thread, plays a sound and shows a warning balloon with the count and
    /// details of the first fix. It sets DeliveryPage.OpenFixesOnShow and points tray clicks at
    /// delivery_staff.
    /// </summary>
    private void OnDeliveryFixes(IReadOnlyList<DeliveryFix> fresh)
    {
        if (IsDisposed || !IsHandleCreated) return;
        BeginInvoke(new Action(() =>
        {
            if (IsDisposed) return;
            System.Media.SystemSounds.Asterisk.Play();
            if (_orderTray == null)
            {
                _orderTray = new NotifyIcon { Icon = Icon ?? SystemIcons.Information, Text = "바로장부 주문 알림" };
                _orderTray.BalloonTipClicked += (_, _) => BringOrdersToFront();
                _orderTray.Click += (_, _) => BringOrdersToFront();
                Disposed += (_, _) => _orderTray?.Dispose();
            }
            _orderTray.Visible = true;
            var first = fresh[0];
            _orderTrayPage = "delivery_staff";
            DeliveryPage.OpenFixesOnShow = true;
            _orderTray.ShowBalloonTip(20000,
                $"✏ 배송 수정 요청 {fresh.Count}건 — 승인이 필요합니다",
                $"{first.Staff} · {first.Store} {first.Day} 배송: {DeliveryFix.Text(first.Old)} → {DeliveryFix.Text(first.New)}\n눌러서 승인·거절하세요.",
                ToolTipIcon.Warning);
        }));
    }

    /// <summary>
    /// Restores a minimised window before activating it, then opens whichever page the last balloon
    /// recorded.
    /// </summary>
    private void BringOrdersToFront()
    {
        if (IsDisposed) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        ShowPage(_orderTrayPage);
    }

    /// <summary>
    /// The purchase badge counts today's pending items, and the pass badge is zero while the pass
    /// service is off. Only ObjectDisposedException is caught here.
    /// </summary>
    private void RefreshTelegramBadge()
    {
        if (IsDisposed || Disposing) return;
        try
        {
            var pending = _db.GetTelegramInboxPendingPurchase(DateTime.Today).Count;
            _toolbar.SetTelegramCount(pending);
            _toolbar.SetPassCount(PassService.IsEnabled(_db) ? _db.CountPassAttention() : 0);
        }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Works because KeyPreview is on. F12 closes the current tab but never the dashboard.
    /// </summary>
    private void OnFormKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.F1:
                ShowPage("help");
                e.Handled = true;
                break;
            case Keys.F9:
                PrintCurrentPage();
                e.Handled = true;
                break;
            case Keys.F12:
                if (_currentKey != "dashboard") CloseTab(_currentKey);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Builds one top item per catalog section. Each page item captures its own key local and
    /// starts with the catalog's visibility, which RefreshTopMenuVisibility re-applies on every
    /// navigation.
    /// </summary>
    private MenuStrip BuildTopMenu()
    {
        var menu = new MenuStrip
        {
            Dock = DockStyle.Top,
            Font = new Font("맑은 고딕", 9f),
            BackColor = Color.FromArgb(241, 245, 249),
            Renderer = new StandardIconMenuRenderer(new MenuColorTable()),
            Padding = new Padding(8, 4, 0, 4)
        };

        foreach (var section in PageCatalog.TreePages)
        {
            var sectionItem = new ToolStripMenuItem(section.Title);
            foreach (var entry in section.Items)
            {
                var item = new ToolStripMenuItem("  " + PageCatalog.MenuLabel(_db, entry));
                var key = entry.Key;
                item.Click += (_, _) => ShowPage(key);
                item.Visible = PageCatalog.IsVisible(_db, key);
                _topMenuPages.Add((key, item));
                sectionItem.DropDownItems.Add(item);
            }
            menu.Items.Add(sectionItem);
        }

        var print = new ToolStripMenuItem("인쇄");
        var printPage = new ToolStripMenuItem("현재 페이지 인쇄") { ShortcutKeys = Keys.F9 };
        printPage.Click += (_, _) => PrintCurrentPage();
        print.DropDownItems.Add(printPage);
        if (!Unfinished.IsHidden(_db, "menu.save_pdf"))
        {
            // Shown but disabled while its Unfinished flag is not hidden.
            var savePdf = new ToolStripMenuItem(Unfinished.Label(_db, "menu.save_pdf", "PDF로 저장")) { ShortcutKeys = Keys.F10, Enabled = false };
            print.DropDownItems.Add(savePdf);
        }
        menu.Items.Add(print);

        var ledger = new ToolStripMenuItem("장부");
        var ledgerClose = new ToolStripMenuItem("장부 마감·연도 요약");
        ledgerClose.Click += (_, _) => ShowPage("ledger");
        ledger.DropDownItems.Add(ledgerClose);
        if (!Unfinished.IsHidden(_db, "menu.new_ledger"))
        {
            var newLedger = new ToolStripMenuItem(Unfinished.Label(_db, "menu.new_ledger", "새 장부 만들기")) { Enabled = false };
            ledger.DropDownItems.Add(newLedger);
            ledger.DropDownItems.Add(new ToolStripSeparator());
            ledger.DropDownItems.Add(new ToolStripMenuItem("현재 장부: 기본 장부") { Enabled = false });
        }
        menu.Items.Add(ledger);

        var network = new ToolStripMenuItem("거래 연결");
        var sent = new ToolStripMenuItem("보낸 명세서 · 검수 승인 · 거래처 공지");
        sent.Click += (_, _) =>
        {
            using var dialog = new ReceiptNetworkForm(_db, true, 0L);
            dialog.ShowDialog(this);
        };
        var received = new ToolStripMenuItem("무료 매입 수신함 · 거래처 연결");
        received.Click += (_, _) =>
        {
            using var dialog = new ReceiptNetworkForm(_db, false, 0L);
            dialog.ShowDialog(this);
        };
        network.DropDownItems.AddRange(new ToolStripItem[] { sent, received });
        // The network items are always built, but they are attached to the menu only when
        // ReceiptNetwork.Released is true.
        if (ReceiptNetwork.Released) menu.Items.Add(network);

        var help = new ToolStripMenuItem("도움말");
        var manual = new ToolStripMenuItem("📖 사용설명서") { ShortcutKeyDisplayString = "F1" };
        manual.Click += (_, _) => ShowPage("help");
        help.DropDownItems.Add(manual);
        help.DropDownItems.Add("동영상 사용설명서", null, (_, _) => HelpPage.OpenVideoManual(this));
        var remote = new ToolStripMenuItem(OperatorRemoteForm.IsOperator(_db) ? "원격지원 요청 보기" : "원격지원 받기");
        remote.Click += (_, _) => OperatorRemoteForm.OpenFor(this, _db);
        help.DropDownItems.Add(remote);
        var license = new ToolStripMenuItem("🔑 라이선스 등록·확인");
        license.Click += (_, _) => OpenLicenseDialog();
        help.DropDownItems.Add(license);
        help.DropDownItems.Add(new ToolStripSeparator());
        var update = new ToolStripMenuItem("업데이트 확인");
        update.Click += async (_, _) => await UpdateService.CheckAsync(this, _db, false);
        help.DropDownItems.Add(update);
        var changeLog = new ToolStripMenuItem("버전별 업데이트 내역");
        changeLog.Click += (_, _) => ChangeLog.ShowDialog(this);
        help.DropDownItems.Add(changeLog);
        var isOperator = FeatureAccess.IsOperator(_db);
        TutorialGuide.SetOperatorMode(isOperator);
        // Only operators get the bulb toggle. The store's Changed event keeps the check mark in
        // step when ShowBulb is changed elsewhere.
        if (isOperator)
        {
            var tutorialButtons = new ToolStripMenuItem("💡 화면 도움말 버튼 표시") { CheckOnClick = true, Checked = TutorialStore.ShowBulb };
            tutorialButtons.CheckedChanged += (_, _) => TutorialStore.ShowBulb = tutorialButtons.Checked;
            TutorialStore.Changed += () => tutorialButtons.Checked = TutorialStore.ShowBulb;
            help.DropDownItems.Add(tutorialButtons);
        }
        help.DropDownItems.Add(new ToolStripSeparator());
        var terms = new ToolStripMenuItem("📜 이용약관") { Name = LegalTermsMenuName };
        terms.Click += (_, _) => LegalDocForm.Open(this, LegalDoc.Terms, null);
        help.DropDownItems.Add(terms);
        var privacy = new ToolStripMenuItem("🔒 개인정보 처리방침") { Name = LegalPrivacyMenuName };
        privacy.Click += (_, _) => LegalDocForm.Open(this, LegalDoc.Privacy, null);
        help.DropDownItems.Add(privacy);
        help.DropDownItems.Add(new ToolStripSeparator());
        var about = new ToolStripMenuItem("프로그램 정보");
        about.Click += (_, _) => ShowPage("about");
        help.DropDownItems.Add(about);
        menu.Items.Add(help);

        return menu;
    }

    /// <summary>
    /// Logs an activity entry only when the dialog returns OK, and then offers a restart so every
    /// screen picks up the license.
    /// </summary>
    internal void OpenLicenseDialog()
    {
        using var dialog = new LicenseDialog(_db, LicenseService.Load(_db), true);
        var confirmed = dialog.ShowDialog(this) == DialogResult.OK;
        if (confirmed)
            _db.LogActivity("시스템", "라이선스", "라이선스 확인·등록(메뉴에서)", "", 0L, null, "");
        if (confirmed && MessageBox.Show(this,
                "라이선스를 확인했습니다.\n모든 화면에 적용하려면 프로그램을 다시 켭니다. 지금 다시 켤까요?",
                "라이선스", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            Application.Restart();
    }

    private void PrintCurrentPage()
    {
        if (_currentKey != "partner_transaction_store") ShowPage("partner_transaction_store");
    }

    /// <summary>
    /// Does nothing when the current key has no open page. The export name is a fixed prefix plus
    /// the cleaned page title.
    /// </summary>
    private void ExportCurrentGrid()
    {
        var page = _openPages.GetValueOrDefault(_currentKey);
        if (page != null)
            GridExport.ExportPage(this, page, "바로장부_" + StandardUiIcons.CleanCaption(PageCatalog.TitleFor(_currentKey)));
    }

    internal int PagesCreatedForTest { get; private set; }

    internal bool OpeningCoverVisibleForTest => _openingCover?.Visible == true;

    internal Control? VisiblePageForTest => _pageHost.Controls.Cast<Control>().FirstOrDefault(c => c.Visible);

    /// <summary>
    /// Counts every cache miss in ShowPage and reports the key through the optional hook before the
    /// page is built.
    /// </summary>
    private Control CreatePage(string key)
    {
        PagesCreatedForTest++;
        CreatingPageForTest?.Invoke(key);
        return CreatePageCore(key);
    }

    /// <summary>
    /// One class can serve several keys with different arguments, such as sale or purchase ledgers,
    /// or price_center with 0/false and price_discount with 2/true. Any key with no match gets a
    /// FeaturePlaceholderPage, so building a page never fails just because a key has no case.
    /// </summary>
    private Control CreatePageCore(string key) => key switch
    {
        "dashboard" => new DashboardPage(_db, ShowPage),
        "ai_chat" => new AiInboxPage(_db, ShowPage),
        "order_input" => new OrderInputPage(_db, ShowPage),
        "auto_purchase" => new AutoPurchasePage(_db),
        "partner_transaction_store" => new LedgerPage(_db, TransactionKind.Sale, false, ShowPage),
        "partner_transaction_supplier" => new LedgerPage(_db, TransactionKind.Purchase, false, ShowPage),
        "store_mgmt" => new PartnerPage(_db, PartnerKind.Store),
        "supplier_mgmt" => new PartnerPage(_db, PartnerKind.Supplier),
        "product_mgmt" => new ProductPage(_db),
        "transaction_statement" => new LedgerPage(_db, TransactionKind.Sale, true, ShowPage),
        "receivable_payable" => new ReceivablePayablePage(_db, ShowPage),
        "expense" => new MoneyRecordPage(_db, "비용", "비용 관리"),
        "card_expense" => new MoneyRecordPage(_db, "카드지출", "카드지출 관리"),
        "cash_flow" => new CashFlowPage(_db),
        "money_helper" => new MoneyHelperPage(_db),
        "bank_transaction" => new BankLedgerPage(_db),
        "commission" => new CommissionManagementPage(_db),
        "tax_invoice" => new TaxInvoicePage(_db, ShowPage),
        "hometax_import" => new HometaxImportPage(_db),
        "legacy_import" => new LegacyImportPage(_db),
        "vat_summary" => new VatSummaryPage(_db),
        "vat_agg" => new VatAggregatePage(_db),
        "tax_prep" => new TaxPrepPage(_db, ShowPage),
        "purchase_sales_summary" => new PurchaseSalesSummaryPage(_db),
        "partner_ranking" => new PartnerRankingPage(_db),
        "product_transaction" => new ProductSummaryPage(_db),
        "margin_analysis" => new MarginAnalysisPage(_db),
        "sale_profit" => new SaleProfitPage(_db),
        "price_trend" => new PriceTrendPage(_db),
        "statistics" => new StatisticsPage(_db),
        "ledger" => new LedgerManagementPage(_db),
        "data_management" => new DataManagementPage(_db),
        "standard_item" => new StandardItemPage(_db),
        "pos_link" => new PosLinkPage(_db, ShowPage),
        "stock" => new StockPage(_db, ShowPage),
        "stock_areas" => new StockAreasPage(_db, ShowPage),
        "workshop_stock" => new LabelBoardPage(_db),
        "label_setup" => new LabelSetupLauncherPage(_db),
        "employee_manage" => new EmployeePage(_db),
        "payroll" => new PayrollPage(_db),
        "payroll_annual" => new PayrollAnnualPage(_db),
        "payroll_yearend" => new YearEndSummaryPage(_db),
        "attendance" => new AttendancePage(_db),
        "leave_manage" => new LeaveManagePage(_db),
        "contract_archive" => new ContractArchivePage(_db),
        "pay_tax_docs" => new PayTaxDocsPage(_db),
        "severance" => new SeverancePage(_db),
        "withholding" => new WithholdingPage(_db),
        "pay_statement" => new PayStatementPage(_db),
        "yearend_tax" => new YearEndTaxPage(_db),
        "insurance_report" => new InsuranceReportPage(_db),
        "lease_archive" => new LeaseArchivePage(_db),
        "hygiene_log" => new HygieneLogPage(_db),
        "meat_management" => new MeatManagementPage(_db, ShowPage),
        "meat_trade_ledger" => new MeatTradeLedgerPage(_db),
        "hygiene_edu" => new HygieneEduBinderPage(_db),
        "doc_cabinet" => new DocCabinetPage(_db),
        "official_letters" => new OfficialLetterPage(_db),
        "scale_catalog" => new ScaleCatalogPage(_db),
        "label_quick" => new LabelQuickPrintPanel(_db, null, null),
        "price_center" => new PriceCenterPage(_db, 0, false),
        "price_discount" => new PriceCenterPage(_db, 2, true),
        "meat_trace_scan" => new MeatTraceScanPage(_db),
        "business_card" => new BusinessCardPage(_db),
        "customer_mgmt" => new CustomerCarePage(_db),
        "extensions" => new ExtensionsPage(_db, ShowPage),
        "help" => new HelpPage(ShowPage, _db),
        "trash" => new TrashPage(_db, ShowPage),
        "activity_log" => new ActivityLogPage(_db, ShowPage),
        "delivery_order" => new DeliveryOrderPage(_db),
        "purchase_order" => new BusinessDocumentPage(_db, "발주장"),
        "po_board" => new PoBoardPage(_db, ShowPage),
        "po_vendors" => new PoVendorsPage(_db, ShowPage),
        "co_links" => new CoLinksPage(_db, ShowPage),
        "delivery_staff" => new DeliveryPage(_db, ShowPage),
        "fresh_board" => new FreshBoardPage(_db),
        "co_hot" => new HotDealsPage(_db),
        "door_qr" => new DoorQrPage(_db),
        "quotation" => new QuotationPage(_db),
        "receipt_issue" => new BusinessDocumentPage(_db, "영수증"),
        "customer_order_inbox" => new CustomerOrderInboxPage(_db, ShowPage),
        "order_inbox" => new OrderInboxPage(_db, ShowPage),
        "telegram_inbox" => new TelegramInboxPage(_db, ShowPage, RefreshTelegramBadge),
        "pass_report" => new PassReportPage(_db, ShowPage, RefreshTelegramBadge),
        "meat_report" => new MeatReportPage(_db),
        "fish_report" => new FishTracePage(_db),
        "legal_forms" => new LegalFormsPage(_db),
        "food_trace" => new FoodTracePage(_db),
        "group_buy" => new GroupBuyPage(_db),
        "pallet_ledger" => new PalletPage(_db),
        "receipt_archive" => new ReceiptArchivePage(_db),
        "daily_closing" => new DailyClosingPage(_db),
        "env_settings" => new IntegrationSettingsPage(_db),
        "remote_support_lounge" or "remote_support" => new RemoteSupportLauncherPage(_db),
        "about" => new AboutPage(_db, OpenLicenseDialog),
        "operator" => new OperatorPage(_db, ShowPage, null),
        _ => new FeaturePlaceholderPage(key),
    };

    internal void OpenPage(string key) => ShowPage(key);

    /// <summary>
    /// Resolves pseudo-keys and aliases, refuses hidden keys, and sends launcher keys to their
    /// dialogs. It then creates or reuses the page, shows it alone, runs follow-up actions, updates
    /// tabs, sidebar and menu, and finally replays any page requested during the call.
    /// </summary>
    private void ShowPage(string key)
    {
        // The raw key is kept so a queued replay repeats the same pseudo-key and alias handling.
        var requested = key;
        // Pseudo-keys open a real page plus a follow-up action. For example, margin_settings opens
        // env_settings and then selects its margin tab.
        var marginSettings = key == "margin_settings";
        if (marginSettings) key = "env_settings";
        var backupSettings = key == "backup_settings";
        if (backupSettings) key = "env_settings";
        var pasteClipboard = key == "auto_purchase_paste";
        if (pasteClipboard) key = "auto_purchase";
        // Only one alias lookup is made, so an alias target is used as it is and never looked up
        // again.
        if (LegacyAliases.TryGetValue(key, out var alias)) key = alias;
        // Hidden keys are ignored without a message, and _currentKey stays unchanged.
        if (HiddenFromUser(key)) return;
        if (key == "nonghal")
        {
            NonghalLauncher.Open(this, _db);
            return;
        }
        // Remote support normally opens a dialog instead of a tab. When _skipCloseConfirmForTest
        // is set, it falls through and builds the launcher page.
        if ((key == "remote_support" || key == "remote_support_lounge") && !_skipCloseConfirmForTest)
        {
            RemoteSupportDialog.Open(this, _db);
            return;
        }
        // A request made while a page is being built or activated is deferred, and a later one
        // overwrites an earlier one.
        if (_inShowPage)
        {
            _queuedPage = requested;
            return;
        }

        _inShowPage = true;
        try
        {
            // The cover is shown only when the page has to be built, because reusing a cached page
            // is immediate.
            if (!_openPages.ContainsKey(key)) ShowOpeningCover(key);
            // Redraw is suspended and composited painting turned on while pages swap, so the
            // half-built layout is not painted.
            UiHelpers.SetRedraw(_content, false);
            UiHelpers.SetComposited(_content, true);
            // A new page is registered for grid export, cached and given a tab chip before it
            // becomes visible.
            if (!_openPages.TryGetValue(key, out var page))
            {
                page = CreatePage(key);
                GridExport.AttachPage(page, StandardUiIcons.CleanCaption(PageCatalog.TitleFor(key)));
                page.Dock = DockStyle.Fill;
                _openPages[key] = page;
                _pageHost.Controls.Add(page);
                AddTab(key);
            }
            _currentKey = key;
            // Moves the key to the end of the recent list, so TrimTabs treats it as the most
            // recent.
            _recentTabs.Remove(key);
            _recentTabs.Add(key);
            // Hides every other child, including the opening cover. The cover branch in finally
            // therefore acts only when creation threw before this point.
            foreach (Control control in _pageHost.Controls)
                control.Visible = control == page;
            page.BringToFront();
            if (marginSettings && page is IntegrationSettingsPage marginPage) marginPage.SelectTab("추천 매출단가");
            if (backupSettings && page is IntegrationSettingsPage backupPage) backupPage.SelectTab("백업/복구");
            // The paste runs through BeginInvoke, so it happens after the page has been shown and
            // laid out.
            if (pasteClipboard && page is AutoPurchasePage autoPage) BeginInvoke(new Action(autoPage.PasteClipboardNow));
            (page as IPageActivated)?.OnActivated();
            ActivatedPageForTest?.Invoke(key);
            RefreshTelegramBadge();
            // Trimming comes after _currentKey is set, so the page being shown is never closed by
            // it.
            TrimTabs();
            UpdateTabHighlight();
            // Sidebar and top menu visibility are recomputed on every navigation, since catalog
            // visibility can change while the program runs.
            _sidebar.ApplyVisibility(_db);
            RefreshTopMenuVisibility();
            _sidebar.SetActivePage(key);
        }
        finally
        {
            var cover = _openingCover;
            if (cover != null)
            {
                // When creation failed before the page swap, the cover is hidden again and the
                // previous current page is shown.
                if (cover.Visible)
                {
                    cover.Visible = false;
                    if (_openPages.TryGetValue(_currentKey, out var current)) current.Visible = true;
                    _sidebar.SetActivePage(_currentKey);
                }
                cover.Text = "";
            }
            UiHelpers.ResumeRedrawNow(_content);
            Cursor.Current = Cursors.Default;
            // Composited painting is turned off only after queued messages run, so the first paint
            // of the new page still uses it.
            if (IsHandleCreated)
                BeginInvoke(new Action(() => { if (!IsDisposed) UiHelpers.SetComposited(_content, false); }));
            _inShowPage = false;
        }

        // Telemetry and the queued replay are reached only when the body did not throw.
        Telemetry.TrackPage(key);
        ImproveProgram.Hit("page." + key);
        var next = _queuedPage;
        if (next == null) return;
        _queuedPage = null;
        // With a handle, the queued page is opened on a later message. During construction there
        // is no handle yet, so it is opened directly.
        if (IsHandleCreated)
        {
            BeginInvoke(new Action(() => { if (!IsDisposed) ShowPage(next); }));
            return;
        }
        ShowPage(next);
    }

    private void RefreshTopMenuVisibility()
    {
        foreach (var (key, item) in _topMenuPages)
            item.Visible = PageCatalog.IsVisible(_db, key);
    }

    internal TreeSidebar SidebarForTest => _sidebar;

    internal IconToolbar ToolbarForTest => _toolbar;

    /// <summary>
    /// A saved "1" collapses the sidebar and any other non-empty value expands it. An empty setting
    /// follows the compact screen mode.
    /// </summary>
    private void ApplySidebarDefault()
    {
        var saved = _db.GetSetting("ui.sidebar_collapsed", "");
        var collapsed = saved.Length > 0 ? saved == "1" : ScreenMode.IsCompact;
        if (collapsed != _sidebar.IsCollapsed) _sidebar.SetCollapsed(collapsed);
    }

    /// <summary>
    /// The sidebar follows the screen mode only while the user has never toggled it. The toolbar
    /// always follows.
    /// </summary>
    private void OnScreenModeChanged()
    {
        if (IsDisposed) return;
        _toolbar.SetCompact(ScreenMode.IsCompact);
        if (_db.GetSetting("ui.sidebar_collapsed", "").Length == 0 && _sidebar.IsCollapsed != ScreenMode.IsCompact)
            _sidebar.SetCollapsed(ScreenMode.IsCompact);
    }

    /// <summary>
    /// Available reflects each item's own visibility setting even while its parent drop-down is
    /// closed, unlike Visible.
    /// </summary>
    internal IReadOnlyList<string> TopMenuVisibleKeysForTest =>
        _topMenuPages.Where(x => x.Item.Available).Select(x => x.Key).ToList();

    internal PetStage? PetForTest => _pet;

    internal void NavigateForTest(string key) => ShowPage(key);

    internal AppDb DbForTest => _db;

    internal Control? PageInstanceForTest(string key) => _openPages.GetValueOrDefault(key);

    internal int OpenTabCountForTest => _openPages.Count;

    /// <summary>
    /// Sets the skip flag, so Close skips the prompt, the unsaved-page checks, the pet departure
    /// and the sibling flush.
    /// </summary>
    internal void CloseForTest()
    {
        _skipCloseConfirmForTest = true;
        Close();
    }

    /// <summary>
    /// Each chip activates, closes or bulk-closes its own captured key. The chip is stored in
    /// _tabButtons so tab trimming and highlighting can find it.
    /// </summary>
    private void AddTab(string key)
    {
        var chip = new TabChip(PageCatalog.TitleFor(key));
        chip.Activated += (_, _) => ShowPage(key);
        chip.CloseRequested += (_, _) => CloseTab(key);
        var context = new ContextMenuStrip();
        context.Items.Add("✕ 이 탭 닫기", null, (_, _) => CloseTab(key));
        context.Items.Add("다른 탭 모두 닫기", null, (_, _) => CloseOtherTabs(key));
        // Passing null closes every tab, the dashboard included. CloseTab then reopens the last
        // remaining page, or the dashboard when none remains.
        context.Items.Add("모든 탭 닫기", null, (_, _) => CloseOtherTabs(null));
        chip.ContextMenuStrip = context;
        _tabButtons[key] = chip;
        _tabBar.Controls.Add(chip);
    }

    /// <summary>
    /// Closes the least recently used tabs while there are more than 12 chips or their total width
    /// is wider than the bar. The width test is skipped when 200 pixels or less are available, as
    /// before layout.
    /// </summary>
    private void TrimTabs()
    {
        bool TooMany()
        {
            if (_tabButtons.Count > MaxTabs) return true;
            var available = _tabBar.ClientSize.Width - _tabBar.Padding.Horizontal;
            if (available <= 200) return false;
            return _tabButtons.Values.Sum(b => b.Width + b.Margin.Horizontal) > available;
        }

        while (TooMany())
        {
            // Skips the current page, the dashboard, keys without a chip and pages with unsaved
            // changes. When nothing qualifies, the loop stops even if the bar is still too full.
            var oldest = _recentTabs.FirstOrDefault(k =>
                k != _currentKey && k != "dashboard" && _tabButtons.ContainsKey(k)
                && (!_openPages.TryGetValue(k, out var page) || !UnsavedEntry.HasChanges(page)));
            if (oldest == null) break;
            // The key is removed from the recent list before closing, so the loop always moves on
            // even if CloseTab leaves the chip in place.
            _recentTabs.Remove(oldest);
            CloseTab(oldest);
        }
    }

    internal IReadOnlyList<string> OpenTabKeysForTest => _tabButtons.Keys.ToList();

    internal TabChip? TabForTest(string key) => _tabButtons.TryGetValue(key, out var chip) ? chip : null;

    /// <summary>
    /// Takes a snapshot of the keys, because CloseTab changes _tabButtons while the loop runs.
    /// </summary>
    private void CloseOtherTabs(string? keep)
    {
        foreach (var key in _tabButtons.Keys.Where(k => k != keep).ToList())
            CloseTab(key);
    }

    /// <summary>
    /// If the page refuses to close, the whole close is abandoned and the chip stays. Otherwise the
    /// page is detached and disposed later, the chip removed, and focus moves to whichever open key
    /// is enumerated last, or to the dashboard.
    /// </summary>
    private void CloseTab(string key)
    {
        if (_openPages.TryGetValue(key, out var page))
        {
            if (!UnsavedEntry.ConfirmClose(page)) return;
            _openPages.Remove(key);
            _pageHost.Controls.Remove(page);
            DisposeWhenIdle(page);
        }
        _recentTabs.Remove(key);
        if (_tabButtons.Remove(key, out var chip))
        {
            _tabBar.Controls.Remove(chip);
            chip.Dispose();
        }
        if (_currentKey == key)
            ShowPage(_openPages.Keys.LastOrDefault() ?? "dashboard");
    }

    /// <summary>
    /// Does nothing before the window has a handle and is visible. Update forces an immediate
    /// paint, so the message appears before page construction blocks the UI thread. The 120-pixel
    /// bottom padding raises the text above centre.
    /// </summary>
    private void ShowOpeningCover(string key)
    {
        if (!IsHandleCreated || !Visible) return;
        _openingCover ??= new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 13f),
            ForeColor = UiTheme.TextSecondary,
            BackColor = UiTheme.PageBg,
            Padding = new Padding(0, 0, 0, 120)
        };
        _openingCover.Text = StandardUiIcons.CleanCaption(PageCatalog.TitleFor(key)) + " 화면을 여는 중입니다…";
        if (_openingCover.Parent != _pageHost) _pageHost.Controls.Add(_openingCover);
        _openingCover.Visible = true;
        _openingCover.BringToFront();
        _sidebar.SetActivePage(key);
        Cursor.Current = Cursors.WaitCursor;
        _sidebar.Update();
        _pageHost.Update();
    }

    /// <summary>
    /// Once the form is closing or has no handle, the page is disposed at once. Otherwise disposal
    /// is left to UiHelpers.DisposeWhenIdle.
    /// </summary>
    private void DisposeWhenIdle(Control page)
    {
        if (!IsHandleCreated || IsDisposed || Disposing)
        {
            page.Dispose();
            return;
        }
        UiHelpers.DisposeWhenIdle(page);
    }

    /// <summary>
    /// Only the chip whose key matches _currentKey gets the accent colour and the Active flag.
    /// </summary>
    private void UpdateTabHighlight()
    {
        foreach (var (key, chip) in _tabButtons)
        {
            var active = key == _currentKey;
            chip.BackColor = active ? UiTheme.AccentDark : Color.FromArgb(221, 228, 236);
            chip.Active = active;
        }
    }

    /// <summary>
    /// On Enter, text collected by the scan buffer is checked for a command. When it is one, the
    /// scanned characters are removed from the focused control, the command runs (with a beep on
    /// failure) and Enter is swallowed. Anything else goes through normal key processing.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        if (keyData == Keys.Enter)
        {
            var typed = _scanKeys.TakeOnEnter();
            if (typed != null)
            {
                var command = ScanCommands.Of(typed);
                if (command != default)
                {
                    ScanKeyBuffer.RemoveTyped(ActiveControl, typed);
                    if (!ScanCommands.Run(command)) System.Media.SystemSounds.Hand.Play();
                    return true;
                }
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Refuses the default command, Save, a disabled form, a visible modal owned form and any other
    /// active form. Otherwise the action is queued through BeginInvoke, and true is returned before
    /// it runs.
    /// </summary>
    private bool RunScanCommand(ScanCommands.Command cmd)
    {
        if (IsDisposed || cmd == default || cmd == ScanCommands.Command.Save) return false;
        if (!Enabled || OwnedForms.Any(f => f.Visible && f.Modal)) return false;
        var active = ActiveForm;
        if (active != null && active != this) return false;
        BeginInvoke(new Action(() =>
        {
            switch (cmd)
            {
                case ScanCommands.Command.Sale:
                    OpenTransaction(TransactionKind.Sale, true);
                    break;
                case ScanCommands.Command.Purchase:
                    OpenTransaction(TransactionKind.Purchase, true);
                    break;
                case ScanCommands.Command.OrderInput:
                    ShowPage("order_input");
                    break;
                case ScanCommands.Command.AutoPurchase:
                    ShowPage("auto_purchase");
                    break;
                case ScanCommands.Command.Stock:
                    ShowPage("stock");
                    break;
                case ScanCommands.Command.Quote:
                    ShowPage("quotation");
                    break;
            }
        }));
        return true;
    }

    /// <summary>
    /// A set hook replaces the dialog completely. A scan start opens the dialog at the item entry,
    /// and OK shows the matching sale or purchase ledger page.
    /// </summary>
    private void OpenTransaction(TransactionKind kind, bool fromScan = false)
    {
        var testHook = OpenTransactionForTest;
        if (testHook != null)
        {
            testHook(kind, fromScan);
            return;
        }
        using var form = new TransactionEditForm(_db, kind, null, null) { StartAtItems = fromScan };
        if (form.ShowDialog(this) == DialogResult.OK)
            ShowPage(kind == TransactionKind.Sale ? "partner_transaction_store" : "partner_transaction_supplier");
    }

    /// <summary>
    /// Maps alternate names to current page keys in one step. For example, remote becomes
    /// remote_support_lounge, which ShowPage then turns into the remote support dialog.
    /// </summary>
    internal static readonly Dictionary<string, string> LegacyAliases = new()
    {
        ["sales"] = "partner_transaction_store",
        ["purchases"] = "partner_transaction_supplier",
        ["purchase"] = "partner_transaction_supplier",
        ["partners"] = "store_mgmt",
        ["partner_store"] = "store_mgmt",
        ["partner_supplier"] = "supplier_mgmt",
        ["products"] = "product_mgmt",
        ["sale_ledger"] = "partner_transaction_store",
        ["purchase_ledger"] = "partner_transaction_supplier",
        ["statements"] = "partner_transaction_store",
        ["transaction_statement"] = "partner_transaction_store",
        ["orders"] = "delivery_order",
        ["remote"] = "remote_support_lounge",
        ["integration_settings"] = "env_settings",
        ["settings"] = "env_settings",
    };

    /// <summary>
    /// ToString returns the label, so the CheckedListBox shows the page location while the key
    /// travels with the item.
    /// </summary>
    private sealed record ToolbarChoice(string Key, string Label)
    {
        public override string ToString() => Label;
    }
}
