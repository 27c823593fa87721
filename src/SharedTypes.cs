/*
 * Holds shared enums, string constants and interfaces used across the app: kind and status values
 * for imports, backups, inbox views, LAN roles, legacy entities and dialog choices. It also holds
 * fixed reference tags, purchase-check labels, and contracts for AI scanning, legacy sources, page
 * activation and statement rendering. AiInboxHandoff and DocImportDialogTest hold mutable static
 * fields, so a value set there is seen by the whole process until it is overwritten. NativeText
 * binds the user32 SendMessage call with two overloads.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// Blank is 0, so a default-initialized cell kind means an empty cell.
/// </summary>
internal enum A4CellKind
{
    Blank = 0,
    Header = 1,
    Item = 2,
}

/// <summary>
/// The values are plain strings, so editing one changes the tag itself, not just the constant name.
/// </summary>
internal static class ActivityRef
{
    public const string Transaction = "transaction";
    public const string Draft = "draft";
    public const string Payment = "payment";
    public const string Partner = "partner";
    public const string Product = "product";
    public const string TaxInvoice = "tax_invoice";
}

/// <summary>
/// Static slots that carry one scanned item and its sale context at a time for the whole process; a
/// new write replaces whatever was pending.
/// </summary>
internal static class AiInboxHandoff
{
    public static AutoScanItem? PendingSale;
    public static List<AutoScanItem>? PendingSaleMore;
    public static AutoScanItem? PendingPurchase;
    public static string? PendingSaleText;
    /// <summary>
    /// A long defaults to 0 until it is set, as does PendingSaleOrderId.
    /// </summary>
    public static long PendingSaleStoreId;
    public static DateTime? PendingSaleDate;
    public static long PendingSaleOrderId;
}

/// <summary>
/// Passed unchanged to both IAiVisionProvider scan methods to choose what the scan is for.
/// </summary>
internal enum AiScanPurpose
{
    PurchaseReceipt = 0,
    SaleOrder = 1,
    ProducePhoto = 2,
    PosProduct = 3,
    InboxAuto = 4,
    BusinessCard = 5,
    MoneyHelper = 6,
}

internal enum AiServiceErrorKind
{
    LicenseInactive = 0,
    LicenseExpired = 1,
    Auth = 2,
    Network = 3,
    Credits = 4,
}

/// <summary>
/// None is 0, so a default value means no location kind.
/// </summary>
internal enum BackupLocationKind
{
    None = 0,
    SameDrive = 1,
    CloudSync = 2,
    Removable = 3,
    Network = 4,
    OtherDisk = 5,
    Missing = 6,
}

internal enum BackupWarnLevel
{
    None = 0,
    Soft = 1,
    Serious = 2,
}

/// <summary>
/// Static and shared by the whole process; it stays as last set.
/// </summary>
internal static class DocImportDialogTest
{
    internal static bool Quiet;
}

/// <summary>
/// Cancel is 0, so a default value means no choice.
/// </summary>
internal enum EntryChoice
{
    Cancel = 0,
    First = 1,
    Second = 2,
}

/// <summary>
/// Image scans and text scans take the same purpose and return the same GeminiScanResult type, both
/// asynchronously.
/// </summary>
internal interface IAiVisionProvider
{
    string Name { get; }
    bool IsPaid { get; }
    Task<GeminiScanResult> ScanAsync(AppDb db, string imagePath, AiScanPurpose purpose);
    Task<GeminiScanResult> ScanTextAsync(AppDb db, string text, AiScanPurpose purpose);
}

internal interface ILegacyCompanySource
{
    LegacyCompanyInfo ReadCompanyInfo();
}

/// <summary>
/// Master lists take no dates, while sales, purchases, tax invoices, collections and payments take
/// nullable from/to bounds. GetActiveCodes takes a master entity plus a range and sits beside the
/// SupportsActivityFilter flag.
/// </summary>
internal interface ILegacySource
{
    string DisplayName { get; }
    IReadOnlyCollection<LegacyEntity> Available { get; }
    LegacySummary ReadSummary();
    IReadOnlyList<LegacyPartnerRow> GetStores();
    IReadOnlyList<LegacyPartnerRow> GetSuppliers();
    IReadOnlyList<LegacyProductRow> GetProducts();
    IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to);
    IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to);
    IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to);
    IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to);
    IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to);
    bool SupportsActivityFilter { get; }
    IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to);
}

internal interface ILegacySourceTag
{
    string SourceBaseTag { get; }
}

internal interface IPageActivated
{
    void OnActivated();
}

/// <summary>
/// CloudUrl is nullable and settable; PublishToCloudAsync reports success as a bool. RenderImage's
/// scale defaults to 0.
/// </summary>
internal interface IStatementRenderer
{
    int TotalPages { get; }
    string? CloudUrl { get; set; }
    Task<bool> PublishToCloudAsync(AppDb db);
    PrintDocument CreateDocument();
    bool SavePdf(string path);
    Bitmap RenderFirstPage(Size size);
    Bitmap RenderImage(int scale = 0);
    void SaveImage(string path);
}

/// <summary>
/// Status of a whole batch, separate from the per-row ImportRawStatus.
/// </summary>
internal enum ImportBatchStatus
{
    Collected = 0,
    Reviewing = 1,
    Applied = 2,
    Reverted = 3,
    Failed = 4,
    Normalized = 5, // 은행 내역을 원장 줄로 옮겨 둔 상태(검토 전)
}

/// <summary>
/// New is 0, so a default row status is New.
/// </summary>
internal enum ImportRawStatus
{
    New = 0,
    Duplicate = 1,
    Excluded = 2,
    Applied = 3,
    Hold = 4,
    Error = 5,
}

internal enum InboxView
{
    Todo = 0,
    Done = 1,
    Trash = 2,
}

internal enum IssueMode
{
    Choose = 0,
    Electronic = 1,
    Paper = 2,
}

/// <summary>
/// Weekday is 0, so a default value means a weekday.
/// </summary>
internal enum KoreanDayKind
{
    Weekday = 0,
    Saturday = 1,
    Sunday = 2,
    Holiday = 3,
}

internal enum LabelLineKind
{
    Blank = 0,
    Store = 1,
    Valid = 2,
    Typo = 3,
    Error = 4,
}

internal enum LabelMatchKind
{
    None = 0,
    Exact = 1,
    Partial = 2,
    Fuzzy = 3,
    FuzzyClose = 4,
}

internal enum LanPairOutcome
{
    Silent = 0,
    OldVersion = 1,
    Wrong = 2,
    Locked = 3,
    Ok = 4,
}

internal enum LanRole
{
    Standalone = 0,
    Main = 1,
    Sub = 2,
}

internal enum LegacyEntity
{
    Store = 0,
    Supplier = 1,
    Product = 2,
    Sale = 3,
    Purchase = 4,
    TaxInvoice = 5,
    Collection = 6,
    Payment = 7,
    Opening = 8,
}

internal enum LegacyLogKind
{
    Info = 0,
    Added = 1,
    Skipped = 2,
    Error = 3,
}

internal enum LegalDoc
{
    Terms = 0,
    Privacy = 1,
}

internal enum LegalFieldKind
{
    Text = 0,
    Multi = 1,
    Money = 2,
    Date = 3,
    Number = 4,
    Choice = 5,
    Check = 6,
}

internal enum MarketReply
{
    Invalid = 0,
    Data = 1,
    Empty = 2,
    Preparing = 3,
}

internal enum MoneyDirection
{
    Unknown = 0,
    In = 1,
    Out = 2,
}

internal enum MoveSection
{
    Partners = 0,
    Products = 1,
    Trades = 2,
    Money = 3,
    TaxInvoices = 4,
    Company = 5,
}

/// <summary>
/// Win32 message IDs passed as msg to SendMessage.
/// </summary>
internal static class NativeText
{
    internal const int WmSetRedraw = 11;
    internal const int EmGetScrollPos = 1245;
    internal const int EmSetScrollPos = 1246;

    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    internal static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

    /// <summary>
    /// Binds the same export as the overload above, but passes lParam as a Point by reference for
    /// messages that read or fill a point structure.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessage")]
    internal static extern nint SendMessage(nint hWnd, int msg, nint wParam, ref Point lParam);
}

internal enum OrderInboxView
{
    New = 0,
    Seen = 1,
    Done = 2,
    Trash = 3,
}

/// <summary>
/// BuyerCopies is 0 and so is the default page choice.
/// </summary>
internal enum PaperPages
{
    BuyerCopies = 0,
    SupplierCopies = 1,
    BothEach = 2,
}

internal enum PartnerKind
{
    Store = 0,
    Supplier = 1,
}

internal enum PasswordDialogMode
{
    Startup = 0,
    FirstSet = 1,
    Change = 2,
}

internal enum PaymentEditOutcome
{
    None = 0,
    Saved = 1,
    Deleted = 2,
}

internal enum PdaMatchState
{
    Same = 0,
    QtyDiff = 1,
    ReceiptOnly = 2,
    PdaOnly = 3,
    PriceGroup = 4,
}

internal enum PetMode
{
    Off = 0,
    Simple = 1,
    Full = 2,
}

internal enum PetMoment
{
    Stamp = 0,
    Coin = 1,
    Match = 2,
    Calc = 3,
    Tea = 4,
    Oops = 5,
}

internal enum PetSaveKind
{
    Sale = 0,
    Purchase = 1,
}

internal enum PetSceneKind
{
    Idle = 0,
    Save = 1,
    Tap = 2,
    Simple = 3,
    Arrive = 4,
    Depart = 5,
    Voice = 6,
    Moment = 7,
}

internal enum PosSendKind
{
    All = 0,
    Purchase = 1,
    Return = 2,
}

/// <summary>
/// Korean UI labels for the purchase-check tab and its states; ReportReady marks preparation only,
/// not submission.
/// </summary>
internal static class PurchaseCheck
{
    public const string TabTitle = "매입 통합 검수";
    public const string NoTrace = "이력번호 없음";
    public const string TraceWait = "이력번호 확인 대기";
    public const string NoLot = "로트 없음";
    public const string NoKg = "중량 미확정";
    public const string KgDiff = "로트 kg 합 다름";
    public const string NoSource = "원본 증빙 없음";
    public const string LostSource = "원본 파일 없음·휴지통";
    public const string ArchiveFail = "원본 보관 실패";
    public const string BundleMismatch = "PDF 묶음 불일치";
    public const string ReportReady = "신고 준비 가능(제출 아님)";
    public const string ReportWait = "신고 준비 전";
}

/// <summary>
/// Numbering starts at 1, so default(ReasonDocKind), which is 0, matches no named member.
/// </summary>
internal enum ReasonDocKind
{
    LateNotice = 1,
    ModifyConfirm = 2,
    ReturnConfirm = 3,
    CancelAgreement = 4,
    PriceChange = 5,
    ErrorInternal = 6,
}

/// <summary>
/// Bit flags: All = 7 equals Price | Rate | Cost, and values combine with | and are tested with
/// &amp;.
/// </summary>
[Flags]
internal enum RecommendParts
{
    None = 0,
    Price = 1,
    Rate = 2,
    Cost = 4,
    All = 7,
}

/// <summary>
/// DeductOnly is 0 and so is the default refund choice.
/// </summary>
internal enum RefundChoice
{
    DeductOnly = 0,
    Cash = 1,
    Transfer = 2,
}

/// <summary>
/// SeparateGroup is 0, so a default value means a separate group, not Cancel.
/// </summary>
internal enum RenamedGroupMode
{
    SeparateGroup = 0,
    SameGroup = 1,
    Cancel = 2,
}
