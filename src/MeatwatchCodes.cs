using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 이력관리 Excel 양식의 코드와 서식. 새 코드가 생기면 이 파일을 먼저 고친다.
/// </summary>
internal static class MeatwatchCodes
{
    /// <summary>양식의 워크시트 이름.</summary>
    public const string SheetName = "Sheet1";

    public const string TradeSale = "매출";      // 양식의 거래구분 ← 판매장부
    public const string TradePurchase = "매입";   // 양식의 거래구분 ← 매입장부
    public const string ReturnNormal = "N";       // 반품 아님
    public const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// With BizNo, " 123-45-67890 " becomes "1234567890"; a null input gives "".
    /// </summary>
    public const bool BizNoDigitsOnly = true;     // 매입처 사업자등록번호 열에는 하이픈 없이 숫자만 들어간다.

    /// <summary>등록기한(일).</summary>
    public const int DeadlineBusinessDays = 5;

    /// <summary>양식에 적는 원장번호 — 내부 ID 숫자 그대로다.</summary>
    public static string Number(long ledgerId) => ledgerId.ToString(CultureInfo.InvariantCulture);

    /// <summary>사업자등록번호 자리에는 숫자만 남긴다.</summary>
    public static string BizNo(string raw) => new string((raw ?? "").Trim().Where(char.IsAsciiDigit).ToArray());

    /// <summary>
    /// The order and count (14) must match the cells built in MeatwatchFile.Rows. The "\n" breaks
    /// become spaces in the CSV header.
    /// </summary>
    public static readonly string[] Headers =
    [
        "매입.매출일자", "매입.매출번호", "거래구분", "반품구분", "매입.매출처\n사업자등록번호 또는 교부번호",
        "매입.매출처명", "매입.매출처\n대표자명", "입출고창고\n사업자등록번호", "입출고연계\n번호",
        "이력번호", "부위코드", "부위명(제품명)", "매입.매출\n수량(박스)", "매입.매출\n중량(Kg)",
    ];

    /// <summary>중량(Kg)을 대조할 때 허용하는 차이.</summary>
    public const decimal WeightToleranceKg = 0.1m;
}
