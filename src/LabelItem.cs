namespace JalvaTec;

/// <summary>라벨 품목 한 줄(label_items). 주문·인쇄는 품명(원산지) 글자로 묶는다.</summary>
/// <param name="Alias">화면·단추에 보일 표시명(비면 품명).</param>
/// <param name="NoLabel">라벨을 찍지 않는 품목(주문 집계만).</param>
/// <param name="SyncHold">장부 상품 연동이 막혔을 때 남긴 보류 기록(JSON, 없으면 "").</param>
internal sealed record LabelItem(long Id, string Name, string Spec, string Origin, string Stock, long ProductId,
    bool IsActive, int Sort = 0, string Alias = "", bool NoLabel = false, string SyncHold = "")
{
    /// <summary>주문에 적히는 이름 — 품명(원산지).</summary>
    public string FullName => LabelOrderParser.FullName(Name, Origin);

    /// <summary>장부 상품 연동이 보류된 품목 — 원산지·중량을 맞춰 저장하기 전에는 인쇄하지 않는다.</summary>
    public bool Held => LabelSyncHold.Parse(SyncHold) is not null;

    /// <summary>보류 사유(없으면 "").</summary>
    public string HoldReason => LabelSyncHold.Parse(SyncHold)?.Detail ?? "";
}
