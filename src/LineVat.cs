using System.Runtime.CompilerServices;

namespace JalvaTec;

/// <summary>
/// 개별 청구서의 줄에 그 줄의 세액을 매긴다.
/// TransactionVatDto에는 줄 식별자가 없고, TransactionLine에는 세액 칸이 없으므로
/// 여기서만 양쪽 정의에 기대어 짝을 짓는다. 짝이 없는 줄은 맵에 들지 않는다.
/// </summary>
internal sealed record LineVat(
    long ItemId,
    long ProductId,
    string ProductName,
    decimal Quantity,
    decimal Amount,
    int Kind,
    decimal Supply,
    decimal Tax)
{
    /// <summary>
    /// Trimmed here and in Key alike; if the two ever differ, no line will pair.
    /// </summary>
    public static (long, string, decimal, decimal) KeyOf(TransactionLine l) =>
        (l.ProductId, l.ProductName.Trim(), l.Quantity, l.Amount);

    public (long, string, decimal, decimal) Key => (ProductId, ProductName.Trim(), Quantity, Amount);

    /// <summary>
    /// 줄을 품목 · 품명 · 수량 · 금액이 같은 세액에 차례로 짝지운다.
    /// 같은 키의 세액이 여럿이면 들어온 순서대로 하나씩 쓴다.
    /// </summary>
    public static Dictionary<TransactionLine, LineVat> Pair(
        IEnumerable<TransactionLine> lines, IEnumerable<LineVat> vats)
    {
        // One queue per key: VATs with equal keys go out in input order, and lines beyond that
        // count stay unpaired.
        var pool = vats.GroupBy(v => v.Key).ToDictionary(g => g.Key, g => new Queue<LineVat>(g));
        // Compares by reference, so two equal-valued lines still get separate entries.
        var map = new Dictionary<TransactionLine, LineVat>(ReferenceEqualityComparer.Instance);
        foreach (var l in lines)
            if (!map.ContainsKey(l) && pool.TryGetValue(KeyOf(l), out var q) && q.Count > 0)
                map[l] = q.Dequeue();
        return map;
    }

    /// <summary>
    /// 짝을 줄과 함께 옮긴다. 한 번 붙은 짝은 같은 자리의 새 줄로 따라간다.
    /// 자리 인덱스로 짝짓으므로, 줄 수나 순서가 바뀌지 않음을 가정한다.
    /// </summary>
    public static Dictionary<TransactionLine, LineVat> Carry(
        IReadOnlyList<TransactionLine> from, IReadOnlyList<TransactionLine> to,
        IReadOnlyDictionary<TransactionLine, LineVat> map)
    {
        var o = new Dictionary<TransactionLine, LineVat>(ReferenceEqualityComparer.Instance);
        // Lines past the end of the shorter list get no pair.
        for (int i = 0; i < Math.Min(from.Count, to.Count); i++)
            if (map.TryGetValue(from[i], out var v)) o[to[i]] = v;
        return o;
    }
}
