using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// 뒤에서 돌아가는 받기 고리가 예상 못 한 오류를 만났을 때 계속 돌지 판단하고,
/// 그 오류를 조용히 기록하는 도우미.
internal static class BackgroundLoop
{
    // 기록은 고리가 갈릴 때마다 남기지 않도록 같은 원인은 하루 한 번만 남긴다.
    private static readonly System.Collections.Generic.Dictionary<string, System.DateTime> Logged = new();

    /// <summary>계속 돌아야 하면 true, 취소가 요청되어 끝난 경우면 false.</summary>
    public static bool KeepGoing(System.Exception ex, System.Threading.CancellationToken token)
        => !(ex is System.OperationCanceledException) || !token.IsCancellationRequested;

    /// <summary>일상적인 실패(네트워크·파일)는 조용히 지나가고, 그 밖의 예상 못 한 오류만 한 번 기록한다.</summary>
    public static void Note(System.Exception ex, string loop)
    {
        // Routine network, file, JSON, SQLite, invalid-state and missing-key failures return here,
        // so they are never logged and never take a daily slot.
        if (ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException
            or System.IO.IOException or JsonException or SqliteException
            or System.InvalidOperationException or System.Collections.Generic.KeyNotFoundException)
            return;
        // One slot per loop and exception type, e.g. "sync|System.NullReferenceException".
        var key = loop + "|" + ex.GetType().FullName;
        // Loops may call this from different threads, and Dictionary needs the lock.
        lock (Logged)
        {
            if (Logged.TryGetValue(key, out var at) && System.DateTime.Now - at < System.TimeSpan.FromDays(1)) return;
            Logged[key] = System.DateTime.Now;
        }
        ErrorReportService.LogLocalOnly(ex, "뒤에서 받기 고리 오류(계속 돎): " + loop);
    }
}
