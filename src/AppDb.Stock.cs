/*
 * Reads and writes stock data: on-hand stock per product built from purchase and sale lines plus
 * manual adjustments, recent purchase and supplier lookups, shared statement tokens, store token
 * lookups and customer orders. Most methods open their own connection through Open and dispose it
 * before returning. Adjustment writes first call AppMode.EnsureWritable and BumpDataVersion, and
 * GetLastPurchaseSuppliers reuses its memo only while DataVersion is unchanged.
 * GetProductLastDates caches unfiltered results against a ledger stamp, while the recent-purchase
 * memo lasts one calendar day and is patched by NoteNewPurchaseInMemo rather than reloaded. Dates
 * written here use invariant yyyy-MM-dd text, so string comparison matches date order.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    public List<StockRow> GetStockRows(string search = "", string category = "", bool onlyMoved = true)
    {
        using var db = Open();
        // Movement totals (purchased, sold, last date) come from GetStockMovements on the same
        // connection, while adjustments are summed per product here so a product with several
        // adjustments gets one net figure.
        var movements = GetStockMovements(db);
        var adjustments = new Dictionary<long, decimal>();
        using (var adjCmd = db.CreateCommand())
        {
            adjCmd.CommandText = "select product_id, sum(quantity) as adjusted from stock_adjustments group by product_id";
            using var adjReader = adjCmd.ExecuteReader();
            while (adjReader.Read())
            {
                adjustments[adjReader.GetInt64(0)] = Dec(adjReader.GetValue(1));
            }
        }
        using var cmd = db.CreateCommand();
        // Only active products are listed, and that one category is always excluded whatever the
        // filters.
        var where = new List<string> { "p.is_active = 1", "p.category <> '부대비용'" };
        if (search.Length > 0) { where.Add("(p.name like @like or p.code like @like)"); }
        if (category.Length > 0) { where.Add("p.category = @category"); }
        cmd.CommandText = "select p.id, p.code, p.name, p.category, p.spec, p.unit\r\nfrom products p\r\nwhere " + string.Join(" and ", where) + """

order by p.name, p.id
""";
        // Both parameters are always bound, but the SQL text references them only when the
        // matching filter was added above.
        AddParam(cmd, "@like", $"%{search}%");
        AddParam(cmd, "@category", category);
        var rows = new List<StockRow>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var productId = reader.GetInt64(0);
            var existsInMovement = movements.TryGetValue(productId, out var movement);
            var existsInAdjustment = adjustments.TryGetValue(productId, out var adjustedQty);
            // With onlyMoved, a product with no movement and no adjustment record is dropped; with
            // onlyMoved false it is still listed, with zero quantities and an empty last date.
            if (onlyMoved && !existsInMovement && !existsInAdjustment)
            {
                continue;
            }
            rows.Add(new StockRow(
                productId,
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                existsInMovement ? movement.Purchased : 0,
                existsInMovement ? movement.Sold : 0,
                existsInAdjustment ? adjustedQty : 0,
                existsInMovement ? movement.LastDate : ""));
        }
        return rows;
    }
    public Dictionary<long, decimal> GetOnHandByProducts(IEnumerable<long> productIds)
    {
        var result = new Dictionary<long, decimal>();
        // Non-positive ids are dropped and duplicates removed, so an empty or all-invalid input
        // returns an empty map without touching the database.
        var ids = productIds.Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0)
        {
            return result;
        }
        // The ids are longs, so the joined list is digits and commas only, e.g. 3,7,12, and is
        // inlined into both IN clauses.
        var idList = string.Join(",", ids);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // On-hand is purchases minus sales plus adjustments; other transaction kinds add 0. For
        // example, purchased 10, sold 3 and adjusted -2 gives 5. A product with no lines and no
        // adjustments has no entry in the result rather than a zero.
        cmd.CommandText = $"""
            select product_id, sum(qty) from (
                select ti.product_id as product_id,
                       sum(case when t.kind = 'Purchase' then ti.quantity
                                when t.kind = 'Sale' then -ti.quantity else 0 end) as qty
                from transaction_items ti
                join transactions t on t.id = ti.transaction_id
                where ti.product_id in ({idList})
                group by ti.product_id
                union all
                select product_id, sum(quantity) as qty
                from stock_adjustments
                where product_id in ({idList})
                group by product_id
            )
            group by product_id
            """;
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = Dec(reader.GetValue(1));
        }
        return result;
    }
    public long SaveStockAdjustment(long productId, DateTime adjDate, decimal quantity, string reason, string memo = "")
    {
        // The writable check and the version bump happen before the insert, so a read-only mode
        // throws before anything changes.
        AppMode.EnsureWritable();
        BumpDataVersion();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // last_insert_rowid runs in the same command on the same connection, so the scalar is the
        // id of the row just inserted.
        cmd.CommandText = """
insert into stock_adjustments(product_id, adj_date, quantity, reason, memo)
values(@pid, @date, @qty, @reason, @memo);
select last_insert_rowid();
""";
        AddParam(cmd, "@pid", productId);
        AddParam(cmd, "@date", adjDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@qty", quantity);
        AddParam(cmd, "@reason", reason);
        AddParam(cmd, "@memo", memo);
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        // The log entry is written after the insert on the same connection and receives the new
        // id.
        LogStockAdjusted(db, id, productId, adjDate, quantity, reason, memo);
        return id;
    }
    public int SaveStockAdjustments(IEnumerable<(long ProductId, decimal Quantity)> items, DateTime adjDate, string reason, string memo = "")
    {
        // The writable check and version bump run even when the filtered list turns out empty and
        // nothing is saved.
        AppMode.EnsureWritable();
        BumpDataVersion();
        // Lines with a non-positive product id or a zero quantity are skipped, and the returned
        // count covers only the rows actually inserted.
        var list = items.Where(x => x.ProductId > 0 && x.Quantity != 0).ToList();
        if (list.Count == 0)
        {
            return 0;
        }
        using var db = Open();
        // All inserts share one transaction; if any insert throws, the transaction is disposed
        // without Commit and none of the rows remain.
        using var tran = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tran;
        cmd.CommandText = """
            insert into stock_adjustments(product_id, adj_date, quantity, reason, memo)
            values(@pid, @date, @qty, @reason, @memo)
            """;
        // The product id and quantity parameters are created once and only their values change per
        // row, while date, reason and memo stay fixed for the whole batch.
        var pPid = cmd.CreateParameter();
        pPid.ParameterName = "@pid";
        cmd.Parameters.Add(pPid);
        var pQty = cmd.CreateParameter();
        pQty.ParameterName = "@qty";
        cmd.Parameters.Add(pQty);
        AddParam(cmd, "@date", adjDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@reason", reason);
        AddParam(cmd, "@memo", memo);
        foreach (var it in list)
        {
            pPid.Value = it.ProductId;
            pQty.Value = it.Quantity;
            cmd.ExecuteNonQuery();
        }
        tran.Commit();
        // A single summary log entry is written after the commit, recording the count rather than
        // each row.
        LogStockAdjustedMany(db, list.Count, adjDate, reason, memo);
        return list.Count;
    }
    public List<StockAdjustment> GetStockAdjustments(long productId, int limit = 100)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, product_id, adj_date, quantity, reason, memo
from stock_adjustments
where product_id = @pid
order by adj_date desc, id desc
limit @limit
""";
        AddParam(cmd, "@pid", productId);
        // The limit is clamped to 1..1000, so 0 becomes 1 and 5000 becomes 1000; rows come newest
        // date first, with higher ids first on the same date.
        AddParam(cmd, "@limit", Math.Clamp(limit, 1, 1000));
        var rows = new List<StockAdjustment>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            rows.Add(new StockAdjustment(
                reader.GetInt64(0),
                reader.GetInt64(1),
                DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                reader.GetDecimal(3),
                reader.GetString(4),
                reader.GetString(5)));
        }
        return rows;
    }
    public Dictionary<long, DateTime> GetRecentPurchaseDates(int sinceDays)
    {
        var memo = _recentPurchaseMemo;
        // The memo is reused only for the same sinceDays on the same calendar day; a different
        // window or a new day reloads, since the since-date moves with today.
        if (memo is not null && memo.SinceDays == sinceDays && memo.Day == DateTime.Today)
        {
            return memo.Map;
        }
        var today = DateTime.Today;
        var since = RecentSince(today, sinceDays);
        // Only purchase lines with positive quantity and nonzero unit price count, the same rules
        // NoteNewPurchaseInMemo applies when patching the memo.
        var map = QueryProductLastDates(TransactionKind.Purchase, positiveQuantityOnly: true, positiveUnitPriceOnly: true, since: since);
        // The since-date is stored with the memo so later saves can tell whether a new purchase
        // falls inside the window.
        _recentPurchaseMemo = new RecentPurchaseMemo(sinceDays, today, since, map);
        return map;
    }
    public Dictionary<long, (string Supplier, DateTime LastDate)> GetLastPurchaseSuppliers()
    {
        var version = DataVersion;
        // The memo is a version-and-map pair and is reused only while DataVersion equals the
        // version recorded when it was built.
        if (_lastSupplierMemo is { Version: var memoVersion } memo && memoVersion == version)
        {
            return memo.Map;
        }
        // Suppliers are looked up over a fixed window of 730 days back from today.
        var since = RecentSince(DateTime.Today, 730);
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select ti.product_id, max(t.tx_date || ' ' || printf('%012d', t.id)), coalesce(p.name, '')
            from transactions t cross join transaction_items ti on ti.transaction_id = t.id
            left join partners p on p.id = t.partner_id
            where t.kind = @kind and t.tx_date >= @since and ti.product_id is not null and ti.quantity > 0
            group by ti.product_id
            """;
        AddParam(cmd, "@kind", TransactionKind.Purchase.ToString());
        AddParam(cmd, "@since", since);
        var map = new Dictionary<long, (string Supplier, DateTime LastDate)>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Only the date part before the space is parsed back; rows whose date text does not
            // parse are left out of the map.
            if (DateTime.TryParse(reader.GetString(1).Split(' ')[0], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                map[reader.GetInt64(0)] = (reader.GetString(2), date);
            }
        }
        // The stored version is the one read before the query, so a save that bumps the version
        // meanwhile makes the next call reload.
        _lastSupplierMemo = (version, map);
        return map;
    }
    private static string RecentSince(DateTime today, int days)
        => today.AddDays(-Math.Max(1, days)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    private void InvalidateRecentPurchaseMemo()
    {
        _recentPurchaseMemo = null;
    }
    // 막 저장한 매입이 조회구간 안이면 날짜만 반영 — 전체표를 다시 읽지 않는다.
    // 인메모리 감각 유지: 값이 들어 있으면 갈지(O(1)), 오늘이 넘어가면 구간이 밀리니 다시 읽는다.
    private void NoteNewPurchaseInMemo(TransactionDraft draft)
    {
        var memo = _recentPurchaseMemo;
        if (memo is null || draft.Kind != TransactionKind.Purchase)
        {
            return;
        }
        var dateText = draft.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Both sides are yyyy-MM-dd text, so ordinal comparison matches date order; a purchase
        // dated before the memo window changes nothing.
        if (string.CompareOrdinal(dateText, memo.Since) < 0)
        {
            return;
        }
        // Reparsing the formatted text drops any time of day, matching the date-only values the
        // query produces.
        var date = DateTime.Parse(dateText, CultureInfo.InvariantCulture);
        Dictionary<long, DateTime>? next = null;
        foreach (var line in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)))
        {
            // These skips match the query filters: a line needs a product id, a positive quantity
            // and a nonzero unit price to count.
            if (line.ProductId == 0 || line.Quantity <= 0 || line.UnitPrice == 0) { continue; }
            // Lookups check the pending copy first, so a product appearing on several lines of one
            // draft is compared against the value already set.
            if ((next ?? memo.Map).TryGetValue(line.ProductId, out var old) && old >= date) { continue; }
            // The map is copied only on the first real change, so readers holding the old map
            // never see it modified.
            next ??= new Dictionary<long, DateTime>(memo.Map);
            next[line.ProductId] = date;
        }
        if (next is not null)
        {
            // 동시 저장이 한 줄씩 잃지 않도록 비교 교체 (마지막만 남는 건 원래도 그랬다)
            Interlocked.CompareExchange(ref _recentPurchaseMemo, memo with { Map = next }, memo);
        }
    }
    public Dictionary<long, DateTime> GetProductLastDates(TransactionKind? kind = null, bool positiveQuantityOnly = false, bool positiveUnitPriceOnly = false, int? sinceDays = null)
    {
        // Any filter, including a since window, bypasses the cache and queries directly.
        var since = sinceDays is int d ? RecentSince(DateTime.Today, d) : "";
        if (kind is not null || positiveQuantityOnly || positiveUnitPriceOnly || since.Length > 0)
        {
            return QueryProductLastDates(kind, positiveQuantityOnly, positiveUnitPriceOnly, since);
        }
        using var db = Open();
        // The unfiltered result is cached against the ledger stamp and rebuilt only when the stamp
        // differs.
        var stamp = ReadLedgerStamp(db);
        var cache = _productLastDatesCache;
        if (cache is null || cache.Stamp != stamp)
        {
            cache = new Cached<Dictionary<long, DateTime>>(stamp, QueryProductLastDates(db, null, false, false, ""));
            _productLastDatesCache = cache;
        }
        // A copy is returned so callers can modify their map without altering the cached one.
        return new Dictionary<long, DateTime>(cache.Value);
    }
    private Dictionary<long, DateTime> QueryProductLastDates(TransactionKind? kind, bool positiveQuantityOnly, bool positiveUnitPriceOnly, string since)
    {
        using var db = Open();
        return QueryProductLastDates(db, kind, positiveQuantityOnly, positiveUnitPriceOnly, since);
    }
    private static Dictionary<long, DateTime> QueryProductLastDates(SqliteConnection db, TransactionKind? kind, bool positiveQuantityOnly, bool positiveUnitPriceOnly, string since)
    {
        var where = new List<string> { "ti.product_id is not null" };
        if (kind is not null)
        {
            where.Add("t.kind = @kind");
        }
        if (since.Length > 0)
        {
            where.Add("t.tx_date >= @since");
        }
        if (positiveQuantityOnly)
        {
            where.Add("ti.quantity > 0");
        }
        if (positiveUnitPriceOnly)
        {
            where.Add("abs(ti.unit_price) > 0");
        }
        // In SQLite a cross join keeps transactions as the outer loop, so with a since filter the
        // scan starts from date-filtered transactions; without one the planner chooses the order.
        var join = since.Length > 0
            ? "from transactions t cross join transaction_items ti on ti.transaction_id = t.id"
            : "from transaction_items ti join transactions t on t.id = ti.transaction_id";
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"""
            select ti.product_id, max(t.tx_date)
            {join}
            where {string.Join(" and ", where)}
            group by ti.product_id
            """;
        // Both parameters are bound even when unused; a null kind binds an empty string that the
        // SQL never reads.
        AddParam(cmd, "@kind", kind?.ToString() ?? "");
        AddParam(cmd, "@since", since);
        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<long, DateTime>();
        while (reader.Read())
        {
            // max(tx_date) is stored date text, parsed back with the invariant culture.
            result[reader.GetInt64(0)] = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture);
        }
        return result;
    }
    public string GetOrCreateStatementToken(long transactionId)
    {
        using var db = Open();
        using (var get = db.CreateCommand())
        {
            get.CommandText = "select token from shared_statements where transaction_id=@id";
            AddParam(get, "@id", transactionId);
            // An existing token for the transaction is returned as is, so repeated calls hand out
            // the same link.
            if (get.ExecuteScalar() is string existing) { return existing; }
        }
        // 16 random bytes become 32 lowercase hex characters.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert into shared_statements(token, transaction_id) values(@token, @id)";
        AddParam(cmd, "@token", token);
        AddParam(cmd, "@id", transactionId);
        cmd.ExecuteNonQuery();
        return token;
    }
    public long? GetSharedTransactionId(string token)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The update returns no rows, so the scalar comes from the select; an unknown token
        // updates nothing and yields null.
        cmd.CommandText = "update shared_statements set view_count = view_count + 1 where token=@token;\r\nselect transaction_id from shared_statements where token=@token;";
        AddParam(cmd, "@token", token);
        var v = cmd.ExecuteScalar();
        return v is null ? null : Convert.ToInt64(v, CultureInfo.InvariantCulture);
    }
    public long? FindStoreIdByOrderToken(string token)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Store tokens are kept in app_settings under keys ending in the store id; the first key
        // whose value matches is used.
        cmd.CommandText = "select key from app_settings where key like 'order_token.store.%' and value=@token";
        AddParam(cmd, "@token", token);
        if (cmd.ExecuteScalar() is not string key) { return null; }
        var parts = key.Split('.');
        // The last dot-separated segment is the id, e.g. order_token.store.15 gives 15; a
        // non-numeric ending gives null.
        return long.TryParse(parts[^1], out var id) ? id : null;
    }
    public long? FindStoreIdByReceivableToken(string token)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Same lookup as FindStoreIdByOrderToken, using the receivable-token key prefix.
        cmd.CommandText = "select key from app_settings where key like 'recv_token.store.%' and value=@token";
        AddParam(cmd, "@token", token);
        if (cmd.ExecuteScalar() is not string key) { return null; }
        var parts = key.Split('.');
        return long.TryParse(parts[^1], out var id) ? id : null;
    }
    public long SaveCustomerOrder(long storeId, string storeName, DateTime orderDate, string contactName, string contactPhone, string rawText)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
insert into customer_orders(store_id, store_name, order_date, contact_name, contact_phone, raw_text)
values(@store_id, @store_name, @date, @name, @phone, @text);
select last_insert_rowid();
""";
        AddParam(cmd, "@store_id", storeId);
        AddParam(cmd, "@store_name", storeName);
        // Only the date part is stored, in the same text form that GetCustomerOrders filters on.
        AddParam(cmd, "@date", orderDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@name", contactName);
        AddParam(cmd, "@phone", contactPhone);
        AddParam(cmd, "@text", rawText);
        // The trailing last_insert_rowid select makes the scalar the new order's id.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    public List<(long Id, long StoreId, string StoreName, DateTime Date, string ContactName, string ContactPhone, string RawText, string Status, string CreatedAt)> GetCustomerOrders(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, store_id, store_name, order_date, contact_name, contact_phone, raw_text, status, created_at
from customer_orders
where order_date between @from and @to
order by id desc
""";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var rows = new List<(long, long, string, DateTime, string, string, string, string, string)>();
        while (reader.Read())
        {
            rows.Add((reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7), reader.GetString(8)));
        }
        return rows;
    }
    public string GetLastCustomerOrderText(long storeId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The highest id is taken as the latest order, regardless of order_date.
        cmd.CommandText = "select raw_text from customer_orders where store_id=@id order by id desc limit 1";
        AddParam(cmd, "@id", storeId);
        // A store with no orders yields an empty string rather than null.
        return cmd.ExecuteScalar() as string ?? "";
    }
    public void UpdateCustomerOrderStatus(long id, string status)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update customer_orders set status=@status where id=@id";
        AddParam(cmd, "@status", status);
        AddParam(cmd, "@id", id);
        // An id with no matching row updates nothing and raises no error.
        cmd.ExecuteNonQuery();
    }
    /// <summary>
    /// Forwards to the three-argument overload with 0 and false.
    /// </summary>
    public void SaveDeliveryOrders(IEnumerable<DeliveryOrderRow> rows) => SaveDeliveryOrders(rows, 0, false);
}
