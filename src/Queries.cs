namespace JalvaTec;

// 월별 거래 집계 행
internal sealed record MonthlyRow(string Month, decimal Sale, decimal Purchase,
    int SaleCount, int PurchaseCount)
{
    /// <summary>
    /// Negative when purchases exceed sales: Sale 100, Purchase 150 gives -50.
    /// </summary>
    public decimal Net => Sale - Purchase;
}

// 거래처별 거래 합계 행
internal sealed record PartnerSummaryRow(long Id, string Name, PartnerKind Kind,
    decimal Sale, decimal Purchase, int TxCount);
