/*
 * Adds a string extension that returns a fallback when the string is empty.
 */
namespace JalvaTec;

internal static class PriceCenterText
{
    internal static string DefaultIfEmpty(this string s, string fallback) => s.Length == 0 ? fallback : s;
}
