/*
 * Holds stock records: single received lots, and per-product running totals from which the
 * quantity on hand is derived.
 */
namespace JalvaTec;

internal sealed record StockLot(long Id, long ProductId, string ProductName, long TransactionId, DateTime IntakeDate, string ExpiryDate, string MfgDate, string LotNo, string Barcode, decimal Quantity, string Memo);
/// <summary>품목별 누적 재고 조회 행.</summary>
internal sealed record StockRow(long ProductId, string Code, string Name, string Category, string Spec, string Unit, decimal Purchased, decimal Sold, decimal Adjusted, string LastDate)
{
    /// <summary>
    /// Adjusted is added as is, so 100 purchased, 30 sold and -5 adjusted gives 65 on hand.
    /// </summary>
    public decimal OnHand => Purchased - Sold + Adjusted;
}
