namespace JalvaTec;

/// <summary>
/// 라이선스 활성화를 한 번 백그라운드로 다시 시도한다.
/// 보조 PC는 발급 대신 확인만 요청한다.
/// </summary>
internal static class LicenseRepair
{
    private static int _started;
    internal static Task? LastTask { get; private set; }

    /// <summary>테스트에서 실제 실행을 대신한다.</summary>
    internal static Func<AppDb, Task>? RunForTest;

    internal static bool Kick(AppDb db)
    {
        // Only the first Kick per process starts a run. Later calls return false even if that run
        // failed, until ResetForTest.
        if (Interlocked.Exchange(ref _started, 1) == 1) return false;
        // RunForTest is read at kick time.
        var run = RunForTest ?? DefaultRun;
        LastTask = Task.Run(async () =>
        {
            // Errors are swallowed, so LastTask never faults.
            try { await run(db); } catch { /* 실패는 무시한다 */ }
        });
        return true;
    }

    private static async Task DefaultRun(AppDb db)
    {
        // A Sub PC only confirms the licence and never activates.
        if (db.LedgerLanRole == LanRole.Sub)
        {
            await LicenseClient.HeartbeatAsync(db, 12);
            return;
        }

        await LicenseClient.ActivateAsync(db, 12);
    }

    /// <summary>테스트용 초기화.</summary>
    internal static void ResetForTest()
    {
        Interlocked.Exchange(ref _started, 0);
        LastTask = null;
    }
}
