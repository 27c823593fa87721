namespace JalvaTec;

/// <summary>잔량이 남은 매입분(매입 줄 하나) — 매출 줄에서 어느 매입분이 나가는지 고를 때 쓴다.
/// UnitCost 는 수수료를 넣은 실매입단가.</summary>
internal sealed record PurchaseLot(long PurchaseItemId, DateTime Date, string SupplierName, string Spec, string Unit,
    decimal OriginalQty, decimal Remaining, decimal UnitCost)
{
    /// <summary>고르기 메뉴에 쓰는 한 줄: "05-03 가락상회 10kg · 남은 12/20박스 · 3,000원".</summary>
    public string Label =>
        $"{Date:MM-dd} {(SupplierName.Length > 0 ? SupplierName : "(거래처 없음)")}{(Spec.Length > 0 ? " " + Spec : "")}"
        + $" · 남은 {Remaining:0.##}/{OriginalQty:0.##}{Unit} · {UiHelpers.Money(UnitCost)}원";
}
