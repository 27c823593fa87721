/*
 * A small tool window around a single-selection MonthCalendar. The owner subscribes to Picked. A
 * click on a calendar day or on the today button goes through Pick, which raises Picked with the
 * date part and then closes the window. Escape, or activating another window, closes it without
 * raising Picked.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>날짜 고르는 작은 달력 창 — 주문이 있는 날은 굵게. 하루를 누르면 Picked를 울리고 닫힌다.
/// includeToday면 아래에 [오늘] 단추를 둔다.</summary>
internal sealed class LabelCalendarPopup : Form
{
    private readonly MonthCalendar _cal;

    public event Action<DateTime>? Picked;

    public LabelCalendarPopup(IEnumerable<string> orderDates, DateTime selected, bool includeToday = true)
    {
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        ShowInTaskbar = false;
        MaximizeBox = MinimizeBox = false;
        KeyPreview = true;
        Text = "날짜 고르기";
        Font = new Font("맑은 고딕", 11f);
        _cal = new MonthCalendar { MaxSelectionCount = 1, Dock = DockStyle.Top, ShowToday = false };
        _cal.SetDate(selected.Date);
        // Only strings in exact yyyy-MM-dd form become bold dates; anything else is dropped
        // instead of throwing.
        _cal.BoldedDates = orderDates
            .Select(d => DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : (DateTime?)null)
            .OfType<DateTime>().ToArray();
        _cal.DateSelected += (_, e) => Pick(e.Start);
        Controls.Add(_cal);
        // The height starts at the calendar's preferred height, and the 40 px today button is
        // added below it when shown.
        int height = _cal.PreferredSize.Height;
        if (includeToday)
        {
            var today = new Button
            {
                Text = "오늘 (" + DateTime.Today.ToString("M/d", CultureInfo.InvariantCulture) + ")", Dock = DockStyle.Bottom, Height = 40,
                FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), Cursor = Cursors.Hand,
            };
            today.Click += (_, _) => Pick(DateTime.Today);
            Controls.Add(today);
            height += today.Height;
        }
        // At least 240 px wide even if the calendar prefers less.
        ClientSize = new Size(Math.Max(240, _cal.PreferredSize.Width), height);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // Clicking anywhere outside dismisses the popup; the IsDisposed check skips Close once the
        // window is already gone.
        Deactivate += (_, _) => { if (!IsDisposed) Close(); };
    }

    /// <summary>
    /// Picked runs before Close, so handlers see the popup still open.
    /// </summary>
    private void Pick(DateTime day)
    {
        Picked?.Invoke(day.Date);
        Close();
    }
}
