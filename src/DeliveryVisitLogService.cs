/*
 * Declares two immutable records: a delivery visit, which keeps its items as a JSON string, and a
 * single delivery line.
 */
#nullable enable

namespace JalvaTec;

internal sealed record DeliveryVisit(string Id, string Staff, long PartnerId, string Store,
    DateTime PlanDay, string ItemsJson, string Memo, DateTime At);

internal sealed record DeliveryVisitLine(bool IsReturn, string Name, decimal Qty, decimal Price, decimal Amount, string Why, string Exp, string Warn);
