namespace JalvaTec;

/// <summary>xdoc_outbox 한 행 — 본사↔지사 문서 릴레이 큐.</summary>
internal sealed record XdocOutboxRow(long Id, string DocKey, long TxId, long PartnerId, string ToBiz, int Rev, string Kind, string Payload, string ContentHash, string Status, int Attempts, DateTime NextTry, DateTime FirstAt, string LastError, DateTime UpdatedAt);
