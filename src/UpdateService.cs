/*
 * Checks for, downloads and launches newer installers of this program. A published latest.json is
 * fetched from one or more addresses at once, and the highest valid version is kept. That version
 * is compared with the running version. When it is newer, the installer is downloaded with resume
 * and a fallback address, checked against its size and SHA256, and started so that it waits for
 * this process to exit. CheckAsync is the interactive path with dialogs. PrepareSilentAsync and
 * RunSilentInstaller are the unattended path. Because work continues off the UI thread after
 * ConfigureAwait(false), all window access goes through TryUi.
 */
using System.Diagnostics;
using System.Text.Json;
namespace JalvaTec;
static class UpdateService
{
    // 자동업데이트 설정값(update.url): 비우면 이 공개 주소, off 면 끔, 다른 주소면 그것을 씁니다.
    public const string DefaultLatestJsonUrl = "https://updates.example/app/latest.json";
    public const string GitHubLatestJsonUrl = "https://github.com/example-user/app-release/releases/latest/download/latest.json";

    internal const string SilentInstallArgs = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP-";
    internal const int StallSeconds = 15;

    // 연결이 안 되거나(15초) 받기가 멈추면(구간별 15초) 끊는다 — 무한 대기를 두지 않음.
    static readonly HttpClient Http = CreateClient(TimeSpan.FromSeconds(15));
    /// <summary>
    /// This client's overall timeout is long because installers can be large. Stalls are caught
    /// separately by the per-read timeout in DownloadWithResume.
    /// </summary>
    static readonly HttpClient DownloadHttp = CreateClient(TimeSpan.FromMinutes(15));

    /// <summary>
    /// ParseAdd throws FormatException when the version text is not a valid product token, so the
    /// header is simply skipped in that case.
    /// </summary>
    static HttpClient CreateClient(TimeSpan timeout)
    {
        var http = new HttpClient { Timeout = timeout };
        try
        {
            http.DefaultRequestHeaders.UserAgent.ParseAdd("JalvaTec/" + AppPaths.Version);
        }
        catch (FormatException)
        {
            // User-Agent 를 붙이지 못해도 요청은 그대로 보낸다.
        }
        return http;
    }

    internal sealed record LatestInfo(string Version, string Url, string FallbackUrl, string Sha256, long Size, string Notes);

    internal sealed record DownloadResult(bool Ok, string UsedUrl, string Message);

    // latest.json 을 볼 주소: update.url 이 있으면 그 주소 하나, 없으면 GitHub → 기본 주소.
    internal static List<string> CandidateUrls(AppDb? db, string resolved) =>
        ReadUpdateSetting(db).Length > 0 ? [resolved] : [GitHubLatestJsonUrl, DefaultLatestJsonUrl];

    /// <summary>
    /// The setting is read from the database when one is given, otherwise from the per-PC settings
    /// file. It is trimmed, so a value of only spaces counts as unset.
    /// </summary>
    static string ReadUpdateSetting(AppDb? db)
        => (db != null
            ? db.GetSetting("update.url", "")
            : PcSettings.TryGet(PcSettings.PathFor(AppPaths.LocalDir), "update.url", out var v) ? v : "").Trim();

    // GitHub·첨부에서 latest.json 을 동시에 받아 더 높은 버전을 채택 — 하나가 끊겨도 다른 쪽으로.
    internal static async Task<LatestInfo?> FetchLatestAsync(IReadOnlyList<string> urls, Func<string, Task<string>>? fetch = null)
    {
        // Tests can pass their own fetch. By default each address is a plain GET on the
        // short-timeout client.
        fetch ??= u => Http.GetStringAsync(u);
        // Every address is fetched in parallel. A network error, a JSON error or an invalid file
        // turns into null, so one bad source never fails the whole check.
        var results = await Task.WhenAll(urls.Select(async u =>
        {
            try { return ParseLatest(await fetch(u).ConfigureAwait(false)); }
            catch (Exception) { return null; }
        })).ConfigureAwait(false);
        LatestInfo? best = null;
        // Only a strictly newer version replaces the current best, so on equal versions the
        // earlier address in the list wins. With the default list, the GitHub copy is kept over
        // the default address.
        foreach (var i in results)
            if (i is not null && (best is null || IsNewer(i.Version, best.Version))) best = i;
        return best;
    }

    static string ResolveUrl(AppDb? db)
    {
        var v = ReadUpdateSetting(db);
        // "off" in any letter case disables updates. The empty result is what the callers check
        // for.
        if (string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)) return "";
        return v.Length > 0 ? v : DefaultLatestJsonUrl;
    }

    // 개발용 빌드(bin\ 에서 실행 → 설치본과 다른 폴더)에서는 자동 업데이트를 멈춘다.
    internal static bool IsDevBuild
        => AppContext.BaseDirectory.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

    internal static LatestInfo? ParseLatest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or non-string property reads as empty. A "version" given as a JSON number is
        // therefore treated as absent.
        string S(string name) => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
        // A missing or non-integer size becomes 0, which VerifyFile takes to mean "do not check
        // the size".
        long size = root.TryGetProperty("size", out var se) && se.TryGetInt64(out var sv) ? sv : 0;
        var info = new LatestInfo(S("version"), S("url"), S("fallback_url"), S("sha256").Trim().ToLowerInvariant(), size, S("notes"));
        // Version and url are required. Fallback, hash, size and notes are optional.
        return info.Version.Length == 0 || info.Url.Length == 0 ? null : info;
    }

    public static async Task CheckAsync(Form? owner, AppDb? db = null, bool silentWhenUpToDate = true)
    {
        // When silentWhenUpToDate is false (a manual check), the user sees every outcome. When it
        // is true (an automatic check), only a newer version produces a dialog.
        if (IsDevBuild && silentWhenUpToDate) return; // 자동 점검만 끔 — '업데이트 확인'(silent=false)은 그대로 동작
        var url = ResolveUrl(db);
        if (url.Length == 0)
        {
            if (!silentWhenUpToDate) TryUi(owner, () => MessageBox.Show(owner, "자동업데이트 주소가 설정되어 있지 않습니다.\n환경설정 > 업데이트에서 주소를 입력하세요.", "업데이트"));
            return;
        }
        try
        {
            LatestInfo? info = await FetchLatestAsync(CandidateUrls(db, url)).ConfigureAwait(false);
            if (info is null) throw new InvalidOperationException("latest.json 을 받지 못했습니다.");
            if (!IsNewer(info.Version, AppPaths.Version))
            {
                if (!silentWhenUpToDate) TryUi(owner, () => MessageBox.Show(owner, $"최신 버전입니다.\n현재 버전: {AppPaths.Version}", "업데이트"));
                return;
            }
            // With no live owner window there is nothing to prompt from, so an available update is
            // ignored here.
            if (owner == null || owner.IsDisposed) return;
            TryUi(owner, () =>
            {
                string msg = $"새 버전이 있습니다.\r\n\r\n현재 버전: {AppPaths.Version}\r\n최신 버전: {info.Version}";
                if (!string.IsNullOrWhiteSpace(info.Notes)) msg += "\r\n\r\n[변경 사항]\r\n" + info.Notes;
                if (IsDevBuild)
                    msg += "\r\n\r\n※ 현재 실행 중인 창은 개발용 빌드([개발용 장부])입니다.\r\n업데이트 설치는 정식 설치본(Programs\\바로장부)에만 적용되므로, 개발용 바로가기는 최신 빌드 폴더(net10.0-windows)를 가리키는지 확인해 주세요.";
                msg += "\r\n\r\n지금 업데이트할까요?\r\n(다운로드 후 자동으로 설치되며, 프로그램이 잠시 종료됩니다)";
                if (MessageBox.Show(owner, msg, "업데이트", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    _ = DownloadAndInstall(owner, info);
            });
        }
        catch (Exception)
        {
            if (!silentWhenUpToDate) TryUi(owner, () => MessageBox.Show(owner, "업데이트 확인에 실패했습니다.\n네트워크 상태를 확인하고 잠시 후 다시 시도해주세요.", "업데이트"));
        }
    }

    static async Task DownloadAndInstall(Form? owner, LatestInfo info)
    {
        var prog = new UpdateProgressForm();
        try
        {
            prog.Show(owner);
            // The file name in the temp folder contains the version. A later run for the same
            // version overwrites the earlier file instead of piling up copies.
            string dest = Path.Combine(Path.GetTempPath(), "barojangbu-setup-" + info.Version + ".exe");
            DownloadResult r = await DownloadVerifiedAsync(DownloadHttp, info, dest,
                (g, t) => TryUi(prog, () => prog.SetProgress(g, t)),
                note => TryUi(prog, () => prog.SetNote(note)),
                StallSeconds, CancellationToken.None).ConfigureAwait(false);
            if (!r.Ok) throw new IOException(r.Message);
            TryUi(prog, prog.Close);
            // This is launched without the silent switches, so the installer shows its own UI. It
            // receives only the wait-for-PID argument before this app exits.
            Process.Start(new ProcessStartInfo(dest, WaitPidArg) { UseShellExecute = true });
            // 설치본은 /WAITPID=<이 프로세스> 로 이 종료를 기다렸다가 설치한다.
            TryUi(owner, Application.Exit);
        }
        catch (Exception ex)
        {
            TryUi(prog, prog.Close);
            // Only an IOException carries a reason worth showing, namely the message built from
            // DownloadResult. Other exceptions get just the generic text.
            string detail = ex is IOException && ex.Message.Length > 0 ? "\r\n(" + ex.Message + ")" : "";
            TryUi(owner, () => MessageBox.Show(owner, "업데이트 다운로드에 실패했습니다.\r\n네트워크 상태를 확인하고 잠시 후 다시 시도해주세요." + detail, "업데이트 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning));
        }
    }

    // 백그라운드 무인 준비(시작 프로세스가 호출): 더 높은 버전이 검증되어 받아져 있으면 (installer, version), 아니면 null.
    internal static async Task<(string Installer, string Version)?> PrepareSilentAsync(AppDb db)
    {
        if (IsDevBuild) return null;
        try
        {
            string url = ResolveUrl(db);
            if (url.Length == 0) return null;
            LatestInfo? info = await FetchLatestAsync(CandidateUrls(db, url)).ConfigureAwait(false);
            if (info is null || !IsNewer(info.Version, AppPaths.Version)) return null;
            string dest = Path.Combine(Path.GetTempPath(), "barojangbu-setup-" + info.Version + ".exe");
            // No progress or notes are reported on this path. The download rules and the
            // verification are the same as in the interactive path.
            DownloadResult r = await DownloadVerifiedAsync(DownloadHttp, info, dest, (_, _) => { }, _ => { }, StallSeconds, CancellationToken.None).ConfigureAwait(false);
            return r.Ok ? (dest, info.Version) : null;
        }
        catch (Exception) { return null; }
    }

    // 현재 프로세스와 같은 이름의 다른 프로세스가 있으면 true. 목록을 못 읽으면 보수적으로 true.
    internal static bool OtherInstanceRunning()
    {
        try
        {
            // The current process is matched by name and excluded by Id. An exception, for example
            // when the process list is denied, yields true.
            using var me = Process.GetCurrentProcess();
            return Process.GetProcessesByName(me.ProcessName).Any(p => p.Id != me.Id);
        }
        catch (Exception) { return true; }
    }

    internal static string WaitPidArg => "/WAITPID=" + Environment.ProcessId;

    internal static bool RunSilentInstaller(string installer)
    {
        // /WAITPID=<이 프로세스>: 이 프로세스가 끝난 뒤 설치를 시작한다.
        try { Process.Start(new ProcessStartInfo(installer, SilentInstallArgs + " " + WaitPidArg) { UseShellExecute = true }); return true; }
        catch (Exception) { return false; }
    }

    // 설치 파일을 url → fallback_url 순서로 받아 크기·해시를 확인하고, 맞으면 dest 로 옮긴다.
    internal static async Task<DownloadResult> DownloadVerifiedAsync(HttpClient client, LatestInfo info, string dest,
        Action<long, long> onProgress, Action<string> onNote, int stallSeconds, CancellationToken ct)
    {
        string part = dest + ".part";
        // Empty addresses are dropped and duplicates removed. If fallback_url equals url, the file
        // is tried once.
        var urls = new[] { info.Url, info.FallbackUrl }.Where(u => u.Length > 0).Distinct().ToList();
        string why = "";
        for (int i = 0; i < urls.Count; i++)
        {
            if (i > 0) onNote("다른 서버에서 받는 중…");
            // Any .part file left over is removed, so resuming happens only within one address,
            // never across two.
            TryDelete(part);
            bool connected;
            // Earlier addresses get 3 attempts and are abandoned after the first attempt that adds
            // no bytes. The last address gets 6 attempts and tolerates 6 such attempts in a row.
            // For [url, fallback], url is tried quickly and fallback patiently.
            try { connected = await DownloadWithResume(client, urls[i], part, onProgress, stallSeconds, maxAttempts: i == urls.Count - 1 ? 6 : 3, ct, maxNoProgress: i == urls.Count - 1 ? 6 : 1).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { TryDelete(part); throw; }
            if (!connected) { why = "받기가 끝나지 않았습니다"; continue; }
            string err = VerifyFile(part, info.Sha256, info.Size);
            // A file that fails the check is deleted, and the next address starts from zero.
            if (err.Length > 0) { why = err; TryDelete(part); continue; }
            // An older file at dest is cleared first, because File.Move does not overwrite.
            TryDelete(dest);
            File.Move(part, dest);
            return new DownloadResult(true, urls[i], "");
        }
        TryDelete(part);
        return new DownloadResult(false, "", why);
    }

    // 받은 파일 확인 — 크기(size 가 있으면)·SHA256(있으면). 맞지 않으면 이유를, 맞으면 빈 문자열을 돌려준다.
    internal static string VerifyFile(string path, string sha256, long size)
    {
        var fi = new FileInfo(path);
        // An empty file counts as missing even when the expected size is 0 or unknown.
        if (!fi.Exists || fi.Length == 0) return "받은 파일이 없습니다";
        if (size > 0 && fi.Length != size) return "받은 파일 크기가 다릅니다";
        // The hash is checked only when it is exactly 64 characters. It was lowercased by
        // ParseLatest, so it compares directly with the lowercased hex digest.
        if (sha256.Length == 64)
            using (var fs = File.OpenRead(path))
                if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant() != sha256)
                    return "받은 파일이 원본과 다릅니다";
        return "";
    }

    static void TryDelete(string path)
    {
        // Delete failures are swallowed. A locked file stays where it is, and the next create or
        // move on that path surfaces the problem.
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { /* 이미 잡혀 있으면 그대로 */ } catch (UnauthorizedAccessException) { }
    }

    // 서버가 파일 중간에 끊겨도 받은 만큼 살려 Range 로 이어받는다(최대 maxAttempts번). 총 길이를 끝까지 못 받았으면 false.
    // maxNoProgress: 이만큼 연속으로 한 바이트도 못 받으면 그 주소는 포기하고 다른 주소로 넘어간다.
    internal static async Task<bool> DownloadWithResume(HttpClient client, string url, string tmp,
        Action<long, long> onProgress, int stallSeconds, int maxAttempts, CancellationToken ct, int maxNoProgress = 6)
    {
        long total = -1, have = 0;
        int noProgress = 0;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // This marks where the attempt started, so the catch can tell whether the attempt
            // added any bytes.
            long attemptStart = have;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (have > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
                using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A separate timer limits only the wait for the response headers. The request is
                // cancelled if the server has not answered within stallSeconds.
                headerCts.CancelAfter(TimeSpan.FromSeconds(stallSeconds));
                using var resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headerCts.Token).ConfigureAwait(false);
                // If a Range request comes back as 200 instead of 206, the server sent the whole
                // file again. The partial data is dropped and writing restarts from zero, so the
                // file is not corrupted by appending a full copy.
                if (have > 0 && resp.StatusCode != System.Net.HttpStatusCode.PartialContent) { have = 0; TryDelete(tmp); }
                resp.EnsureSuccessStatusCode();
                // The total is taken only from the first response that succeeds. Content-Range
                // carries the full length on resumed responses, while Content-Length covers the
                // whole body on a first request.
                if (total < 0)
                {
                    var cr = resp.Content.Headers.ContentRange;
                    total = cr?.Length ?? resp.Content.Headers.ContentLength ?? -1;
                }
                using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var dst = new FileStream(tmp, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                while (true)
                {
                    using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    // The timer restarts for each read. A read that takes longer than stallSeconds
                    // is cancelled, and because ct itself is not cancelled, the general catch
                    // below treats it as a retryable failure.
                    readCts.CancelAfter(TimeSpan.FromSeconds(stallSeconds));
                    int read = await src.ReadAsync(buf.AsMemory(0, buf.Length), readCts.Token).ConfigureAwait(false);
                    if (read <= 0) break;
                    await dst.WriteAsync(buf.AsMemory(0, read), ct).ConfigureAwait(false);
                    have += read;
                    try { onProgress(have, total); } catch (Exception) { /* 진행 표시 갱신 실패는 받기와 무관 */ }
                }
                // With an unknown length, the end of the stream counts as complete, and
                // VerifyFile's size and hash checks decide afterwards. A short body with a known
                // total falls through to the next attempt, which resumes from have.
                if (total < 0 || have >= total) return true; // 끝까지 받음(도중 끊김이면 다음 시도가 이어받는다)
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                // The streams have already been disposed by this point, so the length on disk
                // reflects every written byte. Resuming continues from there.
                have = SafeLen(tmp);
                noProgress = have > attemptStart ? 0 : noProgress + 1;
                if (noProgress >= maxNoProgress) return false; // 이 주소로는 안 된다 — 다른 주소로
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }
        // When the attempts run out, success requires a known total that the file has reached.
        return total > 0 && SafeLen(tmp) >= total;
    }

    static long SafeLen(string path) { try { var fi = new FileInfo(path); return fi.Exists ? fi.Length : 0; } catch (IOException) { return 0; } }

    // 받는 중 표시문 — 초당 몇 MB + 남은 시간(대략). bytesPerSec 0 이하면 속도·시간 생략.
    internal static string ProgressText(long got, long total, double bytesPerSec)
    {
        // The speed is shown only above 1 KB/s. For example, 2,097,152 bytes/s is shown as
        // "2.0MB".
        string speed = bytesPerSec > 1024 ? $" · 초당 {bytesPerSec / 1048576.0:0.0}MB" : "";
        if (total <= 0) return $"업데이트 받는 중 {got / 1048576.0:0.0}MB{speed}";
        // For example, 50 MB received of 200 MB gives 25. The value is capped at 100 in case more
        // bytes arrive than announced.
        int pct = (int)Math.Min(100, got * 100 / total);
        string left = "";
        if (bytesPerSec > 1024 && got < total)
        {
            double sec = (total - got) / bytesPerSec;
            // For example, 30 MB left at 2 MB/s is 15 s, shown as "약 15초". 300 s is shown as "약
            // 5분". Anything under a second rounds up to 1초.
            left = sec < 60 ? $" · 약 {Math.Max(1, (int)Math.Ceiling(sec))}초 남음" : $" · 약 {(int)Math.Ceiling(sec / 60)}분 남음";
        }
        return $"업데이트 받는 중 {pct}%{speed}{left}";
    }

    internal static bool IsNewer(string remote, string current)
    {
        int[] a = ParseParts(remote), b = ParseParts(current);
        // Missing parts count as 0, so "1.2" equals "1.2.0". Parts compare as numbers, so "1.2.10"
        // is newer than "1.2.9". Equal versions return false.
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    static int[] ParseParts(string ver)
    {
        if (string.IsNullOrWhiteSpace(ver)) return [];
        // A suffix after '-' is ignored, so "1.3.0-beta" is read as [1,3,0]. Leading digits of
        // each part are kept: "2a" gives 2 and a part without digits gives 0.
        int dash = ver.IndexOf('-');
        string core = dash >= 0 ? ver[..dash] : ver;
        return core.Split('.').Select(s => int.TryParse(new string(s.Trim().TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0).ToArray();
    }

    static void TryUi(Control? control, Action action)
    {
        try
        {
            if (control == null || control.IsDisposed) return;
            // BeginInvoke queues the action on the control's UI thread without waiting. When the
            // caller is already on that thread, the action runs right away.
            if (control.InvokeRequired) control.BeginInvoke(action);
            else action();
        }
        catch (Exception)
        {
            // 화면이 닫혀 가는 중이면 건너뜀
        }
    }
}
