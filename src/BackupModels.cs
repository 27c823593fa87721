/*
 * Records carry backup results to the screen: BackupRunResult turns one run's outcome into a user
 * summary, while BackupLocationInfo and BackupWarning hold the location check and the warning
 * band.
 */
namespace JalvaTec;

#nullable disable

// 백업 목록 한 줄.
internal sealed record BackupEntry(string Path, DateTime CreatedAt, long SizeBytes, bool IsAuto);

// 백업 한 번 돌린 결과 — 사용자에게 보여 줄 요약을 만든다.
internal sealed record BackupRunResult(
    bool Skipped,
    bool LocalOk,
    bool LocalCreated,
    string LocalPath,
    bool ExternalConfigured,
    bool ExternalOk,
    string ExternalPath,
    int ReasonDocsCopied,
    int ReceiptsCopied,
    string Error)
{
    /// <summary>
    /// Error must be an empty string rather than null, since its Length is read here and in
    /// Summary.
    /// </summary>
    public bool AllOk => LocalOk && (!ExternalConfigured || ExternalOk) && Error.Length == 0;

    public string Summary()
    {
        if (Skipped) return "자동 백업이 꺼져 있어 백업하지 않았습니다.";
        if (!LocalOk) return "백업에 실패했습니다.\n\n" + Error;

        var lines = new List<string>
        {
            "백업을 만들었습니다.",
            "",
            "· 이 PC: " + System.IO.Path.GetFileName(LocalPath),
        };

        // With no external location this returns early, so any Error text is not appended in this
        // case.
        if (!ExternalConfigured)
        {
            lines.AddRange(new[]
            {
                "",
                "💡 백업이 이 PC 안에만 있습니다. USB나 NAS 폴더를 정해 두면 PC가 고장 나거나 포맷해도 장부와 인증키를 살릴 수 있습니다(인증키도 백업 안에 들어 있습니다).",
                "(환경설정 > 백업/복구 > 외부 백업 위치)",
            });
            return string.Join("\n", lines);
        }

        if (!ExternalOk)
        {
            lines.Add("· 외부 복사는 실패했습니다.");
        }
        else
        {
            lines.Add("· 외부: " + System.IO.Path.GetDirectoryName(ExternalPath) + " 에도 복사했습니다.");
            // Copy counts appear only when the external copy succeeded and are above zero; 1234
            // prints as 1,234 in a culture with comma grouping.
            if (ReasonDocsCopied > 0) lines.Add($"· 세금계산서 사유서 {ReasonDocsCopied:#,0}개를 새로 복사했습니다.");
            if (ReceiptsCopied > 0) lines.Add($"· 영수증 사진 {ReceiptsCopied:#,0}개를 새로 복사했습니다.");
        }

        if (Error.Length > 0)
        {
            lines.Add("");
            lines.Add(Error);
        }
        return string.Join("\n", lines);
    }
}

// 외부 백업 위치 점검 결과 — 위치가 없거나 이 PC 와 같은 곳이면 PC 고장에서 지켜 주지 못한다.
internal sealed record BackupLocationInfo(BackupLocationKind Kind, string Message)
{
    /// <summary>
    /// Every kind other than None and SameDrive counts as protective.
    /// </summary>
    public bool Protects => Kind is not (BackupLocationKind.None or BackupLocationKind.SameDrive or BackupLocationKind.Missing);
}

// 백업 상태 경고 띠.
internal sealed record BackupWarning(BackupWarnLevel Level, string Text, bool Dismissable)
{
    public static readonly BackupWarning None = new(BackupWarnLevel.None, "", false);
}
