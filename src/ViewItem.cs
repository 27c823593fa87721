namespace JalvaTec;

/// <summary>서류 보기 창(DocViewerForm)의 한 항목 — 보관한 서류(판 여럿, 새것 먼저)나 바로 연 파일 하나.</summary>
internal sealed class ViewItem
{
    public string Title { get; init; } = "";
    /// <summary>같은 서류의 판들. 비었으면 FilePath를 연다.</summary>
    public List<MeatDocument> Versions { get; init; } = [];
    /// <summary>보고 있는 판 — 창에서 바꾸면 여기 남는다.</summary>
    public int VersionIndex { get; set; }
    /// <summary>처음 펼칠 쪽(1부터). 0 이하는 첫 쪽.</summary>
    public int StartPage { get; init; }
    /// <summary>보관함 밖의 파일(저장한 PDF 등). 있으면 이 파일을 연다.</summary>
    public string? FilePath { get; init; }

    /// <summary>지금 고른 판. 판이 없으면 null.</summary>
    public MeatDocument? Doc => Versions.Count == 0 ? null : Versions[Math.Clamp(VersionIndex, 0, Versions.Count - 1)];

    public static ViewItem Of(MeatDocument d) => new() { Title = d.Title, Versions = [d] };
}
