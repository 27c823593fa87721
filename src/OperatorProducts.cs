using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 운영자 모드가 떠 있을 때, 서버에 설정된 요금제 가격으로 구독료 품목을 자동으로 마련한다.
///
/// 이용료가 품목 관리에 있으면 견적서/세금계산서 품목 목록에 같이 나와 거기에서도
/// 바로 쓸 수 있고, 손으로 적어 넣을 일이 없습니다.
///
/// 한 번 자동으로 마련한 품목은 기억하고 다시 만들지 않는다 → 사장님이 직접 지우면 그대로 둔다.
/// 설정에는 '우리가 예전에 만들었다'는 표시만 남기고, 이미 있는 품목은 건드리지 않는다.
/// </summary>
internal static class OperatorProducts
{
    public const string RememberKey = "operator.subscription_products";
    public const string Category = "구독료";

    /// <summary>표준 품목 이름 — 구독료 품목을 찾을 때와 매입처 칸에 쓴다.</summary>
    public const string StandardName = "바로장부 이용료";

    /// <summary>품목을 저장할 때 남기는 출처 표시.</summary>
    public const string Source = "운영자 모드";

    // 같은 이름의 품목이 겹쳐 만들어지지 않도록 한 프로세스 안의 동시 실행을 막는다.
    private static readonly object Gate = new();

    /// <summary>표시되는 품목 이름 — 요금제 코드를 그대로 안 보이게 "바로장부 이용료(Essential)".</summary>
    internal static string ProductName(OperatorPlan plan)
    {
        var label = !string.IsNullOrWhiteSpace(plan.Name) ? plan.Name.Trim() : plan.Code.Trim();
        return label.Length == 0 ? "" : "바로장부 이용료(" + label + ")";
    }

    /// <summary>
    /// Keeps only plans with a price above zero and a non-empty name. Plans sharing a display name
    /// yield one product at the first plan's price.
    /// </summary>
    internal static List<(string Name, decimal Price)> Wanted(IEnumerable<OperatorPlan> plans) =>
        plans.Where(p => p.Price > 0).Select(p => (Name: ProductName(p), p.Price)).Where(x => x.Name.Length > 0)
            .DistinctBy(x => x.Name).ToList();

    private static List<string> Remembered(AppDb db)
    {
        // A missing or unreadable setting counts as nothing remembered. Existing products are
        // still matched by name below, so none are duplicated.
        try { return JsonSerializer.Deserialize<List<string>>(db.GetSetting(RememberKey, "[]")) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>
    /// 구독료 품목이 품목 관리에 갖춰지도록 한다. 새로 만든 품목 이름의 목록을 돌려준다.
    /// 호출 전에 '운영자 모드가 켜져 있는지'만 확인한다 (여기서는 다시 보지 않는다).
    /// </summary>
    internal static List<string> EnsureSubscriptionProducts(AppDb db, IReadOnlyList<OperatorPlan> plans)
    {
        var made = new List<string>();
        // Nothing is remembered in read-only mode, so the products are made on a later run.
        if (AppMode.ReadOnly) return made;
        lock (Gate)
        {
            var wanted = Wanted(plans);
            if (wanted.Count == 0) return made;
            var remembered = Remembered(db);
            var fresh = wanted.Where(w => !remembered.Contains(w.Name)).ToList();
            if (fresh.Count == 0) return made;

            var existing = FindByName(db);
            foreach (var (name, price) in fresh)
            {
                // A product that already exists is left untouched, price included, but is still
                // remembered.
                if (!existing.ContainsKey(name))
                {
                    try
                    {
                        db.SaveProduct(new Product(
                            Id: 0, Code: "", Name: name, Origin: "", Spec: "", Unit: "개월",
                            DefaultPurchasePrice: 0m, DefaultSalePrice: price, IsActive: true,
                            Category: Category, StandardName: StandardName, IsTaxable: true),
                            Source, "구독료 품목 자동 생성");
                    }
                    catch (ReadOnlyModeException) { return made; }  // 조회 전용 — 다음에 다시 시도한다
                    made.Add(name);
                }
                // 사장님이 나중에 직접 지웠어도 다시 만들지 않는다 — '만들었다'를 기억한다.
                remembered.Add(name);
                // This is saved after each name, so names handled before a read-only failure stay
                // remembered.
                db.SaveSetting(RememberKey, JsonSerializer.Serialize(remembered));
            }
        }
        return made;
    }

    /// <summary>품목 이름 → 품목. 같은 이름이 여럿이면(있을 수 없지만) 첫 번째만 쓴다.</summary>
    private static Dictionary<string, Product> FindByName(AppDb db) =>
        db.GetProducts(StandardName).GroupBy(p => p.Name.Trim(), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

    /// <summary>구독료 품목의 현재 상태를 한 줄로 알려준다.</summary>
    internal static string SummaryLine(AppDb db, IReadOnlyList<OperatorPlan> plans)
    {
        var wanted = Wanted(plans);
        if (wanted.Count == 0) return "구독료 품목: 서버에 가격이 정해진 요금제가 없어 만들지 않았습니다.";
        var byName = FindByName(db);
        // Prices shown are the stored ones, which may differ from the server's current plan price.
        var made = wanted.Where(w => byName.ContainsKey(w.Name)).Select(w => byName[w.Name]).ToList();
        if (made.Count == 0)
            return AppMode.ReadOnly
                ? "구독료 품목: 조회 전용이라 만들지 않았습니다."
                : "구독료 품목: 없음 — 삭제한 품목은 다시 만들지 않습니다. 필요하면 품목 관리에서 직접 만들어 주세요.";
        var names = made.Select(p => $"{p.Name} {UiHelpers.Money(p.DefaultSalePrice)}원{(p.IsActive ? "" : "(무효)")}");
        return "구독료 품목: " + string.Join(" · ", names) + " — 품목 관리에 있습니다(부가세 포함 가격, 과세).";
    }
}
