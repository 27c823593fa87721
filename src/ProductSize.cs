using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 명세서 규격·품명에서 용량을 읽어 품목(한 병)의 용량으로 통일한다.
/// 명칭에 1.5L 만 보이는 우유는 용량이 1.5L, 스포츠음료 350㎖는 0.35L로 환산된다.
/// </summary>
internal static class ProductSize
{
    // 1800ml, 1.5L, 30g, 350㎖, 500cc, 2kg 처럼 숫자에 단위가 붙은 표기만 본다.
    private static readonly Regex SizeRe = new(
        @"(?<![\d.])(?<n>\d+(?:\.\d+)?)\s*(?<u>ml|mL|ML|㎖|cc|l|L|ℓ|리터|g|G|kg|KG|Kg|㎏|키로|킬로)(?![a-zA-Z가-힣])",
        RegexOptions.Compiled);

    /// <summary>규격, 다음으로 품명에서 처음 나오는 용량 하나를 정규화(ml/g → L/kg)해 꺼낸다.</summary>
    public static bool TryGet(string? spec, string name, out decimal amount, out string dim)
    {
        // Spec is tried before name. If spec has no match or the amount is zero, the name is tried
        // next.
        foreach (string s in new[] { spec, name })
        {
            Match m = SizeRe.Match(s ?? "");
            if (m.Success && decimal.TryParse(m.Groups["n"].Value,
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal n) && n > 0)
            {
                // Lowercasing lets "ML" and "Kg" reach the same arms. For example, 350㎖ becomes
                // 0.35 L and 500g becomes 0.5 kg.
                string u = m.Groups["u"].Value.ToLowerInvariant();
                (decimal a, string d) = u switch
                {
                    "ml" or "cc" or "㎖" => (n / 1000m, "L"),   // ml → L
                    "리터" or "l" or "ℓ" => (n, "L"),
                    "g" or "G" => (n / 1000m, "kg"),
                    _ => (n, "kg")   // kg / ㎏ / 키로 / 킬로
                };
                amount = a; dim = d;
                return true;
            }
        }
        amount = 0m; dim = "";
        return false;
    }

    /// <summary>이 명세서 행의 용량이 제품의 것과 명확히 다를 때만 true. 한쪽이라도 없으면 중립.</summary>
    public static bool Conflicts(string? lineName, string? lineSpec, Product product)
    {
        if (!TryGet(lineSpec, lineName, out decimal a, out string ad)) return false;   // 입력 행에 용량 없음 → 중립
        if (!TryGet(product.Spec, product.Name, out decimal b, out string bd)) return false; // 제품에 용량 없음 → 중립
        if (ad != bd) return false;   // kg↔L 비교 불가 → 중립
        // 2% 넘게 차이 날 때만 명확한 불일치로 본다
        return Math.Abs(a - b) > Math.Max(a, b) * 0.02m;
    }
}
