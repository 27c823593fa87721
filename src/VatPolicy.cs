namespace JalvaTec;

/// <summary>면세사업자 처리 — 설정 company.vat_exempt("1")이면 매출 줄 전체를 면세로 본다.</summary>
internal static class VatPolicy
{
    public const string SettingKey = "company.vat_exempt";

    public static bool IsExemptBusiness(AppDb db) => db.GetSetting(SettingKey, "") == "1";

    /// <summary>모든 줄을 면세(공급가 = 금액, 세액 0)로. 결과는 입력과 같은 순서다.</summary>
    public static List<LineVatRules.Result> ExemptAll(IReadOnlyList<LineVatRules.Input> lines)
        => lines.Select(l => new LineVatRules.Result(LineVatRules.Exempt, l.Amount, 0m)).ToList();
}
