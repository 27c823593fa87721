/*
 * Keeps short price memos per product and tier as one JSON list stored in a single setting, and
 * picks the memo to show on a given date for a partner. Reads go through Load, which reparses only
 * when the stored string changes. Writes go through Changed, either by Mutate inside the
 * database's atomic update or by handing AddInside's transform to a caller's own update. Memos
 * come from price changes (FromChanges) or from an applied discount, and For prefers the discount
 * text.
 */
using System.Text.Json;

namespace JalvaTec;

static class PriceNotes
{
    const string Key = "pricing.notes";
    internal const string DaysKey = "pricing.notes_days";
    internal const int DefaultDays = 14;
    static string? _cacheRaw;
    /// <summary>
    /// Shared across callers and replaced whole on each reparse; it pairs with _cacheRaw so a
    /// matching raw string returns this same list.
    /// </summary>
    static List<Note> _cache = [];

    internal sealed record Note(string Id, long ProductId, int Tier, string Text, DateTime From, DateTime To, DateTime Created);

    /// <summary>
    /// Missing or unparseable values give 0, and parsed values are clamped to 0..365, so 400
    /// becomes 365.
    /// </summary>
    internal static int Days(AppDb db)
        => int.TryParse(db.GetSetting(DaysKey, "0"), out var days) ? Math.Clamp(days, 0, 365) : 0;

    internal static List<Note> Load(AppDb db)
    {
        var raw = db.GetSetting(Key, "");
        if (raw == _cacheRaw) return _cache;
        var notes = Parse(raw);
        _cacheRaw = raw;
        _cache = notes;
        return notes;
    }

    static List<Note> Parse(string raw)
    {
        try
        {
            // An empty string, a JSON null or malformed JSON all yield an empty list, which
            // matches the empty string Changed writes when nothing is kept.
            return raw.Length != 0 ? JsonSerializer.Deserialize<List<Note>>(raw) ?? [] : [];
        }
        catch (JsonException) { return []; }
    }

    static void Mutate(AppDb db, Func<List<Note>, bool> change)
        => db.UpdateSettingAtomic(Key, raw => Changed(raw, change));

    // 끝난 지 30일이 지난 메모는 저장할 때 정리한다.
    static string Changed(string raw, Func<List<Note>, bool> change)
    {
        var list = Parse(raw);
        // When the callback reports no change, the original string is returned so the stored text
        // is not reserialized.
        if (!change(list)) return raw;
        var kept = list.Where(n => n.To.Date >= DateTime.Today.AddDays(-30))
            .OrderBy(n => n.From).ThenBy(n => n.Created).ToList();
        // An empty list is stored as "" rather than "[]".
        return kept.Count != 0 ? JsonSerializer.Serialize(kept) : "";
    }

    /// <summary>
    /// Returns the setting key and a transform so a caller can fold the additions into its own
    /// atomic settings update; if keep filters out every note, the transform returns the raw string
    /// unchanged.
    /// </summary>
    internal static (string Key, Func<string, string> Change) AddInside(IReadOnlyCollection<Note> notes, Func<long, bool>? keep = null)
        => (Key, raw =>
        {
            IReadOnlyCollection<Note> add = keep != null ? notes.Where(n => keep(n.ProductId)).ToList() : notes;
            return add.Count != 0 ? Changed(raw, list => AddTo(list, add)) : raw;
        });

    static bool AddTo(List<Note> list, IReadOnlyCollection<Note> notes)
    {
        // A new note replaces any stored note with the same product and tier, so each pair keeps
        // at most the incoming version.
        list.RemoveAll(o => notes.Any(n => n.ProductId == o.ProductId && n.Tier == o.Tier));
        list.AddRange(notes);
        return true;
    }

    internal static List<Note> FromChanges(IEnumerable<PriceCenter.Change> changes, DateTime from, int days)
    {
        if (days <= 0) return [];
        return changes
            .Where(c => c.Old > 0 && c.New > 0 && c.Old != c.New)
            .GroupBy(c => (c.ProductId, c.Target))
            .Select(g => g.Last())
            .Select(c => new Note(
                Guid.NewGuid().ToString("N")[..12],
                c.ProductId,
                c.Target,
                $"{(c.New > c.Old ? "인상" : "인하")}({from:M/d}부터)",
                from.Date,
                from.Date.AddDays(days - 1),
                DateTime.Now))
            .ToList();
    }

    internal static void Add(AppDb db, IReadOnlyCollection<Note> notes)
    {
        if (notes.Count == 0) return;
        Mutate(db, list => AddTo(list, notes));
    }

    internal static void Remove(AppDb db, string id)
        => Mutate(db, list => list.RemoveAll(n => n.Id == id) > 0);

    internal static string? ChangeNote(AppDb db, DateTime date, long partnerId, long productId)
    {
        if (productId <= 0) return null;
        var notes = Load(db);
        if (notes.Count == 0) return null;
        // With no partner the tier is 0, so only notes with tier 0 (notes for all partners) match.
        var tier = partnerId > 0 ? PriceTiers.PartnerTier(db, partnerId) : 0;
        return notes
            .Where(n => n.ProductId == productId && date.Date >= n.From.Date && date.Date <= n.To.Date && (n.Tier == 0 || n.Tier == tier))
            .OrderByDescending(n => n.Tier)
            .ThenByDescending(n => n.Created)
            .FirstOrDefault()?.Text;
    }

    internal static string? DiscountNote(PriceDiscounts.Discount d)
    {
        if (d.NoMemo) return null;
        if (d.Memo.Trim().Length > 0) return d.Memo.Trim();
        return d.How switch
        {
            PriceDiscounts.Kind.Percent => $"행사 {d.Value:0.##}% 할인(~{d.To:M/d})",
            PriceDiscounts.Kind.Amount => $"행사 {PriceCenter.Money(d.Value)}원 할인(~{d.To:M/d})",
            _ => $"행사 특가(~{d.To:M/d})"
        };
    }

    internal static string? For(AppDb db, DateTime date, long partnerId, long productId, PriceDiscounts.Discount? applied)
        => (applied != null ? DiscountNote(applied) : null) ?? ChangeNote(db, date, partnerId, productId);
}
