namespace JalvaTec;

/// <summary>품목 수정 창에서 고른 가격 정책 — 매입·매출 단가 고정, 이 품목만의 목표·최소 이익률(null = 전체 설정을 따름).</summary>
internal sealed record ProductPricingChoice(bool FixPurchase, bool FixSale, decimal? TargetRate, decimal? MinimumRate);
