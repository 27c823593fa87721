using System.Globalization;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

// ===================================================================================
// OperatorClient.cs
//
// What exists
//   Only a handful of PCs are "operator" PCs. On those PCs the app can list and
//   search customers, open a customer, see their PCs / payments / contract
//   timeline, and start a live remote-support session — all of it through the
//   central publisher endpoint that every shop PC already talks to. The publisher
//   decides whether this PC is an operator.
//
// Failures
//   An operator screen needs the real status and the real detail code, because
//   `not_operator` must make the screen quietly disappear while
//   `license_inactive` must tell the operator their licence lapsed. So every call
//   here yields (status, body) and failures become an OperatorException.
//
// Every user-facing string is Korean.
// ===================================================================================

internal sealed record OperatorRsList(IReadOnlyList<OperatorRsActive> Active, IReadOnlyList<OperatorRsRecent> Recent);

/// <summary>
/// A call failure carrying what the screen needs to branch on. Status 0 means the
/// request never got an answer (offline / TLS / server not ready).
/// </summary>
internal sealed class OperatorException : Exception
{
    public OperatorException(string message, int status, string detail = "")
        : base(message)
    {
        Status = status;
        Detail = detail;
    }

    /// <summary>
    /// The HTTP status. It is 0 when no answer came and 200 when an answer arrived but was
    /// unusable, so NotOperator stays false for both.
    /// </summary>
    public int Status { get; }

    /// <summary>The central DB's stable failure code (not_operator,
    /// customer_not_found, license_inactive…).</summary>
    public string Detail { get; }

    /// <summary>404 other than customer_not_found = this PC is not an operator PC.</summary>
    public bool NotOperator => Status == 404 && Detail != "customer_not_found";
}

internal static partial class OperatorClient
{
    /// <summary>This PC's one-line cache of "central DB answered whoami 200" — the
    /// hint can only ever make the screen APPEAR; the publisher decides every call.</summary>
    public const string HintKey = "operator.hint";
    public const string CheckedDayKey = "operator.checked_day";

    private static readonly JsonSerializerOptions BodyJson = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Only the exact value "1" counts. A cleared ("") or missing setting means hidden.
    /// </summary>
    public static bool Hint(AppDb db) => db.GetSetting(HintKey, "") == "1";

    /// <summary>Whether startup should spend one whoami to re-check the hint: only a
    /// PC with a non-empty install secret, and in read-only mode only when the hint
    /// is set.</summary>
    public static bool ShouldCheckOnStart(AppDb db)
    {
        if (CentralPublisher.InstallSecret(db).Length == 0) return false;
        // A read-only PC spends a startup whoami only if it was already marked operator. Otherwise
        // every PC with a secret re-checks.
        return !AppMode.ReadOnly || Hint(db);
    }

    /// <summary>
    /// Invariant culture keeps the stored day in Gregorian yyyy-MM-dd whatever the user's regional
    /// calendar is, so the same day always gives the same string.
    /// </summary>
    private static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A fresh per-request nonce (32 hex chars).</summary>
    internal static string NewNonce()
    {
        var bytes = RandomNumberGenerator.GetBytes(16);
        // 16 random bytes give 32 lowercase hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>The central DB's stable failure code out of an envelope body
    /// ({"detail":"…"}); "" when the body has no detail.</summary>
    internal static string Detail(string body)
    {
        try
        {
            // A body that is not JSON, such as an HTML error page, yields "" through the catch.
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("detail", out var d)) return "";
            // A non-string detail comes back as its raw JSON, for example {"detail":123} gives
            // "123".
            return d.ValueKind == JsonValueKind.String ? d.GetString() ?? "" : d.ToString();
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>Korean text for a (status, detail) pair. Status 0 passes the body
    /// through as it is.</summary>
    internal static string ErrorText(int status, string body)
    {
        // With status 0 there was no server answer, and the body already carries the text to show.
        if (status == 0) return body;
        var d = Detail(body);
        switch (status)
        {
            case 404 when d == "customer_not_found":
                return "이 고객을 찾지 못했습니다(지워졌거나 바뀌었을 수 있습니다). [새로 고침]을 눌러 주세요.";
            case 404:
                return "이 PC는 운영자 PC가 아닙니다(관리 웹에서 지정해야 합니다).";
            case 403 when d is "license_inactive" or "license_expired":
                return "라이선스가 만료됐거나 중지되어 운영자 화면을 쓸 수 없습니다.";
            case 403 when d == "clock_skew":
                return "컴퓨터 시계가 맞지 않습니다 — 윈도 날짜·시간을 자동으로 맞춘 뒤 다시 시도해 주세요.";
            case 401 when d == "timestamp_skew":
                return "컴퓨터 시계가 맞지 않습니다 — 윈도 날짜·시간을 자동으로 맞춘 뒤 다시 시도해 주세요.";
            case 401 when d == "install_auth_required":
                return "이 PC의 발행키 확인이 필요합니다. [8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.";
            // A 409 detail containing Hangul is a message written by the server for the user and
            // is shown as it is. Stable codes are ASCII, so they fall through to the cases below.
            case 409 when Regex.IsMatch(d, "[가-힣]"):
                return d;
            case 409 when d is "bad_nonce" or "path_mismatch":
                return "요청이 겹쳐 서버가 받지 않았습니다. 잠시 뒤 다시 눌러 주세요.";
            case 413:
                return "보내는 내용이 너무 깁니다. 검색어를 줄여 주세요.";
            case 402:
            default:
                // 402 and every unlisted status or detail go to the shared server-message text.
                return PhoneLink.ServerMessage(status, body);
        }
    }

    // ---------------------------------------------------------------------------
    // WhoAmI — the gate for the whole screen. 404 is the regular answer for every
    // customer PC: it clears the local hint so the screen stays gone.
    // ---------------------------------------------------------------------------

    internal static async Task<OperatorInfo?> WhoAmIAsync(AppDb db, HttpMessageHandler? handler = null)
    {
        var (status, body) = await PostAsync(db, "/op/whoami", new Dictionary<string, object?>(),
            15, handler).ConfigureAwait(false);
        // 404 is the normal answer for a customer PC, so it returns null instead of throwing.
        if (status == 404) { MarkNotOperator(db); return null; }
        if (status != 200) throw new OperatorException(ErrorText(status, body), status, Detail(body));
        var info = Parse(body, ParseWhoAmI);
        // A 200 without "operator": true is treated exactly like a 404.
        if (info == null) { MarkNotOperator(db); return null; }
        // The hint and check day are saved before the product sync, so a sync failure cannot undo
        // the operator result.
        db.SaveSetting(HintKey, "1");
        db.SaveSetting(CheckedDayKey, Day(DateTime.Today));
        DemoMode.MarkOperatorPc(true);
        // Product sync failures are swallowed so that whoami still returns the info it already
        // recorded.
        try { OperatorProducts.EnsureSubscriptionProducts(db, info.Plans); }
        catch (Exception) { /* best-effort */ }
        return info;
    }

    private static void MarkNotOperator(AppDb db)
    {
        DemoMode.MarkOperatorPc(false);
        db.SaveSetting(HintKey, "");
        db.SaveSetting(CheckedDayKey, Day(DateTime.Today));
    }

    /// <summary>200 + body, or a typed exception.</summary>
    private static async Task<string> CallAsync(AppDb db, string path, Dictionary<string, object?> fields,
        HttpMessageHandler? handler)
    {
        var (status, body) = await PostAsync(db, path, fields, 15, handler).ConfigureAwait(false);
        if (status == 200) return body;
        var ex = new OperatorException(ErrorText(status, body), status, Detail(body));
        // Clearing the hint on any call, not just whoami, hides the screen from the next launch as
        // soon as the publisher revokes operator status.
        if (ex.NotOperator) MarkNotOperator(db);
        throw ex;
    }

    // ---------------------------------------------------------------------------
    // Methods.
    // ---------------------------------------------------------------------------

    internal static string NormalizeFilter(string? filter) =>
        filter is "soon" or "expired" or "trial" or "suspended" ? filter! : "all";

    internal static async Task<OperatorCustomerList> CustomersAsync(AppDb db, string? q, string? filter,
        HttpMessageHandler? handler = null)
    {
        // A null query is sent as "", and an unrecognised filter is sent as "all".
        var body = await CallAsync(db, "/op/customers", new Dictionary<string, object?>
        {
            ["q"] = (q ?? "").Trim(),
            ["filter"] = NormalizeFilter(filter),
        }, handler).ConfigureAwait(false);
        return Parse(body, ParseCustomers);
    }

    internal static async Task<OperatorCustomerDetail> CustomerAsync(AppDb db, string cid,
        HttpMessageHandler? handler = null)
    {
        var body = await CallAsync(db, "/op/customer", new Dictionary<string, object?> { ["cid"] = cid },
            handler).ConfigureAwait(false);
        return Parse(body, ParseCustomerDetail);
    }

    internal static async Task<OperatorRsList> RsListAsync(AppDb db, HttpMessageHandler? handler = null)
    {
        var body = await CallAsync(db, "/op/rs/list", new Dictionary<string, object?>(),
            handler).ConfigureAwait(false);
        return Parse(body, ParseRsList);
    }

    /// <summary>Connect starts/returns this PC's session. Returns the issued ID
    /// (validated) or throws a descriptive OperatorException.</summary>
    internal static async Task<string> RsConnectAsync(AppDb db, string id, HttpMessageHandler? handler = null)
    {
        var body = await CallAsync(db, "/op/rs/connect", new Dictionary<string, object?> { ["id"] = id },
            handler).ConfigureAwait(false);
        var issued = Parse(body, t =>
        {
            using var doc = JsonDocument.Parse(t);
            return S(doc.RootElement, "rustdeskId").Trim();
        });
        // Status 200 with an empty detail marks this as a bad answer, not a refusal, so the hint
        // is left alone.
        if (!RemoteSupport.IsValidId(issued))
            // A number that fails validation is never handed on.
            throw new OperatorException("서버가 보낸 접속 번호가 올바르지 않습니다. [새로 고침] 뒤 다시 눌러 주세요.",
                200, "");
        return issued;
    }

    /// <summary>Ends the given session.</summary>
    internal static async Task RsEndAsync(AppDb db, string id, HttpMessageHandler? handler = null)
    {
        // The body of a 200 is ignored, because only success matters here.
        await CallAsync(db, "/op/rs/end", new Dictionary<string, object?> { ["id"] = id },
            handler).ConfigureAwait(false);
    }

    /// <summary>Parse + shape-validate a 200 body. A 200 whose content is not the
    /// expected shape becomes a descriptive error rather than a half-filled screen.</summary>
    private static T Parse<T>(string text, Func<string, T> parse)
    {
        // Only these three exception types become the generic unreadable-answer message. Any other
        // exception propagates as it is.
        try { return parse(text); }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException)
        {
            throw new OperatorException("서버 응답을 읽지 못했습니다. 잠시 뒤 다시 눌러 주세요.", 200, "");
        }
    }

    // ---------------------------------------------------------------------------
    // JSON field access — tolerant by design: numbers may arrive as a number OR a
    // numeric string, only `true` counts as true, and unknown fields are ignored.
    // ---------------------------------------------------------------------------

    private static JsonElement Prop(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    internal static string S(JsonElement e, string name)
    {
        var v = Prop(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    private static int? NullableInt(JsonElement e, string name)
    {
        var v = Prop(e, name);
        // A JSON number is rounded half-to-even before narrowing, so 2.5 becomes 2 and 3.5 becomes
        // 4.
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return (int)Math.Round(d);
        // A numeric string must be a plain integer: "12" parses, but "12.5" or "1,000" give null.
        return v.ValueKind == JsonValueKind.String
               && int.TryParse(v.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
               ? i : null;
    }

    /// <summary>
    /// A missing field and a 0 look the same here. Fields where absence matters (daysLeft,
    /// minutesLeft, amount) use the nullable readers.
    /// </summary>
    private static int I(JsonElement e, string name) => NullableInt(e, name) ?? 0;

    private static decimal? NullableDec(JsonElement e, string name)
    {
        var v = Prop(e, name);
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
        return v.ValueKind == JsonValueKind.String
               && decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p)
               ? p : null;
    }

    private static decimal D(JsonElement e, string name) => NullableDec(e, name) ?? 0m;
    /// <summary>
    /// Only a JSON true is true. The string "true" or the number 1 read as false.
    /// </summary>
    private static bool B(JsonElement e, string name) => Prop(e, name).ValueKind == JsonValueKind.True;

    /// <summary>A JSON array's objects (anything else is "no rows").</summary>
    private static IEnumerable<JsonElement> Arr(JsonElement e, string name)
    {
        var a = Prop(e, name);
        // Non-object items are dropped, and the list is materialised while the document is still
        // open.
        return a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).ToList()
            : new List<JsonElement>();
    }

    internal static OperatorInfo? ParseWhoAmI(string json)
    {
        // Every value is copied into records before the using block disposes the document, so no
        // JsonElement outlives it.
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        // Returning null here makes the caller mark this PC as not an operator.
        if (!B(r, "operator")) return null;
        var features = Prop(r, "features");
        var plans = Arr(r, "plans").Select(p => new OperatorPlan(
            S(p, "code").Trim(), S(p, "name").Trim(), D(p, "price"))).ToList();
        return new OperatorInfo(S(r, "pcName"), S(r, "store"),
            features.ValueKind == JsonValueKind.Array
                ? features.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String)
                          .Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : Array.Empty<string>(),
            plans);
    }

    private static OperatorCustomer ReadCustomer(JsonElement c) => new(
        S(c, "cid"), S(c, "store"), S(c, "bizNo"), S(c, "owner"), S(c, "phone"), S(c, "address"),
        S(c, "status"), S(c, "statusKo"), S(c, "expires"), NullableInt(c, "daysLeft"),
        I(c, "seats"), I(c, "seatsUsed"), S(c, "lastSeen"), S(c, "version"),
        S(c, "plan"), D(c, "price"), S(c, "lastPaid"), D(c, "lastAmount"),
        B(c, "self"));

    internal static OperatorCustomerList ParseCustomers(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var rows = Arr(doc.RootElement, "customers").Select(ReadCustomer).ToList();
        // `total` is optional — without it the row count is used.
        return new OperatorCustomerList(rows, NullableInt(doc.RootElement, "total") ?? rows.Count);
    }

    internal static OperatorCustomerDetail ParseCustomerDetail(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var pcs = Arr(r, "pcs").Select(p => new OperatorPc(
            S(p, "pcName"), S(p, "lastSeen"), S(p, "version"), B(p, "released"))).ToList();
        var payments = Arr(r, "payments").Select(p => new OperatorPayment(
            S(p, "paidAt"), D(p, "amount"), I(p, "months"), S(p, "memo"),
            B(p, "cancelled"))).ToList();
        var timeline = Arr(r, "timeline").Select(t => new OperatorTimelineItem(
            S(t, "at"), S(t, "kind"), S(t, "content"), NullableDec(t, "amount"))).ToList();
        // In the detail body, the customer fields sit on the root object next to the lists.
        return new OperatorCustomerDetail(ReadCustomer(r), pcs, payments, timeline);
    }

    internal static OperatorRsList ParseRsList(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var active = Arr(r, "active").Select(a => new OperatorRsActive(
            S(a, "id"), S(a, "store"), S(a, "pcName"), S(a, "version"), S(a, "agent"),
            S(a, "requested"), NullableInt(a, "minutesLeft"), S(a, "state"), S(a, "stateKo"))).ToList();
        var recent = Arr(r, "recent").Select(a => new OperatorRsRecent(
            S(a, "store"), S(a, "pcName"), S(a, "agent"), S(a, "requested"),
            S(a, "state"), S(a, "stateKo"), S(a, "reason"), NullableInt(a, "minutes"))).ToList();
        return new OperatorRsList(active, recent);
    }

    /// <summary>The publisher's state code → Korean text (stateKo wins when sent).</summary>
    internal static string RsStateText(string state, string stateKo)
    {
        // A whitespace-only stateKo counts as absent and falls back to the code table.
        if (stateKo.Trim().Length > 0) return stateKo.Trim();
        return state switch
        {
            "waiting" => "고객이 기다리는 중",
            "connected" => "연결 시도함 — 고객 허락 대기",
            "ended" => "끝남",
            "expired" => "만료",
            "cancelled" => "고객 취소",
            "lost" => "연결 끊김",
            _ => state,
        };
    }

    /// <summary>ID → 3자리 묶음 ("1234567890" → "1 234 567 890"); anything that is
    /// not all digits (or 3 digits or fewer) is returned as given.</summary>
    internal static string FormatRustDeskId(string id)
    {
        // Spaces are stripped first, so an already-grouped ID regroups to the same result.
        var digits = id.Replace(" ", "", StringComparison.Ordinal);
        // The original input is returned unchanged, spaces included.
        if (digits.Length <= 3 || !digits.All(char.IsAsciiDigit)) return id;
        // The leading group takes the remainder so the rest split into threes: 10 digits gives 10
        // % 3 = 1, so "1 234 567 890"; 9 digits gives 0, so the first group is 3, "123 456 789".
        var first = digits.Length % 3 == 0 ? 3 : digits.Length % 3;
        var groups = new List<string> { digits[..first] };
        for (var i = first; i < digits.Length; i += 3) groups.Add(digits.Substring(i, 3));
        return string.Join(" ", groups);
    }

    /// <summary>Picks 을/를 by the final sound of the text: a final digit read as
    /// 이/사/오/구 (2, 4, 5, 9) → 를, other digits → 을; a hangul syllable without a
    /// final consonant → 를, with one → 을.</summary>
    internal static string ObjectParticle(string text)
    {
        var t = text.TrimEnd();
        // Empty or blank text defaults to 를.
        if (t.Length == 0) return "를";
        var last = t[^1];
        if (char.IsAsciiDigit(last)) return last is '2' or '4' or '5' or '9' ? "를" : "을";
        if (last >= 0xAC00 && last <= 0xD7A3)            // hangul syllable
            return (last - 0xAC00) % 28 == 0 ? "를" : "을";   // no final consonant
        // Latin letters and other non-Hangul endings take 를.
        return "를";
    }
}
