namespace JalvaTec;

/// 수신한 검품자료 한 줄(제조사 자료 기준).
internal sealed record ReceiveLine(int No, string Name, string Spec, string Unit,
    decimal Qty, decimal UnitPrice, decimal Amount, string Remark)
{
    /// 제조사가 바코드를 보냈고 우리 색인에서 찾으면 채워진다.
    public string MyCode { get; init; } = "";
    public string MyName { get; init; } = "";
    public decimal MyUnitQty { get; init; } = 1;   // 우리 재고 단위 = 제조사 입수 단위 × n
    /// <summary>
    /// 2 received with factor 12 gives 24. A factor of zero or less counts as 1.
    /// </summary>
    public decimal MyQty => Math.Round(Qty * (MyUnitQty <= 0 ? 1 : MyUnitQty), 3);
}

/// Central이 내려 주는 검품자료 꾸러미. 제조사 사업자가 보낸 그대로, 건들지 않는다.
internal sealed record ReceivedDocData(string Token, string Supplier, string StoreName, string SaleDate,
    List<ReceiveLine> Lines)
{
    /// <summary>
    /// Sums the amounts as sent, not quantity times unit price.
    /// </summary>
    public decimal Total => Lines.Sum(l => l.Amount);
}
