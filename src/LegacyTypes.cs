/*
 * Declares immutable data records, compared by value, that carry recognition links, statement
 * balances, stock areas with their items and products, and per-partner item settings.
 */
namespace JalvaTec;

internal sealed record RecognitionLinkEdit(long Id, string RawName, long ProductId, string OriginalRaw = "", long OriginalProductId = 0);
/// <summary>
/// Zero is one shared instance with all three amounts at zero and PaidNote at its default; a
/// with-expression derives changed copies without altering it.
/// </summary>
internal sealed record StatementBalanceAmounts(decimal Previous, decimal Paid, decimal Discount) { public string PaidNote { get; init; } = ""; public static readonly StatementBalanceAmounts Zero = new(0m, 0m, 0m); }
internal sealed record StockArea(string Id, string Name, int Sort);
internal sealed record StockAreaItem(string AreaId, long ProductId, int Sort, decimal? Quantity, string? Revision, string? LocalRevision, bool Pending, bool Conflict, string? Updated);
internal sealed record StockAreaProduct(string Name, string Origin, string Spec, string Unit);
internal sealed record CoItem(long PartnerId, long ProductId, int SortNo, string Group, string Alias = "", bool Hidden = false);
