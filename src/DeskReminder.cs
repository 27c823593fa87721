/*
 * Polls every 30 seconds for calendar reminders that have come due, shows them in one tray
 * balloon, and records each shown occurrence in settings so it is announced once. Due does only
 * the time check, while Check filters out occurrences already seen and handles display and
 * marking.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>탁상달력 일정 알림. 앱이 열려 있는 동안 30초마다 예정된 일정을 확인합니다.</summary>
sealed class DeskReminder : IDisposable
{
    readonly AppDb _db;
    readonly Form _owner;
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 30000 };
    readonly NotifyIcon _tray = new()
    {
        Icon = SystemIcons.Information,
        Text = "바로장부 일정 알림",
        Visible = false
    };
    bool _open;

    internal DeskReminder(Form owner, AppDb db)
    {
        _owner = owner;
        _db = db;
        _timer.Tick += (_, _) => Check();
        _timer.Start();
        _tray.BalloonTipClicked += (_, _) => DeskCalendarForm.OpenOrFocus(db, DateTime.Today, null);
    }

    /// <summary>
    /// Looks at occurrences yesterday, today and tomorrow; one is due once its reminder time has
    /// passed and it is at most 24 hours old, so a 10:00 event with a 15-minute reminder is due
    /// from 09:45 until 10:00 the next day.
    /// </summary>
    internal static IEnumerable<(DeskEvent Entry, DateTime Time)> Due(IEnumerable<DeskEvent> entries, DateTime now)
    {
        foreach (var entry in entries.Where(x => x.ReminderMinutes >= 0))
            for (int offset = -1; offset <= 1; offset++)
            {
                var at = DeskSchedule.Occurrence(entry, now.Date.AddDays(offset));
                if (at is not null && at.Value.AddMinutes(-entry.ReminderMinutes) <= now && at.Value >= now.AddHours(-24))
                    yield return (entry, at.Value);
            }
    }

    void Check()
    {
        // _open keeps a second check from starting while one is in progress.
        if (_open || _owner.IsDisposed) return;
        try
        {
            var now = DateTime.Now;
            var due = Due(DeskSchedule.Load(_db), now).Where(item =>
                _db.GetSetting($"desk.calendar.seen.{item.Entry.Id}.{item.Time:yyyyMMddHHmm}", "") != "1").ToArray();
            if (due.Length == 0) return;
            _open = true;
            _tray.Visible = true;
            _tray.ShowBalloonTip(10000, "탁상달력 일정",
                string.Join("\n", due.Take(5).Select(x => $"{x.Time:M/d HH:mm} {x.Entry.Title}")) +
                (due.Length > 5 ? $"\n외 {due.Length - 5}개" : ""), ToolTipIcon.Info);
            // Occurrences are marked after the balloon is shown, keyed by event Id and occurrence
            // minute, so a later occurrence of the same event is still announced.
            foreach (var item in due) _db.SaveSetting($"desk.calendar.seen.{item.Entry.Id}.{item.Time:yyyyMMddHHmm}", "1");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
        }
        finally { _open = false; }
    }

    public void Dispose()
    {
        _timer.Dispose();
        _tray.Dispose();
    }
}
