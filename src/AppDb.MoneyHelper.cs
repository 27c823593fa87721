/*
 * Reads and writes the money helper's own records: remembered payer names, fingerprints of entered
 * text, real versus booked dates, and balances cut off at a chosen day. SaveHelperPayment ties
 * them together. It refuses text whose fingerprint already belongs to a recorded payment, removes
 * the queue line, and inserts the payment and its source row in one transaction. Follow-up
 * bookkeeping runs only after the commit. Every method opens its own connection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>입출금 도우미가 읽고 쓰는 것: 입금자 이름 기억, 넣은 글의 지문, 옮겨 잡은 날짜, 기준일까지의 미수·미지급.</summary>
internal sealed partial class AppDb
{
    /// <summary>입금자 이름(핵심 글자) → 지난번에 고른 거래처.</summary>
    public Dictionary<string, long> GetMoneyHelperAliases()
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select who, partner_id from money_helper_aliases";
        // Ordinal comparison, so a name matches only its exact stored spelling, case included.
        var map = new Dictionary<string, long>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) map[r.GetString(0)] = r.GetInt64(1);
        return map;
    }

    public void SaveMoneyHelperAlias(string who, long partnerId)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        // Upsert keyed on who: saving the same name again replaces the partner and timestamp
        // instead of adding a row, so the latest choice wins.
        cmd.CommandText = "insert into money_helper_aliases(who, partner_id, updated_at) values(@who, @p, @at)\r\n" +
                          "on conflict(who) do update set partner_id=excluded.partner_id, updated_at=excluded.updated_at";
        AddParam(cmd, "@who", who);
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>도우미로 넣은 수금·지급 원문의 지문(같은 글을 두 번 넣지 않게).</summary>
    public HashSet<string> GetPaymentFingerprints()
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        // The join drops source rows whose payment no longer exists, so their fingerprints stop
        // blocking the same text; empty fingerprints are skipped.
        cmd.CommandText = "select s.fingerprint from payment_sources s join payments p on p.id = s.payment_id where s.fingerprint <> ''";
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) set.Add(r.GetString(0));
        return set;
    }

    /// <summary>실제 거래일과 다른 날로 장부에 잡은 수금·지급 → 실제 거래일.</summary>
    public Dictionary<long, DateTime> GetMovedPaymentDates()
    {
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select payment_id, actual_date from payment_sources where actual_date <> '' and booked_date <> '' and actual_date <> booked_date";
        var map = new Dictionary<long, DateTime>();
        using var r = cmd.ExecuteReader();
        // A row whose actual date does not parse as yyyy-MM-dd is skipped rather than failing the
        // whole read.
        while (r.Read())
            if (DateTime.TryParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                map[r.GetInt64(0)] = d;
        return map;
    }

    /// <summary>그날까지의 미수(receivable) 또는 미지급 — <see cref="GetOutstandingBalance"/>를 날짜까지로 자른 값.</summary>
    public decimal GetOutstandingThrough(long partnerId, bool receivable, DateTime through)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The first value nets every item of the partner's transactions up to the day, with sales
        // positive and every other kind negative. The second sums payments of the matching kind.
        // coalesce turns no rows into 0.
        cmd.CommandText = """
            select coalesce((select sum(case when t.kind='Sale' then i.amount else -i.amount end)
                from transactions t join transaction_items i on i.transaction_id = t.id
                where t.partner_id = @p and t.tx_date <= @d), 0),
                   coalesce((select sum(amount) from payments where partner_id = @p and kind = @kind and pay_date <= @d), 0)
            """;
        AddParam(cmd, "@p", partnerId);
        // Both date filters compare text against this yyyy-MM-dd form and include the day itself.
        AddParam(cmd, "@d", through.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@kind", receivable ? "수금" : "지급");
        using var r = cmd.ExecuteReader();
        r.Read();
        var trading = Convert.ToDecimal(r.GetValue(0), CultureInfo.InvariantCulture);
        var paid = Convert.ToDecimal(r.GetValue(1), CultureInfo.InvariantCulture);
        // Receivable example: sale items of 100,000 and other items of 20,000 give trading 80,000;
        // after 50,000 collected, the result is 30,000. Payable example: purchases of 70,000 give
        // trading -70,000, which is negated to 70,000; after 30,000 paid, 40,000 remains.
        return (receivable ? trading : -trading) - paid;
    }

    /// <summary>도우미 한 줄을 수금·지급으로 저장하고, 원문·날짜·지문을 남기고, 대기 줄에서 뺀다(한 트랜잭션).
    /// known이 false인데 같은 지문이 이미 장부에 있거나, 대기 줄이 이미 빠졌으면 다른 곳에서 먼저 넣은 것이다.</summary>
    public long SaveHelperPayment(PaymentRecord payment, PaymentSource source, long queueId, bool known)
    {
        AppMode.EnsureWritable();
        EnsureNotClosed(payment.Date, "수정");
        BumpDataVersion();
        using var db = Open();
        EnsureMoneyHelperSchema(db);
        // Any exception before Commit leaves this transaction uncommitted, so the dequeue and both
        // inserts are undone together.
        using var tx = db.BeginTransaction();
        // Skipped when the caller marks the text as known or it has no fingerprint. Otherwise a
        // fingerprint already tied to an existing payment means another session recorded it first.
        if (!known && source.Fingerprint.Length > 0)
        {
            using var check = db.CreateCommand();
            check.Transaction = tx;
            check.CommandText = "select count(*) from payment_sources s join payments p on p.id = s.payment_id where s.fingerprint = @fp";
            AddParam(check, "@fp", source.Fingerprint);
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) > 0)
                throw new MoneyHelperAlreadyRecordedException("다른 곳에서 이미 넣은 글입니다.");
        }
        // A queueId of zero or below means the line did not come from the queue, so no dequeue is
        // attempted.
        if (queueId > 0)
        {
            using var dequeue = db.CreateCommand();
            dequeue.Transaction = tx;
            dequeue.CommandText = "delete from money_helper_queue where id=@id";
            AddParam(dequeue, "@id", queueId);
            // Zero deleted rows means another session already took this queue line, and throwing
            // here prevents a second payment.
            if (dequeue.ExecuteNonQuery() == 0)
                throw new MoneyHelperAlreadyRecordedException("다른 곳에서 이미 기록한 줄입니다.");
        }
        long id;
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            SetPaymentInsert(cmd, payment);
            // The scalar result is taken as the new payment id, which then keys the source row.
            id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        using (var src = db.CreateCommand())
        {
            src.Transaction = tx;
            // The edited flag always starts at 0 here; insert or replace overwrites any
            // conflicting source row instead of failing.
            src.CommandText = "insert or replace into payment_sources(payment_id, input_kind, raw_text, file_path, actual_date, booked_date, recorded_at, edited, fingerprint)\r\n" +
                              "values(@id, @kind, @raw, @file, @actual, @booked, @at, 0, @fp)";
            AddParam(src, "@id", id);
            AddParam(src, "@kind", source.InputKind);
            AddParam(src, "@raw", source.RawText);
            AddParam(src, "@file", source.FilePath);
            AddParam(src, "@actual", source.ActualDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(src, "@booked", source.BookedDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(src, "@at", source.RecordedAt.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddParam(src, "@fp", source.Fingerprint);
            src.ExecuteNonQuery();
        }
        tx.Commit();
        // These run after Commit on the same connection and outside the transaction, so the
        // payment stays saved even if they throw.
        MarkPaymentRecorded(db, id, payment);
        LogPaymentSaved(db, id, payment);
        BumpDataVersion();
        return id;
    }
}
