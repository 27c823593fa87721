using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;

namespace JalvaTec;

internal static partial class OperatorClient
{
    /// <summary>
    /// 운영자 요청 한 번 — 본문에 새 nonce 와 경로를 싣고, 이 PC 발행키로 서명해 central.base_url 로 보낸다.
    /// 답이 오면 (상태, 본문), 답이 없으면 (0, 보여 줄 문구). handler 는 테스트용 대체 연결.
    /// </summary>
    internal static async Task<(int Status, string Body)> PostAsync(AppDb db, string path,
        Dictionary<string, object?> fields, int timeoutSec, HttpMessageHandler? handler = null)
    {
        var (secret, id) = CentralPublisher.EffectiveSecret(db);
        if (secret.Length == 0 || id.Length == 0)
            return (0, "이 PC의 발행키가 없습니다. [8.시스템 > 환경설정 > 모바일 공유]에서 [발행키 발급]을 눌러 주세요.");
        var payload = new Dictionary<string, object?>(fields) { ["nonce"] = NewNonce(), ["path"] = path };
        var body = JsonSerializer.SerializeToUtf8Bytes(payload, BodyJson);
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
        var baseUrl = db.GetSetting("central.base_url", "https://api.ledger-central.example").Trim().TrimEnd('/');
        using var client = handler == null ? new HttpClient() : new HttpClient(handler, false);
        client.Timeout = TimeSpan.FromSeconds(timeoutSec);
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + path) { Content = content };
        req.Headers.TryAddWithoutValidation("X-Timestamp", ts);
        req.Headers.TryAddWithoutValidation("X-Signature", CentralPublisher.Sign(secret, ts, body));
        req.Headers.TryAddWithoutValidation("X-Install-Id", id);
        try
        {
            using var res = await client.SendAsync(req).ConfigureAwait(false);
            return ((int)res.StatusCode, await res.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return (0, "관리 서버에 연결하지 못했습니다 — 인터넷 연결을 확인한 뒤 다시 눌러 주세요.");
        }
    }
}
