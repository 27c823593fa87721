/*
 * Shows the program version, license status, where the ledger and settings live, and this PC's
 * multi-PC role, with buttons to the license window, the update check and the change log. The
 * constructor builds a top-down scrolling column once. Afterwards only the two labels _license and
 * _facts change: ShowFacts refills both from LicenseService, LanConfig.Current and the stored
 * settings. It runs at construction, after the license callback returns, and each time the page is
 * activated, so the text follows changes made elsewhere.
 */
namespace JalvaTec;

/// <summary>
/// 프로그램 정보 — 판(버전)·라이선스 상태·장부와 설정이 있는 곳·여러 대 연결 역할, 그리고 라이선스 창·업데이트 확인·
/// 바뀐 점 보기로 가는 단추.
/// </summary>
internal sealed class AboutPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    /// <summary>
    /// Capped at 760 px wide with height 0, so a long message wraps and the label grows downward
    /// instead of widening the page.
    /// </summary>
    private readonly StandardIconLabel _license = new() { AutoSize = true, MaximumSize = new Size(760, 0), Margin = new Padding(0, 4, 0, 10) };
    private readonly StandardIconLabel _facts = new() { AutoSize = true, MaximumSize = new Size(760, 0), ForeColor = UiTheme.TextSecondary };

    public AboutPage(AppDb db, Action openLicense)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(24);
        var wrap = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        wrap.Controls.Add(UiHelpers.Title("바로장부 " + AppPaths.Version));
        wrap.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 6, 0, 14),
            Text = "소상공인 매입·매출 장부" + (AppPaths.IsDevBuild ? AppPaths.LedgerMark : "") + (DemoMode.Active ? " · 시연 장부(가상 자료)" : ""),
        });
        wrap.Controls.Add(_license);
        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 16) };
        var license = UiHelpers.PrimaryButton("🔑 라이선스 등록·확인");
        // ShowFacts runs after the callback returns, so any license change made there is read back
        // in the same click.
        license.Click += (_, _) => { openLicense(); ShowFacts(); };
        var update = UiHelpers.SoftButton("업데이트 확인");
        // FindForm gives the hosting window as the owner; it is null while the page is not on a
        // form.
        update.Click += async (_, _) => await UpdateService.CheckAsync(FindForm(), _db, false);
        var changes = UiHelpers.SoftButton("바뀐 점 보기");
        changes.Click += (_, _) => ChangeLog.ShowDialog(FindForm());
        buttons.Controls.AddRange(new Control[] { license, update, changes });
        wrap.Controls.Add(buttons);
        wrap.Controls.Add(_facts);
        Controls.Add(wrap);
        ShowFacts();
    }

    public void OnActivated() => ShowFacts();

    private void ShowFacts()
    {
        var status = LicenseService.Load(_db);
        // A valid license gets a check mark, otherwise a read-only one gets a lock and anything
        // else a stop sign. Only validity decides the colour, so a read-only license still shows
        // in the danger colour.
        _license.Text = (status.IsValid ? "✅ " : status.ReadOnly ? "🔒 " : "⛔ ") + status.Message;
        _license.ForeColor = status.IsValid ? UiTheme.TextStrong : UiTheme.DangerDark;
        var lan = LanConfig.Current;
        // Trimmed, so a key of only whitespace is shown as 없음.
        var key = _db.GetSetting("license.key", "").Trim();
        // One fact per line. The LAN role maps Main and Sub to their labels and every other value
        // to standalone use, and for Sub it adds the main PC's name and host.
        _facts.Text = string.Join("\n", new[]
        {
            "인증키: " + (key.Length > 0 ? key : "없음"),
            "이 PC 인증코드: " + MachineIdentity.Code(_db),
            "장부 파일: " + _db.LedgerPath,
            "설정·백업 폴더: " + AppPaths.LocalDir,
            "여러 대 연결: " + lan.Role switch
            {
                LanRole.Main => "메인 컴",
                LanRole.Sub => $"서브 컴 — 메인 컴 {lan.MainName} ({lan.MainHost})",
                _ => "혼자 씀",
            },
            "실행 환경: " + Environment.OSVersion.VersionString + (Environment.Is64BitProcess ? " · 64비트" : " · 32비트"),
        });
    }
}
