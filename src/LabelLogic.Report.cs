namespace JalvaTec;

/// <summary>매칭에서 애매한 한 줄 — 어느 품목으로 고칠지 목록에서 고른다</summary>
/// <param name="Fuzzy">거의 맞아 보이나 확신할 수는 없는 후보일 때 참</param>
internal sealed record LabelAmbiguous(
    string Key, string OriginalName, int Qty, List<LabelItem> Matches, bool Fuzzy = false);
