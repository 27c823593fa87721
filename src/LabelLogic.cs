/*
 * Builds the data behind label printing and order sheets, always reading fresh from AppDb and
 * keeping no state of its own. Orders are fetched by yyyy-MM-dd day strings from Day and matched
 * to items by FullName, mostly with ordinal comparison. BuildMatrix sums orders into a
 * store-by-item grid, which DeductDay and SaveExcel consume. Stock is free text: StockHead,
 * DeductStock and StockAlerts all use only its first integer, found after TextWidth.Half. The
 * other methods group the same orders for per-store pages, upcoming lists, calendar and work-board
 * totals.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

#region 코드 네이밍 _001 Label 업무 로직
// === Label 업무 로직 ===
// 정책
//   · stock 가드: TextWidth.Half 후 정규식 -?[0-9]+ 로 찾은 첫 숫자만 차감·표시에 사용. 그 외 = 숫자 아님 표시.
//   · 출력 장수 = 주문 수량의 합.

internal static class LabelLogic
{
    // ---- 품명칸 다음 줄: 규격 뒤에 산지(국내산은 '국산'으로 표시). ----
    internal static string DefaultAlias(string name, string spec, string origin)
    {
        name = name.Trim();
        spec = spec.Trim();
        // The spec is appended only if the name, with spaces removed, does not already end with
        // it, and no space is inserted: name "A" with spec "2kg" gives "A2kg", while name "A 2kg"
        // with spec "2 kg" stays "A 2kg".
        var first = spec.Length > 0 && !name.Replace(" ", "").EndsWith(spec.Replace(" ", ""), StringComparison.Ordinal)
            ? name + spec : name;
        var o = ShortOrigin(origin);
        return o.Length > 0 ? first + " " + o : first;
    }
    internal static string DefaultAlias(LabelItem i) => DefaultAlias(i.Name, i.Spec, i.Origin);
    internal static string ShortOrigin(string origin)
    {
        var o = origin.Trim();
        var p = o.IndexOf('(');
        // The check is p > 0, so a parenthesis at index 0 is left in place.
        if (p > 0) o = o[..p].Trim();                      // "국내산 (어청도)" → "국내산": 괄호 뒤는 뗀다
        if (o is "국내산" or "국내" or "국산") return "국산";
        // The length of at least 3 keeps two-character origins ending in '산' whole, so only longer
        // names lose the suffix.
        return o.Length >= 3 && o.EndsWith('산') ? o[..^1] : o;   // 미국산→미국, 뉴질랜드산→뉴질랜드
    }

    // ---- 날짜: 표시·저장은 항상 yyyy-MM-dd ----
    public static string Day(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// 매장명 짧은표시 — 짧은 이름이 겹치면 본명으로 되돌림.
    public static Dictionary<string, string> ShortStoreNames(IEnumerable<string> names)
    {
        // Duplicates are removed first because ToDictionary throws on a repeated key.
        var map = names.Distinct(StringComparer.Ordinal)
            .ToDictionary(n => n, LabelSetupForm.ShortStoreName, StringComparer.Ordinal);
        // These are the short forms produced by more than one source name.
        var dup = map.Values.GroupBy(v => v, StringComparer.Ordinal).Where(g => g.Count() > 1)
            .Select(g => g.Key).ToHashSet();
        // If two stores shorten to the same text, both keep their full names, so no two entries
        // show the same short name.
        return map.ToDictionary(kv => kv.Key, kv => dup.Contains(kv.Value) ? kv.Key : kv.Value, StringComparer.Ordinal);
    }

    /// stock 가드: 첫 숫자만 '계산되는 재고', 그 외는 '숫자 아님'.
    public static string StockHead(string stock)
    {
        stock = TextWidth.Half(stock ?? "");
        var m = Regex.Match(stock, @"-?[0-9]+");
        // Returns the first integer with its minus sign, so "about -3 (12)" gives "-3". Blank text
        // gives "-", and text with no digits is returned trimmed.
        return m.Success ? m.Value : (string.IsNullOrWhiteSpace(stock) ? "-" : stock.Trim());
    }

    /// 재고의 첫 숫자에서 amount를 뺀다. 숫자가 없거나 amount가 0 이하이면 그대로 둔다.
    public static string DeductStock(string stock, int amount)
    {
        stock = TextWidth.Half(stock ?? "");
        var m = Regex.Match(stock, @"-?[0-9]+");
        if (!m.Success || amount <= 0 || !int.TryParse(m.Value, out var n)) return stock ?? "";
        // Only the matched digits are replaced and the surrounding text is kept: "12 box" minus 5
        // gives "7 box", and "3" minus 5 gives "-2". If the match is missing, amount is 0 or less,
        // or int.TryParse fails on too many digits, the text comes back unchanged apart from
        // TextWidth.Half.
        return stock[..m.Index] + (n - amount).ToString(CultureInfo.InvariantCulture) + stock[(m.Index + m.Length)..];
    }

    /// 주문표 — 매장 열 × 품목 행. onlyOrdered면 주문이 있는 매장·품목만 남긴다.
    public static LabelMatrix BuildMatrix(AppDb db, string date, bool onlyOrdered)
    {
        var sums = new Dictionary<(string Item, string Store), int>();
        var fromHq = new HashSet<(string, string)>();
        var fromHere = new HashSet<(string, string)>();
        foreach (var o in db.GetLabelOrders(date))
        {
            var key = (o.Item, o.Store);
            sums[key] = (sums.TryGetValue(key, out var prev) ? prev : 0) + o.Qty;
            (o.FromHq ? fromHq : fromHere).Add(key);
        }
        var ordered = sums.Keys.Select(k => k.Store).ToHashSet(StringComparer.Ordinal);
        var registered = db.GetLabelStores(false);
        // 등록 매장(활성 또는 주문 있음) 다음에 미등록 주문 매장을 이름순으로
        var allStores = registered.Where(s => s.IsActive || ordered.Contains(s.Name)).Select(s => s.Name)
            .Concat(ordered.Where(n => registered.All(s => s.Name != n)).OrderBy(n => n, StringComparer.Ordinal))
            .ToList();
        var allItems = db.GetLabelItems(false);
        // Lookups use the item's FullName, so orders whose Item matches no listed item never
        // appear as a row.
        int QtyOf(LabelItem i, string s) => sums.TryGetValue((i.FullName, s), out var n) ? n : 0;
        // With onlyOrdered, a store survives only if it has quantity on some listed item. A store
        // whose orders all name unlisted items drops out here, although allStores included it.
        var stores = onlyOrdered ? allStores.Where(s => allItems.Sum(i => QtyOf(i, s)) > 0).ToList() : allStores;
        var rows = (onlyOrdered ? allItems.Where(i => allStores.Sum(s => QtyOf(i, s)) > 0).ToList() : allItems)
            .Select(i =>
            {
                // Each qty and mixed array is index-aligned with the stores list, and row Total is
                // the sum of that array.
                var qty = stores.Select(s => QtyOf(i, s)).ToArray();
                var mixed = stores.Select(s => fromHq.Contains((i.FullName, s)) && fromHere.Contains((i.FullName, s))).ToArray();
                return new LabelMatrixRow(i, qty, qty.Sum(), mixed);
            }).ToList();
        return new LabelMatrix(stores, rows);
    }

    /// 선택 차감 (주문장 단위): 주문이 있는 품목마다 재고를 다시 계산해 바뀐 것만 저장한다.
    /// 출력으로 나뉜 칸(매장·품목)의 수량은 따로 넘긴다.
    public static int DeductDay(AppDb db, string date)
    {
        // The unfiltered matrix keeps every store column, so m.Stores indices line up with each
        // row's Qty array.
        var m = BuildMatrix(db, date, onlyOrdered: false);
        var split = BoardSplit.ReadSplit(db.GetSetting("label.board.split", ""));
        var n = 0;
        foreach (var row in m.Rows.Where(r => r.Total > 0))
        {
            // Sums the quantities of cells listed in the board split setting, matched by (store,
            // item). BoardNumbers.Deduct then gets both this amount and the row total.
            var printed = m.Stores.Select((s, i) =>
                split.Contains((s, row.Item.FullName)) ? row.Qty[i] : 0).Sum();
            var deducted = BoardNumbers.Deduct(row.Item.Stock, row.Total, printed);
            // Strings are compared directly, so a stock text is written only if Deduct changed it.
            // The method returns the count of items written.
            if (deducted != row.Item.Stock)
            {
                db.SetLabelItemStock(row.Item.Id, deducted);    // 변경분만 쓰기
                n++;
            }
        }
        return n;
    }


    /// 매장의 주문 — 같은 품목이 여럿이면 합산, 등록 순서.
    public static List<(string Item, int Qty)> StoreOrders(AppDb db, string date, string store)
    {
        var fresh = new List<(string Item, int Qty)>();
        // Orders are taken by ascending Id. The list therefore keeps each item's first appearance
        // order while repeated items add their quantities into that entry.
        foreach (var o in db.GetLabelOrders(date).Where(o => o.Store == store).OrderBy(o => o.Id))
        {
            var i = fresh.FindIndex(x => x.Item == o.Item);
            if (i >= 0) fresh[i] = (o.Item, fresh[i].Qty + o.Qty);
            else fresh.Add((o.Item, o.Qty));
        }

        return fresh;
    }

    /// 인쇄 제외 품목을 출력에서 뺀다.
    public static List<(string Item, int Qty)> Printable(AppDb db, IEnumerable<(string Item, int Qty)> picks)
    {
        // Only items flagged NoLabel are removed. Picks naming unknown items pass through
        // unchanged.
        var skip = db.GetLabelItems(false).Where(i => i.NoLabel).Select(i => i.FullName).ToHashSet(StringComparer.Ordinal);
        return picks.Where(p => !skip.Contains(p.Item)).ToList();
    }

    /// 주문 목록 중 보류(HELD) 표시된 것 (이름·규격·보류 사유)
    public static List<string> HeldReasons(AppDb db, IEnumerable<string> items)
    {
        var names = items.ToHashSet();
        return db.GetLabelItems(false).Where(i => i.Held && names.Contains(i.FullName))
            .Select(i => $"· {i.FullName} {i.Spec}: {i.HoldReason}").ToList();   // 규격 포함
    }

    /// 장 수 직접 입력 검증 — 숫자만, 1 이상 MaxPagesPerItem 이하. 앞뒤 공백·줄바꿈은 지운다.
    public const int MaxPagesPerItem = 999;

    /// 품목당 확인창 기준 장수
    public const int ConfirmPagesOver = 300;
    public static bool TryQty(string? text, out int qty, out string error)
    {
        qty = 0; error = "";
        var s = (text ?? "").Trim();
        if (s.Length == 0) { error = "장 수가 비었습니다"; return false; }
        // char.IsAsciiDigit rejects signs, inner spaces and full-width digits before parsing.
        if (!s.All(char.IsAsciiDigit)) { error = $"'{s}' — 장 수는 숫자만 넣으세요"; return false; }
        // 자릿수 가드: 4자리 이상은 파싱 전에 거른다
        if (s.Length > 3 || !int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out qty) || qty > MaxPagesPerItem)
        { qty = 0; error = $"'{s}' — 한 품목은 {MaxPagesPerItem}장까지입니다"; return false; }
        // "0" or "000" parses to 0 and reaches this check.
        if (qty < 1) { error = "장 수는 1 이상이어야 합니다"; return false; }
        return true;
    }

    // ---- App logic ----

    /// 매장표(LabelPage) — 장수만큼 같은 내용으로 복제한다.
    public static List<LabelPage> BuildPages(AppDb db, string date, string store,
        IEnumerable<(string Item, int Qty)> picks)
    {
        var items = db.GetLabelItems(false);
        // Falls back to the raw store name when the store is not registered or has no PrintName.
        var printName = db.GetLabelStores(false).FirstOrDefault(s => s.Name == store)?.PrintName ?? store;
        var d8 = date.Replace('-', '.');

        var pages = new List<LabelPage>();
        foreach (var (full, qty) in picks)
        {
            // If item is null, the page uses the pick's own name with empty origin and spec.
            var item = items.FirstOrDefault(i => i.FullName == full);
            if (item != null && item.NoLabel) continue;     // 인쇄 제외 품목은 출력하지 않는다
            // 품명 끝에 규격이 붙어 있으면 떼어낸다 (규격은 따로 넘긴다).
            var nameWith = item?.Spec is { Length: > 0 } sp && item.Name.EndsWith(" " + sp.Trim(), StringComparison.Ordinal)
                ? item.Name[..(item.Name.Length - (sp.Trim().Length + 1))].Trim() : item?.Name ?? full;
            var pg = new LabelPage(nameWith, item?.Origin ?? "", d8, item?.Spec ?? "", printName);
            // The same LabelPage instance is added qty times. A quantity of 0 or less adds
            // nothing.
            for (var i = 0; i < qty; i++) pages.Add(pg);
        }
        return pages;
    }

    #region 코드 네이밍 _030 Label 업무 데이터 조각
    // === Label 업무 데이터 조각 ===
    // 다가올 주문 — 내일부터 10일치, 날짜·매장별로 묶는다.
    public static List<LabelUpcoming> Upcoming(AppDb db, DateTime today)
    {
        // The range is tomorrow through today plus 10 days, passed as Day strings.
        var orders = db.GetLabelOrdersBetween(Day(today.AddDays(1)), Day(today.AddDays(10)));
        var list = orders.GroupBy(o => (o.Date, o.Store)).Select(g =>
        {
            var items = g.GroupBy(o => o.Item)
                .Select(x => (Item: x.Key, Qty: x.Sum(o => o.Qty))).ToList();
            // First() is safe because every group holds at least one order. Ties in quantity keep
            // grouping order, since OrderByDescending is stable. Three items give "top item 외 2건".
            var preview = items.OrderByDescending(x => x.Qty).First().Item
                        + (items.Count > 1 ? $" 외 {items.Count - 1}건" : "");
            return new LabelUpcoming(g.Key.Date, g.Key.Store, preview, g.Sum(o => o.Qty));
        })
        .OrderBy(u => u.Date, StringComparer.Ordinal)
        .ThenBy(u => u.Store, StringComparer.Ordinal).ToList();   // 날짜순·매장순
        return list;
    }
    #endregion

    /// 달력용 — 날짜→(매장, 수량) 수량 내림차순.
    public static Dictionary<string, List<(string Store, int Qty)>> DayTotals(AppDb db, DateTime from, DateTime to) =>
        db.GetLabelOrdersBetween(Day(from), Day(to))
            .GroupBy(o => o.Date, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => g.GroupBy(o => o.Store).Select(x => (Store: x.Key, Qty: x.Sum(o => o.Qty)))
                    .OrderByDescending(x => x.Qty).ToList(), StringComparer.Ordinal);
    /// <summary>
    /// Gives each date's per-item totals, ordered like the item list; items not in that list sort
    /// after it by name.
    /// </summary>
    public static Dictionary<string, List<(string Item, int Qty)>> DayItemTotals(AppDb db, DateTime from, DateTime to)
    {
        // Display names come from WorkNames, and an item with no entry shows its raw key.
        var names = WorkNames(db);
        var order = db.GetLabelItems(false).Select((it, n) => (it.FullName, n))
            .ToDictionary(x => x.FullName, x => x.n, StringComparer.Ordinal);
        return db.GetLabelOrdersBetween(Day(from), Day(to))
            .GroupBy(o => o.Date, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => g.GroupBy(o => o.Item).OrderBy(x => order.TryGetValue(x.Key, out var n) ? n : int.MaxValue)
                    .ThenBy(x => x.Key, StringComparer.Ordinal)
                    .Select(x => (Item: names.TryGetValue(x.Key, out var n2) ? n2 : x.Key, Qty: x.Sum(o => o.Qty)))
                    .ToList(), StringComparer.Ordinal);
    }

    /// FullName → "name spec". 같은 이름의 품목이 여럿이면 origin을 덧붙인다.
    public static Dictionary<string, string> WorkNames(AppDb db)
    {
        var items = db.GetLabelItems(false);
        // Names are grouped with the default comparer. Origin is added only for names shared by
        // more than one item, so the entries stay distinguishable.
        var dupNames = items.GroupBy(i => i.Name).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var it in items)
            map[it.FullName] = string.Join(" ", new[] { it.Name, it.Spec, dupNames.Contains(it.Name) ? it.Origin : "" }
                .Where(s => s.Trim().Length > 0));
        return map;
    }

    /// 출력 작업 보드용 줄 — 품목별 합계와 매장별 수량 (수량 내림차순)
    public static List<WorkLine> WorkLines(AppDb db, string date)
    {
        var oo = db.GetLabelOrders(date);
        var items = db.GetLabelItems(false);
        var nameOf = WorkNames(db);
        var order = items.Select((it, n) => (it.FullName, n))
            .ToDictionary(x => x.FullName, x => x.n, StringComparer.Ordinal);
        // Items follow their position in GetLabelItems, with unknown items last and ordered by
        // key.
        return oo.GroupBy(o => o.Item)
            .OrderBy(g => { return order.TryGetValue(g.Key, out var n) ? n : int.MaxValue; })
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                nameOf.TryGetValue(g.Key, out var nm);
                // The store list runs from the largest quantity down, and ties go by store name.
                return new WorkLine(g.Key, nm ?? g.Key, g.Sum(o => o.Qty),
                    g.GroupBy(o => o.Store).Select(s => (s.Key, s.Sum(o => o.Qty))).OrderByDescending(s => s.Item2)
                        .ThenBy(s => s.Key, StringComparer.Ordinal).ToList());
            }).ToList();
    }

    /// 기간 집계 — 주문한 매장 수와 주문 수량 합계.
    public static (int Stores, int Items) Totals(AppDb db, DateTime from, DateTime to)
    {
        var oo = db.GetLabelOrdersBetween(Day(from), Day(to));
        // Counts distinct store names over the whole range and sums every order quantity.
        return (oo.Select(o => o.Store).Distinct().Count(), oo.Sum(o => o.Qty));
    }


    /// 재고 알림 — 숫자 재고가 0 이하이거나 오늘·내일 주문이 재고보다 많은 품목.
    public static List<(LabelItem Item, int Stock, int OrderQty)> StockAlerts(AppDb db, DateTime today)
    {
        // Orders for today and tomorrow are summed per item before comparing with stock.
        var order = db.GetLabelOrdersBetween(Day(today), Day(today.AddDays(1)))
            .GroupBy(o => o.Item).ToDictionary(g => g.Key, g => g.Sum(o => o.Qty), StringComparer.Ordinal);
        var list = new List<(LabelItem, int, int)>();
        foreach (var it in db.GetLabelItems(true))
        {
            var head = Regex.Match(TextWidth.Half(it.Stock ?? ""), @"-?[0-9]+");
            // Items whose stock text has no parseable first integer are skipped, matching
            // StockHead.
            if (!head.Success || !int.TryParse(head.Value, out var stock)) continue;
            var ord = order.TryGetValue(it.FullName, out var q) ? q : 0;
            // Stock 5 with 8 ordered raises an alert, and so does any stock of 0 or less
            // regardless of orders.
            if (stock <= 0 || ord > stock) list.Add((it, stock, ord));
        }
        return list;
    }

    /// 주문표를 Excel로 저장. 폴더 기본 = 바탕화면\주문장부모음.
    public static string SaveExcel(LabelMatrix matrix, string date, string? folder = null)
    {
        folder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "주문장부모음");
        // Directory.CreateDirectory does nothing if the folder already exists.
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "주문장부_" + date + ".xlsx");
        var rows = new List<object[]>
        {
            new object[] { "재고/주문", "품목명" }.Concat(matrix.Stores.Select(s => (object)s)).Append("합계").ToArray(),
        };
        foreach (var r in matrix.Rows)
            rows.Add(new object[] { r.StockCell, r.Item.FullName }.Concat(r.Qty.Select(q => q <= 0 ? (object)"" : q))
                .Append(r.Total).ToArray());   // 0건은 빈 칸
        MiniXlsx.Write(path, date, rows, true);
        return path;
    }

    /// 출력 작업 보드 한 줄 — 품목 하나와 매장별 건수.
    internal sealed record WorkLine(string Item, string Name, int Total, List<(string Store, int Qty)> Stores);
}
#endregion
