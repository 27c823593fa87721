/*
 * Rate-limits PIN attempts per key, with all state touched under one lock. A locked key is refused
 * before the comparison runs, a match clears that key's failures, and each miss records a
 * timestamp. Reaching the limit within the window replaces the fail list with a lock expiry.
 */
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>Owner-PIN brute-force guard. Five wrong PINs from a single source within ten minutes lock that source for the same window. A correct PIN clears its own counter immediately.</summary>
internal static class OwnerPinGuard
{
    public const int   MaxFails = 5;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    public enum Outcome { Ok, Wrong, Locked }

    private static readonly object Gate      = new();
    private static readonly Dictionary<string, List<DateTime>> Fails       = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTime>       LockedUntil = new(StringComparer.Ordinal);

    public static Outcome Check(string ip, string? input, string pin, DateTime? now = null)
        => CheckWith(ip ?? "", () => Same((input ?? "").Trim(), (pin ?? "").Trim()), now);

    /// <summary>Same guard, but the comparison is supplied by the caller.</summary>
    public static Outcome CheckWith(string key, Func<bool> matches, DateTime? now = null)
    {
        var t = now ?? DateTime.UtcNow;
        var k = key ?? "";
        lock (Gate)
        {
            if (LockedUntil.TryGetValue(k, out var until))
            {
                if (until > t) return Outcome.Locked;
                // An expired lock is dropped, and the attempt goes on to be checked.
                LockedUntil.Remove(k);
            }

            if (matches())
            {
                Fails.Remove(k);
                return Outcome.Ok;
            }

            if (!Fails.TryGetValue(k, out var f)) Fails[k] = f = new List<DateTime>();
            // Keeps only misses newer than one window: with misses at 10:00 and 10:11, the first
            // is at or before 10:01, so it is dropped and the count is one.
            f.RemoveAll(x => x <= t - Window);
            f.Add(t);
            Prune(t);
            // The miss that reaches the limit returns Locked itself, not Wrong.
            if (f.Count >= MaxFails)
            {
                Fails.Remove(k);
                LockedUntil[k] = t + Window;
                return Outcome.Locked;
            }
            return Outcome.Wrong;
        }
    }

    /// <summary>
    /// Hashing gives the fixed-time compare equal-length inputs, and an empty trimmed PIN never
    /// matches, even empty input.
    /// </summary>
    private static bool Same(string a, string b)
        => b.Length > 0 && CryptographicOperations.FixedTimeEquals(SHA256.HashData(Encoding.UTF8.GetBytes(a)), SHA256.HashData(Encoding.UTF8.GetBytes(b)));

    private static void Prune(DateTime t)
    {
        // Stale entries are swept only once both maps together hold 512 keys or more.
        if (Fails.Count + LockedUntil.Count < 512) return;
        foreach (var kv in Fails.Where(kv => kv.Value.All(x => x <= t - Window)).Select(kv => kv.Key).ToList()) Fails.Remove(kv);
        foreach (var kv in LockedUntil.Where(kv => kv.Value <= t).Select(kv => kv.Key).ToList()) LockedUntil.Remove(kv);
    }

    internal static void ResetForTest() { lock (Gate) { Fails.Clear(); LockedUntil.Clear(); } }
}
