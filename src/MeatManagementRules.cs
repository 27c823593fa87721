/*
 * Checks whether a trace number is 12 or 24 ASCII digits, or 'L' followed by 14 ASCII digits.
 */
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 축산물 관리 규칙.
/// </summary>
internal static class MeatManagementRules
{
    public const string FormatHint = "숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리";

    public static bool TraceFormat(string value)
    {
        if ((value.Length == 12 || value.Length == 24) && value.All(char.IsAsciiDigit))
            return true;
        // The length test runs first, so value[0] is read only on 15-character input, and empty
        // strings return false.
        return value.Length == 15
            && value[0] == 'L'
            && value[1..].All(char.IsAsciiDigit);
    }
}
