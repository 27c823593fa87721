/*
 * Groups text sizes, spacing and row heights into one immutable value with value equality.
 */
namespace JalvaTec;

/// <summary>
/// Only MaxRowMm (5.2) and CompressMinRowMm (4.0) may be omitted by callers.
/// </summary>
internal sealed record LegibleSizes(
    float TitlePt, float LabelPt, float ValuePt,
    float CompanyPt, float MetaPt,
    float ThPt, float TdPt, float TotalPt, float FooterPt,
    float GapPt, float MinRowMm, float PadPt,
    float MaxRowMm = 5.2f,
    float CompressMinRowMm = 4.0f);
