/*
 * Immutable record of one failed import row, holding its batch, raw text, error code and retry
 * status.
 */
namespace JalvaTec;

internal sealed record ImportError(long Id, long BatchId, int RowNumber, string RawText, string ErrorCode, string Message, string RetryStatus, DateTime CreatedAt);
