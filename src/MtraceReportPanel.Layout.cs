/*
 * Builds the domestic trace-report screen: a period and button bar, a guidance text, a label line,
 * the trace grid and a status line at the bottom. The constructor creates the shared fields that
 * the panel's other methods use and wires each button to its handler. Only after that does it
 * attach the date and checkbox change events and call OnActivated.
 */
namespace JalvaTec;

// 국내산 이력신고 화면의 배치 — 기간·버튼 줄, 안내, 표, 아래 상태 줄.
internal sealed partial class MtraceReportPanel
{
    public MtraceReportPanel(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        // The default period runs from one month ago to today (the To picker starts at today).
        _from = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 115, Value = DateTime.Today.AddMonths(-1) };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 115 };
        _showDone = new CheckBox { Text = "신고한 줄도 보기", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
        _grid = UiHelpers.Grid("MtraceLines");
        _grid.Dock = DockStyle.Fill;
        // The grid is read-only with full-row multi-select, so the actions work on the selected
        // rows rather than on edited cells.
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        // Each header text serves as both column name and header.
        foreach (var h in Headers) _grid.Columns.Add(h, h);
        _mine = new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(8, 6, 0, 0) };
        _status = new StandardIconLabel
        {
            Dock = DockStyle.Bottom, Height = 30, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(241, 245, 249)
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(3) };
        bar.Controls.Add(new Label { Text = "기간", AutoSize = true, Padding = new Padding(4, 8, 0, 0) });
        bar.Controls.AddRange(new Control[]
        {
            _from, _to, _showDone,
            MakeButton("📄 입고 신고 파일", MakeInFile, true, "미신고 매입 줄(선택한 줄)로 사이트에 올릴 파일을 만듭니다."),
            MakeButton("✅ 신고함 표시", MarkDone, false, "사이트 목록에서 올라간 것을 확인한 뒤에만 누르세요."),
            MakeButton("신고 제외", MarkSkip),
            MakeButton("미신고로 되돌리기", MarkTodo),
            MakeButton("축종 고침", PickSpecies),
            MakeButton("🔎 사이트에서 확인", CheckSite, false, "사이트의 입고·매입실적 목록을 읽어 이미 등록된 줄을 '신고함'으로 표시합니다."),
            MakeButton("🌐 사이트 열기", OpenSiteOnly),
            MakeButton("복사", CopySelected),
            MakeButton("⚙ 내 영업 정보", EditMine),
            MakeButton("거래처 영업허가번호", EditPartnerLicenses),
            MakeButton("🔐 사이트 계정", OpenAccounts)
        });

        // The last control docked takes the outer edge, so the status line ends up at the very
        // bottom and the bar at the very top. Below the bar come the guidance text and then _mine,
        // and the grid fills the rest.
        Controls.Add(_grid);
        Controls.Add(_mine);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 70, Text = HowTo, Padding = new Padding(8, 4, 8, 0), ForeColor = UiTheme.TextSecondary, BackColor = Color.FromArgb(238, 246, 255) });
        Controls.Add(bar);
        Controls.Add(_status);
        // Handlers are attached only after the pickers and checkbox have their initial values, so
        // building the panel does not fire them.
        _from.ValueChanged += OnFromChanged;
        _to.ValueChanged += OnToChanged;
        _showDone.CheckedChanged += OnShowDoneChanged;
        // Called once here, after all controls and handlers exist.
        OnActivated();
    }
}
