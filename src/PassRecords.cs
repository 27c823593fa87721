/*
 * Declares immutable positional records for lot intake data, sales report rows and per-product
 * settings. PassReport's last two fields default to empty strings, so callers may omit them.
 */
namespace JalvaTec;

// 로트(원료 입고 내역)
internal sealed record PassLot(
    long Id, string ImportNo, string DistId, string TxSerial,
    string HsCode, string ItemName, string Origin,
    string TransferorName, string TransferorBizNo, string ReceivedDate,
    decimal TotalKg, decimal RemainKg, string Status, string SyncedAt);

// 판매 보고 내역
internal sealed record PassReport(
    long Id, long TransactionId, string SaleDate,
    long PartnerId, string PartnerName, string TradeType,
    string ItemName, string Origin,
    decimal UnitWeightKg, decimal PieceCount, decimal TotalKg,
    string Deadline, string BatchKey,
    string Status, string HoldReason, string SubmittedAt = "", string SubmitRef = "");

/// <summary>
/// Links a ProductId to a PassItemName, an int PassTarget and a kilogram unit weight. Instances
/// with equal fields compare equal.
/// </summary>
internal sealed record PassProductInfo(
    long ProductId, string PassItemName, int PassTarget,
    decimal UnitWeightKg);
