/*
 * Runs one background polling loop that checks the purchase-order reply and invite channels. After
 * an 8-second start delay it polls them in sequence, then waits 90 seconds. The two try blocks are
 * separate so that a failure in the reply polls doesn't skip the invite check in the same pass.
 */
namespace JalvaTec;

/// <summary>
/// Background sweep for both PO reply channels: a 회신 or a 거래 초대 should land even
/// when nobody opened the 발주 page.
/// </summary>
internal static class PoReplyInbox
{
    private static System.Threading.CancellationTokenSource _cts;

    public static void Start(AppDb db)
    {
        // A non-null token source means a loop was already started, so repeated calls don't start
        // another.
        if (_cts != null) return;
        _cts = new System.Threading.CancellationTokenSource();
        var token = _cts.Token;
        // Fire-and-forget: the caller never awaits the loop.
        _ = System.Threading.Tasks.Task.Run(() => LoopAsync(db, token));
    }

    private static async System.Threading.Tasks.Task LoopAsync(
        AppDb db, System.Threading.CancellationToken token)
    {
        try
        {
            await System.Threading.Tasks.Task.Delay(
                System.TimeSpan.FromSeconds(8), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // These three polls share one try block, so an exception in an earlier poll
                    // skips the later ones until the next pass.
                    await PurchaseOrderLink.PollOnceAsync(db).ConfigureAwait(false);
                    await PoSaleDraft.PollOnceAsync(db).ConfigureAwait(false);
                    await PoSaleDraft.PollOpenOrdersAsync(db).ConfigureAwait(false);
                }
                catch (System.Exception ex) when (BackgroundLoop.KeepGoing(ex, token))
                {
                    BackgroundLoop.Note(ex, "PoReply");
                }
                try
                {
                    await PoSaleInvite.CheckAsync(db).ConfigureAwait(false);
                }
                catch (System.Exception ex) when (BackgroundLoop.KeepGoing(ex, token))
                {
                    BackgroundLoop.Note(ex, "PoReply");
                }
                // Cancelling during either delay throws OperationCanceledException, which the
                // outer catch swallows to end the loop quietly.
                await System.Threading.Tasks.Task.Delay(
                    System.TimeSpan.FromSeconds(90), token).ConfigureAwait(false);
            }
        }
        catch (System.OperationCanceledException) { }
    }
}
