using System.IO;

namespace JalvaTec;

/// <summary>
/// Where the app keeps its data:
///   standalone / host: the ledger lives directly in the local data folder
///   sub:               the ledger lives in the main computer's folder (LanConfig.LedgerDir)
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Dev build (…\bin\Debug or …\bin\Release) writes to a SEPARATE local folder, so a test
    /// double-click can never collide with the installed real app.
    /// </summary>
    public static bool IsDevBuild { get; } = DetectDevBuild(AppContext.BaseDirectory);

    public const string AppName = "바로장부 C#";

    /// <summary>Bump with every release.</summary>
    public const string Version = "1.37.0";

    internal static bool DetectDevBuild(string? baseDir)
    {
        // Slashes are normalised and exactly one trailing backslash added, so "C:/app/bin/Debug"
        // matches too. A null base gives "\" and counts as not dev.
        var dir = (baseDir ?? "").Replace('/', '\\').TrimEnd('\\') + "\\";
        return dir.Contains("\\bin\\Debug\\", StringComparison.OrdinalIgnoreCase)
               || dir.Contains("\\bin\\Release\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Environment variable that overrides the data folder. Unset → the shipped behaviour.
    /// </summary>
    internal const string DataDirEnv = "BAROJANGBU_DATA_DIR";

    /// <param name="overrideDir">The raw env value; null/empty falls through to the default.</param>
    internal static string ResolveDataDir(string localAppData, bool devBuild, string? overrideDir)
        => string.IsNullOrWhiteSpace(overrideDir)
            ? Path.Combine(localAppData, devBuild ? "JalvaTec_dev" : "JalvaTec")
            : overrideDir.Trim();

    public static string LocalDir
    {
        // Order of precedence: LanConfig.LocalDirOverride, then the environment variable, then the
        // per-build default.
        get
        {
            // LanConfig.LocalDirOverride wins.
            var dir = LanConfig.LocalDirOverride
                      ?? ResolveDataDir(
                          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          IsDevBuild,
                          Environment.GetEnvironmentVariable(DataDirEnv));
            // Runs on every read. It is a no-op when the folder already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>User preferences folder — the local data folder.</summary>
    public static string DataDir => LocalDir;

    public static string LedgerDir
    {
        get
        {
            var cfg = LanConfig.Current;
            // Anything but a sub keeps the ledger beside settings; a sub uses the main computer's folder.
            if (cfg.Role != LanRole.Sub)
                return LocalDir;
            // A sub with no folder throws instead of falling back to the local folder.
            if (string.IsNullOrWhiteSpace(cfg.LedgerDir))
                throw new InvalidOperationException("서브 컴 설정에 메인 컴 장부 폴더가 없습니다 — 메인 컴과 다시 연결해 주세요.");
            return cfg.LedgerDir.Trim();
        }
    }

    /// <summary>Window + tray tag for dev builds — title alone doesn't tell which folder is open.</summary>
    public static string LedgerMark => IsDevBuild ? " [개발용 장부]" : "";

    /// <summary>
    /// Follows LedgerDir, so it points into the main computer's folder on a sub and throws on a sub
    /// with no folder set.
    /// </summary>
    public static string DatabasePath => Path.Combine(LedgerDir, "barojangbu_cs.db");

    public static string BackupDir
    {
        get
        {
            // Backups stay in the local folder even on a sub, while receipts follow the ledger.
            var dir = Path.Combine(DataDir, "backups");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Receipt image folder beside the ledger.</summary>
    public static string ReceiptDir
    {
        get
        {
            var dir = Path.Combine(LedgerDir, "receipts");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
