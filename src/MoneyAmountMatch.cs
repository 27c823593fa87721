/*
 * Describes a partner matched to an amount, with kind, reason, rank and day.
 */
namespace JalvaTec;

internal sealed record MoneyAmountMatch(Partner Partner, string Kind, string Reason, int Rank, DateTime Day);
