/*
 * Classifies legacy ledger entity kinds as transactions or not, and maps each kind to a Korean
 * display label.
 */
namespace JalvaTec;

/// <summary>구장부(.bar) 레거시 모듈 DTO.</summary>
internal static class LegacyEntityInfo
{
    /// <summary>
    /// True only for the five transaction kinds; Store, Supplier, Product, Opening and any other
    /// value give false.
    /// </summary>
    public static bool IsTransaction(LegacyEntity e) => e is LegacyEntity.Sale or LegacyEntity.Purchase or LegacyEntity.TaxInvoice or LegacyEntity.Collection or LegacyEntity.Payment;

    /// <summary>
    /// Any value without a case falls back to its enum ToString text.
    /// </summary>
    public static string Label(LegacyEntity e) => e switch
    {
        LegacyEntity.Store => "매출처",
        LegacyEntity.Supplier => "매입처",
        LegacyEntity.Product => "품목",
        LegacyEntity.Sale => "매출내역",
        LegacyEntity.Purchase => "매입내역",
        LegacyEntity.TaxInvoice => "세금계산서",
        LegacyEntity.Collection => "수금",
        LegacyEntity.Payment => "지급",
        LegacyEntity.Opening => "이월 잔액",
        _ => e.ToString(),
    };
}
