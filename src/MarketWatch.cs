/*
 * Picks the user's watched price rows from the survey data and turns up to three of them into a
 * card that replaces the default card. Each row is identified by a JSON-array key built from its
 * codes, using a name only where that code is empty. The selection is stored as a sorted JSON
 * string array under one setting, and Load gives an empty set when that setting isn't valid JSON.
 */
using System.Text.Json;

namespace JalvaTec;

// 시세 바로가기 — 내가 고른 품목만 재구성 끝부분에 보여 줍니다.
// 50여 품목 전부는 「전체 ▾」에 있으니 여기엔 상위 3개만 보여 줍니다.
// 품목은 조사·간격·이름 고침에도 바뀌지 않도록 이름이 아니라 실제 품목 코드
// (SeCd+Ctgry+Item+Vrty+Grd+Unit+UnitSz)에 답니다.
internal static class MarketWatch
{
    internal const string SettingKey = "market.watch.v1";

    /// <summary>품목 식별 키. 코드가 있으면 코드를, 없으면 이름을 담습니다.</summary>
    internal static string Key(MarketPriceRow r)
    {
        // SeCd, Unit and UnitSz are always used as they are, while the other four fields prefer
        // the code.
        return JsonSerializer.Serialize(new[]
        {
            r.SeCd,
            r.CtgryCd.Length > 0 ? r.CtgryCd : r.Ctgry,
            r.ItemCd.Length > 0 ? r.ItemCd : r.Item,
            r.VrtyCd.Length > 0 ? r.VrtyCd : r.Vrty,
            r.GrdCd.Length > 0 ? r.GrdCd : r.Grd,
            r.Unit,
            r.UnitSz,
        });
    }

    internal static HashSet<string> Load(AppDb db)
    {
        try
        {
            return (JsonSerializer.Deserialize<string[]>(db.GetSetting(SettingKey, "")) ?? Array.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToHashSet(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new HashSet<string>();
        }
    }

    internal static void Save(AppDb db, IEnumerable<string> keys)
    {
        // Removing duplicates and sorting by ordinal order means the same selection always saves
        // the same text.
        db.SaveSetting(SettingKey, JsonSerializer.Serialize(keys.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)));
    }

    internal static MarketCardView? BuildCard(
        MarketNewsData? data,
        IReadOnlyList<MarketStoreItem> store,
        IReadOnlyCollection<string> keys,
        DateTime? now = null)
    {
        var card = MarketNewsService.BuildCard(data!, store, 3, now);
        // With no selection, no data or a card still in preparation, the default top-three card is
        // returned unchanged.
        if (keys.Count == 0 || card == null || card.Preparing || data == null)
        {
            return card; // 선택이 없거나 준비 중이면 기본 카드를 그대로 씁니다
        }
        var mine = data.Rows
            .Where(r => keys.Contains(Key(r)))
            .DistinctBy(Key)
            .ToList();
        // Counts selected keys with no row in this data, so 5 keys and 3 matched rows give 2.
        var missing = keys.Count - mine.Count;

        var lines = mine
            .OrderByDescending(r => MarketNewsService.PickMove(r).Pct is { } p && Math.Abs(p) > 0)
            .ThenByDescending(r => Math.Abs(MarketNewsService.PickMove(r).Pct ?? 0))
            .Take(3)
            .Select(r =>
            {
                var line = MarketNewsService.Describe(r);
                // Trim removes the leading space when the grade is empty.
                return line with { PriceText = (r.Grd + " " + line.PriceText).Trim() };
            })
            .ToList();
        var message = mine.Count > 0
            ? $"관심 시세 {keys.Count}개 중 {lines.Count}개 표시 · 전체 보기에서 모두 확인"
            : "관심 시세의 이번 조사 자료가 없습니다. 전체 보기에서 선택을 바꿀 수 있습니다.";
        if (missing > 0 && mine.Count > 0)
        {
            message += $" (이번 자료 없음 {missing}개)";
        }
        return new MarketCardView(card.Title, lines, message, false, false);
    }
}
