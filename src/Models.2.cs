/*
 * Records that describe one backup file, the outcome of a single backup run, a chosen backup
 * folder and a backup warning. BackupRunResult reduces its flags to AllOk, which needs local
 * success, external success only when an external folder is configured, and an empty Error. Its
 * Summary method turns the same flags into a multi-line message for the user.
 */
using System;

namespace JalvaTec
{
    /// <summary>백업 파일 한 개.</summary>
    internal sealed record BackupEntry(string Path, DateTime CreatedAt, long SizeBytes, bool IsAuto);

    /// <summary>백업 한 차례가 한 결과(자동 백업·수동 백업).</summary>
    /// <remarks>
    /// <see cref="LocalPath"/>·<see cref="ExternalPath"/>는 백업 장부 경로.
    /// </remarks>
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
        /// <summary>백업이 전부 잘 끝났는지.</summary>
        public bool AllOk => LocalOk && (!ExternalConfigured || ExternalOk) && Error.Length == 0;

        /// <summary>사람에게 보여줄 결과 줄.</summary>
        public string Summary()
        {
            // Skipped is checked first, so every other field is ignored when the run was skipped.
            if (Skipped) return "자동 백업이 꺼져 있어 백업하지 않았습니다.";
            if (!LocalOk) return "백업에 실패했습니다.\n\n" + Error;

            var s = new System.Collections.Generic.List<string>
            {
                "백업을 만들었습니다.",
                "",
                "· 이 PC: " + System.IO.Path.GetFileName(LocalPath),
            };
            // With no external folder configured, this returns the tip before the trailing Error
            // text is ever added.
            if (!ExternalConfigured)
            {
                s.Add("");
                s.Add("💡 백업이 이 PC 안에만 있습니다. USB나 NAS 폴더를 정해 두면 PC가 고장 나거나 포맷해도 장부와 인증키를 살릴 수 있습니다(인증키도 백업 안에 들어 있습니다).");
                s.Add("(환경설정 > 백업/복구 > 외부 백업 위치)");
                return string.Join("\n", s);
            }
            else if (ExternalOk)
            {
                s.Add("· 외부: " + System.IO.Path.GetDirectoryName(ExternalPath) + " 에도 복사했습니다.");
                // The #,0 format groups thousands, so 1234 prints as 1,234, and a zero count adds
                // no line.
                if (ReasonDocsCopied > 0) s.Add($"· 세금계산서 사유서 {ReasonDocsCopied:#,0}개를 새로 복사했습니다.");
                if (ReceiptsCopied > 0) s.Add($"· 영수증 사진 {ReceiptsCopied:#,0}개를 새로 복사했습니다.");
            }
            else
            {
                s.Add("· 외부 복사는 실패했습니다.");
            }
            // Error must be non-null, with empty meaning no error, because its Length is read here
            // and in AllOk.
            if (Error.Length > 0) { s.Add(""); s.Add(Error); }
            return string.Join("\n", s);
        }
    }

    /// <summary>백업 대상 폴더의 종류.</summary>
    internal enum BackupLocationKind { Good, LocalCopy, Invalid, Unavailable }

    /// <summary>백업 폴더를 골랐을 때 알리는 내용.</summary>
    internal sealed record BackupLocationInfo(BackupLocationKind Kind, string Message)
    {
        /// <summary>
        /// Only Good counts as protecting; LocalCopy, Invalid and Unavailable all give false.
        /// </summary>
        public bool Protects => Kind is BackupLocationKind.Good;
    }

    /// <summary>백업 상태를 알리는 경고 한 건.</summary>
    internal sealed record BackupWarning(BackupWarnLevel Level, string Text, bool Dismissable)
    {
        /// <summary>표시할 경고가 없는 판정 결과의 자리표시자.</summary>
        public static readonly BackupWarning None = new(BackupWarnLevel.None, "", false);
    }
}
