namespace JalvaTec;

/// <summary>사이트 목록 표의 한 줄 = 이력번호 한 건.</summary>
internal sealed record MeatSiteRow(string TraceNo, DateTime? Date, string Partner, string Part, decimal Boxes, decimal Kg, string TradeType);
