/*
 * Keeps store-order data in SQLite: each partner's ordered item list (co_items), an ordered list
 * of supplier partners (co_stores), one link record per partner (co_links), and the state of
 * customer orders measured against recorded sales. Each method opens its own connection. Methods
 * that touch co_* tables call EnsureStoreOrderSchema first, and writes of many rows run in one
 * transaction. CopyCoItems and CopyCoGroups read lists through GetCoItems and write them back
 * through ReplaceCoItems, which also adds the target to co_stores. Customer orders are found by an
 * order-number marker in raw_text, using the same glob pattern in FindCustomerOrderByCoOrderId and
 * in the inbox update of ReconcileOnlineOrders.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Replaces the partner's whole item list: a delete and the re-inserts share one transaction,
    /// so a failure before Commit leaves the old list in place. An empty items list leaves the
    /// partner with no items, but the partner is still added to co_stores.
    /// </summary>
    public void ReplaceCoItems(long partnerId, IReadOnlyList<(long pid, string grp)> items)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var tx = conn.BeginTransaction();

        using (var del = conn.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from co_items where partner_id = @p";
            AddParam(del, "@p", partnerId);
            del.ExecuteNonQuery();
        }

        var seen = new HashSet<long>();
        // sort_no is renumbered from 0 and counts only the rows kept. For example,
        // (5,"A"),(0,"B"),(5,"C"),(7,"") stores product 5 at 0 with group "A" and product 7 at 1.
        var sortNo = 0;
        foreach (var (pid, grp) in items)
        {
            // Non-positive ids are dropped as well, and a skipped entry does not use up a sort
            // number.
            if (pid <= 0 || !seen.Add(pid)) continue; // 중복 물품은 첫 건만
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "insert into co_items(partner_id, product_id, sort_no, grp) values(@p, @g, @s, @grp)";
            AddParam(cmd, "@p", partnerId);
            AddParam(cmd, "@g", pid);
            AddParam(cmd, "@s", sortNo++);
            AddParam(cmd, "@grp", (grp ?? "").Trim());
            cmd.ExecuteNonQuery();
        }

        // 사입처는 이 목록에 있는 거래처뿐이라, 물품 명단이 사입처면 목록에도 함께 올린다.
        using (var stores = conn.CreateCommand())
        {
            stores.Transaction = tx;
            // Adds the partner at the end of the list with max(sort_no)+1, or 0 when the table is
            // empty, through coalesce(-1). A partner already in the list keeps its position.
            stores.CommandText = """
insert into co_stores(partner_id, sort_no) select @p, (select coalesce(max(sort_no), -1) + 1 from co_stores)
where not exists(select 1 from co_stores where partner_id = @p)
""";
            AddParam(stores, "@p", partnerId);
            stores.ExecuteNonQuery();
        }

        tx.Commit();
    }

    /// <summary>사입처 거래처 id 순서.</summary>
    public List<long> GetCoStores()
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var cmd = conn.CreateCommand();
        // Ties are possible because SetCoStoreOrder renumbers only the partners it is given, so
        // partner_id breaks them.
        cmd.CommandText = "select partner_id from co_stores order by sort_no, partner_id";
        using var r = cmd.ExecuteReader();
        var ids = new List<long>();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>사입처 목록에 없는 물품 주인은 목록에 올린다(기존 명단 순서 뒤에 붙임). 이미 있는 건 건드리지 않는다.</summary>
    public void AddCoStores(IEnumerable<long> partnerIds)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var tx = conn.BeginTransaction();
        // Each insert sees the earlier ones in the same transaction. With a current max of 4, two
        // new ids get 5 and 6.
        foreach (var pid in partnerIds.Where(id => id > 0).Distinct())
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = """
insert into co_stores(partner_id, sort_no) select @p, (select coalesce(max(sort_no), -1) + 1 from co_stores)
where not exists(select 1 from co_stores where partner_id = @p)
""";
            AddParam(cmd, "@p", pid);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>사입처 목록에서 그 거래처를 뺀다 — 이미 넣은 품목은 그대로 둔다(사입처에서 뺀다고 물품 명단을 지우지 않는다).</summary>
    public void RemoveCoStore(long partnerId)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var cmd = conn.CreateCommand();
        // Leaves a gap in sort_no. The other rows are not renumbered.
        cmd.CommandText = "delete from co_stores where partner_id = @p";
        AddParam(cmd, "@p", partnerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>사입처 목록 순서를 주어진 차례대로 다시 매긴다(없는 거래처는 새로 올림).</summary>
    public void SetCoStoreOrder(IReadOnlyList<long> partnerIds)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var tx = conn.BeginTransaction();
        // An upsert: each listed partner gets its index as sort_no. Partners left out keep their
        // old numbers and may tie with listed ones. If an id appears twice, its last position
        // wins.
        for (var i = 0; i < partnerIds.Count; i++)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText =
                "insert into co_stores(partner_id, sort_no) values(@p, @s) on conflict(partner_id) do update set sort_no=excluded.sort_no";
            AddParam(cmd, "@p", partnerIds[i]);
            AddParam(cmd, "@s", i);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>한 거래처의 물품 명단을 다른 거래처들 뒤에 붙인다 — 이미 있는 물품은 건너뛴다. 붙인 건수를 돌려준다.</summary>
    public int CopyCoItems(long fromPartnerId, IEnumerable<long> toPartnerIds)
    {
        // The source list is read once. Missing source items are added after the target's own
        // items, in the order GetCoItems returns them, and they keep the source's group.
        var source = GetCoItems(fromPartnerId);
        var added = 0;
        foreach (var target in toPartnerIds.Where(t => t > 0 && t != fromPartnerId).Distinct())
        {
            List<(long, string)> items = GetCoItems(target).Select(i => (i.ProductId, i.Group)).ToList();
            var have = items.Select(i => i.Item1).ToHashSet();
            var extra = source.Where(s => !have.Contains(s.ProductId)).Select(s => (s.ProductId, s.Group)).ToList();
            items.AddRange(extra);
            added += extra.Count;
            // Each target is written in its own transaction, so if a later target fails, the
            // earlier ones stay written. The target is rewritten and added to co_stores even when
            // it gains nothing.
            ReplaceCoItems(target, items);
        }
        return added;
    }

    /// <summary>한 거래처의 묶음(그룹) 이름과 묶음 순서를 다른 거래처들의 같은 물품에 옮긴다.
    /// (바뀐 물품 수, 겹치는 물품이 없어 건너뛴 거래처 수)를 돌려준다.</summary>
    public (int changed, int skipped) CopyCoGroups(long fromPartnerId, IEnumerable<long> toPartnerIds,
        IReadOnlyList<string>? groupOrder = null)
    {
        // Sorted by SortNo so that "first" below follows the list order.
        var source = GetCoItems(fromPartnerId).OrderBy(i => i.SortNo).ToList();
        // Maps each product to its first non-blank trimmed group. Products whose group is blank
        // are left out, so they never change a target's group.
        var map = source.Where(s => s.Group.Trim().Length > 0)
            .GroupBy(s => s.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Group.Trim());
        // Without groupOrder, groups are ordered by their first appearance in the source. Groups
        // "B","A","B" give [B, A].
        IReadOnlyList<string> order = groupOrder
            ?? source.Select(s => s.Group.Trim()).Where(g => g.Length > 0).Distinct().ToList();
        var changed = 0;
        var skipped = 0;
        foreach (var target in toPartnerIds.Where(t => t > 0 && t != fromPartnerId).Distinct())
        {
            List<(long, string)> current = GetCoItems(target).OrderBy(i => i.SortNo)
                .Select(i => (i.ProductId, i.Group.Trim())).ToList();
            // A target that shares only blank-group products, or none at all, with the source
            // counts as skipped and is not touched.
            if (!current.Any(c => map.ContainsKey(c.Item1)))
            {
                skipped++;
                continue;
            }
            List<(long, string)> next = current
                .Select(c => (c.Item1, map.TryGetValue(c.Item1, out var grp) ? grp : c.Item2)).ToList();
            // Counted before reordering, by comparing the same positions, so the result is the
            // number of items whose group changed.
            changed += next.Zip(current).Count(p => p.First.Item2 != p.Second.Item2);
            next = CoLinksPage.OrderByGroups(next, order);
            // Writes only when the group or the order actually changed. An unchanged target is not
            // rewritten.
            if (!next.SequenceEqual(current)) ReplaceCoItems(target, next);
        }
        return (changed, skipped);
    }

    public List<CoLink> GetCoLinks()
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var cmd = conn.CreateCommand();
        // Dates are stored as text. An unparsable created_at becomes DateTime.MinValue, and an
        // unparsable last_order_at becomes null.
        cmd.CommandText = "select partner_id, link_id, link, pin, note, created_at, last_order_at from co_links";
        using var r = cmd.ExecuteReader();
        var list = new List<CoLink>();
        while (r.Read())
            list.Add(new CoLink(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                DateTime.TryParse(r.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ca) ? ca : DateTime.MinValue,
                DateTime.TryParse(r.GetString(6), CultureInfo.InvariantCulture, DateTimeStyles.None, out var la) ? la : null));
        return list;
    }

    public void SaveCoLink(long partnerId, string linkId, string link, string pin, string note)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var cmd = conn.CreateCommand();
        // One row per partner. If link_id changes, link and pin are overwritten even with empty
        // values. If link_id stays the same, an empty link or pin keeps the stored value, so the
        // same id with pin '' keeps the old pin. The note is always replaced.
        cmd.CommandText = """
insert into co_links(partner_id, link_id, link, pin, note) values(@p, @id, @l, @pin, @note)
on conflict(partner_id) do update set
    link = case when excluded.link_id <> co_links.link_id or excluded.link <> '' then excluded.link else co_links.link end,
    pin = case when excluded.link_id <> co_links.link_id or excluded.pin <> '' then excluded.pin else co_links.pin end,
    link_id = excluded.link_id, note = excluded.note
""";
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@id", linkId);
        AddParam(cmd, "@l", link);
        AddParam(cmd, "@pin", pin);
        AddParam(cmd, "@note", note);
        cmd.ExecuteNonQuery();
    }

    public void DeleteCoLink(long partnerId)
    {
        using var conn = Open();
        EnsureStoreOrderSchema(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "delete from co_links where partner_id = @p";
        AddParam(cmd, "@p", partnerId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>'※ 주문 번호 {orderId}' → (id, 주문 상태) — 안 보냈거나 그 id 주문이 없으면 null.</summary>
    public (long id, string status)? FindCustomerOrderByCoOrderId(string coOrderId)
    {
        // An empty id returns null without running a query.
        if (coOrderId.Length == 0) return null;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // When several orders match, the highest id wins. The number matches regardless of case.
        cmd.CommandText = "select id, status from customer_orders where lower(raw_text || char(10)) glob @m order by id desc limit 1";
        AddParam(cmd, "@m", "*※ 주문 번호 " + coOrderId.ToLowerInvariant() + "[^0-9a-z]*");
        using var r = cmd.ExecuteReader();
        return r.Read() ? (r.GetInt64(0), r.GetString(1)) : null;
    }

    /// <summary>그 거래처·주문일에 온라인 주문이 하나뿐이고 그 뒤로 새 매출이 들어왔으면 주문을 처리완료로 돌린다.
    /// 끝난 주문에 딸린 받은 편지도 함께 처리완료로 닫는다. 처리완료로 돌린 주문 수를 돌려준다.</summary>
    public int ReconcileOnlineOrders()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Builds the placeholders @s0, @s1, … with one per sender. The same list is used twice in
        // the SQL, and each name is bound once.
        var senders = string.Join(",", OnlineOrderSenders.Select((_, i) => "@s" + i));
        // An order is closed only if it is pending or sent, comes from an online sender, and a
        // Sale on the same store and date was created at or after the order and is not already any
        // order's sale_tx. It must also be the only such pending order for that store and date: if
        // there are two, neither is closed.
        cmd.CommandText =
            "update customer_orders set status = @done where contact_name in (" + senders + ")" +
            " and status in ('대기', @sent)" +
            " and exists(select 1 from transactions t where t.kind = 'Sale' and t.partner_id = customer_orders.store_id" +
            " and t.tx_date = customer_orders.order_date and t.created_at >= customer_orders.created_at" +
            " and t.id not in (select c3.sale_tx from customer_orders c3 where c3.sale_tx > 0))" +
            " and (select count(*) from customer_orders c2 where c2.store_id = customer_orders.store_id" +
            " and c2.order_date = customer_orders.order_date and c2.status in ('대기', @sent)" +
            " and c2.contact_name in (" + senders + ")) = 1";
        AddParam(cmd, "@done", OrderStatusDoneBySale);
        AddParam(cmd, "@sent", OrderStatusSentToInput);
        for (var i = 0; i < OnlineOrderSenders.Length; i++)
            AddParam(cmd, "@s" + i, OnlineOrderSenders[i]);
        // Only the orders closed here are counted, not the inbox rows updated below.
        var count = cmd.ExecuteNonQuery();

        using var inbox = conn.CreateCommand();
        // An inbox row named "co:" plus an order id takes the id from the fourth character on and
        // matches it with the same glob as FindCustomerOrderByCoOrderId. The row is closed when
        // that order is done, skipped or changed, and the order's status is added to
        // result_summary. If no order matches, the subquery is null and the row stays pending.
        inbox.CommandText =
            "update telegram_inbox set status = '처리완료', result_summary = result_summary || ' · ' || " +
            "(select c.status from customer_orders c where lower(c.raw_text || char(10)) glob '*※ 주문 번호 ' || lower(substr(telegram_inbox.file_name, 4)) || '[^0-9a-z]*' order by c.id desc limit 1)" +
            " where file_name like 'co:%' and status = '대기'" +
            " and (select c.status from customer_orders c where lower(c.raw_text || char(10)) glob '*※ 주문 번호 ' || lower(substr(telegram_inbox.file_name, 4)) || '[^0-9a-z]*' order by c.id desc limit 1)" +
            " in (@done, @skip, @chg)";
        AddParam(inbox, "@done", OrderStatusDoneBySale);
        AddParam(inbox, "@skip", OrderStatusSkipped);
        AddParam(inbox, "@chg", "바뀜(고친 주문 있음)");
        inbox.ExecuteNonQuery();
        return count;
    }

    /// <summary>대기·매출입력으로 보냄 상태의 주문을 처리완료로 — 매출 id가 있으면 함께 남긴다.</summary>
    public void MarkCustomerOrderDone(long id, long saleTxId = 0)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "update customer_orders set status = @done, sale_tx = case when @tx > 0 then @tx else sale_tx end where id = @id and status in ('대기', @sent)";
        AddParam(cmd, "@tx", saleTxId);
        AddParam(cmd, "@done", OrderStatusDoneBySale);
        AddParam(cmd, "@sent", OrderStatusSentToInput);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>주문 번호로 찾은 주문의 (id, 거래처 id, 원문, 상태, 주문일) — 없으면 null.</summary>
    public (long id, long storeId, string rawText, string status, DateTime orderDate)? GetCustomerOrderByCoOrderId(string coOrderId)
    {
        // The lookup and this read use separate connections. If the row is gone by the second
        // query, the result is null.
        if (FindCustomerOrderByCoOrderId(coOrderId) is not { } order) return null;
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select store_id, raw_text, order_date from customer_orders where id = @id";
        AddParam(cmd, "@id", order.id);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // A null store_id becomes 0 and a null raw_text becomes "". Unlike GetCoLinks, an
        // unparsable order_date makes DateTime.Parse throw instead of falling back.
        return (order.id,
            r.IsDBNull(0) ? 0L : r.GetInt64(0),
            r.IsDBNull(1) ? "" : r.GetString(1),
            order.status,
            DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture));
    }

    /// <summary>온라인 주문이면서 아직 대기·매출입력으로 보냄 상태인지.</summary>
    public static bool IsPendingOnlineOrder(string contact, string status) =>
        OnlineOrderSenders.Contains(contact) && (status == "대기" || status == OrderStatusSentToInput);

    /// <summary>주문 목록 — 최근 두 달~30일 뒤 주문 전부에, 그보다 오래된(1년 안) 아직 안 끝난 온라인 주문을 덧붙인다.</summary>
    public List<(long, long, string, DateTime, string, string, string, string, string)> GetCustomerOrdersForList(DateTime today)
    {
        // The older window ends the day before the recent one starts, and ids removes any order
        // that appears in both. Item5 and Item8 are passed as contact and status.
        var recent = GetCustomerOrders(today.Date.AddMonths(-2), today.Date.AddDays(30));
        var ids = recent.Select(r => r.Item1).ToHashSet();
        var olderPending = GetCustomerOrders(today.Date.AddYears(-1), today.Date.AddMonths(-2).AddDays(-1))
            .Where(o => IsPendingOnlineOrder(o.Item5, o.Item8) && !ids.Contains(o.Item1));
        var list = new List<(long, long, string, DateTime, string, string, string, string, string)>();
        list.AddRange(recent);
        list.AddRange(olderPending);
        return list;
    }
}
