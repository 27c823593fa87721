using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// #2514 (v1.34.0) — 한 장 재고주문판 칸의 '수량/재고' 계산(모듈 레벨, 화면 독립).
///
/// 원산지 나누기로 빠져나간 수량(분점줄)은 재고의 뒤 숫자에서, 나머지는 앞 숫자에서 뺀다.
/// </summary>
internal static class BoardNumbers
{
    /// <summary>
    /// 재고 셀의 '앞/뒤' 두 숫자를 읽는다. 숫자 하나뿐이면 앞 숫자만(StockHead 규칙),
    /// 읽을 수 없으면 둘 다 null.
    /// </summary>
    internal static (int? Prev, int? New) ParseStock(string? stock)
    {
        stock = TextWidth.Half(stock ?? "");
        // Only the start is anchored, so text after the second number is ignored: "12/3개" reads as
        // (12, 3).
        var m = Regex.Match(stock, @"^\s*(-?[0-9]+)\s*/\s*(-?[0-9]+)");
        if (m.Success) return (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value));
        // Without a slash pair the value comes from StockHead, and New is always null.
        return int.TryParse(LabelLogic.StockHead(stock ?? ""), out var p) ? ((int?)p, (int?)null) : ((int?)null, (int?)null);
    }

    /// <summary>
    /// #2514 (v1.28.0) — 칸의 (칸수, 재고) 문자열과 재고 부족 여부. 재고 셀이 '숫자/숫자'
    /// 꼴이면 본점분은 앞 숫자에서, 분점줄은 뒤 숫자에서 따로 빼고, 아니면 앞 숫자에서
    /// 전체 수량을 뺀다.
    /// </summary>
    internal static (string Count, string Stock, bool Shortage) Of(string? stock, int total, int splitQty)
    {
        var (prev, next) = ParseStock(stock);
        var rcPos = total - splitQty;
        // A total of 0 leaves the count empty. Total 10 with 3 split shows "7/3".
        var count = total == 0 ? "" : splitQty > 0 ? $"{rcPos}/{splitQty}" : total.ToString();
        // An unreadable stock gives an empty stock and never a shortage.
        if (prev is null)
            return (count, "", false);
        if (next is null)
        {
            // A single number loses the whole total: 5 with total 8 gives "-3" and a shortage.
            var left = prev.Value - total;
            return (count, left.ToString(), left < 0);
        }
        // "12/2" with total 10 and 3 split gives "5/-1", a shortage because the second side went
        // negative.
        var cur = prev.Value - rcPos;
        var outSide = next.Value - splitQty;
        return (count, $"{cur}/{outSide}", cur < 0 || outSide < 0);
    }

    /// <summary>'숫자/숫자' 형식의 재고에서 수량만큼 뺀다 — 앞 숫자와 뒤 숫자를 각각 뺀다.</summary>
    internal static string Deduct(string? stock, int total, int splitQty)
    {
        stock = TextWidth.Half(stock ?? "");
        var m = Regex.Match(stock, @"^(\s*)(-?[0-9]+)(\s*/\s*)(-?[0-9]+)(.*)$", RegexOptions.Singleline);
        if (!m.Success) return LabelLogic.DeductStock(stock, total);  // 기존 동작(DeductStock)은 건드리지 않는다
        var cur = int.Parse(m.Groups[2].Value) - (total - splitQty);  // 앞 숫자에서 본점
        var outSide = int.Parse(m.Groups[4].Value) - splitQty;         // 뒤 숫자에서 분점
        // Leading spaces, separator spacing and any trailing text are kept: " 12 / 4 개" with total
        // 10 and 3 split becomes " 5 / 1 개".
        return m.Groups[1].Value + cur + m.Groups[3].Value + outSide + m.Groups[5].Value;
    }
}
