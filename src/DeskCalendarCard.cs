/*
 * Builds a dashboard card showing a month calendar under a header bar. The bar holds a month
 * label, previous and next month buttons, a live clock and a button that opens the full calendar.
 * The month label is refreshed on the calendar's DateSelected event, and the arrow buttons call
 * MoveMonth. The full-view button, the calendar's DateOpened event and double-clicks on the label
 * or bar all go through the local OpenCalendar. A one-second timer keeps the clock current.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class DeskCalendarCard : UserControl
{
    internal DeskCalendarCard(AppDb db)
    {
        Height = 290;
        MinimumSize = new Size(280, 270);
        BackColor = UiTheme.Surface;
        Padding = new Padding(16, 6, 16, 12);

        BackColor = UiTheme.Surface;
        Paint += (_, e) => DashboardStyle.Inset(e.Graphics, ClientRectangle, DashboardStyle.Dpi(this));

        var bar = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = UiTheme.Surface };
        var calendar = new DeskCalendar(db, true) { Dock = DockStyle.Fill, ShowMonthHeader = false };
        var month = new Label
        {
            Name = "DashboardCalendarMonth",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong
        };
        calendar.DateSelected += _ => month.Text = $"{calendar.Month.Year}년 {calendar.Month.Month}월";
        // Sets the initial text, because the handler above runs only on later selections.
        month.Text = $"{calendar.Month.Year}년 {calendar.Month.Month}월";

        var monthControls = new FlowLayoutPanel { Dock = DockStyle.Left, Width = 72, WrapContents = false };
        var previous = new CalendarReliefButton("", -1);
        previous.Click += (_, _) => calendar.MoveMonth(-1);
        var next = new CalendarReliefButton("", 1);
        next.Click += (_, _) => calendar.MoveMonth(1);
        monthControls.Controls.AddRange(new Control[] { previous, next });

        var fullButton = new CalendarReliefButton("크게 보기", 0)
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Right,
            Width = 84
        };
        var fullButtonHost = new Panel { Dock = DockStyle.Right, Width = 84 };
        fullButtonHost.Controls.Add(fullButton);
        fullButton.Click += (_, _) => OpenCalendar(calendar.Selected);

        var clock = new Label
        {
            Name = "DashboardCalendarClock",
            Dock = DockStyle.Right,
            Width = 104,
            TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 0, 12, 0),
            Font = new Font("맑은 고딕", 11F, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            UseMnemonic = false
        };
        // A WinForms timer ticks on the UI thread, so the label can be updated directly.
        var clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        clockTimer.Tick += (_, _) => UpdateClock(clock);
        clockTimer.Start();
        UpdateClock(clock);
        // The timer is not a child control, so it is disposed along with the card.
        Disposed += (_, _) => clockTimer.Dispose();

        // Docking runs from the last-added control back to the first. The right-side host
        // therefore takes the outer edge, the clock sits inside it, and the Fill label takes what
        // is left.
        bar.Controls.Add(month);
        bar.Controls.Add(monthControls);
        bar.Controls.Add(clock);
        bar.Controls.Add(fullButtonHost);

        calendar.DateOpened += day => OpenCalendar(day);
        month.DoubleClick += (_, _) => OpenCalendar(calendar.Selected);
        bar.DoubleClick += (_, _) => OpenCalendar(calendar.Selected);
        // The bar is added last so it docks to the top first; the Fill calendar then takes the
        // remaining area.
        Controls.Add(calendar);
        Controls.Add(bar);

        void OpenCalendar(DateTime day)
        {
            // FindForm supplies the card's containing form, which is passed to OpenOrFocus.
            DeskCalendarForm.OpenOrFocus(db, day, FindForm());
        }
    }

    private static void UpdateClock(Label clock)
    {
        // Korean culture renders tt as the localized AM/PM marker before the 12-hour time.
        var text = DateTime.Now.ToString("tt h:mm", System.Globalization.CultureInfo.GetCultureInfo("ko-KR"));
        // Assigns only when the minute text changes, so the label is not reset on every tick.
        if (clock.Text != text) clock.Text = text;
    }
}
