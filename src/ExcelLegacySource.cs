/*
 * Reads one spreadsheet file as a single kind of ledger entity and serves its rows through the
 * legacy-source getters. The constructor maps every row once, through BulkImportDialog.MapFile and
 * the field list from FieldsFor, into dictionaries keyed by field key. Each later read goes
 * through IncludedRows, so indexes added to ExcludedRows from the preview hide those rows. A
 * getter for any other entity kind returns an empty list. Dated reads skip rows whose date cannot
 * be parsed and keep only days inside the optional bounds, both ends inclusive.
 */
using System.Data;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 엑셀 파일 하나를 장부 항목 하나로 읽는 가져오기 원본입니다. 첫 행 제목을 필드 표현과 맞춰 행을 읽고,
/// 미리보기에서 제외한 행은 가져오지 않습니다.
/// </summary>
internal sealed class ExcelLegacySource : ILegacySource
{
    /// <summary>장부 항목 하나에 맞는 필드 구성(첫 행 제목 표기와 맞춰 보는 표현)을 반환합니다.</summary>
    public static IReadOnlyList<ImportField> FieldsFor(LegacyEntity entity) => entity switch
    {
        LegacyEntity.Store or LegacyEntity.Supplier =>
        [
            new("name", "거래처명", ["거래처명", "상호", "업체명", "거래처", "name"], true),
            new("biz", "사업자번호", ["사업자번호", "사업자등록번호", "사업자", "bizno"], false),
            new("rep", "대표자", ["대표자", "대표", "성명"], false),
            new("phone", "전화", ["전화", "연락처", "휴대폰", "phone", "tel"], false),
            new("address", "주소", ["주소", "address"], false),
            new("notes", "비고", ["비고", "메모", "note"], false),
        ],
        LegacyEntity.Product =>
        [
            new("code", "품목코드", ["품목코드", "코드", "품번", "바코드", "code"], false),
            new("name", "품목명", ["품목명", "품명", "상품명", "name"], true),
            new("origin", "원산지", ["원산지", "산지", "origin"], false),
            new("spec", "규격", ["규격", "스펙", "spec"], false),
            new("unit", "단위", ["단위", "unit"], false),
            new("purchase", "매입단가", ["매입단가", "매입가", "구매단가", "원가"], false),
            new("sale", "매출단가", ["매출단가", "판매단가", "판매가", "소비자가", "price"], false),
            new("taxable", "과세구분", ["과세구분", "과세", "과면세", "tax"], false),
        ],
        LegacyEntity.Collection or LegacyEntity.Payment =>
        [
            new("date", "일자", ["일자", "거래일자", "수금일", "지급일", "날짜", "date"], true),
            new("partner", "거래처명", ["거래처명", "상호", "업체명", "거래처", "매출처", "매입처", "partner"], true),
            new("amount", "금액", ["금액", "수금액", "지급액", "입금액", "출금액", "amount"], true),
            new("memo", "비고", ["비고", "메모", "적요", "note"], false),
        ],
        LegacyEntity.TaxInvoice =>
        [
            new("date", "작성일자", ["작성일자", "작성일", "거래일자", "발행일자", "일자", "date"], true),
            new("direction", "구분", ["구분", "매출매입", "유형", "매입매출"], false),
            new("partner", "상호", ["상호", "거래처명", "공급받는자", "공급자", "업체명", "거래처", "partner"], true),
            new("biz", "사업자번호", ["사업자번호", "사업자등록번호", "등록번호", "bizno"], false),
            new("supply", "공급가액", ["공급가액", "공급가", "금액", "amount"], true),
            new("tax", "세액", ["세액", "부가세", "부가가치세", "tax"], false),
            new("approval", "승인번호", ["승인번호", "승인", "국세청승인번호"], false),
        ],
        _ =>
        [
            new("date", "거래일자", ["거래일자", "거래일", "일자", "날짜", "date"], true),
            new("partner", "거래처명", ["거래처명", "상호", "업체명", "거래처", "매출처", "매입처", "partner"], true),
            new("productCode", "품목코드", ["품목코드", "코드", "품번", "code"], false),
            new("product", "품목명", ["품목명", "품명", "상품명", "name"], true),
            new("origin", "원산지", ["원산지", "산지", "origin"], false),
            new("spec", "규격", ["규격", "spec"], false),
            new("unit", "단위", ["단위", "unit"], false),
            new("quantity", "수량", ["수량", "qty", "개수"], false),
            new("unitPrice", "단가", ["단가", "price", "unitprice"], false),
            new("amount", "금액", ["금액", "합계", "공급가액", "amount"], false),
            new("memo", "비고", ["비고", "메모", "note"], false),
        ],
    };

    /// <summary>
    /// Fixed by the constructor; each getter compares against it, so one instance serves exactly
    /// one entity kind.
    /// </summary>
    private readonly LegacyEntity _entity;
    /// <summary>화면의 미리보기에서 체크 해제한 행(행 순번). 장부에 넣지 않습니다.</summary>
    public HashSet<int> ExcludedRows { get; } = new();
    public string DisplayName { get; }
    public IReadOnlyCollection<LegacyEntity> Available => [_entity];
    /// <summary>
    /// Mapped rows in file order. A row's position here is the index that ExcludedRows and the
    /// preview's RawRows refer to.
    /// </summary>
    private readonly List<IReadOnlyDictionary<string, string>> _rows;
    /// <summary>가져올 행(제외하지 않은 행).</summary>
    private IEnumerable<IReadOnlyDictionary<string, string>> IncludedRows()
        => _rows.Where((_, i) => !ExcludedRows.Contains(i));

    /// <summary>화면 미리보기에서 보여 줄 (필드키→값) 목록입니다.</summary>
    public IReadOnlyList<IReadOnlyDictionary<string, string>> RawRows => _rows;

    /// <summary>
    /// The whole file is read and mapped here, so a later edit to the file is not seen by this
    /// instance.
    /// </summary>
    public ExcelLegacySource(string filePath, LegacyEntity entity)
    {
        _entity = entity;
        DisplayName = "엑셀 · " + LegacyEntityInfo.Label(entity) + " · " + Path.GetFileName(filePath);

        var fields = FieldsFor(entity);
                // Mapped rows are looked up later by field key, for example "name" or "date".
                // Reading a missing key with GetValueOrDefault yields an empty string.
                _rows = BulkImportDialog.MapFile(filePath, fields).ToList<IReadOnlyDictionary<string, string>>();
    }

    /// <summary>
    /// Builds the summary from all mapped rows, including rows in ExcludedRows.
    /// </summary>
    public LegacySummary ReadSummary()
    {
        // The counts dictionary only ever holds this source's own entity.
        var counts = new Dictionary<LegacyEntity, int> { [_entity] = _rows.Count };
        DateTime? min = null, max = null;
        // The date span is computed only for entity kinds that LegacyEntityInfo.IsTransaction
        // accepts. For any other kind, min and max stay null.
        if (LegacyEntityInfo.IsTransaction(_entity))
        {
            foreach (var row in _rows)
            {
                // A row whose date fails TryDate is left out of the span but still counts in the
                // total. If no row parses, both ends of the span stay null.
                if (TryDate(row.GetValueOrDefault("date", ""), out var date))
                {
                    if (min == null || date < min) min = date;
                    if (max == null || date > max) max = date;
                }
            }
        }
        return new LegacySummary(counts, min, max);
    }

    public IReadOnlyList<LegacyPartnerRow> GetStores() => _entity == LegacyEntity.Store ? ReadPartners() : [];
    public IReadOnlyList<LegacyPartnerRow> GetSuppliers() => _entity == LegacyEntity.Supplier ? ReadPartners() : [];

    /// <summary>
    /// Only the six mapped partner fields are filled. The ten trailing positional arguments are
    /// always empty strings, because the spreadsheet layout has no column for them.
    /// </summary>
    private List<LegacyPartnerRow> ReadPartners() => IncludedRows().Select(row => new LegacyPartnerRow(
        row.GetValueOrDefault("name", ""), row.GetValueOrDefault("biz", ""), row.GetValueOrDefault("rep", ""),
        row.GetValueOrDefault("phone", ""), row.GetValueOrDefault("address", ""), row.GetValueOrDefault("notes", ""),
        "", "", "", "", "", "", "", "", "", "")).ToList();

    /// <summary>
    /// The purchase and sale prices go through BulkImportDialog.ParseMoney. The taxable flag comes
    /// from ParseTaxable, so a blank taxable cell gives false.
    /// </summary>
    public IReadOnlyList<LegacyProductRow> GetProducts() => _entity == LegacyEntity.Product
        ? IncludedRows().Select(row => new LegacyProductRow(
            row.GetValueOrDefault("code", ""), row.GetValueOrDefault("name", ""), row.GetValueOrDefault("origin", ""),
            row.GetValueOrDefault("spec", ""), row.GetValueOrDefault("unit", ""),
            BulkImportDialog.ParseMoney(row.GetValueOrDefault("purchase", "")), BulkImportDialog.ParseMoney(row.GetValueOrDefault("sale", "")),
            ParseTaxable(row.GetValueOrDefault("taxable", "")), "")).ToList()
        : [];

    public IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to) => _entity == LegacyEntity.Sale ? ReadTx(from, to) : [];
    public IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to) => _entity == LegacyEntity.Purchase ? ReadTx(from, to) : [];
    public IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to) => _entity == LegacyEntity.Collection ? ReadPayments(from, to) : [];
    public IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to) => _entity == LegacyEntity.Payment ? ReadPayments(from, to) : [];

    private List<LegacyPaymentRow> ReadPayments(DateTime? from, DateTime? to)
    {
        var list = new List<LegacyPaymentRow>();
        // IncludedRows is evaluated again on each call, so the current contents of ExcludedRows
        // apply.
        foreach (var row in IncludedRows())
        {
            if (!TryDate(row.GetValueOrDefault("date", ""), out var date)) continue;
            // Both bounds are cut to midnight by .Date. A from value late in the day still admits
            // rows on that day. A row parsed with a time of day after midnight on the to day falls
            // outside the range.
            if (from != null && date < from.Value.Date) continue;
            if (to != null && date > to.Value.Date) continue;
            // The second string argument and the final argument are always empty, because the
            // payment layout maps only date, partner, amount and memo.
            list.Add(new LegacyPaymentRow(date, row.GetValueOrDefault("partner", ""), "", BulkImportDialog.ParseMoney(row.GetValueOrDefault("amount", "")),
                row.GetValueOrDefault("memo", ""), ""));
        }
        return list;
    }

    public IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to)
    {
        if (_entity != LegacyEntity.TaxInvoice) return [];
        var list = new List<LegacyTaxInvoiceRow>();
        foreach (var row in IncludedRows())
        {
            if (!TryDate(row.GetValueOrDefault("date", ""), out var date)) continue;
            if (from != null && date < from.Value.Date) continue;
            if (to != null && date > to.Value.Date) continue;
            var direction = row.GetValueOrDefault("direction", "");
            // A row counts as a purchase only if its direction text contains "매입", or "purchase"
            // in any letter case. So a "매출" value, any other text, or an empty cell all become
            // sales.
            bool isSales = !direction.Contains("매입") && !direction.Contains("purchase", StringComparison.OrdinalIgnoreCase);
            // The five trailing string arguments are left empty, because the tax-invoice layout
            // has no columns for them.
            list.Add(new LegacyTaxInvoiceRow(date, isSales, row.GetValueOrDefault("partner", ""), row.GetValueOrDefault("biz", ""),
                BulkImportDialog.ParseMoney(row.GetValueOrDefault("supply", "")), BulkImportDialog.ParseMoney(row.GetValueOrDefault("tax", "")),
                row.GetValueOrDefault("approval", ""), "", "", "", "", ""));
        }
        return list;
    }

    private List<LegacyTxRow> ReadTx(DateTime? from, DateTime? to)
    {
        var list = new List<LegacyTxRow>();
        foreach (var row in IncludedRows())
        {
            if (!TryDate(row.GetValueOrDefault("date", ""), out var date)) continue;
            if (from != null && date < from.Value.Date) continue;
            if (to != null && date > to.Value.Date) continue;
            // Quantity, unit price and amount are each parsed on their own. No value is derived
            // from the others here, so a blank amount is not rebuilt from quantity times unit
            // price.
            var quantity = BulkImportDialog.ParseMoney(row.GetValueOrDefault("quantity", ""));
            var unitPrice = BulkImportDialog.ParseMoney(row.GetValueOrDefault("unitPrice", ""));
            var amount = BulkImportDialog.ParseMoney(row.GetValueOrDefault("amount", ""));
            // The third argument is always empty, because the transaction layout has no column for
            // it.
            list.Add(new LegacyTxRow(date, row.GetValueOrDefault("partner", ""), "", row.GetValueOrDefault("product", ""),
                row.GetValueOrDefault("productCode", ""), row.GetValueOrDefault("origin", ""), row.GetValueOrDefault("spec", ""),
                row.GetValueOrDefault("unit", ""), quantity, unitPrice, amount, row.GetValueOrDefault("memo", ""), "", "", ""));
        }
        return list;
    }

    /// <summary>
    /// Matching is exact after trimming and is case-sensitive. For example, "Y" or "1" gives true,
    /// while "True", "yes" or an empty cell gives false. A null value is treated as empty.
    /// </summary>
    private static bool ParseTaxable(string value) =>
        (value ?? "").Trim() is "과세" or "true" or "TRUE" or "과세품" or "1" or "T" or "Y" or "y" or "과";

    // ------------------------------------------------------------------ 미리보기(활성 판별)

    /// <summary>엑셀로 가져온 자료에는 거래처/상품 기준 정보별 활성 판별을 적용하지 않습니다.</summary>
    public bool SupportsActivityFilter => false;
    /// <inheritdoc />
    public IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to) => new HashSet<string>();

    /// <summary>
    /// Shared by the summary and every dated read, so a change here alters which rows are counted
    /// and imported.
    /// </summary>
    internal static bool TryDate(string raw, out DateTime date)
    {
        // Null becomes an empty string, which fails both parse attempts below and makes the row be
        // skipped.
        raw = (raw ?? "").Trim();
        // The formats are tried with the invariant culture, so fixed layouts such as eight digits
        // in year-month-day order, or a two-digit year with dashes or dots, parse the same on any
        // machine.
        string[] formats = ["yyyy-MM-dd", "yyyy/MM/dd", "yyyy.MM.dd", "yyyyMMdd", "yyyy-M-d", "yyyy/M/d", "yy-MM-dd", "yy.MM.dd"];
        if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)) return true;
        // Anything no fixed format accepts falls back to the current culture's general parsing.
        // The result here can depend on the machine's regional settings and may carry a time of
        // day.
        return DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out date);
    }
}
