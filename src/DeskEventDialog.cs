/*
 * Modal form that edits one calendar event and, once every save check passes, builds a new
 * DeskEvent in Value and closes with OK. The solar date and the lunar fields are kept in step in
 * both directions: Sync copies the picker date into the lunar numbers, and LunarChanged converts
 * the lunar numbers back into the picker. The syncing flag stops each of them from re-triggering
 * the other. Rows are appended in call order to a two-column table, with labels on the left and
 * stretched inputs on the right.
 */
namespace JalvaTec;

/// <summary>일정 추가·편집. 날짜와 시각, 반복, 음력 생일, 미리 알림을 적습니다.</summary>
sealed class DeskEventDialog : FitDialogForm
{
    /// <summary>
    /// Set only by the save button after all checks pass, so it is meaningful only when
    /// DialogResult is OK.
    /// </summary>
    internal DeskEvent Value { get; private set; }

    internal DeskEventDialog(DeskEvent? existing, DateTime day)
    {
        Text = existing is null ? "일정 추가" : "일정 편집 (반복 전체)";
        ClientSize = new(620, 790);
        MinimumSize = new(550, 620);
        StartPosition = FormStartPosition.CenterParent;
        Font = new("맑은 고딕", 10);
        BackColor = Color.FromArgb(237, 240, 244);
        MinimizeBox = false;
        MaximizeBox = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new(22), BackColor = Color.White, AutoScroll = true };
        layout.ColumnStyles.Add(new(SizeType.Absolute, 95));
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Each call appends one fixed-height row, so the order of the Row calls below is the
        // on-screen order.
        void Row(string label, Control control, int height)
        {
            int i = layout.RowCount++;
            layout.RowStyles.Add(new(SizeType.Absolute, height));
            layout.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new(0, 5, 0, 0) }, 0, i);
            control.Dock = DockStyle.Fill;
            layout.Controls.Add(control, 1, i);
        }

        var title = new TextBox { Name = "EventTitle", Text = existing?.Title ?? "", MaxLength = 100, PlaceholderText = "어떤 일정인가요?", BorderStyle = BorderStyle.Fixed3D };
        var time = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", Value = existing?.Start ?? day.Date.AddHours(9) };
        var repeat = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        repeat.Items.AddRange(["없음", "매일", "매주", "매월", "매년"]);
        repeat.SelectedItem = existing?.Repeat ?? "없음";
        // Without an existing end date the checkbox starts off and the date defaults to one year
        // after the given day; an unchecked box saves no end date.
        var until = new DateTimePicker { Format = DateTimePickerFormat.Short, Value = existing?.Until ?? day.AddYears(1), ShowCheckBox = true, Checked = existing?.Until is not null };
        var reminder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        reminder.Items.AddRange(["알림 없음", "정각", "5분 전", "15분 전", "30분 전", "1시간 전", "하루 전"]);
        // Parallel to the reminder items by index; -1 means no reminder, and DeskReminder skips
        // entries with a negative value.
        int[] minutes = [-1, 0, 5, 15, 30, 60, 1440];
        // An unknown stored value gives IndexOf -1, which Math.Max turns into index 0, no
        // reminder; a stored 15 selects 15분 전 at index 3.
        reminder.SelectedIndex = Math.Max(0, Array.IndexOf(minutes, existing?.ReminderMinutes ?? -1));
        var memo = new TextBox { Name = "EventMemo", BorderStyle = BorderStyle.None, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = existing?.Memo ?? "", MaxLength = 4000 };

        var lunar = new CheckBox { Name = "LunarBirthday", Text = "음력 날짜로 매년 반복", AutoSize = true, Checked = existing?.IsLunar ?? false };
        var ly = new NumericUpDown { Name = "LunarYear", Minimum = 918, Maximum = 2050, Width = 72 };
        var lm = new NumericUpDown { Name = "LunarMonth", Minimum = 1, Maximum = 12, Width = 47 };
        var ld = new NumericUpDown { Name = "LunarDay", Minimum = 1, Maximum = 30, Width = 47 };
        var leap = new CheckBox { Text = "윤달", AutoSize = true };
        var lunarFields = new FlowLayoutPanel { AutoSize = true, WrapContents = true };
        lunarFields.Controls.AddRange([ly, new Label { Text = "년", AutoSize = true }, lm,
            new Label { Text = "월", AutoSize = true }, ld,
            new Label { Text = "일", AutoSize = true }, leap]);
        var lunarStatus = new Label { AutoSize = true, ForeColor = Color.FromArgb(47, 78, 110) };
        // syncing is true while Sync writes the lunar fields, so their ValueChanged handlers do
        // not convert back; validLunar is checked first on save.
        bool syncing = false;
        bool validLunar = true;
        void Sync()
        {
            syncing = true;
            var lunarDate = DeskSchedule.LunarParts(time.Value);
            // When the date has no lunar conversion, the numeric fields keep their previous values
            // and only the status text reports it.
            if (lunarDate is not null)
            {
                ly.Value = lunarDate.Value.Item1;
                lm.Value = lunarDate.Value.Item2;
                ld.Value = lunarDate.Value.Item3;
                leap.Checked = lunarDate.Value.Item4;
            }
            lunarFields.Enabled = lunar.Checked;
            repeat.Enabled = !lunar.Checked;
            // Lunar events always repeat yearly, so the repeat box is forced to 매년 and locked.
            if (lunar.Checked) repeat.SelectedItem = "매년";
            validLunar = !lunar.Checked || lunarDate is not null;
            lunarStatus.Text = lunar.Checked
                ? lunarDate is null ? "이 날짜는 음력 지원 범위 밖입니다." : $"양력 {time.Value:yyyy-MM-dd} · 음력 {lunarDate.Value.Item2}월 {lunarDate.Value.Item3}일"
                : "음력 생일은 체크한 뒤 아래 음력 날짜를 입력하세요.";
            syncing = false;
        }
        void LunarChanged()
        {
            if (syncing || !lunar.Checked) return;
            try
            {
                // The lunar date is converted and the picker's time of day is added back, keeping
                // the chosen hour; setting time.Value also runs Sync through the time handler.
                time.Value = DeskSchedule.FromLunar((int)ly.Value, (int)lm.Value, (int)ld.Value, leap.Checked).Add(time.Value.TimeOfDay);
                validLunar = true;
                Sync();
            }
            catch (ArgumentException)
            {
                // An ArgumentException from the conversion leaves the picker unchanged and blocks
                // saving until the fields form a valid date.
                validLunar = false;
                lunarStatus.Text = "해당 연도에 없는 음력 날짜입니다. 날짜·윤달을 확인하세요.";
            }
        }
        ly.ValueChanged += (_, _) => LunarChanged();
        lm.ValueChanged += (_, _) => LunarChanged();
        ld.ValueChanged += (_, _) => LunarChanged();
        leap.CheckedChanged += (_, _) => LunarChanged();
        time.ValueChanged += (_, _) => { if (!syncing) Sync(); };
        lunar.CheckedChanged += (_, _) => Sync();
        // The first call fills the lunar fields and the status text from the starting date before
        // the form is shown.
        Sync();

        var memoBox = new Panel { BorderStyle = BorderStyle.Fixed3D, Padding = new(10), BackColor = Color.White };
        memo.Dock = DockStyle.Fill;
        memoBox.Controls.Add(memo);
        Row("제목", title, 44);
        Row("양력·시각", time, 44);
        Row("음력 생일", lunar, 32);
        Row("음력 날짜", lunarFields, 38);
        Row("", lunarStatus, 38);
        Row("반복", repeat, 40);
        Row("반복 종료", until, 40);
        Row("알림", reminder, 40);
        Row("메모", memoBox, 136);
        Row("안내", new Label
        {
            Text = "없는 날짜·윤달은 건너뜁니다. 음력 윤달 생일은 같은 윤달에만 표시합니다.\n앱을 켜 둔 동안 알림이 울립니다.",
            AutoSize = true
        }, 60);
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        var save = UiHelpers.PrimaryButton("일정 저장");
        save.Name = "SaveEvent";
        var cancel = UiHelpers.SoftButton("취소"); cancel.DialogResult = DialogResult.Cancel;
        save.Click += (_, _) =>
        {
            if (!validLunar) { MessageBox.Show(this, "음력 날짜를 확인해 주세요."); return; }
            if (title.Text.Trim().Length == 0) { MessageBox.Show(this, "일정 제목을 입력해 주세요."); return; }
            // Only the dates are compared, so an end date on the start day is accepted.
            if (until.Checked && until.Value.Date < time.Value.Date) { MessageBox.Show(this, "반복 종료일은 시작일 이후로 정해 주세요."); return; }
            // Editing keeps the existing Id, while a new event gets a 32-digit hex Guid; seconds
            // are dropped from the start, and the end date is stored without a time.
            Value = new(existing?.Id ?? Guid.NewGuid().ToString("N"),
                new DateTime(time.Value.Year, time.Value.Month, time.Value.Day, time.Value.Hour, time.Value.Minute, 0),
                title.Text.Trim(), memo.Text.Trim(), minutes[reminder.SelectedIndex], repeat.Text,
                until.Checked ? until.Value.Date : null, lunar.Checked);
            DialogResult = DialogResult.OK;
        };
        buttons.Controls.Add(save); buttons.Controls.Add(cancel);
        Row("", buttons, 38);

        var frame = new Panel
        {
            Dock = DockStyle.Fill, Padding = new(2), BorderStyle = BorderStyle.Fixed3D,
            BackColor = Color.FromArgb(203, 210, 219)
        };
        frame.Controls.Add(layout);
        Padding = new(14);
        // Because it is added after the Fill frame, the Top-docked header is docked first and
        // takes the top strip, and the frame fills the rest.
        Controls.Add(frame);
        Controls.Add(new Label
        {
            Text = "나의 일정  ·  하루를 기록하세요",
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new(12, 10, 0, 0),
            Font = new("맑은 고딕", 13, FontStyle.Bold),
            ForeColor = Color.White,
            BackColor = Color.FromArgb(35, 48, 67)
        });
        // Enter runs the save checks, and Escape closes with Cancel through cancel.DialogResult.
        AcceptButton = save;
        CancelButton = cancel;
    }
}
