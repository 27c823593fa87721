/*
 * Keeps the label printer's stores, items, orders and print history in label_-prefixed tables
 * inside the same SQLite database as the rest of AppDb. Almost every method gets its connection
 * from OpenLabel, which runs EnsureLabelSchema until the _labelSchemaReady flag is set, so the
 * tables and later columns exist before any query runs. Orders and print rows refer to stores and
 * items by name text, not by id. For that reason, saving a renamed store or item also rewrites
 * those name columns, along with the board column setting. Items linked to a ledger product
 * through product_id follow that product's edits via SyncLabelItemsFromProduct, which records a
 * JSON hold on an item when a name clash blocks the save.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>라벨기 전용 데이터 (납품처·품목·주문·메모·인쇄 이력). 바로장부 코어 테이블은 건드리지 않는다.
/// 같은 DB에 label_ 접두 테이블을 추가하는 방식.</summary>
internal sealed partial class AppDb
{
    /// <summary>
    /// Creates the label tables and indexes, then adds any later text columns that are missing. The
    /// ready flag is set only after every column check passes, so an exception leaves it false and
    /// the next OpenLabel runs the whole check again.
    /// </summary>
    private void EnsureLabelSchema(SqliteConnection db)
    {
        if (_labelSchemaReady) return;
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
            create table if not exists label_stores (
                id integer primary key autoincrement,
                name text not null,
                label_text text not null default '',
                partner_id integer not null default 0,
                is_active integer not null default 1,
                sort integer not null default 0
            );
            create table if not exists label_items (
                id integer primary key autoincrement,
                name text not null,
                spec text not null default '',
                origin text not null default '',
                stock text not null default '',
                product_id integer not null default 0,
                is_active integer not null default 1,
                sort integer not null default 0
            );
            create table if not exists label_orders (
                id integer primary key autoincrement,
                date text not null,
                store text not null,
                item text not null,
                qty integer not null default 0,
                time text not null default ''
            );
            create index if not exists ix_label_orders_date on label_orders(date);
            create table if not exists label_notes (
                date text primary key,
                content text not null default ''
            );
            create table if not exists label_prints (
                id integer primary key autoincrement,
                date text not null,
                store text not null,
                pages integer not null default 0,
                at text not null default ''
            );
            create index if not exists ix_label_prints_date on label_prints(date);
            """;
        // Every statement uses "if not exists", so running this again against an existing database
        // changes nothing.
        ExecuteSchema(db, cmd.CommandText);
        // 나중에 추가된 열: 없으면 text 열로 추가한다(기존 행은 '' = 미사용).
        foreach (var (tbl, col) in new[]
        {
            ("label_stores", "hq_key"), ("label_items", "hq_key"), ("label_orders", "hq_key"),
            ("label_orders", "source"), ("label_items", "alias"),
            ("label_items", "no_label"), ("label_items", "sync_hold"),
        })
        {
            using var pragma = db.CreateCommand();
            pragma.CommandText = $"select count(*) from pragma_table_info('{tbl}') where name='{col}'";
            if (Convert.ToInt64(pragma.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                // When SchemaWritesAllowed reports false for this connection, a missing column
                // raises SubSchemaMissing named as table.column instead of being added.
                if (!SchemaWritesAllowed(db)) throw SubSchemaMissing($"{tbl}.{col}");
                using var add = db.CreateCommand();
                // All late columns are text not null default '', so older rows read as '' and
                // GetString never sees null. no_label uses "1" for set, and sync_hold holds JSON.
                add.CommandText = $"alter table {tbl} add column {col} text not null default ''";
                add.ExecuteNonQuery();
            }
        }
        _labelSchemaReady = true;
    }

    private SqliteConnection OpenLabel()
    {
        // Callers own the returned connection and dispose it through their using statements.
        var db = Open();
        EnsureLabelSchema(db);
        return db;
    }

    // ---------- 납품처 ----------
    public List<LabelStore> GetLabelStores(bool activeOnly = false)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // Ordering by sort and then id keeps rows whose sort values tie (for example, all 0) in
        // insertion order.
        cmd.CommandText = "select id, name, label_text, partner_id, is_active, sort from label_stores" +
                          (activeOnly ? " where is_active=1" : "") + " order by sort, id";
        using var rd = cmd.ExecuteReader();
        var list = new List<LabelStore>();
        while (rd.Read())
            list.Add(new LabelStore(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetInt64(3),
                                    rd.GetInt64(4) == 1, (int)rd.GetInt64(5)));
        return list;
    }

    /// <summary>
    /// An Id of 0 or less inserts a new row; a positive Id updates that row. Returns the row id
    /// either way.
    /// </summary>
    public long SaveLabelStore(LabelStore s)
    {
        // 납품처 명칭 중복 방어: 다른 행이 같은 이름을 쓰면 거부.
        var existing = GetLabelStores();
        // The name check runs over all stores, including inactive ones, and compares the trimmed
        // new name by exact ordinal equality.
        if (existing.Any(o => o.Id != s.Id && o.Name == s.Name.Trim()))
            throw new LabelDuplicateException($"'{s.Name.Trim()}' 납품처가 이미 있습니다.");
        // 이름을 바꾸면 기존 주문·인쇄 이력의 이름도 옮겨준다(이력 고아 방지).
        var old = existing.FirstOrDefault(o => o.Id == s.Id)?.Name;
        using var db = OpenLabel();
        // History is renamed only for an existing row whose stored name differs from the trimmed
        // new one. A brand-new store or an unchanged name skips this step.
        if (s.Id > 0 && old is not null && old != s.Name.Trim())
        {
            using var rcmd = db.CreateCommand();
            // Both tables hold the store by name, so one parameter pair moves every order and
            // print row at once.
            rcmd.CommandText = "update label_orders set store=@n where store=@o; " +
                               "update label_prints set store=@n where store=@o";
            AddParam(rcmd, "@n", s.Name.Trim());
            AddParam(rcmd, "@o", old);
            rcmd.ExecuteNonQuery();
            // 라벨양식 보드판 컬럼 키(label.board.cols)도 이름을 옮겨준다(컬럼 끊김 방지).
            RenameBoardColumn(old, s.Name.Trim());
        }
        using var cmd = db.CreateCommand();
        if (s.Id > 0)
        {
            cmd.CommandText = "update label_stores set name=@n, label_text=@l, partner_id=@p, is_active=@a, sort=@s where id=@id";
            AddParam(cmd, "@id", s.Id);
        }
        else
        {
            // A positive Sort is kept as given; otherwise the row goes last. Existing sorts 1, 2
            // and 5 give 6, and an empty table gives coalesce(null, 0) + 1 = 1.
            cmd.CommandText = "insert into label_stores(name, label_text, partner_id, is_active, sort) " +
                              "values(@n, @l, @p, @a, case when @s > 0 then @s else (select coalesce(max(sort), 0) + 1 from label_stores) end); " +
                              "select last_insert_rowid();";
        }
        AddParam(cmd, "@n", s.Name.Trim());
        AddParam(cmd, "@l", s.LabelText.Trim());
        AddParam(cmd, "@p", s.PartnerId);
        AddParam(cmd, "@a", s.IsActive ? 1 : 0);
        AddParam(cmd, "@s", s.Sort);
        // The update path returns the given Id without checking that any row matched.
        if (s.Id > 0) { cmd.ExecuteNonQuery(); return s.Id; }
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    // 납품처 이름 변경 시 라벨양식 보드판 열 키(label.board.cols)도 옮긴다.
    private void RenameBoardColumn(string oldName, string newName)
    {
        // The setting holds a JSON array of store names. An empty setting means there is nothing
        // to rename.
        string raw = GetSetting("label.board.cols", "");
        if (raw.Length == 0) return;
        try
        {
            var cols = System.Text.Json.JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>();
            if (!cols.Contains(oldName)) return;
            // Every occurrence of the old name is replaced, and the order of the columns is kept.
            var next = cols.Select(c => c == oldName ? newName : c).ToList();
            SaveSetting("label.board.cols", System.Text.Json.JsonSerializer.Serialize(next,
                new System.Text.Json.JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        catch (System.Text.Json.JsonException) { }
    }

    public void DeleteLabelStore(long id)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from label_stores where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- 품목 ----------
    public List<LabelItem> GetLabelItems(bool activeOnly = false)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // alias, no_label and sync_hold are late text columns. no_label becomes true only for the
        // exact string "1".
        cmd.CommandText = "select id, name, spec, origin, stock, product_id, is_active, sort, alias, no_label, sync_hold" +
                          " from label_items" + (activeOnly ? " where is_active=1" : "") + " order by sort, id";
        using var rd = cmd.ExecuteReader();
        var list = new List<LabelItem>();
        while (rd.Read())
            list.Add(new LabelItem(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetString(3), rd.GetString(4),
                                   rd.GetInt64(5), rd.GetInt64(6) == 1, (int)rd.GetInt64(7), rd.GetString(8),
                                   rd.GetString(9) == "1", rd.GetString(10)));
        return list;
    }

    /// <summary>상품 연동: 장부 상품에 연결(product_id)된 라벨 품목이 장부 값을 따른다.
    /// 본사 연결키(hq_key)가 있는 행은 연동에서 제외한다. 표시명(alias)은 개별값이라 연동하지 않는다.
    /// 예전 값과 일치하는 필드만 바꾸고, 이름 충돌로 저장하지 못하면 사유를 남겨 보류한다.</summary>
    internal int SyncLabelItemsFromProduct(Product old, Product now)
    {
        // LabelTablesExist opens a plain connection, so a database that never used labels gets no
        // label tables from this check.
        if (old.Id <= 0 || !LabelTablesExist()) return 0;
        // Items that carry an hq_key are left out of product sync. GetLabelHqKeys maps key to id,
        // so the set is built from the dictionary values.
        var fromHq = GetLabelHqKeys("label_items").Values.ToHashSet();
        int n = 0;
        // The list is reset on every call, so after a call it holds only the holds recorded during
        // that run.
        LastLabelSyncHolds.Clear();
        // Only items linked to the old product id are considered.
        foreach (var it in GetLabelItems().Where(i => i.ProductId == old.Id && !fromHq.Contains(i.Id)))
        {
            // 보류 기록이 있으면 그때의 이전 값으로 비교한다.
            var hold = LabelSyncHold.Parse(it.SyncHold);
            // A hold with a non-empty FromName replaces the old product values with the values
            // saved when the hold was made. This lets a later product edit still match an item
            // that fell behind.
            string oN = hold?.FromName is { Length: > 0 } hn ? hn : old.Name.Trim(),
                   oS = hold?.FromName is { Length: > 0 } ? hold.FromSpec : old.Spec.Trim(),
                   oO = hold?.FromName is { Length: > 0 } ? hold.FromOrigin : old.Origin.Trim();
            // Each field follows the product only if the item still equals the old value. With old
            // name Cabbage and new name Napa, an item named Cabbage becomes Napa, while one
            // renamed to Cabbage A keeps its name.
            var upd = it with
            {
                Name = it.Name == oN ? now.Name.Trim() : it.Name,
                Spec = it.Spec == oS ? now.Spec.Trim() : it.Spec,
                Origin = it.Origin == oO ? now.Origin.Trim() : it.Origin,
                SyncHold = "",
            };
            // Comparing with the original SyncHold restored means an item whose fields are
            // unchanged is skipped, and any existing hold on it stays as it is.
            if (upd with { SyncHold = it.SyncHold } == it) continue; // 변경 없음
            // An empty product name is never copied onto an item.
            if (upd.Name.Length == 0) continue;
            // SaveLabelItem clears sync_hold in its update statement, so a successful follow also
            // lifts any earlier hold.
            try { SaveLabelItem(upd); n++; }
            catch (LabelDuplicateException dupEx)
            {
                // 따라가지 못한 이유를 라벨 항목에 새겨 보류한다.
                string detail = $"바로장부 상품은 '{LabelOrderParser.FullName(upd.Name, upd.Origin)} {upd.Spec}'인데 라벨은 '{it.FullName} {it.Spec}' — {dupEx.Message}";
                // The hold stores the pre-change values oN, oS and oO rather than the product's
                // current ones, so the next sync compares against what the item was expected to
                // match.
                SetLabelSyncHold(it.Id, new LabelSyncHold(oN, oS, oO, detail));
                LastLabelSyncHolds.Add(detail);
            }
        }
        // The count includes only items that were saved; held or skipped items are not counted.
        return n;
    }

    private void SetLabelSyncHold(long id, LabelSyncHold hold)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update label_items set sync_hold=@h where id=@id";
        AddParam(cmd, "@h", hold.ToJson());
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>장부 상품이 다른 상품으로 합쳐질 때 라벨 품목의 연결(product_id)을 옮긴다.</summary>
    internal void RelinkLabelItems(long fromId, long toId)
    {
        // Ids of 0 or less, or a database without label tables, make this a no-op.
        if (fromId <= 0 || toId <= 0 || !LabelTablesExist()) return;
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update label_items set product_id=@to where product_id=@from";
        AddParam(cmd, "@from", fromId);
        AddParam(cmd, "@to", toId);
        cmd.ExecuteNonQuery();
    }

    private bool LabelTablesExist()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The check looks only for label_items, which is treated as the sign that the label schema
        // exists.
        cmd.CommandText = "select count(*) from sqlite_master where type='table' and name='label_items'";
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Item names are unique by the combined text from LabelOrderParser.FullName of the trimmed
    /// name and origin, so the same name is allowed with a different origin.
    /// </summary>
    public long SaveLabelItem(LabelItem i)
    {
        var newFull = LabelOrderParser.FullName(i.Name.Trim(), i.Origin.Trim());
        var all = GetLabelItems();
        if (all.Any(o => o.Id != i.Id && o.FullName == newFull))
            throw new LabelDuplicateException($"'{newFull}' 품목이 이미 있습니다.");
        var oldFull = all.FirstOrDefault(o => o.Id == i.Id)?.FullName;
        using var db = OpenLabel();
        // Orders store the item's full name, so a rename rewrites them. Print rows hold only store
        // names and are left alone.
        if (i.Id > 0 && oldFull is not null && oldFull != newFull)
        {
            using var rcmd = db.CreateCommand();
            rcmd.CommandText = "update label_orders set item=@n where item=@o";
            AddParam(rcmd, "@n", newFull);
            AddParam(rcmd, "@o", oldFull);
            rcmd.ExecuteNonQuery();
        }
        using var cmd = db.CreateCommand();
        if (i.Id > 0)
        {
            // 저장하면 동기화 보류(sync_hold)를 푼다.
            cmd.CommandText = "update label_items set name=@n, spec=@sp, origin=@o, stock=@st, product_id=@p, is_active=@a, sort=@s, alias=@al, no_label=@nl, sync_hold='' where id=@id";
            AddParam(cmd, "@id", i.Id);
        }
        else
        {
            // The insert leaves sync_hold at its '' default. Sort gets the same last-position rule
            // as stores.
            cmd.CommandText = "insert into label_items(name, spec, origin, stock, product_id, is_active, sort, alias, no_label) " +
                              "values(@n, @sp, @o, @st, @p, @a, case when @s > 0 then @s else (select coalesce(max(sort), 0) + 1 from label_items) end, @al, @nl); " +
                              "select last_insert_rowid();";
        }
        AddParam(cmd, "@n", i.Name.Trim());
        AddParam(cmd, "@sp", i.Spec.Trim());
        // A null alias is stored as ''.
        AddParam(cmd, "@al", (i.Alias ?? "").Trim());
        AddParam(cmd, "@nl", i.NoLabel ? "1" : "");
        AddParam(cmd, "@o", i.Origin.Trim());
        AddParam(cmd, "@st", i.Stock.Trim());
        AddParam(cmd, "@p", i.ProductId);
        AddParam(cmd, "@a", i.IsActive ? 1 : 0);
        AddParam(cmd, "@s", i.Sort);
        if (i.Id > 0) { cmd.ExecuteNonQuery(); return i.Id; }
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>주문 목록에서 품목별 잔량을 인라인 수정한다 — 잔량은 라벨기 로컬 값이다.</summary>
    public void SetLabelItemStock(long id, string stock)
    {
        // The stock value is free text and is stored after trimming.
        AppMode.EnsureWritable();
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update label_items set stock=@st where id=@id";
        AddParam(cmd, "@st", stock.Trim());
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteLabelItem(long id)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from label_items where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    public void ReorderLabel(string table, IReadOnlyList<long> ids)
    {
        // The table name is put into the SQL text, so only the two label tables are accepted.
        if (table is not ("label_items" or "label_stores")) throw new ArgumentException(nameof(table));
        using var db = OpenLabel();
        // All sort updates commit together, so a failure part way leaves the old order intact.
        using var tx = db.BeginTransaction();
        for (int i = 0; i < ids.Count; i++)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"update {table} set sort=@s where id=@id";
            // Sort values become 1..n in list order. Ids left out of the list keep their previous
            // sort.
            AddParam(cmd, "@s", i + 1);
            AddParam(cmd, "@id", ids[i]);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // ---------- 주문 (한 줄 = 납품처 x 품목) ----------
    public void AddLabelOrders(string date, string store, IEnumerable<(string Item, int Qty)> lines)
    {
        AppMode.EnsureWritable();
        using var db = OpenLabel();
        // An empty lines sequence commits an empty transaction and adds nothing.
        using var tx = db.BeginTransaction(); // 묶음은 한 주문 단위(전부 or 전무)
        // The whole batch shares one HH:mm:ss time, so its rows show as one entry time.
        string time = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        foreach (var (item, qty) in lines)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into label_orders(date, store, item, qty, time) values(@d, @s, @i, @q, @t)";
            AddParam(cmd, "@d", date);
            AddParam(cmd, "@s", store);
            AddParam(cmd, "@i", item);
            AddParam(cmd, "@q", qty);
            AddParam(cmd, "@t", time);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public List<LabelOrder> GetLabelOrders(string date)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // Newest input comes first because rows are ordered by id descending. source is '' for
        // rows that were never marked.
        cmd.CommandText = "select id, date, store, item, qty, time, source from label_orders where date=@d order by id desc";
        AddParam(cmd, "@d", date);
        using var rd = cmd.ExecuteReader();
        var list = new List<LabelOrder>();
        while (rd.Read())
            list.Add(new LabelOrder(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
                                    (int)rd.GetInt64(4), rd.GetString(5), rd.GetString(6)));
        return list;
    }

    /// <summary>기간 내 전체 주문(날짜→납품처→입력순).</summary>
    public List<LabelOrder> GetLabelOrdersBetween(string from, string to)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // between is inclusive on both ends and compares text, so the range is correct only when
        // dates use a fixed-width form that sorts by text, such as yyyy-MM-dd.
        cmd.CommandText = "select id, date, store, item, qty, time, source from label_orders where date between @f and @t order by date, store, id";
        AddParam(cmd, "@f", from);
        AddParam(cmd, "@t", to);
        using var rd = cmd.ExecuteReader();
        var list = new List<LabelOrder>();
        while (rd.Read())
            list.Add(new LabelOrder(rd.GetInt64(0), rd.GetString(1), rd.GetString(2), rd.GetString(3),
                                    (int)rd.GetInt64(4), rd.GetString(5), rd.GetString(6)));
        return list;
    }

    public HashSet<string> GetLabelOrderDates()
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select distinct date from label_orders";
        using var rd = cmd.ExecuteReader();
        // The set is ordinal and holds each date that has at least one order.
        var set = new HashSet<string>(StringComparer.Ordinal);
        while (rd.Read()) set.Add(rd.GetString(0));
        return set;
    }

    public void UpdateLabelOrder(long id, string date, int qty)
    {
        AppMode.EnsureWritable();
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // Rows with source 'hq' are never changed by this statement. Such an id simply updates
        // zero rows and raises no error.
        cmd.CommandText = "update label_orders set date=@d, qty=@q where id=@id and coalesce(source, '')<>'hq'";
        AddParam(cmd, "@d", date);
        // Quantities below 1 are raised to 1, so a 0 or -3 is saved as 1.
        AddParam(cmd, "@q", Math.Max(1, qty));
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    public void DeleteLabelOrders(IEnumerable<long> ids)
    {
        AppMode.EnsureWritable();
        using var db = OpenLabel();
        // Each id is deleted inside one transaction. Ids with no row are skipped with no error.
        using var tx = db.BeginTransaction();
        foreach (var id in ids)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "delete from label_orders where id=@id";
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public int DeleteLabelOrdersOnDate(string date)
    {
        AppMode.EnsureWritable();
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from label_orders where date=@d";
        AddParam(cmd, "@d", date);
        // Returns the number of deleted rows, which is 0 when the date had none.
        return cmd.ExecuteNonQuery();
    }

    public Dictionary<string, long> GetLabelHqKeys(string table)
    {
        if (table is not ("label_items" or "label_stores")) throw new ArgumentException(nameof(table));
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // Rows with an empty hq_key are not linked and are left out.
        cmd.CommandText = $"select hq_key, id from {table} where hq_key <> ''";
        using var rd = cmd.ExecuteReader();
        // If two rows share a key, the row read last overwrites the earlier one in the dictionary.
        var d = new Dictionary<string, long>(StringComparer.Ordinal);
        while (rd.Read()) d[rd.GetString(0)] = rd.GetInt64(1);
        return d;
    }

    public void SetLabelHqKey(string table, long id, string hqKey)
    {
        // Same table whitelist as ReorderLabel, since the table name is put into the SQL text.
        if (table is not ("label_items" or "label_stores")) throw new ArgumentException(nameof(table));
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = $"update {table} set hq_key=@k where id=@id";
        AddParam(cmd, "@k", hqKey);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // ---------- 인쇄 이력 ----------
    public void AddLabelPrint(string date, string store, int pages)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "insert into label_prints(date, store, pages, at) values(@d, @s, @p, @a)";
        AddParam(cmd, "@d", date);
        AddParam(cmd, "@s", store);
        AddParam(cmd, "@p", pages);
        // The print time keeps only hours and minutes, in 24-hour form.
        AddParam(cmd, "@a", DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>날짜별 인쇄 이력: 납품처 → (총 매수, 마지막 인쇄 시각).</summary>
    public Dictionary<string, (int Pages, string At)> GetLabelPrints(string date)
    {
        using var db = OpenLabel();
        using var cmd = db.CreateCommand();
        // Pages are summed per store for the day. max(at) compares HH:mm text, and because that
        // text is fixed-width, the result is the day's latest print.
        cmd.CommandText = "select store, sum(pages), max(at) from label_prints where date=@d group by store";
        AddParam(cmd, "@d", date);
        using var rd = cmd.ExecuteReader();
        // Keys are store names as stored in label_prints, compared ordinally.
        var d = new Dictionary<string, (int, string)>(StringComparer.Ordinal);
        while (rd.Read()) d[rd.GetString(0)] = ((int)rd.GetInt64(1), rd.GetString(2));
        return d;
    }
}
