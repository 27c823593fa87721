/*
 * Keeps per-location stock counts and store order-card settings in SQLite, creating each table
 * group lazily on first use and caching that per instance. Locations and their registered products
 * feed count entry: a count saved on the PC or merged from a phone's JSON is summed across all
 * locations, and the book stock is adjusted to that sum within the same transaction. Merged rows
 * are reconciled by revision tokens, so a pending local edit is either confirmed or flagged as a
 * conflict. The order-card half stores per-store item slots, groups, aliases, hidden flags, and
 * records of which sale documents were shared through a link.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>위치별 재고(stock_areas / stock_area_items / stock_adjustments)와 매장 주문 카드(co_items·co_links·co_stores·co_item_options·co_doc_sent) (AppDb partial).</summary>
internal sealed partial class AppDb
{
    /// <summary>재고 위치에 등록된 품목의 원천 정보(이름·원산지·규격·단위).</summary>
    internal Dictionary<long, StockAreaProduct> GetStockAreaProducts()
    {
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var cmd = db.CreateCommand();
        // The join limits the result to products registered in at least one location, and distinct
        // collapses a product listed in several locations into one entry.
        cmd.CommandText = "select distinct p.id,p.name,p.origin,p.spec,p.unit from products p join stock_area_items i on i.product_id=p.id";
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<long, StockAreaProduct>();
        while (r.Read()) map[r.GetInt64(0)] = new StockAreaProduct(r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4));
        return map;
    }

    void EnsureStockAreasSchema(SqliteConnection db)
    {
        // The flag skips the DDL after its first run on this instance; every stock-area method
        // calls this before touching the tables.
        if (_stockAreasReady) return;
        ExecuteSchema(db, @"create table if not exists stock_areas(id text primary key, name text not null, sort_no integer not null);
create table if not exists stock_area_items(
  area_id text not null, product_id integer not null, sort_no integer not null,
  qty text, revision text not null default '', local_revision text not null default '',
  pending integer not null default 0, conflict integer not null default 0, updated text not null default '',
  primary key(area_id,product_id));");
        _stockAreasReady = true;
    }

    public List<StockArea> GetStockAreas()
    {
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id,name,sort_no from stock_areas order by sort_no,id";
        using var r = cmd.ExecuteReader();
        var list = new List<StockArea>();
        while (r.Read()) list.Add(new StockArea(r.GetString(0), r.GetString(1), r.GetInt32(2)));
        return list;
    }

    public string AddStockArea(string name)
    {
        AppMode.EnsureWritable();
        name = name.Trim();
        if (name.Length == 0 || name.Length > 40 || name.Any(char.IsControl)) throw new InvalidOperationException("위치명은 1~40자로 입력하세요.");
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select count(*) from stock_areas";
        if (Convert.ToInt32(cmd.ExecuteScalar()) >= 40) throw new InvalidOperationException("위치는 40곳까지 등록할 수 있습니다.");
        var id = Guid.NewGuid().ToString("N");
        // The new location goes after the current last one; on an empty table coalesce gives -1,
        // so the first location gets sort_no 0.
        cmd.CommandText = "insert into stock_areas(id,name,sort_no) select @id,@name,coalesce(max(sort_no),-1)+1 from stock_areas";
        AddParam(cmd, "@id", id); AddParam(cmd, "@name", name); cmd.ExecuteNonQuery();
        BumpDataVersion(); return id;
    }

    public void RemoveStockArea(string area)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureStockAreasSchema(db);
        // The items are deleted before the location row, inside one transaction, so a location
        // never disappears while its items are left behind.
        using var tx = db.BeginTransaction();
        foreach (var table in new[] { "stock_area_items", "stock_areas" })
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"delete from {table} where {(table == "stock_areas" ? "id" : "area_id")}=@a";
            AddParam(cmd, "@a", area); cmd.ExecuteNonQuery();
        }
        tx.Commit(); BumpDataVersion();
    }

    public void RenameStockArea(string area, string name)
    {
        AppMode.EnsureWritable();
        name = name.Trim();
        if (name.Length == 0 || name.Length > 40 || name.Any(char.IsControl)) throw new InvalidOperationException("위치명은 1~40자로 입력하세요.");
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update stock_areas set name=@n where id=@a";
        AddParam(cmd, "@n", name); AddParam(cmd, "@a", area); cmd.ExecuteNonQuery();
        BumpDataVersion();
    }

    public List<StockAreaItem> GetStockAreaItems()
    {
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select area_id,product_id,sort_no,qty,revision,local_revision,pending,conflict,updated from stock_area_items order by area_id,sort_no,product_id";
        using var r = cmd.ExecuteReader();
        var list = new List<StockAreaItem>();
        while (r.Read()) list.Add(new StockAreaItem(r.GetString(0), r.GetInt64(1), r.GetInt32(2), r.IsDBNull(3) ? null : decimal.Parse(r.GetString(3), CultureInfo.InvariantCulture), r.GetString(4), r.GetString(5), r.GetInt32(6) != 0, r.GetInt32(7) != 0, r.GetString(8)));
        return list;
    }

    public void AddStockAreaItems(string area, IEnumerable<long> ids)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var tx = db.BeginTransaction();
        using (var count = db.CreateCommand())
        {
            count.Transaction = tx;
            count.CommandText = "select count(*) from stock_area_items where area_id=@a";
            AddParam(count, "@a", area);
            // The limits count only products not already in this location, so re-adding existing
            // ones costs nothing; for example, with 498 items and ids {7, 7, 9}, both new, the
            // total becomes 500 and is accepted.
            var have = GetStockAreaItems().Where(i => i.AreaId == area).Select(i => i.ProductId).ToHashSet();
            if (have.Count + ids.Distinct().Count(id => !have.Contains(id)) > 500)
                throw new InvalidOperationException("위치마다 품목은 500개까지 등록할 수 있습니다.");
            count.CommandText = "select count(*) from stock_area_items";
            // The same count of new products is added to the row total across all locations, which
            // is capped at 6,000.
            if (Convert.ToInt32(count.ExecuteScalar()) + ids.Distinct().Count(id => !have.Contains(id)) > 6000)
                throw new InvalidOperationException("관리 품목은 전체 6,000줄까지 등록할 수 있습니다.");
        }
        foreach (var product in ids.Distinct())
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // insert or ignore skips products already in the location, and the exists checks skip
            // the row silently when the location is missing or the product is inactive; otherwise
            // it gets the next sort_no within that location.
            cmd.CommandText = @"insert or ignore into stock_area_items(area_id,product_id,sort_no)
select @a,@p,(select coalesce(max(sort_no),-1)+1 from stock_area_items where area_id=@a)
where exists(select 1 from stock_areas where id=@a) and exists(select 1 from products where id=@p and is_active=1)";
            AddParam(cmd, "@a", area); AddParam(cmd, "@p", product); cmd.ExecuteNonQuery();
        }
        tx.Commit(); BumpDataVersion();
    }

    public void RemoveStockAreaItem(string area, long product) => RemoveStockAreaItems(area, [product]);
    public void RemoveStockAreaItems(string area, IEnumerable<long> products)
    {
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // One prepared delete is reused for each distinct product, with @p rebound every pass and
        // all deletes committed together.
        cmd.CommandText = "delete from stock_area_items where area_id=@a and product_id=@p"; AddParam(cmd, "@a", area); AddParam(cmd, "@p", 0L);
        foreach (var product in products.Distinct()) { cmd.Parameters["@p"].Value = product; cmd.ExecuteNonQuery(); }
        tx.Commit(); BumpDataVersion();
    }
    public void SaveStockAreaCount(string area, long product, decimal? qty)
    {
        AppMode.EnsureWritable();
        // A null qty passes the range check and is stored as null, marking the product as not yet
        // counted.
        if (qty is < 0 or > 10000000) throw new InvalidOperationException("수량은 0~10,000,000 사이로 입력하세요. 미조사는 빈칸으로 둡니다.");
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Each local save creates a fresh local_revision and sets pending, so a later merge can
        // tell whether the incoming revision confirms this edit; any earlier conflict flag is
        // cleared.
        cmd.CommandText = "update stock_area_items set qty=@q,local_revision=@r,pending=1,conflict=0,updated=@t where area_id=@a and product_id=@p";
        AddParam(cmd, "@a", area); AddParam(cmd, "@p", product); AddParam(cmd, "@q", qty?.ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@r", Guid.NewGuid().ToString("N")); AddParam(cmd, "@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // Zero affected rows means the product is not registered in that location, and the open
        // transaction is dropped without committing.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("위치에 등록된 품목을 선택하세요.");
        // The book stock is adjusted inside the same transaction, so the count and the adjustment
        // are committed together or not at all.
        SetStockAreaLedger(db, tx, product, "PC 창고별 재고조사");
        tx.Commit(); BumpDataVersion();
        LogActivity("재고", "실사 저장", $"위치별 실사 수량 저장 및 장부 재고 반영 · 품목 {product}");
    }

    internal void MergeStockAreaCounts(JsonElement data)
    {
        AppMode.EnsureWritable();
        // A payload without a counts array changes nothing.
        if (!data.TryGetProperty("counts", out var counts)) return;
        using var db = Open();
        EnsureStockAreasSchema(db);
        using var tx = db.BeginTransaction();
        var changed = 0;
        foreach (var e in counts.EnumerateArray())
        {
            var product = long.Parse(e.GetProperty("k").GetString()!, CultureInfo.InvariantCulture);
            var rev = e.GetProperty("rev").GetString() ?? "";
            bool realChange = false;
            // A row counts as a real incoming change only when it exists, has no pending local
            // edit, and its stored revision differs from the incoming one; only then is the ledger
            // recomputed below.
            using (var before = db.CreateCommand()) { before.Transaction = tx; before.CommandText = "select revision,pending from stock_area_items where area_id=@a and product_id=@p"; AddParam(before, "@a", e.GetProperty("area").GetString()); AddParam(before, "@p", product); using var rb = before.ExecuteReader(); realChange = rb.Read() && rb.GetInt32(1) == 0 && rb.GetString(0) != rev; }
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // Three cases: with no pending edit, the remote qty and time are taken; when the
            // incoming rev equals local_revision, the phone is returning this PC's own edit, which
            // is accepted and the pending flag cleared; when pending and rev matches neither
            // revision, the local qty is kept and conflict is set. revision always takes the
            // incoming value.
            cmd.CommandText = @"update stock_area_items set
  qty=case when pending=0 or local_revision=@rev then @q else qty end,
  conflict=case when pending=1 and local_revision<>@rev and revision<>@rev then 1 else conflict end,
  pending=case when local_revision=@rev then 0 else pending end,
  updated=case when pending=0 or local_revision=@rev then @t else updated end,
  revision=@rev
where area_id=@a and product_id=@p
  and (revision<>@rev
    or qty is not (case when pending=0 or local_revision=@rev then @q else qty end)
    or conflict<>(case when pending=1 and local_revision<>@rev and revision<>@rev then 1 else conflict end)
    or pending<>(case when local_revision=@rev then 0 else pending end)
    or updated<>(case when pending=0 or local_revision=@rev then @t else updated end))";
            AddParam(cmd, "@a", e.GetProperty("area").GetString()); AddParam(cmd, "@p", long.Parse(e.GetProperty("k").GetString()!, CultureInfo.InvariantCulture)); AddParam(cmd, "@q", e.GetProperty("qty").ValueKind == JsonValueKind.Null ? null : e.GetProperty("qty").GetDecimal().ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@rev", e.GetProperty("rev").GetString()); AddParam(cmd, "@t", e.GetProperty("updated").GetString());
            var n = cmd.ExecuteNonQuery(); changed += n;
            if (realChange && n > 0) SetStockAreaLedger(db, tx, product, "휴대폰 창고별 재고조사");
        }
        // The data version is bumped only when at least one row changed.
        tx.Commit(); if (changed > 0) BumpDataVersion();
    }
    // 입력된 모든 위치 수량의 합계에 맞춰 같은 트랜잭션에서 장부 재고 조정전표를 넣는다.
    static void SetStockAreaLedger(SqliteConnection db, SqliteTransaction tx, long product, string source)
    {
        decimal? sum = null;
        using (var read = db.CreateCommand())
        {
            read.Transaction = tx;
            read.CommandText = "select qty from stock_area_items where product_id=@p and qty is not null";
            AddParam(read, "@p", product);
            using var r = read.ExecuteReader();
            while (r.Read()) sum = (sum ?? 0m) + decimal.Parse(r.GetString(0), CultureInfo.InvariantCulture);
        }
        // When no location has a count, the existing book adjustments are left as they are rather
        // than being forced to zero.
        if (sum is null) return; // 입력된 지역 없음: 기존 장부 조정값 보존.
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        // Book stock is purchases minus sales for the product, plus every earlier adjustment;
        // other transaction kinds count as zero.
        cmd.CommandText = "select coalesce((select sum(case when t.kind='Purchase' then i.quantity when t.kind='Sale' then -i.quantity else 0 end)" +
            "from transaction_items i join transactions t on t.id=i.transaction_id where i.product_id=@p),0)" +
            "+coalesce((select sum(quantity) from stock_adjustments where product_id=@p),0)";
        AddParam(cmd, "@p", product);
        var current = Convert.ToDecimal(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (current == sum.Value) return;
        cmd.CommandText = "insert into stock_adjustments(product_id,adj_date,quantity,reason,memo) values(@p,@d,@q,'위치별 실사',@m)";
        AddParam(cmd, "@d", DateTime.Today.ToString("yyyy-MM-dd"));
        // The adjustment is the difference, so the book ends equal to the summed count; for
        // example, a sum of 8 against a book of 10 inserts -2. The command keeps its earlier @p
        // binding.
        AddParam(cmd, "@q", sum.Value - current);
        AddParam(cmd, "@m", source + " · 입력된 모든 위치의 합계");
        cmd.ExecuteNonQuery();
    }

    /// <summary>co_* 테이블 보강(CREATE IF NOT EXISTS) 및 매장 목록 이관(co_stores 테이블이 없을 때만 1회).</summary>
    void EnsureStoreOrderSchema(SqliteConnection db)
    {
        if (_coSchemaReady) return;
        // 매장 목록은 슬롯 순서 전용 테이블(co_stores)이다. 명칭 원천은 partners.
        // 기존 매출처는 이름순으로 슬롯을 배치한다.
        bool had;
        // Whether co_stores existed is checked before the create statements, because after them
        // the table always exists and the one-time migration could no longer be detected.
        using (var probe = db.CreateCommand()) { probe.CommandText = "select count(*) from sqlite_master where type='table' and name='co_stores'"; had = Convert.ToInt64(probe.ExecuteScalar(), CultureInfo.InvariantCulture) > 0; }
        ExecuteSchema(db, @"create table if not exists co_items (
    partner_id integer not null,
    product_id integer not null,
    sort_no integer not null default 0,
    grp text not null default '',
    primary key(partner_id, product_id)
);
create table if not exists co_links (
    partner_id integer primary key,
    link_id text not null,
    link text not null default '',
    pin text not null default '',
    note text not null default '',
    created_at text not null default current_timestamp,
    last_order_at text not null default ''
);
create table if not exists co_stores (
    partner_id integer primary key,
    sort_no integer not null default 0
);
create table if not exists co_item_options (
    partner_id integer not null, product_id integer not null,
    alias text not null default '', hidden integer not null default 0,
    primary key(partner_id, product_id)
);
create table if not exists co_doc_sent (
    link_id text not null, tx_id integer not null, tx_date text not null default '',
    hash text not null default '', sent_at text not null default current_timestamp,
    primary key(link_id, tx_id)
);");
        if (!had)
            ExecuteSchema(db, @"insert or ignore into co_stores(partner_id, sort_no)
select x.partner_id, row_number() over (order by p.name) - 1
from (select partner_id from co_items union select partner_id from co_links) x
join partners p on p.id = x.partner_id;");
        _coSchemaReady = true;
    }

    /// <summary>기간 내 매출처 매출 전표 id.</summary>
    public List<long> GetSaleTxIds(long partnerId, DateTime from, DateTime to)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        // Dates are compared as yyyy-MM-dd text, and between includes both the from and the to
        // day.
        cmd.CommandText = "select id from transactions where partner_id=@p and kind='Sale' and tx_date between @f and @t order by tx_date, id";
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@f", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        AddParam(cmd, "@t", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var ids = new List<long>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>공유된 매출전표 문서 기록: tx_id → (날짜, 해시).</summary>
    public Dictionary<long, (string date, string hash)> GetCoDocSent(string linkId, DateTime since)
    {
        using var db = Open();
        EnsureStoreOrderSchema(db);
        using var cmd = db.CreateCommand();
        // since is compared as a yyyy-MM-dd string against the stored tx_date, so records on that
        // day are included.
        cmd.CommandText = "select tx_id, tx_date, hash from co_doc_sent where link_id=@l and tx_date >= @s";
        AddParam(cmd, "@l", linkId);
        AddParam(cmd, "@s", since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        var dict = new Dictionary<long, (string, string)>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) dict[r.GetInt64(0)] = (r.GetString(1), r.GetString(2));
        return dict;
    }

    public void SaveCoDocSent(string linkId, IEnumerable<(long id, string? date, string? hash)> rows)
    {
        using var db = Open();
        EnsureStoreOrderSchema(db);
        using var tx = db.BeginTransaction();
        foreach (var (id, date, hash) in rows)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // A null hash means the document should no longer be recorded as sent, so its row is
            // deleted; the date is ignored in that case.
            if (hash == null)
                cmd.CommandText = "delete from co_doc_sent where link_id=@l and tx_id=@i";
            else
            {
                // The upsert replaces the date and hash and refreshes sent_at when the document
                // was recorded before.
                cmd.CommandText = "insert into co_doc_sent(link_id, tx_id, tx_date, hash, sent_at) values(@l,@i,@d,@h,current_timestamp) on conflict(link_id, tx_id) do update set tx_date=excluded.tx_date, hash=excluded.hash, sent_at=excluded.sent_at";
                AddParam(cmd, "@d", date);
                AddParam(cmd, "@h", hash);
            }
            AddParam(cmd, "@l", linkId);
            AddParam(cmd, "@i", id);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>매장 카드 슬롯. partnerId 지정 시 그 매장 것만.</summary>
    public List<CoItem> GetCoItems(long? partnerId = null)
    {
        using var db = Open();
        EnsureStoreOrderSchema(db);
        using var cmd = db.CreateCommand();
        // The left join fills in an empty alias and hidden = 0 for cards that have no options row.
        cmd.CommandText = "select i.partner_id, i.product_id, i.sort_no, i.grp, coalesce(o.alias,''), coalesce(o.hidden,0) from co_items i left join co_item_options o on o.partner_id=i.partner_id and o.product_id=i.product_id" + (partnerId == null ? "" : " where i.partner_id = @p") + " order by i.partner_id, i.sort_no";
        if (partnerId != null) AddParam(cmd, "@p", partnerId.Value);
        using var r = cmd.ExecuteReader();
        var list = new List<CoItem>();
        while (r.Read()) list.Add(new CoItem(r.GetInt64(0), r.GetInt64(1), r.GetInt32(2), r.GetString(3), r.GetString(4), r.GetInt32(5) != 0));
        return list;
    }

    /// <summary>카드 한 장의 품목군 갱신. 바뀐 경우에만 true.</summary>
    public bool SetCoItemGroup(long partnerId, long productId, string group)
    {
        AppMode.EnsureWritable();
        group = (group ?? "").Trim();
        // The group name is trimmed and cut to 30 characters instead of being rejected.
        if (group.Length > 30) group = group[..30];
        using var db = Open();
        EnsureStoreOrderSchema(db);
        using var cmd = db.CreateCommand();
        // grp<>@grp skips a row that already has this group, so n is 0 both for a missing card and
        // for no change, and the version is not bumped.
        cmd.CommandText = "update co_items set grp=@grp where partner_id=@p and product_id=@g and grp<>@grp";
        AddParam(cmd, "@p", partnerId); AddParam(cmd, "@g", productId); AddParam(cmd, "@grp", group);
        var n = cmd.ExecuteNonQuery();
        if (n > 0) BumpDataVersion();
        return n > 0;
    }

    /// <summary>매장 주문 품목별 별칭·숨김 저장. 카드에 등록된 품목만 저장한다.</summary>
    public void SaveCoItemOptions(long partnerId, long productId, string alias, bool hidden)
    {
        AppMode.EnsureWritable();
        alias = alias.Trim();
        // Line breaks and other control characters are rejected, while an empty alias is allowed.
        if (alias.Length > 80 || alias.Any(char.IsControl)) throw new InvalidOperationException("별칭은 줄바꿈 없이 80자 이내로 입력하세요.");
        using var db = Open();
        EnsureStoreOrderSchema(db);
        using var cmd = db.CreateCommand();
        // 원본 카드에서 삭제된 행을 되살리지 않도록 반드시 원본 행이 있어야 저장한다.
        cmd.CommandText = @"insert into co_item_options(partner_id,product_id,alias,hidden)
select @p,@g,@a,@h where exists(select 1 from co_items where partner_id=@p and product_id=@g)
on conflict(partner_id,product_id) do update set alias=excluded.alias,hidden=excluded.hidden";
        AddParam(cmd, "@p", partnerId); AddParam(cmd, "@g", productId); AddParam(cmd, "@a", alias); AddParam(cmd, "@h", hidden ? 1 : 0);
        // When the card row is missing, the select yields nothing, so no row is written and the
        // zero count raises this error.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("매출처의 주문 품목을 선택하세요.");
        BumpDataVersion();
    }
}
