/*
 * Runs one background loop that waits 30 seconds, then calls FreshBoardLink.SyncOnceAsync with
 * 60-second pauses until the token is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalvaTec
{
    // 서버 동기화 타이밍:
    //   서버 → 앱: 60초 폴링
    internal static class FreshBoardSync
    {
        private static CancellationTokenSource _cts;

        public static void Start(AppDb db)
        {
            // Once _cts is set, later calls return here, so only one loop starts.
            if (_cts != null) return;
            _cts = new CancellationTokenSource();
            // The lambda captures this local, not the field.
            var cts = _cts;
            _ = Task.Run(() => LoopAsync(db, cts.Token));
        }

        private static async Task LoopAsync(AppDb db, CancellationToken token)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), token).ConfigureAwait(false);
                while (!token.IsCancellationRequested)
                {
                    try { await FreshBoardLink.SyncOnceAsync(db).ConfigureAwait(false); }
                    catch (Exception x) when (!(x is OperationCanceledException && token.IsCancellationRequested)) { }
                    await Task.Delay(TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }
    }
}
