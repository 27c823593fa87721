/*
 * Reads open PDA purchase rows from the POS SQL Server table purhht and bundles them into scan
 * sessions. ReadGroups filters by supplier and day, while ReadAllPending takes every day from a
 * start day onward. Unless a test delegate is set, each returns an empty list when the POS is not
 * configured or the link is locked out. After the connection opens, the lockout is reset, each row
 * is parsed by ReadRow and the rows are bundled by Group. SameBarcode is the comparison used when
 * matching receipt lines.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace JalvaTec;

/// <summary>PDA 매입 대기 목록 (purhht). pht_send가 아직 null인 행만.</summary>
internal static class PosPdaInbox
{
    /// <summary>테스트 전용 주입점.</summary>
    internal static Func<long, int, List<PdaGroup>>? ReadForTest;

    /// <summary>바코드는 앞자리 0을 떼고 비교한다(PDA 입력 관행).</summary>
    public static bool SameBarcode(string a, string b)
    {
        // Null becomes empty and whitespace is trimmed. A blank barcode never matches, but two
        // all-zero barcodes do, since both strip to empty.
        string x = (a ?? "").Trim(), y = (b ?? "").Trim();
        if (x.Length == 0 || y.Length == 0) return false;
        return x == y || x.TrimStart('0') == y.TrimStart('0');
    }

    /// <summary>
    /// Yields the year, month and day digits as one integer, so later days compare larger.
    /// </summary>
    public static int DayOf(DateTime date) => int.Parse(date.ToString("yyyyMMdd", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    public static List<PdaGroup> ReadGroups(AppDb db, long supplierCode, int day)
    {
        // When set, the delegate replaces the whole read, including the supplier and configuration
        // checks.
        if (ReadForTest != null) return ReadForTest(supplierCode, day);
        // A non-positive supplier code returns empty without connecting.
        if (supplierCode <= 0 || !PosSettings.IsConfigured(db) || PosLink.IsLockedOut) return new List<PdaGroup>();
        using var cn = new SqlConnection(PosLink.BuildConnectionString(db));
        cn.Open();
        // The lockout is cleared only after Open succeeds; if Open throws, the exception
        // propagates and nothing is reset.
        PosLink.ResetLockout();
        using var cmd = cn.CreateCommand();
        // Only unsent rows that have an employee and a nonzero time are read, in Seq order; nolock
        // allows uncommitted rows.
        cmd.CommandText = @"select pht_seq, pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice, pht_day, pht_time, pht_emp, pht_date
from purhht with (nolock)
where pht_send is null and pht_supplier = @s and pht_day = @d
  and pht_emp is not null and isnull(pht_time, 0) <> 0
order by pht_seq";
        // The parameter is typed Int, so the long supplier code is narrowed to int.
        cmd.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)supplierCode;
        cmd.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = day;
        var rows = new List<PdaRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(ReadRow(r));
        return Group(rows);
    }

    /// <summary>공급사 필터 없이 지정한 날짜 이후의 열린 PDA 매입 리스트(pht_send is null)를 읽는다.
    /// 테스트 전용 주입점.</summary>
    internal static Func<int, List<PdaGroup>>? ReadAllForTest;

    public static List<PdaGroup> ReadAllPending(AppDb db, int sinceDay)
    {
        if (ReadAllForTest != null) return ReadAllForTest(sinceDay);
        if (!PosSettings.IsConfigured(db) || PosLink.IsLockedOut) return new List<PdaGroup>();
        using var cn = new SqlConnection(PosLink.BuildConnectionString(db));
        cn.Open();
        PosLink.ResetLockout();
        using var cmd = cn.CreateCommand();
        // Same filters as ReadGroups but with no supplier condition, and every day from sinceDay
        // onward.
        cmd.CommandText = @"select pht_seq, pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice, pht_day, pht_time, pht_emp, pht_date
from purhht with (nolock)
where pht_send is null and pht_day >= @d and pht_emp is not null and isnull(pht_time, 0) <> 0
order by pht_seq";
        cmd.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = sinceDay;
        var rows = new List<PdaRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(ReadRow(r));
        return Group(rows);
    }

    internal static PdaRow ReadRow(SqlDataReader r)
    {
        long seq = Convert.ToInt64(r.GetValue(0), CultureInfo.InvariantCulture);
        // The column indexes must match the select list of both queries. A null direction defaults
        // to "P", other nulls become 0 or empty, and a null date stays null.
        string inout = r.IsDBNull(1) ? "P" : r.GetString(1).Trim().ToUpperInvariant();
        long supplier = r.IsDBNull(2) ? 0 : Convert.ToInt64(r.GetValue(2), CultureInfo.InvariantCulture);
        string barcode = r.IsDBNull(3) ? "" : r.GetString(3).Trim();
        int qty = r.IsDBNull(4) ? 0 : Convert.ToInt32(r.GetValue(4), CultureInfo.InvariantCulture);
        // The purchase price is read as a double so fractions survive, while the selling price is
        // read as an int.
        double bp = r.IsDBNull(5) ? 0 : Convert.ToDouble(r.GetValue(5), CultureInfo.InvariantCulture);
        int sp = r.IsDBNull(6) ? 0 : Convert.ToInt32(r.GetValue(6), CultureInfo.InvariantCulture);
        int day = r.IsDBNull(7) ? 0 : Convert.ToInt32(r.GetValue(7), CultureInfo.InvariantCulture);
        int time = r.IsDBNull(8) ? 0 : Convert.ToInt32(r.GetValue(8), CultureInfo.InvariantCulture);
        int emp = r.IsDBNull(9) ? 0 : Convert.ToInt32(r.GetValue(9), CultureInfo.InvariantCulture);
        DateTime? date = r.IsDBNull(10) ? null : r.GetDateTime(10);
        return new PdaRow(seq, inout, supplier, barcode, qty, bp, sp, day, time, emp, date);
    }

    /// <summary>
    /// One session is the set of rows sharing supplier, day and time. Emp comes from the first row
    /// in reader order, rows are re-sorted by Seq, and sessions are ordered by Time with ties kept
    /// in order of first appearance.
    /// </summary>
    public static List<PdaGroup> Group(IEnumerable<PdaRow> rows) =>
        rows.GroupBy(r => (r.Supplier, r.Day, r.Time))
            .Select(g => new PdaGroup(g.Key.Supplier, g.Key.Day, g.Key.Time,
                g.First().Emp, g.OrderBy(r => r.Seq).ToList()))
            .OrderBy(g => g.Time).ToList();
}
