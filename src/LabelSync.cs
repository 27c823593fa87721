namespace JalvaTec;

/// <summary>인쇄 뒤에 바뀐 주문 한 줄(추가·취소·수량 변경).</summary>
internal sealed record LabelLateChange(string Date, string Change, string Store, string Item, int OldQty, int NewQty)
{
    /// <summary>
    /// Any change other than "추가" or "취소" is shown as old → new quantity.
    /// </summary>
    public string Text => Change switch
    {
        "추가" => $"{Store}  {Item}  {NewQty}개 추가",
        "취소" => $"{Store}  {Item}  {OldQty}개 취소",
        _ => $"{Store}  {Item}  {OldQty} → {NewQty}개",
    };
}

/// <summary>메인에서 되받아온 인쇄 기록 한 줄.</summary>
internal sealed record LabelRemote(string Kind, string Key, string Date, string Store, string StoreKey, string Item, int Qty, int Pages, string At);
