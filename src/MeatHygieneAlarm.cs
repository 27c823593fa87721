/*
 * Checks once a minute whether the daily hygiene checklist is overdue and, if so, alerts once per
 * day. Each timer tick reads the alarm time and last-notified date from settings and asks whether
 * today's hygiene log exists. The static ShouldNotify, ParseTime and Message methods hold the
 * decision and the message text, and TickAsync feeds them from the database. When an alert is due,
 * TickAsync records today's date, shows a tray balloon whose click runs the openHub callback, and
 * sends the same text by Telegram if a bot token and chat id are both set.
 */
using System.Globalization;
using System.Net;

namespace JalvaTec;

/// <summary>매일 시각이 지났는데 오늘 점검표가 없으면 한 번 알린다 (트레이 풍선 + chat_id 텔레그램).
///
/// <see cref="LanConfig.RunsSharedJobs"/>가 선 기기만, 하루 1번.</summary>
internal sealed class MeatHygieneAlarm : IDisposable
{
    internal const string TimeKey = "meat.hygiene_alarm";   // "" / "off" — 끔
    /// <summary>
    /// Holds the invariant-culture "yyyy-MM-dd" date of the last alert, which ShouldNotify compares
    /// with today to fire at most once a day.
    /// </summary>
    internal const string LastKey = "meat.hygiene_alarm.last";

    private readonly AppDb _db;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 60_000 };
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Information, Text = "바로장부 위생점검", Visible = false };
    /// <summary>
    /// Stops ticks from overlapping, since the awaited Telegram send can take longer than the
    /// 60-second interval.
    /// </summary>
    private bool _busy;
    private bool _disposed;

    internal MeatHygieneAlarm(AppDb db, Action openHub)
    {
        _db = db;
        _tray.BalloonTipClicked += (_, _) => { if (!_disposed) openHub(); };
        _timer.Tick += async (_, _) => await TickAsync();
        _timer.Start();
    }

    // ── 순수 부분 ─────────────────────────────────────────────────────────────
    /// <summary>"HH:MM" → TimeSpan. 잘못된 값·"off"·"" 는 null.</summary>
    internal static TimeSpan? ParseTime(string? text) =>
        TimeSpan.TryParseExact((text ?? "").Trim(), new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out var t)
        && t >= TimeSpan.Zero && t < TimeSpan.FromDays(1) ? t : null;

    /// <summary>지금 알림을 띄워야 하는가. <paramref name="runsSharedJobs"/>가 선 기기만,
    /// <paramref name="todayWritten"/>이 아직 거짓일 때만 (그러면 저장 즉시 멈춘다).</summary>
    internal static bool ShouldNotify(DateTime now, string setting, bool todayWritten,
        bool runsSharedJobs, string lastNotified)
    {
        if (!runsSharedJobs || todayWritten || ParseTime(setting) is not { } at) return false;
        // Example: with setting "09:30" and a last-notified value of yesterday, 10:02 returns
        // true; once LastKey holds today it stays false until the date changes.
        return now.TimeOfDay >= at && lastNotified != now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    internal static string Message(string phoneUrl) =>
        "오늘 위생점검이 아직 없습니다 — 가게 Wi-Fi에서 폰으로 " + (phoneUrl.Length > 0 ? phoneUrl : "[폰 연결이 꺼져 있음]") + " 또는 PC에서 작성";

    /// <summary>
    /// With no outside URL this falls back to the Wi-Fi-only message; otherwise the outside URL
    /// comes first and the shop Wi-Fi URL, if any, follows in parentheses.
    /// </summary>
    internal static string Message(string phoneUrl, string outsideUrl) =>
        outsideUrl.Length == 0
            ? Message(phoneUrl)
            : "오늘 위생점검이 아직 없습니다 — 밖에서도 연결된 폰으로 작성: " + outsideUrl +
              (phoneUrl.Length > 0 ? " (가게 Wi-Fi: " + phoneUrl + ")" : "") + " 또는 PC에서 작성";

    // ── 1분마다 조건 확인
    private async Task TickAsync()
    {
        if (_busy || _disposed) return;
        _busy = true;
        try
        {
            var now = DateTime.Now;
            var today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var setting = _db.GetSetting(TimeKey, "");
            // Off, blank or malformed times return here before the hygiene log is read.
            if (ParseTime(setting) is null) return;
            var todayWritten = _db.GetHygieneLog(today) is not null;
            if (!ShouldNotify(now, setting, todayWritten, LanConfig.RunsSharedJobs, _db.GetSetting(LastKey, ""))) return;
            // Saved before the balloon and the send, so a failure in either still counts as
            // today's alert and is not retried every minute.
            _db.SaveSetting(LastKey, today);

            var url = WebShareService.PhoneReachable ? WebShareService.BaseUrl().TrimEnd('/') + "/hygiene" : "";
            var outside = PhoneHygieneRemote.OutsideUrl(_db, now);
            _tray.Visible = true;
            _tray.ShowBalloonTip(15_000, "오늘 위생점검이 아직 없습니다",
                outside.Length > 0 ? "눌러서 축산물 관리를 엽니다. 폰(밖에서도)이나 PC에서 작성하세요."
                                    : "눌러서 축산물 관리를 엽니다. 폰(가게 Wi-Fi)이나 PC에서 작성하세요.",
                ToolTipIcon.Warning);
            // 봇 토큰과 chat_id 가 설정되어 있을 때만 텔레그램으로 보낸다
            if (_db.GetSetting("telegram.bot_token", "").Trim().Length > 0 &&
                _db.GetSetting("telegram.chat_id", "").Trim().Length > 0)
                await TelegramService.SendMessageAsync(_db, WebUtility.HtmlEncode(Message(url, outside)));
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or Microsoft.Data.Sqlite.SqliteException or HttpRequestException)
        { }
        finally { _busy = false; }
    }

    public void Dispose()
    {
        // Set first so a later balloon click does not open the hub and any pending tick returns at
        // once.
        _disposed = true;
        _timer.Dispose();
        _tray.Dispose();
    }
}
