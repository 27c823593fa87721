/*
 * Holds a fixed plan of slips, items and amounts, and derives from them a total, the Dc amount
 * still owed and the amount left to pay.
 */
using System.Collections.Generic;

namespace JalvaTec;

internal sealed record PayDcPlan(
    List<PayDcSlip> Slips,
    List<PayDcItem> Items,
    decimal Target, decimal Exempt, decimal Dc, decimal Paid, decimal DcDone, decimal Opening,
    bool Overlap = false, bool ByOldest = false)
{
    public decimal Total => Target + Exempt;
    /// <summary>
    /// This is the rest of Dc, capped by the unpaid balance and never negative. For example, Total
    /// 100, Paid 50, Dc 30 and DcDone 10 give min(20, 40) = 20.
    /// </summary>
    public decimal DcDue => System.Math.Min(
                            System.Math.Max(0, Dc - DcDone),
                            System.Math.Max(0, Total - Paid - DcDone));
    /// <summary>
    /// The larger of Dc and DcDone is subtracted, so Dc is never counted twice. The same numbers
    /// give 100 - 50 - 30 = 20.
    /// </summary>
    public decimal ToPay => System.Math.Max(0, Total - Paid - System.Math.Max(Dc, DcDone));
    public string Review { get; init; } = "";
    internal string Stamp { get; init; } = "";
    internal long PartnerId { get; init; }
    internal string PaymentKind { get; init; } = "";
    internal System.DateTime From { get; init; }
    internal System.DateTime To { get; init; }
}
