namespace JalvaTec;

/// <summary>
/// 판매 원가 계산에 사용하는 매입 이력 한 건.
/// </summary>
internal sealed record PurchaseCostInfo(
    decimal EffectiveUnitCost,
    decimal PurchaseUnitPrice,
    decimal CommissionRate,
    DateTime Date);

/// <summary>
/// 판매 제품과 같은 상품군의 매입 이력.
/// 원가 절대값이 아니라 상품군 대표 단위 증분으로 비교하기 위해 수량·단위를 보존합니다.
/// </summary>
internal sealed record GroupPurchaseCostInfo(
    decimal EffectiveUnitCost,
    decimal PurchaseUnitPrice,
    decimal CommissionRate,
    decimal SourceCommissionPerUnit,
    DateTime Date,
    long SourceProductId,
    string SourceProductName,
    string SourceSpec,
    string SourceUnit,
    decimal SourceQuantity,
    decimal TargetQuantity,
    string BaseUnit,
    string GroupName)
{
    /// <summary>
    /// Returns 0 when SourceQuantity is zero or negative, so decimal division never throws
    /// DivideByZeroException. For example, SourceQuantity 500 and TargetQuantity 1000 give a ratio
    /// of 2.
    /// </summary>
    public decimal ConversionRatio => SourceQuantity > 0 ? TargetQuantity / SourceQuantity : 0m;
}

/// <summary>
/// 품목별 마진율 규칙에서 계산된 목표 가격의 원가·마진 스냅샷.
/// </summary>
internal sealed record MarginRecommendation(
    decimal Cost,
    decimal RecommendedPrice,
    decimal TargetRate,
    decimal MinimumRate,
    decimal ActualRate,
    string RuleSource,
    string CostSource,
    decimal PurchaseUnitPrice = 0,
    string CostNotice = "");
