/*
 * Immutable records describe a per-company review plan of document entries and the outcome of
 * saving them, with a backup string and a preview flag.
 */
namespace JalvaTec;

/// <summary>
/// Reviewed defaults to false and Reason to empty, so callers may omit both.
/// </summary>
internal sealed record DocumentReviewEntry(string File, string Hash, string Title, string Date, string Category, string CompanyBiz, string CompanyName, bool Reviewed = false, string Reason = "");
internal sealed record DocumentReviewPlan(string CompanyBiz, List<DocumentReviewEntry> Rows);

/// <summary>
/// Error defaults to empty when the caller leaves it out.
/// </summary>
internal sealed record DocumentReviewSaved(long DocumentId, string Hash, string Category, string Date, int Pages, bool Existing, string Error = "");
internal sealed record DocumentReviewResult(string Backup, List<DocumentReviewSaved> Rows, bool Preview = false);
