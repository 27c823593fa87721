/*
 * Immutable records that carry backup data: the status of automatic, external and remote backups,
 * the details of one backup file, and the counts from a mirror pass.
 */
namespace JalvaTec;

/// <summary>백업 상태.</summary>
internal sealed record BackupStatus(bool AutoEnabled, DateTime? LastOk, string ExternalDir,
    DateTime? LastExternalOk, DateTime? ExternalSetAt,
    string LastError, DateTime? LastErrorAt, DateTime? ReminderHiddenUntil, BackupLocationKind ExternalKind,
    // 원격(클라우드) 폴더 자동백업
    bool RemoteEnabled = false, DateTime? RemoteLastOk = null, DateTime? RemoteSetAt = null);

/// <summary>
/// Ok and Problem pair a pass/fail flag with its reason.
/// </summary>
internal sealed record BackupFileInfo(string Path, bool Ok, string Problem, DateTime CreatedAt,
    long SizeBytes, string CompanyName, long TransactionCount, string LastTxDate);

/// <summary>
/// Copied, skipped and failed file counts.
/// </summary>
internal sealed record MirrorResult(int Copied, int Skipped, int Failed);
