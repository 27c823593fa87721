namespace JalvaTec;

/// <summary>
/// 사업자 정보 칸의 자릿수 규칙 — 사업자등록번호(3-2-5, 검증 자리)·전화(지역번호 꼴)·우편번호(5자리).
/// 입력 칸에는 형식을 붙이고, 확인 문구는 저장을 막지 않는다(빈 문자열이면 문제 없음).
/// </summary>
internal static class CompanyInfoRules
{
    private static string Digits(string? text) =>
        new((text ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    /// <summary>입력하는 동안 사업자번호·전화 형식으로 자릿수를 나눈다.</summary>
    public static void AttachNumberFormat(TextBox box, bool business) =>
        InputFormat.Attach(box, business ? InputFormat.BusinessNumber : InputFormat.Phone);

    /// <summary>사업자번호(business) 또는 전화·팩스 번호의 확인 문구 — 비었거나 맞으면 "".</summary>
    public static string ValidateNumber(string text, bool business)
    {
        var d = Digits(text);
        if (d.Length == 0) return "";
        if (business)
        {
            if (d.Length != 10) return "사업자등록번호는 숫자 10자리입니다.";
            return TaxInvoiceRules.IsValidBizNo(d) ? "" : "사업자등록번호가 맞지 않습니다 — 번호를 다시 확인해 주세요.";
        }
        if (d.Length < 8 || d.Length > 11) return "전화번호 자릿수를 확인해 주세요(예: 041-123-4567).";
        return d[0] == '0' || d.Length == 8 ? "" : "전화번호는 지역번호(0…)부터 적어 주세요.";
    }

    /// <summary>우편번호 확인 문구 — 비었거나 숫자 5자리면 "".</summary>
    public static string ValidateZip(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        return t.Length == 5 && t.All(char.IsAsciiDigit) ? "" : "우편번호는 숫자 5자리입니다.";
    }

    /// <summary>다른 프로그램에서 가져온 번호를 형식에 맞춰 돌려준다. 규칙에 맞지 않으면 null(넣지 않음).</summary>
    public static string? NormalizeImportedNumber(string value, bool business)
    {
        if (Digits(value).Length == 0 || ValidateNumber(value, business).Length > 0) return null;
        return business ? InputFormat.BusinessNumber(value) : InputFormat.Phone(value);
    }
}
