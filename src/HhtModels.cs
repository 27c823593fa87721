/*
 * Immutable records for an item with its barcode list and pack entries, each pack pairing a
 * barcode with a quantity.
 */
using System.Collections.Generic;

namespace JalvaTec;

/// <summary>
/// /hht/ API 계약의 모델.
/// </summary>
internal sealed record HhtItem(
    long Id, string Code, List<string> Barcodes, string Name, string Spec,
    string Unit, string Origin, string Category, decimal BuyPrice, decimal SalePrice,
    decimal Stock, long SupplierId, decimal PackQty, List<HhtPack> Packs, bool Active, string UpdatedAt);

internal sealed record HhtPack(string Barcode, decimal Qty);
