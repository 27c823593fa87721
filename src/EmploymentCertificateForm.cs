/*
 * Lets the user fill in an employment or career certificate on a left-hand form while a zoomable
 * preview on the right shows the rendered page. Choosing an employee loads their data through
 * EmploymentCertificate.For, and edits restart a 250 ms timer. When the timer fires, the preview
 * is redrawn and, if an employee is selected, the form's data is saved as JSON under that
 * employee's memory key. Print and PDF save both go through RecordIssue, which writes a PDF, adds
 * an HR document row, and remembers the file per issue number for this window. EntryDateGuard and
 * EntryDateMemo decide whether an entered date is far enough from today to ask the user, and
 * remember one accepted day.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;
using SwFlowDirection = System.Windows.Forms.FlowDirection;

namespace JalvaTec;

/// <summary>재직·경력증명서 발급 창 — 나가는 조판이라 직원대장에 넣고, 옆에서 바로 굽니다.</summary>
sealed class EmploymentCertificateForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<Employee> _employees;
    /// <summary>
    /// Loaded once; when null the stamp checkbox is disabled and every Stamp value is ANDed with
    /// it. Disposed when the form closes.
    /// </summary>
    private readonly Bitmap? _companyStamp;
    /// <summary>
    /// True while SetData and LoadEmployee fill controls, so their change events neither queue
    /// redraws nor run ApplyIdMode.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// When true, message boxes are skipped but the surrounding logic still runs.
    /// </summary>
    internal static bool SuppressMessagesForTest;

    /// <summary>이 창에서 보관철에 발급 기록을 남겼는지 호출자가 읽는다.</summary>
    public bool SavedToArchive { get; private set; }

    /// <summary>
    /// Each key must name a string property of EmploymentCertificateData, because SetData reads it
    /// by reflection and the null-forgiving GetProperty would throw on a missing name. The order
    /// also sets the row order.
    /// </summary>
    private static readonly (string key, string label)[] Fields =
    {
        ("IssueNo", "발급 번호"),
        ("Name", "성명"),
        ("Birth", "생년월일·주민번호"),
        ("Address", "주소"),
        ("Department", "소속(부서)"),
        ("Position", "직위"),
        ("Job", "담당 업무"),
        ("StartDate", "입사일"),
        ("EndDate", "퇴사일(경력증명서)"),
        ("IssueDate", "발급일"),
        ("Company", "회사명"),
        ("BizNo", "사업자번호"),
        ("Ceo", "대표자"),
        ("CompanyAddress", "회사 주소"),
        ("CompanyPhone", "회사 전화"),
    };

    /// <summary>
    /// ApplyIdMode switches on the index, so this order matters: 0 birth date, 1 masked number, 2
    /// full number.
    /// </summary>
    internal static readonly string[] IdModes =
        { "생년월일만", "주민번호 뒷자리 가림(권장)", "주민번호 전체(제출처 요구 시)" };

    private readonly ComboBox _employee = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// DropDown style lets the user type a purpose that is not in the list.
    /// </summary>
    private readonly ComboBox _purpose = new() { DropDownStyle = ComboBoxStyle.DropDown };
    private readonly ComboBox _idMode = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _stamp = new() { Text = "회사 직인 날인(환경설정 도장)", AutoSize = true, Checked = true };
    private readonly Label _stampNote = new()
    { AutoSize = true, ForeColor = Color.FromArgb(146, 64, 14), MaximumSize = new Size(330, 0) };
    private readonly Dictionary<string, TextBox> _boxes = new();
    private readonly PictureBox _preview = new ZoomPictureBox
    {
        Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.FromArgb(229, 231, 235),
    };
    /// <summary>글자 입력마다 그리지 않고 멈춘 뒤 한 번만 그린다.</summary>
    private readonly System.Windows.Forms.Timer _redraw = new() { Interval = 250 };
    /// <summary>
    /// Printed label for the Birth field. Both the masked and the full modes set it to the
    /// resident-number label, which Redraw checks before saving.
    /// </summary>
    private string _idLabel = "생년월일";
    /// <summary>
    /// Maps an issue number to the file already written, so the same number is archived once per
    /// window.
    /// </summary>
    private readonly Dictionary<string, string> _recorded =
        new(StringComparer.Ordinal);

    public EmploymentCertificateForm(AppDb db, List<Employee> employees, Employee? selected)
    {
        _db = db;
        // Active employees sort first because true sorts after false and the order is descending.
        // Combo index i maps to _employees[i - 1], since index 0 is manual entry.
        _employees = employees.OrderByDescending(e => e.IsActive).ThenBy(e => e.Name).ToList();
        _companyStamp = EmploymentCertificate.CompanyStamp(db);
        Text = "📄 재직·경력증명서 발급";
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1240, 900);
        MinimumSize = new Size(980, 680);

        var split = new TableLayoutPanel
        { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
        // Columns are the 450 px form, a 1 px divider and the preview taking the remaining width.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 450));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(split);

        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12), Margin = Padding.Empty };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Controls.Add(form, 0, 0);
        split.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BorderLight, Margin = Padding.Empty }, 1, 0);
        split.Controls.Add(_preview, 2, 0);
        int row = 0;

        _employee.Items.Add("(직접 입력)");
        // Items follow _employees order, so a combo index is always the list index plus one;
        // retired staff get a suffix.
        foreach (var e in _employees) _employee.Items.Add(e.IsActive ? e.Name : $"{e.Name} (퇴사)");
        Row("직원", _employee);

        _kind.Items.AddRange(EmploymentCertificate.Kinds);
        _kind.SelectedIndex = 0;
        Row("증명서 종류", _kind);
        _idMode.Items.AddRange(IdModes);
        _idMode.SelectedIndex = 1;
        Row("주민번호 표시", _idMode);
        foreach (var field in Fields)
        {
            var box = new TextBox();
            if (field.key == "Birth") box.PlaceholderText = "예: 1990년 5월 1일 (주민번호 대신)";
            if (field.key is "StartDate" or "EndDate" or "IssueDate")
                box.PlaceholderText = "yyyy-MM-dd";
            _boxes[field.key] = box;
            // The Job row gets a button with an example menu. Picking an item sets the box text,
            // which fires TextChanged and queues a redraw.
            if (field.key == "Job")
            {
                // 담당 업무는 용도보다 한 단계 구체적이라 제출처마다 다릅니다.
                // 예시를 눌러 그 자리에서 적습니다.
                var cell = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                cell.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                box.Dock = DockStyle.Fill;
                var pick = new Button { Text = "예시 ▾", AutoSize = true, Height = 26, Margin = new Padding(4, 0, 0, 0) };
                var menu = new ContextMenuStrip { Font = Font };
                foreach (var job in EmploymentCertificate.JobChoices)
                    menu.Items.Add(job, null, (_, _) => box.Text = job);
                pick.Click += (_, _) => UiHelpers.ShowMenuSmart(menu, pick);
                cell.Controls.Add(box, 0, 0);
                cell.Controls.Add(pick, 1, 0);
                Row(field.label, cell);
            }
            else Row(field.label, box);
            box.TextChanged += (_, _) => QueueRedraw();
            // Adds the purpose row right after the Job row, so it appears just below it on the
            // form.
            if (field.key == "Job")
            {
                _purpose.Items.AddRange(EmploymentCertificate.Purposes);
                Row("용도", _purpose);
            }
        }

        _stamp.Enabled = _companyStamp != null;
        _stampNote.Text = _companyStamp == null
            ? "환경설정에 회사 도장이 없어 직인 없이 나옵니다. 인쇄 후 도장을 찍거나, 거래명세서 도장을 먼저 넣어 주세요."
            : "은행·관공서처럼 원본 날인을 요구하면 체크를 끄고 인쇄해 실제 도장을 찍으세요.";
        var stampRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = SwFlowDirection.TopDown, WrapContents = false };
        stampRow.Controls.AddRange(new Control[] { _stamp, _stampNote });
        // Mono only: its flow panel measures the note under the checkbox at its maximum width, not the cell's,
        // so the panel came out shorter than the wrapped note, and fitting the dialog grew the row in every
        // pass until the buttons lay below the window.
        if (GridColumnStore.OnMono) stampRow.Dock = DockStyle.Fill;
        // A fixed 74 px row holds the checkbox plus the wrapped note beneath it.
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 74));
        form.Controls.Add(new Label { Text = "회사 직인", AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, row);
        form.Controls.Add(stampRow, 1, row++);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        print.Click += (_, _) => Print();
        var save = UiHelpers.SoftButton("💾 PDF 보관철 저장");
        save.Click += (_, _) => SaveToArchive();
        buttons.Controls.AddRange(new Control[] { print, save });
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        form.Controls.Add(buttons, 0, row);
        form.SetColumnSpan(buttons, 2);

        _kind.SelectedIndexChanged += (_, _) => QueueRedraw();
        _purpose.TextChanged += (_, _) => QueueRedraw();
        _stamp.CheckedChanged += (_, _) => QueueRedraw();
        _employee.SelectedIndexChanged += (_, _) => LoadEmployee();
        _idMode.SelectedIndexChanged += (_, _) => ApplyIdMode();
        // Stopping first makes each pause produce exactly one redraw.
        _redraw.Tick += (_, _) => { _redraw.Stop(); Redraw(); };
        FormClosed += (_, _) => { _preview.Image?.Dispose(); _redraw.Dispose(); _companyStamp?.Dispose(); };

        // With _loading set, filling today's issue number and company settings queues no redraws.
        _loading = true;
        SetData(new EmploymentCertificateData
        {
            IssueNo = EmploymentCertificate.NextIssueNo(db, DateTime.Today),
            IssueDate = DateTime.Today.ToString("yyyy-MM-dd"),
            Company = db.GetSetting("company.name", ""),
            BizNo = db.GetSetting("company.business_number", ""),
            Ceo = db.GetSetting("company.representative", ""),
            CompanyAddress = db.GetSetting("company.address", ""),
            CompanyPhone = db.GetSetting("company.phone", ""),
            Stamp = _companyStamp != null,
        });
        _loading = false;
        // FindIndex returns -1 for an unknown employee, and adding 1 gives 0, which means manual
        // entry. For example, list position 2 becomes combo index 3, which triggers LoadEmployee
        // and its redraw.
        _employee.SelectedIndex = selected == null ? 0 : Math.Max(0, _employees.FindIndex(e => e.Id == selected.Id) + 1);
        // At index 0 LoadEmployee returns without drawing, so the first preview is drawn here.
        if (_employee.SelectedIndex == 0) Redraw();

        // Each call adds a 32 px row and advances the shared row counter captured from the
        // constructor.
        void Row(string label, Control c)
        {
            c.Dock = DockStyle.Fill;
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, row);
            form.Controls.Add(c, 1, row++);
        }
    }

    /// <summary>주민번호 표시를 바꾼다. 계정으로 묶인 원문을 못 풀면 가린 번호로 되돌린다.</summary>
    internal void ApplyIdMode()
    {
        // Does nothing during loading, for manual entry, or when the employee has no stored masked
        // number.
        if (_loading || CurrentEmployee is not { } employee || employee.RrnMasked.Length == 0) return;
        switch (_idMode.SelectedIndex)
        {
            case 0:
                _idLabel = "생년월일";
                _boxes["Birth"].Text = EmployeeRrn.BirthText(employee.RrnMasked);
                break;
            case 2:
                if (EmployeeRrn.Reveal(employee.RrnProtected) is { } full)
                {
                    _idLabel = "주민등록번호";
                    _boxes["Birth"].Text = full;
                }
                else
                {
                    if (!SuppressMessagesForTest)
                        MessageBox.Show(this, "전체 주민번호는 번호를 넣은 PC(같은 윈도우 사용자)에서만 볼 수 있습니다. 뒷자리 가린 번호로 둡니다.", Text);
                    // Resetting to index 1 re-enters this method through the event and takes the
                    // default branch, which puts the masked number back.
                    _idMode.SelectedIndex = 1;
                }
                break;
            // Index 1 and any other index show the masked number.
            default:
                _idLabel = "주민등록번호";
                _boxes["Birth"].Text = employee.RrnMasked;
                break;
        }

        QueueRedraw();
    }

    private Employee? CurrentEmployee =>
        _employee.SelectedIndex > 0 ? _employees[_employee.SelectedIndex - 1] : null;

    private void LoadEmployee()
    {
        if (CurrentEmployee is not { } e) return;
        _loading = true;
        // Stamp is ANDed with the loaded image so a remembered stamp choice cannot print without
        // one.
        var d = EmploymentCertificate.For(_db, e, DateTime.Today);
        SetData(d with { Stamp = d.Stamp && _companyStamp != null });
        // SetData does not touch _idLabel, so it is copied from the loaded data here.
        _idLabel = d.IdLabel;
        // _loading is still true, so this selection does not run ApplyIdMode and the Birth text
        // from For stays as loaded.
        _idMode.SelectedIndex = e.RrnMasked.Length > 0 ? 1 : 0;
        _idMode.Enabled = e.RrnMasked.Length > 0;
        _loading = false;
        // Draws immediately instead of waiting for the timer.
        Redraw();
    }

    private void SetData(EmploymentCertificateData d)
    {
        foreach (var field in Fields)
            _boxes[field.key].Text = typeof(EmploymentCertificateData).GetProperty(field.key)!.GetValue(d) as string ?? "";
        _kind.SelectedItem = d.Kind;
        _purpose.Text = d.Purpose;
        _stamp.Checked = d.Stamp && _companyStamp != null;
    }

    internal EmploymentCertificateData Data()
    {
        string T(string k) => _boxes[k].Text.Trim();
        return new EmploymentCertificateData
        {
            Kind = _kind.SelectedItem as string ?? "재직증명서",
            IssueNo = T("IssueNo"),
            Name = T("Name"),
            Birth = T("Birth"),
            IdLabel = _idLabel,
            Address = T("Address"),
            Department = T("Department"),
            Position = T("Position"),
            Job = T("Job"),
            StartDate = T("StartDate"),
            EndDate = T("EndDate"),
            Purpose = _purpose.Text.Trim(),
            IssueDate = T("IssueDate"),
            Company = T("Company"),
            BizNo = T("BizNo"),
            Ceo = T("Ceo"),
            CompanyAddress = T("CompanyAddress"),
            CompanyPhone = T("CompanyPhone"),
            Stamp = _stamp.Checked && _companyStamp != null,
        };
    }

    private void QueueRedraw()
    {
        // Stop then Start restarts the 250 ms countdown, so a burst of typing yields one redraw
        // 250 ms after the last change.
        if (_loading) return;
        _redraw.Stop();
        _redraw.Start();
    }

    private void Redraw()
    {
        // The new image is assigned before the old one is disposed, so the PictureBox never shows
        // a disposed bitmap.
        var old = _preview.Image;
        _preview.Image = EmploymentCertificate.Render(Data(), _companyStamp);
        old?.Dispose();
        // Only a selected employee's data is remembered, and each such redraw writes the setting.
        if (CurrentEmployee is { } e)
        {
            var data = Data();
            // 주민번호 전체는 계정으로 묶이니 기억에 넣지 않습니다 — 생년월일로만 되돌립니다.
            var keep = data.IdLabel == "주민등록번호" ? data with { } : data;
            if (data.IdLabel == "주민등록번호") { keep.Birth = ""; keep.IdLabel = "생년월일"; }
            _db.SaveSetting(EmploymentCertificate.MemoryKey(e), JsonSerializer.Serialize(keep));
        }
    }

    private void Print()
    {
        // Taken once, so the print handler draws the same snapshot the record uses.
        var data = Data();
        var doc = new PicturePrintDocument { DocumentName = data.Kind + "_" + data.Name };
        using (doc)
        {
            doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
            doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
            doc.PrintPage += (_, e) =>
            {
                // Printer display units are 1/100 inch. Scaling by 100/96 lets drawing code use
                // 96-per-inch pixels, so 96 px becomes 100 units, one inch.
                e.Graphics.PageUnit = GraphicsUnit.Display;
                e.Graphics.ScaleTransform(100f / 96f, 100f / 96f);
                EmploymentCertificate.Draw(e.Graphics, data, _companyStamp);
                e.HasMorePages = false;
            };
            using var dialog = PrintSupport.CreatePrintDialog(doc);
            // Cancelling the dialog prints and records nothing.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            doc.Print();
            // RecordIssue returns an empty string for manual entry, so the message appears only
            // when an employee is selected.
            if (RecordIssue(data, "인쇄").Length > 0 && !SuppressMessagesForTest)
                MessageBox.Show(this, $"인쇄했습니다. 발급 기록(제 {data.IssueNo} 호)을 보관철에 남겼습니다.", Text);
        }
    }

    /// <summary>발급(인쇄·보관)을 직원대장의 문서로 남깁니다.</summary>
    internal string RecordIssue(EmploymentCertificateData data, string how)
    {
        // Manual-entry certificates are never archived.
        if (CurrentEmployee is not { } e) return "";
        // Printing and then saving with the same issue number returns the first file instead of
        // writing a second one. Changing the number creates a new record.
        if (_recorded.TryGetValue(data.IssueNo, out var kept)) return kept;
        using var image = EmploymentCertificate.Render(data, _companyStamp, 2);
        var pdf = ImagePdf.Build(new[] { image }, 0.375f, 85);
        // The file name combines kind, employee name and today's date, passed through
        // UiHelpers.UniqueFileName for the archive directory.
        var file = UiHelpers.UniqueFileName(ContractArchivePage.DocDir, $"{data.Kind}_{e.Name}_{DateTime.Today:yyyyMMdd}.pdf");
        File.WriteAllBytes(Path.Combine(ContractArchivePage.DocDir, file), pdf);
        // The note joins the issue number, purpose, how it was issued ("인쇄" or "PDF") and whether
        // the stamp was printed.
        _db.AddHrDocument(e.Id, data.Kind, file,
            $"제 {data.IssueNo} 호 · {data.Purpose} · {how}" + (data.Stamp ? " · 직인 인쇄" : " · 직인 없음"));
        // TakeIssueNo runs only when the issue date parses; an unparsable date skips it.
        if (LeaveCalc.TryParseDate(data.IssueDate, out var day)) EmploymentCertificate.TakeIssueNo(_db, day);
        _recorded[data.IssueNo] = file;
        SavedToArchive = true;
        return file;
    }

    internal string SaveToArchive()
    {
        if (CurrentEmployee == null)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "보관철에 넣으려면 위 '직원'에서 직원을 선택하세요.", Text);
            return "";
        }
        var data = Data();
        // Checked before RecordIssue so the message can tell a new archive entry from an existing
        // one.
        var had = _recorded.ContainsKey(data.IssueNo);
        var file = RecordIssue(data, "PDF");
        if (!SuppressMessagesForTest)
            MessageBox.Show(this,
                had ? $"제 {data.IssueNo} 호는 이미 보관철에 있습니다: {file}" : $"보관철에 넣었습니다: {file}", Text);
        return file;
    }

    /// <summary>
    /// These set the same properties a user would, so the same event handlers run.
    /// </summary>
    internal void SetEmployeeForTest(int index) => _employee.SelectedIndex = index;
    internal void SetIdModeForTest(int index) => _idMode.SelectedIndex = index;
    internal void SetKindForTest(string kind) => _kind.SelectedItem = kind;
}

/// <summary>
/// 입력 날짜의 <b>날짜 확인</b>. 원래 날짜와 다르고, 앞날짜이거나 오늘에서
/// 너무 지난 날짜면 한 번 묻습니다.
/// </summary>
static class EntryDateGuard
{
    /// <summary>오늘보다 이 날수를 넘게 지난 날짜면 묻습니다.</summary>
    public const int MaxPastDays = 7;

    /// <summary>테스트가 확인창을 띄우지 않고 답을 주입합니다(호출 횟수로 마찰을 잽니다).</summary>
    internal static Func<DateTime, bool>? AnswerForTest;
    internal static int PromptCountForTest;

    /// <summary>
    /// A date equal to the original never prompts; a null original never matches. Because both
    /// sides are whole dates, any future date prompts. A past date prompts only beyond MaxPastDays:
    /// 7 days ago does not, 8 days ago does.
    /// </summary>
    public static bool NeedsConfirm(DateTime date, DateTime today, DateTime? originalDate) =>
        date.Date != originalDate?.Date
        && (date.Date > today.Date
            ? date.Date - today.Date >= TimeSpan.FromDays(1)
            : (today.Date - date.Date).Days > MaxPastDays);

    public static string Distance(DateTime date, DateTime today)
    {
        // Whole-day differences map to words: 1 is tomorrow, 2 becomes "2일 뒤", -1 is yesterday, 0
        // is today, and -3 becomes "3일 전".
        var days = (date.Date - today.Date).TotalDays switch
        {
            > 0 and var d1 when d1 == 1 => "내일",
            > 0 and var d => $"{(int)d}일 뒤",
            -1 => "어제",
            0 => "오늘",
            var d => $"{(int)-d}일 전",
        };
        return days;
    }

    /// <summary>
    /// Invariant culture keeps the date digits independent of the PC's locale.
    /// </summary>
    public static string Question(DateTime date, DateTime today) =>
        $"날짜가 {date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}"
        + $"({Distance(date, today)})입니다. 맞습니까?";

    /// <summary>
    /// Order is check, count, injected test answer, suppress, then dialog. The count rises even
    /// when suppressed or answered by a test. The method returns true only when the first button
    /// ("예, 저장") is chosen.
    /// </summary>
    public static bool Confirm(IWin32Window? owner, DateTime date, DateTime? originalDate, bool suppress = false)
    {
        var today = DateTime.Today;
        if (!NeedsConfirm(date, today, originalDate)) return true;
        PromptCountForTest++;
        if (AnswerForTest != null) return AnswerForTest(date.Date);
        if (suppress) return true;
        // The explanation differs for future and past dates; both note the entry won't show in
        // today's ledger.
        var detail = date.Date > today
            ? $"오늘은 {today:yyyy-MM-dd}입니다. 앞날짜로 저장하면 오늘 원장에는 안 보입니다."
            : $"오늘은 {today:yyyy-MM-dd}입니다. 지난 날짜로 저장하면 오늘 원장에는 안 보입니다.";
        return EntryChoiceDialog.Ask(owner, "날짜 확인", Question(date, today), detail, "예, 저장", "날짜 수정")
               == EntryChoice.First;
    }
}

/// <summary>
/// 한 번 확인한 날짜를 기억해서 같은 날짜를 다시 묻지 않습니다.
/// </summary>
sealed class EntryDateMemo
{
    private DateTime? _confirmed;

    public bool Confirm(IWin32Window? owner, DateTime date, bool suppress = false)
    {
        var day = date.Date;
        // A day already accepted returns at once, without counting a prompt.
        if (_confirmed == day) return true;
        // A null original means any future date, or one more than seven days past, is asked about.
        // A declined day is not remembered, so it will be asked again.
        if (!EntryDateGuard.Confirm(owner, day, null, suppress)) return false;
        _confirmed = day;
        return true;
    }

    public void Reset() => _confirmed = null;
}
