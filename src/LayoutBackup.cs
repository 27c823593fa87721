/*
 * Copies the three per-PC layout JSON files into a table inside a SQLite database and later writes
 * them back out. Embed replaces the table's rows with whichever files exist; Extract reads the
 * rows, drops the table, then restores each valid entry to disk and reloads its store. Both
 * methods return a count and swallow errors rather than throwing.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>PC별 화면 설정(그리드 열·창 크기·분할 위치)을 DB 안에 함께 보관/복원한다.</summary>
internal static class LayoutBackup
{
    internal const string Table = "bj_local_layout";

    /// <summary>보관 대상 — 표 안의 이름, 파일 경로, 받은 뒤 다시 읽어 들이는 동작.</summary>
    private static IEnumerable<(string Name, string Path, Action Reload)> Files() => new (string Name, string Path, Action Reload)[]
    {
        ("grid_columns.json", GridColumnStore.FilePath, GridColumnStore.ReloadFromDisk),
        ("window_sizes.json", WindowSizeStore.FilePath, WindowSizeStore.ReloadFromDisk),
        ("split_positions.json", SplitStore.FilePath, SplitStore.ReloadFromDisk),
    };

    /// <summary>
    /// ReadWrite mode does not create a missing database file, so opening fails and the caller
    /// returns 0; pooling is off so disposing the connection releases the file.
    /// </summary>
    private static SqliteConnection Open(string dbPath) => new(new SqliteConnectionStringBuilder
    {
        DataSource = dbPath,
        Mode = SqliteOpenMode.ReadWrite,
        Pooling = false,
    }.ToString());

    /// <summary>현재 PC 의 화면 설정 파일을 DB 안의 표에 담는다 — 기존 내용은 지우고 새로 넣는다.</summary>
    internal static int Embed(string dbPath)
    {
        try
        {
            // All files are read before the database is opened; a file missing on disk is simply
            // left out.
            List<(string Name, string Text)> items = Files()
                .Where(f => File.Exists(f.Path))
                .Select(f => (Name: f.Name, Text: File.ReadAllText(f.Path)))
                .ToList();
            using var conn = Open(dbPath);
            conn.Open();
            using var tx = conn.BeginTransaction();
            using (var ddl = conn.CreateCommand())
            {
                ddl.Transaction = tx;
                // Deleting first means a file that no longer exists here also loses its stored
                // copy.
                ddl.CommandText = $"create table if not exists {Table}(name text primary key, content text not null); delete from {Table};";
                ddl.ExecuteNonQuery();
            }
            foreach (var (name, text) in items)
            {
                using var ins = conn.CreateCommand();
                ins.Transaction = tx;
                ins.CommandText = $"insert into {Table}(name, content) values ($n, $c)";
                ins.Parameters.AddWithValue("$n", name);
                ins.Parameters.AddWithValue("$c", text);
                ins.ExecuteNonQuery();
            }
            // If any insert throws, Commit is skipped and disposing the transaction rolls back, so
            // the previous rows survive and 0 is returned.
            tx.Commit();
            return items.Count;
        }
        catch (Exception) { return 0; }
    }

    /// <summary>DB 에 보관된 설정을 현재 PC 로 받는다. 개별 파일이 망가져도 나머지는 받는다.</summary>
    internal static int Extract(string dbPath)
    {
        int restored = 0;
        try
        {
            // Names are matched case-insensitively against the entries in Files().
            var rows = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var conn = Open(dbPath))
            {
                conn.Open();
                using (var exists = conn.CreateCommand())
                {
                    exists.CommandText = "select count(*) from sqlite_master where type='table' and name=$t";
                    exists.Parameters.AddWithValue("$t", Table);
                    // With no table nothing is touched and 0 is returned.
                    if (Convert.ToInt64(exists.ExecuteScalar()) == 0L) return 0;
                }
                using (var read = conn.CreateCommand())
                {
                    read.CommandText = $"select name, content from {Table}";
                    using var reader = read.ExecuteReader();
                    while (reader.Read()) rows[reader.GetString(0)] = reader.GetString(1);
                }
                // 받고 나서 비우지 않으면 나중에 다른 설정을 받을 때 이 오래된 값이 다시 덮어쓴다.
                try
                {
                    using var clear = conn.CreateCommand();
                    clear.CommandText = $"drop table if exists {Table}";
                    clear.ExecuteNonQuery();
                }
                // 표를 지우지 못해도 받은 설정은 그대로 적용한다.
                catch (SqliteException) { }
            }
            foreach (var (name, path, reload) in Files())
            {
                // Rows whose name is not one of the three files, or whose text does not parse as
                // JSON, are skipped.
                if (!rows.TryGetValue(name, out var text) || !LooksLikeJson(text)) continue;
                try
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                    // Only the most recent pre-restore copy is kept, since it is overwritten each
                    // time.
                    if (File.Exists(path)) File.Copy(path, path + ".복원전", overwrite: true);
                    // Writing to a temporary file and then moving it means a failed write does not
                    // replace the existing file.
                    var tmp = path + ".restoring";
                    File.WriteAllText(tmp, text);
                    File.Move(tmp, path, overwrite: true);
                    // The store re-reads the file so the restored layout takes effect without a
                    // restart.
                    reload();
                    restored++;
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return restored;
    }

    /// <summary>
    /// An empty or truncated string fails to parse and is treated as not JSON.
    /// </summary>
    private static bool LooksLikeJson(string text)
    {
        try
        {
            using var _ = System.Text.Json.JsonDocument.Parse(text);
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }
}
