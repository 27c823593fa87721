/*
 * Shares each product's latest direct date across its group. First it finds the newest date per
 * group key, then gives that date to every product with the same key. Products that have no date
 * of their own still get one this way.
 */
namespace JalvaTec;

internal static class ProductGroupConversion
{
    public static Dictionary<long, DateTime> BuildGroupLastDates(
        IReadOnlyList<Product> products,
        IReadOnlyDictionary<long, DateTime> directLastDates)
    {
        var byTarget = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var product in products)
        {
            if (!directLastDates.TryGetValue(product.Id, out var lastDate))
                continue;
            var target = Key(product);
            if (target.Length == 0)
                continue;
            // Only a strictly later date replaces the stored one, so equal dates leave the entry
            // unchanged.
            if (!byTarget.TryGetValue(target, out var latest) || lastDate > latest)
                byTarget[target] = lastDate;
        }

        var result = new Dictionary<long, DateTime>();
        // The second pass covers all products again, not only those with direct dates.
        foreach (var product in products)
        {
            var target = Key(product);
            if (target.Length > 0 && byTarget.TryGetValue(target, out var lastDate))
                result[product.Id] = lastDate;
        }
        return result;
    }

    private static string Key(Product product)
    {
        var name = product.StandardName.Trim();
        var measure = product.NominalQuantityInBase > 0m
            && PackageMeasure.NormalizeBaseUnit(product.BaseUnit).Length > 0
                ? PackageMeasure.Resolve(product.NominalQuantityInBase, product.BaseUnit, product.Spec, product.Unit)
                : null;
        // The key holds the trimmed name and the base unit but not the quantity. So "양파" at 500 g
        // and "양파" at 20 kg share the key "양파" + "kg". An empty key excludes the product.
        return name.Length > 0 && measure.HasValue
            ? name + "\u001F" + measure.Value.BaseUnit
            : "";
    }
}
