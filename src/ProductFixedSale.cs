using System.Globalization;

namespace JalvaTec;

/// <summary>품목 고정 매출 단가(pricing.fixed_sale.품목id). 0·없음 = 고정 안 함. 단가 일괄 변경은 고정값도 따라 바꾼다.</summary>
internal static class ProductFixedSale
{
    private const string Prefix = "pricing.fixed_sale.";

    internal static string Key(long productId) => Prefix + productId.ToString(CultureInfo.InvariantCulture);

    public static decimal Load(AppDb db, long productId) =>
        productId > 0 && decimal.TryParse(db.GetSetting(Key(productId), ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;

    /// <summary>price가 0 이하면 고정을 푼다.</summary>
    public static void Save(AppDb db, long productId, decimal price)
    {
        if (productId <= 0) return;
        db.SaveSetting(Key(productId), price > 0 ? price.ToString(CultureInfo.InvariantCulture) : "");
    }
}
