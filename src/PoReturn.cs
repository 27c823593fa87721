namespace JalvaTec;

// 매입반품 레코드
sealed record PoReturn(DateTime Date, long PartnerId, long ProductId, DateTime FromDate,
    decimal Qty, decimal? Price, string Memo);
