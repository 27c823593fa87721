/*
 * Runs the standard labor contract editor: four cards of inputs on the left and a zoomable A4
 * preview on the right, drawn by LaborContract.Render from whatever Data() reads out of the
 * controls. Each edit goes through QueueRedraw, which restarts a 220 ms timer. When that timer
 * ticks, the preview is redrawn and a 900 ms timer is armed; when the second timer ticks, the
 * inputs are written as JSON into a settings key for the employee who owns the draft. Choosing
 * another employee first flushes the pending draft to the previous owner, then loads the new
 * employee's saved draft or builds one from their record. While _loading is set, SetData can fill
 * the controls without scheduling redraws; print, PDF archive save and the phone signing request
 * all start from Data().
 */
using System.Drawing.Printing;
using System.Text.Json;

namespace JalvaTec;

internal sealed class LaborContractForm : Form
{
    /// <summary>근무·휴게 시각 입력칸의 우클릭 메뉴에 쓰는 30분 간격 시각 목록.</summary>
    private static readonly string[] PresetTimes = BuildPresetTimes();

    /// <summary>
    /// Builds 05:00 through 22:30 in 30-minute steps. That is 18 hours × 2 = 36 entries, which
    /// matches the list's initial capacity.
    /// </summary>
    private static string[] BuildPresetTimes()
    {
        var list = new List<string>(36);
        for (var h = 5; h <= 22; h++) { list.Add($"{h:00}:00"); list.Add($"{h:00}:30"); }
        return [.. list];
    }
    private readonly AppDb _db;
    /// <summary>
    /// Holds only active employees. The employee combo lists "(직접 입력)" at index 0, so combo index i
    /// maps to _employees[i - 1].
    /// </summary>
    private readonly List<Employee> _employees;
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _employee = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// Keyed by LaborContractData property names. SetData reads each key in Fields through
    /// reflection, so every key must exist both here and as a string property.
    /// </summary>
    private readonly Dictionary<string, TextBox> _boxes = [];
    private readonly ComboBox _payType = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _leave = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    /// <summary>
    /// The pay box tops out at 100,000,000 and the pay day runs 0 to 31. SetData clamps incoming
    /// values into these ranges because NumericUpDown rejects out-of-range values.
    /// </summary>
    private readonly NumericUpDown _pay = new() { Maximum = 100000000, ThousandsSeparator = true, Increment = 10000, TextAlign = HorizontalAlignment.Right },
        _payDay = new() { Minimum = 0, Maximum = 31, TextAlign = HorizontalAlignment.Right, Width = 68 };
    private readonly CheckBox _account = new() { Text = "통장 입금", AutoSize = true, Checked = true },
        _emp = new() { Text = "고용보험", AutoSize = true, Checked = true },
        _acc = new() { Text = "산재보험", AutoSize = true, Checked = true },
        _pen = new() { Text = "국민연금", AutoSize = true, Checked = true },
        _hea = new() { Text = "건강보험", AutoSize = true, Checked = true },
        _seal = new() { Text = "사업주 서명란에 회사 도장 날인", AutoSize = true, Checked = true };
    /// <summary>임금표 아래, 세 번째 카드 안에 붙는 예상 실수령액 회색 상자.</summary>
    private readonly Panel _netPayBox = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249), Padding = new Padding(10, 6, 10, 6), Margin = new Padding(0, 3, 0, 2), Visible = false };
    private readonly Label _netPay = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.TextStrong };
    /// <summary>
    /// Redraw uses these two to collapse or expand the net pay row inside card 3 and then recompute
    /// that card's height.
    /// </summary>
    private TableLayoutPanel? _card3Grid;
    private int _netPayRowIndex = -1;
    /// <summary>
    /// The date host for the contract end date. UpdateEndDateState enables it only for the
    /// fixed-term contract kind.
    /// </summary>
    private Control? _endDateHost;
    /// <summary>
    /// Kept only so TopBarButtonsUnclippedForTest can inspect the top bar layout after the form has
    /// been laid out.
    /// </summary>
    private Panel? _topBarForTest;
    private Button[] _topButtonsForTest = [];


    /// <summary>환경설정에 등록된 사업주 도장 이미지. 등록되지 않았으면 null입니다.</summary>
    private Bitmap? _companyStamp;
    /// <summary>
    /// Its image is replaced on every Redraw, and the previous bitmap is disposed right after the
    /// swap.
    /// </summary>
    private readonly PictureBox _preview = new ZoomPictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(226, 232, 240) };
    /// <summary>
    /// Debounce timer: each QueueRedraw restarts it, so typing only redraws once input has paused
    /// for 220 ms.
    /// </summary>
    private readonly System.Windows.Forms.Timer _redraw = new() { Interval = 220 };
    /// <summary>
    /// Second debounce stage. It is armed by the redraw tick, and when it ticks it persists the
    /// draft through FlushDraftSave.
    /// </summary>
    private readonly System.Windows.Forms.Timer _draftSave = new() { Interval = 900 };
    /// <summary>
    /// _loading blocks QueueRedraw while controls are filled in code. _draftDirty marks a redraw
    /// whose inputs have not yet been written to the settings store.
    /// </summary>
    private bool _loading, _draftDirty;
    /// <summary>현재 입력칸에 불러와 있는 초안의 직원.</summary>
    private Employee? _draftOwner;
    /// <summary>
    /// When true, message boxes are skipped and the phone link check is replaced by reading the
    /// relay.enabled setting.
    /// </summary>
    internal static bool SuppressMessagesForTest;
    /// <summary>보관철에 계약서 PDF를 저장했는지 여부.</summary>
    public bool SavedToArchive { get; private set; }

    public LaborContractForm(AppDb db, List<Employee> employees, Employee? selected)
    {
        _db = db;
        // Only active employees are listed. The same filtered count feeds the annual leave hint in
        // card 3.
        _employees = [.. employees.Where(static e => e.IsActive)];
        Text = "표준근로계약서 작성";
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        StartPosition = FormStartPosition.CenterParent;
        // Sizes are given in logical units and scaled to the current DPI. The same pattern runs
        // through the whole layout.
        Size = new Size(this.LogicalToDeviceUnits(1320), this.LogicalToDeviceUnits(920)); MinimumSize = new Size(this.LogicalToDeviceUnits(1040), this.LogicalToDeviceUnits(720));

        var topBar = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = UiTheme.Surface, Padding = new Padding(this.LogicalToDeviceUnits(16), this.LogicalToDeviceUnits(10), this.LogicalToDeviceUnits(16), this.LogicalToDeviceUnits(11)) };
        topBar.Paint += (_, e) => { using var pen = new Pen(UiTheme.BorderLight); e.Graphics.DrawLine(pen, 0, topBar.Height - 1, topBar.Width, topBar.Height - 1); };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
        // A local function, so every button reads the DPI-scaled height the same way.
        int ButtonHeight() => this.LogicalToDeviceUnits(36);
        var print = UiHelpers.PrimaryButton("🖨 계약서 인쇄");
        print.MinimumSize = new Size(0, ButtonHeight());
        print.Margin = System.Windows.Forms.Padding.Empty;
        print.Click += (_, _) => PrintContract();
        var phone = UiHelpers.SoftButton("📱 휴대폰 서명 요청");
        phone.MinimumSize = new Size(0, ButtonHeight());
        phone.Margin = new Padding(this.LogicalToDeviceUnits(8), 0, 0, 0);
        phone.Click += (_, _) => SendToPhone();
        var save = UiHelpers.SoftButton("💾 PDF 보관철 저장");
        save.MinimumSize = new Size(0, ButtonHeight());
        save.Margin = new Padding(this.LogicalToDeviceUnits(8), 0, 0, 0);
        save.Click += (_, _) => SaveToArchive();
        var example = UiHelpers.SoftButton("💡 최저임금 예시 채우기");
        example.MinimumSize = new Size(0, ButtonHeight());
        example.Margin = new Padding(this.LogicalToDeviceUnits(8), 0, 0, 0);
        example.Click += (_, _) => FillExample();
        bar.Controls.AddRange([print, phone, save, example]);
        topBar.Controls.Add(bar);
        _topBarForTest = topBar;
        _topButtonsForTest = [print, phone, save, example];

        // Three columns: a 660-unit input panel, a 1-pixel divider and the preview, which takes
        // the remaining width.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = System.Windows.Forms.Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(660)));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 1));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The fill layout is added before the top-docked bar. WinForms docks the later-added bar
        // first, so the fill panel gets only the space below it.
        Controls.Add(layout);
        Controls.Add(topBar);

        var formPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.PanelBg, Padding = new Padding(this.LogicalToDeviceUnits(14), this.LogicalToDeviceUnits(12), this.LogicalToDeviceUnits(14), this.LogicalToDeviceUnits(16)), Margin = System.Windows.Forms.Padding.Empty };
        UiHelpers.EnableDoubleBuffer(formPanel, true);
        layout.Controls.Add(formPanel, 0, 0);
        layout.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.BorderLight, Margin = System.Windows.Forms.Padding.Empty }, 1, 0);

        var previewHost = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, BackColor = Color.FromArgb(226, 232, 240), Margin = System.Windows.Forms.Padding.Empty };
        previewHost.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(34)));
        previewHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var previewHeader = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.HeaderBg, Padding = new Padding(12, 0, 12, 0), Margin = System.Windows.Forms.Padding.Empty };
        previewHeader.Controls.Add(new StandardIconLabel { Text = "A4 인쇄 미리보기  (마우스 휠 확대·축소 / 끌어서 이동)", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = SmallHintFont, ForeColor = UiTheme.TextSecondary });
        previewHost.Controls.Add(previewHeader, 0, 0);
        previewHost.Controls.Add(_preview, 0, 1);
        layout.Controls.Add(previewHost, 2, 0);

        var cards = new List<Control>();
        // Starts on the first contract kind so Data() never sees an empty kind before any draft is
        // loaded.
        _kind.Items.AddRange(LaborContract.Kinds); _kind.SelectedIndex = 0;

        // Index 0 means no employee is selected. LoadEmployee then does nothing and drafts are not
        // saved.
        _employee.Items.Add("(직접 입력)");
        foreach (var employee in _employees) _employee.Items.Add(employee.Name);

        // BeginCard returns the same panel twice: each card is its own grid.
        var (card1, grid1) = BeginCard("1. 계약 구분 및 당사자");
        AddRow(grid1, "계약 형태", _kind, "대상 직원", _employee);
        var employerPhone = AddBox("EmployerPhone", "예: 041-123-4567");
        CompanyInfoRules.AttachNumberFormat(employerPhone, false);
        AddRow(grid1, "사업체명", AddBox("Employer", "상호명"), "대표자명", AddBox("EmployerCeo", "대표자 성명"));
        AddRow(grid1, "사업장 전화", employerPhone, "계약 체결일", DateBox("ContractDate", "YYYY-MM-DD"));
        AddWideRow(grid1, "사업장 주소", AddBox("EmployerAddress", "사업장 소재지 주소"));
        var workerPhone = AddBox("WorkerPhone", "예: 010-1234-5678");
        CompanyInfoRules.AttachNumberFormat(workerPhone, false);
        AddRow(grid1, "근로자 성명", AddBox("Worker", "성명"), "근로자 연락처", workerPhone);
        AddWideRow(grid1, "근로자 주소", AddBox("WorkerAddress", "주민등록상 주소 또는 실거주지"));
        AddCard(card1);

        var (card2, grid2) = BeginCard("2. 계약 기간 및 근무 조건");
        // Kept in a field so UpdateEndDateState can enable or disable the whole date host,
        // including its calendar button.
        _endDateHost = DateBox("EndDate", "기간제만 입력");
        AddRow(grid2, "근로 시작일", DateBox("StartDate", "YYYY-MM-DD"), "계약 종료일", _endDateHost);
        AddRow(grid2, "근무 장소", AddBox("Place", "예: 본사 매장"), "담당 업무", AddBox("Job", "예: 매장 판매 및 진열"));
        AddRow(grid2, "근로 시간", TimeRange("WorkFrom", "WorkTo"), "휴게 시간", TimeRange("BreakFrom", "BreakTo"));
        AddRow(grid2, "근무 요일", AddBox("WorkDays", "예: 매주 5일(월~금)"), "주휴일", AddBox("WeeklyHoliday", "예: 매주 일요일"));
        AddCard(card2);

        var (card3, grid3) = BeginCard("3. 임금 · 연차 · 사회보험");
        _payType.Items.AddRange(new object[] { "월급", "일급", "시급" });
        _payType.SelectedIndex = 0;
        AddRow(grid3, "임금 형태", _payType, "급여액(원)", _pay);
        var payDayRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 2, 4, 2) };
        payDayRow.Controls.AddRange(
        [
            new Label { Text = "매월", AutoSize = true, ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 5, 3, 0) },
            _payDay,
            new Label { Text = "일 (31=말일)", AutoSize = true, ForeColor = UiTheme.TextMuted, Font = SmallHintFont, Padding = new Padding(3, 6, 0, 0) },
        ]);
        AddRow(grid3, "지급일", payDayRow, "지급 방법", new Panel { Controls = { _account }, Padding = new Padding(0, 5, 0, 0) });
        AddRow(grid3, "상여금", AddBox("Bonus", "예: 없음"), "기타 수당", AddBox("OtherPay", "예: 없음"));
        // Draws a 1-pixel border. Math.Max keeps the rectangle at least 1 pixel wide and tall even
        // when the box is collapsed.
        _netPayBox.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(1, _netPayBox.Width - 1), Math.Max(1, _netPayBox.Height - 1));
        };
        _netPayBox.Controls.Add(_netPay);
        _card3Grid = grid3;
        // The net pay row is created with height 0, so it takes no space until Redraw finds a net
        // pay text and expands it.
        _netPayRowIndex = AddWideRow(grid3, "", _netPayBox, 0);
        _leave.Items.AddRange(LaborContract.LeaveChoices);
        _leave.SelectedIndex = 0;
        var leaveHint = new Label { Text = $"재직 {_employees.Count}명 · 5인 미만은 미적용 선택 가능", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = SmallHintFont, ForeColor = UiTheme.TextMuted, Margin = new Padding(8, 0, 0, 0) };
        // This row is built by hand rather than with AddRow because the hint label spans the last
        // two columns instead of taking a label and control pair.
        int leaveRow = grid3.RowCount++;
        grid3.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(35)));
        _leave.Dock = DockStyle.Fill;
        _leave.Margin = new Padding(0, this.LogicalToDeviceUnits(3), this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(3));
        grid3.Controls.Add(FieldLabel("연차휴가"), 0, leaveRow);
        grid3.Controls.Add(_leave, 1, leaveRow);
        grid3.Controls.Add(leaveHint, 2, leaveRow);
        grid3.SetColumnSpan(leaveHint, 2);
        // The card height is recalculated after the manual row, because only the helper functions
        // do this themselves.
        grid3.Height = CardHeight(grid3);
        var insurance = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Padding = new Padding(0, 4, 0, 0), Margin = System.Windows.Forms.Padding.Empty };
        insurance.Controls.AddRange([_emp, _acc, _pen, _hea]);
        AddWideRow(grid3, "사회보험", insurance);
        AddCard(card3);

        var (card4, grid4) = BeginCard("4. 직인 날인 및 기타 특약");
        // May return null when no stamp is configured. The bitmap is owned by this form and
        // disposed in FormClosed.
        _companyStamp = EmploymentCertificate.CompanyStamp(db);
        // Without a stamp, the option is disabled and unchecked, and its text tells the user where
        // to register one.
        _seal.Enabled = _companyStamp is not null;
        _seal.Checked = _companyStamp is not null;
        if (_companyStamp is null) _seal.Text = "사업주 도장 미등록 (환경설정 > 사업자 정보에서 등록)";
        var sealHost = new Panel { Padding = new Padding(0, 4, 0, 0) };
        sealHost.Controls.Add(_seal);
        AddWideRow(grid4, "사업주 직인", sealHost);
        AddWideRow(grid4, "기타 특약", AddBox("Extra", "추가 약정 사항이 있는 경우 입력 (선택)"), 58);
        AddCard(card4);

        // Among top-docked controls, the one added later ends up higher. Adding the cards in
        // reverse keeps card 1 at the top of the scroll panel.
        for (int i = cards.Count - 1; i >= 0; i--) formPanel.Controls.Add(cards[i]);

        // Non-text inputs schedule a redraw on change. Text boxes get the same hook inside AddBox.
        foreach (Control c in new Control[] { _payType, _leave, _pay, _payDay, _account, _emp, _acc, _pen, _hea, _seal })
        {
            switch (c)
            {
                case ComboBox combo: combo.SelectedIndexChanged += (_, _) => QueueRedraw(); break;
                case NumericUpDown number: number.ValueChanged += (_, _) => QueueRedraw(); break;
                case CheckBox check: check.CheckedChanged += (_, _) => QueueRedraw(); break;
            }
        }
        _kind.SelectedIndexChanged += (_, _) => { UpdateEndDateState(); QueueRedraw(); };
        // The order matters: flush first so pending edits reach the old owner, then switch
        // ownership, then load the new employee's data.
        _employee.SelectedIndexChanged += (_, _) => { FlushDraftSave(); _draftOwner = CurrentEmployee; LoadEmployee(); };
        // Acts as a one-shot timer. It redraws without saving, marks the draft dirty and restarts
        // the 900 ms save timer, so saving waits for another quiet period.
        _redraw.Tick += (_, _) =>
        {
            _redraw.Stop();
            Redraw(false);
            _draftDirty = true;
            _draftSave.Stop(); _draftSave.Start();
        };
        _draftSave.Tick += (_, _) => FlushDraftSave();
        // Pending edits are written before the form closes, so the last 900 ms of typing is not
        // lost.
        FormClosing += (_, _) => FlushDraftSave();
        FormClosed += (_, _) =>
        {
            _preview.Image?.Dispose();
            _redraw.Dispose();
            _draftSave.Dispose();
            _companyStamp?.Dispose();
        };

        // The defaults are filled with _loading set, so the TextChanged events they raise do not
        // queue a redraw. Company fields come from settings, and both contract and start dates
        // default to today.
        _loading = true;
        SetData(new LaborContractData
        {
            Employer = db.GetSetting("company.name", ""),
            EmployerCeo = db.GetSetting("company.representative", ""),
            EmployerAddress = db.GetSetting("company.address", ""),
            EmployerPhone = db.GetSetting("company.phone", ""),
            ContractDate = DateTime.Today.ToString("yyyy-MM-dd"),
            StartDate = DateTime.Today.ToString("yyyy-MM-dd"),
        });
        _loading = false;
        UpdateEndDateState();
        // FindIndex returns -1 for a missing or inactive employee. Adding 1 gives 0, which falls
        // back to direct entry. For example, the second listed employee has list index 1 and combo
        // index 2. Any change of index runs LoadEmployee through the combo's change handler.
        _employee.SelectedIndex = selected is null ? 0 : Math.Max(0, _employees.FindIndex(e => e.Id == selected.Id) + 1);
        // At index 0, LoadEmployee returns before redrawing, so the first preview has to be drawn
        // here.
        if (_employee.SelectedIndex == 0) Redraw(false);

        void AddCard(Control card) => cards.Add(card);

        TextBox AddBox(string key, string placeholder = "", int width = 0)
        {
            // Only the special-terms box is multiline. Every box is registered under its key and
            // queues a redraw on each text change.
            var box = new TextBox { Multiline = key == "Extra", PlaceholderText = placeholder, BorderStyle = BorderStyle.FixedSingle };
            if (width > 0) box.Width = width;
            _boxes[key] = box;
            box.TextChanged += (_, _) => QueueRedraw();
            return box;
        }

        Control DateBox(string key, string placeholder = "YYYY-MM-DD")
        {
            // The text box itself is registered in _boxes. The returned host only adds the
            // calendar button beside it.
            var box = AddBox(key, placeholder);
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, this.LogicalToDeviceUnits(3), this.LogicalToDeviceUnits(6), this.LogicalToDeviceUnits(2)) };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(30)));
            box.Dock = DockStyle.Top;
            box.Margin = System.Windows.Forms.Padding.Empty;
            var calBtn = new Button
            {
                Text = "📅", Dock = DockStyle.Top, Height = box.PreferredHeight, FlatStyle = FlatStyle.Flat,
                BackColor = UiTheme.HeaderBg, ForeColor = UiTheme.TextSecondary, Margin = new Padding(this.LogicalToDeviceUnits(3), 0, 0, 0),
                TabStop = false, Cursor = Cursors.Hand, Font = new Font("맑은 고딕", 8.5f),
            };
            // Keeps the calendar button as tall as the text box whenever the box resizes, for
            // example after a DPI change.
            box.SizeChanged += (_, _) => calBtn.Height = box.Height;
            calBtn.FlatAppearance.BorderColor = UiTheme.Border;
            calBtn.Click += (_, _) => ShowCalendarPopup(calBtn, box);
            host.Controls.Add(box, 0, 0);
            host.Controls.Add(calBtn, 1, 0);
            return host;
        }

        Control TimeRange(string fromKey, string toKey)
        {
            // Both ends are normal _boxes entries, so time text is stored as typed. The preset
            // menu only offers fixed values.
            var from = AddBox(fromKey, "09:00", this.LogicalToDeviceUnits(58));
            var to = AddBox(toKey, "18:00", this.LogicalToDeviceUnits(58));
            from.TextAlign = HorizontalAlignment.Center;
            to.TextAlign = HorizontalAlignment.Center;
            AttachTimeMenu(from);
            AttachTimeMenu(to);
            var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, this.LogicalToDeviceUnits(2), this.LogicalToDeviceUnits(4), this.LogicalToDeviceUnits(2)), Padding = System.Windows.Forms.Padding.Empty };
            row.Controls.AddRange(
            [
                from,
                new Label { Text = "~", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(this.LogicalToDeviceUnits(3), this.LogicalToDeviceUnits(5), this.LogicalToDeviceUnits(3), 0) },
                to,
            ]);
            return row;
        }

        (TableLayoutPanel outer, TableLayoutPanel grid) BeginCard(string sectionTitle)
        {
            // These metrics are shared by the Paint handler, which draws the accent bar and the
            // separator line under the title at fixed DPI-scaled offsets.
            int padX = this.LogicalToDeviceUnits(14), barTop = this.LogicalToDeviceUnits(12), barH = this.LogicalToDeviceUnits(16);
            int lineY = this.LogicalToDeviceUnits(34);
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = false, ColumnCount = 4,
                BackColor = UiTheme.Surface, Padding = new Padding(padX, this.LogicalToDeviceUnits(11), padX, this.LogicalToDeviceUnits(12)), Margin = new Padding(0, 0, 0, this.LogicalToDeviceUnits(10)),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(92)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, this.LogicalToDeviceUnits(92)));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            grid.Paint += (_, e) =>
            {
                using var pen = new Pen(UiTheme.BorderLight); e.Graphics.DrawRectangle(pen, 0, 0, Math.Max(1, grid.Width - 1), Math.Max(1, grid.Height - 1));
                using var barBrush = new SolidBrush(UiTheme.Accent);
                e.Graphics.FillRectangle(barBrush, padX, barTop, Math.Max(3, this.LogicalToDeviceUnits(3)), barH);
                e.Graphics.DrawLine(pen, padX, lineY, Math.Max(padX, grid.Width - padX), lineY);
            };

            // Row 0 is the 30-unit title row spanning all four columns. Field rows are appended
            // after it by AddRow and AddWideRow.
            grid.RowCount = 1;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(30)));
            var title = new StandardIconLabel { Text = sectionTitle, AutoSize = true, Font = SectionTitleFont, ForeColor = UiTheme.TitleColor, Margin = new Padding(this.LogicalToDeviceUnits(9), 1, 0, 0) };
            grid.Controls.Add(title, 0, 0);
            grid.SetColumnSpan(title, 4);
            grid.Height = CardHeight(grid);
            return (grid, grid);
        }

        // Appends one row with two label and control pairs. Margins are applied only to plain
        // input controls, because composite hosts set their own margins.
        void AddRow(TableLayoutPanel grid, string l1, Control c1, string l2, Control c2, int height = 35)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, this.LogicalToDeviceUnits(height)));
            c1.Dock = DockStyle.Fill;
            c2.Dock = DockStyle.Fill;
            if (c1 is TextBox or ComboBox or NumericUpDown) c1.Margin = new Padding(0, this.LogicalToDeviceUnits(3), this.LogicalToDeviceUnits(8), this.LogicalToDeviceUnits(3));
            if (c2 is TextBox or ComboBox or NumericUpDown) c2.Margin = new Padding(0, this.LogicalToDeviceUnits(3), 0, this.LogicalToDeviceUnits(3));
            grid.Controls.Add(FieldLabel(l1), 0, row);
            grid.Controls.Add(c1, 1, row);
            grid.Controls.Add(FieldLabel(l2), 2, row);
            grid.Controls.Add(c2, 3, row);
            grid.Height = CardHeight(grid);
        }

        // Appends a row whose control spans columns 1 to 3. A height of 0 gives a hidden row. The
        // returned index lets Redraw resize that row later.
        int AddWideRow(TableLayoutPanel grid, string label, Control c, int height = 35)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, height == 0 ? 0 : this.LogicalToDeviceUnits(height)));
            c.Dock = DockStyle.Fill;
            if (c is TextBox or ComboBox) c.Margin = new Padding(0, this.LogicalToDeviceUnits(3), 0, this.LogicalToDeviceUnits(3));
            grid.Controls.Add(FieldLabel(label), 0, row);
            grid.Controls.Add(c, 1, row);
            grid.SetColumnSpan(c, 3);
            grid.Height = CardHeight(grid);
            return row;
        }
    }

    /// <summary>계약 종료일 입력칸의 활성 상태 갱신 (기간제에서만 입력받고,
    /// 기간의 정함이 없는 경우에는 입력 자체를 막음).</summary>
    void UpdateEndDateState()
    {
        // Fixed-term is detected by exact text match with the kind entry. Any other kind disables
        // the end date and changes its placeholder.
        var kind = Convert.ToString(_kind.SelectedItem);
        bool fixedTerm = kind == "기간제(기간의 정함이 있는 경우)";
        if (_endDateHost != null) _endDateHost.Enabled = fixedTerm;
        if (_boxes.TryGetValue("EndDate", out var tb)) tb.PlaceholderText = fixedTerm ? "YYYY-MM-DD" : "기간 정함 없음";
    }

    private static void ShowCalendarPopup(Control anchor, TextBox target)
    {
        var calendar = new MonthCalendar { MaxSelectionCount = 1 };
        // The calendar opens on the date already typed when it parses. Otherwise MonthCalendar
        // keeps its default date.
        if (LeaveCalc.TryParseDate(target.Text.Trim(), out var current)) calendar.SetDate(current);
        var host = new ToolStripControlHost(calendar) { Margin = System.Windows.Forms.Padding.Empty, Padding = System.Windows.Forms.Padding.Empty };
        var drop = new ToolStripDropDown { Padding = new Padding(2) };
        drop.Items.Add(host);
        calendar.DateSelected += (_, e) =>
        {
            // Writing the text raises TextChanged, so a picked date queues a redraw like typing
            // does.
            target.Text = e.Start.ToString("yyyy-MM-dd");
            drop.Close();
        };
        drop.Show(anchor, new Point(0, anchor.Height));
    }

    private static void AttachTimeMenu(TextBox box)
    {
        // A double-click opens the same preset menu that right-click shows, placed by
        // ShowMenuSmart.
        box.MouseDoubleClick += (_, _) => OpenTimeMenu(box);
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont, ShowImageMargin = false };
        foreach (var time in PresetTimes)
        {
            // Each menu item copies its time into a local, so its click handler writes that item's
            // own value.
            string val = time;
            menu.Items.Add(val, null, (_, _) => box.Text = val);
        }
        box.ContextMenuStrip = menu;
        // Each box owns its own menu, so the menu is disposed together with the box.
        box.Disposed += (_, _) => menu.Dispose();
    }

    private static void OpenTimeMenu(TextBox box)
    {
        if (box.ContextMenuStrip is { } menu) UiHelpers.ShowMenuSmart(menu, box);
    }

    /// <summary>
    /// Index 0 (direct entry) and -1 (no selection) both give null. Any other index is shifted down
    /// by one into _employees.
    /// </summary>
    private Employee? CurrentEmployee => _employee.SelectedIndex <= 0 ? null : _employees[_employee.SelectedIndex - 1];

    private string DraftKey(Employee e) => $"contract.draft.{e.Id}";

    /// <summary>
    /// Does nothing unless a redraw has marked the draft dirty. With no owner, the dirty flag is
    /// cleared and nothing is written.
    /// </summary>
    private void FlushDraftSave()
    {
        _draftSave.Stop();
        if (!_draftDirty) return;
        _draftDirty = false;
        if (_draftOwner is { } e)
            _db.SaveSetting(DraftKey(e), JsonSerializer.Serialize(Data()));
    }

    private void LoadEmployee()
    {
        // In direct entry mode, whatever is already in the fields is kept.
        if (CurrentEmployee is not { } e) return;
        _loading = true;
        string json = _db.GetSetting(DraftKey(e), "");
        LaborContractData? draft = null;
        if (json.Length > 0)
        {
            // A draft that fails to parse is ignored, and a fresh one is built below as if none
            // were saved.
            try { draft = JsonSerializer.Deserialize<LaborContractData>(json); }
            catch (JsonException) { }
        }
        // An empty job, or the generic job text, is replaced with the employee's own job from
        // LaborContract.JobFor.
        if (draft is not null && (draft.Job.Length == 0 || draft.Job == "상품 진열·판매·배송 보조"))
            draft = draft with { Job = LaborContract.JobFor(e) };
        if (draft is null)
        {
            // Starts from the current inputs, so employer details and other edits carry over, then
            // overlays employee fields. For example, a pay type of "일당" maps to "일급", and a pay
            // day of 0 becomes 10.
            draft = Data() with
            {
                Job = LaborContract.JobFor(e),
                Worker = e.Name,
                WorkerPhone = e.Phone,
                WorkerAddress = e.FullAddress,
                StartDate = LeaveCalc.TryParseDate(e.HireDate, out var hired) ? hired.ToString("yyyy-MM-dd") : DateTime.Today.ToString("yyyy-MM-dd"),
                PayType = e.PayType == "시급" ? "시급" : e.PayType == "일당" ? "일급" : "월급",
                Pay = e.BasePay,
                PayDay = e.PayDay > 0 ? e.PayDay : 10,
            };
            // Set after the with-expression: hourly and per-job staff default to the part-time
            // kind, everyone else to the open-ended kind.
            draft.Kind = e.PayType is "시급" or "알바(건별)" ? "단시간(아르바이트)" : "정규직(기간의 정함이 없는 경우)";
        }
        SetData(draft);
        _loading = false;
        UpdateEndDateState();
        // Uses the default saveDraftNow, so the loaded or newly built draft is stored for this
        // employee right away.
        Redraw();
    }

    void SetData(LaborContractData d)
    {
        _kind.SelectedItem = d.Kind;
        // Reads each Fields key as a string property of the data record; null becomes empty text.
        // A key without a matching property makes GetProperty return null and the ! dereference
        // throws.
        foreach (var (k, _) in Fields) _boxes[k].Text = typeof(LaborContractData).GetProperty(k)!.GetValue(d) as string ?? "";
        _payType.SelectedItem = d.PayType;
        // Only "under5" selects the second leave option; any other value selects the first.
        _leave.SelectedIndex = d.LeaveRule == "under5" ? 1 : 0;
        // Out-of-range values are clamped rather than rejected. For example, a pay of 150,000,000
        // shows as 100,000,000, and a pay day of 40 shows as 31.
        _pay.Value = Math.Min(_pay.Maximum, Math.Max(0, d.Pay)); _payDay.Value = Math.Clamp(d.PayDay, 0, 31);
        _account.Checked = d.PayToAccount;
        (_emp.Checked, _acc.Checked, _pen.Checked, _hea.Checked) = (d.Employment, d.Accident, d.Pension, d.Health);
        UpdateEndDateState();
    }

    internal LaborContractData Data()
    {
        // All text fields are trimmed, so stored drafts and the rendered contract never carry
        // leading or trailing spaces.
        string T(string k) => _boxes[k].Text.Trim();
        return new LaborContractData
        {
            Kind = Convert.ToString(_kind.SelectedItem) ?? "정규직(기간의 정함이 없는 경우)",
            Employer = T("Employer"), EmployerCeo = T("EmployerCeo"), EmployerAddress = T("EmployerAddress"), EmployerPhone = T("EmployerPhone"),
            Worker = T("Worker"), WorkerAddress = T("WorkerAddress"), WorkerPhone = T("WorkerPhone"),
            StartDate = T("StartDate"), EndDate = T("EndDate"), Place = T("Place"), Job = T("Job"),
            WorkFrom = T("WorkFrom"), WorkTo = T("WorkTo"), BreakFrom = T("BreakFrom"), BreakTo = T("BreakTo"),
            WorkDays = T("WorkDays"), WeeklyHoliday = T("WeeklyHoliday"), Bonus = T("Bonus"), OtherPay = T("OtherPay"),
            ContractDate = T("ContractDate"), Extra = T("Extra"),
            PayType = Convert.ToString(_payType.SelectedItem) ?? "월급", Pay = _pay.Value, PayDay = (int)_payDay.Value,
            PayToAccount = _account.Checked, Employment = _emp.Checked, Accident = _acc.Checked, Pension = _pen.Checked, Health = _hea.Checked,
            Stamp = _seal.Checked && _companyStamp is not null,
            LeaveRule = _leave.SelectedIndex == 1 ? "under5" : "",
        };
    }

    void QueueRedraw()
    {
        // Changes made while SetData or FillExample run are ignored; those callers redraw once at
        // the end.
        if (_loading) return;
        _redraw.Stop(); _redraw.Start();
    }

    void Redraw(bool saveDraftNow = true)
    {
        // An empty text means there is no monthly pay to preview. The row is shown or hidden only
        // when that state flips.
        string netText = NetPayText();
        _netPay.Text = netText;
        bool showNet = netText.Length > 0;
        if (_netPayBox.Visible != showNet)
        {
            _netPayBox.Visible = showNet;
            // 보이지 않을 때 줄 높이를 0으로 둬, 아래 줄들이 빈 칸 없이 위로 붙습니다.
            if (_card3Grid != null && _netPayRowIndex >= 0 && _netPayRowIndex < _card3Grid.RowStyles.Count)
            {
                // A hidden row is set to height 0 so the rows below close up. The card height is
                // then summed again the same way CardHeight does it.
                _card3Grid.RowStyles[_netPayRowIndex].Height = showNet ? this.LogicalToDeviceUnits(36) : 0;
                int chrome = _card3Grid.Padding.Vertical;
                for (int i = 0; i < _card3Grid.RowStyles.Count; i++) chrome += (int)_card3Grid.RowStyles[i].Height;
                _card3Grid.Height = chrome;
            }
        }
        var old = _preview.Image;
        // The old image is captured before the swap and disposed after it, so the preview never
        // holds a disposed bitmap.
        _preview.Image = LaborContract.Render(Data(), _companyStamp, 1.25f);
        old?.Dispose();
        // Explicit calls save at once and cancel any pending timed save. Timer-driven calls pass
        // false and leave saving to the draft timer.
        if (saveDraftNow && CurrentEmployee is { } selected)
        {
            _draftDirty = false;
            _draftSave.Stop();
            _db.SaveSetting(DraftKey(selected), JsonSerializer.Serialize(Data()));
        }
    }

    /// <summary>상단 버튼 네 개가 잘리지 않고 같은 높이로 상단 막대 안에 들어가는지 검증합니다.</summary>
    internal bool TopBarButtonsUnclippedForTest
    {
        get
        {
            // Requires all four buttons to sit inside their host at the same height. The host must
            // also end at least 2 pixels above the bar's bottom edge.
            if (_topBarForTest is null || _topButtonsForTest.Length != 4) return false;
            var host = _topButtonsForTest[0].Parent;
            if (host is null || !_topButtonsForTest.All(b => b.Top >= 0 && b.Bottom <= host.ClientSize.Height &&
                b.Height == _topButtonsForTest[0].Height)) return false;
            return host.Bottom <= _topBarForTest.ClientSize.Height - 2;
        }
    }

    internal void FillExample()
    {
        // LaborContract.Example fills values from the current inputs and today's date. The job is
        // first replaced by the employee's own job when it is empty or generic.
        _loading = true;
        LaborContractData cur = Data();
        if (CurrentEmployee is { } ex && (cur.Job.Length == 0 || cur.Job == "상품 진열·판매·배송 보조"))
            cur = cur with { Job = LaborContract.JobFor(ex) };
        SetData(LaborContract.Example(cur, DateTime.Today));
        _loading = false; Redraw();
    }

    private void PrintContract()
    {
        // The data is captured before the print dialog opens, so the printed page matches the
        // inputs at the moment the button was pressed.
        LaborContractData d = Data();
        using var doc = new PicturePrintDocument { DocumentName = LaborContract.Title(d) };
        // Margins are zeroed because the page drawing handles its own layout on A4 paper.
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        doc.PrintPage += (_, e) =>
        {
            e.Graphics!.PageUnit = GraphicsUnit.Display; e.Graphics.ScaleTransform(1.0416666f, 1.0416666f);
            LaborContract.Draw(e.Graphics, d, _companyStamp);
            // The contract always prints as a single page.
            e.HasMorePages = false;
        };
        using var dlg = PrintSupport.CreatePrintDialog(doc);
        if (dlg.ShowDialog(this) == DialogResult.OK) doc.Print();
    }

    /// <summary>보관철에 서명란이 비어 있는 계약서 사본을 저장합니다.</summary>
    internal string SaveToArchive()
    {
        // Flushes first so the saved draft matches the archived copy. Without a selected employee,
        // this returns an empty file name.
        FlushDraftSave();
        if (CurrentEmployee is not { } e)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "보관철에 저장하려면 상단 '대상 직원'에서 직원을 먼저 선택해 주세요.", Text);
            return "";
        }
        // Rendered at scale 2, twice the factor the preview uses, and passed to ImagePdf.Build as
        // a single page.
        using var shot = LaborContract.Render(Data(), _companyStamp, 2);
        byte[] pdf = ImagePdf.Build([shot], 13.5f / 36.0f, 85);
        // UniqueFileName keeps same-day saves for the same employee from overwriting each other's
        // files.
        string file = UiHelpers.UniqueFileName(ContractArchivePage.DocDir, $"근로계약서_{e.Name}_{DateTime.Today:yyyyMMdd}.pdf");
        File.WriteAllBytes(Path.Combine(ContractArchivePage.DocDir, file), pdf);
        // The document record is tied to the employee's id and labelled with the contract kind and
        // an unsigned mark.
        _db.AddHrDocument(e.Id, "근로계약서", file, "표준근로계약서 — " + Data().Kind + "(서명 전)");
        SavedToArchive = true;
        if (!SuppressMessagesForTest)
            MessageBox.Show(this, $"보관철에 저장했습니다: {file}\n\n인쇄 후 서명을 받은 뒤, 서명본을 사진이나 스캔본으로 [파일 첨부]해 두시면 안전하게 보관됩니다.", Text);
        return file;
    }

    internal string NetPayText()
    {
        // Only a monthly pay above 0 gets a preview. Daily or hourly pay returns empty text, which
        // hides the row.
        if (Convert.ToString(_payType.SelectedItem) != "월급" || _pay.Value <= 0) return "";
        int family = 1;
        // Family size comes from the employee's payroll setting, clamped to 1 to 11. It defaults
        // to 1 when no employee is selected or the value does not parse.
        if (CurrentEmployee is { } e && int.TryParse(_db.GetSetting("payroll.family." + e.Id, ""), out var count))
            family = Math.Clamp(count, 1, 11);
        // The rate basis is the start date when it parses and is later than today; otherwise it is
        // today.
        DateTime basis = LeaveCalc.TryParseDate(_boxes["StartDate"].Text.Trim(), out var start) && start > DateTime.Today ? start : DateTime.Today;
        // When NetPreview returns null, a fixed message asking the user to reconnect and reopen is
        // shown instead.
        return PayrollCalc.NetPreview(_pay.Value, family, basis, _pen.Checked, _hea.Checked, _emp.Checked)
            ?? "예상 실수령액: 급여 기준표를 아직 불러오지 못했습니다. 인터넷 연결 후 다시 열어 주세요.";
    }

    /// <summary>
    /// Returns the signing request id from ContractSign.Add, or an empty string when no employee is
    /// selected or the phone link is not ready.
    /// </summary>
    internal string SendToPhone()
    {
        FlushDraftSave();
        if (CurrentEmployee is not { } e)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "휴대폰 전자서명을 요청하려면 상단 '대상 직원'에서 직원을 먼저 선택해 주세요.", Text);
            return "";
        }
        // In test mode, the relay.enabled setting must be "1". Otherwise EnsurePhoneLinked checks
        // the link interactively.
        if (SuppressMessagesForTest ? _db.GetSetting("relay.enabled", "") != "1" : !ContractSign.EnsurePhoneLinked(this, _db, Text))
            return "";
        string id = ContractSign.Add(_db, e, Data(), null);
        if (!SuppressMessagesForTest)
            MessageBox.Show(this, ContractSign.SentMessage(e.Name), Text);
        return id;
    }

    /// <summary>
    /// Goes through the combo, so the normal flush and load sequence runs, just as it would for a
    /// user selection.
    /// </summary>
    internal void SetEmployeeForTest(int index) => _employee.SelectedIndex = index;

    internal void SetKindForTest(string kind)
    {
        _kind.SelectedItem = kind;
        // Redraws and saves right away instead of waiting for the debounce timers.
        Redraw();
    }

    internal void SetLeaveForTest(int index)
    {
        _leave.SelectedIndex = index;
        Redraw();
    }

    /// <summary>
    /// Static fonts are shared by every instance of this form and are never disposed.
    /// </summary>
    private static readonly Font SectionTitleFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private static readonly Font FieldLabelFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Font SmallHintFont = new("맑은 고딕", 8.75f, FontStyle.Regular);

    /// <summary>
    /// Each Key must match both a _boxes entry and a string property of LaborContractData, because
    /// SetData walks this list through reflection.
    /// </summary>
    private static readonly (string Key, string Label)[] Fields =
    [
        ("Employer", "사업체명"), ("EmployerCeo", "대표자"), ("EmployerAddress", "사업장 주소"), ("EmployerPhone", "사업장 전화"),
        ("Worker", "근로자 성명"), ("WorkerAddress", "근로자 주소"), ("WorkerPhone", "근로자 연락처"),
        ("StartDate", "근로 시작일"), ("EndDate", "계약 종료일(기간제)"), ("Place", "근무장소"), ("Job", "업무 내용"),
        ("WorkFrom", "근로 시작 시각"), ("WorkTo", "근로 종료 시각"), ("BreakFrom", "휴게 시작"), ("BreakTo", "휴게 종료"),
        ("WorkDays", "근무일"), ("WeeklyHoliday", "주휴일"), ("Bonus", "상여금"), ("OtherPay", "기타급여(수당)"),
        ("ContractDate", "계약일"), ("Extra", "기타 약정"),
    ];

    /// <summary>
    /// A bold label with a top padding of 6 so its text lines up with the text boxes in 35-unit
    /// rows.
    /// </summary>
    internal static Label FieldLabel(string text) =>
        new() { Text = text, AutoSize = true, Font = FieldLabelFont, ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 6, 4, 0), Margin = System.Windows.Forms.Padding.Empty };

    /// <summary>
    /// Every row style is absolute, so the sum is exact. For example, at 100% scale a title row of
    /// 30 plus two 35-unit rows plus 23 units of vertical padding gives 123.
    /// </summary>
    internal static int CardHeight(TableLayoutPanel grid)
    {
        int height = grid.Padding.Vertical;
        for (int i = 0; i < grid.RowStyles.Count; i++) height += (int)grid.RowStyles[i].Height;
        return height;
    }
}
