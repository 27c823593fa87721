/*
 * Data-access routines of AppDb over the SQLite ledger: restoring trashed documents, timestamped
 * backups, totals and usage counts from money_records, FIFO costing of sale lines, and the fish
 * lot and report tables. For costing, LoadLots turns purchase rows into per-product lot queues and
 * applies purchase returns last, and IndexLots maps purchase item ids to those lots.
 * ComputeFifoCosts then walks sales in date order, drawing from the lots in place. GetOpenLots
 * replays the same draws for one product to see what is left. FIFO results are cached in
 * _fifoCache against the ledger stamp, and the fish tables are created lazily, guarded by
 * _fishReady.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // 휴지통의 서류를 원래 서류 폴더로 되돌리고 삭제 표시를 지운다.
    public void RestoreDocument(long id) { AppMode.EnsureWritable();
        // ReadDocuments(true) is the lookup source, so an id not found there throws before any
        // file or row is touched.
        var document = ReadDocuments(true).FirstOrDefault(d => d.Id == id) ?? throw new InvalidOperationException("휴지통에서 찾을 수 없습니다.");
        // A name that differs from its own GetFileName, such as "a/b.pdf" giving "b.pdf", carries
        // a directory part and is refused, so both Path.Combine results stay directly inside their
        // folders.
        if (Path.GetFileName(document.FileName) != document.FileName)
        {
            throw new InvalidDataException("잘못된 서류 경로입니다.");
        }
        var source = Path.Combine(DocumentTrashDirectory, document.FileName);
        var target = Path.Combine(MeatDocumentDirectory, document.FileName);
        // The file moves only when it is still in the trash and nothing has the same name in the
        // target folder. A file already in the target is left as is, and the row below is
        // undeleted either way.
        if (File.Exists(source) && !File.Exists(target))
        {
            File.Move(source, target);
        }
        using var connection = Open();
        // The meat_docs schema is ensured on this connection before the update runs against it.
        EnsureMeatManagementSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = "update meat_docs set deleted_at='' where id=@id";
        AddParam(command, "@id", id);
        command.ExecuteNonQuery();
    }
    // 검토 전에 장부 DB 사본을 backups 폴더에 만들고 그 경로를 돌려준다.
    internal string CreateReviewBackup(string kind) { var folder = Path.Combine(Path.GetDirectoryName(_databasePath)!, "backups"); Directory.CreateDirectory(folder);
        // A name looks like "{kind}_전_yyyyMMdd_HHmmss_{32 hex}.db". The GUID keeps two backups
        // started in the same second from sharing a path.
        var path = Path.Combine(folder, $"{kind}_전_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.db");
        BackupTo(path);
        return path;
    }
    /// <summary>
    /// Keys are compared case-insensitively, while SQL groups by the trimmed text exactly. So
    /// categories differing only in case come back as separate rows, and the later row read
    /// replaces the earlier in the dictionary.
    /// </summary>
    public Dictionary<string, (int Rows, decimal Amount)> GetCategoryTotals(IReadOnlyList<string> kinds) { var totals = new Dictionary<string, (int Rows, decimal Amount)>(StringComparer.OrdinalIgnoreCase);
        // An empty kind list returns an empty result without opening a connection.
        if (kinds.Count == 0)
        {
            return totals;
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Only placeholder names are concatenated into the SQL, and the kind values go in as
        // parameters. For example, three kinds give "@k0, @k1, @k2".
        var names = kinds.Select((_, i) => "@k" + i.ToString(CultureInfo.InvariantCulture)).ToList();
        command.CommandText = "select trim(category), count(*), coalesce(sum(amount),0) from money_records where kind in (" + string.Join(", ", names) + ") and trim(category) <> '' group by trim(category)";
        for (var i = 0; i < kinds.Count; i++) { AddParam(command, names[i], kinds[i]); }
        using var reader = command.ExecuteReader();
        // coalesce turns a missing sum into 0. Convert.ToDecimal accepts whichever numeric type
        // SQLite returns for the sum.
        while (reader.Read()) { totals[reader.GetString(0)] = (reader.GetInt32(1), Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture)); }
        return totals;
    }
    // 자유 문자열 값의 실제 사용 빈도(행 수)를 값별로 센다.
    // column은 MoneyUsageColumns에 있는 컬럼만 받는다.
    public List<(string Value, int Rows)> GetMoneyFieldUsage(IReadOnlyList<string> kinds, string column) { if (!MoneyUsageColumns.Contains(column) || kinds.Count == 0)
        {
            // The whitelist check matters because the column name is pasted straight into the SQL
            // text below, not passed as a parameter.
            return [];
        }
        using var connection = Open();
        using var command = connection.CreateCommand();
        var names = kinds.Select((_, i) => "@k" + i.ToString(CultureInfo.InvariantCulture)).ToList();
        // Values with the most rows come first, then those used most recently, then alphabetical
        // order, with at most 300 returned. Blank values are excluded.
        command.CommandText = $"""
select trim({column}) as v, count(*) as n, max(record_date) as last
from money_records
where kind in ({string.Join(", ", names)}) and trim({column}) <> ''
group by trim({column})
order by n desc, last desc, v
limit 300
""";
        for (var i = 0; i < kinds.Count; i++) { AddParam(command, names[i], kinds[i]); }
        using var reader = command.ExecuteReader();
        var values = new List<(string Value, int Rows)>();
        // The last record_date is only used for ordering and is not returned.
        while (reader.Read()) { values.Add((reader.GetString(0), reader.GetInt32(1))); }
        return values;
    }
    /// <summary>
    /// Copies the shared cached dictionary so callers can change their result without altering the
    /// cache.
    /// </summary>
    public Dictionary<long, SaleLineCost> BuildFifoCosts() { return new(FifoCostsShared()); }
    // 장부 스탬프가 같으면 캐시된 원가를 쓰고, 다르면 다시 계산해 캐시한다.
    Dictionary<long, SaleLineCost> FifoCostsShared()
    {
        using var connection = Open();
        var stamp = ReadLedgerStamp(connection);
        // The cache is read into a local once, so the stamp compared and the value returned come
        // from the same Cached object.
        var cached = _fifoCache;
        if (cached is not null && cached.Stamp == stamp)
        {
            return cached.Value;
        }
        var costs = ComputeFifoCosts(connection);
        // The same dictionary instance is stored and returned, which is why public callers go
        // through the copy in BuildFifoCosts.
        _fifoCache = new Cached<Dictionary<long, SaleLineCost>>(stamp, costs);
        return costs;
    }
    // 매출 행마다 FIFO 원가를 계산한다. lot이 모자라면 상품의 마지막 매입 단가로 추정한다.
    static Dictionary<long, SaleLineCost> ComputeFifoCosts(SqliteConnection db)
    {
        var lots = LoadLots(db);
        var indexById = IndexLots(lots);
        var lastCost = new Dictionary<long, decimal>();
        // Lots are loaded in tx_date, id order, so Lots[^1] is the latest purchase by date. This
        // includes lots already reduced to zero by purchase returns.
        foreach (var (product, queue) in lots)
        {
            if (queue.Lots.Count > 0)
            {
                lastCost[product] = queue.Lots[^1].UnitCost;
            }
        }
        var costs = new Dictionary<long, SaleLineCost>();
        using var command = db.CreateCommand();
        // Sales are processed in date order, then item id, so earlier sales consume lots first.
        // Zero-quantity lines are skipped.
        command.CommandText = """
select ti.id, coalesce(ti.product_id, 0), ti.quantity, coalesce(ti.source_purchase_item_id, 0), ti.manual_unit_cost, coalesce(t.partner_id, 0)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind = 'Sale' and ti.quantity <> 0
order by t.tx_date, ti.id
""";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var itemId = reader.GetInt64(0);
            var productId = reader.GetInt64(1);
            var quantity = reader.GetDecimal(2);
            var link = reader.GetInt64(3);
            decimal? manual = reader.IsDBNull(4) ? null : reader.GetDecimal(4);
            var partner = reader.GetInt64(5);
            // A negative quantity is a sale return. If the product has no lots, no entry is
            // written for the item at all.
            if (quantity < 0)
            {
                if (productId > 0 && lots.TryGetValue(productId, out var back) && back.Lots.Count != 0)
                {
                    var cost = 0m;
                    var unmatched = back.Return(-quantity, ref cost, partner, link);
                    var estimated = unmatched > 0;
                    if (estimated)
                    {
                        // The part Return could not match is valued at the last purchase cost and
                        // subtracted. For example, 2 unmatched at 1,000 subtracts 2,000 and marks
                        // the line estimated.
                        cost -= unmatched * lastCost.GetValueOrDefault(productId);
                    }
                    // A manual unit cost overrides the computed cost but keeps the quantity's
                    // sign, so 500 × -3 gives -1,500.
                    costs[itemId] = manual.HasValue ? new SaleLineCost(manual.Value * quantity, false, false) : new SaleLineCost(cost, estimated, false);
                }
            }
            else if (productId <= 0 || !lots.TryGetValue(productId, out var queue) || queue.Lots.Count == 0)
            {
                // With no product or no lots there is nothing to draw from. The line gets cost 0
                // with the third flag set, unless a manual cost is given.
                costs[itemId] = manual.HasValue ? new SaleLineCost(manual.Value * quantity, false, false) : new SaleLineCost(0m, false, true);
            }
            else
            {
                var cost = 0m;
                var left = quantity;
                var estimated = false;
                // A sale that names its source purchase item draws from that lot first, but only
                // if the lot belongs to the same product and still has stock. Selling 10 against a
                // linked lot with 4 left takes 4 at that lot's cost and leaves 6 for the queue.
                if (link > 0 && indexById.TryGetValue(link, out var located) && located.ProductId == productId && located.Remaining > 0)
                {
                    var used = Math.Min(located.Remaining, left);
                    located.Remaining -= used;
                    left -= used;
                    cost += used * located.UnitCost;
                    queue.Took(located, used, partner);
                }
                // Take adds the cost of what it covers and returns the quantity it could not
                // cover.
                left = queue.Take(left, ref cost, partner);
                if (left > 0)
                {
                    // Any shortfall is priced at the last purchase cost. For example, 6 requested
                    // with 5 covered adds 1 × last cost and sets estimated.
                    cost += left * lastCost.GetValueOrDefault(productId);
                    estimated = true;
                }
                // Lots are consumed even when a manual cost wins, so later sales see the same
                // remaining quantities either way.
                costs[itemId] = manual.HasValue ? new SaleLineCost(manual.Value * quantity, false, false) : new SaleLineCost(cost, estimated, false);
            }
        }
        return costs;
    }
    // 상품의 잔량이 남은 매입 lot을 최근 순으로 max개까지 돌려준다.
    public List<PurchaseLot> GetOpenLots(long productId, int max = 12) { if (productId <= 0)
        {
            // A non-positive product id returns an empty list before any database work.
            return [];
        }
        using var connection = Open();
        // Loads only this product's purchases, so the index built next holds only its lots. That
        // is why the replay below needs no product check on the linked lot.
        var lots = LoadLots(connection, productId);
        if (!lots.TryGetValue(productId, out var queue))
        {
            return [];
        }
        // ordered is the same list the replay mutates, so its Remaining values reflect every sale
        // after the loop.
        var ordered = queue.Lots;
        var indexById = IndexLots(lots);
        using (var command = connection.CreateCommand())
        {
            // Replays this product's sales exactly as ComputeFifoCosts orders them, discarding the
            // cost through the unused accumulator, so that only remaining quantities are computed.
            command.CommandText = """
select ti.quantity, coalesce(ti.source_purchase_item_id, 0), coalesce(t.partner_id, 0)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind = 'Sale' and ti.product_id = @pid and ti.quantity <> 0
order by t.tx_date, ti.id
""";
            AddParam(command, "@pid", productId);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var quantity = reader.GetDecimal(0);
                var link = reader.GetInt64(1);
                var partner = reader.GetInt64(2);
                var unused = 0m;
                switch (quantity)
                {
                    case < 0:
                        queue.Return(-quantity, ref unused, partner, link);
                        break;
                    // Linked sales take from the named lot first, and whatever exceeds its
                    // remainder falls through to FIFO via Take.
                    case > 0 when link > 0 && indexById.TryGetValue(link, out var located) && located.Remaining > 0:
                        var used = Math.Min(located.Remaining, quantity);
                        located.Remaining -= used;
                        quantity -= used;
                        queue.Took(located, used, partner);
                        queue.Take(quantity, ref unused, partner);
                        break;
                    default:
                        queue.Take(quantity, ref unused, partner);
                        break;
                }
            }
        }
        var remaining = ordered.Where(x => x.Remaining > 0);
        // Keeps lots with stock left, newest date first and then highest id, capped at max (12 by
        // default).
        var taken = remaining.OrderByDescending(x => x.Date).ThenByDescending(x => x.Id).Take(max).ToList();
        if (taken.Count == 0)
        {
            return [];
        }
        var detail = new Dictionary<long, (string Client, string Spec, string Unit, decimal Original)>();
        using (var command = connection.CreateCommand())
        {
            // The id list is built from numeric lot ids. The inner join to partners drops any lot
            // whose transaction has no matching partner row.
            command.CommandText = $"""
select ti.id, p.name, ti.spec, ti.unit, abs(ti.quantity)
from transaction_items ti
join transactions t on t.id = ti.transaction_id
join partners p on p.id = t.partner_id
where ti.id in ({string.Join(",", taken.Select(x => x.Id))})
""";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                detail[reader.GetInt64(0)] = (reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetDecimal(4));
            }
        }
        return taken.Select(x =>
        {
            // Lots without a detail row get an empty client and spec, unit "개", and original
            // quantity 0.
            var info = detail.TryGetValue(x.Id, out var found) ? found : (Client: "", Spec: "", Unit: "개", Original: 0m);
            return new PurchaseLot(x.Id, x.Date, info.Client, info.Spec, info.Unit, info.Original, x.Remaining, x.UnitCost);
        }).ToList();
    }
    /// <summary>
    /// Runs the DDL at most once per AppDb instance. _fishReady is set only after ExecuteSchema
    /// returns, so a failed attempt is tried again on the next call.
    /// </summary>
    void EnsureFishSchema(SqliteConnection db) { if (_fishReady)
        {
            return;
        }
        ExecuteSchema(db, """
create table if not exists fish_lots (
    id integer primary key autoincrement,
    import_no text not null default '',
    line_no integer not null default 1,
    item text not null default '',
    origin text not null default '',
    supplier text not null default '',
    received_date text not null default '',
    kg real not null default 0,
    memo text not null default '',
    created_at text not null default current_timestamp
);
create table if not exists fish_reports (
    id integer primary key autoincrement,
    transaction_id integer not null,
    sale_date text not null,
    partner_id integer not null default 0,
    partner_name text not null default '',
    buyer text not null default '',
    biz text not null default '',
    item text not null default '',
    product_name text not null default '',
    origin text not null default '',
    quantity real not null default 0,
    unit text not null default '',
    kg real not null default 0,
    deadline text not null default '',
    lot_id integer not null default 0,
    status text not null default '대기',
    hold text not null default '',
    done_at text not null default ''
);
create index if not exists ix_fish_reports_tx on fish_reports(transaction_id);
""");
        _fishReady = true;
    }
    /// <summary>
    /// Dates are stored as invariant yyyy-MM-dd text, so ordering by the text column matches date
    /// order.
    /// </summary>
    static string FishD(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    /// <summary>
    /// Any text not in exactly that format comes back as DateTime.MinValue instead of throwing.
    /// </summary>
    static DateTime FishPD(string s) { return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue; }
    public List<FishLot> GetFishLots() { using var c = Open(); EnsureFishSchema(c);
        using var cmd = c.CreateCommand();
        cmd.CommandText = "select id, import_no, line_no, item, origin, supplier, received_date, kg, memo from fish_lots order by received_date, id";
        using var r = cmd.ExecuteReader(); var list = new List<FishLot>();
        while (r.Read()) { list.Add(new FishLot(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4), r.GetString(5), FishPD(r.GetString(6)), Dec(r.GetValue(7)), r.GetString(8))); }
        return list; }
    public long SaveFishLot(FishLot l) { using var c = Open(); EnsureFishSchema(c);
        using var cmd = c.CreateCommand();
        cmd.CommandText = l.Id == 0
            ? "insert into fish_lots(import_no, line_no, item, origin, supplier, received_date, kg, memo) values(@no, @line, @item, @origin, @sup, @date, @kg, @memo); select last_insert_rowid();"
            : "update fish_lots set import_no=@no, line_no=@line, item=@item, origin=@origin, supplier=@sup, received_date=@date, kg=@kg, memo=@memo where id=@id; select @id;";
        // The import number is trimmed and upper-cased, so " ab12 " becomes "AB12". The line
        // number is raised to at least 1, so 0 becomes 1.
        AddParam(cmd, "@id", l.Id); AddParam(cmd, "@no", l.ImportNo.Trim().ToUpperInvariant()); AddParam(cmd, "@line", Math.Max(1, l.Line));
        // Origin and supplier are trimmed, while the item is stored as given.
        AddParam(cmd, "@item", l.Item); AddParam(cmd, "@origin", l.Origin.Trim()); AddParam(cmd, "@sup", l.Supplier.Trim());
        AddParam(cmd, "@date", FishD(l.ReceivedDate)); AddParam(cmd, "@kg", l.Kg); AddParam(cmd, "@memo", l.Memo.Trim());
        return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); }
    /// <summary>
    /// Returns false when any report linked to the lot has status '신고 완료'. Otherwise it unlinks
    /// reports by setting lot_id to 0 and deletes the lot in one committed transaction.
    /// </summary>
    public bool DeleteFishLot(long id) { using var c = Open(); EnsureFishSchema(c);
        using var tx = c.BeginTransaction();
        using (var check = c.CreateCommand()) { check.Transaction = tx; check.CommandText = "select count(*) from fish_reports where lot_id=@id and status='신고 완료'"; AddParam(check, "@id", id);
            // Returning here disposes the transaction uncommitted, so nothing is changed.
            if (Convert.ToInt64(check.ExecuteScalar(), CultureInfo.InvariantCulture) > 0) return false; }
        using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = "update fish_reports set lot_id=0 where lot_id=@id; delete from fish_lots where id=@id;"; AddParam(cmd, "@id", id); cmd.ExecuteNonQuery(); tx.Commit(); return true; }
    public List<FishReport> GetFishReports(bool openOnly) { using var c = Open(); EnsureFishSchema(c);
        using var cmd = c.CreateCommand();
        // openOnly hides rows whose status is '신고 완료'.
        cmd.CommandText = "select id, transaction_id, sale_date, partner_id, partner_name, buyer, biz, item, product_name, origin, quantity, unit, kg, deadline, lot_id, status, hold, done_at from fish_reports" + (openOnly ? " where status <> '신고 완료'" : "") + " order by sale_date, id";
        using var r = cmd.ExecuteReader(); var list = new List<FishReport>();
        while (r.Read()) { list.Add(new FishReport(r.GetInt64(0), r.GetInt64(1), FishPD(r.GetString(2)), r.GetInt64(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), Dec(r.GetValue(10)), r.GetString(11), Dec(r.GetValue(12)), FishPD(r.GetString(13)), r.GetInt64(14), r.GetString(15), r.GetString(16), r.GetString(17))); }
        return list; }
    // 매입 행을 상품별 lot 큐로 읽는다. 매입 반품(음수 수량)은 모든 lot을 적재한 뒤에 반영한다.
    static Dictionary<long, LotQueue> LoadLots(SqliteConnection db, long productId = 0) { var rows = new Dictionary<long, LotQueue>();
        using (var command = db.CreateCommand())
        {
            command.CommandText = """
select ti.id, coalesce(ti.product_id, 0), t.tx_date, abs(ti.quantity), abs(ti.unit_price),
       abs(coalesce(ti.commission_amount, 0)), ti.quantity, t.partner_id
from transaction_items ti
join transactions t on t.id = ti.transaction_id
where t.kind = 'Purchase' and ti.product_id is not null and ti.quantity <> 0
""" + (productId > 0 ? " and ti.product_id = @pid" : "") + "\r\norder by t.tx_date, ti.id";
            AddParam(command, "@pid", productId);
            using var reader = command.ExecuteReader();
            var returns = new List<(long Product, DateTime Date, decimal Quantity, long Partner, decimal Price)>();
            while (reader.Read())
            {
                var product = reader.GetInt64(1);
                // Rows whose product_id is 0 are skipped.
                if (product <= 0)
                {
                    continue;
                }
                if (reader.GetDecimal(6) < 0)
                {
                    // 매입 반품은 따로 모아 두었다가 lot 적재 뒤에 반영한다.
                    returns.Add((product, DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture), reader.GetDecimal(3), reader.GetInt64(7), reader.GetDecimal(4)));
                    continue;
                }
                var quantity = reader.GetDecimal(3);
                var commission = reader.GetDecimal(5);
                if (!rows.TryGetValue(product, out var queue))
                {
                    // A queue is created only by a positive purchase, so a product with returns
                    // alone gets no queue and its returns are skipped below.
                    rows[product] = queue = new LotQueue();
                }
                // Index is the lot's position in its queue. Price keeps the raw unit price so
                // returns can match on it, while UnitCost comes from
                // PurchaseMath.EffectiveUnitCost.
                queue.Lots.Add(new Lot { Index = queue.Lots.Count, Id = reader.GetInt64(0), ProductId = product, Date = DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture), Remaining = quantity, UnitCost = PurchaseMath.EffectiveUnitCost(reader.GetDecimal(4), quantity, commission), PartnerId = reader.GetInt64(7), Price = reader.GetDecimal(4) });
            }
            // Returns are applied after every lot is loaded, so each can reach any lot dated on or
            // before it, whatever the row order.
            foreach (var back in returns)
            { if (rows.TryGetValue(back.Product, out var queue)) { ApplyPurchaseReturn(queue, back.Date, back.Quantity, back.Partner, back.Price); } }
        }
        return rows;
    }
    // 매입 반품 수량을 반품일 이전 lot에서 차감한다. 같은 거래처·같은 단가의 최근 lot부터 줄인다.
    static void ApplyPurchaseReturn(LotQueue queue, DateTime date, decimal qty, long partnerId, decimal price) {
        // Only lots dated on or before the return are candidates. Descending order on the booleans
        // puts same-partner lots first, then same-price lots, then the newest date and highest id.
        // Returning 5 against matching lots holding 3 (newer) and 4 takes 3, then 2.
        foreach (var lot in queue.Lots.Where(x => x.Date <= date).OrderByDescending(x => x.PartnerId == partnerId).ThenByDescending(x => x.Price == price).ThenByDescending(x => x.Date).ThenByDescending(x => x.Id).ToList())
        {
            if (qty <= 0)
            {
                break;
            }
            var used = Math.Min(lot.Remaining, qty);
            lot.Remaining -= used;
            // Quantity beyond all candidate lots is left unapplied.
            qty -= used;
        }
    }
    // 매입 항목 id → lot.
    static Dictionary<long, Lot> IndexLots(Dictionary<long, LotQueue> lots) { var indexByLotId = new Dictionary<long, Lot>();
        foreach (var queue in lots.Values)
        {
            foreach (var lot in queue.Lots)
            {
                // Keys are purchase item ids, which ComputeFifoCosts and GetOpenLots match against
                // source_purchase_item_id.
                indexByLotId[lot.Id] = lot;
            }
        }
        return indexByLotId; }
}
