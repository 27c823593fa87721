namespace JalvaTec;

/// <summary>매출처 하나의 매출 통계: 최근 기간 매출액, 첫·마지막 매출일(기간과 상관없이).</summary>
internal sealed record PartnerSaleStat(long PartnerId, decimal RecentSales, DateTime? FirstSale, DateTime? LastSale);
