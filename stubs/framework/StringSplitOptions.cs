// Stand-in for System.StringSplitOptions of .NET 5+ (net48's enum lacks TrimEntries, and its
// String.Split rejects the flag). This source type takes the framework's place in the program,
// and the Split overloads below split for it (Polyfill's char/string overloads forward here).
namespace System;

[Flags]
internal enum StringSplitOptions
{
    None = 0,
    RemoveEmptyEntries = 1,
    TrimEntries = 2,
}

internal static class StringSplitOptionsSplit
{
    public static string[] Split(this string s, char[]? separator, StringSplitOptions options) =>
        Split(s, separator, int.MaxValue, options);

    public static string[] Split(this string s, string[]? separator, StringSplitOptions options) =>
        Split(s, separator, int.MaxValue, options);

    public static string[] Split(this string s, char[]? separator, int count, StringSplitOptions options) =>
        Cut(s, count, options, at =>
        {
            if (separator is not { Length: > 0 }) return FirstSpace(s, at);
            int i = s.IndexOfAny(separator, at);
            return (i, 1);
        });

    public static string[] Split(this string s, string[]? separator, int count, StringSplitOptions options) =>
        Cut(s, count, options, at =>
        {
            if (separator is not { Length: > 0 }) return FirstSpace(s, at);
            int best = -1, len = 0;
            foreach (var sep in separator)
            {
                if (string.IsNullOrEmpty(sep)) continue;
                int i = s.IndexOf(sep, at, StringComparison.Ordinal);
                if (i >= 0 && (best < 0 || i < best)) { best = i; len = sep.Length; }
            }
            return (best, len);
        });

    // No separator means white space, as in the framework.
    private static (int, int) FirstSpace(string s, int at)
    {
        for (int i = at; i < s.Length; i++) if (char.IsWhiteSpace(s[i])) return (i, 1);
        return (-1, 0);
    }

    // Pieces are cut at each separator; with TrimEntries each piece is trimmed, and with
    // RemoveEmptyEntries the empty ones are dropped. Once count - 1 pieces are kept, the rest of
    // the string is the last piece, as in .NET 5.
    private static string[] Cut(string s, int count, StringSplitOptions options, Func<int, (int At, int Length)> next)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        bool trim = (options & StringSplitOptions.TrimEntries) != 0;
        bool dropEmpty = (options & StringSplitOptions.RemoveEmptyEntries) != 0;
        var list = new List<string>();
        if (count == 0) return list.ToArray();
        int pos = 0;
        while (list.Count < count - 1)
        {
            var (at, len) = next(pos);
            if (at < 0) break;
            var piece = s.Substring(pos, at - pos);
            if (trim) piece = piece.Trim();
            if (!(dropEmpty && piece.Length == 0)) list.Add(piece);
            pos = at + len;
        }
        var last = s.Substring(pos);
        if (trim) last = last.Trim();
        if (!(dropEmpty && last.Length == 0)) list.Add(last);
        return list.ToArray();
    }
}
