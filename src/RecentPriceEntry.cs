namespace JalvaTec;

/// <summary>거래처 최근단가 1건: 행 + (거래처도매반품 폴백 시 '반품' 표기).</summary>
internal sealed record RecentPriceEntry(RecentPriceRow Row, bool FromHistory);
