/*
 * Holds one dated price entry for a partner and product as an immutable record.
 */
namespace JalvaTec;

/// <summary>
/// ProductId and both commission values default to zero when omitted.
/// </summary>
internal sealed record RecentPriceRow(
    string PartnerName,
    string ProductName,
    string? Origin,
    string? Grade,
    string? Spec,
    string? Unit,
    decimal Quantity,
    decimal UnitPrice,
    DateTime Date,
    long ProductId = 0,
    decimal CommissionAmount = 0m,
    decimal CommissionRate = 0m);
