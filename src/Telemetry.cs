/*
 * Sends a page-view event to an analytics collection endpoint each time a screen is shown.
 * Configure must run first: it reads the site id, the server URL and the off switch from local
 * database settings, checks consent, and stores the results in static fields that TrackPage reads.
 * TrackPage builds the JSON body and hands it to SendAsync without awaiting, so screen changes
 * never wait on the network, and any send failure is swallowed.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;

namespace JalvaTec
{
    // ============================================================
    // Umami 웹사이트 통계(Website Analytics) 수집 클라이언트.
    //
    // 우리 프로그램의 사용 통계를 Umami 슬롯의 수집 엔드포인트로
    // 페이지뷰로 보낸다.
    //
    // 끄는 방법은 둘:
    //   1) 설정 탭 "사용 통계 공유" 체크를 끈다. (consent.improve)
    //   2) 로컬 DB 설정 telemetry.enabled 를 0 으로 둔다.
    //
    // 슬롯을 따로 두고 싶으면 로컬 DB 설정
    // telemetry.website_id / telemetry.url 로 덮어쓴다.
    //
    // 페이로드는 type 과 payload 두 필드다.
    //   payload = website, hostname, language, screen, url, referrer, title
    // ============================================================
    internal static class Telemetry
    {
        public const string DefaultUrl = "https://stats.example";
        public const string DefaultWebsiteId = "UMAMI_WEBSITE_ID";

        /// <summary>
        /// One client is shared by every send, and the 8-second timeout limits how long a
        /// fire-and-forget request can stay pending.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        static string _endpoint = "";
        static string _websiteId = "";
        /// <summary>
        /// _loaded stays false until Configure runs, so TrackPage sends nothing before setup.
        /// </summary>
        static bool _loaded;
        static bool _enabled;

        // 앱 시작 시 한 번 부른다. 동의하지 않았거나 슬롯 id 가 없으면 보내지 않는다.
        public static void Configure(AppDb db)
        {
            _loaded = true;

            _websiteId = db.GetSetting("telemetry.website_id", "").Trim();
            if (_websiteId.Length == 0) _websiteId = DefaultWebsiteId;

            string url = db.GetSetting("telemetry.url", DefaultUrl).Trim();
            if (url.Length == 0) url = DefaultUrl;

            _endpoint = url.TrimEnd('/') + "/api/send";

            // Sending needs consent and a telemetry.enabled value other than "0"; a missing
            // setting counts as on.
            _enabled = _websiteId.Length > 0
                       && ImproveProgram.Consented(db)
                       && db.GetSetting("telemetry.enabled", "1") != "0";
        }

        // 화면 전환마다 부른다.
        public static void TrackPage(string pageKey)
        {
            if (!_loaded || !_enabled) return;
            if (_websiteId.Length == 0) return;

            string payload = JsonSerializer.Serialize(new
            {
                type = "event",
                payload = new
                {
                    website = _websiteId,
                    hostname = "app.quanelin",
                    language = "ko-KR",
                    screen = "1400x900",
                    url = "/" + pageKey,
                    referrer = "",
                    title = "v" + AppPaths.Version
                }
            });

            // The task is discarded so the caller never waits; SendAsync catches its own
            // exceptions.
            _ = SendAsync(payload);
        }

        static async Task SendAsync(string json)
        {
            try
            {
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint);
                request.Content = content;

                // 모두 "QuaneLin/버전 (OS)" 로 통일한다.
                request.Headers.TryAddWithoutValidation(
                    "User-Agent", "QuaneLin/" + AppPaths.Version + " (Windows)");

                using HttpResponseMessage _ = await Http.SendAsync(request);
            }
            catch (Exception)
            {
                // 통계 실패는 프로그램에 영향을 주면 안 된다. 조용히 넘어간다.
            }
        }
    }
}
