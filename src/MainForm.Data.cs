/*
 * Three immutable positional records carry rows of dated, partner-linked money data: item
 * transactions, tax invoices and payments; they only hold values, with no checks or computation.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// Grade and Shipper default to empty strings, so callers may leave them out.
/// </summary>
internal sealed record LegacyTxRow(
    DateTime Date,
    string PartnerName,
    string PartnerCode,
    string ProductName,
    string ProductCode,
    string Origin,
    string Spec,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    string Memo,
    string Serial,
    string Grade = "",
    string Shipper = "");

/// <summary>
/// IsSale marks a sale rather than a purchase; the last four fields default to empty strings.
/// </summary>
internal sealed record LegacyTaxInvoiceRow(
    DateTime Date,
    bool IsSale,
    string PartnerName,
    string BusinessNumber,
    decimal SupplyAmount,
    decimal TaxAmount,
    string ApprovalNo,
    string Memo,
    string SourceKey = "",
    string PartnerCode = "",
    string TaxType = "",
    string ItemsJson = "");

internal sealed record LegacyPaymentRow(
    DateTime Date,
    string PartnerName,
    string PartnerCode,
    decimal Amount,
    string Memo,
    string Serial);
