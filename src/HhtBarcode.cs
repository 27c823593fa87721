using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 바코드 원문 → 조회 후보들. 12자리 코드와 QR/ITF-14의
/// 앞자리 0 누락을 함께 대응한다.
/// </summary>
internal static class HhtBarcode
{
    public static List<string> Candidates(string raw)
    {
        var list = new List<string>();
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return list;

        // 심볼로지 AIM ID (]Q1 = QR, ]C1 = Code128, ]I1 = ITF …)
        if (s.Length > 3 && s[0] == ']') s = s[3..];
        // Group separators are dropped so GS1 strings compare as plain characters.
        s = s.Replace("\x1D", ""); // GS

        // GS1 Digital Link: .../01/08809012345670
        // 조회 후보는 숫자만 추출하여 사용한다.
        string digits;
        var p01 = s.IndexOf("/01/", System.StringComparison.Ordinal);
        if (p01 >= 0 && s.StartsWith("http", System.StringComparison.OrdinalIgnoreCase))
            digits = new string(s[(p01 + 4)..].TakeWhile(char.IsAsciiDigit).ToArray());
        else if (s.StartsWith("(01)", System.StringComparison.Ordinal))
            digits = new string(s[4..].TakeWhile(char.IsAsciiDigit).Take(14).ToArray());
        else if (s.Length >= 16 && s.StartsWith("01", System.StringComparison.Ordinal)
                 && s[..16].All(char.IsAsciiDigit))
        {
            Add(s);                 // 원문 전체
            // "0108809012345670…" yields the full text first, then "08809012345670".
            digits = s.Substring(2, 14); // AI 01 (ITF-14 핸드스캔 형태)
        }
        else
        {
            Add(s);
            digits = s.All(char.IsAsciiDigit) ? s : "";
        }
        // Digital Link and "(01)" forms never add the raw text, so no digits after them means an
        // empty list.
        if (digits.Length == 0) return list;

        Add(digits);
        switch (digits.Length)
        {
            case 14: // ITF-14: 앞자리 0 제거형
                // "00012345678905" adds "0012345678905", then "012345678905".
                if (digits[0] == '0') Add(digits[1..]);
                if (digits[1] == '0' && digits[0] == '0') Add(digits[2..]);
                break;
            case 13: // EAN-13: 0붙임 12형이 본체
                if (digits[0] == '0') Add(digits[1..]);
                // "0123456789012" also yields "123456789012" and "00123456789012".
                Add("0" + digits);
                break;
            case 12: // UPC-A / 기존 12자리: 0·00 붙인 형태
                Add("0" + digits);
                Add("00" + digits);
                break;
        }
        return list;

        void Add(string s) { if (s.Length > 0 && !list.Contains(s)) list.Add(s); }
    }
}
