namespace JalvaTec;

// 문서 한 줄별 과세/면세/별도(supply_only)/부가세 계산.
//
// 문서에 금액이 있는 "부가세" 줄이 하나라도 있으면 과세 품목줄은 "별도 + 0원"으로,
// 없으면 금액에 세액이 포함된 것으로 보고 공급가와 세액을 나눈다.
internal static class LineVatRules
{
    // Exempt: 면세. Included: 세액 포함. SupplyOnly: 0원·별도. VatLine: 이름이 "부가세"인 줄.
    public const int Exempt = 0, Included = 1, SupplyOnly = 2, VatLine = 3;

    public static bool IsVatLineName(string? name) => (name ?? "").Trim() == "부가세";

    internal sealed record Input(
        decimal Amount, bool Taxable, bool IsVatLine,
        decimal? OriginTaxRatio = null, decimal? ExactTax = null);

    internal readonly record struct Result(int Kind, decimal Supply, decimal Tax);

    // 결과는 입력과 1:1 인덱스 대응이며, IsVatLine 플래그만으로 판단한다.
    public static List<Result> Compute(IReadOnlyList<Input> lines)
    {
        // 금액이 있는 부가세 줄이 하나라도 있으면 과세줄은 별도로 본다.
        bool vatApplies = lines.Any(l => l.IsVatLine && l.Amount != 0m);
        var result = new List<Result>(lines.Count);
        foreach (var l in lines)
        {
            // The VAT-line check comes first, so such a line is never treated as exempt even when
            // Taxable is false.
            if (l.IsVatLine) { result.Add(new Result(VatLine, 0m, l.Amount)); continue; }
            if (!l.Taxable) { result.Add(new Result(Exempt, l.Amount, 0m)); continue; } // 면세
            if (vatApplies) { result.Add(new Result(SupplyOnly, l.Amount, 0m)); continue; } // 별도
            // ExactTax takes precedence over OriginTaxRatio, which takes precedence over the
            // default split. With a ratio, 1055 × 0.1 = 105.5 rounds away from zero to 106,
            // leaving a supply of 949.
            decimal tax = l.ExactTax
                          ?? (l.OriginTaxRatio is { } r
                              ? Math.Round(l.Amount * r, 0, MidpointRounding.AwayFromZero)
                              : TaxInvoiceRules.Split(l.Amount, true, true).Tax);
            result.Add(new Result(Included, l.Amount - tax, tax)); // 포함
        }
        return result;
    }

    // 과세 종류(1·2)인지.
    public static bool IsTaxableKind(int kind) => kind is 1 or 2;

    /// <summary>
    /// A null line and the exempt kind both show an empty cell.
    /// </summary>
    public static string TaxText(LineVat? v) => v == null ? "" : v.Kind switch
    {
        LineVatRules.Included => UiHelpers.Money(v.Tax), // 포함 — 세액
        LineVatRules.VatLine => UiHelpers.Money(v.Tax), // 부가세 줄 — 세액
        LineVatRules.SupplyOnly => "별도",               // 별도
        _ => "",                                          // 면세/미판단 줄 — 공란
    };
}
