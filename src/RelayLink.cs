/*
 * Lets a phone read this shop's ledger from outside by long-polling a central server. A background
 * loop registers this PC, pulls batches of phone requests, runs each through Handle and pushes
 * back one size-capped reply per request id. Handle answers only while relay.enabled is "1". Login
 * checks an HMAC proof of the owner PIN, keyed with a stored pepper, and opens an in-memory
 * session; later get, voice and contract requests must show that session with the same phone
 * number. Sessions and used nonces live in static collections guarded by one lock, and each Stop
 * clears the sessions before ApplyAsync or SetEnabledAsync re-registers and restarts the loop.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 밖에서 장부 보기(릴레이).
///
/// 중앙 서버에서 폰의 요청을 기다려 받아, 이 PC에서 처리한 응답을 돌려보냅니다.
/// </summary>
internal static class RelayLink
{
    /// <summary>
    /// relay.enabled must hold exactly "1" for Handle to answer and for StartIfEnabled to start the
    /// loop.
    /// </summary>
    public const string EnabledKey = "relay.enabled";
    public const string PepperKey = "relay.pepper";

    /// <summary>서버는 이보다 큰 본문을 받지 않습니다.</summary>
    public const int MaxResponseBytes = 1_048_576;

    /// <summary>
    /// A session unused for longer than SessionIdle is dropped on its next use or by the next
    /// login's prune.
    /// </summary>
    public static readonly TimeSpan SessionIdle = TimeSpan.FromMinutes(30);
    /// <summary>
    /// IdleRest is the pause after an empty idle poll, ActiveWindow is how long without activity
    /// before polls are flagged idle, and WaitSec is the long-poll wait asked of the server.
    /// </summary>
    public static readonly TimeSpan IdleRest = TimeSpan.FromSeconds(35);
    public static readonly TimeSpan ActiveWindow = TimeSpan.FromMinutes(10);
    public const int WaitSec = 25;
    const int MaxSessions = 64;
    const int MaxLedgerDays = 366;

    /// <summary>
    /// Relaxed escaping writes Korean text unescaped. CapBody measures size with these same
    /// options, so the measured length matches what SendAsync serializes.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// The shared client has no timeout of its own; each call sets its deadline through a linked
    /// token in SendAsync.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    static readonly object Gate = new();
    /// <summary>
    /// Maps a session token to its phone and last-use time. This dictionary and UsedNonces are only
    /// touched under Gate.
    /// </summary>
    static readonly Dictionary<string, (long Phone, DateTime At)> Sessions = new(StringComparer.Ordinal);
    static readonly HashSet<string> UsedNonces = new(StringComparer.Ordinal);

    static CancellationTokenSource? _cts;

    /// <summary>테스트에서 중앙 대신 보낸 요청을 받는 손잡이.</summary>
    internal static Func<string, object, Task<(int status, string text)>>? TransportForTest;
    public static bool IsRunning => _cts != null;
    public static string LastError { get; private set; } = "";
    public static DateTime LastPull { get; private set; }
    public static int Served { get; private set; }

    /// <summary>
    /// Returns the stored pepper. A stored value shorter than 16 chars is replaced with 16 random
    /// bytes (22 base64url chars). Login only reads the setting and answers nopepper when it is
    /// empty, so this must run before any phone can log in.
    /// </summary>
    public static string Pepper(AppDb db)
    {
        var p = db.GetSetting(PepperKey, "").Trim();
        if (p.Length < 16)
        {
            p = Base64Url(RandomNumberGenerator.GetBytes(16));
            db.SaveSetting(PepperKey, p);
        }
        return p;
    }

    /// <summary>
    /// Base64url without padding; for example, 24 bytes become 32 chars.
    /// </summary>
    internal static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>pepper와 PIN에서 키를 만들고 nonce에 HMAC을 씌운 증명값(소문자 hex)입니다.</summary>
    internal static string PinProof(string pepper, string pin, string nonce)
    {
        // The key is SHA-256 over a fixed label, the pepper and the trimmed PIN, joined by
        // newlines. The phone must build the same bytes, so any change here breaks every phone
        // login. The result is always 64 lowercase hex chars, which matches the length check in
        // Login.
        var key = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("baro-relay-pin\n" + pepper + "\n" + (pin ?? "").Trim()));
        return Convert.ToHexString(HMACSHA256.HashData(key, System.Text.Encoding.UTF8.GetBytes(nonce ?? ""))).ToLowerInvariant();
    }

    /// <summary>중앙이 보낸 요청 한 건을 처리합니다. login과 logout 말고는 세션이 맞아야 합니다.</summary>
    internal static object Handle(AppDb db, JsonElement req, DateTime? now = null)
    {
        var t = now ?? DateTime.UtcNow;
        var kind = Str(req, "kind");
        // phone becomes 0 when it is absent, not a number or outside Int64. Login then fails the
        // phone <= 0 check, and no stored session can match it.
        var phone = req.TryGetProperty("phone", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt64(out var v) ? v : 0;
        // This check runs before dispatch, so even logout is refused while the relay is off.
        if (db.GetSetting(EnabledKey, "") != "1")
            return new { ok = false, error = "off" };

        switch (kind)
        {
            case "login":
                return Login(db, phone, Str(req, "nonce"), Str(req, "proof"), t);
            case "get":
                // TouchSession both validates the session and refreshes its last-use time.
                if (!TouchSession(Str(req, "session"), phone, t))
                    return new { ok = false, error = "session" };
                // When args is missing, a default element is passed, and Read treats it as no
                // arguments.
                return Read(db, Str(req, "ep"), req.TryGetProperty("args", out var a) ? a : default, t);
            case "voice":
                if (!TouchSession(Str(req, "session"), phone, t))
                    return new { ok = false, error = "session" };
                if (!FeatureAccess.IsOpen(db, "voice"))
                    return new { ok = false, text = "이 매장은 말로 시키기(베타)가 켜지지 않았어요" };
                try
                {
                    // A missing intent makes GetProperty throw KeyNotFoundException, which the
                    // catch below turns into a retry message.
                    var intent = VoiceCommand.ParseIntent(req.GetProperty("intent").GetRawText());
                    var answer = VoiceCommand.ExecuteLedger(db, intent);
                    return new { ok = answer.Ok, text = answer.Text };
                }
                catch (Exception e) when (e is KeyNotFoundException or JsonException or InvalidOperationException)
                {
                    return new { ok = false, text = "잘 못 알아들었어요\n다시 한 번 말해 주세요" };
                }
            case "contract":
                if (!TouchSession(Str(req, "session"), phone, t))
                    return new { ok = false, error = "session" };
                return ContractSign.Handle(db, req, phone, null);
            case "logout":
                // Logout needs no valid session; removing an unknown token does nothing.
                lock (Gate) Sessions.Remove(Str(req, "session"));
                return new { ok = true };
            default:
                // This also covers a missing kind, since Str returns "" for it.
                return new { ok = false, error = "server" };
        }
    }

    static object Login(AppDb db, long phone, string nonce, string proof, DateTime t)
    {
        var pin = db.GetSetting("web.owner_pin", "").Trim();
        if (pin.Length == 0)
            return new { ok = false, error = "nopin" };         // 폰 쪽 표지. 틀린 PIN과 구분
        var pepper = db.GetSetting(PepperKey, "").Trim();
        if (pepper.Length == 0)
            return new { ok = false, error = "nopepper" };
        // Shape checks run before OwnerPinGuard, so malformed input is never counted: the nonce
        // must be 16 to 64 chars and the proof exactly 64.
        if (phone <= 0 || nonce.Length is < 16 or > 64 || proof.Length != 64)
            return new { ok = false, error = "pin" };

        // Attempts are tracked under a per-phone key. The comparison runs in fixed time over ASCII
        // bytes, and the proof is lowercased so uppercase hex also matches.
        var r = OwnerPinGuard.CheckWith($"relay:{phone}",
            () => CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(PinProof(pepper, pin, nonce)),
                System.Text.Encoding.ASCII.GetBytes(proof.ToLowerInvariant())), t);
        if (r == OwnerPinGuard.Outcome.Locked) return new { ok = false, error = "pin_locked" };
        if (r == OwnerPinGuard.Outcome.Wrong) return new { ok = false, error = "pin" };

        // 24 random bytes give a 32-char session token.
        var session = Base64Url(RandomNumberGenerator.GetBytes(24));
        lock (Gate)
        {
            // A nonce that already opened a session for this phone is not accepted again.
            if (!UsedNonces.Add($"{phone}:{nonce}")) return new { ok = false, error = "pin" };
            // Expired sessions are removed first, then the least recently used ones until fewer
            // than 64 remain, so the insert below never exceeds 64.
            PruneSessions(t);
            Sessions[session] = (phone, t);
        }
        return new { ok = true, session, company = db.GetSetting("company.name", "") };
    }

    static bool TouchSession(string session, long phone, DateTime t)
    {
        lock (Gate)
        {
            if (!Sessions.TryGetValue(session, out var s)) return false;
            // A phone mismatch or an expired session deletes the token, so it cannot be tried
            // again.
            if (s.Phone != phone || t - s.At > SessionIdle) { Sessions.Remove(session); return false; }
            Sessions[session] = (phone, t);
            return true;
        }
    }

    static void PruneSessions(DateTime t)
    {
        // Keys are copied to a list first because a Dictionary cannot be changed while it is
        // enumerated.
        foreach (var kv in Sessions.Where(kv => t - kv.Value.At > SessionIdle).Select(kv => kv.Key).ToList())
            Sessions.Remove(kv);
        while (Sessions.Count >= MaxSessions)
            Sessions.Remove(Sessions.MinBy(kv => kv.Value.At).Key);
    }

    /// <summary>폰이 떼어지면 그 폰의 열린 문을 모두 닫습니다(권한이 바뀐 순간).</summary>
    public static void DropPhone(long phone)
    {
        // Every session opened by this phone stops working at once; RevokePhoneAsync calls this.
        lock (Gate)
            foreach (var kv in Sessions.Where(kv => kv.Value.Phone == phone).Select(kv => kv.Key).ToList())
                Sessions.Remove(kv);
    }

    /// <summary>열린 세션을 모두 닫습니다.</summary>
    public static void ClearSessions()
    {
        lock (Gate) Sessions.Clear();
    }

    internal static int SessionCountForTest { get { lock (Gate) return Sessions.Count; } }

    /// <summary>허용된 읽기 하나를 처리합니다. 장부 기간은 최대 366일로 자릅니다.</summary>
    static object Read(AppDb db, string ep, JsonElement args, DateTime t)
    {
        // Only endpoints in the read allow-list are served.
        if (!WebShareService.ReadEndpoints.Contains(ep))
            return new { ok = false, error = "readonly" };
        var q = new System.Collections.Specialized.NameValueCollection();
        // Only string and number values are kept, each cut to 40 chars; objects, arrays, booleans
        // and nulls are dropped.
        if (args.ValueKind == JsonValueKind.Object)
            foreach (var f in args.EnumerateObject())
                if (f.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number)
                {
                    var s = f.Value.ToString();
                    q[f.Name] = s.Length > 40 ? s[..40] : s;
                }
        // to defaults to today and from defaults to to, reversed dates are swapped, and a longer
        // span keeps to while moving from back. For example, a 400-day request becomes the 366
        // days ending at to.
        if (ep == "ledger")
        {
            var to = DateTime.TryParse(q["to"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dTo)
                ? dTo.Date : DateTime.Today;
            var from = DateTime.TryParse(q["from"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var dFrom)
                ? dFrom.Date : to;
            if (from > to) (from, to) = (to, from);
            if ((to - from).TotalDays > MaxLedgerDays) from = to.AddDays(-MaxLedgerDays);
            q["from"] = from.ToString("yyyy-MM-dd");
            q["to"] = to.ToString("yyyy-MM-dd");
        }

        try
        {
            var (status, body) = WebShareService.ReadApi(db, ep, q);
            // A 404 becomes not_found; any other status returns the body unchanged.
            return status == 404 ? new { ok = false, error = "not_found" } : (object)body;
        }
        catch (Exception)
        {
            // Any failure in the read reaches the phone only as a generic server error.
            return new { ok = false, error = "server" };
        }
    }

    /// <summary>응답 전체가 1 MiB를 넘지 않도록 합니다.</summary>
    internal static object CapBody(object body)
        => JsonSerializer.SerializeToUtf8Bytes(body, Json).Length <= MaxResponseBytes
            ? body : new { ok = false, error = "too_large" };

    // ── 중앙과 주고받기 ──

    static async Task<(int status, string text)> SendAsync(AppDb db, string path, object payload, int timeoutSec, CancellationToken token)
    {
        // When set, the test hook replaces signing and the network.
        if (TransportForTest is not null) return await TransportForTest(path, payload);
        // With no publish key this throws, and the loop shows the message as LastError.
        var (secret, installId) = CentralPublisher.EffectiveSecret(db);
        if (secret.Length == 0 || installId.Length == 0)
            throw new InvalidOperationException("이 PC의 발행키가 없습니다. [8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.");
        var central = db.GetSetting("central.base_url", "https://api.ledger-relay.example").Trim().TrimEnd('/');
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        // Unix seconds, passed to CentralPublisher.Sign together with the exact body bytes.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        using var request = new HttpRequestMessage(HttpMethod.Post, central + path)
        {
            Content = new ByteArrayContent(bytes)
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.TryAddWithoutValidation("X-Timestamp", timestamp);
        request.Headers.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(secret, timestamp, bytes));
        request.Headers.TryAddWithoutValidation("X-Install-Id", installId);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Per-call deadline: 40 s for pull (longer than the 25 s wait) and 20 s for register and
        // push.
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
        using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        return ((int)response.StatusCode, text);
    }

    /// <summary>
    /// Returns the code field of a JSON object body, or "" for a non-object, a missing field or
    /// invalid JSON.
    /// </summary>
    static string Code(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("code", out var p) ? p.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    public static async Task<RelayServerStatus> RegisterAsync(AppDb db, bool on, CancellationToken token = default)
    {
        var (status, text) = await SendAsync(db, "/r/pc/register", new { on }, 20, token).ConfigureAwait(false);
        // A not-pilot 403 is returned as a status instead of an exception, so callers can wait
        // rather than fail.
        if (status == 403 && Code(text) == "not_pilot") return RelayServerStatus.NotPilot;
        if (status != 200) throw new InvalidOperationException(PhoneLink.ServerMessage(status, text));
        using var doc = JsonDocument.Parse(text);
        return RelayServerStatus.From(doc.RootElement);
    }

    /// <summary>중앙에서 요청을 한 번 기다려 받고, 처리한 응답을 하나씩 돌려보냅니다.</summary>
    internal static async Task<PollResult> PollOnceAsync(AppDb db, bool idle, CancellationToken token = default)
    {
        LastPull = DateTime.Now;
        var (status, text) = await SendAsync(db, "/r/pc/pull", new { wait = WaitSec, idle }, 40, token).ConfigureAwait(false);
        // 204 means nothing was pulled; reporting busy makes the loop wait 5 s.
        if (status == 204) return new PollResult(0, false, "busy", status);
        if (status != 200)
        {
            var code = Code(text);
            // The server's code becomes the Stop reason that the loop switches on; "error" is used
            // when there is none.
            return new PollResult(0, false, code.Length > 0 ? code : "error", status);
        }
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        var handled = 0;
        if (root.TryGetProperty("reqs", out var reqs) && reqs.ValueKind == JsonValueKind.Array)
            foreach (var one in reqs.EnumerateArray())
            {
                var id = Str(one, "id");
                object resp;
                // Each request is handled on its own, and a throw becomes a server error, so one
                // bad request does not stop the batch. Each reply is pushed before the next
                // request is handled.
                try { resp = CapBody(Handle(db, one)); }
                catch (Exception) { resp = new { ok = false, error = "server" }; }
                await SendAsync(db, "/r/pc/push", new { id, status = 200, body = resp }, 20, token).ConfigureAwait(false);
                handled++;
            }
        Served += handled;
        // active keeps the loop's idle flag off while the phone side is in use.
        var active = root.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.True;
        return new PollResult(handled, active, Str(root, "stop"), status);
    }

    public sealed record PollResult(int Handled, bool Active, string Stop, int Status);

    public static void StartIfEnabled(AppDb db)
    {
        // Does nothing if a loop is already running, so repeated calls never start a second one.
        if (IsRunning || db.GetSetting(EnabledKey, "") != "1") return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    public static void Stop()
    {
        // Cancelling ends the loop at its next await. Clearing the sessions forces phones to log
        // in again.
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts = null;
        ClearSessions();
    }

    static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        var registered = false;
        var lastActive = DateTime.UtcNow;
        while (!token.IsCancellationRequested)
        {
            var delay = TimeSpan.Zero;
            try
            {
                if (!registered)
                {
                    // Registration runs at start and again after an "off" stop; an exception
                    // leaves registered unchanged.
                    var status = await RegisterAsync(db, true, token).ConfigureAwait(false);
                    if (!status.Pilot)
                    {
                        LastError = "이 가게는 아직 '밖에서 장부 보기' 시험 대상이 아닙니다.";
                        delay = TimeSpan.FromMinutes(30);
                        // The 30-minute wait happens here, and continue skips the shared delay at
                        // the bottom.
                        await Task.Delay(delay, token).ConfigureAwait(false);
                        continue;
                    }
                    registered = true;
                }
                // Idle once nothing has happened for 10 minutes; the flag goes to the server and
                // lets an empty poll rest 35 s.
                var idle = DateTime.UtcNow - lastActive > ActiveWindow;
                var result = await PollOnceAsync(db, idle, token).ConfigureAwait(false);
                // Cleared after every completed poll; the cases below may set a new message.
                LastError = "";
                if (result.Active || result.Handled > 0) lastActive = DateTime.UtcNow;
                // 사유마다 기다림을 다르게 둡니다.
                switch (result.Stop)
                {
                    case "busy": delay = TimeSpan.FromSeconds(5); break;
                    // off makes the next pass register again.
                    case "off": registered = false; delay = TimeSpan.FromSeconds(5); break;
                    case "superseded": delay = TimeSpan.FromSeconds(1); break;
                    case "other_pc":
                        LastError = "다른 PC가 밖에서 보기를 맡고 있습니다(그 PC에서 끄거나, 이 PC에서 다시 켜면 넘겨받습니다).";
                        delay = TimeSpan.FromMinutes(10);
                        break;
                    case "not_pilot":
                        LastError = "이 가게는 아직 '밖에서 장부 보기' 시험 대상이 아닙니다.";
                        delay = TimeSpan.FromMinutes(30);
                        break;
                    case "error":
                        LastError = $"서버 응답 {result.Status}";
                        delay = TimeSpan.FromSeconds(60);
                        break;
                    default:
                        // Otherwise the loop polls again at once, and the server's long wait sets
                        // the pace.
                        if (idle && result.Handled == 0 && !result.Active) delay = IdleRest;
                        break;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { break; }
            catch (Exception e) { LastError = e.Message; delay = TimeSpan.FromSeconds(30); }
            try { if (delay > TimeSpan.Zero) await Task.Delay(delay, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    public static async Task<PhoneListResult> LoadPhonesAsync(AppDb db)
    {
        using var doc = await PhoneLink.PostAsync(db, "/m/pc/phones", new { }, 15);
        return PhoneListResult.From(doc.RootElement);
    }

    public static async Task<bool> RevokePhoneAsync(AppDb db, long id)
    {
        using var doc = await PhoneLink.PostAsync(db, "/m/pc/phones/revoke", new { id }, 15);
        // Local sessions are dropped once PostAsync returns, before the server's ok is checked.
        DropPhone(id);
        return doc.RootElement.TryGetProperty("ok", out var p) && p.ValueKind == JsonValueKind.True;
    }

    /// <summary>지금 설정(relay.enabled)에 맞춰 중계 연결을 다시 맞춘다 — 등록을 새로 하고 고리를 다시 띄운다.</summary>
    public static async Task ApplyAsync(AppDb db)
    {
        var on = db.GetSetting(EnabledKey, "") == "1";
        Stop();
        // Registration runs even when the relay is off, so the server learns this PC has left; the
        // loop restarts only when the relay is on and the PC is a pilot.
        var status = await RegisterAsync(db, on);
        if (on && status.Pilot) StartIfEnabled(db);
    }

    public static async Task<RelayServerStatus> SetEnabledAsync(AppDb db, bool on)
    {
        // Saved before Stop and StartIfEnabled, because StartIfEnabled rereads the setting.
        db.SaveSetting(EnabledKey, on ? "1" : "0");
        Stop();                                // ClearSessions 포함
        var status = await RegisterAsync(db, on);
        if (on && status.Pilot) StartIfEnabled(db);
        return status;
    }

    static string Str(JsonElement e, string name)
    {
        // Returns "" for a non-object element, a missing field or a non-string value, so callers
        // never get null.
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var p)
            || p.ValueKind != JsonValueKind.String) return "";
        return p.GetString() ?? "";
    }
}
