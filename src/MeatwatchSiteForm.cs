/*
 * Drives the meat-traceability website inside an embedded WebView2 dialog in one of three modes:
 * only open it, fetch the purchase (and optionally sale) lists for a date range, or open the
 * bulk-upload screen. InitAsync, awaited by OnLoad, prepares the browser, and the first completed
 * navigation starts the chosen flow exactly once. Every page interaction goes through Js, which
 * runs a script string and decodes its JSON result; the C# side retries and polls because the site
 * paints and reloads asynchronously. Fetch results reach the caller through PurchaseRows, SaleRows
 * and FetchSource after the dialog closes, while upload mode only reads back the site's validation
 * and completion text. _searchTrace, _siteMessages and _lastDiagnosis gather evidence that
 * ShowDiagnosisAsync copies to the clipboard.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

/// <summary>
/// MeatWatch screen control for the official fetch and upload work.
/// </summary>
internal sealed partial class MeatwatchSiteForm : FitDialogForm
{
    /// <summary>
    /// Open only shows a login hint, Fetch runs FetchAllAsync, and Upload runs OpenUploadAsync;
    /// OnNavigatedAsync reads the mode once, on the first completed navigation.
    /// </summary>
    public enum Mode { Open, Fetch, Upload }

    private readonly AppDb _db;
    private readonly Mode _mode;
    private readonly DateTime _from;
    private readonly DateTime _to;
    /// <summary>
    /// When false, the sale list is never fetched and SaleRows stays null, which FetchAllAsync
    /// treats as "not asked for" rather than as a failure.
    /// </summary>
    private readonly bool _includeSales;
    /// <summary>
    /// Path of the export to upload; it is put on the clipboard and fed to the native file dialog,
    /// and an empty value turns the dialog auto-fill off.
    /// </summary>
    private readonly string _uploadFile;
    private readonly string _uploadTrade;
    private readonly WebView2 _web;
    private readonly Label _status;
    private readonly Label _hint;
    private readonly TextBox _errors;
    /// <summary>
    /// Set only after the WebView2 core exists and its handlers are attached; Js, EnsureLoginAsync,
    /// GoToLoginPage and PollOnceAsync do nothing while it is false, including after InitAsync
    /// falls back to the system browser.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// NavigationCompleted fires on every page load, menu moves included, so this flag keeps the
    /// mode's flow from starting again on each one.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Keeps FetchAllAsync from running twice at once; it is cleared in that method's finally block
    /// on every exit path.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Captured when a download starts; when it is null or empty the parsed rows only show in the
    /// status and are not kept in _downloaded.
    /// </summary>
    private string? _downloadFor;
    /// <summary>
    /// Frame layout captured where an automatic run stopped, appended to the diagnosis text.
    /// </summary>
    private string? _lastDiagnosis;
    /// <summary>
    /// Every site dialog message for the life of the form; the diagnosis shows only the last ten.
    /// </summary>
    private readonly List<string> _siteMessages = new();
    private System.Windows.Forms.Timer? _poll;
    private System.Windows.Forms.Timer? _fileDialogWatch;
    /// <summary>
    /// Completion words are looked for only after a validation result with rows has been seen, so
    /// success-like text shown before a file was read does not count as completion.
    /// </summary>
    private bool _validationSeen;

    /// <summary>
    /// 조회 과정 기록(화면 준비·[조회] 단추·기간 바뀜) — [🔎 화면 진단]에 붙는다.
    /// </summary>
    private readonly List<string> _searchTrace = new();
    /// <summary>
    /// Empty means the run kept the asked range and read what the site listed; any text stops the
    /// automatic close, and only the first problem found in a run is kept.
    /// </summary>
    private string _mismatch = "";
    private List<MeatSiteRow>? _downloaded;
    /// <summary>
    /// The poll timer ticks every 1.5 s while one poll awaits several scripts, so this flag drops
    /// ticks that arrive while a poll is still running.
    /// </summary>
    private bool _polling;

    /// <summary>
    /// Null means the list could not be read at all, while an empty list means it was read and had
    /// no rows; FetchAllAsync and the caller treat these two cases differently.
    /// </summary>
    public List<MeatSiteRow>? PurchaseRows { get; private set; }
    public List<MeatSiteRow>? SaleRows { get; private set; }
    public string FetchSource { get; private set; } = "";
    /// <summary>
    /// Summary text of the last non-empty validation result read from the upload screen.
    /// </summary>
    public string? LastValidation { get; private set; }
    /// <summary>
    /// Set only by NoteSiteDone, after the site itself showed a completion word following a
    /// validation.
    /// </summary>
    public bool SiteSaidDone { get; private set; }
    /// <summary>
    /// The fetch summary after a run, or the site text that signalled completion in upload mode.
    /// </summary>
    public string? LastMessage { get; private set; }

    private void SetStatus(string text, Color color)
    {
        // Async continuations can run after the form has closed, so status writes are dropped once
        // it is disposed.
        if (IsDisposed) return;
        _status.Text = text;
        _status.ForeColor = color;
    }

    /// <summary>
    /// 사용자가 보는 안내를 바꾼다. 비우면 칸 자체를 없앤다.
    /// </summary>
    private void ShowHint(string text)
    {
        _hint.Text = text;
        // Height 0 collapses the hint row, so an empty hint takes no space; any text gets a fixed
        // 56-pixel row.
        _hint.Height = text.Length == 0 ? 0 : 56;
    }

    // ---------------------------------------------------------- setup & login

    private async Task InitAsync()
    {
        try
        {
            // A dedicated user-data folder avoids fights with a profile that may
            // still be owned by another Baro instance.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.LocalDir, "webview_meatwatch"));
            // The user can close the window while the environment is created; each await is
            // followed by a disposal check before touching _web.
            if (IsDisposed) return;
            await _web.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;

            var settings = _web.CoreWebView2.Settings;

            // The site login id/password must never be suggested or replaced by
            // WebView2's own autofill store.
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = false;   // the site's messages are shown by OnScriptDialog instead

            _web.CoreWebView2.ScriptDialogOpening += OnScriptDialog;

            // 사이트가 새 창을 열려고 하면 내장 창 요청은 막고 주소를 보여 준다.
            _web.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                // Marking the request handled stops WebView2 from opening its own window; the
                // requested address is shown in the status line instead.
                e.Handled = true;
                SetStatus("사이트가 새 창을 열려고 해서 막았습니다(로그인 유지). 필요한 내용이면 [🔎 화면 진단]으로 알려 주세요: " + e.Uri, UiTheme.Warning);
            };

            _web.CoreWebView2.DownloadStarting += OnDownloadStarting;
            // Runs on every completed navigation, not only the first; OnNavigatedAsync decides
            // what to do from the URL and _started.
            _web.CoreWebView2.NavigationCompleted += async (_, _) => await OnNavigatedAsync();

            // Set before Navigate so the first NavigationCompleted can already run scripts through
            // Js.
            _ready = true;
            _web.CoreWebView2.Navigate(LoginPageUrl);
        }
        catch (Exception ex)
        {
            // Any failure while creating WebView2 ends here: _ready stays false, so no automation
            // runs, and the login page is handed to the system browser.
            SetStatus("내장 브라우저를 열 수 없습니다 — 기본 브라우저로 엽니다. " + ex.Message, UiTheme.DangerDark);
            try
            {
                Process.Start(new ProcessStartInfo(LoginPageUrl) { UseShellExecute = true });
            }
            catch (Exception) { /* no browser at all — nothing more the program can do */ }
        }
    }

    /// <summary>
    /// Login is inferred only from the current URL: the login page sits under /biz/cs/, so it reads
    /// as logged out, while any page under /biz/bm/ reads as logged in.
    /// </summary>
    private bool LoggedIn => (_web.Source?.AbsoluteUri ?? "").Contains("/biz/bm/", StringComparison.OrdinalIgnoreCase);

    private async Task OnNavigatedAsync()
    {
        // Runs on every logged-in navigation; ReadDashboardAsync returns at once unless the URL
        // contains "dashboard".
        if (LoggedIn)
        {
            await ReadDashboardAsync();
        }

        // Fetch and Upload call EnsureLoginAsync themselves, so they may start while the login
        // page is still the one showing.
        if (_started) return;
        _started = true;
        switch (_mode)
        {
            case Mode.Fetch: await FetchAllAsync(); break;
            case Mode.Upload: await OpenUploadAsync(); break;
            default:
                SetStatus(MeatSiteCredentials.HasCredentials(_db) ? "[🔐 자동 로그인]을 누르거나 화면에서 직접 로그인하세요(공동인증서 로그인도 됩니다)." : "화면에서 직접 로그인하세요(공동인증서 로그인 가능). 아이디 로그인을 자동으로 하려면 [⚙ 사이트 계정].", UiTheme.TextSecondary);
                break;
        }
    }

    /// <summary>
    /// WebView2 script execution wrapper that returns the page-visible string.
    /// </summary>
    private async Task<string> Js(string script)
    {
        // An empty result stands for "not ready", "script failed" and "nothing found" alike; every
        // caller compares against a specific marker such as "clicked" or "1", so all three read as
        // failure.
        if (!_ready || IsDisposed) return "";
        try
        {
            var raw = await _web.CoreWebView2.ExecuteScriptAsync(script) ?? "";

            // ExecuteScriptAsync returns JSON-encoded values: a JS string comes
            // back quoted with escapes. Decode the string case; anything else is
            // returned with its quotes trimmed.
            try
            {
                // A script returning 'clicked' comes back as "\"clicked\"" and decodes to clicked;
                // a null result decodes to an empty string; a number such as 3 fails string
                // deserialization and falls to the trim below, giving "3".
                return JsonSerializer.Deserialize<string>(raw) ?? "";
            }
            catch (JsonException)
            {
                return raw.Trim('"');
            }
        }
        catch (Exception)
        {
            // Covers script errors and a core that has gone away, so callers never see an
            // exception from a page call.
            return "";
        }
    }

    /// <summary>
    /// Clicks a visible control with the exact text, retrying briefly because the
    /// page paints its menus a beat after it loads.
    /// </summary>
    private async Task<bool> ClickAsync(string text, bool strict, int attempts = 3)
    {
        // With the default three attempts this waits up to about 2.1 s in total; it stops early
        // once the form is disposed.
        for (var i = 0; i < attempts && !IsDisposed; i++)
        {
            if (await Js(MeatwatchScripts.ClickByText(text, strict)) == "clicked") return true;
            await Task.Delay(700);
        }
        return false;
    }

    private async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int seconds)
    {
        // Polls every 500 ms, so 10 seconds means 20 checks, plus one final check after the loop
        // so a condition met during the last delay still counts.
        for (var i = 0; i < seconds * 2 && !IsDisposed; i++)
        {
            if (await condition()) return true;
            await Task.Delay(500);
        }
        return !IsDisposed && await condition();
    }

    /// <summary>
    /// Waits for the login form, then fills id/password when automatic login is
    /// set up (and ticks the information-sharing consent if allowed); otherwise
    /// waits for the user to log in on the screen.
    /// </summary>
    private async Task<bool> EnsureLoginAsync()
    {
        if (!_ready) return false;
        // Already logged in, for example after a manual login or an earlier run in the same form,
        // so the form is not probed at all.
        if (LoggedIn) return true;

        // The id box does not exist on the first moments of a cold login page
        // and may sit inside a frame — keep looking instead of writing before
        // the page has settled.
        if (!await WaitUntilAsync(
                async () => !LoggedIn && await Js(ProbeLoginFormScript) == "1",
                10))
        {
            // The probe looks in every reachable frame for the id box together with a password
            // box; after 10 s without both, the run stops here.
            SetStatus("로그인 칸을 찾지 못했습니다 — [🏠 로그인 화면]을 누르거나 [🔎 화면 진단]으로 알려 주세요.", UiTheme.Warning);
            return false;
        }
        // The user may have finished logging in by hand while the form was being probed.
        if (LoggedIn) return true;

        // Without stored credentials or with automatic login switched off, the run simply waits up
        // to 180 s for the URL to show a logged-in page.
        if (!MeatSiteCredentials.HasCredentials(_db) || !MeatSiteCredentials.AutoLoginEnabled(_db))
        {
            SetStatus("화면에서 직접 로그인해 주세요(아이디 또는 공동인증서). 로그인되면 이어서 진행합니다 — 3분 기다립니다.", Color.FromArgb(29, 78, 216));
            return await WaitUntilAsync(() => Task.FromResult(LoggedIn), 180);
        }

        // Read once and used three ways: passed to the fill script, deciding whether the consent
        // layer is confirmed automatically, and choosing how long to wait afterwards.
        var agree = MeatSiteCredentials.AgreeEnabled(_db);
        SetStatus("아이디·비밀번호를 넣어 로그인하는 중…", Color.FromArgb(29, 78, 216));
        await Task.Delay(500);
        // The fill script reports "clicked" once it has submitted; any other result is shown to
        // the user and the run falls back to a manual login.
        var result = await Js(MeatwatchScripts.LoginFill(MeatSiteCredentials.LoadId(_db), MeatSiteCredentials.LoadPassword(_db), agree));
        if (result != "clicked")
        {
            SetStatus("자동 입력이 안 됐습니다(" + result + ") — 화면에서 직접 로그인해 주세요. 3분 기다립니다.", UiTheme.Warning);
            return await WaitUntilAsync(() => Task.FromResult(LoggedIn), 180);
        }

        // 정보동의 확인창(id_confirm) — agree가 켜져 있으면 체크박스를 찾아 확인을 대신 누르고, 꺼져 있으면 사용자에게 맡긴다.
        await Task.Delay(1200);
        // The consent layer counts only while it is visible and the page is not yet logged in; it
        // is checked 1.2 s after submitting to give it time to appear.
        var consentShown = !LoggedIn && await Js(ConsentStateScript) == "1";
        if (consentShown)
        {
            if (agree)
            {
                // The script's answer is ignored; the login wait below decides whether confirming
                // worked.
                await Js(ConfirmConsentScript);
            }
            else
            {
                SetStatus("화면의 '정보동의'에 체크하고 [확인]을 눌러 주세요(계정 창에서 대신 체크하게 할 수도 있습니다).", UiTheme.Warning);
            }
        }

        // Automatic login normally finishes in a few seconds; anything else falls back to the manual wait.
        if (await WaitUntilAsync(() => Task.FromResult(LoggedIn), agree ? 25 : 120)) { SetStatus("로그인됐습니다.", UiTheme.Success); return true; }
        SetStatus("로그인이 끝나지 않았습니다 — 화면 안내(비밀번호 변경·알림 등)를 확인하고 직접 로그인해 주세요.", UiTheme.Warning);
        return await WaitUntilAsync(() => Task.FromResult(LoggedIn), 120);
    }

    private async Task ReadDashboardAsync()
    {
        var url = _web.Source?.AbsoluteUri ?? "";
        // The summary is read only on the dashboard page, since other logged-in pages do not show
        // those tiles.
        if (!url.Contains("dashboard", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Let the aggregate tiles paint, then keep their summary.
        await Task.Delay(800);
        var text = await Js(DocumentTextScript);
        var summary = MeatwatchDashboard.Summarize(text);
        // An empty summary is not saved, so a page that has not painted yet does not overwrite an
        // earlier saved summary.
        if (summary.Length > 0)
        {
            MeatwatchDashboard.Save(_db, summary);
        }
    }

    /// <summary>
    /// 거래내역 메뉴 화면으로 옮긴다 — 주소 링크를 먼저 누르고, 안 되면 메뉴 글자를 누른다.
    /// </summary>
    private async Task<bool> OpenMenuAsync(string urlPart, string[] labels)
    {
        // The screen sits inside the lazily loaded 거래내역 group; on a cold
        // screen it may not have expanded yet, so each round retries.
        for (var round = 0; round < 3 && !IsDisposed; round++)
        {
            // Checks every frame's URL first, so a screen that is already open is not clicked
            // again.
            if (await FrameHasAsync(urlPart)) return true;

            // The link whose href contains the page path is tried first; the labels are tried one
            // at a time only if that fails, stopping at the first one clicked.
            if (await Js(MeatwatchScripts.ClickByHref(urlPart)) != "clicked")
            {
                foreach (var label in labels)
                {
                    if (await ClickAsync(label, true, 1)) break;
                }
            }
            // Each round gives the frame 6 s to show the target page.
            if (await WaitUntilAsync(() => FrameHasAsync(urlPart), 6)) return true;

            // The group may be collapsed: open it once and look again.
            await ClickAsync("거래내역", true, 1);
            // The pause grows each round (1.0 s, 1.6 s, 2.2 s) to give a slow menu more time.
            await Task.Delay(1000 + round * 600);
        }
        // One last check after the three rounds, in case the page arrived during the final pause.
        return await FrameHasAsync(urlPart);
    }

    /// <summary>
    /// True when any reachable frame's URL contains the given path part.
    /// </summary>
    private async Task<bool> FrameHasAsync(string urlPart)
    {
        return await Js(MeatwatchScripts.FrameUrlContains(urlPart)) == "1";
    }

    // ---------------------------------------------------------------- download

    /// <summary>
    /// Full auto flow: open the trade list, set dates, search, read every page
    /// from the screen's own table, then read each row's per-item detail by
    /// clicking it.
    /// </summary>
    private async Task FetchAllAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            if (!await EnsureLoginAsync()) return;

            _mismatch = "";     // left over from a failed run of this same form
            _searchTrace.Clear();
            // The purchase list is always fetched; the arrays are fallback menu labels, tried in
            // order when the link by path is not found.
            PurchaseRows = await FetchOneAsync("매입", "selectPuchasList", ["매입관리", "매입"]);
            if (_includeSales)
            {
                SaleRows = await FetchOneAsync("매출", "selectSelngList", ["매출관리", "매출"]);
            }

            // Both null means neither list could be read; with sales switched off SaleRows is
            // always null, so this hinges on the purchase list alone.
            if (PurchaseRows is null && SaleRows is null)
            {
                // Keep the frame layout so [🔎 화면 진단] can show where the run stopped.
                _lastDiagnosis = await Js(FrameDiagnosticsScript);
                SetStatus("자료를 읽지 못했습니다 — 직접 매입관리에서 [조회]한 뒤 [📋 현재 표 가져오기]를 누르거나 [🔎 화면 진단]을 보내 주세요.", UiTheme.Warning);
                return;
            }

            // A mismatch keeps the form open so the user can fix the period by hand and read the
            // table with the current-table button.
            if (_mismatch.Length > 0)
            {
                // The site did not keep the date range — the window stays open.
                _lastDiagnosis = await Js(FrameDiagnosticsScript);
                SetStatus($"⚠ {_mismatch} — 창을 닫지 않습니다. 목록이 보이면 [📋 현재 표 가져오기]를 누르거나 [🔎 화면 진단]을 보내 주세요.", UiTheme.Warning);
                return;
            }

            // For example, 12 purchase rows and 5 sale rows give "매입 12줄 · 매출 5건"; the sale part
            // is left out when sales were not fetched.
            var note = $"✅ 사이트 자료를 받았습니다 ({FetchSource}): 매입 {PurchaseRows?.Count ?? 0}줄" +
                       (SaleRows is null ? "" : $" · 매출 {SaleRows.Count}건") + " — 창을 닫으면 대조합니다.";
            // Kept even when zero rows were read, so the caller still has the summary if the user
            // closes the window.
            LastMessage = note;

            // Zero rows read on both lists does not close the form automatically; closing it by
            // hand still returns the empty lists for matching.
            if ((PurchaseRows?.Count ?? 0) == 0 && (SaleRows?.Count ?? 0) == 0)
            {
                SetStatus("⚠ 사이트 목록에서 0행을 읽었습니다 — 화면에서 직접 [조회]해 목록이 나오면 [📋 현재 표 가져오기], 안 나오면 [🔎 화면 진단]을 보내 주세요. 창을 닫으면 0줄로 대조합니다.", UiTheme.Warning);
                return;
            }

            SetStatus(note, UiTheme.Success);

            // Let the result stay on screen briefly before the window closes.
            var close = new System.Windows.Forms.Timer { Interval = 1500 };
            close.Tick += (_, _) =>
            {
                close.Stop();
                close.Dispose();
                if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); }
            };
            close.Start();
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// One whole trade: navigate → search+wait → read pages → read details.
    /// Returns null only when the list could not be read; a changed date range
    /// or an unread non-empty list is reported through _mismatch.
    /// </summary>
    private async Task<List<MeatSiteRow>?> FetchOneAsync(string trade, string urlPart, string[] labels)
    {
        // Walks one trade through opening the menu, setting the dates, searching, checking the
        // period and reading every page with its details.
        SetStatus($"{trade}관리 화면으로 이동하는 중…", Color.FromArgb(29, 78, 216));
        if (!await OpenMenuAsync(urlPart, labels))
        {
            SetStatus($"{trade}관리 메뉴를 찾지 못했습니다.", UiTheme.Warning);
            return null;
        }

        // Wait until the page's own search function has loaded before touching dates/search.
        await Task.Delay(800);
        // Waits up to about 20 s for the list screen's own script and date box to exist before
        // touching them.
        await WaitListReadyAsync(trade);

        // Same shape as PeriodScript's output, start value, "~", end value with no spaces, so the
        // two can be compared as plain strings.
        var want = $"{_from:yyyy-MM-dd}~{_to:yyyy-MM-dd}";

        // Write the on-screen filters on the page itself.
        var dates = await Js(MeatwatchScripts.SetSearchForm(_from, _to));
        // A "set:" prefix means SetSearchForm found the search form; otherwise the older period
        // fields are written, and then neither the settling step nor the period recheck runs.
        if (!dates.StartsWith("set:", StringComparison.Ordinal))
        {
            // Screens without the search form get the older period fields.
            dates = await Js(MeatwatchScripts.SetPeriod(_from, _to));
        }
        else
        {
            // The calendar may rewrite the start date: re-pick until it holds still.
            await SetDatesSettledAsync(want);
        }
        SetStatus($"기간 {_from:yyyy-MM-dd} ~ {_to:yyyy-MM-dd} 조회하는 중… ({(dates.StartsWith("set:", StringComparison.Ordinal) ? "기간 넣음" : "기간 칸 못 찾음 — 화면 기본 기간")})", Color.FromArgb(29, 78, 216));
        // Neither a clicked button nor the page's search function worked, so the trade counts as
        // unread and returns null.
        if (!await SearchAsync())
        {
            return null;
        }

        // The search button reloads the list asynchronously — reading at once
        // could catch the previous page's table.
        await Task.Delay(2500);
        // Records how the rows were obtained; FetchAllAsync shows this in its summary.
        FetchSource = "목록+품목정보";

        // If the site snapped the period back to another range, write it again and search once more.
        string? first = null;
        if (dates.StartsWith("set:", StringComparison.Ordinal))
        {
            first = await WaitPeriodShownAsync();
            // PeriodScript always returns a "~", so a result without one means the script itself
            // failed; in that case no second search is tried.
            if (first != want && first!.Contains('~'))
            {
                SetStatus("사이트가 기간을 " + first.Replace("~", " ~ ") + "(으)로 되돌려 다시 넣고 조회하는 중…", Color.FromArgb(29, 78, 216));
                await Js(MeatwatchScripts.SetSearchForm(_from, _to));
                await SetDatesSettledAsync(want);
                if (!await SearchAsync())
                {
                    return null;
                }

                await Task.Delay(2500);
                FetchSource = "목록+품목정보 · 두 번째 조회";
            }
        }

        // Reads whatever the search produced; a null result here means no list table appeared on
        // the first page.
        var rows = await ReadListPagesAsync(trade);

        // The site moved the visible dates away from the ones this run filled in:
        // the run stops and says so.
        var finalRange = await Js(PeriodScript);
        // A result of just "~" (length 1) means neither date box exists and is not treated as a
        // change; an earlier mismatch, such as a list that could not be read, is kept instead.
        if (_mismatch.Length == 0 && finalRange.Length > 1 && finalRange.Contains('~') && finalRange != want)
        {
            _mismatch = $"사이트가 {trade} 기간을 {finalRange.Replace("~", " ~ ")}(으)로 바꿔 조회했습니다(앞 날짜는 빠짐) — 사이트 달력에서 시작일을 직접 고르고 [조회]한 뒤";
        }

        return rows;
    }

    private async Task WaitListReadyAsync(string trade)
    {
        SetStatus($"{trade}관리 화면 준비를 기다리는 중…", Color.FromArgb(29, 78, 216));
        string last = "";
        // Forty tries at 500 ms is about 20 s; last ends up holding the first missing prerequisite
        // the script named ('loading', 'jQuery', 'fn_search' or 'sdate'), or 'ok'.
        for (int i = 0; i < 40 && !IsDisposed; i++)
        {
            last = await Js(FunctionReadyScript);
            if (last == "ok")
                break;
            // The page, jQuery, fn_search and the date box must all exist first.
            await Task.Delay(500);
        }
        // Recorded for the diagnosis so a timeout shows what was still missing.
        _searchTrace.Add($"{DateTime.Now:HH:mm:ss} 화면 준비={(last.Length == 0 ? "(빈 값)" : last)}");

        await Task.Delay(500);
    }

    /// <summary>
    /// Presses the screen's [조회] button; falls back to the page's own search function.
    /// </summary>
    private async Task<bool> SearchAsync()
    {
        // Two attempts, about 1.4 s, before falling back to the page's own search function.
        var clicked = await ClickAsync("조회", true, 2);
        _searchTrace.Add($"{DateTime.Now:HH:mm:ss} [조회] 단추={(clicked ? "누름" : "못 찾음")}");
        // The fallback runs only when no button could be clicked, so the search is never started
        // twice.
        return clicked || await SearchFallbackAsync();
    }

    /// <summary>
    /// Calls the site's own fn_search(1) the same way its buttons do, when no
    /// [조회] button could be clicked.
    /// </summary>
    private async Task<bool> SearchFallbackAsync()
    {
        return await Js(SearchFallbackScript) == "called";
    }

    /// <summary>
    /// Re-writes the period fields until two readings in a row hold the asked
    /// range (at most ten tries), so the list search covers exactly that range.
    /// The caller compares the final range and names any mismatch.
    /// </summary>
    private async Task SetDatesSettledAsync(string want)
    {
        // Picks the dates through the calendar, then writes the form fields directly as well.
        await PickDatesAsync();
        await Js(MeatwatchScripts.SetSearchForm(_from, _to));

        var stable = 0;
        // Stops after two matching readings in a row, or after ten rounds of 1.5 s (15 s) at most;
        // a reading that differs resets the count and writes the dates again.
        for (int i = 0; i < 10 && !IsDisposed && stable < 2; i++)
        {
            await Task.Delay(1500);
            var now = await Js(PeriodScript);
            if (now == want)
            {
                stable++;
            }
            else
            {
                // Only the first change is traced, so a repeating calendar does not flood the
                // diagnosis.
                if (i == 0) _searchTrace.Add($"{DateTime.Now:HH:mm:ss} 넣은 기간이 {now}(으)로 바뀜");
                stable = 0;
                await PickDatesAsync();
                await Js(MeatwatchScripts.SetSearchForm(_from, _to));
            }
        }
        // Records the period as it stands just before searching, whether or not it settled.
        _searchTrace.Add($"{DateTime.Now:HH:mm:ss} 조회 직전 기간={await Js(PeriodScript)}");
    }

    /// <summary>
    /// Waits until the site is no longer in its "processing" state and the list
    /// table is on screen. Up to 25 s, then returns whatever period is shown.
    /// </summary>
    private async Task<string> WaitPeriodShownAsync()
    {
        // Becomes true once the processing notice has appeared, which shows a search actually
        // started.
        var sawBusy = false;
        for (int i = 0; i < 50 && !IsDisposed; i++)
        {
            var busy = await Js(SearchBusyScript) == "1";
            sawBusy |= busy;
            // Also requires the list table to be present before stopping; 50 ticks of 500 ms give
            // the 25 s ceiling.
            if (!busy && (sawBusy || i >= 12))    // quiet after the busy popup appeared, or 12+ settle ticks
            {
                var rows = await Js(ListTableScript);
                if (rows.Length > 0) break;
            }
            await Task.Delay(500);
        }

        return await Js(PeriodScript);
    }

    /// <summary>
    /// Sets the two date filters: the page's own jQuery calendar first, otherwise
    /// opens the calendar and clicks toward the day.
    /// </summary>
    private async Task PickDatesAsync()
    {
        // The start box receives _from and the end box receives _to.
        foreach (var (id, date) in new[] { ("sdate", _from), ("edate", _to) })
        {
            if (IsDisposed) return;
            var viaJq = await Js(MeatwatchScripts.PickDate(id, date));
            // A "jq:" answer means the page's own datepicker accepted the date, so the manual
            // calendar clicks are skipped.
            if (viaJq.StartsWith("jq:", StringComparison.Ordinal)) continue;
            // If the calendar for this box cannot be opened, this box is left as it is and the
            // next one is tried.
            if (await Js(MeatwatchScripts.OpenCalendar(id)) != "clicked") continue;
            for (int i = 0; i < 4 && !IsDisposed; i++)
            {
                await Task.Delay(500);
                // Clicks again while the script answers "changed", at most four times with 500 ms
                // pauses, and stops on any other answer.
                if (await Js(MeatwatchScripts.ClickCalendarDay(date)) != "changed") break;
            }
            await Task.Delay(400);
        }
    }

    /// <summary>
    /// Reads every page of the visible list table, then each row's per-item
    /// detail layer.
    /// </summary>
    private async Task<List<MeatSiteRow>?> ReadListPagesAsync(string trade)
    {
        // At most 30 pages are read.
        var all = new List<MeatSiteRow>();
        var seenPages = new HashSet<string>();
        for (var page = 1; page <= 30 && !IsDisposed; page++)
        {
            var html = await Js(ListTableScript);
            // An empty table on the first page means there is no list (null); on a later page the
            // rows gathered so far are returned.
            if (html.Length == 0) return page == 1 ? null : all;
            var heads = MeatwatchRows.ListFromTable(TabularReader.ReadHtmlTable(html));

            // Only the first page waits, up to 15 s, because the list can still be reloading right
            // after the search.
            if (page == 1 && heads.Count == 0)
            {
                // The list may still be reloading: wait for its rows.
                for (var t = 0; t < 30 && !IsDisposed && heads.Count == 0; t++)
                {
                    await Task.Delay(500);
                    html = await Js(ListTableScript);
                    heads = html.Length == 0 ? new() : MeatwatchRows.ListFromTable(TabularReader.ReadHtmlTable(html));
                }
            }

            // A page that did not advance would loop forever — compare content.
            var sig = string.Join("|", heads.Select(h => h.Date.ToString() + h.No + h.Partner));
            // The signature is built from date, number and partner of every row; a page whose
            // signature was already seen ends the loop.
            if (!seenPages.Add(sig)) break;

            for (var i = 0; i < heads.Count && !IsDisposed; i++)
            {
                SetStatus($"{trade} {page}쪽 {i + 1}/{heads.Count}줄 품목정보 읽는 중… ({heads[i].Date:yyyy-MM-dd} {heads[i].Partner})", Color.FromArgb(29, 78, 216));
                // A row whose detail cannot be opened is skipped and adds no rows.
                if (await Js(MeatwatchScripts.ClickDetail(i)) != "clicked") continue;

                // Waiting for the layer's own table keeps the reads sequential.
                string layer = "";
                // Local function so the wait's condition can also keep the table it found in
                // layer.
                async Task<bool> layerReadyAsync()
                {
                    layer = await Js(OpenedLayerScript);
                    return layer.Length > 0;
                }
                // The wait's result is not checked; if no layer appears within 6 s, layer stays
                // empty and FromDetail receives an empty string.
                await WaitUntilAsync(layerReadyAsync, 6);
                all.AddRange(MeatwatchRows.FromDetail(layer, heads[i]));

                // The layer is closed and given 400 ms so the next row's click does not read the
                // previous layer.
                await Js(CloseLayerScript);
                await Task.Delay(400);
            }

            // A missing next-page link ends the loop; the 2.2 s pause lets the next page load
            // before it is read.
            if (await Js(MeatwatchScripts.ClickPage(page + 1)) != "clicked") break;
            await Task.Delay(2200);
        }

        // If nothing was read but the page's list title reports a count such as "[ 1,234 건", the
        // digits become 1234 and the run is flagged as a mismatch.
        if (all.Count == 0 && int.TryParse(await Js(TotalCountScript), out var total) && total > 0)
        {
            _mismatch = $"사이트 {trade} 목록은 {total}건인데 바로장부가 한 줄도 읽지 못했습니다";
        }

        return all;
    }

    /// <summary>
    /// Reads whichever table is on screen — used when the sender clicks 「📋 현재 표
    /// 가져오기」. A trade list is read page by page with its details; otherwise
    /// every table holding '이력번호' is read.
    /// </summary>
    private async Task ReadVisibleTableAsync()
    {
        List<MeatSiteRow> rows;
        // When a trade list table is on screen it is read page by page with details; "목록" only
        // labels the status text.
        if ((await Js(ListTableScript)).Length > 0)
        {
            rows = await ReadListPagesAsync("목록") ?? new List<MeatSiteRow>();
        }
        else
        {
            // Otherwise the innermost tables mentioning the history number are collected from
            // every frame.
            rows = MeatwatchRows.FromHtml(await Js(HistoryTablesScript));
        }

        // Frame URLs decide where the rows go: a sale list URL fills SaleRows, anything else fills
        // PurchaseRows.
        var url = await Js(AllFramePathsScript);
        if (rows.Count == 0)
        {
            SetStatus("이 화면에서 '이력번호' 칸이 있는 표를 찾지 못했습니다 — [조회]를 먼저 누르세요.", UiTheme.Warning);
            return;
        }

        if (url.Contains("selectSelngList", StringComparison.OrdinalIgnoreCase)) SaleRows = rows;
        else PurchaseRows = rows;
        FetchSource = "화면 표(직접 조회)";
        SetStatus($"✅ 화면 표에서 {rows.Count}행을 읽었습니다 — 창을 닫으면 대조합니다.", UiTheme.Success);
    }

    /// <summary>
    /// Saves a file the site downloads into the day's folder and reads its rows
    /// once the download completes.
    /// </summary>
    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            // Keeps the site's suggested file name and falls back to a fixed name when there is
            // none.
            var name = Path.GetFileName(e.ResultFilePath);
            if (string.IsNullOrWhiteSpace(name)) name = "목록.xls";
            // The download is saved under today's folder, with a timestamp prefix so repeated
            // downloads never overwrite each other.
            var path = Path.Combine(MeatwatchFile.Folder(DateTime.Today), $"사이트자료_{DateTime.Now:yyyyMMdd_HHmmss}_{name}");
            e.ResultFilePath = path;
            // Handled hides WebView2's own download UI.
            e.Handled = true;
            // Captured now, so a later change to _downloadFor does not affect this download.
            var trade = _downloadFor;
            var op = e.DownloadOperation;
            op.StateChanged += (_, _) =>
            {
                // Only a completed download is read; interrupted downloads are ignored.
                if (op.State != CoreWebView2DownloadState.Completed) return;
                // The file is read and the status updated through BeginInvoke, on the form's
                // thread.
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var rows = MeatwatchRows.FromTable(TabularReader.Read(op.ResultFilePath));
                        if (!string.IsNullOrEmpty(trade)) _downloaded = rows;
                        SetStatus($"받은 파일 {Path.GetFileName(op.ResultFilePath)} — {rows.Count}줄", UiTheme.Success);
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read still replaces the previous rows with an
                        // empty list.
                        if (!string.IsNullOrEmpty(trade)) _downloaded = new();
                        SetStatus("받은 파일을 읽지 못했습니다: " + ex.Message, UiTheme.Warning);
                    }
                }));
            };
        }
        catch (Exception ex)
        {
            SetStatus("다운로드 처리 실패: " + ex.Message, UiTheme.DangerDark);
        }
    }

    // ------------------------------------------------------------ bulk upload

    /// <summary>
    /// Opens the 거래내역 일괄등록(엑셀) screen so the sender can pick the exported
    /// 신고 file and run the site's own 파일읽기. Nothing here presses the
    /// site's [일괄등록] button.
    /// </summary>
    private async Task OpenUploadAsync()
    {
        // Login comes first; if it fails the status already says why and nothing else happens.
        if (!await EnsureLoginAsync()) return;

        SetStatus("거래내역 > 일괄등록(엑셀) 화면으로 이동하는 중…", Color.FromArgb(29, 78, 216));
        // The upload screen is found by its page path, with the menu label as the fallback.
        var opened = await OpenMenuAsync("insertSelDelngTrnsmisRegistPage", ["일괄등록(엑셀)"]);

        // Put the 신고 file's location on the clipboard right away so it can be
        // pasted into the native file dialog.
        try { Clipboard.SetText(_uploadFile); } catch (Exception) { }

        // Started before the menu outcome is known, so the file dialog is filled even if the user
        // reaches the screen by hand.
        ArmFileDialogAutoFill();
        ShowHint($"📋 파일 위치를 복사했습니다 — [파일 선택] 창에서 Ctrl+V → [열기] → [파일읽기]   ({_uploadTrade} 파일: {Path.GetFileName(_uploadFile)})");

        // Frame diagnostics are captured here so the diagnosis can show where the menu search
        // stopped.
        if (!opened)
        {
            _lastDiagnosis = await Js(FrameDiagnosticsScript);
            SetStatus("일괄등록 화면을 찾지 못했습니다 — 위쪽 [거래내역] → [일괄등록(엑셀)]을 직접 눌러 주세요. 막히면 [🔎 화면 진단].", UiTheme.Warning);
        }
        else
        {
            SetStatus("파일을 고르고 [파일읽기]를 누르면 정상·오류 건수를 여기 보여 드립니다. 확인 후 [일괄등록]은 직접 누르세요.", Color.FromArgb(29, 78, 216));
        }

        // Read the screen's own feedback back out of it while the window is open.
        _poll = new System.Windows.Forms.Timer { Interval = 1500 };
        // The timer runs until the form closes; PollOnceAsync itself skips overlapping ticks.
        _poll.Tick += async (_, _) => await PollOnceAsync();
        _poll.Start();
    }

    /// <summary>
    /// Watches for the native file dialog opened from the page and hands it the
    /// export the sender asked for. Stops itself once filled, when the form is
    /// gone, or after five minutes.
    /// </summary>
    private void ArmFileDialogAutoFill()
    {
        // With no file to upload there is nothing to fill, so no watch timer is created.
        if (_uploadFile.Length == 0) return;
        // Deadline for the watch, five minutes from now.
        var until = DateTime.Now.AddMinutes(5);
        _fileDialogWatch = new System.Windows.Forms.Timer { Interval = 350 };
        _fileDialogWatch.Tick += (_, _) =>
        {
            if (DateTime.Now > until || IsDisposed)
            {
                _fileDialogWatch.Stop();
                return;
            }
            // Looks for a file dialog owned by this form's window; zero means none is open yet.
            var dialog = FileDialogAutoFill.FindDialog(Handle);
            // The timer stops only after a fill succeeds; a failed fill is retried on the next 350
            // ms tick.
            if (dialog != IntPtr.Zero && FileDialogAutoFill.FillAndOpen(dialog, _uploadFile))
            {
                _fileDialogWatch.Stop();
                ShowHint("📎 신고 파일을 선택했습니다 — 이제 [파일읽기]를 누르세요 (" + Path.GetFileName(_uploadFile) + ")");
            }
        };
        _fileDialogWatch.Start();
    }

    /// <summary>
    /// Reads the screen's own validation result so the sender sees the site's
    /// verdict (정상 / 오류 counts and error rows), and afterwards watches for
    /// the site's registration-complete text. Read-only: nothing is clicked.
    /// </summary>
    private async Task PollOnceAsync()
    {
        // Skips the tick when another poll is running, the browser is not ready, or the form is
        // gone.
        if (_polling || !_ready || IsDisposed) return;
        _polling = true;
        try
        {
            // The script returns a JSON object; with found:false it carries no counts.
            var json = await Js(ValidationResultScript);
            var v = MeatwatchValidation.Parse(json);
            // A result counts only when its row count is non-empty and not "0", so an upload
            // screen with no file read yet changes nothing.
            if (v is not null && v.Rows.Length > 0 && v.Rows != "0")
            {
                _validationSeen = true;
                LastValidation = v.Text;
                // Any error count above zero switches the status to the danger colour and shows
                // the error rows.
                var bad = v.ErrorCount > 0;
                SetStatus(bad
                    ? "⚠ 파일 검증: " + v.Text + " — 오류 행을 아래에서 확인하세요. 오류가 있으면 [일괄등록]하지 마세요."
                    : "파일 검증: " + v.Text + " — 아직 신고 완료가 아닙니다. 확인 후 [일괄등록]을 직접 누르세요.",
                    bad ? UiTheme.DangerDark : Color.FromArgb(29, 78, 216));
                // The panel gets the script's error lines (at most 40) and grows to 130 pixels, or
                // collapses to 0 when there are none.
                _errors.Text = bad ? string.Join(Environment.NewLine, v.Errors) : "";
                _errors.Height = bad ? 130 : 0;
            }

            // After the sender's [일괄등록] the page shows the site's own verdict text.
            if (_validationSeen && !SiteSaidDone)
            {
                // One page query per word, stopping at the first word found on the page.
                foreach (var word in MeatwatchScripts.SuccessWords)
                {
                    if (await Js(MeatwatchScripts.PageContains(word)) == "1")
                    {
                        NoteSiteDone(word);
                        break;
                    }
                }
            }

        }
        finally { _polling = false; }
    }

    /// <summary>
    /// Records that the site itself confirmed registration. This only records:
    /// the 신고 완료 mark is always set by the sender.
    /// </summary>
    private void NoteSiteDone(string evidence)
    {
        // Only records what the site showed; nothing here marks the filing as complete.
        SiteSaidDone = true;
        LastMessage = evidence;
        ShowHint("✅ 사이트가 등록 완료 글을 보였습니다 — 사이트 목록에서 확인한 뒤, 이 창을 닫고 [④ 신고 완료 표시]를 누르세요.");
        SetStatus("사이트 글: \"" + evidence + "\" — 신고 완료 표시는 자동으로 하지 않습니다.", UiTheme.Success);
    }

    /// <summary>
    /// Shows a site JavaScript dialog (alert/confirm) so the sender sees what the
    /// site reports; each message is also recorded for 화면 진단.
    /// </summary>
    private void OnScriptDialog(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // The deferral keeps the site's dialog pending until the user has answered on the form's
        // thread.
        var deferral = e.GetDeferral();
        // Message and kind are copied before BeginInvoke so the queued action reads stable values.
        var message = e.Message ?? "";
        var kind = e.Kind;

        BeginInvoke(new Action(() =>
        {
            try
            {
                _siteMessages.Add(message);
                // An alert is accepted only after the user closes the message box, and is taken as
                // completion only once a validation has been seen.
                if (kind == CoreWebView2ScriptDialogKind.Alert)
                {
                    MessageBox.Show(this, message, "사이트 알림");
                    e.Accept();
                    if (_validationSeen && MeatwatchScripts.SuccessWords.Any(message.Contains))
                    {
                        NoteSiteDone(message);
                    }
                }
                else if (kind == CoreWebView2ScriptDialogKind.Beforeunload)
                {
                    e.Accept();
                }
                else
                {
                    // The site is asking something — hand the decision to
                    // whoever is driving the PC rather than picking for them.
                    var answer = MessageBox.Show(this, message + "\n\n(사이트가 묻는 창입니다 — 직접 선택하세요)", "사이트 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Choosing No never calls Accept, so completing the deferral leaves the site's
                    // question cancelled.
                    if (answer == DialogResult.Yes)
                    {
                        // For a prompt dialog this answers with the site's own default text.
                        e.ResultText = e.DefaultText;
                        e.Accept();
                    }
                }
            }
            finally { deferral.Complete(); }
        }));
    }

    // -------------------------------------------------------------------- misc

    /// <summary>
    /// Collects the frame layout, search trace and site messages, copies them to
    /// the clipboard and shows the start of it.
    /// </summary>
    private async Task ShowDiagnosisAsync()
    {
        // Gathers a fresh frame diagnosis at the moment of the request.
        var diagnosis = await Js(FrameDiagnosticsScript);

        // The text holds the current URL, the last six trace entries, the frame layout, the last
        // ten site messages and the diagnosis kept from an automatic run.
        var lines = $"현재 주소: {_web.Source}\n"
            + (_searchTrace.Count > 0 ? $"[조회 기록] {string.Join(" / ", _searchTrace.TakeLast(6))}\n" : "")
            + "\n" + diagnosis
            + (_siteMessages.Count > 0 ? $"\n\n[사이트 알림 글]\n{string.Join("\n", _siteMessages.TakeLast(10))}" : "")
            + (!string.IsNullOrEmpty(_lastDiagnosis) ? $"\n\n[직전 자동 이동 결과]\n{_lastDiagnosis}" : "");

        try { Clipboard.SetText(lines); } catch (Exception) { /* clipboard may be locked by another app */ }

        // Only the first 3500 characters are shown; the full text is on the clipboard.
        MessageBox.Show(this, (lines.Length > 3500 ? lines[..3500] + "\n…" : lines) + "\n\n(전체 내용을 클립보드에 복사했습니다 — 붙여넣어 알려 주시면 맞춰 드립니다)", "화면 진단");
    }

    private void EditAccount()
    {
        using var dialog = new MeatwatchAccountDialog(_db);
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            SetStatus("계정을 저장했습니다 — [🔐 자동 로그인]을 눌러 보세요.", UiTheme.Success);
        }
    }

    private void GoToLoginPage()
    {
        // Before WebView2 is ready there is nothing to navigate, so the call does nothing.
        if (_ready)
        {
            _web.CoreWebView2.Navigate(LoginPageUrl);
        }
    }

    /// <summary>
    /// An async void event handler, so exceptions that escape InitAsync are not caught here;
    /// InitAsync catches its own.
    /// </summary>
    private async void OnLoad(object? sender, EventArgs e)
    {
        await InitAsync();
    }

    private void OnFormClosed(object? sender, FormClosedEventArgs e)
    {
        // Both timers are stopped and disposed when the window closes, so no tick runs against a
        // closed form.
        _poll?.Stop();
        _poll?.Dispose();
        _fileDialogWatch?.Stop();
        _fileDialogWatch?.Dispose();
    }

    // ----------------------------------------------------------------- scripts

    private const string LoginPageUrl = "https://www.meatwatch.go.kr/biz/cs/mbr/CnsmrIdLoginPage.do";

    /// <summary>
    /// Walks the window and every frame it can reach, skipping frames that throw on access; returns
    /// '1' when some document has a userId box and a password input.
    /// </summary>
    private const string ProbeLoginFormScript = "(function(){\r\n  var docs = [];\r\n  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n  for (var d = 0; d < docs.length; d++) { if (docs[d].getElementById('userId') && docs[d].querySelector('input[type=password]')) { return '1'; } }\r\n  return '0';\r\n})();";

    /// <summary>
    /// Returns '1' only while the id_confirm element exists in some frame and is visible, that is,
    /// it has an offset parent and its display is not none.
    /// </summary>
    private const string ConsentStateScript = "(function(){\r\n  var docs = [];\r\n  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n  for (var k = 0; k < docs.length; k++) {\r\n    var l = docs[k].getElementById('id_confirm');\r\n    if (l && l.offsetParent !== null && getComputedStyle(l).display !== 'none') { return '1'; }\r\n  }\r\n  return '0';\r\n})();";

    /// <summary>
    /// Ticks the agreement box, setting checked directly if the click did not stick, then presses
    /// the confirm button; answers 'agreed', or 'no-layer' when either element is missing in every
    /// frame.
    /// </summary>
    private const string ConfirmConsentScript = "(function(){\r\n  var docs = [];\r\n  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n  for (var k = 0; k < docs.length; k++) {\r\n    var box = docs[k].getElementById('agreement');\r\n    var yes = docs[k].getElementById('____confirm_yes____');\r\n    if (!box || !yes) { continue; }\r\n    if (!box.checked) { box.click(); }\r\n    if (!box.checked) { box.checked = true; }\r\n    yes.click();\r\n    return 'agreed';\r\n  }\r\n  return 'no-layer';\r\n})();";

    /// <summary>
    /// Joins the body text of every reachable frame, collapses whitespace and keeps the first 20000
    /// characters.
    /// </summary>
    private const string DocumentTextScript = "(function(){\r\n  var docs = [];\r\n  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n  var out = '';\r\n  for (var k = 0; k < docs.length; k++) { try { out += ' ' + (docs[k].body ? docs[k].body.innerText : ''); } catch (e) {} }\r\n  return out.replace(/\\s+/g, ' ').slice(0, 20000);\r\n})();";

    /// <summary>
    /// Describes each frame under a path such as top&gt;0&gt;1: element counts, the first 1200 body
    /// characters, up to 90 short leaf texts, up to 60 input and select fields (password boxes left
    /// out), up to six search buttons, and datepicker state. Cross-origin frames are listed only as
    /// inaccessible, and any thrown error is returned as 'error:' plus the message.
    /// </summary>
    private const string FrameDiagnosticsScript =
        "(function(){\r\n" +
        "  try {\r\n" +
        "    var frames = [];\r\n" +
        "    (function collect(w, path){\r\n" +
        "      var d = null;\r\n" +
        "      try { d = w.document; } catch (e) { frames.push({path: path, url: '(다른 출처 — 접근 불가)', texts: []}); return; }\r\n" +
        "      if (!d) { return; }\r\n" +
        "      var q = function(s){ return d.querySelectorAll(s).length; };\r\n" +
        "      var counts = { all: q('*'), a: q('a'), button: q('button'), input: q('input'), div: q('div'), li: q('li'), span: q('span'), td: q('td'), canvas: q('canvas') };\r\n" +
        "      var body = '';\r\n" +
        "      try { body = (d.body && d.body.innerText ? d.body.innerText : '').replace(/\\s+/g, ' ').trim().slice(0, 1200); } catch (e) {}\r\n" +
        "      var shadow = 0;\r\n" +
        "      try { var every = d.querySelectorAll('*'); for (var s = 0; s < every.length; s++) { if (every[s].shadowRoot) { shadow++; } } } catch (e) {}\r\n" +
        "      var texts = [];\r\n" +
        "      var all = d.querySelectorAll('a, button, input[type=button], input[type=submit], li, span, td, div');\r\n" +
        "      for (var i = 0; i < all.length && texts.length < 90; i++) {\r\n" +
        "        var e = all[i];\r\n" +
        "        if (e.children && e.children.length > 0 && e.tagName !== 'A' && e.tagName !== 'BUTTON') { continue; }\r\n" +
        "        var t = (e.innerText || e.textContent || e.value || '').replace(/\\s+/g, ' ').trim();\r\n" +
        "        if (t && t.length <= 25 && texts.indexOf(t) < 0) { texts.push(t); }\r\n" +
        "      }\r\n" +
        "      // 2026-10-23 조회 칸 맞추기용 — 입력 칸(이름·id·종류·값, 비밀번호 칸은 빼고)과 '조회' 단추의 모양\r\n" +
        "      var inputs = [];\r\n" +
        "      var ins = d.querySelectorAll('input, select');\r\n" +
        "      for (var n = 0; n < ins.length && inputs.length < 60; n++) {\r\n" +
        "        var el = ins[n];\r\n" +
        "        if ((el.type || '').toLowerCase() === 'password') { continue; }\r\n" +
        "        var val = String(el.value || '').slice(0, 30);\r\n" +
        "        inputs.push((el.tagName || '').toLowerCase() + ':' + (el.type || '') + ' name=' + (el.name || '') + ' id=' + (el.id || '') + ' = ' + val + (el.offsetParent === null ? ' (숨김)' : ''));\r\n" +
        "      }\r\n" +
        "      var search = [];\r\n" +
        "      var cands = d.querySelectorAll('a, button, input[type=button], span');\r\n" +
        "      for (var m = 0; m < cands.length && search.length < 6; m++) {\r\n" +
        "        var c = cands[m];\r\n" +
        "        var ct = (c.innerText || c.textContent || c.value || '').replace(/\\s+/g, '');\r\n" +
        "        if (ct === '조회') { search.push(String(c.outerHTML || '').replace(/\\s+/g, ' ').slice(0, 220) + (c.offsetParent === null ? ' (숨김)' : '')); }\r\n" +
        "      }\r\n" +
        "      // 0.588 기간 달력 맞추기용 — 조회 함수 앞부분, jQuery 달력 여부, 기간 칸 둘레\r\n" +
        "      var cal = '';\r\n" +
        "      try {\r\n" +
        "        var wj = w.jQuery;\r\n" +
        "        cal = 'jQuery=' + (wj ? (wj.fn && wj.fn.jquery) : '없음') + ' datepicker=' + (wj && wj.datepicker ? '있음' : '없음');\r\n" +
        "        var sd = d.getElementById('sdate');\r\n" +
        "        if (sd) { cal += ' sdate달력=' + (wj && wj(sd).hasClass('hasDatepicker') ? '예' : '아니오'); }\r\n" +
        "      } catch (e) { cal += ' (오류 ' + e.message + ')'; }\r\n" +
        "      var u = '';\r\n" +
        "      try { u = d.location ? d.location.href : ''; } catch (e) { u = '(주소 확인 불가)'; }\r\n" +
        "      frames.push({path: path, url: u, counts: counts, texts: texts, body: body, shadow: shadow, inputs: inputs, search: search, cal: cal});\r\n" +
        "      for (var k = 0; k < w.frames.length; k++) { try { collect(w.frames[k], path + '>' + k); } catch (e) {} }\r\n" +
        "    })(window, 'top');\r\n" +
        "    var lines = ['프레임 ' + frames.length + '개'];\r\n" +
        "    for (var i = 0; i < frames.length; i++) {\r\n" +
        "      var f = frames[i];\r\n" +
        "      lines.push('');\r\n" +
        "      lines.push('[' + f.path + '] ' + (f.url || '(주소 없음)'));\r\n" +
        "      if (f.counts) {\r\n" +
        "        lines.push('  요소: 전체=' + f.counts.all + ' a=' + f.counts.a + ' button=' + f.counts.button + ' input=' + f.counts.input\r\n" +
        "          + ' div=' + f.counts.div + ' li=' + f.counts.li + ' span=' + f.counts.span + ' td=' + f.counts.td + ' canvas=' + f.counts.canvas + ' shadow=' + (f.shadow || 0));\r\n" +
        "      }\r\n" +
        "      if (f.cal) { lines.push('  기간달력: ' + f.cal); }   // 진단 창이 3500자에서 잘려도 보이게 앞쪽에\r\n" +
        "      lines.push('  본문글자: ' + (f.body ? f.body : '(없음)'));\r\n" +
        "      lines.push('  클릭후보: ' + (f.texts && f.texts.length ? f.texts.join(' | ') : '(없음)'));\r\n" +
        "      if (f.inputs && f.inputs.length) { lines.push('  입력칸: ' + f.inputs.join(' ; ')); }\r\n" +
        "      if (f.search && f.search.length) { lines.push('  조회단추: ' + f.search.join(' ;; ')); }\r\n" +
        "    }\r\n" +
        "    return lines.join('\\n');\r\n" +
        "  } catch (e) { return 'error:' + e.message; }\r\n" +
        "})();";

    /// <summary>
    /// Looks only at the top document and names the first missing prerequisite in a fixed order:
    /// page load, jQuery, fn_search, then the sdate box.
    /// </summary>
    private const string FunctionReadyScript = "(function(){var w=window;if(document.readyState!=='complete')return 'loading';if(!w.jQuery)return 'jQuery';if(typeof w.fn_search!=='function')return 'fn_search';if(!document.getElementById('sdate'))return 'sdate';return 'ok';})()";

    /// <summary>
    /// Answers 'called' after running fn_search(1), 'error:' plus the message if it threw, or
    /// 'none' when no such function exists.
    /// </summary>
    private const string SearchFallbackScript = "(function(){try{if(typeof fn_search==='function'){fn_search(1);return 'called';}}catch(e){return 'error:'+e.message;}return 'none';})()";

    /// <summary>
    /// Reads only the top document; a missing box contributes an empty side, so the result always
    /// contains "~".
    /// </summary>
    private const string PeriodScript = "(function(){\r\n  var s = document.getElementById('sdate'), e = document.getElementById('edate');\r\n  return (s ? s.value : '') + '~' + (e ? e.value : '');\r\n})();";

    /// <summary>
    /// Answers '1' while the page text contains the processing notice.
    /// </summary>
    private const string SearchBusyScript = "(function(){var t=(document.body&&document.body.innerText)||'';return t.indexOf('처리중에 있습니다')>=0?'1':'';})()";

    /// <summary>
    /// Returns the first table whose header (or first row), with whitespace removed, holds the
    /// purchase-number or sale-number heading.
    /// </summary>
    private const string ListTableScript = "(function(){\r\n  var ts = document.querySelectorAll('table');\r\n  for (var i = 0; i < ts.length; i++) {\r\n    var head = (ts[i].tHead ? ts[i].tHead.innerText : (ts[i].rows.length ? ts[i].rows[0].innerText : '')).replace(/\\s/g, '');\r\n    if (head.indexOf('매입번호') >= 0 || head.indexOf('매출번호') >= 0) { return ts[i].outerHTML; }\r\n  }\r\n  return '';\r\n})();";

    /// <summary>
    /// Searches from the last table backwards for a visible one that mentions history number and
    /// weight but neither list-number heading, so the open detail layer is found rather than the
    /// list itself.
    /// </summary>
    private const string OpenedLayerScript = "(function(){\r\n  var ts = document.querySelectorAll('table');\r\n  for (var i = ts.length - 1; i >= 0; i--) {\r\n    var t = ts[i];\r\n    if (t.offsetParent === null) { continue; }\r\n    var txt = (t.innerText || '').replace(/\\s/g, '');\r\n    if (txt.indexOf('이력번호') >= 0 && txt.indexOf('중량') >= 0 && txt.indexOf('매입번호') < 0 && txt.indexOf('매출번호') < 0) { return t.outerHTML; }\r\n  }\r\n  return '';\r\n})();";

    /// <summary>
    /// Clicks the last visible link or button whose text is exactly the close word, so the topmost
    /// layer is closed first.
    /// </summary>
    private const string CloseLayerScript = "(function(){\r\n  var els = document.querySelectorAll('a, button');\r\n  for (var i = els.length - 1; i >= 0; i--) {\r\n    var t = (els[i].innerText || els[i].textContent || '').replace(/\\s/g, '');\r\n    if (t === '닫기' && els[i].offsetParent !== null) { els[i].click(); return 'closed'; }\r\n  }\r\n  return 'none';\r\n})();";

    /// <summary>
    /// Captures the bracketed count after the purchase or sale list title and strips its thousands
    /// separators.
    /// </summary>
    private const string TotalCountScript = "(function(){\r\n  var t = (document.body && document.body.innerText) || '';\r\n  var m = t.match(/(?:매입|매출)내역\\s*목록[^0-9\\[]*\\[\\s*([0-9,]+)\\s*건/);\r\n  return m ? m[1].replace(/,/g, '') : '';\r\n})();";

    /// <summary>
    /// Keeps only tables with no nested table inside, so an outer layout table is not read twice,
    /// and caps the joined HTML at 3,000,000 characters.
    /// </summary>
    private const string HistoryTablesScript = "(function(){\r\n  var docs = [];\r\n  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n  var out = [];\r\n  for (var d = 0; d < docs.length; d++) {\r\n    var ts = docs[d].querySelectorAll('table');\r\n    for (var i = 0; i < ts.length; i++) {\r\n      var txt = ts[i].innerText || '';\r\n      if (txt.indexOf('이력번호') >= 0 && ts[i].querySelectorAll('table').length === 0) { out.push(ts[i].outerHTML); }\r\n    }\r\n  }\r\n  return out.join('\\n').slice(0, 3000000);\r\n})();";

    /// <summary>
    /// Space-separated URLs of every reachable frame, used only to tell a sale list from a purchase
    /// list.
    /// </summary>
    private const string AllFramePathsScript = "(function(){var d=[];(function c(w){try{d.push(w.document.location.href);}catch(e){return;}for(var i=0;i<w.frames.length;i++){try{c(w.frames[i]);}catch(e){}}})(window);return d.join(' ');})()";

    /// <summary>
    /// Uses the first frame document that has a result summary or row count element. v returns the
    /// last non-empty value among elements whose id or name matches. Error rows come from tables
    /// headed by both the note and history-number columns, where the note cell is filled; otherwise
    /// rows mentioning an error or styled red are used, excluding rows that start with the total
    /// word, capped at 40 rows.
    /// </summary>
    private const string ValidationResultScript =
        "(function(){\r\n" +
        "  var docs = [];\r\n" +
        "  (function collect(w){ try { if (w.document) { docs.push(w.document); } } catch (e) { return; }\r\n" +
        "    for (var i = 0; i < w.frames.length; i++) { try { collect(w.frames[i]); } catch (e) {} } })(window);\r\n" +
        "  for (var d = 0; d < docs.length; d++) {\r\n" +
        "    var doc = docs[d];\r\n" +
        "    if (!doc.getElementById('resultSummary') && !doc.getElementById('rowCount')) { continue; }\r\n" +
        "    // 0.381 실측: 숨은 결과 칸이 두 벌(id·name 같음) — 비어 있지 않은 마지막 값을 쓴다\r\n" +
        "    function v(id) {\r\n" +
        "      var els = doc.querySelectorAll('[id=\"' + id + '\"], [name=\"' + id + '\"]');\r\n" +
        "      var out = '';\r\n" +
        "      for (var k = 0; k < els.length; k++) {\r\n" +
        "        var x = ((els[k].tagName === 'INPUT') ? els[k].value : (els[k].textContent || '')).trim();\r\n" +
        "        if (x) { out = x; }\r\n" +
        "      }\r\n" +
        "      return out;\r\n" +
        "    }\r\n" +
        "    var errors = [];\r\n" +
        "    // 검증 표(머리글 … 이력번호 … 비고): 비고 칸이 차 있는 줄 = 오류 줄\r\n" +
        "    var ts = doc.querySelectorAll('table');\r\n" +
        "    for (var ti = 0; ti < ts.length && errors.length < 40; ti++) {\r\n" +
        "      var trs = ts[ti].rows;\r\n" +
        "      if (!trs || trs.length < 2) { continue; }\r\n" +
        "      var head = [];\r\n" +
        "      for (var c = 0; c < trs[0].cells.length; c++) { head.push((trs[0].cells[c].innerText || '').replace(/\\s/g, '')); }\r\n" +
        "      var note = head.indexOf('비고');\r\n" +
        "      if (note < 0 || head.join('').indexOf('이력번호') < 0) { continue; }\r\n" +
        "      for (var r = 1; r < trs.length && errors.length < 40; r++) {\r\n" +
        "        var cell = trs[r].cells[note];\r\n" +
        "        var memo = cell ? (cell.innerText || '').trim() : '';\r\n" +
        "        if (memo) { errors.push((trs[r].innerText || '').replace(/\\s+/g, ' ').trim().slice(0, 400)); }\r\n" +
        "      }\r\n" +
        "    }\r\n" +
        "    if (errors.length === 0) {\r\n" +
        "      var rows = doc.querySelectorAll('tr');\r\n" +
        "      for (var i = 0; i < rows.length && errors.length < 40; i++) {\r\n" +
        "        var t = (rows[i].innerText || '').replace(/\\s+/g, ' ').trim();\r\n" +
        "        var cls = (rows[i].className || '') + ' ' + (rows[i].getAttribute('style') || '');\r\n" +
        "        if (t && (t.indexOf('오류') >= 0 || t.indexOf('에러') >= 0 || /error|red/i.test(cls)) && t.length < 400 && !/^전체/.test(t)) { errors.push(t); }\r\n" +
        "      }\r\n" +
        "    }\r\n" +
        "    return JSON.stringify({found: true, summary: v('resultSummary').replace(/\\s+/g, ' ').slice(0, 300), rowCount: v('rowCount'), successCount: v('successCount'),\r\n" +
        "      errorCount: v('errorCount'), totalAmount: v('totalAmount'), totalWeight: v('totalWeight'), errors: errors});\r\n" +
        "  }\r\n" +
        "  return JSON.stringify({found: false});\r\n" +
        "})();";
}
