/*
 * Reads and writes the product, transaction, import-marker and POS item tables of the SQLite
 * database, mostly one short-lived connection per call. Multi-row writes run inside a single
 * database transaction, so a failure before Commit leaves the earlier state untouched.
 * SaveTransaction is the central path: it checks the closing date and concurrent edits, snapshots
 * the old lines and their VAT flags, rewrites the header and every line, restores the VAT flags,
 * then after commit bumps the data version, syncs the external trace services and raises a change
 * event. The two import savers first claim a (source, key) marker in the same transaction as the
 * row they insert, so a key already recorded is skipped instead of imported twice.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// SQLite 데이터베이스 접근 클래스.
/// </summary>
internal sealed partial class AppDb
{
    /// <summary>품목 가격 이력 조회 — 품목코드/품목명 매칭, 최신순.</summary>
    public List<ProductPriceHistoryRow> GetProductPriceHistory(Product product, int limit = 500)
    {
        // Unsaved products (id zero or negative) get an empty list without opening a connection.
        if (product.Id <= 0) return new List<ProductPriceHistoryRow>();

        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Lines linked to the product by id always match; unlinked lines (null or 0 product_id)
        // match by exact name, and by origin and spec only when the product has them. For example,
        // a product with spec "" matches unlinked lines of any spec. Newest date comes first, ties
        // broken by the higher line id.
        cmd.CommandText =
            @"select t.id, t.tx_date, t.kind, p.name, ti.origin, ti.grade, ti.spec, ti.unit,
       ti.quantity, ti.unit_price, ti.amount, ti.commission_amount, coalesce(ti.shipper, '')
from transaction_items ti
join transactions t on t.id = ti.transaction_id
join partners p on p.id = t.partner_id
where ti.product_id = @id
   or (coalesce(ti.product_id, 0) = 0
       and ti.product_name = @name
       and (@origin = '' or ti.origin = @origin)
       and (@spec = '' or ti.spec = @spec))
order by t.tx_date desc, ti.id desc
limit @limit";
        AddParam(cmd, "@id", product.Id);
        // Name, origin and spec are trimmed, so stored line values must equal the trimmed text for
        // the fallback match.
        AddParam(cmd, "@name", product.Name.Trim());
        AddParam(cmd, "@origin", product.Origin.Trim());
        AddParam(cmd, "@spec", product.Spec.Trim());
        AddParam(cmd, "@limit", limit);

        using var reader = cmd.ExecuteReader();
        var result = new List<ProductPriceHistoryRow>();
        while (reader.Read())
        {
            result.Add(new ProductPriceHistoryRow(
                reader.GetInt64(0),
                DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                Enum.TryParse<TransactionKind>(reader.GetString(2), out var k) ? k : TransactionKind.Purchase,
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.GetDecimal(8),
                reader.GetDecimal(9),
                reader.GetDecimal(10),
                reader.GetDecimal(11),
                reader.GetString(12)));
        }
        return result;
    }

    /// <summary>
    /// Fills every parameter of the product insert text used by BulkInsertProducts; string fields
    /// are trimmed before storing.
    /// </summary>
    private static void BindProduct(SqliteCommand cmd, Product product)
    {
        AddParam(cmd, "@code", product.Code.Trim());
        AddParam(cmd, "@name", product.Name.Trim());
        AddParam(cmd, "@origin", product.Origin.Trim());
        AddParam(cmd, "@spec", product.Spec.Trim());
        AddParam(cmd, "@unit", product.Unit.Trim());
        AddParam(cmd, "@purchase", product.DefaultPurchasePrice);
        AddParam(cmd, "@sale", product.DefaultSalePrice);
        // Any value other than false stores 1, so the row is active unless explicitly turned off;
        // @taxable below follows the same rule.
        AddParam(cmd, "@active", (product.IsActive != false) ? 1 : 0);
        AddParam(cmd, "@category", product.Category.Trim());
        AddParam(cmd, "@standard", product.StandardName.Trim());
        AddParam(cmd, "@grade", product.Grade.Trim());
        AddParam(cmd, "@taxable", (product.IsTaxable != false) ? 1 : 0);
        AddParam(cmd, "@nominal_qty", product.NominalQuantityInBase);
        // The base unit goes through PackageMeasure.NormalizeBaseUnit, so stored values share one
        // spelling.
        AddParam(cmd, "@base_unit", PackageMeasure.NormalizeBaseUnit(product.BaseUnit));
    }

    /// <summary>
    /// Inserts every product in one transaction and returns how many rows were written; if any
    /// insert throws, Commit is never reached and none are kept.
    /// </summary>
    public int BulkInsertProducts(IEnumerable<Product> products)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"insert into products(code, name, origin, spec, unit, default_purchase_price, default_sale_price, is_active,
    category, standard_name, grade, is_taxable, nominal_qty_in_base, base_unit)
values(@code, @name, @origin, @spec, @unit, @purchase, @sale, @active,
    @category, @standard, @grade, @taxable, @nominal_qty, @base_unit);";

        int count = 0;
        foreach (var product in products)
        {
            // The command object is reused, so the previous product's parameters must be cleared
            // before binding the next one.
            cmd.Parameters.Clear();
            BindProduct(cmd, product);
            cmd.ExecuteNonQuery();
            count++;
        }
        tx.Commit();
        return count;
    }

    /// <summary>
    /// Empties products, vendor aliases and partner price tables, while transaction lines keep
    /// their text but lose their product link. The memo and data version are reset both before and
    /// after the delete so readers cannot keep stale product data on either side.
    /// </summary>
    public void ClearAllProducts()
    {
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        string[] queries =
        {
            "delete from vendor_item_aliases",
            "delete from partner_prices",
            "update transaction_items set product_id=null where product_id is not null",
            "delete from products"
        };
        foreach (var q in queries)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = q;
            // A statement that raises SqliteException is skipped and the remaining statements
            // still run in the same transaction.
            try { cmd.ExecuteNonQuery(); } catch (SqliteException) { }
        }
        tx.Commit();
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        // The activity log is written after commit on the same connection, with no transaction.
        LogActivityIn(conn, null, "품목", "품목 전체 초기화",
            "품목 전체 초기화: 품목·별칭·거래처 단가표를 비움(전표 줄은 그대로)");
    }

    public int CountProducts()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select count(*) from products";
        var result = cmd.ExecuteScalar();
        // count(*) comes back as a 64-bit integer and is narrowed to int here.
        return Convert.ToInt32(result, CultureInfo.InvariantCulture);
    }

    // ---- 거래 저장 ----

    public long SaveTransaction(TransactionDraft draft, TransactionDraft? expected = null,
        TaxInvoiceRecord? sourceTaxInvoice = null, bool requireEmptyTaxInvoiceMonth = false)
    {
        // The order of checks matters: write mode and the new date's closing rule are verified
        // before any connection or transaction is opened.
        AppMode.EnsureWritable();
        EnsureNotClosed(draft.Date, "수정");
        // Shippers are filled in before anything reads the draft, so every later step sees the
        // filled lines.
        draft = FillSaleShippers(draft);
        if (draft.Id != 0) InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        // 기존 전표의 날짜가 마감일 이전이면 수정 불가 (저장 후 전표 날짜를 뒤로 옮겨 우회하는 것 차단).
        if (draft.Id != 0)
        {
            using var prevCmd = conn.CreateCommand();
            prevCmd.Transaction = tx;
            prevCmd.CommandText = "select tx_date from transactions where id=@id";
            AddParam(prevCmd, "@id", draft.Id);
            // A stored date that is missing or does not parse skips this check rather than
            // blocking the save.
            if (prevCmd.ExecuteScalar() is string prevDate &&
                DateTime.TryParse(prevDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var prevParsed))
            {
                EnsureNotClosed(prevParsed, "수정");
            }
        }

        // Optimistic check: when the caller passes the version it loaded, the stored transaction
        // must still have the same business content, otherwise the save is refused and nothing is
        // written.
        if (expected is not null)
        {
            var current = ReadTransaction(conn, tx, expected.Id);
            if (current is null || !ReceiptNetwork.SameBusinessContent(current, expected))
                throw new InvalidOperationException("전표가 다른 작업에서 변경되었습니다. 새로고침 후 다시 확인해 주세요.");
        }
        // These snapshots must be taken before the line rows are deleted below; they feed the
        // timestamp reuse, the change log and the VAT flag restore. New transactions (id 0) have
        // nothing to read.
        var previousLines = draft.Id == 0 ? new() : SnapshotLines(conn, tx, draft.Id);
        var previousLogState = draft.Id == 0 ? null : ReadTxLogState(conn, tx, draft.Id);
        var previousLineVats = draft.Id == 0 ? null : ReadLineVatFlags(conn, tx, draft.Id);
        var restoreLineVats = draft.Id == 0 ? null : ReadExactLineVatsIfSameLines(conn, tx, draft);
        var previousNameVat = draft.Id == 0 ? null : ReadLineVatFlagsByName(conn, tx, draft.Id); // 레거시 행 폴백

        if (draft.Id == 0)
        {
            // The trailing select returns the new row id, which ExecuteScalar picks up after the
            // insert.
            cmd.CommandText =
                @"insert into transactions(tx_date, kind, partner_id, memo)
values(@date, @kind, @partner_id, @memo);
select last_insert_rowid();";
        }
        else
        {
            // Editing replaces all line rows: the header is updated, every old line deleted, and
            // the same id returned so both branches yield transactionId the same way.
            cmd.CommandText =
                @"update transactions set tx_date=@date, kind=@kind, partner_id=@partner_id, memo=@memo where id=@id;
delete from transaction_items where transaction_id=@id;
select @id;";
            AddParam(cmd, "@id", draft.Id);
        }

        AddParam(cmd, "@date", draft.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@kind", draft.Kind.ToString());
        AddParam(cmd, "@partner_id", draft.PartnerId);
        AddParam(cmd, "@memo", draft.Memo);

        var transactionId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

        // 수금·지급은 전표와 같은 거래처를 따라간다.
        if (draft.Id != 0)
        {
            using var paySync = conn.CreateCommand();
            paySync.Transaction = tx;
            paySync.CommandText =
                "update payments set partner_id=@p where transaction_id=@id and partner_id<>@p";
            AddParam(paySync, "@p", draft.PartnerId);
            AddParam(paySync, "@id", transactionId);
            paySync.ExecuteNonQuery();
        }

        // One timestamp is taken for the whole save, so every changed line gets the same
        // minute-resolution value.
        var saveTs = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        // Lines with a blank product name are dropped and never stored.
        foreach (var line in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)))
        {
            using var itemCmd = conn.CreateCommand();
            itemCmd.Transaction = tx;
            // updated_at은 "내용이 그대로면 유지, 바뀌면 지금". 전표를 다시 저장했다는
            // 이유만으로 모든 줄의 수정일을 현재 시각으로 덮어쓰지 않는다.
            itemCmd.CommandText =
                @"insert into transaction_items(transaction_id, product_id, product_code, product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
    commission_vendor_id, commission_rate, commission_amount, updated_at, source_purchase_item_id, shipper, corner, manual_unit_cost)
values(@transaction_id, @product_id, @product_code, @product_name, @origin, @spec, @unit, @quantity, @unit_price, @amount, @memo, @grade,
    @commission_vendor_id, @commission_rate, @commission_amount, @updated_at, @source_lot, @shipper, @corner, @manual_cost)";
            // ResolveLineTimestamp compares the line with the snapshot of previous lines and
            // returns either the old timestamp or saveTs.
            AddParam(itemCmd, "@updated_at", ResolveLineTimestamp(previousLines, line, saveTs));
            AddParam(itemCmd, "@source_lot", line.SourcePurchaseItemId);
            // Manual unit cost must lie between 0 and 999,999,999 inclusive; anything outside
            // throws and, since Commit is not reached, the whole save is abandoned.
            if (line.ManualUnitCost is < 0 or > 999_999_999) throw new ArgumentOutOfRangeException(nameof(line.ManualUnitCost));
            // Manual cost is stored only on Sale transactions; other kinds store NULL even when
            // the line carries a value.
            AddParam(itemCmd, "@manual_cost",
                (draft.Kind == TransactionKind.Sale && line.ManualUnitCost is not null)
                    ? line.ManualUnitCost.Value : DBNull.Value);
            AddParam(itemCmd, "@shipper", (line.Shipper ?? "").Trim());
            AddParam(itemCmd, "@corner", (line.Corner ?? "").Trim());
            AddParam(itemCmd, "@transaction_id", transactionId);
            // A product id of 0 is written as NULL, which is how unlinked lines are recognised
            // elsewhere (see the coalesce in GetProductPriceHistory).
            AddParam(itemCmd, "@product_id", line.ProductId == 0 ? DBNull.Value : line.ProductId);
            AddParam(itemCmd, "@product_code", line.ProductCode);
            AddParam(itemCmd, "@product_name", line.ProductName);
            AddParam(itemCmd, "@origin", line.Origin);
            AddParam(itemCmd, "@spec", line.Spec);
            AddParam(itemCmd, "@unit", line.Unit);
            AddParam(itemCmd, "@quantity", line.Quantity);
            AddParam(itemCmd, "@unit_price", line.UnitPrice);
            AddParam(itemCmd, "@amount", line.Amount);
            AddParam(itemCmd, "@memo", line.Memo);
            AddParam(itemCmd, "@grade", line.Grade);
            AddParam(itemCmd, "@commission_vendor_id", line.CommissionVendorId);
            AddParam(itemCmd, "@commission_rate", line.CommissionRate);
            AddParam(itemCmd, "@commission_amount", line.CommissionAmount);
            itemCmd.ExecuteNonQuery();
        }

        // N건 행을 delete+insert 해도 부가세 여부가 초기화되지 않도록 되돌린다.
        SnapshotLineVat(conn, tx, transactionId, previousLineVats, false, previousNameVat);
        // The exact-line restore set is placed in the shared _restoreLineVats field only when that
        // field is empty and the set has entries; ApplyRestoredLineVat then reads it.
        if (_restoreLineVats is null && restoreLineVats is not null && restoreLineVats.Count > 0)
            _restoreLineVats = restoreLineVats;
        ApplyRestoredLineVat(conn, tx, transactionId);
        if (sourceTaxInvoice is not null)
            SaveTaxInvoiceLedgerLink(conn, tx, sourceTaxInvoice, transactionId, draft.PartnerId, requireEmptyTaxInvoiceMonth);
        LogTransactionSaved(conn, tx, transactionId, draft, previousLogState);
        tx.Commit();
        // Post-save notes, version bump, memo update, external syncs and the change event all run
        // after commit, so they never describe a save that was rolled back.
        NoteSavedTransaction(transactionId, draft); // 실제 커밋 후에만
        BumpDataVersion();
        // Only new transactions add to the recent-purchase memo; edits cleared it at the start
        // instead.
        if (draft.Id == 0) NoteNewPurchaseInMemo(draft);
        PassService.TrySyncTransaction(this, transactionId);
        FishTrace.TrySyncTransaction(this, transactionId);
        FoodTrace.TrySyncTransaction(this, transactionId);
        RaiseTransactionChanged(transactionId, TransactionChangeKind.Saved);
        return transactionId;
    }

    /// <summary>
    /// 가져오기에서 건별 원천 식별자를 전표 id와 함께 기록합니다.
    /// </summary>
    public void AddImportSourceRef(string source, string sourceKey, long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // If the (source, key) pair already exists, the insert does nothing and the first recorded
        // id is kept.
        cmd.CommandText = @"insert into import_source_refs(source, source_key, transaction_id) values(@source, @key, @id)
on conflict(source, source_key) do nothing";
        AddParam(cmd, "@source", source); AddParam(cmd, "@key", sourceKey); AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>공급가와 일자가 정확히 일치하고, 아직 가져오기 기록에 연결되지 않은 세금계산서 id를 찾습니다.</summary>
    public long FindUnreferencedTaxInvoice(string source, DateTime date, string direction, string businessNumber, decimal supply)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Matches issue date, direction, business number and supply amount exactly, excluding ids
        // already recorded as transaction_id for the same source, and takes the lowest id.
        cmd.CommandText = @"select id from tax_invoices
where issue_date = @date and direction = @direction and business_number = @business_number and supply_amount = @supply
  and id not in (select transaction_id from import_source_refs where source = @source and transaction_id is not null)
order by id limit 1";
        AddParam(cmd, "@date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@direction", direction); AddParam(cmd, "@business_number", businessNumber);
        AddParam(cmd, "@supply", supply); AddParam(cmd, "@source", source);
        var found = cmd.ExecuteScalar();
        // Returns 0 when no invoice matches.
        return found is null or DBNull ? 0 : Convert.ToInt64(found, CultureInfo.InvariantCulture);
    }

    public HashSet<string> GetImportSourceKeys(string source)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select source_key from import_source_refs where source=@source";
        AddParam(cmd, "@source", source);
        // Keys are compared ordinally, so case and exact characters must match the stored
        // source_key.
        var results = new HashSet<string>(StringComparer.Ordinal);
        using var r = cmd.ExecuteReader();
        while (r.Read()) results.Add(r.GetString(0));
        return results;
    }

    /// <summary>
    /// 가져오기 전표 저장. 같은 트랜잭션 안에서 원천 기호표식 기록과 전표 저장을 같이 하여,
    /// 중간에 실패하면 둘 다 취소된다(전표 없는 표식이나 그 반대가 생기지 않음).
    /// inserted=false이면 이미 가져온 건이라 저장을 건너뜀.
    /// </summary>
    public long SaveImportedTransaction(TransactionDraft draft, string source, string sourceKey, out bool inserted)
    {
        // Unlike SaveTransaction, this path runs no writable or closing-date check and always
        // inserts a new transaction.
        InvalidateRecentPurchaseMemo();
        BumpDataVersion();
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var refCmd = conn.CreateCommand())
        {
            refCmd.Transaction = tx;
            // changes() reports how many rows the insert added: 1 when the key is new, 0 when it
            // was already recorded. The marker is claimed first so a duplicate is detected before
            // any transaction row exists.
            refCmd.CommandText = @"insert into import_source_refs(source, source_key) values(@source, @key)
on conflict(source, source_key) do nothing;
select changes();";
            AddParam(refCmd, "@source", source);
            AddParam(refCmd, "@key", sourceKey);
            if (Convert.ToInt64(refCmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                // On a duplicate key the transaction commits with nothing written beyond the
                // existing marker, and the caller sees id 0 with inserted=false.
                tx.Commit();
                inserted = false;
                return 0;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"insert into transactions(tx_date, kind, partner_id, memo)
values(@date, @kind, @partner_id, @memo);
select last_insert_rowid();";
        AddParam(cmd, "@date", draft.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@kind", draft.Kind.ToString());
        AddParam(cmd, "@partner_id", draft.PartnerId);
        AddParam(cmd, "@memo", draft.Memo);
        var transactionId = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

        // Imported lines carry no commission, manual cost, source lot or updated_at values, and
        // lines with a blank product name are skipped.
        foreach (var line in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)))
        {
            using var itemCmd = conn.CreateCommand();
            itemCmd.Transaction = tx;
            itemCmd.CommandText =
                @"insert into transaction_items(transaction_id, product_id, product_code, product_name, origin, spec, unit, quantity, unit_price, amount, memo, grade,
    shipper, corner)
values(@transaction_id, @product_id, @product_code, @product_name, @origin, @spec, @unit, @quantity, @unit_price, @amount, @memo, @grade,
    @shipper, @corner)";
            AddParam(itemCmd, "@shipper", (line.Shipper ?? "").Trim());
            AddParam(itemCmd, "@corner", (line.Corner ?? "").Trim());
            AddParam(itemCmd, "@transaction_id", transactionId);
            AddParam(itemCmd, "@product_id", line.ProductId == 0 ? DBNull.Value : line.ProductId);
            AddParam(itemCmd, "@product_code", line.ProductCode);
            AddParam(itemCmd, "@product_name", line.ProductName);
            AddParam(itemCmd, "@origin", line.Origin);
            AddParam(itemCmd, "@spec", line.Spec);
            AddParam(itemCmd, "@unit", line.Unit);
            AddParam(itemCmd, "@quantity", line.Quantity);
            AddParam(itemCmd, "@unit_price", line.UnitPrice);
            AddParam(itemCmd, "@amount", line.Amount);
            AddParam(itemCmd, "@memo", line.Memo);
            AddParam(itemCmd, "@grade", line.Grade);
            itemCmd.ExecuteNonQuery();
        }

        // No previous flags exist for a new transaction, so all snapshot inputs are null.
        SnapshotLineVat(conn, tx, transactionId, null, false, null);

        // The marker inserted above is completed with the new transaction id before commit, so
        // marker and transaction are saved or lost together.
        using (var refUpdate = conn.CreateCommand())
        {
            refUpdate.Transaction = tx;
            refUpdate.CommandText = "update import_source_refs set transaction_id=@tid where source=@source and source_key=@key";
            AddParam(refUpdate, "@tid", transactionId);
            AddParam(refUpdate, "@source", source);
            AddParam(refUpdate, "@key", sourceKey);
            refUpdate.ExecuteNonQuery();
        }

        tx.Commit();
        BumpDataVersion();
        inserted = true;
        return transactionId;
    }

    /// <summary>
    /// Import flow glue for the 수금/지급 sheets. Saves the row and records
    /// its provenance marker atomically, so a crash can never leave a payment with no
    /// marker (which the next re-import would add again as a duplicate).
    /// </summary>
    public long SaveImportedPayment(PaymentRecord payment, string source, string sourceKey, out bool inserted)
    {
        // Same claim-then-insert sequence as SaveImportedTransaction, but for a payment row; no
        // memo invalidation is done here.
        BumpDataVersion();
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        using (var refCmd = conn.CreateCommand())
        {
            refCmd.Transaction = tx;
            refCmd.CommandText = @"insert into import_source_refs(source, source_key) values(@source, @key)
on conflict(source, source_key) do nothing;
select changes();";
            AddParam(refCmd, "@source", source);
            AddParam(refCmd, "@key", sourceKey);
            // A return of 0 from changes() means this key was imported before, so no payment is
            // inserted.
            if (Convert.ToInt64(refCmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                tx.Commit();
                inserted = false;
                return 0;
            }
        }

        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText =
            @"insert into payments(partner_id, kind, pay_date, amount, memo)
values(@partner_id, @kind, @date, @amount, @memo);
select last_insert_rowid();";
        AddParam(cmd, "@partner_id", payment.PartnerId);
        // Kind is stored as given, with no parsing or validation here.
        AddParam(cmd, "@kind", payment.Kind);
        AddParam(cmd, "@date", payment.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@amount", payment.Amount);
        AddParam(cmd, "@memo", payment.Memo);
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

        // The marker's transaction_id column receives the payment id here, not a transaction id.
        using (var refUpdate = conn.CreateCommand())
        {
            refUpdate.Transaction = tx;
            refUpdate.CommandText = "update import_source_refs set transaction_id=@tid where source=@source and source_key=@key";
            AddParam(refUpdate, "@tid", id);
            AddParam(refUpdate, "@source", source);
            AddParam(refUpdate, "@key", sourceKey);
            refUpdate.ExecuteNonQuery();
        }

        tx.Commit();
        BumpDataVersion();
        inserted = true;
        return id;
    }

    // ---- POS 품목 ----

    /// <summary>POS 품목을 통째로 교체.</summary>
    public int ReplacePosItems(IEnumerable<PosItem> items)
    {
        return SavePosItems(items, true);
    }

    /// <summary>POS 품목 갱신: 기존 품목은 유지, 들어온 품목만 덮어쓰기/추가.</summary>
    public int UpsertPosItems(IEnumerable<PosItem> items)
    {
        return SavePosItems(items, false);
    }

    /// <summary>
    /// With clearFirst the delete and the inserts share one transaction, so a failed load leaves
    /// the previous POS items in place.
    /// </summary>
    private int SavePosItems(IEnumerable<PosItem> items, bool clearFirst)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();

        if (clearFirst)
        {
            using var delCmd = conn.CreateCommand();
            delCmd.Transaction = tx;
            delCmd.CommandText = "delete from pos_items";
            delCmd.ExecuteNonQuery();
        }

        // Every item in the call gets the same synced_at value.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        int count = 0;
        foreach (var item in items)
        {
            var barcode = item.Barcode.Trim();
            // Items whose trimmed barcode is empty are skipped and not counted.
            if (barcode.Length == 0) continue;

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The barcode is the key: an existing barcode has all its other columns overwritten,
            // so the returned count includes both inserts and updates.
            cmd.CommandText =
                @"insert into pos_items(barcode, goods_code, name, spec, supplier_code, buy_price, sell_price, status, synced_at, last_buy_date, sale_type, tax)
values(@barcode, @code, @name, @spec, @sup, @buy, @sell, @status, @now, @lastbuy, @stype, @tax)
on conflict(barcode) do update set
    goods_code=excluded.goods_code, name=excluded.name, spec=excluded.spec,
    supplier_code=excluded.supplier_code, buy_price=excluded.buy_price,
    sell_price=excluded.sell_price, status=excluded.status, synced_at=excluded.synced_at,
    last_buy_date=excluded.last_buy_date, sale_type=excluded.sale_type, tax=excluded.tax";
            AddParam(cmd, "@barcode", barcode);
            AddParam(cmd, "@code", item.GoodsCode);
            AddParam(cmd, "@name", item.Name.Trim());
            AddParam(cmd, "@spec", item.Spec.Trim());
            AddParam(cmd, "@sup", item.SupplierCode);
            AddParam(cmd, "@buy", item.BuyPrice);
            AddParam(cmd, "@sell", item.SellPrice);
            AddParam(cmd, "@status", item.Status);
            AddParam(cmd, "@now", now);
            AddParam(cmd, "@lastbuy", item.LastBuyDate.Trim());
            AddParam(cmd, "@stype", item.SaleType);
            AddParam(cmd, "@tax", item.Tax);
            cmd.ExecuteNonQuery();
            count++;
        }

        tx.Commit();
        return count;
    }

    public List<PosItem> GetPosItems()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "select barcode, goods_code, name, spec, supplier_code, buy_price, sell_price, status, last_buy_date, coalesce(sale_type, 0), coalesce(tax, -1) from pos_items";
        using var reader = cmd.ExecuteReader();
        var list = new List<PosItem>();
        while (reader.Read())
        {
            list.Add(new PosItem(
                reader.GetString(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt64(4), reader.GetDecimal(5), reader.GetDecimal(6), reader.GetInt32(7),
                reader.IsDBNull(8) ? "" : reader.GetString(8), reader.GetInt32(9), reader.GetInt32(10)));
        }
        return list;
    }

    /// <summary>POS 품목 마지막 갱신 일시 — max(pos_items.synced_at).</summary>
    public string GetPosMasterSyncedAt()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // synced_at is stored as "yyyy-MM-dd HH:mm" text, so the textual max is also the latest
        // time.
        cmd.CommandText = "select max(synced_at) from pos_items";
        // An empty table makes max() return NULL, which converts to an empty string here.
        return Convert.ToString(cmd.ExecuteScalar()) ?? "";
    }

}
