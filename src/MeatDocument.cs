namespace JalvaTec;

/// <summary>
/// 축산물 단일 서류.
/// </summary>
internal sealed record MeatDocument(
    long Id,
    string Kind,
    string Title,
    string Date,
    string Expires,
    string KeepUntil,
    string FileName,
    string Hash,
    string Note,
    string Person = "",
    string Source = "",
    string OrigName = "",
    string DeletedAt = "",
    string Folder = "");
