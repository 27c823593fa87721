/*
 * Stores delivery staff, zones, delivery records and door signatures in SQLite, and derives sales
 * figures from the transactions, transaction_items and payments tables. Every method opens its own
 * connection through Open and disposes it before returning, so no connection state is shared
 * between calls. The methods that touch delivery tables call EnsureDeliverySchema (or
 * EnsureDoorSigns) first, while the pure transaction queries do not. Dates travel as invariant
 * "yyyy-MM-dd" text, so SQL comparisons such as tx_date >= @from order them correctly as plain
 * strings.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Deletes by sid; a sid with no row simply affects nothing and raises no error.
    /// </summary>
    public void DeleteDeliveryStaff(string sid)
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        c.CommandText = "delete from delivery_staff where sid=@sid";
        AddParam(c, "@sid", sid);
        c.ExecuteNonQuery();
    }

    public Dictionary<long, string> GetDeliveryZones()
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // Because SaveDeliveryZone trims the zone, saving an all-blank zone stores '' and this
        // filter then hides that partner, which works as clearing the zone without deleting the
        // row.
        c.CommandText = "select partner_id, zone from delivery_zones where zone <> ''";
        using var r = c.ExecuteReader();
        var map = new Dictionary<long, string>();
        while (r.Read()) map[r.GetInt64(0)] = r.GetString(1);
        return map;
    }

    public void SaveDeliveryZone(long partnerId, string zone)
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // Upsert keyed on partner_id, so each partner holds at most one zone and a later save
        // replaces the earlier one.
        c.CommandText = "insert into delivery_zones(partner_id, zone) values(@p, @z) on conflict(partner_id) do update set zone=excluded.zone";
        AddParam(c, "@p", partnerId);
        AddParam(c, "@z", zone.Trim());
        c.ExecuteNonQuery();
    }

    // 고객별 최근 N일 판매 품목을 빈도순으로.
    public Dictionary<long, List<long>> GetRecentSaleItemsByPartner(int days, int perPartner)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText =
            @"select t.partner_id, ti.product_id, count(*) as n
from transaction_items ti join transactions t on t.id = ti.transaction_id
where t.kind = 'Sale' and t.tx_date >= @since and ti.product_id > 0
group by t.partner_id, ti.product_id
order by t.partner_id, n desc";
        // With days = 7 the cutoff is today minus seven days, and the >= makes that day inclusive.
        AddParam(c, "@since", DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = c.ExecuteReader();
        var map = new Dictionary<long, List<long>>();
        while (r.Read())
        {
            // The SQL sorts by partner and then by count descending, so the first rows seen for a
            // partner are its most sold items; with perPartner = 2 and counts 5, 3, 1 the list
            // keeps the first two. A partner still gets an entry even when perPartner is 0.
            if (!map.TryGetValue(r.GetInt64(0), out var l)) l = map[r.GetInt64(0)] = new List<long>();
            if (l.Count < perPartner) l.Add(r.GetInt64(1));
        }
        return map;
    }

    /// <summary>
    /// Column indexes are fixed and must match the select lists in the three record queries below.
    /// Day uses ParseExact, so a malformed day throws, while an unparsable done_at becomes
    /// DateTime.MinValue instead.
    /// </summary>
    private static DeliveryRecord ReadDeliveryRecord(SqliteDataReader r) => new(
        Id: r.GetString(0), Sid: r.GetString(1), StaffName: r.GetString(2),
        Day: DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
        PartnerId: r.GetInt64(4), StoreLabel: r.GetString(5), ItemsJson: r.GetString(6),
        Memo: r.GetString(7), Photo: r.GetInt64(8) != 0,
        DoneAt: DateTime.TryParse(r.GetString(9), CultureInfo.InvariantCulture, DateTimeStyles.None, out var da) ? da : DateTime.MinValue,
        Rev: r.GetInt32(10), Cancelled: r.GetInt64(11) != 0,
        TxId: r.GetInt64(12), TxRev: r.GetInt32(13), ReceiptHash: r.GetString(14),
        Status: r.GetString(15), Note: r.GetString(16), ReturnTxId: r.GetInt64(17));

    public DeliveryRecord? GetDeliveryRecord(string id)
    {
        using var db = Open(); EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        c.CommandText = "select id, sid, staff_name, day, partner_id, store_label, items_json, memo, photo, done_at, rev, cancelled, tx_id, tx_rev, receipt_hash, status, note, return_tx_id from delivery_records where id=@id";
        AddParam(c, "@id", id);
        using var r = c.ExecuteReader();
        // Returns null when no record has this id.
        return r.Read() ? ReadDeliveryRecord(r) : null;
    }

    public List<DeliveryRecord> GetDeliveryRecords(DateTime day)
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // done_at is written as "yyyy-MM-dd HH:mm:ss" by SaveDeliveryRecord, so sorting the text
        // sorts the records by time.
        c.CommandText = "select id, sid, staff_name, day, partner_id, store_label, items_json, memo, photo, done_at, rev, cancelled, tx_id, tx_rev, receipt_hash, status, note, return_tx_id from delivery_records where day=@d order by done_at";
        AddParam(c, "@d", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = c.ExecuteReader();
        var list = new List<DeliveryRecord>();
        while (r.Read()) list.Add(ReadDeliveryRecord(r));
        return list;
    }

    // 특정 거래 시점(일자+ID)까지의 미수금.
    // 하나의 일자에 거래가 여럿이어도 ID 오름차순 = 입력한 순서라, 그 시점 잔액이 정의된다.
    public decimal GetReceivableThrough(long partnerId, long txId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Sale lines add their amount and every other kind subtracts it, counting the partner's
        // transactions ordered by (tx_date, id) up to and including @tx. Payments count only when
        // pay_date is strictly before that transaction's date, so same-day payments are left out.
        // Example: a sale of 100 (id 5, day 1), then a return of 20 (id 7, day 2) and a payment of
        // 50 on day 2, gives 100 - 20 - 0 = 80 through id 7. An unknown txId yields 0.
        c.CommandText =
            @"select coalesce((select sum(case when t.kind='Sale' then i.amount else -i.amount end)
                 from transactions t join transaction_items i on i.transaction_id = t.id, transactions x
                 where x.id = @tx and t.partner_id = @p and (t.tx_date < x.tx_date or (t.tx_date = x.tx_date and t.id <= x.id))), 0)
     - coalesce((select sum(amount) from payments where partner_id = @p and kind = '수금'
                 and pay_date < (select tx_date from transactions where id = @tx)), 0)";
        AddParam(c, "@p", partnerId);
        AddParam(c, "@tx", txId);
        // Convert accepts whichever numeric type SQLite returns for the sum, whether integer or
        // real.
        return Convert.ToDecimal(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public Dictionary<long, decimal> GetReceivablesAll()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // There is no date cutoff here, unlike GetReceivableThrough, so this is the all-time
        // balance per partner.
        c.CommandText = @"select t.partner_id, coalesce(sum(case when t.kind='Sale' then i.amount else -i.amount end), 0)
from transactions t join transaction_items i on i.transaction_id = t.id group by t.partner_id";
        var bal = new Dictionary<long, decimal>();
        using (var r = c.ExecuteReader())
            while (r.Read()) bal[r.GetInt64(0)] = r.GetDecimal(1);
        // A partner with payments but no transactions still gets an entry, equal to the negated
        // payment total.
        foreach (var (k, s) in GetPaymentTotals("수금"))
            bal[k] = bal.GetValueOrDefault(k) - s;
        return bal;
    }
    public List<DeliveryRecord> GetDeliveryRecordsWithSlip(DateTime since)
    {
        using var db = Open(); EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // Only records linked to a transaction (tx_id > 0) and not cancelled are returned, from
        // since inclusive.
        c.CommandText = "select id, sid, staff_name, day, partner_id, store_label, items_json, memo, photo, done_at, rev, cancelled, tx_id, tx_rev, receipt_hash, status, note, return_tx_id from delivery_records where tx_id > 0 and cancelled = 0 and day >= @d order by done_at";
        AddParam(c, "@d", since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = c.ExecuteReader();
        var list = new List<DeliveryRecord>();
        while (r.Read()) list.Add(ReadDeliveryRecord(r));
        return list;
    }

    public void SaveDeliveryRecord(DeliveryRecord d)
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // On an id conflict every column is overwritten with d's values, so a save replaces the
        // whole stored record rather than merging fields.
        c.CommandText = @"insert into delivery_records(id, sid, staff_name, day, partner_id, store_label, items_json, memo, photo, done_at, rev, cancelled, tx_id, tx_rev, receipt_hash, status, note, return_tx_id)
values(@id, @sid, @staff, @day, @pid, @label, @items, @memo, @photo, @at, @rev, @cancelled, @tx, @txrev, @rhash, @status, @note, @rtx)
on conflict(id) do update set sid=excluded.sid, staff_name=excluded.staff_name, day=excluded.day, partner_id=excluded.partner_id,
  store_label=excluded.store_label, items_json=excluded.items_json, memo=excluded.memo, photo=excluded.photo, done_at=excluded.done_at,
  rev=excluded.rev, cancelled=excluded.cancelled, tx_id=excluded.tx_id, tx_rev=excluded.tx_rev, receipt_hash=excluded.receipt_hash,
  status=excluded.status, note=excluded.note, return_tx_id=excluded.return_tx_id";
        AddParam(c, "@id", d.Id); AddParam(c, "@sid", d.Sid); AddParam(c, "@staff", d.StaffName);
        AddParam(c, "@day", d.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(c, "@pid", d.PartnerId); AddParam(c, "@label", d.StoreLabel);
        AddParam(c, "@items", d.ItemsJson); AddParam(c, "@memo", d.Memo);
        AddParam(c, "@photo", d.Photo ? 1 : 0);
        // The format must stay sortable as text and parseable by ReadDeliveryRecord's TryParse.
        AddParam(c, "@at", d.DoneAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        AddParam(c, "@rev", d.Rev);
        AddParam(c, "@cancelled", d.Cancelled ? 1 : 0);
        AddParam(c, "@tx", d.TxId); AddParam(c, "@txrev", d.TxRev);
        AddParam(c, "@rhash", d.ReceiptHash);
        AddParam(c, "@status", d.Status); AddParam(c, "@note", d.Note);
        AddParam(c, "@rtx", d.ReturnTxId);
        c.ExecuteNonQuery();
    }

    // (고객, 품목)별 from 이후 판매 거래 수 — 고객마다 자주 사는 품목을 빈도순으로 perPartner개까지.
    public Dictionary<long, List<long>> GetPartnerFrequentProducts(DateTime from, int perPartner)
        => GetPartnerFrequentProducts(from, perPartner, null);

    // last가 주어지면 (고객, 품목)별 마지막 거래일을 채우고, 전 고객 합산 상위 품목을 고객 0 자리에 함께 담는다.
    public Dictionary<long, List<long>> GetPartnerFrequentProducts(
        DateTime from, int perPartner, Dictionary<(long, long), string>? last)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // count(distinct t.id) counts sale transactions, not lines, so two lines of one product in
        // the same sale count once. Partner 0 and non-positive quantities are excluded, and
        // max(tx_date) is the latest sale date because the dates sort as text.
        c.CommandText =
            @"select t.partner_id, ti.product_id, count(distinct t.id) n, max(t.tx_date) last, max(ti.product_name) nm
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind=@kind and t.tx_date >= @from and t.partner_id > 0 and ti.product_id > 0 and ti.quantity > 0
group by t.partner_id, ti.product_id";
        AddParam(c, "@kind", TransactionKind.Sale.ToString());
        AddParam(c, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = c.ExecuteReader();
        var rows = new List<(long Pid, long Prod, long N, string Last, string Nm)>();
        while (r.Read()) rows.Add((r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetString(3),
            r.IsDBNull(4) ? "" : r.GetString(4)));
        // last receives each (partner, product) latest date, overwriting any values the caller
        // left in the dictionary.
        if (last != null) foreach (var x in rows) last[(x.Pid, x.Prod)] = x.Last;
        // A Korean-culture comparer is used only for the final tie-break on product name.
        var ko = StringComparer.Create(new CultureInfo("ko-KR"), false); // #정렬단일화
        // Ranks by transaction count, then the more recent last date, then name. Example: two
        // products both with n = 3, last sold on 2 and 5 of a month, put the later one first.
        var result = rows.GroupBy(r => r.Pid).ToDictionary(g => g.Key,
            g => g.OrderByDescending(r => r.N).ThenByDescending(r => r.Last, StringComparer.Ordinal)
                .ThenBy(r => r.Nm, ko).Select(r => r.Prod).Take(perPartner).ToList());
        // Key 0 is free for the store-wide list because the query excludes partner_id <= 0.
        if (last != null && rows.Count > 0)
        {
            // 전 고객 합산: 품목별 거래 수 합계와 가장 최근 거래일로 순위를 매겨 상위 StoreWideFavs개.
            var top = rows.GroupBy(r => r.Prod)
                .Select(g => (Prod: g.Key, N: g.Sum(r => r.N), Last: g.Max(r => r.Last), Nm: g.First().Nm))
                .OrderByDescending(x => x.N).ThenByDescending(x => x.Last, StringComparer.Ordinal).ThenBy(x => x.Nm, ko)
                .Take(StoreWideFavs).ToList();
            // Replaces anything at key 0 with the top StoreWideFavs products over all partners.
            result[0] = top.Select(x => x.Prod).ToList();
            foreach (var x in top) last[(0, x.Prod)] = x.Last;
        }
        return result;
    }

    // 메모가 tag로 끝나는 첫 거래의 ID, 없으면 0.
    internal long FindTransactionIdByMemoTag(string tag)
    {
        // A blank tag returns 0 without querying, since any memo would end with an empty tag.
        if (string.IsNullOrWhiteSpace(tag)) return 0;
        using var db = Open();
        using var c = db.CreateCommand();
        // substr with a negative start takes the last length(@tag) characters, so this is an
        // ends-with test. The lowest id wins when several memos match.
        c.CommandText = "select id from transactions where substr(memo, -length(@tag)) = @tag order by id limit 1";
        AddParam(c, "@tag", tag);
        // An integer id comes back as long; no row gives null, which maps to 0.
        return c.ExecuteScalar() is long id ? id : 0;
    }

    internal int CountPartnerTransactions(long partnerId)
    {
        using var db = Open(); using var c = db.CreateCommand();
        // Counts transactions of every kind for the partner, not only sales.
        c.CommandText = "select count(*) from transactions where partner_id=@id";
        AddParam(c, "@id", partnerId);
        return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
    internal long FindPaymentIdByMemoTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag)) return 0;
        using var db = Open();
        using var c = db.CreateCommand();
        // Same ends-with matching as FindTransactionIdByMemoTag, applied to payments.
        c.CommandText = "select id from payments where substr(memo, -length(@tag)) = @tag order by id limit 1";
        AddParam(c, "@tag", tag);
        return c.ExecuteScalar() is long id ? id : 0;
    }
    internal bool PaymentExists(long paymentId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from payments where id=@id";
        AddParam(c, "@id", paymentId);
        // count(*) always returns one row, so the result is a plain greater-than-zero test.
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }
    internal int CountPartnerPayments(long partnerId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from payments where partner_id=@id";
        AddParam(c, "@id", partnerId);
        return Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    internal void SetTransactionMemo(long transactionId, DateTime date, string? memo)
    {
        // Order matters: the writable-mode check and the closed-period check on date must pass
        // before BumpDataVersion runs. The version is bumped even when the update then changes no
        // row. date feeds only the closed check and is not part of the SQL.
        AppMode.EnsureWritable();
        EnsureNotClosed(date, "수정");
        BumpDataVersion();
        using var db = Open();
        using var c = db.CreateCommand();
        // A row whose memo already equals the new value is left untouched. A null memo is written
        // as an empty string.
        c.CommandText = "update transactions set memo=@memo where id=@id and memo <> @memo";
        AddParam(c, "@memo", memo ?? "");
        AddParam(c, "@id", transactionId);
        c.ExecuteNonQuery();
    }

    // 365일 이내 Sale 거래의 상품별 누계.
    // 90일 구간의 거래 수는 quantity>0인 행만 센다.
    public Dictionary<long, ProductSaleStat> GetProductSaleStats()
    {
        // Both windows are counted back from the same captured today, so the 90-day and 365-day
        // cutoffs stay consistent.
        var today = DateTime.Today;
        using var db = Open();
        using var c = db.CreateCommand();
        // In SQLite a cross join with an on clause acts as an inner join. Quantity and amount sums
        // cover all 365 days, including negative lines, while the 90-day count uses only
        // positive-quantity lines. Unlike the other queries, product_id 0 is kept here.
        c.CommandText = @"select ti.product_id, max(t.tx_date),
       count(distinct case when t.tx_date >= @d90 and ti.quantity > 0 then t.id end),
       sum(ti.quantity), sum(ti.amount)
from transactions t cross join transaction_items ti on ti.transaction_id = t.id
where t.kind = @kind and t.tx_date >= @d365 and ti.product_id is not null
group by ti.product_id";
        AddParam(c, "@kind", TransactionKind.Sale.ToString());
        AddParam(c, "@d90", today.AddDays(-90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(c, "@d365", today.AddDays(-365).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var r = c.ExecuteReader();
        var map = new Dictionary<long, ProductSaleStat>();
        while (r.Read())
        {
            // A product whose latest date fails to parse is left out of the map entirely.
            if (!r.IsDBNull(1) && DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var last))
                map[r.GetInt64(0)] = new ProductSaleStat(last.Date, r.GetInt32(2),
                    r.IsDBNull(3) ? 0m : (decimal)r.GetDouble(3), r.IsDBNull(4) ? 0m : (decimal)r.GetDouble(4));
        }
        return map;
    }

    // #수령확인 — 배달 명세 한 건(rid)의 수령확인 서명(PNG) 저장.
    private static void EnsureDoorSigns(SqliteConnection db) => Execute(db,
        @"create table if not exists door_signs (
    rid text primary key,
    png blob not null,
    name text not null default '',
    signed_at text not null default '',
    received_at text not null default '');");

    /// <summary>
    /// Keeps one signature per rid: saving again replaces the image, name and signedAt. received_at
    /// is always reset to the local time of this save, whereas signedAt comes from the caller.
    /// </summary>
    internal void SaveDoorSign(string rid, byte[] png, string name, string signedAt)
    {
        using var db = Open(); EnsureDoorSigns(db);
        using var c = db.CreateCommand();
        c.CommandText = @"insert into door_signs(rid, png, name, signed_at, received_at) values(@r, @p, @n, @s, @a)
on conflict(rid) do update set png=excluded.png, name=excluded.name, signed_at=excluded.signed_at, received_at=excluded.received_at";
        AddParam(c, "@r", rid); AddParam(c, "@p", png); AddParam(c, "@n", name); AddParam(c, "@s", signedAt);
        AddParam(c, "@a", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        c.ExecuteNonQuery();
    }
}
