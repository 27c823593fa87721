/*
 * Declares immutable records carrying operator data: payments, timeline entries, a customer detail
 * bundling read-only lists, and active and recent entries that each pair State with StateKo.
 */
namespace JalvaTec;

sealed record OperatorPayment(string PaidAt, decimal Amount, int Months, string Memo, bool Cancelled);

/// <summary>
/// Amount is nullable, so a timeline item can carry no amount.
/// </summary>
sealed record OperatorTimelineItem(string At, string Kind, string Content, decimal? Amount);

sealed record OperatorCustomerDetail(
    OperatorCustomer Customer,
    IReadOnlyList<OperatorPc> Pcs,
    IReadOnlyList<OperatorPayment> Payments,
    IReadOnlyList<OperatorTimelineItem> Timeline);

/// <summary>
/// MinutesLeft is nullable, so an active entry may have no remaining-minutes value.
/// </summary>
sealed record OperatorRsActive(
    string Id,
    string Store,
    string PcName,
    string Version,
    string Agent,
    string Requested,
    int? MinutesLeft,
    string State,
    string StateKo);

sealed record OperatorRsRecent(
    string Store,
    string PcName,
    string Agent,
    string Requested,
    string State,
    string StateKo,
    string Reason,
    int? Minutes);
