/*
 * Sets up the imported-meat trace site window. It keeps the mode, the date range and the upload
 * file and trade name, titles the window by mode, and lays out a button row, a hint strip, an
 * embedded WebView2 browser, an error box and a status line. The hint strip and the error box
 * start at zero height. Loading and closing are handled by OnLoad and OnFormClosed, which are
 * attached at the end.
 */
using Microsoft.Web.WebView2.WinForms;

namespace JalvaTec;

// 수입축산물 이력 사이트 창의 배치 — 위 버튼 줄, 안내 줄, 내장 브라우저, 검증 오류 칸, 아래 상태 줄.
internal sealed partial class MeatwatchSiteForm
{
    public MeatwatchSiteForm(AppDb db, Mode mode, DateTime from, DateTime to, bool includeSales, string uploadFile, string uploadTrade)
    {
        _db = db;
        _mode = mode;
        // Only the date part of each end of the range is kept.
        _from = from.Date;
        _to = to.Date;
        _includeSales = includeSales;
        // Null upload arguments become empty strings, so later code can use them without null
        // checks.
        _uploadFile = uploadFile ?? "";
        _uploadTrade = uploadTrade ?? "";
        Text = mode switch
        {
            Mode.Fetch => $"수입축산물 이력 사이트 — 자료 받기 ({_from:yyyy-MM-dd} ~ {_to:yyyy-MM-dd})",
            Mode.Upload => $"수입축산물 이력 사이트 — 일괄등록 ({_uploadTrade})",
            _ => "수입축산물 이력 사이트"
        };
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(1280, 860);
        MinimumSize = new Size(900, 600);

        _web = new WebView2 { Dock = DockStyle.Fill };
        _status = new StandardIconLabel
        {
            Dock = DockStyle.Bottom, Height = 34, TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("맑은 고딕", 10f, FontStyle.Bold), Padding = new Padding(10, 0, 0, 0), BackColor = Color.FromArgb(241, 245, 249)
        };
        _hint = new Label
        {
            Dock = DockStyle.Top, Height = 0, Padding = new Padding(10, 6, 10, 0), BackColor = Color.FromArgb(255, 247, 230),
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold)
        };
        _errors = new TextBox { Dock = DockStyle.Bottom, Height = 0, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, ForeColor = UiTheme.DangerDark };

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(6, 6, 0, 0) };
        var login = UiHelpers.PrimaryButton("🔐 자동 로그인");
        // The login and diagnosis buttons await their async work inside async event handlers.
        login.Click += async (_, _) => await EnsureLoginAsync();
        var home = UiHelpers.SoftButton("🏠 로그인 화면");
        home.Click += (_, _) => GoToLoginPage();
        var account = UiHelpers.SoftButton("⚙ 사이트 계정");
        account.Click += (_, _) => EditAccount();
        var diagnose = UiHelpers.SoftButton("🔎 화면 진단");
        new HelpTip().SetToolTip(diagnose, "지금 화면에서 프로그램이 무엇을 볼 수 있는지 모아 클립보드에 복사합니다.");
        diagnose.Click += async (_, _) => await ShowDiagnosisAsync();
        top.Controls.AddRange(new Control[] { login, home, account, diagnose });

        // The fill-docked browser is added first. WinForms docks the later-added controls against
        // the edges first, so the browser takes only the space that is left.
        Controls.Add(_web);
        Controls.Add(_hint);
        Controls.Add(top);
        Controls.Add(_errors);
        Controls.Add(_status);
        // This message shows until the browser has been prepared.
        SetStatus("내장 브라우저를 준비하는 중…", UiTheme.TextSecondary);
        Load += OnLoad;
        FormClosed += OnFormClosed;
    }
}
