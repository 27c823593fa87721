using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 프로그램 오류를 남긴다 — 이 PC의 오류 기록 파일(logs\error-yyyyMM.log)과, 장부가 열려 있으면 활동 이력(시스템·오류).
/// 기록이 실패해도 예외를 내지 않는다(오류 처리 때문에 프로그램이 멈추면 안 된다).
/// </summary>
internal static class ErrorReportService
{
    private static readonly object Gate = new();
    private static AppDb? _db;

    internal static string LogsDir => Path.Combine(AppPaths.LocalDir, "logs");

    /// <summary>이 장부에 오류를 활동 이력으로도 남긴다.</summary>
    internal static void Initialize(AppDb db) => _db = db;

    /// <summary>잡히지 않은 오류 — 파일과 활동 이력에 남긴다. source는 어디서 났는지(main-ui·label-start 등).</summary>
    internal static void Report(Exception error, string source)
    {
        LogLocalOnly(error, source);
        _db?.LogActivity("시스템", "오류", $"{source}: {error.GetType().Name} — {error.Message}", detail: error.ToString());
    }

    /// <summary>처리하고 계속 가는 오류 — 무엇을 하다 났는지(what)와 함께 파일과 활동 이력에 남긴다.</summary>
    internal static void LogActivity(Exception error, string what) => Report(error, what);

    /// <summary>이 PC의 오류 기록 파일에만 남긴다.</summary>
    internal static void LogLocalOnly(Exception error, string message)
    {
        try
        {
            var now = DateTime.Now;
            Directory.CreateDirectory(LogsDir);
            var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} v{AppPaths.Version} {message}{Environment.NewLine}{error}{Environment.NewLine}";
            lock (Gate) File.AppendAllText(Path.Combine(LogsDir, $"error-{now:yyyyMM}.log"), line);
        }
        catch (Exception)
        {
        }
    }
}
