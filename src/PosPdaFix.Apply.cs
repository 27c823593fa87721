/*
 * Rewrites a supplier's unsent PDA rows in the POS purhht table so they match a planned set of
 * changes, all inside one SQL Server transaction. It re-reads the group under update locks and
 * stops if the rows differ from the snapshot the plan was built from. It then applies updates,
 * deletes and inserts, checks the resulting row count, and records an undo log before committing.
 * Only after commit does it reset the POS lockout and write a sent log. Each failure path rolls
 * back and returns a failed PdaFixResult with a message.
 */
namespace JalvaTec;

using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;

internal static partial class PosPdaFix
{
    public static PdaFixResult Apply(AppDb db, long transactionId, PdaGroup group, PdaFixPlan plan, bool isReturn)
    {
        // An empty plan succeeds without touching the POS, because Unchanged rows alone do not
        // count as changes.
        if (!plan.HasChanges)
            return new PdaFixResult(true, "PDA 행이 이 매입과 똑같아 고칠 것이 없습니다.");
        if (PosLink.IsLockedOut)
            return new PdaFixResult(false, PosLink.LockReason);

        // Snapshot of the rows the plan was built from, used for the staleness check, the expected
        // row count, the insert date and the undo log.
        var pda = group.Rows.Where(r => r.IsReturn == isReturn).ToList();
        try
        {
            using var sql = new SqlConnection(PosLink.BuildConnectionString(db));
            sql.Open();
            using var tx = sql.BeginTransaction();
            var current = new List<PdaRow>();
            using (var q = sql.CreateCommand())
            {
                q.Transaction = tx;
                // Re-reads the same group with updlock and holdlock, so these rows stay locked
                // against other writers until commit or rollback.
                q.CommandText = PosPdaFix.PdaGroupSql;
                q.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)group.Supplier;
                q.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = group.Day;
                q.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = group.Time;
                q.Parameters.Add("@io", System.Data.SqlDbType.Char, 1).Value = isReturn ? "R" : "P";
                using var r = q.ExecuteReader();
                while (r.Read()) current.Add(PosPdaInbox.ReadRow(r));
            }
            // Any difference in count, Seq, barcode, quantity, or price beyond 0.01 means the POS
            // changed since the plan was made, so nothing is written.
            if (!PosPdaFix.SameRows(pda, current))
            {
                tx.Rollback();
                return new PdaFixResult(false, "그새 포스 수신리스트의 PDA 행이 바뀌었습니다(포스에서 확정·수정했거나 PDA가 더 보냄).\n아무것도 고치지 않았습니다. 창을 닫고 다시 열어 주세요.");
            }

            foreach (var (row, qty, amount) in plan.Updates)
            {
                using var u = sql.CreateCommand();
                u.Transaction = tx;
                // The Seq, null send, supplier and time filters limit the update to a still-unsent
                // row of this group, and anything other than exactly one affected row undoes the
                // whole transaction.
                u.CommandText = "update purhht set pht_qty = @q, pht_bprice = @b where pht_seq = @seq and pht_send is null and pht_supplier = @s and pht_time = @t";
                u.Parameters.Add("@q", System.Data.SqlDbType.Int).Value = qty;
                u.Parameters.Add("@b", System.Data.SqlDbType.Float).Value = amount;
                u.Parameters.Add("@seq", System.Data.SqlDbType.Int).Value = (int)row.Seq;
                u.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)group.Supplier;
                u.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = group.Time;
                if (u.ExecuteNonQuery() != 1) { tx.Rollback(); return new PdaFixResult(false, $"PDA 줄(번호 {row.Seq})을 고치지 못해 모두 되돌렸습니다."); }
            }

            foreach (var row in plan.Deletes)
            {
                using var d = sql.CreateCommand();
                d.Transaction = tx;
                // Same guard as the update: exactly one unsent row of this supplier and time must
                // be removed, or everything is rolled back.
                d.CommandText = "delete from purhht where pht_seq = @seq and pht_send is null and pht_supplier = @s and pht_time = @t";
                d.Parameters.Add("@seq", System.Data.SqlDbType.Int).Value = (int)row.Seq;
                d.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)group.Supplier;
                d.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = group.Time;
                if (d.ExecuteNonQuery() != 1) { tx.Rollback(); return new PdaFixResult(false, $"PDA 줄(번호 {row.Seq})을 지우지 못해 모두 되돌렸습니다."); }
            }

            long from = 0, to = 0;
            if (plan.Inserts.Count > 0)
            {
                using var max = sql.CreateCommand();
                max.Transaction = tx;
                // The next Seq is the table-wide maximum plus one, read with locks held until
                // commit so a concurrent insert cannot take the same numbers. For example, a max
                // of 120 and three inserts give Seq 121, 122 and 123, so from is 121 and to is
                // 123. With no inserts, from and to stay 0.
                max.CommandText = "select isnull(max(pht_seq), 0) + 1 from purhht with (updlock, holdlock)";
                from = Convert.ToInt64(max.ExecuteScalar(), CultureInfo.InvariantCulture);
                long seq = from;
                // New rows take the first non-null date from the snapshot, falling back to the
                // local time.
                var anyDate = pda.Select(r => r.Date).FirstOrDefault(d => d.HasValue) ?? DateTime.Now;
                foreach (var item in plan.Inserts)
                {
                    using var i = sql.CreateCommand();
                    i.Transaction = tx;
                    // Unit quantity is fixed at 1 and unit name is empty, while send and head
                    // sheet are null so the new rows remain unsent like the rows they join.
                    i.CommandText = "insert into purhht\r\n    (pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice,\r\n     pht_date, pht_seq, pht_site, pht_unitinqty, pht_unitname, pht_day, pht_time,\r\n     pht_send, pht_emp, pht_headsheet)\r\nvalues (@io, @s, @bc, @q, @b, @sp, @date, @seq, @site, 1, '', @d, @t, NULL, @emp, NULL)";
                    i.Parameters.Add("@io", System.Data.SqlDbType.Char, 1).Value = isReturn ? "R" : "P";
                    i.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)group.Supplier;
                    i.Parameters.Add("@bc", System.Data.SqlDbType.Char, 20).Value = item.Barcode.Trim();
                    i.Parameters.Add("@q", System.Data.SqlDbType.Int).Value = item.Qty;
                    i.Parameters.Add("@b", System.Data.SqlDbType.Float).Value = (double)item.LineAmount;
                    i.Parameters.Add("@sp", System.Data.SqlDbType.Int).Value = item.SellPrice;
                    i.Parameters.Add("@date", System.Data.SqlDbType.DateTime).Value = anyDate;
                    i.Parameters.Add("@seq", System.Data.SqlDbType.Int).Value = (int)seq;
                    i.Parameters.Add("@site", System.Data.SqlDbType.SmallInt).Value = (short)PosSettings.Site(db);
                    i.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = group.Day;
                    i.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = group.Time;
                    i.Parameters.Add("@emp", System.Data.SqlDbType.Int).Value = group.Emp;
                    i.ExecuteNonQuery();
                    seq++;
                }
                to = seq - 1;
            }

            using (var check = sql.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = "select count(*) from purhht where pht_send is null and pht_supplier = @s and pht_day = @d and pht_time = @t and pht_emp is not null and pht_inout = @io";
                check.Parameters.Add("@s", System.Data.SqlDbType.Int).Value = (int)group.Supplier;
                check.Parameters.Add("@d", System.Data.SqlDbType.Int).Value = group.Day;
                check.Parameters.Add("@t", System.Data.SqlDbType.Int).Value = group.Time;
                check.Parameters.Add("@io", System.Data.SqlDbType.Char, 1).Value = isReturn ? "R" : "P";
                // Updates keep the count the same, so 5 snapshot rows with 1 delete and 2 inserts
                // must leave exactly 6 rows matching the group filter.
                int expected = pda.Count - plan.Deletes.Count + plan.Inserts.Count;
                int after = Convert.ToInt32(check.ExecuteScalar(), CultureInfo.InvariantCulture);
                if (after != expected) { tx.Rollback(); return new PdaFixResult(false, $"수정한 뒤 확인했더니 줄 수가 맞지 않아 되돌렸습니다(예상 {expected} · 실제 {after})."); }
            }

            try
            {
                // The pre-change snapshot is saved before commit. If saving fails with one of the
                // listed exceptions, the POS changes are rolled back so no fix exists without its
                // undo record.
                var json = JsonSerializer.Serialize(pda);
                db.SavePosPdaFixLog(transactionId, group, isReturn, json, plan.Summary());
            }
            catch (Exception exc) when (exc is InvalidOperationException or SqliteException or IOException)
            {
                tx.Rollback();
                return new PdaFixResult(false, "되돌리기 기록을 남기지 못해 포스를 고치지 않았습니다: " + exc.Message);
            }

            tx.Commit();
            PosLink.ResetLockout();
            // Total sent value is the new amounts of updated rows, plus the existing prices of
            // unchanged rows, plus the inserted line amounts.
            var money = plan.Updates.Sum(u => (decimal)u.Amount) + plan.Unchanged.Sum(u => (decimal)u.BPrice) + plan.Inserts.Sum(i => i.LineAmount);
            db.SavePosSentLog(transactionId, group.Supplier, plan.Updates.Count + plan.Unchanged.Count + plan.Inserts.Count, money, from, to);
            return new PdaFixResult(true, "PDA 행을 이 매입대로 바로잡았습니다 — " + plan.Summary() + ".\n포스 수신리스트에서 평소처럼 확정하세요.", from, to);
        }
        catch (SqlException exc)
        {
            // Any SqlException in the block lands here, and the using-declared transaction is
            // disposed uncommitted, which rolls it back.
            return new PdaFixResult(false, "포스에 연결하지 못했습니다: " + PosLink.DescribeForSend(exc));
        }
    }
}
