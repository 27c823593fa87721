/*
 * Stand-in for the reader of the 판매틀/나라사랑 Access ledger (DOMAIN.MDB). The real reader goes
 * through the Access database engine (OleDb), which does not run under Mono on this machine, so
 * opening a file here refuses with a message that says so; the import screens show it. The two
 * rules the importer shares with every source (balance-adjustment rows and their discount memos)
 * are the program's own and work as they do on Windows.
 */
namespace JalvaTec;

/// <summary>판매틀(나라사랑) Access 장부 읽기 — 이 PC에서는 Access 엔진이 없어 열지 않는다.</summary>
internal sealed class NarasarangMdbSource : AccessEngineMissingSource
{
    /// <summary>판매틀의 수금·지급 DC(에누리) 칸을 옮길 때 붙이는 메모.</summary>
    internal static readonly IReadOnlySet<string> LegacyDiscountMemos =
        new HashSet<string>(StringComparer.Ordinal) { "수금 DC(판매틀)", "지급 DC(판매틀)" };

    /// <summary>잔액 맞춤 행 — 거래처 기초 잔액(BASEDON) 행이거나 DC 행.</summary>
    internal static bool IsBalanceAdjustment(LegacyPaymentRow row) =>
        row.Serial == "BASEDON" || LegacyDiscountMemos.Contains((row.Memo ?? "").Trim());

    internal const string NotHereMessage =
        "이 PC에서는 판매틀 Access 파일(MDB)을 열 수 없습니다(Access 엔진 없음). 윈도 PC의 [운영자 > 이전 파일 만들기]로 " +
        ".bjbmove 파일을 만든 뒤 그 파일을 가져오세요.";

    public NarasarangMdbSource(string path) : base(path, "판매틀", NotHereMessage) { }

    /// <summary>원본 표 한 개의 행을 칸 이름으로 돌려 읽는다. 표가 없으면 false.</summary>
    internal bool ForEachRawRow(string table, Action<Func<string, object?>> row) => throw new NotSupportedException(NotHereMessage);
}

/// <summary>Access 엔진(OleDb)으로 읽는 자료 — 이 PC에는 엔진이 없어, 파일이 있으면 message로 거절한다.</summary>
internal abstract class AccessEngineMissingSource : ILegacySource, IDisposable
{
    private readonly string _name;
    private readonly string _message;

    protected AccessEngineMissingSource(string path, string name, string message)
    {
        _name = name;
        _message = message;
        if (!File.Exists(path)) throw new FileNotFoundException(name + " 파일을 찾을 수 없습니다.", path);
        throw new NotSupportedException(message);
    }

    public string DisplayName => _name;
    public IReadOnlyCollection<LegacyEntity> Available => Array.Empty<LegacyEntity>();
    public bool SupportsActivityFilter => false;
    public LegacySummary ReadSummary() => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyPartnerRow> GetStores() => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyPartnerRow> GetSuppliers() => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyProductRow> GetProducts() => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to) => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to) => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to) => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to) => throw new NotSupportedException(_message);
    public IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to) => throw new NotSupportedException(_message);
    public IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to) => throw new NotSupportedException(_message);

    public void Dispose() { }
}
