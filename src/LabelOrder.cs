namespace JalvaTec;

/// <summary>라벨 주문 한 줄(label_orders: 납품처 × 품목). Source가 "hq"면 메인 PC에서 온 주문이다.</summary>
internal sealed record LabelOrder(long Id, string Date, string Store, string Item, int Qty, string Time, string Source)
{
    /// <summary>메인 PC에서 보낸 주문 — 양도 날짜도 메인 PC가 정한다.</summary>
    public bool FromHq => Source == "hq";
}
