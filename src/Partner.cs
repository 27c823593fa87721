namespace JalvaTec;

/// <summary>거래처: 매입처(납품받는 곳) Purchase / 매출처(납품하는 곳) Sale</summary>
internal sealed record Partner(
    long Id,
    PartnerKind Kind,
    string Name,
    string BusinessNumber,
    string Representative,
    string Phone,
    string Address,
    string Notes,
    bool IsActive,
    string Mobile = "",            // 휴대폰
    string Fax = "",
    string Email = "",
    string ManagerName = "",       // 담당자
    string ManagerPhone = "",
    string BusinessType = "",      // 업태
    string BusinessItem = "",      // 종목(=품목)
    string ZipCode = "",           // 우편번호
    string AddressDetail = "",     // 상세주소
    string LicenseImage = "",      // 사업자등록증 이미지 파일명(data/license에 보관)
    string SubBusinessNo = "",     // 종사업장번호(주 사업장 외 사업장, 보통 본점=0)
    string Corners = "",           // 자체 단가표 품목 — 줄바꿈·쉼표 구분
    string Email2 = "")            // 두 번째 메일 주소
{
    /// <summary>
    /// Splits on CR, LF and comma, trims each entry and drops empty ones. Duplicates are removed
    /// ignoring case, keeping the first spelling and the original order. For example, "Apple,
    /// pear\r\napple" gives ["Apple", "pear"]. Null or whitespace gives an empty list.
    /// </summary>
    internal static IReadOnlyList<string> CornerList(string? corners)
    {
        if (string.IsNullOrWhiteSpace(corners))
            return Array.Empty<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();
        foreach (var raw in corners.Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (seen.Add(raw))
                list.Add(raw);
        return list;
    }

    /// <summary>
    /// Produces the stored one-per-line form. A name that contains a comma is split into separate
    /// entries.
    /// </summary>
    internal static string CornerText(IEnumerable<string> names) => string.Join("\n", CornerList(string.Join("\n", names)));

    internal IReadOnlyList<string> CornerNames => CornerList(Corners);
}
