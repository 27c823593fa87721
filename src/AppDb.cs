/*
 * Keeps an activity log table in the SQLite ledger. Writers insert one row per action with a local
 * timestamp, the machine name and the current user, after masking secret-looking text and limiting
 * lengths. Every writer swallows its own errors so that logging never breaks the caller's save,
 * and a per-thread quiet depth skips all writes while it is raised. Readers filter by day range,
 * category, free text and date mismatch, paging newest-first by (at, id), or fetch the rows tied
 * to one record. A background task, started once per database path, later deletes rows older than
 * the keep period in small batches.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Number of years of history kept; the scheduled cleanup deletes rows older than now minus
    /// this many years.
    /// </summary>
    internal const int ActivityKeepYears = 2;
    /// <summary>
    /// Fixed-width, sortable text; because every at value uses it, plain string comparison in the
    /// range, paging and purge queries follows time order, and ReadActivity parses it back with the
    /// same format.
    /// </summary>
    private const string ActivityTimeFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>
    /// Shared by all threads and accessed only through ActivityUser's Volatile reads and writes; it
    /// stays empty until something is assigned.
    /// </summary>
    private static string _activityUser = "";

    /// <summary>
    /// Every statement uses if not exists, so running this on an existing ledger changes nothing.
    /// The indexes serve date-range scans, category plus date filtering, and lookups by referenced
    /// record.
    /// </summary>
    private static void InitializeActivityLog(SqliteConnection db)
    {
        Execute(db, @"create table if not exists activity_log (
    id integer primary key,
    at text not null,
    category text not null default '',
    action text not null default '',
    summary text not null default '',
    ref_kind text not null default '',
    ref_id integer not null default 0,
    ref_date text not null default '',
    pc text not null default '',
    user_name text not null default '',
    detail text not null default ''
);
create index if not exists ix_activity_log_at on activity_log(at);
create index if not exists ix_activity_log_category_at on activity_log(category, at);
create index if not exists ix_activity_log_ref on activity_log(ref_kind, ref_id);");
    }

    // 활동 이력의 사용자 칸에 적히는 이름(앞뒤 공백은 뗀다)
    internal static string ActivityUser
    {
        get => Volatile.Read(ref _activityUser);
        // Null is stored as empty, so readers never get null.
        set => Volatile.Write(ref _activityUser, (value ?? "").Trim());
    }

    // PC 이름은 한 번만 구한다(구하지 못하면 빈 문자열).
    private static readonly string ActivityPc =  SafeMachineName();

    /// <summary>
    /// Falls back to empty when the machine name cannot be read, so the static initializer never
    /// throws.
    /// </summary>
    private static string SafeMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch (Exception)
        {
            return "";
        }
    }

    // 활동 기록을 잠시 끄는 깊이(스레드별)
    [ThreadStatic] private static int _activityQuietDepth;

    [ThreadStatic] private static string? _activityActionOverride;

    /// <summary>
    /// True while any QuietActivityLog scope is open on this thread; other threads keep logging.
    /// </summary>
    internal static bool ActivityQuiet => _activityQuietDepth > 0;

    /// <summary>
    /// Each call raises this thread's depth by one, so nested calls stack; the returned scope
    /// object is what the caller disposes.
    /// </summary>
    internal static IDisposable QuietActivityLog()
    {
        _activityQuietDepth++;
        return new QuietActivityScope();
    }

    // 방금 저장한 거래 한 건 — 거래를 저장하면 바로 적어 둔다(NoteSavedTransaction 참고).
    // 시퀀스는 적을 때마다 오른다.
    [ThreadStatic] private static SavedTransactionInfo _lastSavedTransaction;
    /// <summary>
    /// Per thread, so a save on one thread does not replace what another thread reads here.
    /// </summary>
    internal static SavedTransactionInfo LastSavedTransaction => _lastSavedTransaction;
    /// <summary>
    /// Shared by all threads and advanced with Interlocked, so each note gets a distinct,
    /// increasing sequence number.
    /// </summary>
    private static long _savedTransactionSeq;
    /// <summary>
    /// Zero while this thread has noted nothing.
    /// </summary>
    internal static long LastSavedTransactionSeq => _lastSavedTransaction?.Seq ?? 0;

    /// <summary>
    /// Stores the new row id together with the draft's date (time dropped), kind and partner.
    /// </summary>
    private static void NoteSavedTransaction(long id, TransactionDraft draft) =>
        _lastSavedTransaction = new SavedTransactionInfo(
            Interlocked.Increment(ref _savedTransactionSeq), id, draft.Date.Date, draft.Kind, draft.PartnerId);

    /// <summary>활동을 적는다 — 기록이 실패해도 예외를 내지 않는다(기록 때문에 저장이 실패하면 안 된다).</summary>
    public void LogActivity(string category, string action, string summary,
        string refKind = "", long refId = 0, DateTime? refDate = null, string detail = "")
    {
        // Quiet scopes return before any connection is opened.
        if (ActivityQuiet)
        {
            return;
        }

        try
        {
            // Uses its own connection and no transaction, so the row remains even if the caller's
            // work later rolls back; the 2-second timeout bounds the wait on a locked database.
            using var conn = Open();
            InsertActivity(conn, null, category, action, summary, refKind, refId, refDate, detail, timeoutSeconds: 2);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Writes through the caller's connection and transaction, so the entry commits or rolls back
    /// together with the change it describes.
    /// </summary>
    private static void LogActivityIn(SqliteConnection db, SqliteTransaction tx, string category, string action, string summary,
        string refKind = "", long refId = 0, DateTime? refDate = null, string detail = "")
    {
        if (ActivityQuiet)
        {
            return;
        }

        try
        {
            // A timeout of 0 leaves the command's default timeout untouched.
            InsertActivity(db, tx, category, action, summary, refKind, refId, refDate, detail, timeoutSeconds: 0);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>실행 중이 아닌 장부 파일에 활동을 적는다 — 실패해도 아무 일 없음.</summary>
    internal static void LogActivityToFile(string databasePath, string category, string action, string summary, string detail = "")
    {
        try
        {
            // Pooling is off so the file is released at dispose, and ReadWrite mode makes a
            // missing file an error instead of creating an empty ledger.
            var builder = new SqliteConnectionStringBuilder { DataSource = databasePath, Pooling = false, Mode = SqliteOpenMode.ReadWrite };
            using var conn = new SqliteConnection(builder.ToString());
            conn.Open();
            // The file may predate the table, so the table is created first.
            InitializeActivityLog(conn);
            InsertActivity(conn, null, category, action, summary, "", 0, null, detail, timeoutSeconds: 2);
        }
        catch (Exception)
        {
        }
    }

    private static void InsertActivity(SqliteConnection db, SqliteTransaction? tx, string category, string action, string summary,
        string refKind, long refId, DateTime? refDate, string detail, int timeoutSeconds)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Only a positive value overrides the command's timeout.
        if (timeoutSeconds > 0)
        {
            cmd.CommandTimeout = timeoutSeconds;
        }

        cmd.CommandText = "insert into activity_log(at, category, action, summary, ref_kind, ref_id, ref_date, pc, user_name, detail)\r\n" +
                          "values(@at, @category, @action, @summary, @ref_kind, @ref_id, @ref_date, @pc, @user, @detail)";
        // Local clock time, not UTC.
        cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString(ActivityTimeFormat, CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue("@category", category ?? "");
        // Action is capped at 40 characters and summary at 400, both folded onto one line; detail
        // keeps its line breaks but is masked and capped at 4000.
        cmd.Parameters.AddWithValue("@action", OneLine(action, 40));
        cmd.Parameters.AddWithValue("@summary", OneLine(ScrubSecrets(summary), 400));
        cmd.Parameters.AddWithValue("@ref_kind", refKind ?? "");
        cmd.Parameters.AddWithValue("@ref_id", refId);
        // Date only, or empty when none is given; the date-mismatch filter relies on this being
        // either blank or yyyy-MM-dd.
        cmd.Parameters.AddWithValue("@ref_date", refDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        cmd.Parameters.AddWithValue("@pc", ActivityPc);
        cmd.Parameters.AddWithValue("@user", ActivityUser);
        cmd.Parameters.AddWithValue("@detail", Cut(ScrubSecrets(detail), 4000));
        cmd.ExecuteNonQuery();
    }

    // 줄바꿈을 빈칸 하나로 모아 한 줄로 만든 뒤 max 글자로 자른다
    private static string OneLine(string text, int max)
    {
        var s = text ?? "";
        // The regex runs only when a line break is present; for example "a \r\n  b" becomes "a b".
        if (s.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            s = Regex.Replace(s, @"\s*[\r\n]+\s*", " ");
        }

        return Cut(s.Trim(), max);
    }

    // max 글자를 넘으면 잘라 끝에 '…'를 붙인다
    private static string Cut(string text, int max)
    {
        var s = text ?? "";
        if (s.Length > max)
        {
            // The ellipsis counts toward max: Cut("abcdef", 4) gives "abc…", which is 4
            // characters.
            return s.Substring(0, max - 1) + "…";
        }

        return s;
    }

    // 계정·비밀번호·인증서 값 가리기 — 기록하기 전에 가린다
    private static readonly Regex SecretAssign = new(@"(?i)(password|passphrase|secret|api[_-]?key|token|pfx|signpin|adminpw|비밀번호|서명비밀번호|환경변수|변수명)(\s*(?:[=:]|은|는|이|가)?\s*)[^\s,;'""]+", RegexOptions.Compiled);
    /// <summary>
    /// The keyword is kept and only the following token is masked, so "Bearer abc" becomes "Bearer
    /// ***". In SecretAssign the separator is replaced as well, so "token: abc123" becomes
    /// "token=***".
    /// </summary>
    private static readonly Regex SecretBearer = new(@"(?i)\b(bearer)\s+\S+", RegexOptions.Compiled);
    /// <summary>
    /// Masks any run of 32 or more base64 characters with optional padding, so long plain ids of
    /// those characters are masked too.
    /// </summary>
    private static readonly Regex SecretBlob = new(@"[A-Za-z0-9+/]{32,}={0,2}", RegexOptions.Compiled);

    /// <summary>
    /// Holds the full database paths whose cleanup has already been scheduled in this process;
    /// guarded by a lock on the set itself.
    /// </summary>
    private static readonly HashSet<string> ActivityCleanupStarted = new();

    internal static string ScrubSecrets(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }

        // Bearer values are masked first, keyword assignments next, and long blobs last, so the
        // blob pass catches anything the first two left.
        var t = SecretBearer.Replace(text, m => m.Groups[1].Value + " ***");
        t = SecretAssign.Replace(t, m => m.Groups[1].Value + "=***");
        return SecretBlob.Replace(t, "***");
    }

    /// <summary>기간·분류·검색어로 활동 이력을 찾는다(최신순) — 다음 쪽이 더 있는지도 돌려준다.</summary>
    public (List<ActivityLogEntry> Entries, bool HasMore) GetActivityLog(ActivityLogQuery query, int limit = 200, ActivityLogEntry? after = null)
    {
        var list = new List<ActivityLogEntry>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Whole days only: the range runs from midnight of From up to midnight after To,
        // exclusive, so every second of To's day is included.
        var where = new List<string> { "at >= @from", "at < @to" };
        AddParam(cmd, "@from", query.From.Date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", query.To.Date.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            where.Add("category = @category");
            AddParam(cmd, "@category", query.Category.Trim());
        }

        var searchText = (query.Search ?? "").Trim();
        if (searchText.Length > 0)
        {
            // Backslash is escaped before % and _, so the user's text matches literally under the
            // backslash escape clause.
            var pattern = "%" + searchText.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            var clauses = new List<string> { @"summary like @q escape '\'", @"action like @q escape '\'", @"detail like @q escape '\'",
                @"user_name like @q escape '\'", @"pc like @q escape '\'", @"ref_date like @q escape '\'" };
            AddParam(cmd, "@q", pattern);
            // 금액으로 적혀 있는 이력 — 장부의 금액 표시(천 단위로 묶기)와 같은 형태로도 찾는다(636000만 찾아도 '금액 636,000' 줄이 나오게)
            var digitsOnly = searchText.Replace(",", "").Replace("원", "").Trim();
            // NumberStyles.None rejects signs and decimal points, and the grouped-amount form is
            // searched only in summary and detail.
            if (digitsOnly.Length >= 4 && digitsOnly.All(char.IsDigit) && decimal.TryParse(digitsOnly, NumberStyles.None, CultureInfo.InvariantCulture, out var amountValue))
            {
                clauses.Add("summary like @qm");
                clauses.Add("detail like @qm");
                AddParam(cmd, "@qm", "%" + amountValue.ToString("#,0", CultureInfo.InvariantCulture) + "%");
            }
            where.Add("(" + string.Join(" or ", clauses) + ")");
        }

        // 날짜 어긋남: 적힌 날짜(ref_date)가 기록일(at 앞 10자리)보다 뒤이거나 7일 넘게 앞선 항목으로 좁힌다
        if (query.OnlyDateCheck)
        {
            where.Add("ref_date <> '' and (ref_date > substr(at, 1, 10) or julianday(substr(at, 1, 10)) - julianday(ref_date) > 7)");
        }

        // after 는 직전 페이지의 끝 줄이다
        if (after is not null)
        {
            where.Add("at <= @last_at and (at < @last_at or id < @last_id)");
            // Together with the condition above, this keeps rows strictly older than the last row
            // shown, or rows in the same second with a smaller id. That matches order by at desc,
            // id desc, so no row is repeated or skipped across pages.
            AddParam(cmd, "@last_at", after.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddParam(cmd, "@last_id", after.Id);
        }

        cmd.CommandText = "select id, at, category, action, summary, ref_kind, ref_id, ref_date, pc, user_name, detail\r\n" +
                          "from activity_log\r\nwhere " + string.Join(" and ", where) + "\r\norder by at desc, id desc\r\nlimit @limit";
        // Reads one row past the limit; if that row exists it sets HasMore and is then removed.
        // For example, limit 200 reads up to 201 rows.
        AddParam(cmd, "@limit", Math.Max(1, limit) + 1);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ReadActivity(reader));
        }

        var hasMore = list.Count > limit;
        if (hasMore)
        {
            list.RemoveRange(limit, list.Count - limit);
        }

        return (list, hasMore);
    }

    /// <summary>한 거래·전표·계산서에 적힌 이력 묶음(최신순, 최대 limit건).</summary>
    public List<ActivityLogEntry> GetActivityFor(string refKind, long refId, int limit = 100)
    {
        var list = new List<ActivityLogEntry>();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Ordered by id alone, which follows insert order.
        cmd.CommandText = "select id, at, category, action, summary, ref_kind, ref_id, ref_date, pc, user_name, detail\r\n" +
                          "from activity_log where ref_kind = @kind and ref_id = @id\r\norder by id desc limit @limit";
        AddParam(cmd, "@kind", refKind);
        AddParam(cmd, "@id", refId);
        AddParam(cmd, "@limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(ReadActivity(reader));
        }

        return list;
    }

    /// <summary>
    /// Returns null when no payment has the id; a null group_id is read as 0.
    /// </summary>
    public PaymentRecord? GetPaymentById(long paymentId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select id, partner_id, kind, pay_date, amount, memo, transaction_id, coalesce(group_id, 0) from payments where id = @id";
        AddParam(cmd, "@id", paymentId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadPaymentRecord(reader) : null;
    }

    /// <summary>활동 이력 전체 건수.</summary>
    public long CountActivityLog()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select count(*) from activity_log";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // 칸의 자리는 SELECT 순서와 맞춘다 — id·at·category·action·summary·ref_kind·ref_id·ref_date·pc·user_name·detail
    private static ActivityLogEntry ReadActivity(SqliteDataReader reader)
    {
        // An unparsable at becomes DateTime.MinValue instead of throwing, and an empty or
        // malformed ref_date becomes null.
        DateTime.TryParseExact(reader.GetString(1), ActivityTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at);
        DateTime? refDate = DateTime.TryParseExact(reader.GetString(7), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var rd) ? rd : (DateTime?)null;
        return new ActivityLogEntry(reader.GetInt64(0), at, reader.GetString(2), reader.GetString(3),
            reader.GetString(4), reader.GetString(5), reader.GetInt64(6), refDate,
            reader.GetString(8), reader.GetString(9), reader.GetString(10));
    }

    /// <summary>delay 뒤에 보관 기간(ActivityKeepYears)이 지난 이력을 덜어 낸다 — 같은 장부는 한 번만 맡는다.</summary>
    public Task ScheduleActivityLogCleanup(TimeSpan delay)
    {
        string key;
        try
        {
            // Uses the full path as the key so that different spellings of the same file share one
            // cleanup; if normalizing throws, the raw path is used.
            key = Path.GetFullPath(_databasePath);
        }
        catch (Exception)
        {
            key = _databasePath;
        }

        lock (ActivityCleanupStarted)
        {
            // Add returns false for a path already in the set, so later calls for the same ledger
            // get a completed task and schedule nothing.
            if (!ActivityCleanupStarted.Add(key))
            {
                return Task.CompletedTask;
            }
        }

        // Runs on the thread pool and swallows any error. The key stays in the set, so a failed
        // cleanup is not retried in this process.
        return Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay).ConfigureAwait(false);
                // Deletes in batches of 500 with 30 ms pauses; the cutoff is taken when the delay
                // ends, not when the task is scheduled.
                PurgeActivityLog(DateTime.Now.AddYears(-ActivityKeepYears), 500, 30);
            }
            catch (Exception)
            {
            }
        });
    }

    /// <summary>before보다 오래된 항목을 조금씩 덜어 낸다 — 덜어 낸 개수.</summary>
    internal int PurgeActivityLog(DateTime before, int batchSize = 500, int pauseMs = 0)
    {
        var removed = 0;
        // Uses the same text format as at, so < compares by time.
        var cutoff = before.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        try
        {
            while (true)
            {
                int n;
                // Each batch is a separate statement on a fresh connection, so other writers can
                // get in between batches.
                using (var conn = Open())
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandTimeout = 2;
                    cmd.CommandText = "delete from activity_log where id in (\r\n    select id from activity_log where at < @cutoff order by at limit @batch)";
                    AddParam(cmd, "@cutoff", cutoff);
                    AddParam(cmd, "@batch", Math.Max(1, batchSize));
                    n = cmd.ExecuteNonQuery();
                }
                removed += n;
                // A short batch means nothing older is left. For example, 1,200 old rows with a
                // batch of 500 are deleted as 500, 500, then 200, and the loop stops.
                if (n < batchSize)
                {
                    break;
                }

                if (pauseMs > 0)
                {
                    Thread.Sleep(pauseMs);
                }
            }
        }
        catch (Exception)
        {
        }

        // An error ends the loop, but the rows already deleted are still counted.
        return removed;
    }
}
