// Stand-in for string.Create(IFormatProvider, interpolated string) of .NET 6: formats the
// interpolated string with the given provider.
namespace System;

internal static class StringCreate
{
    extension(string)
    {
        public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
    }
}
