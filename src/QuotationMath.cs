namespace JalvaTec;

// 견적 부가세 계산 — 미리보기/인쇄/PDF/전송에서 같은 결과가 나와야 한다.
// 별도=항목합위에 덧셈, 포함=항목합이 공급가+부가, 면세=부가 0
internal static class QuotationMath
{
    public static (decimal Supply, decimal Vat, decimal Total) Compute(
        IEnumerable<QuotationItem> items, string vatMode)
    {
        decimal itemsTotal = items.Sum(i => i.Amount);
        // Any other mode, including empty, is treated as exclusive.
        switch (vatMode)
        {
            case "포함":
                // 항목합 = 공급가 + 부가
                return VatBreak(itemsTotal);
            case "면세":
                return (itemsTotal, 0m, itemsTotal);
            default: // 별도
                // Math.Round defaults to half-to-even here: items totalling 1,005 give VAT 100.5,
                // stored as 100, total 1,105.
                decimal vat = Math.Round(itemsTotal * 0.1m, 0);
                return (itemsTotal, vat, itemsTotal + vat);
        }
    }

    // VAT 단서문
    public static string VatNote(string vatMode) => vatMode switch
    {
        "포함" => "본 견적 금액은 부가가치세(VAT)가 포함된 금액입니다.",
        "면세" => "본 품목은 부가가치세 면세 대상입니다.",
        _ => "본 견적 금액은 부가가치세(VAT)가 별도입니다."
    };

    // 비고가 비면 기본 안내문. 아니면 기존 VAT 단서문 줄을 현재 vatMode 문장으로 치환하고,
    // 단서문이 없으면 맨 앞에 넣는다.
    public static string NotesFor(string memo, string vatMode, int validDays)
    {
        if (memo.Trim().Length == 0) return DefaultNotes(vatMode, validDays);
        IReadOnlyList<string> vatLines =
        [
            VatNote("별도"), VatNote("포함"), VatNote("면세")
        ];
        var lines = memo.Replace("\r\n", "\n").Split('\n').ToList();
        // Only the first line matching a known notice after trimming is replaced.
        int i = lines.FindIndex(l => vatLines.Contains(l.Trim()));
        if (i >= 0) lines[i] = VatNote(vatMode);
        else lines.Insert(0, VatNote(vatMode));
        return string.Join("\n", lines);
    }

    public static string DefaultNotes(string vatMode, int validDays) =>
        VatNote(vatMode) + "\n" +
        $"본 견적서의 유효기간은 견적일로부터 {validDays}일입니다.\n" +
        "결제 조건 및 납기는 협의 후 확정됩니다.";

    // 부가세 포함 합계를 공급가/부가로 나눈다
    internal static (decimal Supply, decimal Vat, decimal Total) VatBreak(decimal total)
    {
        // Rounds halves away from zero, and VAT is the remainder, so supply plus VAT always equals
        // total. Example: 10,005 gives supply 9,095, VAT 910.
        decimal supply = Math.Round(total / 1.1m, 0, MidpointRounding.AwayFromZero);
        return (supply, total - supply, total);
    }
}
