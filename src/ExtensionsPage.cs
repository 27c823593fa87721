namespace JalvaTec;

/// <summary>
/// 확장 기능 — 장부 밖으로 이어지는 기능(텔레그램 봇·폰 연결·PC 여러 대·웹 공유·원격지원·클라우드 백업·핸드터미널)이 지금
/// 켜져 있는지 한눈에 보이고, 그 설정이나 화면으로 간다. 핸드터미널(포스 연동)은 여기서 켠다. 아직 준비 중인 기능도 함께 알린다.
/// </summary>
internal sealed class ExtensionsPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string> _showPage;
    private readonly TableLayoutPanel _grid = new() { AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 10, 0, 10) };
    private readonly StandardIconLabel _pending = new() { AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = UiTheme.TextSecondary };

    public ExtensionsPage(AppDb db, Action<string> showPage)
    {
        _db = db;
        _showPage = showPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(24);
        var wrap = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        wrap.Controls.Add(UiHelpers.Title("확장 기능"));
        foreach (var w in new[] { 200, 420, 140 }) _grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, w));
        wrap.Controls.Add(_grid);
        wrap.Controls.Add(new StandardIconLabel { Text = "준비 중인 기능", AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 14, 0, 4) });
        wrap.Controls.Add(_pending);
        Controls.Add(wrap);
        Fill();
    }

    public void OnActivated() => Fill();

    private (string Title, string State, string Button, Action Open)[] Rows()
    {
        var lan = LanConfig.Current.Role;
        return new (string, string, string, Action)[]
        {
            ("텔레그램 봇", TelegramService.IsRunning ? "켜짐 — 사진·문서를 받는 중" : "꺼짐", "수신함 열기", () => _showPage("telegram_inbox")),
            ("폰 연결", PhoneLink.IsRunning ? "켜짐 — 폰에서 보낸 사진을 받는 중"
                : _db.GetSetting(PhoneLink.EnabledKey, "") == "1" ? "켜 둠(이 PC에서는 돌지 않음)" : "꺼짐", "환경설정", () => _showPage("env_settings")),
            ("PC 여러 대", lan switch { LanRole.Main => "메인 컴", LanRole.Sub => "서브 컴", _ => "혼자 씀" }, "환경설정", () => _showPage("env_settings")),
            ("웹 공유(폰 화면)", WebShareService.IsRunning ? "실행 중 — " + WebShareService.BaseUrl() : "꺼짐", "환경설정", () => _showPage("env_settings")),
            ("원격지원", RemoteSupport.Available(_db) ? "쓸 수 있음" : "이 PC에서는 쓸 수 없음(윈도 전용 도구)", "원격지원", () => _showPage("remote_support")),
            ("클라우드 백업(보조)", RemoteBackupService.Enabled(_db) ? "켜짐" : "꺼짐", "데이터 관리", () => _showPage("data_management")),
            ("핸드터미널(포스)", PosSettings.IsEnabled(_db) ? "켜짐" : "꺼짐", PosSettings.IsEnabled(_db) ? "열기" : "켜기", () =>
            {
                if (!PosSettings.IsEnabled(_db)) PosSettings.EnableAndPin(_db);
                _showPage("pos_link");
            }),
        };
    }

    private void Fill()
    {
        _grid.SuspendLayout();
        _grid.Controls.Clear();
        _grid.RowStyles.Clear();
        var rows = Rows();
        for (int i = 0; i < rows.Length; i++)
        {
            var (title, state, button, open) = rows[i];
            _grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            _grid.Controls.Add(new StandardIconLabel { Text = title, AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 8, 8, 8) }, 0, i);
            _grid.Controls.Add(new StandardIconLabel { Text = state, AutoSize = true, MaximumSize = new Size(410, 0), ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 8, 8, 8) }, 1, i);
            var go = UiHelpers.SoftButton(button);
            go.Click += (_, _) => open();
            _grid.Controls.Add(go, 2, i);
        }
        _grid.ResumeLayout(true);
        var pending = Unfinished.Items.Where(x => Unfinished.IsPending(_db, x.Key)).Select(x => $"· {x.Title} — {x.Where}").ToList();
        _pending.Text = pending.Count > 0 ? string.Join("\n", pending) : "없음";
    }
}
