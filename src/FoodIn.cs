/*
 * Holds one immutable row of sixteen values, compared by value, with a generated constructor and
 * deconstructor.
 */
namespace JalvaTec;

/// <summary>
/// Only the string? members may be null; DoneAt is text, not a DateTime.
/// </summary>
internal sealed record FoodIn(
    long Id,
    long TransactionId,
    int LineNo,
    DateTime InDate,
    long ProductId,
    string ProductName,
    string? Barcode,
    string? TraceNo,
    decimal Quantity,
    long PartnerId,
    string? PartnerName,
    string? Permit,
    DateTime Deadline,
    string Status,
    string? Hold,
    string? DoneAt
);
