namespace JalvaTec;

/// <summary>단가추이 1행 — 한 월의 판매·매입 단가와 판매 단가 최저/최고(가격 범위).</summary>
internal sealed record PriceTrendRow(string Month, decimal SalePrice, decimal PurchasePrice, decimal SaleMin, decimal SaleMax);
