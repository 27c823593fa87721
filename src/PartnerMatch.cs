using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>거래처 이름 찾기 — 띄어쓰기·대소문자를 무시하고, 같음 &gt; 앞부분 &gt; 포함 순으로 매긴다.</summary>
internal static class PartnerMatch
{
    /// <summary>비교용 이름: 전각은 반각으로, 공백은 모두 빼고, 소문자로.</summary>
    internal static string Normalize(string? name) =>
        Regex.Replace(TextWidth.Half(name ?? ""), @"\s+", "").ToLowerInvariant();

    /// <summary>이름의 핵심: Normalize에 더해 (주)·㈜·주식회사·(유)를 뗀다. 은행 입금자명·별칭 비교용.</summary>
    internal static string Core(string? name) =>
        Regex.Replace(Normalize(name), @"\(주\)|㈜|주식회사|\(유\)", "");

    /// <summary>
    /// 이름이 검색어(Normalize한 것)에 얼마나 맞는지 — 0 같음, 1 앞부분, 2 포함, -1 안 맞음.
    /// 빈 검색어는 모두 포함으로 본다.
    /// </summary>
    internal static int Rank(string? name, string normalizedQuery)
    {
        var n = Normalize(name);
        if (normalizedQuery.Length == 0) return 2;
        if (n == normalizedQuery) return 0;
        if (n.StartsWith(normalizedQuery, StringComparison.Ordinal)) return 1;
        return n.Contains(normalizedQuery, StringComparison.Ordinal) ? 2 : -1;
    }

    /// <summary>검색어에 맞는 항목을 점수 순(같으면 원래 순서)으로 최대 max개.</summary>
    internal static List<T> Filter<T>(IEnumerable<T> items, Func<T, string> name, string? query, int max)
    {
        var q = Normalize(query);
        return items.Select((item, index) => (item, index, rank: Rank(name(item), q)))
            .Where(x => x.rank >= 0)
            .OrderBy(x => x.rank).ThenBy(x => x.index)
            .Take(max).Select(x => x.item).ToList();
    }
}
