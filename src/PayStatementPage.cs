/*
 * Builds the per-employee rows for a chosen pay-statement kind and period and shows them in a
 * read-only grid, with export, print, a submission guide and a status summary. Range() turns the
 * year and period choices into a start and end month, and Reload passes them to
 * PayStatementCalc.Build. Reload then refills the grid, shows only the columns that kind uses, and
 * rewrites the guide and the status line. The _loading flag stops Reload from running while
 * FillSpans or a test setter changes several selections, so each change ends in just one Reload.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// "지급명세서 자료" 화면 — 홈택스 '지급명세서·자료제출' 뼈대를 미리 만들어 준다.
///
/// 이 화면은 자료를 만들 뿐 홈택스 전송까지 하지 않는다. [엑셀]로
/// 내려받아 회계사무실에 넘기거나 홈택스에서 직접 작성할 때 옆에 두고 옮겨 적으면 된다.
///
/// 숫자 기준: 근로소득=월별로 적힌 대장을 그달별(3-3과 같음), 일용=원천세 신고의 일용근로자
/// 기준, 퇴직소득=직원의 입사·퇴직일 + 6-10의 지급 기록.
/// </summary>
internal sealed class PayStatementPage : UserControl
{
    internal const string PageKey = "pay_statement";

    /// <summary>
    /// KindNow casts the selected index straight to PayStatementCalc.Kind, so the order of this
    /// array must match that enum's order.
    /// </summary>
    private static readonly string[] Kinds = new[]
        { "근로소득 간이지급명세서", "일용근로소득 지급명세서", "퇴직소득 지급명세서" };

    private readonly AppDb _db;
    private readonly ComboBox _kind;
    private readonly ComboBox _year;
    private readonly ComboBox _span;
    private readonly CheckBox _fullRrn;
    private readonly DataGridView _grid;
    private readonly Label _guide;
    private readonly Label _status;
    private readonly HrCompactNote _guideShort;
    /// <summary>
    /// Holds the result of the last Build, and the status sums and LinesForTest read it. It stays
    /// an empty list until the first Reload.
    /// </summary>
    private List<PayStatementCalc.Line> _lines = new();
    /// <summary>
    /// While true, Reload returns at once, so a batch of selection changes doesn't rebuild the rows
    /// after each step.
    /// </summary>
    private bool _loading;

    public PayStatementPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;

        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Controls.Add(main);

        _kind = new ComboBox { Width = 240, DropDownStyle = ComboBoxStyle.DropDownList };
        _year = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
        _span = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
        _fullRrn = new CheckBox
            { Text = "주민번호 전체(이 PC에서 넣은 번호만)", AutoSize = true, Margin = new Padding(12, 8, 0, 0) };

        // row 0 — 종류·연도·기간·주민번호 표시·엑셀·인쇄
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧾 지급명세서 자료",
            "종류와 기간을 선택하면 홈택스 '지급명세서·자료제출'에 적을 직원별 행을 만듭니다(숫자는 원천세 신고 자료와 같은 계산). [엑셀]로 회계사무실에 넘기거나 홈택스 직접 작성 때 옆에 두고 옮겨 입력하세요.\n근로소득 지급명세서(연말정산분)는 08.연말정산 누계표를 보세요. 참고용이며 최종 제출 숫자는 회계사무실·홈택스가 기준입니다."));
        _kind.Items.AddRange(Kinds);
        foreach (var c in new Control[] { _kind, _year, _span, _fullRrn }) c.Margin = new Padding(0, 2, 4, 2);
        // Adds the current year and the five before it, six items with the newest first, so
        // SelectedIndex 0 is the current year.
        int now = DateTime.Today.Year;
        for (int y = now; y >= now - 5; y--) _year.Items.Add(y.ToString(CultureInfo.InvariantCulture));

        var exp = UiHelpers.ToolbarButton("📊 엑셀");
        new HelpTip().SetToolTip(exp, "회계사무실 전달용 엑셀(CSV)로 내보냅니다.");
        // The file name is the kind plus the start month, and the end month is added only when it
        // differs. For 상반기 this gives kind_yyyy-01_yyyy-06, and for a single month it gives
        // kind_yyyy-MM.
        exp.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid,
            $"{_kind.SelectedItem}_{Range().s}" + (Range().s == Range().e ? "" : $"_{Range().e}"), false);
        var prn = UiHelpers.ToolbarButton("🖨 인쇄");
        // The print title is the kind name, and the subtitle is the trimmed company.name setting
        // followed by the month range.
        prn.Click += (_, _) => UiHelpers.PrintGrid(this, _grid, Convert.ToString(_kind.SelectedItem) ?? "",
            $"{_db.GetSetting("company.name", "").Trim()} · {Range().s}~{Range().e}", _db);
        bar.Controls.AddRange(new Control[] { L("종류"), _kind, L("연도"), _year, L("기간"), _span, _fullRrn, exp, prn });
        main.Controls.Add(bar, 0, 0);

        // row 1 — 종류별 제출 안내(근거를 함께 적어 원천세와 맞는지 확인할 수 있게 한다)
        _guide = new Label
        {
            Text = "", AutoSize = true, MaximumSize = new Size(1300, 0),
            Font = new Font("맑은 고딕", 9.5f), ForeColor = Color.FromArgb(30, 58, 138),
            BackColor = Color.FromArgb(239, 246, 255), Padding = new Padding(8, 6, 8, 6),
            Margin = new Padding(0, 6, 0, 6)
        };
        // Never shown itself. Its Text is the full guide that the compact note and GuideForTest
        // read.
        _guide.Visible = false;
        _guideShort = new HrCompactNote("제출 안내", Color.FromArgb(30, 58, 138));
        main.Controls.Add(_guideShort, 0, 1);

        // row 2 — 표
        _grid = UiHelpers.Grid("PayStatement");
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = true;
        // Money columns are right-aligned with format #,0.#, and the others are left-aligned with
        // no format.
        foreach ((string name, string hdr, int w, bool money) in new[]
        {
            ("Name", "성명", 90, false), ("Rrn", "주민번호", 130, false),
            ("Period", "귀속·지급", 110, false), ("WorkFrom", "근무 시작", 96, false),
            ("WorkTo", "근무 종료", 96, false), ("Days", "근무일수", 70, true),
            ("Taxable", "과세 지급액", 116, true), ("NonTax", "비과세", 96, true),
            ("Tax", "소득세", 96, true), ("Local", "지방소득세", 96, true),
            ("Note", "메모", 360, false)
        })
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = hdr, Width = w,
                DefaultCellStyle =
                {
                    Alignment = money ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft,
                    Format = money ? "#,0.#" : ""
                }
            });
        }
        GridLayoutKit.Apply(_grid, "PayStatement", required: new[] { "Name", "Taxable" });
        main.Controls.Add(_grid, 0, 2);

        _status = new Label
        {
            Dock = DockStyle.Bottom, Height = 30, Font = UiHelpers.SummaryFont,
            ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 5, 0, 0)
        };
        Controls.Add(_status);

        // The change handlers are attached only further down, so these first selections raise no
        // reload. The single Reload at the end of the constructor fills the grid.
        _loading = true;
        _kind.SelectedIndex = 0;
        _year.SelectedIndex = 0;
        FillSpans();
        _loading = false;

        // Changing the kind replaces the period list, so FillSpans runs under _loading. That keeps
        // the period change inside it from reloading, and one Reload follows with the new kind and
        // period.
        _kind.SelectedIndexChanged += (_, _) =>
        {
            if (_loading) return;
            _loading = true;
            FillSpans();
            _loading = false;
            Reload();
        };
        // Year, period and the full-number checkbox each trigger a reload directly, and Reload
        // still returns while _loading is set.
        _year.SelectedIndexChanged += (_, _) => Reload();
        _span.SelectedIndexChanged += (_, _) => Reload();
        _fullRrn.CheckedChanged += (_, _) => Reload();

        Label L(string t) => new()
        {
            Text = t, AutoSize = true, Padding = new Padding(6, 5, 4, 0), Font = UiHelpers.HeaderFont
        };

        Reload();
    }

    /// <summary>종류에 맞는 기간 목록을 채우고, 지난달이 드는 기간을 고른다.</summary>
    private void FillSpans()
    {
        // Simple gets two half-year items and then 12 months (14 items), Daily gets only the 12
        // months, and Retire gets the single item 1년.
        _span.Items.Clear();
        var kind = KindNow;
        if (kind == PayStatementCalc.Kind.Simple)
            _span.Items.AddRange(new object[] { "상반기(1~6월)", "하반기(7~12월)" });
        if (kind != PayStatementCalc.Kind.Retire)
            for (int m = 1; m <= 12; m++) _span.Items.Add($"{m}월");
        else
            _span.Items.Add("1년");
        // Only the month of the previous month is used, and the year combo is left as it is. For
        // Simple, previous month 8 picks index 1 (하반기). For Daily, previous month 3 picks index 2
        // (3월).
        var prev = DateTime.Today.AddMonths(-1);
        _span.SelectedIndex = kind switch
        {
            PayStatementCalc.Kind.Simple => prev.Month > 6 ? 1 : 0,
            PayStatementCalc.Kind.Daily => prev.Month - 1,
            _ => 0
        };
    }

    /// <summary>
    /// An index of -1, meaning nothing selected, is raised to 0, so KindNow then reads as the first
    /// kind.
    /// </summary>
    private PayStatementCalc.Kind KindNow => (PayStatementCalc.Kind)Math.Max(0, _kind.SelectedIndex);

    /// <summary>연도와 기간 선택으로 정한 구간(시작·끝 월, yyyy-MM).</summary>
    internal (string s, string e) Range()
    {
        // If no year is selected, the current year is used.
        string yr = Convert.ToString(_year.SelectedItem) ?? DateTime.Today.Year.ToString(CultureInfo.InvariantCulture);
        string span = Convert.ToString(_span.SelectedItem) ?? "";
        if (span.StartsWith("상반기", StringComparison.Ordinal)) return (yr + "-01", yr + "-06");
        if (span.StartsWith("하반기", StringComparison.Ordinal)) return (yr + "-07", yr + "-12");
        if (span == "1년") return (yr + "-01", yr + "-12");
        // A month item such as 3월 loses its trailing 월, parses as 3, and gives (yyyy-03, yyyy-03).
        // An empty or unparsable period falls back to month 1.
        int m = int.TryParse(span.TrimEnd('월'), out int v) ? v : 1;
        return ($"{yr}-{m:00}", $"{yr}-{m:00}");
    }

    internal void Reload()
    {
        if (_loading) return;
        var (s, e) = Range();
        var kind = KindNow;
        // The checkbox value goes to Build, which decides how the resident number is shown.
        _lines = PayStatementCalc.Build(_db, kind, s, e, _fullRrn.Checked);
        _grid.Rows.Clear();
        foreach (var l in _lines)
            _grid.Rows.Add(l.Name, l.Rrn, l.Period, l.WorkFrom, l.WorkTo,
                l.Days == 0 ? "" : l.Days, l.Taxable, l.NonTaxable, l.IncomeTax, l.LocalTax, l.Note);

        // 종류마다 쓰는 열만 보인다 — 일용은 근무일수, 퇴직은 비과세 없음
        foreach (var c in new[] { "WorkFrom", "WorkTo" })
            _grid.Columns[c].Visible = kind != PayStatementCalc.Kind.Daily;
        // Days is shown only for Daily, and NonTax is hidden only for Retire. The header texts
        // switch for Retire and switch back for the other kinds.
        _grid.Columns["Days"].Visible = kind == PayStatementCalc.Kind.Daily;
        _grid.Columns["NonTax"].Visible = kind != PayStatementCalc.Kind.Retire;
        _grid.Columns["WorkTo"].HeaderText = kind == PayStatementCalc.Kind.Retire ? "마지막 근무일" : "근무 종료";
        _grid.Columns["Taxable"].HeaderText = kind == PayStatementCalc.Kind.Retire ? "퇴직급여" : "과세 지급액";

        _guide.Text = kind switch
        {
            PayStatementCalc.Kind.Simple =>
 "· 제출 기한: " + PayStatementCalc.Due(kind, s, e) + " — 그해 제출 주기(반기·매월)는 홈택스·회계사무실 안내를 따르세요.\n" +
                "· 홈택스: 지급명세서·자료제출 › 간이지급명세서 › 근로소득(직접 작성 또는 엑셀 변환). 직원마다 근무기간·과세소득(급여 등)·인정상여를 적습니다.\n" +
                "· 일용근로자는 여기 말고 '일용근로소득 지급명세서'로 냅니다.",
            PayStatementCalc.Kind.Daily =>
 "· 제출 기한: " + PayStatementCalc.Due(kind, s, e) + ". 근무 달마다 일한 날수·과세 지급액·비과세·소득세·지방소득세를 적습니다.\n" +
                "· 홈택스: 지급명세서·자료제출 › 일용근로소득 지급명세서(직접 작성 또는 엑셀 변환).\n" +
                "· 일한 날수는 추가 지급의 일수 또는 일당으로 나눈 값 — 실제와 다르면 고쳐 입력하세요.",
            _ =>
 "· 제출 기한: " + PayStatementCalc.Due(kind, s, e) + ". 직원마다 입사일·퇴직일·퇴직급여·퇴직소득세·지방소득세를 적습니다.\n" +
                "· 홈택스: 지급명세서·자료제출 › 퇴직소득 지급명세서. IRP 계좌로 보낸 경우 계좌 정보와 이연 퇴직소득세를 적어야 해서 회계사무실에 맡기는 편이 안전합니다.\n" +
                "· 퇴직금은 6-10 퇴직금 계산에서 [지급 기록]한 것만 나옵니다.",
        };
        // The compact note gets the full guide plus its first 44 characters, cut, as the short
        // form.
        _guideShort.SetText(_guide.Text, HrCompactNote.HeadOf(_guide.Text, 44, cut: true));

        // The person count uses distinct EmployeeId values, so an employee with several lines is
        // counted once. The amount and tax totals add up every line.
        decimal sum = _lines.Sum(l => l.Taxable);
        Say(_lines.Count == 0
            ? $"{s}~{e} {_kind.SelectedItem} 대상이 없습니다(지급한 달 기준)."
            : $"{_kind.SelectedItem} · {s}{(s == e ? "" : "~" + e)} · {_lines.Select(l => l.EmployeeId).Distinct().Count()}명 · " +
              $"지급액 {UiHelpers.Money(sum)}원 · 소득세 {UiHelpers.Money(_lines.Sum(l => l.IncomeTax))}원");
    }

    private void Say(string t) => _status.Text = t;

    internal void SetForTest(int kind, int year, string span, bool fullRrn = false)
    {
        // Sets the kind first and calls FillSpans, so the period list for that kind exists before
        // the period text is selected. Everything runs under _loading, and one Reload follows at
        // the end.
        _loading = true;
        _kind.SelectedIndex = kind;
        FillSpans();
        _year.SelectedItem = year.ToString(CultureInfo.InvariantCulture);
        _span.SelectedItem = span;
        _fullRrn.Checked = fullRrn;
        _loading = false;
        Reload();
    }

    /// <summary>
    /// These accessors expose the last built rows and the full guide text for tests.
    /// </summary>
    internal IReadOnlyList<PayStatementCalc.Line> LinesForTest => _lines;
    internal string GuideForTest => _guide.Text;
}
