/*
 * Runs a background polling loop. After a 25-second wait, it calls DoorQrLink.SyncOnceAsync every
 * 60 seconds and raises InboxEvents when that call returns a positive count. Errors that
 * BackgroundLoop.KeepGoing accepts are noted and the loop continues, while cancellation during
 * either delay ends it quietly.
 */
namespace JalvaTec;

/// <summary>
/// 도어QR — 서버(door_entry)를 폴링해 새 출입을 받아 방명록에 명단으로 넣는다.
/// </summary>
internal static class DoorQrSync
{
    private static CancellationTokenSource? _cts;

    public static void Start(AppDb db)
    {
        // Only the first call starts a loop; later calls return once _cts is set.
        if (_cts is not null) return;
        var cts = _cts = new CancellationTokenSource();
        // The task is not awaited, so Start returns right away.
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    private static async Task LoopAsync(AppDb db, CancellationToken token)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(25), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (await DoorQrLink.SyncOnceAsync(db).ConfigureAwait(false) > 0)
                        InboxEvents.Raise();
                }
                catch (Exception ex) when (BackgroundLoop.KeepGoing(ex, token))
                {
                    BackgroundLoop.Note(ex, "DoorQr");
                }
                await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }
}
