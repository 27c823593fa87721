using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>유통이력 신고 엑셀을 채울 때 쓰는 이름 정리.</summary>
internal static class PassExcelHelpers
{
    /// <summary>거래처 이름 비교용 — 띄어쓰기·대소문자·(주)·㈜·주식회사를 무시한다.</summary>
    public static string NormalizeName(string? name) => PartnerMatch.Core(name);

    /// <summary>
    /// "홍길동상회 010-1234-5678"처럼 이름 끝에 붙은 전화번호를 떼어 (이름, 숫자만 남긴 번호)로. 번호가 없으면 (이름, "").
    /// </summary>
    public static (string Name, string Phone) SplitNamePhone(string? text)
    {
        var value = (text ?? "").Trim();
        var m = Regex.Match(value, @"[\s(/,]*(0\d{1,2}[-.\s)]?\d{3,4}[-.\s]?\d{4})\)?$");
        if (!m.Success || m.Index == 0) return (value, "");
        return (value[..m.Index].Trim(), PassPartnerExport.DigitsOnly(m.Groups[1].Value));
    }
}
