namespace JalvaTec;

/// <summary>
/// 알람 설정 — 알람 목록과 고른 알람의 시각·요일·이름·소리·다시 알림·켜기를 고친다.
/// 저장하면 DeskAlarms가 파일에 쓰고 Changed로 시계들이 다시 읽는다.
/// </summary>
internal sealed class DeskAlarmSettingsForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 11f) };
    private readonly NumericUpDown _hour = new() { Minimum = 0, Maximum = 23, Width = 60, Name = "AlarmHour" };
    private readonly NumericUpDown _minute = new() { Minimum = 0, Maximum = 59, Width = 60, Name = "AlarmMinute" };
    private readonly DeskDayToggle[] _days = Enumerable.Range(0, 7).Select(d => new DeskDayToggle(d) { Size = new Size(34, 34), Margin = new Padding(2) }).ToArray();
    private readonly TextBox _label = new() { Width = 220, MaxLength = 40, Name = "AlarmLabel" };
    private readonly ComboBox _sound = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly NumericUpDown _snooze = new() { Minimum = 1, Maximum = 60, Width = 60, Value = 5 };
    private readonly DeskSwitch _enabled = new() { Caption = "켜기", ShowText = false, BackColor = Color.White };
    private readonly Label _daysText = new() { AutoSize = true, ForeColor = DeskArt.Sub, Padding = new Padding(0, 8, 0, 0) };
    private List<DeskAlarm> _alarms = [];
    private string _editingId = "";
    private readonly string[] _sounds;

    internal DeskAlarmSettingsForm(AppDb db, DeskAlarm? selected)
    {
        _db = db;
        Text = "알람 설정";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(640, 460);
        MinimumSize = new Size(560, 420);
        Font = new Font("맑은 고딕", 10f);
        BackColor = Color.White;
        MinimizeBox = false;
        MaximizeBox = false;

        _sounds = DeskAlarms.AvailableSounds();
        _sound.Items.AddRange(_sounds.Select(s => (object)DeskAlarms.SoundLabel(s)).ToArray());
        _enabled.FitCaption();
        foreach (var day in _days) day.Click += (_, _) => ShowDaysText();

        var listCard = new DeskCardPanel { Dock = DockStyle.Left, Width = 220, Padding = new Padding(10) };
        listCard.Controls.Add(_list);
        _list.SelectedIndexChanged += (_, _) => { if (_list.SelectedIndex >= 0) Fill(_alarms[_list.SelectedIndex]); };

        var editor = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(18, 8, 8, 8), AutoScroll = true };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control control)
        {
            int i = editor.RowCount++;
            editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            editor.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 8, 0, 0), ForeColor = DeskArt.Ink }, 0, i);
            editor.Controls.Add(control, 1, i);
        }
        var time = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        time.Controls.AddRange([_hour, new Label { Text = "시", AutoSize = true, Padding = new Padding(0, 6, 6, 0) }, _minute, new Label { Text = "분", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }]);
        var days = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        // Monday first, Sunday last, as DaysText reads them.
        days.Controls.AddRange(Enumerable.Range(1, 7).Select(i => (Control)_days[i % 7]).ToArray());
        var snooze = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        snooze.Controls.AddRange([_snooze, new Label { Text = "분 뒤", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }]);
        Row("시각", time);
        Row("요일", days);
        Row("", _daysText);
        Row("이름", _label);
        Row("소리", _sound);
        Row("다시 알림", snooze);
        Row("", _enabled);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 8) };
        var close = DeskButtons.Make("닫기");
        close.Size = new Size(80, 34);
        close.DialogResult = DialogResult.Cancel;
        var save = DeskButtons.Make("저장", primary: true);
        save.Name = "AlarmSave";
        save.Size = new Size(80, 34);
        var delete = DeskButtons.Make("삭제");
        delete.Size = new Size(80, 34);
        var add = DeskButtons.Make("새 알람");
        add.Size = new Size(92, 34);
        save.Click += (_, _) => SaveCurrent();
        delete.Click += (_, _) => DeleteCurrent();
        add.Click += (_, _) => Fill(new DeskAlarm(Guid.NewGuid().ToString("N"), 9, 0, DeskAlarms.Weekdays, "알람", _sounds[0], 5, true));
        buttons.Controls.AddRange([close, save, delete, add]);

        Controls.Add(editor);
        Controls.Add(listCard);
        Controls.Add(buttons);
        CancelButton = close;

        Reload(selected?.Id);
    }

    private void Reload(string? selectId)
    {
        _alarms = DeskAlarms.Load(_db);
        _list.Items.Clear();
        foreach (var a in _alarms)
            _list.Items.Add($"{a.Hour:00}:{a.Minute:00}  {a.Label}  · {DeskAlarms.DaysText(a.Days)}{(a.Enabled ? "" : " (꺼짐)")}");
        int index = Math.Max(0, _alarms.FindIndex(a => a.Id == selectId));
        if (_alarms.Count > 0) _list.SelectedIndex = index;
    }

    private void Fill(DeskAlarm a)
    {
        _editingId = a.Id;
        _hour.Value = a.Hour;
        _minute.Value = a.Minute;
        foreach (var day in _days) day.Checked = (a.Days & (1 << day.Day)) != 0;
        _label.Text = a.Label;
        int sound = Array.IndexOf(_sounds, a.Sound);
        _sound.SelectedIndex = sound >= 0 ? sound : 0;
        _snooze.Value = Math.Clamp(a.SnoozeMinutes, 1, 60);
        _enabled.Checked = a.Enabled;
        ShowDaysText();
    }

    private int DaysValue() => _days.Where(d => d.Checked).Aggregate(0, (acc, d) => acc | (1 << d.Day));

    private void ShowDaysText() => _daysText.Text = DeskAlarms.DaysText(DaysValue()) + (DaysValue() == 0 ? " 울리고 꺼집니다" : " 울립니다");

    private void SaveCurrent()
    {
        if (_editingId.Length == 0) return;
        var label = _label.Text.Trim().Length > 0 ? _label.Text.Trim() : "알람";
        var alarm = new DeskAlarm(_editingId, (int)_hour.Value, (int)_minute.Value, DaysValue(), label,
            _sounds[Math.Max(0, _sound.SelectedIndex)], (int)_snooze.Value, _enabled.Checked);
        try { DeskAlarms.Save(_db, alarm); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "알람을 저장하지 못했습니다. " + ex.Message, "알람 설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Reload(alarm.Id);
    }

    private void DeleteCurrent()
    {
        if (_list.SelectedIndex < 0) return;
        var alarm = _alarms[_list.SelectedIndex];
        if (MessageBox.Show(this, $"'{alarm.Label}' 알람을 지울까요?", "알람 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try { DeskAlarms.Delete(_db, alarm.Id); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "알람을 지우지 못했습니다. " + ex.Message, "알람 설정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Reload(null);
    }
}
