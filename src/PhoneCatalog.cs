/*
 * Gathers active products with their most-hit aliases, plus store and supplier names and phone
 * lists, and sends them as one catalog to the phone endpoint when something has changed.
 * PublishIfChangedAsync runs every builder, hashes the results with Hash, and compares that hash
 * with the hash and send time kept in settings. It sends when the hash differs or when seven days
 * have passed since the last send. _lastCheck limits checks to one per ten minutes unless force is
 * set.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

internal static class PhoneCatalog
{
    internal sealed record Item(string n, string u, string[] a);
    internal sealed record StorePhone(string n, string[] p, string[] l);
    internal const string HashKey = "phone.catalog_hash";
    internal const string SentKey = "phone.catalog_sent";
    internal const int MaxItems = 6000;
    internal static List<Item> Build(AppDb db)
    {
        // Maps each product id to at most 8 distinct trimmed raw names, ordered by hit count with
        // the most-hit first. Entries with a non-positive id or a blank name are dropped.
        Dictionary<long, string[]> aliases = db.GetItemAliases()
            .Where(a => a.ProductId > 0 && a.RawName.Trim().Length > 0)
            .GroupBy(a => a.ProductId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.HitCount)
                .Select(a => a.RawName.Trim()).Distinct().Take(8).ToArray());
        // Products sharing a trimmed name collapse to the first row the query returns. The list is
        // then culture-sorted and capped at MaxItems, and any alias equal to the product's own
        // name is removed.
        return db.GetActiveProducts("").Where(p => p.Name.Trim().Length > 0)
            .GroupBy(p => p.Name.Trim()).Select(g => g.First()).OrderBy(p => p.Name, StringComparer.CurrentCulture).Take(MaxItems)
            .Select(p => new Item(p.Name.Trim(), p.Unit.Trim(), aliases.TryGetValue(p.Id, out string[]? a)
                ? a.Where(x => x != p.Name.Trim()).ToArray() : []))
            .ToList();
    }

    internal static List<string> Stores(AppDb db) => Names(db, PartnerKind.Store);
    internal static List<string> Suppliers(AppDb db) => Names(db, PartnerKind.Supplier);

    /// <summary>
    /// Trims names, drops blanks and duplicates, sorts them by culture and keeps at most 3000.
    /// </summary>
    private static List<string> Names(AppDb db, PartnerKind kind) => PartnerEntryFilter.ForNewEntry(db.GetPartners(kind, ""))
        .Select(p => p.Name.Trim()).Where(n => n.Length > 0).Distinct()
        .OrderBy(n => n, StringComparer.CurrentCulture).Take(3000).ToList();

    internal static List<StorePhone> StorePhones(AppDb db) => Phones(db, PartnerKind.Store);

    internal static List<StorePhone> SupplierPhones(AppDb db) => Phones(db, PartnerKind.Supplier);

    private static List<StorePhone> Phones(AppDb db, PartnerKind kind)
    {
        // Extra contacts are grouped by partner id, and the lookup yields an empty sequence for a
        // partner that has none.
        System.Linq.ILookup<long, PartnerAppContact> extra = db.GetPartnerAppContacts().ToLookup(c => c.PartnerId);
        return PartnerEntryFilter.ForNewEntry(db.GetPartners(kind, "")).Where(p => p.Name.Trim().Length > 0)
            .GroupBy(p => p.Name.Trim())
            .Select(g =>
            {
                // Partners sharing a trimmed name merge their mobile, phone, manager phone and
                // extra contacts. Each number is reduced to digits and kept only if it has 9 to 11
                // digits and starts with 0. Duplicates keep the first label, and at most 10
                // entries remain. For example, "010-1234-5678" becomes "01012345678", which is 11
                // digits, so it is kept.
                List<(string phone, string label)> entries = g.SelectMany(p => new (string phone, string label)[]
                    {
                        (p.Mobile, p.Representative.Trim().Length > 0 ? p.Representative.Trim() : "휴대폰"),
                        (p.Phone, "전화"),
                        (p.ManagerPhone, p.ManagerName.Trim().Length > 0 ? p.ManagerName.Trim() : "담당자")
                    }.Concat(extra[p.Id].Select(c => (phone: c.Phone, label: c.Label.Trim().Length > 0 ? c.Label.Trim() : "연락처"))))
                    .Select(x => (phone: PhoneDigits(x.phone), label: x.label))
                    .Where(x => x.phone.Length >= 9 && x.phone.Length <= 11 && x.phone[0] == '0')
                    .DistinctBy(x => x.phone).Take(10).ToList();
                // p and l are parallel arrays: l[i] labels p[i]. Names left with no valid number
                // are dropped.
                return new StorePhone(g.Key, entries.Select(x => x.phone).ToArray(), entries.Select(x => x.label).ToArray());
            }).Where(x => x.p.Length > 0).OrderBy(x => x.n, StringComparer.CurrentCulture).Take(3000).ToList();
    }

    /// <summary>
    /// Keeps only ASCII digits; null gives an empty string.
    /// </summary>
    internal static string PhoneDigits(string? s) => new(((s ?? "").Where(char.IsAsciiDigit).ToArray()));

    internal static string Hash(List<Item> items, List<string> stores, List<StorePhone>? phones = null,
        List<string>? suppliers = null, List<StorePhone>? supplierPhones = null)
    {
        // The serialized shape depends on which optional lists are non-empty.
        string json = suppliers is { Count: > 0 } || supplierPhones is { Count: > 0 }
            ? JsonSerializer.Serialize(new { items, stores, phones, suppliers, supplierPhones })
            : phones is { Count: > 0 }
            ? JsonSerializer.Serialize(new { items, stores, phones })
            : JsonSerializer.Serialize(new { items, stores });
        // Keeps the first 32 hex characters, which are 128 bits of the SHA-256 digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant()[..32];
    }

    public static async Task<bool> PublishIfChangedAsync(AppDb db, DateTime now, bool force = false)
    {
        if (!force && now - _lastCheck < TimeSpan.FromMinutes(10)) return false;
        _lastCheck = now;
        List<Item> items = Build(db); List<string> stores = Stores(db); List<StorePhone> phones = StorePhones(db);
        List<string> suppliers = Suppliers(db); List<StorePhone> supplierPhones = SupplierPhones(db);
        string hash = Hash(items, stores, phones, suppliers, supplierPhones);
        // A missing or unparseable send time becomes MinValue, so the seven-day rule forces a
        // send.
        DateTime last = DateTime.TryParse(db.GetSetting(SentKey, ""), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime p) ? p : DateTime.MinValue;
        if (hash == db.GetSetting(HashKey, "") && now - last < TimeSpan.FromDays(7)) return false;
        using System.Text.Json.JsonDocument response = await PhoneLink.PostAsync(db, "/m/pc/catalog",
            new { items, stores, store_phones = phones, suppliers, supplier_phones = supplierPhones }, 30);
        // These settings are written only after PostAsync returns, so a post that throws leaves
        // the stored hash and send time unchanged.
        db.SaveSetting(HashKey, hash);
        db.SaveSetting(SentKey, now.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        return true;
    }

    /// <summary>
    /// Held per process and starts at MinValue, so the first call after a start always checks.
    /// </summary>
    static DateTime _lastCheck = DateTime.MinValue;
}
