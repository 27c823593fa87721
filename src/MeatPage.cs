using System.Globalization;

namespace JalvaTec;

/// <summary>축산물 표의 kg·박스 값은 글자로 보관된다(meat_lots.in_kg 등) — 저장하는 꼴 그대로 견주려고 같은 글자로 바꾼다.</summary>
internal static class MeatPage
{
    public static string Decimal(decimal value) => value.ToString(CultureInfo.InvariantCulture);
}
