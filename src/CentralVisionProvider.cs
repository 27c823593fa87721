/*
 * Sends image or text scan requests to a central server instead of calling a model provider
 * directly. CallAsync first gets the signing secret, registering the installation once if there is
 * none. It then builds a JSON body, signs it with the current Unix timestamp and posts it to
 * /ai/scan. A network failure becomes a Network AiServiceException, and any other non-success
 * status goes through ErrorFor, which turns consent, license, auth and quota cases into
 * user-facing messages. On success, the text field is stripped of code fences and deserialized
 * into the scan result; SendForTest can replace the HTTP send.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 중앙 AI 서비스 호출 (문서 27.15 C). LAN 발행과 같은 발행키로 HMAC 서명해 서버 POST /ai/scan을 부른다.
/// Gemini 키 없이도 동작하며 쿼터는 설치별로 합산된다. 바로장부 쪽은 설치 식별자만 보낸다.
/// </summary>
internal sealed class CentralVisionProvider : IAiVisionProvider
{
    internal const string LicenseInactiveMessage = "라이선스 확인이 안 됩니다 — 잠시 뒤 다시 시도하세요(프로그램을 다시 켜면 자동으로 다시 등록합니다). (license_inactive)";
    internal const string LicenseExpiredMessage = "사용 기간이 끝났습니다 — 연장한 뒤 [다시 스캔]을 누르세요. 판매처에 문의해 주세요. (license_expired)";

    /// <summary>테스트 전용: 실제 서버를 치지 않고 응답을 꾸며 본다(문서 27.16.13). null이면 평소의 전송 경로.</summary>
    internal static Func<HttpClient, string, HttpContent, Task<HttpResponseMessage>>? SendForTest;

    public string Name => "central";
    public bool IsPaid => true;

    public async Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, AiScanPurpose purpose)
    {
        // PrepareImage runs via Task.Run, off the calling thread; the bytes are sent
        // base64-encoded with the MIME type it returns.
        var (bytes, mime) = await Task.Run(() => AiVisionService.PrepareImage(imagePath, null));
        return await CallAsync(db, AiVisionService.BuildPrompt(purpose), Convert.ToBase64String(bytes), mime);
    }

    /// <summary>
    /// Text scans reuse the purpose prompt with the input appended and send no image fields.
    /// </summary>
    public Task<GeminiScanResult> ScanTextAsync(AppDb db, string text, AiScanPurpose purpose) =>
        CallAsync(db, AiVisionService.BuildPrompt(purpose) + "\n\n입력 텍스트:\n" + text, null, null);

    private static async Task<GeminiScanResult> CallAsync(AppDb db, string prompt, string? imageB64, string? mime)
    {
        var (secret, installId) = CentralPublisher.EffectiveSecret(db);
        if (secret.Length == 0)
        {
            // The pair is read again after a successful registration because the first read was
            // taken before the secret existed.
            var (ok, reason) = await CentralPublisher.EnsureRegisteredAsync(db, false, 10);
            if (!ok)
                throw new InvalidOperationException(
                    "AI 사용 준비가 되지 않았습니다.\n" + reason + "\n\n[8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.");
            (secret, installId) = CentralPublisher.EffectiveSecret(db);
        }

        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger-central.example").Trim().TrimEnd('/');
        // The install id wins as client_id; only without one does the stored client id, defaulting
        // to the machine name, apply.
        var clientId = installId.Length > 0 ? installId : db.GetSetting("central.client_id", Environment.MachineName).Trim();

        var dict = new Dictionary<string, object?>
        {
            ["client_id"] = clientId,
            ["purpose"] = "scan",
            ["prompt"] = prompt
        };
        // Image fields are added only for image scans, and a null MIME falls back to image/jpeg.
        if (imageB64 is not null) { dict["image_b64"] = imageB64; dict["mime"] = mime ?? "image/jpeg"; }

        var json = JsonSerializer.Serialize(dict);
        var bodyBytes = Encoding.UTF8.GetBytes(json);
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // The signature covers the exact UTF-8 bytes that are sent, so the body must not be
        // re-serialized after signing; the same timestamp goes out in X-Timestamp.
        var sig = CentralPublisher.Sign(secret, ts, bodyBytes);

        // A new client per call with a 90-second timeout; a timeout arrives as
        // TaskCanceledException and is reported as a network error below.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        using var content = new ByteArrayContent(bodyBytes);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Timestamp", ts);
        client.DefaultRequestHeaders.TryAddWithoutValidation("X-Signature", sig);
        if (installId.Length > 0)
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Install-Id", installId);

        var post = SendForTest ?? (static (c, u, b) => c.PostAsync(u, b));
        HttpResponseMessage response;
        string body;
        try
        {
            response = await post(client, baseUrl + "/ai/scan", content);
            // The body is read before the status check so that ErrorFor can inspect the server's
            // detail.
            body = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // 서버에 닿지 못하면 사용자용 한글 안내로 바꾼다
            throw new AiServiceException(AiServiceErrorKind.Network,
                "인터넷 연결을 확인해 주세요 — AI 서버에 닿지 못했습니다. 연결된 뒤 [다시 스캔]을 누르세요.\n(" + ex.Message + ")", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                throw ErrorFor(db, (int)response.StatusCode, body);

            PointService.RefreshSoon(db); // 잔량이 있는 응답이므로 화면 포인트도 같이 바뀐다(문서 27.18.2)

            using var doc = JsonDocument.Parse(body);
            // A missing text property makes GetProperty throw, while a null text becomes an empty
            // object and so an empty result.
            var text = doc.RootElement.GetProperty("text").GetString() ?? "{}";
            return JsonSerializer.Deserialize<GeminiScanResult>(GeminiVisionProvider.CleanJson(text),
                       new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                   ?? new GeminiScanResult();
        }
    }

    /// <summary>중앙서버 오류 응답 → 사용자용 한글 예외. 동의 거절(403 ai_consent_required)은 동의 필요 상태로도 기록한다.</summary>
    internal static InvalidOperationException ErrorFor(AppDb db, int status, string body)
    {
        // The consent refusal is checked before the license cases, so a consent 403 never triggers
        // a license repair.
        if (status == 403 && AiConsent.IsRefusal(ServerDetail(body)))
        {
            AiConsent.OnServerRefused(db);
            return new InvalidOperationException(ServerDetail(body) + "\n\n다음에 AI 기능을 누르면 동의 창이 열립니다.");
        }
        // 라이선스 사유는 구분해 알린다 — 비활성이면 재등록을 함께 건다
        var detail = ServerDetail(body);
        // An inactive license also starts LicenseRepair.Kick before the exception is returned, not
        // thrown.
        if (status == 403 && detail == "license_inactive")
        {
            LicenseRepair.Kick(db);
            return new AiServiceException(AiServiceErrorKind.LicenseInactive, LicenseInactiveMessage, null);
        }
        if (status == 403 && detail == "license_expired")
            return new AiServiceException(AiServiceErrorKind.LicenseExpired, LicenseExpiredMessage, null);
        // A 401 keeps TranslateError's text but is tagged Auth; every other status returns a plain
        // InvalidOperationException.
        if (status == 401) return new AiServiceException(AiServiceErrorKind.Auth, TranslateError(status, body), null);
        return new InvalidOperationException(TranslateError(status, body));
    }

    /// <summary>서버의 detail 한 줄(FastAPI의 {"detail": "..."})을 꺼낸다. JSON이 아니면 빈 문자열.</summary>
    internal static string ServerDetail(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // Only a string detail counts; a numeric, object or missing detail, or a non-JSON
            // body, yields an empty string.
            return doc.RootElement.TryGetProperty("detail", out var d) && d.ValueKind == JsonValueKind.String
                ? d.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    internal static string TranslateError(int status, string body)
    {
        // Checks run in order: ai_not_configured anywhere in the body wins over the status, then
        // 429 or quota_exceeded, then 401, then a 403 with a detail. A 403 whose detail mentions
        // points gets the hint about the points button, and a 403 without a detail falls through
        // to the generic message with status and raw body.
        if (body.Contains("ai_not_configured"))
            return "바로장부 AI 서비스가 아직 개통 전입니다. 개발자에게 문의해 주세요. (ai_not_configured)";
        if (status == 429 || body.Contains("quota_exceeded"))
            return "이번 달 AI 사용 한도에 도달했습니다. 내일 다시 시도하거나 한도 상향을 문의해 주세요. (quota_exceeded)";
        if (status == 401)
            return "AI 서버 인증에 실패했습니다 — 컴퓨터 날짜·시간이 맞는지 확인하고, 계속되면 [환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요(중앙서버 시크릿 확인). (401)";
        if (status == 403)
        {
            // 403의 사유가 서버의 한글 안내라면 그대로 보인다(문서 27.19.1). 포인트 사유에는 잔량 보는 법을 덧붙인다.
            var detail = ServerDetail(body);
            if (detail.Length > 0)
                return detail + (detail.Contains("포인트")
                    ? "\n\n화면 오른쪽 위 [포인트]를 누르면 남은 양을 볼 수 있습니다." : "");
        }
        return $"중앙 AI 호출 실패: {status}\r\n{body}";
    }
}
