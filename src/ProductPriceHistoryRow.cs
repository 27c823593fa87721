namespace JalvaTec;

/// <summary>
/// 품목별 단가 이력 행.
/// </summary>
internal sealed record ProductPriceHistoryRow(
    long TransactionId, DateTime Date, TransactionKind Kind,
    string PartnerName, string Origin, string Grade, string Spec, string Unit,
    decimal Quantity, decimal UnitPrice, decimal Amount, decimal CommissionAmount,
    string Shipper = "");

/// <summary>최근 입력 행.</summary>
internal sealed record RecentEntryRow(
    long TransactionId, DateTime Date, string PartnerName, decimal TotalAmount, int ItemCount);
