/*
 * Sends Umami page-view events only after the user has consented, using a shared HTTP client.
 * Configure reads the settings from AppDb and must run before TrackPage, which does nothing until
 * then. TrackPage builds the JSON event and starts SendAsync without waiting for it. Send failures
 * are ignored.
 */
namespace JalvaTec;

/// <summary>
/// Umami 자체 서버에 페이지뷰를 보낸다(동의(ImproveProgram) 후).
/// 실패는 조용히 무시(앱 기능에 영향 없음).
/// </summary>
internal static class Telemetry
{
    /// <summary>
    /// One client is shared by every send, and each request is limited to 8 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static bool _loaded, _enabled;
    private static string _endpoint = "", _websiteId = "";
    public const string DefaultUrl = "https://stats.example";
    public const string DefaultWebsiteId = "YOUR_UMAMI_WEBSITE_ID";

    public static void Configure(AppDb db)
    {
        _loaded = true;
        _websiteId = db.GetSetting("telemetry.website_id", "").Trim();
        if (_websiteId.Length == 0) _websiteId = DefaultWebsiteId;   // 수동 입력 없이 기본값 사용
        var url = db.GetSetting("telemetry.url", DefaultUrl).Trim();
        if (url.Length == 0) url = DefaultUrl;
        _endpoint = url.TrimEnd('/') + "/api/send";
        // A missing telemetry.enabled setting counts as "1", so only an explicit "0" turns sending
        // off once consent is given.
        _enabled = _websiteId.Length > 0 && ImproveProgram.Consented(db)
                   && db.GetSetting("telemetry.enabled", "1") != "0";
    }

    public static void TrackPage(string pageKey)
    {
        if (!_loaded || !_enabled || _websiteId.Length == 0) return;
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            type = "event",
            payload = new
            {
                website = _websiteId,
                hostname = "app.barojangbu",
                language = "ko-KR",
                screen = "1400x900",
                url = "/" + pageKey,
                referrer = "",
                title = "v" + AppPaths.Version
            }
        });
        // The task is discarded, so the caller is never blocked by the network.
        _ = SendAsync(json);
    }

    private static async Task SendAsync(string json)
    {
        // Any exception, including a timeout, is swallowed here.
        try
        {
            using var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = content };
            request.Headers.TryAddWithoutValidation("User-Agent", "BaroJangbu/" + AppPaths.Version + " (Windows)");
            using var resp = await Http.SendAsync(request);
            _ = resp.StatusCode;
        }
        catch { }
    }
}
