/*
 * Shows the withholding-tax figures for one pay month, or for a half-year block, on a WinForms
 * page. Each change to the month or the half-year box rebuilds the report with
 * WithholdingCalc.Build. The page then fills a grid of filing boxes, a grid of per-employee rows,
 * the notes text and a status line. The shared _loading flag stops change handlers from reloading
 * or saving while controls are filled in code. Ticking an employee's daily-worker box saves a
 * per-employee setting and rebuilds the report. Copy and print both use WithholdingCalc.Text on
 * the last built report.
 */
using System.Data;
using System.Globalization;

namespace JalvaTec;

// 원천세 신고 도우미. 급여를 준 달을 골라 홈택스 신고서 칸(코드)별로 보여주는 화면.
// 숫자는 WithholdingCalc가 만들고, 이 화면은 보여주고 복사·인쇄하고 일용 여부를 바꾸게 합니다.
// 직원별 근거 줄을 같이 보여 숫자가 어디서 왔는지 바로 볼 수 있게 합니다.
internal sealed class WithholdingPage : UserControl
{
    internal const string PageKey = "withholding";

    readonly AppDb _db;
    readonly DateTimePicker _month;
    readonly CheckBox _half;
    readonly DataGridView _boxes, _rows;
    readonly TextBox _notes;
    readonly Label _status;
    readonly HrCompactNote _notesShort;
    /// <summary>
    /// The most recently built report. It is null only until the first Reload, and the copy and
    /// print actions do nothing while it is null.
    /// </summary>
    WithholdingCalc.Report _report;
    /// <summary>
    /// Set while code changes controls. Reload returns at once and the Daily handler ignores edits
    /// while it is true.
    /// </summary>
    bool _loading;

    public WithholdingPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;

        bool compact = ScreenMode.IsCompact;
        // 기본값 — 지난달.
        var prevMonth = DateTime.Today.AddMonths(-1);
        // The default is the first day of the previous month. A day in March gives February 1 of
        // the same year, and a day in January gives December 1 of the year before.
        _month = new DateTimePicker
        {
            Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM", ShowUpDown = true,
            Value = new DateTime(prevMonth.Year, prevMonth.Month, 1),
        };
        _half = new CheckBox { Text = "반기 납부(1~6월·7~12월 일괄)", AutoSize = true, Margin = new Padding(12, 8, 0, 0) };

        _boxes = UiHelpers.Grid("WithholdingBoxes");
        _rows = UiHelpers.Grid("WithholdingRows");

        _notes = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 9.5f),
            ForeColor = Color.FromArgb(30, 58, 138), BackColor = Color.FromArgb(239, 246, 255),
            Margin = new Padding(8, 0, 0, 0),
        };

        _status = new StandardIconLabel
        {
            Dock = DockStyle.Top, Height = 30, Font = UiHelpers.SummaryFont,
            ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 5, 0, 0)
        };

        // 신고 안내 — 글자줄로 줄여 보여 줍니다.
        _notesShort = new HrCompactNote("신고 안내", Color.FromArgb(30, 58, 138));

        // ── 맨 위: 제목 + 지급월/반기 + 버튼(한 줄) ──
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(6) };
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The box grid gets room for a header plus six rows, or 210 pixels if that is more. On a
        // compact screen the floor is 0. With a 30-pixel header and 28-pixel rows: 30 + 6 × 29 +
        // 14 = 218, which beats 210.
        top.RowStyles.Add(new RowStyle(SizeType.Absolute, Math.Max(compact ? 0 : 210,
            _boxes.ColumnHeadersHeight + 6 * (_boxes.RowTemplate.Height + 1) + 14)));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));       // 직원별 근거 — 남는 높이
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));            // 상태줄
        Controls.Add(top);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧾 원천세 신고 자료",
            "급여를 준 달을 선택하면 급여관리대장·추가 지급·퇴직금 기록으로 홈택스 신고서 칸(코드)별 인원·총지급액·소득세를 만듭니다. 아래 직원별 근거로 숫자가 어디서 왔는지 볼 수 있어요.\n" +
            "일당·알바를 '일용'으로 볼지는 직원 줄의 [일용] 칸에서 바꿉니다(같은 곳에서 3개월 이상 일하면 일용이 아닙니다). 신고·납부는 홈택스에서 직접 하거나 이 자료를 회계사무실에 넘기세요."));
        bar.Controls.Add(new StandardIconLabel { Text = "지급월", AutoSize = true, Padding = new Padding(0, 5, 4, 0), Font = UiHelpers.HeaderFont });
        _month.Margin = new Padding(0, 2, 4, 2);
        _half.Margin = new Padding(8, 5, 4, 0);
        bar.Controls.Add(_month);
        bar.Controls.Add(_half);
        var copyButton = UiHelpers.ToolbarButton("📋 자료 복사");
        copyButton.Click += (_, _) =>
        {
            if (_report is not null)
            {
                // The company name defaults to an empty string and is trimmed before it goes into
                // the text.
                Clipboard.SetText(WithholdingCalc.Text(_report, _db.GetSetting("company.name", "").Trim()));
                Say("신고 자료를 복사했습니다 — 카톡·메일에 붙여 넣으세요.");
            }
        };
        var printButton = UiHelpers.ToolbarButton("🧾 인쇄");
        printButton.Click += (_, _) => Print();
        bar.Controls.AddRange(new Control[] { copyButton, printButton });
        _notesShort.Margin = new Padding(10, 5, 0, 0);
        bar.Controls.Add(_notesShort);

        top.Controls.Add(bar, 0, 0);

        // ── 신고서 한눈에 ──
        _boxes.AllowUserToAddRows = false;
        _boxes.ReadOnly = true;
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "코드", Width = 60, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft, Format = "" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Label", HeaderText = "구분", Width = 170, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleLeft, Format = "" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "People", HeaderText = "인원", Width = 60, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Paid", HeaderText = "총지급액", Width = 130, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "NonTax", HeaderText = "뺀 비과세(확인)", Width = 120, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tax", HeaderText = "소득세", Width = 120, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _boxes.Columns.Add(new DataGridViewTextBoxColumn { Name = "Local", HeaderText = "지방소득세(위택스)", Width = 140, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        GridLayoutKit.Apply(_boxes, "WithholdingBoxes", required: ["Code", "Tax"],
            widths: new Dictionary<string, int> { ["Code"] = 60, ["Label"] = 170, ["People"] = 60, ["Paid"] = 130, ["NonTax"] = 120, ["Tax"] = 120, ["Local"] = 140 });

        var middle = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        if (compact)
        {
            // 좁은 화면: 오른쪽 신고 안내 칸은 접습니다.
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // On a compact screen the notes column gets zero width and _notes is hidden. Reload
            // still fills it, so _notesShort can show its head.
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0));
            _notes.Visible = false;
        }
        else
        {
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 850));
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        }
        middle.Controls.Add(_boxes, 0, 0);
        middle.Controls.Add(_notes, 1, 0);
        top.Controls.Add(middle, 0, 1);

        // ── 직원별 근거 ──
        _rows.AllowUserToAddRows = false;
        // Holds the employee id. The Daily handler reads it back to know whose setting to save.
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "Eid", Visible = false });
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "코드", Width = 56, ReadOnly = true });
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "직원", Width = 90, ReadOnly = true });
        _rows.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Daily", HeaderText = "일용", Width = 50,
            ToolTipText = "일용근로자(같은 곳 3개월 미만)로 볼지 — 바꾸면 이 직원 모든 달에 적용" });
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "Ym", HeaderText = "귀속 달", Width = 76, ReadOnly = true });
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "PayDate", HeaderText = "지급일", Width = 96, ReadOnly = true });
        foreach (var (key, header) in new[] { ("Taxable", "과세 급여"), ("NonTax", "비과세"), ("Tax", "소득세"), ("Local", "지방소득세") })
            _rows.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = key, HeaderText = header, Width = 104, ReadOnly = true,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" }
            });
        _rows.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "메모", Width = 320, ReadOnly = true,
            DefaultCellStyle = { ForeColor = UiTheme.TextMuted } });
        GridLayoutKit.Apply(_rows, "WithholdingRows", required: ["Name", "Tax"], hiddenByDefault: new[] { "Eid" },
            widths: new Dictionary<string, int> { ["Code"] = 56, ["Name"] = 90, ["Ym"] = 76, ["PayDate"] = 96,
                ["Taxable"] = 104, ["NonTax"] = 104, ["Tax"] = 104, ["Local"] = 104, ["Note"] = 320 });
        // 체크를 누르자마자 확정해 CellValueChanged가 바로 일어나게 합니다.
        _rows.CurrentCellDirtyStateChanged += (_, _) => { if (_rows.CurrentCell is DataGridViewCheckBoxCell) _rows.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _rows.CellValueChanged += (_, e) =>
        {
            // Rows.Add inside Reload sets cell values while _loading is true, so those values are
            // not saved back. Header clicks carry a row index of -1.
            if (_loading || e.RowIndex < 0 || _rows.Columns[e.ColumnIndex].Name != "Daily") return;
            // A missing id becomes an empty string, TryParse fails, and the edit is ignored.
            if (!long.TryParse(Convert.ToString(_rows.Rows[e.RowIndex].Cells["Eid"].Value), out var eid)) return;
            // Only a boxed true counts as daily. A null or false cell saves "0".
            SetDaily(eid, _rows.Rows[e.RowIndex].Cells["Daily"].Value is true);
        };
        top.Controls.Add(_rows, 0, 2);

        // ── 하단 상태 ──
        _status.Height = 26;
        Controls.Add(_status);

        _month.ValueChanged += (_, _) => Reload();
        // The half-year choice is stored as "1" or an empty string, so it survives restarts. The
        // report is then rebuilt for the new range.
        _half.CheckedChanged += (_, _) => { _db.SaveSetting("hr.withholding.half", _half.Checked ? "1" : ""); Reload(); };
        // Setting Checked here fires CheckedChanged, which saves the same value again. Its Reload
        // returns early because of _loading, so the single explicit Reload below does the first
        // build.
        _loading = true;
        _half.Checked = _db.GetSetting("hr.withholding.half", "") == "1";
        _loading = false;
        Reload();
    }

    void Say(string t) => _status.Text = t;

    // 선택된 지급월 → 조회 구간. 반기는 1~6월·7~12월 묶음.
    internal (string From, string To) Range()
    {
        var d = _month.Value;
        // Without the half-year box, both ends are the selected month, for example "yyyy-08" to
        // "yyyy-08". With it, any month from 7 to 12 gives the same year's 07 to 12, and any month
        // from 1 to 6 gives 01 to 06.
        if (!_half.Checked) return (d.ToString("yyyy-MM", CultureInfo.InvariantCulture), d.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        int start = d.Month <= 6 ? 1 : 7;
        return ($"{d.Year}-{start:00}", $"{d.Year}-{start + 5:00}");
    }

    internal void Reload()
    {
        // Programmatic changes made under _loading land here through the event handlers and are
        // skipped.
        if (_loading) return;
        var (from, to) = Range();
        _report = WithholdingCalc.Build(_db, from, to);
        // Looks up employees by id so each row's daily box can be computed by
        // WithholdingCalc.IsDaily. A row whose employee is not found shows unchecked.
        var daily = _db.GetEmployees(true).ToDictionary(e => e.Id);

        // Filling the grids sets cell values. The flag keeps CellValueChanged from treating them
        // as user edits.
        _loading = true;
        try
        {
            _boxes.Rows.Clear();
            foreach (var b in _report.Boxes)
            {
                int r = _boxes.Rows.Add(b.Code, b.Label, b.People, b.Paid, b.NonTaxable, b.IncomeTax, b.LocalTax);
                // 뺀 비과세는 확인할 칸이라 강조하고, 합계 줄은 진하게, 인원이 없는 줄은 흐리게 둡니다.
                if (b.NonTaxable > 0m) _boxes.Rows[r].Cells["NonTax"].Style.ForeColor = Color.FromArgb(180, 83, 9);
                // A10, A20 and A99 are drawn bold as total rows.
                if (b.Code is "A10" or "A20" or "A99")
                    _boxes.Rows[r].DefaultCellStyle.Font = new Font(_boxes.Font, FontStyle.Bold);
                // Boxes with no people are greyed, except A10 and A99, which stay at full strength
                // even when zero.
                if (b.People == 0 && b.Code is not ("A10" or "A99"))
                    _boxes.Rows[r].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            }

            _rows.Rows.Clear();
            foreach (var rw in _report.Rows)
            {
                bool d = daily.TryGetValue(rw.EmployeeId, out var emp) && WithholdingCalc.IsDaily(_db, emp);
                int r = _rows.Rows.Add(rw.EmployeeId, rw.Code, rw.Name, d, rw.Ym, rw.PayDate,
                    rw.Taxable, rw.NonTaxable, rw.IncomeTax, rw.LocalTax, rw.Note);
                // For A22 rows the daily box cannot be changed.
                if (rw.Code == "A22") _rows.Rows[r].Cells["Daily"].ReadOnly = true;
                // Tax the report marks as estimated is drawn in amber, the same colour used for
                // the deducted non-taxable amounts.
                if (rw.Estimated) _rows.Rows[r].Cells["Tax"].Style.ForeColor = Color.FromArgb(180, 83, 9);
            }
        }
        finally { _loading = false; }

        // Each note becomes its own bulleted line.
        _notes.Text = string.Join(Environment.NewLine, _report.Notes.Select(n => "· " + n));
        _notesShort.SetText(_notes.Text, HrCompactNote.HeadOf(_notes.Text, 44, true));

        // Reload expects the report to contain an A99 box. First throws if it does not.
        var total = _report.Boxes.First(b => b.Code == "A99");
        // A single month shows as "from", and a half-year range shows as "from~to". The deducted
        // non-taxable part is added only when it is above zero.
        Say(_report.Rows.Count == 0
            ? $"{(from == to ? from : from + "~" + to)} 지급한 급여가 없습니다 — 급여관리대장에 저장한 급여·추가 지급이 있는 달을 선택하세요."
            : $"{(from == to ? from : from + "~" + to)} 지급 · 인원 {total.People}명 · 총지급액 {UiHelpers.Money(total.Paid)}원" +
              (total.NonTaxable > 0 ? "(뺀 비과세 " + UiHelpers.Money(total.NonTaxable) + "원 — 확인)" : "") +
              $" · 소득세 {UiHelpers.Money(total.IncomeTax)}원 · 지방소득세 {UiHelpers.Money(total.LocalTax)}원");
    }

    // 일용근로자(같은 곳 3개월 미만) 여부를 저장하고 다시 불러옵니다.
    internal void SetDaily(long employeeId, bool daily)
    {
        // Stored as "1" or "0" under a per-employee key, so it applies to every month for that
        // employee.
        _db.SaveSetting(WithholdingCalc.DailyKey(employeeId), daily ? "1" : "0");
        // BeginInvoke runs Reload after the grid's event handler returns. Before the handle
        // exists, there is no message loop to post to, so it runs right away.
        BeginInvokeOrRun(Reload);      // 그리드의 CellValueChanged 안에서 행·열을 다시 그리지 않도록
    }

    void BeginInvokeOrRun(Action a) { if (IsHandleCreated) BeginInvoke(a); else a(); }

    // 신고 자료를 A4 세로로. 제목은 1페이지에만 찍습니다.
    void Print()
    {
        if (_report is null) return;
        // The text is split into lines. The first line is used as the page title.
        var lines = WithholdingCalc.Text(_report, _db.GetSetting("company.name", "").Trim()).Split('\n');

        var doc = new PicturePrintDocument { DocumentName = "원천세 신고 자료" };
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        // The index of the next line to draw. It is shared across PrintPage calls, so each page
        // continues where the last one stopped.
        int at = 0;

        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            using var head = new Font("맑은 고딕", 15, FontStyle.Bold);
            using var body = new Font("맑은 고딕", 9);
            var b = e.MarginBounds;
            float y = b.Top;
            if (at == 0) { g.DrawString(lines[0], head, Brushes.Black, b.Left, y); y += 36; at = 1; }
            while (at < lines.Length)
            {
                var size = g.MeasureString(lines[at], body, b.Width);
                // A line that would cross the bottom margin is left for the next page.
                if (y + size.Height > b.Bottom) break;
                // Lines starting with "[" are headings and print in black. All other lines print
                // in dim grey.
                g.DrawString(lines[at], body, lines[at].StartsWith('[') ? Brushes.Black : Brushes.DimGray,
                    new RectangleF(b.Left, y, b.Width, size.Height + 2));
                y += size.Height + 2; at++;
            }
            e.HasMorePages = at < lines.Length;
            // After the last page the index goes back to 0. This lets the preview and the real
            // print each start again from the title.
            if (!e.HasMorePages) at = 0;
        };

        // When a test hook is set, the document is handed to it and no dialogs open. The hook's
        // return value is not used.
        if (PrintForTest is { } testPrint) { testPrint(doc); return; }

        // The page count is estimated at 60 lines per page, rounded up, with a minimum of one. For
        // example, 61 lines gives (61 + 59) / 60 = 2.
        using var preview = new DocPrintPreviewForm(doc, System.Math.Max(1, (lines.Length + 59) / 60));
        if (preview.ShowDialog(FindForm()) != DialogResult.OK) return;
        using var dlg = PrintSupport.CreatePrintDialog(doc);
        if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
        // A4 is set again after the printer choice, right before printing.
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        doc.Print();
    }

    // ── 테스트용 ──
    internal static Func<System.Drawing.Printing.PrintDocument, bool>? PrintForTest;
    /// <summary>
    /// Both controls change under _loading, so their handlers do not reload, though the half-year
    /// handler still saves its setting. A single Reload then builds the report.
    /// </summary>
    internal void SetForTest(DateTime month, bool half) { _loading = true; _month.Value = month; _half.Checked = half; _loading = false; Reload(); }
    internal WithholdingCalc.Report ReportForTest => _report;
}
