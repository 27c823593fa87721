namespace JalvaTec;

/// <summary>
/// 여러 대 연결의 윈도 쪽 준비 — 메인 컴은 공유 계정·폴더 공유·방화벽을 열고, 서브 컴은 메인 컴 계정을
/// 자격 증명에 넣는다. 연결이 끝나면 다시 시작해야 새 역할로 장부를 연다.
/// </summary>
internal static class LanSetup
{
    public const string ShareName = "바로장부";
    public const string ShareUser = "bjbshare";
    /// <summary>메인 컴 공유 계정 비밀번호 — PC별·암호화 설정(.enc).</summary>
    internal const string SharePassKey = "lan.share_pass.enc";

    private static int _restartPending;

    /// <summary>시험에서 명령 실행을 대신한다.</summary>
    internal static Func<LanSetupStep, LanStepResult>? RunStepForTest;

    public static string UncPath(string host) => $@"\\{host}\{ShareName}";

    /// <summary>메인 컴 준비 — 공유 계정, 폴더 공유·권한, 파일 공유·짝 맺기 방화벽.</summary>
    public static List<LanSetupStep> MainSteps(string ledgerDir, string password) =>
    [
        new("공유 계정 만들기", "net", $"user {ShareUser} \"{password}\" /add /expires:never /passwordchg:no", "계정", IgnoreFailure: true),
        new("공유 계정 비밀번호 맞추기", "net", $"user {ShareUser} \"{password}\"", "계정", Critical: true),
        new("비밀번호 만료 끄기", "wmic", $"useraccount where name='{ShareUser}' set PasswordExpires=false", "계정", IgnoreFailure: true),
        new("옛 공유 지우기", "net", $"share {ShareName} /delete /y", "공유", IgnoreFailure: true),
        new("장부 폴더 공유", "net", $"share {ShareName}=\"{ledgerDir.TrimEnd('\\')}\" /grant:{ShareUser},change", "공유", Critical: true),
        new("장부 폴더 권한", "icacls", $"\"{ledgerDir.TrimEnd('\\')}\" /grant {ShareUser}:(OI)(CI)M /T /Q", "공유", Critical: true),
        new("파일 공유 방화벽 열기", "netsh", "advfirewall firewall set rule group=\"@FirewallAPI.dll,-28502\" new enable=Yes", "방화벽", IgnoreFailure: true),
        new("짝 맺기 방화벽 열기", "netsh", $"advfirewall firewall add rule name=\"바로장부 연결\" dir=in action=allow protocol=UDP localport={LanPairProtocol.Port}", "방화벽", IgnoreFailure: true),
    ];

    /// <summary>서브 컴 준비 — 메인 컴 공유 계정을 윈도 자격 증명에 넣는다.</summary>
    public static List<LanSetupStep> SubSteps(LanPairInfo info) =>
    [
        new("메인 컴 계정 기억", "cmdkey", $"/add:{info.Host} /user:{info.Host}\\{info.User} /pass:\"{info.Password}\"", "자격 증명", Critical: true),
    ];

    /// <summary>단계를 차례로 돌린다. 꼭 필요한(Critical) 단계가 실패하면 거기서 멈춘다.</summary>
    public static List<LanStepResult> Run(IEnumerable<LanSetupStep> steps)
    {
        var results = new List<LanStepResult>();
        foreach (var step in steps)
        {
            var r = (RunStepForTest ?? RunOne)(step);
            if (!r.Ok && step.IgnoreFailure) r = r with { Ok = true };
            results.Add(r);
            if (!r.Ok && step.Critical) break;
        }
        return results;
    }

    /// <summary>모든 단계가 돌았고 실패가 없을 때.</summary>
    public static bool Succeeded(IReadOnlyCollection<LanSetupStep> steps, IReadOnlyCollection<LanStepResult> results) =>
        results.Count == steps.Count && results.All(r => r.Ok);

    private static LanStepResult RunOne(LanSetupStep step)
    {
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(step.FileName, step.Arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (p == null) return new LanStepResult(step.Title, false, "실행하지 못했습니다.");
            var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            if (!p.WaitForExit(60_000)) { try { p.Kill(); } catch (InvalidOperationException) { } return new LanStepResult(step.Title, false, "시간 초과"); }
            return new LanStepResult(step.Title, p.ExitCode == 0, output.Trim());
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new LanStepResult(step.Title, false, ex.Message);
        }
    }

    /// <summary>메인 컴이 짝 맺기 답에 싣는 접속 정보.</summary>
    public static LanPairInfo MainInfo(AppDb db)
    {
        var host = Environment.MachineName;
        return new LanPairInfo(db.GetSetting("company.name", "").Trim() is { Length: > 0 } n ? n : host,
            host, UncPath(host), ShareUser, db.GetSetting(SharePassKey, ""), AppPaths.Version)
        {
            CompatibilityProtocol = LanCompatibility.Protocol,
            MinimumSubVersion = LanCompatibility.MinimumSubVersion,
            LicenseSerial = db.GetSetting("license.key", "").Trim(),
            MainFingerprint = MachineIdentity.Code(db),
            MainPcName = host,
        };
    }

    /// <summary>다시 시작을 예약한다(새 역할로 장부를 열도록).</summary>
    public static void ScheduleRestart() => Interlocked.Exchange(ref _restartPending, 1);

    /// <summary>예약된 다시 시작이 있으면 새로 띄운다 — 부른 쪽은 이어서 끝난다.</summary>
    public static void StartPendingRestart()
    {
        if (Interlocked.Exchange(ref _restartPending, 0) != 1) return;
        try { System.Diagnostics.Process.Start(Application.ExecutablePath); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
