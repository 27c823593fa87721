namespace JalvaTec;

/// <summary>배송기사 1명 (바로장부 소스 public.baro_delivery_staff 와 동일 구조).</summary>
internal sealed record DeliveryStaff(string Sid, string Name, string Zones, string Link, string Pin, int SortNo)
{
    /// <summary>담당구역을 쉼표/전각쉼표/슬래시로 쪼갠 목록.</summary>
    internal IReadOnlyList<string> ZoneList => Zones.Split(new[] { ',', '，', '/' },
        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
}

/// <summary>배송완료 1건 (바로장부 소스 public.baro_delivery_done 과 스냅샷 페이로드).</summary>
internal sealed record DeliveryRecord(
    string Id, string Sid, string StaffName, DateTime Day, long PartnerId, string StoreLabel,
    string ItemsJson, string Memo, bool Photo, DateTime DoneAt, int Rev, bool Cancelled,
    long TxId, int TxRev, string ReceiptHash,
    string Status, string Note, long ReturnTxId = 0);
