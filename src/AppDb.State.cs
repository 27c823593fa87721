using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace JalvaTec;

// 장부 연결의 상태 — 경로·연결 문자열·LAN 역할, 표마다 한 번만 만드는 표시, 장부 도장에 묶인 캐시.
internal sealed partial class AppDb
{
    private readonly string _databasePath;
    private readonly string _connectionString;
    private readonly string _connectionPragmas;
    private readonly LanRole _lanRole;

    /// <summary>서브 컴이 메인 장부의 버전을 확인한 뒤부터 true — 그때부터 연결마다 쓰기 막음을 단다.</summary>
    private volatile bool _subVersionChecked;

    /// <summary>장부를 바꿀 때마다 오르는 번호(프로세스 전체). 화면은 이 숫자만 비교해 새로 읽는다.</summary>
    private static long _dataVersion;

    // 표를 이 인스턴스에서 이미 만들었는지 — 처음 한 번만 create 문을 돌린다.
    private bool _bankSchemaReady, _cardMailTablesReady, _cardFaxReady, _hhtReady, _hometaxCardTablesReady,
        _moneyHelperReady, _partnerContactsReady, _paySchemaReady, _stockAreasReady, _coSchemaReady,
        _yearEndSchemaReady, _fishReady, _foodReady, _hrInfoReady, _hygieneReady, _labelSyncSchemaReady,
        _leaseReady, _legalReady, _letterSchemaReady, _palletContractReady, _dcExemptReady, _stockCountReady,
        _freshSchemaReady, _gbSchemaReady, _labelSchemaReady, _deliverySchemaReady, _receiveSchemaReady,
        _labelInfoReady;

    // 장부 도장(ReadLedgerStamp)이 같을 동안만 쓰는 캐시
    private Cached<Dictionary<long, DateTime>>? _productLastDatesCache;
    private Cached<Dictionary<long, SaleLineCost>>? _fifoCache;
    private Cached<Dictionary<long, decimal>>? _partnerBalanceCache;
    private Cached<(Dictionary<long, decimal> ById, Dictionary<string, decimal> ByName)>? _purchaseCostCache;
    private Cached<Dictionary<long, StockMovement>>? _stockMovementCache;
    private RecentPurchaseMemo? _recentPurchaseMemo;
    private (long Version, Dictionary<long, (string Supplier, DateTime LastDate)> Map)? _lastSupplierMemo;

    /// <summary>테스트 전용 — 몇 번째 세금계산서를 넣은 뒤 실패시킬지(0이면 실패 없음).</summary>
    internal int FailAfterInsertForTest;

    /// <summary>서브 컴 연결 문자열 — 이 연결로는 장부 구조를 바꾸지 않는다.</summary>
    private static readonly ConcurrentDictionary<string, byte> SubConnectionStrings = new(StringComparer.Ordinal);

    /// <summary>연결 핸들마다 쓰기 막음을 단 표 목록과 그때의 schema_version.</summary>
    private static readonly ConditionalWeakTable<sqlite3, SubGuardSchema> SubGuardTables = new();

    /// <summary>이 프로세스에서 통계 점검을 이미 한 장부 파일(전체 경로).</summary>
    private static readonly HashSet<string> StatisticsChecked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>품목 줄이 이보다 적으면 통계(analyze)를 돌리지 않는다.</summary>
    private const long StatisticsMinRows = 50_000;

    private const string OneTimeLedgerFixupsKey = "ledger.one_time_fixups";
    private const string LineVatBackfillKey = "ledger.line_vat_backfill";
    private const string HalfWidthProductTextKey = "ledger.half_width_product_text";

    /// <summary>저장할 때 SecretBox로 암호화하는 설정 — 환경설정의 비밀 칸과 같은 목록.</summary>
    internal static readonly HashSet<string> SecretSettingKeys = new(StringComparer.Ordinal)
    {
        "gemini.api_key", "openai.api_key", "telegram.bot_token", "nts.api_key", "web.owner_pin", "central.hmac_secret",
    };

    /// <summary>주문 링크·주문서 이미지로 들어온 온라인 주문의 보낸 이.</summary>
    internal static readonly string[] OnlineOrderSenders = { StoreOrderLink.OrderSender, StoreOrderQr.Sender };

    private static readonly Regex CreateTableIfNotExists =
        new(@"create\s+table\s+if\s+not\s+exists\s+[""`\[]?(\w+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>서류 메모의 '매입 #전표번호'.</summary>
    private static readonly Regex TxNoteRe = new(@"매입 #(\d+)", RegexOptions.CultureInvariant);

    /// <summary>로트 수정 메모(EditMeatLot)의 '수정 전 이력번호,'.</summary>
    private static readonly Regex EditedTraceMemo = new(@"수정 전 ([^,\s]+),", RegexOptions.CultureInvariant);

    /// <summary>다시 연 스캔의 메모 앞에 붙는 표식.</summary>
    private const string ReopenedScanMemo = "[다시 엶]";

    /// <summary>돈길잡이 대기 줄(MoneyHelperRow는 필드로 되어 있다).</summary>
    private static readonly JsonSerializerOptions QueueJson = new() { IncludeFields = true };

    // 품목 줄의 부가세 구분·세액 — 적힌 값이 없으면 품목의 과세 여부로 계산한다(i = transaction_items, pr = products).
    private const string LineVatKindSql = "coalesce(i.vat_kind, case when pr.is_taxable = 1 then 1 else 0 end)";
    private const string LineVatTaxSql = "coalesce(i.vat_tax, case when pr.is_taxable = 1 then round(i.amount) - round(round(i.amount) * 10.0 / 11.0) else 0 end)";

    private const string InsertTaxInvoiceSql = """
        insert into tax_invoices(issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo,
            approval_no, is_card, is_fixed_asset, items_json, claim_type, tax_type, mgt_key, partner_id,
            modify_code, org_approval_no, nts_state, own_corp, paper_no)
        values(@date, @direction, @partner, @business_number, @supply, @tax, @status, @memo,
            @approval_no, @is_card, @is_fixed_asset, @items, @claim, @tax_type, @mgt_key, @partner_id,
            @modify_code, @org_approval_no, @nts_state, @own_corp, @paper_no);
        select last_insert_rowid();
        """;

    /// <summary>서브 컴 연결의 권한 검사기 — 쓰기 막음 트리거를 단 표에만 쓰게 한다.
    /// 그 뒤에 생긴 표에 쓰면 거부되어 "장부 구성이 바뀌었습니다"가 된다(다음 연결에서 표 목록을 다시 만든다).</summary>
    private static int CheckSubWriteTable(object userData, int actionCode, string param0, string param1, string dbName, string trigger)
    {
        if (actionCode is not (raw.SQLITE_INSERT or raw.SQLITE_UPDATE or raw.SQLITE_DELETE)) return raw.SQLITE_OK;
        if (!string.Equals(dbName, "main", StringComparison.OrdinalIgnoreCase)) return raw.SQLITE_OK;
        var guard = (SubGuardSchema)userData;
        return guard.Tables.Contains(param0 ?? "") ? raw.SQLITE_OK : raw.SQLITE_DENY;
    }

    private static void MarkPaymentSourceEdited(SqliteConnection db, long paymentId)
    {
        // The source table is made by the money helper; a ledger that never used it has none.
        if (!TableExists(db, "payment_sources")) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update payment_sources set edited = 1 where payment_id = @id";
        AddParam(cmd, "@id", paymentId);
        cmd.ExecuteNonQuery();
    }

    private static void DeletePaymentSource(SqliteConnection db, long paymentId)
    {
        if (!TableExists(db, "payment_sources")) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from payment_sources where payment_id = @id";
        AddParam(cmd, "@id", paymentId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>품목의 코드·이름·원산지·규격·단위에 남은 전각 글자를 한 번만 반각으로 바꾼다.</summary>
    private static void HalfWidthProductTextOnce(SqliteConnection db)
    {
        using (var check = db.CreateCommand())
        {
            check.CommandText = "select value from app_settings where key=@key";
            AddParam(check, "@key", HalfWidthProductTextKey);
            if (Convert.ToString(check.ExecuteScalar(), CultureInfo.InvariantCulture) == "1") return;
        }
        var changes = new List<(long Id, string[] Values)>();
        using (var read = db.CreateCommand())
        {
            read.CommandText = "select id, code, name, origin, spec, unit from products";
            using var r = read.ExecuteReader();
            while (r.Read())
            {
                var values = Enumerable.Range(1, 5).Select(i => r.GetString(i)).ToArray();
                if (values.Any(TextWidth.HasFullWidth)) changes.Add((r.GetInt64(0), values.Select(TextWidth.Half).ToArray()));
            }
        }
        using var tx = db.BeginTransaction();
        foreach (var (id, values) in changes)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "update products set code=@c, name=@n, origin=@o, spec=@s, unit=@u where id=@id";
            AddParam(cmd, "@c", values[0]);
            AddParam(cmd, "@n", values[1]);
            AddParam(cmd, "@o", values[2]);
            AddParam(cmd, "@s", values[3]);
            AddParam(cmd, "@u", values[4]);
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
        using var mark = db.CreateCommand();
        mark.Transaction = tx;
        mark.CommandText = "insert into app_settings(key, value, updated_at) values(@key, '1', @now)\r\non conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
        AddParam(mark, "@key", HalfWidthProductTextKey);
        AddParam(mark, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        mark.ExecuteNonQuery();
        tx.Commit();
    }
}
