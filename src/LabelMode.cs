using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 라벨출력기 — 완제품·판매 라벨 발행/인쇄.
/// 별도 실행(<c>--label</c>) 또는 바로장부 안에서.
/// </summary>
static class LabelMode
{
    public const string Arg = "--label";
    public const string ShortcutName = "라벨출력기";
    public const string PcModeKey = "app.pc_mode";
    /// <summary>--label 과 함께 쓰지 않을 때, PC 모드가 '라벨출력기'여도 전체 장부를 연다.</summary>
    public const string FullArg = "--full";

    /// <summary>표시 버전 Ver 1.n — 웹사이트 버전 페이지와 맞춤.</summary>
    public static string Version => VersionFor(AppPaths.Version);

    /// <summary>appVersion 의 부 번호가 310 미만이면 1.0, 이상이면 1.(부 번호 − 310).</summary>
    internal static string VersionFor(string appVersion)
    {
        var parts = appVersion.Split('.');
        // For example, "2.315.0" gives "1.5", while "2.309.1", "2" or a non-numeric minor part
        // gives "1.0".
        return parts.Length >= 2 && int.TryParse(parts[1], out int minor) && minor >= 310
            ? $"1.{minor - 310}"
            : "1.0";
    }

    /// <summary>명시 실행(--label)인지 — 키오스크 전환·종료 처리 분기용.</summary>
    public static bool IsRequested(string[] args) =>
        args.Any(a => string.Equals(a, Arg, StringComparison.OrdinalIgnoreCase));

    /// <summary>실행 시 라벨 UI로 시작할지 — 명시 인자이거나, PC 모드 설정이 '라벨출력기'면(바로가기를 단일 유지한 경우).</summary>
    /// <remarks>--full(전체 장부 강제). 이때 PC 모드 'label'로 정해져 있어도 전체 장부를 연다.</remarks>
    public static bool ShouldStart(string[] args, AppDb db)
    {
        // An explicit --label wins even when --full is also given.
        if (IsRequested(args))
            return true;
        return db.GetSetting(PcModeKey, "") == "label"
               && !args.Any(a => string.Equals(a, FullArg, StringComparison.OrdinalIgnoreCase));
    }

    public static void Run(AppDb db)
    {
        // 최초 실행이면 단말 연결(이 PC 등록)부터.
        if (db.GetSetting("license.key", "").Trim().Length == 0
            && !PairDialog.Run(null, db, out var pairingError))
        {
            return;
        }

        LicenseStartup.SyncBlocking(db);
        var pending = LicenseStartup.PendingNoticeOnce(db);
        if (pending != null)
        {
            MessageBox.Show(pending, "바로장부 라벨출력기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        var status = LicenseService.Load(db);
        // Invalid and not read-only stops here. Invalid but read-only continues below in
        // restricted mode.
        if (!status.IsValid && !status.ReadOnly)
        {
            MessageBox.Show(status.Message + "\n\n바로장부에서 사용 기간을 확인해 주세요.", "바로장부 라벨출력기",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        // 만료 시 읽기전용으로 계속(라벨 보기·인쇄 유지).
        if (!status.IsValid)
        {
            AppMode.EnterReadOnly(status.Message);
            MessageBox.Show(status.Message + "\n\n지금은 보기와 라벨 인쇄만 됩니다. 바로장부에서 사용 기간을 확인해 주세요.",
                            "바로장부 라벨출력기", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        HolidayService.Load(db);
        ErrorReportService.Initialize(db);
        // This is hooked before the form is built, so UI errors from construction on are caught.
        // Read-only refusals are shown as notices and are not reported.
        Application.ThreadException += (_, ev) =>
        {
            if (ev.Exception is ReadOnlyModeException ro)
            {
                MessageBox.Show(ro.Message, "바로장부 라벨출력기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            ErrorReportService.Report(ev.Exception, "label-ui");
            MessageBox.Show("처리 중 문제가 생겼습니다.\n\n" + ev.Exception.Message,
                            "바로장부 라벨출력기", MessageBoxButtons.OK, MessageBoxIcon.Error);
        };
        db.LogActivity("시스템", "라벨출력기 시작", "라벨출력기 시작 Ver " + AppPaths.Version);
        LabelMainForm mainForm;
        try
        {
            mainForm = new LabelMainForm(db);
        }
        catch (Exception ex)
        {
            // If the constructor fails, the rescue screen is shown and the run ends without a
            // message loop.
            LabelStartRescue.Run(db, ex); // 창이 안 뜨는 무음 종료 대신 원인 표시
            return;
        }
        Application.Run(mainForm);
        // This is logged only after the main form closes. It is not logged when construction
        // failed.
        db.LogActivity("시스템", "라벨출력기 종료", "라벨출력기 종료");
    }

    /// <summary>바로가기·재실행에 쓸 exe 경로(ClickOnce/run 경로 고려).</summary>
    private static string ExePath =>
        // Under Mono the process path is mono itself; Mono starts the program's own exe through it.
        (Type.GetType("Mono.Runtime") is null ? Environment.ProcessPath : null) ?? Application.ExecutablePath;

    /// <summary>
    /// 데스크톱에 '라벨출력기' 바로가기를 만든다(WScript.Shell).
    /// 지정 폴더에 이 프로그램의 라벨 바로가기가 이미 있으면 만들지 않는다(복제 방지).
    /// 바로가기 목적지는 현재 실행 경로(ExePath)로 맞춘다.
    /// </summary>
    public static (string Path, bool Created) CreateDesktopShortcut(string? folder = null, string? exeOverride = null)
    {
        folder ??= Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string exe = string.IsNullOrWhiteSpace(exeOverride) ? ExePath : exeOverride;
        string lnk = System.IO.Path.Combine(folder, ShortcutName + ".lnk");

        Type wscript = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("바로가기 기능(WScript.Shell)을 찾지 못했습니다.");
        dynamic shell = Activator.CreateInstance(wscript)!;
        try
        {
            // 이 프로그램의 바로가기가 폴더 안 어디에 있든 재사용(이름으로 구분하지 않음 — 설치기별 이름 차이 대응).
            foreach (string existing in System.IO.Directory.EnumerateFiles(folder, "*.lnk"))
            {
                dynamic? ex = null;
                try
                {
                    ex = shell.CreateShortcut(existing);
                    string target = (string)(ex.TargetPath ?? "");
                    string args = (string)(ex.Arguments ?? "");
                    // A shortcut counts as ours by the exe file name plus a --label argument, not
                    // by its own name. Shortcuts to the full ledger without --label are ignored.
                    bool ours = string.Equals(System.IO.Path.GetFileName(target),
                                        System.IO.Path.GetFileName(exe), StringComparison.OrdinalIgnoreCase)
                                && args.Contains(Arg, StringComparison.OrdinalIgnoreCase);
                    if (!ours) continue;
                    // 목적지만 옛 설치 경로면 현재 실행 경로로 고쳐 다음 실행부터 최신 버전이 열린다.
                    if (target.Length > 0
                        && !string.Equals(System.IO.Path.GetFullPath(target), System.IO.Path.GetFullPath(exe),
                                          StringComparison.OrdinalIgnoreCase))
                    {
                        ex.TargetPath = exe;
                        ex.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
                        // ",0" selects the first icon stored in the exe.
                        ex.IconLocation = exe + ",0";
                        ex.Save();
                    }
                    // The first matching shortcut is returned, so only one is ever repaired even
                    // if several match.
                    return (existing, true);
                }
                catch { /* 손상된 바로가기는 건너뜀 */ }
                finally
                {
                    // This also runs on continue and return, so every shortcut object that was
                    // opened gets released.
                    if (ex != null)
                        Marshal.FinalReleaseComObject(ex);
                }
            }

            // This is reached only when no shortcut in the folder matched. An unrelated file with
            // this name is loaded and overwritten by Save.
            dynamic link = shell.CreateShortcut(lnk);
            link.TargetPath = exe;
            link.Arguments = Arg;
            link.WorkingDirectory = System.IO.Path.GetDirectoryName(exe);
            link.IconLocation = exe + ",0";
            link.Description = "바로장부 라벨출력기";
            link.Save();
            Marshal.FinalReleaseComObject(link);
        }
        finally
        {
            Marshal.FinalReleaseComObject(shell);
        }
        return (lnk, false);
    }

    /// <summary>라벨출력기를 별도 프로세스로 실행(바로장부 버튼용).</summary>
    public static void LaunchSeparate()
    {
        try
        {
            // The exe is started directly with --label, so the new process takes the label path.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExePath, Arg) { UseShellExecute = false });
        }
        catch (Exception ex)
        {
            MessageBox.Show("라벨출력기를 열지 못했습니다.\n" + ex.Message, "바로장부 라벨출력기");
        }
    }
}
