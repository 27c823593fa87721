/*
 * Polls group-buy invites in the background and turns each new one into an inbox item. Start runs
 * LoopAsync once per process. The loop waits 20 seconds, then checks every 60 seconds and polls
 * only while the receive setting is "1". PollOnceAsync skips invites whose file id is already
 * stored, saves the rest as waiting purchase items with InboxMemo's text, and returns how many it
 * added.
 */
namespace JalvaTec;

// 공동구매 초대를 받아 수신함에 띄운다. 항목은 FileId 'gb:<campaign_id>'로 만들어
// 같은 초대를 두 번 올리지 않는다.
internal static class GroupBuyInbox
{
    /// <summary>
    /// This is set on the first Start and never cleared, so later calls do nothing.
    /// </summary>
    static System.Threading.CancellationTokenSource? _cts;

    public static void Start(AppDb db)
    {
        if (_cts is not null) return;
        var cts = new System.Threading.CancellationTokenSource(); _cts = cts;
        _ = System.Threading.Tasks.Task.Run(() => LoopAsync(db, cts.Token));
    }

    static async System.Threading.Tasks.Task LoopAsync(AppDb db, System.Threading.CancellationToken token)
    {
        try
        {
            // Cancelling the token during either delay throws OperationCanceledException, which
            // the outer catch swallows to end the loop.
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(20), token).ConfigureAwait(false);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // 설정에서 [수신 사용]을 끄면 불러오기도 멈춘다.
                    if (db.GetSetting("xdoc.receive_enabled", "") == "1")
                        await PollOnceAsync(db).ConfigureAwait(false);
                }
                catch (System.Exception ex) when (BackgroundLoop.KeepGoing(ex, token))
                {
                    // An exception that KeepGoing rejects leaves the loop and faults the task.
                    BackgroundLoop.Note(ex, "GroupBuy");
                }
                await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(60), token).ConfigureAwait(false);
            }
        }
        catch (System.OperationCanceledException) { }
    }

    public static async System.Threading.Tasks.Task<int> PollOnceAsync(AppDb db)
    {
        var invites = await GroupBuy.InvitesAsync(db).ConfigureAwait(false);
        int n = 0;
        foreach (var inv in invites)
        {
            string fid = "gb:" + inv.CampaignId;
            if (db.HasTelegramInboxFile(fid)) continue;
            db.SaveTelegramInboxItem(new TelegramInboxItem(0, System.DateTime.Now,
                inv.Organizer + (inv.Verified ? "✔" : ""), fid, "대기", "", InboxMemo(inv),
                "purchase", "groupbuy"));
            n++;
        }
        if (n > 0) InboxEvents.Raise();
        return n;
    }

    public static string InboxMemo(GbInvite inv)
        => $"🛒 공동구매 · {inv.Organizer}{(inv.Verified ? "✔" : "")}: {inv.Title}, 마감 {GroupBuy.DeadlineText(inv.Deadline)}";
}
