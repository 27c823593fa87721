using System.Media;

namespace JalvaTec;

/// <summary>
/// 울리는 알람·타이머 하나. Kind is "알람" or "타이머"; Alarm is null for a timer; SnoozeMinutes is the
/// alarm's snooze length (0 for a timer).
/// </summary>
internal sealed record DeskRing(string Kind, string Name, string Hint, string Time, string Sound, DeskAlarm? Alarm, int SnoozeMinutes);

/// <summary>알람이 울리는 창 — 맨 위에 떠서 소리를 되풀이하고, '다시 알림'이나 '끄기'로 닫는다.</summary>
internal sealed class DeskAlarmRingForm : Form
{
    private readonly SoundPlayer? _player;

    /// <summary>'다시 알림'을 눌렀을 때 — 몇 분 뒤에 다시 울릴지.</summary>
    internal event Action<int>? Snoozed;

    internal DeskAlarmRingForm(DeskRing ring)
    {
        Text = "바로장부 " + ring.Kind;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        ShowInTaskbar = true;
        BackColor = DeskArt.Graphite;
        ClientSize = new Size(380, 250);
        Font = new Font("맑은 고딕", 10.5f);
        KeyPreview = true;

        var time = new Label
        {
            Text = ring.Time, Dock = DockStyle.Top, Height = 78, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 36f, FontStyle.Bold), ForeColor = Color.White, UseMnemonic = false
        };
        var name = new Label
        {
            Text = ring.Name, Dock = DockStyle.Top, Height = 36, TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("맑은 고딕", 14f, FontStyle.Bold), ForeColor = Color.White, UseMnemonic = false, AutoEllipsis = true
        };
        var hint = new Label
        {
            Text = ring.Hint, Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = DeskArt.GraphiteSub, UseMnemonic = false, AutoEllipsis = true
        };
        // A timer has no snooze length of its own, so it offers one more minute.
        int minutes = ring.SnoozeMinutes > 0 ? ring.SnoozeMinutes : 1;
        var buttons = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 64, ColumnCount = 2, Padding = new Padding(18, 8, 18, 14) };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var snooze = DeskButtons.Make(ring.Alarm != null ? $"{minutes}분 뒤 다시" : $"{minutes}분 더");
        snooze.Name = "RingSnooze";
        snooze.Dock = DockStyle.Fill;
        snooze.Margin = new Padding(0, 0, 6, 0);
        var stop = DeskButtons.Make("끄기", primary: true);
        stop.Name = "RingStop";
        stop.Dock = DockStyle.Fill;
        stop.Margin = new Padding(6, 0, 0, 0);
        snooze.Click += (_, _) => { Snoozed?.Invoke(minutes); Close(); };
        stop.Click += (_, _) => Close();
        buttons.Controls.Add(snooze, 0, 0);
        buttons.Controls.Add(stop, 1, 0);
        Controls.Add(buttons);
        Controls.Add(hint);
        Controls.Add(name);
        Controls.Add(time);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

        // The sound loops until the window closes. Without the Windows sound file the system beep
        // is played once instead.
        var path = DeskAlarms.SoundPath(ring.Sound);
        if (path.Length > 0)
        {
            try { _player = new SoundPlayer(path); _player.PlayLooping(); }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or TimeoutException) { _player = null; }
        }
        else Shown += (_, _) => SystemSounds.Exclamation.Play();
        FormClosed += (_, _) => { _player?.Stop(); _player?.Dispose(); };
    }
}
