using System;

namespace JalvaTec;

/// <summary>
/// 초기 설정·제품 라이선스 적용에 필요한 환경 값 묶음.
/// </summary>
internal sealed record SetupApplyEnv(
    string LocalDir,
    string DatabasePath,
    string Fingerprint,
    LanRole Role,
    bool SkipLicenseCheck = false,
    // 다른 장부 창이 열려 있는지 확인하는 함수(없으면 null).
    Func<bool>? OtherInstanceRunning = null,
    string LicenseKeyInput = "")
{
    /// <summary>앱 실행 환경(AppPaths·MachineIdentity·LanConfig·UpdateService의 실제 값).</summary>
    public static SetupApplyEnv Current() => new(
        AppPaths.LocalDir, AppPaths.DatabasePath, MachineIdentity.Compute(),
        LanConfig.Current.Role, false, UpdateService.OtherInstanceRunning);
}
