/*
 * Turns a JSON status object into an immutable AgentState. From reads every field through Str and
 * Num, which fall back to an empty string or zero when a property is missing or has the wrong
 * kind, so absent fields never cause an exception.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>Agent access state, read-only, parsed from a JSON status object. Framework-free.</summary>
internal sealed record AgentState(bool Allowed, string BaseUrl, string DocUrl, int Max,
    List<AgentKey> Keys, string NewKey, string Note = "", string PageUrl = "",
    string McpUrl = "", bool Linking = false, string Link = "", int LinkLeft = 0)
{
    public static AgentState From(JsonElement r)
    {
        // A missing or non-array keys property gives an empty list. A last time of zero or absent
        // means the key was never used, so Last is null.
        var keys = r.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array
            ? ks.EnumerateArray().Select(k => new AgentKey(
                (long)Num(k, "id"), Str(k, "name"), FromSec(Num(k, "created")),
                Num(k, "last") > 0 ? FromSec(Num(k, "last")) : null, (int)Num(k, "n"))).ToList()
            : new List<AgentKey>();
        return new AgentState(
            r.TryGetProperty("allowed", out var a) && a.ValueKind == JsonValueKind.True,
            Str(r, "base"), Str(r, "doc"), (int)Num(r, "max"), keys, Str(r, "key"),
            PageUrl: Str(r, "page"), McpUrl: Str(r, "mcp"),
            Linking: r.TryGetProperty("linking", out var l) && l.ValueKind == JsonValueKind.True,
            Link: Str(r, "link"), LinkLeft: (int)Num(r, "link_left"));
    }
    internal static string Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    internal static double Num(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    /// <summary>
    /// Fractional seconds are cut off, so 1.9 becomes 1, and the result is given in local time.
    /// </summary>
    internal static DateTime FromSec(double sec) => DateTimeOffset.FromUnixTimeSeconds((long)sec).LocalDateTime;
}
internal sealed record AgentKey(long Id, string Name, DateTime Created, DateTime? Last, int Count);
