using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 품목의 규격(spec)과 단위(unit)를 '계산용 기준단위 양'(kg, L, 개, 박스)으로 해석한다.
///
/// <para>
/// 설계 원칙:
///  1. 정확히 하나의 명확한 수치 규격만 채택한다.
///  2. "약/내외/~/±" 같은 근사 표기와 '2x3' 같은 곱 표기는 채택하지 않는다.
///  3. 숫자 규격(예: '500g')은 기준단위('kg','L','개','박스')로 환산된다.
///  4. 규격을 하나의 양으로 해석할 수 없으면 실패를 돌려 쪼개기를 막는다.
/// </para>
/// </summary>
internal readonly record struct PackageMeasure(decimal Quantity, string BaseUnit)
{
    /// <summary>
    /// The lookbehind stops a match from starting mid-number, so "1.500g" is read whole rather than
    /// as "500g". The lookahead rejects a unit that runs into more letters. Longer alternatives
    /// come first, so "kg" wins over "g".
    /// </summary>
    private static readonly Regex WeightPattern = new(@"(?<![0-9.])(?<n>[0-9]+(?:\.[0-9]+)?)\s*(?<u>킬로그램|킬로그람|키로그람|킬로|키로|kg|그램|gr|g|톤|ton|t)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex VolumePattern = new(@"(?<![0-9.])(?<n>[0-9]+(?:\.[0-9]+)?)\s*(?<u>밀리리터|리터|ml|cc|l)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CountPattern = new(@"(?<![0-9.])(?<n>[0-9]+(?:\.[0-9]+)?)\s*(?<u>개|입|수|통|알|포기|마리|봉|팩|ea|pcs)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BoxPattern = new(@"(?<![0-9.])(?<n>[0-9]+(?:\.[0-9]+)?)\s*(?<u>박스|box)(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 박스/상자/자루/포대/케이스/망/짝 같은 포장 단위인지 판단한다.
    private static bool IsContainerUnit(string normalizedUnit) => normalizedUnit.Replace(" ", "", StringComparison.Ordinal) switch
    {
        "박스" or "상자" or "자루" or "포대" or "box" or "케이스" or "망" or "짝" => true,
        _ => false,
    };

    /// <summary>
    /// The "0.####" format keeps up to four decimals, so 0.5 kg shows as "0.5kg" and 2 boxes as
    /// "2박스".
    /// </summary>
    public string Display => $"{Quantity:0.####}{BaseUnit}";

    /// <summary>
    /// 1차: 설정된 규격 수량+단위가 있으면 그것을 채택한다. 없을 때 2차: 규격 문자열을 파싱한다.
    /// </summary>
    public static PackageMeasure? Resolve(decimal explicitQuantity, string explicitBaseUnit, string spec, string unit)
    {
        // Explicit values win only when both are usable: a positive quantity and a unit that
        // normalizes to kg, L, 개 or 박스. Otherwise the text is parsed.
        var baseUnit = NormalizeBaseUnit(explicitBaseUnit);
        if (explicitQuantity > 0m && baseUnit.Length > 0)
        {
            // g and ml give 0.001 per unit, so 500 g is kept as 0.5 kg.
            var scale = BareUnitMeasure(NormalizeText(explicitBaseUnit)) is { Quantity: > 0m } perUnit ? perUnit.Quantity : 1m;
            return new PackageMeasure(explicitQuantity * scale, baseUnit);
        }

        return TryParse(spec, unit, out var measure) ? measure : null;
    }

    /// <summary>
    /// 규격/단위 문자열에서 기준단위 양을 추출한다.
    /// 우선순위: (1) 규격이 비었거나 단위 단독('kg','L' 등)이면 그 단위 1개 (2) 규격에 확실한 수치 단위.
    /// 실패·근사치·아닌 것은 false.
    /// </summary>
    public static bool TryParse(string spec, string unit, out PackageMeasure measure)
    {
        measure = default;
        var s = NormalizeText(spec);
        var u = NormalizeText(unit);
        var combined = (s + " " + u).Trim();
        if (combined.Length == 0) return false;
        // 약/내외/범위 는 실제 내용량을 특정하지 않으므로 채택하지 않는다(기존 정책 유지).
        if (combined.Contains("약", StringComparison.Ordinal) || combined.Contains("내외", StringComparison.Ordinal)
            || combined.Contains('~') || combined.Contains('±')
            || Regex.IsMatch(combined, @"[x×*]\s*[0-9]", RegexOptions.IgnoreCase)) // '2x3'/'2×3' 같은 곱은 모호하니 패스
            return false;

        // '낱개'만으로 ⇒ 1개로 리턴.
        if (combined.Contains("낱개", StringComparison.Ordinal) || combined.Contains("낱알", StringComparison.Ordinal))
        {
            // With no accepted match, any digit anywhere fails, so "낱개 10" is not taken as one
            // piece.
            if (ContainsOtherNumber(combined, accepted: null)) return false;
            measure = new PackageMeasure(1m, "개");
            return true;
        }

        // 규격이 비었거나 단위 단독이면 그 단위(규격이 비면 unit 쪽) 1개로 본다.
        if (s.Length == 0 || IsBareBaseUnit(s))
        {
            // An empty spec falls back to the unit text, and a bare-unit spec takes precedence
            // over the unit column.
            var unitSide = s.Length == 0 ? u : s;
            var bareMeasure = BareUnitMeasure(unitSide);
            // An unmatched name gives default, whose zero quantity means no bare match, so parsing
            // continues with the patterns.
            if (bareMeasure.Quantity > 0m)
            {
                measure = bareMeasure;
                return true;
            }
        }

        // 규격에 숫자가 있으면 규격만, 없으면 규격과 단위를 함께 본다.
        var target = Regex.IsMatch(s, "[0-9]") ? s : combined;

        // All four patterns are collected in text order, and more than one hit is rejected below.
        var candidates = WeightPattern.Matches(target).Cast<Match>()
            .Concat(VolumePattern.Matches(target).Cast<Match>())
            .Concat(CountPattern.Matches(target).Cast<Match>())
            .Concat(BoxPattern.Matches(target).Cast<Match>())
            .OrderBy(x => x.Index)
            .ToList();

        if (candidates.Count == 0)
        {
            // 단위가 포장 단위이고 규격에 숫자만 있으면 그대로 '개' 수량으로 사용.
            var compact = s.Replace(" ", "", StringComparison.Ordinal);
            // For example, spec "20" with unit "박스" gives 20 개. The spec must be a plain number,
            // and an empty spec fails the parse.
            if (IsContainerUnit(u) && decimal.TryParse(compact, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var countOnly) && countOnly > 0m)
            {
                measure = new PackageMeasure(countOnly, "개");
                return true;
            }
            return false;
        }

        // 규격은 단일 확정값일 때만 사용한다. 추가 수치가 있으면 패키지 구성인지 단권 규격과 총량인지 애매하므로 실패.
        if (candidates.Count != 1 || ContainsOtherNumber(target, candidates[0]))
            return false;

        var chosen = candidates[0];
        // A zero amount such as "0g" fails here.
        if (!decimal.TryParse(chosen.Groups["n"].Value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var baseAmount) || baseAmount <= 0m)
            return false;

        var loweredUnit = chosen.Groups["u"].Value.ToLowerInvariant();
        // Worked values: "500g" gives 0.5 kg, "2톤" gives 2000 kg and "250ml" gives 0.25 L.
        var parsed = loweredUnit switch
        {
            "kg" or "킬로" or "키로" or "킬로그램" or "킬로그람" or "키로그람" => new PackageMeasure(baseAmount, "kg"),
            "gr" or "그램" or "g" => new PackageMeasure(baseAmount / 1000m, "kg"),
            "ton" or "t" or "톤" => new PackageMeasure(baseAmount * 1000m, "kg"),
            "리터" or "l" => new PackageMeasure(baseAmount, "L"),
            "ml" or "cc" or "밀리리터" => new PackageMeasure(baseAmount / 1000m, "L"),
            "포기" or "마리" or "ea" or "pcs" or "개" or "봉" or "수" or "알" or "입" or "통" or "팩" => new PackageMeasure(baseAmount, "개"),
            "박스" or "box" => new PackageMeasure(baseAmount, "박스"),
            _ => default,
        };

        measure = parsed;
        return parsed.Quantity > 0m && parsed.BaseUnit.Length > 0;
    }

    /// <summary>
    /// 품목의 '규격(spec)'과 '단위(unit)'가 같은 기준단위에서 서로 다른 양을 나타내는
    /// 모순을 찾아낸다. 충돌이면 운영자에게 보여 줄 안내 문구를 만든다.
    ///
    /// <para>
    /// 신호: 단위가 kg/L/g/ml 계열이고, 규격이 같은 기준단위의 양으로 해석되는데
    /// 그 양이 단위 한 개의 양과 다르면 충돌로 본다.
    /// '양+단위'가 같으면 충돌이 아니다(예: 규격 1kg vs 단위 kg).
    /// </para>
    /// </summary>
    public static bool SpecUnitConflict(string spec, string unit, out string advice)
    {
        advice = "";
        var u = NormalizeText(unit).Replace(" ", "", StringComparison.Ordinal);
        // Only weight and volume units are checked: 1 for the kg/L forms and 0.001 for the g/ml
        // forms, while 0 skips count and box units.
        var unitConversion = u switch
        {
            "kg" or "킬로" or "키로" or "리터" or "킬로그램" or "킬로그람" or "키로그람" or "l" => 1m,
            "gr" or "그램" or "ml" or "cc" or "밀리리터" or "g" => 0.001m,
            _ => 0m
        };
        var unitBase = NormalizeBaseUnit(u);
        var normalizedSpec = NormalizeText(spec);
        // The spec is parsed alone, with an empty unit, and must contain a digit. Spec "10kg" with
        // unit "kg" is a conflict (10 ≠ 1). Spec "1000g" with unit "kg" is not (1 = 1). Spec
        // "500ml" with unit "ml" is a conflict (0.5 L ≠ 0.001 L).
        if (unitConversion == 0m || !Regex.IsMatch(normalizedSpec, "[0-9]") || !TryParse(spec, "", out var specMeasure)
            || specMeasure.BaseUnit != unitBase || specMeasure.Quantity == unitConversion) return false;
        var specText = (spec ?? "").Trim();
        var unitText = (unit ?? "").Trim();
        advice = $"규격 '{specText}'과 단위 '{unitText}'이 서로 다른 양입니다. 주문을 {unitText}로 받으면 {specText}로 나눠 들어갈 수 있습니다.\n" +
                 $"· {specText} 한 박스로 사고팔면 → 단위를 '박스'로\n" +
                 $"· {unitText}씩 나눠 팔면 → 규격을 '1{unitText}'(또는 빈칸)로, 박스 매입 품목은 따로 두고 같은 품목그룹으로 묶기";
        return true;
    }

    private static bool ContainsOtherNumber(string text, Match? accepted)
    {
        // Only the accepted match is removed, so a leftover digit, as in "500g 2", makes the text
        // ambiguous.
        var value = accepted is null ? text : text.Remove(accepted.Index, accepted.Length);
        return Regex.IsMatch(value, "[0-9]");
    }

    // 숫자 없이 kg/L/개/박스 등 단위만 적힌 규격인지 판단한다.
    private static bool IsBareBaseUnit(string normalizedSpec) => normalizedSpec.Replace(" ", "", StringComparison.Ordinal) switch
    {
        "kg" => true, "킬로" => true, "키로" => true, "gr" or "그램" or "g" => true,
        "리터" or "ml" or "cc" or "포기" or "마리" or "ea" or "박스" or "킬로그램" or "키로그람" or "키로그램" or "밀리리터" or "pcs" or "box" => true,
        "l" => true, "개" or "봉" or "수" or "알" or "입" or "통" or "팩" => true,
        _ => false,
    };

    /// <summary>One of a bare unit name in base units (g gives 0.001 kg); default for any other text.</summary>
    private static PackageMeasure BareUnitMeasure(string normalizedUnit) => normalizedUnit.Replace(" ", "", StringComparison.Ordinal) switch
    {
        "kg" or "킬로" or "키로" or "킬로그램" or "킬로그람" or "키로그람" => new PackageMeasure(1m, "kg"),
        "gr" or "그램" or "g" => new PackageMeasure(0.001m, "kg"),
        "리터" or "l" => new PackageMeasure(1m, "L"),
        "ml" or "cc" or "밀리리터" => new PackageMeasure(0.001m, "L"),
        "포기" or "마리" or "ea" or "pcs" or "개" or "봉" or "수" or "알" or "입" or "통" or "팩" => new PackageMeasure(1m, "개"),
        "박스" or "box" => new PackageMeasure(1m, "박스"),
        _ => default,
    };

    private static string NormalizeText(string? value)
    {
        // Thousands commas are dropped first ("1,000g" becomes "1000g"), but only when exactly
        // three digits follow. Remaining commas become decimal points below ("1,5kg" becomes
        // "1.5kg"). Swapping the two steps would read "1,000g" as 1 g.
        var input = Regex.Replace((value ?? "").Trim(), @"(?<=\d),(?=\d{3}(?:\D|$))", "");
        var buffer = new System.Text.StringBuilder(input.Length);
        foreach (var ch in input)
        {
            // Full-width digits and the full-width period map to ASCII, because the patterns
            // accept only 0-9 and '.'.
            if (ch is >= '\uFF10' and <= '\uFF19')
                buffer.Append((char)('0' + (ch - '\uFF10')));
            else if (ch is '\uFF0E' or ',')
                buffer.Append('.');
            else
                buffer.Append(char.ToLowerInvariant(ch));
        }
        return buffer.ToString();
    }

    /// <summary>
    /// Returns "" for anything outside the four base units, and callers treat "" as unrecognized.
    /// </summary>
    internal static string NormalizeBaseUnit(string value)
    {
        var normalized = NormalizeText(value).Replace(" ", "", StringComparison.Ordinal);
        return normalized switch
        {
            "kg" or "킬로" or "키로" or "그램" or "킬로그램" or "킬로그람" or "키로그람" or "g" => "kg",
            "리터" or "ml" or "cc" or "밀리리터" or "l" => "L",
            "포기" or "마리" or "ea" or "낱개" or "낱알" or "pcs" or "개" or "봉" or "수" or "알" or "입" or "통" or "팩" => "개",
            "박스" or "box" => "박스",
            _ => "",
        };
    }
}
