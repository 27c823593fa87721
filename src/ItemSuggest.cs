using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 품목 자동완성 전용 순수 랭킹 모듈.
/// Cand 후보를 일치 단계→빈도→거래처 최근 구입일→이름→원산지→등급→규격→단위→ProductId 순으로 정렬한다.
/// DB/UI에 의존하지 않는 순수 로직.
/// </summary>
internal static class ItemSuggest
{
    /// <summary>
    /// 정규화: 공백 제거 + 소문자(이름·코드 공통).
    /// </summary>
    private static string Norm(string s)
        => new string((s ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>
    /// 빈 쿼리: 이름 → 원산지 순으로 정렬.
    /// 그 외: 이름 포함·코드 일치·코드 접두(3자 이상) 후보를 일치 단계(코드 일치 → 이름 일치 → 이름 접두 → 코드 접두 → 포함)
    /// → 빈도 → 거래처 최근 구입일 → 이름 → 원산지 → 등급 → 규격 → 단위 → ProductId 순으로 정렬.
    /// </summary>
    public static List<Cand> Rank(string query, IReadOnlyList<Cand> all, int max = 40)
    {
        // A query of only spaces normalizes to empty and takes the blank-query branch; " AB 12"
        // becomes "ab12".
        var q = Norm(query);
        if (q.Length == 0)
        {
            return all
                .OrderBy(c => c.Name, StringComparer.Ordinal)
                .ThenBy(c => c.Origin, StringComparer.Ordinal)
                .Take(max).ToList();
        }

        bool CodeExact(Cand c) => c.Code.Trim().Length > 0 && Norm(c.Code) == q;
        // Code prefixes need 3+ query characters, so a one- or two-character query never pulls in
        // every code starting with it.
        bool CodePrefix(Cand c) => q.Length >= 3 && c.Code.Trim().Length > 0 && Norm(c.Code).StartsWith(q, StringComparison.Ordinal);
        int Tier(Cand c)
        {
            // An exact code match ranks -1, above even an exact name match (0).
            if (CodeExact(c)) return -1;
            var n = Norm(c.Name);
            if (n == q) return 0;
            if (n.StartsWith(q, StringComparison.Ordinal)) return 1;
            // Tier 3 remains for candidates whose name only contains the query.
            return CodePrefix(c) ? 2 : 3;
        }
        bool Match(Cand c) => Norm(c.Name).Contains(q) || CodeExact(c) || CodePrefix(c);

        return all.Where(Match)
            .OrderBy(Tier)
            .ThenByDescending(c => c.Freq)
            .ThenByDescending(c => c.PartnerLastDate ?? DateTime.MinValue)
            .ThenBy(c => c.Name, StringComparer.Ordinal)
            .ThenBy(c => c.Origin, StringComparer.Ordinal)
            .ThenBy(c => c.Grade, StringComparer.Ordinal)
            .ThenBy(c => c.Spec, StringComparer.Ordinal)
            .ThenBy(c => c.Unit, StringComparer.Ordinal)
            .ThenBy(c => c.ProductId)
            .Take(max).ToList();
    }

    public sealed record Cand(long ProductId, string Code, string Name, string Origin, string Spec, string Unit,
        decimal SalePrice, decimal PurchasePrice, int Freq, string Grade = "",
        DateTime? LastPurchaseDate = null, DateTime? GroupPurchaseDate = null,
        DateTime? PartnerLastDate = null, decimal PartnerLastPrice = 0m,
        ProductGroupRole GroupRole = ProductGroupRole.None);
}
