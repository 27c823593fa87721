/*
 * Looks up business registration status through the PhoneLink hub, and validates one business
 * number with its opening date and CEO name. StatusAsync normalizes the numbers and then does one
 * of three things: it returns the test override, calls the hub, or falls back to
 * PublicDataApiClient and maps its results through FromLocal. The fallback is used only when the
 * hub reports it is not ready and an NTS key is stored. Parse turns hub JSON objects into
 * BizStatus for both lookups.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

/// <summary>사업자등록 상태(국세청 PublicDataApiClient와 별개의 허브 조회 결과)</summary>
internal sealed record BizStatus(
    string BizNo, bool Registered, string StateCode, string State,
    string TaxTypeCode, string TaxType, string ClosedDate,
    bool CanTaxInvoice, bool CanInvoice, string Note);

/// <summary>
/// 허브 사업자 조회 클라이언트.
/// 허브가 준비되지 않았으면 기존 로컬 국세청 클라이언트로 폴백한다.
/// </summary>
internal static class BizCheckClient
{
    /// <summary>테스트 전용: PhoneLink를 거치지 않고 상태를 주입</summary>
    internal static Func<IReadOnlyList<string>, List<BizStatus>>? StatusOverrideForTest;

    /// <summary>사업자번호 배열로 일괄 상태 조회</summary>
    public static async Task<List<BizStatus>> StatusAsync(AppDb db, IEnumerable<string> bizNos)
    {
        // Keeps only numbers that are exactly 10 digits after stripping, and drops duplicates. An
        // empty result returns an empty list with no hub call, before the test override is
        // consulted.
        var list = bizNos.Select(TaxInvoiceRules.Digits).Where(x => x.Length == 10).Distinct().ToList();
        if (list.Count == 0) return [];
        if (StatusOverrideForTest is { } over) return over(list);

        try
        {
            using var doc = await PhoneLink.PostAsync(db, "/pt/biz/status", new { bizNos = list });
            return [.. doc.RootElement.GetProperty("results").EnumerateArray().Select(Parse)];
        }
        catch (InvalidOperationException e) when (e.Message.Contains("준비 중") && db.GetSetting("nts.api_key", "").Trim().Length > 0)
        {
            // 허브 미준비 → 로컬 국세청 클라이언트 폴백
            var api = new PublicDataApiClient(db.GetSetting("nts.api_key", ""));
            // The fallback runs only when the exception message contains "준비 중" and the key
            // setting is non-blank; any other failure propagates. Failed local results are dropped
            // unless their status text is "미등록".
            var local = await api.CheckBusinessStatusesAsync(list);
            return [.. local.Where(r => r.Success || r.StatusText == "미등록").Select(FromLocal)];
        }
    }

    /// <summary>국세청 진위확인(개업일자·대표자 일치)까지 포함한 검증</summary>
    public static async Task<(bool Valid, string Message, BizStatus? Status)> ValidateAsync(
        AppDb db, string bizNo, DateTime openDate, string ceoName)
    {
        // Errors from the hub are not caught here, so they reach the caller.
        using var doc = await PhoneLink.PostAsync(db, "/pt/biz/validate",
            new { bizNo = TaxInvoiceRules.Digits(bizNo), openDate = openDate.ToString("yyyyMMdd"), ceoName = ceoName.Trim() });
        var r = doc.RootElement;
        var valid = r.TryGetProperty("valid", out var v) && v.ValueKind == JsonValueKind.True;
        var message = r.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
        var status = r.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.Object ? Parse(s) : null;
        return (valid, message, status);
    }

    internal static BizStatus Parse(JsonElement e)
    {
        // Missing or non-string fields become "", and booleans are true only for a JSON true, so a
        // partial object still parses.
        string S(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        bool B(string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
        return new BizStatus(S("bizNo"), B("registered"),
            S("stateCode"), S("state"), S("taxTypeCode"), S("taxType"), S("closedDate"),
            B("canTaxInvoice"), B("canInvoice"), S("note"));
    }

    /// <summary>국세청 서버 조회 경로로 만든 상태를 허브 결과 형태로 변환(폴백 경로)</summary>
    private static BizStatus FromLocal(BusinessStatusResult r)
    {
        var code = r.StatusCode;
        // Order matters: a tax type containing both "간이" and "세금계산서" maps to 07, while one
        // containing only "간이" maps to 02. Unmatched types give an empty code.
        var taxCode = r.TaxType.Contains("간이") && r.TaxType.Contains("세금계산서") ? "07"
                    : r.TaxType.Contains("간이") ? "02"
                    : r.TaxType.Contains("면세") ? "04"
                    : r.TaxType.Contains("일반") ? "01" : "";
        // Codes 01, 02 and 03 all count as registered. Only active (01) businesses with tax code
        // 01 or 07 can issue tax invoices, and tax code 04 also allows plain invoices.
        return new BizStatus(
            r.BusinessNumber, code is "01" or "02" or "03", code, r.StatusText,
            taxCode, r.TaxType, r.ClosureDate,
            code == "01" && taxCode is "01" or "07",
            code == "01" && taxCode is "01" or "04" or "07",
            code == "03" ? "폐업한 사업자입니다." : code == "02" ? "휴업 중인 사업자입니다." : "");
    }
}
