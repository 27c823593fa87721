namespace JalvaTec;

/// <summary>거래 장부의 한 건.</summary>
internal sealed record MeatTradeRow(long ItemId, DateTime Date, string Supplier, string SupplierBiz,
    string Name, string Spec, decimal Qty, string Unit, decimal WeightKg, string Origin, string TraceNo)
{
    /// <summary>
    /// Not in the positional constructor, so it stays false unless set by an initializer or a
    /// with-expression, yet it still counts in the record's value equality.
    /// </summary>
    public bool TraceFromLots { get; init; }
    /// <summary>위식별 상세 (축종·부위·등급·냉해동·봉인 등) — 출력 시 공급자 전화와 합친다.</summary>
    public MeatDetail Detail { get; init; } = new MeatDetail("", "", "", "", "", "", null, "", "", false, 0);
    /// <summary>공급자 연락처.</summary>
    public string SupplierPhone { get; init; } = "";
    /// <summary>비고·메모.</summary>
    public string Memo { get; init; } = "";
    /// <summary>현품 메모 묶음의 상세 — 출력 시 그대로 붙인다.</summary>
    public string LotDetailText { get; init; } = "";

    /// <summary>영수증·장부에 붙이는 상세 묶음 — 위식별 칸을 먼저, 이어서 현품 메모.</summary>
    internal string DetailText =>
        string.Join(" · ", new[] { Detail.PrintText(SupplierPhone), LotDetailText }.Where(s => s.Length > 0));
}
