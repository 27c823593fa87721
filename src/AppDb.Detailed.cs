/*
 * Reads and updates the app's database for several import and reporting needs. It lists
 * unconfirmed import drafts, keeps the mapping from codes found in files to local partner and
 * product ids, and builds date|partner|amount fingerprints of hand-entered sales, purchases,
 * collections and payments. Hand-entered rows are told apart from file-imported ones by the source
 * suffix recorded in import_source_refs. It also merges one product into another and feeds the
 * monthly, partner, product and meat reports. Every database method opens its own connection with
 * Open(), passes dates as invariant yyyy-MM-dd text and maps each result row into a record or
 * collection.
 */
using System.Globalization;
using System.Data.OleDb;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // ────────────────────────────────────────────────────────────────
    // 수입 임시보관함 (draft_transactions)
    //   파싱만 해 저장해 둔 미확정 전표.
    // ────────────────────────────────────────────────────────────────

    public List<LedgerRow> GetDraftLedgerRows(
        TransactionKind kind, long? partnerId, DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select id, tx_date, partner_id, partner_name, memo, items_json
            from draft_transactions
            where kind=@kind and tx_date between @from and @to
              and (@partner_id = 0 or partner_id = @partner_id)
            order by tx_date, id
            """;
        // Kind is stored as the enum name, so TransactionKind.Sale matches the text 'Sale' in the
        // kind column.
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // A null partnerId becomes 0, which the query's "@partner_id = 0" branch treats as no
        // partner filter; for that reason a partner whose id is really 0 could not be picked on
        // its own.
        AddParam(cmd, "@partner_id", partnerId ?? 0);
        using var reader = cmd.ExecuteReader();
        var rows = new List<LedgerRow>();
        while (reader.Read())
        {
            // Items live as JSON in items_json and are parsed for every row. The product label is
            // "(품목 없음)" for no lines, the single name for one line, and "A 외 2건" for three lines
            // whose first is A.
            var lines = ParseDraftLines(reader.GetString(5));
            var first = lines.FirstOrDefault();
            var product = first is null ? "(품목 없음)"
                : lines.Count > 1 ? $"{first.ProductName} 외 {lines.Count - 1}건" : first.ProductName;
            // The summed line amount fills both the amount slot and the slot marked as the total;
            // the remaining numeric slots get 0m.
            rows.Add(new LedgerRow(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                kind,
                reader.GetString(3),                       // 거래처(약칭)
                product,
                lines.Sum(x => x.Quantity),
                lines.Sum(x => x.Amount),
                0m,
                lines.Sum(x => x.Amount),                  // 합계
                0m,
                reader.GetString(4),                       // 비고
                0m, 0m));
        }
        return rows;
    }

    public int CountDraftTransactions(TransactionKind kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from draft_transactions where kind=@kind";
        AddParam(cmd, "@kind", kind.ToString());
        // Int turns a null or DBNull scalar into 0, so an empty table yields 0.
        return Int(cmd.ExecuteScalar());
    }

    public void DeleteDraftTransaction(long draftId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from draft_transactions where id=@id";
        AddParam(cmd, "@id", draftId);
        // Deleting an id that no longer exists affects no rows and raises no error.
        cmd.ExecuteNonQuery();
    }

    // ────────────────────────────────────────────────────────────────
    // 파일 식별자 ↔ 로컬 ID 매핑
    //   source = 파일 종류, entity = partner/product,
    //   source_code = 파일 안의 코드.
    // ────────────────────────────────────────────────────────────────

    public Dictionary<string, long> GetMasterRefs(string source, string entity)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select source_code, local_id from import_master_refs
            where source=@source and entity=@entity
            """;
        AddParam(cmd, "@source", source);
        AddParam(cmd, "@entity", entity);
        // Ordinal comparison means a file code must match exactly, case included, to find its
        // local id.
        var result = new Dictionary<string, long>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetString(0)] = reader.GetInt64(1);
        return result;
    }

    public void SaveMasterRef(string source, string entity, string sourceCode, long localId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // ON CONFLICT needs a unique constraint on (source, entity, source_code). The first
        // mapping saved for a code is kept, and a later call with a different localId leaves it
        // unchanged.
        cmd.CommandText = """
            insert into import_master_refs(source, entity, source_code, local_id)
            values(@source, @entity, @code, @id)
            on conflict(source, entity, source_code) do nothing
            """;
        AddParam(cmd, "@source", source);
        AddParam(cmd, "@entity", entity);
        AddParam(cmd, "@code", sourceCode);
        AddParam(cmd, "@id", localId);
        cmd.ExecuteNonQuery();
    }

    // ────────────────────────────────────────────────────────────────
    // 고아 거래 탐지용 지문(fingerprint)·집계
    //   파일에서 온 기록이 아닌 전표·수금/지급을 날짜|거래처|금액 지문으로 모은다.
    // ────────────────────────────────────────────────────────────────

    /// <summary>양쪽을 같은 방식으로 맞추기 위해, 소수점 둘째 자리까지의 값만 지문에 쓴다.</summary>
    public static string FingerprintAmount(decimal v)
        => decimal.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>파일에서 온 전표(:sale/:purchase 출처)가 아닌 모든 매출/매입 전표 지문.</summary>
    public HashSet<string> GetManualTransactionFingerprints(TransactionKind kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The inner join skips transactions with no items. Grouping by t.id gives one total per
        // transaction. Since the result is a set, two entries with the same date, partner and
        // total collapse into one fingerprint.
        cmd.CommandText = """
            select t.tx_date, t.partner_id, coalesce(sum(i.amount), 0)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where t.kind = @kind
              and t.id not in (
                  select transaction_id from import_source_refs
                  where source like '%:sale' or source like '%:purchase'
              )
            group by t.id
            """;
        AddParam(cmd, "@kind", kind.ToString());
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            set.Add($"{reader.GetString(0)}|{reader.GetInt64(1)}|{FingerprintAmount(reader.GetDecimal(2))}");
        return set;
    }

    /// <summary>파일에서 온 수금(:collection)/지급(:payment)/기초잔액(:opening) 출처가 아닌 모든 수금/지급 지문.</summary>
    public HashSet<string> GetManualPaymentFingerprints(string kind)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // import_source_refs.transaction_id holds payment ids for the collection, payment and
        // opening sources, which is why payments.id is compared against it. Source matching is by
        // suffix through LIKE.
        cmd.CommandText = """
            select pay_date, partner_id, amount
            from payments
            where kind = @kind
              and id not in (
                  select transaction_id from import_source_refs
                  where source like '%:collection' or source like '%:payment' or source like '%:opening'
              )
            """;
        AddParam(cmd, "@kind", kind);
        var set = new HashSet<string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            set.Add($"{reader.GetString(0)}|{reader.GetInt64(1)}|{FingerprintAmount(
                Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture))}");
        return set;
    }

    /// <summary>
    /// 파일에서 온 기록(:sale/:purchase/:collection/:payment/:opening)이 아닌, 사용자가 손으로 입력한
    /// 매출·매입·수금·지급의 가장 이른 날짜. 네 가지를 한 번의 연결로 읽는다.
    /// </summary>
    public (DateTime? Sale, DateTime? Purchase, DateTime? Collection, DateTime? Payment) GetEarliestManualEntryDates()
    {
        using var db = Open();
        // The local helper reuses the single open connection for all four queries. min() over no
        // rows returns NULL; Convert.ToString turns null or DBNull into "", which fails
        // TryParseExact and yields null.
        DateTime? Min(string sql, string kind)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            AddParam(cmd, "@kind", kind);
            var v = Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
            // Only the first ten characters are parsed, so a stored value that carries a time
            // after the date still gives its date.
            return DateTime.TryParseExact(v.Length >= 10 ? v[..10] : v, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d) ? d.Date : null;
        }
        const string TxSql = """
            select min(tx_date) from transactions
            where kind = @kind
              and id not in (
                  select transaction_id from import_source_refs
                  where source like '%:sale' or source like '%:purchase'
              )
            """;
        const string PaySql = """
            select min(pay_date) from payments
            where kind = @kind
              and id not in (
                  select transaction_id from import_source_refs
                  where source like '%:collection' or source like '%:payment' or source like '%:opening'
              )
            """;
        // Transaction kinds are the enum names, while payment kinds are the Korean words 수금 and 지급
        // used in the payments table.
        return (Min(TxSql, TransactionKind.Sale.ToString()), Min(TxSql, TransactionKind.Purchase.ToString()),
                Min(PaySql, "수금"), Min(PaySql, "지급"));
    }

    /// <summary>주어진 출처에서 들어온 전표·수금/지급 중 날짜가 before 이전인 건수.</summary>
    public int CountImportedRowsBefore(string transactionSource, string paymentSource, DateTime before)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Both counts share import_source_refs and are told apart only by their source strings.
        // The comparison is strict, so rows dated exactly on before are not counted.
        cmd.CommandText = """
            select (select count(*) from import_source_refs r join transactions t on t.id = r.transaction_id
                    where r.source = @tx and t.tx_date < @before)
                 + (select count(*) from import_source_refs r join payments p on p.id = r.transaction_id
                    where r.source = @pay and p.pay_date < @before)
            """;
        AddParam(cmd, "@tx", transactionSource);
        AddParam(cmd, "@pay", paymentSource);
        AddParam(cmd, "@before", before.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>파일에서 들어온 전표(:sale/:purchase)의 id.</summary>
    public HashSet<long> GetImportedTransactionIds()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // transaction_id > 0 skips refs that carry no real local record id.
        cmd.CommandText = """
            select transaction_id from import_source_refs
            where transaction_id > 0 and (source like '%:sale' or source like '%:purchase')
            """;
        var set = new HashSet<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) set.Add(reader.GetInt64(0));
        return set;
    }

    /// <summary>파일에서 들어온 수금/지급 건(:collection/:payment/:opening)의 id.</summary>
    public HashSet<long> GetImportedPaymentIds()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            select transaction_id from import_source_refs
            where transaction_id > 0
              and (source like '%:collection' or source like '%:payment' or source like '%:opening')
            """;
        var set = new HashSet<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) set.Add(reader.GetInt64(0));
        return set;
    }

    public void MergeProducts(long fromId, long toId)
    {
        // Merging a product into itself, or using a non-positive id, is a no-op.
        if (fromId == toId || fromId <= 0 || toId <= 0) return;
        // The cache is cleared and the version bumped both before the transaction and again after
        // the commit, so anything cached while the updates ran is thrown away.
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var db = Open();
        // If any Exec throws, the transaction is disposed without Commit and every earlier update
        // in it is rolled back.
        using var tx = db.BeginTransaction();

        void Exec(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            AddParam(cmd, "@from", fromId);
            AddParam(cmd, "@to", toId);
            cmd.ExecuteNonQuery();
        }

        Exec("update transaction_items set product_id=@to where product_id=@from");
        Exec("update stock_adjustments set product_id=@to where product_id=@from");
        Exec("update stock_lots set product_id=@to where product_id=@from");
        // "update or ignore" leaves a row on fromId where moving it would clash with a unique row
        // the target already has. The next delete then drops those leftovers, so the target's own
        // entry wins.
        Exec("update or ignore partner_prices set product_id=@to where product_id=@from");
        Exec("delete from partner_prices where product_id=@from");
        Exec("update or ignore partner_item_codes set product_id=@to where product_id=@from");
        Exec("delete from partner_item_codes where product_id=@from");
        Exec("update or ignore vendor_item_aliases set product_id=@to where product_id=@from");
        Exec("delete from vendor_item_aliases where product_id=@from");
        // Repointing the file-code mappings makes later imports of the old code resolve to the
        // target product.
        Exec("update import_master_refs set local_id=@to where entity='product' and local_id=@from");
        Exec("update price_history set product_id=@to where product_id=@from");
        // The source product is deactivated rather than deleted, so its id stays valid for
        // anything not moved above.
        Exec("update products set is_active=0 where id=@from");
        tx.Commit();
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();

        // 라벨 항목도 목적지 품목으로 옮긴다 (실패해도 합치기 자체는 유지).
        try { RelinkLabelItems(fromId, toId); } catch (Exception) { }

        // The log call reuses the connection that is still open after the commit.
        LogProductsMerged(db, fromId, toId);
    }

    public Dictionary<long, decimal> GetPartnerChargeTotals(TransactionKind kind, DateTime? to = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // An empty @to means no upper date bound; otherwise the bound is inclusive. Partners with
        // no item rows in range are absent from the result rather than mapped to 0.
        cmd.CommandText = """
            select t.partner_id, coalesce(sum(i.amount), 0)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where t.kind = @kind and (@to = '' or t.tx_date <= @to)
            group by t.partner_id
            """;
        AddParam(cmd, "@kind", kind.ToString());
        AddParam(cmd, "@to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        var result = new Dictionary<long, decimal>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetDecimal(1);
        return result;
    }

    public Dictionary<long, decimal> GetPaymentTotalsByPartner(string kind, DateTime? to = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Same rules as the charge totals: '' removes the bound, and a partner with no payments
        // has no key.
        cmd.CommandText = "select partner_id, coalesce(sum(amount), 0) from payments where kind=@kind and (@to = '' or pay_date <= @to) group by partner_id";
        AddParam(cmd, "@kind", kind);
        AddParam(cmd, "@to", to?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        var result = new Dictionary<long, decimal>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result[reader.GetInt64(0)] = Convert.ToDecimal(reader.GetValue(1), CultureInfo.InvariantCulture);
        return result;
    }

    // ── 리포트 ──
    static string D(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Dec and Int map null or DBNull to zero and convert with the invariant culture, so empty
    /// aggregates read as 0.
    /// </summary>
    static decimal Dec(object? v) => v is null or DBNull ? 0m : Convert.ToDecimal(v, CultureInfo.InvariantCulture);
    static int Int(object? v) => v is null or DBNull ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture);

    public List<MonthlyRow> GetMonthlySummary(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Months without any item rows produce no row. The join repeats each transaction once per
        // item, so amounts are summed per item while the counts use distinct t.id. The CASE gives
        // NULL for the other kind, and count ignores it.
        cmd.CommandText = """
            select strftime('%Y-%m', t.tx_date) as ym,
                   coalesce(sum(case when t.kind='Sale' then i.amount else 0 end), 0),
                   coalesce(sum(case when t.kind='Purchase' then i.amount else 0 end), 0),
                   count(distinct case when t.kind='Sale' then t.id end),
                   count(distinct case when t.kind='Purchase' then t.id end)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where t.tx_date between @from and @to
            group by ym order by ym
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var rows = new List<MonthlyRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new MonthlyRow(r.GetString(0), Dec(r.GetValue(1)), Dec(r.GetValue(2)), Int(r.GetValue(3)), Int(r.GetValue(4))));
        return rows;
    }

    public List<PartnerSummaryRow> GetPartnerSummary(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // stock_adjustments(재고 조정)는 transactions/transaction_items 를 거치지 않아 이 집계에 포함되지 않는다.
        cmd.CommandText = """
            select p.id, p.name, p.kind,
                   coalesce(sum(case when t.kind='Sale' then i.amount else 0 end), 0),
                   coalesce(sum(case when t.kind='Purchase' then i.amount else 0 end), 0),
                   count(distinct t.id)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            join partners p on p.id = t.partner_id
            where t.tx_date between @from and @to
            group by p.id
            order by (coalesce(sum(case when t.kind='Sale' then i.amount else 0 end),0)
                    + coalesce(sum(case when t.kind='Purchase' then i.amount else 0 end),0)) desc
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var rows = new List<PartnerSummaryRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new PartnerSummaryRow(r.GetInt64(0), r.GetString(1), Enum.Parse<PartnerKind>(r.GetString(2)),
                Dec(r.GetValue(3)), Dec(r.GetValue(4)), Int(r.GetValue(5))));
        return rows;
    }

    public List<ProductSummaryRow> GetProductSummary(DateTime from, DateTime to, bool distinguishProducts = false)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // stock_adjustments(재고 조정)는 transactions/transaction_items 를 거치지 않아 이 집계에 포함되지 않는다.
        // distinguishProducts가 켜지면 origin/unit/product_id도 그룹핑에 포함시킨다.
        // 꺼져 있으면 origin/unit은 ''으로, product_id는 0으로 채운다.
        cmd.CommandText = $"""
            select i.product_name, coalesce(i.spec, ''),
                   coalesce(sum(case when t.kind='Sale' then i.quantity else 0 end), 0),
                   coalesce(sum(case when t.kind='Sale' then i.amount else 0 end), 0),
                   coalesce(sum(case when t.kind='Purchase' then i.quantity else 0 end), 0),
                   coalesce(sum(case when t.kind='Purchase' then i.amount else 0 end), 0),
                   coalesce(sum(case when t.kind='Purchase' then i.commission_amount else 0 end), 0),
                   {(distinguishProducts ? "coalesce(i.origin,''), coalesce(i.unit,''), coalesce(i.product_id,0)" : "'', '', 0")},
                   coalesce(sum(case when t.kind='Sale' and i.manual_unit_cost is not null then i.quantity else 0 end), 0),
                   coalesce(sum(case when t.kind='Sale' then i.quantity * i.manual_unit_cost else 0 end), 0)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            where t.tx_date between @from and @to and i.product_name <> ''
            group by i.product_name, i.spec {(distinguishProducts ? ", coalesce(i.origin,''), coalesce(i.unit,''), coalesce(i.product_id,0)" : "")}
            order by coalesce(sum(case when t.kind='Sale' then i.amount else 0 end), 0) desc
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var rows = new List<ProductSummaryRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new ProductSummaryRow(r.GetString(0), r.GetString(1), Dec(r.GetValue(2)), Dec(r.GetValue(3)),
                Dec(r.GetValue(4)), Dec(r.GetValue(5)), Dec(r.GetValue(6)),
                r.GetString(7), r.GetString(8), r.GetInt64(9), Dec(r.GetValue(10)), Dec(r.GetValue(11))));
        return rows;
    }

    /// <summary>
    /// 지정 기간 안 거래의 품목 행(수량이 0보다 큰 것)을 그대로 돌려준다 — 거래 구분, 거래처 이름·사업자번호·
    /// 대표자, 품목명·원산지·수량과 품목의 단위중량을 함께 담는다.
    /// </summary>
    public List<MeatScanRow> GetMeatScanRows(DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Left joins keep item rows whose partner or product is missing, filling '' for the
        // partner fields and 0 for unit weight. Only rows with a product name and a positive
        // quantity are returned.
        cmd.CommandText = """
            select t.id, t.tx_date, t.kind, coalesce(p.name, ''), coalesce(p.business_number, ''),
                   coalesce(p.representative, ''), i.product_name, coalesce(i.origin, ''),
                   i.quantity, coalesce(pr.unit_weight_kg, 0)
            from transactions t
            join transaction_items i on i.transaction_id = t.id
            left join partners p on p.id = t.partner_id
            left join products pr on pr.id = i.product_id
            where t.tx_date between @from and @to and i.product_name <> '' and i.quantity > 0
            order by t.tx_date, t.id
            """;
        AddParam(cmd, "@from", D(from));
        AddParam(cmd, "@to", D(to));
        var rows = new List<MeatScanRow>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            rows.Add(new MeatScanRow(r.GetInt64(0), DateTime.Parse(r.GetString(1)),
                r.GetString(2) == nameof(TransactionKind.Purchase) ? TransactionKind.Purchase : TransactionKind.Sale,
                r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7),
                Dec(r.GetValue(8)), Dec(r.GetValue(9))));
        return rows;
    }

    /// <summary>품목명→거래 품목 행 수 빈도 사전. kind 를 주면 그 거래 구분만 센다.</summary>
    public Dictionary<string, int> GetProductNameFrequency(TransactionKind? kind = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Counts item rows, not transactions, so a name appearing on three lines of one
        // transaction scores 3. An empty @kind counts all kinds.
        cmd.CommandText = """
            select i.product_name, count(*)
            from transaction_items i join transactions t on t.id = i.transaction_id
            where i.product_name <> '' and (@kind = '' or t.kind = @kind)
            group by i.product_name
            """;
        AddParam(cmd, "@kind", kind?.ToString() ?? "");
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) result[r.GetString(0)] = r.GetInt32(1);
        return result;
    }
}
