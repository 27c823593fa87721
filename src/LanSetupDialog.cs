/*
 * Shows a dialog for multi-PC setup, where each button finishes by calling Finish and closing the
 * dialog. The constructor shows sections based on the current LanConfig role: making this PC the
 * main PC or issuing a pairing code, joining as a sub PC with a code, or leaving the shared setup.
 * Each successful action saves the new LanConfig and calls Finish, which marks the dialog as
 * changed and closes it. ShowAndHandle then schedules a restart and either restarts right away or
 * leaves that to the caller. The shared pairing host is released whenever the dialog closes.
 */
using System.Security.Cryptography;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 여러 대 연결 창 — 메인 컴으로 준비하고 연결 번호를 띄우거나, 메인 컴의 6자리 연결 번호로 이 PC를
/// 서브 컴으로 붙이거나, 연결을 끊고 단독으로 돌아간다. 역할이 바뀌면 다시 시작한다.
/// </summary>
internal sealed class LanSetupDialog : FitDialogForm
{
    private readonly AppDb? _db;
    private readonly bool _deferRestart;
    /// <summary>
    /// MaxLength 7 leaves room for one separator in a six-digit code. ConnectAsync strips
    /// everything except digits.
    /// </summary>
    private readonly TextBox _code = new() { Width = 110, MaxLength = 7 };
    private readonly StandardIconLabel _state = new() { AutoSize = true, MaximumSize = new System.Drawing.Size(440, 0) };
    private readonly StandardIconLabel _shownCode = new() { AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 20f, System.Drawing.FontStyle.Bold) };
    /// <summary>
    /// This is set only by Finish. ShowAndHandle reads it to decide whether a restart is needed.
    /// </summary>
    private bool _changed;

    private LanSetupDialog(AppDb? db, bool offerMain, bool deferRestart)
    {
        _db = db;
        _deferRestart = deferRestart;
        Text = "여러 대 연결";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;

        var root = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(18, 16, 18, 14) };
        Controls.Add(root);
        var cfg = LanConfig.Current;
        root.Controls.Add(new StandardIconLabel
        {
            AutoSize = true, ForeColor = UiTheme.TextSecondary,
            Text = cfg.Role switch
            {
                LanRole.Main => "지금 이 PC는 메인 컴입니다(장부를 서브 컴과 함께 씀).",
                LanRole.Sub => $"지금 이 PC는 서브 컴입니다 — 메인 컴 {cfg.MainName} ({cfg.MainHost}) 장부를 씁니다.",
                _ => "지금 이 PC는 혼자 씁니다.",
            },
        });

        // The main-PC section needs a database and is hidden on a sub PC. A PC that is already the
        // main PC gets the code button instead of the setup button.
        if (offerMain && db != null && cfg.Role != LanRole.Sub)
        {
            root.Controls.Add(Heading("메인 컴(장부를 두는 PC)"));
            if (cfg.Role == LanRole.Main)
            {
                var issue = UiHelpers.PrimaryButton("🔗 연결 번호 만들기");
                issue.Click += (_, _) => IssueCode();
                root.Controls.Add(issue);
                root.Controls.Add(_shownCode);
            }
            else
            {
                var main = UiHelpers.PrimaryButton("이 PC를 메인 컴으로");
                main.Click += (_, _) => MakeMain();
                root.Controls.Add(main);
            }
        }

        // Standalone and sub PCs both see the join section. Enter triggers the connect button.
        if (cfg.Role != LanRole.Main)
        {
            root.Controls.Add(Heading("서브 컴(메인 컴 장부를 쓰는 PC)"));
            root.Controls.Add(new StandardIconLabel { AutoSize = true, Text = "메인 컴의 [여러 대 연결 > 연결 번호 만들기]에 나온 6자리 번호:" });
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var connect = UiHelpers.PrimaryButton("서브 컴으로 연결");
            connect.Click += async (_, _) => await ConnectAsync(connect);
            row.Controls.Add(_code);
            row.Controls.Add(connect);
            root.Controls.Add(row);
            AcceptButton = connect;
        }

        // Leaving is offered only when the PC is in a main or sub role.
        if (cfg.Role != LanRole.Standalone)
        {
            var leave = UiHelpers.SoftButton("연결 끊기(혼자 쓰기)");
            leave.Margin = new Padding(0, 14, 0, 0);
            leave.Click += (_, _) => Leave();
            root.Controls.Add(leave);
        }
        root.Controls.Add(_state);
        var close = UiHelpers.OutlineButton("닫기");
        close.DialogResult = DialogResult.Cancel;
        close.Margin = new Padding(0, 12, 0, 0);
        root.Controls.Add(close);
        CancelButton = close;
        // The pairing host is released on every close, including Cancel.
        FormClosed += (_, _) => LanPairHost.Shared.Release();
    }

    private static StandardIconLabel Heading(string text) => new()
    {
        Text = text, AutoSize = true, Margin = new Padding(0, 14, 0, 4),
        Font = new System.Drawing.Font("맑은 고딕", 10f, System.Drawing.FontStyle.Bold),
    };

    /// <summary>창을 띄운다. 역할이 바뀌었으면 true — deferRestart 면 다시 시작은 부른 쪽이 LanSetup.StartPendingRestart 로 한다.</summary>
    public static bool ShowAndHandle(IWin32Window? owner, AppDb? db, bool offerMain, bool deferRestart)
    {
        using var dialog = new LanSetupDialog(db, offerMain, deferRestart);
        if (owner == null) dialog.ShowDialog(); else dialog.ShowDialog(owner);
        // Nothing is restarted unless an action called Finish.
        if (!dialog._changed) return false;
        LanSetup.ScheduleRestart();
        if (!deferRestart)
        {
            // With no deferral, the new process is started before Application.Exit ends this one.
            LanSetup.StartPendingRestart();
            Application.Exit();
        }
        return true;
    }

    private void Finish(string message)
    {
        _changed = true;
        MessageBox.Show(this, message + "\n\n바로장부를 다시 시작합니다.", "여러 대 연결");
        // Setting DialogResult on a modal dialog closes it.
        DialogResult = DialogResult.OK;
    }

    private void MakeMain()
    {
        var db = _db!;
        // 12 random bytes make 16 Base64 characters with no padding. '/' and '+' are replaced by
        // letters, and "9a!" is appended, so the password always has a digit, a lowercase letter
        // and a symbol.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12)).Replace('/', 'x').Replace('+', 'y') + "9a!";
        var steps = LanSetup.MainSteps(AppPaths.LocalDir, password);
        UseWaitCursor = true;
        // The steps run synchronously on the UI thread, with only the wait cursor shown while they
        // run.
        var results = LanSetup.Run(steps);
        UseWaitCursor = false;
        if (!LanSetup.Succeeded(steps, results))
        {
            // The last failed step is shown, which is the critical step that stopped the run when
            // there is one.
            var failed = results.LastOrDefault(r => !r.Ok);
            _state.Text = "메인 컴 준비를 마치지 못했습니다 — 관리자 권한으로 바로장부를 실행한 뒤 다시 눌러 주세요.\n"
                          + (failed == null ? "" : $"({failed.Title}: {failed.Detail})");
            return;
        }
        // The password and the main role are saved only after every step succeeds, so a failed
        // setup leaves the settings unchanged.
        db.SaveSetting(LanSetup.SharePassKey, password);
        LanConfig.Save(new LanSettings(LanRole.Main, AppPaths.LocalDir));
        db.LogActivity("시스템", "여러 대 연결", "이 PC를 메인 컴으로 정함", "", 0L, null, "");
        Finish("이 PC를 메인 컴으로 정했습니다. 다시 켠 뒤 [연결 번호 만들기]로 서브 컴을 붙이세요.");
    }

    private void IssueCode()
    {
        var db = _db!;
        // The license, machine code and PC name are stored before the listener starts answering
        // pairing requests.
        db.SaveLanMainLicense(db.GetSetting("license.key", ""), MachineIdentity.Code(db), Environment.MachineName);
        LanPairListener.Start(() => LanSetup.MainInfo(db));
        // Start does not report failure directly, so IsRunning is checked before showing a code.
        if (!LanPairListener.IsRunning)
        {
            _state.Text = $"짝 맺기 창구(UDP {LanPairProtocol.Port})를 열지 못했습니다 — 바로장부를 모두 닫고 다시 켜 주세요.";
            return;
        }
        // The code is issued from the current time and shown in large text.
        _shownCode.Text = LanPairHost.Shared.Issue(DateTime.Now);
        _state.Text = "서브 컴에서 이 번호를 넣으세요. 이 창을 닫은 뒤 10분이 지나면 번호는 끝납니다.";
    }

    private async Task ConnectAsync(Button button)
    {
        // Non-digit characters are removed, so "123 456" becomes "123456".
        var code = new string((_code.Text ?? "").Where(char.IsAsciiDigit).ToArray());
        if (!LanPairProtocol.IsValidCode(code)) { _state.Text = "연결 번호는 숫자 6자리입니다."; return; }
        // The button is disabled while the search runs so it cannot be clicked twice.
        button.Enabled = false;
        _state.Text = "메인 컴을 찾는 중…";
        try
        {
            // The search for the main PC waits up to 8 seconds.
            var (outcome, info) = await LanPairClient.FindAsync(code, TimeSpan.FromSeconds(8));
            if (outcome != LanPairOutcome.Ok || info == null)
            {
                _state.Text = outcome switch
                {
                    LanPairOutcome.Wrong => "연결 번호가 맞지 않습니다. 메인 컴에 나온 번호를 다시 확인해 주세요.",
                    LanPairOutcome.Locked => "틀린 번호가 여러 번 와서 메인 컴이 10분 동안 잠겼습니다.",
                    LanPairOutcome.OldVersion => LanPairProtocol.BothUpdateMessage,
                    _ => "메인 컴을 찾지 못했습니다 — 메인 컴에 연결 번호 창이 떠 있는지, 같은 공유기에 있는지 확인해 주세요.",
                };
                return;
            }
            // A version mismatch reported by the main PC stops the connection before any
            // credentials are stored.
            var mismatch = AppDb.LanVersionMismatch(info.AppVersion, info.CompatibilityProtocol, info.MinimumSubVersion);
            if (mismatch != null) { _state.Text = mismatch; return; }
            var steps = LanSetup.SubSteps(info);
            var results = LanSetup.Run(steps);
            if (!LanSetup.Succeeded(steps, results))
            {
                // The sub setup has one step, so the last result holds its failure detail.
                _state.Text = "메인 컴 계정을 기억시키지 못했습니다.\n(" + results.LastOrDefault()?.Detail + ")";
                return;
            }
            // The sub role records the main PC's shared path, host and name. The pairing info is
            // also stored in the local folder.
            LanConfig.Save(new LanSettings(LanRole.Sub, info.UncPath, info.Host, info.MainName));
            LanSubLicense.StorePairInfo(AppPaths.LocalDir, info);
            Finish($"메인 컴 {info.MainName}({info.Host})에 서브 컴으로 연결했습니다.");
        }
        finally { if (!button.IsDisposed) button.Enabled = true; }
    }

    private void Leave()
    {
        if (MessageBox.Show(this, "여러 대 연결을 끊고 이 PC 혼자 쓰도록 돌아갈까요?", "여러 대 연결",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The standalone settings are saved only after the user confirms with Yes.
        LanConfig.Save(LanSettings.Standalone);
        Finish("여러 대 연결을 끊었습니다.");
    }
}
