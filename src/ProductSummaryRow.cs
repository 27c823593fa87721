namespace JalvaTec;

/// <summary>품목별 거래현황 1건 — 매출 수량·금액, 매입 수량·금액, 매입 커미션 합계, 원산지·단위, 품목 ID, 수동 원가 수량·합계.</summary>
internal sealed record ProductSummaryRow(string Name, string Spec, decimal SaleQty, decimal SaleAmount, decimal PurchaseQty, decimal PurchaseAmount, decimal PurchaseCommission = 0m, string Origin = "", string Unit = "", long ProductId = 0, decimal ManualCostQty = 0m, decimal ManualCostTotal = 0m);
