/*
 * Holds the fixed set of category labels for change-history entries, plus ForKind, which maps a
 * sale to the sales label and every other transaction kind to the purchase label.
 */
namespace JalvaTec;

/// <summary>변경 이력의 분류 이름(문서 26.6).</summary>
internal static class ActivityCategory
{
    public const string Sale = "매출";
    public const string Purchase = "매입";
    public const string Money = "수금·지급";
    public const string Stock = "재고";
    public const string Product = "품목";
    public const string Partner = "거래처";
    public const string TaxInvoice = "세금계산서";
    public const string Settings = "설정";
    public const string Backup = "백업·복원";
    public const string Import = "가져오기";
    public const string Error = "오류";
    public const string System = "시스템";

    /// <summary>거래 종류에 맞는 분류: 판매는 매출, 그 밖은 매입.</summary>
    public static string ForKind(TransactionKind kind) => kind == TransactionKind.Sale ? Sale : Purchase;

    /// <summary>
    /// Lists all twelve constants in declaration order; a new label has to be added here as well or
    /// it will be missing from All.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Sale, Purchase, Money, Stock, Product, Partner, TaxInvoice, Settings, Backup, Import, Error, System
    ];
}
