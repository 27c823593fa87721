namespace JalvaTec;

/// <summary>
/// 급여명세서 한 건.
/// </summary>
internal sealed record PayslipData(
    string Company,
    string Ym,         // YYYY-MM
    string PayDate,    // YYYY-MM-DD
    string Name,
    string Birth,
    string Position,
    string Department,
    List<(string Code, decimal Amount)> Earnings,
    List<(string Name, decimal Amount)> Deductions,
    string Memo)
{
    /// <summary>지급액 합계</summary>
    public decimal Gross => Earnings.Sum(x => x.Amount);

    /// <summary>공제액 합계</summary>
    public decimal DeductionTotal => Deductions.Sum(x => x.Amount);

    /// <summary>실수령액</summary>
    public decimal Net => Gross - DeductionTotal;

    /// <summary>Ym(YYYY-MM) → "YYYY년 M월분". 파싱 실패 시 Ym 그대로 반환.</summary>
    public string MonthText
    {
        get
        {
            // Appending "-01" makes a year-month parse as a full date, so "2024-03" gives "2024년
            // 3월분" with no leading zero. Invariant culture keeps parsing independent of the user's
            // locale.
            if (DateTime.TryParseExact(Ym + "-01", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d))
                return $"{d.Year}년 {d.Month}월분";
            // Text not exactly in YYYY-MM form, such as "2024-3" or an empty string, is returned
            // unchanged.
            return Ym;
        }
    }
}
