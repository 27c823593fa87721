namespace JalvaTec;

/// <summary>
/// A4 주문 배치의 가게 카드 하나 — 가게 이름 줄 아래로 차수(주문 줄)가 이어진다. LockedCol이 있으면 그 열에 고정.
/// </summary>
internal sealed class A4Block
{
    public string Id { get; init; } = "";
    public string StoreName { get; init; } = "";
    public string DisplayName { get; init; } = "";
    /// <summary>차수마다 한 칸에 쓰는 글.</summary>
    public List<string> Items { get; set; } = [];
    public List<long> OrderIds { get; init; } = [];
    /// <summary>카드 앞에 비워 둘 줄 수.</summary>
    public int ExtraBlankBefore { get; set; }
    public int? LockedCol { get; set; }
}

/// <summary>A4 주문 배치 편집 상태 — 카드 순서, 쪽 나눔, 뒤에 붙일 빈 쪽 수, 쪽 넘기기에서 돌아올 자리.</summary>
internal sealed class A4EditState
{
    public List<A4Block> Blocks { get; } = [];
    /// <summary>이 카드 뒤에서 쪽을 나눈다(카드 id).</summary>
    public HashSet<string> PageBreakAfter { get; } = [];
    public int ExtraEmptyPages { get; set; }
    /// <summary>다음 쪽으로 넘긴 카드가 원래 있던 열.</summary>
    public Dictionary<string, int> PageJumpReturnCol { get; } = [];
    /// <summary>다음 쪽으로 넘긴 카드의 원래 앞·뒤 이웃(카드 id).</summary>
    public Dictionary<string, (string?, string?)> PageJumpReturnNeighbor { get; } = [];

    public A4Block? Find(string id) => Blocks.Find(b => b.Id == id);
}
