/*
 * Builds the desk planner window: a month calendar control, a right-hand column with a clock card
 * and the selected day's entries and memo, a top bar of navigation and tool buttons, and a wrapped
 * footer. When the calendar reports a selected date, the title and the year and month boxes are
 * realigned under a `syncing` flag, and the entry list is rebuilt from `DeskSchedule` plus any tax
 * entries. Button and event handlers run through `Safe`, which turns a fixed set of exception
 * types into a warning box. A static field holds the open window, so `OpenOrFocus` reuses it until
 * it is closed or disposed.
 */
using System.Drawing.Drawing2D;
using Windows = System.Windows.Forms;

namespace JalvaTec;

/// <summary>The desk planner calendar window.</summary>
internal sealed class DeskCalendarForm : Windows.Form
{
    /// <summary>
    /// Used for settings, schedule loads and saves, and tax entries, and handed on to the timer and
    /// clock windows.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// The month grid. Its `Selected` date decides which entries the side list shows, and its
    /// `Place` is passed to the clock card and clock window.
    /// </summary>
    private readonly DeskCalendar _calendar;
    /// <summary>
    /// Owner-drawn: `DrawEntry` paints from `_entries` by index, so `Items` and `_entries` must
    /// keep the same count and order. `RefreshList` rebuilds both together.
    /// </summary>
    private readonly Windows.ListBox _list;
    /// <summary>
    /// Filled in `RefreshList` with the selected date, the entry count and that day's sun data.
    /// </summary>
    private readonly DeskNoteHeader _day = new() { Dock = Windows.DockStyle.Top };
    /// <summary>
    /// Read-only view of the selected entry's memo. It is cleared on every list rebuild because the
    /// selection is lost.
    /// </summary>
    private readonly Windows.TextBox _memo = new()
    {
        Dock = Windows.DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        BorderStyle = Windows.BorderStyle.None,
        BackColor = Color.White,
        ForeColor = DeskArt.Ink,
        ScrollBars = Windows.ScrollBars.Vertical,
        TabStop = false
    };
    /// <summary>
    /// Replaced on each `RefreshList`: timed schedule events sorted by time of day come first, then
    /// tax entries are appended after them.
    /// </summary>
    private List<DeskEvent> _entries = [];
    /// <summary>
    /// Shown in place of `_list` when the selected day has no entries.
    /// </summary>
    private readonly Windows.Label _empty;


    // An existing instance is the single user-opened instance for the current
    // app process; new opens must reuse and focus it, not create another one.
    private static DeskCalendarForm? _current;

    // Preserved behaviour: only years 1901-2099 are accepted by the year box.
    internal static bool TryYear(string text, out int year)
    {
        // The text is trimmed before parsing, so " 2025 " gives true. "2100" parses but returns
        // false with `year` still set to 2100, and non-numeric text returns false.
        if (int.TryParse(text.Trim(), out year)) return year is >= 1901 and <= 2099;
        return false;
    }

    /// <summary>
    /// Subscriptions are attached before the `SelectDate` call near the end. That call therefore
    /// fills the title, the year and month boxes, and the list for the initial date.
    /// </summary>
    internal DeskCalendarForm(AppDb db, DateTime selected)
    {
        _db = db;
        Text = "바로장부 · 나의 탁상달력";
        ClientSize = new Size(1140, 840);
        MinimumSize = new Size(850, 660);
        StartPosition = Windows.FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 9.5f);
        BackColor = Color.White;

        // Fills whatever space the right-docked notes column leaves inside `host`.
        _calendar = new DeskCalendar(db, false)
        {
            Name = "DeskCalendarView",
            Dock = Windows.DockStyle.Fill
        };
        // A single tooltip component serves every button built by `Tool`.
        var tip = new HelpTip();

        var top = new Windows.Panel
        {
            Name = "CalendarTop",
            Dock = Windows.DockStyle.Top,
            Padding = new Windows.Padding(20, 12, 20, 4),
            BackColor = Color.White
        };
        var tools = new Windows.FlowLayoutPanel
        {
            Name = "CalendarActions",
            Dock = Windows.DockStyle.Fill,
            WrapContents = true,
            BackColor = Color.White
        };
        var clockTools = new Windows.FlowLayoutPanel
        {
            Name = "CalendarClockActions",
            Dock = Windows.DockStyle.Right,
            Width = 330,
            WrapContents = false,
            FlowDirection = Windows.FlowDirection.RightToLeft,
            BackColor = Color.White
        };

        var title = new Windows.Label
        {
            Name = "CalendarTitle",
            AutoSize = true,
            Font = new Font("맑은 고딕", 18f, FontStyle.Bold),
            ForeColor = DeskArt.Ink,
            Margin = new Windows.Padding(0, 1, 10, 0),
            UseMnemonic = false
        };
        tools.Controls.Add(title);

        // A single, compact date switcher. The year may receive focus for direct
        // keyboard entry; the arrows remain the primary route for normal browsing.
        var navigation = new Windows.FlowLayoutPanel
        {
            Name = "CalendarNavigation",
            AutoSize = true,
            AutoSizeMode = Windows.AutoSizeMode.GrowAndShrink,
            Padding = new Windows.Padding(0, 4, 2, 0),
            Margin = new Windows.Padding(0, 3, 4, 3),
            WrapContents = false
        };
        // `width` is only a minimum: the button widens to the measured label width plus 20. Its
        // height is the larger of 34 and the font height plus 14, so a 19-pixel font gives max(34,
        // 33) = 34. Clicks run through `Safe`.
        Windows.Button Tool(Windows.FlowLayoutPanel bar, string label, string tipText, Action action, int width,
                    bool primary = false, int leftGap = 0)
        {
            var b = DeskButtons.Make(label, primary);
            b.Font = new Font("맑은 고딕", 10.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            b.Size = new Size(Math.Max(width,
                Windows.TextRenderer.MeasureText(label, b.Font).Width + 20),
                Math.Max(34, b.Font.Height + 14));
            b.Margin = new Windows.Padding(leftGap, 3, 6, 3);
            tip.SetToolTip(b, tipText);
            b.Click += (_, _) => Safe(action);
            bar.Controls.Add(b);
            return b;
        }
        // Flow order is previous month, today, next month, then the year and month switcher, then
        // add and export.
        Tool(tools, "‹", "이전 달", () => _calendar.MoveMonth(-1), 36);
        Tool(tools, "오늘", "오늘로", () => _calendar.SelectDate(DateTime.Today, false), 54);
        Tool(tools, "›", "다음 달", () => _calendar.MoveMonth(1), 36);
        tools.Controls.Add(navigation);
        Tool(tools, "일정 추가", "선택 날짜에 일정 추가", () => Edit(null), 92, true, leftGap: 4);
        Tool(tools, "그림 저장", "달력 그림 저장(배경 화면용)", Export, 86);
        // The pin switch maps directly to `TopMost`, keeping the window above others while it is
        // checked.
        var pin = new DeskSwitch
        {
            Caption = "항상 위에",
            ShowText = false,
            Margin = new Windows.Padding(10, 7, 0, 0),
            Font = new Font("맑은 고딕", 10.5f),
            BackColor = Color.White
        };
        pin.FitCaption();
        pin.CheckedChanged += (_, _) => TopMost = pin.Checked;
        // `clockTools` flows right to left, so the first button added sits rightmost: the timer,
        // then the clock, then the pin.
        Tool(clockTools, "타이머", "타이머 창", () => DeskTimerForm.ShowFor(this, _db), 76);
        Tool(clockTools, "시계", "탁상시계 창(크게·작게)", OpenClock, 76);
        // This margin replaces the one in the initializer and is the one in effect once the switch
        // sits in the right-aligned bar.
        pin.Margin = new Windows.Padding(0, 7, 12, 0);
        clockTools.Controls.Add(pin);
        // The fill panel is added before the right-docked panel. Docking then lets `clockTools`
        // claim the right edge first and `tools` take the rest.
        top.Controls.Add(tools);
        top.Controls.Add(clockTools);
        void FitTopBar()
        {
            // The height is the taller of the wrapped preferred height of `tools` at its current
            // width and the tallest clock-bar control plus margins, plus the top padding of 16.
            // For example, max(46, 40) + 16 gives 62.
            int h = Math.Max(
                tools.GetPreferredSize(new Size(Math.Max(1, tools.Width), 0)).Height,
                clockTools.Controls.Cast<Windows.Control>()
                    .Max(c => c.Height + c.Margin.Vertical)) + top.Padding.Vertical;
            // The comparison matters because setting `Height` raises `Layout` again, and an
            // unconditional assignment would keep relaying out.
            if (top.Height != h) top.Height = h;
        }
        top.Layout += (_, _) => FitTopBar();
        tools.FontChanged += (_, _) => FitTopBar();

        // An editable drop-down, so the user can type a year. `MaxLength` 4 matches the four-digit
        // range that `TryYear` accepts.
        var year = new Windows.ComboBox
        {
            Name = "CalendarYear",
            DropDownStyle = Windows.ComboBoxStyle.DropDown,
            MaxDropDownItems = 12,
            IntegralHeight = true,
            Width = 72,
            AccessibleName = "달력 연도",
            MaxLength = 4
        };
        int center = selected.Year;
        void FillYears(int anchor)
        {
            // The window is ±10 years clamped to 1901–2099. Anchor 2095 gives 2085–2099 (15
            // items), and 1905 gives 1901–1915.
            int first = Math.Max(1901, anchor - 10), last = Math.Min(2099, anchor + 10);
            // The list is rebuilt only when the anchor falls outside the current window, so
            // browsing within it keeps the items and the drop-down position stable.
            if (year.Items.Contains(anchor.ToString())) return;
            year.BeginUpdate();
            try
            {
                year.Items.Clear();
                year.Items.AddRange(Enumerable.Range(first, last - first + 1)
                    .Select(x => (object)x.ToString()).ToArray());
            }
            finally { year.EndUpdate(); }
        }
        FillYears(center);
        // Items are strings, so the selection must also be set as a string to match.
        year.SelectedItem = center.ToString();
        var month = new Windows.ComboBox
        {
            Name = "CalendarMonth",
            DropDownStyle = Windows.ComboBoxStyle.DropDownList,
            Width = 62,
            AccessibleName = "달력 월"
        };
        month.Items.AddRange(Enumerable.Range(1, 12)
            .Select(x => (object)$"{x}월").ToArray());
        // Months are listed as a zero-based index: January is 0, December is 11.
        month.SelectedIndex = selected.Month - 1;
        var yearLabel = new Windows.Label
        {
            Text = "년",
            AutoSize = true,
            Padding = new Windows.Padding(0, 6, 4, 0),
            ForeColor = DeskArt.Sub
        };
        navigation.Controls.Add(year);
        navigation.Controls.Add(yearLabel);
        navigation.Controls.Add(month);
        // The user can change only the configured UI font size. A named-height
        // table can then clip, or the native drop-down arrow can cover, the
        // month entirely. Derive the whole date bar from its contained controls.
        void FitNavigation() =>
            navigation.MinimumSize = new Size(0, navigation.Controls.Cast<Windows.Control>()
                .Max(c => c.Height + c.Margin.Vertical) + navigation.Padding.Vertical);
        year.SizeChanged += (_, _) => FitNavigation();
        month.SizeChanged += (_, _) => FitNavigation();
        navigation.FontChanged += (_, _) => FitNavigation();
        FitNavigation();
        // Set while code itself assigns the year and month boxes, so their change events don't
        // call back into `JumpToSelectedDate`.
        bool syncing = false;
        void JumpToSelectedDate()
        {
            // A negative month index means no month is chosen yet, so there is nothing to jump to.
            if (syncing || month.SelectedIndex < 0) return;
            if (TryYear(year.Text, out int chosen))
            {
                _calendar.SelectYearMonth(chosen, month.SelectedIndex + 1);
                return;
            }
            // For invalid year text (empty, "abc", "2100"), the boxes are put back to the
            // calendar's current year and month instead of moving the calendar.
            syncing = true;
            year.SelectedItem = _calendar.Selected.Year.ToString();
            year.Text = _calendar.Selected.Year.ToString();
            month.SelectedIndex = _calendar.Selected.Month - 1;
            syncing = false;
        }
        // Typed text leaves the selected index unset, so only a picked item jumps here. Typed
        // years are handled on `Validated` or Enter.
        year.SelectedIndexChanged += (_, _) => { if (year.SelectedIndex >= 0) JumpToSelectedDate(); };
        year.Validated += (_, _) => JumpToSelectedDate();
        year.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Windows.Keys.Enter) return;
            JumpToSelectedDate();
            // This completes the jump; it must not continue into the table.
            e.SuppressKeyPress = true;
        };
        month.SelectedIndexChanged += (_, _) => JumpToSelectedDate();
        // Keeps the title and boxes in step with the calendar however the date was changed:
        // arrows, Today, a grid click or `OpenOrFocus`.
        _calendar.DateSelected += selectedDate =>
        {
            title.Text = $"{selectedDate.Year}년 {selectedDate.Month}월";
            // The flag prevents `month.SelectedIndexChanged` from re-entering `JumpToSelectedDate`
            // while the boxes are set, and the `finally` clears it even if an assignment throws.
            syncing = true;
            try
            {
                FillYears(selectedDate.Year);
                year.SelectedItem = selectedDate.Year.ToString();
                month.SelectedIndex = selectedDate.Month - 1;
            }
            finally { syncing = false; }
        };

        // The switch starts from `TaxCalendar.Enabled` and stores "1" or "0" under
        // `desk.tax_schedule`.
        var taxBox = new DeskSwitch
        {
            Name = "CalendarTax",
            Caption = "세무 일정",
            ShowText = false,
            Checked = TaxCalendar.Enabled(db),
            BackColor = Color.White,
            Font = new Font("맑은 고딕", 10f),
            Margin = new Windows.Padding(18, 0, 0, 0)
        };
        taxBox.FitCaption();
        taxBox.CheckedChanged += (_, _) =>
        {
            _db.SaveSetting("desk.tax_schedule", taxBox.Checked ? "1" : "0");
            // Reloading the grid and then rebuilding the list makes tax entries appear or vanish
            // in both places at once.
            _calendar.Reload();
            RefreshList();
        };


        // The sun switch stores "1" or an empty string. It only repaints the grid; the side list
        // is not rebuilt.
        var sunBox = new DeskSwitch
        {
            Name = "CalendarSun",
            Caption = "날짜별 일출·일몰",
            ShowText = false,
            Checked = _calendar.ShowSun,
            BackColor = Color.White,
            Font = new Font("맑은 고딕", 10f), Margin = new Windows.Padding(0),
        };
        sunBox.FitCaption();
        sunBox.CheckedChanged += (_, _) =>
        {
            _calendar.ShowSun = sunBox.Checked;
            Safe(() => _db.SaveSetting("desk.calendar.sun", sunBox.Checked ? "1" : ""));
            _calendar.Invalidate();
        };
        var infoTools = new Windows.FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = Windows.AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            BackColor = Color.White,
            Margin = new Windows.Padding(0),
            Padding = new Windows.Padding(0)
        };
        infoTools.Controls.Add(sunBox);
        infoTools.Controls.Add(taxBox);
        // The panel is placed inside the calendar control and also handed to it as
        // `InfoAccessory`, so the calendar owns where it appears.
        _calendar.Controls.Add(infoTools);
        _calendar.InfoAccessory = infoTools;

        var notes = new Windows.Panel
        {
            Name = "CalendarNotes",
            Dock = Windows.DockStyle.Right,
            Width = 288,
            Padding = new Windows.Padding(20, 0, 0, 0),
            BackColor = Color.White
        };
        // Shows time for the calendar's `Place`. Its `Opened` event opens the same clock window as
        // the top-bar button.
        var clock = new DeskClockCard(db, _calendar.Place)
        {
            Dock = Windows.DockStyle.Top,
            Height = 114
        };
        clock.Opened += OpenClock;
        var gap = new Windows.Panel
        {
            Dock = Windows.DockStyle.Top,
            Height = 16,
            BackColor = Color.White
        };
        var card = new DeskCardPanel { Dock = Windows.DockStyle.Fill, Padding = new Windows.Padding(16, 12, 16, 14) };
        // With fixed owner-draw, every item has one height. The 76 here is logical and is rescaled
        // to device pixels once the handle exists.
        _list = new Windows.ListBox
        {
            Dock = Windows.DockStyle.Fill,
            IntegralHeight = false,
            BorderStyle = Windows.BorderStyle.None,
            BackColor = Color.White,
            ForeColor = DeskArt.Ink,
            DrawMode = Windows.DrawMode.OwnerDrawFixed,
            ItemHeight = 76
        };
        _empty = new Windows.Label
        {
            Dock = Windows.DockStyle.Fill,
            Text = "등록된 일정이 없습니다.\n\n날짜를 두 번 누르면\n새 일정을 적을 수 있습니다.",
            ForeColor = DeskArt.Sub,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.White
        };
        var entriesHost = new Windows.Panel
        {
            Dock = Windows.DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Windows.Padding(0, 6, 0, 6)
        };
        entriesHost.Controls.Add(_list);
        entriesHost.Controls.Add(_empty);
        // Both controls fill the same host; the empty label is kept in front, and `RefreshList`
        // toggles which one is visible.
        _empty.BringToFront();
        _list.DrawItem += DrawEntry;
        HandleCreated += (_, _) => _list.ItemHeight = this.LogicalToDeviceUnits(76);
        // The bounds check guards against a selection event arriving while `_entries` and `Items`
        // are being rebuilt.
        _list.SelectedIndexChanged += (_, _) => _memo.Text =
            _list.SelectedIndex >= 0 && _list.SelectedIndex < _entries.Count ? _entries[_list.SelectedIndex].Memo : "";
        var memoLabel = new Windows.Label
        {
            Text = "메모",
            Dock = Windows.DockStyle.Bottom,
            Height = 28,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = DeskArt.Ink,
            TextAlign = ContentAlignment.BottomLeft
        };
        var memoCard = new DeskCardPanel
        {
            Dock = Windows.DockStyle.Bottom,
            Height = 92,
            Padding = new Windows.Padding(10, 8, 6, 6),
            Radius = 4
        };
        _memo.Font = new Font("맑은 고딕", 10.5f);
        memoCard.Controls.Add(_memo);
        // Three equal columns, one each for add, edit and delete.
        var actions = new Windows.TableLayoutPanel
        {
            Dock = Windows.DockStyle.Bottom,
            Height = 54,
            ColumnCount = 3,
            Padding = new Windows.Padding(0, 14, 0, 0),
            BackColor = Color.White
        };
        for (int column = 0; column < 3; column++)
            actions.ColumnStyles.Add(new Windows.ColumnStyle(
                Windows.SizeType.Percent, 33.33f));
        (string Label, Action Run)[] entryActions =
        [
            ("추가", () => Edit(null)),
            ("편집", () =>
            {
                if (_list.SelectedIndex >= 0) Edit(_entries[_list.SelectedIndex]);
            }),
            ("삭제", Delete)
        ];
        foreach (var (actionLabel, run) in entryActions)
        {
            var button = DeskButtons.Make(actionLabel);
            button.Dock = Windows.DockStyle.Fill;
            // Outer edges get no gap and inner edges get 5, so the three buttons line up with the
            // card's padding.
            button.Margin = new Windows.Padding(
                actionLabel == "추가" ? 0 : 5, 0,
                actionLabel == "삭제" ? 0 : 5, 0);
            button.Click += (_, _) => Safe(run);
            actions.Controls.Add(button);
        }
        // The fill host is added first. Of the bottom-docked items, the action row ends at the
        // very bottom, with the memo card above it, the memo caption above that, and the day
        // header on top.
        card.Controls.Add(entriesHost);
        card.Controls.Add(memoLabel);
        card.Controls.Add(memoCard);
        card.Controls.Add(actions);
        card.Controls.Add(_day);
        notes.Controls.Add(card);
        notes.Controls.Add(gap);
        notes.Controls.Add(clock);
        var host = new Windows.Panel
        {
            Dock = Windows.DockStyle.Fill,
            Padding = new Windows.Padding(20, 8, 20, 0),
            BackColor = Color.White
        };
        host.Controls.Add(_calendar);
        host.Controls.Add(notes);
        var foot = new Windows.Label
        {
            Name = "CalendarFooter",
            Dock = Windows.DockStyle.Bottom,
            Padding = new Windows.Padding(20, 6, 20, 8),
            ForeColor = DeskArt.Sub,
            Text = "날짜 두 번 클릭: 일정 추가  ·  알림·알람·타이머는 바로장부 실행 중에 울립니다(창을 닫아도).\n"
                + "일출·일몰: 대시보드 날씨 지역 기준 계산값 · 공휴일: 한국천문연구원 자료 우선 / 미수신 시 예비 달력 · 절기는 공식 자료가 있을 때 표시"
        };
        // The fill host is added first, so the bottom footer and the top bar, added after it,
        // claim their edges before it takes the remainder.
        Controls.Add(host);
        Controls.Add(foot);
        Controls.Add(top);

        // The footer is multiline and the configured font may be larger than the
        // original layout. Derive the dock height rather than assuming two lines.
        void FitFooter()
        {
            // Text is measured for word wrap at the client width minus 40 of horizontal padding. A
            // measured height of 40 gives 40 + 14 + 6 = 60.
            int width = Math.Max(1, ClientSize.Width - foot.Padding.Horizontal);
            foot.Height = Windows.TextRenderer.MeasureText(foot.Text, foot.Font,
                new Size(width, int.MaxValue),
                Windows.TextFormatFlags.TextBoxControl | Windows.TextFormatFlags.WordBreak).Height
                + foot.Padding.Vertical + 6;
        }
        ClientSizeChanged += (_, _) => FitFooter();
        foot.FontChanged += (_, _) => FitFooter();
        Shown += (_, _) => FitFooter();
        FitFooter();

        // A second `DateSelected` handler: after the boxes are synced, the entry list is rebuilt
        // for the new date.
        _calendar.DateSelected += _ => RefreshList();
        // A double-clicked date opens a new-entry dialog for the calendar's selected date.
        _calendar.DateOpened += _ => Safe(() => Edit(null));
        _list.DoubleClick += (_, _) => Safe(() =>
        {
            if (_list.SelectedIndex >= 0) Edit(_entries[_list.SelectedIndex]);
        });
        // `Changed` is a static event, so this form is held by it until the `FormClosed` handler
        // below removes the subscription.
        DeskSchedule.Changed += RefreshList;
        // Unsubscribe synchronously. A closing-event action can otherwise fire
        // after disposal begins if another delegate cancels the close.
        FormClosed += (_, _) => DeskSchedule.Changed -= RefreshList;
        // Raises the handlers above for the initial date, which fills the title, the year and
        // month boxes, and the list.
        _calendar.SelectDate(selected, false);

        _current = this;
        // `_current` is cleared only if it still points here, so a newer instance's registration
        // is never wiped.
        FormClosed += (_, _) => { if (ReferenceEquals(_current, this)) _current = null; };
    }

    /// <summary>One-instance entry point: focus the existing calendar (and move it
    /// to <paramref name="day"/>) instead of opening another; create only when none exists.</summary>
    internal static DeskCalendarForm OpenOrFocus(AppDb db, DateTime day, Windows.Form? owner)
    {
        // Reuses any undisposed instance: it moves to `day`, restores from minimized, shows if
        // hidden and activates. `owner` is used only when a new window is created.
        if (_current is { IsDisposed: false } f)
        {
            f._calendar.SelectDate(day, false);
            if (f.WindowState == Windows.FormWindowState.Minimized) f.WindowState = Windows.FormWindowState.Normal;
            if (!f.Visible) f.Show();
            f.Activate();
            return f;
        }
        var created = new DeskCalendarForm(db, day);
        DashboardPopup.Show(created, owner);
        return created;
    }

    /// <summary>
    /// Shared by the top-bar clock button and the clock card's `Opened` event.
    /// </summary>
    private void OpenClock() => DeskClockForm.ShowFor(this, _db, _calendar.Place);

    private void DrawEntry(object? sender, Windows.DrawItemEventArgs e)
    {
        // Guards against a draw request for an index that `_entries` no longer has.
        if (e.Index < 0 || e.Index >= _entries.Count) return;
        // Every item should start from an opaque canvas.
        using (var background = new SolidBrush(Color.White)) e.Graphics.FillRectangle(background, e.Bounds);
        var entry = _entries[e.Index];
        bool selected = (e.State & Windows.DrawItemState.Selected) != 0;
        bool tax = TaxCalendar.IsTax(entry);
        // This is a scale factor relative to 96 DPI. At 144 DPI it is 1.5, the item height is 114,
        // and the card outline is 114 − 15 = 99 pixels tall, leaving a 15-pixel gap below each
        // card.
        float dpi = DashboardStyle.Dpi(this) / 96f;
        var pill = new RectangleF(e.Bounds.X + 1, e.Bounds.Y + 1,
            e.Bounds.Width - 3, e.Bounds.Height - 10f * dpi);
        // The graphics state is saved and restored so antialiasing applies only to the rounded
        // outline, not to the text drawn next.
        var state = e.Graphics.Save();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        DeskArt.StrokeRound(e.Graphics, selected ? DeskArt.Blue : DeskArt.Line,
            selected ? 2f * dpi : 1f, pill, 6f * dpi);
        e.Graphics.Restore(state);
        var format = Windows.TextFormatFlags.SingleLine
            | Windows.TextFormatFlags.NoPadding
            | Windows.TextFormatFlags.VerticalCenter
            | Windows.TextFormatFlags.EndEllipsis;
        // Sizes are given in pixels times the scale, so the text keeps its place inside the card
        // at any DPI.
        using var titleFont = new Font("맑은 고딕", 15f * dpi, FontStyle.Bold,
            GraphicsUnit.Pixel);
        using var detailFont = new Font("맑은 고딕", 15f * dpi, FontStyle.Regular,
            GraphicsUnit.Pixel);
        int textLeft = (int)(pill.X + 14f * dpi);
        int textWidth = (int)(pill.Width - 28f * dpi);
        // The first line shows a tax label for tax entries, otherwise the start time. The second
        // line shows the title, cut with an ellipsis when too long.
        Windows.TextRenderer.DrawText(e.Graphics,
            tax ? "🏛 세무 일정" : entry.Start.ToString("HH:mm"), titleFont,
            new Rectangle(textLeft, (int)(pill.Y + 8f * dpi), textWidth, (int)(24f * dpi)),
            tax ? DeskArt.Blue : DeskArt.Ink, format);
        Windows.TextRenderer.DrawText(e.Graphics, entry.Title, detailFont,
            new Rectangle(textLeft, (int)(pill.Y + 34f * dpi), textWidth, (int)(24f * dpi)),
            DeskArt.Ink, format);
        // A negative `ReminderMinutes` means no reminder. The same test decides the ⏰ suffix in
        // `RefreshList`.
        if (!tax && entry.ReminderMinutes >= 0)
            DeskArt.Draw(e.Graphics, "bell_on", new RectangleF(
                pill.Right - 30f * dpi, pill.Y + 10f * dpi, 18f * dpi, 18f * dpi));
    }

    private void Safe(Action action)
    {
        // Only the listed exception types become a warning box. Any other exception propagates to
        // the caller.
        try { action(); }
        catch (Exception error) when (error is System.Text.Json.JsonException
            or InvalidOperationException or IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException
            or System.Runtime.InteropServices.ExternalException)
        {
            Windows.MessageBox.Show(this, "처리하지 못했습니다. " + error.Message, "탁상달력",
                Windows.MessageBoxButtons.OK, Windows.MessageBoxIcon.Warning);
        }
    }

    private void RefreshList()
    {
        // The method can be reached from the static `DeskSchedule.Changed` event, so it returns
        // early once the form is disposed.
        if (IsDisposed) return;
        Safe(() =>
        {
            DateTime date = _calendar.Selected;
            // A repeated or edited event may have no instance on the selected day.
            // Re-evaluate against the current selection.
            _entries = DeskSchedule.Load(_db).Where(x => DeskSchedule.Occurrence(x, date) != null)
                .OrderBy(x => x.Start.TimeOfDay).ToList();
            // Tax entries come after the timed entries, so they always close the list.
            _entries.AddRange(TaxCalendar.On(_db, date));
            _day.Set(date, _entries.Count, _calendar.SunOn(date));
            _empty.Visible = _entries.Count == 0;
            _list.Visible = _entries.Count > 0;
            // The string items mirror what `DrawEntry` paints, and are rebuilt in the same order
            // as `_entries`.
            _list.Items.Clear();
            foreach (var entry in _entries)
                _list.Items.Add(TaxCalendar.IsTax(entry) ? "🏛 " + entry.Title + "  (세무 일정)"
                    : $"{entry.Start:HH:mm}  {entry.Title}{(entry.ReminderMinutes >= 0 ? "  ⏰" : "")}");
            _memo.Text = "";
        });
    }

    private void Edit(DeskEvent? entry)
    {
        // Tax entries open an explanation box and return before the edit dialog, so they can never
        // be saved as schedule events.
        if (entry != null && TaxCalendar.IsTax(entry))
        {
            // 법으로 정해진 값이라 고칠 수 없다 — 보이게/안 보이게는 위의 '세무 일정' 체크로.
            Windows.MessageBox.Show(this,
                $"{entry.Title}\n{entry.Start:yyyy년 M월 d일 (ddd)}까지\n\n{entry.Memo}\n\n"
                + "세무 일정은 법으로 정해진 신고·납부 기한이라 고칠 수 없습니다"
                + "(기한이 주말·공휴일이면 다음 영업일로 옮겨 둠).\n"
                + "보이지 않게 하려면 위 '🏛 세무 일정' 체크를 푸세요. 정확한 기한·대상은 국세청 홈택스·세무사에게 확인하세요.",
                "세무 일정");
            return;
        }
        // A null `entry` opens the dialog for a new event on the calendar's selected date. The
        // side list is not refreshed here; it updates only through `DeskSchedule.Changed`.
        using var dialog = new DeskEventDialog(entry, _calendar.Selected);
        if (dialog.ShowDialog(this) != Windows.DialogResult.OK) return;
        DeskSchedule.Save(_db, dialog.Value);
    }
    private void Delete()
    {
        // Delete needs a selected row; tax entries are refused before confirmation is asked.
        if (_list.SelectedIndex < 0) return;
        var entry = _entries[_list.SelectedIndex];
        if (TaxCalendar.IsTax(entry))
        {
            Windows.MessageBox.Show(this, "세무 일정은 지울 수 없습니다 — 보이지 않게 하려면 위 '🏛 세무 일정' 체크를 푸세요.", "세무 일정");
            return;
        }
        // When `Repeat` differs from the no-repeat value, the prompt adds that the whole repeating
        // series will be removed, since deletion is by `Id`.
        var answer = Windows.MessageBox.Show(this,
            "'" + entry.Title + "' 일정을 삭제할까요?" + (entry.Repeat != "없음" ? "\n반복 일정 전체가 삭제됩니다." : ""),
            "일정 삭제", Windows.MessageBoxButtons.YesNo);
        if (answer == Windows.DialogResult.Yes) DeskSchedule.Delete(_db, entry.Id);
    }
    /// <summary>
    /// The calendar is rendered at a fixed 1920×1080 regardless of window size. The file name
    /// carries the year and month shown by the calendar.
    /// </summary>
    private void Export()
    {
        using var dialog = new Windows.SaveFileDialog
        {
            Filter = "달력 그림 (*.png)|*.png",
            FileName = $"바로장부_달력_{_calendar.Month:yyyyMM}.png"
        };
        if (dialog.ShowDialog(this) != Windows.DialogResult.OK) return;
        using var bitmap = new Bitmap(1920, 1080);
        using var g = Graphics.FromImage(bitmap);
        _calendar.Render(g, new Rectangle(0, 0, bitmap.Width, bitmap.Height), false);
        // This runs through `Safe` via the export button, so a GDI+ or file error on save shows
        // the warning box instead of a crash.
        bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
        Windows.MessageBox.Show(this, "달력 그림을 저장했습니다. Windows 사진에서 열어 배경 화면으로 지정할 수 있습니다.\n" +
            "저장한 그림에는 현재 일정 제목이 포함되며, 이후 수정 내용은 다시 저장해야 반영됩니다.", "달력 그림 저장");
    }
}
