// Stand-in for StringBuilder.Append(IFormatProvider, interpolated string) of .NET 6, which net48
// lacks: appends the interpolated string formatted with the given provider.
namespace System.Text;

internal static class StringBuilderAppend
{
    public static StringBuilder Append(this StringBuilder sb, IFormatProvider? provider, FormattableString text) =>
        sb.Append(text.ToString(provider));
}
