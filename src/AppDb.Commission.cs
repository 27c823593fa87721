/*
 * Commission data access for the partial AppDb class. It covers product lookups used for purchase
 * pricing, commission vendors, payments to those vendors, period and all-time commission balances
 * built from purchase transaction items, and barcode prefix queries. Each method opens its own
 * connection through Open and binds values with AddParam. Only vendor saves and default changes
 * use a transaction. Dates are stored and compared as yyyy-MM-dd text, so a between filter
 * includes both end days, and time of day never affects which rows match.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// With a positive productId, the price is read by id. Otherwise active products are filtered
    /// by name, and each optional attribute is ignored when it is empty after trimming. The method
    /// returns 0 when nothing matches and also when more than one product matches. For example, two
    /// active rows named "apple" that differ only in grade, queried with an empty grade, give 0
    /// rather than either price.
    /// </summary>
    public decimal GetDefaultPurchaseCost(long productId, string productName, string spec = "", string grade = "", string unit = "", string origin = "")
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = productId > 0
            ? "select default_purchase_price from products where id=@id limit 1"
            : @"select default_purchase_price from products
where name=@name and is_active=1
  and (@spec='' or spec=@spec)
  and (@grade='' or grade=@grade)
  and (@unit='' or unit=@unit)
  and (@origin='' or origin=@origin)
order by id
limit 2";
        // Every parameter is bound whichever query text was chosen. The id query simply does not
        // use the name and attribute values.
        AddParam(command, "@id", productId); AddParam(command, "@name", productName.Trim()); AddParam(command, "@spec", spec.Trim()); AddParam(command, "@grade", grade.Trim()); AddParam(command, "@unit", unit.Trim()); AddParam(command, "@origin", origin.Trim());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return 0m;
        }
        decimal price = reader.GetDecimal(0);
        // limit 2 is enough to detect ambiguity: a second row means the filters did not single out
        // one product. With the id query, limit 1 means a second row never appears.
        return reader.Read() ? 0m : price;
    }

    /// <summary>
    /// Uses the same matching rules as the name branch of GetDefaultPurchaseCost. It returns 0 for
    /// a blank name, for no match, or for more than one match, so a 0 alone does not say which of
    /// these happened.
    /// </summary>
    public long ResolveProductIdForPricing(string productName, string spec = "", string grade = "", string unit = "", string origin = "")
    {
        productName = productName.Trim();
        if (productName.Length == 0)
        {
            return 0;
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"select id from products
where name=@name and is_active=1
  and (@spec='' or spec=@spec)
  and (@grade='' or grade=@grade)
  and (@unit='' or unit=@unit)
  and (@origin='' or origin=@origin)
order by id
limit 2";
        AddParam(command, "@name", productName); AddParam(command, "@spec", spec.Trim()); AddParam(command, "@grade", grade.Trim()); AddParam(command, "@unit", unit.Trim()); AddParam(command, "@origin", origin.Trim());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            return 0;
        }
        long productId = reader.GetInt64(0);
        // A second matching row makes the result 0 instead of the lowest id, even though rows are
        // ordered by id.
        return reader.Read() ? 0 : productId;
    }

    /// <summary>
    /// Returns true only when at least two active products match. Zero matches and a blank name
    /// both give false, so this check, paired with ResolveProductIdForPricing, separates an
    /// ambiguous name from a missing one.
    /// </summary>
    public bool IsProductPricingAmbiguous(string productName, string spec = "", string grade = "", string unit = "", string origin = "")
    {
        productName = productName.Trim();
        if (productName.Length == 0)
        {
            return false;
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The inner limit 2 caps the count at 2, which is all the > 1 test needs. No ordering is
        // required because only the count is read.
        command.CommandText = @"select count(*) from (
    select id from products
    where name=@name and is_active=1
      and (@spec='' or spec=@spec)
      and (@grade='' or grade=@grade)
      and (@unit='' or unit=@unit)
      and (@origin='' or origin=@origin)
    limit 2
)";
        AddParam(command, "@name", productName);
        AddParam(command, "@spec", spec.Trim()); AddParam(command, "@grade", grade.Trim()); AddParam(command, "@unit", unit.Trim()); AddParam(command, "@origin", origin.Trim());
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) > 1;
    }

    public List<CommissionVendor> GetCommissionVendors(bool activeOnly = false)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"select id, code, name, commission_rate, bank_account, is_active, is_default, display_order, memo
from commission_vendors
where @active_only=0 or is_active=1
order by is_default desc, display_order, name";
        AddParam(command, "@active_only", activeOnly ? 1 : 0);
        using var reader = command.ExecuteReader();
        var result = new List<CommissionVendor>();
        while (reader.Read())
        {
            result.Add(ReadCommissionVendor(reader));
        }
        return result;
    }

    /// <summary>
    /// Loads the full vendor list, inactive rows included, and filters it in memory. It returns
    /// null when no vendor has that id.
    /// </summary>
    public CommissionVendor? GetCommissionVendor(long id) => GetCommissionVendors().FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// An Id of 0 or less inserts a new row; any other Id updates that row. Both SQL branches end
    /// with a select of the row id, so ExecuteScalar returns the id in either case.
    /// </summary>
    public long SaveCommissionVendor(CommissionVendor vendor)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // The flag is cleared on every vendor before the upsert, so after saving a default vendor
        // exactly that row has is_default=1. Running the clear after the upsert would wipe the
        // flag just written. Saving a non-default vendor leaves other rows' flags untouched.
        if (vendor.IsDefault)
        {
            using var clear = connection.CreateCommand();
            clear.Transaction = transaction;
            clear.CommandText = "update commission_vendors set is_default=0";
            clear.ExecuteNonQuery();
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = vendor.Id <= 0
            ? @"insert into commission_vendors(code, name, commission_rate, bank_account, is_active, is_default, display_order, memo, updated_at)
values(@code, @name, @rate, @account, @active, @default, @order, @memo, @updated_at);
select last_insert_rowid();"
            : @"update commission_vendors set code=@code, name=@name, commission_rate=@rate,
    bank_account=@account, is_active=@active, is_default=@default,
    display_order=@order, memo=@memo, updated_at=@updated_at
where id=@id;
select @id;";
        if (vendor.Id > 0) AddParam(command, "@id", vendor.Id);
        AddParam(command, "@code", vendor.Code.Trim()); AddParam(command, "@name", vendor.Name.Trim());
        AddParam(command, "@rate", vendor.CommissionRate); AddParam(command, "@account", vendor.BankAccount.Trim());
        AddParam(command, "@active", vendor.IsActive ? 1 : 0); AddParam(command, "@default", vendor.IsDefault ? 1 : 0);
        AddParam(command, "@order", vendor.DisplayOrder); AddParam(command, "@memo", vendor.Memo.Trim());
        AddParam(command, "@updated_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        long id = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        // If any statement throws, the transaction is disposed without Commit and rolls back. The
        // default flags cleared above are then restored as well.
        transaction.Commit();
        return id;
    }

    /// <summary>
    /// The partner-to-vendor link is kept as a setting keyed by partner id; partner 7 uses the key
    /// "commission.partner_vendor.7". A non-positive partner, a missing or unparseable setting, or
    /// a non-positive stored value all yield 0.
    /// </summary>
    public long GetPartnerCommissionVendor(long partnerId)
    {
        return partnerId > 0 && long.TryParse(GetSetting($"commission.partner_vendor.{partnerId}", ""), out long value) && value > 0 ? value : 0;
    }

    public void SetPartnerCommissionVendor(long partnerId, long vendorId)
    {
        if (partnerId <= 0) return;
        // A vendorId of 0 or less stores an empty string, which GetPartnerCommissionVendor reads
        // back as 0. Whether the vendor exists is not checked.
        SaveSetting($"commission.partner_vendor.{partnerId}", vendorId > 0 ? vendorId.ToString(CultureInfo.InvariantCulture) : "");
    }

    /// <summary>
    /// Clears the default flag everywhere, then sets it on the given vendor and reactivates that
    /// vendor, all in one transaction. If no row has that id, the commit leaves no default vendor
    /// at all.
    /// </summary>
    public void SetDefaultCommissionVendor(long id)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var clear = connection.CreateCommand(); clear.Transaction = transaction;
        clear.CommandText = "update commission_vendors set is_default=0"; clear.ExecuteNonQuery();
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = "update commission_vendors set is_default=1, is_active=1 where id=@id"; AddParam(command, "@id", id);
        command.ExecuteNonQuery(); transaction.Commit();
    }

    /// <summary>
    /// A vendor referenced by any transaction item or payment is only deactivated and stripped of
    /// the default flag, so existing references still resolve. An unreferenced vendor is deleted
    /// outright. The usage check and the change run as separate statements without a transaction.
    /// </summary>
    public void DeleteCommissionVendor(long id)
    {
        using var connection = Open();
        using var usage = connection.CreateCommand();
        usage.CommandText = @"select (select count(*) from transaction_items where commission_vendor_id=@id)
     + (select count(*) from commission_payments where vendor_id=@id)";
        AddParam(usage, "@id", id);
        bool used = Convert.ToInt32(usage.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        using var command = connection.CreateCommand();
        command.CommandText = used ? "update commission_vendors set is_active=0, is_default=0 where id=@id" : "delete from commission_vendors where id=@id";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Column positions must match the select list in GetCommissionVendors. Integer flags are read
    /// as true when they are nonzero.
    /// </summary>
    private static CommissionVendor ReadCommissionVendor(SqliteDataReader reader) => new(
        reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetDecimal(3), reader.GetString(4),
        reader.GetInt64(5) != 0, reader.GetInt64(6) != 0, reader.GetInt32(7), reader.GetString(8));

    /// <summary>
    /// The time of day is dropped from both bounds and the range includes both end days. A vendorId
    /// of 0 returns payments for all vendors. The vendor name comes back empty when the vendor row
    /// no longer exists, and the newest payments come first.
    /// </summary>
    public List<CommissionPayment> GetCommissionPayments(DateTime from, DateTime to, long vendorId = 0)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"select cp.id, cp.vendor_id, coalesce(cv.name, ''), cp.payment_date, cp.amount, cp.payment_method, cp.memo
from commission_payments cp
left join commission_vendors cv on cv.id=cp.vendor_id
where cp.payment_date between @from and @to and (@vendor_id=0 or cp.vendor_id=@vendor_id)
order by cp.payment_date desc, cp.id desc";
        AddParam(command, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); AddParam(command, "@to", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); AddParam(command, "@vendor_id", vendorId);
        using var reader = command.ExecuteReader();
        var result = new List<CommissionPayment>();
        while (reader.Read()) result.Add(new CommissionPayment(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture), reader.GetDecimal(4), reader.GetString(5), reader.GetString(6)));
        return result;
    }

    /// <summary>
    /// Follows the same insert-or-update pattern as SaveCommissionVendor, but as a single command
    /// without a transaction. Payment dates are stored without a time part.
    /// </summary>
    public long SaveCommissionPayment(CommissionPayment payment)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = payment.Id <= 0
            ? @"insert into commission_payments(vendor_id, payment_date, amount, payment_method, memo)
values(@vendor_id, @date, @amount, @method, @memo);
select last_insert_rowid();"
            : @"update commission_payments set vendor_id=@vendor_id, payment_date=@date,
    amount=@amount, payment_method=@method, memo=@memo where id=@id;
select @id;";
        if (payment.Id > 0) AddParam(command, "@id", payment.Id);
        AddParam(command, "@vendor_id", payment.VendorId); AddParam(command, "@date", payment.PaymentDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(command, "@amount", payment.Amount); AddParam(command, "@method", payment.PaymentMethod.Trim()); AddParam(command, "@memo", payment.Memo.Trim());
        return Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void DeleteCommissionPayment(long id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand(); command.CommandText = "delete from commission_payments where id=@id"; AddParam(command, "@id", id); command.ExecuteNonQuery();
    }

    /// <summary>paid 는 선택 기간 안의 지급액만 집계한다.</summary>
    public List<CommissionSummaryRow> GetCommissionSummary(DateTime from, DateTime to)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // accrued totals purchase items per vendor within the period, and paid totals payments
        // made within the same period. The balance in the last column is accrued minus paid and
        // can be negative: 30,000 accrued against 50,000 paid gives -20,000. The displayed rate is
        // the plain average of item rates, falling back to the vendor's configured rate when the
        // period has no items. Inactive vendors appear only if they have items or payments in the
        // period.
        command.CommandText = @"with accrued as (
    select ti.commission_vendor_id vendor_id,
           count(*) item_count,
           sum(ti.amount) purchase_amount,
           sum(ti.commission_amount) commission_amount,
           avg(ti.commission_rate) actual_rate
    from transaction_items ti
    join transactions t on t.id=ti.transaction_id
    where t.kind='Purchase' and ti.commission_vendor_id > 0
      and t.tx_date between @from and @to
    group by ti.commission_vendor_id
), paid as (
    select vendor_id, sum(amount) paid_amount
    from commission_payments
    where payment_date between @from and @to
    group by vendor_id
)
select cv.id, cv.name, coalesce(a.actual_rate, cv.commission_rate),
       coalesce(a.item_count, 0), coalesce(a.purchase_amount, 0),
       coalesce(a.commission_amount, 0), coalesce(p.paid_amount, 0),
       coalesce(a.commission_amount, 0) - coalesce(p.paid_amount, 0)
from commission_vendors cv
left join accrued a on a.vendor_id=cv.id
left join paid p on p.vendor_id=cv.id
where cv.is_active=1 or a.item_count is not null or p.paid_amount is not null
order by cv.is_default desc, cv.display_order, cv.name";
        AddParam(command, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(command, "@to", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        var rows = new List<CommissionSummaryRow>();
        while (reader.Read()) rows.Add(new(reader.GetInt64(0), reader.GetString(1), reader.GetDecimal(2), reader.GetInt32(3), reader.GetDecimal(4), reader.GetDecimal(5), reader.GetDecimal(6), reader.GetDecimal(7)));
        return rows;
    }

    /// <summary>
    /// Unlike GetCommissionSummary, these totals cover all time. Payments are applied to each
    /// vendor's daily accruals oldest day first. oldestUnpaid receives the last day that payments
    /// fully cover, and firstUnpaid the first day they do not cover. Example: days A=10, B=20, C=30
    /// with 35 paid. A leaves 25, B leaves 5, and C needs 30, so oldestUnpaid=B and firstUnpaid=C.
    /// </summary>
    public Dictionary<long, CommissionTotals> GetCommissionTotals()
    {
        var accrual = new Dictionary<long, List<(string Date, decimal Total)>>();
        var payments = new Dictionary<long, (decimal Total, string LastDate)>();
        using var connection = Open();
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"
                select ti.commission_vendor_id, t.tx_date, sum(ti.commission_amount)
                from transaction_items ti
                join transactions t on t.id=ti.transaction_id
                where t.kind='Purchase' and ti.commission_vendor_id > 0
                group by ti.commission_vendor_id, t.tx_date
                order by ti.commission_vendor_id, t.tx_date
                ";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                long vendorId = reader.GetInt64(0);
                if (!accrual.TryGetValue(vendorId, out var list)) accrual[vendorId] = list = new();
                // Because the query sorts by vendor and then by date, each vendor's list stays in
                // ascending date order, which the payment walk below relies on.
                list.Add((reader.GetString(1), Dec(reader.GetValue(2))));
            }
        }
        using (var command = connection.CreateCommand())
        {
            command.CommandText = @"
                select vendor_id, sum(amount), max(payment_date)
                from commission_payments group by vendor_id
                ";
            using var reader = command.ExecuteReader();
            while (reader.Read())
                payments[reader.GetInt64(0)] = (Dec(reader.GetValue(1)), reader.IsDBNull(2) ? "" : reader.GetString(2));
        }
        var result = new Dictionary<long, CommissionTotals>();
        // The loop takes the union of both key sets. A vendor with only payments gets an empty
        // series, and a vendor with only accruals gets paid 0.
        foreach (long vendorId in accrual.Keys.Concat(payments.Keys).Distinct())
        {
            var series = accrual.GetValueOrDefault(vendorId, []);
            var (paid, lastDate) = payments.GetValueOrDefault(vendorId, (0m, ""));
            decimal accrued = series.Sum(x => x.Total);
            decimal remaining = paid;
            string oldestUnpaid = "", firstUnpaid = "";
            foreach (var (date, total) in series)
            {
                // A day counts only when the remaining payment covers its whole total; partial
                // coverage is not split. When every day is covered, firstUnpaid stays empty.
                if (remaining >= total) { remaining -= total; oldestUnpaid = date; continue; }
                firstUnpaid = date;
                break;
            }
            result[vendorId] = new(accrued, paid, lastDate, oldestUnpaid, firstUnpaid);
        }
        return result;
    }

    /// <summary>
    /// Returns line-level purchase items that carry a commission vendor, within an inclusive date
    /// range. A vendorId of 0 means all vendors. The inner join to partners drops items whose
    /// transaction has no matching partner, and rows are ordered by date and then item id.
    /// </summary>
    public List<CommissionDetailRow> GetCommissionDetails(DateTime from, DateTime to, long vendorId = 0, string search = "")
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = @"select t.tx_date, p.name, ti.product_name, ti.quantity, ti.unit_price, ti.amount,
       ti.commission_rate, ti.commission_amount, coalesce(cv.name, '')
from transaction_items ti
join transactions t on t.id=ti.transaction_id
join partners p on p.id=t.partner_id
left join commission_vendors cv on cv.id=ti.commission_vendor_id
where t.kind='Purchase' and ti.commission_vendor_id > 0
  and t.tx_date between @from and @to
  and (@vendor_id=0 or ti.commission_vendor_id=@vendor_id)
  and (@search='' or p.name like '%' || @search || '%' or ti.product_name like '%' || @search || '%')
order by t.tx_date, ti.id";
        AddParam(command, "@from", from.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(command, "@to", to.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(command, "@vendor_id", vendorId); AddParam(command, "@search", search.Trim());
        using var reader = command.ExecuteReader();
        var rows = new List<CommissionDetailRow>();
        while (reader.Read())
            rows.Add(new(DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture), reader.GetString(1), reader.GetString(2),
                reader.GetDecimal(3), reader.GetDecimal(4), reader.GetDecimal(5), reader.GetDecimal(6), reader.GetDecimal(7), reader.GetString(8)));
        return rows;
    }

    /// <summary>
    /// The prefix is compared with substr instead of LIKE, so its characters match only themselves.
    /// An empty prefix has length 0 and therefore matches every barcode.
    /// </summary>
    public List<string> GetBarcodesStartingWith(string prefix)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "select distinct barcode from product_barcodes where substr(barcode, 1, length(@p)) = @p";
        AddParam(command, "@p", prefix);

        var result = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(reader.GetString(0));
        }
        return result;
    }

    /// <summary>같은 접두로 시작하는 13자리 바코드 중 특정 source로 저장된 것이 몇 개인지 센다.</summary>
    public int CountBarcodesFromSource(string prefix, string source)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Counts distinct barcodes that are exactly 13 characters long, start with the prefix and
        // carry the given source value.
        command.CommandText = "select count(distinct barcode) from product_barcodes where substr(barcode, 1, length(@p)) = @p and length(barcode) = 13 and source = @s";
        AddParam(command, "@p", prefix);
        AddParam(command, "@s", source);
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
