/*
 * A button row holding one date with no time part. The ◀ and ▶ buttons move a day, 오늘 jumps to
 * today, and the middle button opens a LabelCalendarPopup below itself. Every path sets Value,
 * whose setter redraws the middle button and raises DateChanged only when the day really changes.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>라벨출력기 날짜 고르기 — [◀] [M월 d일 (요일)] [▶] [오늘]. 가운데를 누르면 주문 있는 날이 표시된 달력이 뜬다.
/// 날짜가 바뀌면 DateChanged.</summary>
internal sealed class LabelDateBox : FlowLayoutPanel
{
    private readonly AppDb _db;
    private readonly Button _day;
    private DateTime _value;

    public event EventHandler? DateChanged;

    public LabelDateBox(AppDb db, DateTime day)
    {
        _db = db;
        _value = day.Date;
        AutoSize = true;
        WrapContents = false;
        Margin = new Padding(0, 0, 8, 0);
        var prev = Step("◀", 48);
        var next = Step("▶", 48);
        var today = Step("오늘", 70);
        // Created with empty text; the ShowValue call at the end of the constructor fills it in.
        _day = Step("", 190);
        _day.BackColor = Color.FromArgb(239, 246, 255);
        _day.ForeColor = LabelMainForm.Navy;
        prev.Click += (_, _) => Value = _value.AddDays(-1);
        next.Click += (_, _) => Value = _value.AddDays(1);
        today.Click += (_, _) => Value = DateTime.Today;
        _day.Click += (_, _) => PickDay();
        // The display order is prev, day, next, today, which differs from the order the buttons
        // were created in.
        Controls.AddRange(new Control[] { prev, _day, next, today });
        ShowValue();
    }

    public DateTime Value
    {
        get => _value;
        set
        {
            // Only the date parts are compared, so clicking 오늘 while already on today changes
            // nothing and raises no event.
            if (value.Date == _value) return;
            _value = value.Date;
            ShowValue();
            DateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>저장·조회에 쓰는 날짜 글자(yyyy-MM-dd).</summary>
    public string Day => LabelLogic.Day(_value);

    private void ShowValue()
    {
        _day.Text = _value.ToString("M월 d일 (ddd)", CultureInfo.GetCultureInfo("ko-KR"));
        // Red for Sundays and holidays, blue for Saturdays, Navy on weekdays.
        _day.ForeColor = KoreanDayStyle.ColorOf(_value, LabelMainForm.Navy);
    }

    private void PickDay()
    {
        var pop = new LabelCalendarPopup(_db.GetLabelOrderDates(), _value) { StartPosition = FormStartPosition.Manual };
        var p = _day.PointToScreen(new Point(0, _day.Height + 2));
        var wa = Screen.FromControl(this).WorkingArea;
        // Keeps the popup inside the screen's working area. For example, a button at x=1800 with a
        // working-area right edge of 1920 and a 240 px popup gives X=1680.
        pop.Location = new Point(Math.Max(wa.Left, Math.Min(p.X, wa.Right - pop.Width)), Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - pop.Height)));
        // The picked day goes through Value, so DateChanged fires only if it differs from the
        // current day.
        pop.Picked += d => Value = d;
        // Shown modeless and owned by the form; the popup closes itself when it loses focus or a
        // day is picked.
        pop.Show(FindForm());
    }

    private static Button Step(string text, int width) => new()
    {
        Text = text, Width = width, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Color.White,
        Font = new Font("맑은 고딕", 13f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(0, 2, 4, 0),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) },
    };
}
