/*
 * Stores the food-safety records in SQLite: fish sale reports (fish_reports), the traceability
 * intake list (food_ins), per-employee health and food-education details (employee_hr), and daily
 * hygiene inspection logs. Each public method opens its own connection, creates its tables on
 * first use through a per-instance ready flag, and then runs parameterised SQL. ReplaceFishReports
 * and ReplaceFoodIns reconcile a re-imported transaction with the rows already stored, inside one
 * database transaction. Rows that were already sent on are kept or flagged '정정 필요'. Pending rows
 * are deleted and re-inserted, taking the lot or trace number from a matching old row.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>이력 재생성 — 매출/판매단위가 바뀌면 붙은 신고건이 갈: 결정키(품명·kg·업체)로 신고 id가 "그대로인 행은 보존, 달라지거나 사라진 미확정·보류 건은 삭제, 사라진 신고 완료는 매칭(보존/필수신고)이 없어질 때만 '정정 필요'".
    /// 같은 결정키 자리는 사라진 것의 매칭(lot_id)을 새 행에 승계.</summary>
    public void ReplaceFishReports(long transactionId, List<FishReport> rows)
    {
        // Everything runs inside one transaction. If any step throws before Commit, disposing tx
        // without committing rolls back, so a failed re-import leaves the old rows unchanged.
        using var db = Open(); EnsureFishSchema(db); using var tx = db.BeginTransaction();
        // 기존 행 읽기(트랜잭션 안 — 읽은 뒤 delete+insert 한 문장씩).
        var olds = new List<(long Id, string Item, decimal Kg, long PartnerId, long LotId, string Status)>();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "select id, item, kg, partner_id, lot_id, status from fish_reports where transaction_id=@tx";
            AddParam(cmd, "@tx", transactionId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) olds.Add((r.GetInt64(0), r.GetString(1), Dec(r.GetValue(2)), r.GetInt64(3), r.GetInt64(4), r.GetString(5)));
        }
        // 사라진 건(신고 완료·엑셀 만듦 — 신고기관에 이미 전송됨)의 매칭은 항상 보존한다.
        // 문서가 지워졌는데도 '팔았어요'는 틀림 — '정정 필요'로 눈에 띄게 두어 사람이 처리하게 한다.
        var kept = olds.Where(o => o.Status == "신고 완료" || o.Status == "엑셀 만듦" || o.Status == "정정 필요").ToList();
        // 사라진 미확정·보류 건의 매칭은 같은 결정키의 새 행에 넘긴다.
        var freed = olds.Where(o => !kept.Contains(o)).ToList();
        var result = new List<FishReport>();
        foreach (var row in rows)
        {
            // FirstOrDefault on a value tuple returns the default tuple with Id 0 when nothing
            // matches, so Id != 0 means a match was found. Stored ids come from autoincrement and
            // are never 0.
            var keep = kept.FirstOrDefault(k => k.Item == row.Item && k.Kg == row.Kg && k.PartnerId == row.PartnerId);
            // Removing the matched row keeps matching one-to-one, so two identical new rows cannot
            // both claim one old row. Whatever is still in kept after the loop has no new
            // counterpart. Example: old (고등어, 10kg, partner 3, 신고 완료) and new (고등어, 10kg, partner
            // 3) leave the stored row as it is and insert nothing.
            if (keep.Id != 0) { kept.Remove(keep); continue; } // 그대로인 행은 DB에 그대로 둔다
            var give = freed.FirstOrDefault(o => o.Item == row.Item && o.Kg == row.Kg && o.PartnerId == row.PartnerId);
            // A pending old row with the same item, kg and partner passes its lot_id to the new
            // row. Example: old (고등어, 5kg, partner 3, 대기, lot 7) gives the new 5kg row LotId 7,
            // and the old row is then deleted below.
            result.Add(give.Id == 0 ? row : row with { LotId = give.LotId });
            if (give.Id != 0) freed.Remove(give);
        }
        // The status list matches the kept filter, so this deletes exactly the freed rows, and all
        // sent rows survive.
        using (var cmd = db.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "delete from fish_reports where transaction_id=@tx and status not in ('신고 완료','엑셀 만듦','정정 필요')"; AddParam(cmd, "@tx", transactionId); cmd.ExecuteNonQuery(); }
        // These sent rows lost their counterpart in the new data. Rows already flagged are
        // skipped, so an existing hold note is not overwritten.
        foreach (var o in kept.Where(k => k.Status != "정정 필요"))
            using (var cmd = db.CreateCommand()) { cmd.Transaction = tx; cmd.CommandText = "update fish_reports set status='정정 필요', hold='매출이 바뀌거나 지워짐 — 사이트에서 정정(삭제)해 주세요' where id=@id"; AddParam(cmd, "@id", o.Id); cmd.ExecuteNonQuery(); }
        foreach (var row in result)
            using (var cmd = db.CreateCommand())
            {
                cmd.Transaction = tx;
                // Status and hold come from the incoming row. done_at is not listed, so it takes
                // the column default.
                cmd.CommandText = "insert into fish_reports(transaction_id, sale_date, partner_id, partner_name, buyer, biz, item, product_name, origin, quantity, unit, kg, deadline, lot_id, status, hold)\r\n" +
                                  "values(@tx, @date, @pid, @pname, @buyer, @biz, @item, @prod, @origin, @qty, @unit, @kg, @dl, @lot, @status, @hold)";
                AddParam(cmd, "@tx", transactionId); AddParam(cmd, "@date", FishD(row.SaleDate)); AddParam(cmd, "@pid", row.PartnerId);
                AddParam(cmd, "@pname", row.PartnerName); AddParam(cmd, "@buyer", row.Buyer); AddParam(cmd, "@biz", row.Biz);
                AddParam(cmd, "@item", row.Item); AddParam(cmd, "@prod", row.ProductName); AddParam(cmd, "@origin", row.Origin);
                AddParam(cmd, "@qty", row.Quantity); AddParam(cmd, "@unit", row.Unit);
                AddParam(cmd, "@kg", row.Kg); AddParam(cmd, "@dl", FishD(row.Deadline)); AddParam(cmd, "@lot", row.LotId);
                AddParam(cmd, "@status", row.Status); AddParam(cmd, "@hold", row.Hold);
                cmd.ExecuteNonQuery();
            }
        tx.Commit();
    }

    /// <summary>카드에서 로트 고침/지움(거래 수정은 없던 일 — 문서 콤보의 로트는 수정 화면이 유지).</summary>
    public void SetFishReportLot(long id, long lotId)
    {
        using var db = Open(); EnsureFishSchema(db);
        using var cmd = db.CreateCommand();
        // 끝난(신고 완료) 건의 로트는 건드리지 않는다.
        cmd.CommandText = "update fish_reports set lot_id=@lot where id=@id and status <> '신고 완료'";
        AddParam(cmd, "@id", id); AddParam(cmd, "@lot", lotId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>카드 상태(메모·신고 완료 확인).</summary>
    public void SetFishReportStatus(long id, string status, string doneAt)
    {
        using var db = Open(); EnsureFishSchema(db);
        using var cmd = db.CreateCommand();
        // done_at is written for every status, so passing an empty doneAt clears it. The hold note
        // is cleared only when the status becomes '신고 완료'.
        cmd.CommandText = "update fish_reports set status=@s, done_at=@d" + (status == "신고 완료" ? ", hold=''" : "") + " where id=@id";
        AddParam(cmd, "@id", id); AddParam(cmd, "@s", status); AddParam(cmd, "@d", doneAt);
        cmd.ExecuteNonQuery();
    }

    /// <summary>팔사근수 — (홈용 막대 숫자) 오늘 기준 기한 임박·보류.</summary>
    public (int Urgent, int NoStock) FishReportCounts(DateTime today)
    {
        // The setting must be exactly "1". A missing setting gets the default "", which also
        // yields zero counts.
        if (GetSetting("fishtrace.enabled", "") != "1") return (0, 0); // 팔사근수 숨김: 건수 0
        var all = GetFishReports(true);
        // Urgent includes overdue rows, because any deadline on or before today plus two days
        // counts. Example: with today on the 10th, deadlines up to the 12th count, and '정정 필요'
        // rows are excluded.
        return (all.Count(r => r.Status != "정정 필요" && r.Deadline.Date <= today.AddDays(2)),
                all.Count(r => r.Status == "보류"));
    }

    // ------------------------------------------------------------------ 식추고 입고 목록(food_ins)
    // 같은 거래를 다시 불러오면 목록을 다시 만들되 추적번호는 이어받는다.
    // 매입/매출 이력은 건드리지 않는다 — 추론값은 식추고 전용.
    private static string FoodD(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Unparseable or empty text, such as the '' column default for deadline, becomes
    /// DateTime.MinValue instead of throwing.
    /// </summary>
    private static DateTime FoodPD(string s) => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    private void EnsureFoodSchema(SqliteConnection db)
    {
        // The flag is set only after the schema statements succeed, so a failure is retried on the
        // next call.
        if (_foodReady) return;
        // Each statement uses "if not exists", so running it against an existing database leaves
        // the stored data untouched.
        ExecuteSchema(db, "create table if not exists food_ins (\r\n" +
                          "    id integer primary key autoincrement,\r\n" +
                          "    transaction_id integer not null,\r\n" +
                          "    line_no integer not null default 0,\r\n" +
                          "    in_date text not null,\r\n" +
                          "    product_id integer not null default 0,\r\n" +
                          "    product_name text not null default '',\r\n" +
                          "    barcode text not null default '',\r\n" +
                          "    trace_no text not null default '',\r\n" +
                          "    quantity real not null default 0,\r\n" +
                          "    partner_id integer not null default 0,\r\n" +
                          "    partner_name text not null default '',\r\n" +
                          "    permit text not null default '',\r\n" +
                          "    deadline text not null default '',\r\n" +
                          "    status text not null default '대기',\r\n" +
                          "    hold text not null default '',\r\n" +
                          "    done_at text not null default ''\r\n" +
                          ");\r\n" +
                          "create index if not exists ix_food_ins_tx on food_ins(transaction_id);");
        _foodReady = true;
    }

    /// <summary>입고 목록(openOnly: 미완료만 — 기본 화면이 그렇다).</summary>
    public List<FoodIn> GetFoodIns(bool openOnly)
    {
        using var db = Open(); EnsureFoodSchema(db);
        using var cmd = db.CreateCommand();
        // Dates are stored as yyyy-MM-dd text, so ordering by in_date as a string is also
        // chronological. id breaks ties within a day.
        cmd.CommandText = "select id, transaction_id, line_no, in_date, product_id, product_name, barcode, trace_no, quantity, partner_id, partner_name, permit, deadline, status, hold, done_at from food_ins"
                          + (openOnly ? " where status <> '전송 완료'" : "") + " order by in_date, id";
        using var r = cmd.ExecuteReader();
        var list = new List<FoodIn>();
        // The column indexes follow the select list in order, matching the FoodIn positional
        // constructor. quantity is read through Dec because the column is real.
        while (r.Read()) list.Add(new FoodIn(r.GetInt64(0), r.GetInt64(1), r.GetInt32(2), FoodPD(r.GetString(3)),
            r.GetInt64(4), r.GetString(5), r.GetString(6), r.GetString(7), Dec(r.GetValue(8)), r.GetInt64(9),
            r.GetString(10), r.GetString(11), FoodPD(r.GetString(12)), r.GetString(13), r.GetString(14), r.GetString(15)));
        return list;
    }

    /// <summary>가져온 거래의 목록을 교체. 행은 (line_no, product_id, quantity)로 맞춘다(같은 품목 두 줄 대비 포함).
    /// 사라진 행: 보류·대기면 지움, 보낸 행(보류 외)은 '정정 필요'로 남겨 사장님이 결정한다. 추적번호가 비면 이전 행의 값으로 채운다.</summary>
    public void ReplaceFoodIns(long transactionId, List<FoodIn> rows)
    {
        using var db = Open(); EnsureFoodSchema(db);
        using var tx = db.BeginTransaction();
        // The old rows are read before the delete, so the trace carry-over below can still see
        // rows that are about to be removed.
        var old = new List<(long Id, int Line, long Product, decimal Qty, string Trace, string Status)>();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "select id, line_no, product_id, quantity, trace_no, status from food_ins where transaction_id=@t";
            AddParam(cmd, "@t", transactionId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) old.Add((r.GetInt64(0), r.GetInt32(1), r.GetInt64(2), Dec(r.GetValue(3)), r.GetString(4), r.GetString(5)));
        }
        // Only waiting and held rows are replaced. Rows in every other status, including '전송 완료'
        // and '정정 필요', stay in the table.
        Exec("delete from food_ins where transaction_id=@t and status in ('대기','보류')", tx, ("@t", transactionId));
        var kept = old.Where(o => o.Status != "대기" && o.Status != "보류").ToList();
        // A surviving row is matched by line number, product and exact quantity. If no new row has
        // all three, the row is flagged for correction, and rows already flagged are not
        // rewritten.
        foreach (var o in kept)
            if (!rows.Any(n => n.LineNo == o.Line && n.ProductId == o.Product && n.Quantity == o.Qty) && o.Status != "정정 필요")
                Exec("update food_ins set status='정정 필요' where id=@id", tx, ("@id", o.Id));
        foreach (var n in rows)
        {
            // A new row that matches a surviving row is skipped, so an already-sent entry is never
            // duplicated as a fresh '대기' row.
            if (kept.Any(s => s.Line == n.LineNo && s.Product == n.ProductId && s.Qty == n.Quantity)) continue;
            var trace = n.TraceNo.Length > 0 ? n.TraceNo : (old.FirstOrDefault(o => o.Line == n.LineNo && o.Product == n.ProductId && o.Trace.Length > 0).Trace ?? "");
            // Every inserted row starts as '대기'. hold and done_at are left to their column
            // defaults.
            Exec("insert into food_ins(transaction_id, line_no, in_date, product_id, product_name, barcode, trace_no, quantity, partner_id, partner_name, permit, deadline, status)\r\n" +
                 "values(@t, @l, @d, @p, @n, @b, @tr, @q, @pa, @pn, @pm, @dl, '대기')", tx,
                 ("@t", transactionId), ("@l", n.LineNo), ("@d", FoodD(n.InDate)), ("@p", n.ProductId), ("@n", n.ProductName),
                 ("@b", n.Barcode), ("@tr", trace), ("@q", n.Quantity), ("@pa", n.PartnerId), ("@pn", n.PartnerName),
                 ("@pm", n.Permit), ("@dl", FoodD(n.Deadline)));
        }
        tx.Commit();
    }

    public void SetFoodInTrace(long id, string trace)
    {
        using var db = Open(); EnsureFoodSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update food_ins set trace_no=@v where id=@id";
        // The value is trimmed before saving. An empty string clears the trace number, and
        // ReplaceFoodIns only carries over non-empty trace numbers.
        AddParam(cmd, "@id", id); AddParam(cmd, "@v", trace.Trim());
        cmd.ExecuteNonQuery();
    }

    public void SetFoodInPermit(long partnerId, string permit)
    {
        using var db = Open(); EnsureFoodSchema(db);
        using var cmd = db.CreateCommand();
        // This updates every waiting or held row of the partner at once. Rows in other statuses
        // keep the permit they were stored with.
        cmd.CommandText = "update food_ins set permit=@v where partner_id=@p and status in ('대기','보류')";
        AddParam(cmd, "@p", partnerId); AddParam(cmd, "@v", permit);
        cmd.ExecuteNonQuery();
    }

    public void SetFoodInStatus(long id, string status, string doneAt = "")
    {
        using var db = Open(); EnsureFoodSchema(db);
        using var cmd = db.CreateCommand();
        // doneAt defaults to "", so setting a status without it clears any earlier completion
        // time.
        cmd.CommandText = "update food_ins set status=@s, done_at=@d where id=@id";
        AddParam(cmd, "@id", id); AddParam(cmd, "@s", status); AddParam(cmd, "@d", doneAt);
        cmd.ExecuteNonQuery();
    }

    /// <summary>기간 안의 매입 transaction id(일자 오름차순).</summary>
    public List<long> GetPurchaseTransactionIdsForFood(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The bounds are yyyy-MM-dd strings, so between compares them as text against tx_date and
        // includes both ends.
        cmd.CommandText = "select id from transactions where kind='Purchase' and tx_date between @from and @to order by tx_date";
        AddParam(cmd, "@from", FoodD(from)); AddParam(cmd, "@to", FoodD(to));
        var list = new List<long>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(r.GetInt64(0));
        return list;
    }

    /// <summary>since 이후 매출 수량 합. 반환: product_id → 수량 합.</summary>
    public Dictionary<long, decimal> GetSaleQtyByProduct(DateTime since)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Only sale items dated on or after since with a non-null product are summed. A product
        // with no such rows is absent from the result, not present with zero.
        cmd.CommandText = "select i.product_id, sum(i.quantity) from transaction_items i join transactions t on t.id=i.transaction_id where t.kind='Sale' and t.tx_date >= @s and i.product_id is not null group by i.product_id";
        AddParam(cmd, "@s", FoodD(since));
        using var r = cmd.ExecuteReader();
        var dict = new Dictionary<long, decimal>();
        while (r.Read()) dict[r.GetInt64(0)] = Dec(r.GetValue(1));
        return dict;
    }

    // ------------------------------------------------------------------ (노무) 건강진단·사무직·식품교육
    /// <summary>(노무) 직원별 건강·식품교육 정보 테이블(대표 선택 B). 급여의 employees와 짝이 되는 수기 정보.</summary>
    private void EnsureHrInfo(SqliteConnection db)
    {
        if (_hrInfoReady) return;
        using (var cmd = db.CreateCommand())
        {
            // employee_id is the primary key, so each employee has at most one row. The upsert in
            // SaveEmployeeHrInfo relies on this.
            cmd.CommandText = "create table if not exists employee_hr (\r\n    employee_id integer primary key,\r\n    health_check text not null default '',\r\n    office_worker integer not null default 0,\r\n    food_check text not null default '',\r\n    relation text not null default ''\r\n);";
            ExecuteSchema(db, cmd.CommandText);
        }
        _hrInfoReady = true;
    }

    /// <summary>(노무) 직원별 정보 일괄 읽기 — 명단의 표시·만료일 산출용.</summary>
    public Dictionary<long, EmployeeHrInfo> GetEmployeeHrInfo()
    {
        using var db = Open(); EnsureHrInfo(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select employee_id, health_check, office_worker, food_check, relation from employee_hr";
        using var r = cmd.ExecuteReader();
        var dict = new Dictionary<long, EmployeeHrInfo>();
        while (r.Read()) dict[r.GetInt64(0)] = new EmployeeHrInfo(r.GetInt64(0), r.GetString(1), r.GetInt32(2) == 1, r.GetString(3), r.GetString(4));
        return dict;
    }

    /// <summary>(노무) 직원 정보 저장 — upsert.</summary>
    public void SaveEmployeeHrInfo(EmployeeHrInfo info)
    {
        using var db = Open(); EnsureHrInfo(db);
        using var cmd = db.CreateCommand();
        // On a conflicting employee_id, all four fields are overwritten with the new values, taken
        // from excluded.
        cmd.CommandText = "insert into employee_hr(employee_id, health_check, office_worker, food_check, relation) values(@id, @h, @o, @f, @r)\r\n" +
                          "on conflict(employee_id) do update set health_check=excluded.health_check, office_worker=excluded.office_worker,\r\n" +
                          "    food_check=excluded.food_check, relation=excluded.relation";
        AddParam(cmd, "@id", info.EmployeeId); AddParam(cmd, "@h", info.HealthCheck.Trim());
        AddParam(cmd, "@o", info.OfficeWorker ? 1 : 0); AddParam(cmd, "@f", info.FoodCheck.Trim());
        // 목록의 첫 항목("선택 안 함")은 빈 칸으로 저장한다.
        AddParam(cmd, "@r", info.Relation == EmployeeHrInfo.Relations[0] ? "" : info.Relation.Trim());
        cmd.ExecuteNonQuery();
    }

    // ------------------------------------------------------------------ (위생) 세척검사·교육
    private void EnsureHygieneSchema(SqliteConnection db)
    {
        if (_hygieneReady) return;
        using (var cmd = db.CreateCommand())
        {
            // hygiene_logs is keyed by log_date, so there is one log per day. results holds a JSON
            // array that defaults to '[]', the form ReadLog deserialises.
            cmd.CommandText = "create table if not exists hygiene_logs (\r\n    log_date text primary key,\r\n    template text not null default '',\r\n    checker text not null default '',\r\n    results text not null default '[]',\r\n    note text not null default '',\r\n    saved_at text not null,\r\n    revisions integer not null default 0\r\n);\r\ncreate table if not exists hygiene_log_history (\r\n    id integer primary key autoincrement,\r\n    log_date text not null,\r\n    checker text not null default '',\r\n    results text not null default '[]',\r\n    note text not null default '',\r\n    saved_at text not null,\r\n    replaced_at text not null\r\n);\r\ncreate table if not exists hygiene_edu (\r\n    id integer primary key autoincrement,\r\n    edu_date text not null,\r\n    attendees text not null default '',\r\n    hours real not null default 1,\r\n    content text not null default '',\r\n    teacher text not null default '',\r\n    created_at text not null default current_timestamp\r\n);\r\ncreate table if not exists meat_trace_nos (\r\n    item_id integer primary key,\r\n    trace_no text not null default ''\r\n);";
            ExecuteSchema(db, cmd.CommandText);
        }
        _hygieneReady = true;
    }

    /// <summary>
    /// The constructor receives the columns out of select order: saved_at (5) and revisions (6)
    /// come before note (4). A JSON literal null gives an empty list, while malformed JSON throws
    /// JsonException.
    /// </summary>
    private static HygieneLog ReadLog(SqliteDataReader r) => new(
        r.GetString(0), r.GetString(1), r.GetString(2),
        JsonSerializer.Deserialize<List<HygieneResult>>(r.GetString(3)) ?? new List<HygieneResult>(),
        r.GetString(5), r.GetInt32(6), r.GetString(4));

    /// <summary>(위생) 해당 날짜의 세척검사 기록(없으면 null).</summary>
    public HygieneLog? GetHygieneLog(string date)
    {
        using var db = Open(); EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select log_date, template, checker, results, note, saved_at, revisions from hygiene_logs where log_date=@d";
        AddParam(cmd, "@d", date);
        using var r = cmd.ExecuteReader();
        // Because log_date is the primary key, at most one row can match, so a single Read is
        // enough. null means no log was saved for that date.
        return r.Read() ? ReadLog(r) : null;
    }

    /// <summary>(위생) 기간 안의 세척검사 기록(대장 화면).</summary>
    public List<HygieneLog> GetHygieneLogs(string from, string to)
    {
        using var db = Open(); EnsureHygieneSchema(db);
        using var cmd = db.CreateCommand();
        // from and to are compared as strings, so they must use the same date format as log_date.
        // Both ends are included.
        cmd.CommandText = "select log_date, template, checker, results, note, saved_at, revisions from hygiene_logs where log_date between @f and @t order by log_date";
        AddParam(cmd, "@f", from); AddParam(cmd, "@t", to);
        using var r = cmd.ExecuteReader();
        var list = new List<HygieneLog>();
        while (r.Read()) list.Add(ReadLog(r));
        return list;
    }
}
