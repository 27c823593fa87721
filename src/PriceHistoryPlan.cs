namespace JalvaTec;

/// <summary>옛 장부 백업에서 읽은 단가 이력 넣기 계획 — 넣을 줄과 거래처·품목을 어떻게 찾았는지의 셈.
/// 이미 들어가 있는 줄(AlreadyAdded)도 Rows에 남고, 넣을 때 건너뛴다.</summary>
internal sealed class PriceHistoryPlan
{
    public string BeforePath { get; init; } = "";
    public DateTime Cutoff { get; init; }
    public int ImportedSkipped { get; init; }
    public int AfterCutoffSkipped { get; init; }
    public int EmptySkipped { get; init; }
    public int PartnerById { get; set; }
    public int PartnerByName { get; set; }
    public int PartnerUnmatched { get; set; }
    public int ProductById { get; set; }
    public int ProductByName { get; set; }
    public int ProductUnmatched { get; set; }
    public int AlreadyAdded { get; set; }
    public List<PriceHistoryRow> Rows { get; } = new();

    /// <summary>새로 넣을 줄 수.</summary>
    public int NewRows => Rows.Count - AlreadyAdded;
}
