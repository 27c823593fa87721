/*
 * Immutable record of one received file, with its status and result; Mode defaults to purchase.
 */
namespace JalvaTec;

sealed record TelegramInboxItem(
    long Id,
    DateTime ReceivedAt,
    string Sender,
    string FileName,
    string Status,
    string ResultSummary,
    string Memo,
    string Mode = "purchase",
    string Source = "");
