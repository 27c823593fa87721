/*
 * Hosts the mtrace site in an embedded WebView2 and drives it with scripts from MtraceScripts.
 * InitAsync starts the browser, or falls back to the default browser if that fails. The first
 * NavigationCompleted runs login once and then either opens the upload screen for a file or
 * prompts for register checking. In file mode a timer watches for the file dialog and fills in the
 * path. In register mode the read buttons fill Registered and Waiting, and [✅ 확인 마치기] closes with
 * OK only once Registered has been read. Every script call goes through Js, which returns ""
 * before the browser is ready.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

/// <summary>
/// 축산물이력제(mtrace) 사이트를 내장 브라우저로 연다. 저장한 계정으로 로그인하고,
/// 파일 모드에서는 입고 파일전송(돼지 파일이면 매입실적신고 파일처리) 화면까지 가서 파일 선택 창에 신고 파일을 넣는다
/// ([저장·등록]은 사람이 누른다). 확인 모드(registerMode)에서는 사용자가 띄운 목록 화면의 자료를 읽어
/// Registered(이미 등록된 입고·매입실적)와 Waiting(입고대기)으로 돌려준다 — 둘 다 읽기 전에 닫으면 null.
/// 내장 브라우저를 만들 수 없으면 기본 브라우저로 사이트를 연다.
/// </summary>
internal sealed class MtraceSiteForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly bool _registerMode;
    private readonly string _uploadFile;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 34, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Padding = new Padding(10, 0, 0, 0), BackColor = Color.FromArgb(241, 245, 249) };
    /// <summary>
    /// Set once the WebView2 core exists. Until then Js returns "" and the home button does
    /// nothing.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Makes the login flow run only on the first completed navigation, not on every page the site
    /// loads.
    /// </summary>
    private bool _started;
    private System.Windows.Forms.Timer? _fileDialogWatch;
    /// <summary>
    /// Collects the upload file name and the read counts, exposed through CheckLog.
    /// </summary>
    private readonly StringBuilder _log = new();

    public List<MtraceSiteRow>? Registered { get; private set; }
    public List<MtraceSiteRow>? Waiting { get; private set; }
    public string CheckLog => _log.ToString().Trim();

    public MtraceSiteForm(AppDb db, string uploadFile) : this(db, false, uploadFile) { }

    public MtraceSiteForm(AppDb db, bool registerMode, string uploadFile = "")
    {
        _db = db;
        _registerMode = registerMode;
        _uploadFile = uploadFile ?? "";
        Text = registerMode ? "축산물이력제 — 사이트 등록 확인" : "축산물이력제 사이트";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1280, 860);
        MinimumSize = new Size(900, 600);

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 6, 0, 0) };
        var login = UiHelpers.PrimaryButton("🔐 자동 로그인");
        login.Click += async (_, _) => await EnsureLoginAsync();
        var home = UiHelpers.SoftButton("🏠 처음으로");
        home.Click += (_, _) => { if (_ready) _web.CoreWebView2.Navigate(Mtrace.SiteUrl); };
        var account = UiHelpers.SoftButton("⚙ 사이트 계정");
        account.Click += (_, _) => SiteAccountsDialog.Open(this, _db, "mtrace");
        var diagnose = UiHelpers.SoftButton("🔎 화면 진단");
        diagnose.Click += async (_, _) => await DiagnoseAsync();
        top.Controls.AddRange(new Control[] { login, home, account, diagnose });
        if (registerMode)
        {
            var readDone = UiHelpers.PrimaryButton("📋 이 화면 = 등록된 목록");
            new HelpTip().SetToolTip(readDone, "입고정보관리(또는 돼지 매입실적) 조회 결과를 띄운 뒤 누르세요.");
            // A failed read returns the previous list, so it never discards an earlier successful
            // read.
            readDone.Click += async (_, _) => Registered = await ReadRowsAsync("등록", Registered);
            var readWait = UiHelpers.SoftButton("📋 이 화면 = 입고대기");
            new HelpTip().SetToolTip(readWait, "사이트 홈의 '입고대기' 목록을 띄운 뒤 누르세요. 입고대기가 없으면 누르지 않아도 됩니다.");
            readWait.Click += async (_, _) => Waiting = await ReadRowsAsync("입고대기", Waiting);
            var finish = UiHelpers.PrimaryButton("✅ 확인 마치기");
            finish.Click += (_, _) =>
            {
                if (Registered == null) { SetStatus("먼저 등록된 목록 화면을 읽어 주세요([📋 이 화면 = 등록된 목록]).", UiTheme.Warning); return; }
                // Waiting becomes an empty list when not read, so on OK both lists are non-null.
                Waiting ??= [];
                DialogResult = DialogResult.OK;
            };
            top.Controls.AddRange(new Control[] { readDone, readWait, finish });
        }

        Controls.Add(_web);
        Controls.Add(top);
        Controls.Add(_status);
        SetStatus("내장 브라우저를 준비하는 중…", UiTheme.TextSecondary);
        // Initialisation waits for Load, so the form exists before the browser is attached.
        Load += async (_, _) => await InitAsync();
        FormClosed += (_, _) => { _fileDialogWatch?.Stop(); _fileDialogWatch?.Dispose(); };
    }

    private void SetStatus(string text, Color color)
    {
        // Async continuations can finish after the form closes, so updates to a disposed form are
        // skipped.
        if (IsDisposed) return;
        _status.Text = text;
        _status.ForeColor = color;
    }

    private async Task InitAsync()
    {
        try
        {
            // Uses its own user-data folder under the local app folder, so this site's browser
            // data is kept separate.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.LocalDir, "webview_mtrace"));
            // Checked after each await, because the user may close the form while WebView2 is
            // starting.
            if (IsDisposed) return;
            await _web.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            // Password autosave and autofill are turned off, so the browser neither stores nor
            // fills in the site login.
            _web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
            _web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
            // Subscribed before the first Navigate, so the first completion is not missed.
            _web.CoreWebView2.NavigationCompleted += async (_, _) => await OnNavigatedAsync();
            _ready = true;
            _web.CoreWebView2.Navigate(Mtrace.SiteUrl);
        }
        catch (Exception ex)
        {
            SetStatus("내장 브라우저를 열 수 없습니다 — 기본 브라우저로 엽니다. " + ex.Message, UiTheme.DangerDark);
            try { Process.Start(new ProcessStartInfo(Mtrace.SiteUrl) { UseShellExecute = true }); }
            catch (Exception) { /* 브라우저가 없으면 안내만 남긴다 */ }
        }
    }

    /// <summary>첫 화면이 뜨면 한 번만: 로그인 → (파일 모드) 파일 화면 열기.</summary>
    private async Task OnNavigatedAsync()
    {
        if (_started) return;
        _started = true;
        if (!await EnsureLoginAsync()) return;
        if (_uploadFile.Length > 0) await OpenUploadAsync();
        else if (_registerMode)
            SetStatus("입고정보관리(돼지는 매입실적) 조회 결과를 띄우고 [📋 이 화면 = 등록된 목록] → 홈의 입고대기를 띄우고 [📋 이 화면 = 입고대기] → [✅ 확인 마치기].", Color.FromArgb(29, 78, 216));
        else SetStatus("로그인됐습니다.", UiTheme.Success);
    }

    private async Task<string> Js(string script)
    {
        if (!_ready || IsDisposed) return "";
        try
        {
            // ExecuteScriptAsync returns the result as JSON. A string result decodes normally, a
            // JSON null becomes "", and a non-string such as 1 fails to decode, so it falls back
            // to the raw text with quotes trimmed ("1").
            var raw = await _web.CoreWebView2.ExecuteScriptAsync(script) ?? "";
            try { return JsonSerializer.Deserialize<string>(raw) ?? ""; }
            catch (JsonException) { return raw.Trim('"'); }
        }
        catch (Exception) { return ""; }
    }

    private async Task<bool> WaitAsync(string script, int seconds)
    {
        // Polls every 500 ms, seconds*2 times: 15 seconds means 30 polls. It succeeds only when
        // the script yields "1" and gives up early if the form is disposed.
        for (var i = 0; i < seconds * 2 && !IsDisposed; i++)
        {
            if (await Js(script) == "1") return true;
            await Task.Delay(500);
        }
        return false;
    }

    private async Task<bool> EnsureLoginAsync()
    {
        if (!_ready) return false;
        // An existing session skips the whole login.
        if (await Js(MtraceScripts.LoggedIn) == "1") return true;
        if (!MtraceCredentials.HasCredentials(_db))
        {
            SetStatus("화면에서 직접 로그인해 주세요. 아이디 로그인을 자동으로 하려면 [⚙ 사이트 계정] — 3분 기다립니다.", UiTheme.Warning);
            return await WaitAsync(MtraceScripts.LoggedIn, 180);
        }
        // Waits up to 15 s for the login fields. If they never appear, the user gets 180 s to log
        // in by hand.
        if (!await WaitAsync(MtraceScripts.LoginReady, 15))
        {
            SetStatus("로그인 칸을 찾지 못했습니다 — 화면에서 직접 로그인하거나 [🔎 화면 진단]으로 알려 주세요.", UiTheme.Warning);
            return await WaitAsync(MtraceScripts.LoggedIn, 180);
        }
        SetStatus("아이디·비밀번호를 넣어 로그인하는 중…", Color.FromArgb(29, 78, 216));
        var result = await Js(MtraceScripts.LoginFill(MtraceCredentials.LoadId(_db), MtraceCredentials.LoadPassword(_db)));
        // Any result other than "clicked" is shown as it is, and the flow still waits for a manual
        // login.
        if (result != "clicked") SetStatus("자동 입력이 안 됐습니다(" + result + ") — 화면에서 직접 로그인해 주세요.", UiTheme.Warning);
        // The pause gives the page time to react before the password-change prompt is dismissed.
        await Task.Delay(1500);
        await Js(MtraceScripts.SkipPasswordChange);
        // An automatic click gets 25 s; a failed fill gets 180 s for the user.
        if (await WaitAsync(MtraceScripts.LoggedIn, result == "clicked" ? 25 : 180)) { SetStatus("로그인됐습니다.", UiTheme.Success); return true; }
        SetStatus("로그인이 끝나지 않았습니다 — 화면 안내를 확인하고 직접 로그인해 주세요.", UiTheme.Warning);
        // After a timeout the user still gets a further 120 s.
        return await WaitAsync(MtraceScripts.LoggedIn, 120);
    }

    /// <summary>신고 파일 종류에 맞는 파일 화면을 열고, 파일 위치를 복사해 파일 선택 창에 넣을 준비를 한다.</summary>
    private async Task OpenUploadAsync()
    {
        // Only the file's first line is read, as cp949, to decide between the pork and receipt
        // menus. A missing file gives "" and the receipt menu.
        var first = File.Exists(_uploadFile) ? File.ReadLines(_uploadFile, CodePagesEncodingProvider.Instance.GetEncoding(949) ?? Encoding.UTF8).FirstOrDefault() ?? "" : "";
        var pork = MtraceScripts.IsPorkFile(first);
        var path = pork ? new[] { "돼지", "매입실적신고", "매입실적신고 파일처리" } : new[] { "입고정보관리", "입고 파일전송" };
        var opened = true;
        foreach (var menu in path)
        {
            var clicked = false;
            // Each menu gets up to four click attempts, with a 900 ms pause after each one (the
            // successful one too) so the next menu can appear.
            for (var i = 0; i < 4 && !clicked && !IsDisposed; i++)
            {
                clicked = await Js(MtraceScripts.ClickTopText(menu)) == "clicked";
                await Task.Delay(900);
            }
            // A failed menu is recorded but the remaining menus are still tried, and the status
            // then shows the full path for manual navigation.
            opened &= clicked;
        }
        // The clipboard can be busy, so a failure here is ignored; the dialog auto-fill does not
        // depend on it.
        try { Clipboard.SetText(_uploadFile); } catch (Exception) { }
        ArmFileDialogAutoFill();
        var firstTrace = MtraceScripts.FirstTraceOf(first);
        _log.Append($"파일 {Path.GetFileName(_uploadFile)} (첫 이력번호 {firstTrace})");
        SetStatus(opened
            ? $"파일 화면을 열었습니다 — [파일 선택]을 누르면 신고 파일을 넣어 드립니다(위치는 복사해 두었습니다). 첫 줄 이력번호 {firstTrace}를 확인하고 [저장·등록]은 직접 누르세요."
            : $"메뉴 [{string.Join(" › ", path)}]를 찾지 못했습니다 — 직접 들어가 [파일 선택]을 누르세요(파일은 자동으로 넣어 드립니다).",
            opened ? Color.FromArgb(29, 78, 216) : UiTheme.Warning);
    }

    private void ArmFileDialogAutoFill()
    {
        // Watches for a file dialog every 350 ms for five minutes, then stops even if none
        // appeared.
        var until = DateTime.Now.AddMinutes(5);
        _fileDialogWatch = new System.Windows.Forms.Timer { Interval = 350 };
        _fileDialogWatch.Tick += (_, _) =>
        {
            if (DateTime.Now > until || IsDisposed) { _fileDialogWatch.Stop(); return; }
            var dialog = FileDialogAutoFill.FindDialog(Handle);
            // Stops after the first dialog that is found and filled successfully; a failed fill is
            // retried on the next tick.
            if (dialog != IntPtr.Zero && FileDialogAutoFill.FillAndOpen(dialog, _uploadFile))
            {
                _fileDialogWatch.Stop();
                SetStatus("📎 신고 파일을 넣었습니다: " + Path.GetFileName(_uploadFile) + " — 사이트 화면에서 확인한 뒤 [저장·등록]을 직접 누르세요.", UiTheme.Success);
            }
        };
        _fileDialogWatch.Start();
    }

    /// <summary>지금 화면의 자료(넥사크로 Dataset)를 읽어 이력번호 줄로. 읽지 못하면 이전 값을 그대로 둔다.</summary>
    private async Task<List<MtraceSiteRow>?> ReadRowsAsync(string what, List<MtraceSiteRow>? previous)
    {
        var json = await Js(MtraceScripts.DatasetDump);
        // An empty result means the browser is not ready, and an "error:" prefix comes from the
        // dump script. In both cases the previous list is returned unchanged.
        if (json.Length == 0 || json.StartsWith("error:", StringComparison.Ordinal))
        {
            SetStatus($"{what} 화면을 읽지 못했습니다({(json.Length == 0 ? "브라우저 준비 안 됨" : json)}) — [🔎 화면 진단]으로 알려 주세요.", UiTheme.Warning);
            return previous;
        }
        var rows = MtraceSiteCheck.FromDump(json);
        _log.Append($"{what} {rows.Count}줄 ");
        // A read that yields zero trace rows still replaces the list, but the status is shown as a
        // warning.
        SetStatus($"{what} 목록에서 이력번호 {rows.Count}줄을 읽었습니다(자료 {MtraceSiteCheck.DatasetNames(json).Count}개).", rows.Count > 0 ? UiTheme.Success : UiTheme.Warning);
        return rows;
    }

    private async Task DiagnoseAsync()
    {
        var text = await Js(MtraceScripts.Diagnosis);
        if (text.Length == 0) text = _ready ? "(화면 글을 읽지 못했습니다)" : "(내장 브라우저가 준비되지 않았습니다)";
        try { Clipboard.SetText(text); } catch (Exception) { }
        // The message box shows at most 3000 characters, while the clipboard gets the full text.
        MessageBox.Show(this, (text.Length > 3000 ? text[..3000] + "\n…" : text) + "\n\n(클립보드에 복사했습니다)", "화면 진단");
    }
}
