/*
 * Builds and runs the integration and backup settings page. Its fields hold the input controls for
 * every settings tab, and this section loads the backup and company settings from AppDb into them.
 * The backup tab connects its buttons to BackupService and BackupUi. The external folder is saved
 * as soon as it changes, while the retention and receipt options wait for the page's save. Status
 * text is redrawn whenever BackupService raises StatusChanged, with the redraw sent back to the UI
 * thread. Company inputs are wrapped with validation lines that never block saving and are
 * recorded in _companyContactChecks. Loading the company fields ends with a snapshot of the loaded
 * values in _companySnapshot.
 */
namespace JalvaTec;

// 연동·백업 설정 페이지 (연결 설정 · 백업/복구 · PDA(핸디단말기) 연결).

internal sealed partial class IntegrationSettingsPage : UserControl, IPageActivated
{
    // 백업 탭
    private const string BackupAutoCaption = "자동 백업 (하루 1회 · 켜 둔 동안 1시간마다 확인)";
    /// <summary>
    /// Checked state comes from BackupService.AutoEnabled when LoadBackupSettings runs.
    /// </summary>
    private readonly CheckBox _backupAuto = new() { AutoSize = true, Text = BackupAutoCaption };
    /// <summary>
    /// The stored retention must fall within 1..365, because assigning a NumericUpDown Value
    /// outside Minimum..Maximum throws ArgumentOutOfRangeException. The default of 30 only shows
    /// until LoadBackupSettings overwrites it.
    /// </summary>
    private readonly NumericUpDown _backupRetention = new() { Minimum = 1, Maximum = 365, Value = 30, Width = 70 };
    /// <summary>
    /// IntegralHeight is false so the list fills the fixed 250px row exactly instead of shrinking
    /// to a whole number of items.
    /// </summary>
    private readonly ListBox _backupList = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    /// <summary>
    /// Kept index-aligned with _backupList items. RefreshBackupList replaces both together, so
    /// DoRestore can use the list's SelectedIndex directly as an index into this list.
    /// </summary>
    private List<BackupEntry> _backups = new();
    // 외부 백업 — USB·NAS·클라우드 동기화 폴더
    private readonly TextBox _backupExternalDir = new() { Width = 320, ReadOnly = true };
    /// <summary>
    /// Allows 1..3650 days, a much wider range than the local retention. The stored value must fit
    /// it for the same reason as _backupRetention.
    /// </summary>
    private readonly NumericUpDown _backupExternalRetention = new() { Minimum = 1, Maximum = 3650, Value = 90, Width = 70 };
    private readonly CheckBox _backupExternalReceipts = new() { AutoSize = true, Text = "영수증 사진·세금계산서 사유서도 외부 위치에 복사" };
    /// <summary>
    /// Text and colour are set in RefreshBackupStatus from BackupService.DescribeLocation for the
    /// current external folder.
    /// </summary>
    private readonly Label _backupLocationNote = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly Label _backupStatus = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };

    // 회사 정보 탭
    private readonly TextBox _companyZipCode = new() { Width = 120, MaxLength = 5 };
    private readonly TextBox _companyAddressDetail = new() { Width = 320 };
    /// <summary>
    /// One entry per wrapped input: the box, its hidden error label and the validator that produces
    /// the error text. CompanyValidatedInput appends to it.
    /// </summary>
    private readonly List<(TextBox Input, Label Message, Func<string, string> Validate)> _companyContactChecks = [];
    /// <summary>
    /// Replaced by LoadCompanyFields with the trimmed values as they stand right after loading.
    /// </summary>
    private Dictionary<string, string> _companySnapshot = [];

    private readonly AppDb _db;
    private readonly TextBox _geminiKey = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly ComboBox _ocrEngine = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly TextBox _openAiKey = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly ComboBox _aiProvider = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    /// <summary>
    /// A limit of 0 is allowed by Minimum. The defaults of 200 per day and 3000 per month show only
    /// until other values are assigned.
    /// </summary>
    private readonly NumericUpDown _aiDailyLimit = new() { Minimum = 0, Maximum = 100000, Value = 200, Width = 90 };
    private readonly NumericUpDown _aiMonthlyLimit = new() { Minimum = 0, Maximum = 1000000, Value = 3000, Width = 90 };
    private readonly Label _aiUsage = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly TextBox _telegramToken = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly CheckBox _telegramShowToken = new() { AutoSize = true, Text = "보기" };
    private readonly Label _telegramStatus = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly TextBox _telegramChatId = new() { Width = 200 };
    private readonly Label _telegramChatStatus = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly CheckBox _telegramEnabled = new() { AutoSize = true, Text = "텔레그램 봇으로 사진·문서 받기" };
    private readonly Label _telegramRunState = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    /// <summary>
    /// The 1..65535 range matches the valid TCP port numbers, with 8077 as the default.
    /// </summary>
    private readonly NumericUpDown _apiPort = new() { Minimum = 1, Maximum = 65535, Value = 8077, Width = 90 };
    private readonly CheckBox _apiEnabled = new() { AutoSize = true, Text = "폰에서 이 PC 장부 보기(웹 공유) 켜기" };
    private readonly TextBox _ntsKey = new() { Width = 360, UseSystemPasswordChar = true };                    // 국세청 사업자등록 상태조회 키
    private readonly Label _serverState = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly TextBox _updateUrl = new() { Width = 420 };
    private readonly ComboBox _theme = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    private readonly Panel _themePreview = new() { Size = new Size(260, 56) };
    private readonly TextBox _companyName = new(), _companyBizNo = new(), _companyRep = new(), _companyPhone = new(), _companyFax = new(),
        _companyEmail = new(), _companyEmail2 = new(), _companyAddress = new(), _companyBizType = new(), _companyBizCategory = new(),
        _companyBankName = new(), _companyAccountNo = new(), _companyAccountHolder = new(), _companyNotes = new() { Multiline = true, Height = 60 };
    private readonly TextBox _webOwnerPin = new() { Width = 120, UseSystemPasswordChar = true, MaxLength = 8 };
    // 중앙 서버
    private readonly CheckBox _centralEnabled = new() { AutoSize = true, Text = "중앙 서버로 명세서·사진 보내기" };
    private readonly TextBox _centralBase = new() { Width = 360 };
    private readonly TextBox _centralSecret = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly Label _centralKeyState = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    // 사용 분석
    private readonly CheckBox _telemetryEnabled = new() { AutoSize = true, Text = "사용 통계 공유(프로그램 개선 참여)" };
    private readonly TextBox _telemetryWebsiteId = new() { Width = 320 };
    private readonly TextBox _telemetryUrl = new() { Width = 360 };
    private readonly TextBox _publicDataKey = new() { Width = 360, UseSystemPasswordChar = true };
    private readonly CheckBox _publicDataShow = new() { AutoSize = true, Text = "보기" };
    private readonly Label _publicDataStatus = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private readonly TextBox _publicDataTestBizNo = new() { Width = 140 };
    private TabControl _tabs = null!;
    private MarginSettingsControl _marginSettings = null!;
    private readonly Dictionary<string, ComboBox> _printerCombos = new();
    /// <summary>
    /// Both offsets run from -50 to 50 in 0.5 steps with one decimal place. The thermal width is a
    /// percentage from 70 to 100.
    /// </summary>
    private readonly NumericUpDown _marginX = new() { Minimum = -50, Maximum = 50, DecimalPlaces = 1, Increment = 0.5m, Width = 70 },
        _thermalWidthPct = new() { Minimum = 70, Maximum = 100, Value = 100, Width = 70 },
        _marginY = new() { Minimum = -50, Maximum = 50, DecimalPlaces = 1, Increment = 0.5m, Width = 70 };
    private readonly ComboBox _testPrinter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private AiConsentSettingsBox _aiConsentBox = null!;

    internal const string PopbillNotice =
        "· 국세청 사업자 상태조회용 API 키 설정입니다.\n" +
        "· 전자세금계산서·전자계산서 발행은 바로장부 서버를 거쳐 팝빌(㈜링크허브)로 연동됩니다. (세금계산서 화면 [연동 가입·인증서]에서 등록)\n" +
        "· 보안상 이 PC에는 팝빌 ID·비밀키를 저장하지 않습니다.";

    private bool _improveLoaded;
    // 프린터 지정 — (미지정) 콤보 표시값
    private const string PrinterUnsetItem = "(미지정 — 인쇄 시 선택)";

    /// <summary>
    /// Ordinal comparers make key lookups exact and culture-independent.
    /// </summary>
    private readonly Dictionary<string, string> _printerSnapshot = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _secretSnapshot = new(StringComparer.Ordinal);

    // PDA 연결 탭 — 페어링 QR·연결 목록
    internal const string HhtTabTitle = "PDA 연결";

    private Label _hhtState = null!;
    private Label _hhtAddress = null!;
    private Label _hhtCode = null!;
    private PictureBox _hhtPairQr = null!;
    private PictureBox _hhtApkQr = null!;
    private Label _hhtApkNote = null!;
    private ListView _hhtDevices = null!;
    private System.Windows.Forms.Timer _hhtTimer = null!;
    private string _hhtFirewall = "";
    private string _hhtShownCode = "";

    internal const string LanTabTitle = "PC 여러 대";
    private Action _showSettingsSelection = null!;
    private Action _applySectionFilter = null!;
    /// <summary>
    /// Ordinal set of section identifiers, so adding the same identifier twice has no effect.
    /// </summary>
    private readonly HashSet<string> _hiddenSections = new(StringComparer.Ordinal);
    private const string SaveHint = "변경 후 우측 상단 [설정 저장]\n(즉시 적용 항목은 별도 표시)";

    private readonly Label _companyNtsInfo = new StandardIconLabel { AutoSize = true, MaximumSize = new Size(640, 0), ForeColor = UiTheme.TextSecondary };
    private StandardActionButton _companyNtsButton = null!;
    private readonly CheckBox _companyExempt = new() { AutoSize = true, Text = "면세사업자(매출에 부가세 없음)" };
    private bool _syncingExempt;
    internal static Func<string, DialogResult>? ExemptAskForTest;

    private ComboBox _petMode = null!;
    private Label _petSummary = null!;

    internal const string PilotTabTitle = "시범 기능";
    internal static bool SuppressPilotPromptsForTest;

    private readonly StandardIconLabel _pilotXdocState = new() { AutoSize = true, Padding = new Padding(0, 6, 8, 0) };
    private readonly StandardIconLabel _pilotRelayState = new() { AutoSize = true, Padding = new Padding(0, 6, 8, 0) };
    private readonly Button _pilotXdocStop = UiHelpers.SoftButton("사용 중지");
    private readonly Button _pilotRelayStop = UiHelpers.SoftButton("사용 중지");
    private readonly Button _pilotApply = UiHelpers.PrimaryButton("신청하기");
    private readonly StandardIconLabel _pilotNote = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private System.Windows.Forms.Timer _pilotTimer = null!;
    private bool _pilotBuilt;
    private bool _tradeBuilt;
    // 보안 탭 — 로그인(비밀번호) 설정
    internal const string SecurityTabTitle = "보안";
    internal const string LoginRequiredText = "프로그램 시작할 때 로그인(비밀번호) 묻기";
    private CheckBox _loginRequired = null!;
    private Label _adminPasswordState = null!;
    internal const string SiteAccountsTabTitle = "신고 사이트 계정";
    // 소리 — 성공음 켜기 + 선택
    private CheckBox _soundOn = null!;
    private ComboBox _soundPick = null!;
    // 프로그램 시작 — 윈도우 시작 시 숨겨서 실행
    internal const string StartupTabTitle = "프로그램 시작";
    internal const string TrayAutostartText = "윈도우를 켜면 바로장부를 숨겨서 켜 두기 (폰 사진·PDA 계속 받기)";
    private CheckBox _trayAutostart = null!;
    private CheckBox _labelPrinter = null!;
    private readonly CheckBox _statementPrintBalance = new() { AutoSize = true, Text = "거래명세서에 전잔액·잔액 인쇄(거래처마다 따로 정할 수 있음)" };
    private bool? _statementPrintBalanceLoaded;
    private readonly CheckBox _statementPrintShipper = new() { AutoSize = true, Text = "공급업자(출하자) 이름을 상호 옆에 인쇄" };
    private bool? _statementPrintShipperLoaded;
    internal const string TradeLinkTabTitle = "거래처 연결";
    internal const string TradeTurnOnText = "📨 거래처와 명세서 주고받기 사용";
    internal const string TradeShareTitle = "명세서를 주고받는 거래처";
    private readonly StandardIconLabel _tradeStatus = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly Button _tradeTurnOn = UiHelpers.PrimaryButton(TradeTurnOnText);
    private readonly StandardIconLabel _tradeOnLine = new() { AutoSize = true, MaximumSize = new Size(640, 0) };
    private readonly Button _tradeRecvHere = UiHelpers.SoftButton("이 PC에서 받기");
    private readonly Button _tradeOff = UiHelpers.SoftButton("사용 끄기");
    private readonly Button _tradeMore = UiHelpers.SoftButton("더 보기");
    private readonly FlowLayoutPanel _tradeOnBar = new() { AutoSize = true, WrapContents = false };
    private readonly FlowLayoutPanel _tradePending = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly FlowLayoutPanel _tradeMain = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
    private readonly ListView _tradeShare = new() { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Size = new Size(620, 200) };
    private readonly Button _tradeAdd = UiHelpers.SoftButton("거래처 추가"), _tradeBlock = UiHelpers.SoftButton("받지 않기"),
        _tradeRemove = UiHelpers.SoftButton("목록에서 빼기"), _tradeRefresh = UiHelpers.SoftButton("새로 고침");
    private TableLayoutPanel _tradeAdvanced = null!;
    private readonly CheckBox _tradeReceive = new() { AutoSize = true, Text = "받기" }, _tradeSend = new() { AutoSize = true, Text = "보내기" };
    private readonly ComboBox _tradeMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private FlowLayoutPanel _tradeExtraRows = null!;
    private bool _tradeLoading, _tradeShowMore;
    private string _tradeNote = "";
    internal static bool SuppressTradePromptsForTest;

    /// <summary>
    /// Exposes the rendered status and location-note text, so callers can read what
    /// RefreshBackupStatus produced.
    /// </summary>
    internal string BackupStatusTextForTest => _backupStatus.Text;
    internal string BackupLocationNoteForTest => _backupLocationNote.Text;

    // ---- 백업/복구 ----
    private void LoadBackupSettings()
    {
        _backupAuto.Checked = BackupService.AutoEnabled(_db);
        _backupRetention.Value = BackupService.RetentionDays(_db);
        _backupExternalRetention.Value = BackupService.ExternalRetentionDays(_db);
        _backupExternalReceipts.Checked = BackupService.ExternalReceiptsEnabled(_db);
        _backupExternalDir.Text = BackupService.ExternalDir(_db);
    }

    // 백업/복구 탭 — 자동 백업 설정·백업 목록·복원
    private TabPage MakeBackupTab()
    {
        var page = new TabPage("백업/복구");
        var form = FormPanel();
        page.Controls.Add(form);
        // Rows are placed by explicit index 0..11. Row 3 has no caption: only the location note
        // sits in column 1.
        AddRow(form, 0, "자동 백업", _backupAuto);
        var retentionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        retentionRow.Controls.Add(_backupRetention);
        retentionRow.Controls.Add(new StandardIconLabel
        {
            Text = "일 보관 (오래된 자동 백업 자동 정리)", AutoSize = true,
            Padding = new Padding(6, 6, 0, 0),
        });
        AddRow(form, 1, "보관 일수(이 PC)", retentionRow);
        var externalRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var browse = UiHelpers.OutlineButton("📂 폴더 선택");
        browse.Margin = new Padding(6, 0, 0, 0);
        // The dialog opens at the current external folder. Cancelling returns before anything
        // changes, so the saved folder stays as it was.
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "외부 백업을 저장할 폴더 (USB·NAS·클라우드 동기화 폴더)",
                ShowNewFolderButton = true,
                SelectedPath = _backupExternalDir.Text.Trim(),
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _backupExternalDir.Text = dialog.SelectedPath;
            SaveBackupExternalSettings();          // 폴더 선택 즉시 적용 (보관·영수증 설정은 기존대로 저장 버튼)
        };
        var stopButton = UiHelpers.SoftButton("외부 백업 중지");
        stopButton.Margin = new Padding(6, 1, 0, 0);
        stopButton.Click += (_, _) =>
        {
            // Clearing the path is how external backup is turned off. The empty text goes through
            // the same immediate save and status refresh as a newly chosen folder.
            _backupExternalDir.Text = "";
            SaveBackupExternalSettings();          // 지우기도 즉시 저장·검증
        };
        externalRow.Controls.AddRange(new Control[] { _backupExternalDir, browse, stopButton });
        AddRow(form, 2, "외부 백업 위치", externalRow);
        // Placed directly under the external folder row, in column 1 of row 3, so the warning
        // about the chosen location sits right beside it.
        form.Controls.Add(_backupLocationNote, 1, 3);
        var externalRetentionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        externalRetentionRow.Controls.Add(_backupExternalRetention);
        externalRetentionRow.Controls.Add(new StandardIconLabel
        {
            Text = "일 보관 (바로장부 자동 백업분만 정리)", AutoSize = true,
            Padding = new Padding(6, 6, 0, 0),
        });
        AddRow(form, 4, "보관 일수(외부)", externalRetentionRow);
        AddRow(form, 5, "영수증 사진", _backupExternalReceipts);
        form.Controls.Add(new StandardIconLabel
        {
            Text = "백업 상태", Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(0, 6, 0, 0),
        }, 0, 6);
        form.Controls.Add(_backupStatus, 1, 6);
        var actionRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var backupNow = UiHelpers.PrimaryButton("💾 지금 백업");
        // The list and status are refreshed after the run, so they match the disk whether the
        // backup succeeded or failed.
        backupNow.Click += async (_, _) => await BackupUi.BackupNowAsync(this, _db, backupNow, () => { RefreshBackupList(); RefreshBackupStatus(); });
        var openFolder = UiHelpers.SoftButton("📂 백업 폴더 열기");
        // OpenBackupFolder creates the folder first, so the local backup folder opens even before
        // any backup exists.
        openFolder.Click += (_, _) => OpenBackupFolder(BackupService.BackupDir);
        var openExtFolder = UiHelpers.SoftButton("📂 외부 폴더 열기");
        // With no external folder set, the trimmed path is empty. CreateDirectory then throws, and
        // OpenBackupFolder's catch turns the click into a no-op.
        openExtFolder.Click += (_, _) => OpenBackupFolder(_backupExternalDir.Text.Trim());
        var refreshButton = UiHelpers.SoftButton("새로고침");
        refreshButton.Click += (_, _) => { RefreshBackupList(); RefreshBackupStatus(); };
        actionRow.Controls.AddRange(new Control[] { backupNow, openFolder, openExtFolder, refreshButton });
        AddRow(form, 7, "백업 작업", actionRow);
        // 백업 목록 줄: 고정 높이 250px
        for (int r = form.RowStyles.Count; r < 8; r++)
            form.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 250));
        form.Controls.Add(new StandardIconLabel
        {
            Text = "백업 목록", Dock = DockStyle.Top, TextAlign = ContentAlignment.TopLeft,
            Padding = new Padding(0, 6, 0, 0),
        }, 0, 8);
        form.Controls.Add(_backupList, 1, 8);
        var restoreRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var restoreBtn = UiHelpers.SoftButton("↩ 목록에서 선택한 백업으로 복원");
        // DoRestore checks the selection against _backups before handing the chosen path to
        // BackupUi.
        restoreBtn.Click += (_, _) => DoRestore();
        var restoreFileBtn = UiHelpers.SoftButton("📥 다른 위치의 백업 파일로 복원 (새 PC로 옮기기)");
        // Restoring from another file does not depend on the list selection, so it works on a PC
        // with no local backups yet.
        restoreFileBtn.Click += (_, _) => BackupUi.RestoreFromOtherFile(this, _db);
        restoreRow.Controls.AddRange(new Control[] { restoreBtn, restoreFileBtn });
        AddRow(form, 9, "복원", restoreRow);
        var cloudRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        var cloudBtn = UiHelpers.OutlineButton("☁ 클라우드 백업 (보조)…");
        cloudBtn.Click += (_, _) => BackupUi.ShowCloudDialog(this, _db);
        cloudRow.Controls.Add(cloudBtn);
        cloudRow.Controls.Add(new StandardIconLabel
        {
            Text = "장부만 암호화해 하루 1회 보관하는 보조 백업 (USB·NAS 백업 권장)",
            AutoSize = true, Padding = new Padding(6, 8, 0, 0), ForeColor = UiTheme.TextSecondary,
        });
        AddRow(form, 10, "클라우드 백업", cloudRow);
        form.Controls.Add(HelpLabel(
            "· 자동 백업: 하루 1회 생성 후 무결성 검사 통과본만 보관합니다.\n" +
            "· 외부 백업: USB·NAS 또는 클라우드 동기화 폴더 권장 (장부와 같은 디스크 불가 · 폴더 선택 즉시 적용)\n" +
            "· 새 PC 이전: 새 PC 설치 후 [다른 위치의 백업 파일로 복원]에서 백업 파일을 선택하세요. (복원 전 현재 장부 자동 백업)\n" +
            "· 보관 일수·영수증 사진 포함 여부는 변경 후 우측 상단 [설정 저장]을 눌러야 반영됩니다."), 0, 11);
        // GetControlFromPosition returns the help label just added at column 0, row 11. Spanning
        // it over both columns lets the long text use the full width.
        form.SetColumnSpan(form.GetControlFromPosition(0, 11)!, 2);
        // The SynchronizationContext is captured while the tab is being built, which happens on
        // the UI thread. StatusChanged handlers can then Post back to that thread. If no context
        // exists, ui is null and events are silently ignored.
        var ui = System.Threading.SynchronizationContext.Current;
        void OnBackupStatusChanged() =>
            ui?.Post(_ => { if (!IsDisposed) RefreshBackupStatus(); }, null);
        BackupService.StatusChanged += OnBackupStatusChanged;
        // StatusChanged is a static event on BackupService. Without this unsubscribe, the service
        // would keep the disposed page alive and keep posting to it.
        Disposed += (_, _) => BackupService.StatusChanged -= OnBackupStatusChanged;
        // Fills the list and status once at build time, so the tab does not open empty before the
        // first refresh.
        RefreshBackupList();
        RefreshBackupStatus();
        return page;
    }

    /// <summary>외부 백업 폴더를 바로 저장한다(지우면 외부 백업 중지) — 보관 일수·영수증은 [설정 저장] 때.</summary>
    private void SaveBackupExternalSettings()
    {
        // Only the external folder is saved here. The status refresh right after lets the location
        // note and colour reflect the new folder immediately.
        BackupService.SetExternalDir(_db, _backupExternalDir.Text);
        RefreshBackupStatus();
    }

    /// <summary>
    /// Updates the status text, its warning colour and the location note together. If any step
    /// throws, the catch replaces only the status text with the error, and the colours and note
    /// keep their previous values.
    /// </summary>
    private void RefreshBackupStatus()
    {
        try
        {
            _backupStatus.Text = BackupService.StatusText(_db);
            // Only a Serious warning level gets the danger colour. Every other level is shown in
            // the strong text colour.
            _backupStatus.ForeColor = BackupService.CurrentWarning(_db).Level == BackupWarnLevel.Serious
                ? UiTheme.DangerDark : UiTheme.TextStrong;
            var location = BackupService.DescribeLocation(_backupExternalDir.Text);
            // With no folder chosen (BackupLocationKind.None), a fixed guidance text replaces the
            // service's message.
            _backupLocationNote.Text = location.Kind == BackupLocationKind.None
                ? "USB·NAS 또는 클라우드 동기화 폴더(OneDrive·구글 드라이브·MYBOX) 권장 · 장부와 같은 디스크 불가"
                : location.Message;
            // SameDrive and Missing show in danger red, None and OtherDisk in secondary grey, and
            // any other kind in the success colour.
            _backupLocationNote.ForeColor = location.Kind switch
            {
                BackupLocationKind.SameDrive or BackupLocationKind.Missing => UiTheme.DangerDark,
                BackupLocationKind.None or BackupLocationKind.OtherDisk => UiTheme.TextSecondary,
                _ => UiTheme.Success,
            };
        }
        catch (Exception ex) { _backupStatus.Text = "백업 상태를 읽지 못했습니다: " + ex.Message; }
    }

    /// <summary>
    /// Reloads _backups from BackupService.List and rebuilds the items in the same order, keeping
    /// list index i equal to _backups[i].
    /// </summary>
    private void RefreshBackupList()
    {
        _backups = BackupService.List();
        _backupList.Items.Clear();
        foreach (var b in _backups)
            _backupList.Items.Add(
                $"{b.CreatedAt:yyyy-MM-dd HH:mm}  [{BackupService.KindLabel(b)}]  {BackupUi.FormatSize(b.SizeBytes)}  —  {Path.GetFileName(b.Path)}");
        // The placeholder occupies list index 0 while _backups is empty. Selecting it fails
        // DoRestore's bounds check, because 0 >= 0.
        if (_backupList.Items.Count == 0) _backupList.Items.Add("(백업이 아직 없습니다)");
    }

    private void DoRestore()
    {
        // SelectedIndex is -1 when nothing is selected. The upper bound also rejects the
        // placeholder line.
        int i = _backupList.SelectedIndex;
        if (i < 0 || i >= _backups.Count)
        {
            MessageBox.Show(this, "복원할 백업을 목록에서 선택하세요.\n(USB·NAS에 있는 파일이면 [다른 위치의 백업 파일로 복원]을 누르세요.)", "복원"); return;
        }
        // Confirmation and the restore itself happen in BackupUi. This method only resolves the
        // selected entry to its path.
        BackupUi.ConfirmAndRestore(this, _db, _backups[i].Path);
    }

    /// <summary>
    /// CreateDirectory lets a folder that does not exist yet still be opened. UseShellExecute is
    /// required for a folder path to open in the shell's file browser. Every exception is
    /// swallowed, so a failure shows no message.
    /// </summary>
    private static void OpenBackupFolder(string path)
    {
        try
        {
            Directory.CreateDirectory(path);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    // ---- 회사 정보 ----
    private Control CompanyNumberInput(TextBox input, bool business)
    {
        // The business flag selects the placeholder, the formatting and the validator. For
        // non-business inputs, the fax box is recognised by reference equality with _companyFax to
        // choose its accessible name.
        input.PlaceholderText = business ? "예: 123-45-67890" : "예: 010-1234-5678 / 041-123-4567";
        input.AccessibleName = business ? "사업자등록번호" : input == _companyFax ? "팩스" : "전화번호";
        CompanyInfoRules.AttachNumberFormat(input, business);
        return CompanyValidatedInput(input, text => CompanyInfoRules.ValidateNumber(text, business));
    }

    // 저장을 막지 않는 자동 형식 확인 줄
    private Control CompanyValidatedInput(TextBox input, Func<string, string> validate)
    {
        // A one-column, two-row wrapper places the input above its error line. GrowAndShrink lets
        // the wrapper collapse when the hidden message takes no space.
        var wrapper = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2,
            Margin = Padding.Empty, Padding = Padding.Empty,
        };
        wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        input.Dock = DockStyle.Top;
        input.Margin = Padding.Empty;
        var message = new StandardIconLabel
        {
            AutoSize = true, Dock = DockStyle.Top, ForeColor = UiTheme.DangerDark, Visible = false,
            Margin = new Padding(0, 5, 0, 0),
        };
        wrapper.Controls.Add(input, 0, 0);
        wrapper.Controls.Add(message, 0, 1);
        // Runs on every keystroke and when focus leaves. A null or empty result hides the message,
        // and any other text shows it. Saving is never blocked by it.
        void Check()
        {
            var error = validate(input.Text);
            message.Text = error;
            message.Visible = !string.IsNullOrEmpty(error);
        }
        input.Leave += (_, _) => Check();
        input.TextChanged += (_, _) => Check();
        // Each call appends a new entry, so wrapping the same input twice would register it twice.
        _companyContactChecks.Add((input, message, validate));
        return wrapper;
    }

    /// <summary>
    /// Two columns: the zip field takes the remaining width and the search button gets a fixed
    /// 112px column.
    /// </summary>
    private Control CompanyPostcodeInput()
    {
        _companyZipCode.AccessibleName = "우편번호";
        var wrapper = new TableLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 2, RowCount = 1, Margin = Padding.Empty,
        };
        wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        wrapper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
        wrapper.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Going through CompanyValidatedInput also registers the zip box in _companyContactChecks
        // with CompanyInfoRules.ValidateZip.
        var input = CompanyValidatedInput(_companyZipCode, CompanyInfoRules.ValidateZip);
        input.Dock = DockStyle.Top;
        wrapper.Controls.Add(input, 0, 0);
        var search = new StandardActionButton
        {
            Text = "주소 검색", AccessibleName = "무료 우편번호와 주소 검색", AutoSize = true, Dock = DockStyle.Top,
            MinimumSize = new Size(0, 30), FlatStyle = FlatStyle.Flat,
            ForeColor = UiTheme.AccentDark, BackColor = UiTheme.AccentSoft,
            Margin = new Padding(8, 0, 0, 0),
        };
        search.FlatAppearance.BorderColor = UiTheme.Border;
        search.Click += async (_, _) =>
        {
            // Disabling the button and changing its text keeps a second search from starting while
            // the first dialog is still open.
            search.Enabled = false;
            search.Text = "검색 중";
            try
            {
                var result = await PostcodeSearch.SearchDialogAsync(this);
                // The page can be closed while the dialog is awaited, so it is checked before
                // touching controls. A null result means no address was chosen, and nothing
                // changes.
                if (IsDisposed || result is null) return;
                _companyZipCode.Text = result.ZipCode;
                _companyAddress.Text = result.BestAddress;
                // The old detail line belongs to the previous address, so it is cleared, and focus
                // moves there for the user to type the new detail.
                _companyAddressDetail.Clear();
                _companyAddressDetail.Focus();
            }
            catch
            {
                // Any exception, network failure included, becomes an informational message
                // suggesting manual entry, as long as the page still exists.
                if (!IsDisposed)
                    MessageBox.Show(this, "주소 검색에 연결하지 못했습니다. 인터넷 연결을 확인하거나 주소를 직접 입력해 주세요.",
                        "주소 검색", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // The finally block restores the button's state and text whether the search
                // succeeded, was cancelled or failed, unless the page or button is already
                // disposed.
                if (!IsDisposed && !search.IsDisposed)
                {
                    search.Enabled = true;
                    search.Text = "주소 검색";
                }
            }
        };
        wrapper.Controls.Add(search, 1, 0);
        return wrapper;
    }

    /// <summary>
    /// Maps each simple text box to its setting key, building a new array on every call. The four
    /// address keys are left out because CompanyValuesFromControls adds them separately.
    /// </summary>
    private (string Key, TextBox Input)[] CompanySimpleFields() =>
    [
        ("company.name", _companyName),
        ("company.business_number", _companyBizNo),
        ("company.representative", _companyRep),
        ("company.phone", _companyPhone),
        ("company.fax", _companyFax),
        ("company.email", _companyEmail),
        ("company.email2", _companyEmail2),
        ("company.business_type", _companyBizType),
        ("company.business_category", _companyBizCategory),
        ("company.bank_name", _companyBankName),
        ("company.account_number", _companyAccountNo),
        ("company.account_holder", _companyAccountHolder),
        ("company.custom_notes", _companyNotes),
    ];

    private Dictionary<string, string> CompanyValuesFromControls()
    {
        // Values are trimmed, keyed ordinally and built with ToDictionary, which would throw on a
        // duplicate key. The keys listed in CompanySimpleFields are all distinct.
        var values = CompanySimpleFields().ToDictionary(
            field => field.Key, field => field.Input.Text.Trim(), StringComparer.Ordinal);
        // The combined address is stored alongside its base and detail parts, so all three are
        // kept as separate keys.
        values["company.address"] = CombinedCompanyAddress();
        values["company.address_base"] = _companyAddress.Text.Trim();
        values["company.address_detail"] = _companyAddressDetail.Text.Trim();
        values["company.zip_code"] = _companyZipCode.Text.Trim();
        return values;
    }

    private void LoadCompanyFields()
    {
        foreach (var (key, input) in CompanySimpleFields())
            input.Text = _db.GetSetting(key, "");
        LoadCompanyContactSettings();
        // The snapshot is taken last, so it reflects the controls after both the simple fields and
        // LoadCompanyContactSettings have loaded.
        _companySnapshot = CompanyValuesFromControls();
    }
}
