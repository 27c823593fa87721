/*
 * Adds four jobs to AppDb: the home-tile inbound summary, co-order timestamps, a partner's recent
 * sale history and the month-end creation of fixed tax invoice drafts. CreateFixedDraftInvoices
 * re-reads the ledger inside one write transaction and compares it with the caller's snapshot. It
 * rejects any changed transaction set, any transaction already invoiced, any source block and any
 * ineligible or already-used payment. It then inserts each invoice with its fixed marker, batch
 * membership and ledger links, commits, and logs. ReadTaxBatchLedger builds the per-partner
 * ledgers that such snapshots describe.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>홈 타일 요약: 대기 중인 온라인 주문, 스캔완료된 발주 입고 거래처, 주문서 대상 거래처 수, 보낸 주문서 수, 답장 받은 수, 아직 보내지 않은 거래처.</summary>
    public (List<(string Name, DateTime Date)> QuoteDrafts, List<string> PickupConfirms, int PoPending, int PoSent, int PoReplied, List<string> SupplierWait)
        GetInboundSummary(DateTime today)
    {
        // SQLite errors during reconciliation are swallowed, so the summary still renders from
        // whatever order state is stored.
        try { ReconcileOnlineOrders(); } catch (SqliteException) { }
        var q = GetCustomerOrdersForList(today).Where(o => IsPendingOnlineOrder(o.Item5, o.Item8))
            .OrderBy(o => o.Item4).Select(o => (o.Item3, o.Item4)).ToList();
        // Only purchase scans whose image hash starts with "po:" and whose status is scan-complete
        // count; a null hash becomes empty and never matches.
        var p = GetAutoScanItemsForList("purchase", today).Where(s => (s.ImageHash ?? "").StartsWith("po:", StringComparison.Ordinal) && s.Status == "스캔완료")
            .Select(s => s.PartnerName).ToList();
        // Lines with product id 0, or whose quantity does not count as ordered, are dropped before
        // suppliers are counted.
        var lines = GetPoLines(today).Where(l => l.ProductId != 0 && PurchaseOrders.IsOrdered(l.Qty)).ToList();
        var pend = lines.Select(l => l.PartnerId).Distinct().ToList();
        // ToDictionary throws if GetPoSent returns two entries for one partner.
        var sent = GetPoSent(today).ToDictionary(s => s.PartnerId);
        var names = GetPartners(PartnerKind.Supplier).ToDictionary(p2 => p2.Id, p2 => p2.Name);
        // Suppliers with pending lines but no sent order; an id missing from the supplier list
        // shows as "#" plus the id, e.g. "#42".
        var wait = pend.Where(id => !sent.ContainsKey(id)).Select(id => names.GetValueOrDefault(id, "#" + id)).ToList();
        // PoSent counts only pending suppliers that were sent, but PoReplied counts every sent
        // entry with a reply revision above zero, even when its partner has no pending lines.
        return (q, p, pend.Count, pend.Count(sent.ContainsKey), sent.Values.Count(s => s.RepliedRev > 0), wait);
    }

    public void MarkCoOrdered(long partnerId)
    {
        using var c = Open();
        EnsureStoreOrderSchema(c);
        using var cmd = c.CreateCommand();
        // When the partner has no co_links row, the update changes nothing and raises no error.
        cmd.CommandText = "update co_links set last_order_at = @at where partner_id = @p";
        AddParam(cmd, "@p", partnerId);
        // Invariant fixed-width format keeps stored timestamps sortable as text.
        AddParam(cmd, "@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>최근 N일 판매 거래의 상품별 등장 횟수(많은 순).</summary>
    public List<(long ProductId, int Times)> GetCoSaleHistory(long partnerId, int days = 90, DateTime? today = null)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Counting distinct transactions means a product on two lines of one sale counts once;
        // equal counts are ordered by the most recent sale date.
        cmd.CommandText = @"select i.product_id, count(distinct t.id) as times, max(t.tx_date) as last_date
from transactions t join transaction_items i on i.transaction_id = t.id
where t.partner_id = @p and t.kind = 'Sale' and t.tx_date >= @from and i.product_id is not null and i.quantity > 0
group by i.product_id
order by times desc, last_date desc";
        AddParam(cmd, "@p", partnerId);
        // The cutoff is today minus days, compared inclusively as yyyy-MM-dd text; with the
        // default 90, sales from exactly 90 days ago are still included.
        AddParam(cmd, "@from", (today ?? DateTime.Today).AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var rows = new List<(long ProductId, int Times)>();
        while (reader.Read()) rows.Add((reader.GetInt64(0), reader.GetInt32(1)));

        return rows;
    }

    /// <summary>
    /// The min over 1/0 flags is 1 only when every member is a confirmed cancel; a source with no
    /// members gives null, which coalesce turns into 0, so it is not treated as fully cancelled.
    /// </summary>
    private static string FullyCancelledTaxBatchSql(string sourceId) =>
        $@"coalesce((select min(case when {TaxBatchConfirmedCancel} then 1 else 0 end)
  from tax_invoice_batch_members m left join tax_invoices i on i.id=m.invoice_id
  where m.source_id={sourceId}),0)=1";

    private static TaxBatchSourceChangedException TaxBatchChanged() =>
        new("조회한 뒤 이 거래처의 매출·세액 또는 연결 수금이 바뀌었습니다. 월말 일괄에서 다시 조회해 금액을 확인해 주세요.");

    public List<long> CreateFixedDraftInvoices(
        IReadOnlyList<(TaxInvoiceRecord Record, IReadOnlyCollection<long> TransactionIds)> docs,
        IReadOnlyCollection<long> checkTransactionIds,
        TaxBatchSnapshot snapshot,
        IReadOnlyCollection<long> appliedPaymentIds,
        IReadOnlyList<TaxBatchGroupPart>? groupParts = null)
    {
        AppMode.EnsureWritable();
        // Empty input returns without opening a connection or checking closing periods.
        if (docs.Count == 0)
        {
            return [];
        }
        var records = docs.Select(d => d.Record).ToList();
        foreach (var record in records)
        {
            // Every record's issue date is checked against closed periods before any database
            // work.
            EnsureNotClosed(record.IssueDate, "수정");
        }
        var ids = new List<long>();
        var txIds = checkTransactionIds.Distinct().ToList();
        var txSet = txIds.ToHashSet();
        // Each record must belong to the snapshot's partner, and each document may link only
        // transactions from the checked set.
        if (records.Any(r => r.PartnerId != snapshot.PartnerId) ||
            docs.Any(d => d.TransactionIds.Any(id => !txSet.Contains(id))))
        {
            throw TaxBatchChanged();
        }

        using var c = Open();
        // Everything up to Commit runs in this one transaction; any throw disposes it uncommitted,
        // so no invoice, link or batch row is kept.
        using var tx = c.BeginTransaction(false);
        if (!HasTaxBatchTable(c, tx, "tax_invoice_batch_sources"))
        {
            throw SubSchemaMissing("월말 발행 원장 확인");
        }
        if (groupParts != null && !HasTaxBatchTable(c, tx, "tax_invoice_batch_group_parts"))
        {
            throw SubSchemaMissing("월말 묶음 원장 확인");
        }
        if (!HasTaxBatchTable(c, tx, "tax_invoice_batch_transactions"))
        {
            throw SubSchemaMissing("월말 전표 확인");
        }
        List<TaxBatchLedger> ledgers = groupParts != null
            ? RequireTaxBatchGroup(c, tx, snapshot, groupParts)
            : [RequireTaxBatchLedger(c, tx, snapshot)];
        // The checked set must equal the union of all ledger transactions exactly; a sale added or
        // removed since the query aborts.
        if (!txSet.SetEquals(ledgers.SelectMany(ledger => ledger.Transactions).Select(t => t.Id)))
        {
            throw TaxBatchChanged();
        }
        // An issued block outranks any other block; otherwise the first non-empty block is used,
        // else empty.
        var routeBlock = ledgers.Any(ledger => ledger.SourceBlock == TaxBatchIssuedBlock)
            ? TaxBatchIssuedBlock
            : ledgers.FirstOrDefault(ledger => ledger.SourceBlock.Length > 0)?.SourceBlock ?? "";
        // The already-invoiced check runs before the block check, so that exception carries the
        // block text.
        var existing = GetInvoicedTransactionIds(c, tx, txIds).Count;
        if (existing > 0)
        {
            throw new AlreadyInvoicedException(existing, routeBlock);
        }
        if (routeBlock.Length > 0)
        {
            throw new TaxBatchSourceChangedException(routeBlock + " 다시 조회해 주세요.");
        }

        var paymentIds = appliedPaymentIds.Distinct().ToList();
        var used = ledgers.SelectMany(ledger => ledger.UsedPaymentIds).ToHashSet();
        if (paymentIds.Any(used.Contains))
        {
            throw new TaxBatchSourceChangedException("그사이 같은 수금이 다른 월말 문서에서 차감됐습니다. 다시 조회해 주세요.");
        }
        var eligible = new HashSet<long>();
        foreach (var ledger in ledgers)
        {
            var ledgerTxIds = ledger.Transactions.Select(t => t.Id).ToHashSet();
            // A payment is eligible when it is positive, dated no later than AsOf, has a
            // no-invoice memo, and is either tied to one of this ledger's transactions or, if
            // unlinked, has a recorded period lying wholly within the snapshot's From to To.
            eligible.UnionWith(ledger.Payments.Where(p => p.Amount > 0m && p.Date <= snapshot.AsOf &&
                TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo) &&
                (p.TransactionId > 0 ? ledgerTxIds.Contains(p.TransactionId) :
                    ledger.PaymentPeriods.TryGetValue(p.Id, out var at) && at.From >= snapshot.From && at.To <= snapshot.To))
                .Select(p => p.Id));
        }
        if (paymentIds.Any(id => !eligible.Contains(id)))
        {
            throw TaxBatchChanged();
        }
        if (!HasTaxBatchTable(c, tx, "tax_invoice_ledger_sources"))
        {
            throw SubSchemaMissing("세금계산서 원장 연결");
        }
        // Group batches store their digest with the group prefix, so they are kept apart from
        // single-partner sources.
        var source = groupParts != null ? snapshot with { Digest = TaxBatchGroupPrefix + snapshot.Digest } : snapshot;
        var batchId = SaveTaxBatchSource(c, tx, source, paymentIds, txIds);
        if (groupParts != null)
        {
            SaveTaxBatchGroup(c, tx, batchId, groupParts);
        }
        // Keyed by transaction id; a transaction missing from LineVats, or appearing in two
        // ledgers, throws here and rolls back.
        var sales = ledgers.SelectMany(ledger => ledger.Transactions.Select(draft => MakeTaxLedgerSale(draft, ledger.LineVats[draft.Id])))
            .ToDictionary(sale => sale.Draft.Id);
        var linked = docs.SelectMany(d => d.TransactionIds).ToHashSet();
        foreach (var (record, transactionIds) in docs)
        {
            using var insert = c.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = InsertTaxInvoiceSql;
            // Id is reset to 0 for the insert; the new id comes back from ExecuteScalar.
            BindTaxInvoice(insert, record with { Id = 0 });
            var id = Convert.ToInt64(insert.ExecuteScalar(), CultureInfo.InvariantCulture);
            ids.Add(id);
            using var fixedCmd = c.CreateCommand();
            fixedCmd.Transaction = tx;
            fixedCmd.CommandText = "insert or replace into tax_invoice_fixed(invoice_id, kind) values(@i, 'batch')";
            AddParam(fixedCmd, "@i", id);
            fixedCmd.ExecuteNonQuery();
            using var member = c.CreateCommand();
            member.Transaction = tx;
            member.CommandText = "insert into tax_invoice_batch_members(invoice_id,source_id) values(@i,@s)";
            AddParam(member, "@i", id);
            AddParam(member, "@s", batchId);
            member.ExecuteNonQuery();
            // The first invoice also claims checked transactions that no document lists, so each
            // one gets a link; e.g. checked {1,2,3} with docs {1} and {2}: the first claims 1 and
            // 3, the second claims 2.
            var claimed = ids.Count == 1 ? transactionIds.Concat(txIds.Where(t => !linked.Contains(t))) : transactionIds;
            WriteTaxLedgerLinks(c, tx, id, claimed.Distinct().Select(t => sales[t]));
            // Throws after the Nth insert so the rollback path can be exercised.
            if (FailAfterInsertForTest == ids.Count)
            {
                throw new InvalidOperationException("시험용 저장 실패");
            }
        }
        tx.Commit();

        // Logging runs only after commit, on a separate connection; records[i] pairs with ids[i]
        // because both follow docs order.
        using var log = Open();
        for (var i = 0; i < ids.Count; i++)
        {
            LogTaxInvoiceSaved(log, ids[i], records[i] with { Id = ids[i] });
        }
        return ids;
    }

    internal List<TaxBatchLedger> ReadTaxBatchLedger(DateTime from, DateTime to, DateTime today)
    {
        using var c = Open();
        // One transaction gives every partner's ledger the same consistent view of the data.
        using var tx = c.BeginTransaction(true);
        // The same dictionary is passed to each partner's read, so product lookups can be shared
        // across partners.
        var taxRate = new Dictionary<long, Product?>();
        var result = new List<TaxBatchLedger>();
        foreach (var group in ReadTaxBatchTransactions(c, tx, from.Date, to.Date).GroupBy(r => r.PartnerId))
        {
            var ledger = ReadTaxBatchLedger(c, tx, group.Key, from.Date, to.Date, today.Date,
                group.Select(r => r.Id), taxRate);
            // Partners whose ledger read returns null are left out of the result.
            if (ledger != null)
            {
                result.Add(ledger);
            }
        }
        return result;
    }
}
