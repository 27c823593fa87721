namespace JalvaTec;

/// <summary>
/// 더 보기 메뉴의 한 항목 — 보이는 글, 누르면 할 일, 보일지 여부, 도움말.
/// 단추에는 괄호 앞 글만 쓴다.
/// </summary>
internal sealed record MoreItem(string Text, Action Run, Func<bool>? Show = null, string? Tip = null)
{
    /// <summary>
    /// The button shows only the text before the first '(', trimmed, so "Export (CSV)" becomes
    /// "Export". Text with no '(' is used whole.
    /// </summary>
    public string ButtonText => Text.Contains('(') ? Text[..Text.IndexOf('(')].Trim() : Text;
}
