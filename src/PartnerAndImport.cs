/*
 * Declares two immutable records: a partner's price for one product, and the summary of one import
 * run with its file, period, status and counts.
 */
using System;

namespace JalvaTec
{
    /// <summary>
    /// As a record, two prices compare equal only when every field matches, UpdatedAt included.
    /// </summary>
    internal sealed record PartnerPrice(long Id,
                                    long PartnerId,
                                    long ProductId,
                                    string ProductName,
                                    string Spec,
                                    string Grade,
                                    string Unit,
                                    decimal UnitPrice,
                                    TransactionKind Kind,
                                    string Memo,
                                    DateTime UpdatedAt);

    /// <summary>
    /// PeriodFrom and PeriodTo are nullable, so a batch may carry no period; nothing here checks
    /// the counts' ranges.
    /// </summary>
    internal sealed record ImportBatch(long Id,
                                   string Source,
                                   long ProfileId,
                                   DateTime? PeriodFrom,
                                   DateTime? PeriodTo,
                                   string FileName,
                                   string FileHash,
                                   ImportBatchStatus Status,
                                   int CollectedCount,
                                   int NewCount,
                                   int DuplicateCount,
                                   int ErrorCount,
                                   DateTime CreatedAt);
}
