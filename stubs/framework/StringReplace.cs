// Stand-in for string.Replace(string, string, StringComparison) of .NET Core 2.0, which net48 lacks.
namespace System;

internal static class StringReplace
{
    public static string Replace(this string s, string oldValue, string? newValue, StringComparison comparison)
    {
        if (oldValue is null) throw new ArgumentNullException(nameof(oldValue));
        if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
        if (comparison == StringComparison.Ordinal) return s.Replace(oldValue, newValue);
        var sb = new Text.StringBuilder(s.Length);
        int at = 0;
        // Matches count as oldValue.Length chars long; .NET Core uses a culture match's real
        // length.
        for (int i; (i = s.IndexOf(oldValue, at, comparison)) >= 0; at = i + oldValue.Length)
            sb.Append(s, at, i - at).Append(newValue);
        return sb.Append(s, at, s.Length - at).ToString();
    }
}
