namespace JalvaTec;

/// <summary>
/// 책상 보드의 셋째 자리 종류(dashboard.slot3). 시세 소식·세금 신고 일정·
/// 미수금 많은 거래처·거래처 휴·폐업, 넷 중 하나를 고른다. 오른쪽 아래 '변경' 표지 → 메뉴.
/// 고른 종류를 기억해 다음 실행에도 유지한다.
/// </summary>
static class DeskSlot
{
    /// <summary>설정 키.</summary>
    public const string Key = "dashboard.slot3";
    /// <summary>시세 소식.</summary>
    public const string Market = "market";
    /// <summary>세금 신고 일정 — 60일 안(TaxCalendar).</summary>
    public const string Tax = "tax";
    /// <summary>미수금 많은 거래처 — 금액 높은 다섯 곳.</summary>
    public const string Due = "due";
    /// <summary>거래처 휴·폐업(BizWatch).</summary>
    public const string Biz = "biz";

    /// <summary>고를 수 있는 종류와 메뉴 문구(메뉴 차례).</summary>
    public static readonly (string id, string label)[] Kinds =
    {
        (Market, "시세 소식"),
        (Tax, "세금 신고 일정"),
        (Due, "미수금 많은 거래처"),
        (Biz, "거래처 휴·폐업")
    };

    /// <summary>현재 종류(설정에 없거나 모르는 값이면 시세).</summary>
    public static string Current(AppDb db)
    {
        var k = db.GetSetting(Key, "");
        // An empty or unrecognised stored value falls back to Market.
        return Kinds.Any(q => q.id == k) ? k : Market;
    }

    /// <summary>고른 종류가 바뀌면 알린다 — 책상 보드가 구독한다.</summary>
    public static event Action? Changed;

    /// <summary>종류를 고른다 — 바뀌었으면 저장하고 Changed를 알린다.</summary>
    public static void Set(AppDb db, string id)
    {
        // An unchanged choice neither writes the setting nor raises Changed.
        if (Current(db) == id) return;
        db.SaveSetting(Key, id);
        Changed?.Invoke();
    }

    /// <summary>'변경' 메뉴(차례는 Kinds) — 현재 고른 항목에 점.</summary>
    public static ContextMenuStrip Menu(AppDb db)
    {
        var m = new ContextMenuStrip();
        var cur = Current(db);
        foreach (var (id, label) in Kinds)
        {
            var it = new ToolStripMenuItem(label) { Checked = id == cur };
            it.Click += (_, _) => Set(db, id);
            m.Items.Add(it);
        }
        // Disposal is posted rather than done inline, so the strip is not torn down inside its own
        // Closed event. Each Menu call builds a new strip, so each one must be freed.
        m.Closed += (_, _) => m.BeginInvoke(m.Dispose);
        return m;
    }

    /// <summary>보드 오른쪽 아래의 '변경' 표지 — 누르면 이 칸의 종류 메뉴가 뜬다.</summary>
    public static LinkLabel ChangeLink(AppDb db, Font font)
    {
        var link = new LinkLabel
        {
            Text = "변경",
            MinimumSize = new Size(0, 30),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoSize = true,
            Font = font,
            LinkColor = UiTheme.TextMuted,
            ActiveLinkColor = UiTheme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(8, 2, 0, 0)
        };
        // A fresh menu is built on every click, so the check mark follows the current setting. It
        // opens under the link's bottom-left corner.
        link.LinkClicked += (_, _) => Menu(db).Show(link, new Point(0, link.Height));
        return link;
    }

    /// <summary>종류에 맞는 내용 목록 — 시세 등 모르는 종류는 빈 목록.</summary>
    public static View Build(AppDb db, string id, DateTime today) => id switch
    {
        Tax => TaxView(db, today),
        Due => DueView(db),
        Biz => BizView(db),
        _ => new View("", Array.Empty<Line>(), "", "")
    };

    /// <summary>60일 안의 신고 기한(TaxCalendar) 네 개까지 — 면세사업자 일정은 면세 사업자일 때만.</summary>
    public static View TaxView(AppDb db, DateTime today)
    {
        var profile = TaxCalendar.ProfileOf(db);
        var taxFree = IssuerProfiles.Find(db, "").TaxTypeCd.Trim() == "04"; // 면세사업자 신고는 면세 사업자만
        var ko = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        // Next year is included so that deadlines early in January still appear in December. For
        // example, from Dec 10 the window reaches Feb 8.
        var lines = TaxCalendar.Year(today.Year, profile)
            .Concat(TaxCalendar.Year(today.Year + 1, profile))
            .Where(e => !e.Title.Contains("성실신고") && (taxFree || !e.Title.Contains("면세사업자")))
            .Where(e => e.Start.Date >= today.Date && (e.Start.Date - today.Date).Days <= 60)
            .OrderBy(e => e.Start).Take(4)
            .Select(e =>
            {
                var d = (e.Start.Date - today.Date).Days;
                return new Line(
                    $"{e.Start.Month}/{e.Start.Day}({e.Start.ToString("ddd", ko)}) {e.Title}",
                    d == 0 ? "오늘" : $"D-{d}", // 신고일이 오늘이면 '오늘'
                    d <= TaxDueAlert.WindowDays(e.Title));
            }).ToList();
        return new View("세금 신고 일정", lines, "60일 안에 신고 기한이 없습니다",
                          "출처: 국세청 신고 일정(휴일이면 다음 영업일)");
    }

    /// <summary>미수금 많은 거래처 — 매출 거래처 중 잔액이 0보다 큰 곳을 큰 차례로 다섯 곳. 합계는 잔액이 남은 거래처 전체로 센다.</summary>
    public static View DueView(AppDb db)
    {
        var balances = db.GetPartnerBalances();
        // Partners missing from balances count as 0 and drop out, so balances[x.Id] below always
        // finds its key.
        var rows = db.GetPartners(null, "")
            .Where(x => x.Kind == PartnerKind.Store && balances.GetValueOrDefault(x.Id) > 0)
            .Select(x => (name: x.Name, amt: balances[x.Id]))
            .OrderByDescending(x => x.amt).ToList();
        var lines = rows.Take(5)
            .Select(x => new Line(x.name, UiHelpers.Money(x.amt) + "원")).ToList();
        // With five or fewer, only the total is shown, or nothing when there are none. With more,
        // the count and total cover every client, not just the five shown. For example, 7 clients
        // gives five lines and "모두 7곳".
        var source = rows.Count <= 5 ? rows.Count > 0
                ? "합계 " + UiHelpers.Money(rows.Sum(x => x.amt)) + "원" : ""
            : $"모두 {rows.Count}곳 · 합계 {UiHelpers.Money(rows.Sum(x => x.amt))}원";
        return new View("미수금 많은 거래처", lines, "미수금이 남은 매출처가 없습니다", source);
    }

    /// <summary>휴·폐업 거래처 다섯 줄(BizWatch.Hits) — 잔액이 남았으면 오른쪽에 잔액을 강조해 보인다.</summary>
    public static View BizView(AppDb db)
    {
        // Any non-zero balance, negative included, is shown and emphasised.
        var lines = BizWatch.Hits(db, true).Take(5)
            .Select(h => new Line(h.Names + " " + h.Label + (h.ClosedText.Length > 0 ? " " + h.ClosedText : ""),
                h.Balance != 0 ? "잔액 " + UiHelpers.Money(h.Balance) + "원" : "", h.Balance != 0)).ToList();
        // An empty setting is shown as "(아직 확인 전)".
        var checkedAt = db.GetSetting("bizwatch.checked", "");
        return new View("거래처 휴·폐업", lines, "휴·폐업한 거래처가 없습니다",
                          "출처: 국세청 사업자 상태" + (checkedAt.Length > 0 ? "(마지막 확인 " + checkedAt + ")" : "(아직 확인 전)"));
    }

    /// <summary>칸에 펼칠 내용 — 제목, 줄 목록, 목록이 비었을 때의 문구, 출처.</summary>
    public sealed record View(string Title, IReadOnlyList<Line> Lines, string Empty, string Source);
    /// <summary>한 줄(글 칸 왼쪽·숫자 칸 오른쪽) — Strong이면 강조해 보인다.</summary>
    public sealed record Line(string Left, string Right, bool Strong = false);
}
