/*
 * Checks the ledger sources behind monthly batch tax invoices and drives one tax invoice through
 * its issue states in SQLite. When a batch is saved, SaveTaxBatchSource and SaveTaxBatchGroup
 * store the period, the digests, the claimed payments and the linked transactions. Before an issue
 * or a retry, CheckTaxBatchSourceUnchanged reloads them and re-checks each partner's ledger
 * through RequireTaxBatchLedger, so a draft built from a changed ledger is refused.
 * BeginTaxInvoiceIssue, RejectTaxInvoiceIssue, StartTaxInvoiceRetry and
 * ApplyTaxInvoiceIssueConfirmation each run in their own transaction and share a
 * tax_invoice_issue_jobs row. Begin creates that row with the payload and the pre-issue record,
 * Reject restores that record, Retry resends the stored payload, and an accepted confirmation
 * deletes the row.
 */
using System.Globalization;
using System.Windows.Forms;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;
using Microsoft.Data.Sqlite;
using System.Net.Mail;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;
using UglyToad.PdfPig;
using Path = System.IO.Path;
using Encoding = System.Text.Encoding;
using WFPrintDocument = System.Drawing.Printing.PrintDocument;
using WFPageSettings = System.Drawing.Printing.PageSettings;
using WFPrintEventArgs = System.Drawing.Printing.PrintPageEventArgs;
using WFPrinterSettings = System.Drawing.Printing.PrinterSettings;
using WForms = System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Checks a stored group of batch parts against the current ledgers and returns one ledger per
    /// part, in the same order as parts. The partner of the primary snapshot is the recipient, and
    /// every part must still pass GroupingProblem against it. Any mismatch throws TaxBatchChanged
    /// instead of returning a partial list.
    /// </summary>
    private static List<TaxBatchLedger> RequireTaxBatchGroup(
        SqliteConnection db,
        SqliteTransaction tx,
        TaxBatchSnapshot primary,
        IReadOnlyList<TaxBatchGroupPart> parts)
    {
        // A group needs at least two parts with no repeated partner, all on the primary's From, To
        // and AsOf, and one part equal to primary as a whole record, digest included. A
        // single-partner list or two parts for the same partner fails here.
        if (parts.Count < 2 || parts.Select(p => p.Snapshot.PartnerId).Distinct().Count() != parts.Count
            || parts.Any(p => p.Snapshot.From != primary.From || p.Snapshot.To != primary.To
                              || p.Snapshot.AsOf != primary.AsOf)
            || !parts.Any(p => p.Snapshot == primary))
            throw TaxBatchChanged();

        var ledgers = new List<TaxBatchLedger>(parts.Count);
        foreach (TaxBatchGroupPart part in parts)
        {
            TaxBatchLedger ledger = RequireTaxBatchLedger(db, tx, part.Snapshot);
            // The recipient digest saved with the part must still match the partner's current
            // GroupIdentity, so a partner whose identifying details changed since the batch was
            // built breaks the group.
            if (TaxInvoiceBatch.GroupIdentity(ledger.Partner) != part.RecipientDigest)
                throw TaxBatchChanged();
            ledgers.Add(ledger);
        }
        // Single expects exactly one ledger for the primary partner; the distinct-partner check
        // above rules out two parts carrying that partner id.
        Partner recipient = ledgers.Single(ledger => ledger.Partner.Id == primary.PartnerId).Partner;
        if (ledgers.Any(ledger => TaxInvoiceBatch.GroupingProblem(recipient, ledger.Partner) is not null))
            throw TaxBatchChanged();
        return ledgers;
    }

    /// <summary>
    /// Marks a source digest as a group: a stored digest of "group:" followed by the primary
    /// partner's digest means the per-partner parts are kept in tax_invoice_batch_group_parts.
    /// </summary>
    private const string TaxBatchGroupPrefix = "group:";

    /// <summary>
    /// Re-checks the ledger a fixed invoice came from, inside the caller's transaction. Invoices
    /// not in tax_invoice_fixed return at once, and fixed ones must have a batch member row. A
    /// plain source checks one ledger, while a group source checks every part and, when payload is
    /// given, the buyer block.
    /// </summary>
    private static void CheckTaxBatchSourceUnchanged(
        SqliteConnection db,
        SqliteTransaction tx,
        long invoiceId,
        JsonElement? payload = null)
    {
        using SqliteCommand membership = db.CreateCommand();
        membership.Transaction = tx;
        membership.CommandText =
            "select count(*) from tax_invoice_fixed where invoice_id=@id";
        AddParam(membership, "@id", invoiceId);
        // Zero means the invoice is not a fixed-amount batch draft, so there is no source to
        // compare.
        if (Convert.ToInt64(membership.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            return;

        if (!HasTaxBatchTable(db, tx, "tax_invoice_batch_sources"))
            throw SubSchemaMissing("월말 발행 원장 확인");

        // The same command is reused, and its @id parameter from the count query still binds here.
        membership.CommandText =
            @"select s.partner_id,s.period_from,s.period_to,s.as_of,s.digest,s.id
from tax_invoice_batch_members m join tax_invoice_batch_sources s on s.id=m.source_id
where m.invoice_id=@id";
        TaxBatchSnapshot snapshot;
        long sourceId;
        using (SqliteDataReader r = membership.ExecuteReader())
        {
            // A fixed invoice with no member row cannot be traced to its ledger, so it is refused
            // and must be rebuilt from the monthly batch.
            if (!r.Read())
                throw new TaxBatchSourceChangedException(
                    "기존 월말 초안은 조회 당시의 원장을 확인할 수 없습니다. " +
                    "월말 일괄에서 다시 조회해 새 초안을 만들어 주세요.");
            snapshot = new TaxBatchSnapshot(r.GetInt64(0),
                DateTime.ParseExact(r.GetString(1), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(r.GetString(2), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                DateTime.ParseExact(r.GetString(3), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                r.GetString(4));
            sourceId = r.GetInt64(5);
        }

        // Without the prefix the source covers one partner, and its snapshot is checked as stored.
        if (!snapshot.Digest.StartsWith(TaxBatchGroupPrefix, StringComparison.Ordinal))
        {
            RequireTaxBatchLedger(db, tx, snapshot);
            return;
        }

        if (!HasTaxBatchTable(db, tx, "tax_invoice_batch_group_parts"))
            throw SubSchemaMissing("월말 묶음 원장 확인");

        // Strips the prefix so that primary carries the bare digest. For a stored digest of
        // "group:abc" the primary digest is "abc", which is what RequireTaxBatchGroup compares
        // against the parts.
        TaxBatchSnapshot primary = snapshot with { Digest = snapshot.Digest[TaxBatchGroupPrefix.Length..] };
        var expectedParts = new List<TaxBatchGroupPart>();
        membership.CommandText = "select partner_id,digest,recipient_digest from tax_invoice_batch_group_parts where source_id=@source";
        // Clears @id before binding @source, so the next query carries only its own parameter.
        membership.Parameters.Clear();
        AddParam(membership, "@source", sourceId);
        using (SqliteDataReader parts = membership.ExecuteReader())
        {
            // Each part inherits the primary's period and as-of date and swaps in only its own
            // partner and digest. The period check in RequireTaxBatchGroup therefore always passes
            // for parts loaded here, and partner, digest and recipient digest are what gets
            // tested.
            while (parts.Read())
                expectedParts.Add(new TaxBatchGroupPart(
                    primary with { PartnerId = parts.GetInt64(0), Digest = parts.GetString(1) },
                    parts.GetString(2)));
        }
        List<TaxBatchLedger> ledgers = RequireTaxBatchGroup(db, tx, primary, expectedParts);
        // The buyer in the payload is compared with the recipient, the partner named by the
        // primary snapshot.
        CheckGroupedTaxInvoiceBuyer(payload, ledgers.Single(ledger => ledger.Partner.Id == primary.PartnerId).Partner);
    }

    /// <summary>
    /// Accepts a payload whose invoice.buyer equals the buyer block built from recipient, either as
    /// is or with stripParen, compared structurally with DeepEquals. Any other shape, a missing
    /// field or a different buyer throws. A null payload skips the check.
    /// </summary>
    private static void CheckGroupedTaxInvoiceBuyer(JsonElement? payload, Partner recipient)
    {
        if (payload is not JsonElement document)
            return;
        if (document.ValueKind != JsonValueKind.Object
            || !document.TryGetProperty("invoice", out JsonElement invoice)
            || invoice.ValueKind != JsonValueKind.Object
            || !invoice.TryGetProperty("buyer", out JsonElement payloadBuyer)
            || (!JsonElement.DeepEquals(payloadBuyer,
                   JsonSerializer.SerializeToElement(TaxInvoiceIssuer.BuyerPayload(recipient))) &&
               !JsonElement.DeepEquals(payloadBuyer,
                   JsonSerializer.SerializeToElement(TaxInvoiceIssuer.BuyerPayload(recipient,
                       stripParen: true)))))
            throw new TaxBatchSourceChangedException("받는 곳 정보가 바뀌었습니다. 목록에서 발행 창을 다시 열어 주세요.");
    }

    /// <summary>
    /// Writes one group-part row per part under sourceId. The three parameters are created once and
    /// reassigned for each row. The writes run inside the caller's transaction, so these rows
    /// commit or roll back together with the source row.
    /// </summary>
    private static void SaveTaxBatchGroup(
        SqliteConnection db,
        SqliteTransaction tx,
        long sourceId,
        IReadOnlyList<TaxBatchGroupPart> parts)
    {
        using SqliteCommand cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            "insert into tax_invoice_batch_group_parts(source_id,partner_id,digest,recipient_digest) values(@source,@partner,@digest,@recipient)";
        AddParam(cmd, "@source", sourceId);
        SqliteParameter p = cmd.Parameters.AddWithValue("@partner", 0L);
        SqliteParameter d = cmd.Parameters.AddWithValue("@digest", "");
        SqliteParameter r = cmd.Parameters.AddWithValue("@recipient", "");
        foreach (TaxBatchGroupPart part in parts)
        {
            p.Value = part.Snapshot.PartnerId;
            d.Value = part.Snapshot.Digest;
            r.Value = part.RecipientDigest;
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Inserts one source row and returns its id, then claims each payment for it and links each
    /// transaction. A payment already claimed by another source moves only when the
    /// FullyCancelledTaxBatchSql condition holds for that source. Otherwise the upsert changes no
    /// row, ExecuteNonQuery returns 0, and the call throws, leaving the caller's transaction to
    /// roll back.
    /// </summary>
    private static long SaveTaxBatchSource(
        SqliteConnection db,
        SqliteTransaction tx,
        TaxBatchSnapshot snapshot,
        List<long> paymentIds,
        List<long> transactionIds)
    {
        using SqliteCommand source = db.CreateCommand();
        source.Transaction = tx;
        source.CommandText =
            @"insert into tax_invoice_batch_sources(partner_id,period_from,period_to,as_of,digest)
values(@partner,@from,@to,@as_of,@digest) returning id";
        TaxBatchRange(source, snapshot.From, snapshot.To, snapshot.PartnerId);
        AddParam(source, "@as_of", D(snapshot.AsOf));
        AddParam(source, "@digest", snapshot.Digest);
        // The returning clause yields the new row's id, which binds as @source for the member and
        // transaction rows below.
        long sourceId = Convert.ToInt64(source.ExecuteScalar(), CultureInfo.InvariantCulture);

        using SqliteCommand member = db.CreateCommand();
        member.Transaction = tx;
        member.CommandText =
            @"insert into tax_invoice_batch_payments(payment_id,source_id) values(@id,@source)
on conflict(payment_id) do update set source_id=excluded.source_id
where " + FullyCancelledTaxBatchSql("tax_invoice_batch_payments.source_id");
        AddParam(member, "@source", sourceId);
        SqliteParameter payment = member.Parameters.AddWithValue("@id", 0L);
        foreach (long id in paymentIds)
        {
            payment.Value = id;
            if (member.ExecuteNonQuery() != 1)
                throw new TaxBatchSourceChangedException(
                    "그사이 같은 수금이 다른 월말 문서에서 차감됐습니다. 다시 조회해 주세요.");
        }

        using SqliteCommand transaction = db.CreateCommand();
        transaction.Transaction = tx;
        transaction.CommandText =
            "insert into tax_invoice_batch_transactions(source_id,transaction_id) values(@source,@id)";
        AddParam(transaction, "@source", sourceId);
        SqliteParameter item = transaction.Parameters.AddWithValue("@id", 0L);
        foreach (long id in transactionIds)
        {
            item.Value = id;
            transaction.ExecuteNonQuery();
        }
        return sourceId;
    }

    private static void TaxBatchRange(SqliteCommand cmd, DateTime from, DateTime to, long? partner)
    {
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        if (partner is not null)
            AddParam(cmd, "@partner", partner.Value);
    }

    /// <summary>
    /// Looks the table up in sqlite_master on the same transaction, so a table created earlier in
    /// that transaction is found.
    /// </summary>
    private static bool HasTaxBatchTable(SqliteConnection db, SqliteTransaction tx, string name)
    {
        using SqliteCommand cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select exists(select 1 from sqlite_master where type='table' and name=@name)";
        AddParam(cmd, "@name", name);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }
    /// <summary>
    /// Opens its own connection. A positive count in tax_invoice_fixed marks the invoice as a
    /// fixed-amount batch draft, the same test that CheckTaxBatchSourceUnchanged uses.
    /// </summary>
    public bool IsFixedAmountInvoice(long invoiceId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from tax_invoice_fixed where invoice_id=@i"; AddParam(cmd, "@i", invoiceId);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// 이 계산서로 잡힌 이 품목줄의 실제 거래일.
    /// 출처(tax_invoice_batch_sources → 기간 포함 거래)로 추적하고, 찾지 못하면
    /// 그 달 거래처의 매출 거래에서 같은 품목의 거래일을 본다.
    /// </summary>
    internal List<DateTime> SaleLineDates(long invoiceId, long partnerId, DateTime month, string name)
    {
        using var db = Open();
        var dates = new List<DateTime>();

        // Runs one query and appends each yyyy-MM-dd tx_date to the shared dates list, so both
        // lookups below fill the same result.
        void Query(string sql, Action<SqliteCommand> bind)
        {
            using var q = db.CreateCommand();
            q.CommandText = sql;
            bind(q);
            using var r = q.ExecuteReader();
            while (r.Read())
                dates.Add(DateTime.ParseExact(r.GetString(0), "yyyy-MM-dd", CultureInfo.InvariantCulture));
        }

        // First traces the invoice's batch source to its linked transactions and keeps the dates
        // of items whose trimmed product name equals name. Name itself is not trimmed, so a name
        // with leading or trailing spaces never matches.
        if (invoiceId > 0)
        {
            try
            {
                Query("select distinct t.tx_date from tax_invoice_batch_members m\n" +
                      "  join tax_invoice_batch_transactions bt on bt.source_id=m.source_id\n" +
                      "  join transactions t on t.id=bt.transaction_id\n" +
                      "  join transaction_items i on i.transaction_id=t.id\n" +
                      " where m.invoice_id=@inv and trim(i.product_name)=@n order by t.tx_date",
                    q => { q.Parameters.AddWithValue("@inv", invoiceId); q.Parameters.AddWithValue("@n", name); });
            }
            catch (SqliteException) { /* 구버전 표 — 아래에서 기간으로 대신 찾는다 */ }
        }
        // Falls back to the partner's sales for the month when the trace found nothing or
        // invoiceId was not positive. When partnerId is 0 or less, the result stays empty.
        if (dates.Count == 0 && partnerId > 0)
        {
            // The range runs from the first day of month's month up to month itself, not to the
            // month's end. A month value on the 20th searches days 1 through 20 only.
            var from = new DateTime(month.Year, month.Month, 1);
            Query("select distinct t.tx_date from transactions t join transaction_items i on i.transaction_id=t.id\n" +
                  " where t.partner_id=@p and t.kind='Sale' and t.tx_date between @f and @t and trim(i.product_name)=@n order by t.tx_date",
                q => { q.Parameters.AddWithValue("@p", partnerId); q.Parameters.AddWithValue("@n", name); q.Parameters.AddWithValue("@f", D(from)); q.Parameters.AddWithValue("@t", D(month)); });
        }
        return dates;
    }

    private static void BindTaxInvoiceOutstandingStates(SqliteCommand cmd)
    {
        AddParam(cmd, "@pending", TaxInvoicePendingState);
        AddParam(cmd, "@not_received", TaxInvoiceNotReceivedState);
    }

    /// <summary>
    /// Starts an issue in one transaction: it checks that the record is untouched, refuses
    /// duplicates, stores a job with the payload and the pre-issue record, and writes the record as
    /// 작성 with the pending state. Returns the written record, which carries the management key from
    /// prepared.
    /// </summary>
    internal TaxInvoiceRecord BeginTaxInvoiceIssue(
        TaxInvoiceRecord original, TaxInvoiceRecord prepared, object payload, long sourceInvoiceId = 0,
        long unlinkInvoiceId = 0,
        IReadOnlyCollection<long>? replaceInvoiceIds = null)
    {
        AppMode.EnsureWritable();
        JsonElement payloadElement = JsonSerializer.SerializeToElement(payload);
        // The outgoing record always starts without an approval number and in the pending state,
        // whatever prepared holds.
        TaxInvoiceRecord outgoing = prepared with { Status = "작성", ApprovalNo = "", NtsState = TaxInvoicePendingState };
        if (original.Id != outgoing.Id || outgoing.MgtKey.Length == 0)
            throw new InvalidOperationException("발행할 기록과 문서번호를 확인해 주세요.");
        using var db = Open();
        if (!TableExists(db, "tax_invoice_issue_jobs"))
            throw SubSchemaMissing("세금계산서 발행 확인");
        using var tx = db.BeginTransaction();
        TaxInvoiceRecord? current = ReadTaxInvoiceForIssue(db, tx, original.Id);
        // The stored row must still equal original field for field, and original must have no
        // management key or approval number. A record that was changed elsewhere, or whose issue
        // has already started, is refused.
        if (current != original || original.MgtKey.Length != 0 || original.ApprovalNo.Trim().Length != 0)
            throw new InvalidOperationException("다른 곳에서 세금계산서를 수정했거나 이미 발행을 시작했습니다. 목록에서 다시 확인해 주세요.");
        CheckTaxBatchSourceUnchanged(db, tx, original.Id, payloadElement);
        CheckTaxReturnReservation(db, tx, outgoing, sourceInvoiceId);
        // A sourceInvoiceId that points at a fixed batch draft still in 작성 is refused; such a
        // draft is issued from its own record.
        if (sourceInvoiceId > 0)
        {
            using var sourceCheck = db.CreateCommand();
            sourceCheck.Transaction = tx;
            sourceCheck.CommandText =
                @"select exists(
    select 1 from tax_invoices i join tax_invoice_fixed f on f.invoice_id=i.id
    where i.id=@source and i.status='작성'
);";
            AddParam(sourceCheck, "@source", sourceInvoiceId);
            if (Convert.ToInt64(sourceCheck.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidOperationException("월말 초안은 목록에서 그 기록을 선택해 [전자발행]해 주세요.");
        }
        // Refuses when another non-cancelled record of the same company and tax type already has a
        // management key and meets one of three conditions. It came from the same source on the
        // same date and modify code, it shares a linked transaction with this record, or it is
        // still outstanding with identical date, modify code, buyer, partner, amounts and items
        // while neither record has links.
        using (var check = db.CreateCommand())
        {
            check.Transaction = tx;
            check.CommandText =
                @"select exists(
    select 1 from tax_invoices i left join tax_invoice_issue_jobs j on j.invoice_id=i.id
    where i.id<>@id and i.own_corp=@corp and i.tax_type=@tax_type and i.mgt_key<>'' and i.status<>'취소'
      and ((@source>0 and j.source_invoice_id=@source and i.issue_date=@date and i.modify_code=@modify)
        or exists (
            select 1 from tax_invoice_links a join tax_invoice_links b on b.transaction_id=a.transaction_id
            where a.invoice_id=@id and b.invoice_id=i.id)
        or (i.nts_state in (@pending, @not_received)
            and i.issue_date=@date and i.modify_code=@modify
            and i.business_number=@buyer and i.partner_id=@partner
            and i.supply_amount=@supply and i.tax_amount=@tax and i.items_json=@items
            and not exists (select 1 from tax_invoice_links l where l.invoice_id in (@id, i.id))))
);";
            AddParam(check, "@source", sourceInvoiceId);
            AddParam(check, "@corp", outgoing.OwnCorp);
            AddParam(check, "@tax_type", outgoing.TaxType);
            AddParam(check, "@date", outgoing.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(check, "@modify", outgoing.ModifyCode);
            AddParam(check, "@id", outgoing.Id);
            AddParam(check, "@buyer", outgoing.BusinessNumber);
            AddParam(check, "@partner", outgoing.PartnerId);
            AddParam(check, "@supply", outgoing.SupplyAmount);
            AddParam(check, "@tax", outgoing.TaxAmount);
            AddParam(check, "@items", outgoing.ItemsJson);
            BindTaxInvoiceOutstandingStates(check);
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
                throw new InvalidOperationException("같은 세금계산서의 발행을 확인 중입니다. 목록에서 먼저 [전송상태 확인]을 눌러 주세요.");
        }
        // The job row keeps the exact payload text for retries and the original record for
        // RejectTaxInvoiceIssue to restore. It stores the replace ids as a JSON array, which is
        // empty when none are given.
        using (var intent = db.CreateCommand())
        {
            intent.Transaction = tx;
            intent.CommandText =
                @"insert into tax_invoice_issue_jobs(invoice_id, payload, original_record, source_invoice_id, unlink_invoice_id, replace_invoice_ids)
values(@id, @payload, @original, @source, @unlink, @replace);";
            AddParam(intent, "@id", outgoing.Id);
            AddParam(intent, "@payload", payloadElement.GetRawText());
            AddParam(intent, "@original", JsonSerializer.Serialize(original));
            AddParam(intent, "@source", sourceInvoiceId);
            AddParam(intent, "@unlink", unlinkInvoiceId);
            AddParam(intent, "@replace", JsonSerializer.Serialize(replaceInvoiceIds ?? Array.Empty<long>()));
            intent.ExecuteNonQuery();
        }
        // The record is written only after the job row exists, and both commit together, so a
        // record started here never lacks its job row.
        WriteTaxInvoiceForIssue(db, tx, outgoing);
        tx.Commit();
        return outgoing;
    }

    /// <summary>
    /// Undoes a started issue by writing back the original record stored in the job and deleting
    /// the job. It returns false and writes nothing when the record is gone, its management key
    /// differs, it is no longer outstanding, or no job row exists. The uncommitted transaction then
    /// rolls back on dispose.
    /// </summary>
    internal bool RejectTaxInvoiceIssue(TaxInvoiceRecord attempted)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        TaxInvoiceRecord? current = ReadTaxInvoiceForIssue(db, tx, attempted.Id);
        if (current is null || current.MgtKey != attempted.MgtKey || !TaxInvoiceIssuer.IsOutstanding(current))
            return false;
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select original_record from tax_invoice_issue_jobs where invoice_id=@id";
        AddParam(cmd, "@id", attempted.Id);
        if (cmd.ExecuteScalar() is not string text)
            return false;
        var original = JsonSerializer.Deserialize<TaxInvoiceRecord>(text)!;
        WriteTaxInvoiceForIssue(db, tx, original);
        DeleteTaxInvoiceIssueJob(db, tx, attempted.Id);
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Opens its own connection and returns false when the job table does not exist.
    /// </summary>
    internal bool HasTaxInvoiceIssueRequest(long id)
    {
        using var db = Open();
        if (!TableExists(db, "tax_invoice_issue_jobs"))
            return false;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select exists(select 1 from tax_invoice_issue_jobs where invoice_id=@id)";
        AddParam(cmd, "@id", id);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
    }

    /// <summary>
    /// Resends a not-received issue, and only a record in the not-received state with the same
    /// management key qualifies. The stored payload is re-checked against the batch source and the
    /// return reservation, and the record is set back to pending. The pending record and its
    /// payload are returned, and null means there is nothing to retry.
    /// </summary>
    internal (TaxInvoiceRecord Record, JsonElement Payload)? StartTaxInvoiceRetry(TaxInvoiceRecord asked)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        if (!TableExists(db, "tax_invoice_issue_jobs"))
            return null;
        using var tx = db.BeginTransaction();
        TaxInvoiceRecord? current = ReadTaxInvoiceForIssue(db, tx, asked.Id);
        if (current is null || current.NtsState != TaxInvoiceNotReceivedState || current.MgtKey != asked.MgtKey)
            return null;
        using var job = db.CreateCommand();
        job.Transaction = tx;
        job.CommandText = "select payload,source_invoice_id from tax_invoice_issue_jobs where invoice_id=@id";
        AddParam(job, "@id", current.Id);
        string payloadText;
        long sourceId;
        using (var r = job.ExecuteReader())
        {
            if (!r.Read())
                return null;
            payloadText = r.GetString(0);
            // source_invoice_id is read as a number, and BeginTaxInvoiceIssue stores 0 there when
            // there is no source.
            sourceId = r.GetInt64(1);
        }
        var payload = JsonSerializer.Deserialize<JsonElement>(payloadText);
        CheckTaxBatchSourceUnchanged(db, tx, current.Id, payload);
        CheckTaxReturnReservation(db, tx, current, sourceId);
        TaxInvoiceRecord checking = current with { NtsState = TaxInvoicePendingState };
        WriteTaxInvoiceForIssue(db, tx, checking);
        tx.Commit();
        return (checking, payload);
    }

    /// <summary>
    /// Applies a status result to a record previously read as asked. The record must still be
    /// outstanding with the same management key and NTS state, so a result for a stale copy returns
    /// false. Checking or not-received results only switch the NTS state, while accepted results
    /// finalize the record.
    /// </summary>
    internal bool ApplyTaxInvoiceIssueConfirmation(
        TaxInvoiceRecord asked, TaxInvoiceIssuer.DocState state)
    {
        using var db = Open();
        bool hasJob = TableExists(db, "tax_invoice_issue_jobs");
        using var tx = db.BeginTransaction();
        TaxInvoiceRecord? current = ReadTaxInvoiceForIssue(db, tx, asked.Id);
        if (current is null || !TaxInvoiceIssuer.IsOutstanding(current) ||
            current.MgtKey != asked.MgtKey || current.NtsState != asked.NtsState)
            return false;
        if (state.IssueStatus is "checking" or "notReceived")
        {
            // notReceived maps to the not-received state and checking maps to pending. If the
            // record already has that state, nothing is written.
            string intended = state.IssueStatus == "notReceived"
                ? TaxInvoiceNotReceivedState : TaxInvoicePendingState;
            if (current.NtsState == intended)
                return false;
            WriteTaxInvoiceForIssue(db, tx, current with { NtsState = intended });
            tx.Commit();
            return true;
        }
        // Any other result that is not accepted leaves the record outstanding and unchanged.
        if (!state.IsAccepted)
            return false;
        // Integer division by 100 sends codes in the 600s to 취소, so a code such as 6xx gives 6. A
        // code in the 300s gives 3, and that record becomes 발행.
        bool cancelled = state.Code / 100 == 6;
        TaxInvoiceRecord confirmed = current with
        {
            Status = cancelled ? "취소" : "발행",
            NtsState = state.Text,
            ApprovalNo = state.Nts.Trim()
        };
        WriteTaxInvoiceForIssue(db, tx, confirmed);
        // Predecessors are removed only for a result that is not cancelled and only when the job
        // table exists. The removed records are collected so they can be logged.
        var predecessors = new List<TaxInvoiceRecord>();
        if (hasJob)
        {
            if (!cancelled)
                RemoveTaxInvoiceIssuePredecessors(db, tx, confirmed, predecessors);
            DeleteTaxInvoiceIssueJob(db, tx, confirmed.Id);
        }
        // Logging runs after the commit on the same connection, so log entries are written only
        // for changes that were stored.
        tx.Commit();
        LogTaxInvoiceSaved(db, confirmed.Id, confirmed, current);
        foreach (TaxInvoiceRecord predecessor in predecessors)
            LogTaxInvoiceDeleted(db, predecessor.Id, predecessor);
        return true;
    }
}
