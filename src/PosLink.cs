using Microsoft.Data.SqlClient;

namespace JalvaTec;

/// <summary>
/// MSSQL(iampos) 링크.
///
/// PosLink.vb의 C# 이식.
/// POS 서버가 TCP/IP 프로토콜로 열려 있어야 한다(SQL Server 구성 관리자 →
/// SQL Server 네트워크 구성 → TCP/IP 사용).
///
/// 자격 증명은 하드코딩하지 않는다 — 환경설정에서 입력받아 저장한 값을 쓴다.
/// </summary>
internal static class PosLink
{
    /// <summary>
    /// The counter lives only in this process, so restarting the program clears it.
    /// </summary>
    public static bool IsLockedOut => _authFailures >= MaxAuthFailures;
    public static string LockReason => _lockReason;
    public static void ResetLockout() { _authFailures = 0; _lockReason = ""; }

    /* ==================================================================
     * 인증 실패 락아웃.
     *
     * 연속 접속 실패가 쌓이면 MSSQL 서버의 IP 차단 규칙이 이 PC를 차단해,
     * 비밀번호를 맞게 넣어도 들어가지지 않는다.
     *
     * 이 프로그램은 상품 목록이 바뀔 때 POS를 읽으므로 실패가 쌓이기 쉽다.
     * 그래서 연속 실패 2회에서 멈춘다 — 성공하면 0으로 돌아간다.
     * ==================================================================
     */
    internal const int MaxAuthFailures = 2;
    private static int _authFailures;
    private static string _lockReason = "";

    /// <summary>연결 문자열(테스트용 — 비 null이면 DB 설정 대신 이것을 쓴다).</summary>
    internal static string? ConnectionStringForTest = null;

    internal static void RecordAuthFailureForTest() => NoteAuthFailure("테스트");

    private static void NoteAuthFailure(string message)
    {
        _authFailures++;
        _lockReason = $"POS 접속 실패 {_authFailures}회 — {message}";
    }

    public static string BuildConnectionString(AppDb db)
    {
        // When the test string is set, the stored settings are never read.
        if (ConnectionStringForTest is { } known) return known;
        var host = db.GetSetting("pos.server", "").Trim();
        var database = db.GetSetting("pos.database", "").Trim();
        var user = db.GetSetting("pos.user", "").Trim();
        var password = PosSettings.LoadPassword(db);
        return new SqlConnectionStringBuilder
        {
            DataSource = host,
            InitialCatalog = database.Length > 0 ? database : "iampos",
            UserID = user,
            Password = password,
            ConnectTimeout = 8,
            // 내부망의 예전 POS 서버는 암호화 없이 접속한다.
            Encrypt = false,
            TrustServerCertificate = true,
        }.ConnectionString;
    }

    /// <summary>연결 테스트 — 상품 수까지 세어 본다.</summary>
    public static PosSyncResult TestConnection(AppDb db)
    {
        if (IsLockedOut)
            return new PosSyncResult(false, 0, 0, LockedMessage());
        try
        {
            using var cn = new SqlConnection(BuildConnectionString(db));
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "select count(*) from goods";
            var count = Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
            ResetLockout();
            return new PosSyncResult(true, count, 0, $"연결 성공 — POS 상품 {count:N0}개가 보입니다.");
        }
        catch (SqlException ex) { return new PosSyncResult(false, 0, 0, Describe(ex)); }
        catch (Exception ex) { return new PosSyncResult(false, 0, 0, "연결하지 못했습니다: " + ex.Message); }
    }

    /// <summary>
    /// POS 기준 정보 전체를 가져온다 — 상품(goods)과 공급사(supplier).
    /// </summary>
    public static PosSyncResult SyncMasters(AppDb db)
    {
        if (IsLockedOut)
            return new PosSyncResult(false, 0, 0, LockedMessage());
        try
        {
            List<PosItem> items;
            List<PosSupplier> suppliers;
            using (var cn = new SqlConnection(BuildConnectionString(db)))
            {
                cn.Open();
                items = ReadGoods(cn, GoodsColumns(cn));
                suppliers = ReadSuppliers(cn);
            }
            // A full read replaces the stored items and suppliers.
            var n = db.ReplacePosItems(items);
            var m = db.ReplacePosSuppliers(suppliers);
            // The counter is cleared only after the reads and writes succeed. Errors that are not
            // SqlException leave it unchanged.
            ResetLockout();
            // POS가 단종시킨 상품의 저울 코드 매핑을 푼다 — 안 그러면 상품
            // 프리셋이 단종돼도 저울이 옛날 품목으로 엉뚱하게 매칭된다.
            var scaleUnlinked = PosScale.UnlinkScaleMaps(db);
            var excluded = items.Count(x => x.IsScale || x.IsRetired);
            return new PosSyncResult(true, n, m,
                $"POS에서 상품 {n:N0}개 · 공급사 {m:N0}곳을 읽어 왔습니다." +
                (excluded > 0 ? $"\n저울 상품·사용 안 함 상품 {excluded:N0}개는 품목 연결 후보에서 뺍니다." : "") +
                (scaleUnlinked > 0 ? $"\n저울 코드에 연결돼 있던 {scaleUnlinked:N0}건은 연결을 풀었습니다." : ""));
        }
        catch (SqlException ex) { return new PosSyncResult(false, 0, 0, Describe(ex)); }
        catch (Exception ex) { return new PosSyncResult(false, 0, 0, "읽어 오지 못했습니다: " + ex.Message); }
    }

    /// <summary>
    /// 바뀐 상품만 다시 받아 옵니다.
    ///
    /// 마지막으로 받은 시각보다 이틀 전부터 고침·수정된 것을 다시 받아 옵니다 —
    /// 두 시각 사이의 경계·시계 차이를 메우려는 여유다. 같은 코드를 다시
    /// 받아도 덮어쓰기 때문에 탈이 없다.
    /// </summary>
    public static PosSyncResult SyncChangedItems(AppDb db, out List<string> newBarcodes)
    {
        newBarcodes = new List<string>();
        if (IsLockedOut)
            return new PosSyncResult(false, 0, 0, LockedMessage());

        // A missing or unparseable stamp falls back to a full read.
        if (!DateTime.TryParse(db.GetPosMasterSyncedAt(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var since))
            return SyncMasters(db);                       // 기준 시각이 없으면 전체를 읽는다

        try
        {
            List<PosItem> items;
            List<PosSupplier> suppliers;
            int n;
            using (var cn = new SqlConnection(BuildConnectionString(db)))
            {
                cn.Open();
                var columns = GoodsColumns(cn);
                // 변경 시각 컬럼: 고친 날짜와 수정 날짜를 함께 본다.
                var changeCol = new[] { "goods_rdate", "goods_edate" }.Where(columns.Contains).ToList();
                if (changeCol.Count == 0)
                {
                    // Closed before falling back, because SyncMasters opens its own connection.
                    cn.Close();
                    return SyncMasters(db);                // 변경 시각 컬럼을 모르면 전체를 읽는다
                }
                // Reads from midnight two days before the stored stamp. A stamp taken at 14:30 on
                // the 10th reads from 00:00 on the 8th. A row matches if either change column is
                // on or after that time.
                var changed = (string.Join(" or ", changeCol.Select(c => c + " >= @since")),
                               since.Date.AddDays(-2));
                items = ReadGoods(cn, columns, changed);
                suppliers = ReadSuppliers(cn);             // 공급사는 애초에 많지 않다
            }

            // 새 상품을 먼저 가른다 - 기존 것은 이미 장부에 들어가 있으므로 알림 대상이 아니다
            var known = db.GetPosBarcodes();
            // Taken before the upsert, because afterwards every barcode would already be known.
            // Barcodes are trimmed, blanks are skipped and duplicates are dropped.
            newBarcodes = items.Select(x => x.Barcode.Trim())
                               .Where(b => b.Length > 0 && !known.Contains(b))
                               .Distinct()
                               .ToList();

            // A partial read must be upserted. Replacing with it would drop every item that did
            // not change. Suppliers are read in full each time, so replacing them is sound.
            n = db.UpsertPosItems(items);
            db.ReplacePosSuppliers(suppliers);
            ResetLockout();
            var scaleUnlinked = PosScale.UnlinkScaleMaps(db);
            return new PosSyncResult(true, n, suppliers.Count,
                $"포스에서 새 상품 {newBarcodes.Count:N0}개 · 바뀐 상품 {Math.Max(0, n - newBarcodes.Count):N0}개를 받았습니다." +
                (scaleUnlinked > 0 ? $"\n저울 코드에 연결돼 있던 {scaleUnlinked:N0}건은 연결을 풀었습니다." : ""));
        }
        catch (SqlException ex) { return new PosSyncResult(false, 0, 0, Describe(ex)); }
        catch (Exception ex) { return new PosSyncResult(false, 0, 0, "읽어 오지 못했습니다: " + ex.Message); }
    }

    private static List<PosItem> ReadGoods(SqlConnection cn, HashSet<string> columns,
        (string Sql, DateTime Since)? changed = null)
    {
        var lastBuyCol = FindLastBuyColumn(columns);
        // A missing optional column is selected as SQL null so that ordinals 7 to 10 stay fixed.
        // If the column list could not be read, all of them become null.
        var type = columns.Contains("goods_stype") ? "goods_stype" : "null";
        var spec = columns.Contains("goods_sspec") ? "rtrim(goods_sspec)" : "null";
        var tax = columns.Contains("goods_tax") ? "goods_tax" : "null";

        var items = new List<PosItem>();
        using var cmd = cn.CreateCommand();
        // The reader reads by position, and the PosItem arguments are in a different order than
        // the columns (ordinal 9 is passed fourth). Keep the select list, the ordinals and the
        // constructor in step.
        cmd.CommandText = $@"select rtrim(goods_bcode), goods_code, rtrim(goods_name), goods_bprice, goods_sprice, goods_sup, goods_status,
       {(lastBuyCol.Length > 0 ? lastBuyCol : "null")}, {type}, {spec}, {tax}
from goods where goods_bcode is not null and rtrim(goods_bcode) <> ''" +
            (changed is { } c ? " and (" + c.Sql + ")" : "");
        // Only the cut-off time is a parameter. Column names come from a fixed list filtered by
        // the schema, so only those names are spliced into the SQL.
        if (changed is { } ch)
            cmd.Parameters.AddWithValue("@since", ch.Since);
        cmd.CommandTimeout = 60;
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            items.Add(new PosItem(
                r.GetString(0),
                Convert.ToInt64(r.GetValue(1), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(2) ? "" : r.GetString(2),
                r.IsDBNull(9) ? "" : Convert.ToString(r.GetValue(9), System.Globalization.CultureInfo.InvariantCulture) ?? "",
                r.IsDBNull(5) ? 0 : Convert.ToInt64(r.GetValue(5), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(3) ? 0m : Convert.ToDecimal(r.GetValue(3), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(7) ? "" : NormalizeDate(r.GetValue(7)),
                r.IsDBNull(8) ? 0 : Convert.ToInt32(r.GetValue(8), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(10) ? -1 : Convert.ToInt32(r.GetValue(10), System.Globalization.CultureInfo.InvariantCulture)));
        }
        return items;
    }

    private static List<PosSupplier> ReadSuppliers(SqlConnection cn)
    {
        var list = new List<PosSupplier>();
        using var cmd = cn.CreateCommand();
        // POS 기준 사업자등록번호(sup_bzno)도 읽는다 — 이름과 달리 이쪽은 맞춤법이
        // 흔들리지 않아, 어떤 장부 공급사인지 잡는 데 쓸 수 있다.
        cmd.CommandText = "select sup_code, rtrim(sup_bzname), rtrim(isnull(sup_bzno,'')) from supplier";
        cmd.CommandTimeout = 60;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PosSupplier(
                Convert.ToInt64(r.GetValue(0), System.Globalization.CultureInfo.InvariantCulture),
                r.IsDBNull(1) ? "" : r.GetString(1),
                r.IsDBNull(2) ? "" : r.GetString(2)));
        return list;
    }

    private static HashSet<string> GoodsColumns(SqlConnection cn)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var cmd = cn.CreateCommand();
            // If this fails, the set stays empty. Only the core columns are read then, and a
            // change sync falls back to a full read.
            cmd.CommandText = "select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_NAME = 'goods'";
            cmd.CommandTimeout = 15;
            using var r = cmd.ExecuteReader();
            while (r.Read()) columns.Add(r.GetString(0));
        }
        catch (SqlException)
        {
            // 컬럼 목록을 못 읽어도 핵심 컬럼은 기본 이름을 쓴다.
        }
        return columns;
    }

    internal static string FindLastBuyColumn(ICollection<string> columns)
    {
        // 실제 POS goods 테이블의 최근입고일 컬럼은 goods_purdate다.
        // 컬럼 목록을 읽을 수 있으면 먼저 바로 찾아 쓴다 — 일반 패턴 순회보다 정확하다.
        if (columns.Contains("goods_purdate")) return "goods_purdate";
        // Patterns are tried in order. Underscores are removed first, so a column named last_buy
        // matches "lastbuy". Returns "" when nothing matches, and the caller then selects null.
        var patterns = new[] { "purdate", "buydate", "lastbuy", "bdate" };
        foreach (var pattern in patterns)
        {
            // 최근입고일만 — "바로 전 단가"(goods_bpricen)처럼 앞 글자가 닮은 것을 잡지 않도록.
            var found = columns.FirstOrDefault(c =>
                c.Replace("_", "").Contains(pattern, StringComparison.OrdinalIgnoreCase) &&
                !c.Contains("price", StringComparison.OrdinalIgnoreCase));
            if (found is not null) return found;
        }
        return "";
    }

    /// <summary>datetime(실제 값은 2019-03-26 12:03:00) / int(20190326) / 문자열 → yyyy-MM-dd.</summary>
    private static string NormalizeDate(object value)
    {
        // Dates in 1900 or earlier come back as an empty string instead of a date.
        if (value is DateTime d)
            return d.Year <= 1900 ? "" : d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        var text = (Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "").Trim();
        if (text.Length == 0) return "";
        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed.Year <= 1900 ? "" : parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

        // 숫자만 남겨 8자리(yyyymmdd) 해석.
        var digits = new string(text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        // Only the first eight digits are used. An int of 20190326 gives "2019-03-26".
        if (digits.Length >= 8 &&
            DateTime.TryParseExact(digits[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var ymd))
            return ymd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        return "";
    }

    /// <summary>시작할 때 조용히 POS 상품을 가져온다. 설정이 없거나 잠겨 있으면 아무 일도 않는다.</summary>
    public static void AutoSyncOnStartup(AppDb db)
    {
        // Lockout is checked before the task starts, so a locked program makes no background login
        // attempt.
        if (!PosSettings.IsEnabled(db) || !PosSettings.IsConfigured(db) || !PosSettings.AutoSync(db)) return;
        if (IsLockedOut) return;
        // 네트워크가 없으면 UI가 느려지지 않도록 뒤에서 돌린다.
        _ = Task.Run(() =>
        {
            // SyncMasters returns its errors instead of throwing, and the result is discarded.
            // This catch only covers anything that escapes it.
            try { SyncMasters(db); }
            catch (Exception)
            {
                // 시작 시 자동 동기화는 경고창을 띄우지 않고 조용히 넘긴다.
            }
        });
    }

    private static string LockedMessage() =>
        LockReason + "\n\n연속 실패가 쌓이면 포스 서버가 이 컴퓨터의 접속을 막아 버립니다(5회).\n" +
        "환경설정에서 아이디·비밀번호를 확인해 다시 저장한 뒤 시도하세요.";

    /// <summary>
    /// Describing an auth error also counts it, so call this once per exception or one failure is
    /// counted twice.
    /// </summary>
    private static string Describe(SqlException ex) => DescribeForSend(ex);

    internal static string DescribeForSend(SqlException ex)
    {
        switch (ex.Number)
        {
            case 18456 or 4060 or 18452:
                NoteAuthFailure("아이디 또는 비밀번호가 맞지 않습니다");
                // The failure is counted before the check, so with MaxAuthFailures at 2 the first
                // bad login reports one try left and the second returns the lockout message.
                return _authFailures >= MaxAuthFailures
                    ? LockedMessage()
                    : $"아이디 또는 비밀번호가 맞지 않습니다. (남은 시도 {MaxAuthFailures - _authFailures}회 — 포스 서버가 5회 실패하면 이 컴퓨터를 차단합니다)";
            // Timeouts and network errors return a message but never count toward the lockout;
            // only the three login error numbers above do.
            case -2 or 53 or 10060 or 10061:
                return "포스 서버에 연결하지 못했습니다. 주소·포트가 맞는지, 같은 네트워크인지 확인하세요.";
            default:
                return "포스 연결 오류: " + ex.Message;
        }
    }
}
