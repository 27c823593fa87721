/*
 * Stores and reads purchase-order entry data and received delivery documents in SQLite, as part of
 * the AppDb class. Each public method opens its own connection with Open() and runs parameterized
 * SQL. Two read-only queries over transactions (purchase history per partner and recent sales)
 * rank candidate products, while po_lines holds per-day entries keyed by date, partner and
 * product, saved by upsert or deleted once they carry no data. po_sent records one send per date
 * and partner, and later replies find it again by order id. The receive_docs and receive_item_map
 * tables are created lazily, once per AppDb instance, before their first use.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Globalization;

namespace JalvaTec;

/// <summary>AppDb partial — 발주입력 DB.</summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// For one partner, lists each product bought in the last `days` days with the number of
    /// distinct purchase transactions containing it. Two lines of the same product in one
    /// transaction count once. Lines with zero or negative quantity are skipped. The most often
    /// bought products come first, and ties go to the latest purchase date.
    /// </summary>
    public List<(long ProductId, int Times)> GetPoPurchaseHistory(long partnerId, int days = 90,
        DateTime? today = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            select i.product_id, count(distinct t.id) as times, max(t.tx_date) as last_date
            from transactions t join transaction_items i on i.transaction_id = t.id
            where t.partner_id = @p and t.kind = 'Purchase' and t.tx_date >= @from and i.product_id is not null and i.quantity > 0
            group by i.product_id
            order by times desc, last_date desc
            """;
        AddParam(cmd, "@p", partnerId);
        // The window starts `days` before `today`, which defaults to DateTime.Today, and the
        // boundary day itself is included because of >=; callers can pass `today` to pin the
        // reference day.
        AddParam(cmd, "@from", PoDay((today ?? DateTime.Today).AddDays(-days)));
        using var r = cmd.ExecuteReader();
        var list = new List<(long, int)>();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetInt32(1)));
        return list;
    }

    /// <summary>
    /// Ranks products by the number of sale lines (count(*), not distinct transactions or quantity)
    /// in the window; unlike the purchase history, there is no quantity filter.
    /// </summary>
    public List<long> GetPoRecentSaleProducts(int days = 60, DateTime? today = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            """
            select i.product_id from transactions t join transaction_items i on i.transaction_id = t.id
            where t.kind = 'Sale' and t.tx_date >= @from and i.product_id is not null
            group by i.product_id order by count(*) desc
            """;
        AddParam(cmd, "@from", PoDay((today ?? DateTime.Today).AddDays(-days)));
        using var r = cmd.ExecuteReader();
        var list = new List<long>();
        while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    /// <summary>
    /// The returned lines carry date.Date, so callers get no time part even if `date` had one.
    /// </summary>
    public List<PoLine> GetPoLines(DateTime date)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select partner_id, product_id, stock, qty, slot, memo from po_lines where order_date = @d";
        AddParam(cmd, "@d", PoDay(date));
        using var r = cmd.ExecuteReader();
        var list = new List<PoLine>();
        // Stock and qty may be NULL and stay null; slot and memo are read as strings.
        while (r.Read())
            list.Add(new PoLine(date.Date, r.GetInt64(0), r.GetInt64(1),
                r.IsDBNull(2) ? null : Dec(r.GetValue(2)), r.IsDBNull(3) ? null : Dec(r.GetValue(3)),
                r.GetString(4), r.GetString(5)));
        return list;
    }

    /// <summary>
    /// A partner note is stored as a po_lines row with product id 0, no stock or qty and an empty
    /// slot; with "" as the default slot, a note that is blank after PoNoteText makes SavePoLine
    /// delete the row.
    /// </summary>
    public void SavePoNote(DateTime date, long partnerId, string note)
        => SavePoLine(new PoLine(date, partnerId, 0, null, null, "", PoNoteText(note)), "");

    /// <summary>메모를 한 줄로 합치고 StoreWideFavs 글자까지만 남긴다.</summary>
    internal static string PoNoteText(string note)
    {
        // Splits on CR and LF, drops empty pieces, joins them with single spaces and trims, so
        // "a\r\n\r\nb " becomes "a b"; a null note yields an empty string.
        var s = string.Join(" ", (note ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)).Trim();
        // The length is cut in UTF-16 chars, keeping the first StoreWideFavs of them.
        return s.Length <= StoreWideFavs ? s : s[..StoreWideFavs];
    }

    public void SavePoLine(PoLine line, string defaultSlot = "")
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        var slot = PurchaseOrders.NormalizeSlot(line.Slot);
        // A line is empty when it has no stock, no qty, a blank memo and a slot equal to the
        // normalized default slot; deleting such lines keeps po_lines holding only rows that carry
        // data.
        var empty = line.Stock is null && line.Qty is null && line.Memo.Trim().Length == 0
                    && slot == PurchaseOrders.NormalizeSlot(defaultSlot);
        if (empty)
            cmd.CommandText = "delete from po_lines where order_date = @d and partner_id = @p and product_id = @g";
        else
        {
            // The upsert relies on (order_date, partner_id, product_id) being the conflict key and
            // replaces all editable columns of an existing row.
            cmd.CommandText =
                """
                insert into po_lines(order_date, partner_id, product_id, stock, qty, slot, memo, updated_at)
                values(@d, @p, @g, @stock, @qty, @slot, @memo, current_timestamp)
                on conflict(order_date, partner_id, product_id) do update set stock=excluded.stock, qty=excluded.qty,
                    slot=excluded.slot, memo=excluded.memo, updated_at=current_timestamp
                """;
            // The object cast gives ?? a common type so that a null stock or qty is sent as DBNull
            // and stored as NULL.
            AddParam(cmd, "@stock", line.Stock ?? (object)DBNull.Value);
            AddParam(cmd, "@qty", line.Qty ?? (object)DBNull.Value);
            AddParam(cmd, "@slot", slot);
            AddParam(cmd, "@memo", line.Memo.Trim());
        }
        // The key parameters are shared by the delete and the upsert, so they are added after the
        // branch.
        AddParam(cmd, "@d", PoDay(line.Date));
        AddParam(cmd, "@p", line.PartnerId);
        AddParam(cmd, "@g", line.ProductId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Clears qty and memo, keeping stock and slot, for the given partner/product pairs on one
    /// date, all in a single transaction. It returns how many rows actually changed.
    /// </summary>
    public int ClearPoOrders(DateTime date, IEnumerable<(long PartnerId, long ProductId)> rows)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        var cleared = 0;
        // Distinct drops repeated pairs, so a pair given twice is processed once.
        foreach (var (pid, gid) in rows.Distinct())
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // The extra condition skips rows that are already cleared, so they add 0 to the count,
            // and so do pairs with no row at all.
            cmd.CommandText =
                """
                update po_lines set qty = null, memo = '', updated_at = current_timestamp
                where order_date = @d and partner_id = @p and product_id = @g
                  and (qty is not null or memo <> '')
                """;
            AddParam(cmd, "@d", PoDay(date));
            AddParam(cmd, "@p", pid);
            AddParam(cmd, "@g", gid);
            cleared += cmd.ExecuteNonQuery();
        }
        // If any update throws, the transaction is disposed without Commit and none of the updates
        // is kept.
        tx.Commit();
        return cleared;
    }

    public DateTime? GetPoPreviousDate(DateTime date)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        // Finds the latest earlier date on which at least one line had a quantity; dates holding
        // only stock or notes are ignored.
        cmd.CommandText = "select max(order_date) from po_lines where order_date < @d and qty is not null";
        AddParam(cmd, "@d", PoDay(date));
        // With no earlier date, max() yields NULL, which is not a string, so the result is null;
        // text that is not in yyyy-MM-dd format also gives null.
        return cmd.ExecuteScalar() is string s
               && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                   DateTimeStyles.None, out var d) ? d : null;
    }

    /// <summary>
    /// The ordinals must match the column order of the selects in GetPoSent and FindPoSentByOrder.
    /// The order date must parse exactly or this throws, while an unparsable sent_at becomes
    /// DateTime.MinValue.
    /// </summary>
    private static PoSent ReadPoSent(SqliteDataReader r) => new(
        DateTime.ParseExact(r.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4),
        DateTime.TryParse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : DateTime.MinValue,
        r.GetInt32(6), r.GetInt32(7), r.GetInt64(8));

    public List<PoSent> GetPoSent(DateTime date)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select order_date, partner_id, order_id, link, pin, sent_at, replied_rev, scan_rev, scan_id
            from po_sent where order_date = @d
            """;
        AddParam(cmd, "@d", PoDay(date));
        using var r = cmd.ExecuteReader();
        var list = new List<PoSent>();
        while (r.Read()) list.Add(ReadPoSent(r));
        return list;
    }

    /// <summary>
    /// The query has no ORDER BY, so if several rows share the order id, which row is returned is
    /// not fixed.
    /// </summary>
    public PoSent? FindPoSentByOrder(string orderId)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select order_date, partner_id, order_id, link, pin, sent_at, replied_rev, scan_rev, scan_id
            from po_sent where order_id = @o
            """;
        AddParam(cmd, "@o", orderId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadPoSent(r) : null;
    }

    /// <summary>발송 기록 저장. 같은 발주번호면 빈 링크·PIN은 기존 값을 유지하고,
    /// 발주번호가 바뀌면 회신·스캔 상태를 초기화한다.</summary>
    public void SavePoSent(DateTime date, long partnerId, string orderId, string link, string pin)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        // Keyed by date and partner. For the same order id, an empty link or PIN keeps the stored
        // one, so resending with link "" keeps the earlier link. A different order id overwrites
        // link and PIN and resets replied_rev, scan_rev and scan_id to 0. sent_at is always
        // refreshed.
        cmd.CommandText = """
            insert into po_sent(order_date, partner_id, order_id, link, pin, sent_at) values(@d, @p, @o, @l, @pin, @at)
            on conflict(order_date, partner_id) do update set
                link = case when excluded.order_id <> po_sent.order_id or excluded.link <> '' then excluded.link else po_sent.link end,
                pin = case when excluded.order_id <> po_sent.order_id or excluded.pin <> '' then excluded.pin else po_sent.pin end,
                replied_rev = case when excluded.order_id <> po_sent.order_id then 0 else po_sent.replied_rev end,
                scan_rev = case when excluded.order_id <> po_sent.order_id then 0 else po_sent.scan_rev end,
                scan_id = case when excluded.order_id <> po_sent.order_id then 0 else po_sent.scan_id end,
                order_id = excluded.order_id, sent_at = excluded.sent_at
            """;
        AddParam(cmd, "@d", PoDay(date));
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@o", orderId);
        AddParam(cmd, "@l", link);
        AddParam(cmd, "@pin", pin);
        // sent_at is local time in a fixed yyyy-MM-dd HH:mm:ss text form, so the string comparison
        // in HasOpenPoSent orders it by time.
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates every po_sent row with this order id. The two-argument max keeps replied_rev from
    /// going down, while scan_rev and scan_id take the latest scan: with replied_rev 3 and rev 2,
    /// replied_rev stays 3 and scan_rev becomes 2.
    /// </summary>
    public void MarkPoReplied(string orderId, int rev, long scanId)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            update po_sent set replied_rev = max(replied_rev, @r), scan_rev = @r, scan_id = @s where order_id = @o
            """;
        AddParam(cmd, "@o", orderId);
        AddParam(cmd, "@r", rev);
        AddParam(cmd, "@s", scanId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// True when any send with a non-empty order id happened in the last `days` days, counted from
    /// the current local time rather than from midnight.
    /// </summary>
    public bool HasOpenPoSent(int days = 8)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select exists(select 1 from po_sent where sent_at >= @from and order_id <> '')";
        AddParam(cmd, "@from", DateTime.Now.AddDays(-days).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // exists() returns the integer 0 or 1, which is converted here.
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Sums delivery_orders quantities per product name and spec for one delivery date; it reads
    /// delivery_orders, not po_lines.
    /// </summary>
    public List<(string Product, string Spec, decimal Total)> GetPoOrderTotals(DateTime date)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select product_name, spec, sum(quantity) from delivery_orders " +
                          "where delivery_date = @d group by product_name, spec";
        AddParam(cmd, "@d", PoDay(date));
        using var r = cmd.ExecuteReader();
        var list = new List<(string, string, decimal)>();
        while (r.Read())
            list.Add((r.GetString(0), r.GetString(1), Dec(r.GetValue(2))));
        return list;
    }

    /// <summary>거래처의 해당 날짜 이전 잔액 (매입 - 매출 - 지급).</summary>
    public decimal GetPoPayableBefore(long partnerId, DateTime date)
    {
        using var db = Open();
        decimal balance;
        using (var cmd = db.CreateCommand())
        {
            // Sale items subtract their amount and every other kind adds it, counting only
            // transactions strictly before the date. With purchases of 100000 and a sale of 20000,
            // this gives 80000.
            cmd.CommandText = """
                select coalesce(sum(case when t.kind='Sale' then -i.amount else i.amount end), 0)
                from transactions t join transaction_items i on i.transaction_id = t.id
                where t.partner_id = @p and t.tx_date < @d
                """;
            AddParam(cmd, "@p", partnerId);
            AddParam(cmd, "@d", PoDay(date));
            // coalesce turns an empty sum into 0, so the conversion never sees NULL.
            balance = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        using (var cmd = db.CreateCommand())
        {
            // Payments of kind '지급' before the same date are subtracted next, so a 50000 payment
            // brings the 80000 example down to 30000.
            cmd.CommandText = "select coalesce(sum(amount), 0) from payments " +
                              "where partner_id = @p and kind = '지급' and pay_date < @d";
            AddParam(cmd, "@p", partnerId);
            AddParam(cmd, "@d", PoDay(date));
            balance -= Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        return balance;
    }

    // =====================================================
    // 입고서 수신 (매입전환) — receive_docs / receive_item_map
    // =====================================================

    private void EnsureReceiveSchema(SqliteConnection db)
    {
        // The flag is per instance, so the DDL runs once per AppDb and later calls return at once.
        if (_receiveSchemaReady) return;
        using var ddl = db.CreateCommand();
        ddl.CommandText =
            """
            create table if not exists receive_docs (
                id integer primary key autoincrement,
                token text not null,
                code text not null default '',
                supplier text not null default '',
                store_name text not null default '',
                sale_date text not null default '',
                item_count integer not null default 0,
                received_at text not null,
                payload text not null,
                last_action text not null default ''
            );
            create unique index if not exists ux_receive_docs_token on receive_docs(token);
            create table if not exists receive_item_map (
                supplier text not null,
                item_name text not null,
                spec text not null default '',
                my_code text not null default '',
                my_name text not null default '',
                my_unit_qty real not null default 1,
                updated_at text not null,
                primary key (supplier, item_name, spec)
            );
            """;
        // The command object only carries the DDL text, which is run through ExecuteSchema.
        ExecuteSchema(db, ddl.CommandText);
        _receiveSchemaReady = true;
    }

    /// <summary>
    /// Returns the newest documents first by id, at most `limit` of them.
    /// </summary>
    public List<ReceivedDoc> GetReceivedDocs(int limit = 200)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        // select * is safe here because ReadReceivedDoc looks each column up by name.
        cmd.CommandText = "select * from receive_docs order by id desc limit @n";
        cmd.Parameters.AddWithValue("@n", limit);
        using var r = cmd.ExecuteReader();
        var list = new List<ReceivedDoc>();
        while (r.Read()) list.Add(ReadReceivedDoc(r));
        return list;
    }

    public ReceivedDoc? FindReceivedDoc(string token)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select * from receive_docs where token=@t";
        cmd.Parameters.AddWithValue("@t", token);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadReceivedDoc(r) : null;
    }

    private static ReceivedDoc ReadReceivedDoc(SqliteDataReader r) => new(
        r.GetInt64(r.GetOrdinal("id")),
        r.GetString(r.GetOrdinal("token")),
        r.GetString(r.GetOrdinal("code")),
        r.GetString(r.GetOrdinal("supplier")),
        r.GetString(r.GetOrdinal("store_name")),
        r.GetString(r.GetOrdinal("sale_date")),
        r.GetInt32(r.GetOrdinal("item_count")),
        r.GetString(r.GetOrdinal("received_at")),
        r.GetString(r.GetOrdinal("payload")),
        r.GetString(r.GetOrdinal("last_action")));

    /// <summary>토큰 기준 저장 + id 반환 (같은 입고서는 최신본으로 덮어씀).</summary>
    public long SaveReceivedDoc(ReceivedDoc doc)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        // The unique index on token makes a resent document overwrite its row while keeping the
        // same id. last_action is not in the update list, so a resent document keeps its earlier
        // action. The trailing select supplies the id in both the insert and the overwrite case.
        cmd.CommandText = """
            insert into receive_docs(token, code, supplier, store_name, sale_date, item_count, received_at, payload, last_action)
            values(@token, @code, @supplier, @store, @date, @n, @at, @payload, @act)
            on conflict(token) do update set code=excluded.code, supplier=excluded.supplier, store_name=excluded.store_name,
                sale_date=excluded.sale_date, item_count=excluded.item_count, received_at=excluded.received_at, payload=excluded.payload;
            select id from receive_docs where token=@token;
            """;
        cmd.Parameters.AddWithValue("@token", doc.Token);
        cmd.Parameters.AddWithValue("@code", doc.Code);
        cmd.Parameters.AddWithValue("@supplier", doc.Supplier);
        cmd.Parameters.AddWithValue("@store", doc.StoreName);
        cmd.Parameters.AddWithValue("@date", doc.SaleDate);
        cmd.Parameters.AddWithValue("@n", doc.ItemCount);
        cmd.Parameters.AddWithValue("@at", doc.ReceivedAt);
        cmd.Parameters.AddWithValue("@payload", doc.PayloadJson);
        cmd.Parameters.AddWithValue("@act", doc.LastAction);
        // The select returns the id of the row, whether it was just inserted or overwritten.
        return Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void SetReceivedDocAction(string token, string action)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        // Affects no rows if the token is unknown; nothing is inserted.
        cmd.CommandText = "update receive_docs set last_action=@a where token=@t";
        cmd.Parameters.AddWithValue("@a", action);
        cmd.Parameters.AddWithValue("@t", token);
        cmd.ExecuteNonQuery();
    }

    public List<ReceiveItemMap> GetReceiveItemMaps(string supplier)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select * from receive_item_map where supplier=@s";
        cmd.Parameters.AddWithValue("@s", supplier);
        using var r = cmd.ExecuteReader();
        var list = new List<ReceiveItemMap>();
        // Columns are read by position, following the table's declared order; my_unit_qty is
        // stored as a real and turned into a decimal.
        while (r.Read())
            list.Add(new ReceiveItemMap(r.GetString(0), r.GetString(1), r.GetString(2),
                r.GetString(3), r.GetString(4), (decimal)r.GetDouble(5)));
        return list;
    }

    /// <summary>품목 매핑 저장 (my_code·my_name 둘 다 비면 삭제).</summary>
    public void SaveReceiveItemMap(ReceiveItemMap map)
    {
        using var db = Open();
        EnsureReceiveSchema(db);
        using var cmd = db.CreateCommand();
        // A mapping whose code and name are both blank after trimming is deleted rather than
        // stored.
        if (map.MyCode.Trim().Length == 0 && map.MyName.Trim().Length == 0)
        {
            cmd.CommandText = "delete from receive_item_map where supplier=@s and item_name=@n and spec=@spec";
        }
        else
        {
            cmd.CommandText = """
                insert into receive_item_map(supplier, item_name, spec, my_code, my_name, my_unit_qty, updated_at)
                values(@s, @n, @spec, @code, @name, @uq, @at)
                on conflict(supplier, item_name, spec) do update set my_code=excluded.my_code, my_name=excluded.my_name,
                    my_unit_qty=excluded.my_unit_qty, updated_at=excluded.updated_at
                """;
            cmd.Parameters.AddWithValue("@code", map.MyCode.Trim());
            cmd.Parameters.AddWithValue("@name", map.MyName.Trim());
            // A unit quantity of zero or less is stored as 1, so 0 and -2 both become 1 while 0.5
            // is kept.
            cmd.Parameters.AddWithValue("@uq", (double)(map.MyUnitQty <= 0 ? 1 : map.MyUnitQty));
            // The update time is the current local time.
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        // The key parameters are shared by the delete and the upsert.
        cmd.Parameters.AddWithValue("@s", map.Supplier);
        cmd.Parameters.AddWithValue("@n", map.ItemName);
        cmd.Parameters.AddWithValue("@spec", map.Spec);
        cmd.ExecuteNonQuery();
    }
}
