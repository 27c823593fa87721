/*
 * Computes a recommended sale price for a line. It resolves the most specific margin rule for
 * partner and product, then finds a unit cost from the product's fixed cost, the latest purchase,
 * or a converted purchase within the product group, in that order. It raises the cost to the
 * rule's target margin and rounds up to the configured unit. The same MarginRecommendation feeds
 * the static helpers that colour the actual rate, build the tooltip and warn about selling below
 * cost. Only GetRoundingUnit and Recommend read the database.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 추천 매출단가 — 원가(품목별 고정 원가 → 최근 매입 → 같은 품목그룹의 매입을 규격으로 환산)에
/// 이익률 규칙(매출처 × 품목, 가장 자세한 규칙)의 목표 이익률을 얹어 반올림 단위로 올린다.
/// 이익률 색·툴팁과 원가보다 낮게 파는 경고도 여기서 정한다.
/// </summary>
internal sealed class MarginPricingService
{
    public const string RoundingUnitKey = "pricing.rounding_unit";
    public const decimal DefaultRoundingUnit = 10m;
    public static readonly Color BelowCostBack = Color.FromArgb(254, 226, 226);
    public static readonly Color BelowCostSelectionBack = Color.FromArgb(252, 165, 165);
    public static readonly Color BelowCostFore = Color.FromArgb(153, 27, 27);

    private readonly AppDb _db;

    public MarginPricingService(AppDb db) => _db = db;

    /// <summary>추천가 반올림 단위(원). 설정이 없거나 0 이하면 10원.</summary>
    public decimal GetRoundingUnit() =>
        decimal.TryParse(_db.GetSetting(RoundingUnitKey, ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var unit) && unit > 0
            ? unit : DefaultRoundingUnit;

    /// <summary>단위의 배수로 올린다(원가 아래로 내려가지 않게). 단위가 0 이하면 원 단위로 올린다.</summary>
    public static decimal RoundRecommendedPrice(decimal price, decimal unit)
    {
        // Non-positive prices give 0. Example: 973.33 with unit 10 gives ceiling(97.333) × 10 =
        // 980.
        if (price <= 0) return 0m;
        if (unit <= 0) unit = 1m;
        return Math.Ceiling(price / unit) * unit;
    }

    /// <param name="productId">연결된 품목(손으로 고친 줄은 0 — 이름으로 찾는다).</param>
    /// <param name="unitPrice">지금 적힌 매출 단가(0이면 실제 이익률 없음).</param>
    /// <param name="hintProductId">품목그룹 환산에 쓸 줄의 품목.</param>
    public MarginRecommendation Recommend(long partnerId, long productId, string name, string spec, string grade, string unit,
        decimal unitPrice, long hintProductId, string origin)
    {
        // When the line has no linked product, the hint product's rule is used instead; partnerId
        // is passed through as given.
        var rule = _db.ResolveMarginRule(partnerId, productId > 0 ? productId : hintProductId);
        var ruleSource = RuleSource(rule);
        decimal cost = 0m, purchase = 0m;
        string costSource = "", notice = "";
        var fixedCost = productId > 0 ? ProductFixedCost.Load(_db, productId) : 0m;
        if (fixedCost > 0)
        {
            // The fixed cost serves as both effective cost and purchase price, so the tooltip
            // shows no separate purchase-price line.
            cost = purchase = fixedCost;
            costSource = "품목별 고정 원가";
        }
        else if (_db.GetLatestEffectivePurchaseCost(productId, name, spec, grade, unit, origin) is { } last && last.EffectiveUnitCost > 0)
        {
            cost = last.EffectiveUnitCost;
            purchase = last.PurchaseUnitPrice;
            costSource = $"최근 매입 {last.Date:M/d}";
        }
        else if (_db.GetLatestConvertibleGroupPurchaseCost(productId, hintProductId, name, origin, spec, grade, unit) is { } group
                 && group.EffectiveUnitCost > 0)
        {
            cost = group.EffectiveUnitCost;
            purchase = group.PurchaseUnitPrice;
            costSource = $"품목그룹 '{group.GroupName}' 환산 {group.Date:M/d}";
            notice = $"{group.SourceProductName} {group.SourceSpec} 매입가를 {group.TargetQuantity:0.##}{group.BaseUnit} 기준으로 환산했습니다.";
        }
        if (cost <= 0)
            return new MarginRecommendation(0m, 0m, rule.TargetRate, rule.MinimumRate, decimal.MinValue, ruleSource, "매입 기록 없음");
        // Grosses cost up so that (price − cost) / price equals the target: cost 730 at 25% gives
        // 973.33, then 980 with unit 10. A target of 100% or more would divide by zero or turn
        // negative, so no price is given.
        var price = rule.TargetRate < 100m ? RoundRecommendedPrice(cost / (1 - rule.TargetRate / 100m), GetRoundingUnit()) : 0m;
        // decimal.MinValue marks that there is no current price; the colour and tooltip helpers
        // check for it.
        var actual = unitPrice > 0 ? (unitPrice - cost) / unitPrice * 100m : decimal.MinValue;
        return new MarginRecommendation(cost, price, rule.TargetRate, rule.MinimumRate, actual, ruleSource, costSource, purchase, notice);
    }

    /// <summary>
    /// Names the rule by which ids it carries; a rule with neither id is the global default.
    /// </summary>
    private static string RuleSource(MarginRule rule) =>
        rule.PartnerId > 0 && rule.ProductId > 0 ? "매출처·품목 규칙"
        : rule.PartnerId > 0 ? "매출처 규칙"
        : rule.ProductId > 0 ? "품목 규칙"
        : "전체 기본";

    /// <summary>실제 이익률 칸 바탕색 — 최소 미만 빨강, 목표 미만 노랑, 목표 이상 초록. 모르면 색 없음.</summary>
    public static Color RateBackColor(decimal actual, decimal minimum, decimal target) =>
        actual == decimal.MinValue || actual < -100m ? Color.Empty
        : actual < minimum ? Color.FromArgb(254, 226, 226)
        : actual < target ? Color.FromArgb(254, 249, 195)
        : Color.FromArgb(220, 252, 231);

    /// <summary>
    /// Uses the same thresholds as the background colour. The MinValue marker and rates under −100%
    /// get no colour; otherwise the colour marks below minimum, below target, or at or above
    /// target.
    /// </summary>
    public static Color RateForeColor(decimal actual, decimal minimum, decimal target) =>
        actual == decimal.MinValue || actual < -100m ? Color.Empty
        : actual < minimum ? Color.FromArgb(153, 27, 27)
        : actual < target ? Color.FromArgb(133, 77, 14)
        : Color.FromArgb(22, 101, 52);

    public static string Tooltip(MarginRecommendation r)
    {
        var lines = new List<string>();
        if (r.Cost > 0)
        {
            lines.Add($"원가 {r.Cost.ToString("#,0.##", CultureInfo.InvariantCulture)}원 ({r.CostSource})");
            // The purchase price is listed only when it differs from the effective cost used
            // above.
            if (r.PurchaseUnitPrice > 0 && r.PurchaseUnitPrice != r.Cost)
                lines.Add($"매입가 {r.PurchaseUnitPrice.ToString("#,0.##", CultureInfo.InvariantCulture)}원 + 수수료");
        }
        else lines.Add("원가: " + (r.CostSource.Length > 0 ? r.CostSource : "모름"));
        if (r.RecommendedPrice > 0) lines.Add($"추천가 {r.RecommendedPrice:#,0}원");
        lines.Add($"목표 이익률 {r.TargetRate:0.#}% · 최소 {r.MinimumRate:0.#}% ({r.RuleSource})");
        // The current-rate line needs both a current price and a known cost.
        if (r.ActualRate != decimal.MinValue && r.Cost > 0) lines.Add($"지금 단가의 이익률 {r.ActualRate:0.0}%");
        if (r.CostNotice.Length > 0) lines.Add("※ " + r.CostNotice);
        return string.Join("\n", lines);
    }

    /// <summary>원가보다 낮게 파는 매출 줄의 경고 문구. 반품·수량 음수·원가 모름·단가 0이면 "".</summary>
    public static string BelowCostWarning(MarginRecommendation? r, decimal price, decimal qty, bool isReturn)
    {
        // Example: cost 730, price 700, positive quantity gives a warning of 30 below cost.
        // Returns, negative quantities, unknown cost, zero price, or a price at or above cost give
        // empty text.
        if (r is null || r.Cost <= 0 || price <= 0 || isReturn || qty < 0 || price >= r.Cost) return "";
        return $"원가 {r.Cost.ToString("#,0.##", CultureInfo.InvariantCulture)}원보다 {(r.Cost - price).ToString("#,0.##", CultureInfo.InvariantCulture)}원 낮게 팝니다 ({r.CostSource})";
    }
}
