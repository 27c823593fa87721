/*
 * Stores pay items, payment groups, purchase-order returns, recent trade prices and sale-order
 * import markers in SQLite. Each public method opens its own connection through Open, first runs
 * the schema step for its tables, and then runs one or a few parameterized statements. Pay tables
 * are created once per instance behind the _paySchemaReady flag, while the sale-import tables are
 * re-checked on every call. Payment grouping links a main payment and its discount row by storing
 * the main row's id as group_id on both rows. Severance rows are de-duplicated by a key embedded
 * in their memo.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Adds the employee pay columns and creates pay_items with its (year_month, employee_id)
    /// index. The flag is set only after every step has run, so if a step fails, the next call
    /// tries the whole schema again.
    /// </summary>
    private void EnsurePaySchema(SqliteConnection db)
    {
        if (_paySchemaReady)
        {
            return;
        }
        EnsureColumn(db, "employees", "pay_type", "text not null default '월급'");
        EnsureColumn(db, "employees", "pay_day", "integer not null default 0");
        EnsureColumn(db, "employees", "rest_days", "text not null default ''");
        EnsureColumn(db, "employees", "department", "text not null default ''");
        foreach (string addressColumn in new[] { "zip_code", "address", "address_detail", "bank", "rrn_masked", "rrn_protected" })
        {
            EnsureColumn(db, "employees", addressColumn, "text not null default ''");
        }
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = """
create table if not exists pay_items (
    id integer primary key autoincrement,
    employee_id integer not null,
    pay_date text not null,
    year_month text not null,
    kind text not null default '',
    amount real not null default 0,
    taxable integer not null default 1,
    quantity real not null default 0,
    unit_price real not null default 0,
    memo text not null default '',
    created_at text not null default current_timestamp
);
create index if not exists ix_pay_items_ym on pay_items(year_month, employee_id);
""";
        ExecuteSchema(db, command.CommandText);
        _paySchemaReady = true;
    }

    /// <summary>
    /// year_month is matched exactly. It is the stored column, not a value derived from pay_date.
    /// </summary>
    public List<PayItem> GetPayItems(string yearMonth) => QueryPayItems("year_month=@p", yearMonth);

    /// <summary>
    /// Turns year Y into the pattern "Y-%", so every year_month that starts with that year and a
    /// dash matches.
    /// </summary>
    public List<PayItem> GetPayItemsByYear(int year) => QueryPayItems(
        "year_month like @p",
        year.ToString(CultureInfo.InvariantCulture) + "-%");

    private List<PayItem> QueryPayItems(string where, string p)
    {
        using SqliteConnection db = Open();
        EnsurePaySchema(db);
        using SqliteCommand query = db.CreateCommand();
        query.CommandText = """
select id, employee_id, pay_date, kind, amount, taxable, memo, quantity, unit_price
from pay_items where
""" + " " + where + " order by pay_date, id";
        AddParam(query, "@p", p);
        using SqliteDataReader reader = query.ExecuteReader();
        List<PayItem> items = new();
        while (reader.Read())
        {
            items.Add(new PayItem(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                reader.GetString(3),
                Dec(reader.GetValue(4)),
                reader.GetInt32(5) == 1,
                reader.GetString(6),
                Dec(reader.GetValue(7)),
                Dec(reader.GetValue(8))));
        }
        return items;
    }

    public long SavePayItem(PayItem item)
    {
        using SqliteConnection db = Open();
        EnsurePaySchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = item.Id == 0
            ? """
insert into pay_items(employee_id, pay_date, year_month, kind, amount, taxable, memo, quantity, unit_price)
values(@emp, @date, @ym, @kind, @amount, @tax, @memo, @qty, @unit);
select last_insert_rowid();
"""
            : """
update pay_items set employee_id=@emp, pay_date=@date, year_month=@ym, kind=@kind, amount=@amount, taxable=@tax,
    memo=@memo, quantity=@qty, unit_price=@unit where id=@id;
select @id;
""";
        if (item.Id != 0)
        {
            AddParam(command, "@id", item.Id);
        }
        AddParam(command, "@emp", item.EmployeeId);
        AddParam(command, "@date", item.PayDate);
        AddParam(command, "@ym", item.YearMonth);
        // Kind and Memo are trimmed before storing, so a leading or trailing space can't create a
        // second kind or break a memo key match.
        AddParam(command, "@kind", item.Kind.Trim());
        AddParam(command, "@amount", item.Amount);
        AddParam(command, "@tax", item.Taxable ? 1 : 0);
        AddParam(command, "@memo", item.Memo.Trim());
        AddParam(command, "@qty", item.Quantity);
        AddParam(command, "@unit", item.UnitPrice);
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds the memo marker that the two severance methods below search for. A severance row is
    /// recognized only if its memo contains this exact text.
    /// </summary>
    internal static string SeveranceEventKey(string retireDate) => "퇴직일 " + retireDate;

    /// <summary>
    /// Counts rows with kind "퇴직금" for the employee whose memo contains the retire-date key
    /// anywhere, via instr. Any count above zero means that retirement is already paid.
    /// </summary>
    public bool HasSeverancePayItem(long employeeId, string retireDate)
    {
        using SqliteConnection db = Open();
        EnsurePaySchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "select count(*) from pay_items where employee_id=@emp and kind=@kind and instr(memo, @key) > 0";
        AddParam(command, "@emp", employeeId);
        AddParam(command, "@kind", "퇴직금");
        AddParam(command, "@key", SeveranceEventKey(retireDate));
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Inserts only when no matching severance row exists. The existence test and the insert are
    /// one statement inside a transaction. changes() picks the result: the new row id, or 0 when
    /// the row was skipped as a duplicate. The kind is always forced to "퇴직금", whatever item.Kind
    /// holds. The caller must put the retire-date key into item.Memo, because later checks look for
    /// it there.
    /// </summary>
    public long TryAddSeverancePayItem(PayItem item, string retireDate)
    {
        using SqliteConnection db = Open();
        EnsurePaySchema(db);
        using SqliteTransaction transaction = db.BeginTransaction();
        using SqliteCommand command = db.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
insert into pay_items(employee_id, pay_date, year_month, kind, amount, taxable, memo, quantity, unit_price)
select @emp, @date, @ym, @kind, @amount, @tax, @memo, @qty, @unit
where not exists (select 1 from pay_items where employee_id=@emp and kind=@kind and instr(memo, @key) > 0);
select case when changes() = 1 then last_insert_rowid() else 0 end;
""";
        AddParam(command, "@emp", item.EmployeeId);
        AddParam(command, "@date", item.PayDate);
        AddParam(command, "@ym", item.YearMonth);
        AddParam(command, "@kind", "퇴직금");
        AddParam(command, "@amount", item.Amount);
        AddParam(command, "@tax", item.Taxable ? 1 : 0);
        AddParam(command, "@memo", item.Memo.Trim());
        AddParam(command, "@qty", item.Quantity);
        AddParam(command, "@unit", item.UnitPrice);
        AddParam(command, "@key", SeveranceEventKey(retireDate));
        long id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// Deletes by id only; an id with no row deletes nothing and raises nothing.
    /// </summary>
    public void DeletePayItem(long id)
    {
        using SqliteConnection db = Open();
        EnsurePaySchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "delete from pay_items where id=@id";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    // 전표 결제 그룹(본거래·DC)

    public List<PaymentRecord> GetPaymentGroup(long groupId)
    {
        // Ids of zero or below mean "no group", so no query runs for them.
        if (groupId <= 0)
        {
            return new List<PaymentRecord>();
        }
        using SqliteConnection db = Open();
        using SqliteCommand query = db.CreateCommand();
        // A NULL group_id reads as 0. The column order here must match what ReadPaymentRecord
        // reads.
        query.CommandText = """
select id, partner_id, kind, pay_date, amount, memo, transaction_id, coalesce(group_id, 0)
from payments where group_id = @g order by id
""";
        AddParam(query, "@g", groupId);
        using SqliteDataReader reader = query.ExecuteReader();
        List<PaymentRecord> list = new();
        while (reader.Read())
        {
            list.Add(ReadPaymentRecord(reader));
        }
        return list;
    }

    public void SetPaymentGroup(long paymentId, long groupId)
    {
        // BumpDataVersion is called before the write.
        BumpDataVersion();
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "update payments set group_id=@g where id=@id";
        // A group id of zero or below is stored as NULL. GetPaymentGroup reads that back as 0, and
        // a group_id = @g query never matches it.
        AddParam(command, "@g", groupId > 0 ? groupId : DBNull.Value);
        AddParam(command, "@id", paymentId);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// 본거래 + DC를 한 그룹으로 저장한다. dc 0은 DC 행을 만들지 않는다.
    /// </summary>
    public long SavePaymentWithDc(PaymentRecord main, decimal dc, string dcMemo = "에누리")
    {
        // Three cases. With no discount, only the main payment is saved, ungrouped. With a
        // discount but a main amount of zero or less, only the discount row is saved. Otherwise
        // both rows are saved and linked. For example, with main 100000 and dc 5000, main gets id
        // N and group N, and the discount row gets amount 5000 and group N.
        if (dc <= 0m)
        {
            return SavePayment(main with { GroupId = 0 });
        }
        // The discount row copies every other field of main, such as partner, kind, date and
        // transaction. Id 0 makes it a new row even when main is an existing one. An empty memo
        // falls back to "에누리".
        PaymentRecord dcPart = main with { Id = 0, Amount = dc, Memo = dcMemo.Length > 0 ? dcMemo : "에누리", GroupId = 0 };
        if (main.Amount <= 0m)
        {
            return SavePayment(dcPart);
        }
        // The date check runs before the first write.
        EnsureNotClosed(main.Date, "수정");
        long primaryId = SavePayment(main with { GroupId = 0 });
        // The main row has to be saved first, because its new id becomes the group id that both
        // rows carry.
        SetPaymentGroup(primaryId, primaryId);
        SavePayment(dcPart with { GroupId = primaryId });
        return primaryId;
    }

    /// <summary>
    /// Rebuilds the grouping for one slip's payments. Main is the last row that is neither a
    /// discount nor a refund, and dc is the last discount row, each chosen by the list order that
    /// GetPaymentsByTransaction returns.
    /// </summary>
    public void RelinkSlipPaymentGroup(long transactionId)
    {
        if (transactionId <= 0)
        {
            return;
        }
        List<PaymentRecord> all = GetPaymentsByTransaction(transactionId);
        PaymentRecord? main = all.LastOrDefault(p => !PaymentKinds.IsDiscount(p.Memo) && !Refunds.IsRefund(p));
        PaymentRecord? dc = all.LastOrDefault(p => PaymentKinds.IsDiscount(p.Memo));
        if (main != null && dc != null)
        {
            // Other rows still pointing at main's group are detached, so the group holds only main
            // and dc. The loop compares GroupId values from the list read at the start, not values
            // changed by the updates below.
            foreach (PaymentRecord stale in all.Where(r => r.GroupId == main.Id && r.Id != main.Id && r.Id != dc.Id))
            {
                SetPaymentGroup(stale.Id, 0);
            }
            if (main.GroupId != main.Id)
            {
                SetPaymentGroup(main.Id, main.Id);
            }
            if (dc.GroupId != main.Id)
            {
                SetPaymentGroup(dc.Id, main.Id);
            }
            return;
        }
        // Without a main and discount pair, any row whose group now has fewer than two members is
        // ungrouped. GetPaymentGroup runs one query for each grouped row.
        foreach (PaymentRecord orphan in all.Where(r => r.GroupId > 0 && GetPaymentGroup(r.GroupId).Count < 2))
        {
            SetPaymentGroup(orphan.Id, 0);
        }
    }

    /// <summary>
    /// PaymentGroups.Parts supplies the rows to remove. The first loop checks every part's date
    /// before the second loop deletes any part. The method returns how many parts it handled.
    /// </summary>
    public int DeletePaymentWithGroup(PaymentRecord payment)
    {
        List<PaymentRecord> parts = PaymentGroups.Parts(this, payment);
        foreach (PaymentRecord part in parts)
        {
            EnsureNotClosed(part.Date, "수정");
        }
        foreach (PaymentRecord part in parts)
        {
            DeletePayment(part.Id);
        }
        return parts.Count;
    }

    // 발주서 반품

    public List<PoReturn> GetPoReturns(DateTime date)
    {
        using SqliteConnection db = Open();
        EnsurePurchaseOrderSchema(db);
        using SqliteCommand command = db.CreateCommand();
        // Rows with the same partner keep their insertion order through rowid.
        command.CommandText = "select partner_id, product_id, from_date, qty, price, memo from po_returns where order_date = @d order by partner_id, rowid";
        AddParam(command, "@d", PoDay(date));
        using SqliteDataReader reader = command.ExecuteReader();
        List<PoReturn> result = new();
        while (reader.Read())
        {
            // A from_date that is not in yyyy-MM-dd form falls back to the requested day. Each
            // result's Date is the requested day, not a stored value. A NULL price stays null.
            DateTime fromDate = DateTime.TryParseExact(reader.GetString(2), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                ? parsed : date.Date;
            result.Add(new PoReturn(date.Date, reader.GetInt64(0), reader.GetInt64(1), fromDate,
                Dec(reader.GetValue(3)), reader.IsDBNull(4) ? null : Dec(reader.GetValue(4)), reader.GetString(5)));
        }
        return result;
    }

    /// <summary>qty가 0 이하이면 행을 지운다. price null이면 정상 주문 단가를 그대로 쓴다.</summary>
    public void SavePoReturn(PoReturn line)
    {
        using SqliteConnection db = Open();
        EnsurePurchaseOrderSchema(db);
        using SqliteCommand command = db.CreateCommand();
        // A quantity of zero or less deletes the row with this four-part key instead of saving it.
        // DeletePoReturn relies on this.
        if (line.Qty <= 0m)
        {
            command.CommandText = "delete from po_returns where order_date = @d and partner_id = @p and product_id = @g and from_date = @f";
        }
        else
        {
            // The upsert needs a unique constraint on (order_date, partner_id, product_id,
            // from_date), and it overwrites qty, price and memo on that key.
            command.CommandText = """
insert into po_returns(order_date, partner_id, product_id, from_date, qty, price, memo, updated_at)
values(@d, @p, @g, @f, @q, @price, @memo, current_timestamp)
on conflict(order_date, partner_id, product_id, from_date) do update set qty=excluded.qty, price=excluded.price,
    memo=excluded.memo, updated_at=current_timestamp
""";
            AddParam(command, "@q", line.Qty);
            // A null price is stored as NULL. GetPoReturns then reads it back as null.
            AddParam(command, "@price", line.Price is decimal p ? p : DBNull.Value);
            AddParam(command, "@memo", (line.Memo ?? "").Trim());
        }
        AddParam(command, "@d", PoDay(line.Date));
        AddParam(command, "@p", line.PartnerId);
        AddParam(command, "@g", line.ProductId);
        AddParam(command, "@f", PoDay(line.FromDate));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sends a zero-quantity line to SavePoReturn, which takes the delete branch. Price and memo
    /// are not used on that path.
    /// </summary>
    public void DeletePoReturn(DateTime date, long partnerId, long productId, DateTime fromDate)
    {
        SavePoReturn(new PoReturn(date, partnerId, productId, fromDate, 0m, null, ""));
    }

    /// <summary>일자 단위 리셋 — 해당 거래처들의 반품 행을 모두 지운다.</summary>
    public int ClearPoReturns(DateTime date, IEnumerable<long> partnerIds)
    {
        using SqliteConnection db = Open();
        EnsurePurchaseOrderSchema(db);
        int cleared = 0;
        // Distinct stops a repeated partner from running a second delete. The total counts rows
        // actually removed, so an empty partner list returns 0.
        foreach (long partnerId in partnerIds.Distinct())
        {
            using SqliteCommand command = db.CreateCommand();
            command.CommandText = "delete from po_returns where order_date = @d and partner_id = @p";
            AddParam(command, "@d", PoDay(date));
            AddParam(command, "@p", partnerId);
            cleared += command.ExecuteNonQuery();
        }
        return cleared;
    }

    // 발주서 이력에서 '지난 단가' 선채움

    /// <summary>기간(from~to, 포함) 안에 있는 품목의 최근 출고/입고 거래 단가 이력.
    /// 같은 날이 여러 건이면 마지막 것(최대 id)을 대표로 삼고, [0]이 가장 최근.</summary>
    public Dictionary<long, List<(DateTime Date, decimal Price)>> GetRecentTradePrices(
        TransactionKind kind, long partnerId, DateTime from, DateTime to)
    {
        // A partner id of zero or below returns an empty map without querying.
        Dictionary<long, List<(DateTime, decimal)>> result = new();
        if (partnerId <= 0)
        {
            return result;
        }
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        // Only lines with a product, a positive quantity and a positive unit price count. The sort
        // groups rows by product, newest date first, and within one date puts the highest item id
        // first.
        command.CommandText = """
select i.product_id, t.tx_date, i.unit_price from transactions t join transaction_items i on i.transaction_id = t.id
where t.kind = @k and t.partner_id = @p and i.product_id is not null and i.quantity > 0 and i.unit_price > 0
  and t.tx_date >= @from and t.tx_date <= @to
order by i.product_id, t.tx_date desc, i.id desc
""";
        AddParam(command, "@k", kind.ToString());
        AddParam(command, "@p", partnerId);
        AddParam(command, "@from", PoDay(from));
        AddParam(command, "@to", PoDay(to));
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            long productId = reader.GetInt64(0);
            if (!DateTime.TryParse(Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            {
                // Rows whose tx_date does not parse are skipped, not treated as errors.
                continue;
            }
            if (!result.TryGetValue(productId, out List<(DateTime, decimal)>? history))
            {
                result[productId] = history = new List<(DateTime, decimal)>();
            }
            // 날짜 역순 정렬이라 같은 날의 첫 행(최대 id)이 남고, 날짜가 같으면 건너뛴다.
            if (history.Count == 0 || history[^1].Item1 != day.Date)
            {
                history.Add((day.Date, Dec(reader.GetValue(2))));
            }
        }
        return result;
    }

    /// <summary>
    /// Looks back over a 14-day window ending on day, both ends inclusive, and returns the newest
    /// qualifying price with its real trade date. The tuple order here is (Price, Date), the
    /// reverse of GetRecentTradePrices.
    /// </summary>
    public (decimal Price, DateTime Date)? GetTradePriceOn(TransactionKind kind, long partnerId, long productId, DateTime day)
    {
        // A missing partner or product returns null before any query runs.
        if (partnerId <= 0 || productId <= 0)
        {
            return null;
        }
        using SqliteConnection db = Open();
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = """
select i.unit_price, t.tx_date from transactions t join transaction_items i on i.transaction_id = t.id
where t.kind = @k and t.partner_id = @p and i.product_id = @g and i.quantity > 0 and i.unit_price > 0
  and t.tx_date <= @d and t.tx_date >= @from
order by t.tx_date desc, i.id desc limit 1
""";
        AddParam(command, "@k", kind.ToString());
        AddParam(command, "@p", partnerId);
        AddParam(command, "@g", productId);
        AddParam(command, "@d", PoDay(day));
        AddParam(command, "@from", PoDay(day.AddDays(-14)));
        using SqliteDataReader reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return null;
        }
        // If tx_date does not parse, the requested day is returned as the date.
        DateTime realDay = DateTime.TryParse(Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture),
            CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed) ? parsed.Date : day.Date;
        return (Dec(reader.GetValue(0)), realDay);
    }

    // 텔레그램 자동 불러옴: 매출 주문 연결

    /// <summary>po_sale_imports·po_product_links 테이블 생성.</summary>
    private static void EnsurePoSaleSchema(SqliteConnection db)
    {
        // Runs on every call, unlike the pay schema, which is skipped once its flag is set.
        // EnsureColumn adds open_ver when an existing table lacks it.
        ExecuteSchema(db, """
create table if not exists po_sale_imports(order_id text primary key, rev integer not null, scan_id integer not null, open_ver integer not null default 0);
create table if not exists po_product_links(peer_biz text not null, remote_key text not null,
  remote_signature text not null, product_id integer not null, local_signature text not null,
  factor text not null, primary key(peer_biz, remote_key));
""");
        EnsureColumn(db, "po_sale_imports", "open_ver", "integer not null default 0");
    }

    /// <summary>주문 id → 마지막으로 받아 반영한 기록(rev) 맵 — ver가 바뀔 때만 재조회하기 위함.</summary>
    internal Dictionary<string, int> GetPoSaleVersions()
    {
        using SqliteConnection db = Open();
        EnsurePoSaleSchema(db);
        using SqliteCommand command = db.CreateCommand();
        // Only orders with rev above 0 are included, and only the newest 1000 by rowid. Older
        // orders are missing from the map.
        command.CommandText = "select order_id, rev from po_sale_imports where rev > 0 order by rowid desc limit 1000";
        using SqliteDataReader reader = command.ExecuteReader();
        Dictionary<string, int> map = new();
        while (reader.Read())
        {
            map[reader.GetString(0)] = reader.GetInt32(1);
        }
        return map;
    }

    internal int GetPoSaleVersion(string orderId)
    {
        using SqliteConnection db = Open();
        EnsurePoSaleSchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "select rev from po_sale_imports where order_id=@id";
        AddParam(command, "@id", orderId);
        // An order with no row gives a null scalar, which returns 0.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    internal int GetPoSaleOpenVersion(string orderId)
    {
        using SqliteConnection db = Open();
        EnsurePoSaleSchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "select open_ver from po_sale_imports where order_id=@id";
        AddParam(command, "@id", orderId);
        // Same as GetPoSaleVersion: a missing order reads as 0.
        return Convert.ToInt32(command.ExecuteScalar() ?? 0);
    }

    /// <summary>
    /// max() keeps open_ver from ever going down. A non-positive value, or an order with no row,
    /// changes nothing.
    /// </summary>
    internal void AdvancePoSaleOpenVersion(string orderId, int openVer)
    {
        if (openVer <= 0)
        {
            return;
        }
        using SqliteConnection db = Open();
        EnsurePoSaleSchema(db);
        using SqliteCommand command = db.CreateCommand();
        command.CommandText = "update po_sale_imports set open_ver=max(open_ver,@ov) where order_id=@id";
        AddParam(command, "@id", orderId);
        AddParam(command, "@ov", openVer);
        command.ExecuteNonQuery();
    }

    internal void MarkPoSaleHandledByManualSale(string orderId, int openVer, string partnerName, long txId)
    {
        // The scan is read before the open version is advanced. The advance happens even when no
        // scan is linked or the status checks below stop the method.
        AutoScanItem? scan = GetPoSaleScan(orderId);
        if (openVer > 0)
        {
            AdvancePoSaleOpenVersion(orderId, openVer);
        }
        // Only a scan in "스캔완료", "대기" or "실패" whose memo counts as unreplied goes on to be marked
        // saved and have its inbox entry closed.
        if (scan == null
            || scan.Status is not ("스캔완료" or "대기" or "실패")
            || !PoSaleDraft.IsUnrepliedMemo(scan.Memo))
        {
            return;
        }
        MarkPoSaleScanSaved(scan);
        // The inbox entry is found by the scan image's file name alone, without its folder.
        MarkTelegramInboxProcessed(
            Path.GetFileName(scan.ImagePath),
            $"매출전표 #{txId}로 발주 회신",
            partnerName);
    }

    /// <summary>주문 id에 연결된 자동 스캔 항목. 연결이 없으면 null.</summary>
    internal AutoScanItem? GetPoSaleScan(string orderId)
    {
        // The connection is closed before GetAutoScanItem runs, so only one connection from this
        // method is open at a time.
        long scanId;
        using (SqliteConnection db = Open())
        {
            EnsurePoSaleSchema(db);
            using SqliteCommand c = db.CreateCommand();
            c.CommandText = "select scan_id from po_sale_imports where order_id=@id";
            AddParam(c, "@id", orderId);
            scanId = Convert.ToInt64(c.ExecuteScalar() ?? 0);
        }
        // A missing link or a scan_id of 0 or below gives null.
        return scanId <= 0 ? null : GetAutoScanItem(scanId);
    }

    /// <summary>id와 image_hash가 그대로일 때만 저장완료로 표시한다. 조건부 갱신이라
    /// 그 사이 누군가 항목을 바꿨으면 덮어쓰지 않는다(갱신 행 0 = false).</summary>
    internal bool MarkPoSaleScanSaved(AutoScanItem expected)
    {
        using SqliteConnection db = Open();
        using SqliteCommand c = db.CreateCommand();
        // The status is set no matter what it was before. Only a changed id or image_hash stops
        // the update.
        c.CommandText = "update auto_scan_items set status='저장완료' where id=@id and image_hash=@hash";
        AddParam(c, "@id", expected.Id);
        AddParam(c, "@hash", expected.ImageHash);
        return c.ExecuteNonQuery() == 1;
    }
}
