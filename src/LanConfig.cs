using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

/// <summary>이 PC의 LAN 역할(단독·주·보조)과 주의 위치.</summary>
/// <remarks>
/// PC마다 다른 설정이라 AppPaths.LocalDir에 둔다.
/// </remarks>
internal sealed record LanSettings(
    LanRole Role,
    string LedgerDir     = "",
    string MainHost      = "",
    string MainName      = "",
    string ConnectedAt   = "")
{
    /// <summary>
    /// Load returns this shared instance for a missing file and for every failure.
    /// </summary>
    public static readonly LanSettings Standalone = new(LanRole.Standalone);
}

internal static class LanConfig
{
    public const string FileName = "lan.json";

    private static readonly object Gate = new();
    private static LanSettings? _loaded;
    private static LanSettings? _override;
    private static string? _localDirOverride;

    /// <summary>지금 설정. 시험용 대체가 있으면 그것을, 없으면 LocalDir의 파일을 한 번 읽어 둔 것을 쓴다.</summary>
    internal static LanSettings Current
    {
        get
        {
            // A test override is returned without the lock or the cache.
            if (_override is { } forced) return forced;
            // The file is read from disk once and kept. Save with reload clears it, so the next
            // read loads again.
            lock (Gate) return _loaded ?? (_loaded = Load(AppPaths.LocalDir));
        }
    }

    /// <summary>주 또는 보조로 함께 쓰는 상태.</summary>
    public static bool IsShared => Current.Role != LanRole.Standalone;

    /// <summary>
    /// 공동 작업을 이 PC에서 돌리는지. 보조는 돌리지 않는다.
    /// </summary>
    public static bool RunsSharedJobs => Current.Role != LanRole.Sub;

    /// <summary>시험용으로 대체한 로컬 경로.</summary>
    internal static string? LocalDirOverride => _localDirOverride;

    /// <summary>
    /// 주어진 DB에 적용할 역할. 앱의 DB 경로와 같을 때만 설정된 역할이고, 다른 DB는 단독으로 다룬다.
    /// 경로를 풀지 못하면 주는 단독으로 돌아가고, 보조는 예외를 그대로 낸다.
    /// </summary>
    internal static LanRole RoleForDatabase(string databasePath)
    {
        var role = Current.Role;
        if (role is LanRole.Standalone) return LanRole.Standalone;
        try
        {
            // Full paths are compared ignoring case. Relative paths resolve against the current
            // directory.
            return string.Equals(Path.GetFullPath(databasePath), Path.GetFullPath(AppPaths.DatabasePath), StringComparison.OrdinalIgnoreCase)
                ? role
                : LanRole.Standalone;
        }
        catch (Exception) when (role == LanRole.Main)
        {
            return LanRole.Standalone;
        }
    }

    public static LanSettings Load(string localDir)
    {
        try
        {
            var path = Path.Combine(localDir, FileName);
            if (!File.Exists(path)) return LanSettings.Standalone;
            if (JsonNode.Parse(File.ReadAllText(path)) is not JsonObject o) return LanSettings.Standalone;
            // Missing or non-string values read as "". Strings are trimmed.
            string S(string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

            // Roles match ignoring case. Any other value means Standalone, and the remaining
            // fields are dropped.
            var role = S("role").ToLowerInvariant() switch
            {
                "main" => LanRole.Main,
                "sub" => LanRole.Sub,
                _ => LanRole.Standalone,
            };
            return role == LanRole.Standalone ? LanSettings.Standalone : new LanSettings(
                role, S("ledgerDir"), S("mainHost"), S("mainName"), S("connectedAt"));
        }
        catch (Exception)
        {
            // 파일이 깨졌거나 읽을 수 없으면 단독으로 본다.
            return LanSettings.Standalone;
        }
    }

    public static void Save(LanSettings settings, string? localDir = null, bool reload = true)
    {
        // 단독이면 파일을 지우고, 아니면 임시 파일에 쓴 뒤 바꿔 넣는다.
        var dir = localDir ?? AppPaths.LocalDir;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, FileName);
        if (settings.Role == LanRole.Standalone)
        {
            // Standalone is stored as no file, which Load reads back as Standalone.
            if (File.Exists(path)) File.Delete(path);
        }
        else
        {
            var o = new JsonObject
            {
                ["role"] = settings.Role == LanRole.Main ? "main" : "sub",
                ["ledgerDir"] = settings.LedgerDir,
                ["mainHost"] = settings.MainHost,
                ["mainName"] = settings.MainName,
                ["connectedAt"] = settings.ConnectedAt.Length > 0 ? settings.ConnectedAt
                    : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            };
            // Relaxed escaping keeps non-ASCII text, such as Korean names, readable in the file.
            var encoder = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, o.ToJsonString(encoder), new UTF8Encoding(false)); // BOM 없이.
            // Writing a temp file and moving it over keeps readers from seeing a half-written
            // file.
            File.Move(tmp, path, true);
        }
        // The cache is cleared when writing to the default directory, or when no test directory is
        // set. With an explicit directory during a test override, it is kept.
        if (reload && (localDir == null || _localDirOverride == null))
        {
            lock (Gate) _loaded = null;
        }
    }

    /// <summary>
    /// 시험용으로 설정과 로컬 경로를 대체한다. 돌려받은 것을 Dispose하면 이전 값으로 돌아간다.
    /// </summary>
    internal static IDisposable OverrideForTest(LanSettings settings, string? localDir = null)
    {
        // Dispose puts back what was there before, so nested overrides must be disposed in reverse
        // order.
        var prev = (_override, _localDirOverride);
        _override = settings;
        _localDirOverride = localDir;
        return new Restore(() => { _override = prev.Item1; _localDirOverride = prev.Item2; });
    }

    /// <summary>시험용 대체를 모두 지운다.</summary>
    internal static void ClearTestOverride()
    {
        _override = null;
        _localDirOverride = null;
    }

    private sealed class Restore : IDisposable
    {
        private Action? _undo;
        public Restore(Action undo) { _undo = undo; }
        /// <summary>
        /// Later Dispose calls do nothing.
        /// </summary>
        public void Dispose() { _undo?.Invoke(); _undo = null; }
    }
}

/// <summary>PC마다 따로 두는 설정 — 라이선스, 프린터, 백업, 업데이트, 원격, 스캐너 등.</summary>
/// <remarks>
/// 공유 DB 대신 이 PC의 JSON 파일에 둔다.
/// </remarks>
internal static class PcSettings
{
    public const string FileName = "pc_settings.json";

    private static readonly object Gate = new();
    private static string _cachePath = "";
    /// <summary>
    /// Only one file is cached at a time. Reading a different path replaces it.
    /// </summary>
    private static Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private static DateTime _cacheStamp;
    private static bool _lastReadFailed;
    /// <summary>
    /// Prefixes match the start of the key with ordinal case, so "label.scan." is needed separately
    /// from "scan.".
    /// </summary>
    private static readonly string[] PerPcPrefixes =
    [
        "license.", "printer_", "backup.", "update.", "telemetry.", "remote.", "scan.", "label.scan.", "cardmail.",
    ];

    private static readonly HashSet<string> PerPcKeys = new(StringComparer.Ordinal)
    {
        "operator.hint", "label.board_window", "label.board_window_open", "toolbar.page_keys",
        "toolbar.money_helper_pinned", "ui.help_tips", "ui.screen_mode", "ui.sidebar_collapsed",
        "ui.arrival_sound", "ledger.split.sale", "ledger.split.purchase",
        "partner.cards.size", "app.pc_mode",
        "pos.password.enc", "pass.site_pw", "mtrace.site_pw", "meat.site_pw", "publicdata.api_key",
        "receipt.receiver.protected", "receipt.join.pending",
        "central.install_secret.enc", "error_report.install_id",
    };

    /// <summary>이 키가 PC마다 따로 두는 설정인지.</summary>
    public static bool IsPerPcKey(string key) =>
        PerPcKeys.Contains(key)
        || AppDb.SecretSettingKeys.Contains(key)
        || key.EndsWith(".enc", StringComparison.Ordinal)
        || key.EndsWith(".protected", StringComparison.Ordinal)
        || PerPcPrefixes.Any(p => key.StartsWith(p, StringComparison.Ordinal));

    public static string PathFor(string localDir) => Path.Combine(localDir, FileName);

    public static bool TryGet(string path, string key, out string value)
    {
        // When the key is absent, value is null despite its non-nullable type.
        lock (Gate) return Read(path).TryGetValue(key, out value!);
    }

    /// <summary>전체 설정의 복사본.</summary>
    public static Dictionary<string, string> Snapshot(string path)
    {
        // This is a copy, so callers cannot change the cache.
        lock (Gate) return new Dictionary<string, string>(Read(path), StringComparer.Ordinal);
    }

    public static void Set(string path, string key, string value) => SetMany(path, [new(key, value)]);

    /// <summary>
    /// 여러 값을 한 번에 쓴다. 키 순으로 정렬한 JSON을 임시 파일에 쓴 뒤 바꿔 넣는다.
    /// </summary>
    public static void SetMany(string path, IEnumerable<KeyValuePair<string, string>> values)
    {
        lock (Gate)
        {
            // 파일에서 새로 읽도록 캐시를 무효로 한다.
            _cachePath = "";
            // Because the cache was dropped, Read loads the file again, so values another process
            // wrote are kept in the merge.
            var all = new Dictionary<string, string>(Read(path), StringComparer.Ordinal);
            if (_lastReadFailed) throw new IOException("설정 파일을 읽지 못했습니다: " + path);
            // A null value is stored as "".
            foreach (var (k, v) in values) all[k] = v ?? "";
            // The path must have a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Keys are sorted by ordinal order, so the file's order does not depend on insertion
            // order.
            var json = JsonSerializer.Serialize(new SortedDictionary<string, string>(all, StringComparer.Ordinal),
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // The process id in the temp name keeps two processes from writing the same temp file.
            var tmp = path + "." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".tmp";
            File.WriteAllText(tmp, json, new UTF8Encoding(false));
            File.Move(tmp, path, true);
            _cache = all;
            _cachePath = path;
            // The stamp is taken after the move, so the next Read matches it and serves the cache.
            _cacheStamp = File.GetLastWriteTimeUtc(path);
        }
    }

    /// <summary>
    /// Call this only under Gate, because it replaces the cache fields.
    /// </summary>
    private static Dictionary<string, string> Read(string path)
    {
        DateTime stamp;
        // A missing or unreadable file is stamped MinValue and read as empty.
        try { stamp = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue; }
        catch (Exception) { stamp = DateTime.MinValue; }
        if (string.Equals(_cachePath, path, StringComparison.OrdinalIgnoreCase) && stamp == _cacheStamp)
            return _cache;
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        _lastReadFailed = false;
        try
        {
            if (stamp != DateTime.MinValue)
            {
                var json = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
                if (json != null) foreach (var (k, v) in json)
                    map[k] = v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Null => "", _ => v.GetRawText() };
            }
        }
        catch (Exception ex)
        {
            // 읽지 못하면 빈 설정으로 본다. A file that could not be opened (locked, no access) is
            // not cached, and SetMany refuses to write over it.
            if (ex is IOException or UnauthorizedAccessException)
            {
                _lastReadFailed = true;
                return map;
            }
        }
        // An empty or unparsable read is cached too, so a broken file is not parsed again until
        // its write time changes.
        _cache = map;
        _cachePath = path;
        _cacheStamp = stamp;
        return map;
    }
}
