/*
 * Records for a parsed trace document and for a per-line plan that pairs a parsed line with a
 * matched trade row, lot and review details.
 */
using System;
using System.Collections.Generic;

namespace JalvaTec;

sealed record TraceAppDoc(string SupplierBiz, DateTime Date, string Format, List<TraceAppLine> Lines);

sealed record TraceAppPlan(TraceAppLine Line, MeatTradeRow Row, MeatLot ExistingLot, string Note)
{
    public IReadOnlyList<MeatTradeRow> Candidates { get; init; } = Array.Empty<MeatTradeRow>();
    public bool RequiresReview { get; init; }
    public string SplitGroup { get; init; } = "";
    public string ReviewReason { get; init; } = "";

    /// <summary>
    /// Applying needs a matched row, and when review is required, a reason of at least five
    /// characters after trimming, so "  ok  " blocks it.
    /// </summary>
    public bool CanApply => Row != null && (!RequiresReview || ReviewReason.Trim().Length >= 5);
}
