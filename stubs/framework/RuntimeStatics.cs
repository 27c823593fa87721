// Stand-ins for small members that .NET Core added and net48 lacks: Environment.TickCount64,
// double.IsFinite, float.IsFinite,
// MatchCollection.Select (net48's MatchCollection is not IEnumerable<Match>),
// IPAddress.IsIPv6UniqueLocal, Task.IsCompletedSuccessfully.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System;

internal static class RuntimeStatics
{
    extension(Environment)
    {
        // Milliseconds of a monotonic clock that does not wrap.
        public static long TickCount64 => (long)(Stopwatch.GetTimestamp() * (1000.0 / Stopwatch.Frequency));
    }

    extension(double)
    {
        public static bool IsFinite(double d) => !double.IsNaN(d) && !double.IsInfinity(d);
    }

    extension(float)
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
    }

    extension(MatchCollection matches)
    {
        public IEnumerable<TResult> Select<TResult>(Func<Match, TResult> selector) => matches.Cast<Match>().Select(selector);
    }

    extension(IPAddress ip)
    {
        // fc00::/7
        public bool IsIPv6UniqueLocal => ip.AddressFamily == AddressFamily.InterNetworkV6 && (ip.GetAddressBytes()[0] & 0xFE) == 0xFC;
    }

    extension(Task task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }
}
