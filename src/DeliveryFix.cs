namespace JalvaTec;

// 배송보정 기록 — 해당 배송(Did)에서 품목·수량을 고친 내용 1건.
//   Old : 고치기 전 라인 / New : 고친 뒤 라인
internal sealed record DeliveryFix(string Id, string Did, string Staff, string Store, string Day,
                                   string Reason, string OldMemo, string Memo,
                                   IReadOnlyList<DeliveryFixLine> Old, IReadOnlyList<DeliveryFixLine> New, DateTime Created)
{
    // 라인 묶음을 사람이 읽을 글로. "콩나물 5kg, 두부 2pa" / 반품은 "반품 참기름 1ea"
    public static string Text(IEnumerable<DeliveryFixLine> lines)
    {
        // Negative Qty marks a return: the sign becomes a "반품" prefix and the absolute value
        // prints, e.g. 1234.567 shows as "1,234.57". No lines gives an empty string.
        return string.Join(", ", lines.Select(l =>
            (l.Qty < 0 ? "반품 " : "") + l.Name + " " + Math.Abs(l.Qty).ToString("#,0.##", System.Globalization.CultureInfo.InvariantCulture) + l.Unit));
    }
}

internal sealed record DeliveryFixLine(string Name, string Spec, string Unit, decimal Qty);
