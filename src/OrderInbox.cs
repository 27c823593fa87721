namespace JalvaTec;

using System.Text.Json;
using Microsoft.Data.Sqlite;

/// <summary>채팅·텔레그램·전화·주문 링크로 들어온 주문을 한 목록(대기·본 것·넣은 건·휴지통)으로 묶는다.</summary>
internal static class OrderInbox {
    /// <summary>아직 안 본 대기 거래처 수, 이미 본 거래처 수, 숨겨진 건 수, 오래된 주문 순 거래처 이름.</summary>
    internal static (int Visible, int Hidden, int Excluded, List<string> Stores) CountPending(AppDb db) {
        List<ProvisionalOrders.Store> stores = ProvisionalOrders.Collect(db);
        int hidden = ProvisionalOrders.LastHidden;
        Dictionary<string, OrderSeen> seen = db.GetOrderSeen();
        // A store stays pending while even one of its orders is unseen. A store with no orders
        // counts as seen because All is true on an empty sequence.
        int visible = stores.Count(s => !Keys(s).All(seen.ContainsKey));
        return (visible, stores.Count - visible, hidden, stores.OrderBy(s => s.Orders.Min(o => o.At)).Select(s => s.Name).ToList());
    }

    internal static string Me() {
        // The activity user takes priority, then the machine name. An empty string is returned if
        // neither is available.
        if (AppDb.ActivityUser.Length > 0) return AppDb.ActivityUser;
        try { return Environment.MachineName; } catch (InvalidOperationException) { return ""; }
    }

    internal static IEnumerable<string> Keys(ProvisionalOrders.Store s) => s.Orders.Select(ProvisionalOrders.OrderKey);
    internal static string Summarize(IReadOnlyList<ProvisionalOrders.Line> lines) {
        if (lines.Count == 0) return "(품목을 못 읽음)";
        // Quantity keeps up to three decimals. 2.5 shows as 2.5, 3 as 3, and 1.23456 as 1.235.
        string first = $"{lines[0].Name} {lines[0].Qty:0.###}{lines[0].Unit}";
        return lines.Count <= 1 ? first : $"{first} 외 {lines.Count - 1}";
    }

    internal static List<Row> Load(AppDb db, int days) {
        Dictionary<string, OrderSeen> seen = db.GetOrderSeen();
        var rows = new List<Row>();
        // 대기 건 — 거래처별로 묶인 주문
        foreach (ProvisionalOrders.Store store in ProvisionalOrders.Collect(db, days)) {
            var keys = Keys(store).ToList();
            bool allSeen = keys.All(seen.ContainsKey);
            // This runs only when every key is seen, so the indexer cannot miss. It picks the
            // earliest seen record for the store.
            OrderSeen? past = allSeen ? keys.Select(k => seen[k]).OrderBy(x => x.At).First() : null;
            var flags = new List<string>();
            // 한 거래처의 주문이 여럿일 때 합쳐진걸 알림 — 한 줄만 보이면 중복 자동저장인지 다른 주문인지 구분이 안 된다.
            if (store.Orders.Count > 1) flags.Add($"주문 {store.Orders.Count}건{(store.Views.Any(v => v.Warn) ? " ⚠" : "")}");
            if (store.StoreId <= 0) flags.Add("새 매출처"); // 등록된 매출처와 맞춰지지 않은 건
            // 주문 원문 = 합쳐진 전체
            string raw = string.Join("\n\n", store.Orders.Select(o => o.RawText).Where(t => t.Length > 0));
            rows.Add(new(allSeen ? OrderInboxView.Seen : OrderInboxView.New, store.Name, store.StoreId,
                string.Join(", ", store.Orders.Select(o => o.Source).Distinct()), store.Orders.Max(o => o.At),
                Summarize(store.Lines), string.Join(" · ", flags), raw, store, null, 0, null, past));
        }
        // 넣은 건(자동저장 + 발주 회신 매출 초안) + 휴지통(빼낸 건).
        DateTime today = DateTime.Today;
        int depth = days <= 0 ? 30 : days; // 일수가 없으면 30일치
        var productsLazy = new Lazy<List<Product>>(() => db.GetActiveProducts()); // 품목은 처음 필요할 때 한 번만 읽는다
        foreach (AutoScanItem x in db.GetAutoScanItemsForList("sale", today)
            .Where(x => x.Status == "저장완료" && IsOrderScan(x))) { // 발주 회신도 넣었으면 『최근 넣은 건』에 보여야 한다
            // Falls back to the scan date when no creation time is stored.
            DateTime at = x.CreatedAt ?? x.ScanDate;
            if (!ProvisionalOrders.IsRecent(at, depth)) continue;
            // 주문 원문 — 스캔 결과가 담은 원문
            string raw = RawOf(x);
            rows.Add(new(OrderInboxView.Done, ProvisionalOrders.DeclaredName(x), 0, ProvisionalOrders.SourceOf(x), at,
                SummaryOf(db, productsLazy.Value, x, raw), "매출 넣음", raw, null, x));
        }
        // 주문 링크로 받은 주문 중 처리 완료·안 함 건
        try {
            foreach ((long orderId, long userId, string name, DateTime at, _, _, string raw, string status, string resultJson) in db.GetCustomerOrdersForList(today)) {
                OrderInboxView? view = status switch { "처리완료(매출 입력됨)" => OrderInboxView.Done, "안 함" => OrderInboxView.Trash, _ => null }; // 그 밖의 상태는 목록에 올리지 않음
                if (view is null) continue;
                DateTime when = DateTime.TryParse(resultJson, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime rt) ? rt : at; // 처리한 시각을 읽을 수 없으면 주문 시각
                if ((view.Value == OrderInboxView.Done ? !ProvisionalOrders.IsRecent(when, depth) : when < today.AddDays(-30))) continue; // 처리완료는 보기 일수 기준, 안 함은 30일
                var lines = ProvisionalOrders.ParseText(db, productsLazy.Value, userId, raw); // 요약은 주문 원문에서 다시 만든다
                rows.Add(new(view.Value, name, userId, "📝 주문 링크", when, Summarize(lines), view.Value == OrderInboxView.Done ? "매출 넣음" : "휴지통(안 함)", raw, null, null, orderId));
            }
        } catch (SqliteException) { /* CustomerOrder 테이블이 없는 오래된 DB — 조용히 건너뜀 */ }
        // 빼낸 건(자동저장) — 날짜는 스캔 시각이 아니라 빼낸 날 기준 30일.
        foreach (TrashTransaction t in db.GetTrashTransactions().Where(t => t.Kind == "ScanSale")) {
            // An unreadable deletion time becomes MinValue, so the 30-day check drops that entry.
            DateTime at = DateTime.TryParse(t.DeletedAt, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out DateTime d) ? d : DateTime.MinValue;
            if (at < today.AddDays(-30)) continue;
            AppDb.ScanTrashPayload? payload;
            // A malformed payload still yields a row, with an empty source, summary and raw text.
            try { payload = JsonSerializer.Deserialize<AppDb.ScanTrashPayload>(t.Payload); } catch (JsonException) { payload = null; }
            AutoScanItem? first = payload?.Scans.FirstOrDefault();
            string raw = first is null ? "" : RawOf(first);
            rows.Add(new(OrderInboxView.Trash, t.PartnerName.Length > 0 ? t.PartnerName : "거래처 미인식", 0,
                first is null ? "" : ProvisionalOrders.SourceOf(first), at,
                first is null ? "" : SummaryOf(db, productsLazy.Value, first, raw), "휴지통", raw, null, null, 0, t));
        }
        return rows;
    }

    /// <summary>주문 경로(텔레그램·전화·AI입력함·PC·발주 회신·HHT 일괄)로 들어온 스캔인지.</summary>
    internal static bool IsOrderScan(AutoScanItem x) => x.Memo.StartsWith("텔레그램", StringComparison.Ordinal)
        || PhoneLink.IsPhoneMemo(x.Memo) || x.Memo.StartsWith("AI입력함", StringComparison.Ordinal) || x.Memo.StartsWith("PC ", StringComparison.Ordinal)
        || x.Memo.StartsWith("발주 회신 매출 초안 ", StringComparison.Ordinal) || HhtBatches.IsHhtScan(x);

    private static string RawOf(AutoScanItem scan) {
        // A missing ResultJson becomes an empty string. Deserializing that throws JsonException,
        // so the raw text ends up empty.
        try { return (JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson ?? "", new JsonSerializerOptions { PropertyNameCaseInsensitive = true })?.RawText) ?? ""; }
        catch (JsonException) { return ""; }
    }


    private static string SummaryOf(AppDb db, List<Product> products, AutoScanItem scan, string raw) {
        // The raw text is preferred over the scan's item list. The summary is rebuilt from it with
        // user id 0.
        if (raw.Length > 0) return Summarize(ProvisionalOrders.ParseText(db, products, 0, raw));
        try {
            var r = JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson ?? "", new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var items = (r?.Items ?? new()).Where(x => x.Name.Trim().Length > 0).ToList();
            // Only items with non-blank names count. For example, three items with one blank name
            // give "A 외 1".
            return items.Count == 0 ? "(품목 없음)" : items[0].Name + (items.Count > 1 ? $" 외 {items.Count - 1}" : "");
        } catch (JsonException) { return ""; }
    }

    /// <summary>대기 건을 넣는 화면에 건네는 준비를 하고, 건넨 건을 『본 것』으로 기록한다.</summary>
    internal static ProvisionalOrders.Order? HandOff(AppDb db, ProvisionalOrders.Order o, List<ProvisionalOrders.Order>? more = null) {
        if (o.Scan is { } scan) {
            AutoScanItem? now = db.GetAutoScanItem(scan.Id);
            // The scan is re-read from the database because the row may be stale. A scan saved
            // since the list was loaded is refused here.
            if (!CanStillInput(now)) return null; // 이미 저장된 건은 다시 건네지 않음
            AiInboxHandoff.PendingSale = now;
            // A scan no longer found comes back null, and CanStillInput rejects null, so it is
            // dropped rather than handed on.
            IEnumerable<AutoScanItem> same = (more ?? new()).Where(x => x.Scan is not null).Select(x => db.GetAutoScanItem(x.Scan!.Id));
            var moreScans = same.Where(CanStillInput).Select(x => x).ToList(); // 함께 건네는 건도 같은 조건을 본다
            AiInboxHandoff.PendingSaleMore = moreScans.Count > 0 ? moreScans : null;
        } else if (o.CustomerOrderId > 0) {
            // 주문 링크 건 — 주문 링크 입력함의 건네기를 그대로 쓴다
            var p = CustomerOrderInboxPage.PendingForInbox(db).FirstOrDefault(x => x.Item1 == o.CustomerOrderId);
            // If the order is no longer among the pending link orders, the default tuple has Item1
            // 0. Nothing is handed on and nothing is marked seen.
            if (p.Item1 > 0) CustomerOrderInboxPage.HandOff(db, p); else return null;
        } else return null;
        // 건넨 건을 본 것으로 기록
        db.MarkOrdersSeen((new[] { o }.Concat(more ?? new())).Select(ProvisionalOrders.OrderKey), Me());
        return o;
    }

    /// <summary>자동저장 건을 휴지통으로 보낸다 — 주문 링크 건은 상태를 『안 함』으로 바꾼다.</summary>
    internal static void Trash(AppDb db, IEnumerable<ProvisionalOrders.Order> orders) {
        var list = orders.ToList();
        db.TrashAutoScanItems(list.Where(o => o.Scan is not null).Select(o => o.Scan!));
        // Only order-link entries without a scan change status. Scans are trashed above instead.
        foreach (var o in list.Where(o => o.Scan is null && o.CustomerOrderId > 0)) db.UpdateCustomerOrderStatus(o.CustomerOrderId, "안 함");
        PhoneOrderStates.Dirty = true;
    }

    /// <summary>빼낸 건 되돌림(자동저장은 휴지통에서 복원, 주문 링크 건은 상태를 『대기』로).</summary>
    internal static void Restore(AppDb db, Row row) {
        if (row.Trash is { } t) db.RestoreScanTrash(t);
        else if (row.CustomerOrderId > 0) { db.UpdateCustomerOrderStatus(row.CustomerOrderId, "대기"); db.ClearOrdersSeen([$"c{row.CustomerOrderId}"]); }
    }

    /// <summary>아직 저장완료가 아닌 스캔만 건넬 수 있다.</summary>
    internal static bool CanStillInput(AutoScanItem? now) => now is { Status: not "저장완료" };

    /// <summary>
    /// One row per inbox entry. Pending is set only for pending and seen rows, DoneScan only for
    /// entered scans, CustomerOrderId only for order-link rows, and Trash only for discarded scans,
    /// so Restore and HandOff can tell the kinds apart.
    /// </summary>
    internal sealed record Row(OrderInboxView View, string Store, long StoreId, string Source, DateTime At,
        string Summary, string Note, string Raw, ProvisionalOrders.Store? Pending, AutoScanItem? DoneScan,
        long CustomerOrderId = 0, TrashTransaction? Trash = null, OrderSeen? Seen = null);
}
