using System.Globalization;

namespace JalvaTec;

/// <summary>원장 비고에서 따로 칠하는 말: 옛 프로그램에서 맞춰 가져온 기록, 조정 기록.</summary>
internal enum SpecialAnnotationKind { None, Compatibility, Adjustment }

internal static class SpecialLanguage
{
    internal static SpecialAnnotationKind Scan(string? memo)
    {
        var text = (memo ?? "").Trim();
        if (text.StartsWith(LedgerSameDay.LegacyMemo, StringComparison.Ordinal)) return SpecialAnnotationKind.Compatibility;
        return text.Contains("조정") ? SpecialAnnotationKind.Adjustment : SpecialAnnotationKind.None;
    }
}

/// <summary>원장 수량 칸의 글(천 단위 쉼표, 소수 둘째 자리까지)을 읽는다.</summary>
internal static class LedgerChangeMark
{
    /// <summary>
    /// 정수로 읽은 값과, 소수가 있어 정수로 보이면 잘리는지(clipped)를 준다. "12.5"는 12와 true, "1,200"은 1200과 false.
    /// 숫자가 아니면 false.
    /// </summary>
    internal static bool TryGetDisplayValue(string? text, out int value, out bool clipped)
    {
        value = 0;
        clipped = false;
        if (!decimal.TryParse((text ?? "").Replace(",", "").Trim(), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var number) || Math.Abs(number) > int.MaxValue) return false;
        value = (int)decimal.Truncate(number);
        clipped = number != value;
        return true;
    }
}
