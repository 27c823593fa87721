/*
 * Starts the program. Command-line tools run and exit first; a running copy, if any, takes over
 * next. Otherwise the ledger is opened, shared setup is loaded, and the first-start chooser or
 * ChooseMode picks the label printer, receive or main window. The receive and main paths must pass
 * PassLicense first. The main window also goes through an optional LoginForm, gets a UI exception
 * handler, starts background services and runs the message loop. LoginForm checks the credentials,
 * makes the user set a new password when the account requires it, and hands the id and role back
 * to Main.
 */
namespace JalvaTec;

/// <summary>
/// 프로그램 시작. 명령줄 도구 → 한 PC 한 개 → 장부 열기 → 처음 시작 선택 → 라벨출력기·매입받기·장부 본창
/// 중 하나. 본창은 라이선스 확인(오프라인 유예·보기 전용 포함)과 로그인을 거쳐 연다.
/// </summary>
internal static class Program
{
    internal enum StartMode { Main, Label, Receive }

    /// <summary>라벨출력기(--label 또는 app.pc_mode=label)가 매입받기(--receive 또는 app.pc_mode=receive)보다 먼저다.</summary>
    internal static StartMode ChooseMode(string[] args, AppDb db) =>
        LabelMode.ShouldStart(args, db) ? StartMode.Label
        : ReceiveMode.ShouldStart(args, db) ? StartMode.Receive
        : StartMode.Main;

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs, drag-and-drop
    /// and the clipboard.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        // 명령줄 도구는 창 없이 끝난다. 장부에 쓰기 전에는 장부의 라이선스 상태를 따른다(EnterLicenseState).
        if (MigrationCli.TryRun(args, out int code)) return code;
        if (MeatWorkCli.TryRun(args, out code)) return code;
        // Unlike the two tools above, this one is matched here, and only when it is the first
        // argument, ignoring case.
        if (args.Length > 0 && string.Equals(args[0], "--export-move", StringComparison.OrdinalIgnoreCase))
            return MoveExportCli.Run(args);

        // Both calls must come before any window is created. SetCompatibleTextRenderingDefault
        // throws if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // 이미 켜진 바로장부가 있으면 그 창을 앞으로 꺼내고 끝낸다.
        if (AppInstance.TryHandOff()) return 0;

        // Reached only when no running copy accepted the hand-off, so a second launch exits
        // without opening the ledger.
        var db = new AppDb(AppPaths.DatabasePath);
        DemoMode.TryEnter(db);
        UiTheme.Load(db);
        NewIconArt.Classic = db.GetSetting(NewIconArt.ClassicKey, "") == "classic";
        ErrorReportService.Initialize(db);
        GridImeStart.Install();
        GridRowLock.Install();

        var mode = StartMode.Main;
        // Run returns false both on cancel and after the label-PC callback. The callback sets mode
        // to Label so the two cases can be told apart. When Run returns true, ChooseMode decides
        // from the arguments and settings.
        if (!FirstStartChooser.Run(db, args, () => mode = StartMode.Label))
        {
            // 처음 시작 선택에서 라벨 PC로 연결됐으면 라벨출력기로, 취소했으면 끝.
            if (mode != StartMode.Label) return 0;
        }
        else mode = ChooseMode(args, db);

        // Label mode opens with no license check. Receive mode checks with its own window title.
        // Main falls through to the code after the switch.
        switch (mode)
        {
            case StartMode.Label:
                LabelMode.Run(db);
                return 0;
            case StartMode.Receive:
                if (!PassLicense(db, "바로장부 매입받기")) return 0;
                ReceiveMode.Run(db);
                return 0;
        }

        if (!PassLicense(db, "바로장부")) return 0;
        // Defaults to the admin account and role. With --auto-login, or when login is not
        // required, the session runs as admin with no password prompt.
        string user = UserService.AdminAccount(db), role = UserService.AdminRole;
        if (UserService.LoginRequired(db) && !Array.Exists(args, a => a == "--auto-login"))
        {
            using var login = new LoginForm(db);
            if (login.ShowDialog() != DialogResult.OK) return 0;
            (user, role) = (login.UserId, login.Role);
        }
        // ThreadException covers only exceptions on the Windows Forms thread. Read-only blocks are
        // shown as information and not reported; every other exception is reported and then shown
        // as an error.
        Application.ThreadException += (_, ev) =>
        {
            if (ev.Exception is ReadOnlyModeException ro)
            {
                MessageBox.Show(ro.Message, "바로장부", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ErrorReportService.Report(ev.Exception, "main-ui");
            MessageBox.Show("처리 중 문제가 생겼습니다.\n\n" + ev.Exception.Message, "바로장부", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        db.LogActivity("시스템", "프로그램 시작", "바로장부 시작 Ver 1.37.0 · " + user);
        StartServices(db);
        var form = new MainForm(UserService.DisplayName(db, user), role, "dashboard", db, startupBackup: true, legalNotice: true);
        bool tray = Array.Exists(args, a => a == TrayMode.Arg);
        // The tray is attached when the tray argument is given or the setting is on. Either one is
        // enough.
        if (tray || TrayMode.Enabled(db)) TrayMode.Attach(form, tray, db);
        // Listening starts once the form exists, so hand-offs from later launches have a window to
        // reach.
        AppInstance.Listen(form);
        Application.Run(form);
        // Runs after the main form closes and Application.Run returns.
        db.LogActivity("시스템", "프로그램 종료", "바로장부 종료");
        return 0;
    }

    /// <summary>
    /// 시작할 때의 라이선스 확인. 서버에 닿지 못한 첫 실행은 오프라인 유예를 시작한다. 쓸 수 없는 상태면
    /// 라이선스 창을 띄우고, 창을 닫으면 false(끝). 기간이 끝나 보기만 되는 상태는 보기 전용으로 연다.
    /// </summary>
    internal static bool PassLicense(AppDb db, string title)
    {
        var sync = LicenseStartup.SyncBlocking(db);
        // When the server could not be reached, a first run starts the offline grace period before
        // the status is loaded.
        if (!sync.Contacted) LicenseService.BeginOfflineGraceIfFirstRun(db);
        // Each notice is shown in turn, and null or empty ones are skipped.
        foreach (var notice in new[] { sync.SeatLimitMessage, sync.TrialUsedMessage, LicenseStartup.PendingNoticeOnce(db) })
            if (!string.IsNullOrEmpty(notice))
                MessageBox.Show(notice, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        var status = LicenseService.Load(db);
        // The dialog reopens until the status is valid or read-only. Closing it without OK ends
        // startup.
        while (!status.IsValid && !status.ReadOnly)
        {
            using var dialog = new LicenseDialog(db, status, false);
            if (dialog.ShowDialog() != DialogResult.OK) return false;
            status = LicenseService.Load(db);
        }
        // Valid is false but ReadOnly is true here, so the program opens in view-only mode and
        // still returns true.
        if (!status.IsValid) AppMode.EnterReadOnly(status.Message);
        return true;
    }

    /// <summary>
    /// 명령줄 도구가 장부에 쓰기 전의 라이선스 확인. 네트워크·창 없이 장부에 남은 상태만 읽고(오프라인 유예 포함),
    /// 쓸 수 없는 상태면 본창처럼 보기 전용으로 둔다 — 쓰기는 쓰기 관문(AppMode.EnsureWritable)에서 막힌다.
    /// </summary>
    internal static void EnterLicenseState(AppDb db)
    {
        var status = LicenseService.Load(db);
        if (!status.IsValid) AppMode.EnterReadOnly(status.Message);
    }

    /// <summary>켜 둔 연결·수신 작업을 뒤에서 돌린다. 하위 PC는 공유 작업을 주 PC에 맡긴다.</summary>
    internal static void StartServices(AppDb db)
    {
        // Machines that do not run shared jobs start none of these services.
        if (!LanConfig.RunsSharedJobs) return;
        WebShareService.TryStart(db);
        TelegramService.StartIfEnabled(db);
        PhoneLink.StartIfEnabled(db);
        RelayLink.StartIfEnabled(db);
        TradeLink.Start(db);
        TradeLink.ProbeIfDue(db);
        PilotLink.ProbeAtStartup(db);
        SignLink.Start(db);
        CoOrderInbox.Start(db);
        DeliverySync.Start(db);
        DoorQrSync.Start(db);
        FreshBoardSync.Start(db);
        GroupBuyInbox.Start(db);
        PoMobileSync.Start(db);
        PoReplyInbox.Start(db);
    }
}

/// <summary>시작 로그인 창. 처음 비밀번호로 들어오면 먼저 새 비밀번호를 정하게 한다.</summary>
internal sealed class LoginForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TextBox _id = new() { Width = 200 };
    private readonly TextBox _password = new() { Width = 200, UseSystemPasswordChar = true };
    private readonly Label _error = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Danger, Visible = false };

    public string UserId { get; private set; } = "";
    public string Role { get; private set; } = "";

    public LoginForm(AppDb db)
    {
        _db = db;
        Text = "바로장부 로그인";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        Font = UiHelpers.BaseFont;
        Controls.Add(new StandardIconLabel { Text = "아이디", Location = new Point(24, 28), AutoSize = true });
        _id.Location = new Point(110, 24);
        // The last successful login id is prefilled. When none is saved, the admin account name is
        // used.
        var saved = db.GetSetting("login.saved_username", "").Trim();
        _id.Text = saved.Length > 0 ? saved : UserService.AdminAccount(db);
        Controls.Add(_id);
        Controls.Add(new StandardIconLabel { Text = "비밀번호", Location = new Point(24, 64), AutoSize = true });
        _password.Location = new Point(110, 60);
        Controls.Add(_password);
        var forgot = new LinkLabel { Text = "비밀번호를 잊었어요", AutoSize = true, Location = new Point(110, 92) };
        // The password box is cleared only when the reset dialog reports success.
        forgot.LinkClicked += (_, _) => { if (PasswordResetCodeDialog.Open(this, _db)) _password.Clear(); };
        Controls.Add(forgot);
        _error.Location = new Point(110, 116);
        Controls.Add(_error);
        var ok = UiHelpers.PrimaryButton("로그인");
        ok.Location = new Point(110, 142);
        ok.Click += (_, _) => TryLogin();
        var cancel = UiHelpers.SoftButton("종료");
        cancel.Location = new Point(214, 142);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.AddRange(new Control[] { ok, cancel });
        AcceptButton = ok;
        CancelButton = cancel;
        ClientSize = new Size(350, 196);
        // Focus goes to the password box when an id is prefilled, otherwise to the id box.
        Shown += (_, _) => (_id.Text.Length > 0 ? _password : _id).Focus();
    }

    private void TryLogin()
    {
        var id = _id.Text.Trim();
        // && binds tighter than ||. So the change-password dialog runs only after a successful
        // Verify that demands a change, and cancelling it blocks the login just as a wrong
        // password does.
        if (!UserService.Verify(_db, id, _password.Text, out var role, out var mustChange)
            || mustChange && !ChangeAdminPasswordDialog.Run(_db, id, PasswordDialogMode.Startup, null, this))
        {
            _error.Text = mustChange ? "새 비밀번호를 정해야 들어갈 수 있습니다." : "아이디 또는 비밀번호가 맞지 않습니다.";
            _error.Visible = true;
            _password.SelectAll();
            _password.Focus();
            return;
        }
        // The id is saved only after success, so a failed attempt does not change the prefill.
        _db.SaveSetting("login.saved_username", id);
        _db.LogActivity("시스템", "로그인", $"'{id}' 로그인");
        UserId = id;
        Role = role;
        // Setting DialogResult closes the modal dialog. Main then reads UserId and Role.
        DialogResult = DialogResult.OK;
    }
}
