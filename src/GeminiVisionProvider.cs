using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// Google Gemini 3.5 Flash-Lite 비전/텍스트 호출 (문서 27.7.1). API 키는 설정 테이블에만 둔다.
/// </summary>
internal sealed class GeminiVisionProvider : IAiVisionProvider
{
    /// <summary>
    /// Used when the model setting is blank, when the named old model returns 404, and as the only
    /// model that gets the larger output limit in LimitPayload.
    /// </summary>
    internal const string DefaultModel = "gemini-3.5-flash-lite";

    /// <summary>API 주소 — 설정 gemini.base_url이 비었으면 이 주소.</summary>
    internal const string DefaultBaseUrl = "https://generativelanguage.googleapis.com";

    public string Name => "gemini";
    public bool IsPaid => true;

    public async Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, AiScanPurpose purpose)
    {
        var (bytes, mime) = await Task.Run(() => AiVisionService.PrepareImage(imagePath, null));
        var parts = new object[]
        {
            new { text = AiVisionService.BuildPrompt(purpose) },
            new { inline_data = new { mime_type = mime, data = Convert.ToBase64String(bytes) } }
        };
        return await CallAsync(db, parts);
    }

    public Task<GeminiScanResult> ScanTextAsync(AppDb db, string text, AiScanPurpose purpose) =>
        CallAsync(db, new object[] { new { text = AiVisionService.BuildPrompt(purpose) + "\n\n입력 텍스트:\n" + text } });

    private static async Task<GeminiScanResult> CallAsync(AppDb db, object[] parts)
    {
        var key = db.GetSetting("gemini.api_key", "");
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("Gemini API 키가 없습니다. 8.시스템 > 환경설정에서 Gemini API 키를 저장하거나, 공급자를 '오프라인 모의'로 선택하세요.");

        // 모델은 하드코딩하지 않고 설정으로 둔다 (문서 27.7.1 유지·관리 1).
        var model = db.GetSetting("ai.gemini_model", DefaultModel).Trim();
        // A setting that is only whitespace becomes the default, so an empty model name never goes
        // into the URL.
        if (model.Length == 0) model = DefaultModel;

        // The timeout applies to each POST, so a retried call can take about two minutes plus the
        // 2-second pause.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        var baseUrl = db.GetSetting("gemini.base_url", DefaultBaseUrl).Trim().TrimEnd('/');
        var (status, body, usedModel) = await SendWithModelFallbackAsync(client, key, model, BuildPayloadJson(parts), baseUrl.Length > 0 ? baseUrl : DefaultBaseUrl);

        if (status is < 200 or > 299)
            throw new InvalidOperationException($"Gemini 호출 실패: {status}\r\n{body}");

        // 폐기된 모델로 성공한 경우 저장된 값도 바로 고친다.
        if (!string.Equals(usedModel, model, StringComparison.Ordinal))
            db.SaveSetting("ai.gemini_model", usedModel);

        // Throws if the body is not JSON or has no candidates. Non-2xx bodies were already turned
        // into an exception above.
        using var doc = JsonDocument.Parse(body);
        // 결과가 출력 한도에서 잘리면 JSON이 중간에서 끊겨 통째 못 쓰게 된다 → 일부 저장보다 못 읽었다고 알린다.
        if (doc.RootElement.GetProperty("candidates")[0].TryGetProperty("finishReason", out var finish)
            && finish.GetString() == "MAX_TOKENS")
            throw new InvalidOperationException("인식 결과가 길어 출력 한도에서 중단되었습니다. 일부 결과를 저장하지 않았습니다. 주문서를 작은 단위로 나누어 주세요.");
        // A missing text becomes "{}", which deserializes to an empty result.
        var text = doc.RootElement.GetProperty("candidates")[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString() ?? "{}";
        var result = JsonSerializer.Deserialize<GeminiScanResult>(CleanJson(text), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                     ?? new GeminiScanResult();
        // Units come from the model that actually answered, so a fallback call is priced as the
        // default model.
        result.BudgetUnits = AiUsagePolicy.Units(usedModel);
        return result;
    }

    /// <summary>
    /// 호출 순서: 설정된 모델 → (폐기 404이고 설정이 구모델이면) 기본 모델로 한 번(문서 27.16.2).
    /// 429/503이면 2초 뒤 <b>딱 한 번만</b> 재시도한다.
    /// 상태 코드·응답 본문과 사용된 모델을 함께 돌려준다 — 호출부의 가격표는 반드시 이 모델이어야 한다.
    /// </summary>
    internal static async Task<(int status, string body, string model)> SendWithModelFallbackAsync(
        HttpClient client, string key, string model, string json, string baseUrl = DefaultBaseUrl)
    {
        var (status, body) = await PostOnceAsync(client, ApiUrl(baseUrl, model, key), LimitPayload(json, model));
        // Only this old model name falls back to the default on 404. Any other 404 is returned
        // unchanged. The fallback attempt gets no 429/503 retry.
        if (status == 404 && model == "gemini-2.5-flash-lite")
        {
            model = DefaultModel;
            (status, body) = await PostOnceAsync(client, ApiUrl(baseUrl, model, key), LimitPayload(json, model));
        }
        else if (ShouldRetry(status)) // 429(한도 초과)·503(과부하) 때만 — 400/401/404(키·모델)은 같은 요청을 다시 보내도 결과가 같다
        {
            await Task.Delay(TimeSpan.FromSeconds(2));
            (status, body) = await PostOnceAsync(client, ApiUrl(baseUrl, model, key), LimitPayload(json, model));
        }
        // The returned model may differ from the one passed in. The caller saves it and prices by
        // it.
        return (status, body, model);
    }

    /// <summary>
    /// Both model and key are escaped. The key travels in the query string.
    /// </summary>
    private static string ApiUrl(string baseUrl, string model, string key) =>
        baseUrl + "/v1beta/models/" + Uri.EscapeDataString(model)
        + ":generateContent?key=" + Uri.EscapeDataString(key);

    /// <summary>
    /// 이미지 1장에서 거래 1~3건을 내도 1024로는 JSON이 중간에서 잘려(finishReason=MAX_TOKENS) 일부를 통째 버렸다.
    /// 기본 모델일 때만 출력 한도를 올리고 사고 수준을 최소로 둔다(문서 27.16.15).
    /// </summary>
    internal static string LimitPayload(string json, string model)
    {
        // Other models keep the payload as built: JSON response type and temperature 0, with no
        // token or thinking settings.
        if (model != DefaultModel) return json;
        var doc = System.Text.Json.Nodes.JsonNode.Parse(json)!.AsObject();
        var cfg = doc["generationConfig"] as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject();
        // An existing generationConfig is kept. Only the two keys below are added or overwritten.
        if (doc["generationConfig"] is null) doc["generationConfig"] = cfg;
        cfg["maxOutputTokens"] = 32768;
        cfg["thinkingConfig"] = new System.Text.Json.Nodes.JsonObject { ["thinkingLevel"] = "minimal" };
        return doc.ToJsonString();
    }

    /// <summary>요청 본문: 파트 목록과 JSON 응답·온도 0 설정.</summary>
    internal static string BuildPayloadJson(object[] parts) =>
        JsonSerializer.Serialize(new { contents = new[] { new { parts } }, generationConfig = new { responseMimeType = "application/json", temperature = 0 } });

    /// <summary>429(한도/동시처리 초과)와 503(과부하)은 같은 요청을 잠시 뒤 다시 보내면 풀리는 오류다(문서 27.16.13).</summary>
    internal static bool ShouldRetry(int status) => status is 429 or 503;

    private static async Task<(int status, string body)> PostOnceAsync(HttpClient client, string url, string json)
    {
        // A non-success status does not throw here. Status and body go back so the caller can
        // decide on retry or fallback.
        using var response = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        var status = (int)response.StatusCode;
        var body = await response.Content.ReadAsStringAsync();
        return (status, body);
    }

    /// <summary>```json 펜스 제거 (문서 27.9.12 보정)</summary>
    internal static string CleanJson(string text)
    {
        text = text.Trim();
        if (text.StartsWith("```"))
        {
            // The first fence line is dropped whatever its language tag. For example
            // "```json\n{"a":1}\n```" gives {"a":1}. With no newline, or no closing fence after
            // it, the text is returned trimmed but with its fences.
            var nl = text.IndexOf('\n');
            var end = text.LastIndexOf("```", StringComparison.Ordinal);
            if (nl >= 0 && end > nl) text = text.Substring(nl + 1, end - (nl + 1)).Trim();
        }
        return text;
    }
}
