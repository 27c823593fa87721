namespace JalvaTec;

/// <summary>
/// 지금 만들 매입표와 같은 품목을 예전에 어떤 단가로 냈는지 알려 주는 규칙.
/// 경고만 하고 저장은 그대로 됩니다.
/// </summary>
internal static class PurchaseRise
{
    public const string SettingKey = "purchase.rise_warn_pct";
    public const decimal DefaultPercent = 10m;

    /// <summary>경고 칸의 바탕색.</summary>
    public static readonly System.Drawing.Color Back = System.Drawing.Color.FromArgb(255, 237, 213);
    public static readonly System.Drawing.Color SelectionBack = System.Drawing.Color.FromArgb(253, 186, 116);
    public static readonly System.Drawing.Color Fore = System.Drawing.Color.FromArgb(154, 52, 18);

    /// <summary>설정: 단가가 이 퍼센트 이상 오르면 경고. 0이면 끔.</summary>
    internal static decimal Percent(AppDb db)
    {
        var v = decimal.TryParse(db.GetSetting(SettingKey, DefaultPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d)
            ? d : DefaultPercent;
        // An unparsable setting falls back to 10, and the value is held to 0 to 99.
        return Math.Clamp(v, 0m, 99m);
    }

    /// <summary>
    /// Uses the same 0 to 99 range as Percent, so saved and read values match.
    /// </summary>
    internal static void SavePercent(AppDb db, decimal value)
        => db.SaveSetting(SettingKey, Math.Clamp(value, 0m, 99m).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// 비교할 예전 단가.
    /// 같은 매입처의 직전 매입을 먼저 보고, 없으면 그 품목을 어느 매입처에서든 마지막으로 낸 값,
    /// 그것도 없으면 품목 고정 원가. 모두 없으면 null — 기준이 없는 첫 입력에 경고를 띄우지 않습니다.
    /// </summary>
    internal sealed record Basis(decimal Price, DateTime Day, string Source);

    internal static Basis? Find(AppDb db, long partnerId, long productId, string name, DateTime date, long excludeTxId)
    {
        name = name.Trim();
        // The name is trimmed first, so a blank name with no product id finds no basis.
        if (productId <= 0 && name.Length == 0) return null;
        if (partnerId > 0)
        {
            var own = db.GetPriorPurchasePrice(partnerId, productId, name, date, excludeTxId);
            if (own != null) return new Basis(own.Value.Price, own.Value.Date, "이 매입처 직전 매입");
        }
        // Partner id 0 widens the lookup to any supplier for the same product.
        var any = db.GetPriorPurchasePrice(0, productId, name, date, excludeTxId);
        if (any != null) return new Basis(any.Value.Price, any.Value.Date, "다른 매입처 포함 직전 매입");
        // 매입 기록이 없으면 품목 고정 원가를 쓴다. 기준일이 없는 출처다.
        var cost = productId > 0 ? ProductFixedCost.Load(db, productId) : 0m;
        // MinValue marks a source with no date, and Warning then leaves the date out.
        return cost > 0m ? new Basis(cost, DateTime.MinValue, "품목 고정 원가") : null;
    }

    /// <summary>
    /// 경고 문구. 경고 대상이 아니면 빈 문자열.
    /// 명세서 원본 단가끼리 비교합니다.
    /// </summary>
    internal static string Warning(Basis? basis, decimal price, decimal percent, bool isReturn)
    {
        // Zero percent turns warnings off. Returns and nonpositive prices never warn.
        if (basis == null || percent <= 0 || isReturn || price <= 0 || basis.Price <= 0) return "";
        var diff = price - basis.Price;
        var rate = diff / basis.Price;
        // The check is inclusive: basis 1000, price 1100 and percent 10 give rate 0.1, which warns
        // and shows 10%.
        if (rate * 100m < percent) return "";
        var when = basis.Day == DateTime.MinValue ? "" : $"({basis.Day:yyyy-MM-dd}) ";
        return $"매입 단가가 {rate:0.#%} 올랐습니다.\n"
             + $"비교 기준: {basis.Source} {when}{UiHelpers.Money(basis.Price)}원 → 지금 {UiHelpers.Money(price)}원 (+{UiHelpers.Money(diff)}원)\n"
             + $"명세서 단가끼리 비교합니다(상장수수료 뺌). 저장은 그대로 됩니다.\n"
             + $"경고 기준 {percent:0.#}%는 환경설정 › 마진 설정에서 바꿉니다(0 = 끔).";
    }
}
