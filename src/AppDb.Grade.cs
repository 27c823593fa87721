/*
 * Finds purchase item lines whose grade is filled but whose shipper is blank, and moves that text
 * from grade to shipper. GradeShipperCandidates lists the grade values to choose from, and
 * MoveGradeToShipper applies the chosen ones.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Value is the trimmed grade; Lines counts item lines, Products counts distinct products;
    /// FirstDate and LastDate are the earliest and latest tx_date.
    /// </summary>
    internal sealed record GradeShipperRow(string Value, int Lines, int Products, string FirstDate, string LastDate);

    public List<GradeShipperRow> GradeShipperCandidates(DateTime? from = null)
    {
        // A product counts once by product_id, or by product_name when the id is 0, because nullif
        // turns 0 into null for coalesce. An empty @from disables the date filter.
        using var db = Open(); using var cmd = db.CreateCommand();
        cmd.CommandText = @"select trim(ti.grade) v, count(*), count(distinct coalesce(nullif(ti.product_id, 0), ti.product_name)), min(t.tx_date), max(t.tx_date)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind = 'Purchase' and trim(coalesce(ti.shipper, '')) = '' and trim(coalesce(ti.grade, '')) <> ''
  and (@from = '' or t.tx_date >= @from)
group by trim(ti.grade)";
        AddParam(cmd, "@from", from is { } f ? D(f) : "");
        var rows = new List<GradeShipperRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) rows.Add(new GradeShipperRow(r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetString(3), r.GetString(4)));
        return rows;
    }

    public int MoveGradeToShipper(IReadOnlyList<string> values, DateTime? from = null)
    {
        // All values run in one transaction, and the affected counts are added up. Matching is on
        // the trimmed grade, so value A also moves a stored ' A '. Only blank shippers qualify, so
        // a rerun moves nothing that was already moved.
        using var db = Open(); using var tx = db.BeginTransaction();
        int affected = 0; 
        foreach (var value in values)
        {
            using var cmd = db.CreateCommand(); cmd.Transaction = tx;
            cmd.CommandText = @"update transaction_items set shipper = trim(grade), grade = ''
where trim(coalesce(shipper, '')) = '' and trim(coalesce(grade, '')) = @v
  and transaction_id in (select id from transactions where kind = 'Purchase' and (@from = '' or tx_date >= @from))";
            AddParam(cmd, "@v", value); AddParam(cmd, "@from", from is { } f ? D(f) : "");
            affected += cmd.ExecuteNonQuery();
        }
        tx.Commit(); return affected;
    }
}
