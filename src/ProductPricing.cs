namespace JalvaTec;

/// <summary>품목 하나의 가격 정책을 읽고 쓴다 — 고정 매입가·고정 매출가(품목 기본 단가로 고정),
/// 품목 이익률 규칙(margin_rules의 매출처 0 × 이 품목 줄).</summary>
internal static class ProductPricing
{
    public static ProductPricingChoice Load(AppDb db, long productId)
    {
        if (productId <= 0) return new ProductPricingChoice(false, false, null, null);
        var rule = db.GetMarginRules().FirstOrDefault(r => r.PartnerId == 0 && r.ProductId == productId);
        return new ProductPricingChoice(ProductFixedCost.Load(db, productId) > 0, ProductFixedSale.Load(db, productId) > 0,
            rule?.TargetRate, rule?.MinimumRate);
    }

    /// <summary>
    /// 고정은 저장된 품목의 기본 매입가·판매가로 건다. 0원 칸은 고정하지 않고 false를 돌려준다.
    /// rates가 참이면 이익률도 맞춘다: 둘 다 비면 품목 규칙을 지우고, 하나만 비면 전체 기본값으로 채운다.
    /// </summary>
    public static bool Apply(AppDb db, long productId, ProductPricingChoice choice, bool rates)
    {
        var product = productId > 0 ? db.GetProduct(productId) : null;
        if (product is null) return true;
        bool ok = !(choice.FixPurchase && product.DefaultPurchasePrice <= 0) && !(choice.FixSale && product.DefaultSalePrice <= 0);
        ProductFixedCost.Save(db, productId, choice.FixPurchase ? product.DefaultPurchasePrice : 0m);
        ProductFixedSale.Save(db, productId, choice.FixSale ? product.DefaultSalePrice : 0m);
        if (!rates) return ok;
        var own = db.GetMarginRules().FirstOrDefault(r => r.PartnerId == 0 && r.ProductId == productId);
        if (choice.TargetRate is null && choice.MinimumRate is null)
        {
            if (own is not null) db.DeleteMarginRule(own.Id);
            return ok;
        }
        var basis = db.ResolveMarginRule(0, 0);
        var rule = new MarginRule(own?.Id ?? 0, 0, productId, choice.TargetRate ?? basis.TargetRate,
            choice.MinimumRate ?? basis.MinimumRate, own?.Memo is { Length: > 0 } memo ? memo : "품목 수정", DateTime.Now);
        if (own is null || own.TargetRate != rule.TargetRate || own.MinimumRate != rule.MinimumRate) db.SaveMarginRule(rule);
        return ok;
    }
}
