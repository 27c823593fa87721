/*
 * Returns one product's change history, newest first and capped at limit rows. Stored times are
 * converted to this PC's local time in SQL before they are parsed.
 */
using System.Globalization;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>품목 하나의 변경이력(product_change_logs), 최근 것부터 limit줄. 시각은 이 PC 시각으로 바꿔 돌려준다.</summary>
    public List<ProductChangeLogRow> GetProductChangeLogs(long productId, int limit = 500)
    {
        var rows = new List<ProductChangeLogRow>();
        // An id of zero or below returns an empty list without opening the database.
        if (productId <= 0) return rows;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // id desc breaks ties between changes that share a timestamp, so the order is stable.
        cmd.CommandText = """
            select datetime(changed_at, 'localtime'), source, field_name, old_value, new_value, context
            from product_change_logs
            where product_id = @id
            order by changed_at desc, id desc
            limit @limit
            """;
        AddParam(cmd, "@id", productId);
        AddParam(cmd, "@limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new ProductChangeLogRow(
                DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)));
        return rows;
    }
}
