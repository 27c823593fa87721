/*
 * Running VAT tally: a count of entries plus summed supply and tax amounts.
 */
namespace JalvaTec;

sealed record VatBucket(int Count, decimal Supply, decimal Tax)
{
    public decimal Total => Supply + Tax;
    public static VatBucket Empty => new(0, 0m, 0m);
    /// <summary>
    /// Returns a new bucket rather than changing this one, so Empty.Add(100m, 10m) gives Count 1
    /// and Total 110.
    /// </summary>
    public VatBucket Add(decimal supply, decimal tax) => new(Count + 1, Supply + supply, Tax + tax);
}
