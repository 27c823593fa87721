namespace JalvaTec;

/// <summary>품목 최근 판매요약(바로장부 LoadProductSaleStats 집계치 1행).</summary>
internal sealed record ProductSaleStat(DateTime LastSale, int Freq90, decimal Qty365, decimal Amount365);
