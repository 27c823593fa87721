/*
 * Read and write queries over the SQLite store behind the partial AppDb class. They cover
 * per-partner product frequencies, monthly price trends, last trade dates, a running-balance
 * ledger, loading transactions, partner balances and outstanding amounts, remote agent slots and
 * money records. Each public method opens its own connection through Open(), binds values with
 * AddParam and maps the rows into dictionaries, lists or records. Dates are passed as text, so
 * range filters compare strings. GetOutstandingBalance builds on GetPartnerBalance,
 * GetPartnerBalances reuses a cached result while the stamp read by ReadLedgerStamp is unchanged,
 * and the money-record methods run EnsureMoneyExtraColumns before touching their table.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Counts, for one partner and kind, how many item lines named each product since a cutoff,
    /// mapping product id to line count; the query ranks by count and keeps the top rows up to the
    /// limit.
    /// </summary>
    public Dictionary<long, int> GetRecentPartnerProductFrequency(TransactionKind kind, long partnerId, int days = 90, int limit = 200)
    {
        // A partner id of zero or below returns an empty map without opening a connection.
        if (partnerId <= 0) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select ti.product_id, count(*) as freq
            from transaction_items ti
            join transactions t on t.id=ti.transaction_id
            where t.kind=@kind and t.partner_id=@partner_id
              and t.tx_date >= @cutoff and ti.product_id is not null and ti.quantity > 0
            group by ti.product_id
            order by freq desc
            limit @limit
            """;
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId);
        // Days below 1 count as 1, and the cutoff is inclusive (>=); with days = 90 the cutoff is
        // the yyyy-MM-dd text of the date 90 days before today, which sorts the same way as the
        // dates themselves.
        AddParam(cmd, "@cutoff", DateTime.Today.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The limit is clamped to 1..2000, so 0 yields at most one row and 5000 yields at most
        // 2000.
        AddParam(cmd, "@limit", Math.Clamp(limit, 1, 2000));
        var result = new Dictionary<long, int>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Group by leaves one row per product id, so each key is written once.
            result[reader.GetInt64(0)] = reader.GetInt32(1);
        }
        return result;
    }

    /// <summary>
    /// Collects the distinct product ids used on Purchase or Sale lines with a date inside the
    /// inclusive range; lines with no product or a non-positive id are left out.
    /// </summary>
    public HashSet<long> GetTransactedProductIds(DateTime from, DateTime to)
    {
        // Only the date parts are compared; a reversed range returns an empty set without
        // querying.
        if (from.Date > to.Date) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select distinct i.product_id
            from transaction_items i join transactions t on t.id = i.transaction_id
            where t.kind in ('Purchase', 'Sale') and t.tx_date between @from and @to
              and i.product_id is not null and i.product_id > 0
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var ids = new HashSet<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    /// <summary>
    /// Returns every non-empty product name found on any item line, across all kinds and dates,
    /// sorted alphabetically.
    /// </summary>
    public List<string> GetTransactedProductNames()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select distinct product_name from transaction_items where product_name <> '' order by product_name";
        using var reader = cmd.ExecuteReader();
        var names = new List<string>();
        while (reader.Read()) names.Add(reader.GetString(0));
        return names;
    }

    public List<PriceTrendRow> GetProductPriceTrend(string productName, DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Each case expression yields null for lines that do not match its kind or have a price of
        // 0 or less, and the aggregates skip nulls. A month with sale prices 1000 and 1200 and one
        // purchase at 0 gives avg sale 1100, a null purchase average, min 1000 and max 1200.
        cmd.CommandText = """
            select strftime('%Y-%m', t.tx_date) as ym,
                   avg(case when t.kind='Sale' and i.unit_price>0 then i.unit_price end),
                   avg(case when t.kind='Purchase' and i.unit_price>0 then i.unit_price end),
                   min(case when t.kind='Sale' and i.unit_price>0 then i.unit_price end),
                   max(case when t.kind='Sale' and i.unit_price>0 then i.unit_price end)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where i.product_name = @name and t.tx_date between @from and @to
            group by ym order by ym
            """;
        // The product is matched by exact name, not by id, and rows are grouped by the yyyy-MM
        // month from strftime.
        AddParam(cmd, "@name", productName);
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var rows = new List<PriceTrendRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new PriceTrendRow(
                reader.GetString(0),
                Dec(reader.GetValue(1)),
                Dec(reader.GetValue(2)),
                Dec(reader.GetValue(3)),
                Dec(reader.GetValue(4))));
        }
        return rows;
    }

    // Most recent trade date per partner for a given kind within the range.
    public Dictionary<long, DateTime> GetLastTradeDates(TransactionKind kind, DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // max() over the date text picks the latest date per partner, because the text sorts in
        // date order.
        cmd.CommandText = "select partner_id, max(tx_date) from transactions where kind = @kind and tx_date between @from and @to group by partner_id";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<long, DateTime>();
        while (reader.Read())
        {
            // Null dates and text that does not parse are skipped instead of throwing, so such a
            // partner is missing from the result.
            if (reader.IsDBNull(1)) continue;
            if (DateTime.TryParse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
            {
                result[reader.GetInt64(0)] = when;
            }
        }
        return result;
    }

    // Running-balance ledger. Purchase (+), Sale (-).
    // `kind == null` = all kinds.
    public List<LedgerRow> GetLedgerRows(TransactionKind? kind, long? partnerId, DateTime from, DateTime to, int? limit = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        var conditions = new List<string>();
        if (kind != null) conditions.Add("t.kind = @kind");
        // Null and 0 both leave out the partner filter, so either one means all partners.
        if (partnerId.GetValueOrDefault() != 0) conditions.Add("t.partner_id = @partner_id");
        conditions.Add("t.tx_date between @from and @to");
        // When the limit is positive, the inner query keeps the newest N transactions; the outer
        // query then sorts them oldest first so the balance can build up in date order. A null or
        // non-positive limit returns the whole range.
        var limitClause = limit is > 0 ? $"\n            limit {limit.Value}" : "";
        // The left join to items keeps transactions without lines, with total 0 and empty names.
        // Taxable sums amounts where LineVatKindSql equals 1, tax sums LineVatTaxSql, and
        // charge_tax sums vat_tax on lines with vat_kind 3.
        cmd.CommandText = $"""
            select * from (select t.id, t.tx_date, t.kind, p.name,
                   coalesce(group_concat(i.product_name, ', '), '') as names,
                   count(i.id) as item_count,
                   coalesce(sum(i.quantity), 0) as quantity,
                   coalesce(sum(i.amount), 0) as total,
                   t.memo,
                   coalesce(sum(case when {LineVatKindSql} = 1 then i.amount end), 0) as taxable,
                   coalesce(sum({LineVatTaxSql}), 0) as tax,
                   coalesce(sum(case when i.vat_kind = 3 then i.vat_tax end), 0) as charge_tax
            from transactions t
            join partners p on p.id = t.partner_id
            left join transaction_items i on i.transaction_id = t.id
            left join products pr on pr.id = i.product_id
            where {string.Join(" and ", conditions)}
            group by t.tx_date, t.id
            order by t.tx_date desc, t.id desc{limitClause}
            ) order by tx_date, id
            """;
        // @kind and @partner_id are always bound, as empty text and 0, even when their conditions
        // were not added to the query.
        AddParam(cmd, "@kind", kind?.ToString() ?? "");
        AddParam(cmd, "@partner_id", partnerId ?? 0);
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

        using var reader = cmd.ExecuteReader();
        var rows = new List<LedgerRow>();
        // The balance starts at zero and is added to in read order, oldest first, so it covers
        // only the rows returned by this range and limit. Rows are returned newest first.
        var runningBalance = 0m;
        while (reader.Read())
        {
            var rowKind = Enum.Parse<TransactionKind>(reader.GetString(2));
            var total = reader.GetDecimal(7);
            // Purchases add their total and every other kind subtracts it; a purchase of 10000
            // followed by a sale of 4000 gives balances of 10000 and then 6000.
            runningBalance += rowKind == TransactionKind.Purchase ? total : -total;

            var names = reader.GetString(4);
            var itemCount = reader.GetInt32(5);
            // With more than one item, the label is the text before the first comma followed by
            // the remaining count; three items "A, B, C" become "A 외 2건".
            var itemNames = itemCount > 1 ? $"{names.Split(',')[0]} 외 {itemCount - 1}건" : names;

            var taxableAmount = reader.GetDecimal(9);
            var tax = reader.GetDecimal(10);
            rows.Add(new LedgerRow(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture), rowKind, reader.GetString(3),
                itemNames, reader.GetDecimal(6),
                total - tax, tax, total,
                runningBalance, reader.GetString(8), taxableAmount, reader.GetDecimal(11)));
        }
        // Reversing the list after the loop leaves each row with the balance it received in
        // oldest-first order.
        rows.Reverse();
        return rows;
    }

    /// <summary>
    /// Reads one transaction with its lines outside any database transaction; an unknown id returns
    /// null.
    /// </summary>
    public TransactionDraft? GetTransaction(long id)
    {
        using var db = Open();
        return ReadTransaction(db, null, id);
    }

    public Dictionary<long, decimal> GetTransactionTotals(IEnumerable<long> ids)
    {
        // Ids of zero or below and duplicates are dropped, so a list holding only such ids returns
        // an empty map without opening a connection.
        var unique = ids.Where(id => id > 0).Distinct().ToArray();
        var totals = new Dictionary<long, decimal>(unique.Length);
        if (unique.Length == 0) return totals;

        using var db = Open();
        // Ids go into the IN list in batches of 500, so 1200 ids run three queries of 500, 500 and
        // 200.
        for (var offset = 0; offset < unique.Length; offset += 500)
        {
            var batch = unique.Skip(offset).Take(500).ToArray();
            using var cmd = db.CreateCommand();
            // The left join gives 0 to transactions without items, and ids with no matching
            // transaction are simply absent from the map.
            cmd.CommandText = $"""
                select t.id, coalesce(sum(i.amount), 0)
                from transactions t
                left join transaction_items i on i.transaction_id = t.id
                where t.id in ({string.Join(",", batch)})
                group by t.id
                """;
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) totals[reader.GetInt64(0)] = reader.GetDecimal(1);
        }
        return totals;
    }

    /// <summary>
    /// Reads the header row, then the item lines, over the given connection, attaching the optional
    /// transaction to both commands; the same list object is handed to the draft first and filled
    /// afterwards.
    /// </summary>
    private static TransactionDraft? ReadTransaction(SqliteConnection db, SqliteTransaction? tx, long id)
    {
        using (var select = db.CreateCommand())
        {
            select.Transaction = tx;
            select.CommandText = """
                select t.id, t.tx_date, t.kind, t.partner_id, p.name, t.memo
                from transactions t
                join partners p on p.id = t.partner_id
                where t.id = @id
                """;
            AddParam(select, "@id", id);
            using var reader = select.ExecuteReader();
            // A missing header returns null before any line query runs.
            if (!reader.Read()) return null;

            var lines = new List<TransactionLine>();
            var draft = new TransactionDraft(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                Enum.Parse<TransactionKind>(reader.GetString(2)),
                reader.GetInt64(3), reader.GetString(4), reader.GetString(5), lines);
            // The header reader is closed before the line command is created and run.
            reader.Close();

            using var lineCommand = db.CreateCommand();
            lineCommand.Transaction = tx;
            // Coalesce turns null product ids, update times, source item ids, shippers and corners
            // into 0 or empty text. manual_unit_cost stays nullable and maps to a null decimal,
            // and lines come back in id order.
            lineCommand.CommandText = """
                select coalesce(product_id, 0), product_code, product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
                       commission_vendor_id, commission_rate, commission_amount, coalesce(updated_at, ''), coalesce(source_purchase_item_id, 0),
                       coalesce(shipper, ''), coalesce(corner, ''), manual_unit_cost
                from transaction_items
                where transaction_id = @id
                order by id
                """;
            AddParam(lineCommand, "@id", id);
            using var lineReader = lineCommand.ExecuteReader();
            while (lineReader.Read())
            {
                lines.Add(new TransactionLine(
                    lineReader.GetInt64(0), lineReader.GetString(1), lineReader.GetString(2), lineReader.GetString(3), lineReader.GetString(4), lineReader.GetString(5),
                    lineReader.GetDecimal(6), lineReader.GetDecimal(7), lineReader.GetDecimal(8), lineReader.GetString(9), lineReader.GetString(10),
                    lineReader.GetInt64(11), lineReader.GetDecimal(12), lineReader.GetDecimal(13), lineReader.GetString(14), lineReader.GetInt64(15),
                    lineReader.GetString(16), lineReader.GetString(17), lineReader.IsDBNull(18) ? (decimal?)null : lineReader.GetDecimal(18)));
            }
            return draft;
        }
    }

    /// <summary>
    /// Sales add their item amounts and every other kind subtracts them; only transactions with
    /// item lines count, because of the inner join. A 50000 sale and a 20000 purchase give 30000.
    /// </summary>
    public decimal GetPartnerBalance(long partnerId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select coalesce(sum(case when t.kind='Sale' then i.amount else -i.amount end), 0)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where t.partner_id = @partner_id
            """;
        AddParam(cmd, "@partner_id", partnerId);
        return Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // Trading balance (sales = AR, purchases = AP) minus cash collected (수금) or paid (지급).
    // `receivable = true` → what the partner still owes us.
    public decimal GetOutstandingBalance(long partnerId, bool receivable)
    {
        // GetPartnerBalance opens and closes its own connection before this method opens a second
        // one.
        var trading = GetPartnerBalance(partnerId);
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select coalesce(sum(amount), 0) from payments where partner_id = @partner_id and kind = @kind";
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@kind", receivable ? "수금" : "지급");
        var paid = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        // With a trading balance of 30000 and 10000 in 수금 payments, the receivable result is
        // 20000; the payable result is -30000 minus the 지급 total.
        return (receivable ? trading : -trading) - paid;
    }

    /// <summary>
    /// Sums payment amounts per partner for one payment kind, which must match exactly.
    /// </summary>
    public Dictionary<long, decimal> GetPaymentTotals(string kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select partner_id, coalesce(sum(amount), 0) from payments where kind = @kind group by partner_id";
        AddParam(cmd, "@kind", kind);
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<long, decimal>();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetDecimal(1);
        return result;
    }

    /// <summary>
    /// Gives the same per-partner figure as GetPartnerBalance for every partner that has item
    /// lines, from one grouped query.
    /// </summary>
    public Dictionary<long, decimal> GetPartnerBalances()
    {
        using var db = Open();
        var stamp = ReadLedgerStamp(db);
        // The cache field is read into a local once, so the stamp check and the returned data come
        // from the same instance.
        var cached = _partnerBalanceCache;
        // The query runs only when there is no cache yet or when the stamp has changed since the
        // cache was built.
        if (cached is null || cached.Stamp != stamp)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                select t.partner_id,
                       coalesce(sum(case when t.kind='Sale' then i.amount else -i.amount end), 0)
                from transactions t
                join transaction_items i on i.transaction_id = t.id
                group by t.partner_id
                """;
            using var reader = cmd.ExecuteReader();
            var result = new Dictionary<long, decimal>();
            while (reader.Read())
            {
                result[reader.GetInt64(0)] = reader.GetDecimal(1);
            }
            cached = new(stamp, result);
            _partnerBalanceCache = cached;
        }
        // Callers receive a copy, so changes they make to it do not reach the cached dictionary.
        return new Dictionary<long, decimal>(cached.Value);
    }

    /// <summary>
    /// Latest transaction date per partner over all kinds; unlike GetLastTradeDates, it parses with
    /// DateTime.Parse, so text that does not parse throws.
    /// </summary>
    public Dictionary<long, DateTime> GetLastTransactionDates(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select partner_id, max(tx_date)
            from transactions
            where tx_date between @from and @to
            group by partner_id
            """;
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<long, DateTime>();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
        }
        return result;
    }

    /// <summary>
    /// Upserts the agent keyed on slot_no; an existing slot has its name, remote id, status and
    /// time replaced.
    /// </summary>
    public void SaveRemoteAgent(RemoteAgent agent)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            insert into remote_agents(slot_no, name, remote_id, status, updated_at)
            values(@slot_no, @name, @remote_id, @status, @updated_at)
            on conflict(slot_no) do update set
                name=excluded.name,
                remote_id=excluded.remote_id,
                status=excluded.status,
                updated_at=excluded.updated_at
            """;
        AddParam(cmd, "@slot_no", agent.SlotNo);
        AddParam(cmd, "@name", agent.Name);
        AddParam(cmd, "@remote_id", agent.RemoteId);
        AddParam(cmd, "@status", agent.Status);
        // The time is stored to the second as text, in a form the reader below parses back.
        AddParam(cmd, "@updated_at", agent.UpdatedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns every agent slot in slot order, parsing the stored time text back into a DateTime.
    /// </summary>
    public List<RemoteAgent> GetRemoteAgents()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select slot_no, name, remote_id, status, updated_at from remote_agents order by slot_no";
        using var reader = cmd.ExecuteReader();
        var result = new List<RemoteAgent>();
        while (reader.Read())
        {
            result.Add(new RemoteAgent(
                reader.GetInt32(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture)));
        }
        return result;
    }

    /// <summary>
    /// Adds four columns to money_records if they are missing, with non-null defaults so older rows
    /// read back as empty text or 0.
    /// </summary>
    private static void EnsureMoneyExtraColumns(SqliteConnection db)
    {
        EnsureColumn(db, "money_records", "vat_class", "text not null default ''");
        EnsureColumn(db, "money_records", "foreign_currency", "text not null default ''");
        EnsureColumn(db, "money_records", "foreign_amount", "real not null default 0");
        EnsureColumn(db, "money_records", "evidence_path", "text not null default ''");
    }

    public long SaveMoneyRecord(MoneyRecord record)
    {
        // The writability check and the column check both run before the insert or update is
        // built.
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureMoneyExtraColumns(db);
        using var cmd = db.CreateCommand();
        // Id 0 inserts and returns the new row id; any other id updates that row and returns the
        // id through select @id, even when no row matched.
        if (record.Id == 0)
        {
            cmd.CommandText = """
                insert into money_records(kind, record_date, category, partner_name, amount, payment_method, memo, vat_class, foreign_currency, foreign_amount, evidence_path)
                values(@kind, @date, @category, @partner, @amount, @method, @memo, @vat, @cur, @fx, @evidence);
                select last_insert_rowid();
                """;
        }
        else
        {
            cmd.CommandText = """
                update money_records
                set kind=@kind, record_date=@date, category=@category, partner_name=@partner,
                    amount=@amount, payment_method=@method, memo=@memo,
                    vat_class=@vat, foreign_currency=@cur, foreign_amount=@fx, evidence_path=@evidence
                where id=@id;
                select @id;
                """;
            // @id is bound only on the update path, because the insert text does not use it.
            AddParam(cmd, "@id", record.Id);
        }
        AddParam(cmd, "@vat", record.VatClass);
        AddParam(cmd, "@cur", record.Currency);
        AddParam(cmd, "@fx", record.ForeignAmount);
        AddParam(cmd, "@evidence", record.Evidence);
        AddParam(cmd, "@kind", record.Kind);
        AddParam(cmd, "@date", record.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@category", record.Category);
        AddParam(cmd, "@partner", record.PartnerName);
        AddParam(cmd, "@amount", record.Amount);
        AddParam(cmd, "@method", record.PaymentMethod);
        AddParam(cmd, "@memo", record.Memo);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the records of one kind inside the inclusive date range, newest date first and
    /// higher id first within a date.
    /// </summary>
    public List<MoneyRecord> GetMoneyRecords(string kind, DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureMoneyExtraColumns(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select id, kind, record_date, category, partner_name, amount, payment_method, memo, vat_class, foreign_currency, foreign_amount, evidence_path
            from money_records
            where kind=@kind and record_date between @from and @to
            order by record_date desc, id desc
            """;
        AddParam(cmd, "@kind", kind);
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var rows = new List<MoneyRecord>();
        while (reader.Read())
        {
            rows.Add(new MoneyRecord(
                reader.GetInt64(0),
                reader.GetString(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetDecimal(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetString(8),
                reader.GetString(9),
                reader.GetDecimal(10),
                reader.GetString(11)));
        }
        return rows;
    }
}
