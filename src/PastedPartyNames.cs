using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 붙여넣은 거래명세서 글 속의 회사 표기([공급자:/[공급받는자:/[대상:)를 긁어낸다.
/// </summary>
internal static class PastedPartyNames
{
    /// <summary>
    /// The name runs up to the first ']', and the colon is optional (ASCII or full-width). "[공급자:
    /// (주)ABC]" gives "ABC".
    /// </summary>
    private static readonly Regex SupplierRe = new(@"\[\s*공급자\s*[:：]?\s*(?<name>[^\]]+)\]", RegexOptions.Compiled);
    private static readonly Regex BuyerRe = new(@"\[\s*공급받는자\s*[:：]?\s*(?<name>[^\]]+)\]", RegexOptions.Compiled);
    private static readonly Regex TargetRe = new(@"\[\s*대상\s*[:：]?\s*(?<name>[^\]]+)\]", RegexOptions.Compiled);

    /// <summary>글에서 회사명 표기([공급자:/공급받는자:/대상:)를 긁어 모은다(없으면 빈 문자열).</summary>
    public static Parties Extract(string text) => new(Pick(SupplierRe, text), Pick(BuyerRe, text), Pick(TargetRe, text));

    private static string Pick(Regex re, string text)
    {
        // Only the first tag of each kind is used. Null text is treated as empty.
        var m = re.Match(text ?? "");
        return m is not null && m.Success ? Clean(m.Groups["name"].Value) : "";
    }

    /// <summary>회사명에서 (주)·㈜·주식회사·(유)·귀하를 지우고 앞뒤의 공백·구두점을 뗀다.</summary>
    public static string Clean(string name) =>
        (name ?? "").Replace("(주)", "").Replace("㈜", "").Replace("주식회사", "").Replace("(유)", "")
        .Replace("귀하", "").Trim(' ', ':', '·', '-', ',', '/');

    /// <summary>붙여넣은 글 한 장을 저장할 때 거래처로 쓸 이름을 고른다.
    /// 공급자·공급받는자·대상 가운데 **우리 회사(운영 중인 장부의 회사 이름)와 맞지 않는 첫 이름** 하나를 거래처로 고른다.
    /// 회사명이 없으면 빈 칸(저장값 지어내지 않음).</summary>
    public static string ChooseFor(Parties parties, TransactionKind kind, string ourCompanyName)
    {
        // The slot that fits the transaction kind is tried first, then Target, then the other
        // slot. If all are empty or match our company, the result is "".
        var supplierShown = kind == TransactionKind.Purchase ? parties.Supplier : parties.Buyer;   // 매입=공급자 자리, 매출=공급받는자 자리
        var other = kind == TransactionKind.Purchase ? parties.Buyer : parties.Supplier;
        foreach (var candidate in new[] { supplierShown, parties.Target, other })
            if (candidate.Length > 0 && !IsOurCompany(candidate, ourCompanyName)) return candidate;
        return "";
    }

    /// <summary>이름이 우리 회사(장부를 운영하는 회사)와 같은지 — (주)·주식회사·공백 차이는 무시하고,
    /// 한쪽이 다른 한쪽을 품고 있으면(법인명이 붙여넣기에 잘린 경우) 같은 회사로 본다.</summary>
    public static bool IsOurCompany(string name, string ourCompanyName)
    {
        var ours = Clean(ourCompanyName);
        var theirs = Clean(name);
        // Names shorter than 2 characters after Clean never count as ours.
        if (ours.Length < 2 || theirs.Length < 2) return false;   // 등록 회사명이 없으면 판단 보류(공급자 칸을 쓰게 둔다)
        // Containment either way counts as a match: "ABC" and "ABC유통" are the same company.
        return ours.Contains(theirs, StringComparison.OrdinalIgnoreCase)
            || theirs.Contains(ours, StringComparison.OrdinalIgnoreCase)
            || SameLetters(ours, theirs);   // 법인명 끝의 본점·지점·점 차이와 낱말 순서 차이
    }

    private static bool SameLetters(string a, string b)
    {
        static List<string> Words(string s) =>
            Regex.Split(s.Trim(), "\\s+")
            .Where(w => w.Length > 0)
            .Select(w => Regex.Replace(w, "(본점|지점|점)$", ""))
            .Where(w => w.Length > 0)
            .ToList();
        var A = Words(a);
        var B = Words(b);
        // At least 3 words in total and 4 letters in a are needed. Otherwise the check gives
        // false.
        if (A.Count + B.Count < 3 || string.Concat(A).Length < 4)
            return false;   // 낱말이 너무 적거나 이름이 너무 짧으면 판단을 미룸
        var set = Subsets(A).ToHashSet();
        return Subsets(B).Any(set.Contains);
    }

    /// <summary>낱말을 모든 순서로 이어 붙인 문자열들 — 낱말 순서가 달라도 같은 이름으로 본다(다섯 낱말 이상이면 원래 순서 하나만).</summary>
    internal static IEnumerable<string> Subsets(List<string> w)
    {
        // Four words give 4! = 24 joined orderings. From five words on, only the original order is
        // used, which keeps the count bounded.
        if (w.Count <= 4)
            return w.Count > 1
                ? w.SelectMany((_, i) => Subsets(w.Where((_, j) => j != i).ToList()).Select(rest => w[i] + rest))
                : new[] { string.Concat(w) };
        return new[] { string.Concat(w) };
    }

    /// <summary>공급자·공급받는자·대상의 표기를 담은 값.</summary>
    public sealed record Parties(string Supplier, string Buyer, string Target);
}
