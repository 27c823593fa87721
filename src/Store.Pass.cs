/*
 * Maintains a shop's ledger data in SQLite through one partial class. It saves and deletes
 * partner-specific links between item names and products, using old-value checks so edits made
 * elsewhere are refused. It counts and clears trade records, holds defective returned stock as
 * negative stock adjustments, and works out a partner's balance for a statement. Every write first
 * calls AppMode.EnsureWritable, and most writes end with BumpDataVersion. The
 * payment_statement_marks table is created on first use and tracked by a per-instance flag; it
 * records when unlinked payments were made and whether they are hidden on statements.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>거래처별로 인식된 품명과 우리 품목의 연결을 저장한다.</summary>
    internal void SaveRecognitionLinks(long partnerId, IReadOnlyList<RecognitionLinkEdit> edits)
    {
        AppMode.EnsureWritable();
        // Rejects a negative partner, blank names, non-positive products and names that collide
        // after trimming, before any connection opens. For example, "Apple" and "Apple " both trim
        // to "Apple", so Distinct gives 1 against a count of 2 and the batch is refused.
        if (partnerId < 0
            || edits.Any(e => string.IsNullOrWhiteSpace(e.RawName) || !(e.ProductId > 0))
            || edits.Select(e => e.RawName.Trim()).Distinct(StringComparer.Ordinal).Count() != edits.Count)
            throw new InvalidOperationException("인식된 품목명과 연결할 우리 품목을 확인해 주세요. 같은 이름을 두 줄에 넣을 수 없습니다.");
        using var db = Open();
        // All checks and writes share one transaction, so one failed edit throws before Commit and
        // the whole batch is rolled back when the transaction is disposed.
        using var tx = db.BeginTransaction();
        // Partner 0 passes validation and skips the active-partner check.
        if (partnerId > 0)
        {
            using var check = db.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "select count(*) from partners where id=@id and is_active=1";
            AddParam(check, "@id", partnerId);
            if (Convert.ToInt32(check.ExecuteScalar()) != 1)
                throw new InvalidOperationException("사용 중인 거래처를 선택해 주세요.");
        }
        foreach (var edit in edits)
        {
            using var product = db.CreateCommand();
            product.Transaction = tx;
            product.CommandText = "select count(*) from products where id=@id and is_active=1";
            AddParam(product, "@id", edit.ProductId);
            // The product is checked inside the transaction, so a product deactivated since the
            // screen loaded stops the save.
            if (Convert.ToInt32(product.ExecuteScalar()) != 1)
                throw new InvalidOperationException("품목이 변경되었습니다. 사용 중인 품목을 다시 선택해 주세요.");
            using var save = db.CreateCommand();
            save.Transaction = tx;
            // Updates match the id plus the old name and product as loaded, so a row changed
            // elsewhere matches nothing. Inserts use "do nothing" on a duplicate partner and name,
            // which also changes 0 rows.
            save.CommandText = edit.Id > 0
                ? """
                  update vendor_item_aliases set raw_name=@raw,product_id=@product,updated_at=@at
                  where id=@id and partner_id=@partner and raw_name=@oldraw and product_id=@oldproduct
                  """
                : """
                  insert into vendor_item_aliases(partner_id,raw_name,product_id,hit_count,updated_at)
                  values(@partner,@raw,@product,1,@at) on conflict(partner_id,raw_name) do nothing
                  """;
            // Both statements receive the full parameter set; SQLite ignores parameters that the
            // chosen statement does not use.
            AddParam(save, "@id", edit.Id);
            AddParam(save, "@partner", partnerId);
            AddParam(save, "@raw", edit.RawName.Trim());
            AddParam(save, "@product", edit.ProductId);
            AddParam(save, "@oldraw", edit.OriginalRaw);
            AddParam(save, "@oldproduct", edit.OriginalProductId);
            AddParam(save, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // Anything other than exactly one changed row is treated as a concurrent change, and
            // the batch is abandoned.
            if (save.ExecuteNonQuery() != 1)
                throw new InvalidOperationException("다른 창이나 PC에서 연결이 변경되었습니다. 새로고침 후 다시 확인해 주세요.");
        }
        tx.Commit();
    }

    /// <summary>연결 하나를 지운다 — 불러온 뒤 바뀌었으면 지우지 않는다.</summary>
    internal void DeleteRecognitionLink(long partnerId, RecognitionLinkEdit original)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Deletes only if the id, partner, name and product all still match the values that were
        // loaded.
        cmd.CommandText = "delete from vendor_item_aliases where id=@id and partner_id=@partner and raw_name=@raw and product_id=@product";
        AddParam(cmd, "@id", original.Id);
        AddParam(cmd, "@partner", partnerId);
        AddParam(cmd, "@raw", original.OriginalRaw);
        AddParam(cmd, "@product", original.OriginalProductId);
        // If nothing matched, the row was changed or removed elsewhere, so the caller is told to
        // refresh.
        if (cmd.ExecuteNonQuery() != 1)
            throw new InvalidOperationException("다른 창이나 PC에서 연결이 변경되었습니다. 새로고침 후 확인해 주세요.");
    }

    /// <summary>화면에 보여 줄 삭제 보고용 집계.</summary>
    internal List<ResetCount> CountResetTargets(bool includePass)
    {
        using var db = Open();
        var counts = new List<ResetCount>();
        // Tables that don't exist in this database are skipped, not counted as zero.
        foreach (var t in ResetTables.Concat(includePass ? PassTables : []))
        {
            if (!TableExists(db, t)) continue;
            counts.Add(new ResetCount(t, Scalar(db, $"select count(*) from {t}")));
        }
        // Only partner-specific rules are counted, matching the delete in ResetTradeData, which
        // keeps rows with partner_id 0.
        if (TableExists(db, "margin_rules") && ColumnExists(db, "margin_rules", "partner_id"))
            counts.Add(new ResetCount("margin_rules(거래처 규칙)",
                Scalar(db, "select count(*) from margin_rules where partner_id <> 0")));
        // These rows are not deleted. Only their slip link is cleared, so the label says the link
        // is cut.
        if (TableExists(db, "receipt_files") && ColumnExists(db, "receipt_files", "transaction_id"))
            counts.Add(new ResetCount("receipt_files(전표 연결만 끊음)",
                Scalar(db, "select count(*) from receipt_files where transaction_id <> 0")));
        // Counted without an existence check, because ResetTradeData deletes these keys
        // unconditionally.
        counts.Add(new ResetCount("app_settings(legacy.opening_*)",
            Scalar(db, "select count(*) from app_settings where key like 'legacy.opening%'")));
        return counts;
    }

    /// <summary>초도수량 PDF 상단 표시용: 대기/반영 완료 요약.</summary>
    internal Dictionary<string, long> PassReportStatusCounts()
    {
        using var db = Open();
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        // A database without pass_reports yields an empty dictionary instead of an error.
        if (!TableExists(db, "pass_reports")) return counts;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select status, count(*) from pass_reports group by status";
        // A NULL status is reported under the empty-string key.
        using var r = cmd.ExecuteReader();
        while (r.Read()) counts[r.IsDBNull(0) ? "" : r.GetString(0)] = r.GetInt64(1);
        return counts;
    }

    /// <summary>전표만 비운다. [패스]도 초기화하는 선택을 끄면 그대로 보존한다.</summary>
    internal (List<ResetCount> Deleted, long OrphanRefs) ResetTradeData(bool includePass)
    {
        AppMode.EnsureWritable();
        // Counts are taken before anything is deleted, so the report shows what went away.
        var targets = CountResetTargets(includePass);
        using var db = Open();

        using (var pragma = db.CreateCommand())
        {
            pragma.CommandText = "pragma foreign_keys=off";
            pragma.ExecuteNonQuery();
        }
        // On failure the undisposed transaction rolls back, the finally block restores foreign
        // keys, and the exception propagates without a version bump.
        try
        {
            using var tx = db.BeginTransaction();
            // Receipt files survive the reset; only their slip link is set to 0.
            if (TableExists(db, "receipt_files") && ColumnExists(db, "receipt_files", "transaction_id"))
                Exec(db, tx, "update receipt_files set transaction_id = 0 where transaction_id <> 0");
            if (TableExists(db, "margin_rules") && ColumnExists(db, "margin_rules", "partner_id"))
                Exec(db, tx, "delete from margin_rules where partner_id <> 0");

            var order = ResetTables.Concat(includePass ? PassTables : []).Where(t => TableExists(db, t)).ToList();
            // With pass tables included, they are deleted first, followed by the remaining reset
            // tables. For example, reset [a, b] with pass [p] gives the order p, a, b.
            if (includePass)
                order = PassTables.Where(t => TableExists(db, t)).Concat(order.Where(t => !PassTables.Contains(t))).ToList();
            foreach (var t in order) Exec(db, tx, $"delete from {t}");
            Exec(db, tx, "delete from app_settings where key like 'legacy.opening%'");
            // Clearing the AUTOINCREMENT counters for the emptied tables lets new ids start from 1
            // again.
            if (TableExists(db, "sqlite_sequence"))
                Exec(db, tx, "delete from sqlite_sequence where name in ("
                    + string.Join(",", order.Select(t => $"'{t}'")) + ")");
            tx.Commit();
        }
        finally
        {
            using var restore = db.CreateCommand();
            restore.CommandText = "pragma foreign_keys=on";
            restore.ExecuteNonQuery();
        }

        // Foreign keys are back on here, so foreign_key_check reports every row anywhere that
        // still points at a missing parent. The count of those rows is returned as OrphanRefs.
        using var check = db.CreateCommand();
        check.CommandText = "pragma foreign_key_check";
        using var r = check.ExecuteReader();
        long leftovers = 0; while (r.Read()) leftovers++;
        BumpDataVersion();
        return (targets, leftovers);
    }

    static bool ColumnExists(SqliteConnection db, string table, string column)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from pragma_table_info(@t) where name=@c";
        cmd.Parameters.AddWithValue("@t", table);
        cmd.Parameters.AddWithValue("@c", column);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    static long Scalar(SqliteConnection db, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        // A NULL scalar is read as 0.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The memo is the only key that ties hold rows to a delivery; replace, read and delete all
    /// rebuild it with this function.
    /// </summary>
    internal static string ReturnHoldMemo(string deliveryId) => "배송 반품 " + deliveryId;

    /// <summary>
    /// 배송 반품 불량 수량을 **재고조정(음수) 줄**로 묶는다.
    /// 같은 배송을 다시 확정하면 전에 만든 묶음을 지우고 이 줄로 **대체**한다 — 수정·삭제와 같은
    /// 기준을 쓴다. 불량이 0개면 stock_adjustments만 지운다(재고에서 자동으로 뺐던 것이 풀린다).
    /// </summary>
    public void ReplaceReturnHolds(string deliveryId, DateTime day,
        IReadOnlyList<(long Pid, decimal Qty, string Detail)> holds)
    {
        AppMode.EnsureWritable();
        string memo = ReturnHoldMemo(deliveryId);
        using var db = Open();
        using var tx = db.BeginTransaction();
        int existing;
        // 이 배송의 이전 반품 조정 줄만 지운다 — 트랜잭션 전표·자동입력 조정은 reason이 달라서 건드리지 않는다
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            // Old rows are matched by memo and reason prefix, so a re-confirmed delivery replaces
            // its earlier set instead of adding to it.
            del.CommandText = "delete from stock_adjustments where memo=@memo and reason like @reason";
            AddParam(del, "@memo", memo);
            AddParam(del, "@reason", ReturnHoldReasonPrefix + "%");
            existing = del.ExecuteNonQuery();
        }
        if (existing == 0 && holds.Count == 0) { tx.Rollback(); return; }   // 바꾼 것이 없으면 건드리지 않는다
        // Each hold becomes its own adjustment row, dated on the given day.
        foreach (var (pid, qty, detail) in holds)
        {
            using var ins = db.CreateCommand();
            ins.Transaction = tx;
            ins.CommandText = "insert into stock_adjustments(product_id, adj_date, quantity, reason, memo) "
                            + "values(@pid, @date, @qty, @reason, @memo)";
            AddParam(ins, "@pid", pid);
            AddParam(ins, "@date", day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(ins, "@qty", -qty);   // 재고 밖으로 나간 것 — 재고조정 줄은 음수가 정규형
            // The reason keeps the prefix so that later lookups by the LIKE pattern find the row
            // again.
            AddParam(ins, "@reason", ReturnHoldReasonPrefix + "(" + detail + ")");
            AddParam(ins, "@memo", memo);
            ins.ExecuteNonQuery();
        }
        tx.Commit();
        BumpDataVersion();
        // The log text distinguishes a clear-only run (empty holds) from a replacement, and
        // reports how many old rows were replaced.
        LogActivity("재고", ReturnHoldReasonPrefix, holds.Count == 0
                ? $"배송 반품 불량 조정 지움({existing}줄)"
                : $"배송 반품 불량 {holds.Count}줄 — 팔 수 있는 재고로 돌리지 않음"
                  + (existing > 0 ? $"(예전 {existing}행 변경)" : ""));
    }

    /// <summary>이 배송에서 만들어 두었던 반품 불량 조정 — product_id, 수량(양수), 사유.</summary>
    internal List<(long Pid, decimal Qty, string Reason)> GetReturnHolds(string deliveryId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Rows come back in insert order; the stored rows are negative, so the quantity is turned back.
        cmd.CommandText = "select product_id, quantity, reason from stock_adjustments "
                        + "where memo=@memo and reason like @reason order by id";
        AddParam(cmd, "@memo", ReturnHoldMemo(deliveryId));
        AddParam(cmd, "@reason", ReturnHoldReasonPrefix + "%");
        using var r = cmd.ExecuteReader();
        var list = new List<(long, decimal, string)>();
        // Quantity goes through Convert because SQLite may return the stored number as an integer
        // or a real.
        while (r.Read())
            list.Add((r.GetInt64(0), -Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture), r.GetString(2)));
        return list;
    }

    public StatementBalanceAmounts GetStatementBalance(TransactionKind kind, long partnerId,
        DateTime date, long transactionId)
    {
        // Without a real partner there is no running balance, so all amounts are zero.
        if (partnerId <= 0) return StatementBalanceAmounts.Zero;
        long slip = transactionId > 0 ? transactionId : long.MaxValue; // 새 전표는 가장 뒤에 선다
        string day = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string own = kind == TransactionKind.Sale ? "수금" : "지급";
        using var db = Open();
        decimal supply;
        using (var cmd = db.CreateCommand())
        {
            // Sums this partner's slip items that come before the slip: earlier days, or the same
            // day with a smaller id. Slips of the given kind add and other kinds subtract.
            cmd.CommandText = """
                select coalesce(sum(case when t.kind = @own then i.amount else -i.amount end), 0)
                from transactions t
                join transaction_items i on i.transaction_id = t.id
                where t.partner_id = @partner_id and t.tx_date <= @date
                  and (t.tx_date < @date or t.id < @slip)
                """;
            AddParam(cmd, "@own", kind.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@date", day);
            AddParam(cmd, "@slip", slip);
            supply = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        decimal money;
        using (var cmd = db.CreateCommand())
        {
            // Sums own-kind payments up to the day, leaving out those tied to this slip. A
            // same-day payment counts if it is unlinked, its slip is missing or belongs to another
            // partner, or its slip sorts before this one. For example, on day D with slip 50, a
            // payment on slip 48 counts and one on slip 52 does not.
            cmd.CommandText = """
                select coalesce(sum(p.amount), 0)
                from payments p
                left join transactions x on x.id = p.transaction_id
                where p.kind = @kind and p.pay_date <= @date and p.partner_id = @partner_id
                  and p.transaction_id <> @slip
                  and (p.pay_date < @date or p.transaction_id = 0 or x.id is null or x.partner_id <> @partner_id
                       or x.tx_date < @date or (x.tx_date = @date and x.id < @slip))
                """;
            AddParam(cmd, "@kind", own);
            AddParam(cmd, "@date", day);
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@slip", slip);
            money = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        decimal pay = 0, discount = 0;
        // A new slip has no payments of its own yet, so its pay and discount stay 0.
        if (transactionId > 0)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select amount, memo from payments\n"
                + "where kind = @kind and partner_id = @partner_id and transaction_id = @tx";
            AddParam(cmd, "@kind", own);
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@tx", transactionId);
            using var r = cmd.ExecuteReader();
            // The memo decides whether each of this slip's payments is a discount or an actual
            // payment, and the ref conditional adds the amount to the matching total.
            while (r.Read())
            {
                decimal amount = r.GetDecimal(0);
                bool isDiscount = PaymentKinds.IsDiscount(r.GetString(1));
                (isDiscount ? ref discount : ref pay) += amount;
            }
        }
        // The balance carried in is the items minus the money already settled before this slip.
        return new StatementBalanceAmounts(supply - money, pay, discount);
    }

    // ---- 돈 자리의 입출금일 표식 (명세표·정산 현황 공통) ----

    void EnsurePaymentMarks(SqliteConnection db)
    {
        // The create runs at most once per AppDb instance, tracked by the flag.
        if (_paymentMarksReady) return;
        using var cmd = db.CreateCommand();
        // The payment_id primary key allows one mark per payment. The cascade removes marks
        // together with their payment while foreign keys are on.
        cmd.CommandText = """
            create table if not exists payment_statement_marks (
                payment_id integer primary key references payments(id) on delete cascade,
                recorded_at text not null default '',
                hidden integer not null default 0
            );
            """;
        cmd.ExecuteNonQuery();
        _paymentMarksReady = true;
    }

    /// <summary>
    /// 전표에 걸리지 않은 수금·지급을 만든 때를 표식으로 남긴다. 돈 자리가 삭제되면 표식도 물러난다.
    /// </summary>
    void MarkPaymentRecorded(SqliteConnection db, long id, PaymentRecord payment)
    {
        // Only plain receipts and payouts with no slip get a creation mark; everything else
        // returns without touching the database.
        if (payment.Kind is not ("수금" or "지급") || payment.TransactionId != 0) return;
        try
        {
            EnsurePaymentMarks(db);
            using var cmd = db.CreateCommand();
            // "Or ignore" keeps the first recorded time if a mark already exists.
            cmd.CommandText = "insert or ignore into payment_statement_marks(payment_id, recorded_at) values(@id, @at)";
            AddParam(cmd, "@id", id);
            AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        catch (SqliteException)
        {
            // 표식은 부가 정보다 — 돈 자리 저장이 막히지 않게
        }
    }

    public void SetPaymentOnStatement(long paymentId, bool show)
    {
        AppMode.EnsureWritable();
        BumpDataVersion();
        using var db = Open();
        EnsurePaymentMarks(db);
        using var cmd = db.CreateCommand();
        // Upserts the hidden flag for the payment and every payment sharing its positive group_id.
        // For example, payment 7 in group 3 with 8 and 9 updates all three. An unknown id writes
        // nothing.
        cmd.CommandText = """
            insert into payment_statement_marks(payment_id, hidden)
            select id, @hidden from payments
            where id = @id or (group_id > 0 and group_id = (select group_id from payments where id = @id))
            on conflict(payment_id) do update set hidden = excluded.hidden
            """;
        AddParam(cmd, "@id", paymentId);
        AddParam(cmd, "@hidden", show ? 0 : 1);
        cmd.ExecuteNonQuery();
        BumpDataVersion();
    }

    public bool IsPaymentOnStatement(long paymentId)
    {
        using var db = Open();
        EnsurePaymentMarks(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select hidden from payment_statement_marks where payment_id = @id";
        AddParam(cmd, "@id", paymentId);
        // A payment with no mark row reads as NULL, then 0, so it is shown by default.
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, CultureInfo.InvariantCulture) == 0;
    }

    public StatementBalanceAmounts GetStatementBalanceWithDeposits(TransactionKind kind, long partnerId,
        DateTime date, long transactionId)
    {
        // Parses stored text as UTC and converts it to local time. Text that fails to parse
        // becomes MinValue, which sorts before any real time.
        DateTime Local(string text) => DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? at.ToLocalTime() : DateTime.MinValue;
        if (partnerId <= 0) return StatementBalanceAmounts.Zero;
        DateTime day = date.Date;
        long slip = transactionId > 0 ? transactionId : long.MaxValue; // 새 전표는 가장 뒤에 선다
        string dayText = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        string own = kind == TransactionKind.Sale ? "수금" : "지급";
        using var db = Open();
        // Both helper schemas must exist before the payment query below joins payment_sources and
        // payment_statement_marks.
        EnsureMoneyHelperSchema(db);
        EnsurePaymentMarks(db);
        decimal supply;
        using (var cmd = db.CreateCommand())
        {
            cmd.CommandText = """
                select coalesce(sum(case when t.kind = @own then i.amount else -i.amount end), 0)
                from transactions t
                join transaction_items i on i.transaction_id = t.id
                where t.partner_id = @partner_id and t.tx_date <= @date
                  and (t.tx_date < @date or t.id < @slip)
                """;
            AddParam(cmd, "@own", kind.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@date", dayText);
            AddParam(cmd, "@slip", slip);
            supply = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        // 전표를 만든 때 — 새 전표는 지금
        DateTime slipMade = DateTime.Now;
        // A non-string or missing created_at leaves slipMade at the current time.
        if (transactionId > 0)
        {
            using var at = db.CreateCommand();
            at.CommandText = "select created_at from transactions where id = @id";
            AddParam(at, "@id", transactionId);
            if (at.ExecuteScalar() is string created) slipMade = Local(created);
        }
        // 이 거래처의 같은 종류 전표 중 이 전표 바로 앞의 것(없으면 null)
        (DateTime Day, DateTime Made)? anchor = null;
        using (var cmd = db.CreateCommand())
        {
            // Finds the latest earlier slip of the same kind for this partner, using the same
            // day-then-id order as the supply sum. Its day and creation time mark what the
            // previous statement already showed.
            cmd.CommandText = """
                select tx_date, created_at from transactions
                where partner_id = @partner_id and kind = @own and tx_date <= @date and (tx_date < @date or id < @slip)
                order by tx_date desc, id desc limit 1
                """;
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@own", kind.ToString());
            AddParam(cmd, "@date", dayText);
            AddParam(cmd, "@slip", slip);
            using var r = cmd.ExecuteReader();
            if (r.Read()) anchor = (DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture).Date, Local(r.GetString(1)));
        }
        decimal pay, discount, past;
        pay = discount = past = 0;
        var pastDays = new SortedSet<DateTime>(); // 돈 자리 줄에서 셈한 날들 — 글의 날짜로 쓴다
        using (var cmd = db.CreateCommand())
        {
            // All own-kind payments for the partner are loaded without a date filter; the loop
            // below decides which ones count and where.
            cmd.CommandText = """
                select p.amount, p.memo, p.pay_date, p.transaction_id, x.id, x.partner_id, x.tx_date,
                       s.actual_date, coalesce(s.recorded_at, m.recorded_at), coalesce(m.hidden, 0)
                from payments p
                left join transactions x on x.id = p.transaction_id
                left join payment_sources s on s.payment_id = p.id
                left join payment_statement_marks m on m.payment_id = p.id
                where p.kind = @kind and p.partner_id = @partner_id
                """;
            AddParam(cmd, "@kind", own);
            AddParam(cmd, "@partner_id", partnerId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                decimal amount = r.GetDecimal(0);
                bool isDiscount = PaymentKinds.IsDiscount(r.GetString(1));
                // A payment is bound only when its slip exists and belongs to this partner; any
                // other link is treated like an unlinked payment.
                bool bound = !r.IsDBNull(4) && r.GetInt64(5) == partnerId;
                if (bound)
                {
                    // Bound payments follow their slip's position. This slip's payments go to pay
                    // or discount, earlier slips' payments go to past, and later slips' payments
                    // are ignored.
                    DateTime slipDay = DateTime.Parse(r.GetString(6), CultureInfo.InvariantCulture).Date;
                    if (r.GetInt64(4) == transactionId) (isDiscount ? ref discount : ref pay) += amount;
                    else if (slipDay < day || (slipDay == day && r.GetInt64(4) < slip)) past += amount;
                }
                else
                {
                    // The actual date from payment_sources wins over pay_date when it is present.
                    string src = r.IsDBNull(7) ? "" : r.GetString(7);
                    DateTime when = DateTime.Parse(src.Length > 0 ? src : r.GetString(2), CultureInfo.InvariantCulture).Date;
                    // The recorded time is parsed as-is with no UTC conversion; a missing or
                    // unparsable value becomes null.
                    DateTime? recorded = r.IsDBNull(8) || !DateTime.TryParse(r.GetString(8), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var made) ? null : made;
                    // A slip "reaches" a payment dated before its day, or on its day when the
                    // payment was recorded no later than the slip's creation time. A payment with
                    // no recorded time is always reached on the same day.
                    bool Reached(DateTime slipDay, DateTime made) => when < slipDay || (when == slipDay
                        && (recorded is { } at ? at <= made : true));
                    bool marked = r.GetInt64(9) != 0;
                    // A payment already reached by the previous slip belonged on that statement,
                    // so it only reduces the carried balance. For example, with the previous slip
                    // on day 3 created at 10:00, a deposit on day 3 recorded at 11:00 is not
                    // reached by it. If this slip is on day 5, the deposit shows here as pay.
                    if (anchor is (var aDay, var aMade) && Reached(aDay, aMade))
                    {
                        past += amount;
                        continue;
                    }
                    // Payments reached by neither slip are later than this statement and are left
                    // out. Hidden ones still lower the balance but don't appear as a line.
                    if (Reached(day, slipMade))
                    {
                        if (marked) past += amount;
                        else if (isDiscount) discount += amount;
                        else
                        {
                            pay += amount;
                            pastDays.Add(when);
                        }
                    }
                }
            }
        }
        // Notes the earliest day counted as pay, as month/day, adding the 외 marker when more than
        // one day was involved.
        string paidNote = pastDays.Count switch
        {
            0 => "",
            1 => $"({pastDays.Min.Month}/{pastDays.Min.Day})",
            _ => $"({pastDays.Min.Month}/{pastDays.Min.Day} 외)",
        };
        // The balance subtracts past money only; pay and discount are returned separately for the
        // statement's own lines.
        return new StatementBalanceAmounts(supply - past, pay, discount) { PaidNote = paidNote };
    }
}
