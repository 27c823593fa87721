namespace JalvaTec;

/// <summary>
/// 데이터 화면 안에 표시된 표시 핵심 정보와 별도 업무 화면을 이어줍니다.
/// 사람이 선택하기 전에는 상태 변경, 자동 전송, 자동 실행을 하지 않습니다.
/// </summary>
internal sealed record DocumentLink(long DocumentId, string FileName, string DocumentKind, int PageNo, DateTime ModifiedAt)
{
    public string Label => $"{DocumentKind}: {FileName}";
    /// <summary>
    /// List controls show Label, which is the document kind and the file name.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed record CriticalFact(string FactType, string DisplayValue, string Context, object? Action)
{
    /// <summary>
    /// The display text leaves out Action and puts the context in parentheses.
    /// </summary>
    public override string ToString() => $"{FactType}: {DisplayValue} ({Context})";
}

internal sealed record ExternalActionTarget(string Name, string Description)
{
    public override string ToString() => Name;
}
