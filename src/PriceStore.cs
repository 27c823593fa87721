using System;

namespace JalvaTec;

/// <summary>
/// PO(발주서) 품목 연결: 품목 ID, 환산 계수, 출처(원격·로컬) 서명.
/// </summary>
internal sealed record PoProductLink(
    long ProductId, decimal Factor, string RemoteSignature, string LocalSignature);

/// <summary>PO 단가 이력 한 줄(매입/매출 합집합).</summary>
internal sealed record PriceHistoryRow(
    string Kind, DateTime Date, long PartnerId, string PartnerName,
    long ProductId, string ProductName, string Unit,
    string Origin, decimal Quantity, decimal UnitPrice, decimal Amount,
    string SourceKey);

/// <summary>
/// PO 출력 시 공급업자(SHIPPER) 이름을 상호에 덧붙여 인쇄할지의 사용자 선택(전역 설정).
/// 기본값 켬(1).
/// </summary>
internal static class ShipperPrintSettings
{
    internal const string Key = "statement.print_shipper";

    /// <summary>
    /// Only a stored "0", after trimming, turns this off. A missing key defaults to "1", and any
    /// other value also reads as on.
    /// </summary>
    public static bool On(AppDb db) =>
        db.GetSetting(Key, "1").Trim() != "0";

    public static void Set(AppDb db, bool on) => db.SaveSetting(Key, on ? "1" : "0");

    /// <summary>
    /// 인쇄용 표시명. SHIPPER가 지정돼 있고 상호에 포함되지 않았으면 "상호 (공급업자)",
    /// 이미 포함돼 있거나 미지정이면 상호 그대로를 돌려준다.
    /// </summary>
    public static string NameWithShipper(string? name, string? shipper)
    {
        string sh = (shipper ?? "").Trim();
        string n = name ?? "";
        // The case-insensitive containment check keeps the shipper from printing twice, e.g. name
        // "Kim Trading" with shipper "kim" returns "Kim Trading".
        if (sh.Length == 0 || n.Contains(sh, StringComparison.OrdinalIgnoreCase)) return n;
        return n + " (" + sh + ")";
    }
}
