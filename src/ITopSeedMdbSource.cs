/*
 * Stand-in for the reader of the 아이탑시드 Access data file (Data\default.mdb). Like the 판매틀
 * reader it needs the Access database engine (OleDb), which does not run under Mono on this machine,
 * so opening a file here refuses with a message that says so.
 */
namespace JalvaTec;

/// <summary>아이탑시드 Access 자료 읽기 — 이 PC에서는 Access 엔진이 없어 열지 않는다.</summary>
internal sealed class ITopSeedMdbSource : ILegacySource, IDisposable
{
    internal const string NotHereMessage =
        "이 PC에서는 아이탑시드 Access 파일(default.mdb)을 열 수 없습니다(Access 엔진 없음). 윈도 PC에서 이전 파일을 만들어 주세요.";

    public ITopSeedMdbSource(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("아이탑시드 파일을 찾을 수 없습니다.", path);
        throw new NotSupportedException(NotHereMessage);
    }

    public string DisplayName => "아이탑시드";
    public IReadOnlyCollection<LegacyEntity> Available => Array.Empty<LegacyEntity>();
    public bool SupportsActivityFilter => false;
    public LegacySummary ReadSummary() => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyPartnerRow> GetStores() => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyPartnerRow> GetSuppliers() => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyProductRow> GetProducts() => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);
    public IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);
    public IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to) => throw new NotSupportedException(NotHereMessage);

    public void Dispose() { }
}
