using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 가주문 — 여러 입력함에 흩어진 주문 낱장을 거래처별로 모은다.
//
// 낱장마다 적힌 거래처 이름이나 원문 표제줄로 거래처를 찾아 그 칸에 붙인다.
// 한 거래처의 맨 처음 것은 가주문, 그 뒤에 온 것은 추가 주문으로 표시한다.
// 중복 같은 낱장은 합계에서 빼고, 취소·정정 글이나 수량이 바뀐 낱장은 경고한다.

/// <summary>낱장을 매장 칸으로 나누고 보여줄 값을 계산한다.</summary>
static class ProvisionalOrders
{
    internal const string Unknown = "거래처 미인식";   // 이 이름인 칸은 맨 뒤에 둔다
    internal const string DaysKey = "provisional.days";

    /// <summary>종류별로 번호가 따로여서 합쳐 키로 쓴다.</summary>
    internal static string OrderKey(Order o) => o.Scan != null ? "s" + o.Scan.Id : "c" + o.CustomerOrderId;

    /// <summary>한 거래처 낱장들을 시각순으로 보고 붙는 표를 붙인다.</summary>
    internal static List<OrderView> Analyze(List<Order> orders)
    {
        var views = new List<OrderView>();
        for (int i = 0; i < orders.Count; i++)
        {
            var o = orders[i];
            // The list is already sorted by time and then id, so "earlier" means earlier in that
            // order.
            var earlier = orders.Take(i).ToList();
            // An order with no lines is never marked a duplicate. Otherwise it is a duplicate when
            // its sorted line signature equals that of any earlier order in the same store column,
            // not only the one just before it.
            bool dup = o.Lines.Count > 0 && earlier.Any(e => LineSignature(e) == LineSignature(o));
            bool cancel = CancelWords.IsMatch(OrderTextBody(o.RawText)); // 대상 머리줄은 취소 단어 검사에서 뺀다
            // "이 앞줄의 x"가 아니라 지금까지 나온 것 가운데 마지막 같은 품목과 견준다.
            var changed = dup ? new List<string>() : o.Lines
                .Select(l => (x: l, prev: earlier.SelectMany(e => e.Lines)
                    .LastOrDefault(x => Key(x.Name) == Key(l.Name) && x.Unit == l.Unit)))
                .Where(x => x.prev != null && x.prev!.Qty != x.x.Qty)
                .Select(x => $"{x.x.Name} {x.prev!.Qty:0.###}→{x.x.Qty:0.###}{x.x.Unit}").ToList();
            // Only one tag is shown, in this priority: duplicate, cancel or correction words,
            // changed quantity, follow-up order. Only the first change is named. With three
            // changes the tag ends in " 외 2".
            string tag = dup ? "중복 같음 — 합계에서 뺌"
                : cancel ? "취소·정정 글 있음 — 확인하세요"
                : changed.Count > 0 ? "수량 바뀜? " + changed[0] + (changed.Count > 1 ? $" 외 {changed.Count - 1}" : "")
                : i > 0 ? "추가 주문" : "";
            // A plain follow-up order gets a tag but no warning.
            bool warn = dup || cancel || changed.Count > 0;
            // A choice the user has saved under the order key wins. Without one, duplicates are
            // left out of the totals and every other order is counted.
            bool inc = Include.TryGetValue(OrderKey(o), out var t) ? t : !dup;
            views.Add(new OrderView(o, tag, warn, dup, inc));
        }
        return views;
    }

    // 대상 머리줄. 품목이나 취소 글로 읽지 않는다.
    static readonly Regex HeaderLine = new(@"^\s*\[\s*(공급받는자|대상)\s*[:：][^\]]*\]\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Removing \r first lets the $ anchor of the header pattern match on CRLF text.
    /// </summary>
    static string OrderTextBody(string text)
        => string.Join("\n", (text ?? "").Replace("\r", "").Split('\n').Where(l => !HeaderLine.IsMatch(l)));

    static readonly Regex CancelWords = new(
        @"취소|빼\s*주|빼줘|빼고|정정|변경|다시\s*보|말고|아니고|잘못", RegexOptions.Compiled);
    internal static readonly Dictionary<string, bool> Include = new(); // 낱장 키별로 합계에 넣을지 사용자가 정한 값

    /// <summary>한 묶음으로 합침. 품목과 단위가 같으면 한 줄, 수량은 더한다.</summary>
    internal static List<Line> Merge(IEnumerable<Order> orders)
        => orders.SelectMany(o => o.Lines).GroupBy(l => (Key(l.Name), l.Unit))
            .Select(x => new Line(x.First().Name, x.Sum(l => l.Qty), x.Key.Unit,
                                  x.First().Spec, x.All(l => l.Known))).ToList();

    /// <summary>며칠치만 본다. 0이면 모두 본다.</summary>
    internal static int Days(AppDb db)
        => int.TryParse(db.GetSetting(DaysKey, ""), out var d) && d >= 0 ? d : 3;

    /// <summary>
    /// With days = 3 this keeps today, yesterday and the day before, because the cut-off is Today
    /// minus 2. Zero or less keeps everything.
    /// </summary>
    internal static bool IsRecent(DateTime at, int days)
        => days <= 0 || at.Date >= DateTime.Today.AddDays(-(days - 1));

    /// <summary>기간 밖이라 숨긴 낱장 수.</summary>
    internal static int LastHidden { get; private set; }

    /// <summary>답할 낱장.</summary>
    internal static List<AutoScanItem> NextScans(AppDb db)
    {
        int days = Days(db);
        return OrderInputPage.PendingInboxScans(db)
            .Where(x => x.Status != "실패" && !x.Memo.StartsWith("발주 회신 매출 초안 ", StringComparison.Ordinal)
                                           && !HhtBatches.IsHhtScan(x))
            .Where(x => IsRecent(x.CreatedAt ?? x.ScanDate, days))
            .OrderBy(x => x.Id).ToList();
    }

    /// <summary>거래처 칸으로 나눈다.</summary>
    /// <param name="db">창고.</param>
    internal static List<Store> Collect(AppDb db) => Collect(db, Days(db));

    internal static List<Store> Collect(AppDb db, int days)
    {
        var stores = db.GetPartners(PartnerKind.Store).Where(x => x.IsActive).ToList();
        var products = db.GetActiveProducts();
        var all = new List<Order>();

        foreach (var scan in OrderInputPage.PendingInboxScans(db))
        {
            var o = FromScan(db, stores, products, scan);
            if (o != null) all.Add(o);
        }

        try
        {
            // 주문 링크로 받은 주문도 거래처 칸에 넣는다.
            foreach (var (id, storeId, name, at, status, _, text, _, _) in CustomerOrderInboxPage.PendingForInbox(db))
            {
                // A store id sent with the link is used first. Otherwise the name is matched, and
                // 0 means no store was found.
                long sid = storeId > 0 ? storeId : (FindStore(stores, name)?.Id ?? 0);
                string nm = stores.FirstOrDefault(x => x.Id == sid)?.Name ?? name;
                string src = status == "📦 미출고" ? "📦 미출고" : "📝 주문 링크";
                all.Add(new Order(nm.Length > 0 ? nm : Unknown, sid, src, at, ParseText(db, products, sid, text), null, id, text));
            }
        }
        catch (SqliteException) { }

        // 며칠 지난 낱장은 숨긴다.
        var shown = all.Where(o => IsRecent(o.At, days)).ToList();
        // This count covers both scans and order links that fall outside the day window.
        LastHidden = all.Count - shown.Count;
        return Group(shown);
    }

    /// <summary>거래처 칸으로 나누고 정렬한다. 식별 번호가 있으면 번호로, 없으면 이름으로 묶는다.</summary>
    internal static List<Store> Group(List<Order> orders)
        => orders.GroupBy(o => o.StoreId > 0 ? "#" + o.StoreId : "n:" + Key(o.Store))
            .Select(g =>
            {
                // The id breaks ties between orders with the same time, so the first order, and so
                // the column name and the follow-up tags, stay stable.
                var olist = g.OrderBy(o => o.At).ThenBy(o => o.Scan?.Id ?? o.CustomerOrderId).ToList();
                var views = Analyze(olist);
                return new Store(olist[0].Store, olist[0].StoreId, olist,
                    Merge(views.Where(v => v.Included).Select(v => v.Order)), views);
            })
            .OrderBy(s => s.Name == Unknown ? 1 : 0).ThenBy(s => s.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>품목별 합계와 거래처별 수량을 담은 표.</summary>
    internal static List<(string Name, string Unit, bool Known, decimal Total, Dictionary<string, decimal> ByStore)>
        Pivot(List<Store> stores)
        => stores.SelectMany(s => s.Lines.Select(l => (Store: s.Name, l)))
            .GroupBy(x => (Key(x.l.Name), x.l.Unit))
            .Select(g => (Name: g.First().l.Name, Unit: g.Key.Unit,
                          Known: g.All(x => x.l.Known), Total: g.Sum(x => x.l.Qty),
                          ByStore: g.GroupBy(x => x.Store).ToDictionary(x => x.Key, x => x.Sum(y => y.l.Qty))))
            .OrderBy(g => g.Name, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Only plain spaces are removed and case is folded, so " Green Tea" and "greentea" share one
    /// key.
    /// </summary>
    static string Key(string s) => s.Replace(" ", "").Trim().ToLowerInvariant();

    /// <summary>낱장의 '공급받는 사람' 칸에 적힌 매장.</summary>
    static Partner? FindStore(List<Partner> stores, string name)
    {
        name = name.Trim().TrimStart('#', '@').Trim();
        if (name.Length == 0 || name == Unknown) return null;
        // 발주 목록 화면과 같은 방식으로 맞춘다.
        var (hits, near) = StoreColumnOrders.Match(stores, name);
        // With no exact hit, a near match is used only when it is the only one.
        if (hits.Count == 0) return near.Count == 1 ? near[0] : null;
        // When several stores match exactly, the lowest id wins, so the same name always lands in
        // the same column.
        return hits.OrderBy(x => x.Id).First();
    }

    static Order? FromScan(AppDb db, List<Partner> stores, List<Product> products, AutoScanItem scan)
    {
        GeminiScanResult? d;
        // An empty or malformed result makes the deserializer throw. Then d stays null and the
        // order is built from the name alone, with no lines.
        try { d = JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson ?? "",
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch (JsonException) { d = null; }

        string raw = d?.RawText ?? "";
        string declared = scan.PartnerName.Trim().TrimStart('#', '@').Trim();
        // A name that is blank or equal to the unknown label falls back to the header line in the
        // raw text.
        if (declared.Length == 0 || declared == Unknown) declared = HeaderName(raw);
        var st = FindStore(stores, declared);
        long sid = st?.Id ?? 0;

        // 낱장의 원문을 다시 읽어 숫자와 단위를 바로잡는다. 현재 별칭·규격·등록 품목 기준으로 읽을 뿐 저장값은 바꾸지 않는다.
        var lines = raw.Length > 0
            ? ParseText(db, products, sid, raw)
            : (d?.Items ?? new List<GeminiScanLine>())
                .Where(x => x.Name.Trim().Length > 0)
                .Select(x => ToLine(db, products, sid, x.Name, x.Quantity, x.Spec, x.Unit)).ToList();

        // The column name is the matched store's registered name first, then the written name,
        // then the unknown label.
        return new Order(st?.Name ?? (declared.Length > 0 ? declared : Unknown), sid,
            SourceOf(scan), scan.CreatedAt ?? scan.ScanDate, lines, scan, 0, raw);
    }

    /// <summary>낱장의 몸에 있는 표제줄.</summary>
    static readonly Regex HeaderNameRe = new(@"^\s*\[\s*(?:공급받는자|대상)\s*[:：]\s*([^\]]*)\]", RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Lines are sorted by key so that line order does not matter. Quantities are written with at
    /// most three decimals, so 2 and 2.000 match. Lines 사과 2 kg and 배 1 box give "배:1:box|사과:2:kg".
    /// </summary>
    internal static string LineSignature(Order o)
        => string.Join("|", o.Lines.OrderBy(l => Key(l.Name), StringComparer.Ordinal)
            .Select(l => $"{Key(l.Name)}:{l.Qty:0.###}:{l.Unit}"));

    /// <summary>낱장의 몸에 있는 표제줄.</summary>
    /// <param name="text">낱장의 원문.</param>
    internal static string HeaderName(string text)
    {
        var m = HeaderNameRe.Match(text ?? "");
        return m.Success ? m.Groups[1].Value.Trim().TrimStart('#', '@').Trim() : "";
    }

    /// <summary>낱장에 적힌 거래처 이름. 없으면 원문 표제줄, 그것도 없으면 미인식.</summary>
    internal static string DeclaredName(AutoScanItem scan)
    {
        string printed = scan.PartnerName.Trim().TrimStart('#', '@').Trim();
        if (printed.Length > 0 && printed != Unknown) return printed;
        try
        {
            var d = System.Text.Json.JsonSerializer.Deserialize<GeminiScanResult>(scan.ResultJson ?? "",
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            printed = HeaderName(d?.RawText ?? "");
        }
        catch (System.Text.Json.JsonException) { printed = ""; }
        // Unlike HeaderName, this never returns an empty string.
        return printed.Length > 0 ? printed : Unknown;
    }

    /// <summary>원문을 AI 없이 따로 읽어 품목 줄로 만든다.</summary>
    internal static List<Line> ParseText(AppDb db, List<Product> products, long storeId, string text)
    {
        // 대상 줄은 품목으로 읽지 않는다.
        var live = string.Join("\n", (text ?? "").Replace("\r", "").Split('\n').Where(l => !HeaderLine.IsMatch(l)));
        // When no unit is written, the weight text stands in as the unit.
        return OrderTextParser.Parse(live)
            .Select(i => ToLine(db, products, storeId, i.Name, i.Qty, i.Spec,
                                i.Unit.Length > 0 ? i.Unit : i.Weight)).ToList();
    }

    /// <summary>별칭·규격·등록 품목으로 한 줄을 맞춘다. 저장할 숫자를 고치지 않고 손님이 적은 표기는 보존한다.</summary>
    static Line ToLine(AppDb db, List<Product> products, long storeId, string name,
                       decimal qty, string spec, string unit)
    {
        name = name.Trim();
        // Per-store aliases are looked up only when the store is known.
        long? alias = storeId > 0 ? db.FindAliasProductId(storeId, name) : null;
        var p = OrderInputPage.MatchProductForSheet(products, name, spec ?? "", unit ?? "", alias ?? 0);
        // The customer's own unit and spec win over the product's. Known is true only when a
        // product matched.
        return new Line(p?.Name ?? name, qty, (unit ?? "").Length > 0 ? unit! : (p?.Unit ?? ""),
                        (spec ?? "").Length > 0 ? spec! : (p?.Spec ?? ""), p != null);
    }

    /// <summary>보기에 적힌 출처표.</summary>
    /// <param name="scan">입력함 낱장.</param>
    internal static string SourceOf(AutoScanItem scan)
    {
        // The order of checks matters. Phone memos are tested before the memo prefixes, and the
        // PDA check comes after them.
        string m = scan.Memo ?? "";
        if (PhoneLink.IsPhoneMemo(m))
            return PhoneLink.ViaOf(m) switch
            {
                "전화" => "📞 전화", "문자" => "✉ 문자", "카톡" => "💬 카톡",
                "공유" => "📤 공유", "웹" => "🌐 웹", _ => "📱 폰",
            };
        if (m.StartsWith("텔레그램", StringComparison.Ordinal)) return "✈ 텔레그램";
        if (m.StartsWith("PC ", StringComparison.Ordinal)) return "💻 PC";
        if (m.StartsWith("발주 회신 매출 초안 ", StringComparison.Ordinal))
            return PoSaleDraft.IsUnrepliedMemo(m) ? "📦 발주서" : "📦 발주 회신";
        if (HhtBatches.IsHhtScan(scan)) return "📟 PDA";
        return "🤖 AI 입력함";
    }

    /// <summary>거래처별 가주문 인쇄 묶음.</summary>
    internal static List<(string Dest, DateTime Delivery, List<DeliveryOrderRow> Rows)> PrintBatches(
        List<Store> stores, DateTime date)
        => stores.Select(s => (s.Name, date, s.Lines.Select(l => new DeliveryOrderRow(
                0, s.Name, date, l.Name, l.Spec, "", l.Qty, l.Unit, "가주문", "", false, "")).ToList()))
                 .Where(b => b.Item3.Count > 0).ToList();

    /// <summary>줄 한 줄. 거래처 칸 안에서 품목과 단위가 같으면 합한다.</summary>
    internal sealed record Line(string Name, decimal Qty, string Unit, string Spec, bool Known);

    /// <summary>낱장 하나.</summary>
    /// <param name="Store">받는 거래처 이름.</param>
    /// <param name="StoreId">찾아 낸 거래처 번호. 0이면 찾지 못함.</param>
    /// <param name="Source">출처.</param>
    /// <param name="At">받은 시각.</param>
    /// <param name="Lines">차림표.</param>
    /// <param name="Scan">입력함 낱장. 주문 링크면 없음.</param>
    /// <param name="CustomerOrderId">주문 링크 번호. 낱장이면 0.</param>
    /// <param name="RawText">원문.</param>
    internal sealed record Order(string Store, long StoreId, string Source, DateTime At,
                               List<Line> Lines, AutoScanItem? Scan, long CustomerOrderId, string RawText);

    /// <summary>거래처 칸 하나.</summary>
    /// <param name="Name">거래처 이름.</param>
    /// <param name="StoreId">거래처 번호. 0이면 등록되지 않은 거래처.</param>
    /// <param name="Orders">낱장들.</param>
    /// <param name="Lines">합친 차림표.</param>
    /// <param name="Views">낱장별 확인 행.</param>
    internal sealed record Store(string Name, long StoreId, List<Order> Orders, List<Line> Lines, List<OrderView> Views);

    /// <summary>확인 행 하나.</summary>
    /// <param name="Order">낱장.</param>
    /// <param name="Tag">표시 글.</param>
    /// <param name="Warn">경고 표시.</param>
    /// <param name="Dup">중복 같음.</param>
    /// <param name="Included">합계에 넣는지 여부.</param>
    internal sealed record OrderView(Order Order, string Tag, bool Warn, bool Dup, bool Included);
}
