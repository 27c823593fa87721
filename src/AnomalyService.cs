namespace JalvaTec;

/// <summary>이상치: 평소 대비 가격 편차(문서 8.4 이상치 알림)</summary>
internal static class AnomalyService
{
    public const int MinSamples = 3;
    public static readonly decimal DeviationRatio = 0.5m;

    /// <summary>평소 접수 단가 대비 50% 이상 벗어나는가. 표본이 적으면 판정하지 않는다.</summary>
    public static bool IsPriceOutlier(PriceStat stat, decimal price)
    {
        // Fewer than 3 samples, or a non-positive average or price, never counts as an outlier.
        if (stat.Count < MinSamples || stat.Avg <= 0 || price <= 0)
            return false;
        // For example, an average of 10,000 gives the band 5,000–15,000. Prices exactly on a bound
        // are not outliers.
        var low = stat.Avg * (1 - DeviationRatio);
        var high = stat.Avg * (1 + DeviationRatio);
        return price < low || price > high;
    }

    /// <summary>화면/리포트에 표시할 안내문 (벗어났을 때만)</summary>
    public static string PriceOutlierNote(PriceStat stat, decimal price)
    {
        if (!IsPriceOutlier(stat, price))
            return "";
        // For example, 16,000 against an average of 10,000 shows +60%. The format rounds to whole
        // percent.
        var pct = stat.Avg > 0 ? (price - stat.Avg) / stat.Avg * 100m : 0m;
        return $"평소 {UiHelpers.Money(stat.Avg)}원 → 이번 {UiHelpers.Money(price)}원 ({pct:+0;-0}%)";
    }

    /// <summary>수량×단가≠금액 같은 합계 불일치</summary>
    public static bool IsAmountMismatch(decimal qty, decimal price, decimal amount)
        => Math.Abs(qty * price - amount) > 1m;
}
