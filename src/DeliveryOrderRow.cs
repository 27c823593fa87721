/*
 * Declares two immutable positional records, one holding a single delivery order line and one
 * holding a partner payment entry.
 */
namespace JalvaTec;

internal sealed record DeliveryOrderRow(
    long Id,
    string StoreName,
    DateTime DeliveryDate,
    string ProductName,
    string? Spec,
    string? Origin,
    decimal Quantity,
    string? Unit,
    string? SourcePage,
    string? SentAt,
    bool IsPrinted,
    string? Memo);

/// <summary>
/// TransactionId and GroupId default to 0 when callers omit them.
/// </summary>
internal sealed record PaymentRecord(long Id, long PartnerId, string Kind, DateTime Date, decimal Amount, string? Memo, long TransactionId = 0, long GroupId = 0);
