using System.Linq;

namespace JalvaTec;

/// <summary>
/// 유통이력 거래처 등록용 엑셀 생성.
/// 양식: [거래처] 시트, 헤더 2행(태그 + 한글 라벨), 컬럼 9개.
/// 유통업체 유형은 저장된 값에서 채우고 없으면 공란(사용자가 채움).
/// </summary>
internal static class PassPartnerExport
{
    /// <summary>
    /// Tag order sets the sheet's column order.
    /// </summary>
    static readonly (string Tag, string Label)[] Columns =
    {
        ("entrpsTyNm", "업체유형"),            // A 유통업체/소매업체/제조공장/음식점/재수출
        ("entrpsNm", "상호(성명)"),             // B
        ("bsnmNo", "사업자등록번호('-'제외)"),   // C
        ("servBsnmNo", "종사업장번호(4자리)"),   // D
        ("vhcleNo", "차량등록번호"),            // E
        ("bassAdres", "주소(판매장소)"),         // F
        ("rprsvNm", "대표자"),                  // G
        ("tlphonNo", "전화번호('-'제외)"),       // H
        ("rprsvMoblphonTelno", "휴대폰번호('-'제외)"), // I
    };

    /// <summary>
    /// Null gives an empty string.
    /// </summary>
    public static string DigitsOnly(string? s) =>
        new string((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    public static string FullAddress(Partner p)
    {
        var parts = new[] { p.Address?.Trim(), p.AddressDetail?.Trim() }
            .Where(x => !string.IsNullOrWhiteSpace(x));
        return string.Join(" ", parts).Trim();
    }

    public static List<string> MissingFields(Partner p, string tradeType)
    {
        var miss = new List<string>();
        // tradeType must not be null.
        if (tradeType.Trim().Length == 0) miss.Add("업체유형");
        if ((p.Name ?? "").Trim().Length == 0) miss.Add("상호");
        var needBizNo = tradeType == "유통업체" || tradeType == "유통업체(종사업장)" || tradeType == "소매업체"
                        || tradeType == "제조공장" || tradeType == "음식점" || tradeType == "재수출";
        // Only the listed trade types, matched exactly, need a business number, and it must have
        // exactly 10 digits after stripping, e.g. "123-45-67890" gives "1234567890".
        if (needBizNo && DigitsOnly(p.BusinessNumber).Length != 10) miss.Add("사업자등록번호");
        if (FullAddress(p).Length == 0) miss.Add("주소");
        return miss;
    }

    public sealed record ExportResult(string FilePath, int RowCount);

    public static ExportResult Build(AppDb db, IReadOnlyList<Partner> partners, string dir)
    {
        Directory.CreateDirectory(dir);
        var rows = new List<object[]>
        {
            // 1행 = 태그, 2행 = 한글 라벨
            Columns.Select(c => (object)c.Tag).ToArray(),
            Columns.Select(c => (object)c.Label).ToArray(),
        };
        foreach (var p in partners)
        {
            var tt = db.GetPartnerPassTradeType(p.Id);
            var biz = DigitsOnly(p.BusinessNumber);
            var sub = DigitsOnly(p.SubBusinessNo);
            // Values must follow the Columns order; column E (vehicle number) is always written
            // blank.
            rows.Add([
                tt, (p.Name ?? "").Trim(), biz, sub, "", FullAddress(p),
                (p.Representative ?? "").Trim(), DigitsOnly(p.Phone), DigitsOnly(p.Mobile)
            ]);
        }
        // The name has minute resolution, so two exports in the same minute get the same path.
        var path = Path.Combine(dir, $"유통이력_거래처등록_{DateTime.Now:yyyyMMdd_HHmm}.xlsx");
        MiniXlsx.Write(path, "거래처", rows, forceTextCells: false);
        // RowCount counts partners only, not the two header rows.
        return new ExportResult(path, partners.Count);
    }

    /// <summary>
    /// 유통 후보 = 활성 점포 거래처 중 이미 신고 이력이 있거나 유통업체 유형이 설정된 거래처.
    /// includeAllStores 이면 활성 점포 거래처 전수.
    /// </summary>
    public static List<Partner> Candidates(AppDb db, bool includeAllStores = false)
    {
        // 활성 점포 거래처군
        var stores = db.GetPartners(PartnerKind.Store).Where(x => x.IsActive).ToList();
        if (includeAllStores) return stores.OrderBy(x => x.Name).ToList();
        var reported = db.GetPassReports().Select(r => r.PartnerId).ToHashSet();
        // A store qualifies with a report or a non-blank trade type.
        return stores.Where(s => reported.Contains(s.Id) || db.GetPartnerPassTradeType(s.Id).Trim().Length > 0)
            .OrderBy(x => x.Name).ToList();
    }
}
