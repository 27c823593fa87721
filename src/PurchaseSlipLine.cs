namespace JalvaTec;

/// <summary>
/// 명세서 슬립 한 줄(찍힌 값 그대로).
/// </summary>
internal sealed record PurchaseSlipLine(int No, string Name, string Shipper, string Spec, string Unit,
    decimal Quantity, decimal UnitCost, decimal Amount, decimal? SalePrice,
    string Origin = "", decimal Commission = 0m)
{
    /// <summary>판매가 대비 마진율(%). 판매가나 원가가 없으면 null.</summary>
    public decimal? MarginPercent => SalePrice is > 0m && UnitCost > 0m
        ? Math.Round(((SalePrice.Value - UnitCost) / SalePrice.Value) * 100m, 1)
        : null;
}
