using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Reads the per-PC <c>app_settings</c> rows kept in the legacy local database file and
/// caches them per path. Rows can be carried forward into <see cref="PcSettings"/>.
/// </summary>
internal static class OwnLedgerSettings
{
    /// <summary>File name of the legacy settings database.</summary>
    public const string FileName = "barojangbu_cs.db";

    /// <summary>Absolute path of the snapshot inside <paramref name="localDir"/>.</summary>
    public static string PathFor(string localDir) => Path.Combine(localDir, FileName);

    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by full path, ignoring case, so differently cased spellings of one path share an
    /// entry.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the cached snapshot for <paramref name="localDir"/>, reading it once on
    /// first access. The returned dictionary is the actual cache entry and must NEVER
    /// be mutated by the caller — treat it as immutable. Missing/corrupt files yield an
    /// empty dictionary with no exception.
    /// </summary>
    public static Dictionary<string, string> Snapshot(string localDir, bool refresh = false)
    {
        string path = PathFor(localDir);
        lock (Gate)
        {
            if (!refresh && Cache.TryGetValue(path, out Dictionary<string, string>? cached))
                return cached;
            // An empty result for a missing file is cached too, so a file created later stays
            // unseen until refresh or ClearCache.
            Dictionary<string, string> fresh = Read(path);
            Cache[path] = fresh;
            return fresh;
        }
    }

    /// <summary>Drop the cache; next <see cref="Snapshot"/> call re-reads disk.</summary>
    public static void ClearCache()
    {
        lock (Gate) Cache.Clear();
    }

    private static Dictionary<string, string> Read(string path)
    {
        Dictionary<string, string> result = new(StringComparer.Ordinal);
        if (!File.Exists(path)) return result;
        try
        {
            SqliteConnectionStringBuilder b = new()
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                // No pool: this is a one-shot read and the file handle is released immediately.
                Pooling = false,
            };
            using SqliteConnection conn = new(b.ToString());
            conn.Open();
            using (SqliteCommand check = conn.CreateCommand())
            {
                check.CommandText = "select count(*) from sqlite_master where type='table' and name='app_settings'";
                if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) == 0) return result;
            }
            using SqliteCommand cmd = conn.CreateCommand();
            cmd.CommandText = "select key, value from app_settings";
            using SqliteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Rows with a NULL key or value are skipped rather than read as strings.
                if (reader.IsDBNull(0) || reader.IsDBNull(1)) continue;
                string key = reader.GetString(0);
                // Keys that are not per-PC are dropped here, so migration never copies them.
                if (!PcSettings.IsPerPcKey(key)) continue;
                // If a key appears twice, the later row wins.
                result[key] = reader.GetString(1);
            }
        }
        catch (SqliteException) { /* corrupt or partial write — present an empty bag */ }
        return result;
    }

    /// <summary>
    /// Copies legacy rows that the per-PC settings file does not have yet into it and
    /// returns how many rows were copied.
    /// </summary>
    public static int MigrateToPcSettings(string localDir)
    {
        string dstPath = PcSettings.PathFor(localDir);
        Dictionary<string, string> have = PcSettings.Snapshot(dstPath);
        // refresh forces a fresh read of the legacy file, so rows written since the first snapshot
        // are also migrated, and the cache is updated.
        List<KeyValuePair<string, string>> pending = Snapshot(localDir, refresh: true)
            .Where(kv => !have.ContainsKey(kv.Key))
            .ToList();
        // Keys the per-PC file already has are never overwritten. Legacy values only fill gaps,
        // and nothing is written when there are no gaps.
        if (pending.Count > 0) PcSettings.SetMany(dstPath, pending);
        return pending.Count;
    }
}
