namespace JalvaTec;

/// <summary>라벨 납품처 한 곳(label_stores). LabelText는 라벨 종이에 찍히는 받는 곳 이름.</summary>
internal sealed record LabelStore(long Id, string Name, string LabelText, long PartnerId, bool IsActive, int Sort = 0)
{
    /// <summary>라벨 종이에 찍는 이름 — 라벨 이름이 비면 납품처 이름.</summary>
    public string PrintName => LabelText.Trim().Length > 0 ? LabelText.Trim() : Name;
}
