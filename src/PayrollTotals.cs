/*
 * Builds one year's pay totals per employee and month, first from payroll records and then from
 * extra pay items, adding both into a single dictionary of cells.
 */
namespace JalvaTec;

/// <summary>직원·월 단위 지급 합계.</summary>
internal static class PayrollTotals
{
    /// <summary><c>(EmployeeId, YearMonth)</c> → 지급 합계.</summary>
    internal static Dictionary<(long EmployeeId, string YearMonth), Cell> ByEmployee(AppDb db, int year)
    {
        var d = new Dictionary<(long, string), Cell>();
        foreach (PayrollRecord p in db.GetPayrollsByYear(year))
        {
            // A missing key yields an all-zero Cell, so the first record starts from zero; the
            // readonly struct is replaced through with, not changed in place.
            Cell c = d.GetValueOrDefault((p.EmployeeId, p.YearMonth));
            d[(p.EmployeeId, p.YearMonth)] = c with
            {
                Paid = c.Paid + p.NetPay,
                Gross = c.Gross + p.BasePay + p.Allowance,
                Deduction = c.Deduction + p.Deduction,
            };
        }
        // Each item raises Paid and Gross by its Amount and is also counted in Extra, leaving
        // Deduction alone: NetPay 300 plus an item of 50 gives Paid 350.
        foreach (PayItem x in db.GetPayItemsByYear(year))
        {
            Cell c = d.GetValueOrDefault((x.EmployeeId, x.YearMonth));
            d[(x.EmployeeId, x.YearMonth)] = c with
            {
                Paid = c.Paid + x.Amount,
                Gross = c.Gross + x.Amount,
                Extra = c.Extra + x.Amount,
            };
        }
        return d;
    }

    internal readonly record struct Cell(decimal Paid, decimal Gross, decimal Extra, decimal Deduction);
}
