/*
 * Checks the receipt network once a minute and shows a tray balloon when the received or sent side
 * differs from its cached copy. Clicking the balloon opens ReceiptNetworkForm for the side that
 * changed last. Polling only starts when ReceiptNetwork.Released is set.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

sealed class ReceiptNetworkNotifications : IDisposable
{
    readonly Form _owner;
    readonly AppDb _db;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    readonly NotifyIcon _tray = new() { Icon = SystemIcons.Information, Text = "바로장부 거래 연결", Visible = false };
    /// <summary>
    /// _busy keeps ticks from overlapping while a poll awaits the network; _lastSender is true when
    /// the sent side raised the latest balloon.
    /// </summary>
    bool _busy, _disposed, _lastSender;

    internal ReceiptNetworkNotifications(Form owner, AppDb db)
    {
        _owner = owner;
        _db = db;
        _tray.BalloonTipClicked += (_, _) =>
        {
            if (!_disposed) new ReceiptNetworkForm(db, _lastSender).Show(owner);
        };
        _timer.Tick += async (_, _) => await Poll();
        if (ReceiptNetwork.Released) _timer.Start();
    }

    /// <summary>
    /// Joins id:state for each document and n:id for each notice, so document 7 in state sent plus
    /// notice 3 gives "7:sent|n:3"; a state change or an added or removed item changes the string.
    /// </summary>
    static string Fingerprint(JsonObject data) => string.Join("|", (data["documents"] as JsonArray ?? [])
        .OfType<JsonObject>().Select(x => x["id"] + ":" + x["state"])
        .Concat((data["notices"] as JsonArray ?? []).OfType<JsonObject>().Select(x => "n:" + x["id"])));

    async Task Poll()
    {
        if (_busy || _disposed || _db.GetSetting("receipt.consent") != "receipt-network-2026-10-v1") return;
        _busy = true;
        try
        {
            foreach (var sender in new[] { false, true })
            {
                if (sender ? _db.GetSetting("receipt.sent").Length == 0 : !ReceiptNetwork.HasReceiver(_db)) continue;
                var before = Fingerprint(ReceiptNetwork.Cached(_db, sender));
                var fresh = await ReceiptNetwork.Refresh(_db, sender);
                if (!sender) await ReceiptNetwork.CompleteReceived(_db, fresh);
                // Dispose may run during the awaits above, and by then the tray no longer exists.
                if (_disposed) return;
                if (before == Fingerprint(fresh)) continue;
                _lastSender = sender;
                _tray.Visible = true;
                _tray.ShowBalloonTip(10_000, sender ? "거래처 검수 상태가 바뀌었습니다" : "거래처에서 새 소식이 도착했습니다", "눌러서 명세서·검수 결과·거래처 공지를 확인하세요.", ToolTipIcon.Info);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException or JsonException or Microsoft.Data.Sqlite.SqliteException)
        {
        }
        finally { _busy = false; }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer.Dispose();
        _tray.Dispose();
    }
}
