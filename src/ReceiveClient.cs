/*
 * Talks to a Central server about received inspection packages. It fetches a package by code,
 * announces the install to get trial status, and posts usage logs. Request builds every call from
 * the base URL and per-install id kept in AppDb settings, plus a version header. Trial status from
 * the server is cached as JSON in settings, so CachedTrial can replay it offline with the
 * remaining days reduced by elapsed time. When the static test hooks are set they replace network
 * calls, and LoggedForTest records each logged action.
 */
using System.Text.Json;

namespace JalvaTec;

internal sealed record ReceiveTrial(int DaysLeft, bool Expired, string FirstSeen, bool FromCache)
{
    public string Text => Expired ? "체험 기간이 끝났습니다" : $"무료 체험 {DaysLeft}일 남음";
}

/// Central과의 수신 검품 통신. 실패해도 업무는 계속돼야 하므로 모든 호출은
/// 예외를 삼킨다(보고·로그 실패가 서명·발행을 막지 않게).
internal static class ReceiveClient
{
    /// <summary>
    /// One shared client, so the 12-second timeout applies to every request.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
    internal static List<string> LoggedForTest = new();

    /// <summary>
    /// Whitespace and trailing slashes are removed so that paths starting with "/" join with
    /// exactly one slash.
    /// </summary>
    public static string BaseUrl(AppDb db) =>
        db.GetSetting("central.base_url", "https://api.central.example").Trim().TrimEnd('/');

    public static string InstallId(AppDb db)
    {
        var id = db.GetSetting("error_report.install_id", "");
        if (id.Length == 0)
        {
            // The first 12 hex characters of a hyphen-free GUID are saved, so later calls and
            // later runs reuse the same id.
            id = Guid.NewGuid().ToString("N")[..12];
            db.SaveSetting("error_report.install_id", id);
        }
        return id;
    }

    static HttpRequestMessage Request(AppDb db, HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, BaseUrl(db) + path);
        req.Headers.Add("X-Install-Id", InstallId(db));
        req.Headers.Add("X-App-Version", "1.37.0");
        if (body != null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
        return req;
    }

    /// QR/코드로 받은 검품자료 꾸러미 원문. 없으면 null.
    internal static Func<string, string?>? FetchForTest;

    public static async Task<string?> FetchAsync(AppDb db, string code)
    {
        // With the hook set, the network is skipped entirely.
        if (FetchForTest != null) return FetchForTest(code);
        using var res = await Http.SendAsync(Request(db, HttpMethod.Get, "/recv/" + code));
        // A 404 means the code has no package and yields null. Other failure statuses throw to the
        // caller.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadAsStringAsync();
    }

    static string TrialKey => "receive.trial";

    /// 마지막으로 받은 체험 안내(남은 날은 경과에 맞춰 새로 계산). 없으면 null.
    public static ReceiveTrial? CachedTrial(AppDb db)
    {
        var raw = db.GetSetting(TrialKey, "");
        if (raw.Length == 0) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            var first = r.GetProperty("first_seen").GetString() ?? "";
            var left = r.GetProperty("days_left").GetInt32();
            if (DateTime.TryParse(r.GetProperty("at").GetString(), out var at))
                left -= Math.Max(0, (int)(DateTime.Now - at).TotalDays);
            // Expired comes out true exactly when the recomputed left is zero or less.
            return new ReceiveTrial(Math.Max(0, left), left <= 0 && r.GetProperty("expired").GetBoolean() || left <= 0, first, true);
        }
        catch { return null; }
    }

    /// 체험 안내. 성공하면 캐시해 오프라인에서도 남은 날을 보여 준다.
    internal static Func<ReceiveTrial?>? HelloForTest;

    public static async Task<ReceiveTrial?> HelloAsync(AppDb db)
    {
        try
        {
            ReceiveTrial t;
            // A hook result is still cached below, like a server reply.
            if (HelloForTest != null) t = HelloForTest()!;
            else
            {
                using var res = await Http.SendAsync(Request(db, HttpMethod.Post, "/recv/hello",
                    new { install_id = InstallId(db), version = "1.37.0", name = db.GetSetting("company.name", "") }));
                res.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync());
                var r = doc.RootElement;
                t = new ReceiveTrial(r.GetProperty("days_left").GetInt32(), r.GetProperty("expired").GetBoolean(),
                    r.GetProperty("first_seen").GetString() ?? "", false);
            }
            // The save time is stored in sortable "s" format so CachedTrial can parse it and count
            // elapsed days.
            db.SaveSetting(TrialKey, JsonSerializer.Serialize(new { first_seen = t.FirstSeen, days_left = t.DaysLeft, expired = t.Expired, at = DateTime.Now.ToString("s") }));
            return t;
        }
        catch { return CachedTrial(db); }
    }

    /// 검품자료 수신·QR 스캔. fire-and-forget.
    public static void Log(AppDb db, string action, ReceivedDocData? doc, string code = "")
    {
        LoggedForTest.Add(action);
        // In test mode the action is only recorded and nothing is sent.
        if (FetchForTest != null || HelloForTest != null) return;
        // The task is discarded, and its own catch swallows send failures so logging never reaches
        // the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                using var _ = await Http.SendAsync(Request(db, HttpMethod.Post, "/recv/log", new
                {
                    install_id = InstallId(db), action, token = doc?.Token ?? "", code,
                    item_count = doc?.Lines.Count ?? 0, supplier = doc?.Supplier ?? "", store_name = doc?.StoreName ?? "",
                    version = "1.37.0",
                }));
            }
            catch { }
        });
    }
}
