/*
 * Finds, installs and launches a separate reporting program from the home screen. Open first looks
 * for the executable under the registry install location and then a default desktop folder; when
 * found, it refreshes a start pass from the license server and launches it. When missing and the
 * user agrees, InstallAndStartAsync reads latest.json, checks its addresses and hash, downloads a
 * verified installer, runs it silently, refreshes the pass and starts the executable it then
 * finds. A static _busy flag spans both paths so repeated clicks are dropped, and Ui routes
 * progress and message boxes to the owning control's thread.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace JalvaTec;

/// <summary>
/// 바로장부 홈의 '농할 실적보고' 버튼으로 농할 프로그램을 켠다. 설치돼 있으면 시작 통행증을 새로 받은 뒤
/// 실행하고, 없으면 설치기를 받아 조용히 설치한 뒤 켠다.
/// </summary>
internal static partial class NonghalLauncher
{
    public const string PageKey = "nonghal";

    internal const string LatestUrl = "https://downloads.example/latest.json";
    internal const string ExeName = "NonghalReport.exe";
    // Inno Setup AppId = {B7C0E6F2-3A41-4D88-9F2C-0E1A77C5D310}(HKCU) — 설치기와 이 코드의 공통 약속
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{B7C0E6F2-3A41-4D88-9F2C-0E1A77C5D310}_is1";
    internal const string DefaultFolderName = "농할 주간실적보고서 작성기 (C#)";   // 설치기 기본폴더(바탕화면)
    internal const string PinnedKey = "toolbar.nonghal_pinned";

    /// <summary>
    /// Set while a pass refresh or an install is in progress, and cleared in finally blocks so a
    /// failure still lets the next click through.
    /// </summary>
    private static bool _busy;

    /// <summary>
    /// One shared client serves both the manifest and the installer; the 15-minute timeout has to
    /// cover the whole download of about 180 MB, while the manifest request carries its own
    /// 20-second token.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromMinutes(15),
        DefaultRequestHeaders = { { "User-Agent", "BaroJangbu-NonghalLauncher" } },
    };

    // ------------------------------------------------------------------ 시작 통행증
    internal static string? PassFolderForTest;
    /// <summary>
    /// The pass file sits in a per-user local application data folder unless tests redirect it
    /// through PassFolderForTest.
    /// </summary>
    internal static string PassPath => Path.Combine(
        PassFolderForTest ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NonghalReport"),
        "baro_pass.json");

    // SHA256(UTF-8, "BJBNH|" + MachineGuid 소문자)의 16진 앞 32자(소문자). MachineGuid가 없으면 "".
    internal static string MachineTag(string? guidForTest = null)
    {
        // The guid is trimmed and lowercased before hashing, so registry casing or stray spaces do
        // not change the tag.
        string guid = guidForTest ?? ReadMachineGuid();
        guid = guid.Trim().ToLowerInvariant();
        if (guid.Length == 0) return "";
        // ToHexString returns uppercase, so the digest is lowercased before the first 32 hex
        // characters are kept, which are the first 16 of the 32 digest bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("BJBNH|" + guid))).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// Opens the 64-bit registry view explicitly, so a 32-bit process reads the native value rather
    /// than a redirected copy.
    /// </summary>
    private static string ReadMachineGuid()
    {
        // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography\MachineGuid
        try
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? crypt = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value ends up as an empty string, which makes MachineTag return
            // empty and RefreshPassAsync skip the request.
            return Convert.ToString(crypt?.GetValue("MachineGuid")) ?? "";
        }
        catch (Exception) { return ""; }
    }

    // 라이선스 서버에서 시작 통행증을 받아 둔다. 실패는 조용히 넘어간다.
    internal static async Task RefreshPassAsync(AppDb db, int timeoutSec = 8)
    {
        try
        {
            string serial = db.GetSetting("license.key", "").Trim();
            string mg = MachineTag();
            if (serial.Length == 0 || mg.Length == 0) return;   // 시리얼이나 기기 값이 없으면 받지 않는다
            // The request carries the license serial, the app's machine fingerprint and the hashed
            // machine tag; only a 200 reply is handed to ApplyPassResponse.
            var (status, text) = await LicenseClient.PostJsonAsync(db, "/lic/nonghal-pass", new Dictionary<string, object?>
            {
                ["serial"] = serial, ["fingerprint"] = MachineIdentity.Code(db), ["mg"] = mg,
            }, timeoutSec);
            if (status == 200) ApplyPassResponse(text);
        }
        catch (Exception) { }   // 실패는 조용히 넘어간다
    }

    // ------------------------------------------------------------------ 프로그램 찾기·창 잡기
    /// <summary>이 PC에 설치된 농할 프로그램의 exe 경로(없으면 null).</summary>
    internal static string? FindExe()
    {
        // Roots are tried in order and the first hit wins, so the registry location takes
        // precedence over the desktop default.
        foreach (string? root in SearchRoots())
        {
            string? exe = ExeUnder(root);
            if (exe != null) return exe;
        }
        return null;
    }

    internal static string? ExeUnder(string? folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return null;
        try
        {
            // Trailing slashes are trimmed first; the exe is expected one level down, in the 프로그램
            // subfolder of the root.
            string exe = Path.Combine(folder.Trim().TrimEnd('\\', '/'), "프로그램", ExeName);
            return File.Exists(exe) ? exe : null;
        }
        catch (Exception) { return null; }
    }

    // 설치 위치 확인 순서: 레지스트리 InstallLocation(사용자가 설치기에서 폴더를 바꿨을 수 있다) →
    // 주 바탕화면의 기본 폴더(제거됐거나 정보가 없을 때)
    private static IEnumerable<string?> SearchRoots()
    {
        IReadOnlyList<string>? forced = SearchRootsForTest;
        // When tests set SearchRootsForTest, only those roots are yielded and neither the registry
        // nor the desktop is consulted.
        if (forced != null) { foreach (string r in forced) yield return r; yield break; }
        string? installLocation = null;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            // A value that is not a string becomes null through the as cast, and read errors are
            // ignored, so the desktop fallback is still tried.
            installLocation = key?.GetValue("InstallLocation") as string;
        }
        catch (Exception) { }
        if (!string.IsNullOrWhiteSpace(installLocation)) yield return installLocation;
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), DefaultFolderName);
    }

    internal static IReadOnlyList<string>? SearchRootsForTest;

    /// <summary>latest.json의 주소가 허용된 HTTPS 주소(배포 호스트 또는 GitHub 릴리스 내려받기)인지.</summary>
    internal static bool AllowedDownloadUrl(string url)
    {
        // Relative URLs and any scheme other than https are rejected before the host is looked at.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
        if (uri.Host.Equals("downloads.example", StringComparison.OrdinalIgnoreCase)) return true;
        // The host is compared without regard to case, but the path prefix is matched ordinally,
        // so only that one release-download path on github.com passes.
        return uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase)
               && uri.AbsolutePath.StartsWith("/example-owner/example-release/releases/download/", StringComparison.Ordinal);
    }

    /// <summary>latest.json 정보를 설치에 쓸 수 있는지 — 문제가 있으면 그 이유, 없으면 "".</summary>
    internal static string CheckLatest(UpdateService.LatestInfo? info)
    {
        if (info is null) return "설치 정보를 읽지 못했습니다";
        if (!AllowedDownloadUrl(info.Url)) return "설치파일 주소가 맞지 않습니다";
        if (info.FallbackUrl.Length > 0 && !AllowedDownloadUrl(info.FallbackUrl)) return "예비 주소가 맞지 않습니다";
        // Only the length is checked here: a SHA-256 hex string has 64 characters, so an empty or
        // truncated value is refused.
        if (info.Sha256.Length != 64) return "설치파일 확인값이 없습니다";
        return "";
    }

    // 툴바에 농할 버튼을 한 번만 붙인다 — 이미 붙였거나, 페이지가 숨겨졌거나, 이미 있거나 자리가 없으면 그대로.
    internal static List<string> PinOnce(AppDb db, List<string> keys, string settingKey)
    {
        // A hidden page leaves the flag unset, so pinning can still happen once the page is
        // visible; otherwise the flag is saved before the duplicate and 18-key checks, so an
        // existing button or a full toolbar means no later attempt.
        if (db.GetSetting(PinnedKey, "") == "1" || !PageCatalog.IsVisible(db, PageKey)) return keys;
        db.SaveSetting(PinnedKey, "1");
        if (keys.Contains(PageKey) || keys.Count >= 18) return keys;
        // The list is copied so the caller's list is left unchanged, and the new order is stored
        // comma-joined under settingKey.
        List<string> pinned = keys.ToList();
        pinned.Add(PageKey);
        db.SaveSetting(settingKey, string.Join(",", pinned));
        return pinned;
    }

    /// <summary>농할 프로그램을 켠다. 설치돼 있지 않으면 받아서 설치할지 묻는다.</summary>
    public static async void Open(Form owner, AppDb db)
    {
        // A second click while a refresh or an install is running is ignored.
        if (_busy) return;
        string? exe = FindExe();
        if (exe != null)
        {
            _busy = true;
            Cursor cursor = owner.Cursor;
            // The cursor is restored and _busy cleared in finally, and Start runs after that, so
            // the program is launched whether or not the refresh succeeded.
            owner.Cursor = Cursors.WaitCursor;
            try
            {
                await RefreshPassAsync(db, 6);
            }
            finally
            {
                owner.Cursor = cursor;
                _busy = false;
            }
            Start(owner, exe);
            return;
        }
        if (MessageBox.Show(owner, "이 PC에 농할 프로그램이 없습니다.\r\n받아서 설치할까요? (약 180MB)",
                "농할 실적보고", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return;
        // The task handles its own errors and the _busy flag, so it is not awaited.
        _ = InstallAndStartAsync(owner, db);
    }

    private static void Start(Form owner, string exe)
    {
        try
        {
            // The working directory is set to the exe's folder, so relative paths inside the
            // launched program resolve there.
            Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "농할 프로그램을 켜지 못했습니다.\r\n(" + ex.Message + ")",
                "농할 실적보고", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>설치기를 받아 확인값을 맞춰 본 뒤 조용히 설치하고, 통행증을 새로 받아 바로 켠다.</summary>
    private static async Task InstallAndStartAsync(Form owner, AppDb db)
    {
        _busy = true;
        var prog = new UpdateProgressForm { Text = "농할 프로그램 받기" };
        try
        {
            UpdateService.LatestInfo? info;
            string problem;
            string installer, ver;
            UpdateService.DownloadResult result;
            ProcessStartInfo startInfo;
            try
            {
                prog.Show(owner);
                prog.SetNote("설치 정보를 확인하는 중…");
                using CancellationTokenSource cts = new(TimeSpan.FromSeconds(20));
                // The tick-count query makes each request URL unique, so a cached copy of the
                // manifest is not returned.
                string json = await Http.GetStringAsync(LatestUrl + "?t=" + DateTime.UtcNow.Ticks, cts.Token);
                info = UpdateService.ParseLatest(json);
                problem = CheckLatest(info);
                // Problems found by CheckLatest are raised as IOException so that the catch shows
                // their text as the detail line.
                if (problem.Length > 0) throw new IOException(problem);

                installer = Path.Combine(Path.GetTempPath(), "BaroJangbu-nonghal");
                Directory.CreateDirectory(installer);
                // Only digits and dots are kept for the file name; for example "v1.2.3-beta"
                // becomes "1.2.3".
                ver = new string((info!.Version).Where(c => char.IsDigit(c) || c == '.').ToArray());
                string dest = Path.Combine(installer, "NonghalReport_Setup_" + ver + ".exe");

                prog.SetNote("");
                // Progress and note callbacks go through Ui because they may not run on the UI
                // thread; no cancellation token is passed, so the download is bounded only by the
                // stall setting and the client timeout.
                result = await UpdateService.DownloadVerifiedAsync(Http, info, dest,
                    (got, total) => Ui(prog, () => prog.SetProgress(got, total)),
                    note => Ui(prog, () => prog.SetNote(note)), UpdateService.StallSeconds, CancellationToken.None);
                if (!result.Ok) throw new IOException(result.Message);

                Ui(prog, () => prog.SetNote("설치하는 중… (1~2분)"));
                // The switches run the installer without wizard pages, message boxes, a restart or
                // the opening prompt.
                startInfo = new ProcessStartInfo(dest, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-")
                {
                    UseShellExecute = true,   // 웹에서 받은 파일 — 설치 과정은 관리자 권한을 요청할 수 있다
                };
                using Process? setup = Process.Start(startInfo);
                if (setup is null) throw new IOException("설치를 시작하지 못했습니다");
                using CancellationTokenSource setupCts = new(TimeSpan.FromMinutes(10));
                // If setup runs longer than 10 minutes, the wait throws OperationCanceledException
                // and lands in the catch, but the setup process itself keeps running.
                await setup.WaitForExitAsync(setupCts.Token);
                Ui(prog, prog.Close);
                await RefreshPassAsync(db, 6);
                // A null result means the files are not in either search root yet, so the user is
                // asked to try again later.
                string? installed = FindExe();
                if (installed != null)
                {
                    Ui(owner, () => Start(owner, installed));
                }
                else
                {
                    Ui(owner, () => MessageBox.Show(owner,
                        "설치가 끝나지 않았습니다. 잠시 뒤 다시 눌러 주세요.",
                        "농할 실적보고", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                }
            }
            catch (Exception ex)
            {
                Ui(prog, prog.Close);
                // Only IOException messages, such as the texts raised above, are shown as detail;
                // any other exception gets the generic message alone.
                string detail = ex is IOException && ex.Message.Length > 0 ? "\r\n(" + ex.Message + ")" : "";
                Ui(owner, () => MessageBox.Show(owner,
                    "농할 프로그램을 받지 못했습니다.\r\n인터넷을 확인하고 다시 눌러 주세요." + detail,
                    "농할 실적보고", MessageBoxButtons.OK, MessageBoxIcon.Warning));
                return;
            }
        }
        finally
        {
            // Runs on every exit path, including the early return from the catch.
            _busy = false;
        }
    }

    private static void Ui(Control control, Action action)
    {
        try
        {
            // Disposed controls, such as a progress form already closed, are skipped; BeginInvoke
            // posts to the control's thread without waiting, and any exception is swallowed.
            if (control.IsDisposed) return;
            if (control.InvokeRequired) control.BeginInvoke(action);
            else action();
        }
        catch (Exception) { }
    }
}
