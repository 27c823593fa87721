/*
 * Immutable record of a deleted transaction, keeping its deletion time, date, partner name,
 * decimal total and a payload string.
 */
namespace JalvaTec;

internal sealed record TrashTransaction(long Id, string DeletedAt, string TxDate, string Kind, string PartnerName, decimal Total, string Payload);
