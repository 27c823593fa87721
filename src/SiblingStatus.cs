namespace JalvaTec;

/// <summary>
/// PC 간(본사↔작업장) 동기화 상태.
/// </summary>
/// <param name="Label">상태 행 한 줄 — 본사: "작업장 PC 1대", 작업장: "본사에 연결됨"</param>
/// <param name="Rev">이 PC 의 동기화 rev</param>
internal sealed record SiblingStatus(string Role, string Label,
    IReadOnlyList<SiblingPc> Siblings, long Rev)
{
    /// <summary>
    /// These role strings must match the "hq" value that ShipmentCheck.Active reads from sync.role.
    /// </summary>
    public bool IsHq => Role == "hq";
    public bool IsBranch => Role == "branch";
    /// <summary>
    /// Only siblings in the branch role are listed here.
    /// </summary>
    public IEnumerable<SiblingPc> Branches => Siblings.Where(s => s.Role == "branch");
}

/// <param name="LastSeen">이 PC가 본 그 PC의 마지막 밀어 올리기 ISO 시각</param>
/// <param name="LastPull">이 PC가 그 PC에서 마지막으로 당겨온 시각</param>
/// <param name="LastRev">밀어 올리기 때 쓴 rev</param>
internal sealed record SiblingPc(string Name, string Role,
    string LastSeen, string LastPull, long LastRev);
