namespace JalvaTec;

/// <summary>포스 상품 PP_89_COM_GOODS 한 건(매입 연결 대상).</summary>
/// <param name="LastBuyDate">PP_89_COM_GOODS.C_DATETIME — 최근 매입일. 없으면 빈 문자열.</param>
internal sealed record PosItem(
    string Barcode,
    long GoodsCode,
    string Name,
    string Spec,
    long SupplierCode,
    decimal BuyPrice,
    decimal SellPrice,
    int Status,
    string LastBuyDate = "",
    int SaleType = 0,
    int Tax = -1)
{
    /// <summary>
    /// Scale detection also depends on prices and the sale type, not on the barcode alone.
    /// </summary>
    public bool IsScale => PosScale.IsScaleCode(Barcode, BuyPrice, SellPrice, SaleType);
    /// <summary>
    /// Status 0 marks retired goods. The new-code candidate uses 1.
    /// </summary>
    public bool IsRetired => Status == 0;
}
