/*
 * Keeps discount rules as one JSON list in a settings value and decides which rule, if any, lowers
 * a unit price for a date, partner and product. Load reads the setting on every call but parses it
 * only when the raw text has changed. Upsert, Remove and SetOff all edit through Mutate, which
 * parses, changes and rewrites the list in one atomic settings update, sorted by start date and
 * then creation time. Apply walks that stored order, filters each rule with Matches, prices it
 * with Discounted and keeps the lowest result, so an earlier entry wins a tie.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 할인판매: 기간 안에서 표 단가 대신 다른 값을 쓰는 규칙. 모음은 settings 의
/// pricing.discounts 에 JSON으로 둔다.
///
/// 겹치면 손님에게 가장 낮은 가격, 그 다음은 목록에서 앞선 것(시작일, 만든 순)을 쓴다.
/// </summary>
internal static class PriceDiscounts
{
    private const string Key = "pricing.discounts";
    /// <summary>
    /// _cacheRaw and _cache are replaced together in Load. Starting from an empty string and an
    /// empty list lets an empty setting return the cache without parsing.
    /// </summary>
    private static string _cacheRaw = "";
    private static List<Discount> _cache = [];

    /// <summary>어느 거래처 급에 적용할지.</summary>
    internal enum Scope { All, Grade, Picked }
    /// <summary>어느 품목에 적용할지.</summary>
    internal enum ItemScope { All, Category, Picked }
    /// <summary>어떻게 깎는지.</summary>
    internal enum Kind { Percent, Amount, Price }

    /// <summary>
    /// Tiers and PartnerIds are read only for their matching PartnerScope, and Categories and
    /// ProductIds only for their matching ProductScope. Value is a percent, an amount to subtract,
    /// or a fixed price, depending on How.
    /// </summary>
    internal sealed record Discount(
        string Id,
        string Name,
        DateTime From,
        DateTime To,
        Scope PartnerScope,
        List<int> Tiers,
        List<long> PartnerIds,
        ItemScope ProductScope,
        List<string> Categories,
        List<long> ProductIds,
        Kind How,
        decimal Value,
        int RoundDown,
        bool Off,
        DateTime Created,
        string Memo = "",
        bool NoMemo = false);

    internal static string KindText(Discount d) => d.How switch
    {
        Kind.Percent => $"{d.Value:0.##}% 할인",
        Kind.Amount => PriceCenter.Money(d.Value) + "원 할인",
        _ => PriceCenter.Money(d.Value) + "원으로",
    };

    /// <summary>보기 줄의 상태 글씨.</summary>
    internal static string StatusText(Discount d, DateTime today)
    {
        // Off is checked first, so a switched-off rule reads as off even inside its dates. Dates
        // compare by day, so the To day still counts as running.
        if (d.Off) return "꺼짐";
        if (today.Date < d.From.Date) return "예정";
        if (today.Date > d.To.Date) return "끝남";
        return "진행 중";
    }

    internal static List<Discount> Load(AppDb db)
    {
        var raw = db.GetSetting(Key, "");
        // The cached list object itself is returned, so editing it in place would change what
        // later callers see.
        if (raw == _cacheRaw) return _cache;
        var list = Parse(raw);
        _cacheRaw = raw;
        _cache = list;
        return list;
    }

    private static List<Discount> Parse(string raw)
    {
        try
        {
            // An empty setting, malformed JSON or a JSON null all give an empty list instead of an
            // error.
            return raw.Length == 0 ? [] : JsonSerializer.Deserialize<List<Discount>>(raw) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>읽기→바꾸기→쓰기를 한 번에 묶어 한다.</summary>
    private static void Mutate(AppDb db, Func<List<Discount>, bool> change) =>
        db.UpdateSettingAtomic(Key, raw =>
        {
            var list = Parse(raw);
            // When change returns false the original text is written back unchanged. An emptied
            // list is stored as "", which Parse reads back as empty.
            if (!change(list)) return raw;
            return list.Count == 0
                ? ""
                : JsonSerializer.Serialize(list.OrderBy(d => d.From).ThenBy(d => d.Created).ToList());
        });

    internal static void Upsert(AppDb db, Discount d)
    {
        AppMode.EnsureWritable();
        if (d.To.Date < d.From.Date) throw new ArgumentException("종료일이 시작일보다 빠릅니다.");
        // Percent must be strictly between 0 and 100. Amount and Price must be above 0 and at most
        // 999,999,999.
        if (d.How == Kind.Percent && (d.Value <= decimal.Zero || d.Value >= 100m)
            || d.How != Kind.Percent && (d.Value <= decimal.Zero || d.Value > 999_999_999m))
            throw new ArgumentException(d.How == Kind.Percent ? "할인율은 0보다 크고 100보다 작아야 합니다." : "금액을 입력해 주세요.");
        // Set inside the callback so the log line can tell an edit from a new rule.
        var old = -1;
        Mutate(db, list =>
        {
            old = list.FindIndex(x => x.Id == d.Id);
            if (old >= 0) list[old] = d; else list.Add(d);
            return true;
        });
        db.LogActivity("품목", "할인 관리",
            $"{(old >= 0 ? "고침" : "새 할인")}: {d.Name} {d.From:yyyy-MM-dd}~{d.To:yyyy-MM-dd} {KindText(d)}");
    }

    internal static void Remove(AppDb db, string id)
    {
        AppMode.EnsureWritable();
        Discount? removed = null;
        Mutate(db, list =>
        {
            removed = list.FirstOrDefault(x => x.Id == id);
            // When the id is not found this returns false, so the setting keeps its text and
            // nothing is logged.
            return removed != null && list.Remove(removed);
        });
        if (removed == null) return;
        db.LogActivity("품목", "할인 관리", $"지움: {removed.Name} {removed.From:yyyy-MM-dd}~{removed.To:yyyy-MM-dd}");
    }

    /// <summary>지우진 않고 잠시 끄거나 다시 켠다.</summary>
    internal static void SetOff(AppDb db, string id, bool off)
    {
        AppMode.EnsureWritable();
        Discount? changed = null;
        Mutate(db, list =>
        {
            var i = list.FindIndex(x => x.Id == id);
            // Returns false when the id is missing or the rule is already in the requested state,
            // so nothing is rewritten or logged.
            if (i < 0 || list[i].Off == off) return false;
            list[i] = list[i] with { Off = off };
            changed = list[i];
            return true;
        });
        if (changed != null)
            db.LogActivity("품목", "할인 관리",
                $"{(off ? "끔" : "다시 켬")}: {changed.Name} {changed.From:yyyy-MM-dd}~{changed.To:yyyy-MM-dd}");
    }

    // ---- 적용 판단 ----

    /// <summary>기간·거래처·품목이 전부 맞는지(금액과 무관).</summary>
    internal static bool Matches(Discount d, DateTime date, long partnerId, int partnerTier, Product p)
    {
        // The date check is inclusive at both ends and ignores the time of day.
        if (d.Off || date.Date < d.From.Date || date.Date > d.To.Date) return false;
        // A tier of 0, a partner id of 0, an empty category or a product id of 0 never satisfies a
        // Grade, Picked or Category rule.
        var partner = d.PartnerScope switch
        {
            Scope.All => true,
            Scope.Grade => partnerTier > 0 && d.Tiers.Contains(partnerTier),
            _ => partnerId > 0 && d.PartnerIds.Contains(partnerId),
        };
        if (!partner) return false;
        return d.ProductScope switch
        {
            ItemScope.All => true,
            ItemScope.Category => p.Category.Length > 0 && d.Categories.Contains(p.Category),
            _ => p.Id > 0 && d.ProductIds.Contains(p.Id),
        };
    }

    /// <summary>지금 걸려 있는 할인이 하나라도 있는지.</summary>
    internal static bool AnyFor(AppDb db, DateTime date, long partnerId, Product p)
    {
        var list = Load(db);
        if (list.Count == 0) return false;
        // The tier is looked up only for a real partner id. Otherwise 0 is used, which matches no
        // Grade rule.
        var tier = partnerId > 0 ? PriceTiers.PartnerTier(db, partnerId) : 0;
        return list.Any(d => Matches(d, date, partnerId, tier, p));
    }

    /// <summary>원래 단가에서 할인을 거친 값(rounddown 까지, 0~원래 단가 사이로 죈다).</summary>
    internal static decimal Discounted(Discount d, decimal price)
    {
        // Example for price 12,345: Percent 10 gives 11,110.5, and with RoundDown 100 that becomes
        // 11,100. Amount 500 gives 11,845, or 11,800 with RoundDown 100. Price 15,000 is clamped
        // back to 12,345.
        var v = d.How switch
        {
            Kind.Percent => price * (1m - d.Value / 100m),
            Kind.Amount => price - d.Value,
            _ => d.Value,
        };
        if (d.RoundDown > 0) v = Math.Floor(v / d.RoundDown) * d.RoundDown;
        // Rounding to a whole number comes after RoundDown, so 11,110.5 with no RoundDown becomes
        // 11,111. The clamp keeps the result between 0 and the original price.
        return Math.Max(0m, Math.Min(Math.Round(v, 0, MidpointRounding.AwayFromZero), price));
    }

    /// <summary>
    /// 맞는 할인 중 가장 낮은 값을 고른다(같으면 첫 것이 이김).
    /// 단가가 0이면 할인에 풀이 없으니 건드리지 않는다.
    /// </summary>
    internal static (decimal Price, Discount? Applied) Apply(AppDb db, DateTime date, long partnerId, Product p, decimal price)
    {
        if (price <= decimal.Zero) return (price, null);
        var list = Load(db);
        if (list.Count == 0) return (price, null);
        var tier = partnerId > 0 ? PriceTiers.PartnerTier(db, partnerId) : 0;
        Discount? best = null;
        // Because bestPrice starts at the original price and the comparison is strict, a rule that
        // does not lower the price is never reported as applied.
        var bestPrice = price;
        foreach (var d in list)
        {
            if (!Matches(d, date, partnerId, tier, p)) continue;
            var cand = Discounted(d, price);
            if (cand < bestPrice)
            {
                bestPrice = cand;
                best = d;
            }
        }
        return (bestPrice, best);
    }

    /// <summary>보기 줄의 "누구에게" — 이름은 화면이 이미 든 주소록에서 조회한다.</summary>
    internal static string PartnerText(Discount d, IReadOnlyDictionary<long, string> names) => d.PartnerScope switch
    {
        Scope.All => "모든 거래처",
        Scope.Grade => string.Join("·", d.Tiers.Order().Select(PriceCenter.GradeName)) + "등급",
        _ => d.PartnerIds.Count == 0
            ? "(선택 거래처 없음)"
            : string.Join(", ", d.PartnerIds.Take(3).Select(id => names.GetValueOrDefault(id, "?")))
              + (d.PartnerIds.Count > 3 ? $" 외 {d.PartnerIds.Count - 3}곳" : ""),
    };

    /// <summary>
    /// Picked products show at most three names, with "?" for ids missing from names and a count
    /// for the rest. Categories are listed in stored order.
    /// </summary>
    internal static string ProductText(Discount d, IReadOnlyDictionary<long, string> names) => d.ProductScope switch
    {
        ItemScope.All => "모든 품목",
        ItemScope.Category => "분류 " + string.Join("·", d.Categories),
        _ => d.ProductIds.Count == 0
            ? "(선택 품목 없음)"
            : string.Join(", ", d.ProductIds.Take(3).Select(id => names.GetValueOrDefault(id, "?")))
              + (d.ProductIds.Count > 3 ? $" 외 {d.ProductIds.Count - 3}개" : ""),
    };
}
