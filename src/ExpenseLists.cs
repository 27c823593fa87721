using System.Text.Json;

namespace JalvaTec;

/// <summary>비용·카드지출의 분류와 사용처 고르기 목록 — 정해 둔 분류(설정)를 먼저, 장부에 쓰인 값을 많이 쓴 순으로 잇는다.</summary>
internal static class ExpenseLists
{
    /// <summary>비용과 카드지출은 같은 분류 목록을 쓴다.</summary>
    private static readonly string[] Kinds = ["비용", "카드지출"];

    private static string Key(string kind) => "expense.categories." + (kind == "카드지출" ? "비용" : kind);

    /// <summary>정해 둔 분류. 아직 정한 적이 없으면 홈택스 카드 분류 규칙의 분류와 기본값.</summary>
    public static List<string> Saved(AppDb db, string kind)
    {
        try
        {
            var list = JsonSerializer.Deserialize<List<string>>(db.GetSetting(Key(kind), ""));
            if (list is not null) return list.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        }
        catch (JsonException) { }
        return HometaxCardImport.Rules.Select(r => r.Category).Append(HometaxCardImport.DefaultCategory).Distinct().ToList();
    }

    public static void Save(AppDb db, string kind, IEnumerable<string> categories)
        => db.SaveSetting(Key(kind), JsonSerializer.Serialize(categories.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList()));

    public static List<string> CategoryItems(AppDb db, string kind)
        => Saved(db, kind).Concat(db.GetMoneyFieldUsage(Kinds, "category").Select(u => u.Value))
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();

    public static List<string> PartnerItems(AppDb db, string kind)
        => db.GetMoneyFieldUsage(kind == "카드지출" ? Kinds : [kind], "partner_name").Select(u => u.Value).ToList();

    /// <summary>새로 쓴 분류를 정해 둔 목록 끝에 더한다.</summary>
    public static void Remember(AppDb db, string kind, string? category)
    {
        var c = (category ?? "").Trim();
        if (c.Length == 0) return;
        var saved = Saved(db, kind);
        if (saved.Contains(c, StringComparer.CurrentCultureIgnoreCase)) return;
        saved.Add(c);
        Save(db, kind, saved);
    }
}
