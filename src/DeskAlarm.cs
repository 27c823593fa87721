/*
 * Keeps morning alarms in a local JSON file and runs in-memory countdown timers, ringing both
 * through one window while the app runs. DeskAlarms is the stateless side: it loads and rewrites
 * the whole alarm list, turns a day bitmask into text, and finds due and upcoming times.
 * DeskAlarmClock polls every second. It fires finished timers, snoozed alarms and alarms due this
 * minute. Each ring shows a tray balloon and then a DeskAlarmRingForm, and rings that arrive while
 * one window is open wait in a queue until it closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>아침 알람과 서랍 타이머. 알람은 로컬 JSON 파일에 저장하고 타이머는 켜진 동안만 메모리에 둔다.</summary>
internal sealed record DeskAlarm(string Id, int Hour, int Minute, int Days, string Label, string Sound, int SnoozeMinutes, bool Enabled);

internal static class DeskAlarms
{
    internal const string Key = "desk.alarms.v1";
    /// <summary>
    /// Day masks use bit n for DayOfWeek n, with Sunday as bit 0. So 62 sets bits 1–5, Monday
    /// through Friday, 127 sets every day, and 0 means a one-shot alarm.
    /// </summary>
    internal const int Weekdays = 62;
    internal static event Action? Changed;
    internal static string? FileForTest;
    internal static readonly string[] Sounds =
    [
        "Alarm01.wav","Alarm02.wav","Alarm03.wav","Alarm04.wav","Alarm05.wav",
        "Alarm06.wav","Alarm07.wav","Alarm08.wav","Alarm09.wav","Alarm10.wav",
        "Ring01.wav","Ring02.wav","Ring03.wav","Ring04.wav","Ring05.wav",
        "Ring06.wav","Ring07.wav","Ring08.wav","Ring09.wav","Ring10.wav"
    ];
    /// <summary>
    /// The default alarm starts disabled, so it never rings until the user turns it on.
    /// </summary>
    internal static DeskAlarm Default() => new("default", 9, 0, Weekdays, "업무 시작", "Alarm01.wav", 5, false);
    private static string FilePath => FileForTest ?? Path.Combine(AppPaths.LocalDir, "desk_alarms.json");

    internal static List<DeskAlarm> Load(AppDb db)
    {
        try
        {
            // A missing or unreadable file never throws. It gives a one-item list holding the
            // default alarm.
            if (!File.Exists(FilePath)) return [Default()];
            return JsonSerializer.Deserialize<List<DeskAlarm>>(File.ReadAllText(FilePath)) ?? [Default()];
        }
        catch (Exception ex) when (ex is JsonException or System.IO.IOException or UnauthorizedAccessException) { return [Default()]; }
    }

    internal static void SaveAll(AppDb db, IEnumerable<DeskAlarm> items)
    {
        var directory = Path.GetDirectoryName(FilePath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        // The new list goes to a side file first and then replaces the real one, so an interrupted
        // write leaves the previous list in place.
        var tempPath = FilePath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(items.ToList()));
        File.Move(tempPath, FilePath, overwrite: true);
        // Listeners hear about the change only after the file has been replaced.
        Changed?.Invoke();
    }

    /// <summary>
    /// Works as an upsert by Id. It reloads the whole file and drops any alarm with the same Id
    /// before adding. It then sorts by minute of day, so 07:30 sorts by 450.
    /// </summary>
    internal static void Save(AppDb db, DeskAlarm a)
    {
        var all = Load(db);
        all.RemoveAll(x => x.Id == a.Id);
        all.Add(a);
        SaveAll(db, all.OrderBy(x => x.Hour * 60 + x.Minute));
    }

    internal static void Delete(AppDb db, string id)
    {
        var all = Load(db);
        all.RemoveAll(x => x.Id == id);
        SaveAll(db, all);
    }

    internal static string DaysText(int days)
    {
        if (days == 0) return "한 번";
        if (days == 127) return "매일";
        if (days == Weekdays) return "평일";
        if (days == 0b1000001) return "주말";
        // Other masks list their days Monday first and Sunday last, because i % 7 maps 7 to 0. A
        // mask of 6 (bits 1 and 2) gives "월 · 화".
        return string.Join(" · ", Enumerable.Range(1, 7)
            .Select(i => i % 7).Where(i => (days & (1 << i)) != 0)
            .Select(i => "일월화수목금토"[i].ToString()));
    }

    /// <summary>
    /// Matches on hour and minute only, so a caller polling every second sees the same alarm as due
    /// for a whole minute.
    /// </summary>
    internal static bool DueAt(DeskAlarm a, DateTime now) =>
        a.Enabled && a.Hour == now.Hour && a.Minute == now.Minute
        && (a.Days == 0 || (a.Days & (1 << (int)now.DayOfWeek)) != 0);

    internal static (DeskAlarm Alarm, DateTime At)? Next(IEnumerable<DeskAlarm> alarms, DateTime now)
    {
        (DeskAlarm Alarm, DateTime At)? best = null;
        foreach (var a in alarms.Where(x => x.Enabled))
            for (var d = 0; d < 8; d++)
            {
                var at = now.Date.AddDays(d).AddHours(a.Hour).AddMinutes(a.Minute);
                // Skips slots that are not strictly after now and, for repeating alarms, days
                // whose bit is clear. A one-shot alarm accepts the first future slot.
                if (at <= now || (a.Days != 0 && (a.Days & (1 << (int)at.DayOfWeek)) == 0)) continue;
                if (best == null || at < best.Value.At) best = (a, at);
                // The first valid slot is this alarm's earliest, so later days need no check.
                break;
            }
        return best;
    }

    internal static string WhenText(DateTime at, DateTime now) =>
        at.Date == now.Date ? $"오늘 {at:HH:mm}" : at.Date == now.Date.AddDays(1) ? $"내일 {at:HH:mm}" : $"{at:M/d(ddd)} {at:HH:mm}";

    internal static string SoundPath(string sound)
    {
        // Only the file name is kept, so any directory part is ignored and the lookup stays in the
        // Windows Media folder.
        var name = Path.GetFileName(sound ?? "");
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", name.Length > 0 ? name : "Alarm01.wav");
        // An empty string means the sound file is not installed.
        return File.Exists(path) ? path : "";
    }

    internal static string[] AvailableSounds()
    {
        var result = Sounds.Where(s => SoundPath(s).Length > 0).ToArray();
        // If none of the listed sounds exist, the full list is returned anyway, so a picker never
        // comes up empty.
        return result.Length > 0 ? result : Sounds;
    }

    internal static string SoundLabel(string sound)
    {
        var stem = Path.GetFileNameWithoutExtension(sound ?? "");
        // "Alarm03.wav" becomes "윈도우 알람 03".
        if (stem.StartsWith("Alarm", StringComparison.Ordinal)) return "윈도우 알람 " + stem[5..];
        if (stem.StartsWith("Ring", StringComparison.Ordinal)) return "윈도우 벨소리 " + stem[4..];
        return stem;
    }
}

/// <summary>앱 위에 겹치는 서랍 타이머. 시간이 다 되면 알람과 같은 방식으로 알린다.</summary>
internal sealed record DeskTimer(string Id, string Label, DateTime EndsAt, TimeSpan Length, TimeSpan? PausedLeft = null)
{ internal TimeSpan Left(DateTime now) => PausedLeft ?? (EndsAt > now ? EndsAt - now : TimeSpan.Zero); }

/// <summary>앱이 실행 중일 때 알람/타이머를 판단하고 전용 창을 띄우는 스케줄러.</summary>
internal sealed class DeskAlarmClock : IDisposable
{
    private readonly AppDb _db;
    private readonly Form _owner;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 1000 };
    private readonly NotifyIcon _tray = new() { Icon = SystemIcons.Information, Text = "바로장부 알람", Visible = false };
    private readonly List<DeskTimer> _timers = [];
    /// <summary>
    /// Snoozed alarms with the time each should ring again.
    /// </summary>
    private readonly List<(DeskAlarm alarm, DateTime at)> _snoozed = [];
    private readonly Queue<DeskRing> _waiting = new();
    private string _lastMinuteKey = "";
    /// <summary>
    /// Holds alarm Id plus minute key for every alarm already rung, so one alarm rings at most once
    /// per minute.
    /// </summary>
    private readonly HashSet<string> _fired = new();
    private DeskAlarmRingForm? _ring;
    /// <summary>
    /// Set by the newest constructed clock. It is cleared on dispose only if it still points to
    /// that clock.
    /// </summary>
    internal static DeskAlarmClock? Instance { get; private set; }
    internal static event Action? Tick;
    internal static Action<string>? RingForTest;
    internal IReadOnlyList<DeskTimer> Timers => _timers;
    internal bool Ringing => _ring != null;

    internal DeskAlarmClock(Form owner, AppDb db)
    {
        _owner = owner; _db = db; Instance = this;
        _timer.Tick += (_, _) => OnTick(DateTime.Now);
        _timer.Start();
    }

    internal DeskTimer StartTimer(TimeSpan length, string label)
    {
        // With a blank label the name comes from the length, so 90 seconds gives "1분 30초 타이머".
        var timer = new DeskTimer(Guid.NewGuid().ToString("N"), label.Trim().Length > 0 ? label.Trim() : LengthText(length) + " 타이머", DateTime.Now.Add(length), length);
        _timers.Add(timer); Tick?.Invoke(); return timer;
    }

    /// <summary>
    /// Hours fold into minutes, so 90 minutes gives "90분" and 45 seconds gives "45초".
    /// </summary>
    internal static string LengthText(TimeSpan t) => t.Seconds == 0 && t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}분" : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes}분 {t.Seconds}초" : $"{t.Seconds}초";
    internal void CancelTimer(string id) { _timers.RemoveAll(x => x.Id == id); Tick?.Invoke(); }
    internal void PauseTimer(string id, DateTime now)
    {
        var i = _timers.FindIndex(x => x.Id == id);
        // Pausing freezes the remaining time. Pausing an already paused timer changes nothing.
        if (i >= 0 && _timers[i].PausedLeft == null) _timers[i] = _timers[i] with { PausedLeft = _timers[i].Left(now) };
        Tick?.Invoke();
    }
    internal void ResumeTimer(string id, DateTime now)
    {
        var i = _timers.FindIndex(x => x.Id == id);
        // Resuming sets a new end time from now plus the frozen remainder, so time spent paused is
        // not counted.
        if (i >= 0 && _timers[i].PausedLeft is { } left) _timers[i] = _timers[i] with { EndsAt = now + left, PausedLeft = null };
        Tick?.Invoke();
    }

    /// <summary>타이머 시험을 위해 시간을 외부에서 주입할 수 있다.</summary>
    internal void OnTick(DateTime now)
    {
        try
        {
            // Works on a snapshot because finished timers are removed from the list inside the
            // loop.
            foreach (var timer in _timers.Where(x => x.PausedLeft == null && x.EndsAt <= now).ToList())
            {
                _timers.Remove(timer);
                Ring(new DeskRing("타이머", timer.Label + " 종료", "설정한 " + LengthText(timer.Length) + "이 지났습니다"
                    , "00:00", "Alarm02.wav", null, 0));
            }
            foreach (var s in _snoozed.Where(x => x.at <= now).ToList())
            {
                _snoozed.Remove(s);
                Ring(new DeskRing("알람", s.alarm.Label, "다시 알림 · 알람이 울리고 있습니다", $"{s.alarm.Hour:00}:{s.alarm.Minute:00}", s.alarm.Sound, s.alarm, s.alarm.SnoozeMinutes));
            }
            // Saved alarms are reloaded and checked only when the minute changes, not on every
            // one-second tick.
            var minuteKey = now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);
            if (minuteKey != _lastMinuteKey)
            {
                _lastMinuteKey = minuteKey;
                foreach (var a in DeskAlarms.Load(_db).Where(x => DeskAlarms.DueAt(x, now)))
                {
                    if (!_fired.Add(a.Id + "|" + minuteKey)) continue;
                    // A one-shot alarm is saved as disabled before it rings, so it does not come
                    // back next day.
                    if (a.Days == 0) DeskAlarms.Save(_db, a with { Enabled = false });
                    Ring(new DeskRing("알람", a.Label, "알람이 울리고 있습니다", $"{a.Hour:00}:{a.Minute:00}", a.Sound, a, a.SnoozeMinutes));
                }
            }
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException or System.IO.IOException) { }
        // Listeners are refreshed on every tick, even when a file or database error was swallowed
        // above.
        Tick?.Invoke();
    }

    private void Ring(DeskRing ring)
    {
        // When the test hook is set, it receives only the kind and name, and no tray or window is
        // touched.
        if (RingForTest is { } direct) { direct(ring.Kind + " " + ring.Name); return; }
        if (_owner.IsDisposed) return;
        try
        {
            _tray.Visible = true;
            _tray.ShowBalloonTip(8000, "바로장부 " + ring.Kind, ring.Kind == "알람" ? ring.Name + " · " + ring.Time : ring.Hint, ToolTipIcon.Info);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // Only one ring window is open at a time. Others queue up and are shown one by one as each
        // window closes.
        if (_ring != null) _waiting.Enqueue(ring); else Show(ring);
    }

    private void Show(DeskRing ring)
    {
        _ring = new DeskAlarmRingForm(ring);
        _ring.Snoozed += minutes =>
        {
            // Snoozing an alarm schedules it again. Snoozing a timer starts a new timer named
            // without the " 종료" suffix.
            if (ring.Alarm != null) _snoozed.Add((ring.Alarm, DateTime.Now.AddMinutes(minutes)));
            else StartTimer(TimeSpan.FromMinutes(minutes), ring.Name.Replace(" 종료", ""));
        };
        _ring.FormClosed += (_, _) => { _ring = null; if (_waiting.Count > 0 && !_owner.IsDisposed) Show(_waiting.Dequeue()); Tick?.Invoke(); };
        _ring.Show();
        Tick?.Invoke();
    }

    public void Dispose()
    {
        // Stopping the poll timer first keeps any further ticks from ringing. The queue is cleared
        // before closing the open window, so closing it shows nothing more.
        _timer.Dispose(); _tray.Dispose(); _waiting.Clear(); _ring?.Close();
        if (Instance == this) Instance = null;
    }
}
