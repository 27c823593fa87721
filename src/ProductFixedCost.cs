using System.Globalization;

namespace JalvaTec;

/// <summary>품목 고정 매입 원가(pricing.fixed_cost.품목id). 0·없음 = 고정 안 함 — 그때는 매입 기록을 따른다.</summary>
internal static class ProductFixedCost
{
    private const string Prefix = "pricing.fixed_cost.";

    /// <summary>고정 원가가 바뀌었다 — 추천가를 보이는 화면이 다시 계산한다.</summary>
    public static event Action<AppDb>? Changed;

    internal static string Key(long productId) => Prefix + productId.ToString(CultureInfo.InvariantCulture);

    public static decimal Load(AppDb db, long productId) =>
        productId > 0 && decimal.TryParse(db.GetSetting(Key(productId), ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0 ? v : 0m;

    /// <summary>price가 0 이하면 고정을 푼다.</summary>
    public static void Save(AppDb db, long productId, decimal price)
    {
        if (productId <= 0) return;
        var text = price > 0 ? price.ToString(CultureInfo.InvariantCulture) : "";
        if (db.GetSetting(Key(productId), "") == text) return;
        db.SaveSetting(Key(productId), text);
        Changed?.Invoke(db);
    }
}
