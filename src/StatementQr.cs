/*
 * Decides whether a URL can be printed on a statement as a mobile catalog QR link. It also turns
 * server registration failures into a status, kind and timeout triple and maps that triple to a
 * Korean message for the user. The kind strings made by Classify are the ones Reason matches on,
 * so the two must change together. Log appends one line per attempt to a monthly file and swallows
 * its own failures.
 */
namespace JalvaTec;

/// 명세서에 싣는 모바일 카탈로그 링크와 서버 등록 실패의 분류·로그.
internal static class StatementQr
{
    internal static string? LogPathForTest;

    /// QR은 폰이 바코드로 읽어 브라우저에 쓰는 상품 카탈로그 주소다.
    internal static bool IsExternalLink(string? url)
    {
        // The URL is trimmed before parsing, and only absolute URIs are accepted, so relative
        // paths and blank input return false.
        if (string.IsNullOrWhiteSpace(url) || !System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != System.Uri.UriSchemeHttps || u.IsLoopback)
            return false;

        // IdnHost gives the ASCII (punycode) form of the host. The trailing dot is removed so that
        // a name like "shop.example." counts as dotted, while single-label hosts such as
        // "intranet" are rejected.
        var host = u.IdnHost.TrimEnd('.');
        if (host.Length == 0 || !host.Contains('.'))
            return false;
        if (host.EndsWith(".local", System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".lan", System.StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".localhost", System.StringComparison.OrdinalIgnoreCase))
            return false;

        // Host names that are not IP literals pass at this point. An IP literal passes only if
        // IsPrivate rejects it; brackets are stripped first so that IPv6 hosts parse.
        return !System.Net.IPAddress.TryParse(u.Host.Trim('[', ']'), out var ip) || !IsPrivate(ip);
    }

    private static bool IsPrivate(System.Net.IPAddress ip)
    {
        if (System.Net.IPAddress.IsLoopback(ip))
            return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || (ip.GetAddressBytes()[0] & 0xFE) == 0xFC ||   // fc00::/7 고유 로컬
                (ip.IsIPv4MappedToIPv6 && IsPrivate(ip.MapToIPv4()));

        var b = ip.GetAddressBytes();
        return b[0] == 10
            || b[0] == 0
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 127)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127);
    }

    internal static (int? StatusCode, string Kind, bool TimedOut) Classify(System.Exception ex)
    {
        // Aggregate failures are unwrapped one inner exception per call, recursively, until a
        // non-aggregate is found.
        if (ex is System.AggregateException aggregate && aggregate.InnerException is { } inner)
            return Classify(inner);

        // Arm order matters: CentralPublishException is an InvalidOperationException, and it is
        // checked before the generic fallback so that its own status and kind are kept.
        return ex switch
        {
            CentralPublishException published => (published.StatusCode, published.Kind, false),
            System.Threading.Tasks.TaskCanceledException or System.OperationCanceledException or System.TimeoutException
                => (null, "시간초과", true),
            System.Net.Http.HttpRequestException http
                => ((int?)http.StatusCode, $"연결실패:{http.HttpRequestError}", false),
            System.Text.Json.JsonException
                => (null, "응답형식", false),
            _ => (null, ex.GetType().Name, false)
        };
    }

    /// <summary>
    /// The kind checks come first. The status code is used only when no known kind matches.
    /// </summary>
    internal static string Reason(int? status, string kind, bool timedOut)
    {
        if (timedOut) return "서버 응답이 늦습니다";
        if (kind == "꺼짐") return "클라우드 공유가 꺼져 있습니다";
        if (kind == "외부주소아님") return "서버가 밖에서 열리는 주소를 주지 않았습니다";
        if (kind.StartsWith("연결실패", System.StringComparison.Ordinal))
            return "인터넷 또는 서버에 연결되지 않습니다";
        return status is { } code ? $"서버 오류({code})" : "서버 응답을 읽지 못했습니다";
    }

    private static readonly object LogGate = new();

    /// <summary>
    /// Produces one file per month, named by year and month. LogPathForTest replaces the whole path
    /// when it is set.
    /// </summary>
    internal static string LogPath(System.DateTime now)
        => LogPathForTest ?? System.IO.Path.Combine(ErrorReportService.LogsDir, $"statement-qr-{now:yyyyMM}.log");

    internal static void Log(string path, string result, long elapsedMs,
        bool timedOut = false, int? status = null, string kind = "")
    {
        try
        {
            var now = System.DateTime.Now;
            // Invariant culture keeps timestamps and numbers in the same format whatever the
            // machine locale.
            var line = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{now:yyyy-MM-dd HH:mm:ss} v{AppPaths.Version} 경로={path} 결과={result} 걸린시간={elapsedMs}ms 시간초과={(timedOut ? "예" : "아니오")} HTTP={status?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} 오류={(kind.Length == 0 ? "-" : kind)}");
            var current = LogPath(now);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(current)!);
            // The lock serializes appends from threads within this process.
            lock (LogGate) System.IO.File.AppendAllText(current, line + System.Environment.NewLine);
        }
        catch (System.Exception)
        {
            // 로그 기록 실패가 본 등록과 인쇄 흐름을 막지 않게 한다.
        }
    }
}

/// 서버 등록 HTTP 실패를 상태 코드와 함께 보존해 원인 번역이 가능하게 한다.
internal sealed class CentralPublishException : System.InvalidOperationException
{
    public CentralPublishException(string kind, int? statusCode, string message) : base(message)
    {
        Kind = kind;
        StatusCode = statusCode;
    }

    public string Kind { get; }
    public int? StatusCode { get; }
}
