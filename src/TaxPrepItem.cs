namespace JalvaTec;

/// <summary>부가세 신고 준비 항목 한 줄.</summary>
internal sealed record TaxPrepItem(long Id, string Category, string Name, string Issuer,
    string Url, string Memo, string PageKey, int SortNo);
