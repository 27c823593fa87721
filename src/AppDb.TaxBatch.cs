/*
 * Builds, fingerprints and checks per-partner tax-invoice batch ledgers, and finds sales that
 * earlier batch documents already block or claim. ReadTaxBatchLedger gathers a partner's sales,
 * line VAT, products and collection payments for a period. It hashes a JSON projection of them
 * into a snapshot digest, which RequireTaxBatchLedger later rebuilds and compares to detect any
 * change in between. Batch deletion is two-step: GetTaxBatchDraftDeletion lists the active
 * members, and DeleteTaxBatchDrafts rechecks that exact set inside a write transaction. Every
 * helper runs on the caller's connection and transaction, and SQL touching optional batch tables
 * is only added when HasTaxBatchTable reports them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>로컬 SQLite 저장 계층.</summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// Returns null when the partner row is missing. productCache is shared with the caller, so a
    /// product read once is reused across calls, while misses add to the cache.
    /// </summary>
    private static TaxBatchLedger? ReadTaxBatchLedger(
        SqliteConnection db, SqliteTransaction tx, long partnerId,
        DateTime from, DateTime to, DateTime today, IEnumerable<long> ids,
        Dictionary<long, Product> productCache)
    {
        var partner = ReadPartnerById(db, partnerId, tx);
        if (partner is null) return null;
        // An id that does not read as a TransactionDraft becomes null and is dropped by OfType, so
        // the ledger can hold fewer transactions than ids.
        var txs = ids.Select(id => ReadTransaction(db, tx, id) as TransactionDraft)
                     .OfType<TransactionDraft>().ToList();
        // ToDictionary throws if the same transaction id appears twice in ids.
        var lineVats = txs.ToDictionary(t => t.Id, t => ReadLineVats(db, t.Id, tx));
        var products = new Dictionary<long, Product>();
        // Product ids of zero or below are skipped, and Distinct plus Order keep the reads in a
        // stable order.
        foreach (var pid in txs.SelectMany(t => t.Lines).Select(l => l.ProductId)
                               .Where(id => id > 0).Distinct().Order())
        {
            // On a cache miss the product is read and cached; if no row exists p stays null and
            // the product is left out of the ledger.
            if (!productCache.TryGetValue(pid, out var p) &&
                ReadProductById(db, pid, tx) is { } found) { productCache[pid] = found; p = found; }
            if (p is not null) products[pid] = p;
        }
        var (allPayments, periods, cashSaleIds) = ReadTaxBatchPayments(db, tx, partnerId, from, to, today);
        var exemptSale = PartnerIssuers.ExemptSale(db, tx, partnerId);
        var transactionIds = txs.Select(t => t.Id).ToHashSet();
        // Only the fields projected here feed the digest, so a change to any other column does not
        // count as a ledger change.
        var payload = new
        {
            Partner = new { partner.Id, partner.Name, partner.BusinessNumber, partner.Representative },
            Exempt = exemptSale,
            Transactions = txs.Select(t => new
            {
                t.Id, t.Date, t.PartnerId,
                Unassigned = t.Memo.Contains("거래처 미지정(즉판)", StringComparison.Ordinal),
                Lines = t.Lines.Select(l => new { l.ProductId, l.ProductName, l.Spec, l.Unit, l.Quantity, l.UnitPrice, l.Amount }),
                Vat = lineVats[t.Id].Select(v => new { v.Kind, v.Supply, v.Tax })
            }),
            Products = products.Values.Select(p => new { p.Id, Excluded = p.Category == "부대비용" }),
            Payments = allPayments
                .Where(p => p.Date <= today && !PaymentKinds.IsDiscount(p.Memo) && (
                    transactionIds.Contains(p.TransactionId) ||
                    (p.TransactionId == 0 && periods.TryGetValue(p.Id, out var period) &&
                     period.From <= to && period.To >= from)))
                .Select(p => new
                {
                    p.Id, p.Date, p.Amount, p.TransactionId,
                    Method = TaxInvoiceBatch.MethodOf(p.Memo),
                    Period = periods.GetValueOrDefault(p.Id)
                })
        };
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The digest is the uppercase hex SHA-256 of the serialized payload, stored in the
        // snapshot for the later comparison in RequireTaxBatchLedger.
        var digest = Convert.ToHexString(SHA256.HashData(bytes));
        // The ledger keeps the unfiltered allPayments list; the payment filter above only shapes
        // the digest.
        return new TaxBatchLedger(
            partner, txs, lineVats, products, exemptSale, allPayments, periods, cashSaleIds,
            new TaxBatchSnapshot(partnerId, from, to, today, digest),
            FindTaxBatchSourceBlock(db, tx, partnerId, from, to));
    }
    /// <summary>이 기간으로 발행할 수 없는 전송 이력의 가장 엄격한 원인.</summary>
    private static string FindTaxBatchSourceBlock(
        SqliteConnection db, SqliteTransaction tx,
        long partnerId, DateTime from, DateTime to)
    {
        // Without a sources table no history exists, so nothing blocks the period.
        if (!HasTaxBatchTable(db, tx, "tax_invoice_batch_sources")) return "";
        var hasTransactionIndex = HasTaxBatchTable(db, tx, "tax_invoice_batch_transactions");
        var hasGroupParts = HasTaxBatchTable(db, tx, "tax_invoice_batch_group_parts");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // A source blocks when it indexes one of the partner's in-range sales, or when it has no
        // index rows, covers the partner directly or as a group part, and its period overlaps an
        // in-range sale. Its members that are not confirmed cancellations are then scored 1 for a
        // draft, 2 otherwise. Max picks the strictest, so one issued member outweighs any drafts,
        // and 0 means no blocking member.
        cmd.CommandText =
            $@"with blocked_sources(source_id) as (
    {(hasTransactionIndex ? @"select x.source_id from transactions t
join tax_invoice_batch_transactions x on x.transaction_id=t.id
where t.kind='Sale' and t.partner_id=@partner and t.tx_date between @from and @to
union" : "")}
    select s.id from tax_invoice_batch_sources s
    where s.period_from<=@to and s.period_to>=@from and (s.partner_id=@partner
        {(hasGroupParts ? "or exists(select 1 from tax_invoice_batch_group_parts g where g.source_id=s.id and g.partner_id=@partner)" : "")})
        {(hasTransactionIndex ? "and not exists(select 1 from tax_invoice_batch_transactions x where x.source_id=s.id)" : "")}
        and exists(select 1 from transactions t where t.kind='Sale' and t.partner_id=@partner
            and t.tx_date between @from and @to and t.tx_date between s.period_from and s.period_to)
)
select coalesce(max(case when {TaxBatchDraftCondition} then 1 else 2 end),0)
from blocked_sources s join tax_invoice_batch_members m on m.source_id=s.source_id
join tax_invoices i on i.id=m.invoice_id
where not ({TaxBatchConfirmedCancel})";
        TaxBatchRange(cmd, from, to, partnerId);
        // 1 maps to the draft block message, 2 to the issued block message, and 0 to the empty
        // string.
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) switch
        {
            1 => TaxBatchDraftBlock,
            2 => TaxBatchIssuedBlock,
            _ => ""
        };
    }
    /// <summary>이 거래들 중 취소가 확인되지 않은 묶음 문서에 이미 묶인 거래 id.
    ///  except 의 문서 id 는 제외한다.</summary>
    private static HashSet<long> ReadReservedTaxBatchTransactionIds(
        SqliteConnection db, SqliteTransaction tx, IReadOnlyCollection<long> ids,
        IReadOnlyCollection<long> exceptInvoiceIds)
    {
        // An empty id list returns an empty set without running a query.
        if (ids.Count == 0 || !HasTaxBatchTable(db, tx, "tax_invoice_batch_sources")) return [];
        var hasTransactionIndex = HasTaxBatchTable(db, tx, "tax_invoice_batch_transactions");
        var hasGroupParts = HasTaxBatchTable(db, tx, "tax_invoice_batch_group_parts");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Resolves sources for each selected sale the same way FindTaxBatchSourceBlock does. It
        // keeps sales whose source has a member that is not a confirmed cancellation and is
        // outside exceptInvoiceIds. Ids that are not sales are ignored.
        cmd.CommandText =
            $@"with selected as (select id,partner_id,tx_date from transactions
    where kind='Sale' and id in (select value from json_each(@ids))),
batch_sales(transaction_id,source_id) as (
    {(hasTransactionIndex ? @"select t.id,x.source_id from selected t join tax_invoice_batch_transactions x on x.transaction_id=t.id
union" : "")}
    select t.id,s.id from selected t join tax_invoice_batch_sources s on t.tx_date between s.period_from and s.period_to
    where (t.partner_id=s.partner_id
        {(hasGroupParts ? "or exists(select 1 from tax_invoice_batch_group_parts g where g.source_id=s.id and g.partner_id=t.partner_id)" : "")})
        {(hasTransactionIndex ? "and not exists(select 1 from tax_invoice_batch_transactions x where x.source_id=s.id)" : "")}
)
select distinct b.transaction_id from batch_sales b
join tax_invoice_batch_members m on m.source_id=b.source_id
join tax_invoices i on i.id=m.invoice_id
where not ({TaxBatchConfirmedCancel}) and m.invoice_id not in (select value from json_each(@except))";
        // Both lists go in as JSON arrays and are expanded by json_each, so one parameter carries
        // any number of ids.
        AddParam(cmd, "@ids", JsonSerializer.Serialize(ids));
        AddParam(cmd, "@except", JsonSerializer.Serialize(exceptInvoiceIds));
        using var r = cmd.ExecuteReader();
        var result = new HashSet<long>();
        while (r.Read()) result.Add(r.GetInt64(0));
        return result;
    }
    internal TaxBatchDraftDeletion GetTaxBatchDraftDeletion(long invoiceId)
    {
        // Read-only check, so a deferred transaction is enough.
        using var db = Open(); using var tx = db.BeginTransaction(true);
        var members = ReadTaxBatchMembers(db, tx, invoiceId);
        // Null means the invoice is not in any batch; callers must test for it despite the
        // non-null return type.
        if (members.Count == 0) return null!;
        var activeMembers = members.Where(record => !IsConfirmedTaxBatchCancellation(record)).ToList();
        // If the invoice itself is a confirmed cancellation, nothing is offered for deletion.
        // Otherwise every active member is listed, and the reason stays empty only when all of
        // them are discardable drafts.
        return activeMembers.Any(record => record.Id == invoiceId)
            ? new TaxBatchDraftDeletion(activeMembers.Select(record => record.Id).ToList(),
                activeMembers.All(IsDiscardableTaxBatchDraft) ? "" :
                "발행했거나 발행을 확인 중인 문서가 있어 묶음 전체를 지울 수 없습니다.")
            : new TaxBatchDraftDeletion([], "취소가 확인된 문서는 이력으로 보관합니다.");
    }
    /// <summary>같은 묶음에서 취소가 확인되지 않은 다른 문서 수.</summary>
    internal int CountActiveTaxBatchSiblings(long invoiceId)
    {
        using var db = Open(); using var tx = db.BeginTransaction(true);
        return ReadTaxBatchMembers(db, tx, invoiceId).Count(record =>
            record.Id != invoiceId && !IsConfirmedTaxBatchCancellation(record));
    }
    internal void DeleteTaxBatchDrafts(long invoiceId, IReadOnlyCollection<long> expectedIds)
    {
        AppMode.EnsureWritable();
        // Runs the member and closing checks in the same transaction as the deletes, so they hold
        // when the rows are removed.
        using var db = Open(); using var tx = db.BeginTransaction();
        var members = ReadTaxBatchMembers(db, tx, invoiceId)
            .Where(record => !IsConfirmedTaxBatchCancellation(record)).ToList();
        // The active set must equal expectedIds from GetTaxBatchDraftDeletion. For example, if a
        // sibling was issued or added since, the sets differ and nothing is deleted.
        if (!members.Any(record => record.Id == invoiceId) ||
            !members.Select(record => record.Id).ToHashSet().SetEquals(expectedIds))
            throw new InvalidOperationException("묶음 초안이 바뀌었습니다. 목록에서 다시 확인해 주세요.");
        if (!members.All(IsDiscardableTaxBatchDraft))
            throw new InvalidOperationException("발행했거나 발행을 확인 중인 문서가 있어 묶음 전체를 지울 수 없습니다.");
        using var get = db.CreateCommand();
        get.Transaction = tx;
        get.CommandText = "select value from app_settings where key='ledger.closed_until'";
        // A missing or unparseable closing date skips the check; otherwise any member dated on or
        // before it blocks the whole deletion.
        if (get.ExecuteScalar() is string value &&
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var closed) &&
            members.Any(record => record.IssueDate.Date <= closed.Date))
            throw new LedgerClosedException(
                $"{closed:yyyy년 M월 d일}까지는 마감된 기간입니다. 마감된 초안은 지울 수 없습니다.");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
delete from tax_invoice_links where invoice_id=@id;
delete from tax_invoice_fixed where invoice_id=@id;
delete from tax_invoices where id=@id;
""";
        // One command and parameter are reused; each pass removes a member's links, fixed-asset
        // row and invoice row.
        var idParam = cmd.Parameters.AddWithValue("@id", 0L);
        foreach (var record in members)
        {
            idParam.Value = record.Id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        // Logging runs after the commit, so a logging failure cannot undo the deletion.
        foreach (var record in members) LogTaxInvoiceDeleted(db, record.Id, record);
    }
    private static List<TaxInvoiceRecord> ReadTaxBatchMembers(
        SqliteConnection db, SqliteTransaction tx, long invoiceId)
    {
        // Without a members table the invoice is treated as not batched, which callers read as no
        // members.
        if (!HasTaxBatchTable(db, tx, "tax_invoice_batch_members")) return [];
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The self-join returns every invoice sharing any source with the given invoice, including
        // itself, ordered by id.
        cmd.CommandText = """
select id, issue_date, direction, partner_name, business_number, supply_amount, tax_amount, status, memo, approval_no, is_card, is_fixed_asset, items_json, claim_type,
       tax_type, mgt_key, partner_id, modify_code, org_approval_no, nts_state, own_corp, paper_no
from tax_invoices
where id in (
    select m.invoice_id from tax_invoice_batch_members m
    join tax_invoice_batch_members selected on selected.source_id=m.source_id and selected.invoice_id=@id
) order by id
""";
        AddParam(cmd, "@id", invoiceId);
        using var r = cmd.ExecuteReader();
        var result = new List<TaxInvoiceRecord>();
        while (r.Read()) result.Add(ReadTaxInvoice(r));
        return result;
    }
    /// <summary>
    /// A draft is discardable only in status 작성 with no management key, approval number, NTS state
    /// or paper number.
    /// </summary>
    private static bool IsDiscardableTaxBatchDraft(TaxInvoiceRecord record) =>
        record.Status == "작성" && string.IsNullOrWhiteSpace(record.MgtKey) &&
        string.IsNullOrWhiteSpace(record.ApprovalNo) && string.IsNullOrWhiteSpace(record.NtsState) &&
        string.IsNullOrWhiteSpace(record.PaperNo);
    /// <summary>
    /// Both a 취소 status and an NTS state of 발행취소 are needed; a cancel not yet confirmed still
    /// counts as active.
    /// </summary>
    private static bool IsConfirmedTaxBatchCancellation(TaxInvoiceRecord record) =>
        record.Status == "취소" && record.NtsState == "발행취소";
    private static List<(long Id, long PartnerId)> ReadTaxBatchTransactions(
        SqliteConnection db, SqliteTransaction tx, DateTime from, DateTime to,
        long? partnerId = null)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // With no partner, every sale with a partner id above zero is returned; ordering by date
        // then id gives the ledger a stable transaction order.
        cmd.CommandText =
            "select id,partner_id from transactions where kind='Sale' and tx_date between @from and @to" +
            (partnerId is null ? " and partner_id>0" : " and partner_id=@partner") + " order by tx_date,id";
        TaxBatchRange(cmd, from, to, partnerId);
        using var r = cmd.ExecuteReader();
        var rows = new List<(long, long)>();
        while (r.Read()) rows.Add((r.GetInt64(0), r.GetInt64(1)));
        return rows;
    }
    /// <summary>
    /// Selects 수금 payments dated within the range. It also takes those dated up to today that
    /// settle an in-range sale or, with no transaction, carry an overlapping DC period. It returns
    /// them with a period per payment id and the ids of payments tied to a batch source that is not
    /// fully cancelled.
    /// </summary>
    private static (List<PaymentRecord>, Dictionary<long, PayDcPeriod>, HashSet<long>) ReadTaxBatchPayments(
        SqliteConnection db, SqliteTransaction tx, long partnerId,
        DateTime from, DateTime to, DateTime today)
    {
        var hasPeriods = HasTaxBatchTable(db, tx, "payment_dc_periods");
        var hasBatchPayments = HasTaxBatchTable(db, tx, "tax_invoice_batch_payments");
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = $@"
select p.id,p.partner_id,p.kind,p.pay_date,p.amount,p.memo,p.transaction_id,coalesce(p.group_id,0),
       {(hasPeriods ? "d.period_from,d.period_to" : "null,null")}, {(hasBatchPayments ? "u.payment_id" : "null")}
from payments p
{(hasPeriods ? "left join payment_dc_periods d on d.payment_id=p.id" : "")}
{(hasBatchPayments ? "left join tax_invoice_batch_payments u on u.payment_id=p.id and not (" + FullyCancelledTaxBatchSql("u.source_id") + ")" : "")}
where p.partner_id=@partner and p.kind='수금' and (
    p.pay_date between @from and @to or
    (p.pay_date<=@today and (
        exists(select 1 from transactions t where t.id=p.transaction_id
            and t.kind='Sale' and t.partner_id=@partner and t.tx_date between @from and @to)
        {(hasPeriods ? "or (p.transaction_id=0 and d.period_from<=@to and d.period_to>=@from)" : "")})))
order by p.pay_date,p.id";
        TaxBatchRange(cmd, from, to, partnerId);
        AddParam(cmd, "@today", D(today));
        using var r = cmd.ExecuteReader();
        var payments = new List<PaymentRecord>();
        var periods = new Dictionary<long, PayDcPeriod>();
        var cashSaleIds = new HashSet<long>();
        while (r.Read()) {
            var record = ReadPaymentRecord(r);
            payments.Add(record);
            // Period columns are parsed strictly as yyyy-MM-dd; any other stored format throws.
            if (!r.IsDBNull(8))
                periods.Add(record.Id, new PayDcPeriod(
                    DateTime.ParseExact(r.GetString(8), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    DateTime.ParseExact(r.GetString(9), "yyyy-MM-dd", CultureInfo.InvariantCulture)));
            // Column 10 is non-null only when a batch payment row joined, which marks the payment
            // in cashSaleIds.
            if (!r.IsDBNull(10)) cashSaleIds.Add(record.Id);
        }
        return (payments, periods, cashSaleIds);
    }
    private static TaxBatchLedger RequireTaxBatchLedger(
        SqliteConnection db, SqliteTransaction tx, TaxBatchSnapshot snapshot)
    {
        var txIds = ReadTaxBatchTransactions(db, tx, snapshot.From, snapshot.To, snapshot.PartnerId)
            .Select(row => row.Id);
        // Uses the later of today and the snapshot's date. For example, a snapshot taken on an
        // earlier day is rebuilt as of today, so a payment dated between then and now changes the
        // digest.
        var asOf = DateTime.Today > snapshot.AsOf ? DateTime.Today : snapshot.AsOf;
        // A fresh product cache makes the rebuild read current product rows rather than cached
        // ones.
        var ledger = ReadTaxBatchLedger(db, tx, snapshot.PartnerId, snapshot.From, snapshot.To, asOf,
            txIds, new Dictionary<long, Product>());
        // A missing partner or any digest difference raises TaxBatchChanged, so the caller works
        // only from the ledger state the user saw.
        if (ledger is null || ledger.Snapshot.Digest != snapshot.Digest) throw TaxBatchChanged();
        return ledger;
    }
}
