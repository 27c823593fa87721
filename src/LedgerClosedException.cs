namespace JalvaTec;

/// <summary>월 마감 뒤 잠긴 달의 원장을 건드리려 할 때.</summary>
internal sealed class LedgerClosedException(string message) : Exception(message);
