/*
 * Fills blank shipper names on sale lines and stores the purchase-order setup: which suppliers get
 * orders, in what order, which products each one supplies, and the per-supplier aliases and slots
 * for those products. For shipper filling, the code replays earlier sales of each product against
 * its purchase lots in FIFO order, allocates the draft's own lines the same way, and then reads
 * the shipper recorded on each lot that was used. The purchase-order methods each open their own
 * connection and call EnsurePurchaseOrderSchema before touching the po_ tables. The _poSchemaReady
 * flag limits the table-creation script to the first such call on an AppDb instance. Methods that
 * change several rows do all of their writes in one transaction.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // 판매 전표에서 매입처가 비어 있는 줄을, 대입(FIFO)으로 그 줄에 잡히는 입고 묶음의 매입처로 채웁니다.
    public TransactionDraft FillSaleShippers(TransactionDraft draft)
    {
        // Returns the draft unchanged unless it is a sale with at least one line that has a
        // product, a positive quantity and a blank shipper, because only such lines can be filled.
        if (draft.Kind != TransactionKind.Sale
            || !draft.Lines.Any(l => l.ProductId > 0 && l.Quantity > 0 && string.IsNullOrWhiteSpace(l.Shipper)))
        {
            return draft;
        }

        // Only SqliteException, InvalidOperationException and FormatException are caught, and each
        // returns the original draft, so none of the names filled before the failure are kept.
        // Other exception types propagate to the caller.
        try
        {
            using var db = Open();
            // Works on a copied list, so the draft itself changes only through the with-expression
            // in the final return.
            var lines = draft.Lines.ToList();
            // Each product is handled once, with its own lot queue. The product list is built
            // before any line is replaced.
            foreach (var productId in lines.Where(l => l.ProductId > 0 && l.Quantity > 0 && string.IsNullOrWhiteSpace(l.Shipper)).Select(l => l.ProductId).Distinct().ToList())
            {
                // A product whose purchase lines never carry a shipper cannot yield a name, so its
                // lots are not loaded at all.
                if (!HasAnyShipper(db, productId))
                {
                    continue;
                }

                // LoadLots returns a dictionary keyed by product id. A missing entry or an empty
                // lot list leaves this product's lines as they are.
                var lotsByProduct = LoadLots(db, productId);
                if (!lotsByProduct.TryGetValue(productId, out var queue) || queue.Lots.Count == 0)
                {
                    continue;
                }

                // Lets a line that names its source purchase item find that lot directly by item
                // id.
                var lotById = IndexLots(lotsByProduct);

                // 이 품목의 다른 판매(이 전표보다 먼저 입력된 것)를 시점별로 되감아 재고의 변화를 따라갑니다
                ReplayOtherSales(db, productId, draft.Id, draft.Date, queue, lotById);

                // Maps the index of a line in `lines` to the purchase-item ids whose lots supplied
                // that line.
                var itemLots = new Dictionary<int, List<long>>();
                // Every line of this product consumes stock in draft order, including lines that
                // already have a shipper. That way later lines see the stock that is actually
                // left, but only blank lines are filled further down.
                for (var i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    if (line.ProductId != productId || line.Quantity <= 0)
                    {
                        continue;
                    }

                    // Keeps the queue's take counter from before this line, so TakenLotIdsSince
                    // returns only the lots this line drew from.
                    var takenFrom = queue.TakenCount;
                    var remaining = line.Quantity;
                    decimal cogs = 0;

                    // 원천 입고 행이 지정된 줄은 그 묶음에서 먼저 가져옵니다
                    if (line.SourcePurchaseItemId > 0 && lotById.TryGetValue(line.SourcePurchaseItemId, out var selected) && selected.ProductId == productId)
                    {
                        // The lot's remaining stock is clamped at zero, and the chosen lot is used
                        // up to that amount. Example: the lot has 3 left and the line wants 5, so
                        // 3 come from the chosen lot and the other 2 go through the FIFO Take
                        // below.
                        var useSelected = Math.Min(Math.Max(selected.Remaining, 0), remaining);
                        selected.Remaining -= useSelected;
                        remaining -= useSelected;
                        queue.Took(selected, useSelected, 0);

                        // 지정한 묶음이 이미 소진되었으면 그 묶음의 매입처를 그대로 씁니다
                        if (useSelected == 0)
                        {
                            // When the chosen lot is already empty, the line is tied to that lot
                            // alone, so its shipper is used. Because the index is now set, the
                            // FIFO lot list below does not replace it.
                            itemLots[i] = [selected.Id];
                        }
                    }

                    // Whatever the chosen lot did not cover is taken in FIFO order. The cost total
                    // that Take accumulates is not used here.
                    queue.Take(remaining, ref cogs, 0);
                    if (!itemLots.ContainsKey(i))
                    {
                        itemLots[i] = queue.TakenLotIdsSince(takenFrom).ToList();
                    }
                }

                // One query fetches shipper names for every lot id used by any line of this
                // product.
                var shippers = ShippersOf(db, itemLots.Values.SelectMany(x => x).Distinct().ToList());
                foreach (var (index, ids) in itemLots)
                {
                    // A lot without a shipper maps to "", which JoinShippers drops. If every name
                    // is empty, the line keeps its blank shipper.
                    if (string.IsNullOrWhiteSpace(lines[index].Shipper))
                    {
                        var names = JoinShippers(ids.Select(id => shippers.GetValueOrDefault(id, "")));
                        if (names.Length > 0)
                        {
                            lines[index] = lines[index] with { Shipper = names };
                        }
                    }
                }
            }

            // Only Lines changes; every other field of the draft is carried over.
            return draft with { Lines = lines };
        }
        catch (Exception ex) when (ex is SqliteException or InvalidOperationException or FormatException)
        {
            return draft;
        }
    }


    // 최근 days일 안에 매입된 제품의 고유번호 집합
    public HashSet<long> GetRecentPurchasedProductIds(int days)
    {
        // Returns every product that has at least one purchase line dated inside the window.
        var ids = new HashSet<long>();
        using var db = Open();
        using var command = db.CreateCommand();
        command.CommandText = """
            select distinct ti.product_id from transaction_items ti join transactions t on t.id = ti.transaction_id
            where t.kind = 'Purchase' and ti.product_id is not null and t.tx_date >= @from
            """;
        // The cutoff is today minus days, and the comparison is inclusive. Both dates are
        // yyyy-MM-dd text, so comparing the strings orders them the same way as the dates. With
        // days = 0, only today's purchases count.
        AddParam(command, "@from", DateTime.Today.AddDays(-days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            ids.Add(reader.GetInt64(0));
        }

        return ids;
    }


    // 매입처 이름 묶음의 화면 표시 (2곳까지는 모두, 셋 이상은 앞의 두 이름과 "외 N"으로 축약하고 60자로 자릅니다)
    internal static string JoinShippers(IEnumerable<string> names)
    {
        // Trims the names, drops empty ones and removes case-insensitive duplicates, keeping the
        // first spelling in its original position.
        var distinct = names.Select(n => (n ?? "").Trim()).Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Example: "A", "b", "B", "C", " " reduce to A, b, C. That is three names, so the result
        // is "A, b 외 1".
        var joined = distinct.Count switch
        {
            0 => "",
            1 or 2 => string.Join(", ", distinct),
            _ => $"{distinct[0]}, {distinct[1]} 외 {distinct.Count - 2}"
        };
        // A result longer than 60 characters is cut at exactly 60, even if that splits a name.
        return joined.Length <= 60 ? joined : joined[..60];
    }


    /// <summary>
    /// Returns true when at least one purchase line for the product has a non-blank shipper.
    /// ExecuteScalar returns null when the query finds no row.
    /// </summary>
    private static bool HasAnyShipper(SqliteConnection db, long productId)
    {
        using var command = db.CreateCommand();
        command.CommandText = "select 1 from transaction_items ti join transactions t on t.id = ti.transaction_id\r\n"
            + "where t.kind = 'Purchase' and ti.product_id = @pid and trim(coalesce(ti.shipper, '')) <> '' limit 1";
        AddParam(command, "@pid", productId);
        return command.ExecuteScalar() is not null;
    }


    // 이 품목의 다른 판매(이 전표보다 먼저 입력된 것)를 시점별로 되감아 재고의 변화를 따라갑니다
    private static void ReplayOtherSales(SqliteConnection db, long productId, long selfTxId, DateTime date, LotQueue queue, Dictionary<long, Lot> lotById)
    {
        // Counts only other sales of this product that come earlier than the draft: an earlier
        // date, or the same date with a lower transaction id. A new draft with id 0 treats every
        // sale on its own date as earlier. Rows are replayed by date, then by item id.
        using var command = db.CreateCommand();
        command.CommandText = """
            select ti.quantity, coalesce(ti.source_purchase_item_id, 0), coalesce(t.partner_id, 0)
            from transaction_items ti
            join transactions t on t.id = ti.transaction_id
            where t.kind = 'Sale' and ti.product_id = @pid and ti.quantity <> 0 and t.id <> @self
              and (t.tx_date < @date or (t.tx_date = @date and (@self = 0 or t.id < @self)))
            order by t.tx_date, ti.id
            """;
        AddParam(command, "@pid", productId);
        AddParam(command, "@self", selfTxId);
        AddParam(command, "@date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var qty = reader.GetDecimal(0);
            var sourceItemId = reader.GetInt64(1);
            var partnerId = reader.GetInt64(2);
            // The cost total that Take and Return update is discarded, because only the lot
            // movements matter here.
            decimal ignored = 0;
            // A negative quantity is a return. Its absolute amount goes back through queue.Return,
            // together with the partner and the source item.
            if (qty < 0)
            {
                queue.Return(-qty, ref ignored, partnerId, sourceItemId);
                continue;
            }

            // As with the draft's own lines, a sale that names a source lot draws from that lot
            // first, but only while the lot still has stock. The rest goes through FIFO.
            if (sourceItemId > 0 && lotById.TryGetValue(sourceItemId, out var lot) && lot.Remaining > 0)
            {
                var used = Math.Min(lot.Remaining, qty);
                lot.Remaining -= used;
                qty -= used;
                queue.Took(lot, used, partnerId);
            }

            queue.Take(qty, ref ignored, partnerId);
        }
    }


    // 입고 행 번호별 매입처 이름
    private static Dictionary<long, string> ShippersOf(SqliteConnection db, List<long> itemIds)
    {
        // An empty id list returns at once, which also avoids running a query with an empty "in
        // ()" list.
        var result = new Dictionary<long, string>();
        if (itemIds.Count == 0)
        {
            return result;
        }

        using var command = db.CreateCommand();
        // The ids are longs formatted with the invariant culture and placed in the SQL text. A
        // null shipper comes back as an empty trimmed string.
        command.CommandText = "select id, trim(coalesce(shipper, '')) from transaction_items where id in ("
            + string.Join(",", itemIds.Select(i => i.ToString(CultureInfo.InvariantCulture))) + ")";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result[reader.GetInt64(0)] = reader.GetString(1);
        }

        return result;
    }


    /// <summary>
    /// Set per AppDb instance after the first schema run, and never reset afterwards.
    /// </summary>
    private bool _poSchemaReady;

    /// <summary>
    /// Every purchase-order method calls this before its first query on a new connection. After the
    /// first successful run, the DDL script is skipped.
    /// </summary>
    private void EnsurePurchaseOrderSchema(SqliteConnection db)
    {
        if (_poSchemaReady)
        {
            return;
        }

        // Only creates tables and indexes that do not exist yet, so running it again changes
        // nothing. po_vendor_items and po_vendor_aliases are both keyed by the partner and product
        // pair.
        ExecuteSchema(db, """
            create table if not exists po_vendors (
                partner_id integer primary key,
                sort_no integer not null default 0,
                enabled integer not null default 1,
                include_balance integer not null default 1,
                updated_at text not null default current_timestamp
            );
            create table if not exists po_vendor_items (
                partner_id integer not null,
                product_id integer not null,
                sort_no integer not null default 0,
                slot text not null default '',
                primary key(partner_id, product_id)
            );
            create index if not exists ix_po_vendor_items_product on po_vendor_items(product_id);
            create table if not exists po_vendor_aliases (
                partner_id integer not null, product_id integer not null, alias text not null default '',
                primary key(partner_id, product_id)
            );
            create table if not exists po_lines (
                order_date text not null,
                partner_id integer not null,
                product_id integer not null,
                stock real,
                qty real,
                slot text not null default '',
                memo text not null default '',
                updated_at text not null default current_timestamp,
                primary key(order_date, partner_id, product_id)
            );
            create table if not exists po_returns (
                order_date text not null,
                partner_id integer not null,
                product_id integer not null,
                from_date text not null,
                qty real not null,
                price real,
                memo text not null default '',
                updated_at text not null default current_timestamp,
                primary key(order_date, partner_id, product_id, from_date)
            );
            create table if not exists po_sent (
                order_date text not null,
                partner_id integer not null,
                order_id text not null,
                link text not null default '',
                pin text not null default '',
                sent_at text not null default current_timestamp,
                replied_rev integer not null default 0,
                scan_rev integer not null default 0,
                scan_id integer not null default 0,
                primary key(order_date, partner_id)
            );
            create index if not exists ix_po_sent_order on po_sent(order_id);
            """);
        // Adds a unique index on auto_scan_items rows whose image_hash starts with 'po:'. A
        // SqliteException from this statement is ignored, the flag is still set, and the statement
        // is not tried again on this instance.
        try
        {
            ExecuteSchema(db, "create unique index if not exists ux_auto_scan_items_po on auto_scan_items(image_hash) where image_hash like 'po:%';");
        }
        catch (SqliteException)
        {
        }

        _poSchemaReady = true;
    }


    /// <summary>
    /// Formats a date as yyyy-MM-dd with the invariant culture, the same text form used for the
    /// dates in these queries.
    /// </summary>
    private static string PoDay(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Vendors come back ordered by sort_no, with partner_id breaking ties. Flags stored as
    /// integers are read as true when nonzero.
    /// </summary>
    public List<PoVendor> GetPoVendors()
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "select partner_id, sort_no, enabled, include_balance from po_vendors order by sort_no, partner_id";
        using var reader = command.ExecuteReader();
        var list = new List<PoVendor>();
        while (reader.Read())
        {
            list.Add(new PoVendor(reader.GetInt64(0), reader.GetInt32(1), reader.GetInt64(2) != 0, reader.GetInt64(3) != 0));
        }

        return list;
    }


    /// <summary>
    /// An upsert keyed on partner_id. Only an explicit false is stored as 0 for enabled and
    /// include_balance.
    /// </summary>
    public void SavePoVendor(PoVendor v)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "insert into po_vendors(partner_id, sort_no, enabled, include_balance, updated_at) values(@p, @s, @e, @b, current_timestamp)\r\n"
            + "on conflict(partner_id) do update set sort_no=excluded.sort_no, enabled=excluded.enabled,\r\n    include_balance=excluded.include_balance, updated_at=current_timestamp";
        AddParam(command, "@p", v.PartnerId);
        AddParam(command, "@s", v.SortNo);
        AddParam(command, "@e", v.Enabled != false ? 1 : 0);
        AddParam(command, "@b", v.IncludeBalance != false ? 1 : 0);
        command.ExecuteNonQuery();
    }


    // 발주 거래처의 순서를 목록의 위치 순서대로 저장합니다
    public void SetPoVendorOrder(IReadOnlyList<long> partnerIds)
    {
        // Each listed partner gets its list position (0, 1, 2 and so on) as sort_no, all inside
        // one transaction. Partners not in the list keep their old sort_no, which can tie with the
        // new values. A partner that is not yet a vendor is inserted with the column defaults.
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        for (var i = 0; i < partnerIds.Count; i++)
        {
            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "insert into po_vendors(partner_id, sort_no) values(@p, @s)\r\n"
                + "on conflict(partner_id) do update set sort_no=excluded.sort_no, updated_at=current_timestamp";
            AddParam(command, "@p", partnerIds[i]);
            AddParam(command, "@s", i);
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }


    // 아직 없는 거래처만 목록 끝에 추가합니다
    public void AddPoVendors(IEnumerable<long> partnerIds)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        // Ids of zero or less are skipped, and duplicates are handled once. The max(sort_no)+1
        // value is recomputed for each insert inside the transaction, so new vendors follow one
        // another at the end, starting at 0 when the table is empty.
        foreach (var partnerId in partnerIds.Where(id => id > 0).Distinct())
        {
            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "insert into po_vendors(partner_id, sort_no) select @p, (select coalesce(max(sort_no), -1) + 1 from po_vendors)\r\n"
                + "where not exists(select 1 from po_vendors where partner_id = @p)";
            AddParam(command, "@p", partnerId);
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }


    /// <summary>
    /// Deletes only the vendor row. The partner's po_vendor_items rows and aliases stay in place.
    /// </summary>
    public void RemovePoVendor(long partnerId)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "delete from po_vendors where partner_id = @p";
        AddParam(command, "@p", partnerId);
        command.ExecuteNonQuery();
    }


    /// <summary>
    /// A left join, so items without an alias get "". A null partnerId returns the items of every
    /// partner.
    /// </summary>
    public List<PoVendorItem> GetPoVendorItems(long? partnerId = null)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var command = db.CreateCommand();
        command.CommandText = "select i.partner_id, i.product_id, i.sort_no, i.slot, coalesce(a.alias, '') from po_vendor_items i left join po_vendor_aliases a on a.partner_id=i.partner_id and a.product_id=i.product_id"
            + (partnerId is null ? "" : " where i.partner_id = @p")
            + " order by i.partner_id, i.sort_no, i.product_id";
        if (partnerId is long id)
        {
            AddParam(command, "@p", id);
        }

        using var reader = command.ExecuteReader();
        var list = new List<PoVendorItem>();
        while (reader.Read())
        {
            list.Add(new PoVendorItem(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt32(2), reader.GetString(3), reader.GetString(4)));
        }

        return list;
    }


    // 거래처에 등록된 발주 품목에만 별칭을 저장합니다
    public void SavePoVendorAlias(long partnerId, long productId, string alias)
    {
        // The alias is trimmed and must be at most 80 characters with no control characters, which
        // excludes line breaks.
        AppMode.EnsureWritable();
        alias = alias.Trim();
        if (alias.Length > 80 || alias.Any(char.IsControl))
        {
            throw new InvalidOperationException("별칭은 줄바꿈 없이 80자 이내로 입력하세요.");
        }

        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var command = db.CreateCommand();
        // Inserts or updates only when the partner and product pair is registered in
        // po_vendor_items. Otherwise no row is affected, the count is 0 and the second exception
        // is thrown.
        command.CommandText = "insert into po_vendor_aliases(partner_id, product_id, alias)\r\n"
            + "select @p, @g, @a where exists(select 1 from po_vendor_items where partner_id=@p and product_id=@g)\r\n"
            + "on conflict(partner_id, product_id) do update set alias=excluded.alias";
        AddParam(command, "@p", partnerId);
        AddParam(command, "@g", productId);
        AddParam(command, "@a", alias);
        if (command.ExecuteNonQuery() != 1)
        {
            throw new InvalidOperationException("거래처에 등록된 발주 품목을 선택하세요.");
        }
    }


    // 한 거래처의 발주 품목을 다른 (활성) 매입 거래처들에 복사합니다
    internal int CopyPoVendorItems(long source, IEnumerable<long> targets, IEnumerable<long> productIds, bool overwriteExisting = false)
    {
        // The source items are read through GetPoVendorItems on a separate connection before the
        // transaction starts, and filtered to the requested product ids.
        AppMode.EnsureWritable();
        var ids = productIds.ToHashSet();
        var items = GetPoVendorItems(source).Where(i => ids.Contains(i.ProductId)).ToList();
        var copied = 0;
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        // The source partner is skipped as a target, and duplicate targets are handled once.
        foreach (var target in targets.Distinct().Where(p => p != source))
        {
            var added = 0;
            foreach (var item in items)
            {
                using var command = db.CreateCommand();
                command.Transaction = tx;
                // No row is written unless the target is an active supplier partner. New items go
                // after the target's highest sort_no. Without overwriteExisting, existing pairs
                // are left alone. With it, only their slot is replaced and their sort_no is kept.
                command.CommandText = "insert into po_vendor_items(partner_id,product_id,sort_no,slot)\r\n"
                    + "select @p,@g,(select coalesce(max(sort_no),-1)+1 from po_vendor_items where partner_id=@p),@slot\r\nwhere exists(select 1 from partners where id=@p and kind='Supplier' and is_active=1)"
                    + (overwriteExisting ? " on conflict(partner_id,product_id) do update set slot=excluded.slot" : " on conflict(partner_id,product_id) do nothing");
                AddParam(command, "@p", target); AddParam(command, "@g", item.ProductId); AddParam(command, "@slot", item.Slot);
                var n = command.ExecuteNonQuery(); added += n;
                // Aliases are copied only in overwrite mode, and only for rows the insert or
                // update affected. In the other mode, newly added items get no alias.
                if (n > 0 && overwriteExisting)
                {
                    command.Parameters.Clear(); command.CommandText = "insert into po_vendor_aliases(partner_id,product_id,alias) values(@p,@g,@a) on conflict(partner_id,product_id) do update set alias=excluded.alias";
                    AddParam(command, "@p", target); AddParam(command, "@g", item.ProductId); AddParam(command, "@a", item.Alias); command.ExecuteNonQuery();
                }
            }
            // A target joins the vendor list only when at least one item was written for it. An
            // existing vendor row is left unchanged, so its position is kept.
            if (added > 0)
            {
                using var vendor = db.CreateCommand();
                vendor.Transaction = tx;
                vendor.CommandText = "insert or ignore into po_vendors(partner_id,sort_no) select @p,(select coalesce(max(sort_no),-1)+1 from po_vendors)";
                AddParam(vendor, "@p", target);
                vendor.ExecuteNonQuery();
                copied += added;
            }
        }
        // The return value is the total number of affected item rows across all targets, including
        // slot updates in overwrite mode.
        tx.Commit(); return copied;
    }

    // 거래처의 발주 품목 목록을 통째로 바꿉니다 (중복·잘못된 품목은 건너뜁니다)
    public void ReplacePoVendorItems(long partnerId, IReadOnlyList<(long ProductId, string Slot)> items)
    {
        // Deletes all of the partner's items and reinserts the given list in one transaction, so
        // an empty list clears them. Aliases are not touched.
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        using (var delete = db.CreateCommand())
        {
            delete.Transaction = tx;
            delete.CommandText = "delete from po_vendor_items where partner_id = @p";
            AddParam(delete, "@p", partnerId);
            delete.ExecuteNonQuery();
        }

        var seen = new HashSet<long>();
        var sort = 0;
        foreach (var (productId, slot) in items)
        {
            // Ids of zero or less and repeated ids are skipped without using up a sort number.
            // Example: products 5, 0, 5, 7 are stored as 5 with sort 0 and 7 with sort 1.
            if (productId <= 0 || !seen.Add(productId))
            {
                continue;
            }

            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "insert into po_vendor_items(partner_id, product_id, sort_no, slot) values(@p, @g, @s, @slot)";
            AddParam(command, "@p", partnerId);
            AddParam(command, "@g", productId);
            AddParam(command, "@s", sort++);
            AddParam(command, "@slot", PurchaseOrders.NormalizeSlot(slot));
            command.ExecuteNonQuery();
        }

        // If the partner is not yet a vendor, it is added at the end of the vendor list.
        using (var vendor = db.CreateCommand())
        {
            vendor.Transaction = tx;
            vendor.CommandText = "insert into po_vendors(partner_id, sort_no) select @p, (select coalesce(max(sort_no), -1) + 1 from po_vendors)\r\n"
                + "where not exists(select 1 from po_vendors where partner_id = @p)";
            AddParam(vendor, "@p", partnerId);
            vendor.ExecuteNonQuery();
        }

        tx.Commit();
    }


    /// <summary>
    /// Product ids not registered for the partner match no row and are passed over without an
    /// error.
    /// </summary>
    public void SetPoVendorItemSlots(long partnerId, IEnumerable<long> productIds, string slot)
    {
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        foreach (var productId in productIds.Distinct())
        {
            using var command = db.CreateCommand();
            command.Transaction = tx;
            command.CommandText = "update po_vendor_items set slot = @s where partner_id = @p and product_id = @g";
            AddParam(command, "@s", PurchaseOrders.NormalizeSlot(slot)); AddParam(command, "@p", partnerId); AddParam(command, "@g", productId);
            command.ExecuteNonQuery();
        }
        tx.Commit();
    }

    // 품목의 발주 거래처를 지정합니다 (moveFrom이 있으면 그 거래처에서 빼고 slot을 이어받습니다)
    public void AssignPoVendorItem(long productId, long partnerId, long moveFrom = 0)
    {
        // moveFrom is ignored when it is 0 or equals partnerId. The slot is read before the row is
        // deleted, and it becomes "" when there is no row to move. A partnerId of 0 only removes
        // the item from moveFrom.
        using var db = Open();
        EnsurePurchaseOrderSchema(db);
        using var tx = db.BeginTransaction();
        var carriedSlot = "";
        if (moveFrom > 0 && moveFrom != partnerId)
        {
            using (var readSlot = db.CreateCommand())
            {
                readSlot.Transaction = tx;
                readSlot.CommandText = "select slot from po_vendor_items where partner_id = @f and product_id = @g";
                AddParam(readSlot, "@f", moveFrom);
                AddParam(readSlot, "@g", productId);
                carriedSlot = readSlot.ExecuteScalar() as string ?? "";
            }
            using var remove = db.CreateCommand();
            remove.Transaction = tx;
            remove.CommandText = "delete from po_vendor_items where partner_id = @f and product_id = @g";
            AddParam(remove, "@f", moveFrom);
            AddParam(remove, "@g", productId);
            remove.ExecuteNonQuery();
        }

        if (partnerId > 0)
        {
            using var command = db.CreateCommand();
            command.Transaction = tx;
            // Because of insert or ignore, if the target already lists the product, its existing
            // row and slot stay unchanged. One command runs both statements: it appends the item,
            // then adds the partner to the vendor list if it is missing.
            command.CommandText = "insert or ignore into po_vendor_items(partner_id, product_id, sort_no, slot)\r\n"
                + "select @p, @g, coalesce((select max(sort_no) + 1 from po_vendor_items where partner_id = @p), 0), @slot;\r\n"
                + "insert into po_vendors(partner_id, sort_no) select @p, (select coalesce(max(sort_no), -1) + 1 from po_vendors)\r\n"
                + "where not exists(select 1 from po_vendors where partner_id = @p);";
            AddParam(command, "@p", partnerId);
            AddParam(command, "@g", productId);
            AddParam(command, "@slot", carriedSlot);
            command.ExecuteNonQuery();
        }

        tx.Commit();
    }
}
