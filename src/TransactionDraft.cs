using System;
using System.Collections.Generic;

namespace JalvaTec;

/// <summary>
/// Carrier object for a draft (unsaved) transaction while operator is editing.
/// </summary>
internal sealed record TransactionDraft(
    long Id,
    DateTime Date,
    TransactionKind Kind,
    long PartnerId,
    string PartnerName,
    string Memo,
    List<TransactionLine> Lines);

/// <summary>
/// One line of a transaction (a single product's quantity in a voucher).
/// </summary>
internal sealed record TransactionLine(
    long ProductId,
    string ProductCode,
    string ProductName,
    string Origin,
    string Spec,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    string Memo = "",
    string Grade = "",
    long CommissionVendorId = 0,
    decimal CommissionRate = 0m,
    decimal CommissionAmount = 0m,
    string UpdatedAt = "",
    long SourcePurchaseItemId = 0,
    string Shipper = "",   // 출하자 (origin producer / farmer)
    string Corner = "",    // (도매시장의) 코너 (display stall)
    decimal? ManualUnitCost = null);
