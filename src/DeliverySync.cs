/*
 * Runs delivery import in the background: Start launches one loop that waits 25 seconds, then
 * calls DeliveryLink.SyncOnceAsync every 60 seconds until its token is cancelled.
 */
namespace JalvaTec;

// 배송 자동 가져오기 가동기 — 60초마다 한 번씩 훑는다. 시작 25초 뒤 첫 패스.
internal static class DeliverySync
{
    private static CancellationTokenSource? _cts;

    public static void Start(AppDb db)
    {
        // Once _cts is set, later calls return here, so only one loop is started.
        if (_cts != null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    private static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(25), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                // A failed pass is noted and the loop continues when BackgroundLoop.KeepGoing
                // accepts the error; otherwise the error ends the loop.
                try { await DeliveryLink.SyncOnceAsync(db, false).ConfigureAwait(false); }
                catch (Exception e) when (BackgroundLoop.KeepGoing(e, token)) { BackgroundLoop.Note(e, "Delivery"); }
                await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
