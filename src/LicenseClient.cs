/*
 * Talks to the license server and keeps a verified copy of its answer. ActivateAsync and
 * HeartbeatAsync build a JSON body from the stored key and this PC's MachineIdentity code, post it
 * through PostJsonAsync and pass the status and body to HandleResponse. HandleResponse caches the
 * license object only after LicenseSignature.Verify accepts it, and stamps it with the local check
 * time. CachedState parses and verifies that cache again on every read, so a changed cache yields
 * null. ClockRolledBack compares today with the cached server date and with the last-used day,
 * which MarkUsedToday only moves forward.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 라이선스 서버와의 통신 — 활성화(체험 발급 포함)·확인(heartbeat)·서브 PC 합류 응답을 읽고,
/// 서명이 이 PC 지문과 함께 검증된 상태만 캐시(license.state)에 둔다. 판단은 <see cref="LicenseService"/> 몫.
/// </summary>
internal static class LicenseClient
{
    /// <summary>
    /// StateKey holds the server's license object plus an added checked_at field. LastUsedDayKey
    /// holds a yyyy-MM-dd day, and InfoSentKey holds the last InfoSignature sent.
    /// </summary>
    private const string StateKey = "license.state";
    private const string LastUsedDayKey = "license.last_used_day";
    private const string InfoSentKey = "license.info_sent";
    private const string AppVersionText = "1.37.0";

    /// <summary>
    /// 캐시된 서버 상태 — 서명이 이 PC 지문으로 검증될 때만 돌려준다. 없거나 손상·불일치면 null.
    /// </summary>
    public static LicenseState? CachedState(AppDb db)
    {
        var raw = db.GetSetting(StateKey, "");
        if (raw.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // checked_at is the local time written by WithCheckedAt in round-trip format. A
            // missing or unparsable value becomes DateTime.MinValue instead of failing the read.
            var checkedAt = DateTime.TryParse(Str(root, "checked_at"), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var c) ? c : DateTime.MinValue;
            var state = ReadState(root, checkedAt);
            // Verification uses this PC's code, so a cache that does not match it gives null, the
            // same as having no cache.
            return state != null && LicenseSignature.Verify(state, MachineIdentity.Code(db)) ? state : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// 시각을 되돌렸는지 — 오늘이 마지막 서버 시각의 날짜보다, 또는 이 PC를 마지막으로 쓴 날보다 앞서면 true.
    /// </summary>
    public static bool ClockRolledBack(AppDb db)
    {
        var today = DateTime.Today;
        var state = CachedState(db);
        // The server time is turned into a local date first. If the server last reported a day
        // later than the PC's today, the clock is taken as set back.
        if (state != null && today < state.ServerTime.ToLocalTime().Date) return true;
        return TryDay(db.GetSetting(LastUsedDayKey, ""), out var last) && today < last;
    }

    /// <summary>오늘을 이 PC를 마지막으로 쓴 날로 적는다 — 앞선 날짜로는 되돌리지 않는다.</summary>
    public static void MarkUsedToday(AppDb db)
    {
        var today = DateTime.Today;
        // If the stored day is later than today it is kept, so a clock set back cannot erase the
        // later day, and ClockRolledBack keeps reporting it.
        if (TryDay(db.GetSetting(LastUsedDayKey, ""), out var last) && last >= today) return;
        db.SaveSetting(LastUsedDayKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }

    /// <summary>서버에 알리는 사업자 정보의 요약값 — 정보가 하나도 없으면 "".</summary>
    public static string InfoSignature(AppDb db)
    {
        // The five fields become "key=value" lines joined by newlines. These are hashed with
        // SHA-256, and the first 16 hex characters are kept in lower case, so a change to any one
        // field changes the result.
        var fields = InfoFields(db);
        // With every field empty the result is "", and InfoNeedsSync then reports that nothing
        // needs sending.
        if (fields.All(f => f.Value.Length == 0)) return "";
        var text = string.Join("\n", fields.Select(f => f.Key + "=" + f.Value));
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "")
            .Substring(0, 16).ToLowerInvariant();
    }

    /// <summary>지금 사업자 정보가 마지막으로 보낸 것과 다른지.</summary>
    public static bool InfoNeedsSync(string signature, string sent)
        => signature.Length > 0 && !string.Equals(signature, sent, StringComparison.Ordinal);

    /// <summary>활성화 — 인증키가 없으면 서버가 체험을 발급한다. 사업자 정보도 함께 보낸다.</summary>
    public static async Task<LicenseCallResult> ActivateAsync(AppDb db, int timeoutSec)
    {
        var body = new Dictionary<string, object?>
        {
            ["serial"] = db.GetSetting("license.key", "").Trim(),
            ["fingerprint"] = MachineIdentity.Code(db),
            ["pc_name"] = Environment.MachineName,
            ["app_version"] = AppVersionText,
            ["install_id"] = CentralPublisher.InstallId(db),
        };
        // The company fields go into the same body under their server-side names.
        foreach (var f in InfoFields(db)) body[f.Key] = f.Value;
        var (status, raw) = await PostJsonAsync(db, "/lic/activate", body, timeoutSec).ConfigureAwait(false);
        // Only activation saves the returned serial as this PC's key and marks the company info as
        // sent. Heartbeat passes false for both.
        return HandleResponse(db, status, raw, true, true);
    }

    /// <summary>확인 — 저장된 인증키와 이 PC 지문으로 사용 기간을 다시 받는다.</summary>
    public static async Task<LicenseCallResult> HeartbeatAsync(AppDb db, int timeoutSec)
    {
        var body = new Dictionary<string, object?>
        {
            ["serial"] = db.GetSetting("license.key", "").Trim(),
            ["fingerprint"] = MachineIdentity.Code(db),
            ["pc_name"] = Environment.MachineName,
            ["app_version"] = AppVersionText,
        };
        var (status, raw) = await PostJsonAsync(db, "/lic/heartbeat", body, timeoutSec).ConfigureAwait(false);
        return HandleResponse(db, status, raw, false, false);
    }

    /// <summary>라이선스 서버(central.base_url)로 JSON 을 보내고 응답코드와 본문을 돌려준다. 연결 실패는 예외로 올라간다.</summary>
    public static async Task<(int Status, string Raw)> PostJsonAsync(AppDb db, string path,
        Dictionary<string, object?> payload, int timeoutSec)
    {
        // The trailing slash is trimmed so that the path, which starts with "/", joins with
        // exactly one slash.
        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger-central.example").Trim().TrimEnd('/');
        // A non-success status code is returned to the caller, not thrown. A timeout surfaces as
        // TaskCanceledException.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSec) };
        using var content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(payload));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var res = await client.PostAsync(baseUrl + path, content).ConfigureAwait(false);
        return ((int)res.StatusCode, await res.Content.ReadAsStringAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// 서버 응답 한 번을 읽는다. 200 의 license 는 서명이 검증될 때만 캐시하고, saveSerial 이면 받은
    /// 직렬키를 이 PC 인증키로, markInfoSent 면 지금 사업자 정보를 보낸 것으로 적는다.
    /// </summary>
    public static LicenseCallResult HandleResponse(AppDb db, int status, string raw, bool saveSerial, bool markInfoSent)
    {
        JsonDocument? doc = null;
        // An empty or non-JSON body is tolerated: doc stays null, and the root below becomes a
        // default element.
        try { doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw); }
        catch (JsonException) { }
        using (doc)
        {
            // A default JsonElement has kind Undefined. Str returns "" for it, so a broken body
            // falls through to ErrorText.
            var root = doc?.RootElement ?? default;
            var detail = Str(root, "detail");
            if (status == 200 && root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("license", out var lic) && lic.ValueKind == JsonValueKind.Object)
            {
                var now = DateTime.Now;
                var state = ReadState(lic, now);
                // Verification comes before any write, so a rejected reply leaves the previous
                // cache and key untouched.
                if (state == null || !LicenseSignature.Verify(state, MachineIdentity.Code(db)))
                    return new LicenseCallResult(false, null,
                        "라이선스 서버의 응답을 확인하지 못했습니다(서명이 맞지 않음). 판매처에 문의해 주세요.");
                // The license object is stored as the server sent it, plus checked_at. CachedState
                // later re-parses and re-verifies it from this text.
                db.SaveSetting(StateKey, WithCheckedAt(lic, now));
                // An empty serial never overwrites the stored key or trial flag.
                if (saveSerial && state.Serial.Length > 0)
                {
                    db.SaveSetting("license.key", state.Serial);
                    db.SaveSetting("license.is_trial", state.IsTrial ? "1" : "0");
                }
                if (markInfoSent) db.SaveSetting(InfoSentKey, InfoSignature(db));
                return new LicenseCallResult(true, state, Str(root, "message"));
            }
            var message = Str(root, "message");
            // seat_limit and trial_used produce flagged results for the caller. The server's
            // message is preferred over the built-in text.
            if (detail == "seat_limit")
                return new LicenseCallResult(false, null,
                    message.Length > 0 ? message : "등록할 수 있는 PC 수를 넘었습니다. 안 쓰는 PC를 빼거나 판매처에 문의해 주세요.",
                    SeatLimit: true, Swap: ReadSwap(root));
            if (detail == "trial_used")
                return new LicenseCallResult(false, null,
                    message.Length > 0 ? message : "이 사업자번호로 이미 무료 체험을 받았습니다. 인증키를 넣어 주세요.",
                    TrialUsed: true);
            // Every other case comes here, including a 200 reply without a license object.
            return new LicenseCallResult(false, null, ErrorText(status, detail, message));
        }
    }

    private static string ErrorText(int status, string detail, string message)
    {
        // Server text containing Hangul syllables is shown as it is. Known detail codes map to
        // fixed text. Anything else shows the status and code, e.g. status 500 with detail "x"
        // gives "(응답 500 — x)".
        if (Regex.IsMatch(message, "[가-힣]")) return message;
        if (Regex.IsMatch(detail, "[가-힣]")) return detail;
        return detail switch
        {
            "license_suspended" => "이 인증키는 사용이 중지되었습니다. 판매처에 문의해 주세요.",
            "license_expired" => "사용 기간이 끝났습니다. 연장하시면 바로 다시 쓰실 수 있습니다.",
            "invalid_serial" or "unknown_serial" => "인증키를 확인하지 못했습니다. 받은 인증키를 다시 확인해 주세요.",
            _ => $"라이선스 서버가 확인해 주지 않았습니다(응답 {status}{(detail.Length > 0 ? " — " + detail : "")})."
        };
    }

    /// <summary>
    /// The order is fixed, and it matters: InfoSignature hashes the fields in this order, so
    /// reordering would change every signature and trigger a resend.
    /// </summary>
    private static List<KeyValuePair<string, string>> InfoFields(AppDb db) => new()
    {
        new("store_name", db.GetSetting("company.name", "").Trim()),
        new("business_number", db.GetSetting("company.business_number", "").Trim()),
        new("owner", db.GetSetting("company.representative", "").Trim()),
        new("phone", db.GetSetting("company.phone", "").Trim()),
        new("address", db.GetSetting("company.address", "").Trim()),
    };

    private static LicenseState? ReadState(JsonElement e, DateTime checkedAt)
    {
        var serial = Str(e, "serial");
        var serverTimeRaw = Str(e, "server_time");
        // Without serial or a parsable server_time the state is null, and callers treat null as
        // unverified.
        if (serial.Length == 0 || serverTimeRaw.Length == 0) return null;
        if (!DateTime.TryParse(serverTimeRaw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var serverTime))
            return null;
        // Entries in pcs that are not strings are dropped. A missing or non-array pcs gives an
        // empty list.
        var pcs = e.TryGetProperty("pcs", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString() ?? "").ToArray()
            : Array.Empty<string>();
        return new LicenseState(serial, Str(e, "status"), Str(e, "expires_at"), Int(e, "days_left"),
            Int(e, "seats"), Int(e, "seats_used"), Str(e, "store_name"), serverTime, checkedAt, pcs,
            serverTimeRaw, Str(e, "sig"));
    }

    private static string WithCheckedAt(JsonElement lic, DateTime checkedAt)
    {
        // The object goes through a dictionary so that checked_at is added or replaced while every
        // other field keeps its raw JSON value.
        var map = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(lic.GetRawText()) ?? new();
        map["checked_at"] = JsonSerializer.SerializeToElement(checkedAt.ToString("o", CultureInfo.InvariantCulture));
        return JsonSerializer.Serialize(map);
    }

    private static SeatSwapOffer? ReadSwap(JsonElement root)
    {
        // No swap object, or one that is not an object, means no swap offer at all.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("swap", out var s)
            || s.ValueKind != JsonValueKind.Object) return null;
        var pcs = s.TryGetProperty("pcs", out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object)
                .Select(x => new SeatSwapPc(Int(x, "id"), Str(x, "pc_name"), Str(x, "last_seen"),
                    Int(x, "idle_days"), x.TryGetProperty("swappable", out var sw) && sw.ValueKind == JsonValueKind.True))
                .ToArray()
            : Array.Empty<SeatSwapPc>();
        return new SeatSwapOffer(s.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True,
            Str(s, "reason"), Str(s, "message"), Int(s, "idle_days"), Int(s, "per_30d"), Int(s, "left_30d"), pcs);
    }

    /// <summary>
    /// Numbers come back as their raw text so that Int can parse them. Booleans, null, arrays and
    /// objects all give "".
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch
            {
                JsonValueKind.String => v.GetString() ?? "",
                JsonValueKind.Number => v.GetRawText(),
                _ => "",
            }
            : "";

    /// <summary>
    /// Anything that is not an integer, e.g. 3.5 or "abc", gives 0.
    /// </summary>
    private static int Int(JsonElement e, string name) =>
        int.TryParse(Str(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>
    /// Only an exact yyyy-MM-dd is accepted. Anything else returns false, which callers treat as no
    /// record.
    /// </summary>
    private static bool TryDay(string text, out DateTime day) =>
        DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day);
}
