/*
 * Keeps partner-specific unit prices, a receipt file store linked to transactions, price
 * statistics and duplicate checks over transactions and transaction_items, daily attendance with
 * yearly leave grants, and HR document records. Most public methods open their own SQLite
 * connection with Open and build a parameterized command with AddParam. They run it and dispose
 * both before returning, so no connection state carries between calls. Saves that can hit an
 * existing row use "on conflict" upserts on the tables' unique keys, so callers need not look the
 * row up first. Only SetAttendanceMany wraps its writes in a transaction, and dates are written
 * and compared as invariant-culture text.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // ---------- 거래처별 특별단가 ----------
    public long SavePartnerPrice(PartnerPrice price)
    {
        // Upserts on the (partner_id, product_id, grade, kind) key, then the trailing select reads
        // the id back by that same key. This gives the right id whether the row was inserted or
        // updated, which last_insert_rowid would not after an update.
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
insert into partner_prices(partner_id, product_id, product_name, spec, grade, unit, unit_price, kind, memo, updated_at)
values(@partner_id, @product_id, @product_name, @spec, @grade, @unit, @unit_price, @kind, @memo, current_timestamp)
on conflict(partner_id, product_id, grade, kind) do update set
    product_name=excluded.product_name, spec=excluded.spec, unit=excluded.unit,
    unit_price=excluded.unit_price, memo=excluded.memo, updated_at=current_timestamp;
select id from partner_prices
where partner_id=@partner_id and product_id=@product_id and grade=@grade and kind=@kind
""";
        AddParam(cmd, "@partner_id", price.PartnerId);
        AddParam(cmd, "@product_id", price.ProductId);
        AddParam(cmd, "@product_name", price.ProductName);
        AddParam(cmd, "@spec", price.Spec);
        AddParam(cmd, "@grade", price.Grade);
        AddParam(cmd, "@unit", price.Unit);
        AddParam(cmd, "@unit_price", price.UnitPrice);
        // The kind is stored as the enum member name and read back with Enum.Parse in
        // ReadPartnerPrice, so renaming a TransactionKind member leaves older rows unreadable.
        AddParam(cmd, "@kind", price.Kind.ToString());
        AddParam(cmd, "@memo", price.Memo);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Deleting an id with no row affects nothing and raises no error.
    /// </summary>
    public void DeletePartnerPrice(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from partner_prices where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    public decimal? GetPartnerPrice(long partnerId, long productId, string productName, TransactionKind kind, string grade = "")
    {
        // A partner id of zero or less means there is no partner to price for, so the method
        // answers null without touching the database.
        if (partnerId <= 0) return null;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // A positive productId matches only by product_id. A productId of 0 matches only unlinked
        // rows (product_id 0) with the same name, and a negative one matches nothing. Rows with
        // zero price are ignored. Ordering prefers the exact grade, then a blank-grade row, then
        // any other grade, newest first. Example: asking for grade "A" with rows "A", "" and "B"
        // returns the "A" price, but with only "B" stored it still returns the "B" price.
        cmd.CommandText = """
select unit_price from partner_prices
where partner_id=@partner_id and kind=@kind and unit_price > 0
  and ((@product_id > 0 and product_id = @product_id)
       or (@product_id = 0 and product_id = 0 and product_name = @product_name))
order by case when grade = @grade then 0 when grade = '' then 1 else 2 end, updated_at desc
limit 1
""";
        AddParam(cmd, "@partner_id", partnerId);
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@product_id", productId);
        // Name and grade are trimmed here, but the stored values are compared as saved.
        AddParam(cmd, "@product_name", productName.Trim());
        AddParam(cmd, "@grade", grade.Trim());
        var value = cmd.ExecuteScalar();
        // No matching row gives null, which callers can tell apart from a real price.
        return value is null or DBNull ? null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
    }

    public List<PartnerPrice> GetPartnerRecentProductPrices(long partnerId, TransactionKind kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Reads every priced, named item for this partner and kind, newest date first and then
        // newest item id. The loop below keeps only the first row per product, so each product
        // ends up with its most recent price.
        cmd.CommandText = """
select ti.product_id, ti.product_name, ti.spec, ti.unit, ti.unit_price, t.tx_date, ti.id
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind=@kind and t.partner_id=@partner_id and ti.unit_price > 0 and ti.product_name <> ''
order by t.tx_date desc, ti.id desc
""";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId);
        using var reader = cmd.ExecuteReader();
        var seen = new HashSet<string>();
        var list = new List<PartnerPrice>();
        while (reader.Read())
        {
            var productId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
            var name = reader.GetString(1);
            // Linked items are keyed by id and unlinked ones by name. The P and N prefixes keep
            // product id 12 and a free-text name "12" from colliding. Example: rows for product 5
            // priced 1200 and then an older 1100 yield only 1200.
            var key = productId > 0 ? "P" + productId : "N" + name;
            if (!seen.Add(key)) continue;
            // These records are built from transaction history, not from partner_prices, so they
            // carry id 0 and a blank grade and memo. The transaction date stands in the
            // updated-time slot.
            list.Add(new PartnerPrice(0, partnerId, productId, name,
                reader.GetString(2), "", reader.GetString(3), reader.GetDecimal(4), kind, "",
                DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture)));
        }
        return list;
    }

    /// <summary>
    /// Expects columns 0 to 10 in partner_prices order, with kind and the timestamp as text. A
    /// select feeding it must list columns in exactly that order.
    /// </summary>
    private static PartnerPrice ReadPartnerPrice(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetString(3),
        reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetDecimal(7),
        Enum.Parse<TransactionKind>(reader.GetString(8)), reader.GetString(9),
        DateTime.Parse(reader.GetString(10), CultureInfo.InvariantCulture));

    // ---------- 영수증(증빙) 보관함 ----------
    public long SaveReceiptFile(ReceiptFile file)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Id 0 marks a new receipt, which is inserted and gets its id from last_insert_rowid. Any
        // other id updates that row and echoes the same id back, even when no row had it.
        if (file.Id == 0)
        {
            cmd.CommandText = """
insert into receipt_files(received_at, source, partner_name, amount, file_path, original_name, transaction_id, memo)
values(@received_at, @source, @partner, @amount, @path, @original, @tx, @memo);
select last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
update receipt_files
set received_at=@received_at, source=@source, partner_name=@partner, amount=@amount,
    file_path=@path, original_name=@original, transaction_id=@tx, memo=@memo
where id=@id;
select @id;
""";
            AddParam(cmd, "@id", file.Id);
        }
        // Storing this sortable text form lets "order by received_at" sort chronologically and
        // lets date() in GetReceiptFiles extract the day.
        AddParam(cmd, "@received_at", file.ReceivedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(cmd, "@source", file.Source);
        AddParam(cmd, "@partner", file.PartnerName);
        AddParam(cmd, "@amount", file.Amount);
        AddParam(cmd, "@path", file.FilePath);
        AddParam(cmd, "@original", file.OriginalName);
        AddParam(cmd, "@tx", file.TransactionId);
        AddParam(cmd, "@memo", file.Memo);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public List<ReceiptFile> GetReceiptFiles(DateTime from, DateTime to, string search = "")
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Both range ends are inclusive whole days, because date(received_at) drops the time. An
        // empty trimmed search disables the text filter; otherwise it matches partner name,
        // original file name or memo anywhere.
        cmd.CommandText = """
select id, received_at, source, partner_name, amount, file_path, original_name, transaction_id, memo
from receipt_files
where date(received_at) between @from and @to
  and (@search = '' or partner_name like @like or original_name like @like or memo like @like)
order by received_at desc, id desc
""";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@search", search.Trim());
        // The search text goes into LIKE unescaped, so a % or _ typed by the user acts as a
        // wildcard. SQLite's LIKE ignores case only for ASCII letters.
        AddParam(cmd, "@like", "%" + search.Trim() + "%");
        using var reader = cmd.ExecuteReader();
        var list = new List<ReceiptFile>();
        while (reader.Read())
        {
            list.Add(new ReceiptFile(
                reader.GetInt64(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                reader.GetString(2), reader.GetString(3), reader.GetDecimal(4),
                reader.GetString(5), reader.GetString(6), reader.GetInt64(7), reader.GetString(8)));
        }
        return list;
    }

    public ReceiptFile? FindReceiptFileByPath(string filePath)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Paths match regardless of case. If several rows share a path, the newest id wins.
        cmd.CommandText = """
select id, received_at, source, partner_name, amount, file_path, original_name, transaction_id, memo
from receipt_files
where file_path = @path collate nocase
order by id desc limit 1
""";
        AddParam(cmd, "@path", filePath);
        using var reader = cmd.ExecuteReader();
        // Returns null when no receipt has this path.
        return reader.Read() ? ReadReceiptFile(reader) : null;
    }

    public List<ReceiptFile> GetReceiptFilesByTransaction(long transactionId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, received_at, source, partner_name, amount, file_path, original_name, transaction_id, memo
from receipt_files
where transaction_id = @tx
order by received_at desc, id desc
""";
        AddParam(cmd, "@tx", transactionId);
        using var reader = cmd.ExecuteReader();
        var list = new List<ReceiptFile>();
        while (reader.Read()) list.Add(ReadReceiptFile(reader));
        return list;
    }

    /// <summary>
    /// Maps the nine receipt columns by position. The select lists in FindReceiptFileByPath and
    /// GetReceiptFilesByTransaction must keep this order, and GetReceiptFiles repeats the same
    /// mapping inline.
    /// </summary>
    private static ReceiptFile ReadReceiptFile(SqliteDataReader reader) => new(
        reader.GetInt64(0), DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
        reader.GetString(2), reader.GetString(3), reader.GetDecimal(4),
        reader.GetString(5), reader.GetString(6), reader.GetInt64(7), reader.GetString(8));

    public void LinkReceiptToTransaction(long receiptId, long transactionId, string partnerName, decimal amount)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Always sets the transaction link. An empty partner name or an amount of 0 keeps the
        // stored value, so linking without those details does not blank them out.
        cmd.CommandText = """
update receipt_files set transaction_id=@tx,
    partner_name=case when @partner='' then partner_name else @partner end,
    amount=case when @amount=0 then amount else @amount end
where id=@id
""";
        AddParam(cmd, "@tx", transactionId);
        AddParam(cmd, "@partner", partnerName);
        AddParam(cmd, "@amount", amount);
        AddParam(cmd, "@id", receiptId);
        cmd.ExecuteNonQuery();
    }

    public void DeleteReceiptFile(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from receipt_files where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- 품목명 단가 분석 ----------
    public PriceStat GetItemPriceStats(long partnerId, string productName, TransactionKind kind)
    {
        // Trimmed before the emptiness check, so a name made only of spaces counts as blank and
        // returns zero stats without a query.
        productName = productName.Trim();
        if (productName.Length == 0) return new PriceStat(0, 0, 0, 0);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The partner condition is appended only for a nonzero partnerId, so 0 gives statistics
        // across all partners of this kind. The name must match exactly and zero-priced lines are
        // skipped. An aggregate without group by yields one row even when nothing matches, and
        // coalesce turns the null averages into 0, so that case reads as count 0.
        cmd.CommandText = """
select count(*), coalesce(avg(ti.unit_price),0), coalesce(min(ti.unit_price),0), coalesce(max(ti.unit_price),0)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind=@kind and ti.product_name=@name and ti.unit_price > 0
""" + (partnerId != 0 ? " and t.partner_id = @partner_id" : "");
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@name", productName);
        AddParam(cmd, "@partner_id", partnerId);
        using var reader = cmd.ExecuteReader();
        return reader.Read()
            ? new PriceStat(reader.GetInt32(0), reader.GetDecimal(1), reader.GetDecimal(2), reader.GetDecimal(3))
            : new PriceStat(0, 0, 0, 0);
    }

    // ---------- 중복 거래 경고 ----------
    public bool HasSimilarTransaction(long partnerId, DateTime date, decimal total, TransactionKind kind, long excludeId = 0)
    {
        // Without a partner or a positive total there is nothing meaningful to compare, so no
        // warning is given.
        if (partnerId <= 0 || total <= 0) return false;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Counts other transactions of the same kind, partner and day whose item amounts sum to
        // within 1 of the given total. Example: a total of 10000 matches a stored sum anywhere
        // from 9999 to 10001. A transaction with no items has a null sum and so never matches.
        // excludeId leaves out the transaction being edited.
        cmd.CommandText = """
select count(*)
from transactions t
where t.kind=@kind and t.partner_id=@partner_id and t.tx_date=@date and t.id <> @exclude
  and abs((select sum(i.amount) from transaction_items i where i.transaction_id = t.id) - @total) <= 1
""";
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@partner_id", partnerId);
        // tx_date is compared as exact yyyy-MM-dd text, so the time of day on the DateTime is
        // ignored.
        AddParam(cmd, "@date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@total", total);
        AddParam(cmd, "@exclude", excludeId);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    // ---------- 근태 ----------
    public List<AttendanceRecord> GetAttendance(long employeeId, string yearMonth)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // yearMonth is a plain prefix match on work_date, so an empty yearMonth returns every row
        // for the employee.
        cmd.CommandText = """
select id, employee_id, work_date, status, memo from attendance
where employee_id=@emp and work_date like @ym order by work_date
""";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@ym", yearMonth + "%");
        var list = new List<AttendanceRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new AttendanceRecord(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return list;
    }

    public void SetAttendance(long employeeId, string workDate, string status, string memo)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Blank status and blank memo together mean the day is cleared, so the row is deleted
        // rather than saved empty. The status and memo parameters are only added on the insert
        // path.
        if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(memo))
        {
            cmd.CommandText = "delete from attendance where employee_id=@emp and work_date=@d";
        }
        else
        {
            cmd.CommandText = """
insert into attendance(employee_id, work_date, status, memo) values(@emp, @d, @status, @memo)
on conflict(employee_id, work_date) do update set status=excluded.status, memo=excluded.memo
""";
            // Trimming matters because the leave queries match the status text exactly against the
            // two listed values.
            AddParam(cmd, "@status", status.Trim());
            AddParam(cmd, "@memo", memo.Trim());
        }
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@d", workDate);
        cmd.ExecuteNonQuery();
    }

    public decimal GetLeaveUsed(long employeeId, int year)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Pulls only the two leave statuses for dates beginning with the year. How each day is
        // counted is left to PayrollCalc.LeaveUsed.
        cmd.CommandText = """
select work_date, status from attendance
where employee_id=@emp and work_date like @y and status in ('휴가', '반차')
""";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@y", $"{year}-%");
        var list = new List<(string, string)>();
        // The using block closes the reader before the collected rows are handed to the
        // calculation.
        using (var reader = cmd.ExecuteReader())
        while (reader.Read()) list.Add((reader.GetString(0), reader.GetString(1)));
        return PayrollCalc.LeaveUsed(list);
    }

    public decimal GetLeaveUsedBetween(long employeeId, DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Both bounds are inclusive text comparisons, which order correctly while work_date is
        // stored as yyyy-MM-dd.
        cmd.CommandText = """
select work_date, status from attendance
where employee_id=@emp and work_date >= @from and work_date <= @to and status in ('휴가', '반차')
""";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var list = new List<(string, string)>();
        using (var reader = cmd.ExecuteReader())
        while (reader.Read()) list.Add((reader.GetString(0), reader.GetString(1)));
        return PayrollCalc.LeaveUsed(list);
    }

    public List<AttendanceRecord> GetAttendanceMonth(string yearMonth)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Covers all employees, ordered by employee and then date so each person's days come out
        // grouped.
        cmd.CommandText = "select id, employee_id, work_date, status, memo from attendance where work_date like @ym order by employee_id, work_date";
        AddParam(cmd, "@ym", yearMonth + "%");
        var list = new List<AttendanceRecord>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new AttendanceRecord(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4)));
        return list;
    }

    public void SetAttendanceMany(IEnumerable<(long employeeId, string workDate, string status, string memo)> items)
    {
        using var db = Open();
        // All edits share one transaction. If any statement throws, Commit is never reached and
        // disposing the transaction rolls back every change in the batch.
        using var tx = db.BeginTransaction();
        foreach (var (employeeId, workDate, status, memo) in items)
        {
            using var cmd = db.CreateCommand();
            // Microsoft.Data.Sqlite rejects a command on a connection with an open transaction
            // unless the command is enlisted in it.
            cmd.Transaction = tx;
            // Uses the same clear-or-upsert rule as SetAttendance, applied to each item.
            if (string.IsNullOrWhiteSpace(status) && string.IsNullOrWhiteSpace(memo))
            {
                cmd.CommandText = "delete from attendance where employee_id=@emp and work_date=@d";
            }
            else
            {
                cmd.CommandText = """
insert into attendance(employee_id, work_date, status, memo) values(@emp, @d, @status, @memo)
on conflict(employee_id, work_date) do update set status=excluded.status, memo=excluded.memo
""";
                AddParam(cmd, "@status", status.Trim());
                AddParam(cmd, "@memo", memo.Trim());
            }
            AddParam(cmd, "@emp", employeeId);
            AddParam(cmd, "@d", workDate);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public (decimal Days, string Memo) GetLeaveGrant(long employeeId, int year)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select days, memo from leave_grants where employee_id=@emp and year=@y";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@y", year);
        using var reader = cmd.ExecuteReader();
        // A missing grant reads as 0 days and an empty memo, the same as a grant explicitly saved
        // as 0.
        return reader.Read() ? (reader.GetDecimal(0), reader.GetString(1)) : (0, "");
    }

    public void SetLeaveGrant(long employeeId, int year, decimal days, string memo)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Only one grant exists per employee and year, so saving again replaces the days and memo.
        cmd.CommandText = """
insert into leave_grants(employee_id, year, days, memo) values(@emp, @y, @days, @memo)
on conflict(employee_id, year) do update set days=excluded.days, memo=excluded.memo
""";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@y", year);
        AddParam(cmd, "@days", days);
        AddParam(cmd, "@memo", memo.Trim());
        cmd.ExecuteNonQuery();
    }

    // ---------- 인사서류 ----------
    public List<HrDocument> GetHrDocuments(long employeeId = 0)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // An employeeId of 0 returns documents for every employee, newest id first.
        cmd.CommandText = """
select id, employee_id, doc_type, file_name, note, created_at from hr_documents
where @emp = 0 or employee_id = @emp order by id desc
""";
        AddParam(cmd, "@emp", employeeId);
        var list = new List<HrDocument>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new HrDocument(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5)));
        return list;
    }

    public long AddHrDocument(long employeeId, string docType, string fileName, string note)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Returns the new row's id from the same batch.
        cmd.CommandText = "insert into hr_documents(employee_id, doc_type, file_name, note) values(@emp, @type, @file, @note);\r\nselect last_insert_rowid();";
        AddParam(cmd, "@emp", employeeId);
        AddParam(cmd, "@type", docType.Trim());
        AddParam(cmd, "@file", fileName.Trim());
        AddParam(cmd, "@note", note.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void DeleteHrDocument(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from hr_documents where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    private void EnsureCardFax(SqliteConnection db)
    {
        // The flag makes the column checks run once per AppDb instance. It is set only after all
        // three EnsureColumn calls return, so a failure is retried on the next call.
        if (_cardFaxReady) return;
        EnsureColumn(db, "business_cards", "fax", "text not null default ''");
        EnsureColumn(db, "business_cards", "image_back", "text not null default ''");
        EnsureColumn(db, "business_cards", "card_groups", "text not null default ''");
        _cardFaxReady = true;
    }
}
