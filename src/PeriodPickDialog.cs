/*
 * A modal dialog for picking a date range, with a start and an end date picker plus a year spinner
 * whose quarter and half-year buttons fill both pickers for that year. The caller passes the
 * starting range, shows the dialog, and after OK reads From and To, which drop any time of day.
 * The period buttons only rewrite the pickers and never close the dialog. OK is refused with a
 * message while the end date is before the start date. QuarterForTest repeats the button
 * arithmetic so it can run without clicks.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>기간 지정 — 날짜 두 개 + 연도 분기·반기 버튼.
/// 분기·반기 버튼은 그 기간을 채워 넣기만 한다(조회는 호출하는 쪽이).</summary>
sealed class PeriodPickDialog : FitDialogForm
{
    private readonly DateTimePicker _from = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    /// <summary>
    /// The spinner accepts only 2000–2100, so the constructor's `_year.Value = from.Year` throws
    /// for a start year outside that range.
    /// </summary>
    private readonly NumericUpDown _year = new() { Width = 80, Minimum = 2000, Maximum = 2100, Font = new Font("맑은 고딕", 10.5f) };

    public DateTime From => _from.Value.Date;
    public DateTime To => _to.Value.Date;

    public PeriodPickDialog(DateTime from, DateTime to)
    {
        Text = "기간 지정"; Size = new Size(470, 330);
        StartPosition = FormStartPosition.CenterParent; Font = UiHelpers.BaseFont; BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog; MinimizeBox = MaximizeBox = false;
        // The pickers and spinner are seeded before the layout is built, so the dialog opens
        // showing the caller's range and that range's year.
        _from.Value = from; _to.Value = to; _year.Value = from.Year;

        var root = new FlowLayoutPanel
        { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };

        var dates = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        dates.Controls.Add(new StandardIconLabel { Text = "시작일", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        dates.Controls.Add(_from);
        dates.Controls.Add(new StandardIconLabel { Text = "종료일", AutoSize = true, Padding = new Padding(12, 6, 4, 0) });
        dates.Controls.Add(_to);
        root.Controls.Add(dates);

        var yearRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 12, 0, 4) };
        yearRow.Controls.Add(new StandardIconLabel { Text = "연도", AutoSize = true, Padding = new Padding(0, 6, 4, 0) });
        yearRow.Controls.Add(_year);
        yearRow.Controls.Add(new StandardIconLabel { Text = "년 — 아래를 누르면 그 기간이 들어갑니다", AutoSize = true, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 6, 0, 0) });
        root.Controls.Add(yearRow);

        // 연도에 따른 분기·반기 버튼
        FlowLayoutPanel Row() => new() { AutoSize = true, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        Button B(string text, int m1, int m2, int width)
        {
            var b = UiHelpers.OutlineButton(text);
            b.AutoSize = false; b.Width = width;
            b.Click += (_, _) =>
            {
                // The year is read when the button is clicked, not when the button is made, so
                // changing the spinner first moves the period to that year.
                int y = (int)_year.Value;
                _from.Value = new DateTime(y, m1, 1);
                // Month end is the first of the next month minus one day. For example, m2 = 6
                // gives July 1 − 1 day = June 30, and m2 = 12 gives January 1 of the next year − 1
                // day = December 31.
                _to.Value = new DateTime(y, m2, 1).AddMonths(1).AddDays(-1);
            };
            return b;
        }
        var q1 = Row(); q1.Controls.AddRange(new Control[] { B("1분기", 1, 3, 98), B("2분기", 4, 6, 98), B("3분기", 7, 9, 98), B("4분기", 10, 12, 98) });
        var hy = Row(); hy.Controls.AddRange(new Control[] { B("상반기 (1~6월)", 1, 6, 200), B("하반기 (7~12월)", 7, 12, 200) });
        root.Controls.Add(q1); root.Controls.Add(hy);

        var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 14, 0, 0) };
        var ok = UiHelpers.PrimaryButton("확인");
        ok.Click += (_, _) =>
        {
            // Only the dates are compared, so an equal start and end is accepted as a one-day
            // period.
            if (_to.Value.Date < _from.Value.Date) { MessageBox.Show(this, "종료일이 시작일보다 앞입니다.", "기간 지정"); return; }
            DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        root.Controls.Add(buttons);

        Controls.Add(root);
        // Enter runs OK's click handler, so the date check still applies, and Esc cancels.
        AcceptButton = ok; CancelButton = cancel;
    }

    /// <summary>이벤트 루프 없는 테스트용 — 분기 버튼과 같은 방식(연도 컨트롤 갱신 → 기간 채움)으로 계산한다.</summary>
    internal void QuarterForTest(int year, int m1, int m2)
    {
        _year.Value = year;
        _from.Value = new DateTime(year, m1, 1);
        // Same month-end formula as the buttons, so tests see the same dates a click would give.
        _to.Value = new DateTime(year, m2, 1).AddMonths(1).AddDays(-1);
    }
}
