namespace JalvaTec;

/// <summary>서류함 작업 목록의 한 행.</summary>
internal sealed record DocWorkRow(
    string Action,
    long DocId,
    string Hash,
    string Target,
    long LotId,
    string TraceNo,
    int Page,
    bool Reviewed,
    string Reason,
    int Line,
    string Title = "", string CurrentFolder = "", string TargetFolder = "",
    string LinksBefore = "", string Note = "", string Issue = "");
