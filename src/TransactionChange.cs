namespace JalvaTec;

/// <summary>tx_log 행의 동기화 관점.</summary>
internal sealed record TransactionChange(long Id, TransactionChangeKind Kind, long PreviousId = 0);
