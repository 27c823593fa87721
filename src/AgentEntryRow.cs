namespace JalvaTec;

/// <summary>Agent entry row: a displayable sales slip summary. Framework-free.</summary>
internal sealed record AgentEntryRow(long Id, DateTime Date, TransactionKind Kind,
    long PartnerId, string Partner, string FirstItem, int Items, decimal Total);
