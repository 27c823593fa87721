using System.Globalization;
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// Reply to an invite call; a field missing from the server reply becomes an empty string.
/// </summary>
internal sealed record GbInviteResult(string Result, string InviteeId, string Link, string Pin);
/// <summary>
/// One hand-set price for one invitee and item, sent with UpdateAsync.
/// </summary>
internal sealed record GbPrice(string InviteeId, int ItemNo, decimal Price);

/// <summary>
/// 공동구매. PC 앱이 중계서버의 /g/pc/* 와 사장 본인 인증으로 직접 통신하고,
/// 응답을 캘린더·입력표·초대함·손님 화면으로 해석하며, 날짜별 합계표를 조립한다.
/// </summary>
internal static class GroupBuy
{
    public const string PageKey = "group_buy";
    public const string MenuTitle = "🛒 공동구매";
    public const string ReceiveSetting = "xdoc.receive_enabled";
    public const string InboxFilePrefix = "gb:";

    /// <summary>자동 검증 훅 — 정상 배선에서는 null이다.</summary>
    internal static Func<string, object, JsonDocument>? TransportForTest;

    /// <summary>중계서버 POST(사장 본인 인증 — /g/pc/*).</summary>
    private static async Task<JsonDocument> PostAsync(AppDb db, string path, object payload)
    {
        // The hook is checked before the license check, so tests reach neither the license check
        // nor the network.
        var hook = TransportForTest;
        if (hook is not null) return hook(path, payload);
        // 공동구매는 라이선스를 가진 사장님의 PC에서 켜진다 — 라이선스가 없으면 설치 비밀로 직접 인증한다.
        if (db.GetSetting("license.key", "").Trim().Length == 0
            && CentralPublisher.InstallSecret(db).Length == 0)
            throw new InvalidOperationException("공동구매는 라이선스를 등록한 PC에서 쓸 수 있습니다.");
        // Reached only when the license key has non-blank text or the install secret is non-empty;
        // otherwise the exception above is thrown.
        return await PhoneLink.PostAsync(db, path, payload, 20).ConfigureAwait(false);
    }

    /// <summary>
    /// SpecifyKind relabels the value without converting it, so even a UTC-kind DateTime is read as
    /// local wall-clock time before it becomes epoch seconds.
    /// </summary>
    public static long ToUnix(DateTime local) =>
        new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Local)).ToUnixTimeSeconds();

    /// <summary>
    /// Seconds are scaled to milliseconds and truncated, so 1.2345 becomes 1234 ms; a missing
    /// deadline_ts reads as 0 and yields the 1970 epoch in local time.
    /// </summary>
    public static DateTime FromUnix(double ts) =>
        DateTimeOffset.FromUnixTimeMilliseconds((long)(ts * 1000)).LocalDateTime;

    /// <summary>
    /// Only a JSON string counts; a missing field, null or a number all yield "".
    /// </summary>
    private static string Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    /// <summary>
    /// Only a JSON number counts, so a numeric string such as "12" yields 0; GetDecimal throws if
    /// the number cannot fit in a decimal.
    /// </summary>
    private static decimal Dec(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDecimal() : 0m;
    /// <summary>
    /// The decimal-to-int cast truncates, so 3.9 becomes 3, and it throws OverflowException beyond
    /// the int range.
    /// </summary>
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDecimal() : 0;
    /// <summary>
    /// Only the literal true counts; false, missing or the string "true" all yield false.
    /// </summary>
    private static bool Bool(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Needs exactly yyyy-MM-dd; any other text, including "", becomes DateTime.MinValue.
    /// </summary>
    private static DateTime Day(string s)
        => DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : DateTime.MinValue;

    /// <summary>
    /// Builds a campaign from a campaign object; each field is read with the lenient readers above.
    /// </summary>
    private static GbCampaign Campaign(JsonElement c) => new(
        Str(c, "id"), Str(c, "title"), Str(c, "note"),
        Day(Str(c, "delivery_date")), FromUnix((double)Dec(c, "deadline_ts")),
        Str(c, "state"), Str(c, "price_mode"), Int(c, "ver"));

    private static GbItemTotal Total(JsonElement t) => new(
        Int(t, "item_no"), Str(t, "name"), Str(t, "unit"), Str(t, "icon"),
        Dec(t, "qty"), Int(t, "stores"));

    /// <summary>
    /// JSON object keys are always strings, so key "11" is parsed back to 11; entries with
    /// non-integer keys or non-number values are dropped, and a missing or non-object property
    /// gives an empty map.
    /// </summary>
    private static Dictionary<int, decimal> NumMap(JsonElement e, string name)
    {
        var map = new Dictionary<int, decimal>();
        if (e.TryGetProperty(name, out var m) && m.ValueKind == JsonValueKind.Object)
            foreach (var p in m.EnumerateObject())
                if (int.TryParse(p.Name, out var k) && p.Value.ValueKind == JsonValueKind.Number)
                    map[k] = p.Value.GetDecimal();
        return map;
    }

    // ======================  /g/pc/*  ======================

    /// <summary>계약본 pc_calendar — 캘린더는 품목별 합계까지 받는다.</summary>
    public static async Task<List<GbCalendarCampaign>> CalendarAsync(AppDb db, DateTime month)
    {
        // Only year and month are sent; the day and time of the month argument are ignored.
        using var doc = await PostAsync(db, "/g/pc/calendar", new { month = month.ToString("yyyy-MM", CultureInfo.InvariantCulture) });
        return ParseCalendar(doc.RootElement);
    }

    /// <summary>네트워크만 뺀 순수 해석 부분.</summary>
    internal static List<GbCalendarCampaign> ParseCalendar(JsonElement root)
    {
        var list = new List<GbCalendarCampaign>();
        // A missing or non-array campaigns property gives an empty list instead of an exception.
        if (!root.TryGetProperty("campaigns", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var c in arr.EnumerateArray())
        {
            // Totals are optional per campaign; without them the campaign gets an empty list.
            var totals = c.TryGetProperty("totals", out var t) && t.ValueKind == JsonValueKind.Array
                ? t.EnumerateArray().Select(Total).ToList() : new List<GbItemTotal>();
            list.Add(new GbCalendarCampaign(
                Str(c, "id"), Str(c, "title"), Str(c, "icon"),
                Day(Str(c, "delivery_date")), FromUnix((double)Dec(c, "deadline_ts")),
                Str(c, "state"), totals, Int(c, "stores")));
        }
        return list;
    }

    /// <summary>pc_sheet — 입력표의 원천. 숫자 키는 JSON에서 문자열("11")이므로 int로 되읽는다.</summary>
    public static async Task<GbSheet> SheetAsync(AppDb db, string campaignId)
    {
        using var doc = await PostAsync(db, "/g/pc/sheet", new { campaign_id = campaignId });
        return ParseSheet(doc.RootElement);
    }

    /// <summary>
    /// Unlike ParseCalendar, this uses GetProperty, so a missing items, invitees, totals or
    /// campaign property throws, and a non-array value throws when enumerated.
    /// </summary>
    internal static GbSheet ParseSheet(JsonElement r)
    {
        var items = r.GetProperty("items").EnumerateArray().Select(i =>
        {
            int no = Int(i, "item_no");
            string name = Str(i, "name");
            string spec = Str(i, "spec");
            string unit = Str(i, "unit");
            string origin = Str(i, "origin");
            decimal basePrice = Dec(i, "base_price");
            decimal step = Dec(i, "step");
            // A missing, zero or negative step becomes 1, so every GbItem carries a positive step.
            return new GbItem(no, name, spec, unit, origin, basePrice,
                step > 0 ? step : 1, Str(i, "icon"));
        }).ToList();

        var invitees = r.GetProperty("invitees").EnumerateArray().Select(i =>
            new GbInvitee(
                Str(i, "id"), Str(i, "kind"), Str(i, "label"), Str(i, "member_biz"),
                Bool(i, "revoked"), Bool(i, "locked"), Bool(i, "hard_locked"),
                NumMap(i, "prices"), NumMap(i, "qty"), Str(i, "actor"))).ToList();

        var totals = r.GetProperty("totals").EnumerateArray().Select(Total).ToList();
        // The stores count is read from the top level of the reply, not from the campaign object.
        return new GbSheet(Campaign(r.GetProperty("campaign")), items, invitees, totals, Int(r, "stores"));
    }

    /// <summary>품목 묶음 — 계약본 items.</summary>
    public static object ItemPayload(IEnumerable<GbItem> items) => items.Select(i => new
    {
        name = i.Name,
        spec = i.Spec,
        unit = i.Unit,
        origin = i.Origin,
        base_price = i.BasePrice,
        step = i.Step,
        icon = i.Icon,
    }).ToArray();

    /// <summary>캠페인 생성.</summary>
    public static async Task<string> CreateAsync(AppDb db, string title, string note, DateTime delivery,
        DateTime deadline, bool perInvitee, IReadOnlyList<GbItem> items)
    {
        // id는 보내지 않는다 — 서버가 정한다.
        using var doc = await PostAsync(db, "/g/pc/create", new
        {
            title, note,
            delivery_date = delivery.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            deadline_ts = ToUnix(deadline),
            price_mode = perInvitee ? "per_invitee" : "base",
            items = ItemPayload(items),
            open = true,
        });
        // Returns the server-assigned id, or "" if the reply has no string id.
        return Str(doc.RootElement, "id");
    }

    /// <summary>캠페인 수정 — 품목은 통째로 보내고, 손으로 정한 단가는 따로 싣는다.</summary>
    public static async Task UpdateAsync(AppDb db, string id, int ver, string title, string note,
        DateTime delivery, DateTime deadline, bool perInvitee, IReadOnlyList<GbItem> items,
        IReadOnlyList<GbPrice> prices)
    {
        // The whole item list goes in every update, and prices may be an empty array; the reply is
        // not read, so failures show only as exceptions from PostAsync.
        using var doc = await PostAsync(db, "/g/pc/update", new
        {
            campaign_id = id, ver, title, note,
            delivery_date = delivery.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            deadline_ts = ToUnix(deadline),
            price_mode = perInvitee ? "per_invitee" : "base",
            items = ItemPayload(items),
            prices = prices.Select(p => new { invitee_id = p.InviteeId, item_no = p.ItemNo, price = p.Price }).ToArray(),
        });
    }

    /// <summary>초대. 서버가 돌려준 결과·링크·확인번호를 그대로 돌려준다.</summary>
    public static async Task<GbInviteResult> InviteAsync(AppDb db, string id, string label, string biz, bool guest,
        IEnumerable<(int itemNo, decimal price)>? prices = null)
    {
        // A null prices argument becomes an empty array, so the prices key is always in the body.
        using var doc = await PostAsync(db, "/g/pc/invite", new
        {
            campaign_id = id,
            label,
            biz,
            mode = guest ? "guest" : "auto", // 명시해 보낸다 — 서버의 기본값에 기대지 않는다
            prices = (prices ?? Array.Empty<(int, decimal)>())
                .Select(p => new { item_no = p.itemNo, price = p.price }).ToArray(), // 품목별 단가
        });
        var root = doc.RootElement;
        // Any field missing from the reply comes back as "".
        return new GbInviteResult(Str(root, "result"), Str(root, "invitee_id"), Str(root, "link"), Str(root, "pin"));
    }

    /// <summary>확인번호 재발급. relink면 새 링크도 함께 받는다.</summary>
    public static async Task<(string Pin, string Link)> ReissuePinAsync(AppDb db, string id, string inviteeId, bool relink)
    {
        // Pin and link are read the same way whatever relink is; a missing field becomes "".
        using var doc = await PostAsync(db, "/g/pc/reissue-pin", new { campaign_id = id, invitee_id = inviteeId, relink });
        return (Str(doc.RootElement, "pin"), Str(doc.RootElement, "link"));
    }

    /// <summary>무효·잠금 해제·재오픈·취소·다시 보내기.</summary>
    public static async Task SimpleAsync(AppDb db, string action, string id, string inviteeId = "")
    {
        // The action text is appended to the path as given; the cast to object is needed because
        // the two branches are different anonymous types, and an empty inviteeId leaves invitee_id
        // out of the body.
        using var doc = await PostAsync(db, "/g/pc/" + action, inviteeId.Length <= 0
            ? new { campaign_id = id }
            : (object)new { campaign_id = id, invitee_id = inviteeId });
    }

    /// <summary>잠금 중 오너 조정.</summary>
    public static async Task AdjustAsync(AppDb db, string id, string inviteeId, int itemNo, decimal qty)
    {
        // The reply is disposed unread; only an exception from PostAsync signals a failure.
        using var doc = await PostAsync(db, "/g/pc/adjust", new { campaign_id = id, invitee_id = inviteeId, item_no = itemNo, qty });
    }

    /// <summary>마감 연장.</summary>
    public static async Task ExtendAsync(AppDb db, string id, DateTime deadline)
    {
        // The new deadline goes through ToUnix, so it is read as local time.
        using var doc = await PostAsync(db, "/g/pc/extend", new { campaign_id = id, deadline_ts = ToUnix(deadline) });
    }

    /// <summary>받은 초대 목록.</summary>
    public static async Task<List<GbInvite>> InvitesAsync(AppDb db)
    {
        using var doc = await PostAsync(db, "/g/pc/invites", new { });
        // A missing invites property throws here; delivery_date is kept as the raw string and not
        // parsed with Day.
        return doc.RootElement.GetProperty("invites").EnumerateArray().Select(i =>
            new GbInvite(Str(i, "campaign_id"), Str(i, "title"), Str(i, "organizer"),
                Bool(i, "verified"), FromUnix((double)Dec(i, "deadline_ts")), Str(i, "delivery_date"))).ToList();
    }

    /// <summary>초대받은 캠페인 보기 — 품목별 단가와 입력한 수량.</summary>
    public static async Task<GbView> ViewAsync(AppDb db, string id)
    {
        using var doc = await PostAsync(db, "/g/pc/view", new { campaign_id = id });
        var r = doc.RootElement;
        var c = r.GetProperty("campaign");
        // Same step rule as ParseSheet: a non-positive or missing step becomes 1.
        var items = r.GetProperty("items").EnumerateArray().Select(i =>
        {
            int no = Int(i, "item_no");
            string name = Str(i, "name");
            string spec = Str(i, "spec");
            string unit = Str(i, "unit");
            string origin = Str(i, "origin");
            string icon = Str(i, "icon");
            decimal step = Dec(i, "step");
            return new GbViewItem(no, name, spec, unit, origin, icon, step > 0 ? step : 1, Dec(i, "price"), Dec(i, "qty"));
        }).ToList();
        // The organizer is read from the campaign object, beside the fields Campaign maps.
        return new GbView(Campaign(c), Str(c, "organizer"), items);
    }

    /// <summary>입력 저장.</summary>
    public static async Task EntryAsync(AppDb db, string id, IEnumerable<(int itemNo, decimal qty)> entries)
    {
        // The entries sequence is enumerated once, by ToArray, while the body is built.
        using var doc = await PostAsync(db, "/g/pc/entry", new
        {
            campaign_id = id,
            entries = entries.Select(e => new { item_no = e.itemNo, qty = e.qty }).ToArray(),
        });
    }

    // ======================  표시·조립  ======================

    public static string Qty(decimal q) => q == decimal.Truncate(q)
        ? q.ToString("#,0", CultureInfo.InvariantCulture)
        : q.ToString("#,0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// DayOfWeek starts at Sunday = 0, which lines up with the string's first character; Monday = 1
    /// picks 월.
    /// </summary>
    public static string Dow(DateTime d) => "일월화수목금토"[(int)d.DayOfWeek].ToString();

    /// <summary>마감 표시 — "3/9(월) 18:00". 요일은 쓰는 환경의 문화권이 아니라 우리가 정한 기호다.</summary>
    public static string DeadlineText(DateTime d) => $"{d.Month}/{d.Day}({Dow(d)}) {d:HH:mm}";

    /// <summary>
    /// An unknown state is shown as its raw text.
    /// </summary>
    public static string StateLabel(string state) => state switch
    {
        "open" => "진행 중",
        "closed" => "마감",
        "cancelled" => "취소",
        "converted" => "주문 넘김",
        "draft" => "준비 중",
        _ => state,
    };

    /// <summary>품목 이름에 따른 기본 아이콘.</summary>
    public static string IconFor(string name)
    {
        // Matching is an ordinal substring test and the first hit in array order wins, so "감자"
        // gets 🥔 because it is listed before "감"; any name containing "무" gets 🥕.
        foreach (var (k, v) in new[]
                 {
                     ("배추", "🥬"), ("상추", "🥬"), ("고추", "🌶"), ("고춧가루", "🌶"), ("마늘", "🧄"),
                     ("양파", "🧅"), ("감자", "🥔"), ("고구마", "🍠"), ("무", "🥕"), ("당근", "🥕"),
                     ("사과", "🍎"), ("배", "🍐"), ("귤", "🍊"), ("감", "🍊"), ("포도", "🍇"),
                     ("딸기", "🍓"), ("수박", "🍉"), ("쌀", "🍚"), ("계란", "🥚"), ("달걀", "🥚"),
                     ("소고기", "🥩"), ("돼지", "🥩"), ("고기", "🥩"), ("닭", "🍗"), ("생선", "🐟"),
                     ("굴", "🦪"), ("새우", "🦐"), ("버섯", "🍄"), ("옥수수", "🌽"), ("오이", "🥒"),
                     ("호박", "🎃"), ("젓갈", "🫙"), ("소금", "🧂"),
                 })
            if (name.Contains(k, StringComparison.Ordinal)) return v;
        // Fallback when no keyword occurs in the name.
        return "📦";
    }

    /// <summary>손님 문자에 실리는 글.</summary>
    public static string GuestNotice(string store, string title, DateTime deadline, string link)
        => $"[{store}] {title} 공동구매 주문 링크입니다.\n{link}\n마감: {DeadlineText(deadline)}\n확인번호 4자리는 따로 보내 드립니다.";

    /// <summary>확인번호 문자: "공동구매 확인번호: NNNN".</summary>
    public static string PinNotice(string pin) => $"공동구매 확인번호: {pin}";

    /// <summary>날짜의 합계표 뼈대: 납품처 행 × 품목 열.</summary>
    public static (List<(string CampaignId, GbItem Item, string Header)> Columns,
        List<(string Label, decimal[] Cells)> Rows, decimal[] Totals)
        DaySheet(IReadOnlyList<GbSheet> sheets)
    {
        // Columns follow sheet order, then item order; the same item in two campaigns gives two
        // columns, and each column is headed "name(unit)".
        var cols = new List<(string CampaignId, GbItem Item, string Header)>();
        foreach (var s in sheets)
            foreach (var it in s.Items)
                cols.Add((s.Campaign.Id, it, it.Name + "(" + it.Unit + ")"));

        var rows = new List<(string, decimal[])>();
        // Running sum for each column, parallel to cols.
        var sums = new decimal[cols.Count];
        foreach (var s in sheets)
        {
            // Revoked invitees add no row and count toward no sum.
            foreach (var inv in s.Invitees.Where(i => !i.Revoked))
            {
                var cells = new decimal[cols.Count];
                for (int c = 0; c < cols.Count; c++)
                {
                    // An invitee fills only its own campaign's columns; the others stay 0.
                    if (cols[c].CampaignId != s.Campaign.Id) continue;
                    // A missing, zero or negative quantity leaves the cell at 0 and is not added
                    // to the sum.
                    if (inv.Qty.TryGetValue(cols[c].Item.ItemNo, out var q) && q > 0)
                    {
                        cells[c] = q;
                        sums[c] += q;
                    }
                }
                // Invitees with no positive quantity get no row, and a blank label is shown as
                // "(이름 없음)".
                if (cells.Any(x => x > 0))
                    rows.Add((inv.Label.Length > 0 ? inv.Label : "(이름 없음)", cells));
            }
        }
        // Because only positive cells are summed, each total equals the sum of that column over
        // the returned rows.
        return (cols, rows, sums);
    }
}
