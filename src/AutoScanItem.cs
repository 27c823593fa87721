namespace JalvaTec;

/// <summary>
/// 자동스캔 이력 한 건.
/// </summary>
internal sealed record AutoScanItem(long Id, string Mode, DateTime ScanDate, string PartnerName, string ImagePath, string Status, decimal TotalAmount, string ResultJson, string Memo, string Purpose = "", string ImageHash = "", DateTime? CreatedAt = null)
{
    /// <summary>스캔 일시 — <c>CreatedAt</c> 우선, 없으면 <c>ScanDate</c>.</summary>
    public DateTime ScannedAt => CreatedAt ?? ScanDate;

    /// <summary>받은 곳 — 메모의 첫 낱말(텔레그램·폰·PC 등). 메모가 비었으면 빈 글자.</summary>
    public string CreatedBy => (Memo ?? "").Trim().Split(' ')[0];
}
