/*
 * Declares positional record types for inventory and purchasing data: stock adjustments, vendor
 * item aliases mapped to products, stored receipt files, and per-vendor price statistics, with
 * value equality and no other logic.
 */
namespace JalvaTec;

/// <summary>
/// One stock change for a product on a date; Quantity is a decimal, so fractional amounts fit.
/// </summary>
internal sealed record StockAdjustment(
    long Id, long ProductId, DateTime AdjDate, decimal Quantity, string Reason, string Memo);

// 거래처별 품목 별칭 → 상품 매핑.
internal sealed record VendorItemAlias(
    long Id, long PartnerId, string RawName, long ProductId,
    string ProductName, int HitCount, DateTime UpdatedAt);

// 영수증 파일(PDF/이미지) 자료실.
internal sealed record ReceiptFile(
    long Id, DateTime ReceivedAt, string Source, string PartnerName,
    decimal Amount, string FilePath, string OriginalName,
    long TransactionId, string Memo);

// 거래처 단가 통계.
internal sealed record PriceStat(int Count, decimal Avg, decimal Min, decimal Max);
