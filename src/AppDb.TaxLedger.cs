/*
 * Links tax invoices to sale transactions in the SQLite ledger and keeps an audit of each link.
 * MakeTaxLedgerSale reduces a sale to its totals and a SHA-256 digest of its contents. A caller
 * can read sales, show them, and later pass the digests back to LinkExistingTaxLedgerSales, which
 * refuses the link if any sale changed in between. Every link goes through
 * SaveTaxInvoiceLedgerLinks, which checks the invoice, settings, closing date, partner, month,
 * earlier links and totals before WriteTaxLedgerLinks inserts the live link and the audit row
 * together. History and link-reason queries read those two tables back, and the remaining helpers
 * serve issuing of modified invoices and return balances.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    private const string UpdateTaxInvoiceSql = """
                                               update tax_invoices
                                               set issue_date=@date, direction=@direction, partner_name=@partner, business_number=@business_number,
                                                   supply_amount=@supply, tax_amount=@tax, status=@status, memo=@memo, approval_no=@approval_no,
                                                   is_card=@is_card, is_fixed_asset=@is_fixed_asset, items_json=@items, claim_type=@claim,
                                                   tax_type=@tax_type, mgt_key=@mgt_key, partner_id=@partner_id,
                                                   modify_code=@modify_code, org_approval_no=@org_approval_no, nts_state=@nts_state, own_corp=@own_corp, paper_no=@paper_no
                                               where id=@id;
                                               """;

    /// <summary>
    /// Reads the issue job stored for the saved invoice and undoes what the job replaces. If the
    /// job names an unlink invoice, all ledger links of that invoice are dropped. Each invoice id
    /// in the replace list is then deleted together with its links and fixed rows, but only if it
    /// was never issued. Each deleted record is appended to the caller's list as read before
    /// deletion.
    /// </summary>
    private static void RemoveTaxInvoiceIssuePredecessors(
        SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord saved, List<TaxInvoiceRecord> replaced)
    {
        using var job = db.CreateCommand();
        job.Transaction = tx;
        job.CommandText =
            "select unlink_invoice_id, replace_invoice_ids from tax_invoice_issue_jobs where invoice_id=@id";
        AddParam(job, "@id", saved.Id);
        long unlinkId;
        long[] replaceIds;
        using (var r = job.ExecuteReader())
        {
            // No job row for this invoice means there is nothing to remove, and the replaced list
            // is left unchanged.
            if (!r.Read()) return;
            unlinkId = r.GetInt64(0);
            // A stored JSON null deserializes to null and becomes an empty array, so only the
            // unlink step can run.
            replaceIds = JsonSerializer.Deserialize<long[]>(r.GetString(1)) ?? [];
        }

        // Zero or a negative id means the job names no invoice whose links must be dropped.
        if (unlinkId > 0)
        {
            using var unlink = db.CreateCommand();
            unlink.Transaction = tx;
            unlink.CommandText = "delete from tax_invoice_links where invoice_id=@id";
            AddParam(unlink, "@id", unlinkId);
            unlink.ExecuteNonQuery();
        }

        foreach (var id in replaceIds)
        {
            var old = ReadTaxInvoiceForIssue(db, tx, id);
            // A missing row, a non-empty management key, or an approval number with anything
            // besides whitespace keeps the invoice. Approval "  " counts as empty because of the
            // Trim.
            if (old is null || old.MgtKey.Length > 0 || old.ApprovalNo.Trim().Length > 0) continue;
            // 발행되지 않은 이전 작성분은 연결 정보까지 함께 지웁니다.
            using var remove = db.CreateCommand();
            remove.Transaction = tx;
            remove.CommandText =
                "delete from tax_invoices where id=@id; delete from tax_invoice_links where invoice_id=@id; delete from tax_invoice_fixed where invoice_id=@id;";
            AddParam(remove, "@id", id);
            remove.ExecuteNonQuery();
            replaced.Add(old);
        }
    }

    /// <summary>
    /// Returns null when the id is absent. The column list and its order must match what
    /// ReadTaxInvoice reads, here and in ReadTaxReturnBalance.
    /// </summary>
    private static TaxInvoiceRecord? ReadTaxInvoiceForIssue(SqliteConnection db, SqliteTransaction tx, long id)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
                              select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
                                     tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
                              from tax_invoices where id=@id
                              """;
        AddParam(command, "@id", id);
        using var r = command.ExecuteReader();
        return r.Read() ? ReadTaxInvoice(r) : null;
    }

    /// <summary>
    /// Overwrites the stored row with every field of the record. An id with no row changes nothing
    /// and raises no error.
    /// </summary>
    private static void WriteTaxInvoiceForIssue(SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord record)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = UpdateTaxInvoiceSql;
        AddParam(command, "@id", record.Id);
        BindTaxInvoice(command, record);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Once the job row is gone, a later RemoveTaxInvoiceIssuePredecessors call for this invoice
    /// finds no row and returns early.
    /// </summary>
    private static void DeleteTaxInvoiceIssueJob(SqliteConnection db, SqliteTransaction tx, long id)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "delete from tax_invoice_issue_jobs where invoice_id=@id";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }

    internal TaxLedgerSale? GetTaxLedgerSale(long transactionId)
    {
        using var db = Open();
        // Microsoft.Data.Sqlite treats true here as a deferred transaction, so the transaction
        // read and the VAT read share one transaction.
        using var tx = db.BeginTransaction(true);
        return ReadTaxLedgerSale(db, tx, transactionId);
    }

    internal List<TaxLedgerSale> GetTaxLedgerSales(IEnumerable<long> transactionIds)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        // Ids with no transaction are dropped by OfType, so the list can be shorter than the
        // input. Order follows the input, and duplicate ids yield duplicate entries.
        return transactionIds.Select(id => ReadTaxLedgerSale(db, tx, id)).OfType<TaxLedgerSale>().ToList();
    }

    private static TaxLedgerSale? ReadTaxLedgerSale(SqliteConnection db, SqliteTransaction tx, long transactionId)
    {
        var sale = ReadTransaction(db, tx, transactionId);
        return sale is null ? null : MakeTaxLedgerSale(sale, ReadLineVats(db, transactionId, tx));
    }

    /// <summary>
    /// Only the day part of the date, the kind, the partner, the listed line fields and the VAT
    /// rows enter the digest, so edits to any other field leave it unchanged. Total sums the line
    /// amounts and Tax sums the VAT taxes. For example, lines of 10000 and 5000 with one VAT tax of
    /// 1500 give Total 15000 and Tax 1500.
    /// </summary>
    private static TaxLedgerSale MakeTaxLedgerSale(TransactionDraft sale, IReadOnlyList<LineVat> vats)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Date = sale.Date.Date,
            sale.Kind,
            sale.PartnerId,
            Lines = sale.Lines.Select(l => new
                {
                    l.ProductId, l.ProductName, l.Origin, l.Spec, l.Unit, l.Quantity, l.UnitPrice, l.Amount
                }),
            Taxes = vats.Select(v => new { v.Kind, v.Supply, v.Tax })
        });
        // Convert.ToHexString gives 64 uppercase hex characters, and the link code compares these
        // strings directly.
        var digest = Convert.ToHexString(SHA256.HashData(payload));
        return new TaxLedgerSale(
            sale,
            sale.Lines.Sum(l => l.Amount),
            vats.Sum(v => v.Tax),
            digest);
    }

    internal void LinkExistingTaxLedgerSale(TaxInvoiceRecord invoice, TaxLedgerSale expected)
        => LinkExistingTaxLedgerSales(invoice, [expected]);

    /// <summary>
    /// Runs as one immediate transaction, because false requests a non-deferred SQLite transaction
    /// that locks for writing from the start. The partner comes from the first sale, and every
    /// sale's digest is checked inside. If any check throws, disposing the uncommitted transaction
    /// rolls it back.
    /// </summary>
    internal void LinkExistingTaxLedgerSales(TaxInvoiceRecord invoice, IReadOnlyList<TaxLedgerSale> expected)
    {
        AppMode.EnsureWritable();
        // An empty list or a repeated id is refused. For example, ids [5, 5] give one distinct id
        // against a count of two.
        if (expected.Count == 0 || expected.Select(s => s.Draft.Id).Distinct().Count() != expected.Count)
            throw new InvalidOperationException("서로 다른 매출 전표를 한 장 이상 선택해 주세요.");
        using var db = Open();
        using var tx = db.BeginTransaction(false);
        SaveTaxInvoiceLedgerLinks(
            db, tx, invoice, expected[0].Draft.PartnerId,
            expected.Select(s => (s.Draft.Id, (string?)s.Digest)).ToList());
        tx.Commit();
    }

    /// <summary>
    /// Links one sale with a null digest, so the digest comparison is skipped for it. Only this
    /// entry point lets requireEmptyMonth be passed.
    /// </summary>
    private static void SaveTaxInvoiceLedgerLink(
        SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord invoice, long transactionId,
        long partnerId, bool requireEmptyMonth = false)
        => SaveTaxInvoiceLedgerLinks(db, tx, invoice, partnerId, [(transactionId, null)], requireEmptyMonth);

    /// <summary>
    /// Runs all checks before any write and relies on the caller's transaction to commit. A failure
    /// throws, and nothing is written by this method.
    /// </summary>
    private static void SaveTaxInvoiceLedgerLinks(
        SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord invoice, long partnerId,
        IReadOnlyList<(long Id, string? Digest)> expected, bool requireEmptyMonth = false)
    {
        if (!HasTaxBatchTable(db, tx, "tax_invoice_ledger_sources"))
            throw SubSchemaMissing("세금계산서 원장 연결");
        // 세금계산서는 매출원장 저장과 다른 SQLite 연결로 열릴 수 있습니다.
        // 저장 전 표시값까지 확인하는 낙관적 잠금으로 마지막 변경을 지킵니다.
        if (ReadTaxInvoiceForIssue(db, tx, invoice.Id) != invoice)
            throw new InvalidOperationException("세금계산서가 다른 작업에서 변경되었습니다. 새로고침한 뒤 다시 확인해 주세요.");
        // Each coalesce turns a missing setting into an empty string, so the query returns one row
        // even when neither setting exists.
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
                        select coalesce((select value from app_settings where key='company.business_number'), ''),
                            coalesce((select value from app_settings where key='ledger.closed_until'), '')
                        """;
        string ownBusinessNumber; DateTime? closedUntil;
        using (var reader = c.ExecuteReader())
        {
            reader.Read();
            ownBusinessNumber = reader.GetString(0);
            // An empty or unparseable closing date becomes null. A lifted <= against null is
            // false, so both closing-date checks below then pass.
            closedUntil = DateTime.TryParse(
                reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var parsed) ? parsed.Date : null;
        }
        var skipMessage = TaxInvoiceLedgerLink.InvoiceSkip(invoice, ownBusinessNumber);
        if (skipMessage.Length > 0) throw new InvalidOperationException(skipMessage);
        // The comparison is inclusive, so an invoice dated on the closing day itself is refused.
        if (invoice.IssueDate.Date <= closedUntil)
            throw new LedgerClosedException("마감된 세금계산서는 전표에 연결할 수 없습니다.");
        // Any current link, any dangling link or any audit row blocks the link, so an invoice is
        // never linked twice.
        var existingReason = TaxLedgerExistingLinkReason(db, tx, invoice.Id);
        if (existingReason.Length > 0) throw new InvalidOperationException(existingReason);
        var partner = ReadPartnerById(db, partnerId, tx);
        // The partner record is read a second time only when the invoice names a different partner
        // id.
        var invoicePartner = invoice.PartnerId == partnerId
            ? partner
            : ReadPartnerById(db, invoice.PartnerId, tx);
        var invoiceBusinessNumber = TaxInvoiceRules.Digits(invoice.BusinessNumber);
        // The partner must exist and be a Store. If the invoice's partner record exists, it must
        // be the same one. Without business-number digits on the invoice, the partner ids must
        // match. Otherwise the digit forms of both business numbers must be equal.
        if (partner is null || partner.Kind != PartnerKind.Store ||
            invoicePartner is not null && invoicePartner.Id != partner.Id ||
            (invoiceBusinessNumber.Length == 0
                ? invoice.PartnerId != partner.Id
                : TaxInvoiceRules.Digits(partner.BusinessNumber) != invoiceBusinessNumber))
            throw new InvalidOperationException("세금계산서의 거래처 정보가 전표와 일치하는지 확인해 주세요.");
        // The month window is half-open: an invoice issued mid-month covers from the first of that
        // month up to, but not including, the first of the next month.
        var monthStart = new DateTime(invoice.IssueDate.Year, invoice.IssueDate.Month, 1);
        var monthEnd = monthStart.AddMonths(1);
        if (requireEmptyMonth)
        {
            // 묶음을 검증한 뒤 생성한 빈 세금계산서라도 새 전표가 같은 달에
            // 생긴 경우에는 금액을 숨기지 않고 사용자가 직접 판단하게 합니다.
            c.CommandText = """
                            select 1 from transactions
                            where id<>@new and kind='Sale' and partner_id=@partner and tx_date>=@from and tx_date<@to
                            limit 1
                            """;
            // The first expected id is the sale being linked, so it is left out of the search for
            // other sales.
            AddParam(c, "@new", expected[0].Id);
            AddParam(c, "@partner", partnerId);
            AddParam(c, "@from", D(monthStart));
            AddParam(c, "@to", D(monthEnd));
            if (c.ExecuteScalar() is not null)
                throw new InvalidOperationException("그사이 같은 달에 매출 전표가 생겼습니다. 기존 전표를 확인해 주세요.");
            c.Parameters.Clear();
        }

        var sales = new List<TaxLedgerSale>(expected.Count);
        // A non-empty result means at least one selected sale already sits on another invoice.
        if (GetInvoicedTransactionIds(db, tx, expected.Select(s => s.Id).ToArray()).Count > 0)
            throw new InvalidOperationException("그사이 선택한 전표가 다른 세금계산서에 들어갔습니다. 다시 조회해 주세요.");
        foreach (var (id, expectedDigest) in expected)
        {
            var sale = ReadTaxLedgerSale(db, tx, id);
            // Each sale must still exist, be a Sale for the same partner and fall inside the
            // invoice month. When the caller supplied a digest, it must also be unchanged.
            if (sale is null || sale.Draft.Kind != TransactionKind.Sale || sale.Draft.PartnerId != partnerId ||
                sale.Draft.Date.Date < monthStart || sale.Draft.Date.Date >= monthEnd ||
                expectedDigest is not null && sale.Digest != expectedDigest)
                throw new InvalidOperationException("선택한 전표가 바뀌었거나 같은 거래처와 작성 월의 매출이 아닙니다. 다시 조회해 주세요.");
            // The comparison is inclusive, matching the invoice closing check above.
            if (sale.Draft.Date.Date <= closedUntil)
                throw new LedgerClosedException("마감된 전표는 세금계산서에 연결할 수 없습니다.");
            sales.Add(sale);
        }
        // The summed values of all selected sales are compared with the invoice. For example,
        // sales with totals of 10000 and 20000 and taxes of 1000 and 2000 pass 30000 and 3000.
        if (!TaxInvoiceLedgerLink.TotalsMatch(
                invoice, sales.Sum(s => s.Total), sales.Sum(s => s.Tax)))
            throw new InvalidOperationException("선택한 전표의 합계와 세액이 세금계산서와 일치해야 합니다.");
        WriteTaxLedgerLinks(db, tx, invoice.Id, sales);
    }


    /// <summary>
    /// One command is reused for every sale, with only the parameter values changing. The audit
    /// insert uses on conflict do nothing, so an existing audit row for the same pair keeps its
    /// first total, tax and digest.
    /// </summary>
    private static void WriteTaxLedgerLinks(
        SqliteConnection db, SqliteTransaction tx, long invoiceId,
        IEnumerable<TaxLedgerSale> sales)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
                        insert into tax_invoice_links(invoice_id,transaction_id) values(@invoice,@sale);
                        insert into tax_invoice_ledger_sources(invoice_id,transaction_id,total,tax,digest)
                            values(@invoice,@sale,@total,@tax,@digest)
                            on conflict(invoice_id,transaction_id) do nothing;
                        """;
        AddParam(c, "@invoice", invoiceId);
        // The placeholder values only give the parameters their types. Each loop pass overwrites
        // them before executing.
        var saleParam = c.Parameters.AddWithValue("@sale", 0L);
        var totalParam = c.Parameters.AddWithValue("@total", 0m);
        var taxParam = c.Parameters.AddWithValue("@tax", 0m);
        var digestParam = c.Parameters.AddWithValue("@digest", "");
        foreach (var sale in sales)
        {
            saleParam.Value = sale.Draft.Id;
            totalParam.Value = sale.Total;
            taxParam.Value = sale.Tax;
            digestParam.Value = sale.Digest;
            c.ExecuteNonQuery();
        }
    }

    internal string TaxLedgerExistingLinkReason(long invoiceId)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        return TaxLedgerExistingLinkReason(db, tx, invoiceId);
    }

    /// <summary>
    /// Returns an empty string when the invoice has no link of any kind. Column 0 finds links whose
    /// transaction still exists. Column 1 finds any link, including one to a deleted transaction.
    /// </summary>
    private static string TaxLedgerExistingLinkReason(SqliteConnection db, SqliteTransaction tx, long invoiceId)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
                        select exists(select 1 from tax_invoice_links l join transactions t on t.id=l.transaction_id where l.invoice_id=@invoice),
                            exists(select 1 from tax_invoice_links where invoice_id=@invoice)
                        """;
        // The audit column is appended only when its table exists, which is why the reader later
        // checks FieldCount.
        if (HasTaxBatchTable(db, tx, "tax_invoice_ledger_sources"))
            c.CommandText += ", exists(select 1 from tax_invoice_ledger_sources where invoice_id=@invoice)";
        AddParam(c, "@invoice", invoiceId);
        using var r = c.ExecuteReader();
        if (!r.Read()) return "";
        // 활성 매출원장 행과 과거 감사입니다. 링크가 해제된 오래된 감사본이나
        // 세금계산서 수준 이력을 현재 연결 전표로 복구해 되돌리지 않습니다.
        if (r.GetInt64(0) != 0) return "이미 매출원장 거래와 연결됨";
        // The FieldCount check keeps column 2 from being read when the audit table is absent.
        // Either a dangling link or an audit row gives the history message.
        return r.GetInt64(1) != 0 || r.FieldCount > 2 && r.GetInt64(2) != 0
            ? "이전에 연결한 전표가 삭제되었거나 연결이 해제됨(원장 이력 확인 필요)"
            : "";
    }

    /// <summary>
    /// Collects every sale tied to the invoice, whether by a current link or only by an audit row,
    /// ordered by transaction id. Without the audit table, every row is marked current and carries
    /// no saved totals or digest.
    /// </summary>
    internal List<TaxLedgerHistory> GetTaxLedgerHistory(long invoiceId)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);

        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = HasTaxBatchTable(db, tx, "tax_invoice_ledger_sources")
            ? """
              with ids as (
                  select transaction_id from tax_invoice_links where invoice_id=@invoice
                  union select transaction_id from tax_invoice_ledger_sources where invoice_id=@invoice
              )
              select ids.transaction_id, (l.transaction_id is not null), h.total, h.tax, h.digest, t.id is not null
              from ids
              left join tax_invoice_links l on l.invoice_id=@invoice and l.transaction_id=ids.transaction_id
              left join tax_invoice_ledger_sources h on h.invoice_id=@invoice and h.transaction_id=ids.transaction_id
              left join transactions t on t.id=ids.transaction_id
              order by ids.transaction_id
              """
            : """
              select l.transaction_id, 1, null, null, null, t.id is not null from tax_invoice_links l
              left join transactions t on t.id=l.transaction_id
              where l.invoice_id=@invoice order by l.transaction_id
              """;
        AddParam(c, "@invoice", invoiceId);
        var links = new List<(long SaleId, bool Current, decimal? Total, decimal? Tax, string? SavedDigest, bool Exists)>();
        using (var r = c.ExecuteReader())
            while (r.Read())
                links.Add((
                    r.GetInt64(0), r.GetInt64(1) != 0,
                    r.IsDBNull(2) ? null : r.GetDecimal(2),
                    r.IsDBNull(3) ? null : r.GetDecimal(3),
                    r.IsDBNull(4) ? null : r.GetString(4),
                    r.GetInt64(5) != 0));
        // A sale is re-read only when it still exists and has a saved digest. Changed is true only
        // when the fresh digest differs. A deleted sale gives IsDeleted and null current totals.
        var result = links.Select(link =>
        {
            var current = link.Exists && link.SavedDigest is not null
                ? ReadTaxLedgerSale(db, tx, link.SaleId)
                : null;
            return new TaxLedgerHistory(
                link.SaleId, link.Current,
                IsDeleted: !link.Exists,
                Changed: current is not null && current.Digest != link.SavedDigest,
                link.Total,
                link.Tax,
                current?.Total,
                current?.Tax);
        }).ToList();
        return result;
    }

    /// <summary>
    /// Returns null when the revision has no original approval number or no business-number digits.
    /// No transaction is opened here; a single plain query is run.
    /// </summary>
    internal long? FindOriginalForTaxLedger(TaxInvoiceRecord revision)
    {
        var original = revision.OrgApprovalNo.Trim();
        if (original.Length == 0) return null;
        var revisionNumber = TaxInvoiceRules.Digits(revision.BusinessNumber);
        if (revisionNumber.Length == 0) return null;
        using var db = Open();
        using var command = db.CreateCommand();
        // 사업자번호가 같은 원본 후보가 1개일 때만 원본으로 확정합니다.
        command.CommandText =
            """
            select id,business_number from tax_invoices
            where approval_no=@approval and direction=@direction and own_corp=@corp and modify_code=0
            """;
        AddParam(command, "@approval", original);
        AddParam(command, "@direction", revision.Direction);
        AddParam(command, "@corp", revision.OwnCorp);
        using var r = command.ExecuteReader();
        long? result = null;
        // A second candidate with matching digits returns null at once. For example, two
        // unmodified invoices with the same approval number and business number give no answer.
        while (r.Read())
        {
            if (TaxInvoiceRules.Digits(r.GetString(1)) != revisionNumber) continue;
            if (result is not null) return null;
            result = r.GetInt64(0);
        }
        return result;
    }

    internal TaxInvoiceModifyRules.ReturnBalance ReadTaxReturnBalance(TaxInvoiceRecord original)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(true);
        return ReadTaxReturnBalance(db, tx, original);
    }

    /// <summary>
    /// Without an approval number on the original, the method returns an empty balance with a
    /// message and skips the query. The default excludeId of 0 excludes a row only if one has id 0.
    /// </summary>
    private static TaxInvoiceModifyRules.ReturnBalance ReadTaxReturnBalance(
        SqliteConnection db, SqliteTransaction tx, TaxInvoiceRecord original, long excludeId = 0)
    {
        if (original.ApprovalNo.Trim().Length == 0)
            return new([], 0m, 0m, "당초 승인번호를 확인한 뒤 반품을 작성해 주세요.");
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // Selects later invoices that cite the original's trimmed approval number, with the same
        // own corp and direction. Rows in status 취소 are skipped, as are rows in status 작성 that
        // have neither a management key nor an approval number.
        c.CommandText =
            """
            select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
                   tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
            from tax_invoices
            where trim(org_approval_no)=@approval and own_corp=@corp and direction=@direction and id<>@exclude and id<>@original
              and status<>'취소' and (status<>'작성' or mgt_key<>'' or approval_no<>'')
            order by id
            """;
        AddParam(c, "@approval", original.ApprovalNo.Trim());
        AddParam(c, "@corp", original.OwnCorp);
        AddParam(c, "@direction", original.Direction);
        AddParam(c, "@exclude", excludeId);
        // 당초 세금계산서 자신은 잔량 계산에서 뺍니다.
        AddParam(c, "@original", original.Id);
        using var r = c.ExecuteReader();
        var rows = new List<TaxInvoiceRecord>();
        while (r.Read()) rows.Add(ReadTaxInvoice(r));
        // The rows are handed over ordered by id, and TaxInvoiceModifyRules.Remaining computes the
        // balance from the original and these rows.
        return TaxInvoiceModifyRules.Remaining(original, rows);
    }
}
