/*
 * Gathers several queries. Door-sign lookups tolerate a missing door_signs table; one method scans
 * transactions whose memo contains '#'; another appends delivery order rows in a transaction.
 * Batch methods look up locked transactions and products by id, and one maps delivery orders to
 * the corner of their source transaction's item lines. The batch methods drop non-positive and
 * duplicate ids, and they return an empty result without opening a connection when no ids are
 * left.
 */
namespace JalvaTec;

using System.Globalization;
using Microsoft.Data.Sqlite;

internal sealed partial class AppDb
{
    /// <summary>서명(PNG) 단건 조회. 없으면 null. 테이블 없으면 null.</summary>
    internal DoorSign? GetDoorSign(string rid)
    {
        // An empty rid returns null before any connection is opened, and a missing table also
        // yields null rather than an error.
        if (rid.Length == 0) return null;
        using var db = Open();
        if (!TableExists(db, "door_signs")) return null;
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select rid, png, name, signed_at, received_at from door_signs where rid=@r";
        AddParam(cmd, "@r", rid);
        using var r = cmd.ExecuteReader();
        // The png column is read as a raw byte array. If there is no row for rid, the method
        // returns null.
        return r.Read()
            ? new DoorSign(r.GetString(0), (byte[])r.GetValue(1), r.GetString(2), r.GetString(3), r.GetString(4))
            : null;
    }

    /// <summary>서명 메타(PNG 제외) 목록. 테이블 없으면 빈 목록.</summary>
    internal List<DoorSignInfo> GetDoorSignInfos()
    {
        var list = new List<DoorSignInfo>();
        using var db = Open();
        if (!TableExists(db, "door_signs")) return list;
        using var cmd = db.CreateCommand();
        // Sorted descending on the stored signed_at text, with ties broken by received_at.
        cmd.CommandText = "select rid, name, signed_at, received_at from door_signs order by signed_at desc, received_at desc";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DoorSignInfo(
                r.GetString(0),
                r.GetString(1),
                r.GetString(2),
                r.GetString(3)));
        return list;
    }

    /// <summary>(Id, Memo) — memo LIKE '%#%'.</summary>
    internal List<(long Id, string Memo)> GetTransactionsWithHashMemo()
    {
        var list = new List<(long Id, string Memo)>();
        using var db = Open();
        using var cmd = db.CreateCommand();
        // LIKE '%#%' matches a '#' anywhere in the memo.
        cmd.CommandText = "select id, memo from transactions where memo like '%#%'";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add((r.GetInt64(0), r.GetString(1))); // 원본 그대로(.Trim 안 함)
        return list;
    }

    public void AppendDeliveryOrders(IEnumerable<DeliveryOrderRow> rows, long sourceTxId)
    {
        // rows is enumerated once. An empty input returns without opening a connection.
        var values = rows.ToList();
        if (values.Count == 0) return;
        using var db = Open();
        // All inserts share one transaction. If any insert throws, Commit is never reached and
        // disposing the transaction rolls back the earlier rows. Every row gets the same
        // source_tx_id.
        using var tx = db.BeginTransaction();
        foreach (var row in values)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"insert into delivery_orders(store_name, delivery_date, product_name, spec, origin, quantity, unit, source_page, memo, source_tx_id)
values(@store, @date, @name, @spec, @origin, @qty, @unit, @source, @memo, @txid)";
            AddParam(cmd, "@store", row.StoreName);
            AddParam(cmd, "@date", row.DeliveryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@name", row.ProductName);
            AddParam(cmd, "@spec", row.Spec);
            AddParam(cmd, "@origin", row.Origin);
            AddParam(cmd, "@qty", row.Quantity);
            AddParam(cmd, "@unit", row.Unit);
            AddParam(cmd, "@source", row.SourcePage);
            AddParam(cmd, "@memo", row.Memo);
            AddParam(cmd, "@txid", sourceTxId);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    public HashSet<long> GetAppendLockedTransactionIds(IEnumerable<long> transactionIds)
    {
        var locked = new HashSet<long>();
        var ids = transactionIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return locked;
        using var db = Open();
        // One connection is reused for every check, and no transaction is passed.
        foreach (var id in ids)
            if (IsLockedForImportAppend(db, null, id)) locked.Add(id);
        return locked;
    }

    public Dictionary<long, Product> GetProductsByIds(IEnumerable<long> productIds)
    {
        var result = new Dictionary<long, Product>();
        var ids = productIds.Where(id => id > 0).Distinct().ToList();
        if (ids.Count == 0) return result;
        // Example: 1,200 ids run as three queries of 500, 500 and 200 parameters named from @p0
        // upward. Ids with no product row are simply absent from the result.
        using var db = Open();
        // 500개씩 나눠서 조회
        foreach (var part in ids.Chunk(500))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = $@"select id, code, name, origin, spec, unit, default_purchase_price, default_sale_price, is_active,
       category, standard_name, grade, is_taxable, nominal_qty_in_base, base_unit
from products
where id in ({string.Join(",", part.Select((_, i) => "@p" + i))})";
            for (var i = 0; i < part.Length; i++) AddParam(cmd, "@p" + i, part[i]);
            using var r = cmd.ExecuteReader();
            while (r.Read()) { var p = ReadProduct(r); result[p.Id] = p; }
        }
        return result;
    }

    /// <summary>출고주문(id)의 원장(source_tx_id) 품목 → corner 맵.
    /// 같은 (tx, 품목명) 은 원장 품목 id 순서 큐에서 FIFO 로 하나씩 대응. 빈 corner 는 제외.</summary>
    public Dictionary<long, string> GetDeliveryOrderCorners(IEnumerable<long> ids)
    {
        var map = new Dictionary<long, string>();
        var list = ids.Where(i => i > 0).Distinct().ToList();
        if (list.Count == 0) return map;
        using var db = Open();
        var orders = new List<(long DoId, long TxId, string ProductName)>();
        // Ids are written straight into the IN list as integer text, 400 per query. Orders with a
        // source_tx_id of 0 or less are left out.
        foreach (var part in list.Chunk(400))
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, source_tx_id, product_name from delivery_orders where source_tx_id > 0"
                + " and id in (" + string.Join(",", part) + ") order by source_tx_id, id";
            using var r = cmd.ExecuteReader();
            while (r.Read()) orders.Add((r.GetInt64(0), r.GetInt64(1), r.GetString(2)));
        }
        // For each source transaction, item lines are read in id order and each product name gets
        // a queue of its trimmed corners. Orders of that transaction then take corners in their
        // own id order. Example: items Apple/A and Apple/empty, with orders 10 and 11 both Apple.
        // Order 10 maps to A, order 11 consumes the empty corner and gets no entry, and a third
        // Apple order would find the queue empty.
        foreach (var byTx in orders.GroupBy(o => o.TxId))
        {
            var queues = new Dictionary<string, Queue<string>>(StringComparer.Ordinal);   // ProductName → 원장 corner 순서 FIFO
            using (var cmd = db.CreateCommand())
            {
                cmd.CommandText = "select product_name, coalesce(corner, '') from transaction_items where transaction_id = @tx order by id";
                AddParam(cmd, "@tx", byTx.Key);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Names are compared exactly, untrimmed and case-sensitive, so an order name
                    // that differs only in spacing gets no corner.
                    var name = r.GetString(0);
                    if (!queues.TryGetValue(name, out var q)) queues[name] = q = new Queue<string>();
                    q.Enqueue(r.GetString(1).Trim());
                }
            }
            foreach (var o in byTx.OrderBy(o => o.DoId))
                if (queues.TryGetValue(o.ProductName, out var q) && q.Count > 0)
                {
                    var c = q.Dequeue();                                                  // 큐 소진(중복 대응 방지 FIFO)
                    if (c.Length > 0) map[o.DoId] = c;
                }
        }
        return map;
    }
}
