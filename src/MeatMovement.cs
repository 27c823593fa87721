namespace JalvaTec;

internal sealed record MeatLot(long Id, long PurchaseItemId, string TraceNo, string Name, string Origin, string Date,
    decimal InKg, decimal Boxes, decimal OutKg, string SiteState, string Note)
{
    /// <summary>
    /// Example: 120 kg in and 45.5 kg out leaves 74.5 kg, and this is not clamped at zero.
    /// </summary>
    public decimal RemainingKg => InKg - OutKg;
    // 서류 기록은 매입 행을 바꾸지 않고 로트 옆에 붙인다
    public MeatDetail Detail { get; init; } = new("", "", "", "", "", "", null, "", "", false, 0);
    public bool TxDeleted { get; init; }
}

/// <summary>입출고 1건</summary>
internal sealed record MeatMovement(long Id, long LotId, string Kind, decimal Kg, string Date, string Note);
