/*
 * Loop bodies catch their exceptions and ask KeepGoing whether to continue, then pass them to
 * Note, which drops routine kinds and rate-limits the rest through one shared dictionary guarded
 * by a lock.
 */
namespace JalvaTec;

#nullable disable

// 🔥 뒤에서 계속 도는 고리가 조용히 멎지 않게 — 흔한 일시 오류는 다음 주기로 넘기고,
//    그 밖의 오류는 자리(loop)마다 종류별로 하루 한 번만 로컬 로그에 남긴다.

/// <summary>뒤에서 받기 고리 오류 통제 — 연결 끊김(HttpRequestException)·시간 초과(TaskCanceledException)·입출력·JSON·SQLite·상태·키 없음 오류는 다음 주기로 넘기는 보통 일이라 흔적을 남기지 않는다. 그 밖은 자리마다 이름표(loop)를 달아 하루 한 번만 남긴다.</summary>
internal static class BackgroundLoop
{
    static readonly Dictionary<string, DateTime> Logged = new();  // 이름표|예외 종류 → 마지막으로 남긴 시각

    /// <summary>다음 주기로 넘길지 — 취소 토큰이 취소를 요청한 뒤의 OperationCanceledException 만 멈춘다.</summary>
    public static bool KeepGoing(Exception ex, CancellationToken token) =>
        ex is not OperationCanceledException || !token.IsCancellationRequested;

    /// <summary>받기 고리의 오류 기록 — 보통 일로 거르는 종류 밖의 오류를 이름표·종류별로 하루 한 번 로컬 로그에 남긴다.</summary>
    public static void Note(Exception ex, string loop)
    {
        if (ex is HttpRequestException or TaskCanceledException or IOException
            or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException
            or InvalidOperationException or KeyNotFoundException) return;  // 다음 주기로 넘기는 보통 일
        // For example, loop "sync" with a NullReferenceException gives the key
        // "sync|System.NullReferenceException".
        string key = $"{loop}|{ex.GetType().FullName}";
        lock (Logged)
        {
            // The day counts from the last time this key was written, using the local clock, so a
            // repeat 23 hours later is still silent.
            if (Logged.TryGetValue(key, out var when) && DateTime.Now - when < TimeSpan.FromDays(1)) return;
            Logged[key] = DateTime.Now;
        }
        ErrorReportService.LogLocalOnly(ex, "뒤에서 받기 고리 오류(계속 돎): " + loop);
    }
}
