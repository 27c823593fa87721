namespace JalvaTec;

/// <summary>금액이 맞는 거래처 한 줄과 그 이유.</summary>
internal sealed record MoneyAmountMatch(Partner Partner, string Kind, string Reason, int Rank, DateTime Day);
