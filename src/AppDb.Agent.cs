/*
 * Read-only queries for the shared pad: transaction summaries in a period, and past item prices
 * found by name. Both open their own connection and compare dates as yyyy-MM-dd text inside SQL.
 * Both sort newest first with id as the tiebreak and map each row into a record.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>공유 패드(상담 대리인)가 읽는 거래 목록·품목 단가 — 읽기만 한다.</summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// 기간 안의 전표 요약(최신부터). kind 가 null 이면 매출·매입 모두, partnerId 0 이면 모든 거래처.
    /// cursor(날짜·번호)가 있으면 그 전표보다 뒤(오래된) 것부터 limit 개.
    /// </summary>
    internal List<AgentEntryRow> AgentEntries(TransactionKind? kind, long partnerId, DateTime from, DateTime to,
        int limit, (string Date, long Id)? cursor)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Dates compare as text, which orders correctly in this fixed format; between includes
        // both ends.
        var conditions = new List<string> { "t.tx_date between @from and @to" };
        if (kind != null) conditions.Add("t.kind = @kind");
        if (partnerId != 0) conditions.Add("t.partner_id = @partner_id");
        // Keyset cursor: only rows strictly older than the given (date, id) in the same desc
        // order. Passing the last row of one page yields the next page with no overlap or gap,
        // even when many rows share a date.
        if (cursor != null) conditions.Add("(t.tx_date < @cursor_date or (t.tx_date = @cursor_date and t.id < @cursor_id))");
        // Each row gets the first item name by item id, the item count and the item sum, which is
        // 0 when there are no items. The left join keeps transactions without a partner, with an
        // empty name.
        cmd.CommandText = $"""
            select t.id, t.tx_date, t.kind, t.partner_id, coalesce(p.name, ''),
                   coalesce((select i.product_name from transaction_items i where i.transaction_id = t.id order by i.id limit 1), ''),
                   (select count(*) from transaction_items i where i.transaction_id = t.id),
                   coalesce((select sum(i.amount) from transaction_items i where i.transaction_id = t.id), 0)
            from transactions t
            left join partners p on p.id = t.partner_id
            where {string.Join(" and ", conditions)}
            order by t.tx_date desc, t.id desc
            limit @limit
            """;
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // All parameters are bound even when their condition is off; unused ones are simply not
        // referenced by the SQL.
        AddParam(cmd, "@kind", kind?.ToString() ?? "");
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@cursor_date", cursor?.Date ?? "");
        AddParam(cmd, "@cursor_id", cursor?.Id ?? 0L);
        // Raised to at least 1, so a limit of 0 or below still returns up to one row.
        AddParam(cmd, "@limit", Math.Max(1, limit));
        var rows = new List<AgentEntryRow>();
        using var r = cmd.ExecuteReader();
        // The stored kind text must match a TransactionKind name, or Enum.Parse throws.
        while (r.Read())
            rows.Add(new AgentEntryRow(r.GetInt64(0), DateTime.Parse(r.GetString(1), CultureInfo.InvariantCulture),
                Enum.Parse<TransactionKind>(r.GetString(2)), r.GetInt64(3), r.GetString(4), r.GetString(5),
                r.GetInt32(6), r.GetDecimal(7)));
        return rows;
    }

    /// <summary>이름에 q 가 든 품목의 지난 거래 단가(최신부터 limit 줄).</summary>
    internal List<AgentPriceRow> AgentItemPrices(TransactionKind kind, string q, DateTime from, DateTime to, int limit)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // instr matches the trimmed q anywhere in the product name, case-sensitively. Rows come
        // newest first and, within one transaction, in item order.
        cmd.CommandText = """
            select t.tx_date, coalesce(p.name, ''), t.id, i.product_name, coalesce(i.origin, ''), coalesce(i.spec, ''),
                   coalesce(i.unit, ''), i.quantity, i.unit_price, i.amount
            from transaction_items i
            join transactions t on t.id = i.transaction_id
            left join partners p on p.id = t.partner_id
            where t.kind = @kind and t.tx_date between @from and @to and instr(i.product_name, @q) > 0
            order by t.tx_date desc, t.id desc, i.id
            limit @limit
            """;
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@q", q.Trim());
        AddParam(cmd, "@limit", Math.Max(1, limit));
        var rows = new List<AgentPriceRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new AgentPriceRow(DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture), r.GetString(1),
                r.GetInt64(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6),
                r.GetDecimal(7), r.GetDecimal(8), r.GetDecimal(9)));
        return rows;
    }
}
