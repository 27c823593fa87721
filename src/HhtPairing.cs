/*
 * Issues a short-lived six-character pairing code and judges entered codes against it, locking out
 * further attempts after repeated failures. NewCode sets the code and its expiry and resets
 * failures and lockout, Check compares input and counts failures within a sliding window, and
 * Clear drops everything. All state is static and shared behind one lock object.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

internal static class HhtPairing
{
    public static readonly System.TimeSpan Valid = System.TimeSpan.FromMinutes(10);
    public static readonly System.TimeSpan LockFor = System.TimeSpan.FromMinutes(10);
    public const int MaxFails = 5;

    private static readonly object Gate = new();
    private static string _code = "";
    private static System.DateTime _expires = System.DateTime.MinValue;
    private static readonly List<System.DateTime> Fails = new();
    private static System.DateTime _lockedUntil = System.DateTime.MinValue;
    /// <summary>
    /// Every time check reads this replaceable clock, so expiry and lockout can be driven by a
    /// substituted time source.
    /// </summary>
    internal static System.Func<System.DateTime> Now = () => System.DateTime.Now;

    public enum Outcome { Ok, Wrong, Locked, NoCode }

    /// <summary>발급된 6자리 (만료 전일 때만)</summary>
    public static string Current { get { lock (Gate) return Now() < _expires ? _code : ""; } }
    public static System.DateTime ExpiresAt { get { lock (Gate) return _expires; } }
    public static bool Locked { get { lock (Gate) return Now() < _lockedUntil; } }

    public static string NewCode()
    {
        lock (Gate)
        {
            _code = LanPairProtocol.NewCode();
            _expires = Now() + Valid;
            Fails.Clear();
            _lockedUntil = System.DateTime.MinValue;
            return _code;
        }
    }

    public static void Clear()
    {
        lock (Gate) { _code = ""; _expires = System.DateTime.MinValue; Fails.Clear(); _lockedUntil = System.DateTime.MinValue; }
    }

    /// <summary>입력값 판정.</summary>
    public static Outcome Check(string input)
    {
        lock (Gate)
        {
            var t = Now();
            if (t < _lockedUntil) return Outcome.Locked;
            if (_code.Length == 0 || t >= _expires) return Outcome.NoCode;
            var d = (input ?? "").Trim();
            // Both sides are padded to six before the fixed-time comparison, and a match also
            // requires exactly six trimmed characters.
            var ok = CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(d.PadRight(6)), Encoding.UTF8.GetBytes(_code.PadRight(6)))
                && d.Length == 6;
            if (ok) { Fails.Clear(); return Outcome.Ok; }
            // Failures older than LockFor are dropped first, so five failures within ten minutes
            // lock; e.g. failures at 0, 2, 4 and 6 minutes plus one at 9 minutes lock until minute
            // 19.
            Fails.RemoveAll(x => x <= t - LockFor);
            Fails.Add(t);
            if (Fails.Count >= MaxFails)
            {
                Fails.Clear();
                _lockedUntil = t + LockFor;
                return Outcome.Locked;
            }
            return Outcome.Wrong;
        }
    }
}
