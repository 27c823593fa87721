namespace JalvaTec;

/// <summary>포스 중복 상품 — 포스에 같은 이름·규격으로 여러 번 등록된 상품 묶음. 쓰지 않는 쪽을 숨기면
/// 연결 후보(PosScale.ForMatching)에서 빠진다. 숨긴 포스 코드는 설정(pos.hidden_items)에 줄마다 적는다.</summary>
internal static class PosDuplicates
{
    public const string HiddenKey = "pos.hidden_items";

    public static HashSet<string> LoadHidden(AppDb db) =>
        db.GetSetting(HiddenKey, "").Split('\n').Select(s => s.Trim()).Where(s => s.Length > 0).ToHashSet(StringComparer.Ordinal);

    public static void SaveHidden(AppDb db, IEnumerable<string> barcodes) =>
        db.SaveSetting(HiddenKey, string.Join("\n", barcodes.Select(b => b.Trim()).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(b => b, StringComparer.Ordinal)));

    /// <summary>저울·폐지 상품을 뺀 포스 상품 중 이름·규격(공백·대소문자 무시)이 같은 것끼리, 둘 이상인 묶음만. 최근 매입이 먼저.</summary>
    public static List<List<PosItem>> Groups(IEnumerable<PosItem> items) =>
        PosScale.ForMatching(items)
            .GroupBy(x => (Key(x.Name), Key(x.Spec)))
            .Where(g => g.Count() > 1)
            .Select(g => g.OrderByDescending(x => x.LastBuyDate, StringComparer.Ordinal).ThenBy(x => x.Barcode, StringComparer.Ordinal).ToList())
            .OrderBy(g => g[0].Name, StringComparer.CurrentCulture)
            .ToList();

    private static string Key(string s) => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
}
