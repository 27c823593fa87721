using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 영수증의 부가세(VAT)·공병보증금은 상품이 아니라 '비용 항목'이다. 자동으로 옮겨 적을 때
/// 숨은 상품으로 박아 넣으면 외상장부·정산에 섞이고 품목 수까지 부풀려진다.
/// 여기서는 텍스트에서 두 금액을 떼어 내고, 부대비용 카테고리의 전용 항목으로 돌려준다.
/// </summary>
internal static class ReceiptCharges
{
    /// <summary>
    /// Names here must match the names Ensure saves, because IsChargeName compares them exactly
    /// (ordinal) after trimming.
    /// </summary>
    public const string Category    = "부대비용";
    public const string VatName     = "부가세";
    public const string DepositName = "공병보증금";
    private const string VatCode     = "VAT0001";
    private const string DepositCode = "DEP0001";

    private static readonly Regex VatTag = new(
        @"\[\s*(부가세|세액|VAT)\s*[:：]\s*(?<n>[\d,]+(?:\.\d+)?)\s*원?\s*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex DepositTag = new(
        @"\[\s*(공병\s*보증금|용기\s*보증금|보증금)\s*[:：]\s*(?<n>[\d,]+(?:\.\d+)?)\s*원?\s*\]",
        RegexOptions.Compiled);

    /// <summary>숨은 상품 행이어야 할 부가세·보증금 꼬리표. 거래명세서에서 이 줄을 제거한다.</summary>
    public static readonly Regex AnyTag = new(
        @"\[\s*(부가세|세액|VAT|공병\s*보증금|용기\s*보증금|보증금)\s*[:：][^\]]*\]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsChargeName(string name)
    {
        string n = (name ?? "").Trim();
        return n.Equals(VatName, StringComparison.Ordinal) || n.Equals(DepositName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the first tag of each kind is read, and a missing tag or an unparsable number gives 0.
    /// Commas are dropped and the invariant culture is used, so "[부가세: 1,100원]" yields 1100.
    /// </summary>
    public static (decimal Vat, decimal Deposit) Extract(string text)
    {
        static decimal Read(Regex re, string t)
        {
            Match m = re.Match(t);
            return m != null && m.Success
                   && decimal.TryParse(m.Groups["n"].Value.Replace(",", ""),
                                       System.Globalization.NumberStyles.Number,
                                       System.Globalization.CultureInfo.InvariantCulture, out decimal v)
                ? v : 0m;
        }

        if (text == null) text = "";
        return (Read(VatTag, text), Read(DepositTag, text));
    }

    public static bool ShouldAdd(decimal itemsSum, decimal vat, decimal deposit, decimal grandTotal)
    {
        if (vat <= 0m && deposit <= 0m) return false;
        // AI 가 영수증의 다른 숫자를 잡아 만들어 낸 값을 1차로 거른다. 부가세는 상품 합계의 12%를 넘을 수 없다.
        if (itemsSum <= 0m || vat < 0m || deposit < 0m || vat > itemsSum * 0.12m) return false;
        // A zero or negative grand total skips the sum check. Otherwise the tolerance is the
        // larger of 2 won and 0.5%, so a 10,000 total allows a gap of 50.
        return grandTotal <= 0m || Math.Abs(itemsSum + vat + deposit - grandTotal) <= Math.Max(2m, grandTotal * 0.005m);
    }

    /// <summary>부대비용 카테고리의 전용 항목을 찾고 없으면 만든다. 절대 재고 관리 대상이 아니다.</summary>
    public static Product Ensure(AppDb db, string name)
    {
        Product existing = db.GetProducts("").FirstOrDefault(p => p.IsActive && p.Name == name && p.Category == Category);
        if (existing != null) return existing;
        // Any name other than VatName gets the deposit code.
        string code = name == VatName ? VatCode : DepositCode;
        Product p = new(0L, code, name, "", "", "원", 0m, 0m, true,
                        Category, name, "", false, 0m, "");
        long id = db.SaveProduct(p, "영수증 부가세·보증금 자동 행", "");
        // The id from SaveProduct is set on a copy of the record.
        return p with { Id = id };
    }
}
