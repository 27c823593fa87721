/*
 * Immutable record for a pay or deduction item, with a derived YearMonth.
 */
namespace JalvaTec;

// 급여 지급/공제 항목 레코드
sealed record PayItem(long Id, long EmployeeId, string PayDate, string Kind, decimal Amount,
    bool Taxable, string Memo, decimal Quantity = 0, decimal UnitPrice = 0)
{
    /// <summary>
    /// Gives an empty string when PayDate is shorter than seven characters.
    /// </summary>
    public string YearMonth => PayDate.Length >= 7 ? PayDate.Substring(0, 7) : "";
}
