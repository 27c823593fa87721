/*
 * Copies the open ledger database into a backup folder as a verified snapshot. Each copy is
 * written under a temporary name, checked with SQLite's quick_check, and only then renamed; the
 * same write, check and rename pattern is reused when copying to a user-chosen external folder.
 * Daily runs, manual runs, the background startup run and restore all serialize on one lock. Every
 * outcome is stored as settings (last success, last external success, last error), which
 * ReadStatus and Evaluate later turn into status text and a warning level. Retention cleanup
 * deletes only files whose names parse as daily automatic backups. Restore first saves the current
 * ledger, then swaps in a checked copy and marks the run so the startup backup is skipped.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 장부 백업: 매일 자동 백업(임시 파일 작성 → 검사 → 이름 확정), 수동 백업,
/// 외부 백업 폴더(USB·NAS 등) 복사와 사유서·영수증 사진 폴더 거울 복사, 백업 상태·경고, 복원.
/// 자동 삭제 대상은 파일명이 `barojangbu_cs_` 패턴과 일치하는 것으로만 한정한다.
/// </summary>
internal static class BackupService
{
    /// <summary>
    /// Shared start of every file name this class writes; the daily form is Prefix plus yyyyMMdd
    /// plus Ext, and the two regexes below parse it back.
    /// </summary>
    private const string Prefix = "barojangbu_cs_";
    private const string Ext = ".db";
    /// <summary>
    /// Temporary files start with this, so CleanupStaleTemps can find leftovers and MirrorFolder
    /// can skip files still being written.
    /// </summary>
    private const string TempPrefix = "~작성중_";
    /// <summary>
    /// Format for every timestamp stored in settings; it is written with the invariant culture and
    /// ParseTime tries it first when reading back.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// Subfolder names under the external folder that MirrorFolders copies into.
    /// </summary>
    internal const string ExternalReasonDocsFolder = "세금계산서_사유서"; // 세금계산서 사유서.
    internal const string ExternalReceiptsFolder = "영수증사진"; // 영수증 사진.
    /// <summary>
    /// Setting keys read and written through db.GetSetting and db.SaveSetting; all values are
    /// strings, and timestamps use TimeFormat.
    /// </summary>
    internal const string KeyAuto = "backup.auto";
    internal const string KeyRetention = "backup.retention_days";
    internal const string KeyLastAuto = "backup.last_auto";
    internal const string KeyLastOk = "backup.last_ok";
    internal const string KeyExternalDir = "backup.external_dir";
    internal const string KeyExternalRetention = "backup.external_retention_days";
    internal const string KeyExternalReceipts = "backup.external_receipts";
    internal const string KeyLastExternalOk = "backup.last_external_ok";
    internal const string KeyExternalSetAt = "backup.external_set_at";
    internal const string KeyLastError = "backup.last_error";
    internal const string KeyLastErrorAt = "backup.last_error_at";
    internal const string KeyReminderHiddenUntil = "backup.external_reminder_hidden_until";
    internal const string KeyLastMirror = "backup.last_mirror";
    /// <summary>
    /// Days the external-backup reminder stays hidden; also the fallback that ExternalRetentionDays
    /// returns for a bad setting.
    /// </summary>
    internal const int ReminderHideDays = 30;
    /// <summary>
    /// Longer hide period used when cloud backup is on and no external folder is set; RetentionDays
    /// also uses it as its upper bound.
    /// </summary>
    internal const int RemoteReminderDays = 90;
    /// <summary>
    /// CleanupExternal keeps this many newest daily files in the external folder, whatever their
    /// age.
    /// </summary>
    private const int ExternalMinKeep = 3;

    /// <summary>
    /// Evaluate raises a serious warning once a last-success time lies more than this far behind
    /// now.
    /// </summary>
    internal static readonly TimeSpan StaleAfter = TimeSpan.FromDays(2);
    /// <summary>
    /// Matches only the exact daily name (eight digits, then .db), so IsAuto is true for daily
    /// files and false for manual or pre-restore copies, which carry extra suffixes.
    /// </summary>
    private static readonly Regex AutoName = new("^barojangbu_cs_(\\d{8})\\.db$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Has no end anchor, so it also reads the date and time from names with a trailing suffix such
    /// as the manual or pre-restore marker.
    /// </summary>
    private static readonly Regex StampName = new("^barojangbu_cs_(\\d{8})_(\\d{6})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Serializes daily runs, manual runs and restore; Restore waits on it with a timeout, the
    /// others wait without one.
    /// </summary>
    private static readonly object RunLock = new();

    /// <summary>
    /// Override hooks for paths, the clock and a post-write step; when null or empty, the default
    /// path sources and DateTime.Now are used.
    /// </summary>
    internal static string? BackupDirOverride;
    internal static string? DatabasePathOverride;
    internal static string? ReceiptDirOverride;
    internal static string? ReasonDocDirOverride;
    internal static Func<DateTime>? ClockOverride;
    internal static Action<string>? AfterSnapshotWriteForTest;

    /// <summary>
    /// Holds 1 while a startup backup is announced but not finished; CurrentWarning reads it and
    /// treats the last backup as happening now.
    /// </summary>
    private static int _startupPending;
    /// <summary>
    /// Set to 1 by Restore on the real ledger; the startup task reads it and skips its daily run.
    /// </summary>
    private static int _restoredThisRun;
    /// <summary>
    /// Kept so WaitStartupSnapshot has a task to wait on.
    /// </summary>
    private static Task? _startupTask;

    public static event Action? StatusChanged;

    /// <summary>
    /// All backup timestamps and daily names come from here, so a test clock shifts them together.
    /// </summary>
    internal static DateTime Now => ClockOverride?.Invoke() ?? DateTime.Now;

    public static string BackupDir
    {
        get
        {
            // Only the override directory is created here; the default path is returned as
            // AppPaths gives it.
            string? over = BackupDirOverride;
            if (!string.IsNullOrEmpty(over))
            {
                Directory.CreateDirectory(over);
                return over;
            }
            return AppPaths.BackupDir;
        }
    }

    public static string DatabasePath => DatabasePathOverride ?? AppPaths.DatabasePath;

    private static string ReceiptDir => ReceiptDirOverride ?? AppPaths.ReceiptDir;
    private static string ReasonDocDir => ReasonDocDirOverride ?? ReasonDocStore.Root;

    // ── 설정 ──

    public static bool AutoEnabled(AppDb db) => db.GetSetting(KeyAuto, "1") != "0";

    public static int RetentionDays(AppDb db)
    {
        // Unparsable text, or a value outside 1 to 90, falls back to 7: "0" or "abc" gives 7,
        // while "14" gives 14. CleanupOldAuto uses the result as a count of the newest daily files
        // to keep.
        return int.TryParse(db.GetSetting(KeyRetention, "7"), out int days) && days >= 1 && days <= RemoteReminderDays
            ? days
            : 7;
    }

    /// <summary>외부(USB·NAS) 매일 백업 보관 일수. 외부 폴더는 데이터 정책상 PC별이라 각 PC DB에 둔다.</summary>
    public static int ExternalRetentionDays(AppDb db)
    {
        // Accepts 1 to 365. Otherwise it returns ReminderHideDays, which is 30 and the same as the
        // default text, so "400" yields 30.
        return int.TryParse(db.GetSetting(KeyExternalRetention, "30"), out int days) && days >= 1 && days <= 365 ? days : ReminderHideDays;
    }

    /// <summary>
    /// An empty result means no external folder; callers test Length &gt; 0 to decide whether
    /// external copying is active.
    /// </summary>
    public static string ExternalDir(AppDb db) => db.GetSetting(KeyExternalDir, "").Trim();
    /// <summary>
    /// Receipt photos are mirrored only when the setting is exactly "1"; the default is off.
    /// </summary>
    public static bool ExternalReceiptsEnabled(AppDb db) => db.GetSetting(KeyExternalReceipts, "") == "1";

    /// <summary>
    /// The time of day is dropped, so every run on one calendar day targets the same file name.
    /// </summary>
    internal static string AutoFileName(DateTime day) => $"{Prefix}{day:yyyyMMdd}{Ext}";

    // ── 시작 시(자동 일일) ──

    internal static bool StartupSnapshotPending => Volatile.Read(ref _startupPending) == 1;

    /// <summary>시작 시 자동 백업이 곧 백그라운드에서 돌 예정임을 표시한다(그동안 백업 경고를 내지 않도록).</summary>
    public static void MarkStartupSnapshotPending(AppDb db)
    {
        // With automatic backup off, no startup run will produce a backup, so nothing is marked
        // and warnings are evaluated normally.
        if (!AutoEnabled(db))
        {
            return;
        }
        Interlocked.Exchange(ref _startupPending, 1);
    }

    public static Task RunStartupSnapshotInBackground(AppDb db)
    {
        // The task is stored so WaitStartupSnapshot can wait on it; includeExternal is false, so
        // this run writes only the local daily file.
        return _startupTask = Task.Run(() =>
        {
            try
            {
                // 이번 실행에서 이미 복원을 했으면 자동 백업은 건너뛴다 — 놓쳐도 다음에 한다.
                if (Volatile.Read(ref _restoredThisRun) == 0)
                {
                    RunDailySnapshot(db, includeExternal: false);
                }
            }
            finally
            {
                // Cleared in finally so a failed run cannot leave warnings suppressed; listeners
                // are then told to re-read the status.
                Interlocked.Exchange(ref _startupPending, 0);
                RaiseStatusChanged();
            }
        });
    }

    public static bool WaitStartupSnapshot(TimeSpan timeout)
    {
        try
        {
            // No task counts as finished; false means the timeout passed while the run was still
            // going.
            return _startupTask?.Wait(timeout) ?? true;
        }
        catch (AggregateException)
        {
            // A faulted task also counts as finished, and its exception is not passed on to the
            // caller.
            return true;
        }
    }

    internal static void ResetStartupStateForTest()
    {
        Interlocked.Exchange(ref _startupPending, 0);
        Interlocked.Exchange(ref _restoredThisRun, 0);
        _startupTask = null;
    }

    // ── 일일 백업(종료 경로) ──

    /// <summary>
    /// 자동 일일 백업. 그날 자동 백업 파일이 이미 있으면 새로 만들지 않고 성공으로 본다. 외부 폴더가
    /// 정해져 있으면 로컬 성공분을 검증 후 복사한다(외부 실패는 로컬 결과를 바꾸지 않는다).
    /// </summary>
    public static BackupRunResult RunDailySnapshot(AppDb db, bool includeExternal = true)
    {
        BackupRunResult result;
        // The core work and error recording happen under the lock; activity logging and the change
        // event run after the lock is released.
        lock (RunLock)
        {
            try
            {
                result = RunDailyCore(db, includeExternal);
            }
            catch (Exception ex)
            {
                // Any exception escaping the core becomes the stored last error and a failed
                // result, so callers never see an exception from the backup work itself.
                string message = "자동 백업 중 오류가 났습니다: " + Friendly(ex);
                TryRecordError(db, message);
                result = new BackupRunResult(false, false, false, "", false, false, "", 0, 0, message);
            }
        }
        // On a day when the file already existed and nothing failed, no activity entry is written,
        // so repeated startups do not fill the log.
        if (result.LocalCreated || result.Error.Length > 0)
        {
            db.LogActivity("백업·복원", result.Error.Length > 0 ? "자동 백업 문제" : "자동 백업",
                (result.LocalCreated ? $"자동 백업 만듦: {Path.GetFileName(result.LocalPath)}{(result.ExternalOk ? " · 외부 폴더에도 복사" : "")}" : "자동 백업") +
                (result.Error.Length > 0 ? $" — 문제: {result.Error}" : ""));
        }
        RaiseStatusChanged();
        return result;
    }

    private static BackupRunResult RunDailyCore(AppDb db, bool includeExternal)
    {
        // With automatic backup disabled, this returns at once with the first flag set and no
        // error, leaving the last-error settings untouched.
        if (!AutoEnabled(db))
        {
            return new BackupRunResult(true, false, false, "", false, false, "", 0, 0, "");
        }
        DateTime now = Now;
        // The daily file name depends only on the date, so the file's existence answers whether
        // today's local backup is already done.
        string verified = Path.Combine(BackupDir, AutoFileName(now.Date));
        var errors = new List<string>();
        bool localOk = false, localCreated = false, externalCopied = false;
        string externalPath = "";
        int mirroredReasonDocs = 0, mirroredReceipts = 0;
        if (File.Exists(verified))
        {
            // An existing file counts as success. Its write time is stored only if it is newer
            // than the saved last-success time, and the last-auto time is not touched.
            localOk = true;
            MarkTimeIfNewer(db, KeyLastOk, File.GetLastWriteTime(verified));
        }
        else
        {
            // The local-success and created flags move together here; only this branch produces a
            // new file.
            var (ok, error) = CreateVerifiedSnapshot(db, verified);
            localOk = ok;
            localCreated = ok;
            if (ok)
            {
                string stampText = Now.ToString(TimeFormat, CultureInfo.InvariantCulture);
                db.SaveSetting(KeyLastOk, stampText);
                db.SaveSetting(KeyLastAuto, stampText);
            }
            else
            {
                errors.Add(error);
            }
        }
        // Old daily files are pruned only after today's file exists, so a failing run never
        // shrinks the set of backups.
        if (localOk)
        {
            CleanupOldAuto(db);
        }

        string extDir = ExternalDir(db);
        bool externalActive = extDir.Length > 0;
        // External work needs three things: a folder, a caller that asked for it, and a good local
        // file to copy.
        if (externalActive && includeExternal && localOk)
        {
            // 오늘 이미 외부 복사를 마쳤으면 다시 복사하지 않는다.
            if (ExternalDoneToday(db, now))
            {
                externalCopied = true;
                externalPath = Path.Combine(extDir, AutoFileName(now.Date));
            }
            else
            {
                // Copies the verified daily file under its own name, so the external folder holds
                // the same daily names that CleanupExternal later prunes.
                var (copyOk, copyPath, copyError) = CopyToExternal(verified, extDir);
                externalCopied = copyOk;
                externalPath = copyPath;
                if (copyOk)
                {
                    db.SaveSetting(KeyLastExternalOk, Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
                    // Pruning and mirroring follow only a successful copy; mirror failures go into
                    // the same error list.
                    CleanupExternal(db, extDir);
                    (mirroredReasonDocs, mirroredReceipts) = MirrorFolders(db, extDir, errors);
                }
                else
                {
                    errors.Add(copyError);
                }
            }
        }

        // When an external folder is set but this run skipped it (the startup run), a clean local
        // run does not clear the stored error. An earlier external error therefore stays recorded
        // until a run that tries the external copy succeeds.
        FinishRun(db, errors, !externalActive || includeExternal);
        // The result joins errors with newlines, whereas FinishRun stores them joined with " / ".
        return new BackupRunResult(
            false,
            localOk,
            localCreated,
            verified,
            externalActive,
            externalCopied,
            externalPath,
            mirroredReasonDocs,
            mirroredReceipts,
            string.Join("\n", errors));
    }

    // 사용자가 누르는 수동 백업은 항상 새 파일로 만든다. 외부 폴더가 정해져 있으면
    // 외부 복사·사진 거울·외부 정리까지 한다 — 외부 복사만 실패해도 로컬 백업은 성공으로 남긴다.
    public static BackupRunResult BackupNowFull(AppDb db)
    {
        BackupRunResult result;
        lock (RunLock)
        {
            try
            {
                result = BackupNowCore(db);
            }
            catch (Exception ex)
            {
                string message = "백업 중 오류가 났습니다: " + Friendly(ex);
                TryRecordError(db, message);
                result = new BackupRunResult(false, false, false, "", false, false, "", 0, 0, message);
            }
        }
        // Unlike the daily path, every manual attempt is logged, successful or not; external
        // problems are appended to a success entry.
        db.LogActivity("백업·복원", result.LocalOk ? "지금 백업" : "백업 실패",
            result.LocalOk
                ? $"백업 만듦: {Path.GetFileName(result.LocalPath)}{(result.ExternalOk ? " · 외부 폴더에도 복사" : "")}" + (result.Error.Length > 0 ? $" — 문제: {result.Error}" : "")
                : "백업 실패: " + result.Error);
        RaiseStatusChanged();
        return result;
    }

    private static BackupRunResult BackupNowCore(AppDb db)
    {
        var errors = new List<string>();
        DateTime now = Now;
        // The name includes seconds, so two presses within the same second target the same path,
        // and the second one fails at the final move, which does not overwrite.
        string manualName = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string manualPath = Path.Combine(BackupDir, $"{Prefix}{manualName}_수동{Ext}");
        string extDir = ExternalDir(db);
        var (localOk, localError) = CreateVerifiedSnapshot(db, manualPath);
        if (!localOk)
        {
            errors.Add(localError);
            // A failed local backup records its error and returns without trying the external
            // folder.
            FinishRun(db, errors, clearOnSuccess: true);
            return new BackupRunResult(
                false,
                false,
                false,
                manualPath,
                extDir.Length > 0,
                false,
                "",
                0,
                0,
                localError);
        }

        // 로컬 백업을 만든 뒤에만 "마지막 성공"을 기록한다.
        db.SaveSetting(KeyLastOk, Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
        bool externalOk = false;
        string externalPath = "";
        int mirroredReasonDocs = 0, mirroredReceipts = 0;
        if (extDir.Length > 0)
        {
            // Copies the new manual file, not the daily one, into the external folder.
            var (copyOk, copyPath, copyError) = CopyToExternal(manualPath, extDir);
            externalOk = copyOk;
            externalPath = copyPath;
            if (copyOk)
            {
                db.SaveSetting(KeyLastExternalOk, Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
                CleanupExternal(db, extDir);
                (mirroredReasonDocs, mirroredReceipts) = MirrorFolders(db, extDir, errors, force: true);
            }
            else
            {
                // 로컬은 성공한 상태를 유지한다. 외부 실패는 별도 메시지로 정확히 알린다.
                errors.Add(copyError);
            }
        }
        // Called with clearOnSuccess, so a fully clean manual run erases any earlier stored error,
        // including one left by an external folder.
        FinishRun(db, errors, clearOnSuccess: true);
        return new BackupRunResult(
            false,
            true,
            true,
            manualPath,
            extDir.Length > 0,
            externalOk,
            externalPath,
            mirroredReasonDocs,
            mirroredReceipts,
            string.Join("\n", errors));
    }

    // ── 스냅샷 원자화 ──

    internal static (bool Ok, string Error) CreateVerifiedSnapshotForRemote(AppDb db, string path)
        => CreateVerifiedSnapshot(db, path);

    /// <summary>
    /// 임시 .tmp 파일에 쓰고 → 검사하고 → 통과한 것만 최종 이름으로 옮긴다.
    /// 검사에 실패하면 임시 파일을 지우고 오류 문구를 돌려준다.
    /// </summary>
    private static (bool Ok, string Error) CreateVerifiedSnapshot(AppDb db, string finalPath)
    {
        // The temporary file sits in the destination folder itself, so the final File.Move is a
        // rename within one volume rather than a second copy.
        string dir = Path.GetDirectoryName(finalPath)!;
        string tempPath = Path.Combine(dir, $"{TempPrefix}{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(dir);
            // Removes temporary files left more than an hour earlier by interrupted runs; younger
            // ones are left alone.
            CleanupStaleTemps(dir);
            db.BackupTo(tempPath);
            // 레이아웃 정보를 장부 복사본에 함께 넣는다.
            LayoutBackup.Embed(tempPath);
            // The hook sees the fully written temporary file before the check, so anything it
            // changes is what the check examines.
            AfterSnapshotWriteForTest?.Invoke(tempPath);
            string check = QuickCheck(tempPath);
            if (check != "ok")
            {
                TryDelete(tempPath);
                return (false, $"만든 백업 파일을 검사했더니 문제가 있어 삭제했습니다({check}). 저장 공간과 디스크 상태를 확인해 주세요.");
            }
            // With overwrite false, an existing final name makes Move throw; the catch then
            // deletes the temporary file and reports failure instead of replacing an existing
            // backup.
            File.Move(tempPath, finalPath, overwrite: false);
            return (true, "");
        }
        catch (Exception ex)
        {
            TryDelete(tempPath);
            return (false, "이 PC에 백업을 만들지 못했습니다: " + Friendly(ex));
        }
    }

    /// <summary>
    /// Returns exactly "ok" only when quick_check produced a single row reading ok. Otherwise it
    /// returns a short diagnostic string, never an exception, so every caller compares the result
    /// against "ok".
    /// </summary>
    internal static string QuickCheck(string path)
    {
        try
        {
            // Pooling=false: 검사용 연결이 풀에 남아 파일을 붙잡으면 뒤따르는 이동·삭제가 실패한다.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            };
            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "pragma quick_check";
            var messages = new List<string>();
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                // At most five rows are read, and only the first three go into the message.
                while (reader.Read() && messages.Count < 5)
                {
                    messages.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) ?? "");
                }
            }
            // A damaged file makes quick_check list problems instead of ok, so more than one row
            // is always treated as failure.
            if (messages.Count == 1 && messages[0] == "ok")
            {
                return "ok";
            }
            string joined = string.Join("; ", messages.Take(3)).Trim();
            // No rows at all gives a fixed text rather than an empty string; long text is cut to
            // 80 characters plus an ellipsis.
            return joined.Length > 0 ? Cut(joined, 80) : "결과 없음";
        }
        catch (Exception ex)
        {
            // Failures to open or read the file come back as text starting with the cannot-open
            // marker, cut to 80 characters.
            return "열 수 없음: " + Cut(ex.Message, 80);
        }
    }

    // ── 외부 백업 폴더 (verified handoff + retention) ──

    /// <summary>
    /// 검증된 로컬 백업을 외부 폴더로 복사. 원본 파일명 보존(같은 이름이면 덮어씀), .tmp 작성 → 검사 →
    /// 이름 확정. 성공하면 복사된 경로를, 실패하면 오류 이유를 돌려준다.
    /// </summary>
    internal static (bool Ok, string Path, string Error) CopyToExternal(string sourcePath, string extDir)
    {
        // Declared outside the try so the catch can still report the intended path and remove a
        // half-written temporary file.
        string finalPath = "";
        string tempPath = "";
        try
        {
            // Checked first, so a missing drive or share returns a specific message before any
            // file operation.
            if (!ExternalRootAvailable(extDir))
            {
                return (false, "", $"외부 백업 폴더를 찾을 수 없습니다 — USB가 빠져 있거나 NAS 연결이 끊겼습니다. ({extDir})");
            }
            Directory.CreateDirectory(extDir);
            CleanupStaleTemps(extDir);
            finalPath = Path.Combine(extDir, Path.GetFileName(sourcePath)); // 파일명 원본 유지
            long sourceLength = new FileInfo(sourcePath).Length;
            // A same-name file of equal length counts as done, and the copy is skipped, so a
            // second run on the same day does little work.
            if (File.Exists(finalPath) && new FileInfo(finalPath).Length == sourceLength)
            {
                // 같은 크기의 파일이 이미 있으면 복사를 건너뛴다.
                return (true, finalPath, "");
            }
            tempPath = Path.Combine(extDir, $"{TempPrefix}{Guid.NewGuid():N}.tmp");
            File.Copy(sourcePath, tempPath, overwrite: true);
            string check = QuickCheck(tempPath);
            if (check != "ok")
            {
                TryDelete(tempPath);
                return (false, finalPath, $"외부 폴더에 복사한 파일을 검사했더니 문제가 있어 삭제했습니다({check}). USB·NAS 상태를 확인해 주세요.");
            }
            // overwrite is true here, unlike in the local snapshot, so an existing same-name file
            // of a different size is replaced by the checked copy.
            File.Move(tempPath, finalPath, overwrite: true);
            return (true, finalPath, "");
        }
        catch (Exception ex)
        {
            // tempPath is still empty if the failure happened before a copy started, and then
            // there is nothing to delete.
            if (tempPath.Length > 0)
            {
                TryDelete(tempPath);
            }
            return (false, finalPath, "외부 백업 폴더에 복사하지 못했습니다: " + Friendly(ex));
        }
    }

    // 외부 폴더 사용 가능 확인 — 폴더가 있으면 사용 가능, 없으면 드라이브 루트가 살아 있을 때만 사용 가능으로 본다.
    // 검사 자체가 오류를 내면(장치 없음·접근 거부) 사용 불가로 본다.
    private static bool ExternalRootAvailable(string extDir)
    {
        try
        {
            string full = Path.GetFullPath(extDir);
            if (Directory.Exists(full))
            {
                return true;
            }
            // 폴더가 아직 없으면 드라이브 루트가 보일 때만 통과시킨다.
            string? root = Path.GetPathRoot(full);
            // A missing folder on a plugged-in drive passes, and CopyToExternal then creates it;
            // the same path with its drive absent fails.
            return !string.IsNullOrEmpty(root) && Directory.Exists(root);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>외부 백업은 하루 한 번 — 이미 성공했으면(그리고 그 성공이 마지막 외부 폴더 지정보다 나중이면) 건너뜀.</summary>
    private static bool ExternalDoneToday(AppDb db, DateTime now)
    {
        // Example: a success today at 09:00 with the folder set today at 10:00 gives false, so a
        // newly chosen folder still gets its copy that day. A success on an earlier date always
        // gives false.
        DateTime? last = ParseTime(db.GetSetting(KeyLastExternalOk, ""));
        if (!last.HasValue || last.Value.Date != now.Date)
        {
            return false;
        }
        DateTime? setAt = ParseTime(db.GetSetting(KeyExternalSetAt, ""));
        // With no recorded set time, any success today is enough.
        return !setAt.HasValue || last.Value >= setAt.Value;
    }

    /// <summary>
    /// 외부 폴더 자동 정리 — 보관 일수보다 오래된 자동 백업(barojangbu_cs_yyyyMMdd.db)을 지우되,
    /// 최신 파일 3개는 날짜와 상관없이 남긴다.
    /// </summary>
    internal static int CleanupExternal(AppDb db, string extDir)
    {
        // Any exception, such as enumeration failing mid-run, ends cleanup quietly and returns the
        // deletions made so far.
        int deleted = 0;
        try
        {
            DateTime today = Now.Date;
            // Example with 30 days: a file dated exactly 30 days ago equals the cutoff and stays,
            // while one dated 31 days ago is older and can be deleted.
            DateTime cutoff = today.AddDays(-ExternalRetentionDays(db));
            // Manual copies do not match AutoName, so they are neither counted toward the kept
            // three nor deleted.
            var files = Directory.EnumerateFiles(extDir, "barojangbu_cs_*.db")
                .Select(p => (Path: p, Stamp: AutoDate(Path.GetFileName(p))))
                .Where(x => x.Stamp.HasValue)
                .OrderByDescending(x => x.Stamp)
                .ToList();
            // Example with 30 days and daily files aged 1, 2, 31, 40 and 50 days: the three newest
            // (1, 2 and 31) are skipped, then 40 and 50 are deleted.
            foreach (var candidate in files.Skip(ExternalMinKeep))
            {
                // Only successful deletes are counted; a file that could not be removed stays and
                // is not reported.
                if (candidate.Stamp!.Value < cutoff && TryDelete(candidate.Path))
                {
                    deleted++;
                }
            }
        }
        catch (Exception)
        {
        }
        return deleted;
    }

    // ── 외부 자료 거울 (사유서 HTML + 영수증 사진) ──

    private static (int ReasonDocs, int Receipts) MirrorFolders(AppDb db, string extDir, List<string> errors, bool force = false)
    {
        // Compared as a plain date string against the stored marker, so the once-per-day rule
        // follows the calendar day of Now.
        string today = Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // 오늘 이미 거울 복사를 마쳤으면 건너뜀 — 수동 백업은 force로 다시 돈다.
        if (!force && db.GetSetting(KeyLastMirror, "") == today)
        {
            return (0, 0);
        }
        // Reason documents are always mirrored; receipt photos only when that setting is on,
        // otherwise they add zero counts.
        MirrorResult docs = MirrorFolder(ReasonDocDir, Path.Combine(extDir, ExternalReasonDocsFolder));
        MirrorResult photos = ExternalReceiptsEnabled(db)
            ? MirrorFolder(ReceiptDir, Path.Combine(extDir, ExternalReceiptsFolder))
            : new MirrorResult(0, 0, 0);
        int failed = docs.Failed + photos.Failed;
        if (failed > 0)
        {
            errors.Add($"사유서·영수증 사진 {failed:#,0}개를 외부 폴더에 복사하지 못했습니다(저장 공간을 확인해 주세요).");
        }
        else
        {
            // 실패가 없을 때만 오늘분으로 기록한다.
            db.SaveSetting(KeyLastMirror, today);
        }
        // Skipped files are not reported; callers receive only the copied counts.
        return (docs.Copied, photos.Copied);
    }

    /// <summary>
    /// 폴더를 하위 폴더까지 거울 복사한다 — 대상에 크기가 같고 수정 시각 차이가 2초 이내인 파일이 있으면
    /// 건너뛰고, 작성 중 임시 파일은 복사하지 않는다.
    /// </summary>
    internal static MirrorResult MirrorFolder(string sourceDir, string destDir)
    {
        // Source files are only ever copied over; files in the destination that are gone from the
        // source stay in place.
        int copied = 0, skipped = 0, failed = 0;
        // A missing source folder is not an error and yields zero counts.
        if (!Directory.Exists(sourceDir))
        {
            return new MirrorResult(0, 0, 0);
        }
        IEnumerable<string> files;
        try
        {
            // The listing is built in full first, so an access error during enumeration is caught
            // here and counted as one failure.
            files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories).ToList();
        }
        catch (Exception)
        {
            return new MirrorResult(0, 0, 1);
        }

        foreach (string sourceFile in files)
        {
            try
            {
                if (Path.GetFileName(sourceFile).StartsWith(TempPrefix, StringComparison.Ordinal))
                {
                    continue; // 작성 중 임시 파일은 원본으로 보지 않음
                }
                // Relative paths keep the source subfolder layout under destDir.
                string relative = Path.GetRelativePath(sourceDir, sourceFile);
                string destFile = Path.Combine(destDir, relative);
                var sourceInfo = new FileInfo(sourceFile);
                if (File.Exists(destFile))
                {
                    var destInfo = new FileInfo(destFile);
                    // The two-second tolerance absorbs file systems that store write times
                    // coarsely, such as FAT with its two-second resolution.
                    if (destInfo.Length == sourceInfo.Length
                        && Math.Abs((destInfo.LastWriteTimeUtc - sourceInfo.LastWriteTimeUtc).TotalSeconds) <= 2)
                    {
                        skipped++;
                        continue;
                    }
                }
                // Each destination subfolder is created on demand before the copy.
                Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
                File.Copy(sourceFile, destFile, overwrite: true);
                copied++;
            }
            catch (Exception)
            {
                // A single file failure is counted, and the remaining files still go through the
                // loop.
                failed++;
            }
        }
        return new MirrorResult(copied, skipped, failed);
    }

    // ── 외부 폴더 진단·지정 ──

    /// <summary>
    /// 선택/설정 위치의 무엇인지 진단(가능한 범위에서): 없음·클라우드 동기화 폴더(MYBOX·OneDrive·구글
    /// 드라이브 등 — 동기화 켜져 있어야 올라감)·NAS(UNC 또는 Windows 네트워크 드라이브)·장부와 같은 디스크
    /// (고장 대비 안 됨)·USB(이동식)·이 PC 안의 다른 디스크·드라이브 없음. dataDir은 테스트 주입용.
    /// </summary>
    internal static BackupLocationInfo DescribeLocation(string dir, string? dataDir = null)
    {
        // Null and whitespace-only input both count as not chosen.
        dir = (dir ?? "").Trim();
        if (dir.Length == 0)
        {
            return new BackupLocationInfo(BackupLocationKind.None, "외부 백업 위치를 아직 정하지 않았습니다.");
        }
        string full;
        string dataPath;
        try
        {
            full = Path.GetFullPath(dir);
            // The data directory defaults to the folder holding the ledger database; it drives the
            // same-drive check below.
            dataPath = Path.GetFullPath(dataDir ?? Path.GetDirectoryName(DatabasePath) ?? AppPaths.DataDir);
        }
        catch (Exception)
        {
            // 경로 자체가 잘못된 경우.
            return new BackupLocationInfo(BackupLocationKind.Missing, "폴더 이름이 올바르지 않습니다. 다시 선택해 주세요.");
        }
        // The order of checks matters: cloud folders are recognized before the UNC and drive
        // checks, so a sync folder on the ledger's own drive is reported as cloud sync, not as
        // same drive.
        if (IsCloudSyncPath(full))
        {
            return new BackupLocationInfo(BackupLocationKind.CloudSync, "클라우드 동기화 폴더입니다. 동기화 프로그램(OneDrive·구글 드라이브·MYBOX 등)이 켜져 있어야 인터넷에도 올라갑니다.");
        }
        // A leading double backslash marks a UNC share path.
        if (full.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return new BackupLocationInfo(BackupLocationKind.Network, "NAS(네트워크) 폴더입니다. PC가 고장 나도 백업이 남습니다.");
        }
        string root = Path.GetPathRoot(full) ?? "";
        string dataRoot = Path.GetPathRoot(dataPath) ?? "";
        // Roots are compared without the trailing backslash and case-insensitively. Example: a
        // folder under D: with the ledger under C: moves on to the drive-type check, while a
        // folder under C: is reported as same drive.
        if (root.Length > 0 && string.Equals(root.TrimEnd('\\'), dataRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            return new BackupLocationInfo(BackupLocationKind.SameDrive, $"장부와 같은 디스크({root.TrimEnd('\\')})입니다. PC나 디스크가 고장 나면 장부와 백업이 함께 사라집니다. USB·NAS 폴더를 선택해 주세요.");
        }
        DriveType type;
        try
        {
            // DriveInfo throws for roots it cannot use, and that case is treated like a missing
            // drive.
            type = new DriveInfo(root).DriveType;
        }
        catch (Exception)
        {
            type = DriveType.NoRootDirectory;
        }
        BackupLocationInfo result;
        switch (type)
        {
            case DriveType.Removable:
                result = new BackupLocationInfo(BackupLocationKind.Removable, "USB 등 이동식 디스크입니다. 꽂혀 있을 때 복사됩니다(하루 한 번 이상 꽂아 두세요).");
                break;
            case DriveType.Network:
                result = new BackupLocationInfo(BackupLocationKind.Network, "NAS(네트워크 드라이브)입니다. PC가 고장 나도 백업이 남습니다.");
                break;
            // Unknown and no-root both mean the drive cannot be seen right now.
            case DriveType.Unknown:
            case DriveType.NoRootDirectory:
                result = new BackupLocationInfo(BackupLocationKind.Missing, $"지금은 {root.TrimEnd('\\')} 드라이브가 보이지 않습니다(USB가 빠져 있거나 NAS가 끊겼을 수 있습니다).");
                break;
            // Any other type, such as a fixed disk, is reported as another local disk.
            default:
                result = new BackupLocationInfo(BackupLocationKind.OtherDisk, "이 PC 안의 다른 디스크입니다. 같은 하드디스크를 나눈 칸이면 고장 대비가 안 되니, 되도록 USB·NAS를 쓰세요.");
                break;
        }
        return result;
    }

    /// <summary>
    /// 클라우드 동기화 폴더 판정 — 경로 성분에 알려진 서비스 이름이 들어 있으면 클라우드 동기화 폴더로 본다
    /// (MYBOX처럼 드라이브 밖 사용자 폴더에 만들어지는 경우도 있으므로 이 방식이 필요하다).
    /// </summary>
    private static bool IsCloudSyncPath(string full)
    {
        // Names of common sync services; each one is matched as a case-insensitive substring of a
        // path component.
        string[] marks = ["OneDrive", "Google Drive", "GoogleDrive", "내 드라이브", "My Drive", "MYBOX", "Dropbox", "iCloudDrive", "iCloud Drive", "Synology Drive"];
        // Matching is per component, so a folder whose name merely contains a listed word also
        // counts as cloud sync.
        return full.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries)
            .Any(part => marks.Any(m => part.Contains(m, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>외부 폴더 지정·해제. 경로가 바뀌면 지정 시각을 새로 기록한다.</summary>
    public static void SetExternalDir(AppDb db, string dir)
    {
        dir = (dir ?? "").Trim();
        // Setting the same path again writes nothing, logs nothing and keeps the original set
        // time, so neither ExternalDoneToday nor the warning grace period is reset.
        if (dir == ExternalDir(db))
        {
            return;
        }
        db.SaveSetting(KeyExternalDir, dir);
        // The set time is cleared together with the folder; Evaluate uses it as a starting point,
        // which gives a newly set folder two days before a staleness warning.
        db.SaveSetting(KeyExternalSetAt, dir.Length == 0 ? "" : Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
        db.LogActivity("백업·복원", "외부 백업 폴더", dir.Length == 0 ? "외부 백업 폴더 지정을 해제했습니다" : $"외부 백업 폴더 지정: {dir}");
        RaiseStatusChanged();
    }

    /// <summary>
    /// 외부 백업 안내를 잠시 숨긴다 — 클라우드 백업만 켜고 외부 폴더가 없는 PC는 90일, 그 밖에는 30일.
    /// </summary>
    public static void HideReminder(AppDb db)
    {
        // Example: cloud backup on with no external folder hides the reminder for 90 days; any
        // other combination hides it for 30.
        HideReminderFor(db, RemoteBackupService.Enabled(db) && ExternalDir(db).Length == 0 ? RemoteReminderDays : ReminderHideDays);
    }

    internal static void HideReminderFor(AppDb db, int days)
    {
        // Stored as an absolute end time, which Hidden compares against now.
        db.SaveSetting(KeyReminderHiddenUntil, Now.AddDays(days).ToString(TimeFormat, CultureInfo.InvariantCulture));
        RaiseStatusChanged();
    }

    // ── 상태·경고 ──

    public static BackupStatus ReadStatus(AppDb db)
    {
        // The newer of last-success and last-auto is used, so either kind of success counts.
        DateTime? last = Max(ParseTime(db.GetSetting(KeyLastOk, "")), ParseTime(db.GetSetting(KeyLastAuto, "")));
        string ext = ExternalDir(db);
        return new BackupStatus(
            AutoEnabled(db),
            last,
            ext,
            ParseTime(db.GetSetting(KeyLastExternalOk, "")),
            ParseTime(db.GetSetting(KeyExternalSetAt, "")),
            db.GetSetting(KeyLastError, "").Trim(),
            ParseTime(db.GetSetting(KeyLastErrorAt, "")),
            ParseTime(db.GetSetting(KeyReminderHiddenUntil, "")),
            ext.Length == 0 ? BackupLocationKind.None : DescribeLocation(ext).Kind,
            RemoteBackupService.Enabled(db) && LanConfig.RunsSharedJobs,
            RemoteBackupService.LastOk(db),
            RemoteBackupService.SetAt(db));
    }

    public static BackupWarning Evaluate(BackupStatus s, DateTime now)
    {
        // The last error, cut to 60 characters, is appended in brackets to the local and external
        // serious warnings only.
        string error = s.LastError.Length > 0 ? $" ({Cut(s.LastError, 60)})" : "";
        // Checks run in priority order and the first match wins: missing or stale local backup,
        // stale cloud backup, stale external backup, external folder on the same drive, then
        // reminders. Example: a last success 49 hours ago exceeds two days and returns the serious
        // local warning.
        if (!s.LastOk.HasValue || now - s.LastOk.Value > StaleAfter)
        {
            // When automatic backup is off, that fact is shown instead of the error text.
            string detail = !s.AutoEnabled ? " (자동 백업이 꺼져 있습니다)" : error;
            return new BackupWarning(BackupWarnLevel.Serious, $"⚠ 이틀 넘게 장부 백업이 되지 않았습니다{detail}. 여기를 눌러 확인해 주세요.", false);
        }
        if (s.RemoteEnabled)
        {
            // Taking the later of last success and set time gives a freshly enabled cloud backup
            // two days before it can look stale.
            DateTime? remote = Max(s.RemoteLastOk, s.RemoteSetAt);
            if (!remote.HasValue || now - remote.Value > StaleAfter)
            {
                return new BackupWarning(BackupWarnLevel.Serious, "⚠ 클라우드 백업이 이틀 넘게 되지 않았습니다. 인터넷 연결을 확인한 뒤 여기를 눌러 확인해 주세요.", false);
            }
        }
        if (s.ExternalDir.Length > 0)
        {
            DateTime? external = Max(s.LastExternalOk, s.ExternalSetAt);
            if (!external.HasValue || now - external.Value > StaleAfter)
            {
                return new BackupWarning(BackupWarnLevel.Serious, $"⚠ 외부 백업(USB·NAS)이 이틀 넘게 되지 않았습니다{error}. USB를 꽂거나 NAS를 켠 뒤 여기를 눌러 확인해 주세요.", false);
            }
            // The same-drive hint can be hidden, unlike the staleness warnings above.
            if (s.ExternalKind == BackupLocationKind.SameDrive && !Hidden(s, now))
            {
                return new BackupWarning(BackupWarnLevel.Soft, "💡 외부 백업 폴더가 장부와 같은 디스크에 있어 PC가 고장 나면 함께 사라집니다. 여기를 눌러 USB·NAS 폴더로 바꿔 주세요.", true);
            }
            // With an external folder set and fresh, no reminder is shown.
            return BackupWarning.None;
        }
        if (Hidden(s, now))
        {
            return BackupWarning.None;
        }
        // Without an external folder, the final soft reminder depends on whether cloud backup is
        // on; soft warnings pass true as the last argument, serious ones pass false.
        return s.RemoteEnabled
            ? new BackupWarning(BackupWarnLevel.Soft, "💡 클라우드 백업은 보조 수단입니다. USB·외장 디스크에도 별도 백업을 권장합니다. 여기를 눌러 외부 백업 위치를 지정할 수 있습니다.", true)
            : new BackupWarning(BackupWarnLevel.Soft, "💡 장부 백업이 이 PC 안에만 있습니다. PC 고장·포맷 시 장부와 인증키가 함께 유실될 수 있으므로, 여기를 눌러 USB·NAS 외부 백업을 설정해 두세요.", true);
    }

    private static bool Hidden(BackupStatus s, DateTime now)
    {
        // No stored time, or a time already passed, means not hidden.
        return s.ReminderHiddenUntil is { } until && now < until;
    }

    /// <summary>시작 시 자동 백업이 진행 중이면 마지막 백업을 지금으로 보고 평가한다.</summary>
    public static BackupWarning CurrentWarning(AppDb db)
    {
        BackupStatus status = ReadStatus(db);
        DateTime now = Now;
        // The record copy replaces only LastOk, so a pending startup run cannot trigger the
        // stale-local warning, while the remaining checks still apply.
        return Evaluate(StartupSnapshotPending ? status with { LastOk = now } : status, now);
    }

    public static string StatusText(AppDb db)
    {
        BackupStatus s = ReadStatus(db);
        DateTime now = Now;
        var lines = new List<string>
        {
            "마지막 백업(이 PC): " + When(s.LastOk, now) + (s.AutoEnabled ? "" : "  — 자동 백업 꺼짐"),
        };
        lines.Add(s.ExternalDir.Length == 0
            ? "마지막 백업(외부): 외부 백업 위치를 정하지 않았습니다"
            : "마지막 백업(외부): " + When(s.LastExternalOk, now) + "  —  " + s.ExternalDir);
        // The cloud backup's last error is read directly from RemoteBackupService and shown only
        // when non-empty.
        lines.Add(s.RemoteEnabled
            ? "클라우드 백업(보조): " + When(s.RemoteLastOk, now) + (RemoteBackupService.LastError(db) is { Length: > 0 } rem ? $"  — 문제: {Cut(rem, 80)}" : "")
            : "클라우드 백업(보조): 꺼짐");
        lines.Add(s.LastError.Length == 0
            ? "마지막 오류: 없음"
            : "마지막 오류: " + (s.LastErrorAt is { } at ? at.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " " : "") + s.LastError);
        return string.Join("\r\n", lines);
    }

    private static string When(DateTime? t, DateTime now)
    {
        if (!t.HasValue)
        {
            return "아직 없음";
        }
        string stamp = t.Value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Days are counted between calendar dates, not elapsed hours, so 23:50 yesterday seen at
        // 00:10 today shows as yesterday.
        int days = (now.Date - t.Value.Date).Days;
        // A time whose date lies after today's date gives negative days and shows only the stamp,
        // with no label.
        return days switch
        {
            0 => stamp + " (오늘)",
            1 => stamp + " (어제)",
            < 0 => stamp,
            _ => stamp + $" ({days}일 전)",
        };
    }

    private static void FinishRun(AppDb db, List<string> errors, bool clearOnSuccess = true)
    {
        // 오류가 없으면(clearOnSuccess일 때) 지난 "마지막 오류"를 지우고, 있으면 모아서 기록한다.
        if (errors.Count == 0)
        {
            if (!clearOnSuccess)
            {
                return;
            }
            // The writes are skipped when no error is stored, so a clean run usually leaves the
            // settings untouched.
            if (db.GetSetting(KeyLastError, "").Length > 0)
            {
                db.SaveSetting(KeyLastError, "");
                db.SaveSetting(KeyLastErrorAt, "");
            }
            return;
        }
        // Several errors are joined with " / ", and TryRecordError cuts the result to 300
        // characters.
        TryRecordError(db, string.Join(" / ", errors));
    }

    private static void TryRecordError(AppDb db, string message)
    {
        try
        {
            db.SaveSetting(KeyLastError, Cut(message, 300));
            db.SaveSetting(KeyLastErrorAt, Now.ToString(TimeFormat, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // 오류 기록 실패는 백업 결과에 넣지 않는다 — 조용히 넘김.
        }
    }

    public static void NotifyChanged() => RaiseStatusChanged();

    private static void RaiseStatusChanged()
    {
        try
        {
            // Handlers run on the calling thread, which for the startup run is the background
            // task's thread.
            StatusChanged?.Invoke();
        }
        catch (Exception)
        {
            // 알림은 보조 기능 — 실패해도 종료 흐름을 막지 않음.
        }
    }

    // ── 백업 목록·상세(복원 대상 선택의 기초) ──

    public static List<BackupEntry> List() => List(BackupDir);

    /// <summary>
    /// Entries are sorted newest first by the time in the file name, falling back to the file's
    /// write time when the name has none.
    /// </summary>
    public static List<BackupEntry> List(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return [];
        }
        return Directory.EnumerateFiles(dir, "barojangbu_cs_*.db")
            .Where(p => p.EndsWith(Ext, StringComparison.OrdinalIgnoreCase))
            .Select(p => new BackupEntry(p, NameStamp(Path.GetFileName(p)) ?? new FileInfo(p).LastWriteTime, new FileInfo(p).Length, AutoDate(Path.GetFileName(p)) != null))
            .OrderByDescending(x => x.CreatedAt)
            .ToList();
    }

    public static string KindLabel(BackupEntry entry)
    {
        // Pre-restore copies are recognized by their marker; they never match AutoName, so cleanup
        // never deletes them.
        if (Path.GetFileName(entry.Path).Contains("_복원전", StringComparison.Ordinal))
        {
            return "복원 전";
        }
        return entry.IsAuto ? "자동" : "수동";
    }

    /// <summary>백업 파일 진단: 바로장부 파일 여부·손상 여부·간단 정보(복원 전 선택 대화상자용).</summary>
    public static BackupFileInfo Inspect(string path)
    {
        // Checks go from cheapest to most specific: existence, the 16-byte header, quick_check,
        // the three expected tables, then summary values. Any failure returns a not-ok info with
        // the reason instead of throwing.
        var fi = new FileInfo(path);
        // Fail reports the file's time and size when the file exists, and minimum or zero values
        // otherwise.
        BackupFileInfo Fail(string why) => new(path, false, why,
            fi.Exists ? fi.LastWriteTime : DateTime.MinValue, fi.Exists ? fi.Length : 0, "", 0, "");

        if (!fi.Exists)
        {
            return Fail("파일을 찾을 수 없습니다.");
        }
        try
        {
            byte[] head = new byte[16];
            using (var fs = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite))
            {
                // A file shorter than 16 bytes, or whose first 15 bytes are not the standard
                // SQLite header text, is rejected before any connection is opened.
                if (fs.Read(head, 0, head.Length) < head.Length || System.Text.Encoding.ASCII.GetString(head, 0, 15) != "SQLite format 3")
                {
                    return Fail("바로장부 백업 파일이 아닙니다.");
                }
            }
            string check = QuickCheck(path);
            if (check != "ok")
            {
                return Fail($"파일이 손상되었습니다({check}).");
            }
            using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            conn.Open();
            using var cmd = conn.CreateCommand();
            // All three tables must exist; any other SQLite database gives a count below 3.
            cmd.CommandText = "select count(*) from sqlite_master where type='table' and name in ('partners','transactions','app_settings')";
            if (Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) != 3)
            {
                return Fail("바로장부 장부 파일이 아닙니다.");
            }
            cmd.CommandText = "select value from app_settings where key='company.name'";
            // A missing company row yields null from ExecuteScalar, which Convert.ToString turns
            // into an empty string.
            string company = Convert.ToString(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) ?? "";
            // max over no rows is null, so coalesce keeps GetString from failing on an empty
            // ledger.
            cmd.CommandText = "select count(*), coalesce(max(tx_date), '') from transactions";
            long count = 0;
            string lastDate = "";
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    count = reader.GetInt64(0);
                    lastDate = reader.GetString(1);
                }
            }
            // Only the first ten characters of the latest transaction date are kept.
            return new BackupFileInfo(path, true, "", fi.LastWriteTime, fi.Length, company.Trim(), count, lastDate.Length >= 10 ? lastDate.Substring(0, 10) : lastDate);
        }
        catch (Exception ex)
        {
            return Fail("파일을 열 수 없습니다: " + Cut(ex.Message, 80));
        }
    }

    // ── 복원(받기 전 현재 장부를 백업으로 남긴다) ──

    /// <summary>
    /// 백업 파일로 장부를 되돌리고 복원 전 안전복사본 경로를 돌려준다. targetDbPath는 시험에서 장부 경로를
    /// 따로 줄 때 쓴다.
    /// </summary>
    public static string Restore(AppDb db, string backupPath, string? targetDbPath = null, bool? restoreLayout = null)
    {
        // 서브 컴에서는 복원하지 않는다(시험 전용 targetDbPath는 제외).
        if (targetDbPath is null && LanConfig.Current.Role == LanRole.Sub)
        {
            throw new InvalidOperationException("서브 컴에서는 복원할 수 없습니다 — 메인 컴에서 복원해 주세요.");
        }
        if (!File.Exists(backupPath))
        {
            throw new FileNotFoundException("백업 파일을 찾을 수 없습니다.", backupPath);
        }
        // Paths are compared after full resolution and case-insensitively, so the live ledger
        // cannot be picked as its own backup through a differently written path.
        string target = Path.GetFullPath(targetDbPath ?? DatabasePath);
        if (string.Equals(Path.GetFullPath(backupPath), target, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("지금 쓰고 있는 장부 파일 자체는 복원할 수 없습니다. 백업 파일을 선택해 주세요.");
        }
        // Validation happens before the lock is taken, so a bad file is refused without waiting
        // for a running backup.
        BackupFileInfo info = Inspect(backupPath);
        if (!info.Ok)
        {
            throw new InvalidOperationException(info.Problem);
        }
        // 자동 백업·외부 복사와 동시에 장부를 교체하지 않는다. 10초 안에 잠금을 얻지 못하면 멈춘다.
        if (!Monitor.TryEnter(RunLock, TimeSpan.FromSeconds(10)))
        {
            throw new InvalidOperationException("지금 백업을 만드는 중입니다. 잠시 뒤 다시 해 주세요.");
        }
        try
        {
            // 현재 장부가 사라질 수 있으니 먼저 안전복사본을 남긴다.
            string safety = MakeSafetyCopy(db, target);
            // Pooled connections are closed so the live file is not held open while it is
            // replaced.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            // The backup is first copied next to the target, so the final Move is a rename on the
            // same volume and the checked file is exactly what replaces the ledger.
            string staging = target + ".restoring";
            try
            {
                File.Copy(backupPath, staging, overwrite: true);
                string check = QuickCheck(staging);
                if (check != "ok")
                {
                    throw new InvalidOperationException($"복사한 백업 파일을 검사했더니 문제가 있습니다({check}). 다른 백업을 선택해 주세요.");
                }
                File.Move(staging, target, overwrite: true);
                // 이번 실행에서 복원했음을 남겨, 시작 시 자동 백업이 이어서 돌지 않게 한다.
                if (targetDbPath is null)
                {
                    Interlocked.Exchange(ref _restoredThisRun, 1);
                }
            }
            finally
            {
                // The staging file is removed on every path; after a successful move it no longer
                // exists.
                TryDelete(staging);
            }
            // 남은 WAL/SHM은 새 장부에 붙으면 안 되므로 치운다.
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                TryDelete(target + suffix);
            }
            // 장부가 복원된 뒤 백업에 담긴 레이아웃 정보를 꺼내 되돌린다.
            bool? layoutRestore = restoreLayout;
            // Example: a null restoreLayout restores layout only for the real ledger (no target
            // path given); true or false overrides that choice.
            if (layoutRestore.HasValue ? layoutRestore.GetValueOrDefault() : targetDbPath is null)
            {
                LayoutBackup.Extract(target);
            }
            // The entry is written directly to the restored file by path.
            AppDb.LogActivityToFile(target, "백업·복원", "백업에서 복원",
                $"백업에서 되돌림: {Path.GetFileName(backupPath)} ({info.CreatedAt:yyyy-MM-dd HH:mm} 백업)" +
                (safety.Length > 0 ? $" · 되돌리기 전 장부는 {Path.GetFileName(safety)} 로 보관" : ""));
            // An empty return means no safety copy was made because no current ledger file
            // existed.
            return safety;
        }
        finally
        {
            Monitor.Exit(RunLock);
        }
    }

    private static string MakeSafetyCopy(AppDb db, string target)
    {
        // The time is taken from Now on each attempt; a clash within the same second adds _2, _3
        // and so on.
        string safe = Path.Combine(BackupDir, $"{Prefix}{Now:yyyyMMdd_HHmmss}_복원전{Ext}");
        int seq = 2;
        while (File.Exists(safe))
        {
            safe = Path.Combine(BackupDir, $"{Prefix}{Now:yyyyMMdd_HHmmss}_복원전_{seq}{Ext}");
            seq++;
        }
        // 1순위: 열린 장부에서 백업 + 레이아웃 정보, 실패하면 파일 복사(보조).
        try
        {
            // The first choice copies through the open database and embeds layout data; any
            // failure removes the partial file and falls back to a plain file copy.
            db.BackupTo(safe);
            LayoutBackup.Embed(safe);
            return safe;
        }
        catch (Exception)
        {
            TryDelete(safe);
        }
        try
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            if (File.Exists(target))
            {
                File.Copy(target, safe, overwrite: false);
                return safe;
            }
        }
        catch (Exception ex)
        {
            TryDelete(safe);
            // Restore calls this before touching the target, so throwing here leaves the current
            // ledger in place.
            throw new InvalidOperationException("되돌리기 전 현재 장부의 안전복사본을 만들지 못해 복원을 멈췄습니다: " + Friendly(ex), ex);
        }
        return ""; // 현재 장부 파일이 아예 없는 첫 실행 상황 등
    }

    // ── 정리(자동 백업 한정) ──

    private static void CleanupOldAuto(AppDb db)
    {
        // keep is a number of files, not days: the newest keep daily files by name date survive
        // and every older one is deleted. Example: with 7 and nine daily files, the two oldest are
        // deleted.
        int keep = RetentionDays(db);
        // 자동 백업만 센다 — 수동·복원 전 백업은 건드리지 않음.
        List<string> autos = List().Where(x => x.IsAuto).OrderByDescending(x => x.CreatedAt).Select(x => x.Path).ToList();
        foreach (string path in autos.Skip(keep))
        {
            TryDelete(path);
        }
    }

    private static DateTime? AutoDate(string fileName)
    {
        Match m = AutoName.Match(fileName);
        // Both the pattern and the date must be valid; eight digits that form no real date give
        // null.
        return m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d) ? d : (DateTime?)null;
    }

    // 파일 이름의 날짜·시각(yyyyMMdd_HHmmss)을 푼다. 없으면 자동 백업 이름(yyyyMMdd)의 날짜로 본다.
    internal static DateTime? NameStamp(string fileName)
    {
        Match m = StampName.Match(fileName);
        // A name with an eight-digit date and a six-digit time gives that exact moment; a plain
        // daily name falls back to AutoDate and gives midnight of its date.
        return m.Success && DateTime.TryParseExact(m.Groups[1].Value + m.Groups[2].Value, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d)
            ? d
            : AutoDate(fileName);
    }

    internal static DateTime? ParseTime(string text)
    {
        // Null or blank text is treated as never.
        text = (text ?? "").Trim();
        if (text.Length == 0)
        {
            return null;
        }
        if (DateTime.TryParseExact(text, TimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime d))
        {
            return d;
        }
        // Values not in TimeFormat get a second, culture-invariant general parse; anything still
        // unreadable gives null.
        return DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d) ? d : null;
    }

    private static DateTime? Max(DateTime? a, DateTime? b)
    {
        // A null on one side returns the other, and both null gives null.
        return a.HasValue ? (b.HasValue ? (a.Value >= b.Value ? a : b) : a) : b;
    }

    private static void MarkTimeIfNewer(AppDb db, string key, DateTime value)
    {
        DateTime? existing = ParseTime(db.GetSetting(key, ""));
        // Keeps the stored time monotonic, so an older file time never moves last-success
        // backwards.
        if (!existing.HasValue || existing.Value < value)
        {
            db.SaveSetting(key, value.ToString(TimeFormat, CultureInfo.InvariantCulture));
        }
    }

    private static void CleanupStaleTemps(string dir)
    {
        try
        {
            foreach (string file in Directory.EnumerateFiles(dir, $"{TempPrefix}*.tmp"))
            {
                // Age is measured against DateTime.Now, not the overridable Now.
                if (File.GetLastWriteTime(file) < DateTime.Now.AddHours(-1))
                {
                    TryDelete(file);
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Returns true also when the file was already gone; false only when deletion threw.
    /// </summary>
    private static bool TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Cut text gets an ellipsis, so the result can be one character longer than max.
    /// </summary>
    private static string Cut(string text, int max) => text.Length <= max ? text : text.Substring(0, max) + "…";

    /// <summary>
    /// Maps common exception types to user-facing messages; any other exception falls back to its
    /// own message cut to 120 characters.
    /// </summary>
    internal static string Friendly(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "그 폴더에 저장할 권한이 없습니다. 다른 폴더를 선택해 주세요.",
        DirectoryNotFoundException => "폴더를 찾을 수 없습니다(USB가 빠졌거나 NAS가 끊겼을 수 있습니다).",
        DriveNotFoundException => "드라이브를 찾을 수 없습니다(USB가 빠졌거나 NAS가 끊겼을 수 있습니다).",
        IOException io when (io.HResult & 0xFFFF) is 39 or 112 => "저장 공간이 부족합니다. 필요 없는 파일을 삭제하거나 더 큰 USB를 써 주세요.",
        IOException io when (io.HResult & 0xFFFF) is 53 or 64 or 67 => "NAS(네트워크) 연결이 끊겼습니다.",
        _ => Cut(ex.Message, 120),
    };
}
