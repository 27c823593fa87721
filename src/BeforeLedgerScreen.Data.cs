/*
 * Defines immutable records for ledger lines and for a read result that pairs those lines with
 * counts of skipped entries.
 */
namespace JalvaTec;

internal sealed record BeforeLedgerLine(
    long TransactionId, long ItemId, DateTime Date, string Kind,
    long PartnerId, string PartnerName, long ProductId, string ProductName,
    string Spec, string Unit, string Origin, decimal Quantity, decimal UnitPrice, decimal Amount);

/// <summary>
/// Keeps each skip reason in its own count, so callers can report why entries were left out.
/// </summary>
internal sealed record BeforeLedgerRead(
    List<BeforeLedgerLine> Lines, int ImportedSkipped, int AfterCutoffSkipped, int EmptySkipped);
