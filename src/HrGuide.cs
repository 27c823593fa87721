/*
 * Builds an HR and labor checklist for the business from stored employee records and settings, and
 * shows it in WinForms controls. EmployeeHrInfo works out due dates and insurance notes from one
 * employee's record. HrGuide.Build combines the active employees, those records, the saved
 * business-size setting and the minimum-wage tables into an ordered list of coloured lines.
 * HrGuidePanel turns that list into labels and rebuilds it on every Reload, keeping its collapsed
 * state in a setting. HrCompactNote supplies a short header with an ⓘ mark that holds the full
 * text, for compact screen mode.
 */
namespace JalvaTec;

/// <summary>직원 한 명의 인사 기록 — 일반건강검진·보건증 날짜와 친족 관계.</summary>
internal sealed record EmployeeHrInfo(long EmployeeId, string HealthCheck, bool OfficeWorker, string FoodCheck, string Relation)
{
    public static readonly string[] Relations = { "(친족 아님)", "배우자", "동거 친족", "비동거 친족" };

    /// <summary>일반건강검진 주기 — 사무직 2년, 비사무직 매년.</summary>
    public int HealthCycleYears => OfficeWorker ? 2 : 1;

    /// <summary>
    /// Adds the cycle to the parsed check date, so an office worker checked on day D is due on D
    /// plus two years and anyone else on D plus one year. An unparseable or empty date gives null,
    /// which Build reports as having no record.
    /// </summary>
    public DateTime? NextHealthCheck => LeaveCalc.TryParseDate(HealthCheck, out var d) ? d.AddYears(HealthCycleYears) : null;

    /// <summary>보건증 만료일 — 검진일부터 1년이 되는 날의 전날.</summary>
    public DateTime? FoodCheckExpires => LeaveCalc.TryParseDate(FoodCheck, out var d) ? d.AddYears(1).AddDays(-1) : null;

    /// <summary>
    /// Only the three exact relation strings produce a note. The "not a relative" entry and any
    /// other value give "", and Build uses that empty string to leave the employee out of the
    /// insurance line.
    /// </summary>
    public string InsuranceNote => Relation switch
    {
        "배우자" => "배우자 — 따로 살아도 고용보험(·산재) 적용 제외",
        "동거 친족" => "동거 친족 — 고용보험 원칙 제외(실제 근로자로 인정되면 가입)",
        "비동거 친족" => "비동거 친족 — 일반 직원처럼 4대보험 가입",
        _ => ""
    };
}

/// <summary>사업장 인사·노무 체크리스트.</summary>
internal static class HrGuide
{
    /// <summary>
    /// One rendered guide line. HrGuidePanel keeps lines coloured UiTheme.DangerDark visible even
    /// when the panel is collapsed, so the colour also marks urgency.
    /// </summary>
    internal sealed record Line(string Text, Color Color, bool Bold = false);

    /// <summary>
    /// The order of lines matters: index 0 is the headcount summary, and the collapsed panel shows
    /// that line alone with an ⓘ mark.
    /// </summary>
    public static List<Line> Build(AppDb db, DateTime today)
    {
        var lines = new List<Line>();
        var employees = db.GetEmployees(true).Where(e => e.IsActive).ToList();
        var info = db.GetEmployeeHrInfo();
        var monthly = employees.Count(e => e.Monthly);
        var others = employees.Count - monthly;
        // The setting holds an enum name. If it is missing or does not parse, size is null and
        // small is false, so the guide shows the 5-or-more rules.
        var size = Enum.TryParse<PayrollCalc.BizSize>(db.GetSetting("payroll.biz_size", ""), out var z) ? z : (PayrollCalc.BizSize?)null;
        var small = size == PayrollCalc.BizSize.Under5;
        lines.Add(new Line($"👥 재직 {employees.Count}명 (월급 {monthly} · 시급·일당·알바 {others})"
                           + $"   사업장 규모: {(size is null ? "급여관리대장에서 정하지 않음" : PayrollCalc.SizeLabels.First(x => x.Size == size).Label)}",
            UiTheme.TextStrong, true));
        // Warns when the size is set to under 5 but the active headcount is already 5 or more.
        if (size is not null && small && employees.Count >= 5)
            lines.Add(new Line($"⚠ 재직 {employees.Count}명인데 '5인 미만'으로 정해져 있습니다 — 상시근로자 수는 한 달 연인원 ÷ 가동일수로 셉니다(근로기준법 시행령 제7조의2). "
                               + "5인 이상이면 급여관리대장 규모를 바꾸세요.", UiTheme.DangerDark));
        if (small)
        {
            lines.Add(new Line("📘 5인 미만에 적용되지 않는 것: 연장·야간·휴일 가산수당(50%), 연차휴가, 공휴일 유급휴일, 해고 제한·부당해고 구제신청, 휴업수당, 주 40시간·연장 한도",
                               UiTheme.TextMuted));
            lines.Add(new Line("📗 5인 미만도 지켜야 하는 것: 근로계약서 작성·교부, 최저임금, 주휴일·주휴수당(주 15시간 이상), "
                               + "휴게(4시간에 30분), 해고예고(30일), 퇴직금(1년·주 15시간 이상), 4대보험, 출산휴가", UiTheme.TextMuted));
        }
        else
            lines.Add(new Line("📘 5인 이상: 연장·야간(22~06시)·휴일근로 50% 가산, 연차휴가(1년 15일~), 공휴일 유급휴일(근무하면 가산 또는 휴일대체 서면합의), 해고 제한·부당해고 구제, 휴업수당, 주 52시간 한도",
                               UiTheme.TextMuted));
        var health = new List<string>();
        var food = new List<string>();
        foreach (var e in employees)
        {
            // When an employee has no HR record, i stays null, h is null, and the employee is
            // listed with "no record".
            info.TryGetValue(e.Id, out var i);
            var h = i?.NextHealthCheck;
            // An overdue check is flagged with ⚠. A check due within 60 days is listed. One due 61
            // or more days out is omitted, so it leads to "no one due this year".
            if (h is null) health.Add(e.Name + "(기록 없음)");
            else if (h < today) health.Add($"{e.Name}(⚠ {h:yyyy-MM-dd} 지남)");
            else if (h <= today.AddDays(60)) health.Add($"{e.Name}({h:MM-dd}까지)");
            // Only a parseable food-check date is considered, so employees without one are
            // silently skipped, unlike the health check above.
            if (i?.FoodCheckExpires is { } fe)
            {
                if (fe < today) food.Add($"{e.Name}(⚠ {fe:yyyy-MM-dd} 만료)");
                else if (fe <= today.AddDays(30)) food.Add($"{e.Name}({fe:MM-dd} 만료)");
            }
        }
        // The ⚠ marker added above picks the colour: any ⚠ gives red, any other entry gives amber,
        // and an empty list gives muted.
        lines.Add(new Line("🩺 일반건강검진(국민건강보험, 사무직 2년·비사무직 매년 — 기본 검사: 신체계측·혈압·시력·청력·흉부방사선·혈액·요·구강, 나이별 추가): "
                           + (health.Count == 0 ? "올해 받을 사람 없음" : string.Join(", ", health)),
            health.Any(d => d.Contains('⚠')) ? UiTheme.DangerDark : health.Count > 0 ? Color.FromArgb(180, 83, 9) : UiTheme.TextMuted));
        // The food-certificate line appears only when a hygiene template is set or some record has
        // a food-check date.
        if (db.GetSetting("hygiene.template", "").Length > 0 || info.Values.Any(i => i.FoodCheck.Length > 0))
            lines.Add(new Line("🧾 보건증(식품위생 분야 종사자 건강진단 — 매년, 만료일 전후 30일 안에 · 장티푸스·파라티푸스·폐결핵): "
                               + (food.Count == 0 ? "곧 만료되는 사람 없음" : string.Join(", ", food)),
                food.Any(f => f.Contains('⚠')) ? UiTheme.DangerDark : food.Count > 0 ? Color.FromArgb(180, 83, 9) : UiTheme.TextMuted));
        // The info[e.Id] lookup is reached only after TryGetValue has succeeded for the same id.
        var notes = employees.Where(e => info.TryGetValue(e.Id, out var i) && i.InsuranceNote.Length > 0)
            .Select(e => e.Name + ": " + info[e.Id].InsuranceNote).ToList();
        if (notes.Count > 0)
            lines.Add(new Line("👪 친족 직원 4대보험: " + string.Join(" · ", notes), Color.FromArgb(180, 83, 9)));
        var wage = LaborContract.MinHourly(today.Year);
        var nextWage = PayrollTables.MinWageFor(today.Year + 1, out var fixedYear);
        // Next year's rate is shown only when the table returns one and reports it as fixed.
        // Otherwise it becomes 0 and the text is left out.
        var nextHourly = nextWage is not null && fixedYear ? nextWage.Hourly : 0m;
        // The monthly figure is hourly × 209, so an hourly wage of 10,000 shows 2,090,000.
        lines.Add(new Line($"💰 최저임금 {today.Year}년 시간급 {UiHelpers.Money(wage)}원(월 209시간 {UiHelpers.Money(wage * 209m)}원)"
                           + (nextHourly > 0 ? $" · {today.Year + 1}년 {UiHelpers.Money(nextHourly)}원" : "") + " — 기준표에 따라 연도별로 자동 갱신됩니다", UiTheme.TextMuted));
        lines.Add(new Line("※ 일반 안내입니다. 개별 사안은 고용노동부 상담(☎1350)·노무사에게 확인하세요.", UiTheme.TextMuted));
        return lines;
    }
}

/// <summary>화면 맨 위에 붙이는 인사·노무 참고 박스 — Reload로 최신 상태를 다시 계산합니다.</summary>
internal sealed class HrGuidePanel : Panel
{
    private readonly AppDb _db;
    private readonly FlowLayoutPanel _lines = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
    private readonly Button _toggle = UiHelpers.ToolbarButton("안내 접기");
    internal const string CollapsedKey = "hr.guide.collapsed";

    // 상태는 설정값으로 영속화합니다.
    // 처음에는 접힌 상태로 시작합니다.
    private bool Collapsed => _db.GetSetting(CollapsedKey, "") is not "0";

    public HrGuidePanel(AppDb db)
    {
        _db = db;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Dock = DockStyle.Top;
        BackColor = Color.FromArgb(248, 250, 252);
        Padding = new Padding(8, 3, 8, 3);
        Margin = new Padding(0, 0, 0, 4);
        _toggle.Dock = DockStyle.Right;
        // Flips the stored flag and then rebuilds. Reload reads the new flag back through
        // Collapsed.
        _toggle.Click += (_, _) => { _db.SaveSetting(CollapsedKey, Collapsed ? "0" : "1"); Reload(); };
        _lines.MinimumSize = new Size(0, 26);
        Controls.Add(_lines);
        Controls.Add(_toggle);
        // Builds the first content immediately, so the panel is never empty after construction.
        Reload();
    }

    /// <summary>
    /// Recomputes the whole guide against DateTime.Today on every call, replacing all earlier
    /// labels.
    /// </summary>
    public void Reload()
    {
        var collapsed = Collapsed;
        _toggle.Text = collapsed ? "인사 안내 펴기" : "안내 접기";
        _lines.SuspendLayout();
        _lines.Controls.Clear();
        Label Line(HrGuide.Line l) => new()
        {
            Text = l.Text, AutoSize = true, MaximumSize = new Size(1500, 0), ForeColor = l.Color,
            Font = l.Bold ? UiHelpers.HeaderFont : UiHelpers.BaseFont, Margin = new Padding(0, 2, 0, 2)
        };
        var all = HrGuide.Build(_db, DateTime.Today);
        if (!collapsed)
            foreach (var l in all)
                _lines.Controls.Add(Line(l));
        else if (all.Count > 0)
        {
            // 접힌 상태는 첫 줄만 보여 주고, 전체 내용은 ⓘ에서 읽습니다.
            var first = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
            first.Controls.Add(Line(all[0]));
            // The ⓘ mark is added only when there is hidden text beyond the first line. Its
            // tooltip body joins every line's text.
            if (all.Count > 1)
            {
                var more = UiHelpers.InfoMark(string.Join(Environment.NewLine, all.Select(l => l.Text)));
                more.Margin = new Padding(4, 2, 0, 0);
                first.Controls.Add(more);
            }
            _lines.Controls.Add(first);
            // 위험(빨강) 줄은 접힌 상태에서도 숨기지 않습니다 — 위반을 몇 번 클릭한 뒤에야 알게 되면 안 됩니다.
            foreach (var l in all.Skip(1).Where(l => l.Color == UiTheme.DangerDark))
                _lines.Controls.Add(Line(l));
        }
        _lines.ResumeLayout();
    }

    /// <summary>
    /// Reads only direct Label children. When collapsed, the first line sits inside a nested panel
    /// and is not returned, while the visible red lines are.
    /// </summary>
    internal List<string> LinesForTest => _lines.Controls.OfType<Label>().Select(l => l.Text).ToList();
}

/// <summary>축약 모드에서 화면 위 안내를 강조한 머리 한 줄과 뒤 ⓘ로 접어 보여 줍니다.
/// 큰 화면은 기존 안내를 그대로 둡니다(<see cref="PageHeader"/> 참고).</summary>
internal sealed class HrCompactNote : FlowLayoutPanel
{
    private readonly Label _head;
    private readonly string _fallback;

    /// <summary>
    /// _head is added first and stays at index 0. SetText relies on this when it clears everything
    /// after index 0.
    /// </summary>
    public HrCompactNote(string fallback, Color fore)
    {
        _fallback = fallback;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = false;
        FlowDirection = FlowDirection.LeftToRight;
        Margin = new Padding(0, 2, 0, 4);
        Padding = Padding.Empty;
        _head = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 9f, FontStyle.Bold), ForeColor = fore, Margin = new Padding(0, 1, 0, 0) };
        Controls.Add(_head);
    }

    /// <summary>안내 본문을 갱신합니다 — 머리는 짧게, 전문은 ⓘ 도우미 본문.</summary>
    public void SetText(string full, string head = null)
    {
        var text = (full ?? "").Trim();
        // 머리 뒤에 붙였던 ⓘ는 떼어 내고 Dispose합니다.
        while (Controls.Count > 1)
        {
            var old = Controls[1];
            Controls.RemoveAt(1);
            old.Dispose();
        }
        // Empty or null text hides the whole note and leaves the old head text in place.
        Visible = text.Length > 0;
        if (text.Length == 0) return;
        // An explicit head wins. Otherwise ShortHint shortens the text, and an empty result falls
        // back to the text given to the constructor.
        var compact = head ?? UiHelpers.ShortHint(text);
        _head.Text = compact.Length > 0 ? compact : _fallback;
        Controls.Add(UiHelpers.InfoMark(text));
    }

    internal string HeadForTest => _head.Text;

    /// <summary>안내 문구의 첫 줄에서 화면에 둘 머리 문장 — cut이면 '(', ' — ', '. ' 앞에서 잘라 내고, max자를 넘으면 줄여 '…'를 붙입니다.</summary>
    internal static string HeadOf(string full, int max = 44, bool cut = true)
    {
        // Takes the first line only. Trim also removes a trailing '\r' left by splitting on '\n',
        // and a leading '·' bullet is stripped.
        var one = (full ?? "").Trim().Split('\n')[0].Trim().TrimStart('·', ' ').Trim();
        // 부연 설명은 벗겨 내고, 나머지는 max자로 자릅니다.
        foreach (var cutAt in cut ? new[] { "(", " — ", ". " } : Array.Empty<string>())
        {
            var i = one.IndexOf(cutAt, StringComparison.Ordinal);
            // A marker cuts the line only if it appears at index 8 or later. "Monthly pay rules
            // (see table)" becomes "Monthly pay rules", while "Pay (x) …" keeps its parenthesis.
            if (i >= 8) one = one[..i].TrimEnd();
        }
        // Keeps max−1 characters and adds "…", so the result never exceeds max. With max 44, a
        // 50-character line becomes at most 43 characters plus the ellipsis.
        return one.Length > max ? one[..(max - 1)].TrimEnd() + "…" : one;
    }

    /// <summary>축약 모드 페이지 제목줄 — 일반 모드는 기존 페이지 제목을 그대로 씁니다.</summary>
    internal static Control PageHeader(string title, string description)
    {
        // Outside compact mode the shared page header is returned unchanged.
        if (!ScreenMode.IsCompact) return UiHelpers.PageHeader(title, description);
        return TitleWithInfo(title, description);
    }

    /// <summary>제목 옆 설명을 ⓘ으로 접는 페이지 제목.</summary>
    internal static Control TitleWithInfo(string title, string description)
        => new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 0, 0, 4), Padding = Padding.Empty,
            Controls =
            {
                new StandardIconLabel { Text = title, AutoSize = true, Font = new Font("맑은 고딕", 14f, FontStyle.Bold), ForeColor = UiTheme.TextStrong, Margin = Padding.Empty },
                UiHelpers.HintLine(description, new Padding(6, 7, 0, 0))
            }
        };
}
