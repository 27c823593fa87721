/*
 * Immutable record of one business document; line items stay a JSON string, and trailing fields
 * have defaults.
 */
namespace JalvaTec;

sealed record BusinessDocument(
    long Id,
    string DocType,
    DateTime DocDate,
    string PartnerName,
    string Title,
    decimal TotalAmount,
    string Status,
    string Memo,
    string ItemsJson = "",
    string VatMode = "별도",
    int ValidDays = 30,
    string BizNo = "");
