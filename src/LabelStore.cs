namespace JalvaTec;

/// <summary>라벨 납품처 한 곳(label_stores). LabelText는 라벨 종이에 찍히는 받는 곳 이름.</summary>
internal sealed record LabelStore(long Id, string Name, string LabelText, long PartnerId, bool IsActive, int Sort = 0);
