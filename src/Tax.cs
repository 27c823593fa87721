using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// Record equality compares every field, Id included; the defaulted trailing fields let callers
/// pass only the first eight arguments.
/// </summary>
internal sealed record MoneyRecord(
    long Id, string Kind, DateTime Date, string Category,
    string PartnerName, decimal Amount, string PaymentMethod, string Memo,
    string VatClass = "", string Currency = "", decimal ForeignAmount = 0m, string Evidence = "");

/// <summary>
/// ItemsJson defaults to an empty string, which is not valid JSON text.
/// </summary>
internal sealed record TaxInvoiceRecord(
    long Id, DateTime IssueDate, string Direction, string PartnerName,
    string BusinessNumber, decimal SupplyAmount, decimal TaxAmount,
    string Status, string Memo, string ApprovalNo = "",
    bool IsCard = false, bool IsFixedAsset = false, string ItemsJson = "",
    string ClaimType = "청구", string TaxType = "과세", string MgtKey = "",
    long PartnerId = 0, int ModifyCode = 0, string OrgApprovalNo = "", string NtsState = "", string OwnCorp = "", string PaperNo = "");
