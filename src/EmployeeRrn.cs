using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 직원 주민번호 — 화면·대장에는 뒷자리를 가린 번호(RrnMasked)만, 전체 번호는 이 PC의 윈도우 사용자로
/// 잠근 보호본(RrnProtected, <see cref="SecretBox"/>)으로만 둔다.
/// </summary>
internal static class EmployeeRrn
{
    /// <summary>입력에서 숫자만 — "900101-1234567" → "9001011234567".</summary>
    public static string Digits(string? text) => new((text ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>13자리면 "900101-1******". 7자리 미만이면 "".</summary>
    public static string Mask(string? text)
    {
        var d = Digits(text);
        return d.Length < 7 ? "" : d[..6] + "-" + d[6] + "******";
    }

    /// <summary>전체 번호의 보호본. 13자리가 아니면 "" — 가린 번호만 남긴다.</summary>
    public static string Protect(string? text)
    {
        var d = Digits(text);
        return d.Length == 13 ? SecretBox.Protect(d[..6] + "-" + d[6..]) : "";
    }

    /// <summary>보호본을 푼 전체 번호. 다른 PC·사용자가 잠근 것이거나 비었으면 null.</summary>
    public static string? Reveal(string? protectedText)
    {
        var full = SecretBox.Unprotect(protectedText ?? "");
        return Digits(full).Length == 13 ? full : null;
    }

    /// <summary>앞 7자리(생년월일+성별 자리)로 생일. 성별 자리 1·2·5·6은 1900년대, 3·4·7·8은 2000년대, 9·0은 1800년대.</summary>
    public static DateTime? BirthDate(string? text)
    {
        var d = Digits(text);
        if (d.Length < 7) return null;
        int century = d[6] switch
        {
            '1' or '2' or '5' or '6' => 1900,
            '3' or '4' or '7' or '8' => 2000,
            _ => 1800,
        };
        return DateTime.TryParseExact((century + int.Parse(d[..2], CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture) + d[2..6],
            "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var b) ? b : null;
    }

    /// <summary>가린 번호에서 "1990년 5월 1일". 읽지 못하면 "".</summary>
    public static string BirthText(string? masked)
        => BirthDate(masked) is { } b ? $"{b.Year}년 {b.Month}월 {b.Day}일" : "";
}
