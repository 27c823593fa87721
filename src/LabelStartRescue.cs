/*
 * Handles a crash during startup: Run reports the error, logs it and runs this window as the
 * message loop until it closes. Once the window is shown, it asks UpdateService for a silently
 * installable newer version. If one is ready, no other instance is running and the installer
 * launches, it announces the version and closes after a short pause. Otherwise it shows a contact
 * message and reveals the close button.
 */
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>켜다 멈췄을 때 띄우는 창: 고친 새 버전이 있으면 조용히 깔고 다시 켠다.</summary>
internal sealed class LabelStartRescue : Form
{
    /// <summary>
    /// Passed to the installer inside InstallArgs.
    /// </summary>
    internal const string RelaunchArg = "/RELAUNCHLABEL=1";

    /// <summary>설치기 인자 — 조용히 깔고 라벨출력기를 다시 켠다.</summary>
    internal static string InstallArgs
        => "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /SP- " + RelaunchArg + " " + UpdateService.WaitPidArg;

    private readonly AppDb _db;
    private readonly Label _msg;
    private readonly Button _close;

    private LabelStartRescue(AppDb db)
    {
        _db = db;
        Text = "바로장부 라벨출력기";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ClientSize = new Size(560, 230);
        Font = new Font("맑은 고딕", 13f);
        _msg = new Label
        {
            Dock = DockStyle.Fill, Padding = new Padding(24, 24, 24, 8),
            Text = "켜는 중에 문제가 생겼어요.\n고친 새 버전이 있는지 확인하고 있어요. 잠시만 기다려 주세요.",
        };
        _close = UiHelpers.OutlineButton("닫기");
        _close.Size = new Size(140, 48);
        // Hidden while the update check runs and shown only on the failure path.
        _close.Visible = false;
        _close.Click += (_, _) => Close();
        var bottom = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 72, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(16, 8, 16, 8),
        };
        bottom.Controls.Add(_close);
        Controls.Add(_msg);
        Controls.Add(bottom);
        // Starting the check on Shown keeps it from running before the window is on screen.
        Shown += async (_, _) => await TryUpdateAsync();
    }

    /// <summary>오류를 보고하고 구조 창을 띄운다.</summary>
    public static void Run(AppDb db, Exception error)
    {
        ErrorReportService.Report(error, "label-start");
        LabelHealthLog.Event($"라벨출력기 켜다 멈춤: {error.GetType().Name}");
        // Blocks until the rescue form closes.
        Application.Run(new LabelStartRescue(db));
    }

    private async Task TryUpdateAsync()
    {
        (string Installer, string Version)? ready = null;
        // A failed check leaves ready null and falls through to the failure message.
        try { ready = await UpdateService.PrepareSilentAsync(_db); }
        catch (Exception) { /* 확인 실패는 아래에서 안내한다 */ }
        // The form may be closed during the await; this avoids updating disposed controls.
        if (IsDisposed) return;
        // The installer is launched only after both earlier checks pass, because &&
        // short-circuits.
        if (ready is { } r && !UpdateService.OtherInstanceRunning() && StartInstaller(r.Installer))
        {
            _msg.Text = $"새 버전 {LabelMode.VersionFor(r.Version)}으로 바꾸고 있어요.\n잠시 뒤 라벨출력기가 다시 켜져요.";
            await Task.Delay(2500);
            Close();
            return;
        }
        _msg.Text = "켜는 중에 문제가 생겼어요.\n오류 내용은 개발자에게 보냈어요. 바로장부에 연락해 주세요.";
        _close.Visible = true;
    }

    /// <summary>설치기를 띄운다 — 못 띄우면 false.</summary>
    private static bool StartInstaller(string installer)
    {
        try
        {
            // If the launch throws, the catch returns false and the failure message is shown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer, InstallArgs) { UseShellExecute = true });
            return true;
        }
        catch (Exception) { return false; }
    }
}
