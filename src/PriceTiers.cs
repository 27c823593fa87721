/*
 * Stores tiered sale prices per product and a tier assignment per partner as individual settings,
 * and resolves a partner's sale price for a product. Tiers run 1..Count; 0 means no tier or no
 * price. Product keys take the form prefix, tier, dot, product id, and partner keys take the form
 * prefix plus partner id. Missing, unparseable or out-of-range values read as 0 (or are skipped),
 * and saving 0 stores an empty string. SalePrice chains PartnerTier and Load.
 */
using System.Globalization;

namespace JalvaTec;

static class PriceTiers
{
    public const int Count = 3;
    const string ProductPrefix = "pricing.tier_sale.";
    const string PartnerPrefix = "pricing.partner_tier.";

    internal static string ProductKey(int tier, long productId)
        => $"{ProductPrefix}{tier}.{productId.ToString(CultureInfo.InvariantCulture)}";

    static string PartnerKey(long partnerId)
        => PartnerPrefix + partnerId.ToString(CultureInfo.InvariantCulture);

    public static decimal Load(AppDb db, long productId, int tier)
    {
        if (productId <= 0 || tier < 1 || tier > Count
            || !decimal.TryParse(db.GetSetting(ProductKey(tier, productId), ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var price)
            || price <= 0)
            return 0;
        return price;
    }

    public static Dictionary<long, decimal[]> LoadAll(AppDb db)
    {
        var all = new Dictionary<long, decimal[]>();
        foreach (var (key, value) in db.GetSettingsWithPrefix(ProductPrefix))
        {
            var rest = key[ProductPrefix.Length..];
            var dot = rest.IndexOf('.');
            // NumberStyles.None rejects signs and whitespace in the tier part.
            if (dot <= 0 || !int.TryParse(rest[..dot], NumberStyles.None, CultureInfo.InvariantCulture, out var tier) || tier < 1 || tier > Count)
                continue;
            if (!long.TryParse(rest[(dot + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out var productId) || productId <= 0
                || ProductKey(tier, productId) != key
                || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price <= 0)
                continue;
            // Arrays have Count + 1 slots so the tier indexes directly and slot 0 stays 0; the key
            // "pricing.tier_sale.2.15" sets all[15][2].
            if (!all.TryGetValue(productId, out var prices)) all[productId] = prices = new decimal[Count + 1];
            prices[tier] = price;
        }
        return all;
    }

    public static Dictionary<long, int> PartnerTiers(AppDb db)
    {
        var tiers = new Dictionary<long, int>();
        foreach (var (key, value) in db.GetSettingsWithPrefix(PartnerPrefix))
        {
            if (long.TryParse(key[PartnerPrefix.Length..], NumberStyles.None, CultureInfo.InvariantCulture, out var partnerId) && partnerId > 0
                && PartnerKey(partnerId) == key
                && int.TryParse(value, out var tier) && tier >= 1 && tier <= Count)
                tiers[partnerId] = tier;
        }
        return tiers;
    }

    public static void Save(AppDb db, long productId, int tier, decimal value)
    {
        if (productId <= 0 || tier < 1 || tier > Count || value < 0 || value > 999999999)
            throw new ArgumentOutOfRangeException(nameof(value));
        var key = ProductKey(tier, productId);
        // A price of 0 is written as "", which Load reads back as 0.
        var text = value > 0 ? value.ToString(CultureInfo.InvariantCulture) : "";
        // Only writes when the stored text differs.
        if (db.GetSetting(key, "") != text) db.SaveSetting(key, text);
    }

    public static int PartnerTier(AppDb db, long partnerId)
    {
        if (partnerId <= 0 || !int.TryParse(db.GetSetting(PartnerKey(partnerId), ""), out var tier) || tier < 1 || tier > Count)
            return 0;
        return tier;
    }

    public static void SetPartnerTier(AppDb db, long partnerId, int tier)
    {
        if (partnerId <= 0 || tier < 0 || tier > Count)
            throw new ArgumentOutOfRangeException(nameof(tier));
        // Tier 0 clears the assignment by storing "".
        var text = tier > 0 ? tier.ToString(CultureInfo.InvariantCulture) : "";
        if (db.GetSetting(PartnerKey(partnerId), "") != text) db.SaveSetting(PartnerKey(partnerId), text);
    }

    public static decimal? SalePrice(AppDb db, long partnerId, long productId)
    {
        var tier = PartnerTier(db, partnerId);
        // Returns null when the partner has no tier or the product id is not positive, and also
        // when no positive price is stored for that tier.
        if (tier == 0 || productId <= 0) return null;
        var price = Load(db, productId, tier);
        return price > 0 ? price : null;
    }
}
