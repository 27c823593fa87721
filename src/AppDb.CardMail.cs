/*
 * Reads and writes card receipts taken from mail, links each one to a money record, and moves the
 * receipt's evidence file path to follow that link. It also keeps bank-to-ledger links and fixed
 * expenses in tables it creates on first use. For a partner and product cleanup screen, it gathers
 * usage and link counts and deactivates chosen partners. Each public method opens its own
 * connection through Open. Writes that touch both card_mail_receipts and money_records run in one
 * transaction, so the link and the evidence path change together or not at all.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Set once EnsureCashFlowSchema has run, so later calls on the same AppDb instance skip the
    /// create statements; it is held per instance, not per database file.
    /// </summary>
    private bool _cashFlowReady;

    // 카드영수증(메일 추출) — 확정된 카드지출(money_records)과 연결해 매칭·중복 판정에 쓴다
    public List<CardMailReceipt> GetCardMailReceipts(DateTime from, DateTime to)
    {
        using var db = Open();
        EnsureCardMailTables(db);
        using var cmd = db.CreateCommand();
        // The case expression reports a receipt as unlinked (0) when its money_record_id points at
        // a money record that no longer exists. The date filter compares the first ten characters
        // of paid_at as text, so both end days are included and any time part is ignored.
        cmd.CommandText = "select r.dedup_key, r.pg, r.paid_at, r.vendor, r.item, r.amount, r.card, r.approval_no, r.receipt_url, r.account,\r\n" +
            "       case when m.id is null then 0 else r.money_record_id end, r.mail_file,\r\n" +
            "       r.slip_supply, r.slip_tax, r.slip_free, r.slip_service, r.slip_total, r.slip_biz, r.slip_file\r\n" +
            "from card_mail_receipts r left join money_records m on m.id = r.money_record_id\r\n" +
            "where substr(r.paid_at, 1, 10) between @from and @to\r\n" +
            "order by r.paid_at";
        // Invariant yyyy-MM-dd strings are needed so the text comparison with substr(paid_at, 1,
        // 10) orders the same way as the dates.
        AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = cmd.ExecuteReader();
        var list = new List<CardMailReceipt>();
        while (reader.Read())
        {
            // Slip is null only when slip_file is empty and slip_total is negative; a slip with
            // amounts but no file, or a file with any total, is still returned.
            list.Add(new CardMailReceipt
            {
                StoredKey = reader.GetString(0),
                Pg = reader.GetString(1),
                Date = DateTime.TryParse(reader.GetString(2), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : default,
                Vendor = reader.GetString(3),
                Item = reader.GetString(4),
                Amount = reader.GetInt64(5),
                Card = reader.GetString(6),
                ApprovalNo = reader.GetString(7),
                ReceiptUrl = reader.GetString(8),
                Account = reader.GetString(9),
                MoneyRecordId = reader.GetInt64(10),
                MailFile = reader.GetString(11),
                Slip = reader.GetString(18).Length == 0 && reader.GetInt64(16) < 0
                    ? null : new CardMailSlip(reader.GetInt64(12), reader.GetInt64(13), reader.GetInt64(14),
                        reader.GetInt64(15), reader.GetInt64(16), reader.GetString(17), reader.GetString(18)),
            });
        }

        return list;
    }

    /// <summary>
    /// Stores the slip amounts on the receipt row keyed by dedupKey; an unknown key updates nothing
    /// and raises no error.
    /// </summary>
    public void SaveCardMailSlip(string dedupKey, CardMailSlip slip)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureCardMailTables(db);
        using var tx = db.BeginTransaction();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "update card_mail_receipts set slip_supply=@s, slip_tax=@t, slip_free=@f, slip_service=@v, slip_total=@tot, slip_biz=@biz, slip_file=@file\r\n" +
                "where dedup_key=@key";
            AddParam(cmd, "@s", slip.Supply);
            AddParam(cmd, "@t", slip.Tax);
            AddParam(cmd, "@f", slip.Free);
            AddParam(cmd, "@v", slip.Service);
            AddParam(cmd, "@tot", slip.Total);
            AddParam(cmd, "@biz", slip.BizNo);
            AddParam(cmd, "@file", slip.File);
            AddParam(cmd, "@key", dedupKey);
            cmd.ExecuteNonQuery();
        }

        // The linked money record takes the slip file as evidence only when its evidence is empty
        // or still equals this receipt's mail file, so a different file attached by hand is kept.
        // If the receipt is unlinked, the subquery finds no id and no row changes.
        if (slip.File.Length > 0)
            using (var cmd = db.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "update money_records set evidence_path=@file\r\n" +
                    "where id = (select money_record_id from card_mail_receipts where dedup_key=@key and money_record_id > 0)\r\n" +
                    "  and (evidence_path='' or evidence_path = (select mail_file from card_mail_receipts where dedup_key=@key))";
                AddParam(cmd, "@file", slip.File);
                AddParam(cmd, "@key", dedupKey);
                cmd.ExecuteNonQuery();
            }

        // One commit covers both updates, so the slip and the evidence path are saved together.
        tx.Commit();
    }

    /// <summary>
    /// Returns the money record ids that currently have a receipt; the inner join drops links to
    /// deleted money records, and ids of 0 or below are excluded.
    /// </summary>
    public HashSet<long> GetLinkedCardMailMoneyIds()
    {
        using var db = Open();
        EnsureCardMailTables(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select distinct r.money_record_id from card_mail_receipts r join money_records m on m.id = r.money_record_id where r.money_record_id > 0";
        using var reader = cmd.ExecuteReader();
        var set = new HashSet<long>();
        while (reader.Read()) set.Add(reader.GetInt64(0));
        return set;
    }

    /// <summary>
    /// Links a receipt to moneyRecordId, or unlinks it when the id is 0. Returns true only when a
    /// link to a nonzero record was actually written, so an unlink always returns false.
    /// </summary>
    public bool LinkCardMailReceipt(string dedupKey, long moneyRecordId)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureCardMailTables(db);
        using var tx = db.BeginTransaction();
        var slipFile = "";
        var mailFile = "";
        var oldRecordId = 0L;
        using (var loadCmd = db.CreateCommand())
        {
            loadCmd.Transaction = tx;
            loadCmd.CommandText = "select mail_file, money_record_id, slip_file from card_mail_receipts where dedup_key=@key";
            AddParam(loadCmd, "@key", dedupKey);
            using var existing = loadCmd.ExecuteReader();
            // An unknown key returns false before any write; the transaction is disposed without a
            // commit.
            if (!existing.Read()) return false;
            mailFile = existing.GetString(0);
            oldRecordId = existing.GetInt64(1);
            // The file carried between records is the slip file when one exists, otherwise the
            // mail file.
            slipFile = existing.GetString(2).Length > 0 ? existing.GetString(2) : mailFile;
        }

        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // 다른 영수증이 이미 연결된 자료에는 연결하지 않는다 (연결 해제는 항상 허용)
        cmd.CommandText = "update card_mail_receipts set money_record_id=@id\r\n" +
            "where dedup_key=@key and (@id = 0 or not exists (select 1 from card_mail_receipts o where o.money_record_id=@id and o.dedup_key<>@key))";
        AddParam(cmd, "@id", moneyRecordId);
        AddParam(cmd, "@key", dedupKey);
        var changed = cmd.ExecuteNonQuery() > 0;
        // 연결 변경 시 그 자료에 달린 전표 첨부를 옮긴다
        if (changed && slipFile.Length > 0)
        {
            // The old record's evidence is cleared only if it still points at this receipt's slip
            // or mail file; when relinking to the same record, nothing is cleared.
            if (oldRecordId > 0 && oldRecordId != moneyRecordId)
                using (var fix = db.CreateCommand())
                {
                    fix.Transaction = tx;
                    fix.CommandText = "update money_records set evidence_path='' where id=@id and evidence_path in (@file, @mail)";
                    AddParam(fix, "@id", oldRecordId);
                    AddParam(fix, "@file", slipFile);
                    AddParam(fix, "@mail", mailFile);
                    fix.ExecuteNonQuery();
                }

            // The new record takes the file only when it has no evidence yet, so an existing
            // attachment is never overwritten.
            if (moneyRecordId > 0)
                using (var fix = db.CreateCommand())
                {
                    fix.Transaction = tx;
                    fix.CommandText = "update money_records set evidence_path=@file where id=@id and evidence_path=''";
                    AddParam(fix, "@id", moneyRecordId);
                    AddParam(fix, "@file", slipFile);
                    fix.ExecuteNonQuery();
                }
        }

        tx.Commit();
        // For example, relinking from record 5 to record 9 returns true, while
        // LinkCardMailReceipt(key, 0) returns false even though the unlink succeeded.
        return changed && moneyRecordId > 0;
    }

    /// <summary>
    /// Keys are deduplicated and materialized first. Each key is unlinked, which clears evidence
    /// that points at its files, and then deleted. Each key uses its own connection and
    /// transaction, so a failure partway leaves the earlier keys already deleted.
    /// </summary>
    public void DeleteCardMailReceipts(IEnumerable<string> keys)
    {
        AppMode.EnsureWritable();
        foreach (var key in keys.Distinct().ToList())
        {
            LinkCardMailReceipt(key, 0);
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "delete from card_mail_receipts where dedup_key=@key";
            AddParam(cmd, "@key", key);
            cmd.ExecuteNonQuery();
        }
    }

    // 카드 연결된 내역의 적요( 거래처 · 품목 ) — 수기 적요 보강용
    public Dictionary<long, string> GetCardMailItemsByMoneyId()
    {
        using var db = Open();
        EnsureCardMailTables(db);
        using var cmd = db.CreateCommand();
        // Ordering by paid_at decides the order in which several receipts for one money record are
        // joined below.
        cmd.CommandText = "select money_record_id, vendor, item from card_mail_receipts where money_record_id > 0 order by paid_at";
        using var reader = cmd.ExecuteReader();
        var map = new Dictionary<long, string>();
        while (reader.Read())
        {
            var vendor = reader.GetString(1).Trim();
            var item = reader.GetString(2).Trim();
            // Vendor "A" with item "" gives "A", "" with "B" gives "B", and both give "A · B";
            // empty parts never leave a stray separator.
            var text = item.Length == 0 ? vendor : vendor.Length == 0 ? item : vendor + " · " + item;
            var id = reader.GetInt64(0);
            // If more than one row carries the same id, texts are joined with " / " in paid_at
            // order, for example "A · B / C".
            map[id] = map.TryGetValue(id, out var prev) ? prev + " / " + text : text;
        }

        return map;
    }

    // ----- 입출금 현황: 은행 입출금 ⇄ 장부 연결 + 고정지출 -----
    private void EnsureCashFlowSchema(SqliteConnection db)
    {
        // Runs the create statements at most once per instance; the flag is set only after
        // ExecuteSchema returns, so a failure lets the next call retry.
        if (_cashFlowReady) return;
        using (var cmd = db.CreateCommand())
        {
            // bank_id is the primary key of bank_links, so each bank entry has at most one link.
            // fixed_expenses stores dates as text and amount as real.
            cmd.CommandText = "create table if not exists bank_links (\r\n" +
                "    bank_id integer primary key,\r\n" +
                "    ref_kind text not null,\r\n" +
                "    ref_id integer not null default 0,\r\n" +
                "    linked_at text not null default current_timestamp\r\n" +
                ");\r\n" +
                "create index if not exists ix_bank_links_ref on bank_links(ref_kind, ref_id);\r\n" +
                "create table if not exists fixed_expenses (\r\n" +
                "    id integer primary key autoincrement,\r\n" +
                "    name text not null default '',\r\n" +
                "    category text not null default '',\r\n" +
                "    amount real not null default 0,\r\n" +
                "    day integer not null default 1,\r\n" +
                "    start_date text not null default '',\r\n" +
                "    end_date text not null default '',\r\n" +
                "    is_active integer not null default 1,\r\n" +
                "    memo text not null default ''\r\n" +
                ");";
            ExecuteSchema(db, cmd.CommandText);
        }
        _cashFlowReady = true;
    }

    public List<BankLink> GetBankLinks()
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select bank_id, ref_kind, ref_id from bank_links";
        using var r = cmd.ExecuteReader();
        var list = new List<BankLink>();
        while (r.Read()) list.Add(new BankLink(r.GetInt64(0), r.GetString(1), r.GetInt64(2)));
        return list;
    }

    public void SetBankLink(long bankId, string refKind, long refId)
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        // This is an upsert on bank_id: linking an already linked bank entry replaces its kind and
        // target and refreshes linked_at.
        cmd.CommandText = "insert into bank_links(bank_id, ref_kind, ref_id) values(@b, @k, @r)\r\n" +
            "on conflict(bank_id) do update set ref_kind=@k, ref_id=@r, linked_at=current_timestamp";
        AddParam(cmd, "@b", bankId);
        AddParam(cmd, "@k", refKind);
        AddParam(cmd, "@r", refId);
        cmd.ExecuteNonQuery();
        // BumpDataVersion is called after every cash-flow write in this file: link set, link
        // removed, and fixed expense saved or deleted.
        BumpDataVersion();
    }

    public void RemoveBankLink(long bankId)
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from bank_links where bank_id=@b";
        AddParam(cmd, "@b", bankId);
        // Deleting a bank id that has no link changes nothing, but the version is still bumped.
        cmd.ExecuteNonQuery();
        BumpDataVersion();
    }

    public List<FixedExpense> GetFixedExpenses()
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        // Sorted by day of month, then by name.
        cmd.CommandText = "select id, name, category, amount, day, start_date, end_date, is_active, memo from fixed_expenses order by day, name";
        using var r = cmd.ExecuteReader();
        var list = new List<FixedExpense>();
        while (r.Read())
            list.Add(new FixedExpense(r.GetInt64(0), r.GetString(1), r.GetString(2), Dec(r.GetValue(3)),
                r.GetInt32(4), r.GetString(5), r.GetString(6), r.GetInt32(7) == 1, r.GetString(8)));
        return list;
    }

    public long SaveFixedExpense(FixedExpense f)
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        // Id 0 inserts and returns last_insert_rowid(). Any other id updates that row and echoes
        // @id back through the trailing select. Because of this, updating an id that does not
        // exist still returns that id.
        cmd.CommandText = f.Id == 0
            ? "insert into fixed_expenses(name, category, amount, day, start_date, end_date, is_active, memo)\r\n" +
                "values(@n, @c, @a, @d, @s, @e, @act, @m); select last_insert_rowid();"
            : "update fixed_expenses set name=@n, category=@c, amount=@a, day=@d, start_date=@s, end_date=@e, is_active=@act, memo=@m where id=@id;\r\n" +
                "select @id;";
        AddParam(cmd, "@id", f.Id);
        AddParam(cmd, "@n", f.Name.Trim());
        AddParam(cmd, "@c", f.Category.Trim());
        AddParam(cmd, "@a", f.Amount);
        // The day is clamped into 1–31: 0 is stored as 1 and 40 as 31. Month length is not checked
        // here.
        AddParam(cmd, "@d", Math.Clamp(f.Day, 1, 31));
        AddParam(cmd, "@s", f.StartDate.Trim());
        AddParam(cmd, "@e", f.EndDate.Trim());
        AddParam(cmd, "@act", f.IsActive ? 1 : 0);
        AddParam(cmd, "@m", f.Memo.Trim());
        // ExecuteScalar takes the value from the trailing select, since the insert or update
        // statement returns no rows.
        var id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        BumpDataVersion();
        return id;
    }

    public void DeleteFixedExpense(long id)
    {
        using var db = Open();
        EnsureCashFlowSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from fixed_expenses where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
        BumpDataVersion();
    }
    // ----- 거래처 정리: 거래처별 장부·출고 실제 사용 -----
    public Dictionary<long, (string Last, int Count)> CleanupPartnerUsage()
    {
        using var db = Open();
        var map = new Dictionary<long, (string Last, int Count)>();
        void Merge(string sql)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = sql;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var id = r.GetInt64(0);
                // A partner whose max date is null takes "" for Last, which any real date outranks
                // in the comparison below.
                var last = r.IsDBNull(1) ? "" : r.GetString(1);
                var count = r.GetInt32(2);
                var prev = map.GetValueOrDefault(id, (Last: "", Count: 0));
                map[id] = (string.CompareOrdinal(last, prev.Last) > 0 ? last : prev.Last, prev.Count + count);
            }
        }
        Merge("select partner_id, max(tx_date), count(*) from transactions group by partner_id");
        Merge("select partner_id, max(pay_date), count(*) from payments group by partner_id");
        return map;
    }

    /// <summary>
    /// The result is memoized by AggMemo under the key cleanup_product_usage; the stamp passed to
    /// it combines the products stamp and the ledger stamp.
    /// </summary>
    public IReadOnlyDictionary<long, (string Last, int Count)> CleanupProductUsage() =>
        AggMemo("cleanup_product_usage", $"{AggProductsStamp()}|{AggLedgerStamp()}", () =>
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // The cross join with an on clause acts as an inner join. Item rows with a null
            // product_id are skipped.
            cmd.CommandText = "select ti.product_id, max(t.tx_date), count(*)\r\n" +
                "from transactions t\r\n" +
                "cross join transaction_items ti on ti.transaction_id = t.id\r\n" +
                "where ti.product_id is not null\r\n" +
                "group by ti.product_id";
            using var r = cmd.ExecuteReader();
            var map = new Dictionary<long, (string Last, int Count)>();
            while (r.Read())
                map[r.GetInt64(0)] = (r.GetString(1), r.GetInt32(2));
            return map;
        });

    public Dictionary<long, string> CleanupCreatedDates(bool products)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Keeps only the first ten characters of created_at, the date part; a null created_at
        // becomes "".
        cmd.CommandText = products
            ? "select id, substr(coalesce(created_at, ''), 1, 10) from products"
            : "select id, substr(coalesce(created_at, ''), 1, 10) from partners";
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<long, string>();
        while (r.Read()) map[r.GetInt64(0)] = r.IsDBNull(1) ? "" : r.GetString(1);
        return map;
    }

    public HashSet<long> CleanupImportedIds(bool products)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Partners are matched through imported masters of entity 'store' or 'supplier', and
        // products through 'product'.
        cmd.CommandText = products
            ? "select distinct local_id from import_master_refs where entity = 'product' and local_id is not null"
            : "select distinct local_id from import_master_refs where entity in ('store', 'supplier') and local_id is not null";
        using var r = cmd.ExecuteReader();
        var set = new HashSet<long>();
        while (r.Read()) set.Add(r.GetInt64(0));
        return set;
    }

    /// <summary>
    /// Each dictionary maps a partner id, or a trimmed name, to the number of rows that refer to
    /// it. Pos only records whether a mapping exists.
    /// </summary>
    public sealed class CleanupPartnerLinks
    {
        public Dictionary<long, int> Prices { get; } = [];
        public Dictionary<long, int> Invoices { get; } = [];
        public Dictionary<string, int> InvoicesByName { get; } = []; // partner_id 없는 세금계산서(이름만)
        public Dictionary<long, int> PassReports { get; } = [];
        public HashSet<long> Pos { get; } = [];
        public Dictionary<long, int> Drafts { get; } = [];
        public Dictionary<string, int> OrdersByName { get; } = []; // 출고는 이름으로 묶여 있어 별도
    }

    /// <summary>
    /// Has the same shape as CleanupPartnerLinks, keyed by product id, with delivery orders counted
    /// by product name.
    /// </summary>
    public sealed class CleanupProductLinks
    {
        public Dictionary<long, int> Prices { get; } = [];
        public Dictionary<long, int> Aliases { get; } = [];
        public Dictionary<long, int> Barcodes { get; } = [];
        public HashSet<long> Pos { get; } = [];
        public Dictionary<string, int> OrdersByName { get; } = [];
    }

    public CleanupPartnerLinks CleanupPartnerLinkCounts()
    {
        using var db = Open();
        var links = new CleanupPartnerLinks();
        ReadCounts(db, "select partner_id, count(*) from partner_prices group by partner_id", links.Prices);
        ReadCounts(db, "select partner_id, count(*) from tax_invoices where partner_id > 0 group by partner_id", links.Invoices);
        // Tax invoices with partner_id 0 have no id link, so they are counted by trimmed
        // partner_name; blank names are dropped.
        ReadNameCounts(db, "select trim(partner_name), count(*) from tax_invoices where partner_id = 0 and trim(partner_name) <> '' group by trim(partner_name)", links.InvoicesByName);
        ReadCounts(db, "select partner_id, count(*) from pass_reports where partner_id > 0 group by partner_id", links.PassReports);
        ReadCounts(db, "select partner_id, count(*) from draft_transactions where partner_id > 0 group by partner_id", links.Drafts);
        var posLinks = new Dictionary<long, int>();
        // The constant 1 fills the count column because only the presence of a POS mapping
        // matters; the keys are then copied into Pos.
        ReadCounts(db, "select partner_id, 1 from pos_partner_map", posLinks);
        links.Pos.UnionWith(posLinks.Keys);
        // Only delivery orders with is_printed = 0 count, grouped by trimmed store name.
        ReadNameCounts(db, "select trim(store_name), count(*) from delivery_orders where is_printed = 0 group by trim(store_name)", links.OrdersByName);
        return links;
    }

    public CleanupProductLinks CleanupProductLinkCounts()
    {
        using var db = Open();
        var links = new CleanupProductLinks();
        // partner_prices rows with product_id 0 or below are left out of the product counts.
        ReadCounts(db, "select product_id, count(*) from partner_prices where product_id > 0 group by product_id", links.Prices);
        ReadCounts(db, "select product_id, count(*) from vendor_item_aliases group by product_id", links.Aliases);
        ReadCounts(db, "select product_id, count(*) from product_barcodes group by product_id", links.Barcodes);
        var posLinks = new Dictionary<long, int>();
        ReadCounts(db, "select product_id, 1 from pos_item_map", posLinks);
        links.Pos.UnionWith(posLinks.Keys);
        // Product delivery orders are matched by trimmed product_name in the same way as the
        // partner store names.
        ReadNameCounts(db, "select trim(product_name), count(*) from delivery_orders where is_printed = 0 group by trim(product_name)", links.OrdersByName);
        return links;
    }

    /// <summary>
    /// Rows with a null key are skipped. A later row with the same key overwrites the earlier
    /// count.
    /// </summary>
    private static void ReadCounts(SqliteConnection db, string sql, Dictionary<long, int> into)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(0)) into[r.GetInt64(0)] = r.GetInt32(1);
    }

    // 이름 키로 모이는 건수(출고한 거래처/품목) — 동명 재사용 때문에 이름으로 판정하는 연결들
    private static void ReadNameCounts(SqliteConnection db, string sql, Dictionary<string, int> into)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (!r.IsDBNull(0)) into[r.GetString(0)] = r.GetInt32(1);
    }

    /// <summary>
    /// Deactivates the given partners and returns how many actually changed. An empty list returns
    /// 0 without opening the database.
    /// </summary>
    public int CleanupDeactivatePartners(IReadOnlyCollection<long> ids, string reason)
    {
        AppMode.EnsureWritable();
        if (ids.Count == 0) return 0;
        using var db = Open();
        using var tx = db.BeginTransaction();
        var names = new List<string>();
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            // returning name yields a row only when is_active really flips, so ids that are
            // already inactive or missing add no name and are not counted.
            cmd.CommandText = "update partners set is_active = 0 where id = @id and is_active <> 0 returning name";
            // A single parameter is reused across the loop. Distinct ids keep a partner from being
            // handled twice.
            var p = cmd.Parameters.Add("@id", SqliteType.Integer);
            foreach (var id in ids.Distinct())
            {
                p.Value = id;
                if (cmd.ExecuteScalar() is string n) names.Add(n);
            }
        }
        // One activity entry records the count, the reason, a sample of names and the full
        // newline-joined list. It is written inside the same transaction, so the log and the
        // deactivation commit together.
        if (names.Count > 0)
            LogActivityIn(db, tx, "거래처", "거래처 정리", $"정리 검토: 거래처 {names.Count:N0}곳 무효({reason}) — {NameSample(names)}", "", 0, null, string.Join("\n", names));
        tx.Commit();
        // The returned count equals the number of names collected, not the number of ids passed
        // in.
        return names.Count;
    }

}
