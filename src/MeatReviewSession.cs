/*
 * Defines immutable record types for reviewing meat purchases: an entry per transaction item with
 * original and verified quantities, trace number and source position; a plan that pairs each entry
 * with snapshot strings and an issue under a CompanyBiz value; and a saved result linking item,
 * lot and document.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalvaTec;

internal sealed record MeatReviewEntry
{
    public long TransactionId { get; init; }
    public long ItemId { get; init; }
    public long SupplierId { get; init; }

    // 감사 31: 표시값과 나중에 다시 매칭할 원본 검증값을 함께 저장한다.
    public string Date { get; init; } = "";
    public decimal OriginalQty { get; init; }
    public string OriginalUnit { get; init; } = "";
    public decimal OriginalAmount { get; init; }
    public string TraceNo { get; init; } = "";
    /// <summary>
    /// Nullable, so a missing verified or allocated weight stays distinct from zero.
    /// </summary>
    public decimal? VerifiedKg { get; init; }
    public decimal? AllocationKg { get; init; }
    /// <summary>
    /// Unset entries fall back to this literal rather than an empty string.
    /// </summary>
    public string Domain { get; init; } = "미확인";
    public string Species { get; init; } = "";
    public string Part { get; init; } = "";
    public string Grade { get; init; } = "";
    public string Slaughterhouse { get; init; } = "";
    public string SourceFile { get; init; } = "";
    public string SourceHash { get; init; } = "";
    public string SourceLine { get; init; } = "";
    public int Page { get; init; }
    public long ScalePluId { get; init; }
    public bool Reviewed { get; init; }
    public string Reason { get; init; } = "";
}

internal sealed record MeatReviewPlanRow(MeatReviewEntry Input, string Snapshot, string ScaleSnapshot, string CurrentName, string CurrentOrigin, string Issue);
internal sealed record MeatReviewPlan(string CompanyBiz, List<MeatReviewPlanRow> Rows);
/// <summary>
/// Existing separates reuse of a prior lot from a new save.
/// </summary>
internal sealed record MeatReviewSaved(long ItemId, string TraceNo, long LotId, long DocumentId, bool Existing);
