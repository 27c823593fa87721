/*
 * Holds one transaction's profit figures; Rate is profit as a percent of sales minus unknown
 * amount, or zero.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

internal sealed record ProfitRow(DateTime Date, long TransactionId, string PartnerName, int Count, decimal SaleAmount, decimal Cost, decimal Profit, int UnknownCount, decimal UnknownAmount, int EstimatedCount = 0)
{
    public decimal Rate => SaleAmount - UnknownAmount > 0 ? Profit / (SaleAmount - UnknownAmount) * 100m : 0m;
}
