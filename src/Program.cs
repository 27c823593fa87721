/*
 * Reads and writes the SQLite data behind the POS link: POS item barcodes, supplier cards,
 * barcode-to-product rows, partner and group mappings, logs of sent transactions, and saved
 * transaction drafts. Every public method opens its own connection through Open, runs
 * parameterised SQL and disposes the connection before it returns, so no connection is shared
 * between calls. The bulk writes run all their statements in one transaction that commits only
 * after the loop, so an exception part-way through leaves none of that batch written. Barcode
 * lookups combine the product_barcodes table with the older pos_item_map cache, and two private
 * migrations move old schemas and cached matches into product_barcodes.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    public HashSet<string> GetPosBarcodes()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select barcode from pos_items";
        // The set uses ordinal comparison, so membership checks are exact and case-sensitive.
        var result = new HashSet<string>(StringComparer.Ordinal);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetString(0));
        return result;
    }

    public int CountPosItems()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from pos_items";
        // count(*) always returns one row, so the scalar is never missing on an existing table.
        return Int(cmd.ExecuteScalar());
    }

    /// <summary>POS 거래처(판매자)만 교체(재)등록. 같은 sup_code는 새 값으로 덮어씀. 반환: 등록 건수.</summary>
    /// <remarks>products(sup_code+prdt)와는 분리된 테이블 — 거래처 카드가 제품 코드와 충돌해도 각자 독립 관리된다.</remarks>
    public int ReplacePosSuppliers(IEnumerable<PosSupplier> suppliers)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();

        // Clearing and reinserting share one transaction, so readers never see an empty supplier
        // table unless the whole replace commits with no input.
        using (var clear = db.CreateCommand())
        {
            clear.Transaction = tx;
            clear.CommandText = "delete from pos_suppliers";
            clear.ExecuteNonQuery();
        }

        // One timestamp is taken before the loop, so every supplier written in this batch shares
        // the same synced_at value.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var count = 0;

        foreach (var s in suppliers)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // The table was just emptied, so the upsert only fires when the input repeats a
            // sup_code; the later entry wins, and count still counts both.
            cmd.CommandText = """
                insert into pos_suppliers(sup_code, name, biz_no, synced_at) values(@code, @name, @biz, @now)
                on conflict(sup_code) do update set name=excluded.name, biz_no=excluded.biz_no, synced_at=excluded.synced_at
                """;
            AddParam(cmd, "@code", s.SupCode);
            AddParam(cmd, "@name", s.Name.Trim());
            // The business number is stored as digits only, so two spellings of the same number
            // compare equal in later lookups.
            AddParam(cmd, "@biz", OnlyDigits(s.BizNo));
            AddParam(cmd, "@now", now);
            cmd.ExecuteNonQuery();
            // count is the number of input entries processed, not the number of distinct rows left
            // in the table.
            count++;
        }

        tx.Commit();
        return count;
    }

    /// <summary>제품(sup_code+prdt)이 아닌 거래처(sup_code)카드.</summary>
    public List<PosSupplier> GetPosSuppliers()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select sup_code, name, biz_no from pos_suppliers";
        using var reader = cmd.ExecuteReader();
        var list = new List<PosSupplier>();
        while (reader.Read())
            list.Add(new PosSupplier(reader.GetInt64(0), reader.GetString(1), reader.GetString(2)));
        return list;
    }

    /// <summary>숫자만 추출. 사업자번호 "123-45-67890"·"1234567890" 둘 다 같은 값으로 비교하기 위해.</summary>
    private static string OnlyDigits(string s) => new(
        (s ?? "").Select(UiHelpers.ToAsciiDigit).Where(c => char.IsAsciiDigit(c)).ToArray());
}

internal sealed partial class AppDb
{
    public Dictionary<long, string> GetPosItemMap()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select product_id, barcode from pos_item_map";
        var result = new Dictionary<long, string>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result[reader.GetInt64(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>제품에 붙은 바코드/상품코드 전부. 낱개·내부·묶음 구분 포함.</summary>
    public List<ProductBarcode> GetProductBarcodes(long productId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Rows come back sorted by kind and then by barcode, and the list is empty when the
        // product has no barcodes.
        cmd.CommandText = "select barcode, product_id, qty_per_scan, kind, source from product_barcodes where product_id=@pid order by kind, barcode";
        AddParam(cmd, "@pid", productId);
        var list = new List<ProductBarcode>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new ProductBarcode(
                reader.GetString(0), reader.GetInt64(1),
                Convert.ToDecimal(reader.GetDouble(2)), reader.GetString(3), reader.GetString(4)));
        return list;
    }
}

internal sealed partial class AppDb
{
    /// <summary>바코드 → 제품(바코드 표·POS 기초정보 승계 합산). 스캔 입력용.</summary>
    public ProductBarcode? FindBarcode(string barcode)
    {
        barcode = (barcode ?? "").Trim();
        // Trimmed inputs shorter than four characters are rejected without opening the database.
        if (barcode.Length < 4) return null;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Joining products with is_active = 1 hides barcodes of inactive products; ordering by
        // qty_per_scan picks the smallest pack first, so a code mapped to a single unit (1) and a
        // bundle (12) resolves to the single unit.
        cmd.CommandText = """
            select b.barcode, b.product_id, b.qty_per_scan, b.kind, b.source
            from product_barcodes b
            join products p on p.id = b.product_id and p.is_active = 1
            where b.barcode = @barcode
            order by b.qty_per_scan, b.product_id
            limit 1
            """;
        AddParam(cmd, "@barcode", barcode);
        using var reader = cmd.ExecuteReader();
        return reader.Read()
            ? new ProductBarcode(reader.GetString(0), reader.GetInt64(1), Convert.ToDecimal(reader.GetDouble(2)), reader.GetString(3), reader.GetString(4))
            : null;
    }

    /// <summary>같은 바코드가 낱개(1)와 번들(12)처럼 qty만 다른 후보로 여러 제품에 걸칠 때 전부.</summary>
    public List<ProductBarcode> FindBarcodeAll(string barcode)
    {
        barcode = (barcode ?? "").Trim();
        // Uses the same length rule as FindBarcode, so both lookups treat short input alike and
        // this one returns an empty list instead of null.
        if (barcode.Length < 4) return new List<ProductBarcode>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Same query as FindBarcode without the limit, so the first element here is the row
        // FindBarcode would return.
        cmd.CommandText = """
            select b.barcode, b.product_id, b.qty_per_scan, b.kind, b.source
            from product_barcodes b
            join products p on p.id = b.product_id and p.is_active = 1
            where b.barcode = @barcode
            order by b.qty_per_scan, b.product_id
            """;
        AddParam(cmd, "@barcode", barcode);
        var list = new List<ProductBarcode>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new ProductBarcode(reader.GetString(0), reader.GetInt64(1), Convert.ToDecimal(reader.GetDouble(2)), reader.GetString(3), reader.GetString(4)));
        return list;
    }

    /// <summary>제품 바코드 1건 직접 편집·추가(POS 후보 조회의 매핑 수정 기능).</summary>
    public void SaveProductBarcode(string barcode, long productId, decimal qtyPerScan, string kind, string source)
    {
        // Runs before any input is checked or any connection is opened.
        AppMode.EnsureWritable();
        barcode = (barcode ?? "").Trim();
        // A blank barcode or a non-positive product id makes the call a no-op instead of an error.
        if (barcode.Length == 0 || productId <= 0) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The conflict target is the (barcode, product_id) pair, so the same barcode can map to
        // several products and saving an existing pair updates it in place.
        cmd.CommandText = """
            insert into product_barcodes(barcode, product_id, qty_per_scan, kind, source, updated_at)
            values(@barcode, @pid, @qty, @kind, @src, @now)
            on conflict(barcode, product_id) do update set
                qty_per_scan=excluded.qty_per_scan, kind=excluded.kind,
                source=excluded.source, updated_at=excluded.updated_at
            """;
        AddParam(cmd, "@barcode", barcode);
        AddParam(cmd, "@pid", productId);
        // A zero or negative quantity is stored as 1, and the decimal is converted to double to
        // match the real column.
        AddParam(cmd, "@qty", (double)(qtyPerScan <= 0 ? 1 : qtyPerScan));
        // A blank kind falls back to the same literal that the migrated table uses as its column
        // default.
        AddParam(cmd, "@kind", string.IsNullOrWhiteSpace(kind) ? "낱개" : kind.Trim());
        AddParam(cmd, "@src", source ?? "");
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>바코드(+제품) 매핑 삭제. productId=0이면 그 바코드 전부.</summary>
    public void DeleteProductBarcode(string barcode, long productId = 0)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // productId is 0 by default, so calling with only a barcode removes every product mapping
        // for that code.
        cmd.CommandText = productId > 0
            ? "delete from product_barcodes where barcode=@barcode and product_id=@pid"
            : "delete from product_barcodes where barcode=@barcode";
        AddParam(cmd, "@barcode", (barcode ?? "").Trim());
        if (productId > 0) AddParam(cmd, "@pid", productId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>구 스키마(barcode PK 단일)는 (barcode, product_id) 복합 PK로 재생성 — 1바코드=1제품 제약 해제.</summary>
    private void MigrateBarcodeTableToComposite(SqliteConnection db)
    {
        using var info = db.CreateCommand();
        // The table's stored CREATE statement is read back from sqlite_master to decide whether it
        // already uses the composite key.
        info.CommandText = "select sql from sqlite_master where type='table' and name='product_barcodes'";
        var sql = info.ExecuteScalar() as string ?? "";
        // An empty result means the table does not exist yet, and a match on the composite key
        // text means it was already migrated; either way nothing is done.
        if (sql.Length == 0 || sql.Contains("primary key (barcode, product_id)", StringComparison.OrdinalIgnoreCase)) return;
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The copy, the drop and the rename run in one transaction, so a failure before Commit
        // leaves the original table in place.
        cmd.CommandText = """
            create table if not exists product_barcodes_v2 (
                barcode text not null,
                product_id integer not null,
                qty_per_scan real not null default 1,
                kind text not null default '낱개',
                source text not null default '',
                updated_at text not null default '',
                primary key (barcode, product_id)
            );
            insert or ignore into product_barcodes_v2(barcode, product_id, qty_per_scan, kind, source, updated_at)
                select barcode, product_id, qty_per_scan, kind, source, updated_at from product_barcodes;
            drop table product_barcodes;
            alter table product_barcodes_v2 rename to product_barcodes;
            create index if not exists ix_product_barcodes_product on product_barcodes(product_id);
            create index if not exists ix_product_barcodes_code on product_barcodes(barcode);
            """;
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>구버전에 이미 쌓인 pos_item_map(성공 매칭 캐시)도 바코드표에 승계(이미 있으면 유지).</summary>
    private void MigrateBarcodesFromPosMap(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        // Blank or whitespace-only barcodes are skipped, and each cached match is copied as a
        // single-unit row marked with its own source text.
        cmd.CommandText = """
            insert or ignore into product_barcodes(barcode, product_id, qty_per_scan, kind, source, updated_at)
            select m.barcode, m.product_id, 1, '낱개', 'pos_item_map 승계', @now
            from pos_item_map m
            where trim(m.barcode) <> ''
            """;
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>바코드표 + POS 기초정보 승계(pos_item_map) 합산 — 바코드로 활성 제품 id 조회.</summary>
    public long FindProductIdByBarcode(string barcode)
    {
        barcode = (barcode ?? "").Trim();
        // A trimmed barcode under eight characters returns 0 without a query, which is stricter
        // than the four-character rule in FindBarcode.
        if (barcode.Length < 8) return 0; // 8자리 미만이면 식별자 미적용
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The pri column ranks product_barcodes rows (0) ahead of pos_item_map rows (1), so the
        // cache is used only when the barcode table has no active match.
        cmd.CommandText = """
            select product_id from (
                select b.product_id, 0 as pri from product_barcodes b
                    join products p on p.id = b.product_id and p.is_active = 1 where b.barcode = @barcode
                union all
                select m.product_id, 1 as pri from pos_item_map m
                    join products p on p.id = m.product_id and p.is_active = 1 where m.barcode = @barcode
            ) order by pri limit 1
            """;
        AddParam(cmd, "@barcode", barcode);
        var v = cmd.ExecuteScalar();
        // No matching row gives a null scalar, which is returned as 0, so 0 means not found.
        return v is null or DBNull ? 0 : Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    public void SavePosItemMap(long productId, string barcode, string matchedBy)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // product_id is the conflict target, so each product keeps one cached barcode and saving
        // again replaces it.
        cmd.CommandText = """
            insert into pos_item_map(product_id, barcode, matched_by, updated_at)
            values(@pid, @barcode, @by, @now)
            on conflict(product_id) do update set barcode=excluded.barcode, matched_by=excluded.matched_by, updated_at=excluded.updated_at
            """;
        AddParam(cmd, "@pid", productId);
        AddParam(cmd, "@barcode", barcode.Trim());
        AddParam(cmd, "@by", matchedBy);
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>일괄 매핑 저장 — 연결(연동) 중 전수 채움이 행마다 열기·닫기 하지 않도록 한 트랜잭션으로 묶음.</summary>
    public int SavePosItemMaps(IEnumerable<(long ProductId, string Barcode)> pairs, string matchedBy)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // The command and its SQL are prepared once and reused for each pair, with only the
        // parameters swapped.
        cmd.CommandText = """
            insert into pos_item_map(product_id, barcode, matched_by, updated_at)
            values(@pid, @barcode, @by, @now)
            on conflict(product_id) do update set barcode=excluded.barcode, matched_by=excluded.matched_by, updated_at=excluded.updated_at
            """;
        // All rows in the batch get the same updated_at value.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        var saved = 0;
        foreach (var (productId, barcodeRaw) in pairs)
        {
            var barcode = (barcodeRaw ?? "").Trim();
            // Pairs with a non-positive product id or a blank barcode are skipped and not counted.
            if (productId <= 0 || barcode.Length == 0) continue;
            // The parameters from the previous row are removed before new ones are added, because
            // adding the same names twice would leave duplicate parameters on the reused command.
            cmd.Parameters.Clear();
            AddParam(cmd, "@pid", productId);
            AddParam(cmd, "@barcode", barcode);
            AddParam(cmd, "@by", matchedBy);
            AddParam(cmd, "@now", now);
            cmd.ExecuteNonQuery();
            // A product that appears twice in the input is upserted twice and counted twice.
            saved++;
        }
        tx.Commit();
        return saved;
    }

    public void DeletePosItemMap(long productId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from pos_item_map where product_id=@pid";
        AddParam(cmd, "@pid", productId);
        cmd.ExecuteNonQuery();
    }

    public int DeletePosItemMaps(IEnumerable<long> productIds)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "delete from pos_item_map where product_id=@pid";
        var total = 0;
        foreach (var productId in productIds)
        {
            cmd.Parameters.Clear();
            AddParam(cmd, "@pid", productId);
            // Because product_id is unique in pos_item_map, each id removes at most one row, so
            // the total is the number of products that actually had a mapping.
            total += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return total;
    }

    /// <summary>
    /// 프로그램 거래처(partner_id) ↔ POS 거래처(sup_code) 영속 매핑.
    /// </summary>
    public Dictionary<long, long> GetPosPartnerMap()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select partner_id, sup_code from pos_partner_map";
        var result = new Dictionary<long, long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result[reader.GetInt64(0)] = reader.GetInt64(1);
        return result;
    }

    public void SavePosPartnerMap(long partnerId, long supCode, string matchedBy)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            insert into pos_partner_map(partner_id, sup_code, matched_by, updated_at)
            values(@pid, @sup, @by, @now)
            on conflict(partner_id) do update set sup_code=excluded.sup_code, matched_by=excluded.matched_by, updated_at=excluded.updated_at
            """;
        AddParam(cmd, "@pid", partnerId);
        AddParam(cmd, "@sup", supCode);
        AddParam(cmd, "@by", matchedBy);
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public Dictionary<string, string> GetPosGroupMap()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select group_key, barcode from pos_group_map";
        // Keys are compared without case, so two stored keys that differ only in case collapse
        // into one entry and the last row read wins.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result[reader.GetString(0)] = reader.GetString(1);
        return result;
    }

    public void SavePosGroupMap(string groupKey, string barcode)
    {
        var key = (groupKey ?? "").Trim();
        // A blank or whitespace-only group key is ignored, and the key is trimmed before it is
        // stored.
        if (key.Length == 0) return;
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            insert into pos_group_map(group_key, barcode, updated_at) values(@key, @barcode, @now)
            on conflict(group_key) do update set barcode=excluded.barcode, updated_at=excluded.updated_at
            """;
        AddParam(cmd, "@key", key);
        AddParam(cmd, "@barcode", (barcode ?? "").Trim());
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    public void DeletePosGroupMap(string groupKey)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from pos_group_map where group_key=@key";
        // The key is trimmed the same way as in SavePosGroupMap, so a delete matches what was
        // saved.
        AddParam(cmd, "@key", (groupKey ?? "").Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// POS 단품으로 전송된 판매거래 id 전체(pos_sent_logs).
    /// </summary>
    public HashSet<long> GetPosSentTransactionIds()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // distinct is needed because SavePosSentLog appends a new row for each send, so one
        // transaction can have several log rows.
        cmd.CommandText = "select distinct transaction_id from pos_sent_logs";
        var result = new HashSet<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            result.Add(reader.GetInt64(0));
        return result;
    }

    public void SavePosSentLog(long transactionId, long supCode, int lineCount, decimal totalAmount, long seqFrom, long seqTo)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // This is a plain insert without conflict handling, so each call adds a row even for a
        // transaction already logged.
        cmd.CommandText = """
            insert into pos_sent_logs(transaction_id, sup_code, line_count, total_amount, seq_from, seq_to, sent_at)
            values(@tx, @sup, @lines, @total, @from, @to, @now)
            """;
        AddParam(cmd, "@tx", transactionId);
        AddParam(cmd, "@sup", supCode);
        AddParam(cmd, "@lines", lineCount);
        AddParam(cmd, "@total", totalAmount);
        AddParam(cmd, "@from", seqFrom);
        AddParam(cmd, "@to", seqTo);
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>draftId=0이면 신규 INSERT 후 새 id 반환, 그 외엔 해당 draft UPDATE 후 같은 id 반환.</summary>
    public long SaveDraftTransaction(TransactionDraft draft, long draftId = 0)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        using var cmd = db.CreateCommand();
        var json = JsonSerializer.Serialize(draft.Lines);
        // Any positive id takes the update branch; zero or a negative id inserts a new draft.
        if (draftId > 0)
        {
            // The trailing select @id lets ExecuteScalar return the id in both branches.
            cmd.CommandText = """
                update draft_transactions
                set tx_date=@date, kind=@kind, partner_id=@partner_id, partner_name=@partner_name,
                    memo=@memo, items_json=@items, updated_at=@now
                where id=@id;
                select @id;
                """;
            AddParam(cmd, "@id", draftId);
        }
        else
        {
            // last_insert_rowid runs on the same connection in the same command, so it returns the
            // id of the row inserted just above.
            cmd.CommandText = """
                insert into draft_transactions(tx_date, kind, partner_id, partner_name, memo, items_json, updated_at)
                values(@date, @kind, @partner_id, @partner_name, @memo, @items, @now);
                select last_insert_rowid();
                """;
        }
        AddParam(cmd, "@date", draft.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        // The kind is stored by its enum name, which GetDraftTransaction parses back.
        AddParam(cmd, "@kind", draft.Kind.ToString());
        AddParam(cmd, "@partner_id", draft.PartnerId);
        AddParam(cmd, "@partner_name", draft.PartnerName);
        AddParam(cmd, "@memo", draft.Memo);
        AddParam(cmd, "@items", json);
        AddParam(cmd, "@now", DateTime.Now.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        var savedId = Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        // The last argument tells the logger whether this save created a new draft, using the same
        // draftId test as the branch above.
        LogDraftSaved(db, savedId, draft, draftId <= 0);
        return savedId;
    }

    public TransactionDraft? GetDraftTransaction(long draftId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, tx_date, kind, partner_id, partner_name, memo, items_json from draft_transactions where id=@id";
        AddParam(cmd, "@id", draftId);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        // Lines are stored as a JSON array in items_json and restored through ParseDraftLines.
        var lines = ParseDraftLines(reader.GetString(6));
        return new TransactionDraft(
            reader.GetInt64(0),
            DateTime.Parse(reader.GetString(1), System.Globalization.CultureInfo.InvariantCulture),
            Enum.TryParse<TransactionKind>(reader.GetString(2), out var k) ? k : default,
            reader.GetInt64(3),
            reader.GetString(4),
            reader.GetString(5),
            lines);
    }

    private static List<TransactionLine> ParseDraftLines(string json)
    {
        // A blank column gives an empty line list.
        if (string.IsNullOrWhiteSpace(json)) return [];
        try
        {
            // The JSON text null deserialises to null and is also turned into an empty list.
            return JsonSerializer.Deserialize<List<TransactionLine>>(json) ?? [];
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty draft instead of an exception, so a damaged row can
            // still be opened.
            return [];
        }
    }
}
