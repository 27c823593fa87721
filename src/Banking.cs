/*
 * Two immutable records hold a bank import's inputs and its per-row outcome counts.
 */
using System;

namespace JalvaTec;

/// <summary>
/// Omitted arguments default to zero ids and null period bounds.
/// </summary>
internal sealed record BankImportOptions(
    long ProfileId = 0,
    long AccountId = 0,
    DateTime? PeriodFrom = null,
    DateTime? PeriodTo = null);

internal sealed record BankImportResult(
    long BatchId,
    string TemplateName,
    int CollectedCount,
    int NewCount,
    int DuplicateCount,
    int ErrorCount);
