/*
 * Checks business registration numbers against the National Tax Service status endpoint of the
 * public data portal and returns one result record per number. The single-number method delegates
 * to the batch method, which turns the input into distinct 10-digit strings, caps them at 100 and
 * posts them as a JSON `b_no` array. Failures are returned as failed rows rather than thrown: no
 * valid number, no key, an HTTP error status, a timeout, a network error or an unreadable body.
 * `ParseStatus` maps each returned item and adds failure rows for requested numbers the response
 * left out. The only state is the key and timeout fixed at construction.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>사업자등록번호 상태조회 결과.</summary>
internal sealed record BusinessStatusResult(
    string BusinessNumber,
    bool Success,
    string StatusCode,     // b_stt_cd
    string StatusText,     // b_stt (응답 원문, 없으면 "미등록")
    string TaxType,        // tax_type
    string ClosureDate,    // end_dt: 폐업일 (없으면 "")
    string RawJson,
    string ErrorMessage);

/// <summary>공공데이터포털 국세청 사업자등록정보 상태조회 클라이언트.</summary>
internal sealed class PublicDataApiClient
{
    private const string StatusUrl = "https://api.odcloud.kr/api/nts-businessman/v1/status";
    /// <summary>상태조회 API 한 번 호출의 최대 건수.</summary>
    private const int MaxBatch = 100;

    private readonly string _apiKey;
    private readonly TimeSpan _timeout;

    public PublicDataApiClient(string apiKey, TimeSpan? timeout = null)
    {
        // A null key becomes empty, so both `HasKey` and the no-key check in the batch method see
        // the trimmed value.
        _apiKey = (apiKey ?? "").Trim();
        _timeout = timeout ?? TimeSpan.FromSeconds(15);
    }

    public bool HasKey => _apiKey.Length > 0;

    /// <summary>단건 조회.</summary>
    public async Task<BusinessStatusResult> CheckBusinessStatusAsync(string businessNumber, CancellationToken ct = default)
    {
        var list = await CheckBusinessStatusesAsync(new[] { businessNumber }, ct);
        // For input without 10 digits, such as "123-45-678", the batch call still returns one
        // failed row with an empty number, so this fallback covers only an empty list.
        return list.Count > 0 ? list[0] : Fail(Digits(businessNumber), "응답이 비어 있습니다.");
    }

    /// <summary>복수 건 조회(최대 100건/회). 하이픈 제거 숫자 10자리만 허용합니다.</summary>
    public async Task<IReadOnlyList<BusinessStatusResult>> CheckBusinessStatusesAsync(
        IEnumerable<string> businessNumbers, CancellationToken ct = default)
    {
        // Digits are extracted before filtering, so "123-45-67890" passes as "1234567890".
        // Duplicates are removed after normalising, and numbers beyond the first 100 are dropped
        // without a result row.
        var numbers = (businessNumbers ?? Array.Empty<string>())
            .Select(Digits)
            .Where(x => x.Length == 10)
            .Distinct()
            .Take(MaxBatch)
            .ToList();

        // This is the only path that yields a single row with an empty business number.
        if (numbers.Count == 0)
            return new[] { Fail("", "유효한 사업자등록번호(숫자 10자리)가 없습니다.") };

        if (_apiKey.Length == 0)
            return numbers.Select(n => Fail(n, "공공데이터 API 키가 등록되어 있지 않습니다.")).ToList();

        try
        {
            // A new client is created per call. An expired timeout surfaces as
            // `TaskCanceledException` and is caught below.
            using var http = new HttpClient { Timeout = _timeout };
            var url = StatusUrl + "?serviceKey=" + _apiKey;
            var payload = new { b_no = numbers };
            var jsonBody = JsonSerializer.Serialize(payload);

            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(url, content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                var msg = (int)response.StatusCode switch
                {
                    401 or 403 => "인증키 오류 — 공공데이터포털에서 이 API를 '활용신청'했는지, 인증키가 정확한지 확인하세요.",
                    404 => "요청 주소 오류(404). 프로그램 업데이트가 필요할 수 있습니다.",
                    >= 500 => $"공공데이터 서버 오류({(int)response.StatusCode}). 잠시 후 다시 시도하세요.",
                    _ => $"응답 오류({(int)response.StatusCode})",
                };
                // Every failed row keeps the raw response body for display or logging.
                return numbers.Select(n => Fail(n, msg, body)).ToList();
            }

            return ParseStatus(body, numbers);
        }
        catch (TaskCanceledException)
        {
            // Cancellation through `ct` can also land here and is then reported with the same
            // timeout message.
            return numbers.Select(n => Fail(n, "요청 시간이 초과되었습니다. 인터넷 연결을 확인하세요.")).ToList();
        }
        catch (HttpRequestException ex)
        {
            return numbers.Select(n => Fail(n, "네트워크 오류: " + ex.Message)).ToList();
        }
        catch (Exception ex)
        {
            return numbers.Select(n => Fail(n, "조회 실패: " + ex.Message)).ToList();
        }
    }

    private static IReadOnlyList<BusinessStatusResult> ParseStatus(string body, List<string> requested)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // A body without a `data` array is treated as a failure for every requested number,
            // and `status_code` is appended to the message when present.
            if (!root.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Array)
            {
                var code = root.TryGetProperty("status_code", out var sc) ? sc.GetString() : null;
                var msg = "응답을 해석할 수 없습니다." + (string.IsNullOrEmpty(code) ? "" : $" ({code})");
                return requested.Select(n => Fail(n, msg, body)).ToList();
            }

            var results = new List<BusinessStatusResult>();
            foreach (var item in dataEl.EnumerateArray())
            {
                // A missing or non-string property reads as "", so later length checks never see
                // null.
                string Get(string prop) =>
                    item.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
                        ? v.GetString() ?? "" : "";

                var bno = Digits(Get("b_no"));
                var stt = Get("b_stt");
                var sttCd = Get("b_stt_cd");
                var taxType = Get("tax_type");
                var endDt = Get("end_dt");
                // Registration depends only on a non-empty `b_stt`. For an unregistered number,
                // the `tax_type` text becomes the error message if any, otherwise a default
                // message.
                var registered = stt.Length > 0;

                results.Add(new BusinessStatusResult(
                    BusinessNumber: bno,
                    Success: registered,
                    StatusCode: sttCd,
                    StatusText: registered ? stt : "미등록",
                    TaxType: taxType,
                    ClosureDate: endDt,
                    RawJson: item.GetRawText(),
                    ErrorMessage: registered ? "" :
                        (taxType.Length > 0 ? taxType : "국세청에 등록되지 않은 사업자등록번호입니다.")));
            }

            // 응답에 없는 요청 건도 실패 행으로 채움
            foreach (var n in requested.Where(n => results.All(r => r.BusinessNumber != n)))
                results.Add(Fail(n, "응답에 결과가 없습니다."));

            // Rows follow the response order, with missing requested numbers appended in request
            // order. Numbers the response added beyond the request are kept.
            return results;
        }
        catch (Exception ex)
        {
            return requested.Select(n => Fail(n, "응답 파싱 오류: " + ex.Message, body)).ToList();
        }
    }

    /// <summary>
    /// A failed row has `Success` false and empty status fields, and only the number, message and
    /// optional raw body are set.
    /// </summary>
    private static BusinessStatusResult Fail(string bno, string message, string raw = "")
        => new(bno, false, "", "", "", "", raw, message);

    /// <summary>
    /// Each character goes through `UiHelpers.ToAsciiDigit` before non-ASCII-digits are dropped,
    /// and null input yields "".
    /// </summary>
    private static string Digits(string s) => new(((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit)).ToArray());
}
