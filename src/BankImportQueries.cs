/*
 * Declares immutable records for one imported bank transaction and for the result of saving one.
 */
using System;

namespace JalvaTec;

/// <summary>
/// Only Description, Branch and Memo may be null; RawJson and DedupKey are required.
/// </summary>
internal sealed record BankTransactionRaw(
    long Id, long BatchId, long AccountId,
    DateTime TransactionAt, string? Description,
    decimal DepositAmount, decimal WithdrawalAmount,
    decimal FeeAmount, decimal BalanceAmount,
    string? Branch, string? Memo, string RawJson,
    string DedupKey, ImportRawStatus Status, long LedgerRefId);
internal sealed record BankRawSaveResult(long Id, bool Inserted);
