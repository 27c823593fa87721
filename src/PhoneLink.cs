/*
 * Pulls jobs that the phone queued on a relay server and files each one on this PC, then
 * acknowledges them with a note that the phone can show. StartIfEnabled runs LoopAsync in the
 * background, and LoopAsync calls PollOnceAsync repeatedly. Each poll posts a signed request
 * through PostAsync/PostRawAsync, hands every job to a kind-specific branch or to Accept, and
 * posts one ack that lists the handled ids, their notes and any fixes. Accept turns photos, PDFs
 * and pre-read results into review-queue items, inbox rows, receipt-file rows and archived files.
 * It writes a " · "-separated memo that CheckNotice, PageCount, ReceivedLabel and ViaOf later
 * parse back. Several settings hold shared state between calls: SeenKey stops duplicate filing and
 * JobScansKey links phone job ids to queue item ids.
 */
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 바로장부 폰 연결 — 폰에서 보낸 주문·사진·명함을 서버에서 가져와 PC 검수함·보관함에 넣는다.
/// <para>PC가 서버로 가져간다(폰이 PC를 못 찾아도 된다). 받은 일은 처리 결과와 함께 서버에 확인을 보낸다.</para>
/// <list type="number">
/// <item>한 번 받은 주문은 중복 등록하지 않는다 — 받은 id를 기억해 둔다.</item>
/// <item>일(jobs)을 추가할 때: 폴링 요청에 종류를 넣고(<see cref="PollPayload(AppDb)"/>),
///       <see cref="PollOnceAsync"/>에서 그 종류를 받는 분기를 추가한다.</item>
/// </list>
/// </summary>
internal static class PhoneLink
{
    /// <summary>
    /// Setting key whose value "1" turns the link on. StartIfEnabled, PairAsync and EnableForGrants
    /// read or write it, and any other value keeps the loop from starting.
    /// </summary>
    public const string EnabledKey = "phone.inbox_enabled";
    /// <summary>
    /// 폰에서 받은 원본 PDF를 보관함 폴더에도 저장하려면 여기 저장소 폴더를 적는다.
    /// 거래처 이름에 맞는 폴더가 있으면 그 안에, 없으면 저장소 바로 밑에 둔다.
    /// </summary>
    public const string ArchiveRootKey = "phone.archive_root";
    /// <summary>
    /// Comma-separated list of job ids that Accept has already filed. Accept trims it to the last
    /// 200 ids each time it saves, so an id older than that would be filed again.
    /// </summary>
    private const string SeenKey = "phone.seen_ids";
    /// <summary>
    /// Semicolon-separated "jobId=scanId,scanId" lines, for example "j7=41,42;j9=50".
    /// RememberJobScans writes them, RemapJobScans rewrites them and ScansOfJob reads them.
    /// </summary>
    internal const string JobScansKey = "phone.job_scans";
    /// <summary>
    /// Note that Accept returns for a duplicate job. PollOnceAsync compares against this exact
    /// string to decide whether to try a phone fix on a job it already filed.
    /// </summary>
    private const string AlreadyReceived = "이미 받음";
    /// <summary>폰 장부의 메모는 이 표식으로 시작한다.</summary>
    public const string MemoPrefix = "폰 ";

    /// <summary>메모에 적힌 폰에서 받은 시각.</summary>
    private static readonly Regex ReceivedRe =
        new(@"^폰 (?:업로드 )?(\d{2}-\d{2} \d{2}:\d{2})", RegexOptions.Compiled);
    /// <summary>메일로 받은 건의 메모 형식.</summary>
    private static readonly Regex MailRe =
        new(@"^폰 \d{2}-\d{2} \d{2}:\d{2}(?: · \d{1,3}장)? · 메일 \S+@\S+", RegexOptions.Compiled);
    /// <summary>텍스트 주문을 어디서 보냈나.</summary>
    internal static readonly string[] ViaWords = { "전화", "문자", "카톡", "공유", "웹" };
    /// <summary>
    /// Group 1 captures the source word that Accept appends as " · &lt;word&gt; 주문" on text orders.
    /// "[^·]*" skips the time and page part, so it matches "폰 03-14 09:05 · 문자 주문".
    /// </summary>
    private static readonly Regex ViaRe =
        new(@"^폰 [^·]*· (전화|문자|카톡|공유|웹) 주문", RegexOptions.Compiled);
    /// <summary>메모에 적힌 쪽 수.</summary>
    private static readonly Regex PagesRe =
        new(@"^폰 (?:업로드 )?\d{2}-\d{2} \d{2}:\d{2} · (\d{1,3})장", RegexOptions.Compiled);
    /// <summary>
    /// Message of the last failed poll, or empty after a successful one. Only LoopAsync sets it.
    /// </summary>
    public static string LastError { get; private set; } = "";

    /// <summary>
    /// Non-null while a loop is meant to run. Stop cancels it and clears it, and a loop that has
    /// already started keeps its own token, so it still ends after Stop even if a new loop is then
    /// started.
    /// </summary>
    private static CancellationTokenSource? _cts;

    /// <summary>시험용 치환 서버 — 주어지면 실제 전송 대신 이것을 부른다. 실사용 경로는 null이다.</summary>
    internal static Func<string, object, JsonDocument>? FakeServerForTest;

    /// <summary>
    /// The flag only reflects _cts and does not track whether the background task is still alive.
    /// </summary>
    public static bool IsRunning => _cts != null;

    /// <summary>마지막 폴링 시각(진단용).</summary>
    public static DateTime LastPoll { get; private set; }

    /// <summary>받아서 처리한 수(진단용).</summary>
    public static int ReceivedCount { get; private set; }

    /// <summary>
    /// 서버에 서명한 요청을 보낸다. 이 PC의 발행키가 아직 없으면 먼저 등록을 요청한다.
    /// </summary>
    internal static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload, int timeoutSec = 30)
    {
        // A test hook replaces the whole network path, including signing and registration.
        if (FakeServerForTest is { } fake) return fake(path, payload);
        // Any status outside 2xx becomes an InvalidOperationException carrying the readable
        // message. PollOnceAsync relies on that exception type to retry a poll without states, and
        // PairAsync lets it reach the caller.
        var (status, body) = await PostRawAsync(db, path, payload, timeoutSec);
        if (status is < 200 or >= 300) throw new InvalidOperationException(ServerMessage(status, body));
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// Returns the raw status and body without judging them, so a caller can inspect a non-2xx
    /// answer itself.
    /// </summary>
    internal static async Task<(int Status, string Body)> PostRawAsync(
        AppDb db, string path, object payload, int timeoutSec = 30)
    {
        // When the secret or install id is missing, the method first asks CentralPublisher to
        // register (not forced, 10-second limit) and reads both values again. It gives up with a
        // message when that fails or still yields no id.
        var (secret, id) = CentralPublisher.EffectiveSecret(db);
        if (secret.Length == 0 || id.Length == 0)
        {
            var (registered, message) = await CentralPublisher.EnsureRegisteredAsync(db, false, 10);
            if (!registered) throw new InvalidOperationException(message);
            (secret, id) = CentralPublisher.EffectiveSecret(db);
            if (id.Length == 0)
                throw new InvalidOperationException("이 PC의 발행키를 받지 못했습니다. [8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.");
        }

        // Uses a stored base URL when one is set. The trailing slash is trimmed so that paths
        // starting with "/" join cleanly.
        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger-relay.example").Trim().TrimEnd('/');
        // The payload is serialized once. The same byte array is both signed and sent, so the
        // signature covers exactly the bytes on the wire.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        // Current Unix time in seconds as text. It is sent as X-Timestamp and also fed into the
        // signature, so the two always agree.
        var toml = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();

        // A new client per call lets each caller choose its own timeout, for example 15 s to pair,
        // 60 s to poll and 20 s to ack.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Timestamp", toml);
        // The signature is computed from the secret, the timestamp text and the body bytes.
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(secret, toml, body));
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Install-Id", id);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        // The response is disposed after its body has been read into a string, and the status is
        // returned as a plain int.
        using var res = await client.PostAsync(baseUrl + path, content);
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync());
    }

    /// <summary>서버 응답을 사람이 읽을 말로 — 서버의 짧은 오류 코드(영문)를 화면에 그대로 내보내지 않는다.</summary>
    internal static string ServerMessage(int status, string body)
    {
        // Stays empty when the body is not JSON or has no "detail" property, so the caller falls
        // through to the status-based branches.
        var detail = "";
        try
        {
            using var doc = JsonDocument.Parse(body);
            // ToString on a non-string detail gives its raw text, so a numeric or object detail is
            // still shown in the generic message.
            detail = doc.RootElement.TryGetProperty("detail", out var d) ? d.ToString() : "";
        }
        catch (JsonException) { /* 오류 본문이 아닌 응답 */ }

        // Arm order matters. The two license codes are checked first. Next, any detail containing
        // Hangul is shown unchanged. Next comes the unknown-install code, then an empty detail on
        // 502 or 504. Everything else becomes "서버 응답 <status> — <detail>", for example 403 with
        // detail "x" gives "서버 응답 403 — x".
        return detail switch
        {
            "license_inactive" or "license_expired"
                => "라이선스가 만료됐거나 중지되어 폰 연결을 쓸 수 없습니다.",
            var d when Regex.IsMatch(d, "[가-힣]") => d, // 서버가 이미 한국말로 보낸 오류
            "unknown_or_revoked_install"
                => "이 PC의 발행키가 서버에 없습니다. 환경설정 > 모바일 공유에서 [발행키 발급]을 다시 눌러 주세요.",
            _ when detail.Length == 0 && (status == 502 || status == 504)
                => $"서버가 응답을 끝까지 전하지 못했습니다(오류 {status}). 잠시 뒤 다시 눌러 주세요 — 계속되면 판매처에 문의해 주세요.",
            _ => $"서버 응답 {status}{(detail.Length > 0 ? " — " + detail : "")}"
        };
    }

    /// <summary>폰에서 QR로 읽을 연결 주소 — 열쇠는 조각(#) 안이라 서버 기록에 안 남는다.</summary>
    public static async Task<(string Url, int PhoneCount)> PairAsync(AppDb db)
    {
        // Asks the server for a pairing URL and the number of paired phones, and fails with the
        // readable server message on a non-2xx answer.
        using var doc = await PostAsync(db, "/m/pc/pair", new { }, 15);
        var url = doc.RootElement.GetProperty("url").GetString() ?? "";
        if (url.Length > 0 && !url.Contains('#'))        // 열쇠가 없는 응답이면 붙인다
            url += "#r=" + RelayLink.Pepper(db);
        // A missing "phones" property counts as zero phones.
        var n = doc.RootElement.TryGetProperty("phones", out var p) ? p.GetInt32() : 0;
        // Pairing also switches the link on and starts the loop, so the first poll follows without
        // restarting the app.
        db.SaveSetting(EnabledKey, "1");
        // 연결을 켜는 순간 발행 기록을 비워 다시 보내게 한다
        db.SaveSetting("phone.hygiene.published", "");
        StartIfEnabled(db);
        return (url, n);
    }

    /// <summary>
    /// 스캔·위생 권한을 가진 앱 연결이 있으면 폰 연결을 켠다. 켰으면 true.
    /// </summary>
    public static bool EnableForGrants(AppDb db)
    {
        // Returns false both when the link is already on and when no grant has a scan or hygiene
        // permission. This method only saves the flag and does not start the loop.
        if (db.GetSetting(EnabledKey, "") == "1") return false;
        if (!AppGrants.Load(db).Any(g => g.Perms.Any(p => p == "scan" || p == "hyg"))) return false;
        db.SaveSetting(EnabledKey, "1");
        return true;
    }

    /// <summary>
    /// 연결이 켜져 있으면 수신 루프를 시작한다(<see cref="PollOnceAsync"/>).
    /// </summary>
    public static void StartIfEnabled(AppDb db)
    {
        // Guards against a second loop, and does nothing while the saved flag is anything but "1".
        if (IsRunning || db.GetSetting(EnabledKey, "") != "1") return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // Runs the loop on the thread pool with no one awaiting it, so errors inside the loop
        // never reach the caller and only show up in LastError.
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    public static void Stop()
    {
        // Cancelling an already disposed source is ignored, so Stop can be called repeatedly.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts = null;
    }

    private static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        // Waits 5 seconds before the first poll. If the loop is cancelled during this wait, the
        // OperationCanceledException ends the task.
        await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
        var fails = 0;
        while (!token.IsCancellationRequested)
        {
            // 20 seconds is the normal pause between polls when nothing came in.
            var delay = TimeSpan.FromSeconds(20);
            try
            {
                // The returned count is the number of job ids handled, which decides whether the
                // next poll comes after 1 second instead of 20.
                var n = await PollOnceAsync(db);
                LastError = "";
                fails = 0;
                if (n > 0) delay = TimeSpan.FromSeconds(1); // 받은 게 있으면 바로 한 번 더 묻는다
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                LastError = ex.Message;
                // The failure count grows across consecutive errors and any successful poll resets
                // it. Example: three failures in a row wait 10 s, then 30 s, then 60 s.
                delay = ErrorDelay(++fails); // 만료·권한 오류가 20초마다 서버를 치지 않게 늘린다
            }
            // A cancellation during the pause leaves the loop.
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>연속 오류가 늘수록 다시 묻는 시간을 늘린다.</summary>
    internal static TimeSpan ErrorDelay(int fails) => TimeSpan.FromSeconds(fails <= 1 ? 10 : fails == 2 ? 30 : 60);

    /// <summary>폴링 한 번. 받아서 처리한 일의 수를 돌려준다.</summary>
    public static async Task<int> PollOnceAsync(AppDb db)
    {
        // Set before any network work, so it records when a poll was attempted even if the poll
        // then fails.
        LastPoll = DateTime.Now;
        // 공유 작업을 맡은 PC는 폰 보기 자료도 바뀌었으면 올린다 — 발행 실패는 다음 주기에 다시 해 본다.
        if (LanConfig.RunsSharedJobs)
        {
            // Failures of the listed kinds are swallowed so that publishing never blocks job
            // intake. Any other exception type still ends this poll.
            try { await PhoneHygieneRemote.PublishIfChangedAsync(db, DateTime.Now); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException
                or TaskCanceledException or JsonException or IOException or Microsoft.Data.Sqlite.SqliteException)
            { /* 이번 주기에는 보내지 않았다 — 다음 주기에 다시 한다 */ }
            try { await PhoneCatalog.PublishIfChangedAsync(db, DateTime.Now, false); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException
                or TaskCanceledException or JsonException or IOException or Microsoft.Data.Sqlite.SqliteException)
            { /* 이번 주기에는 보내지 않았다 — 다음 주기에 다시 한다 */ }
        }
        // 폰 보기에 필요한 주문 상태 — 바뀐 것만 폴링에 얹어 보낸다
        List<PhoneOrderStates.State> states;
        // Order states that changed since they were last sent. A database read error sends none
        // this time instead of failing the poll.
        try { states = PhoneOrderStates.Changed(db, null); }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            states = new List<PhoneOrderStates.State>();
        }
        // Trims the list with a 2500 limit so the states stay small enough to ride on the poll
        // request.
        states = PhoneOrderStates.FitBytes(states, 2500);
        var poll = PollPayload(db);
        object pollOut = poll;
        if (states.Count > 0)
        {
            // The anonymous poll object becomes a JSON node only when states need to be added.
            // Otherwise it is serialized as it is.
            var node = JsonSerializer.SerializeToNode(poll)!.AsObject();
            node["states"] = PhoneOrderStates.ToJson(states);
            pollOut = node;
        }

        JsonDocument doc;
        // InvalidOperationException here means a non-2xx answer, or a failed registration, raised
        // inside PostAsync.
        try { doc = await PostAsync(db, "/m/pc/inbox", pollOut, 60); }
        catch (InvalidOperationException) when (states.Count > 0)
        {
            // 상태를 얹은 요청이 거절되면 상태는 다음 주기로 미루고 한 번 더 보낸다
            PhoneOrderStates.Dirty = true;
            // Emptying the list means the MarkSent call below records nothing, and Dirty makes the
            // states count as changed again for the next poll. If this second attempt also fails,
            // the exception leaves PollOnceAsync.
            states = new List<PhoneOrderStates.State>();
            doc = await PostAsync(db, "/m/pc/inbox", PollPayload(db), 60);
        }

        using (doc)
        {
            // A missing or non-numeric "mailHeld" gives 0.
            PurchaseMail.SetHeld((int)Num(doc.RootElement, "mailHeld"));
            // Runs only after the server has answered 2xx, so states that failed to send are never
            // marked as sent.
            PhoneOrderStates.MarkSent(states); // 서버가 받은 뒤에만 보낸 것으로 남긴다
            // The collections built here become the ack body: ids handled, a note per id, a result
            // per id (hygiene only), and fixes.
            var ids = new List<string>();
            var notes = new Dictionary<string, string>();
            var results = new Dictionary<string, string>();
            var fixes = new List<object>();

            // GetProperty throws if the response has no "jobs" array, which fails the whole poll
            // before any ack is sent.
            foreach (var job in doc.RootElement.GetProperty("jobs").EnumerateArray())
            {
                var id = job.GetProperty("id").GetString() ?? "";
                // On a PC that does not run shared jobs, hygiene, money and bjslip jobs are
                // skipped without adding their id, so this PC never acknowledges them. PollPayload
                // also leaves these kinds out of caps on such a PC.
                if (Str(job!, "kind") == "hygiene")
                {
                    // 폰에서 보낸 위생 점검 — 공유 작업을 맡은 PC만 받는다
                    if (LanConfig.RunsSharedJobs)
                    {
                        (results[id], notes[id]) = PhoneHygieneRemote.Accept(db, job, DateTime.Now);
                        ids.Add(id);
                    }
                    continue;
                }
                if (Str(job!, "kind") == "money")
                {
                    // 폰에서 보낸 입금 알림 — PC가 받아 규칙을 돌린다
                    if (LanConfig.RunsSharedJobs)
                    {
                        var at = Num(job!, "at");
                        // "at" is read as Unix seconds and multiplied to milliseconds. A value
                        // below the same floor Accept uses for capture_time, including a missing
                        // value (0), falls back to now.
                        var when = at >= 946684800.0
                            ? DateTimeOffset.FromUnixTimeMilliseconds((long)(at * 1000.0)).LocalDateTime : DateTime.Now;
                        notes[id] = MoneyHelper.AcceptPhoneAlert(db, Str(job!, "text"), Str(job!, "src"), when);
                        ids.Add(id);
                    }
                    continue;
                }
                if (Str(job!, "kind") == "bjslip")
                {
                    // 폰 앱이 보낸 명세표 번호 — 명세서를 찾아 가져온다
                    if (LanConfig.RunsSharedJobs)
                    {
                        // A text that SlipImport.Find cannot resolve is still acknowledged, with a
                        // note telling the phone the number was wrong.
                        var link = SlipImport.Find(Str(job!, "text"));
                        notes[id] = link is null
                            ? "명세표 번호가 잘못되었습니다"
                            : (await SlipImport.ImportAsync(db, link, "폰 앱")).Item2;
                        ids.Add(id);
                    }
                    continue;
                }

                // Every other kind goes through Accept, and its returned string becomes the note
                // sent to the phone.
                notes[id] = Accept(db, job);
                ids.Add(id);
                // Only a job that was already filed gets a fix attempt here, so a phone correction
                // to an earlier job updates that earlier job instead of being filed as a new one.
                if (notes[id] == AlreadyReceived && PhoneFix.TryApply(db, job, "fixRev") is { } f)
                    fixes.Add(f);
            }
            // Fixes can also arrive at the top level of the response, separately from the jobs.
            fixes.AddRange(PhoneFix.ApplyAll(db, doc.RootElement));

            // The ack is posted only when something was handled. If the ack fails, the exception
            // leaves the method and ReceivedCount and the event are not updated, although Accept
            // has already recorded those ids as seen.
            if (ids.Count > 0 || fixes.Count > 0)
            {
                using (await PostAsync(db, "/m/pc/ack", new
                {
                    ids,
                    notes,
                    results,
                    fixes
                }, 20))
                {
                    ReceivedCount += ids.Count;
                    // Raised only after the ack succeeded.
                    InboxEvents.Raise();
                }
            }
            else if (PurchaseMail.HasNews)
            {
                // 폰에서 받은 것이 없어도 수신함 소식은 화면에 알린다
                InboxEvents.Raise();
            }
            // Jobs skipped on a non-shared-jobs PC are not counted here.
            return ids.Count;
        }
    }

    /// <summary>폴링 요청 본문 — 받을 수 있는 일의 종류와 폰 보기 주소를 알린다.</summary>
    internal static object PollPayload(AppDb db)
        => PollPayload(db, WebShareService.PhoneReachable, WebShareService.BaseUrl);

    /// <summary>
    /// Overload with injectable reachability and base URL. baseUrl is only called when the state is
    /// "ok".
    /// </summary>
    internal static object PollPayload(AppDb db, bool reachable, Func<string> baseUrl)
    {
        var hasPin = db.GetSetting("web.owner_pin", "").Trim().Length > 0;
        // "off" when the phone view cannot be reached, "nopin" when it can but no owner PIN is
        // set, otherwise "ok". Example: reachable with an empty PIN sends lanState "nopin" and an
        // empty lan.
        var mobile = !reachable ? "off" : !hasPin ? "nopin" : "ok";
        return new
        {
            max = 2,
            caps = LanConfig.RunsSharedJobs
                ? new[] { "text", "hygiene", "money", "bjslip", "fix", "agent" }
                : new[] { "text", "fix", "agent" },
            lan = mobile == "ok" ? baseUrl() : "",
            lanState = mobile,
            bot = db.GetSetting("telegram.bot_username", "").Trim().TrimStart('@')
        };
    }

    /// <summary>이번 주문으로 만든 검수함 항목 ID를 주문 id에 묶어 둔다 — 폰에서 고치면 앞 항목을 바꾼다.</summary>
    internal static void RememberJobScans(AppDb db, string jobId, IEnumerable<long> scanIds)
    {
        // Non-positive ids are dropped. An empty job id or an empty list leaves the setting
        // unchanged.
        var ids = scanIds.Where(x => x > 0).ToList();
        if (jobId.Length == 0 || ids.Count == 0) return;
        // Matching on "jobId=" and not on the bare id keeps job "a1" from replacing the line of
        // job "a12".
        var lines = db.GetSetting(JobScansKey, "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Where(l => !l.StartsWith(jobId + "=", StringComparison.Ordinal)).ToList();
        lines.Add(jobId + "=" + string.Join(',', ids));
        // Keeps the newest 300 lines. A job linked again moves to the end because its old line was
        // removed first.
        db.SaveSetting(JobScansKey, string.Join(';', lines.TakeLast(300)));
    }

    /// <summary>
    /// 검수함 항목의 ID가 옮겨졌을 때 주문 id에 묶인 ID도 새 ID로 따라가게 한다.
    /// </summary>
    internal static void RemapJobScans(AppDb db, IReadOnlyCollection<(long Old, long New)> moved)
    {
        // Every Old value must be distinct, because ToDictionary throws on a duplicate key. Pairs
        // with a non-positive side are dropped before the dictionary is built.
        if (moved.Count == 0) return;
        var map = moved.Where(m => m.Old > 0 && m.New > 0)
            .ToDictionary(m => m.Old.ToString(System.Globalization.CultureInfo.InvariantCulture),
                m => m.New.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var raw = db.GetSetting(JobScansKey, "");
        if (map.Count == 0 || raw.Length == 0) return;
        // Each "job=ids" line keeps its job part, and any id found in the map is swapped. Example:
        // map 41→77 turns "j7=41,42" into "j7=77,42". A line without '=' is kept unchanged.
        var lines = raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(l =>
        {
            var eq = l.Split('=', 2);
            if (eq.Length < 2) return l;
            return eq[0] + "=" + string.Join(',',
                eq[1].Split(',').Select(x => map.GetValueOrDefault(x, x)));
        });
        var next = string.Join(';', lines);
        // Writes the setting and marks order states dirty only when some id actually changed, so
        // the phone gets the new links on the next poll.
        if (next != raw) { db.SaveSetting(JobScansKey, next); PhoneOrderStates.Dirty = true; }
    }

    /// <summary>주문 하나에 묶인 검수함 항목들.</summary>
    internal static List<AutoScanItem> ScansOfJob(AppDb db, string jobId)
    {
        // Uses the same "jobId=" prefix match as RememberJobScans, and returns an empty list when
        // the job has no line.
        var line = db.GetSetting(JobScansKey, "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(l => l.StartsWith(jobId + "=", StringComparison.Ordinal));
        if (line is null) return [];
        // Ids that fail to parse, or queue items that no longer exist, are skipped without error.
        return line[(jobId.Length + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var id) ? db.GetAutoScanItem(id) : null)
            .Where(x => x is not null).Select(x => x!).ToList();
    }

    /// <summary>받은 일 하나를 검수함·수신함에 넣고, 폰에 돌려줄 처리 결과를 돌려준다.</summary>
#pragma warning disable IDE0028
    internal static string Accept(AppDb db, JsonElement job)
    {
        // The seen check comes first, so a job seen again is neither filed nor marked seen a
        // second time.
        var id = Str(job, "id");
        var ids = db.GetSetting(SeenKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (ids.Contains(id)) return AlreadyReceived;

        var mode = Str(job, "mode");
        // "created" is Unix seconds. It is the fallback time when capture_time is missing or out
        // of range.
        var when = DateTimeOffset.FromUnixTimeMilliseconds((long)(Num(job, "created") * 1000)).LocalDateTime;
        // 찍은 시각은 2000년 이후이고 지금부터 하루 안일 때만 믿는다 — 시계가 틀린 폰이 미래 날짜를 넣지 않게
        var captureTime = Num(job, "capture_time");
        // The upper bound is the current time plus 86,400 seconds (one day). Example: a capture
        // time two days ahead keeps the created time.
        if (captureTime >= 946684800 && captureTime <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400)
            when = DateTimeOffset.FromUnixTimeMilliseconds((long)(captureTime * 1000)).LocalDateTime;
        var now = DateTime.Now;
        var pages = (int)Num(job, "pages");
        // Memo head, for example "폰 03-14 09:05 · 3장" for a three-page photo job. Text jobs never
        // get a page count, even when "pages" is set.
        var memo = $"{MemoPrefix}{when:MM-dd HH:mm}" + (pages > 0 && Str(job, "kind") != "text" ? $" · {pages}장" : "");
        // 텍스트 주문은 어디서 왔는지를 메모에 남긴다
        if (Str(job, "kind") == "text" && ViaWords.Contains(Str(job, "via")))
            memo += " · " + Str(job, "via") + " 주문";
        // When mailFrom is non-empty the origin becomes mail, but the memo gets the " · 메일 " field
        // only when the address contains '@'. This is the shape IsMailMemo matches.
        var mailFrom = Str(job, "mailFrom");
        // AI 에이전트가 보낸 건은 메모의 표식으로 가려낸다
        var isAgent = Str(job, "kind") == "agent";
        // Middle dots in the agent name become spaces because " · " separates memo fields. A blank
        // name falls back to a generic agent label.
        var agentName = isAgent
            ? Str(job, "agent") is { } an && (an = an.Replace("·", " ", StringComparison.Ordinal).Trim()).Length > 0 ? an : "에이전트"
            : "";
        // Origin names the sender on inbox rows, and oKind is the short source tag for the same
        // row: agent, mail or phone.
        var origin = isAgent ? "AI " + agentName : mailFrom.Length > 0 ? "메일 " + mailFrom : "바로장부 폰";
        var oKind = isAgent ? "agent" : mailFrom.Length > 0 ? "mail" : "phone";     // 수신함 출처 표식
        if (isAgent) memo += AgentMemoMark + agentName;
        if (mailFrom.Contains('@')) memo += " · 메일 " + mailFrom;

        // Text orders return from inside this branch, so nothing below (photos, archive, receipt
        // file) applies to them.
        if (Str(job, "kind") == "text")
        {
            // 전화·문자 주문 — 글을 읽어 주문으로 넣는다
            var raw = Str(job, "text");
            var mode2 = mode == "sale" ? "sale" : "purchase";
            string text;
            // An empty text is still acknowledged and marked seen, with a note that the text
            // expired. No queue item is created.
            if (raw.Trim().Length == 0) // 보관 기한이 지나 글이 지워졌다
            {
                text = "글 보관 기한(72시간)이 지나 지워졌습니다";
            }
            else
            {
            // "replaces" names an earlier job id whose queue items this order corrects.
            var replaces = Str(job, "replaces");
            var olds = replaces.Length > 0 ? ScansOfJob(db, replaces) : new List<AutoScanItem>();
            // The earlier items can be swapped only if every one is still unsaved. One processed
            // item makes the new order a separate entry, and the memo gets a warning.
            var replacesPending = olds.Count > 0
                && olds.All(o => o.Status is "대기" or "스캔완료");
            var memo2 = replaces.Length == 0 ? memo
                : replacesPending ? memo + " · 폰에서 고침"
                : olds.Count > 0 ? memo + " · ⚠ 폰에서 고친 주문 — 앞 주문은 이미 처리함(전표 확인)"
                : memo + " · 폰에서 고친 주문";
            // The new order is taken in before the old items are deleted, and its queue ids are
            // linked to this job id so that a later correction can find them.
            var ti = TextOrderIntake.Accept(db, origin, raw, mode2, memo2);
            RememberJobScans(db, id, ti.ScanIds);
            // 앞 주문이 아직 처리 전이면 고친 주문으로 바꾼다
            if (replacesPending)
                foreach (var o in olds)
                {
                    // Deletes each replaced item and closes its inbox row. The row is matched by
                    // the item's image file name.
                    db.DeleteAutoScanItem(o.Id);
                    db.MarkTelegramInboxProcessed(Path.GetFileName(o.ImagePath), "폰에서 고친 주문으로 바뀜");
                }
            text = (replaces.Length == 0 ? ""
                : replacesPending ? "앞 주문을 고친 내용으로 바꿈 · "
                : olds.Count > 0 ? "⚠ 앞 주문은 이미 처리함 — 새 건으로 받음 · "
                : "") + TextOrderIntake.PhoneNote(ti, mode2);
            }
            // Marks the job seen only after the intake work above has finished. If that work
            // throws, the id stays unseen.
            ids.Add(id); db.SaveSetting(SeenKey, string.Join(',', ids.TakeLast(200)));
            return text;
        }

        // Invalid or missing base64 gives an empty array, so every path below must cope with empty
        // photo or PDF bytes.
        var jpg = Bytes(job, "jpg");
        var pdf = Bytes(job, "pdf");

        // 명함 사진 — 명함철에 넣는다
        if (mode == "card")
        {
            // Card jobs skip queue items, the PDF archive and the receipt file entirely.
            var note = AcceptCard(db, jpg, pdf, pages, when, now);
            ids.Add(id); db.SaveSetting(SeenKey, string.Join(',', ids.TakeLast(200)));
            return note;
        }

        // 폰의 AI가 미리 읽어 온 결과
        var r = job.TryGetProperty("result", out var m) && m.ValueKind == JsonValueKind.Object ? (JsonElement?)m : null;

        // 바로장부 명세서 QR로 읽은 전표는 명세서 그림을 쓴다
        var supplied = jpg;
        // "supplied" still holds the phone's own photo, while jpg may be replaced by a drawing of
        // the statement. If the drawing comes back empty, the phone photo stays.
        if (r is { ValueKind: JsonValueKind.Object } ok && Str(ok, "source") == "barojangbu_qr")
        {
            var stmt = QrStatementJpeg(db, ok);
            if (stmt is { Length: > 0 }) { jpg = stmt; memo += " · 바로장부 명세서 QR로 읽음(AI 안 씀)"; }
        }
        // 에이전트가 보낸 건 — 사진이 없으니 읽은 값으로 표 그림을 그린다
        if (isAgent && r is { ValueKind: JsonValueKind.Object } ea)
        {
            (ea, var suffix) = AgentResult(db, ea, mode == "sale");
            // The adjusted result, which may carry a renamed partner, replaces r, so BuildResults
            // and the partner lookup below see the new name.
            r = ea;
            memo += " · 사진 없음" + suffix;
            // An agent job has no photo, so its image is always a drawn table. An empty drawing
            // leaves jpgPath empty.
            jpg = AgentSlipJpeg(ea, mode == "sale", agentName);
        }

        // 읽은 결과를 검수함 항목으로 — 판단은 PC의 규칙으로 한다
        var results = mode != "evidence" && r is { ValueKind: JsonValueKind.Object } oo
            ? BuildResults(oo, mode == "sale" ? "sale" : "purchase")
            : new List<GeminiScanResult>();

        // The partner name feeds both the capture file name and the archive folder match. It falls
        // back to the raw customer or supplier text when no result has a name.
        var partner = results.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.PartnerName))?.PartnerName
            ?? (r is { ValueKind: JsonValueKind.Object } okp && mode != "evidence"
                ? Str(okp, mode == "sale" ? "customer" : "supplier") : "");
        var cname = ReceiptArchiveService.CaptureName(when, partner);
        // Photo and PDF share one capture name, differing only in extension.
        var jpgPath = jpg.Length > 0 ? ReceiptArchiveService.SaveNamedBytes(jpg, ".jpg", cname) : "";
        var pdfPath = pdf.Length > 0 ? ReceiptArchiveService.SaveNamedBytes(pdf, ".pdf", cname) : "";
        // 줄이기 전 원본 사진도 따로 보관한다
        if (job.TryGetProperty("originals", out var origs) && origs.ValueKind == JsonValueKind.Array)
        {
            // The counter rises before the type check, so each saved copy is numbered by its
            // position in the array. Example: entries 1 and 3 give "-원본" and "-원본-3".
            var oi = 0;
            foreach (var o in origs.EnumerateArray().Take(6))
            {
                oi++;
                if (o.ValueKind != JsonValueKind.String) continue;
                try
                {
                    var ob = Convert.FromBase64String(o.GetString() ?? "");
                    // Copies that decode empty or larger than 4,500,000 bytes are not saved, and
                    // strings that are not valid base64 are ignored.
                    if (ob.Length > 0 && ob.Length <= 4_500_000)
                        ReceiptArchiveService.SaveNamedBytes(ob, ".jpg", $"{cname}-원본{(oi == 1 ? "" : $"-{oi}")}");
                }
                catch (FormatException) { }
            }
        }
        // Names the photo if one was saved, otherwise the PDF. Both empty gives an empty name.
        var photoFile = Path.GetFileName(jpgPath.Length > 0 ? jpgPath : pdfPath);
        var reasons = job.TryGetProperty("reasons", out var rs)
            && rs.ValueKind == JsonValueKind.Array
                ? rs.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList()
                : [];
        var err = Str(job, "error");
        // Reasons are joined with " / " after the "확인 필요: " key. CheckNotice later cuts the field
        // back out and splits it on that separator.
        if (reasons.Count > 0) memo += " · 확인 필요: " + string.Join(" / ", reasons);
        if (err.Length > 0) memo += " · 못 읽음: " + err;
        // 폰에서 확인해 맞춘 전표
        if (PhoneFix.RevOf(job, "fixRev") > 0) memo += " · 폰에서 확인함";

        string reply;
        var first = "";
        var total = 0m;
        // Evidence creates an inbox row but no queue item, because no results were built for it.
        if (mode == "evidence")
        {
            // 증빙 사진 — 영수증철로 간다
            reply = "영수증철에 보관";
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", photoFile, "영수증철",
                "📎 증빙 사진 → 영수증철" + (pages > 1 ? $" ({pages}장)" : ""), memo, "evidence", "phone"));
        }
        else
        {
            var ackMode = mode == "sale" ? "sale" : "purchase";
            // TraceAppFill runs only for a purchase with exactly one result that did not come from
            // a statement QR, and it gets the phone's own photo plus any trace QR strings.
            if (ackMode == "purchase" && results.Count == 1 && Str(r!.Value, "source") != "barojangbu_qr")
            {
                var applied = TraceAppFill.Apply(db, results[0], supplied, StrList(r!.Value, "traceQr"));
                if (applied is { Length: > 0 }) memo += " · " + applied;
            }
            if (results.Count == 0)
            {
                // For multi-page jobs the PDF name is written under "전체 PDF: ", which CheckNotice
                // reads to point at the rest of the pages.
                if (pages > 1 && pdfPath.Length > 0) memo += " · 전체 PDF: " + Path.GetFileName(pdfPath);
                // Nothing was recognised, so the queue item is saved with status "대기" and amount
                // 0, and is left to be done by hand on the PC.
                var plain = db.SaveAutoScanItem(new AutoScanItem(0, ackMode, now, "", jpgPath, "대기", 0, "", memo, "", "", null));
                if (ackMode == "purchase") PhoneFix.Remember(db, job, plain, "", "");
                db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, origin, photoFile, "대기",
                    "사진 접수 (자동 인식 안 됨 — PC에서 처리)", memo, ackMode, oKind));
                reply = (ackMode == "sale" ? "매출" : "매입") + " 검수함 · 사진만 (PC에서 처리)";
            }
            else
            {
                var parts = new List<string>();
                foreach (var g in results)
                {
                    // 합계를 숫자로 남겨 검수함이 품목 합과 영수증 합계를 견주게 한다
                    g.TotalAmount = g.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
                    // A receipt date that is unreadable or implausible is replaced. The reason is
                    // added to the memo so that CheckNotice can show which date was read.
                    var when2 = ScanChecks.NormalizeScanDate(g.Date, when, out var dateReason, ackMode == "sale");
                    var memo2 = dateReason == null ? memo : ScanChecks.AppendCheckReasons(memo, [dateReason]);
                    var rjson = JsonSerializer.Serialize(g);
                    // Each result becomes its own "스캔완료" queue item holding the serialized result.
                    // A sale order with two stores yields two items.
                    var id2 = db.SaveAutoScanItem(new AutoScanItem(0, ackMode, when2, g.PartnerName, jpgPath, "스캔완료", g.TotalAmount, rjson, memo2, "", "", null));
                    if (ackMode == "purchase") PhoneFix.Remember(db, job, id2, rjson, Str(r!.Value, "supplier"));
                    // Sale summaries leave out the amount, and purchase summaries end with the
                    // formatted total.
                    var st = $"{(g.PartnerName.Length == 0 ? "거래처 미인식" : g.PartnerName)} / {g.Items.Count}품목" + (ackMode == "sale" ? "" : $" / {g.TotalAmount:#,0}원");
                    db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, origin, photoFile, "대기", st, memo2, ackMode, oKind));
                    parts.Add(st);
                    if (first.Length == 0) first = g.PartnerName;
                    total += g.TotalAmount;
                }
                reply = (ackMode == "sale" ? "매출" : "매입") + " 검수함 · " + string.Join(", ", parts);
            }
        }

        // 받은 원본 PDF를 보관함 폴더에도 저장한다
        var archived = "";
        // The PDF is also copied into the archive folder only when a PDF arrived. An empty or
        // missing archive root returns "", which leaves the reply unchanged.
        if (pdf.Length > 0)
        {
            var date = r is { ValueKind: JsonValueKind.Object } or2 ? Str(or2, "date") : "";
            archived = ArchivePdf(db.GetSetting(ArchiveRootKey, ""), pdf,
                mode == "evidence" ? "" : partner, date, when);
            if (archived.Length > 0)
                reply += $" · 📁 {Path.GetFileName(Path.GetDirectoryName(archived))}\\{Path.GetFileName(archived)}";
        }

        // 영수증철에도 남긴다
        if (!isAgent) db.SaveReceiptFile(new ReceiptFile(0, now, "phone", first, total,
            pdfPath.Length > 0 ? pdfPath : jpgPath, photoFile, 0, memo + (archived.Length > 0 ? " · 보관 " + archived : "")));

        // The id is recorded as seen only after every write above has succeeded. A throw earlier
        // leaves the job unseen, and PollOnceAsync throws before its ack.
        ids.Add(id);
        db.SaveSetting(SeenKey, string.Join(',', ids.TakeLast(200)));
        return reply;
    }

    /// <summary>폰 명함 사진 — 명함철에 넣는다(인식은 PC에서 명함을 열 때 한다).</summary>
    internal static string AcceptCard(AppDb db, byte[] jpg, byte[] pdf, int pages, DateTime created, DateTime now)
    {
        var dir = BusinessCardPage.CardDir;
        // UniqueFileName keeps a new card from overwriting an existing file with the same
        // timestamp.
        string Save(byte[] bytes, string suffix)
        {
            var name = UiHelpers.UniqueFileName(dir, $"폰명함_{created:yyyyMMdd_HHmmss}{suffix}.jpg");
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            return name;
        }
        var front = jpg.Length > 0 ? Save(jpg, "") : "";
        var back = "";
        // A back side exists only when more than one page arrived as a PDF. Page index 1 is the
        // second page, and a failed render just leaves the back empty.
        if (pages > 1 && pdf.Length > 0)
        {
            try
            {
                var backJpg = PcScanDocument.RenderPage(pdf, 1);
                back = Save(File.ReadAllBytes(backJpg), "_뒷면");
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException) { }
        }
        // Without a front image no card and no inbox row are created. Accept still marks the job
        // seen and sends this message as its note.
        if (front.Length == 0) return "명함 사진이 비어 있습니다(보관 기한이 지났을 수 있습니다)";

        var name0 = $"📱 폰 명함 {created:MM-dd HH:mm}";
        // The card is saved with only the image file names and a placeholder text, and is read
        // later on the PC.
        db.SaveBusinessCard(new BusinessCard(0, "", name0, "", "", "", "", "인식 전 — 명함을 열어 [🤖 명함 사진 인식]을 누르세요", front, "", back, ""));
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", front, "명함철",
            "📇 명함 사진 → 명함철" + (back.Length > 0 ? " (앞·뒤)" : ""), $"폰 {created:MM-dd HH:mm}", "card", "phone"));
        return "📇 명함철에 넣었습니다" + (back.Length > 0 ? " (앞·뒤)" : "") + " — PC에서 열어 [명함 사진 인식]";
    }

    /// <summary>받은 결과로 검수함 항목을 만든다 — 숫자(수량·금액)는 숫자로만 읽는다.</summary>
    internal static List<GeminiScanResult> BuildResults(JsonElement r, string mode)
    {
        // A result without an items array yields no scan results, and Accept then files the photo
        // as an unrecognised item.
        List<JsonElement> items = r.TryGetProperty("items", out var it) && it.ValueKind == JsonValueKind.Array
            ? [.. it.EnumerateArray()] : [];
        if (items.Count == 0) return [];

        GeminiScanLine Line(JsonElement x)
        {
            var line = new GeminiScanLine
            {
                Name = Str(x, "name"), Spec = Str(x, "spec"), Unit = Str(x, "unit"), Origin = Str(x, "origin"), Shipper = Str(x, "shipper"),
                Store = Str(x, "store"),
                Section = Str(x, "section"), Barcode = Str(x, "barcode"),
                Quantity = (decimal)Num(x, "quantity"), UnitPrice = (decimal)Num(x, "unitPrice"), Amount = (decimal)Num(x, "amount"),
                Confidence = Num(x, "confidence"),
                Box = Ints(x, "box"),
                Page = (int)Math.Round(Num(x, "page")),
                // 추적성 정보 — 숫자로 와도 원문 그대로 둔다
                TraceNo = RawText(x, "traceNo"), Species = Str(x, "species"),
                Part = Str(x, "part"), Grade = Str(x, "grade"),
                Memo = Str(r, "source") == "agent" ? Str(x, "memo") : "", // 에이전트 특이사항
                // 받은 값은 합산하지 않고 그대로 넘긴다
                ChilledFrozen = Str(x, "chilledFrozen"),
                Boxes = Positive(x, "boxes"), Kg = Positive(x, "kg"),
                PackQty = Positive(x, "packQty"), Ea = Positive(x, "ea"),
                Vat = NonNegative(x, "vat"), LineTotal = Positive(x, "lineTotal")
            };
            // Each line is tidied by the shared scan rules after it is built from the JSON.
            ScanChecks.TidyLine(line);
            return line;
        }

        // 주문서 — 매장마다 항목을 따로 만든다
        if (mode == "sale")
            return [.. items.GroupBy(x => Str(x, "store").Trim()).Select(g => new GeminiScanResult
            {
                PartnerName = g.Key.Length > 0 ? g.Key : Str(r, "customer"),
                Date = TextOrNum(r, "date"),
                SceneType = "order",
                Provider = "phone",
                Items = [.. g.Select(Line)]
            })];

        // A purchase always yields exactly one result that holds every line.
        return [new GeminiScanResult
        {
            PartnerName = Str(r, "supplier"),
            BuyerName = Str(r, "buyer"),
            Date = TextOrNum(r, "date"),
            SceneType = "receipt",
            Provider = "phone",
            SupplyTotal = (decimal)Num(r, "supplyTotal"),
            VatTotal = (decimal)Num(r, "vatTotal"),
            DepositTotal = (decimal)Num(r, "depositTotal"),
            GrandTotal = (decimal)Num(r, "grandTotal"),
            // 공급자 사업자 정보
            BizNo = Str(r, "supplierBizNo"), Representative = Str(r, "supplierRep"),
            Address = Str(r, "supplierAddress"), BizType = Str(r, "supplierBizType"),
            BizItem = Str(r, "supplierBizItem"),
            DocKind = Str(r, "docKind"),
            // 결제 정보
            Time = Str(r, "time"), PayMethod = Str(r, "payMethod"),
            CardCompany = Str(r, "cardCompany"), ApprovalNo = Str(r, "approvalNo"),
            Items = [.. items.Select(Line)]
        }];
    }
#pragma warning restore IDE0028

    /// <summary>문자열 배열 칸 — 문자가 아닌 값과 빈 값은 거른다.</summary>
    private static List<string> StrList(JsonElement e, string name)
    {
        // Returns an empty list when the element is not an object or the property is not an array.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.Array) return [];
        return [.. p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
            .Select(x => x.GetString() ?? "").Where(x => x.Length > 0)];
    }

#pragma warning disable IDE0028
    /// <summary>정수 배열 칸 — 숫자가 아닌 값이 섞이면 빈 배열로 둔다.</summary>
    private static int[] Ints(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<int>();
        foreach (var x in p.EnumerateArray())
        {
            // One non-number in the array makes the whole result empty, not partial.
            if (x.ValueKind != JsonValueKind.Number) return [];
            // Values are rounded to the nearest int, for example 12.6 becomes 13.
            list.Add((int)Math.Round(x.GetDouble()));
        }
        return [.. list];
    }

    /// <summary>거래처명을 비교할 말로 — 빈칸과 (주)·㈜·주식회사·(유)를 떼고 소문자로.</summary>
    private static string Core(string s) => Regex.Replace(s ?? "", @"\(주\)|㈜|주식회사|\(유\)|\s", "").ToLowerInvariant();
    /// <summary>괄호 글자만 뺀 이름.</summary>
    private static string NoBracket(string s) => Regex.Replace(Core(s), @"[\(\)\[\]]", "");
    /// <summary>괄호로 묶인 부분을 뺀 본이름.</summary>
    private static string BaseName(string s) => Regex.Replace(Core(s), @"[\(\[].*?[\)\]]", "");

    /// <summary>거래처 이름에 맞는 폴더 — 한 곳만 맞을 때만 돌려준다.</summary>
    internal static string? MatchFolder(IReadOnlyList<string> folders, string name)
    {
        // Names shorter than two characters after Core never match, so nothing goes into a guessed
        // folder.
        if (Core(name).Length < 2) return null;   // 너무 짧은 이름은 맞추지 않는다
        // 같음 → 괄호 글자 뺌 → 본이름 순으로, 한 곳만 맞을 때만 채택한다
        foreach (var key in new Func<string, string>[] { Core, NoBracket, BaseName })
        {
            var k = key(name);
            var hit = folders.Where(f => k.Length > 0 && key(f) == k).ToList();
            if (hit.Count == 1) return hit[0];
        }
        // 마지막으로 한쪽이 다른 쪽을 품는 폴더가 한 곳뿐이면 그것을 쓴다
        var nb = NoBracket(name);
        // Both sides need at least three characters after NoBracket, and exactly one folder must
        // contain the name or be contained in it. Otherwise the method returns null.
        var nbHit = folders.Where(f => nb.Length >= 3 && NoBracket(f).Length >= 3
            && (NoBracket(f).Contains(nb, StringComparison.Ordinal) || nb.Contains(NoBracket(f), StringComparison.Ordinal))).ToList();
        return nbHit.Count == 1 ? nbHit[0] : null;
    }

    /// <summary>받은 원본 PDF의 보관 이름.</summary>
    internal static string ArchiveName(string receiptDate, DateTime when, string partner = "") =>
        ReceiptArchiveService.CaptureName(when, partner) + ".pdf";

    /// <summary>폰에서 받은 원본 PDF를 보관함 폴더에 저장 — 거래처 이름으로 찾은 폴더가 있으면 그 안에, 없으면 저장소 바로 밑에.</summary>
    internal static string ArchivePdf(string root, byte[] pdf, string partner, string receiptDate, DateTime when)
    {
        // A blank or non-existent root turns archiving off without error.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return "";
        try
        {
            // Only the folder names directly under the root are candidates. Names that start with
            // '.' are left out.
            var folders = Directory.GetDirectories(root).Select(Path.GetFileName).Where(x => x is { Length: > 0 } and not ['.', ..]).Select(x => x!).ToList();
            var folder = partner == "증빙" ? null : MatchFolder(folders, partner);
            var name = ArchiveName(receiptDate, when, partner == "증빙" ? "" : partner);
            // With no single matching folder the PDF goes directly under the root.
            var dir = folder is null ? root : Path.Combine(root, folder);
            return ReceiptArchiveService.SaveNamedBytesInDirectory(dir, pdf, ".pdf", Path.GetFileNameWithoutExtension(name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>
    /// Only string values count. A number, null, missing property or non-object element all give
    /// "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";

    /// <summary>문자나 숫자로 온 값을 글자로.</summary>
    private static string TextOrNum(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind switch
            {
                JsonValueKind.String => p.GetString() ?? "",
                JsonValueKind.Number => p.GetRawText(),
                _ => ""
            }
            : "";

    /// <summary>
    /// AI 에이전트가 보낸 건의 메모인지 — 메모 안의 표식으로 가른다.
    /// </summary>
    internal static bool IsAgentMemo(string memo) => IsPhoneMemo(memo) && memo.Contains(AgentMemoMark, StringComparison.Ordinal);
    /// <summary>
    /// Marker placed between the memo head and the agent name. IsAgentMemo finds it, and
    /// CheckNotice reads the name after it.
    /// </summary>
    private const string AgentMemoMark = " · AI 전달 ";

    /// <summary>폰에서 받은 "폰 …"로 시작하는 메모인지.</summary>
    internal static bool IsPhoneMemo(string memo) => (memo ?? "").StartsWith(MemoPrefix, StringComparison.Ordinal);
    internal static bool IsPhoneScan(AutoScanItem item) => IsPhoneMemo(item.Memo);
    /// <summary>메일로 받은 건의 메모인지.</summary>
    internal static bool IsMailMemo(string memo) => MailRe.IsMatch(memo ?? "");

    /// <summary>
    /// Returns the source word of a text order, or "" when the memo does not carry one.
    /// </summary>
    internal static string ViaOf(string memo)
    {
        var m = ViaRe.Match(memo ?? "");
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>메모의 쪽 수("폰 09-09 14:55 · 5장").</summary>
    internal static int PageCount(AutoScanItem item)
    {
        // The regex allows an optional "업로드 " after the prefix, and a memo without a page count
        // gives 0.
        var m = PagesRe.Match(item.Memo ?? "");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>
    /// Example: a five-page memo gives "5장 · ", and a single page without a count gives "".
    /// </summary>
    internal static string PagesLabel(AutoScanItem item)
    {
        var n = PageCount(item);
        return n > 0 ? $"{n}장 · " : "";
    }

    /// <summary>폰에서 받은 시각 — 메모에 없으면 스캔일.</summary>
    internal static string ReceivedLabel(AutoScanItem item)
    {
        // Returns the "MM-dd HH:mm" text from the memo head. Memos without it fall back to the
        // item's scan date in the same format.
        var m = ReceivedRe.Match(item.Memo ?? "");
        return m.Success ? m.Groups[1].Value : item.ScanDate.ToString("MM-dd HH:mm");
    }

    /// <summary>
    /// 검수함에서 보여 줄 확인할 것 — 에이전트가 보낸 건, AI가 확인을 요청한 줄, 못 읽은 것, 여러 장, 결제 정보 등.
    /// partnerWord: 기본 "매입처", 매출 검수함은 "매출처".
    /// </summary>
    internal static string CheckNotice(AutoScanItem item, string partnerWord = "매입처")
    {
        // Each notice is built from one field of the memo. Part returns the text after a key up to
        // the next " · ".
        if (item.Status == "저장완료") return "";         // 이미 저장한 건에는 붙이지 않는다
        var m = item.Memo ?? "";
        string Part(string key)
        {
            // Example: in "폰 03-14 09:05 · 확인 필요: a / b · 못 읽음: x", Part("확인 필요: ") gives "a / b"
            // and Part("못 읽음: ") gives "x".
            var i = m.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return "";
            var seg = m[(i + key.Length)..];
            var end = seg.IndexOf(" · ", StringComparison.Ordinal);      // 다음 칸의 머리표 = 이 칸의 끝
            return (end >= 0 ? seg[..end] : seg).Trim();
        }
        var parts = new List<string>();
        if (IsAgentMemo(m))
            parts.Add("🤖 AI " + Part(AgentMemoMark) + "가 보낸 건입니다. 그림은 AI가 읽은 값으로 그린 표이니 실제 영수증과 비교해 주세요.");
        // 날짜를 보정했으면 그 사실을 알린다
        var chk = Part("확인 필요: ");
        if (chk.Length > 0)
        {
            // Reasons that ScanChecks recognises as date corrections get their own notice. The
            // rest are listed together in one AI-check notice.
            var reasons = chk.Split(" / ", StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            foreach (var day in reasons.Select(ScanChecks.DateFromReason).Where(d => d != null))
                parts.Add($"⚠ 영수증 날짜를 {day}로 읽었습니다. 날짜를 확인해 주세요. (받은 날로 넣어 두었습니다)");
            var other = reasons.Where(r => ScanChecks.DateFromReason(r) == null).ToList();
            if (other.Count > 0)
                parts.Add($"⚠ AI 검사: {string.Join(" / ", other)} — 빠지거나 잘못 읽은 줄이 없는지 {(IsAgentMemo(m) ? "영수증" : "사진")}과 비교해 주세요.");
        }
        var miss = Part("못 읽음: ");
        if (miss.Length > 0) parts.Add("⚠ AI가 읽지 못했습니다: " + miss);
        var pages = PageCount(item);
        // The multi-page notice appears only while the item is still waiting or has failed,
        // because the shown image is only the first page.
        if (pages > 1 && item.Status is "대기" or "실패")
        {
            var pdf = Part("전체 PDF: ");
            parts.Add($"📄 {(IsMailMemo(m) ? "메일로" : "폰에서")} {pages}장을 보냈습니다 — 여기 사진은 첫 장뿐입니다. 나머지 장은 영수증철"
                + (pdf.Length > 0 ? "의 '" + pdf + "'" : "") + "에서 보고 입력하세요.");
        }
        var ctx = Part("명세서 알림: ");
        // Inserted at index 0 so that the statement context comes before every other notice.
        if (ctx.Length > 0) parts.Insert(0, "📨 " + ctx);           // 어떤 명세서인지를 맨 앞에
        var phoneSaid = Part("폰에서 다르게 확인함: ");
        if (phoneSaid.Length > 0)
            parts.Add("⚠ 폰에서는 다르게 확인했습니다: " + phoneSaid + ". PC에서 고친 값은 그대로 두었으니 비교해 주세요.");
        if (item.Mode == "purchase")
        {
            // Payment notes come from the stored result JSON and apply only to purchase items.
            var pay = PhoneFix.PayNotice(PhoneFix.Parse(item.ResultJson));
            if (pay is { Length: > 0 }) parts.Add(pay);
        }
        // 거래처 상호를 못 읽었으면 고르게 한다
        if (item.Status == "스캔완료" && string.IsNullOrWhiteSpace(item.PartnerName))
            parts.Add($"⚠ AI가 {partnerWord} 상호를 못 읽었습니다 — 위 [{partnerWord}] 칸에서 검색해 고른 뒤 [이 스캔 건에 지정]을 눌러 주세요.");
        // Notices are joined by newlines. An item with none gives "".
        return string.Join("\n", parts);
    }

    /// <summary>
    /// 에이전트 결과 정리 — 지정한 거래처가 있으면 그 이름으로 바꾸고, 적힌 이름과 잔액을 메모 꼬리로 돌려준다.
    /// </summary>
    private static (JsonElement Result, string Suffix) AgentResult(AppDb db, JsonElement result, bool sale)
    {
        var sb = new StringBuilder();
        var key = sale ? "customer" : "supplier";
        // NumberStyles.None accepts digits only, so a sign or spaces leave the name unchanged. The
        // partner must exist, be active and be of the kind that matches sale or purchase.
        if (long.TryParse(Str(result, "partnerId"), NumberStyles.None, CultureInfo.InvariantCulture, out var partnerId)
            && db.GetPartner(partnerId) is { IsActive: true } p
            && p.Kind == (sale ? PartnerKind.Store : PartnerKind.Supplier))
        {
            var written = Str(result, key);
            if (written != p.Name)
            {
                // JsonElement is read-only, so the result is copied into a node, edited and turned
                // back into an element.
                var node = JsonObject.Create(result)!;
                node[key] = p.Name;
                result = JsonSerializer.SerializeToElement(node);
                // The name the agent wrote is kept in the memo tail with " · " flattened, so it
                // cannot split the memo's fields.
                sb.Append($" · 적힌 이름 {written.Replace(" · ", " ", StringComparison.Ordinal)}");
            }
        }
        foreach (var (field, label) in new[] { ("prevBalance", "전미수"), ("balance", "미수잔액") })
        {
            // Zero balances are left out. Non-zero ones are formatted with thousands separators,
            // for example " · 전미수 120,000원".
            if (Num(result, field) != 0)
                sb.Append(CultureInfo.InvariantCulture, $" · {label} {Num(result, field):#,0}원");
        }
        return (result, sb.ToString());
    }

    /// <summary>에이전트 전표의 그림 — 읽은 값으로 표를 그려 사진 대신 쓴다. 신뢰도가 낮은 줄은 칠해 둔다.</summary>
    internal static byte[] AgentSlipJpeg(JsonElement result, bool sale, string agent)
    {
        try
        {
            // Each column has a header, a pixel width, an alignment and a cell text function. The
            // widths add up to 1080.
            var cols = new (string Head, int Wide, bool Right, Func<JsonElement, string> Text)[]
            {
                ("품목", 250, false, x => Str(x, "name")),
                ("생산자", 130, false, x => Str(x, "shipper")),
                ("등급", 80, false, x => Str(x, "grade")),
                ("규격", 120, false, x => Str(x, "spec")),
                ("원산지", 100, false, x => Str(x, "origin")),
                ("수량", 90, true, x => $"{Num(x, "quantity"):#,0.###}"),
                ("단위", 70, false, x => Str(x, "unit")),
                ("단가", 110, true, x => Num(x, "unitPrice") == 0 ? "" : $"{Num(x, "unitPrice"):#,0.##}"),
                ("금액", 130, true, x => Num(x, "amount") == 0 ? "" : $"{Num(x, "amount"):#,0}")
            };
            // A result without an items array throws here, and the catch below turns that into an
            // empty image.
            var items = result.GetProperty("items").EnumerateArray().ToList();
            var wide = cols.Sum(c => c.Wide);
            // 80 pixels of margin, a 210-pixel header area, 38 pixels per row including the header
            // row, and 120 for the footer. Example: 3 items give 1160 × 482.
            using var bmp = new Bitmap(wide + 80, 210 + 38 * (items.Count + 1) + 120);
            using var g = Graphics.FromImage(bmp);
            using var font = new Font("맑은 고딕", 28f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var small = new Font("맑은 고딕", 22f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var tiny = new Font("맑은 고딕", 20f, GraphicsUnit.Pixel);
            using var line = new Pen(Color.FromArgb(203, 213, 225));
            using var fillB = new SolidBrush(Color.FromArgb(254, 243, 199));
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Color.White);
            g.DrawString("AI " + agent + "가 읽은 값", font, Brushes.Black, 40, 30);
            g.DrawString("원본 영수증 사진이 아닙니다. 실제 영수증과 비교해 주세요.", tiny, Brushes.DimGray, 40, 72);
            g.DrawString((sale ? "매출처" : "매입처") + "  " + Str(result, sale ? "customer" : "supplier"), small, Brushes.Black, 40, 118);
            g.DrawString("거래일  " + (Str(result, "date") is { Length: > 0 } d ? d : "없음"), tiny, Brushes.Black, 40, 156);
            // Draws one row across all columns from x = 40, then draws a rule under the row.
            void Cells(int y, Font font, Func<int, string> text)
            {
                var x = 40;
                for (var i = 0; i < cols.Length; i++)
                {
                    TextRenderer.DrawText(g, text(i), font, new Rectangle(x + 4, y, cols[i].Wide - 8, 38), Color.Black,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
                        | (cols[i].Right ? TextFormatFlags.Right : TextFormatFlags.Default));
                    x += cols[i].Wide;
                }
                g.DrawLine(line, 40, y + 38, 40 + wide, y + 38);
            }
            Cells(210, small, i => cols[i].Head);
            for (var n = 0; n < items.Count; n++)
            {
                var y = 210 + 38 * (n + 1);
                // Rows with confidence below 0.7 get a fill. A line with no confidence reads as 0
                // and is always filled.
                if (Num(items[n], "confidence") < 0.7)
                    g.FillRectangle(fillB, 40, y + 1, wide, 37);
                Cells(y, tiny, i => cols[i].Text(items[n]));
            }
            // The item sum adds only the amount fields, so lines with just quantity and unit price
            // add nothing.
            var foot = new List<string> { "품목 합 " + $"{items.Sum(x => Num(x, "amount")):#,0}원" };   // 품목 합·부가세·영수증 합계를 나란히
            if (Num(result, "vatTotal") != 0) foot.Add("부가세 " + $"{Num(result, "vatTotal"):#,0}원");
            if (Num(result, "grandTotal") != 0) foot.Add("영수증 합계 " + $"{Num(result, "grandTotal"):#,0}원");
            g.DrawString(string.Join("    ", foot), small, Brushes.Black, 40, 210 + 38 * (items.Count + 1) + 24);
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {   // 그림을 못 그려도 접수는 막지 않는다
            // An empty array makes Accept save no photo for an agent job, but the job is still
            // filed.
            return [];
        }
    }

    /// <summary>바로장부 명세서 QR로 확인된 전표의 그림 — 받은 원본 PDF가 있으면 그것을, 없으면 명세서 값으로 새로 그린다.</summary>
    internal static byte[] QrStatementJpeg(AppDb db, JsonElement result)
    {
        // 원본 명세서 PDF를 받았으면 그 첫 장을 그대로 쓴다
        var proof = Str(result, "proofPdf");
        // A proof PDF is tried first. Bad base64, a render error or an empty image falls through
        // to drawing from the values.
        if (proof.Length > 0)
        {
            try
            {
                var png = PcScanDocument.RenderPage(Convert.FromBase64String(proof), 0);
                var jpg = File.ReadAllBytes(png);
                // The rendered page is a temporary file. Only IO errors while deleting it are
                // ignored.
                try { File.Delete(png); } catch (IOException) { }
                if (jpg.Length > 0) return jpg;       // 그림이 비면 명세서 값으로 그린다
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or IOException or ArgumentException) { }
        }
        try
        {
            // 명세서 값으로 명세서 모양을 그린다
            var lines = new JsonArray();
            if (result.TryGetProperty("items", out var its) && its.ValueKind == JsonValueKind.Array)
                foreach (var it in its.EnumerateArray())
                    lines.Add(new JsonObject
                    {
                        ["name"] = Str(it, "name"), ["spec"] = Str(it, "spec"), ["unit"] = Str(it, "unit"), ["origin"] = Str(it, "origin"),
                        ["qty"] = Num(it, "quantity"), ["price"] = Num(it, "unitPrice"), ["amount"] = Num(it, "amount")
                    });
            var data = new JsonObject
            {
                ["supplier"] = new JsonObject { ["name"] = Str(result, "supplier"), ["biz"] = Str(result, "supplierBizNo") },
                ["buyer"] = new JsonObject { ["name"] = Str(result, "buyer") },
                ["date"] = Str(result, "date"),
                ["lines"] = lines
            }.ToJsonString();
            using var bmp = TradeLink.RenderStatementLook(db, data,
                Str(result, "supplier"), Str(result, "supplierBizNo"), out _,
                "📷 바로장부 명세서 QR",
                "QR로 원본 명세서를 받아 그렸습니다(AI 안 씀)");
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {   // 그림을 못 그려도 접수는 막지 않는다
            // An empty array makes Accept keep the phone's own photo.
            return [];
        }
    }

    /// <summary>
    /// Only number values count. Anything else, including a number sent as a string, reads as 0.
    /// </summary>
    private static double Num(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number ? p.GetDouble() : 0;

    /// <summary>문자나 숫자로 온 값을 원문 그대로 — 그 밖의 값은 빈칸.</summary>
    private static string RawText(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            ? p.ValueKind == JsonValueKind.String ? p.GetString() ?? ""
                : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : ""
            : "";

    /// <summary>0보다 큰 숫자만 — 그 밖에는 비운다.</summary>
    private static decimal? Positive(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d) && d > 0 ? d : null;

    /// <summary>0이 올 수 있는 숫자 — 음수만 비운다.</summary>
    private static decimal? NonNegative(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.Number && p.TryGetDecimal(out var d) && d >= 0 ? d : null;

    /// <summary>
    /// Missing, empty or invalid base64 all give an empty array and never throw.
    /// </summary>
    private static byte[] Bytes(JsonElement e, string name)
    {
        var s = Str(e, name);
        if (s.Length == 0) return [];
        try { return Convert.FromBase64String(s); }
        catch (FormatException) { return []; }
    }
#pragma warning restore IDE0028
}
