/*
 * Keeps pass-report bundles and their lot allocations, daily sales figures and delivery-staff
 * records in the SQLite store. Each public method opens its own connection, and writes that span
 * several statements run inside one transaction that is committed last. The set of six unsubmitted
 * statuses is written out in the replace, read and delete queries and must match in all of them.
 * GetDailySales builds on GetDailySalesDetail, which ties each payment either to a sale slip or to
 * a loose list. The delivery methods call EnsureDeliverySchema before they touch their tables.
 */
namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>정정 제출: 거래의 미제출 묶음(대기·보류·합산대기·제출준비·제출중·오류)을 지우고 새 묶음으로 바꾼다. needFix 묶음은 정정필요로 표시.</summary>
    public void ReplaceUnsubmittedPassReports(long transactionId,
        IReadOnlyList<(PassReport R, List<(long LotId, decimal Kg)> Lines)> inserts,
        IReadOnlyList<(long ReportId, string Reason)> needFix)
    {
        using var db = Open();
        // One transaction covers the delete, the needFix marks and the inserts. If any step
        // throws, the transaction is disposed without Commit and is rolled back, so the old
        // bundles stay in place.
        using var tx = db.BeginTransaction();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            // The lot rows go first because their subquery finds reports by status. If the reports
            // were deleted first, the subquery would match nothing and their lot rows would be
            // left behind.
            c.CommandText = """
                delete from pass_report_lots where report_id in
                    (select id from pass_reports where transaction_id=@tx and status in ('대기','보류','합산대기','제출준비','제출중','오류'));
                delete from pass_reports where transaction_id=@tx and status in ('대기','보류','합산대기','제출준비','제출중','오류');
                """;
            AddParam(c, "@tx", transactionId);
            c.ExecuteNonQuery();
        }
        // This runs after the delete, so a needFix id whose report had one of the six unsubmitted
        // statuses is already gone and its update changes no row. Only reports in other statuses
        // are marked.
        foreach (var (rid, reason) in needFix)
        {
            using var c = db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "update pass_reports set status='정정필요', hold_reason=@hold where id=@id";
            AddParam(c, "@hold", reason);
            AddParam(c, "@id", rid);
            c.ExecuteNonQuery();
        }
        // The same connection and transaction are passed down so that each insert joins this
        // transaction.
        foreach (var (r, lines) in inserts)
            InsertPassReportIn(db, tx, r, lines);
        tx.Commit();
    }

    /// <summary>거래의 미제출 묶음에 배분된 로트·중량.</summary>
    public List<(long LotId, decimal Kg)> GetUnsubmittedPassAllocations(long transactionId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Uses the same six statuses as the delete. It returns one row per allocation line, so a
        // lot split across several bundles appears several times and callers must sum the weights
        // themselves.
        c.CommandText = """
            select l.lot_id, l.alloc_kg from pass_report_lots l join pass_reports r on r.id = l.report_id
            where r.transaction_id=@tx and r.status in ('대기','보류','합산대기','제출준비','제출중','오류')
            """;
        AddParam(c, "@tx", transactionId);
        var list = new List<(long, decimal)>();
        using var rd = c.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetInt64(0), rd.GetDecimal(1)));
        return list;
    }

    /// <summary>거래의 미제출 묶음을 지운다.</summary>
    public void DeleteUnsubmittedPassReports(long transactionId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The same two-step delete as in ReplaceUnsubmittedPassReports, with lot rows first. Here
        // both statements run in one command and no explicit transaction is opened.
        c.CommandText = """
            delete from pass_report_lots where report_id in
                (select id from pass_reports where transaction_id=@tx and status in ('대기','보류','합산대기','제출준비','제출중','오류'));
            delete from pass_reports where transaction_id=@tx and status in ('대기','보류','합산대기','제출준비','제출중','오류');
            """;
        AddParam(c, "@tx", transactionId);
        c.ExecuteNonQuery();
    }

    // 묶음 상태 변경 — 제출번호·제출일은 비어 있으면 기존 값 유지
    public void SetPassReportStatus(long id, string status, string holdReason = "", string submitRef = "", string submittedAt = "")
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // An empty ref or date keeps the stored value, so this method cannot clear those two
        // columns. The hold reason is always overwritten: calling SetPassReportStatus(5, s) sets
        // hold_reason to empty but keeps submit_ref.
        c.CommandText = """
            update pass_reports set status=@status, hold_reason=@hold,
                submit_ref = case when @ref = '' then submit_ref else @ref end,
                submitted_at = case when @at = '' then submitted_at else @at end
            where id=@id
            """;
        AddParam(c, "@status", status);
        AddParam(c, "@hold", holdReason);
        AddParam(c, "@ref", submitRef);
        AddParam(c, "@at", submittedAt);
        AddParam(c, "@id", id);
        c.ExecuteNonQuery();
    }

    // 취소된 묶음을 제외한 활성 묶음의 배분(제출상태가 함께)
    public List<(long LotId, decimal Kg, string Status, string SubmittedAt)> GetPassAllocations()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Only the cancel status is excluded, so submitted bundles are included too. Status and
        // submitted_at are returned so callers can tell them apart.
        c.CommandText = """
            select l.lot_id, l.alloc_kg, r.status, r.submitted_at
            from pass_report_lots l join pass_reports r on r.id = l.report_id
            where r.status <> '취소'
            """;
        var list = new List<(long, decimal, string, string)>();
        using var rd = c.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetInt64(0), rd.GetDecimal(1), rd.GetString(2), rd.GetString(3)));
        return list;
    }

    /// <summary>
    /// Replaces all allocations of one report inside one transaction. An empty sequence leaves the
    /// report with no lot rows.
    /// </summary>
    public void SetPassReportLots(long reportId, IEnumerable<(long LotId, decimal Kg)> allocations)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using (var c = db.CreateCommand())
        {
            c.Transaction = tx;
            c.CommandText = "delete from pass_report_lots where report_id=@r";
            AddParam(c, "@r", reportId);
            c.ExecuteNonQuery();
        }
        // Each pair becomes its own row, so a repeated lot id is inserted twice.
        foreach (var (lotId, kg) in allocations)
        {
            using var c = db.CreateCommand();
            c.Transaction = tx;
            c.CommandText = "insert into pass_report_lots(report_id, lot_id, alloc_kg) values(@r, @l, @kg)";
            AddParam(c, "@r", reportId);
            AddParam(c, "@l", lotId);
            AddParam(c, "@kg", kg);
            c.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // 묶음별 배분 전체
    public Dictionary<long, List<(long LotId, decimal Kg)>> GetPassReportLotIds()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Reads the lines of every report whatever its status. Reports with no lines are absent
        // from the map, not present with an empty list.
        c.CommandText = "select report_id, lot_id, alloc_kg from pass_report_lots";
        var map = new Dictionary<long, List<(long, decimal)>>();
        using var rd = c.ExecuteReader();
        while (rd.Read())
        {
            long rid = rd.GetInt64(0);
            // The list for a report is created the first time its id is read.
            if (!map.TryGetValue(rid, out var list)) { list = []; map[rid] = list; }
            list.Add((rd.GetInt64(1), rd.GetDecimal(2)));
        }
        return map;
    }

    // 묶음별 전체 배분 상세
    public List<PassAllocDetail> GetPassReportLotDetails()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The inner join drops allocation lines whose lot id has no row in pass_lots.
        c.CommandText = """
            select l.report_id, p.import_no, p.dist_id, p.tx_serial, l.alloc_kg
            from pass_report_lots l join pass_lots p on p.id = l.lot_id
            """;
        var list = new List<PassAllocDetail>();
        using var rd = c.ExecuteReader();
        while (rd.Read())
            list.Add(new PassAllocDetail(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetDecimal(4)));
        return list;
    }

    /// <summary>기간 내 판매 거래 ID 목록.</summary>
    public List<long> GetSaleTransactionIds(DateTime from, DateTime to)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // The dates are compared as text, and the result is ordered by date.
        c.CommandText = "select id from transactions where kind='Sale' and tx_date between @from and @to order by tx_date";
        AddParam(c, "@from", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // tx_date is text that starts with yyyy-MM-dd and may carry a time. Appending " 99" makes
        // a value such as "D 23:59" sort below "D 99", so the whole last day is included.
        AddParam(c, "@to", to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + " 99");
        var list = new List<long>();
        using var rd = c.ExecuteReader();
        while (rd.Read()) list.Add(rd.GetInt64(0));
        return list;
    }

    /// <summary>진행 중(대기·합산대기·제출준비·제출중)·마감 2일 내·보류+오류·정정필요 건수와 가장 이른 마감일.</summary>
    public (int open, int soon, int hold, int fix, string nextDeadline) GetPassStatusSummary()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // coalesce turns the sums over an empty table into 0. The deadline tests compare
        // yyyy-MM-dd text. The soon count has only an upper bound, so it also counts bundles whose
        // deadline has already passed.
        c.CommandText = """
            select
              coalesce(sum(case when status in ('대기','합산대기','제출준비','제출중') then 1 else 0 end), 0),
              coalesce(sum(case when status in ('대기','합산대기','제출준비','제출중') and deadline <> '' and deadline <= @soon then 1 else 0 end), 0),
              coalesce(sum(case when status in ('보류','오류') then 1 else 0 end), 0),
              coalesce(sum(case when status = '정정필요' then 1 else 0 end), 0),
              coalesce(min(case when status in ('대기','합산대기','제출준비','제출중') and deadline <> '' then deadline end), '')
            from pass_reports
            """;
        // The bound is today plus two days and is inclusive. If today is the 10th, a deadline on
        // the 12th is counted.
        AddParam(c, "@soon", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        using var rd = c.ExecuteReader();
        // An aggregate query without GROUP BY returns one row even when the table is empty, so
        // this fallback only guards an empty reader.
        if (!rd.Read()) return (0, 0, 0, 0, "");
        return (rd.GetInt32(0), rd.GetInt32(1), rd.GetInt32(2), rd.GetInt32(3), rd.GetString(4));
    }

    /// <summary>등록된 유입 로트 수.</summary>
    public int CountPassLots()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from pass_lots";
        // ExecuteScalar returns count(*) as a 64-bit value, so it is converted to int.
        return Convert.ToInt32(c.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>기준일 이후 판매 품목명+원산지(중복 제거).</summary>
    public List<(string Name, string Origin)> GetRecentSaleItemNames(DateTime from)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Rows are distinct on the pair, so one product with two origins appears twice. Lines with
        // zero or negative quantity, or with an empty name, are left out.
        c.CommandText = """
            select distinct ti.product_name, ti.origin
            from transaction_items ti join transactions t on t.id = ti.transaction_id
            where t.kind = 'Sale' and t.tx_date >= @from and ti.quantity > 0 and ti.product_name <> ''
            """;
        AddParam(c, "@from", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        var list = new List<(string, string)>();
        using var rd = c.ExecuteReader();
        while (rd.Read()) list.Add((rd.GetString(0), rd.GetString(1)));
        return list;
    }

    /// <summary>주의 요함 건수(보류·오류 + 마감 2일 내 진행 중).</summary>
    public int CountPassAttention()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Uses the same conditions as the hold and soon counts in GetPassStatusSummary. The two
        // status sets do not overlap, so this equals hold plus soon.
        c.CommandText = """
            select count(*) from pass_reports
            where status in ('보류','오류')
               or (status in ('대기','합산대기','제출준비','제출중') and deadline <> '' and deadline <= @soon)
            """;
        AddParam(c, "@soon", DateTime.Today.AddDays(2).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        return Convert.ToInt32(c.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Column positions are fixed by the caller's select list. Column 8 reads as true only when it
    /// equals 1, and a 22nd column is optional, defaulting to empty.
    /// </summary>
    private static Partner ReadPartner(Microsoft.Data.Sqlite.SqliteDataReader reader)
    {
        return new Partner(
            reader.GetInt64(0),
            Enum.Parse<PartnerKind>(reader.GetString(1)),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetString(6),
            reader.GetString(7),
            reader.GetInt32(8) == 1,
            reader.GetString(9),
            reader.GetString(10),
            reader.GetString(11),
            reader.GetString(12),
            reader.GetString(13),
            reader.GetString(14),
            reader.GetString(15),
            reader.GetString(16),
            reader.GetString(17),
            reader.GetString(18),
            reader.GetString(19),
            reader.GetString(20),
            reader.FieldCount > 21 ? reader.GetString(21) : "");
    }

    internal static string PayBucket(string memo)
    {
        // Groups the method taken from the memo into four buckets. The cash-receipt method counts
        // as cash, and any unrecognised method goes to the other bucket.
        return CashBook.MethodOf(memo) switch
        {
            "현금" or "현금영수증" => "현금",
            "카드" => "카드",
            "계좌이체" => "이체",
            _ => "기타"
        };
    }

    // 기간 판매 상세 — 전표(판매 1건)별로 이 거래에 연결된 수금(연결수금)을 한 번에 묶어 낸다.
    // 미연결 수금은 Slips 가 아닌 Loose 로 따로 낸다 → 이중 계산 없음.
    internal (List<DailySalesSlip> Slips, List<(DateTime Day, string Bucket, decimal Amount)> Loose)
        GetDailySalesDetail(DateTime from, DateTime to, string walkInName)
    {
        // Holds one entry per sale: id, day, partner, item total and memo.
        var raw = new List<(long Id, DateTime Day, long PartnerId, string Partner, decimal Amount, string Memo)>();
        using (var db = Open())
        {
            using (var c = db.CreateCommand())
            {
                // The left joins keep sales without a partner or without items. A sale with no
                // items gets amount 0, and grouping by t.id sums its item amounts.
                c.CommandText = """
                    select t.id, substr(t.tx_date, 1, 10), t.partner_id, coalesce(p.name, ''), coalesce(sum(i.amount), 0), coalesce(t.memo, '')
                    from transactions t
                    left join partners p on p.id = t.partner_id
                    left join transaction_items i on i.transaction_id = t.id
                    where t.kind = 'Sale' and t.tx_date between @from and @to
                    group by t.id
                    order by t.tx_date, t.id
                    """;
                // to 뒤에 ' 99' 를 붙여 그날 끝까지 잡는다.
                AddParam(c, "@from", D(from));
                AddParam(c, "@to", D(to) + " 99");
                using var rd = c.ExecuteReader();
                while (rd.Read())
                {
                    // A row whose date does not parse is skipped. It is then missing from ids, so
                    // its payments fall through to the loose branch.
                    if (DateTime.TryParse(rd.GetString(1), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var day))
                        raw.Add((rd.GetInt64(0), day.Date, rd.GetInt64(2), rd.GetString(3), Dec(rd.GetValue(4)), rd.GetString(5)));
                }
            }
            // The ids of the sales kept in this period, used to decide whether a payment is
            // linked.
            var ids = raw.Select(s => s.Id).ToHashSet();
            // transactionId 기준 — 기간 내 수금뿐 아니라 이 거래에 묶인 다른 날 수금도 잡아낸다.
            var linked = new Dictionary<long, (decimal Cash, decimal Card, decimal Transfer, decimal Other, decimal Discount)>();
            var loose = new List<(DateTime Day, string Bucket, decimal Amount)>();
            using (var c = db.CreateCommand())
            {
                // A payment is fetched if its own date is in the period or if it is tied to a sale
                // in the period, so linked payments made on other days are still found.
                c.CommandText = """
                    select substr(pay_date, 1, 10), amount, coalesce(memo, ''), coalesce(transaction_id, 0) from payments
                    where kind = '수금' and (pay_date between @from and @to
                        or transaction_id in (select id from transactions where kind = 'Sale' and tx_date between @from and @to))
                    """;
                AddParam(c, "@from", D(from));
                AddParam(c, "@to", D(to) + " 99");
                using var rd = c.ExecuteReader();
                while (rd.Read())
                {
                    var amount = Dec(rd.GetValue(1));
                    var memo = rd.GetString(2);
                    var transactionId = rd.GetInt64(3);
                    // A payment tied to a listed sale is added to that slip whatever its date. Any
                    // other payment, including one tied to a sale outside the period, goes to the
                    // loose branch.
                    if (transactionId > 0 && ids.Contains(transactionId))
                    {
                        // 할인은 별도 칸으로.
                        var v = linked.GetValueOrDefault(transactionId);
                        // The first payment for a sale starts from an all-zero tuple. The tuple is
                        // a value copy, so it has to be written back to the dictionary afterwards.
                        if (PaymentKinds.IsDiscount(memo)) v.Discount += amount;
                        else switch (PayBucket(memo))
                        {
                            case "현금": v.Cash += amount; break;
                            case "카드": v.Card += amount; break;
                            case "이체": v.Transfer += amount; break;
                            default: v.Other += amount; break;
                        }
                        linked[transactionId] = v;
                    }
                    // 미연결 수금에서는 할인을 제외하고 기간 안의 것만.
                    else if (!PaymentKinds.IsDiscount(memo)
                             && DateTime.TryParse(rd.GetString(0), System.Globalization.CultureInfo.InvariantCulture,
                                 System.Globalization.DateTimeStyles.None, out var day) && day.Date >= from.Date && day.Date <= to.Date)
                        loose.Add((day.Date, PayBucket(memo), amount));
                }
            }
            var slips = raw.Select(s =>
            {
                var p = linked.GetValueOrDefault(s.Id);
                // Credit is what remains unpaid. For an amount of 100 with cash 30 and discount
                // 10, credit is 60, and it goes negative when the sale is overpaid.
                var credit = s.Amount - p.Cash - p.Card - p.Transfer - p.Other - p.Discount;
                // A slip counts as walk-in only when its partner name equals walkInName exactly.
                return new DailySalesSlip(s.Id, s.Day, s.PartnerId, s.Partner, s.Partner == walkInName,
                    s.Amount, p.Cash, p.Card, p.Transfer, p.Other, p.Discount, credit, s.Memo);
            }).ToList();
            return (slips, loose);
        }
    }

    // 일자별 판매 집계 — 전표는 판매·결제수단별로, 미연결 수금은 수금 칸으로.
    internal List<DailySalesRow> GetDailySales(DateTime from, DateTime to, string walkInName)
    {
        var (slips, loose) = GetDailySalesDetail(from, to, walkInName);
        // SortedDictionary keeps the output rows in date order. The Day helper creates a row the
        // first time a date is seen.
        var days = new SortedDictionary<DateTime, DailySalesRow>();
        DailySalesRow Day(DateTime d)
        {
            if (!days.TryGetValue(d, out var row))
            {
                row = new DailySalesRow { Day = d };
                days[d] = row;
            }
            return row;
        }
        // Each slip adds to its day's count, sales split between walk-in and partner, payment
        // buckets, discount and credit.
        foreach (var s in slips)
        {
            var r = Day(s.Day);
            r.Count++;
            r.Sales += s.Amount;
            if (s.WalkIn) r.WalkIn += s.Amount;
            else r.Partners += s.Amount;
            r.Cash += s.Cash;
            r.Card += s.Card;
            r.Transfer += s.Transfer;
            r.OtherPaid += s.OtherPaid;
            r.Discount += s.Discount;
            r.Credit += s.Credit;
        }
        // Loose payments only fill the collected columns, never Sales or Count. A day with only
        // loose payments appears as a row with zero sales.
        foreach (var (day, bucket, amount) in loose)
        {
            var r = Day(day);
            r.Collected += amount;
            switch (bucket)
            {
                case "현금": r.CollectedCash += amount; break;
                case "카드": r.CollectedCard += amount; break;
                case "이체": r.CollectedTransfer += amount; break;
                default: r.CollectedOther += amount; break;
            }
        }
        return days.Values.ToList();
    }

    /// <summary>
    /// Interlocked.Read gives an atomic 64-bit read even on platforms where a plain long read can
    /// tear.
    /// </summary>
    internal static long DataVersion => Interlocked.Read(ref _dataVersion);

    internal static void BumpDataVersion() => Interlocked.Increment(ref _dataVersion);

    private void EnsureDeliverySchema(Microsoft.Data.Sqlite.SqliteConnection db)
    {
        // The flag is per instance: once set, later calls skip the schema work. The create
        // statements use if not exists, so running them again changes nothing.
        if (_deliverySchemaReady) return;
        ExecuteSchema(db, """
            create table if not exists delivery_staff (
                sid text primary key,
                name text not null,
                zones text not null default '',
                link text not null default '',
                pin text not null default '',
                sort_no integer not null default 0
            );
            create table if not exists delivery_zones (
                partner_id integer primary key,
                zone text not null default ''
            );
            create table if not exists delivery_records (
                id text primary key,
                sid text not null default '',
                staff_name text not null default '',
                day text not null,
                partner_id integer not null default 0,
                store_label text not null default '',
                items_json text not null default '[]',
                memo text not null default '',
                photo integer not null default 0,
                done_at text not null default '',
                rev integer not null default 1,
                cancelled integer not null default 0,
                tx_id integer not null default 0,
                tx_rev integer not null default 0,
                receipt_hash text not null default '',
                status text not null default '',
                note text not null default ''
            );
            create index if not exists ix_delivery_records_day on delivery_records(day);
            """);
        // create table if not exists does not alter a table that is already there, so this column
        // is added separately when it is absent.
        EnsureColumn(db, "delivery_records", "return_tx_id", "integer not null default 0");
        _deliverySchemaReady = true;
    }

    public List<DeliveryStaff> GetDeliveryStaff()
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // Staff are ordered by sort number, then by name within the same number.
        c.CommandText = "select sid, name, zones, link, pin, sort_no from delivery_staff order by sort_no, name";
        using var reader = c.ExecuteReader();
        var list = new List<DeliveryStaff>();
        while (reader.Read())
            list.Add(new DeliveryStaff(reader.GetString(0), reader.GetString(1), reader.GetString(2),
                reader.GetString(3), reader.GetString(4), reader.GetInt32(5)));
        return list;
    }

    public void SaveDeliveryStaff(DeliveryStaff s)
    {
        using var db = Open();
        EnsureDeliverySchema(db);
        using var c = db.CreateCommand();
        // Upsert keyed on sid. An existing row has every other column overwritten with the given
        // values.
        c.CommandText = """
            insert into delivery_staff(sid, name, zones, link, pin, sort_no) values(@sid, @name, @zones, @link, @pin, @sort)
            on conflict(sid) do update set name=excluded.name, zones=excluded.zones, link=excluded.link, pin=excluded.pin, sort_no=excluded.sort_no
            """;
        AddParam(c, "@sid", s.Sid);
        // The name is trimmed, and zones are stored as the ZoneList joined with ", ".
        AddParam(c, "@name", s.Name.Trim());
        AddParam(c, "@zones", string.Join(", ", s.ZoneList));
        AddParam(c, "@link", s.Link);
        AddParam(c, "@pin", s.Pin);
        AddParam(c, "@sort", s.SortNo);
        c.ExecuteNonQuery();
    }
}
