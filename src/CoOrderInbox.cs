/*
 * Runs one background loop that waits 40 seconds and then, every 90 seconds, adopts phone links,
 * polls the order link once, applies phone groups, and syncs sheets and docs. Start must be called
 * to begin it. Errors of the four listed kinds in the adopt and apply steps are ignored so polling
 * still runs; other errors go to BackgroundLoop.
 */
namespace JalvaTec;

/// <summary>
/// 고객 주문 링크의 수신 상자를 앱을 켜 둔 동안 주기적으로 캐고,
/// 휴대폰 번호로 묶인 링크와 주문 관련 자료를 함께 맞춘다.
/// </summary>
static class CoOrderInbox
{
    static CancellationTokenSource? _cts;

    public static void Start(AppDb db) {
        // Only the first Start launches a loop, because nothing here clears _cts.
        if (_cts != null)
            return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        _ = Task.Run(() => LoopAsync(db, cts.Token));
    }

    static async Task LoopAsync(AppDb db, CancellationToken token) {
        try {
            // A cancelled delay throws OperationCanceledException, which the outer catch takes to
            // end the loop quietly.
            await Task.Delay(TimeSpan.FromSeconds(40), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested) {
                try {
                    try {
                        await StoreOrderLink.AdoptPhoneLinksAsync(db).ConfigureAwait(false);
                    } catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
                    await StoreOrderLink.PollOnceAsync(db).ConfigureAwait(false);
                    try {
                        await StoreOrderLink.ApplyPhoneGroupsAsync(db).ConfigureAwait(false);
                    } catch (Exception e) when (e is InvalidOperationException or HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
                    await StoreOrderLink.SyncSheetsAsync(db).ConfigureAwait(false);
                    await StoreOrderLink.SyncDocsAsync(db).ConfigureAwait(false);
                } catch (Exception e) when (BackgroundLoop.KeepGoing(e, token)) {
                    // After a noted error the loop still waits 90 seconds before the next round.
                    BackgroundLoop.Note(e, "CoOrder");
                }
                await Task.Delay(TimeSpan.FromSeconds(90), token).ConfigureAwait(false);
            }
        } catch (OperationCanceledException) { }
    }
}
