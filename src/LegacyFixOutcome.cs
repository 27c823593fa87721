/*
 * Immutable records holding line snapshots, per-line edits with optional fields, merge requests
 * that pair one kept id with a list of other ids, and the counts and error text from applying
 * them.
 */
using System.Collections.Generic;

namespace JalvaTec;

internal sealed record LegacyFixLine(
    long ItemId, long TransactionId, string ProductCode, string ProductName,
    decimal Quantity, decimal UnitPrice, decimal Amount,
    string Memo,
    string Grade,
    string Shipper, string Corner);

internal sealed record LegacyFixLineChange(
    long ItemId, string? Grade, string? Corner, string? Shipper);

/// <summary>
/// MergeIds is a read-only list and Memo may be null.
/// </summary>
internal sealed record LegacyFixMerge(
    long KeepId, IReadOnlyList<long> MergeIds, string? Memo);

internal sealed record LegacyFixApplyOutcome(
    bool Ok,
    string Error,
    int LinesUpdated,
    int TransactionsRemoved,
    int PartnersUpdated,
    IReadOnlyDictionary<string, int> Relinked,
    string CheckSummary);
