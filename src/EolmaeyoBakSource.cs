/*
 * Attaches a legacy accounting backup (.bak) or data file (.mdf) to a temporary LocalDB database
 * with a random name, probes which optional tables and columns exist, and converts partners,
 * products, slips, tax invoices and bank accounts into the migration row types. The constructor
 * attaches the file, checks the schema, orders the business groups and decides which entities are
 * available. Load reads partners, transactions and tax invoices once and caches them in _loaded,
 * so the summary, listing and activity-filter calls all see the same rows. The primary group (most
 * recent activity) is taken in full, while other groups contribute only rows dated before the
 * primary group's first real slip. Dispose, or a failed attach, drops the temporary database and
 * deletes the temporary folder.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

/// <summary>
/// "얼마에요"의 백업 파일(.bak) 또는 데이터 파일(.mdf)에서 데이터를 읽어 바로장부로 이관한다.
/// 파일을 LocalDB에 임시로 붙여 조회하며, 작업이 끝나거나 실패하면 임시 DB와 파일을 정리한다.
/// </summary>
internal sealed class EolmaeyoBakSource : ILegacySource, IDisposable
{
    // ── 코드 상수 (얼마에요 코드 테이블 기준) ──────────────
    private const string Instance = @"(localdb)\MSSQLLocalDB";
    /// <summary>
    /// TradeTypeCode values that Load compares when it splits books into stores and suppliers. A
    /// normal book whose code is none of these four ends up in neither list.
    /// </summary>
    private const int TradeSale = 1040001;      // 매출처
    private const int TradePurchase = 1040002;  // 매입처
    private const int TradeBoth = 1040003;      // 매출·매입처
    private const int TradeNone = 0;            // 구분 없음

    // 거래처 항목 종류: 일반거래처
    private const int BookKindNormal = 1060002;
    /// <summary>
    /// These comma lists are pasted directly into SQL IN clauses by CountSlipDetail and CountSlip,
    /// so they must stay bare integer lists. ReadDetails also splits SaleIoCodes back into integers
    /// to mark sale lines.
    /// </summary>
    private const string SaleIoCodes = "3010005,3010007";   // 매출, 매출반품
    private const string PurchaseIoCodes = "3010002,3010004"; // 매입, 매입반품
    /// <summary>
    /// TaxBook IoCode values. ReadTaxBook maps them to the sale flag, skips 2190003 through
    /// 2190009, and classifies any other code through OldTaxSaleIo.
    /// </summary>
    private const int TaxSale = 2190001;        // 매출
    private const int TaxPurchase = 2190002;    // 매입
    /// <summary>
    /// VatTypeCode values that ReadTaxBook turns into the words 과세, 영세 and 면세. Any other code falls
    /// back to judging by whether the tax amount is zero.
    /// </summary>
    private const int VatTaxable = 2010001;     // 과세
    private const int VatZeroRate = 2010002;    // 영세
    private const int VatExempt = 2010003;      // 면세
    /// <summary>
    /// These two lists only decide in the constructor whether Collection and Payment are offered.
    /// The collection and payment rows themselves come from Effect in ReadSlips.
    /// </summary>
    private const string CollectionSlipIo = "1130002,1130009"; // 현금입금, 계약금입금
    private const string PaymentSlipIo = "1130004,1130005,1130010"; // 현금출금, 계약금출금, 계약금상계
    // 입금·출금 전표 코드
    private const string InIo = "1130001,1130002,1130009";  // 외상매출/현금입금/계약금입금
    private const string OutIo = "1130004,1130005,1130010"; // 외상매입/현금출금/계약금출금

    /// <summary>
    /// Random database name, so two sources opened at the same time get separate databases. It is
    /// written into SQL text inside brackets because identifiers cannot be parameters.
    /// </summary>
    private readonly string _dbName;
    /// <summary>
    /// Holds the restored or copied .mdf and .ldf files. Cleanup deletes the folder together with
    /// the database.
    /// </summary>
    private readonly string _tempDir;

    public string DisplayName { get; }
    /// <summary>
    /// Fixed once by the constructor's count probes. ReadSummary reports a count only for the
    /// entities listed here.
    /// </summary>
    public IReadOnlyCollection<LegacyEntity> Available { get; }

    /// <summary>
    /// 자료에 든 삭제되지 않은 사업자(그룹) 목록. 가장 최근 거래가 있는 사업자가 먼저 온다.
    /// </summary>
    private readonly List<int> _groups = new();

    /// <summary>주 사업자 그룹(삭제되지 않은 사업자 중 가장 최근 거래가 있는 것).</summary>
    private readonly int _groupId;

    // Book 테이블에 실제로 존재하는 열 목록 (버전·설정에 따라 차이가 있어 조회 전에 확인한다)
    private readonly HashSet<string> _bookCols = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled only when TaxBook exists. ReadTaxBook selects NULL for any optional column missing
    /// from this set.
    /// </summary>
    private readonly HashSet<string> _taxCols = new(StringComparer.OrdinalIgnoreCase);
    private bool _hasTaxBook;
    private bool _hasTaxBookSupplier;
    private bool _hasTaxBookDetail;
    private bool _hasJournal;
    private bool _hasBookLastInput;
    private bool _hasItemLatestDeal;
    /// <summary>
    /// Digits only. ReadTaxBook treats a tax invoice as issued by the data owner only when this
    /// value has exactly 10 digits.
    /// </summary>
    private readonly string _ownBiz = ""; // 데이터 주인의 사업자번호 — 세금계산서의 거래처 칸 판별
    private bool _disposed;
    /// <summary>
    /// Stays null until the first Load call and then holds every list that Load built.
    /// </summary>
    private Loaded? _loaded;

    // 그룹별 첫 실제 거래일
    private readonly Dictionary<int, DateTime?> _firstReal = new();

    /// <summary>
    /// The constructor requires an existing file. It creates the temporary folder before attaching,
    /// because AttachOrRestore writes its database files there.
    /// </summary>
    public EolmaeyoBakSource(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("얼마에요 데이터 파일을 찾을 수 없습니다.", filePath);
        }

        // DB 이름은 항상 문자로 시작하게 한다.
        _dbName = "BjbEolmaeyo_" + Guid.NewGuid().ToString("N")[..8];
        // Uses its own random suffix, separate from _dbName. The folder is removed in Cleanup.
        _tempDir = Path.Combine(Path.GetTempPath(), "bjb_eolm_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(_tempDir);

        try
        {
            // Restores a .bak or attaches a copied .mdf under _dbName. Every later query depends
            // on this step succeeding.
            AttachOrRestore(filePath);
        }
        catch (SqlException ex)
        {
            // Drops any partly created database and the temporary folder before rethrowing,
            // because Dispose cannot run on a constructor that failed. Error numbers -1, 2 and 52,
            // or the runtime text in the message, select the message saying LocalDB is missing.
            Cleanup();
            // LocalDB가 없으면 연결 오류 또는 명확한 메시지로 나타난다
            throw new InvalidOperationException(
                ex.Number is -1 or 2 or 52 ||
                ex.Message.Contains("Local Database Runtime", StringComparison.OrdinalIgnoreCase)
                ? "이 PC에 SQL Server Express LocalDB가 없어 이전 자료를 열지 못했습니다.\n"
                  + "마이크로소프트 공식 'SQL Server Express' 설치 프로그램을 받아 [미디어 다운로드] → 'LocalDB'(SqlLocalDB.msi)만 설치한 뒤 다시 실행하세요.\n"
                  + "(전체 SQL Server는 필요 없고, 이전 프로그램의 SQL 인스턴스는 건드리지 않습니다.)\n\n"
                  + ex.Message
                : "얼마에요 데이터를 열지 못했습니다. SQL Server LocalDB가 설치되어 있는지 확인하세요.\n"
                  + "(얼마에요가 설치된 PC에서는 보통 자동 설치되어 있습니다.)\n\n" + ex.Message, ex);
        }

        // From here on the temporary database is attached, and this single connection is used for
        // all schema and count probes.
        using var cn = OpenDb();
        // Decides which optional Book columns ReadBooks, BookBalances and ReadBankAccounts select.
        foreach (var c in Columns(cn, "Book")) { _bookCols.Add(c); }
        _hasTaxBook = TableExists(cn, "TaxBook");
        if (_hasTaxBook)
        {
            foreach (var c in Columns(cn, "TaxBook")) { _taxCols.Add(c); }
        }
        // Used only when all three columns exist, because ReadTaxBook's subquery refers to each of
        // them.
        _hasTaxBookSupplier = TableExists(cn, "TaxBookSupplier")
            && ColumnExists(cn, "TaxBookSupplier", "TaxBookId")
            && ColumnExists(cn, "TaxBookSupplier", "IsSupplier")
            && ColumnExists(cn, "TaxBookSupplier", "BusinessNo");
        // Detail lines are grouped per invoice by TaxBookId, so the table is ignored without that
        // column.
        _hasTaxBookDetail = TableExists(cn, "TaxBookDetail")
            && ColumnExists(cn, "TaxBookDetail", "TaxBookId");
        _hasJournal = TableExists(cn, "Journal") && TableExists(cn, "Account");
        (_groups, _ownBiz) = ReadGroups(cn);
        // Takes the first group in the list, which ReadGroups puts first because it has the latest
        // activity. HasAnyValue below reads _groupId, so this assignment must come first.
        _groupId = _groups.Count > 0 ? _groups[0] : 1;

        // 항목 존재 여부 확인 (UI 표시·검사용)
        var list = new List<LegacyEntity>();
        // Store and Supplier are offered together whenever any group has a normal-partner book.
        // Each book is assigned to a side later, in Load.
        if (_groups.Any(g => CountBook(cn, g) > 0))
        {
            list.Add(LegacyEntity.Store);
            list.Add(LegacyEntity.Supplier);
        }
        // CountItem looks only at the primary group.
        if (CountItem(cn) > 0)
        {
            list.Add(LegacyEntity.Product);
        }
        if (_groups.Any(g => CountSlipDetail(cn, g, PurchaseIoCodes) > 0))
        {
            list.Add(LegacyEntity.Purchase);
        }
        if (_groups.Any(g => CountSlipDetail(cn, g, SaleIoCodes) > 0))
        {
            list.Add(LegacyEntity.Sale);
        }
        // The table check must come first, because CountTaxBook would fail on a missing TaxBook
        // table.
        if (_hasTaxBook && _groups.Any(g => CountTaxBook(cn, g) > 0))
        {
            list.Add(LegacyEntity.TaxInvoice);
        }
        if (_groups.Any(g => CountSlip(cn, g, CollectionSlipIo) > 0) ||
            list.Contains(LegacyEntity.Sale))
        {
            // 매출 전표가 있으면 전표에서 바로 받은 돈이 수금으로 만들어질 수 있다.
            list.Add(LegacyEntity.Collection);
        }
        // Mirrors Collection: purchase slips can produce "paid immediately" payment rows even when
        // there are no cash-out slips.
        if (_groups.Any(g => CountSlip(cn, g, PaymentSlipIo) > 0) ||
            list.Contains(LegacyEntity.Purchase))
        {
            list.Add(LegacyEntity.Payment);
        }
        // 최근 입력·거래일 열은 자료에 따라 비어 있을 수 있다. 값이 있을 때만 사용 판단에 쓴다.
        _hasBookLastInput = ColumnExists(cn, "Book", "LastInputDate")
                            && HasAnyValue(cn, "Book", "LastInputDate");
        // When true, GetActiveCodes filters products by LatestDealDate. Otherwise every product
        // counts as active.
        _hasItemLatestDeal = ColumnExists(cn, "Item", "LatestDealDate")
                             && HasAnyValue(cn, "Item", "LatestDealDate");

        // Available and DisplayName are set last, after every probe has succeeded.
        Available = list;
        DisplayName = $"얼마에요 2E · {Path.GetFileName(filePath)}";
    }

    /// <summary>
    /// Connection to master, used to restore, attach and drop the temporary database.
    /// </summary>
    private const string MasterCs =
        "Server=(localdb)\\MSSQLLocalDB;Integrated Security=true;Database=master;Encrypt=False;TrustServerCertificate=True;Connect Timeout=30";
    /// <summary>
    /// Points at the temporary database, so it only works after AttachOrRestore has succeeded and
    /// before Cleanup runs.
    /// </summary>
    private string DbCs =>
        $"Server={Instance};Integrated Security=true;Database={_dbName};Encrypt=False;TrustServerCertificate=True;Connect Timeout=30";

    /// <summary>
    /// Tax invoice IoCodes outside the 2190 range count as sales when they are listed here, and as
    /// purchases otherwise.
    /// </summary>
    private static readonly int[] OldTaxSaleIo = { 1130002, 1130009 };

    /// <summary>이전 자료의 업체별 잔액(얼마에요 거래처 항목에 기록된 값). 항목번호로 매칭한다.</summary>
    internal Dictionary<string, (string Name, decimal Balance)> BookBalances()
    {
        // Keys are raw BookIds, not group-prefixed codes. They line up with partner codes only for
        // the primary group, where Code returns the bare id.
        var result = new Dictionary<string, (string, decimal)>(StringComparer.Ordinal);
        // Older files without a Balance column give an empty map instead of a SQL error.
        if (!_bookCols.Contains("Balance"))
        {
            return result;
        }
        using var cn = OpenDb();
        using var cmd = cn.CreateCommand();
        // Reads only the primary group's normal-partner books.
        cmd.CommandText = "SELECT BookId, Name, Balance FROM Book WHERE GroupId=@g AND BookKindCode=" + BookKindNormal;
        cmd.Parameters.AddWithValue("@g", _groupId);
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            // If a BookId appears twice, the last row read wins.
            result[Str(rs, "BookId")] = (Str(rs, "Name"), Dec(rs, "Balance"));
        }
        return result;
    }

    /// <summary>
    /// 이전 자료의 은행 계좌와 입출금 내역. 계좌 항목(BookKindCode 1060001)마다 입출금 내역을 읽고,
    /// 은행 이름은 계좌의 은행코드를 Code 테이블로 푼다. (은행명, 계좌번호, 계좌 이름, 원본 키, 입출금 행) 목록.
    /// </summary>
    internal List<(string CborgKey, string AccountDisplay, string AccountName, string Number, List<BankStatementRow> Rows)> ReadBankAccounts()
    {
        // Each tuple holds the bank name, the stored account number, the book name, the origin key
        // and the statement rows, in the order built at the end of the loop.
        var accounts = new List<(string, string, string, string, List<BankStatementRow>)>();
        using var cn = OpenDb();
        // Without BankTransaction the result is empty and no Book query is run.
        if (!TableExists(cn, "BankTransaction"))
        {
            return accounts;
        }
        // Code 테이블로 은행 이름을 푼다
        var codeName = new Dictionary<int, string>();
        // Bank names are optional. If the Code table or its columns are missing, every account
        // gets an empty bank name.
        if (TableExists(cn, "Code") && ColumnExists(cn, "Code", "CodeId") &&
            ColumnExists(cn, "Code", "Name"))
        {
            using var ccmd = cn.CreateCommand();
            ccmd.CommandText = "SELECT CodeId, Name FROM Code";
            using var crs = ccmd.ExecuteReader();
            while (crs.Read())
            {
                // CodeId is parsed through its text so that any integer column type works.
                // Non-numeric or NULL ids are skipped.
                if (!crs.IsDBNull(0) && int.TryParse(crs.GetValue(0).ToString(), out int codeId))
                {
                    codeName[codeId] = crs.IsDBNull(1) ? "" : (crs.GetValue(1).ToString() ?? "").Trim();
                }
            }
        }
        // Maps a normalised account number to its index in accounts, across all groups. This lets
        // the same account held under several groups merge into one entry.
        var perBank = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (int gid in _groups)
        {
            // {항목번호, 계좌 이름, 저장 계좌번호, 은행코드}
            var acctBooks = new List<(string BookId, string Name, string AccountNo, int BankCode)>();
            using (var cmd = cn.CreateCommand())
            {
                // Missing AccountNo or BankCode columns are replaced with NULL, which keeps
                // ordinals 2 and 3 stable for the reads below.
                cmd.CommandText =
                    $"SELECT BookId, Name, {(_bookCols.Contains("AccountNo") ? "AccountNo" : "NULL")}, "
                    + $"{(_bookCols.Contains("BankCode") ? "BankCode" : "NULL")} FROM Book "
                    + "WHERE GroupId=@g AND BookKindCode=1060001";
                cmd.Parameters.AddWithValue("@g", gid);
                using var rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    acctBooks.Add((Str(rs, "BookId"), Str(rs, "Name"),
                        rs.IsDBNull(2) ? "" : (rs.GetValue(2).ToString() ?? "").Trim(),
                        rs.IsDBNull(3) ? 0 : Convert.ToInt32(rs.GetValue(3), CultureInfo.InvariantCulture)));
                }
            }
            foreach (var book in acctBooks)
            {
                var rows = new List<BankStatementRow>();
                // Ends up as the first non-empty AccountNo in the statement rows, because it is
                // replaced for as long as it is still empty.
                string numberInRows = "";
                using (var cmd = cn.CreateCommand())
                {
                    // 같은 날짜 안에서는 TradeIndex(행 순서)를 Id보다 우선한다.
                    cmd.CommandText = @"SELECT [Date], AccountNo, Sort, Bigo, Branch, InPrice, OutPrice, Balance FROM BankTransaction
                                        WHERE GroupId=@g AND BookId=@b ORDER BY [Date], TradeIndex, BankTransactionId";
                    cmd.Parameters.AddWithValue("@g", gid);
                    // BookId was read as text and is parsed back to an integer for the parameter,
                    // so the ids are expected to be numeric.
                    cmd.Parameters.AddWithValue("@b", int.Parse(book.BookId, CultureInfo.InvariantCulture));
                    // A timeout of 0 removes the limit, so long statement histories are read in
                    // full.
                    cmd.CommandTimeout = 0;
                    using var rs = cmd.ExecuteReader();
                    while (rs.Read())
                    {
                        // Transactions without a date are skipped.
                        if (rs.IsDBNull(0))
                        {
                            continue;
                        }
                        var dt = Convert.ToDateTime(rs.GetValue(0), CultureInfo.InvariantCulture);
                        if (numberInRows.Length == 0)
                        {
                            numberInRows = Str(rs, "AccountNo");
                        }
                        // The flag passed after the date is true only when the stored value has a
                        // time of day. In and out amounts are made non-negative, while the balance
                        // keeps its sign.
                        rows.Add(new BankStatementRow(dt, dt.TimeOfDay != TimeSpan.Zero,
                            Str(rs, "Bigo"), "",
                            Math.Abs(Dec(rs, "InPrice")),
                            Math.Abs(Dec(rs, "OutPrice")),
                            Dec(rs, "Balance"),
                            Str(rs, "Sort"),
                            Str(rs, "Branch"), ""));
                    }
                }
                // An account book with no dated transactions is not listed.
                if (rows.Count == 0)
                {
                    continue;
                }
                // The account number stored on the book wins. The number found in the transactions
                // is used only when the book has none.
                string store = book.AccountNo.Length > 0 ? book.AccountNo : numberInRows;
                string digits = Digits(store);
                string bankName = codeName.TryGetValue(book.BankCode, out var bn) && bn.Length > 0
                    ? bn : "";
                // Needs at least six digits to count as a real account number. For example,
                // "123-45-678" becomes "12345678" and can merge with another book, while "12-3"
                // gives "123", which is too short, so the key becomes g{gid}-{BookId} and never
                // merges.
                string number = digits.Length >= 6 ? digits : $"g{gid}-{book.BookId}";
                // 같은 계좌번호가 다른 항목에도 있으면 따로 두지 않고, 먼저 읽은 계좌의 첫 거래보다
                // 앞선 거래만 그 계좌의 앞에 붙인다.
                if (perBank.TryGetValue(number, out int existingIndex))
                {
                    // Finds the earliest date already held for this account. An empty list gives
                    // MaxValue, so every new row is then prepended.
                    var first = accounts[existingIndex].Item5.Count > 0 ? accounts[existingIndex].Item5.Min(x => x.At) : DateTime.MaxValue;
                    // Only rows earlier than that first date are prepended. For example, if the
                    // existing account starts on the 10th and the new book covers the 1st to the
                    // 20th, the rows from the 1st to the 9th are inserted and the rest are dropped
                    // as overlap.
                    accounts[existingIndex].Item5.InsertRange(0, rows.Where(x => x.At < first));
                    continue;
                }
                // The index is recorded before Add, so it points at the entry about to be
                // appended.
                perBank[number] = accounts.Count;
                // The origin key combines the group and BookId, so it stays unique even when
                // BookIds repeat across groups.
                accounts.Add((bankName, store, book.Name, $"eolmaeyo:{gid}:{book.BookId}", rows));
            }
        }
        return accounts;
    }

    /// <summary>읽어들인 데이터의 사업자 그룹(주 사업자가 먼저).</summary>
    internal IReadOnlyList<int> Groups => _groups;

    /// <summary>데이터 주인의 사업자번호.</summary>
    internal string OwnBusinessNumber => _ownBiz;

    // ── LocalDB 연결 ─────────────────────────

    private void AttachOrRestore(string filePath)
    {
        // All restore, attach and drop statements run on master, because the target database does
        // not exist yet.
        using var master = new SqlConnection(MasterCs);
        master.Open();
        // Makes sure RESTORE or CREATE never meets an existing database with the same name.
        DropIfExists(master);

        // Only the .bak extension triggers a restore. Every other file is treated as a data file
        // and attached.
        if (Path.GetExtension(filePath).Equals(".bak", StringComparison.OrdinalIgnoreCase))
        {
            string? dataName = null, logName = null;
            using (var cmd = master.CreateCommand())
            {
                // Lists the logical files in the backup. The first data file (type D) and the
                // first log file (type L) are kept for the MOVE clauses.
                cmd.CommandText = "RESTORE FILELISTONLY FROM DISK=@p";
                cmd.Parameters.AddWithValue("@p", filePath);
                cmd.CommandTimeout = 0;
                using var rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    string type = Convert.ToString(rs["Type"], CultureInfo.InvariantCulture)?.Trim() ?? "";
                    string lname = Convert.ToString(rs["LogicalName"], CultureInfo.InvariantCulture) ?? "";
                    if (type == "D" && dataName == null) { dataName = lname; }
                    else if (type == "L" && logName == null) { logName = lname; }
                }
            }
            // Both physical files are redirected into the temporary folder, so the restore does
            // not try to write to the paths recorded in the backup.
            string mdf = Path.Combine(_tempDir, "e.mdf");
            string ldf = Path.Combine(_tempDir, "e.ldf");
            using var cmd2 = master.CreateCommand();
            // The database name is placed in the SQL text in brackets, while the file names and
            // paths are parameters. REPLACE and RECOVERY leave the database online and readable.
            cmd2.CommandText = "RESTORE DATABASE [" + _dbName + "] FROM DISK=@p WITH MOVE @dn TO @mdf, MOVE @ln TO @ldf, REPLACE, RECOVERY";
            cmd2.Parameters.AddWithValue("@p", filePath);
            // If the backup listed no data or log file, an empty logical name is passed and the
            // restore reports the error.
            cmd2.Parameters.AddWithValue("@dn", dataName ?? "");
            cmd2.Parameters.AddWithValue("@mdf", mdf);
            cmd2.Parameters.AddWithValue("@ln", logName ?? "");
            cmd2.Parameters.AddWithValue("@ldf", ldf);
            cmd2.CommandTimeout = 0;
            cmd2.ExecuteNonQuery();
        }
        else
        {
            // MDF 파일은 원본을 건드리지 않도록 임시 폴더로 복사해 붙인다. 경로는 매개변수로 넘긴다.
            string mdf = Path.Combine(_tempDir, "e.mdf");
            // Overwrites any earlier copy. Only the .mdf is copied, so the log has to be rebuilt.
            File.Copy(filePath, mdf, true);
            using var cmd = master.CreateCommand();
            // ATTACH_REBUILD_LOG creates a fresh log file next to the copied .mdf, because no .ldf
            // accompanies it.
            cmd.CommandText = "CREATE DATABASE [" + _dbName + "] ON (FILENAME=@mdf) FOR ATTACH_REBUILD_LOG";
            cmd.Parameters.AddWithValue("@mdf", mdf);
            cmd.CommandTimeout = 0;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Switching to SINGLE_USER WITH ROLLBACK IMMEDIATE disconnects any open sessions, including
    /// pooled ones, so that DROP DATABASE does not fail because the database is in use.
    /// </summary>
    private void DropIfExists(SqlConnection master)
    {
        using var cmd = master.CreateCommand();
        cmd.CommandText = $"IF DB_ID('{_dbName}') IS NOT NULL BEGIN ALTER DATABASE [{_dbName}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{_dbName}]; END";
        cmd.CommandTimeout = 0;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The caller owns the returned open connection and disposes it through using.
    /// </summary>
    private SqlConnection OpenDb()
    {
        var cn = new SqlConnection(DbCs);
        cn.Open();
        return cn;
    }

    // ── DB 열 확인·유틸 ─────────────────────

    /// <summary>
    /// 데이터에 포함된 삭제되지 않은 사업자(그룹) 목록과 주 사업자의 사업자번호.
    /// 가장 최근 거래일이 늦은 사업자가 먼저 온다. 사업자가 없으면 그룹 1을 쓴다.
    /// </summary>
    private static (List<int> Groups, string OwnBiz) ReadGroups(SqlConnection cn)
    {
        // IsDeleted and BusinessNo are optional. Without IsDeleted every group counts as live, and
        // without BusinessNo the owner number stays empty.
        var hasDeleted = ColumnExists(cn, "Group", "IsDeleted");
        var hasBiz = ColumnExists(cn, "Group", "BusinessNo");
        var live = new List<(int Id, string Biz, DateTime LastDate)>();
        using (var cmd = cn.CreateCommand())
        {
            // Group is a reserved word in SQL, so the table name is bracketed.
            cmd.CommandText = "SELECT GroupId, " + (hasBiz ? "BusinessNo" : "NULL") + " FROM [Group]"
                              + (hasDeleted ? " WHERE ISNULL(IsDeleted,0)=0" : "");
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
            {
                // LastDate starts at MinValue and is filled in by the loop below.
                live.Add((Convert.ToInt32(rs.GetValue(0), CultureInfo.InvariantCulture),
                    rs.IsDBNull(1) ? "" : Digits(rs.GetValue(1).ToString()), DateTime.MinValue));
            }
        }
        // With no live groups, group 1 is assumed and the owner business number is empty.
        if (live.Count == 0)
        {
            return (new List<int> { 1 }, "");
        }
        // 사업자마다 1901년 이후 전표와 내일까지의 세금계산서 가운데 가장 최근 날짜를 구한다.
        var taxBook = TableExists(cn, "TaxBook");
        // A group with neither qualifying slips nor tax invoices keeps MinValue and sorts last.
        for (int g = 0; g < live.Count; g++)
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText =
                "SELECT MAX(d) FROM (SELECT MAX([Date]) d FROM Slip WHERE GroupId=@g AND [Date] > '1901-01-01'"
                + (taxBook ? " UNION ALL SELECT MAX([Date]) FROM TaxBook WHERE GroupId=@g AND [Date] <= DATEADD(day, 1, GETDATE())" : "")
                + ") x";
            cmd.Parameters.AddWithValue("@g", live[g].Id);
            // MAX over no rows returns DBNull, which is not a DateTime, so such groups keep
            // MinValue.
            var max = cmd.ExecuteScalar();
            live[g] = (live[g].Id, live[g].Biz, max is DateTime dt ? dt : DateTime.MinValue);
        }
        // Groups are sorted by latest date, newest first, and ties go to the higher GroupId. For
        // example, if group 2 and group 5 share the same latest date and group 3 has none, the
        // order is 5, 2, 3.
        var ordered = live.OrderByDescending(x => x.LastDate).ThenByDescending(x => x.Id).ToList();
        // The owner business number is taken from the first group in that order, which is the
        // primary group.
        return (ordered.Select(x => x.Id).ToList(), ordered[0].Biz);
    }

    /// <summary>
    /// Counts only normal-partner books, which are the ones that can become stores or suppliers.
    /// </summary>
    private static long CountBook(SqlConnection cn, int g)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Book WHERE GroupId=@g AND BookKindCode=" + BookKindNormal;
        cmd.Parameters.AddWithValue("@g", g);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Uses the same filter as GetProducts: primary group only, not deleted, and no item number
    /// starting with '*'.
    /// </summary>
    private long CountItem(SqlConnection cn)
    {
        using var cmd = cn.CreateCommand();
        // '*'로 시작하는 품목번호는 제외한다
        cmd.CommandText = "SELECT COUNT(*) FROM Item WHERE GroupId=@g AND ISNULL(IsDeleted,0)=0 AND (ItemNo IS NULL OR LEFT(ItemNo,1)<>'*')";
        cmd.Parameters.AddWithValue("@g", _groupId);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// ioCodes is concatenated into the IN clause, so it must be one of the constant code lists.
    /// </summary>
    private static long CountSlipDetail(SqlConnection cn, int g, string ioCodes)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM SlipDetail WHERE GroupId=@g AND IoCode IN (" + ioCodes + ")";
        cmd.Parameters.AddWithValue("@g", g);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    private static long CountTaxBook(SqlConnection cn, int g)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM TaxBook WHERE GroupId=@g";
        cmd.Parameters.AddWithValue("@g", g);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Counts whole slips rather than detail lines. The caller uses it with the cash-in and
    /// cash-out code lists.
    /// </summary>
    private static long CountSlip(SqlConnection cn, int g, string ioCodes)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Slip WHERE GroupId=@g AND IoCode IN (" + ioCodes + ")";
        cmd.Parameters.AddWithValue("@g", g);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks the name up in the current database's INFORMATION_SCHEMA, matching by table name only.
    /// </summary>
    private static bool TableExists(SqlConnection cn, string name)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@n";
        cmd.Parameters.AddWithValue("@n", name);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private static bool ColumnExists(SqlConnection cn, string table, string column)
    {
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t AND COLUMN_NAME=@c";
        cmd.Parameters.AddWithValue("@t", table);
        cmd.Parameters.AddWithValue("@c", column);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Returns column names as stored. The callers put them into case-insensitive sets.
    /// </summary>
    private static List<string> Columns(SqlConnection cn, string table)
    {
        var list = new List<string>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@t";
        cmd.Parameters.AddWithValue("@t", table);
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            list.Add(rs.GetString(0));
        }
        return list;
    }

    /// <summary>주 사업자의 자료에서 해당 열에 값이 하나라도 있는지.</summary>
    private bool HasAnyValue(SqlConnection cn, string table, string column)
    {
        // Reads _groupId, so it gives correct results only after the constructor has set the
        // primary group. The table and column names are bracketed in the SQL text.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT COUNT(*) FROM [{table}] WHERE GroupId=@g AND [{column}] IS NOT NULL";
        cmd.Parameters.AddWithValue("@g", _groupId);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    // ── ILegacySource 구현 ──────────────────

    public LegacySummary ReadSummary()
    {
        // Calling this triggers the full Load, if it has not run yet.
        var d = Load();
        var counts = new Dictionary<LegacyEntity, int>();
        if (Available.Contains(LegacyEntity.Store)) { counts[LegacyEntity.Store] = d.Stores.Count; }
        if (Available.Contains(LegacyEntity.Supplier)) { counts[LegacyEntity.Supplier] = d.Suppliers.Count; }
        // Products are not part of Load, so they are counted with a fresh query. That count
        // includes nameless items that GetProducts skips.
        if (Available.Contains(LegacyEntity.Product))
        {
            using var cn = OpenDb();
            counts[LegacyEntity.Product] = (int)CountItem(cn);
        }
        if (Available.Contains(LegacyEntity.Purchase)) { counts[LegacyEntity.Purchase] = d.Purchases.Count; }
        if (Available.Contains(LegacyEntity.Sale)) { counts[LegacyEntity.Sale] = d.Sales.Count; }
        if (Available.Contains(LegacyEntity.TaxInvoice)) { counts[LegacyEntity.TaxInvoice] = d.TaxInvoices.Count; }
        if (Available.Contains(LegacyEntity.Collection)) { counts[LegacyEntity.Collection] = d.Collections.Count; }
        if (Available.Contains(LegacyEntity.Payment)) { counts[LegacyEntity.Payment] = d.Payments.Count; }

        // The date range covers sales, purchases, collections and payments, but not tax invoices.
        // Both ends are null when all four lists are empty.
        var dates = d.Sales.Select(x => x.Date).Concat(d.Purchases.Select(x => x.Date))
            .Concat(d.Collections.Select(x => x.Date)).Concat(d.Payments.Select(x => x.Date)).ToList();
        return new LegacySummary(counts, dates.Count > 0 ? dates.Min() : null, dates.Count > 0 ? dates.Max() : null);
    }

    /// <summary>
    /// Partner lists come straight from the cached load and are not filtered by date.
    /// </summary>
    public IReadOnlyList<LegacyPartnerRow> GetStores() => Load().Stores;
    public IReadOnlyList<LegacyPartnerRow> GetSuppliers() => Load().Suppliers;

    public IReadOnlyList<LegacyTxRow> GetSales(DateTime? from, DateTime? to) =>
        InRange(Load().Sales, x => x.Date, from, to);
    public IReadOnlyList<LegacyTxRow> GetPurchases(DateTime? from, DateTime? to) =>
        InRange(Load().Purchases, x => x.Date, from, to);
    public IReadOnlyList<LegacyTaxInvoiceRow> GetTaxInvoices(DateTime? from, DateTime? to) =>
        InRange(Load().TaxInvoices, x => x.Date, from, to);
    public IReadOnlyList<LegacyPaymentRow> GetCollections(DateTime? from, DateTime? to) =>
        InRange(Load().Collections, x => x.Date, from, to);
    public IReadOnlyList<LegacyPaymentRow> GetPayments(DateTime? from, DateTime? to) =>
        InRange(Load().Payments, x => x.Date, from, to);

    /// <summary>
    /// Both ends are inclusive, and the bounds are cut to whole days. For example, a from value of
    /// the 10th at 15:00 still includes rows dated the 10th. A null bound means no limit on that
    /// side.
    /// </summary>
    private static List<T> InRange<T>(IReadOnlyList<T> rows, Func<T, DateTime> date, DateTime? from, DateTime? to) =>
        rows.Where(x => (from == null || date(x) >= from.Value.Date) && (to == null || date(x) <= to.Value.Date)).ToList();

    /// <summary>
    /// Products are read directly from Item for the primary group each time, not from the Load
    /// cache.
    /// </summary>
    public IReadOnlyList<LegacyProductRow> GetProducts()
    {
        var list = new List<LegacyProductRow>();
        using var cn = OpenDb();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT ItemNo, Name, Unit, PurchasedUnitPrice, CurrentUnitPrice, IsTaxFree
                            FROM Item WHERE GroupId=@g AND ISNULL(IsDeleted,0)=0 AND (ItemNo IS NULL OR LEFT(ItemNo,1)<>'*')";
        cmd.Parameters.AddWithValue("@g", _groupId);
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            var name = Str(rs, "Name");
            // Items without a name are skipped, so this list can be shorter than the CountItem
            // figure.
            if (name.Length == 0) { continue; }
            // A NULL IsTaxFree counts as taxable. The row receives the negation of this flag.
            bool taxFree = !rs.IsDBNull(rs.GetOrdinal("IsTaxFree")) &&
                           Convert.ToBoolean(rs["IsTaxFree"], CultureInfo.InvariantCulture);
            list.Add(new LegacyProductRow(Str(rs, "ItemNo"), name, "", "", Str(rs, "Unit"),
                Dec(rs, "PurchasedUnitPrice"), Dec(rs, "CurrentUnitPrice"),
                !taxFree, Str(rs, "ItemNo")));
        }
        return list;
    }

    // ── 거래처 번호 만들기 ──────────────────
    // 주 사업자의 항목은 항목번호 그대로, 다른 사업자의 항목은 앞에 그룹 번호를 붙인다.
    private string Code(int g, string bookId) => g == _groupId ? bookId : $"g{g}-{bookId}";

    /// <summary>한 번 읽은 자료. 검사와 이관이 같은 내용을 쓴다.</summary>
    private Loaded Load()
    {
        // Returns the cached result, so later changes to the database are not seen.
        if (_loaded != null)
        {
            return _loaded;
        }
        using var cn = OpenDb();

        // 항목 목록 읽기. 항목번호는 사업자 안에서만 유일하므로 (사업자, 항목번호)로 잇는다.
        var books = new Dictionary<(int G, string Id), BookInfo>();
        // Books are keyed by (group, BookId), because BookIds repeat across groups.
        foreach (int g in _groups)
        {
            foreach (var b in ReadBooks(cn, g))
            {
                books[(g, b.Id)] = b;
            }
        }

        // 세금계산서: 주 사업자의 것은 모두, 다른 사업자의 것은 주 사업자의 첫 실제 거래일 이전 것만 싣는다.
        var taxInvByPartner = new List<LegacyTaxInvoiceRow>();
        // 거래처 코드별 가장 최근 세금계산서의 거래처 정보(항목 보완·세금계산서 전용 거래처용)
        var taxBookAgg = new Dictionary<string, (bool IsSale, BookInfo B, DateTime Last)>(StringComparer.Ordinal);
        if (_hasTaxBook)
        {
            // Counts the primary group's invoices per matching key. Each identical invoice from
            // another group then uses up one count and is dropped.
            var seenTax = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (int g in _groups)
            {
                bool primary = g == _groupId;
                // The cutoff is always the primary group's first real slip date, not the date of
                // the group being read.
                var firstReal = FirstRealDate(cn, _groupId);
                // If the primary group has no real slips, the cutoff is MaxValue and every invoice
                // from other groups passes the date test.
                var firstStart = firstReal ?? DateTime.MaxValue;
                foreach (var tx in ReadTaxBook(cn, g, books))
                {
                    if (!primary && tx.Row.Date >= firstStart)
                    {
                        continue;
                    }
                    // 다른 사업자의 세금계산서가 주 사업자의 것(방향·날짜·사업자번호·금액)과 같으면 한 장씩 상계해 뺀다.
                    var key = $"{(tx.Row.IsSale ? "S" : "P")}|{tx.Row.Date:yyyyMMdd}|{Digits(tx.Row.BusinessNumber)}|{tx.Row.SupplyAmount:0.##}|{tx.Row.TaxAmount:0.##}";
                    // The primary group is first in _groups, so seenTax is complete before any
                    // other group is compared. For example, a sale on a given day to 1234567890
                    // with supply 100000 and tax 10000 gives the key
                    // "S|yyyyMMdd|1234567890|100000|10000".
                    if (primary)
                    {
                        seenTax[key] = seenTax.GetValueOrDefault(key) + 1;
                    }
                    else if (seenTax.GetValueOrDefault(key) > 0)
                    {
                        seenTax[key] = seenTax[key] - 1;
                        continue;
                    }
                    taxInvByPartner.Add(tx.Row);
                    var p = tx.Row.PartnerCode;
                    // Keeps the partner details from the latest invoice for each partner code,
                    // with equal dates replacing earlier ones. Invoices whose partner has no name
                    // carry no details and are ignored here.
                    if (tx.B != null && (!taxBookAgg.TryGetValue(p, out var ex) || tx.Row.Date >= ex.Last))
                    {
                        taxBookAgg[p] = (tx.Row.IsSale, tx.B, tx.Row.Date);
                    }
                }
            }
        }
        // BookIds are prefixed by group in Code, so codes rarely repeat. If they do, the first
        // book wins.
        var byCode = books.Values.GroupBy(b => b.Code, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.First(), StringComparer.Ordinal);
        // An empty code never matches a book.
        BookInfo? Find(string code) => code.Length > 0 && byCode.TryGetValue(code, out var found) ? found : null;

        var sales = new List<LegacyTxRow>();
        var purchases = new List<LegacyTxRow>();
        var collections = new List<LegacyPaymentRow>();
        var payments = new List<LegacyPaymentRow>();

        // 항목별 매출·매입 품목 줄 수(거래 방향 판단용)
        foreach (int g in _groups)
        {
            // Line counts must be in place before ReadSlips, because IsSupplierRole relies on them
            // to route amount-only slips.
            CountBookLines(cn, g, books);
        }
        // Invoice counts per book feed IsSupplierRole as well, so they too are tallied before
        // ReadSlips. Codes starting with tb- match no book.
        foreach (var t in taxInvByPartner)
        {
            // 항목별 매출·매입 세금계산서 수(거래 방향 판단용)
            foreach (var b in books.Values.Where(x => x.Code == t.PartnerCode))
            {
                if (t.IsSale) { b.TaxSale++; } else { b.TaxPurchase++; }
            }
        }
        // Fills the four transaction lists. Partner usage flags are then set from these lists.
        ReadSlips(cn, books, sales, purchases, collections, payments);

        // 거래에 쓰인 항목 표시
        foreach (var s in sales)
        {
            // A partner counts as a sales partner if it appears in sales or collections, and as a
            // purchase partner if it appears in purchases or payments.
            if (Find(s.PartnerCode) is { } b) { b.UsedSale = true; }
        }
        foreach (var p in collections)
        {
            if (Find(p.PartnerCode) is { } b) { b.UsedSale = true; }
        }
        foreach (var p in purchases)
        {
            if (Find(p.PartnerCode) is { } b) { b.UsedPurchase = true; }
        }
        foreach (var p in payments)
        {
            if (Find(p.PartnerCode) is { } b) { b.UsedPurchase = true; }
        }
        foreach (var t in taxInvByPartner)
        {
            if (Find(t.PartnerCode) is { } b)
            {
                if (t.IsSale) { b.UsedSale = true; }
                else { b.UsedPurchase = true; }
            }
        }

        // 항목에 빠진 정보를 세금계산서의 거래처 정보로 채운다
        foreach (var kv in taxBookAgg)
        {
            // Only partners that have a book are completed here. Tax-invoice-only partners are
            // added below with their invoice details as they stand.
            if (Find(kv.Key) is { } b)
            {
                Fill(b, kv.Value.B, kv.Value.IsSale);
            }
        }

        var stores = new List<LegacyPartnerRow>();
        var suppliers = new List<LegacyPartnerRow>();
        // 사업자 순서, 그 안에서는 항목번호 순서로 둔다.
        foreach (var b in books.Values.OrderBy(x => _groups.IndexOf(x.Group)).ThenBy(x => int.TryParse(x.Id, out var n) ? n : int.MaxValue))
        {
            // Only named normal-partner books can become stores or suppliers.
            if (b.Kind != BookKindNormal || b.Name.Length == 0) { continue; }
            // A book marked purchase-only still becomes a store when it was used only on the sales
            // side. A TradeBoth book goes into both lists.
            bool inStore = b.TradeType is TradeSale or TradeBoth
                           || (b.TradeType == TradeNone && b.UsedSale)
                           || (b.TradeType == TradePurchase && b.UsedSale && !b.UsedPurchase);
            bool inSupplier = b.TradeType is TradePurchase or TradeBoth
                              || (b.TradeType == TradeNone && b.UsedPurchase)
                              || (b.TradeType == TradeSale && b.UsedPurchase && !b.UsedSale);
            // Books from other groups are listed only if some transaction or invoice used them.
            // Primary-group books are listed even when unused.
            if (b.Group != _groupId && !b.UsedSale && !b.UsedPurchase) { continue; }
            if (inStore) { stores.Add(ToRow(b)); }
            if (inSupplier) { suppliers.Add(ToRow(b)); }
        }
        // 항목 없이 세금계산서에만 있는 거래처
        foreach (var kv in taxBookAgg.Where(kv => kv.Key.StartsWith("tb-", StringComparison.Ordinal)))
        {
            // The tb- code is written into the BookInfo so that ToRow carries it. Each such
            // partner goes to stores or suppliers depending on the direction of its latest
            // invoice.
            var c = kv.Key; var b = kv.Value.B; b.Code = c; (kv.Value.IsSale ? stores : suppliers).Add(ToRow(b));
        }

        // The cached result is what every later public call reads.
        _loaded = new Loaded(stores, suppliers, sales, purchases, taxInvByPartner, collections, payments);
        return _loaded;
    }

    /// <summary>
    /// A mutable record for one book. The usage flags and counters start at zero and are filled in
    /// during Load.
    /// </summary>
    private sealed class BookInfo
    {
        public int Group;
        public string Id = "";
        public string Code = "";
        public string Name = "";
        public string Biz = "";
        public string Ceo = "";
        public string Phone = "";
        public string Address = "";
        public string Notes = "";
        public int TradeType;
        public int Kind;
        public string UpTae = "";
        public string UpJong = "";
        public string Email = "";
        public string Email2 = "";
        public string Fax = "";
        public string Mobile = "";
        public string Zip = "";
        public string Manager = "";
        public string SubBiz = "";
        public DateTime? LastInput;
        public bool UsedSale;
        public bool UsedPurchase;
        public int SaleLines;
        public int PurchaseLines;
        public int TaxSale;
        public int TaxPurchase;
    }

    /// <summary>
    /// Fills only empty fields. Email is copied only for sale invoices, because ReadTaxBook sets
    /// invoice emails only for sales.
    /// </summary>
    private static void Fill(BookInfo b, BookInfo from, bool sale)
    {
        string F(string mine, string other) => mine.Length > 0 ? mine : other;
        b.Biz = F(b.Biz, from.Biz);
        b.Ceo = F(b.Ceo, from.Ceo);
        b.Address = F(b.Address, from.Address);
        b.UpTae = F(b.UpTae, from.UpTae);
        b.UpJong = F(b.UpJong, from.UpJong);
        b.SubBiz = F(b.SubBiz, from.SubBiz);
        if (sale)
        {
            b.Email = F(b.Email, from.Email);
            // 둘째 이메일은 첫 이메일이 같을 때만 가져온다
            b.Email2 = F(b.Email2, b.Email == from.Email ? from.Email2 : "");
        }
    }

    /// <summary>
    /// The business number is formatted, and a second email equal to the first is passed as empty.
    /// </summary>
    private static LegacyPartnerRow ToRow(BookInfo b) => new(
        b.Name, FormatBiz(b.Biz), b.Ceo, b.Phone, b.Address, b.Notes, b.Code,
        b.UpTae, b.UpJong, b.Email, b.Email2 == b.Email ? "" : b.Email2, b.Fax, b.Mobile, b.Zip,
        b.Manager, b.SubBiz);

    /// <summary>
    /// 한 사업자의 Book(거래처·계좌 등 항목)을 읽는다. 버전에 따라 없는 열은 NULL로 읽는다.
    /// </summary>
    private List<BookInfo> ReadBooks(SqlConnection cn, int g)
    {
        // Optional columns that do not exist are selected as NULL under the same alias, so Str can
        // read every name without checking.
        string C(string col) => _bookCols.Contains(col) ? "[" + col + "]" : "NULL";
        var list = new List<BookInfo>();
        using var cmd = cn.CreateCommand();
        // BookId through BookKindCode are selected without the optional-column check, so every
        // supported file is expected to have them.
        cmd.CommandText = $@"SELECT BookId, Name, BusinessNo, CeoName, Telephone1, Address, TradeTypeCode, BookKindCode,
                                   {C("UpTae")} AS UpTae, {C("UpJong")} AS UpJong, {C("Email")} AS Email, {C("Email2")} AS Email2,
                                   {C("Fax")} AS Fax, {C("Handphone")} AS Handphone, {C("ZipCode")} AS ZipCode, {C("ManagerName")} AS ManagerName,
                                   {C("MinorBusinessNo")} AS MinorBusinessNo, {C("Telephone2")} AS Telephone2, {C("Bigo")} AS Bigo,
                                   {C("LastInputDate")} AS LastInputDate
                            FROM Book WHERE GroupId=@g";
        cmd.Parameters.AddWithValue("@g", g);
        // No timeout, because a group can hold many books.
        cmd.CommandTimeout = 0;
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            var id = Str(rs, "BookId");
            var phone = Str(rs, "Telephone1");
            // Uses Telephone2 when Telephone1 is empty.
            if (phone.Length == 0) { phone = Str(rs, "Telephone2"); }
            // Both email cells are split and deduplicated, so a list of addresses in one cell
            // spreads over the two fields.
            var (email, email2) = SplitEmails(Str(rs, "Email"), Str(rs, "Email2"));
            list.Add(new BookInfo
            {
                Group = g, Id = id, Code = Code(g, id),
                TradeType = rs.IsDBNull(rs.GetOrdinal("TradeTypeCode")) ? 0 : Convert.ToInt32(rs["TradeTypeCode"], CultureInfo.InvariantCulture),
                Kind = rs.IsDBNull(rs.GetOrdinal("BookKindCode")) ? 0 : Convert.ToInt32(rs["BookKindCode"], CultureInfo.InvariantCulture),
                Name = Str(rs, "Name"), Biz = Digits(Str(rs, "BusinessNo")), Ceo = Str(rs, "CeoName"),
                Phone = phone, Address = Str(rs, "Address"), Notes = Str(rs, "Bigo"),
                UpTae = Str(rs, "UpTae"), UpJong = Str(rs, "UpJong"),
                Email = email, Email2 = email2, Fax = Str(rs, "Fax"),
                Mobile = Str(rs, "Handphone"), Zip = Digits(Str(rs, "ZipCode")),
                Manager = Str(rs, "ManagerName"), SubBiz = Digits(Str(rs, "MinorBusinessNo")),
                LastInput = rs.IsDBNull(rs.GetOrdinal("LastInputDate")) ? null : Convert.ToDateTime(rs["LastInputDate"], CultureInfo.InvariantCulture)
            });
        }
        return list;
    }

    /// <summary>이메일 칸들에서 주소를 순서대로 골라 중복 없이 앞의 두 개를 돌려준다.</summary>
    internal static (string, string) SplitEmails(params string[] cells)
    {
        // Splits on semicolons, commas, spaces and slashes, keeps only parts containing '@', and
        // removes case-insensitive duplicates while keeping the first spelling. For example, cells
        // holding A and B, then A again in other letter case, give (A, B).
        var list = cells
            .SelectMany(c => (c ?? "").Split(new[] { ';', ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .Where(x => x.Contains('@')).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Addresses beyond the second are dropped. Missing ones come back as empty strings.
        return (list.ElementAtOrDefault(0) ?? "", list.ElementAtOrDefault(1) ?? "");
    }

    /// <summary>
    /// The lists that Load builds once and every reader shares.
    /// </summary>
    private record Loaded(List<LegacyPartnerRow> Stores, List<LegacyPartnerRow> Suppliers,
        List<LegacyTxRow> Sales, List<LegacyTxRow> Purchases, List<LegacyTaxInvoiceRow> TaxInvoices,
        List<LegacyPaymentRow> Collections, List<LegacyPaymentRow> Payments);

    /// <summary>
    /// 한 사업자의 세금계산서(TaxBook)와 그 거래처 정보. 매출·매입 구분은 IoCode로 하고,
    /// 품목 줄은 TaxBookDetail이 있을 때 함께 읽는다.
    /// </summary>
    private List<(LegacyTaxInvoiceRow Row, BookInfo? B)> ReadTaxBook(SqlConnection cn, int g, Dictionary<(int, string), BookInfo> books)
    {
        // Like ReadBooks' helper, but with the t. alias used in the query below.
        string T(string col) => _taxCols.Contains(col) ? "t.[" + col + "]" : "NULL";
        // Item lines keyed by TaxBookId. Without TaxBookDetail every invoice gets an empty item
        // list.
        var items = _hasTaxBookDetail ? ReadTaxItems(cn, g) : new Dictionary<string, List<TaxInvoiceItem>>();
        // 공급받는 자의 사업자번호(TaxBookSupplier가 있을 때만)
        string receiver = _hasTaxBookSupplier
            ? "(SELECT TOP 1 s.BusinessNo FROM TaxBookSupplier s WHERE s.TaxBookId=t.TaxBookId AND s.IsSupplier=0)"
            : "NULL";
        // Each entry pairs an invoice row with its partner details, or with null when the partner
        // has no name.
        var list = new List<(LegacyTaxInvoiceRow, BookInfo?)>();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $@"SELECT t.TaxBookId, t.[Date], t.IoCode, t.Price, t.Vat, t.BookId,
                                   t.BusinessNo, t.Name, {T("CeoName")} AS CeoName, {T("Address")} AS Address, {T("UpTae")} AS UpTae, {T("UpJong")} AS UpJong,
                                   t.Name2, {T("CeoName2")} AS CeoName2, {T("Address2")} AS Address2, {T("UpTae2")} AS UpTae2, {T("UpJong2")} AS UpJong2,
                                   {T("Email1")} AS Email1, {T("Email2")} AS Email2, {T("ApprovalNo")} AS ApprovalNo, {T("VatTypeCode")} AS VatTypeCode,
                                   {T("Bigo")} AS Bigo, {T("MinorBusinessNo")} AS MinorBusinessNo, {T("MinorBusinessNo2")} AS MinorBusinessNo2,
                                   {receiver} AS ReceiverBiz
                            FROM TaxBook t WHERE t.GroupId=@g";
        cmd.Parameters.AddWithValue("@g", g);
        // No timeout, because a group can hold many invoices.
        cmd.CommandTimeout = 0;
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            // Invoices without a date are skipped.
            if (rs.IsDBNull(rs.GetOrdinal("Date")))
            {
                continue;
            }
            // 2190001=매출, 2190002=매입, 2190003~2190009는 건너뛴다. 그 밖의 옛 코드는 OldTaxSaleIo에 있으면 매출이다.
            int io = rs.IsDBNull(rs.GetOrdinal("IoCode")) ? 0 : Convert.ToInt32(rs["IoCode"], CultureInfo.InvariantCulture);
            // Sets the sale flag from IoCode. A NULL IoCode reads as 0 and is classified as a
            // purchase, because it is not in OldTaxSaleIo.
            bool sale;
            if (io == TaxSale) { sale = true; }
            else if (io == TaxPurchase) { sale = false; }
            else if (io is >= 2190003 and <= 2190009) { continue; }
            else { sale = Array.IndexOf(OldTaxSaleIo, io) >= 0; }
            // The first party's business number, in digits only, which is compared with the
            // owner's number.
            string baseBiz = Digits(Str(rs, "BusinessNo"));
            // 첫 칸이 데이터 주인이면 둘째 칸(공급받는 자)을 거래처로 쓴다.
            bool developedHere = _ownBiz.Length == 10 && baseBiz == _ownBiz;
            // When the first party is the data owner, the partner details come from the
            // second-party columns, and the partner's business number from TaxBookSupplier.
            var b = new BookInfo
            {
                Group = g,
                Name = developedHere ? Str(rs, "Name2") : Str(rs, "Name"),
                Biz = developedHere ? Digits(Str(rs, "ReceiverBiz")) : baseBiz,
                Ceo = developedHere ? Str(rs, "CeoName2") : Str(rs, "CeoName"),
                Address = developedHere ? Str(rs, "Address2") : Str(rs, "Address"),
                UpTae = developedHere ? Str(rs, "UpTae2") : Str(rs, "UpTae"),
                UpJong = developedHere ? Str(rs, "UpJong2") : Str(rs, "UpJong"),
                SubBiz = Digits(developedHere ? Str(rs, "MinorBusinessNo2") : Str(rs, "MinorBusinessNo"))
            };
            // 사업자번호가 비어 있으면 연결된 항목의 사업자번호로 채운다.
            if (b.Biz.Length == 0 && books.TryGetValue((g, rs.IsDBNull(rs.GetOrdinal("BookId")) ? "" : (rs.GetValue(rs.GetOrdinal("BookId")).ToString() ?? "").Trim()), out var itemCarrier))
            {
                // Fills an empty business number from the book the invoice is linked to in the
                // same group.
                b.Biz = itemCarrier.Biz;
            }
            // 매출 세금계산서는 세금계산서 자신의 이메일을 쓴다.
            if (sale)
            {
                // Only sale invoices take their emails from the invoice. Purchase invoices leave
                // both email fields empty.
                var emails = SplitEmails(Str(rs, "Email1"), Str(rs, "Email2"));
                b.Email = emails.Item1; b.Email2 = emails.Item2;
            }
            // 거래처 이름이 비어 있으면 연결된 항목의 이름을 쓴다.
            if (b.Name.Length <= 0)
            {
                // A missing name falls back to the linked book's name, or stays empty when no book
                // is found.
                b.Name = books.TryGetValue((g, rs.IsDBNull(rs.GetOrdinal("BookId")) ? "" : (rs.GetValue(rs.GetOrdinal("BookId")).ToString() ?? "").Trim()), out var byId) ? byId!.Name : "";
            }
            // 거래처 번호: 일반거래처 항목에 연결돼 있으면 그 코드, 아니면 사업자번호(없으면 공백을 뺀 이름)로 만든 임시 번호.
            bool bookRegular = books.TryGetValue((g, rs.IsDBNull(rs.GetOrdinal("BookId")) ? "" : (rs.GetValue(rs.GetOrdinal("BookId")).ToString() ?? "").Trim()), out var bookInfo) && bookInfo!.Kind == BookKindNormal;
            // For example, an invoice with business number 1234567890 and no normal book gets
            // "tb-1234567890". With no number and the name "A B", it gets "tb-AB".
            string partnerCode = bookRegular ? bookInfo!.Code : "tb-" + (b.Biz.Length > 0 ? b.Biz : System.Text.RegularExpressions.Regex.Replace(b.Name, @"\s+", ""));
            // 과세 구분: 코드가 없으면 세액이 0일 때 면세, 아니면 과세
            int vatType = rs.IsDBNull(rs.GetOrdinal("VatTypeCode")) ? 0 : Convert.ToInt32(rs["VatTypeCode"], CultureInfo.InvariantCulture);
            // The tax amount also decides the VAT type when VatTypeCode matches none of the three
            // known codes.
            decimal fTax = Dec(rs, "Vat");
            string vatKind = vatType switch { VatExempt => "면세", VatTaxable => "과세", VatZeroRate => "영세", _ => (fTax == 0 ? "면세" : "과세") };
            string origin = Str(rs, "TaxBookId");
            // The date is cut to the day. The origin "{g}:{TaxBookId}" stays unique across groups.
            var row = new LegacyTaxInvoiceRow(
                Convert.ToDateTime(rs["Date"], CultureInfo.InvariantCulture).Date,
                sale,
                b.Name,
                FormatBiz(b.Biz),
                Dec(rs, "Price"),
                fTax,
                NtsApproval(Str(rs, "ApprovalNo")),
                Str(rs, "Bigo"),
                $"{g}:{origin}",
                partnerCode,
                vatKind,
                items.TryGetValue(origin, out var list2) ? TaxInvoiceItems.ToJson(list2) : "");
            // 이름이 있는 거래처만 거래처 정보로 넘긴다.
            list.Add((row, b.Name.Length > 0 ? b : null));
        }
        return list;
    }

    /// <summary>국세청 승인번호(8-8-8) 표시 — 모양이 맞지 않으면 비운다.</summary>
    internal static string NtsApproval(string raw)
    {
        // Removes every character that is not a letter or digit. For example, 24 remaining
        // characters whose first eight are digits become three dash-separated blocks of eight in
        // lower case, and any other shape returns an empty string.
        string d = System.Text.RegularExpressions.Regex.Replace(raw ?? "", "[^0-9A-Za-z]", "");
        return (d.Length == 24 && d[..8].All(char.IsDigit))
            ? $"{d[..8]}-{d[8..16]}-{d[16..]}".ToLowerInvariant()
            : "";
    }

    /// <summary>
    /// TaxBookDetail에서 세금계산서별 품목 줄을 직접 읽는다.
    /// </summary>
    private static Dictionary<string, List<TaxInvoiceItem>> ReadTaxItems(SqlConnection cn, int g)
    {
        var result = new Dictionary<string, List<TaxInvoiceItem>>(StringComparer.Ordinal);
        using var cmd = cn.CreateCommand();
        // Without a GroupId column, detail lines from all groups are read and grouped by TaxBookId
        // alone.
        bool hasGroup = ColumnExists(cn, "TaxBookDetail", "GroupId");
        cmd.CommandText = "SELECT TaxBookId, [Index], ItemName, [Date], Unit, Quantity, UnitPrice, Price, Vat, Bigo "
                          + "FROM TaxBookDetail" + (hasGroup ? " WHERE GroupId=@g" : "") + " ORDER BY TaxBookId, [Index]";
        if (hasGroup) { cmd.Parameters.AddWithValue("@g", g); }
        cmd.CommandTimeout = 0;
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            string tid = Str(rs, "TaxBookId");
            string name = Str(rs, "ItemName");
            // Lines with no name and a zero price are skipped.
            if (name.Length == 0 && Dec(rs, "Price") == 0) { continue; }
            string ds = Digits(Str(rs, "Date"));
            // Keeps only the last four digits of the line date. For example, an eight-digit
            // year-month-day string keeps its month and day. Shorter strings are kept whole.
            string mmdd = ds.Length >= 4 ? ds[^4..] : ds;
            if (!result.TryGetValue(tid, out var list)) { result[tid] = list = new List<TaxInvoiceItem>(); }
            list.Add(new TaxInvoiceItem(mmdd, name, "", Str(rs, "Unit"), Dec(rs, "Quantity"), Dec(rs, "UnitPrice"),
                Dec(rs, "Price"), Dec(rs, "Vat"), Str(rs, "Bigo"), 0));
        }
        return result;
    }

    /// <summary>
    /// 전표 한 장이 외상 잔액에 주는 영향. 입금 전표(1130001·1130002)는 그대로, 출금 전표(1130004·1130005)는
    /// 부호를 바꾸고, 계약금입금(1130009)은 양수, 계약금상계(1130010)는 음수, 그 밖은 0이다.
    /// </summary>
    private static decimal Effect(int io, decimal price, decimal vat) => io switch
    {
        1130009 => Math.Abs(price + vat),
        1130010 => -Math.Abs(price + vat),
        1130001 or 1130002 => (price + vat),
        1130004 or 1130005 => -(price + vat),
        _ => 0m
    };

    /// <summary>
    /// 항목이 매입처 쪽인지. 매출처·매입처로 정해진 항목은 그대로 따르고, 그 밖은 매입 품목 줄이
    /// 더 많으면 매입처, 품목 줄이 없으면 매입 세금계산서가 더 많을 때 매입처로 본다.
    /// </summary>
    private static bool IsSupplierRole(BookInfo b) => b.TradeType switch
    {
        TradeSale => false,
        TradePurchase => true,
        _ => (b.PurchaseLines > b.SaleLines)
             || (b.PurchaseLines == 0 && b.SaleLines == 0 && b.TaxPurchase > b.TaxSale),
    };

    /// <summary>
    /// 전표를 읽어 매출·매입·수금·지급 행을 만든다. 품목이 있는 전표는 품목 줄을 옮기고, 전표 금액과의
    /// 차이는 바로 받은(준) 돈 또는 금액만 있는 행으로 맞춘다. 품목 없이 금액만 있는 전표는
    /// 거래처의 방향에 따라 금액 행이나 수금·지급 행이 된다. 다른 사업자의 전표는 주 사업자의 첫 실제
    /// 거래일 이전 것만 옮긴다.
    /// </summary>
    private void ReadSlips(SqlConnection cn, Dictionary<(int, string), BookInfo> books,
        List<LegacyTxRow> sales, List<LegacyTxRow> purchases,
        List<LegacyPaymentRow> collections, List<LegacyPaymentRow> payments)
    {
        // Cached through FirstRealDate, so the same lookup made in Load costs no second query.
        var firstReal = FirstRealDate(cn, _groupId);
        var firstStart = firstReal ?? DateTime.MaxValue;
        // 다른 사업자에서 주 사업자의 첫 거래일 이전에 실제 거래가 있던 거래처 이름. 주 사업자의 이월 전표
        // 가운데 이 거래처의 것은 중복이므로 건너뛴다.
        var taxBookCounted = new HashSet<string>(StringComparer.Ordinal);
        // Only non-primary groups are scanned, because the set is used to skip the primary group's
        // own carry-forward slips.
        foreach (int og in _groups.Skip(1))
        {
            using var tcmd = cn.CreateCommand();
            // Collects the names of normal partners whose slips in another group carry an amount
            // or detail lines before the cutoff.
            tcmd.CommandText = $"SELECT DISTINCT b.Name FROM Slip s JOIN Book b ON b.GroupId=s.GroupId AND b.BookId=s.BookId "
                             + $"WHERE s.GroupId=@g AND s.[Date] < @start AND b.BookKindCode={BookKindNormal} "
                             + "AND (s.Price<>0 OR s.Vat<>0 OR EXISTS (SELECT 1 FROM SlipDetail d WHERE d.GroupId=s.GroupId AND d.SlipId=s.SlipId))";
            tcmd.Parameters.AddWithValue("@g", og);
            // When the primary group has no real slips, a far-future bound is passed instead of
            // DateTime.MaxValue, so every slip qualifies.
            tcmd.Parameters.AddWithValue("@start", firstStart == DateTime.MaxValue ? new DateTime(9999, 1, 1) : firstStart);
            tcmd.CommandTimeout = 0;
            using var trs = tcmd.ExecuteReader();
            // Names are trimmed, so they match the trimmed book names that Str returns.
            while (trs.Read()) { if (!trs.IsDBNull(0)) { taxBookCounted.Add((trs.GetValue(0).ToString() ?? "").Trim()); } }
        }
        foreach (int g in _groups)
        {
            bool primary = g == _groupId;
            // Carry-forward slips of this group are moved to its own first real date, or to a
            // fixed fallback date when the group has none.
            var localFirst = FirstRealDate(cn, g);
            var localFirstStart = localFirst ?? new DateTime(2000, 1, 1);
            // All detail lines of the group are loaded in one query and looked up per slip by
            // SlipId.
            var details = ReadDetails(cn, g);
            using var cmd = cn.CreateCommand();
            cmd.CommandText = @"SELECT s.SlipId, s.[Date], s.IoCode, s.Price, s.Vat, s.BookId, s.Bigo
                                FROM Slip s WHERE s.GroupId=@g ORDER BY s.[Date], s.SlipId";
            cmd.Parameters.AddWithValue("@g", g);
            cmd.CommandTimeout = 0;
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
            {
                if (rs.IsDBNull(rs.GetOrdinal("Date")))
                {
                    continue;
                }
                // The time is cut off, so the range filters and summaries compare whole days.
                var date = Convert.ToDateTime(rs["Date"], CultureInfo.InvariantCulture).Date;
                bool junk = date.Year < 1901; // 1901년 이전 날짜는 기초 잔액(이월) 전표다
                var bookId = Str(rs, "BookId");
                if (junk)
                {
                    // 이월 전표는 그 사업자의 첫 실제 거래일로 옮긴다.
                    if (primary && books.TryGetValue((g, bookId), out var jb) && taxBookCounted.Contains(jb.Name))
                    {
                        // The primary group's opening balance for a partner already carried by
                        // another group is dropped. The match is by name only.
                        continue;
                    }
                    // The moved date is what the cutoff test below sees.
                    date = localFirstStart;
                }
                // Applies to moved carry-forward slips too, so an opening balance of another group
                // is kept only if its new date falls before the cutoff.
                if (!primary && date >= firstStart)
                {
                    continue; // 다른 사업자의 전표는 주 사업자의 첫 실제 거래일 이전 것만 옮긴다
                }
                string s = Str(rs, "SlipId");
                // A NULL IoCode becomes 0, which Effect maps to a zero effect.
                decimal effect = Effect(rs.IsDBNull(rs.GetOrdinal("IoCode")) ? 0 : Convert.ToInt32(rs["IoCode"], CultureInfo.InvariantCulture), Dec(rs, "Price"), Dec(rs, "Vat"));
                bool hasName = books.TryGetValue((g, bookId), out var bookInfo);
                string note = Str(rs, "Bigo");
                if (junk)
                {
                    note = ("이월(얼마에요 기초 잔액) " + note).Trim();
                }
                // Serials of other groups are prefixed like partner codes, so they do not collide
                // with the primary group's SlipIds.
                var serial = primary ? s : $"g{g}-{s}";
                if (details.TryGetValue(s, out var lines) && lines.Count > 0)
                {
                    // A slip with any sale line counts as a sale. Lines in the other direction on
                    // the same slip are not carried over.
                    bool sale = lines.Any(x => x.Sale);
                    // Without a named book, the row uses a generic customer or partner name.
                    string name = bookInfo?.Name is { Length: > 0 } n ? n : (sale ? "일반고객" : "일반거래처");
                    // Only normal-partner books give a partner code. Other books leave it empty,
                    // and the slip's balance effect is then ignored below.
                    string code = bookInfo?.Kind == BookKindNormal ? bookInfo.Code : "";
                    var legacyLines = lines.Where(x => x.Sale == sale).Select(x =>
                        new LegacyTxRow(date, name, code, x.Name, x.ItemNo, "", "",
                            x.Unit, x.Qty, x.Price, x.Amount, x.Memo, serial, "", "")).ToList();
                    decimal lineVat = lines.Where(x => x.Sale == sale).Sum(x => x.Vat);
                    if (lineVat != 0)
                    {
                        // 품목 줄의 부가세 합계는 별도의 '부가세' 줄로 붙인다.
                        legacyLines.Add(legacyLines[0] with { ProductName = "부가세", ProductCode = "",
                            Unit = "", Quantity = 1m, UnitPrice = lineVat, Amount = lineVat, Memo = "" });
                    }
                    (sale ? sales : purchases).AddRange(legacyLines);
                    // 품목 합계와 전표의 외상 금액 차이는 바로 받은(준) 돈 또는 금액만 있는 행으로 맞춘다.
                    decimal lineAmount = legacyLines.Sum(x => x.Amount);
                    // For example, if the lines total 110,000 and slipEffect is 100,000, the
                    // residual of 10,000 becomes a collection (or payment) "now-" row. If
                    // slipEffect is 120,000, the residual of -10,000 becomes an extra 10,000
                    // amount-only "adj-" row.
                    decimal slipEffect = code.Length == 0 ? 0 : (sale ? -effect : effect);
                    decimal residual = lineAmount - slipEffect;
                    // Differences smaller than 1 are ignored as rounding.
                    if (Math.Abs(residual) >= 1)
                    {
                        if (residual > 0)
                        {
                            (sale ? collections : payments).Add(new LegacyPaymentRow(date, name, code, residual,
                                sale ? "바로 받은 돈(얼마에요 전표)" : "바로 준 돈(얼마에요 전표)", "now-" + serial));
                        }
                        else
                        {
                            (sale ? sales : purchases).Add(new LegacyTxRow(date, name, code,
                                sale ? "매출(금액만)" : "매입(금액만)", "", "", "", "", 1m, -residual, -residual,
                                "얼마에요 잔액 맞춤", "adj-" + serial, "", ""));
                        }
                    }
                }
                // 품목 없이 금액만 있는 일반거래처 전표는 거래처의 방향에 따라 금액 행이나 수금·지급 행이 된다.
                else if (bookInfo?.Kind == BookKindNormal && bookInfo.Name.Length > 0 && Math.Abs(effect) >= 1)
                {
                    // The direction follows the trade type, or else the line and tax invoice
                    // counts gathered before ReadSlips ran.
                    bool supplier = IsSupplierRole(bookInfo);
                    // For example, a supplier with an effect of -50,000 gives sent = -50,000,
                    // which becomes a 50,000 payment. A non-supplier with an effect of -30,000
                    // gives sent = 30,000, which becomes a 30,000 amount-only sale.
                    decimal sent = supplier ? effect : -effect;
                    if (sent > 0)
                    {
                        (supplier ? purchases : sales).Add(new LegacyTxRow(date, bookInfo.Name, bookInfo.Code,
                            string.IsNullOrEmpty(note) ? (supplier ? "매입(금액만)" : "매출(금액만)") : note,
                            "", "", "", "", 1m, sent, sent, supplier ? "매입(금액만)" : "매출(금액만)", "m" + serial, "", ""));
                    }
                    else
                    {
                        (supplier ? payments : collections).Add(new LegacyPaymentRow(date, bookInfo.Name, bookInfo.Code, -sent, note, serial));
                    }
                }
            }
        }
    }

    /// <summary>사업자의 첫 실제 거래일(1901년 이후 가장 이른 전표 날짜). 사업자별로 한 번만 조회한다.</summary>
    private System.DateTime? FirstRealDate(SqlConnection cn, int g)
    {
        // Null results are cached too, so a group without real slips is queried only once.
        if (_firstReal.TryGetValue(g, out var cached))
        {
            return cached;
        }
        using var cmd = cn.CreateCommand();
        // Slips dated on or before the cutoff, which hold opening balances, are excluded from the
        // minimum.
        cmd.CommandText = "SELECT MIN([Date]) FROM Slip WHERE GroupId=@g AND [Date] > '1901-01-01'";
        cmd.Parameters.AddWithValue("@g", g);
        var min = cmd.ExecuteScalar();
        // Stores the day-truncated date in the cache and returns it in the same expression.
        return _firstReal[g] = min is DateTime dt ? dt.Date : null;
    }

    /// <summary>거래 방향 판단용: 항목별 매출·매입 품목 줄 수를 센다.</summary>
    private static void CountBookLines(SqlConnection cn, int g, Dictionary<(int, string), BookInfo> books)
    {
        // Adds to the existing counters, so calling this twice for the same group would double the
        // counts.
        using var cmd = cn.CreateCommand();
        cmd.CommandText = @"SELECT s.BookId,
                                   SUM(CASE WHEN sd.IoCode IN (3010005,3010007) THEN 1 ELSE 0 END),
                                   SUM(CASE WHEN sd.IoCode IN (3010002,3010004) THEN 1 ELSE 0 END)
                            FROM SlipDetail sd JOIN Slip s ON s.GroupId=sd.GroupId AND s.SlipId=sd.SlipId
                            WHERE sd.GroupId=@g GROUP BY s.BookId";
        cmd.Parameters.AddWithValue("@g", g);
        cmd.CommandTimeout = 0;
        using var rs = cmd.ExecuteReader();
        while (rs.Read())
        {
            // Results are matched to books of the same group only. A slip without a book is
            // ignored.
            string id = rs.IsDBNull(0) ? "" : (rs.GetValue(0).ToString() ?? "").Trim();
            if (books.TryGetValue((g, id), out var b))
            {
                b.SaleLines += rs.IsDBNull(1) ? 0 : Convert.ToInt32(rs.GetValue(1), CultureInfo.InvariantCulture);
                b.PurchaseLines += rs.IsDBNull(2) ? 0 : Convert.ToInt32(rs.GetValue(2), CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// One sale or purchase detail line. Sale is true for the SaleIoCodes and false for the
    /// purchase codes.
    /// </summary>
    private sealed record DetailLine(bool Sale, string Name, string ItemNo, string Unit, decimal Qty,
        decimal Price, decimal Amount, decimal Vat, string Memo);

    /// <summary>전표번호 → 매출·매입 품목 줄.</summary>
    private static Dictionary<string, List<DetailLine>> ReadDetails(SqlConnection cn, int g)
    {
        var dict = new Dictionary<string, List<DetailLine>>(StringComparer.Ordinal);
        using var cmd = cn.CreateCommand();
        // The LEFT JOIN keeps lines without a matching item, which then have an empty ItemNo.
        // Lines without a SlipId are excluded.
        cmd.CommandText = @"SELECT sd.SlipId, sd.IoCode, sd.ItemName, sd.Unit, sd.Quantity, sd.UnitPrice, sd.Amount, sd.Vat, sd.Bigo, i.ItemNo
                            FROM SlipDetail sd LEFT JOIN Item i ON sd.GroupId=i.GroupId AND sd.ItemId=i.ItemId
                            WHERE sd.GroupId=@g AND sd.IoCode IN (3010005,3010007,3010002,3010004) AND sd.SlipId IS NOT NULL
                            ORDER BY sd.SlipId, sd.SlipDetailId";
        cmd.Parameters.AddWithValue("@g", g);
        cmd.CommandTimeout = 0;
        using var rs = cmd.ExecuteReader();
        // Every other code allowed by the query is a purchase code, so Sale is false for it.
        var saleCodes = SaleIoCodes.Split(',').Select(int.Parse).ToHashSet();
        while (rs.Read())
        {
            string id = Str(rs, "SlipId");
            int io = rs.IsDBNull(rs.GetOrdinal("IoCode")) ? 0 : Convert.ToInt32(rs["IoCode"], CultureInfo.InvariantCulture);
            // Lines keep the SlipDetailId order within each slip.
            if (!dict.TryGetValue(id, out var list)) { dict[id] = list = new List<DetailLine>(); }
            list.Add(new DetailLine(saleCodes.Contains(io), Str(rs, "ItemName"), Str(rs, "ItemNo"),
                Str(rs, "Unit"), Dec(rs, "Quantity"), Dec(rs, "UnitPrice"), Dec(rs, "Amount"),
                Dec(rs, "Vat"), Str(rs, "Bigo")));
        }
        return dict;
    }

    public bool SupportsActivityFilter => true;

    /// <summary>
    /// 기간(비어 있으면 제한 없음) 안에 거래가 있는 거래처 코드 또는 품목번호의 집합.
    /// 품목은 최근 거래일 열이 있을 때만 기간으로 거른다.
    /// </summary>
    public IReadOnlySet<string> GetActiveCodes(LegacyEntity masterEntity, DateTime? from, DateTime? to)
    {
        // Bounds are inclusive and cut to whole days, as in InRange.
        bool In(DateTime p) => (from == null || p >= from.Value.Date) && (to == null || p <= to.Value.Date);
        var set = new HashSet<string>(StringComparer.Ordinal);
        // Partner activity comes from the cached Load rows, so it matches exactly what the
        // migration would bring over.
        if (masterEntity is LegacyEntity.Store or LegacyEntity.Supplier)
        {
            var d = Load();
            // 매출처는 매출·수금·매출 세금계산서, 매입처는 매입·지급·매입 세금계산서로 판단한다.
            foreach (var (Date, PC) in (masterEntity == LegacyEntity.Store
                ? d.Sales.Select(x => (x.Date, x.PartnerCode)).Concat(d.Collections.Select(x => (x.Date, x.PartnerCode)))
                : d.Purchases.Select(x => (x.Date, x.PartnerCode)).Concat(d.Payments.Select(x => (x.Date, x.PartnerCode))))
                .Concat(d.TaxInvoices.Where(t => t.IsSale == (masterEntity == LegacyEntity.Store))
                    .Select(t => (t.Date, t.PartnerCode))))
            {
                // Rows without a partner code are ignored, such as slips whose book is not a
                // normal partner.
                if (In(Date) && PC.Length > 0)
                {
                    set.Add(PC);
                }
            }
        }
        else if (masterEntity == LegacyEntity.Product)
        {
            using var cn = OpenDb();
            using var cmd = cn.CreateCommand();
            // 품목은 최근 거래일(LatestDealDate)로 판단한다.
            string guard = _hasItemLatestDeal
                ? (from == null && to == null ? " AND LatestDealDate IS NOT NULL"
                    : (from != null && to != null ? " AND LatestDealDate >= @from AND LatestDealDate <= @to"
                        : (from != null ? " AND LatestDealDate >= @from" : " AND LatestDealDate <= @to")))
                : ""; // 최근 거래일 값이 없으면 모든 품목을 사용 중으로 본다
            // The guard is empty when no LatestDealDate values exist, so every live product counts
            // as active whatever the period.
            cmd.CommandText = "SELECT DISTINCT ItemNo FROM Item WHERE GroupId=@g AND ISNULL(IsDeleted,0)=0 AND (ItemNo IS NULL OR LEFT(ItemNo,1)<>'*')" + guard;
            cmd.Parameters.AddWithValue("@g", _groupId);
            if (from != null) { cmd.Parameters.AddWithValue("@from", from.Value.Date); }
            if (to != null) { cmd.Parameters.AddWithValue("@to", to.Value.Date); }
            cmd.CommandTimeout = 0;
            using var rs = cmd.ExecuteReader();
            while (rs.Read())
            {
                // Empty or NULL item numbers are never added.
                string no = rs.IsDBNull(0) ? "" : (rs.GetValue(0).ToString() ?? "").Trim();
                if (no.Length > 0) { set.Add(no); }
            }
        }
        return set;
    }

    /// <summary>열 값을 앞뒤 공백을 뺀 문자열로 읽는다(NULL은 빈 문자열).</summary>
    private static string Str(SqlDataReader r, string col)
    {
        // Looks the column up by name, so a missing column throws. Callers select optional columns
        // as NULL to avoid this.
        int i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? "" : (r.GetValue(i).ToString() ?? "").Trim();
    }

    /// <summary>
    /// 숫자만 남긴다(전각 숫자는 ASCII 숫자로 바꾼다).
    /// </summary>
    private static string Digits(string? s) =>
        new(((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray()));

    /// <summary>
    /// Parses through the text with the invariant culture. NULL or unparsable values give 0.
    /// </summary>
    private static decimal Dec(SqlDataReader r, string col)
    {
        int i = r.GetOrdinal(col);
        if (r.IsDBNull(i))
        {
            return 0;
        }
        return decimal.TryParse(r.GetValue(i).ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>1012345670 → 101-23-45670(10자리가 아니면 그대로).</summary>
    private static string FormatBiz(string digits) =>
        digits.Length == 10 ? $"{digits[..3]}-{digits[3..5]}-{digits[5..]}" : digits;

    /// <summary>
    /// Can be called more than once. Only the first call cleans up.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        _disposed = true;
        Cleanup();
    }

    /// <summary>임시 DB 삭제 + 임시 폴더 삭제.</summary>
    private void Cleanup()
    {
        try
        {
            // Closes pooled connections to the temporary database first, so that the drop does not
            // wait on idle sessions.
            SqlConnection.ClearAllPools();
            using var master = new SqlConnection(MasterCs);
            master.Open();
            DropIfExists(master);
        }
        catch
        {
            // 정리 실패는 무시한다
        }
        try
        {
            // Deletes the folder recursively, after the drop has released the database files.
            if (Directory.Exists(_tempDir)) { Directory.Delete(_tempDir, true); }
        }
        catch
        {
            // 정리 실패는 무시한다
        }
    }
}
