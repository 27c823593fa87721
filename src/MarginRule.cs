/*
 * Immutable record of per-partner, per-product target and minimum margin rates with a memo and
 * update time.
 */
namespace JalvaTec;

internal sealed record MarginRule(long Id, long PartnerId, long ProductId, decimal TargetRate, decimal MinimumRate, string Memo, DateTime UpdatedAt);
