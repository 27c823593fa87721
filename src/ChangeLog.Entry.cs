namespace JalvaTec;

/// <summary>
/// 새 버전 적용 뒤 한 번 보여 주는 변경 요약.
/// </summary>
internal static partial class ChangeLog
{
    /// <summary>
    /// One release-note entry; Items holds the lines listed under Title.
    /// </summary>
    internal sealed record Entry(string Version, string Date, string Title, string[] Items);
}
