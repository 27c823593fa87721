namespace JalvaTec;

/// <summary>
/// 발주서 거래처 1행(SortNo로 순서 저장).
/// Enabled: '선택' 여부 / IncludeBalance: 잔액 포함 여부.
/// </summary>
internal sealed record PoVendor(
    long PartnerId, int SortNo, bool Enabled, bool IncludeBalance);

/// <summary>
/// 슬롯별 선택 품목(거래처 × 슬롯). SortNo는 슬롯 내 순서, Alias는 품명 별칭.
/// </summary>
internal sealed record PoVendorItem(
    long PartnerId, long ProductId, int SortNo, string Slot, string Alias = "");
