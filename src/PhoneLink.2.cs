using System.Globalization;
using System.Text;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 바로장부 폰(모바일 웹)이 PC로 보내면 무인 자동스캔함에 넣는다 — 텔레그램 없이(PC 켜져 있을 때).
/// 20초마다(받을 게 있으면 1초마다) 중앙서버(/m/pc/inbox)를 묻고, 폰이 보낸 사진(+Gemini가 읽은 줄)을 자동스캔함에 저장한 뒤 확인한다.
/// 처리는 텔레그램과 같은 경로(매입·매출 → 검수함 → 확정). 폰은 서버로만 말하니 가정용 PC엔 포트를 안 연다.
/// </summary>
internal static class PhoneLink
{
    public const string EnabledKey = "phone.inbox_enabled";
    public const string ArchiveRootKey = "phone.archive_root";               // 폴더별 보관(영수증철)
    const string SeenKey = "phone.seen_ids";
    const int SeenCap = 200;

    /// <summary>
    /// Matches the start of a memo like "폰 03-14 09:30" or "폰 업로드 03-14 09:30".
    /// </summary>
    static readonly Regex ReceivedRe = new(@"^폰 (?:업로드 )?(\d{2}-\d{2} \d{2}:\d{2})", RegexOptions.Compiled);

    // 폰 붙여넣기 주문을 어떻게 받았는지 — 메모 꼬리표로 붙고 카드·목록에서 읽는다.
    internal static readonly string[] ViaWords = { "전화", "문자", "카톡", "공유", "웹" };
    static readonly Regex ViaRe = new(@"^폰 [^·]*· (전화|문자|카톡|공유|웹) 주문", RegexOptions.Compiled);

    /// <summary>"폰" 경로로 들어온 건인가 — 카드·목록에 폰 주문 표시를 붙일 때 쓴다.</summary>
    internal static bool IsPhoneMemo(string memo) => (memo ?? "").StartsWith(MemoPrefix, StringComparison.Ordinal);
    /// <summary>메모에 적힌 주문 경로 — 전화/문자/카톡/공유/웹, 그 밖은 "".</summary>
    internal static string ViaOf(string memo)
    {
        var m = ViaRe.Match(memo ?? "");
        return m.Success ? m.Groups[1].Value : "";
    }
    /// <summary>
    /// The page count must directly follow the time and has 1 to 3 digits.
    /// </summary>
    static readonly Regex PagesRe = new(@"^폰 (?:업로드 )?\d{2}-\d{2} \d{2}:\d{2} · (\d{1,3})장", RegexOptions.Compiled);
    public const string MemoPrefix = "폰 ";      // 자동스캔함 메모에 붙는 접두사

    /// <summary>메모에서 폰이 보낸 장수를 꺼낸다("… · 3장" — 폰이 PDF로 한꺼번에 보낸 건, 사진은 첫 장뿐).</summary>
    internal static int PageCount(AutoScanItem item)
    {
        var m = PagesRe.Match(item.Memo ?? "");
        return m.Success && int.TryParse(m.Groups[1].Value, out var n) ? n : 0;
    }

    /// <summary>카드에 붙일 토막 — "3장 · " 또는 "".</summary>
    internal static string PagesLabel(AutoScanItem item) { var n = PageCount(item); return n > 0 ? $"{n}장 · " : ""; }

    /// <summary>카드의 스캔일 자리에 둘 말 — 메모의 "폰 MM-dd HH:mm"(영수증 날짜가 아니라 받은 때다), 없으면 스캔일.</summary>
    internal static string ReceivedLabel(AutoScanItem item)
    {
        var m = ReceivedRe.Match(item.Memo ?? "");
        return m.Success ? m.Groups[1].Value : item.ScanDate.ToString("MM-dd HH:mm");
    }

    /// <summary>카드에 붙일 확인 안내 — 메모의 확인 필요·못 읽음·전체 PDF·명세서 알림 칸과 상호 미인식을 사람 말로 푼다.</summary>
    internal static string CheckNotice(AutoScanItem item, string partnerWord = "매입처")
    {
        // Saved items carry no notice.
        if (item.Status == "저장완료") return "";
        var memo = item.Memo ?? "";
        string Part(string key)                     // 메모의 "key: a / b · 다음 칸" 한 칸을 잘라낸다
        {
            var p = memo.IndexOf(key, StringComparison.Ordinal);
            if (p < 0) return "";
            var rest = memo[(p + key.Length)..];
            var cut = rest.IndexOf(" · ", StringComparison.Ordinal);
            return (cut >= 0 ? rest[..cut] : rest).Trim();
        }
        var lines = new List<string>();
        var checkPart = Part("확인 필요: ");
        if (checkPart.Length > 0)
        {
            // 날짜 이유와 그 밖의 AI 검사 이유를 나눠 안내한다.
            var reasons = checkPart.Split(" / ", StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToList();
            // Reasons from which ScanChecks can pull a date become date warnings. All the others
            // are grouped into one AI-check line.
            foreach (var d in reasons.Select(ScanChecks.DateFromReason).Where(d => d != null))
                lines.Add($"⚠ 영수증 날짜를 {d}로 읽었습니다. 날짜를 확인해 주세요. (받은 날로 넣어 두었습니다)");
            var aiLines = reasons.Where(r => ScanChecks.DateFromReason(r) == null).ToList();
            if (aiLines.Count > 0)
                lines.Add("⚠ AI 검사: " + string.Join(" / ", aiLines) + " — 빠지거나 잘못 읽은 줄이 없는지 사진과 비교해 주세요.");
        }
        var bad = Part("못 읽음: ");
        if (bad.Length > 0) lines.Add("⚠ AI가 읽지 못했습니다: " + bad);
        // 폰이 PDF로 여러 장을 보냈으면(메모 "N장") — 이 건의 화면은 첫 장이고, 나머지 장은 영수증철의 PDF다.
        var pages = PageCount(item);
        // 메모의 명세서 알림 한 줄은 맨 위에 둔다.
        var notice = Part("명세서 알림: ");
        // This is inserted at index 0 after the reason lines are built, so the statement notice
        // always shows first.
        if (notice.Length > 0) lines.Insert(0, "📨 " + notice);
        // Pattern combinators bind inside `is`, so this reads pages > 1 && (status is 대기 or 실패).
        if (pages > 1 && item.Status is "대기" or "실패")
        {
            var pdfName = Part("전체 PDF: ");
            lines.Add($"📄 폰에서 {pages}장을 보냈습니다 — 여기 사진은 첫 장뿐입니다. " +
                $"나머지 장은 영수증철{(pdfName.Length > 0 ? "의 '" + pdfName + "'" : "")}에서 보고 입력하세요.");
        }
        if (item.Status == "스캔완료" && string.IsNullOrWhiteSpace(item.PartnerName))
            lines.Add($"⚠ AI가 {partnerWord} 상호를 못 읽었습니다 — 위 [{partnerWord}] 칸에서 검색해 고른 뒤 [이 스캔 건에 지정]을 눌러 주세요.");
        return string.Join("\n", lines);
    }

    // ── 중앙서버로 서명한 요청을 보내고 응답 JSON을 연다 ──

    /// <summary>테스트 훅 — 기본 null. 정해지면 서버 대신 이 함수가 요청을 받는다.</summary>
    internal static Func<string, object, JsonDocument>? FakeServerForTest;  // path,payload → 응답 JSON

    /// <summary>서명한 POST — 실패 응답은 사람 말로 바꿔 던지고, 성공이면 본문 JSON을 돌려준다.</summary>
    internal static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload, int timeoutSec = 30)
    {
        // When set, the hook skips registration, signing and the network entirely.
        if (FakeServerForTest is { } fake) return fake(path, payload);
        var (status, body) = await PostRawAsync(db, path, payload, timeoutSec);
        // Callers rely on non-2xx replies arriving as InvalidOperationException.
        if (status is < 200 or >= 300) throw new InvalidOperationException(ServerMessage(status, body));
        return JsonDocument.Parse(body);
    }

    /// <summary>같은 서명 POST지만 응답 코드·본문 그대로 — 발행키가 없으면 먼저 한 번 등록한다.</summary>
    internal static async Task<(int status, string body)> PostRawAsync(AppDb db, string path, object payload, int timeoutSec = 30)
    {
        var (secret, install) = CentralPublisher.EffectiveSecret(db);
        if (secret.Length == 0 || install.Length == 0)
        {
            var (ok, message) = await CentralPublisher.EnsureRegisteredAsync(db, false, 10);
            if (!ok) throw new InvalidOperationException(message);
            (secret, install) = CentralPublisher.EffectiveSecret(db);
            if (install.Length == 0) throw new InvalidOperationException("이 PC의 발행키를 받지 못했습니다. [8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.");
        }
        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger-central.example").Trim().TrimEnd('/');
        // The body is serialized once, so the bytes signed are the same bytes sent.
        var body = JsonSerializer.SerializeToUtf8Bytes(payload);
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // A client per call lets each request carry its own timeout.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Timestamp", ts);
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(secret, ts, body));
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-Install-Id", install);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await http.PostAsync(baseUrl + path, content);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text);
    }

    /// <summary>실패 응답 → 사람 말. 한글이 든 detail은 그대로 보이고, 아는 코드는 풀어 쓴다.</summary>
    internal static string ServerMessage(int status, string body)
    {
        var detail = "";
        // A body that is not JSON, or one with no "detail", leaves detail "".
        try { using var doc = JsonDocument.Parse(body); detail = doc.RootElement.TryGetProperty("detail", out var d) ? d.ToString() : ""; }
        catch (JsonException) { }
        // Known codes come first. Any detail containing Hangul is shown as is. An empty 502 or 504
        // gets its own message, and everything else shows the status and raw detail.
        return detail switch
        {
            "license_inactive" or "license_expired" => "라이선스가 만료됐거나 중지되어 폰 연결을 쓸 수 없습니다.",
            _ when Regex.IsMatch(detail, "[가-힣]") => detail,
            "unknown_or_revoked_install" => "이 PC의 발행키가 서버에 없습니다. 환경설정 > 모바일 공유에서 [발행키 발급]을 다시 눌러 주세요.",
            // 502/504는 본문 없이 중간에서 끊긴 응답이다.
            "" when status is 502 or 504 => $"서버가 응답을 끝까지 전하지 못했습니다(오류 {status}). 잠시 뒤 다시 눌러 주세요 — 계속되면 판매처에 문의해 주세요.",
            _ => $"서버 응답 {status}{(detail.Length > 0 ? " — " + detail : "")}",
        };
    }

    /// <summary>"폰에서 보내기" — 중앙서버에서 페어링 주소를 받고(주소에 #이 없으면 #r=를 붙인다) 폰 수와 함께 돌려준다. 받기를 켜고 폴링을 시작한다.</summary>
    public static async Task<(string code, int phones)> PairAsync(AppDb db)
    {
        using var doc = await PostAsync(db, "/m/pc/pair", new { }, 15);
        var url = doc.RootElement.GetProperty("url").GetString() ?? "";
        // A fragment is added only when the server's URL has none.
        if (url.Length > 0 && !url.Contains('#')) url = url + "#r=" + RelayLink.Pepper(db);
        var phones = doc.RootElement.TryGetProperty("phones", out var p) ? p.GetInt32() : 0;
        db.SaveSetting(EnabledKey, "1");
        // Clearing the published marker makes the roster go out again on the next poll.
        db.SaveSetting("phone.hygiene.published", "");   // 명부가 다시 나가게 한다
        StartIfEnabled(db);
        return (url, phones);
    }

    public static bool IsRunning => _cts != null;
    public static DateTime LastPoll { get; private set; }
    public static int ReceivedCount { get; private set; }
    public static string LastError { get; private set; } = "";

    static CancellationTokenSource? _cts;

    /// <summary>켜져 있으면 폴링 시작(멱등) — 첫 실행과 설정에서 켤 때.</summary>
    public static void StartIfEnabled(AppDb db)
    {
        // Calling this again while running, or while the setting is not "1", does nothing.
        if (IsRunning || db.GetSetting(EnabledKey, "") != "1") return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        // The loop keeps its own token, so Stop cancels it even after _cts is replaced or cleared.
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    /// <summary>스캔·명부 권한을 받은 앱이 있는데 아직 꺼져 있으면 켠다 — 켰으면 true.</summary>
    public static bool EnableForGrants(AppDb db)
    {
        if (db.GetSetting(EnabledKey, "") == "1") return false;
        if (!AppGrants.Load(db).Any(g => g.Perms.Any(p => p is "scan" or "hyg"))) return false;
        db.SaveSetting(EnabledKey, "1");
        return true;
    }

    public static void Stop()
    {
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts = null;
    }

    static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        // The first poll waits 5 seconds after start.
        await Task.Delay(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
        var fails = 0;
        while (!token.IsCancellationRequested)
        {
            var delay = TimeSpan.FromSeconds(20);
            try
            {
                var n = await PollOnceAsync(db);
                LastError = "";
                fails = 0;
                if (n > 0) delay = TimeSpan.FromSeconds(1);   // 폰이 서류를 여러 장 연달아 보낸 참 — 바삐 받는다
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !token.IsCancellationRequested)
            {
                LastError = ex.Message; fails++;
                delay = ErrorDelay(fails);
            }
            try { await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    // 오류가 이어지면 10초 → 30 → 60
    internal static TimeSpan ErrorDelay(int fails) => TimeSpan.FromSeconds(fails <= 1 ? 10 : fails == 2 ? 30 : 60);

    /// <summary>한 바퀴: (명부·목록 발행) → 바뀐 주문 상태와 함께 폰 작업 받기 → 작업마다 처리 → id 확인.</summary>
    public static async Task<int> PollOnceAsync(AppDb db)
    {
        LastPoll = DateTime.Now;
        if (LanConfig.RunsSharedJobs)
        {
            // Publishing failures are swallowed so the inbox poll below still runs. The next round
            // tries again.
            try { await PhoneHygieneRemote.PublishIfChangedAsync(db, DateTime.Now); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or IOException or Microsoft.Data.Sqlite.SqliteException) { /* 다음 바퀴에 다시 낸다 */ }
            try { await PhoneCatalog.PublishIfChangedAsync(db, DateTime.Now, false); }
            catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or IOException or Microsoft.Data.Sqlite.SqliteException) { /* 다음 바퀴에 다시 낸다 */ }
        }
        List<PhoneOrderStates.State> states;   // 폰에 보낼 주문 상태 — 바뀐 주문만
        try { states = PhoneOrderStates.Changed(db); }
        catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException) { states = new List<PhoneOrderStates.State>(); }
        // The states are trimmed through FitBytes with a limit of 2500 before they join the poll
        // body.
        states = PhoneOrderStates.FitBytes(states, 2500);
        var payload = PollPayload(db);
        // The anonymous payload is turned into a JsonObject only so a "states" field can be added.
        if (states.Count > 0) { var p = JsonSerializer.SerializeToNode(payload)!.AsObject(); p["states"] = PhoneOrderStates.ToJson(states); payload = p; }
        JsonDocument doc;
        // A non-2xx reply or a failed registration arrives as InvalidOperationException from
        // PostAsync. Only then, and only when states were attached, is the poll retried once
        // without them.
        try { doc = await PostAsync(db, "/m/pc/inbox", payload, 60); }
        catch (InvalidOperationException) when (states.Count > 0)
        {
            // 상태를 실은 요청이 거부되면 상태 없이 한 번 더 묻고, 상태는 다음 바퀴에 다시 보낸다.
            PhoneOrderStates.Dirty = true;
            states = new List<PhoneOrderStates.State>();
            doc = await PostAsync(db, "/m/pc/inbox", PollPayload(db), 60);
        }
        using (doc)
        {
            // States count as sent only after the inbox reply has parsed. If both posts fail, this
            // line is never reached.
            PhoneOrderStates.MarkSent(states);
            var ids = new List<string>();
            var notes = new Dictionary<string, string>();
            var results = new Dictionary<string, string>();
            // A reply without "jobs" throws here, and the loop counts it as a failure.
            foreach (var job in doc.RootElement.GetProperty("jobs").EnumerateArray())
            {
                var id = job.GetProperty("id").GetString() ?? "";
                if (Str(job, "kind") == "hygiene")
                {
                    if (LanConfig.RunsSharedJobs) { var (reply, note) = PhoneHygieneRemote.Accept(db, job, DateTime.Now); results[id] = reply; notes[id] = note; ids.Add(id); }   // 명부 작업 — 검수함 안 거침
                    continue;
                }
                if (Str(job, "kind") == "money")
                {
                    if (LanConfig.RunsSharedJobs)
                    {
                        var at = Num(job, "at");
                        // "at" is Unix seconds. For example, 1700000000.5 becomes 1700000000500
                        // ms. Values before 2000 fall back to now.
                        var when = at >= 946684800 ? DateTimeOffset.FromUnixTimeMilliseconds((long)(at * 1000)).LocalDateTime : DateTime.Now;
                        notes[id] = MoneyHelper.AcceptPhoneAlert(db, Str(job, "text"), Str(job, "src"), when);   // 입출금 알림 — 검수함 안 거침
                        ids.Add(id);
                    }
                    continue;
                }
                if (Str(job, "kind") == "bjslip")
                {
                    if (LanConfig.RunsSharedJobs)
                    {
                        var link = SlipImport.Find(Str(job, "text"));
                        notes[id] = link != null ? (await SlipImport.ImportAsync(db, link, "폰 앱")).Item2 : "명세표 번호가 잘못되었습니다";
                        ids.Add(id);
                    }
                    continue;
                }
                notes[id] = Accept(db, job);
                ids.Add(id);
            }
            if (ids.Count > 0)
            {
                // Every job in the batch is acknowledged in one call after all of them are
                // handled. If the ack fails, the server sends the same jobs again, and Accept's
                // seen list then answers "이미 받음".
                using var _ = await PostAsync(db, "/m/pc/ack", new { ids, notes, results }, 20);
                ReceivedCount += ids.Count;
                InboxEvents.Raise();
            }
            // A non-zero count makes the loop poll again after 1 second instead of 20.
            return ids.Count;
        }
    }

    /// <summary>폴링 요청 본문 — 받을 수 있는 작업 종류, 같은 망 주소·상태, 텔레그램 봇 이름.</summary>
    internal static object PollPayload(AppDb db) => PollPayload(db, WebShareService.PhoneReachable, WebShareService.BaseUrl);

    /// <summary>테스트 훅 — WebShareService 대신 값을 받는 본.</summary>
    internal static object PollPayload(AppDb db, bool reachable, Func<string> baseUrl)
    {
        var owner = db.GetSetting("web.owner_pin", "").Trim().Length > 0;
        // "off" when the phone cannot reach this PC, "nopin" when no owner PIN is set, otherwise
        // "ok". The LAN address is sent only for "ok".
        var lanState = !reachable ? "off" : !owner ? "nopin" : "ok";
        return new
        {
            max = 2,
            caps = LanConfig.RunsSharedJobs ? new[] { "text", "hygiene", "money", "bjslip" } : new[] { "text" },
            lan = lanState == "ok" ? baseUrl() : "",
            lanState,
            bot = db.GetSetting("telegram.bot_username", "").Trim().TrimStart('@'),
        };
    }

    const int JobScansCap = 300;      // 기억하는 작업 수
    /// <summary>이 작업으로 만들어진 자동스캔함 건을 기억한다 — 폰에서 고친 주문이 오면 원건을 찾는 데 쓴다.</summary>
    internal static void RememberJobScans(AppDb db, string jobId, IEnumerable<long> scanIds)
    {
        var ids = scanIds.Where(x => x > 0).ToList();
        if (jobId.Length == 0 || ids.Count == 0) return;
        // Stored as "job=1,2;job2=3". An earlier entry for the same job is replaced, and only the
        // newest 300 entries are kept.
        var lines = db.GetSetting(JobScansKey, "")
            .Split(';', StringSplitOptions.RemoveEmptyEntries).Where(l => !l.StartsWith(jobId + "=", StringComparison.Ordinal)).ToList();
        lines.Add(jobId + "=" + string.Join(',', ids));
        db.SaveSetting(JobScansKey, string.Join(';', lines.TakeLast(JobScansCap)));
    }
    internal const string JobScansKey = "phone.job_scans";

    /// <summary>자동스캔함 건이 새 id로 옮겨졌을 때 기억한 작업→건 목록을 따라 바꾼다. (옛 id, 새 id) 목록.</summary>
    internal static void RemapJobScans(AppDb db, IReadOnlyCollection<(long oldId, long newId)> moved)
    {
        if (moved.Count == 0) return;
        // Old ids must be distinct, or ToDictionary throws. Pairs with an id of 0 or less are
        // dropped.
        var map = moved.Where(m => m.oldId > 0 && m.newId > 0).ToDictionary(m => m.oldId.ToString(CultureInfo.InvariantCulture), m => m.newId.ToString(CultureInfo.InvariantCulture));
        var raw = db.GetSetting(JobScansKey, "");
        if (map.Count == 0 || raw.Length == 0) return;
        var remapped = raw.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(l =>
        {
            var kv = l.Split('=', 2);
            // Entries without '=' and ids not in the map are left as they are.
            return kv.Length < 2 ? l : kv[0] + "=" + string.Join(',', kv[1].Split(',').Select(x => map.GetValueOrDefault(x, x)));
        });
        var joined = string.Join(';', remapped);
        // The setting is written, and the states marked dirty, only when something actually
        // changed.
        if (joined != raw) { db.SaveSetting(JobScansKey, joined); PhoneOrderStates.Dirty = true; }   // 주문 상태를 다시 보낸다
    }

    /// <summary>작업 id로 기억한 자동스캔함 건들(지워진 건은 뺀다).</summary>
    internal static List<AutoScanItem> ScansOfJob(AppDb db, string jobId)
    {
        // The '=' in the prefix keeps job "ab" from matching an entry for "abc".
        var line = db.GetSetting(JobScansKey, "").Split(';', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(l => l.StartsWith(jobId + "=", StringComparison.Ordinal));
        if (line == null) return new List<AutoScanItem>();
        // Ids that do not parse, or whose lookup returns null, are left out.
        return line[(jobId.Length + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => long.TryParse(s, out var id) ? db.GetAutoScanItem(id) : null)
            .Where(x => x != null).Cast<AutoScanItem>().ToList();
    }

    /// <summary>폰에서 보낸 작업 하나를 받는다 — 붙여넣은 글은 주문 파서로, 명함은 명함철로, 사진·PDF는 보관한 뒤 매입/매출 검수함이나 영수증철로.
    /// 돌려주는 말은 폰에 보일 결과다.</summary>
    internal static string Accept(AppDb db, JsonElement job)
    {
        var jobId = Str(job, "id");
        // The seen list holds up to 200 job ids in a comma-separated setting. It is saved only
        // after a job is fully handled, so a job that throws midway is not marked and is processed
        // again on redelivery.
        var seen = db.GetSetting(SeenKey, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (seen.Contains(jobId)) return "이미 받음";

        static string Via(JsonElement j) => Str(j, "mode");    // sale|purchase|evidence|card
        var via = Via(job);
        // "created" is Unix seconds and may be fractional. If it is missing, Num gives 0 and the
        // time becomes the epoch.
        var now0 = DateTimeOffset.FromUnixTimeMilliseconds((long)(Num(job, "created") * 1000)).LocalDateTime;
        var captured = Num(job, "capture_time");   // 찍은 때 — 그럴듯한 값이면 받은 때 대신 쓴다
        // A capture time is used only between 946684800 (2000-01-01 UTC) and one day past now.
        // Anything else keeps the created time.
        if (captured >= 946684800 && captured <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 86400)
            now0 = DateTimeOffset.FromUnixTimeMilliseconds((long)(captured * 1000)).LocalDateTime;
        var now = DateTime.Now;
        var pagesIn = (int)Num(job, "pages");   // 폰이 PDF로 한꺼번에 보낸 장수 — 사진(jpg)은 첫 장뿐
        // Example memo: "폰 03-14 09:30 · 3장". Text jobs never get the page count.
        var memo = $"폰 {now0:MM-dd HH:mm}" + (pagesIn > 0 && Str(job, "kind") != "text" ? $" · {pagesIn}장" : "");
        // Gives "폰 03-14 09:30 · 카톡 주문", the shape ViaRe reads back.
        if (Str(job, "kind") == "text" && ViaWords.Contains(Str(job, "via")))
            memo += " · " + Str(job, "via") + " 주문";
        if (Str(job, "kind") == "text")
        {
            // 붙여넣은 글: AI로 읽지 않는다 — 글 자체를 주문 파서에 넣어 자동스캔함에 넣는다.
            var blank = Str(job, "text");
            // Any mode other than "sale" is filed as a purchase.
            var kind = via == "sale" ? "sale" : "purchase";
            string textReply;
            if (blank.Trim().Length == 0)
                textReply = "글 보관 기한(72시간)이 지나 지워졌습니다";   // 중앙이 보관 기한이 지난 글을 비워 내려보낸다
            else
            {
                // 폰에서 고친 주문: 원건이 아직 대기·스캔완료면 지우고 새로 받고, 이미 처리됐으면 새 건으로만 받는다.
                var replaces = Str(job, "replaces");
                var replaced = replaces.Length > 0 ? ScansOfJob(db, replaces) : new List<AutoScanItem>();
                // The old order is replaced only when every item remembered for it is still 대기 or
                // 스캔완료. If any one has moved on, the edit comes in as a new item and the old ones
                // stay.
                var edited = replaced.Count > 0 && replaced.All(o => o.Status is "대기" or "스캔완료");
                var note = replaces.Length == 0 ? memo : edited ? memo + " · 폰에서 고침" : replaced.Count > 0 ? memo + " · ⚠ 폰에서 고친 주문 — 앞 주문은 이미 처리함(전표 확인)" : memo + " · 폰에서 고친 주문";
                var resultA = TextOrderIntake.Accept(db, "바로장부 폰", blank, kind, note);
                // The new scan ids are remembered under this job before the old items are deleted.
                // A later edit that names this job then finds the new items.
                RememberJobScans(db, jobId, resultA.ScanIds);
                if (edited)
                {
                    foreach (var stale in replaced)
                    {
                        db.DeleteAutoScanItem(stale.Id);
                        db.MarkTelegramInboxProcessed(Path.GetFileName(stale.ImagePath), "폰에서 고친 주문으로 바뀜");
                    }
                }
                var notes = replaces.Length == 0 ? "" : edited ? "앞 주문을 고친 내용으로 바꿈 · " : replaced.Count > 0 ? "⚠ 앞 주문은 이미 처리함 — 새 건으로 받음 · " : "";
                textReply = notes + TextOrderIntake.PhoneNote(resultA, kind);
            }
            // Text jobs are marked seen even when the text had already expired, so a redelivery is
            // not parsed again.
            seen.Add(jobId);
            db.SaveSetting(SeenKey, string.Join(',', seen.TakeLast(SeenCap)));
            return textReply;
        }
        var jpg = Bytes(job, "jpg");   // 첫 장(검수함 사진)
        var pdf = Bytes(job, "pdf");   // 폰이 PDF로 보낸 온전한 서류(여러 장) — 영수증철에는 이 pdf를 넣는다

        if (via == "card")
        {
            // 폰 명함 사진 — AI 인식 없이 명함철에 넣는다(PC에서 [명함 사진 인식])
            var cardReply = AcceptCard(db, jpg, pdf, pagesIn, now0, now);
            seen.Add(jobId);
            db.SaveSetting(SeenKey, string.Join(',', seen.TakeLast(SeenCap)));
            return cardReply;
        }
        // With no object "result", this stays a default element whose ValueKind is Undefined.
        // Every use checks ValueKind first.
        var result = job.TryGetProperty("result", out var r) && r.ValueKind == JsonValueKind.Object ? r : default;
        // The photo as the phone sent it, kept before a QR rendering may replace jpg. Trace
        // filling reads this one.
        var jpgIn = jpg;   // 명세서 QR로 그리기 전 폰 사진 — 이력번호 채우기에 쓴다
        if (result.ValueKind == JsonValueKind.Object && Str(result, "source") == "barojangbu_qr")
        {
            // 바로장부 명세서 QR로 원본 명세서를 그린다 — AI 인식 없이 넣는다.
            var fixedJpg = QrStatementJpeg(db, result);
            // If the QR rendering comes back empty, the phone's photo stays and the memo is left
            // unchanged.
            if (fixedJpg is { Length: > 0 }) { jpg = fixedJpg; memo += " · 바로장부 명세서 QR로 읽음(AI 안 씀)"; }
        }
        // Evidence, and jobs without a result object, produce no scan results.
        var results = via == "evidence" || result.ValueKind != JsonValueKind.Object
            ? new List<GeminiScanResult>() : BuildResults(result, via == "sale" ? "sale" : "purchase");
        // Partner order: the first result with a name, then the raw supplier (purchase) or
        // customer (sale) field, and "" for evidence.
        var fallbackPartner = results.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.PartnerName))?.PartnerName;
        if (fallbackPartner == null) fallbackPartner = result.ValueKind == JsonValueKind.Object && via != "evidence"
            ? Str(result, via == "sale" ? "customer" : "supplier") : "";
        var partner = fallbackPartner;
        // The photo, PDF and originals share this base name, so files from one job sit together in
        // the archive.
        var captureName = ReceiptArchiveService.CaptureName(now0, partner);
        var photoPath = jpg.Length != 0 ? ReceiptArchiveService.SaveNamedBytes(jpg, ".jpg", captureName) : "";   // 받은 사진을 보관함에 그대로 보관
        var pdfPath = pdf.Length != 0 ? ReceiptArchiveService.SaveNamedBytes(pdf, ".pdf", captureName) : "";
        // 폰이 따로 보낸 원본 사진(최대 6장) — "-원본" 이름으로 함께 보관한다.
        if (job.TryGetProperty("originals", out var originals) && originals.ValueKind == JsonValueKind.Array)
        {
            var oi = 0;
            // Only the first six entries are read. oi counts every position, including skipped
            // ones: the first is "-원본", the third "-원본-3". Decoded images must be 1 byte to
            // 4,500,000 bytes.
            foreach (var o in originals.EnumerateArray().Take(6))
            {
                oi++;
                if (o.ValueKind != JsonValueKind.String) continue;
                try { var ob = Convert.FromBase64String(o.GetString() ?? ""); if (ob.Length is > 0 and <= 4_500_000) ReceiptArchiveService.SaveNamedBytes(ob, ".jpg", captureName + "-원본" + (oi == 1 ? "" : "-" + oi)); }
                catch (FormatException) { }
            }
        }
        // Empty when the job carried neither a photo nor a PDF.
        var item = Path.GetFileName(photoPath.Length > 0 ? photoPath : pdfPath);
        var reasons = job.TryGetProperty("reasons", out var rs) && rs.ValueKind == JsonValueKind.Array
            ? rs.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList() : new List<string>();
        var error = Str(job, "error");
        // These " · key: a / b" segments are what CheckNotice reads back through Part. Keep the
        // key text and the " / " separator in step with it.
        if (reasons.Count > 0) memo += " · 확인 필요: " + string.Join(" / ", reasons);
        if (error.Length > 0) memo += " · 못 읽음: " + error;
        var savedPartner = "";
        var total = 0m;
        string reply;
        if (via == "evidence")
        {
            reply = "영수증철에 보관";
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", item, "영수증철",
                "📎 증빙 사진 → 영수증철" + (pagesIn > 1 ? $" ({pagesIn}장)" : ""), memo, "evidence", "phone"));
        }
        else
        {
            var kind = via == "sale" ? "sale" : "purchase";
            // Trace filling runs only for a single purchase document that was not rebuilt from a
            // QR statement.
            if (kind == "purchase" && results.Count == 1 && Str(result, "source") != "barojangbu_qr")
            {
                var trace = TraceAppFill.Apply(db, results[0], jpgIn, StrList(result, "traceQr"));
                if (!string.IsNullOrEmpty(trace)) memo += " · " + trace;
            }
            if (results.Count == 0)
            {
                // The "전체 PDF:" segment is written only for photo-only items. CheckNotice shows it
                // only for 대기 and 실패 items.
                if (pagesIn > 1 && pdfPath.Length != 0) memo += " · 전체 PDF: " + Path.GetFileName(pdfPath);
                db.SaveAutoScanItem(new AutoScanItem(0, kind, now, "", photoPath, "대기", 0, "", memo, "", "", null));
                db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", item, "대기", "사진 접수 (자동 인식 안 됨 — PC에서 처리)", memo, kind, "phone"));
                reply = (kind == "sale" ? "매출" : "매입") + " 검수함 · 사진만 (PC에서 처리)";
            }
            else
            {
                var parts = new List<string>();
                foreach (var g in results)
                {
                    // A line with Amount 0 falls back to quantity × unit price. For example, 3 ×
                    // 1,500 gives 4,500. The total then overwrites whatever TotalAmount the phone
                    // sent.
                    var sum = g.Items.Sum(x => x.Amount == 0 ? x.Quantity * x.UnitPrice : x.Amount);
                    g.TotalAmount = sum;
                    var date = ScanChecks.NormalizeScanDate(g.Date, now0, out var dateReason, kind == "sale");
                    var itemMemo = dateReason == null ? memo : ScanChecks.AppendCheckReasons(memo, [dateReason]);
                    db.SaveAutoScanItem(new AutoScanItem(0, kind, date, g.PartnerName, photoPath, "스캔완료", sum, JsonSerializer.Serialize(g), itemMemo, "", "", null));
                    var part = $"{(g.PartnerName.Length == 0 ? "거래처 미인식" : g.PartnerName)} / {g.Items.Count}품목" + (kind == "sale" ? "" : $" / {sum:#,0}원");
                    db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", item, "대기", part, itemMemo, kind, "phone"));
                    parts.Add(part);
                    // Keeps the first non-empty partner name across the results.
                    savedPartner = savedPartner.Length == 0 ? g.PartnerName : savedPartner;
                    total += sum;
                }
                reply = (kind == "sale" ? "매출" : "매입") + " 검수함 · " + string.Join(", ", parts);
            }
        }
        // 받은 PDF는 영수증철(거래처 폴더)에도 놓는다.
        var archived = "";
        if (pdf.Length != 0)
        {
            var receiptDate = result.ValueKind == JsonValueKind.Object ? Str(result, "date") : "";
            // Evidence passes "" as the partner. Core("") is shorter than 2, so no folder matches
            // and the PDF goes into the root.
            archived = ArchivePdf(db.GetSetting(ArchiveRootKey, ""), pdf, via == "evidence" ? "" : partner, receiptDate, now0);
            if (archived.Length > 0) reply += " · 📁 " + Path.GetFileName(Path.GetDirectoryName(archived)) + @"\" + Path.GetFileName(archived);
        }
        // Every photo or PDF job, evidence included, gets one receipt-file record. The PDF path is
        // preferred over the photo.
        db.SaveReceiptFile(new ReceiptFile(0, now, "phone", savedPartner, total, pdfPath.Length > 0 ? pdfPath : photoPath, item, 0,
            memo + (archived.Length > 0 ? " · 보관 " + archived : "")));

        seen.Add(jobId);
        db.SaveSetting(SeenKey, string.Join(',', seen.TakeLast(SeenCap)));
        return reply;
    }

    /// <summary>폰에서 보낸 명함 사진 — 앞면(받은 사진)과, PDF로 여러 장이 왔으면 둘째 장을 뒷면으로 명함철에 넣는다.</summary>
    internal static string AcceptCard(AppDb db, byte[] jpg, byte[] pdf, int pages, DateTime created, DateTime now)
    {
        var dir = BusinessCardPage.CardDir;
        string Save(byte[] bytes, string suffix)
        {
            var name = UiHelpers.UniqueFileName(dir, $"폰명함_{created:yyyyMMdd_HHmmss}{suffix}.jpg");
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            return name;
        }
        var front = jpg.Length != 0 ? Save(jpg, "") : "";
        var back = "";
        if (pages > 1 && pdf.Length != 0)
        {
            // 폰 PDF의 둘째 장 = 명함 뒷면
            try { back = Save(File.ReadAllBytes(PcScanDocument.RenderPage(pdf, 1)), "_뒷면"); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException) { /* 뒷면은 없어도 된다 — 앞면만으로 넣는다 */ }
        }
        // With no front image, no card or inbox row is recorded.
        if (front.Length == 0) return "명함 사진이 비어 있습니다(보관 기한이 지났을 수 있습니다)";
        var itemName = $"📱 폰 명함 {created:MM-dd HH:mm}";
        db.SaveBusinessCard(new BusinessCard(0, "", itemName,
            "", "", "", "", "인식 전 — 명함을 열어 [🤖 명함 사진 인식]을 누르세요", front, "", back, ""));
        db.SaveTelegramInboxItem(new TelegramInboxItem(0, now, "바로장부 폰", front, "명함철",
            "📇 명함 사진 → 명함철" + (back.Length > 0 ? " (앞·뒤)" : ""), $"폰 {created:MM-dd HH:mm}", "card", "phone"));
        return "📇 명함철에 넣었습니다" + (back.Length > 0 ? " (앞·뒤)" : "") + " — PC에서 열어 [명함 사진 인식]";
    }

    /// <summary>Gemini가 읽은 결과(폰이 JSON으로 보낸 것) → GeminiScanResult 복원. 매출은 가게별로 나누고, 매입은 문서 1건.</summary>
    internal static List<GeminiScanResult> BuildResults(JsonElement r, string mode)
    {
        var items = r.TryGetProperty("items", out var ar) && ar.ValueKind == JsonValueKind.Array ? ar.EnumerateArray().ToList() : new List<JsonElement>();
        if (items.Count == 0) return new List<GeminiScanResult>();
        if (mode == "sale")
        {
            // 매출: 줄마다 가게(store)가 다를 수 있음 → 가게별로 1건씩
            return items.GroupBy(x => Str(x, "store").Trim()).Select(g => new GeminiScanResult
            {
                PartnerName = g.Key.Length > 0 ? g.Key : Str(r, "customer"), Date = TextOrNum(r, "date"), SceneType = "order", Provider = "phone",
                Items = g.Select(ParseLine).ToList(),
            }).ToList();
        }
        return new List<GeminiScanResult> { new()
        {
            // 매입: 문서 1건
            PartnerName = Str(r, "supplier"), BuyerName = Str(r, "buyer"), Date = TextOrNum(r, "date"),
            SceneType = "receipt", Provider = "phone",
            SupplyTotal = (decimal)Num(r, "supplyTotal"), VatTotal = (decimal)Num(r, "vatTotal"),
            DepositTotal = (decimal)Num(r, "depositTotal"), GrandTotal = (decimal)Num(r, "grandTotal"),
            BizNo = Str(r, "supplierBizNo"), Representative = Str(r, "supplierRep"), Address = Str(r, "supplierAddress"),
            BizType = Str(r, "supplierBizType"), BizItem = Str(r, "supplierBizItem"), DocKind = Str(r, "docKind"),
            Items = items.Select(ParseLine).ToList(),
        }};
    }

    /// <summary>문자열 배열 칸 — 문자열만, 빈 값은 뺀다.</summary>
    static List<string> StrList(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array) return new List<string>();
        return a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
    }

    /// <summary>폰이 보낸 품목줄 하나 → GeminiScanLine.</summary>
    internal static GeminiScanLine ParseLine(JsonElement x) { var l = new GeminiScanLine {
        Name = Str(x, "name"), Spec = Str(x, "spec"), Unit = Str(x, "unit"), Origin = Str(x, "origin"), Shipper = Str(x, "shipper"), Store = Str(x, "store"), Section = Str(x, "section"), Barcode = Str(x, "barcode"),
        Quantity = (decimal)Num(x, "quantity"), UnitPrice = (decimal)Num(x, "unitPrice"), Amount = (decimal)Num(x, "amount"), Confidence = Num(x, "confidence"),
        Box = Ints(x, "box"), Page = (int)Math.Round(Num(x, "page")),
        TraceNo = RawText(x, "traceNo"), Species = Str(x, "species"), Part = Str(x, "part"), Grade = Str(x, "grade"), ChilledFrozen = Str(x, "chilledFrozen"),
        Boxes = Positive(x, "boxes"), Kg = Positive(x, "kg"), PackQty = Positive(x, "packQty"), Ea = Positive(x, "ea"),
        Vat = NonNegative(x, "vat"), LineTotal = Positive(x, "lineTotal"),
    }; ScanChecks.TidyLine(l); return l; }

    /// <summary>폰이 보낸 정수 배열(네모 좌표 등) — 숫자가 아닌 칸이 있으면 비운다.</summary>
    static int[] Ints(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var a) || a.ValueKind != JsonValueKind.Array) return Array.Empty<int>();
        var box = new List<int>();
        foreach (var v in a.EnumerateArray())
        {
            if (v.ValueKind != JsonValueKind.Number) return Array.Empty<int>();
            // Fractional coordinates are rounded. A single non-number entry empties the whole box.
            box.Add((int)Math.Round(v.GetDouble()));
        }
        return box.ToArray();
    }

    /// <summary>
    /// For example, "(주)한빛 식품" becomes "한빛식품".
    /// </summary>
    static string Core(string s) => Regex.Replace(s ?? "", @"\(주\)|㈜|주식회사|\(유\)|\s", "").ToLowerInvariant();
    /// <summary>
    /// For example, "한빛(서울)" becomes "한빛서울".
    /// </summary>
    static string NoBracket(string s) => Regex.Replace(Core(s), @"[\(\)\[\]]", "");   // (서울)·(대구) 같은 붙은 표기의 괄호 무시
    /// <summary>
    /// For example, "한빛(서울)" becomes "한빛".
    /// </summary>
    static string BaseName(string s) => Regex.Replace(Core(s), @"[\(\[].*?[\)\]]", "");  // 괄호 안을 뺀 본상호

    /// <summary>폴더 목록 중 상호에 맞는 폴더를 고른다 — ① 공백·(주)·주식회사 무시 완전 일치 ② 괄호 무시 완전 일치 ③ 괄호 안을 뺀 본상호 완전 일치
    /// ④ 서로 포함 관계(3자 이상). 어느 단계든 하나로 정해질 때만 고른다.</summary>
    internal static string? MatchFolder(IReadOnlyList<string> folders, string name)
    {
        // Names shorter than 2 characters after Core never pick a folder.
        if (Core(name).Length < 2) return null;
        Func<string, string>[] keys = { Core, NoBracket, BaseName };
        foreach (var key in keys)
        {
            var k = key(name);
            // The length guard stops an empty key, such as a name made only of brackets, from
            // matching folders that also reduce to empty.
            var hit = folders.Where(f => k.Length > 0 && key(f) == k).ToList();
            // A stage with more than one hit is ambiguous and falls through to the next stage.
            if (hit.Count == 1) return hit[0];
        }
        var nb = NoBracket(name);
        // Containment is tried only when both sides have at least 3 characters, and it picks a
        // folder only when exactly one qualifies.
        var loose = folders.Where(f => nb.Length >= 3 && NoBracket(f).Length >= 3 && (NoBracket(f).Contains(nb, StringComparison.Ordinal) || nb.Contains(NoBracket(f), StringComparison.Ordinal))).ToList();
        return loose.Count == 1 ? loose[0] : null;
    }

    /// <summary>영수증철 PDF 이름 — 보관함 사진과 같은 이름 규칙.</summary>
    internal static string ArchiveName(string receiptDate, DateTime when, string partner = "") => ReceiptArchiveService.CaptureName(when, partner) + ".pdf";

    /// <summary>받은 PDF를 영수증철에 저장 — 상호에 맞는 폴더가 있으면 그 폴더, 없으면 맨 위 폴더. 못 쓰면 "".</summary>
    internal static string ArchivePdf(string root, byte[] pdf, string partner, string receiptDate, DateTime when)
    {
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return "";
        try
        {
            // Folders whose names start with '.' are ignored.
            var folders = Directory.GetDirectories(root).Select(Path.GetFileName).Where(x => x != null && x.Length > 0 && !x!.StartsWith('.')).Select(x => x!).ToList();
            var match = partner == "증빙" ? null : MatchFolder(folders, partner);
            var name = ArchiveName(receiptDate, when, partner == "증빙" ? "" : partner);
            var dir = match != null ? Path.Combine(root, match) : root;
            return ReceiptArchiveService.SaveNamedBytesInDirectory(dir, pdf, ".pdf", Path.GetFileNameWithoutExtension(name));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    static string TextOrNum(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "") : "";

    /// <summary>바로장부 명세서 QR로 받은 원본 — 원본 PDF가 있으면 첫 장을 그대로, 없으면 품목줄로 명세서 모양을 그린다. 못 그리면 빈 배열.</summary>
    internal static byte[] QrStatementJpeg(AppDb db, JsonElement result)
    {
        var proof = Str(result, "proofPdf");
        if (proof.Length > 0)
        {
            try
            {
                // Page 0 of the proof PDF becomes the item's photo.
                var render = PcScanDocument.RenderPage(Convert.FromBase64String(proof), 0);
                var jpg = File.ReadAllBytes(render);
                // The rendered temp file is removed. A failed delete is ignored.
                try { File.Delete(render); } catch (IOException) { }
                if (jpg.Length != 0) return jpg;
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or IOException or ArgumentException) { }
        }
        try
        {
            var lines = new JsonArray();
            if (result.TryGetProperty("items", out var rows) && rows.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in rows.EnumerateArray())
                {
                    lines.Add(new JsonObject
                    {
                        ["name"] = Str(x, "name"),
                        ["spec"] = Str(x, "spec"),
                        ["unit"] = Str(x, "unit"),
                        ["origin"] = Str(x, "origin"),
                        ["qty"] = Num(x, "quantity"),
                        ["price"] = Num(x, "unitPrice"),
                        ["amount"] = Num(x, "amount"),
                    });
                }
            }
            var doc = new JsonObject
            {
                ["supplier"] = new JsonObject { ["name"] = Str(result, "supplier"), ["biz"] = Str(result, "supplierBizNo") },
                ["buyer"] = new JsonObject { ["name"] = Str(result, "buyer") },
                ["date"] = Str(result, "date"), ["lines"] = lines,
            };
            int filled;
            var image = TradeLink.RenderStatementLook(db, doc.ToJsonString(), Str(result, "supplier"), Str(result, "supplierBizNo"), out filled,
                "📷 바로장부 명세서 QR", "QR로 원본 명세서를 받아 그렸습니다(AI 안 씀)");
            try
            {
                using var ms = new MemoryStream();
                image.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                return ms.ToArray();
            }
            finally { image.Dispose(); }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// A missing or non-number field reads as 0.
    /// </summary>
    static double Num(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>글이면 글 그대로, 숫자면 적힌 그대로(이력번호처럼 앞자리 0이나 긴 자리를 잃지 않게).</summary>
    static string RawText(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? (v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "") : "";

    /// <summary>0보다 큰 숫자만, 그 밖은 null.</summary>
    static decimal? Positive(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) && d > 0 ? d : null;
    /// <summary>0 이상인 숫자만, 그 밖은 null.</summary>
    static decimal? NonNegative(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d) && d >= 0 ? d : null;

    /// <summary>base64 칸 → 바이트(비었거나 틀리면 빈 배열).</summary>
    static byte[] Bytes(JsonElement e, string name)
    {
        var s = Str(e, name);
        if (s.Length == 0) return Array.Empty<byte>();
        try { return Convert.FromBase64String(s); } catch (FormatException) { return Array.Empty<byte>(); }
    }
}
