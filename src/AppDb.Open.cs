using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>정리 검토 — 선택된 품목을 '사용 안 함'으로 내린다.
    /// 이미 사용 안 함인 품목은 건드리지 않는다. 실제로 내린 개수.</summary>
    public int CleanupDeactivateProducts(IReadOnlyCollection<long> ids, string reason)
    {
        // Writability is checked before the empty-input shortcut, so even an empty request throws
        // when writing is not allowed.
        AppMode.EnsureWritable();
        if (ids.Count == 0) return 0;
        using var connection = Open();
        using var tx = connection.BeginTransaction();
        var names = new List<string>();
        using (var update = connection.CreateCommand())
        using (var log = connection.CreateCommand())
        {
            update.Transaction = tx;
            // RETURNING yields a row only when the product was still active. Already-inactive or
            // unknown ids make ExecuteScalar return null, so they are skipped without a log row.
            update.CommandText = "update products set is_active = 0 where id = @id and is_active <> 0 returning trim(name || ' ' || spec)";
            // Both commands are prepared once and reused; only the parameter values change for
            // each id.
            var pid = update.Parameters.Add("@id", SqliteType.Integer);
            log.Transaction = tx;
            log.CommandText = "insert into product_change_logs(product_id, source, field_name, old_value, new_value, context)\r\nvalues(@pid, '정리 검토', '사용여부', '사용', '중지', @context)";
            var pidLog = log.Parameters.Add("@pid", SqliteType.Integer);
            log.Parameters.AddWithValue("@context", reason);
            // Distinct drops repeated ids. A repeat would find is_active already 0 anyway.
            foreach (var id in ids.Distinct())
            {
                pid.Value = id;
                if (update.ExecuteScalar() is not string name) continue;
                names.Add(name);
                pidLog.Value = id;
                log.ExecuteNonQuery();
            }
        }
        // The summary entry is written only when at least one product changed.
        if (names.Count > 0)
            LogActivityIn(connection, tx, "품목", "품목 정리",
                $"정리 검토: 품목 {names.Count:N0}개 사용 안 함({reason}) — {NameSample(names)}",
                detail: string.Join("\n", names));
        // Nothing is saved before this commit. An exception earlier disposes the transaction
        // uncommitted, which rolls back all updates and logs.
        tx.Commit();
        return names.Count;
    }

    /// <summary>
    /// Shows at most five names and counts the rest. For example, seven names give five
    /// comma-joined names plus a suffix carrying 2.
    /// </summary>
    private static string NameSample(List<string> names)
        => string.Join(", ", names.Take(5)) + (names.Count > 5 ? $" 외 {names.Count - 5:N0}" : "");

    /// <summary>테스트 전용 — 품목 또는 거래처의 생성일(created_at)을 지정한 시각으로 바꾼다.</summary>
    internal void SetCreatedAtForTest(bool product, long id, DateTime when)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = product ? "update products set created_at = @at where id = @id" : "update partners set created_at = @at where id = @id";
        // Formatted with the invariant culture, so the stored text does not depend on the
        // machine's locale.
        AddParam(command, "@at", when.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    private readonly object _aggMemoLock = new();
    private readonly Dictionary<string, (long Ver, string Sig, object? Data)> _aggMemo = new();
    private readonly string _pcSettingsPath = "";
    private readonly Dictionary<long, string> _meatCategory = new();

    internal List<string> LastLabelSyncHolds { get; } = new();

    public AppDb(string databasePath)
    {
        _databasePath = databasePath;
        _lanRole = LanConfig.RoleForDatabase(databasePath);
        if (_lanRole != LanRole.Standalone)
        {
            _pcSettingsPath = PcSettings.PathFor(AppPaths.LocalDir);
        }
        if (_lanRole == LanRole.Sub)
        {
            RequireSubLedgerFile(databasePath);
        }
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            ForeignKeys = true
        };
        if (_lanRole == LanRole.Sub)
        {
            // ReadWrite replaces the default ReadWriteCreate, so a missing file fails to open
            // instead of being created.
            builder.Mode = SqliteOpenMode.ReadWrite;
        }
        _connectionString = builder.ToString();
        // Non-standalone roles get a delete journal and full sync. Standalone uses normal sync and
        // adds a 256 MiB memory map only on a local fixed disk. A negative cache_size is in KiB,
        // so -65536 means 64 MiB.
        _connectionPragmas = _lanRole != LanRole.Standalone
            ? "pragma journal_mode=delete; pragma synchronous=full; pragma cache_size=-65536; pragma temp_store=memory"
            : IsLocalFixedDisk(databasePath)
            ? "pragma synchronous=normal; pragma cache_size=-65536; pragma temp_store=memory; pragma mmap_size=268435456"
            : "pragma synchronous=normal; pragma cache_size=-65536; pragma temp_store=memory";
        Initialize();
        if (_lanRole != LanRole.Sub) StartStatisticsCheck();
    }

    private SqliteConnection Open()
    {
        var connection = _subVersionChecked
            ? new LanSubWriteConnection(_connectionString)
            : new SqliteConnection(_connectionString);
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = _connectionPragmas;
            pragma.ExecuteNonQuery();
        }
        if (_subVersionChecked)
        {
            try
            {
                PrepareSubWriteGuard(connection);
            }
            catch
            {
                // The open connection is disposed before rethrowing, so a caller never receives an
                // unguarded connection.
                connection.Dispose();
                throw;
            }
        }
        return connection;
    }

    private static bool IsLocalFixedDisk(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // UNC paths starting with two backslashes are treated as not local.
            if (fullPath.StartsWith("\\\\", StringComparison.Ordinal)) return false;
            var root = Path.GetPathRoot(fullPath);
            return !string.IsNullOrEmpty(root) && new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
