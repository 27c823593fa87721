/*
 * Stores tax invoices, the links between invoices and ledger transactions, and a plain record
 * store for business documents, all in SQLite. Tax invoice saves and deletes check closed
 * accounting periods first. They share BindTaxInvoice for parameters, and the outstanding-state
 * guard refuses to change a row that has a management key while its NTS state is pending or not
 * received. tax_invoice_links joins invoices to transactions, and the lookups here read it in both
 * directions, with or without requiring the transaction row to exist. Paper-issue saves that carry
 * an assessment run in one transaction, so the duplicate check, the invoice write and the paper
 * record commit or fail together.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // --- 세금계산서 -------------------------------------------------------
    public long SaveTaxInvoice(TaxInvoiceRecord record, bool enforceClosed = true, IssueModes.PaperAssessment paperAssessment = null)
    {
        // Checks the incoming issue date against closed periods. The block below also checks the
        // stored date, so an invoice cannot be moved out of a closed period either.
        if (enforceClosed) EnsureNotClosed(record.IssueDate, "수정");
        using var db = Open();
        if (enforceClosed && record.Id != 0)
        {
            using var check = db.CreateCommand();
            check.CommandText = "select issue_date from tax_invoices where id=@id";
            AddParam(check, "@id", record.Id);
            // If the row is missing, or its stored date is not a parsable string, the second
            // closed-period check is skipped.
            if (check.ExecuteScalar() is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var issueDate))
                EnsureNotClosed(issueDate, "수정");
        }
        // Takes the pre-save snapshot before any write, so LogTaxInvoiceSaved can compare old and
        // new. New records have no snapshot.
        var before = record.Id == 0 ? null : ReadTaxInvoiceForLog(db, record.Id);
        var paperIssue = PaperInvoice.IsPaper(record);
        // An assessment is only accepted for a paper invoice whose normalized OwnCorp key equals
        // the assessing issuer. Anything else throws before any write.
        if (paperAssessment != null &&
            (!paperIssue || paperAssessment.Issuer != IssuerProfiles.NormalizeKey(this, record.OwnCorp)))
            throw new InvalidOperationException("종이 발급을 확인한 사업자가 문서와 다릅니다.");
        // A transaction is opened only for paper invoices that either already exist or come with
        // an assessment. Otherwise tx stays null and each command runs on its own.
        using var tx = paperIssue && (record.Id > 0 || paperAssessment != null) ? db.BeginTransaction() : null;
        // Reads the current state inside the transaction, so the checks below and the write see
        // the same row.
        var current = tx != null && record.Id > 0 ? ReadTaxInvoiceForIssue(db, tx, record.Id) : null;
        if (tx != null)
        {
            // Only drafts in status "작성" are checked against their batch source before being
            // overwritten.
            if (current?.Status == "작성") CheckTaxBatchSourceUnchanged(db, tx, record.Id, null);
        }
        if (tx != null && paperAssessment != null)
            if (current?.Status != "종이 발급") EnsureNoPendingPaperDuplicate(db, tx, record, paperAssessment);
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        if (record.Id == 0)
        {
            cmd.CommandText = InsertTaxInvoiceSql;
        }
        else
        {
            // Drops the trailing semicolon so the outstanding-state guard can be appended to the
            // update's condition, then selects the id only if a row changed. Example: updating id
            // 42 whose mgt_key is set and whose nts_state is pending changes 0 rows, so 0 is
            // returned and the exception below fires.
            cmd.CommandText = UpdateTaxInvoiceSql.TrimEnd(';') +
                " and not (mgt_key<>'' and nts_state in (@pending, @not_received)); select case changes() when 0 then 0 else @id end;";
            AddParam(cmd, "@id", record.Id);
            BindTaxInvoiceOutstandingStates(cmd);
        }
        BindTaxInvoice(cmd, record);
        // For updates, 0 means the row was missing or blocked by the guard. Both cases give the
        // same message.
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (id == 0) throw new InvalidOperationException(
            "이 기록을 찾을 수 없거나 발행 확인 중입니다. 목록을 다시 확인해 주세요.");
        // The paper record is written only after the invoice row, inside the same transaction, and
        // with the id the save returned.
        if (tx != null && paperAssessment != null)
            if (current?.Status != "종이 발급") RecordPaperIssue(
                db, tx, id, record.PaperNo, paperAssessment);
        // Commits before logging, so the log entry is written outside the transaction on the same
        // connection.
        tx?.Commit();
        LogTaxInvoiceSaved(db, id, record, before);
        return id;
    }

    /// <summary>
    /// Binds every column parameter shared by the insert and update statements. The date uses
    /// invariant yyyy-MM-dd text, which the other queries here compare as strings.
    /// </summary>
    static void BindTaxInvoice(SqliteCommand cmd, TaxInvoiceRecord record)
    {
        AddParam(cmd, "@date", record.IssueDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@direction", record.Direction);
        AddParam(cmd, "@partner", record.PartnerName);
        AddParam(cmd, "@business_number", record.BusinessNumber);
        AddParam(cmd, "@supply", record.SupplyAmount);
        AddParam(cmd, "@tax", record.TaxAmount);
        AddParam(cmd, "@status", record.Status);
        AddParam(cmd, "@memo", record.Memo);
        AddParam(cmd, "@approval_no", record.ApprovalNo);
        // A null IsCard or IsFixedAsset is stored as 0, the same as false.
        AddParam(cmd, "@is_card", record.IsCard == true ? 1 : 0);
        AddParam(cmd, "@is_fixed_asset", record.IsFixedAsset == true ? 1 : 0);
        AddParam(cmd, "@items", record.ItemsJson);
        AddParam(cmd, "@claim", record.ClaimType);
        AddParam(cmd, "@tax_type", record.TaxType);
        AddParam(cmd, "@mgt_key", record.MgtKey);
        AddParam(cmd, "@partner_id", record.PartnerId);
        AddParam(cmd, "@modify_code", record.ModifyCode);
        AddParam(cmd, "@org_approval_no", record.OrgApprovalNo);
        AddParam(cmd, "@nts_state", record.NtsState);
        AddParam(cmd, "@own_corp", record.OwnCorp);
        AddParam(cmd, "@paper_no", record.PaperNo);
    }

    /// <summary>
    /// Removes duplicate ids and returns an empty set without opening a connection when none
    /// remain. The deferred transaction keeps the link query and the batch-reservation read on one
    /// view of the data.
    /// </summary>
    public HashSet<long> GetInvoicedTransactionIds(
        IEnumerable<long> transactionIds, IReadOnlyCollection<long> exceptInvoiceIds = null)
    {
        var ids = transactionIds.Distinct().ToList();
        if (ids.Count == 0) return [];
        using var db = Open();
        using var tx = db.BeginTransaction(deferred: true);
        return GetInvoicedTransactionIds(db, tx, ids, exceptInvoiceIds);
    }

    /// <summary>
    /// Returns the transactions that count as already invoiced. That means linked to an invoice
    /// outside exceptInvoiceIds, plus any transaction reserved by a tax batch.
    /// </summary>
    static HashSet<long> GetInvoicedTransactionIds(
        SqliteConnection db, SqliteTransaction tx,
        IReadOnlyCollection<long> ids, IReadOnlyCollection<long> exceptInvoiceIds = null)
    {
        if (ids.Count == 0) return [];
        // The batch filter is added only when the batch member table exists, so the query still
        // runs on databases without it.
        var hasTaxBatches = HasTaxBatchTable(db, tx, "tax_invoice_batch_members");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        var except = exceptInvoiceIds ?? [];
        // Ids travel as one JSON array expanded by json_each, so the statement needs only two
        // parameters however many ids there are.
        cmd.CommandText =
            "select distinct l.transaction_id from tax_invoice_links l where l.transaction_id in (select value from json_each(@ids))" +
            (except.Count > 0 ? " and l.invoice_id not in (select value from json_each(@except))" : "") +
            (hasTaxBatches
                ? " and not exists(select 1 from tax_invoice_batch_members m join tax_invoices i on i.id=m.invoice_id where m.invoice_id=l.invoice_id and i.status='취소' and i.nts_state='발행취소')"
                : "");
        AddParam(cmd, "@ids", JsonSerializer.Serialize(ids));
        if (except.Count > 0) AddParam(cmd, "@except", JsonSerializer.Serialize(except));
        var result = new HashSet<long>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) result.Add(reader.GetInt64(0));
        result.UnionWith(ReadReservedTaxBatchTransactionIds(db, tx, ids, except));
        return result;
    }

    /// <summary>
    /// Maps each linked transaction to true when any of its invoices has a management key and
    /// status "발행". max() over the group gives the OR. Transactions with no links are absent from
    /// the result rather than false.
    /// </summary>
    public Dictionary<long, bool> GetTaxInvoiceMarks(IEnumerable<long> transactionIds)
    {
        var ids = transactionIds.Distinct().ToList();
        var result = new Dictionary<long, bool>();
        if (ids.Count == 0) return result;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            "select l.transaction_id, max(case when t.mgt_key <> '' and t.status = '발행' then 1 else 0 end)\r\n" +
            "from tax_invoice_links l join tax_invoices t on t.id = l.invoice_id\r\n" +
            $"where l.transaction_id in ({string.Join(",", ids.Select((_, i) => "@t" + i))})\r\n" +
            "group by l.transaction_id";
        // Binds one numbered parameter per distinct id, matching the @t0, @t1 … placeholders built
        // above.
        for (var i = 0; i < ids.Count; i++) AddParam(cmd, "@t" + i, ids[i]);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetInt64(1) == 1;
        return result;
    }

    /// <summary>
    /// Returns every link of the invoice sorted by transaction id, including links whose
    /// transaction row no longer exists.
    /// </summary>
    public List<long> GetTaxInvoiceLinks(long invoiceId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select transaction_id from tax_invoice_links where invoice_id=@i order by transaction_id";
        AddParam(cmd, "@i", invoiceId);
        using var reader = cmd.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    // 살아 있는 거래에 걸린 연결표 행만.
    public List<long> GetLiveTaxInvoiceLinks(long invoiceId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The inner join drops links whose transaction row is gone.
        cmd.CommandText =
            "select l.transaction_id from tax_invoice_links l join transactions t on t.id = l.transaction_id " +
            "where l.invoice_id=@i order by l.transaction_id";
        AddParam(cmd, "@i", invoiceId);
        using var reader = cmd.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    // 살아 있는 거래의 연결을 연결된 순서대로 돌려준다.
    public List<long> GetLiveTaxInvoiceLinksInLinkOrder(long invoiceId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText =
            "select l.transaction_id from tax_invoice_links l join transactions t on t.id = l.transaction_id " +
            "where l.invoice_id=@i order by l.rowid";
        AddParam(cmd, "@i", invoiceId);
        using var reader = cmd.ExecuteReader();
        var ids = new List<long>();
        while (reader.Read()) ids.Add(reader.GetInt64(0));
        return ids;
    }

    // 한 문서에서 거래 하나의 연결만 끊는다.
    // 같은 서류를 묶은 다른 거래의 링크는 건드리지 않는다.
    public void UnlinkTaxInvoiceTransaction(long invoiceId, long transactionId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from tax_invoice_links where invoice_id=@i and transaction_id=@t";
        AddParam(cmd, "@i", invoiceId);
        AddParam(cmd, "@t", transactionId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Reverse lookup from transactions to the distinct invoice ids linked to any of them, in no
    /// fixed order.
    /// </summary>
    public List<long> GetLinkedInvoiceIds(IEnumerable<long> transactionIds)
    {
        var ids = transactionIds.Distinct().ToList();
        if (ids.Count == 0) return [];
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select distinct invoice_id from tax_invoice_links where transaction_id in (" +
            string.Join(",", ids.Select((_, i) => "@t" + i)) + ")";
        for (var i = 0; i < ids.Count; i++) AddParam(cmd, "@t" + i, ids[i]);
        using var reader = cmd.ExecuteReader();
        var found = new List<long>();
        while (reader.Read()) found.Add(reader.GetInt64(0));
        return found;
    }

    /// <summary>
    /// Removes all of the invoice's links. The invoice row itself stays.
    /// </summary>
    public void UnlinkTaxInvoice(long invoiceId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from tax_invoice_links where invoice_id=@i";
        AddParam(cmd, "@i", invoiceId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// All inserts share one transaction, so an exception before Commit leaves none of them
    /// applied.
    /// </summary>
    public void LinkTaxInvoiceTransactions(long invoiceId, IEnumerable<long> transactionIds)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        InsertTaxInvoiceLinks(db, tx, invoiceId, transactionIds);
        tx.Commit();
    }

    // 전표에서 시작한 경로: 문서 저장과 문서↔전표 연결이 같은 트랜잭션에서 일어나게 한다.
    internal long SaveTaxInvoiceFromLedger(TaxInvoiceRecord record, IReadOnlyCollection<long> transactionIds)
    {
        // Always inserts, whatever record.Id holds, and always logs with no previous snapshot.
        EnsureNotClosed(record.IssueDate, "수정");
        using var db = Open();
        using var tx = db.BeginTransaction();
        // The reservation check runs in the same transaction as the insert and linking, so no
        // write happens when any transaction is already in a month-end batch.
        if (ReadReservedTaxBatchTransactionIds(db, tx, transactionIds, []).Count > 0)
            throw new InvalidOperationException("이미 월말 묶음에 든 전표입니다. 월말 일괄에서 문서 상태를 확인해 주세요.");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = InsertTaxInvoiceSql;
        BindTaxInvoice(cmd, record);
        var invoiceId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        InsertTaxInvoiceLinks(db, tx, invoiceId, transactionIds);
        tx.Commit();
        LogTaxInvoiceSaved(db, invoiceId, record, null);
        return invoiceId;
    }

    static void InsertTaxInvoiceLinks(SqliteConnection db, SqliteTransaction tx, long invoiceId, IEnumerable<long> transactionIds)
    {
        // Distinct removes repeats in the input. "insert or ignore" skips rows that would break a
        // table constraint instead of failing the transaction.
        foreach (var transactionId in transactionIds.Distinct())
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert or ignore into tax_invoice_links(invoice_id, transaction_id) values(@i, @t)";
            AddParam(cmd, "@i", invoiceId);
            AddParam(cmd, "@t", transactionId);
            cmd.ExecuteNonQuery();
        }
    }

    // 중복 저장 방지: 승인번호가 주어지면 승인번호로, 아니면 일자+유형+사업자번호+공급가액으로 판단한다.
    public bool TaxInvoiceExists(string approvalNo, DateTime date, string direction, string businessNumber, decimal supply)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        if (!string.IsNullOrWhiteSpace(approvalNo))
        {
            // Matches on the trimmed approval number and never counts stored empty numbers.
            cmd.CommandText = "select count(*) from tax_invoices where approval_no = @approval_no and approval_no <> ''";
            AddParam(cmd, "@approval_no", approvalNo.Trim());
        }
        else
        {
            // Without an approval number, only an exact match on date, direction, business number
            // and supply amount counts. Example: two 2024-type dates formatted the same, with the
            // same partner and amount 100000, are treated as one invoice.
            cmd.CommandText =
                @"select count(*) from tax_invoices
where issue_date = @date and direction = @direction
  and business_number = @business_number and supply_amount = @supply";
            // Formatted the same way as BindTaxInvoice so string equality with stored dates holds.
            AddParam(cmd, "@date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@direction", direction);
            AddParam(cmd, "@business_number", businessNumber);
            AddParam(cmd, "@supply", supply);
        }
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    public void DeleteTaxInvoice(long id, bool enforceClosed = true)
    {
        using var db = Open();
        if (enforceClosed)
        {
            // Writability and closed-period checks run only when enforceClosed is set. A missing
            // row leaves the date check skipped.
            AppMode.EnsureWritable();
            using var check = db.CreateCommand();
            check.CommandText = "select issue_date from tax_invoices where id=@id";
            AddParam(check, "@id", id);
            if (check.ExecuteScalar() is string text && DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var issueDate))
                EnsureNotClosed(issueDate, "삭제");
        }
        var before = ReadTaxInvoiceForLog(db, id);
        // 팝빌 접수를 확인 중인 문서는 지우지 않는다.
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The same outstanding-state guard as in SaveTaxInvoice, applied to the delete.
        cmd.CommandText = "delete from tax_invoices where id=@id and not (mgt_key<>'' and nts_state in (@pending, @not_received));";
        AddParam(cmd, "@id", id);
        BindTaxInvoiceOutstandingStates(cmd);
        if (cmd.ExecuteNonQuery() > 0)
        {
            // Reuses the command and its @id parameter to remove the invoice's links and
            // fixed-asset rows in the same transaction, only after the invoice row was actually
            // deleted.
            cmd.CommandText = "delete from tax_invoice_links where invoice_id=@id; delete from tax_invoice_fixed where invoice_id=@id;";
            cmd.ExecuteNonQuery();
        }
        else
        {
            // Zero rows deleted means the row is missing or outstanding. Only the outstanding case
            // throws, and a missing row just commits with nothing changed.
            var current = ReadTaxInvoiceForIssue(db, tx, id);
            if (current != null && TaxInvoiceIssuer.IsOutstanding(current))
                throw new InvalidOperationException(
                    "팝빌 접수 여부를 확인 중입니다. 문서번호를 남겨 두었습니다. 목록에서 [전송상태 확인]을 눌러 주세요.");
        }
        tx.Commit();
        LogTaxInvoiceDeleted(db, id, before);
    }

    public List<TaxInvoiceRecord> GetTaxInvoices(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // between is inclusive on yyyy-MM-dd strings, which sort chronologically. Results are
        // newest first, with higher id first on the same date.
        cmd.CommandText = @"select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
       tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
from tax_invoices
where issue_date between @from and @to
order by issue_date desc, id desc";
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var invoices = new List<TaxInvoiceRecord>();
        while (reader.Read())
            invoices.Add(ReadTaxInvoice(reader));
        return invoices;
    }

    public List<TaxInvoiceRecord> GetTaxInvoicesByIds(IEnumerable<long> ids)
    {
        var values = ids.Distinct().ToList();
        var result = new List<TaxInvoiceRecord>();
        if (values.Count == 0) return result;
        using var db = Open();
        // Ids are queried 500 at a time and inlined as numbers. The ordering clause applies within
        // each chunk, so results over 500 are ordered per chunk.
        foreach (var chunk in values.Chunk(500))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = @"select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
       tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
from tax_invoices
where id in (" + string.Join(",", chunk) + @")
order by issue_date desc, id desc";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) result.Add(ReadTaxInvoice(reader));
        }
        return result;
    }

    /// <summary>
    /// Column positions must match the select lists in GetTaxInvoices and GetTaxInvoicesByIds.
    /// Columns 2–8 are read without null checks, while null claim type becomes "청구", null tax type
    /// "과세", and other null optional columns become "" or 0.
    /// </summary>
    static TaxInvoiceRecord ReadTaxInvoice(SqliteDataReader reader) => new(
        reader.GetInt64(0),
        DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
        reader.GetString(2), reader.GetString(3), reader.GetString(4),
        reader.GetDecimal(5), reader.GetDecimal(6), reader.GetString(7), reader.GetString(8),
        reader.IsDBNull(9) ? "" : reader.GetString(9),
        reader.GetInt32(10) == 1,
        reader.GetInt32(11) == 1,
        reader.IsDBNull(12) ? "" : reader.GetString(12),
        reader.IsDBNull(13) ? "청구" : reader.GetString(13),
        reader.IsDBNull(14) ? "과세" : reader.GetString(14),
        reader.IsDBNull(15) ? "" : reader.GetString(15),
        reader.IsDBNull(16) ? 0 : reader.GetInt64(16),
        reader.IsDBNull(17) ? 0 : reader.GetInt32(17),
        reader.IsDBNull(18) ? "" : reader.GetString(18),
        reader.IsDBNull(19) ? "" : reader.GetString(19),
        reader.IsDBNull(20) ? "" : reader.GetString(20),
        reader.IsDBNull(21) ? "" : reader.GetString(21));

    public List<string> GetTaxInvoiceOwnCorps()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Lists each distinct non-empty issuing company in sort order. Null values also fail the
        // <> '' test.
        cmd.CommandText = "select distinct own_corp from tax_invoices where own_corp <> '' order by own_corp";
        using var reader = cmd.ExecuteReader();
        var corps = new List<string>();
        while (reader.Read()) corps.Add(reader.GetString(0));
        return corps;
    }

    // --- 거래명세서/견적서 서류관리 (기록만 — 팝빌 연결/전송 없음) ----------------
    public long SaveBusinessDocument(BusinessDocument document)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        if (document.Id == 0)
        {
            // New documents return their rowid through last_insert_rowid() in the same statement
            // batch.
            cmd.CommandText = @"insert into business_documents(doc_type, doc_date, partner_name, title, total_amount, status, memo, items_json, vat_mode, valid_days, biz_no)
values(@type, @date, @partner, @title, @total, @status, @memo, @items, @vat, @valid, @bizno);
select last_insert_rowid();";
        }
        else
        {
            cmd.CommandText = @"update business_documents
set doc_type=@type, doc_date=@date, partner_name=@partner, title=@title,
    total_amount=@total, status=@status, memo=@memo,
    items_json=@items, vat_mode=@vat, valid_days=@valid, biz_no=@bizno
where id=@id;
select @id;";
            // Updates return the id passed in by the caller.
            AddParam(cmd, "@id", document.Id);
        }
        AddParam(cmd, "@type", document.DocType);
        AddParam(cmd, "@date", document.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@partner", document.PartnerName);
        AddParam(cmd, "@title", document.Title);
        AddParam(cmd, "@total", document.TotalAmount);
        AddParam(cmd, "@status", document.Status);
        AddParam(cmd, "@memo", document.Memo);
        AddParam(cmd, "@items", document.ItemsJson);
        AddParam(cmd, "@vat", document.VatMode);
        AddParam(cmd, "@valid", document.ValidDays);
        AddParam(cmd, "@bizno", document.BizNo);
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    public void DeleteBusinessDocument(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Deletes the document row directly, with no closed-period or status check.
        cmd.CommandText = "delete from business_documents where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

}
