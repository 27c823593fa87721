/*
 * Hosts the traceability site in an embedded WebView2 browser with a toolbar of manual actions, a
 * status line, and an optional hidden mode that shows only a progress dialog. After the browser
 * initializes, each completed navigation runs OnNavigatedAsync. On the login page it fills in the
 * stored account automatically, and it starts at most one automatic sequence per form: fetching
 * transfer lots, or opening the batch-upload screen. Both sequences drive the page by injecting
 * scripts that find elements by visible text across nested frames, with fixed delays and retries
 * between clicks. Downloads are intercepted into a temp folder, and AfterDownload imports them
 * into the lot ledger and reports back through the callback and public properties. In hidden mode,
 * a failure brings the off-screen window into view so the user can finish by hand.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace JalvaTec;

/// <summary>
/// 유통이력 사이트를 프로그램 안의 내장 브라우저로 엽니다.
/// 저장된 계정으로 자동 로그인하고, 양수내역 엑셀을 자동으로 받아 잔량에 반영하거나
/// 일괄등록 화면을 열어 신고파일을 자동으로 선택합니다.
/// </summary>
internal sealed class PassSiteForm : FitDialogForm
{
    /// <summary>
    /// Opened first after initialization, by the home button, and in the external browser when
    /// WebView2 fails; the login page itself is recognised elsewhere by the "Login.do" substring of
    /// the current address.
    /// </summary>
    private const string LoginUrl = "https://www.naqs.go.kr/pass/frmprd/member/Login.do";

    /// <summary>
    /// Its CoreWebView2 may only be touched after InitAsync sets _ready; every method that uses it
    /// checks that flag first.
    /// </summary>
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Padding = new Padding(10, 0, 0, 0) };
    private readonly AppDb _db;
    /// <summary>
    /// Invoked only after an import inserted or updated at least one lot, so callers can refresh
    /// their views.
    /// </summary>
    private readonly Action? _changed;
    /// <summary>
    /// Limits automatic login to one try per visit to the login page; Navigate and EditAccount
    /// clear it so the next login page load tries again.
    /// </summary>
    private bool _autoLoginTried;
    /// <summary>
    /// Becomes true only after EnsureCoreWebView2Async succeeds, and it is never cleared.
    /// </summary>
    private bool _ready;
    private readonly bool _autoFetchOnOpen;
    /// <summary>
    /// One-shot latch shared by both automatic sequences; it is never reset, so navigations caused
    /// by the sequences' own clicks do not start them again.
    /// </summary>
    private bool _autoFetchStarted;
    /// <summary>숨은(무인) 모드: 화면을 사용자에게 보이지 않게 두고, 안내 창만 보여 줍니다.</summary>
    private readonly bool _silent;
    /// <summary>
    /// Exists only in hidden mode; CloseProgress clears it, and every use goes through a null
    /// check.
    /// </summary>
    private PassFetchProgressDialog? _progress;
    /// <summary>
    /// Set by the progress dialog's cancel button and read through Aborted between steps.
    /// </summary>
    private bool _cancelled;
    /// <summary>자동으로 넣어 줄 신고파일 경로 — 있으면 업로드 화면까지 열고 파일 선택 창에 자동 입력합니다.</summary>
    private readonly string _uploadFile;
    /// <summary>
    /// Created on first use by ArmFileDialogAutoFill and reused afterwards; its deadline is kept
    /// separately so that later calls only need to extend it.
    /// </summary>
    private System.Windows.Forms.Timer? _fileDialogWatch;
    private DateTime _fileDialogWatchUntil;
    /// <summary>
    /// Remembered after any successful download, lot file or not, so the folder button can select
    /// that file in Explorer.
    /// </summary>
    private string _lastDownload = "";
    /// <summary>이번 자동 받기로 양수내역 잔량이 실제로 바뀌었는지(호출한 곳이 판정한 안내를 덮어쓰지 않게).</summary>
    public bool LotsImported { get; private set; }
    /// <summary>마지막 자동 받기 결과 안내 — 호출한 곳이 이 화면을 닫은 뒤 안내할 때 씁니다.</summary>
    public string LastImportMessage { get; private set; } = "";

    /// <summary>
    /// A non-empty uploadFile turns on the upload sequence, but autoFetchLots wins when both are
    /// given, because OnNavigatedAsync checks it first.
    /// </summary>
    public PassSiteForm(AppDb db, Action? changed = null, bool autoFetchLots = false, bool silent = false, string uploadFile = "")
    {
        _db = db;
        _changed = changed;
        _autoFetchOnOpen = autoFetchLots;
        _silent = silent;
        _uploadFile = uploadFile;
        Text = "유통이력 사이트 (자동 로그인)";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1280, 860);
        MinimumSize = new Size(900, 600);

        // Three rows: a 46-pixel toolbar, the browser taking all remaining height, and a 34-pixel
        // status strip.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        Controls.Add(layout);

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = new Padding(6, 6, 0, 0) };
        var login = UiHelpers.PrimaryButton("🔐 자동 로그인");
        // Fills in the fields and also presses the login button; the next button passes false, so
        // it only fills them.
        login.Click += (_, _) => RunAutoLogin(submit: true);
        top.Controls.Add(login);
        var fillOnly = UiHelpers.SoftButton("아이디/비번만 입력");
        fillOnly.Click += (_, _) => RunAutoLogin(submit: false);
        top.Controls.Add(fillOnly);
        var account = UiHelpers.SoftButton("⚙ 계정 설정");
        account.Click += (_, _) => EditAccount();
        top.Controls.Add(account);
        var home = UiHelpers.SoftButton("🏠 처음으로");
        home.Click += (_, _) => Navigate(LoginUrl);
        top.Controls.Add(home);
        var fetch = UiHelpers.PrimaryButton("📥 양수내역 수신");
        UiHelpers.ApplyButtonRole(fetch, UiTheme.Success);
        new HelpTip().SetToolTip(fetch, "로그인 → 양수내역 화면 이동 → 조회 → 엑셀출력까지 자동으로 눌러 받아옵니다.");
        // Fire-and-forget: the returned task is discarded, so failures surface only through the
        // status line and the progress dialog.
        fetch.Click += (_, _) => _ = AutoFetchLotsAsync();
        top.Controls.Add(fetch);
        var diagnose = UiHelpers.SoftButton("🔎 화면 진단");
        new HelpTip().SetToolTip(diagnose, "지금 화면에서 프로그램이 무엇을 볼 수 있는지 보여줍니다.\n자동 이동이 막혔을 때 원인을 확인·복사해 알려주시면 맞춰 드립니다.");
        diagnose.Click += (_, _) => _ = ShowDiagnosisAsync();
        top.Controls.Add(diagnose);
        var openFolder = UiHelpers.SoftButton("📂 받은 파일");
        new HelpTip().SetToolTip(openFolder, "사이트에서 받은 파일이 모이는 폴더를 엽니다.\n(브라우저 다운로드 표시 대신 프로그램이 직접 받아 보관합니다)");
        openFolder.Click += (_, _) => OpenDownloadFolder();
        top.Controls.Add(openFolder);
        var hint = new StandardIconLabel { Text = "  로그인 후 →  유통이력신고  →  유통이력신고(유통업체)  →  양수내역목록  →  [엑셀출력]  (누르면 자동으로 들어옵니다)", AutoSize = true, Padding = new Padding(6, 9, 0, 0), ForeColor = UiTheme.TextSecondary };
        top.Controls.Add(hint);

        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(_web, 0, 1);
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249) };
        panel.Controls.Add(_status);
        layout.Controls.Add(panel, 0, 2);
        SetStatus("내장 브라우저를 준비하는 중…", UiTheme.TextSecondary);

        // The -32000 offset is what Reveal later tests against its -30000 threshold to tell
        // whether the window is still hidden.
        if (_silent)
        {
            // 사용자가 찾아 누르지 않아도 되는 받기: 화면은 사용자 눈에 닿지 않게 화면 밖에 두고,
            // 진행 안내 창만 띄웁니다(실패하거나 사람이 마무리할 때만 화면을 보입니다).
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            Location = new Point(-32000, -32000);
        }
        // Initialization waits until the form is shown, so in hidden mode the progress dialog
        // already has this form as its owner while the browser starts.
        Shown += async (_, _) =>
        {
            if (_silent)
                ShowProgress();
            await InitAsync();
        };
        // Closing the form by any route also closes the progress dialog, so it cannot outlive its
        // owner.
        FormClosed += (_, _) => CloseProgress();
    }

    private void SetStatus(string text, Color color)
    {
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// Checked between steps, and inside wait conditions, so a cancel or a closed form stops a
    /// running sequence at its next checkpoint.
    /// </summary>
    private bool Aborted => _cancelled || IsDisposed;

    private void ShowProgress()
    {
        // The upload sequence gets its own title and step list; the fetch sequence uses the
        // dialog's defaults.
        _progress = _uploadFile.Length > 0
            ? new PassFetchProgressDialog("일괄등록 화면 여는 중", "  📤  신고 올릴 화면을 열고 있습니다", PassFetchProgressDialog.UploadSteps)
            : new PassFetchProgressDialog();
        // Cancelling records a message for the caller, then closes both the dialog and this form.
        _progress.Cancelled += () =>
        {
            _cancelled = true;
            LastImportMessage = "사용자가 취소했습니다.";
            CloseProgress();
            if (!IsDisposed) Close();
        };
        _progress.Show(this);
    }

    private void CloseProgress()
    {
        // The field is cleared before closing, so a second call, such as the one from FormClosed
        // after a cancel calls Close, finds null and does nothing.
        var dialog = _progress;
        _progress = null;
        if (dialog != null && !dialog.IsDisposed)
        {
            dialog.Close();
            dialog.Dispose();
        }
    }

    /// <summary>진행 단계를 안내 창과 아래 상태 줄에 함께 보여 줍니다.</summary>
    private void Step(int index, string detail)
    {
        // The step index selects the line in the dialog; the status strip is updated even when
        // there is no dialog.
        _progress?.SetStep(index, detail);
        SetStatus(detail, Color.FromArgb(29, 78, 216));
    }

    /// <summary>
    /// Shared failure path: it stores the message for the caller, shows the failed step for 1.6
    /// seconds, then removes the dialog and brings a hidden window on screen so the user can take
    /// over.
    /// </summary>
    private async Task StepFailedAsync(int index, string message)
    {
        LastImportMessage = message;
        if (_progress is { IsDisposed: false })
        {
            _progress.Fail(index, message);
            await Task.Delay(1600); // 실패한 단계가 한 번 보이게 잠시 머문다.
        }
        CloseProgress();
        Reveal();
    }

    /// <summary>화면 밖에 숨겨 둔 창을 마우스가 있는 화면의 가운데로 옮겨 보이게 한다.</summary>
    private void Reveal()
    {
        // Acts only for a hidden-mode form that is still off screen; once moved, Left is above
        // -30000 and further calls do nothing.
        if (!_silent || IsDisposed || Left > -30000) return;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.Manual;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Centres on the monitor under the cursor; for example, a 1920-pixel-wide working area at
        // X 0 with a 1300-pixel-wide form gives X = (1920 - 1300) / 2 = 310.
        Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
        BringToFront();
        Activate();
    }

    private async Task InitAsync()
    {
        try
        {
            // WebView2 사용자 데이터(쿠키·로그인 유지)는 프로그램 데이터 폴더에 둔다.
            var dataDir = Path.Combine(AppPaths.DataDir, "webview");
            // The folder must exist before the environment is created with it as the user data
            // folder.
            Directory.CreateDirectory(dataDir);
            // A null browser folder selects the installed WebView2 runtime; the data folder keeps
            // cookies between runs, so a session can survive a restart.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await _web.EnsureCoreWebView2Async(env);
            _ready = true;
            // 화면이 내려받는 파일은 브라우저의 저장/실행 차단을 타지 않도록, 우리가 직접 받아 엽니다.
            _web.CoreWebView2.DownloadStarting += OnDownloadStarting;
            _web.CoreWebView2.NavigationCompleted += async (_, _) => await OnNavigatedAsync();
            // This has to come after _ready is set, because Navigate returns early while it is
            // false.
            Navigate(LoginUrl);
        }
        catch (Exception ex)
        {
            // A failure here uses step 0 of the dialog, then falls back to the system browser; the
            // form stays open with only the status message.
            SetStatus($"내장 브라우저를 열 수 없습니다 — 기본 브라우저로 엽니다. {ex.Message}", UiTheme.DangerDark);
            await StepFailedAsync(0, "내장 브라우저를 열 수 없습니다 — 기본 브라우저로 사이트를 엽니다.");
            try { Process.Start(new ProcessStartInfo(LoginUrl) { UseShellExecute = true }); }
            catch { /* 브라우저가 없으면 상태 안내만 남김 */ }
        }
    }

    private void Navigate(string url)
    {
        // Clearing the login latch means that landing on the login page again, for example through
        // the home button, triggers a fresh automatic login.
        if (!_ready) return;
        _autoLoginTried = false;
        _web.CoreWebView2.Navigate(url);
    }

    private async Task OnNavigatedAsync()
    {
        var url = _web.Source?.ToString() ?? "";
        // Only the top-level address is examined; any address without "Login.do" (compared
        // case-insensitively) is treated as being logged in.
        var onLogin = url.Contains("Login.do", StringComparison.OrdinalIgnoreCase);
        if (!onLogin)
        {
            SetStatus("로그인됨 — 유통이력신고 → 유통이력신고(유통업체) → 양수내역목록 → [엑셀출력]을 누르면 자동으로 들어옵니다.",
                UiTheme.Success);
        }
        else if (!_autoLoginTried && PassSiteCredentials.AutoLoginEnabled(_db) && PassSiteCredentials.HasCredentials(_db))
        {
            // 로그인 화면이 뜨면 저장된 계정으로 자동 입력하고 로그인 버튼도 대신 누름.
            _autoLoginTried = true;
            // Reached only on a login page not yet tried for this visit, with automatic login
            // enabled and credentials stored.
            Step(0, "아이디·비밀번호를 넣어 로그인하는 중…");
            await Task.Delay(400); // 화면 스크립트 초기화 대기
            await RunAutoLoginAsync(submit: true);
        }
        else if (!PassSiteCredentials.HasCredentials(_db))
        {
            SetStatus("계정이 저장돼 있지 않습니다 — [⚙ 계정 설정]에서 아이디·비밀번호를 한 번만 넣어두세요.",
                UiTheme.Warning);
        }

        // The latch is set before awaiting, so navigations that happen while the sequence runs
        // skip this block.
        if (_autoFetchOnOpen && !_autoFetchStarted)
        {
            _autoFetchStarted = true;
            await AutoFetchLotsAsync();
        }
        else if (_uploadFile.Length > 0 && !_autoFetchStarted)
        {
            _autoFetchStarted = true;
            await AutoOpenUploadAsync();
        }
    }

    /// <summary>
    /// 로그인 뒤 일괄등록 화면을 열고 [일괄등록하기]를 눌러 "신고파일 선택" 창까지 엽니다.<br/>
    /// 창이 뜨면 <see cref="ArmFileDialogAutoFill"/>·<see cref="FileDialogAutoFill"/>이 파일을 자동 입력한다.
    /// </summary>
    private async Task AutoOpenUploadAsync()
    {
        if (!_ready) return;
        // Logging in is handled inline, so this method can also be started while the login page is
        // showing.
        if ((_web.Source?.ToString() ?? "").Contains("Login.do", StringComparison.OrdinalIgnoreCase))
        {
            if (!PassSiteCredentials.HasCredentials(_db))
            {
                await StepFailedAsync(0, "저장된 계정이 없습니다 — [⚙ 계정 설정]에서 아이디·비밀번호를 넣어주세요.");
                return;
            }
            Step(0, "아이디·비밀번호를 넣어 로그인하는 중…");
            await RunAutoLoginAsync(submit: true);
            // Waits up to 12 seconds (48 checks 250 ms apart) for the address to leave the login
            // page; the condition also turns true on abort, so a cancel ends the wait promptly.
            if (!await WaitUntilAsync(
                    () => Aborted
                          || !(_web.Source?.ToString() ?? "")
                              .Contains("Login.do", StringComparison.OrdinalIgnoreCase),
                    12))
            {
                await StepFailedAsync(0, "로그인이 끝나지 않았습니다 — 화면에서 직접 로그인해 주세요.");
                return;
            }
        }

        if (Aborted) return;
        Step(1, "상단 메뉴 [유통이력신고]를 여는 중…");
        // Up to three rounds of top menu, left-menu switch and management menu, stopping once the
        // batch-registration label is on the page; the wait after the top-menu click grows per
        // round: 1500, 2200, then 2900 ms.
        for (var round = 0; round < 3 && !Aborted; round++)
        {
            if (await PageContainsAsync("유통이력신고일괄등록")) break;
            await ClickByTextAsync("유통이력신고", 2);
            await Task.Delay(1500 + round * 700);
            await ClickByTextAsync("기존 레프트메뉴", 2);
            await Task.Delay(900);
            await ClickByTextAsync("신고관리", 2);
            await Task.Delay(900);
        }

        if (Aborted) return;
        Step(2, "일괄등록 화면을 여는 중…");
        var opened = "";
        // Tried in order from most to least specific; the first label that gets a click is
        // recorded, for use in the result message.
        string[] uploadLabels = ["유통이력신고일괄등록(유통업체)", "유통이력신고일괄등록", "일괄등록", "엑셀업로드", "일괄신고", "엑셀일괄등록"];
        foreach (var label in uploadLabels)
        {
            if (await ClickByTextAsync(label, 2) == "clicked") { opened = label; break; }
        }

        await Task.Delay(1500);
        // The register button's label on the page is taken as proof that the upload screen was
        // reached.
        if (!await PageContainsAsync("일괄등록하기"))
        {
            // 메뉴가 접힌 채일 수 있다 — 신고관리를 다시 펼치고 한 번 더 시도한다.
            await ClickByTextAsync("신고관리", 1);
            await Task.Delay(700);
            // The second try only fills in the opened label when the first pass did not already
            // record one.
            if (await ClickByTextAsync("유통이력신고일괄등록(유통업체)", 2) == "clicked" && opened.Length == 0)
                opened = "유통이력신고일괄등록(유통업체)";
            await Task.Delay(1500);
        }

        var arrived = await PageContainsAsync("일괄등록하기");
        // A screen that was reached without any recorded click is described with the default menu
        // name.
        if (arrived && opened.Length == 0) opened = "유통이력신고일괄등록(유통업체)";
        // Armed even when the screen was not reached, so a file dialog the user opens by hand
        // within five minutes is still filled in; arming before the click below lets the first
        // poll catch the dialog that click opens.
        ArmFileDialogAutoFill();
        if (arrived)
        {
            await ClickByTextAsync("일괄등록하기", 2);
        }

        Step(3, "신고파일 경로를 복사하는 중…");
        // The path also goes to the clipboard, so the user can paste it into a file dialog
        // manually.
        try { Clipboard.SetText(_uploadFile); }
        catch { /* 복사 실패해도 자동 입력이 본업이다 */ }

        LastImportMessage = arrived
            ? $"[{opened}] 화면까지 열었습니다."
            : "일괄등록 메뉴를 찾지 못해 유통이력신고 화면까지만 열었습니다.";
        _progress?.Complete(LastImportMessage + (arrived
            ? " 신고파일까지 자동으로 선택합니다."
            : " 이제 사장님이 직접 올리시면 됩니다."));
        SetStatus(arrived
            ? "[일괄등록하기]를 누르고 신고파일을 자동으로 선택하는 중입니다 — 파일이 올라가면 화면의 안내에 따라 마무리하세요."
            : "화면 이동에 실패했습니다. 위쪽 [유통이력신고] → 왼쪽 [신고관리] → [유통이력신고일괄등록(유통업체)] 순서로 들어가 [일괄등록하기]를 눌러 주세요 — 파일 선택 창이 뜨면 프로그램이 자동으로 파일을 선택해 줍니다.",
            Color.FromArgb(29, 78, 216));
        if (!arrived)
        {
            // 화면이 바뀌었을 수 있으니 길 찾기 재료를 모아 둔다(🔎 화면 진단 내용).
            var listing = await ListClickablesAsync();
            // The listing is kept so that the next manual diagnosis also shows what the page
            // looked like when navigation failed.
            _lastDiagnosis = listing;
        }
        // Leaves the completion text readable for 1.2 seconds before the dialog closes.
        await Task.Delay(1200);
        CloseProgress();
        Reveal();
    }

    /// <summary>
    /// 사이트에서 신규 양수내역을 직접 받아옵니다(호출한 곳이 완료를 기다릴 수 있게 반환).<br/>
    /// 로그인 → 유통이력신고 펼치기 → 유통이력신고(유통업체) → 조회 → 엑셀출력<br/>
    /// 내려받은 파일은 <see cref="OnDownloadStarting"/>·<see cref="AfterDownload"/>가 곧바로 이어받아
    /// 잔량에 반영합니다(숨은 모드에서는 반영 뒤 창을 닫습니다).
    /// </summary>
    public async Task AutoFetchLotsAsync()
    {
        // Public so callers can await it; it returns after the import finishes, after a step
        // fails, after the 30-second download wait ends, or as soon as the form is cancelled or
        // closed.
        if (!_ready) return;

        // 1) 로그인이 필요하면 저장된 계정으로 넣고 화면이 바뀔 때까지 기다린다.
        if ((_web.Source?.ToString() ?? "").Contains("Login.do", StringComparison.OrdinalIgnoreCase))
        {
            if (!PassSiteCredentials.HasCredentials(_db))
            {
                await StepFailedAsync(0, "저장된 계정이 없습니다 — [⚙ 계정 설정]에서 아이디·비밀번호를 한 번만 넣어주세요.");
                return;
            }
            Step(0, "아이디·비밀번호를 넣어 로그인하는 중…");
            // Uses the default submit: true, so the login button is pressed as well.
            await RunAutoLoginAsync();
            if (!await WaitUntilAsync(() => Aborted || !(_web.Source?.ToString() ?? "")
                                      .Contains("Login.do", StringComparison.OrdinalIgnoreCase), 12))
            {
                await StepFailedAsync(0, "로그인이 끝나지 않았습니다 — 화면에서 직접 로그인한 뒤 다시 눌러주세요.");
                return;
            }
        }

        // 2) 상단 메뉴 [유통이력신고]를 연 뒤 왼쪽 메뉴를 펼친다 — 글자로 찾아 누르고,
        //    상단 메뉴 다음에는 왼쪽 메뉴가 나타날 때까지 잠시 기다린다.
        if (Aborted) return;
        Step(1, "상단 메뉴 [유통이력신고]를 여는 중…");
        // The top menu gets four attempts, about 2.1 seconds of retries at most if it is missing,
        // then a pause for the left menu to render.
        await ClickByTextAsync("유통이력신고", 4);
        await Task.Delay(1800);
        await ClickByTextAsync("기존 레프트메뉴", 1);
        await Task.Delay(800);

        // 3) [유통이력신고(유통업체)] — 이 화면에서 양수내역목록이 있는 곳. 펼쳐진 메뉴를 보고 누른다.
        if (Aborted) return;
        Step(1, "양수내역 화면으로 이동하는 중…");
        await ClickByTextAsync("신고관리", 2);
        await Task.Delay(800);
        // This is the only menu click whose result is checked; the earlier menu clicks may miss
        // without stopping the sequence.
        if (await ClickByTextAsync("유통이력신고(유통업체)", 6) != "clicked")
        {
            var listing = await ListClickablesAsync();
            _lastDiagnosis = listing;
            await StepFailedAsync(1, "양수내역 메뉴를 찾지 못했습니다 — 왼쪽 [유통이력신고(유통업체)]를 직접 눌러주세요.");
            return;
        }

        // 4) 조회 — 기간/항목 조건 없이 바로 누른다.
        await Task.Delay(2000);
        if (Aborted) return;
        Step(2, "양수내역을 조회하는 중…");
        // The result of the search click is not checked; a missed click is caught later when the
        // export button or the download fails.
        await ClickByTextAsync("조회", 6);
        await Task.Delay(2500);

        // 5) 엑셀출력 — 누르면 브라우저가 파일을 내려받고, WebView2의 DownloadStarting이 이어받는다.
        if (Aborted) return;
        Step(3, "조회 결과를 엑셀로 내려받는 중…");
        var excelClicked = false;
        // The full label is tried first; the shorter label relies on the loose match in
        // ClickByTextAsync, which accepts texts containing it that are up to 8 characters longer.
        foreach (var label in new[] { "엑셀출력", "엑셀" })
        {
            if (await ClickByTextAsync(label, 2) == "clicked") { excelClicked = true; break; }
        }
        if (!excelClicked)
        {
            // 길 찾기 재료: 지금 화면에 눈에 보이는 글자를 모두 모아 알려 준다.
            var listing = await ListClickablesAsync();
            _lastDiagnosis = listing;
            await StepFailedAsync(3, "[엑셀출력] 버튼을 찾지 못했습니다 — 화면에서 직접 눌러주세요(누르면 자동으로 들어옵니다).");
            return;
        }
        Step(3, "파일을 받는 중… (건수가 많으면 조금 더 걸립니다)");
        // Only AfterDownload ends this wait early, by setting LotsImported; a downloaded file that
        // imports no rows leaves it false, so this waits the full 30 seconds (120 checks) and
        // reports failure.
        var finished = await WaitUntilAsync(() => LotsImported || Aborted, seconds: 30);
        // A cancelled or closed form reports nothing, since the cancel handler has already set the
        // message.
        if (!finished && !Aborted)
            await StepFailedAsync(3, "파일이 도착하지 않았습니다 — 화면에서 [엑셀출력]을 직접 눌러주세요.");
    }

    /// <summary>파일 선택 창이 뜨는지 5분 동안 지켜보다가, 뜨면 신고파일 경로를 넣고 엽니다.</summary>
    private void ArmFileDialogAutoFill()
    {
        // Without an upload file there is nothing to fill in, so no timer is created.
        if (_uploadFile.Length == 0) return;
        // Every call moves the deadline to five minutes from now, even when the timer already
        // exists.
        _fileDialogWatchUntil = DateTime.Now.AddMinutes(5);
        // The timer and its close handler are created once; later calls only extend the deadline
        // and restart the timer.
        if (_fileDialogWatch == null)
        {
            // Polls every 350 ms on the UI thread, so the handlers below may touch the form
            // directly.
            _fileDialogWatch = new System.Windows.Forms.Timer { Interval = 350 };
            _fileDialogWatch.Tick += (_, _) =>
            {
                // The timer stops itself after the deadline or once the form is disposed.
                if (DateTime.Now > _fileDialogWatchUntil || IsDisposed)
                {
                    _fileDialogWatch.Stop();
                    return;
                }
                var dialog = FileDialogAutoFill.FindDialog(Handle);
                // A zero handle means no dialog was found yet, and polling continues.
                if (dialog == IntPtr.Zero) return;
                // The timer stops only when FillAndOpen reports success; otherwise the next tick
                // tries again until the deadline.
                if (FileDialogAutoFill.FillAndOpen(dialog, _uploadFile))
                {
                    _fileDialogWatch.Stop();
                    SetStatus($"📎 신고파일을 자동으로 선택했습니다: {Path.GetFileName(_uploadFile)} — 업로드가 끝나면 화면의 안내에 따라 마무리하세요.", UiTheme.Success);
                }
            };
            FormClosed += (_, _) =>
            {
                _fileDialogWatch?.Stop();
                _fileDialogWatch?.Dispose();
            };
        }
        _fileDialogWatch.Start();
    }

    /// <summary>지금 화면(프레임 속 프레임까지)에 주어진 글씨가 있으면 true.</summary>
    private async Task<bool> PageContainsAsync(string text)
    {
        // JSON serialisation yields a quoted, escaped string literal, so quotes or backslashes in
        // the text still form valid JavaScript when concatenated in.
        var jsText = System.Text.Json.JsonSerializer.Serialize(text);
        // Searches the visible text of the window and then each child frame recursively; frames
        // that throw on access are skipped, and the script returns '1' or '0'.
        var script = @"(function(){
  function scan(w) {
    try {
      var d = w.document;
      if (d && d.body && (d.body.innerText || '').indexOf(" + jsText + @") >= 0) { return true; }
    } catch (e) { /* 다른 출처 프레임 */ }
    try {
      for (var i = 0; i < w.frames.length; i++) { if (scan(w.frames[i])) { return true; } }
    } catch (e) {}
    return false;
  }
  return scan(window) ? '1' : '0';
})()";
        // ExecuteScriptAsync returns the result as JSON, such as a quoted '1', so testing for the
        // character is enough; any script or host error counts as absent.
        try { var result = await _web.CoreWebView2.ExecuteScriptAsync(script); return result.Contains('1'); }
        catch { return false; }
    }

    /// <summary>주어진 글자의 요소(또는 그 감싸는 요소)를 찾아 클릭합니다 — "clicked" 또는 "not-found".</summary>
    private async Task<string> ClickByTextAsync(string text, int attempts = 6)
    {
        // Escaped the same way as in PageContainsAsync before being placed into the script.
        var jsText = System.Text.Json.JsonSerializer.Serialize(text);
        // The script strips all whitespace from both the wanted text and each candidate, and skips
        // elements with children unless they are links or buttons. The first exact match in
        // document and frame order is clicked at once. Otherwise it clicks the first element whose
        // text contains the target and is at most 8 characters longer; for a 4-character target,
        // that allows texts of up to 12 characters.
        var script = @"(function(){
  try {
    var want = " + jsText + @".replace(/\s/g, '');
    var docs = [];
    (function collect(w){
      try { if (w.document) { docs.push(w.document); } } catch (e) { return; }
      for (var i = 0; i < w.frames.length; i++) {
        try { collect(w.frames[i]); } catch (e) { /* 다른 출처 프레임은 건너뜀 */ }
      }
    })(window);
    // 이 사이트는 메뉴를 div로 그린다(a·li·span 0개) — 프레임워크 핸들러가 mousedown에 붙어 있는 경우가
    // 많아 click()만으론 반응하지 않는다. 마우스 이벤트를 순서대로 흘려 주고, 클릭이 부모까지 닿지 않았으면 부모에 한 번 더 시도한다.
    function fire(e) {
      var opts = {bubbles: true, cancelable: true, view: window};
      var did = false;
      try { e.dispatchEvent(new MouseEvent('mousedown', opts)); did = true; } catch (x) {}
      try { e.dispatchEvent(new MouseEvent('mouseup', opts)); } catch (x) {}
      var p = e.parentElement, reached = false;
      function mark() { reached = true; }
      try { if (p) { p.addEventListener('click', mark); } } catch (x) {}
      try { e.click(); did = true; } catch (x) {}
      try { if (p) { p.removeEventListener('click', mark); } } catch (x) {}
      try {
        if (p && !reached) { p.dispatchEvent(new MouseEvent('click', opts)); }
      } catch (x) {}
      return did;
    }
    var loose = null;
    for (var d = 0; d < docs.length; d++) {
      var els = docs[d].querySelectorAll('a, button, input[type=button], input[type=submit], span, li, td, div');
      for (var i = 0; i < els.length; i++) {
        var e = els[i];
        if (e.children && e.children.length > 0 && e.tagName !== 'BUTTON' && e.tagName !== 'A') { continue; }
        var t = (e.innerText || e.textContent || e.value || '').replace(/\s/g, '');
        if (!t) { continue; }
        if (t === want) { fire(e); return 'clicked'; }
        if (!loose && t.indexOf(want) >= 0 && t.length <= want.length + 8) { loose = e; }
      }
    }
    if (loose) { fire(loose); return 'clicked'; }
    return 'not-found';
  } catch (e) { return 'error:' + e.message; }
})();";
        // Retries 700 ms apart and returns only "clicked" or "not-found"; script errors count as
        // misses, so 6 attempts cost about 4.2 seconds of waiting before giving up.
        for (var i = 0; i < attempts; i++)
        {
            var result = await ExecuteScriptForTestAsync(script);
            if (result == "clicked") return result;
            await Task.Delay(700);
        }
        return "not-found";
    }

    /// <summary>화면에 잡히는 클릭 후보(태그 이름이 아니라 '글자' 기준)를 모아 진단용으로 보여 줍니다.</summary>
    private async Task<string> ListClickablesAsync()
    {
        // For each frame, with paths such as "top>0>1", the script gathers: element counts by tag,
        // the number of shadow roots, the first 1200 characters of visible text, and up to 90
        // distinct leaf texts of 25 characters or fewer. It then joins everything into a
        // multi-line report.
        const string script = @"(function(){
  try {
    var frames = [];
    (function collect(w, path){
      var d = null;
      try { d = w.document; } catch (e) { frames.push({path: path, url: '(다른 출처 — 접근 불가)', n: 0, texts: []}); return; }
      if (!d) { return; }
      var counts = {
        all: d.querySelectorAll('*').length,
        a: d.querySelectorAll('a').length,
        button: d.querySelectorAll('button').length,
        input: d.querySelectorAll('input').length,
        div: d.querySelectorAll('div').length,
        li: d.querySelectorAll('li').length,
        span: d.querySelectorAll('span').length,
        td: d.querySelectorAll('td').length,
        canvas: d.querySelectorAll('canvas').length
      };
      // 화면에 실제로 보이는 글자 — 태그 종류와 무관하게 잡히므로 구조 파악에 가장 확실하다
      var body = '';
      try { body = (d.body && d.body.innerText ? d.body.innerText : '').replace(/\s+/g, ' ').trim().slice(0, 1200); } catch (e) {}
      // 프레임워크가 shadow DOM을 쓰면 querySelectorAll이 못 뚫는다 — 개수만 세어 알린다
      var shadow = 0;
      try {
        var every = d.querySelectorAll('*');
        for (var s = 0; s < every.length; s++) { if (every[s].shadowRoot) { shadow++; } }
      } catch (e) {}
      var texts = [];
      var all = d.querySelectorAll('a, button, input[type=button], input[type=submit], li, span, td, div');
      for (var i = 0; i < all.length && texts.length < 90; i++) {
        var e = all[i];
        if (e.children && e.children.length > 0 && e.tagName !== 'A' && e.tagName !== 'BUTTON') { continue; }
        var t = (e.innerText || e.textContent || e.value || '').replace(/\s+/g, ' ').trim();
        if (t && t.length <= 25 && texts.indexOf(t) < 0) { texts.push(t); }
      }
      var u = '';
      try { u = d.location ? d.location.href : ''; } catch (e) { u = '(주소 확인 불가)'; }
      frames.push({path: path, url: u, counts: counts, texts: texts, body: body, shadow: shadow});
      for (var k = 0; k < w.frames.length; k++) {
        try { collect(w.frames[k], path + '>' + k); } catch (e) {}
      }
    })(window, 'top');

    var lines = ['프레임 ' + frames.length + '개'];
    for (var i = 0; i < frames.length; i++) {
      var f = frames[i];
      lines.push('');
      lines.push('[' + f.path + '] ' + (f.url || '(주소 없음)'));
      if (f.counts) {
        lines.push('  요소: 전체=' + f.counts.all + ' a=' + f.counts.a + ' button=' + f.counts.button
          + ' input=' + f.counts.input + ' div=' + f.counts.div + ' li=' + f.counts.li
          + ' span=' + f.counts.span + ' td=' + f.counts.td + ' canvas=' + f.counts.canvas
          + ' shadow=' + (f.shadow || 0));
      }
      lines.push('  본문글자: ' + (f.body ? f.body : '(없음)'));
      lines.push('  클릭후보: ' + (f.texts && f.texts.length ? f.texts.join(' | ') : '(없음)'));
    }
    return lines.join('\n');
  } catch (e) { return 'error:' + e.message; }
})();";
        // Going through ExecuteScriptForTestAsync decodes the JSON string, so the report keeps its
        // real line breaks.
        return await ExecuteScriptForTestAsync(script);
    }

    /// <summary>조건이 맞을 때까지 약 0.25초마다 확인합니다(시간 안에 못 맞으면 false).</summary>
    private async Task<bool> WaitUntilAsync(Func<bool> condition, int seconds)
    {
        // Runs seconds × 4 checks 250 ms apart plus one final check; for example, 12 seconds gives
        // 48 polled checks, about 12 seconds in total.
        for (var i = 0; i < seconds * 4; i++)
        {
            if (condition()) return true;
            await Task.Delay(250);
        }
        return condition();
    }

    private void RunAutoLogin(bool submit)
    {
        // Fire-and-forget wrapper for the toolbar buttons; the task is discarded.
        _ = RunAutoLoginAsync(submit);
    }

    private async Task RunAutoLoginAsync(bool submit = true)
    {
        if (!_ready) return;
        var id = PassSiteCredentials.LoadId(_db);
        var pw = PassSiteCredentials.LoadPassword(_db);
        // Both the id and the password must be non-empty; otherwise nothing is injected.
        if (id.Length == 0 || pw.Length == 0)
        {
            SetStatus("계정이 저장돼 있지 않습니다 — [⚙ 계정 설정]을 먼저 눌러주세요.", UiTheme.Warning);
            return;
        }
        var url = _web.Source?.ToString() ?? "";
        // Not being on a login address is taken to mean the session is already logged in, and the
        // script is not run.
        if (!url.Contains("Login.do", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus("이미 로그인되어 있습니다 — 양수내역목록에서 [엑셀출력]을 누르면 자동으로 들어옵니다.", UiTheme.Success);
            return;
        }
        try
        {
            // The fill script comes from PassSiteCredentials; its string result arrives
            // JSON-quoted, hence the trim below.
            var raw = await _web.CoreWebView2.ExecuteScriptAsync(PassSiteCredentials.BuildFillScript(id, pw, submit)) ?? "";
            var result = raw.Trim('"');
            string message;
            switch (result)
            {
                case "submitted":
                case "submitted-form":
                    message = "아이디·비밀번호를 넣고 로그인을 눌렀습니다…";
                    break;
                case "filled":
                    message = "아이디·비밀번호를 넣었습니다 — [로그인] 버튼을 눌러주세요.";
                    break;
                case "filled-no-button":
                    message = "입력은 됐지만 로그인 버튼을 찾지 못했습니다 — 화면에서 직접 눌러주세요.";
                    break;
                case "no-password-field":
                case "no-id-field":
                    message = "이 화면에서 로그인 칸을 찾지 못했습니다 — [🏠 처음으로]를 눌러 로그인 화면으로 가세요.";
                    break;
                default:
                    message = $"자동 입력 결과: {result}";
                    break;
            }
            // Blue for a submitted or filled result, the warning colour for anything else,
            // including unknown results.
            SetStatus(message, result.StartsWith("submitted", StringComparison.Ordinal) || result == "filled"
                ? Color.FromArgb(29, 78, 216) : UiTheme.Warning);
        }
        catch (Exception ex)
        {
            SetStatus($"자동 입력 실패 — 직접 입력해 주세요. {ex.Message}", UiTheme.DangerDark);
        }
    }

    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            var folder = DownloadDir;
            Directory.CreateDirectory(folder);
            var fileName = Path.GetFileName(e.ResultFilePath);
            // When the suggested path has no file name, a timestamped .xls name is used instead.
            if (string.IsNullOrWhiteSpace(fileName)) fileName = $"다운로드_{DateTime.Now:yyyyMMdd_HHmmss}.xls";
            // A yyyyMMdd_HHmmss_ prefix keeps repeated downloads of the same file name from
            // overwriting each other, unless they fall within the same second.
            var target = Path.Combine(folder, $"{DateTime.Now:yyyyMMdd_HHmmss}_{fileName}");
            e.ResultFilePath = target;
            e.Handled = true; // 기본 다운로드 창 대신 우리가 받는다
            Step(3, $"파일 받는 중… {fileName}");
            var op = e.DownloadOperation;
            // BeginInvoke queues the follow-up on the form's message loop, so the import runs
            // after this event handler returns; only the Completed and Interrupted states are
            // acted on.
            op.StateChanged += (_, _) =>
            {
                if (op.State == CoreWebView2DownloadState.Completed)
                    BeginInvoke(() => AfterDownload(op.ResultFilePath));
                else if (op.State == CoreWebView2DownloadState.Interrupted)
                    BeginInvoke(() => SetStatus("다운로드가 중단됐습니다.", UiTheme.DangerDark));
            };
        }
        catch (Exception ex)
        {
            SetStatus($"다운로드 처리 실패: {ex.Message}", UiTheme.DangerDark);
        }
    }

    private void AfterDownload(string path)
    {
        try
        {
            Step(4, "받은 내역을 신고함(잔량 원장)에 반영하는 중…");
            var result = PassExcel.ImportLots(_db, path);
            // Only a file that inserted or updated at least one lot counts as a lot import;
            // anything else is kept as an ordinary download.
            if (result.Inserted + result.Updated > 0)
            {
                _lastDownload = path;
                // Pending entries are re-evaluated against the updated ledger before the callback
                // runs, so listeners see the re-evaluated state.
                PassService.ResyncPending(_db);
                _changed?.Invoke();
                // Setting this ends the download wait in AutoFetchLotsAsync.
                LotsImported = true;
                LastImportMessage = result.Message;
                SetStatus($"✅ {result.Message} — 신고함의 보류 건을 다시 판정했습니다.", UiTheme.Success);
                if (_silent)
                {
                    // 숨은 모드: 완료를 안내 창에 잠깐 보여 준 뒤 조용히 닫습니다.
                    _progress?.Complete(result.Message);
                    // The 900 ms timer lets the completion text show before the form closes; it
                    // stops and disposes itself on its first tick.
                    var done = new System.Windows.Forms.Timer { Interval = 900 };
                    done.Tick += (_, _) =>
                    {
                        done.Stop();
                        done.Dispose();
                        CloseProgress();
                        if (!IsDisposed) Close();
                    };
                    done.Start();
                }
                else
                {
                    MessageBox.Show(this, $"{result.Message}\n\n신고함(잔량 원장)에 반영되었습니다.", "양수내역 자동 반영");
                }
                return;
            }
            // The file is still remembered, so the folder button can highlight it.
            _lastDownload = path;
            SetStatus($"✅ 받았습니다: {Path.GetFileName(path)} (양수내역이 아니어서 잔량 반영만 안 했습니다) — [📂 받은 파일] 버튼으로 열 수 있습니다.",
                UiTheme.Success);
        }
        catch (Exception ex)
        {
            SetStatus($"가져오기 실패: {ex.Message}", UiTheme.DangerDark);
        }
    }

    /// <summary>사이트에서 내려받은 파일이 모이는 폴더(임시 폴더 아래).</summary>
    public static string DownloadDir =>
        Path.Combine(Path.GetTempPath(), "barojangbu_pass");

    private void OpenDownloadFolder()
    {
        try
        {
            Directory.CreateDirectory(DownloadDir);
            // Selects the last download in Explorer if it still exists; otherwise it just opens
            // the folder.
            if (_lastDownload.Length > 0 && File.Exists(_lastDownload))
                Process.Start("explorer.exe", $"/select,\"{_lastDownload}\"");
            else
                Process.Start(new ProcessStartInfo(DownloadDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            SetStatus($"폴더를 열지 못했습니다: {ex.Message}", UiTheme.DangerDark);
        }
    }

    /// <summary>
    /// Filled by the automatic sequences when a navigation step fails, and appended to the next
    /// manual diagnosis.
    /// </summary>
    private string _lastDiagnosis = "";

    private async Task ShowDiagnosisAsync()
    {
        // Takes a fresh listing of the current page and combines it with the address and any
        // stored failure listing; the clipboard copy is best-effort.
        var report = await ListClickablesAsync();
        var url = _web.Source?.ToString() ?? "";
        var text = $"현재 주소: {url}\n\n{report}" + (_lastDiagnosis.Length > 0 ? $"\n\n[직전 자동받기 결과]\n{_lastDiagnosis}" : "");
        try { Clipboard.SetText(text); } catch { /* 클립보드 실패는 무시 */ }
        MessageBox.Show(this, text + "\n\n(이 내용을 클립보드에 복사했습니다 — 붙여넣어 알려주시면 맞춰 드립니다)", "화면 진단");
    }

    /// <summary>검증용: 화면 준비 여부와 스크립트 실행 결과(문자열로 되돌림)를 노출합니다.</summary>
    internal bool ReadyForTest => _ready;
    /// <summary>
    /// Also used by the click and listing helpers. It returns "(not-ready)" before initialization
    /// and JSON-decodes string results; non-string results fall back to the raw text with quotes
    /// trimmed.
    /// </summary>
    internal async Task<string> ExecuteScriptForTestAsync(string script)
    {
        if (!_ready) return "(not-ready)";
        var raw = await _web.CoreWebView2.ExecuteScriptAsync(script) ?? "";
        try { return System.Text.Json.JsonSerializer.Deserialize<string>(raw) ?? raw.Trim('"'); }
        catch (System.Text.Json.JsonException) { return raw.Trim('"'); }
    }
    /// <summary>
    /// Passes submit: false, so the script only fills in the fields.
    /// </summary>
    internal Task<string> FillForTestAsync() => ExecuteScriptForTestAsync(
        PassSiteCredentials.BuildFillScript(PassSiteCredentials.LoadId(_db), PassSiteCredentials.LoadPassword(_db), false));

    private void EditAccount()
    {
        using var dlg = new PassAccountDialog(_db);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            SetStatus("계정을 저장했습니다 — [🔐 자동 로그인]을 눌러보세요.", UiTheme.Success);
            // Clearing the latch lets the newly saved account be used automatically on the next
            // login page load.
            _autoLoginTried = false;
        }
    }
}
