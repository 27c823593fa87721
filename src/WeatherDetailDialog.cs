/*
 * Shows weather data that has already been fetched for one region in a dialog, from top to bottom:
 * a heading, a summary line for current conditions, an optional warning banner, a 24-hour grid, a
 * 5-day grid, and a footer with the source and a close button. The constructor formats each part
 * from the raw WeatherData and the preformatted WeatherView strings, then places the parts in a
 * single-column TableLayoutPanel. Both grids are built by MakeGrid, which attaches
 * PaintWeatherCell. Any cell whose Tag holds a WeatherKind is painted with a WeatherIcon drawing
 * in front of its text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>행정구역 날씨의 <b>자세한</b> 예보 — 시간대표(앞으로 24시간)와 5일 예보.
///
/// 카드는 지금·오늘 줄만 보여준다. 결혼식 당일(시간별)·행사 다가오는 동안(날짜별)은 결국 이 표들까지
/// 가야 하므로, 데이터는 카드 갱신 때 이미 받아 두고(WeatherData) 버튼으로 연다 — 네트워크는 새로 안 탄다.</summary>
internal sealed class WeatherDetailDialog : FitDialogForm
{
    private readonly DataGridView _hours;
    private readonly DataGridView _days;

    /// <summary>
    /// Every relative label (오늘/내일/모레) and every row filter is computed from the `now` argument,
    /// never from the system clock, so the same inputs always produce the same rows.
    /// </summary>
    public WeatherDetailDialog(WeatherData data, WeatherRegion region, WeatherView view, DateTime now)
    {
        Text = "날씨 자세히 보기 — " + region.Name;
        Font = new Font("맑은 고딕", 9.5f);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Color.White;
        Size = new Size(780, 700);
        MinimumSize = new Size(560, 480);

        // The seven RowStyles below are positional: the row index passed to each root.Controls.Add
        // call must match this order, or controls land in the wrong slot.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            Padding = new Padding(18, 14, 18, 8),
        };
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 제목
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 지금·습도·바람
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // 주의 배너
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // "앞으로 24시간"
        // This is the only Percent row, so the hourly grid absorbs all height the auto-sized rows
        // leave over, while the 5-day grid stays at 180 px.
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 시간대표(남는 공간을 차지한다)
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); // "5일 예보"
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 180)); // 5일 예보
        Controls.Add(root);

        // The base label is appended only when it is non-empty, so the heading can be just the
        // region name and "날씨".
        root.Controls.Add(new Label
        {
            Text = region.Name + " 날씨" + (view.BaseLabel.Length > 0 ? "  ·  기상청 " + view.BaseLabel : ""),
            AutoSize = true,
            Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            Margin = new Padding(0, 0, 0, 6),
        }, 0, 0);

        // 카드가 한 줄로 말하던 것 — 기온·하늘·(습도·바람)을 더 풀어 쓴다.
        var nowParts = new System.Collections.Generic.List<string> { "지금 " + view.CurrentTemp + (view.CurrentSky.Length > 0 ? " " + view.CurrentSky : "") };
        // When TodayLabel is empty the range is prefixed with "오늘". For example, a range "12°~21°"
        // with no label becomes "오늘 12°~21°".
        if (view.TodayRange.Length > 0) nowParts.Add((view.TodayLabel.Length > 0 ? view.TodayLabel : "오늘") + " " + view.TodayRange);
        if (view.TodayRain.Length > 0) nowParts.Add(view.TodayRain);
        // Humidity and wind are added only when the raw data has a current observation and that
        // individual value is present. Wind uses invariant "0.#", so 4.0 shows as "4" and 3.14 as
        // "3.1".
        if (data.Now is { } weatherNow)
        {
            if (weatherNow.Reh is { } humidity) nowParts.Add($"습도 {humidity}%");
            if (weatherNow.Wsd is { } wind) nowParts.Add("바람 " + wind.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "m/s");
        }
        root.Controls.Add(new Label
        {
            Text = string.Join("  ·  ", nowParts),
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(0, 0, 0, 6),
        }, 0, 1);

        // Each hint gets its own line with a warning-sign prefix. With no hints, the text is
        // empty.
        var banner = view.Hints.Count > 0 ? string.Join(Environment.NewLine, view.Hints.Select(h => "⚠ " + h)) : "";
        // The banner label is always added, even when empty, so rows 3–6 keep their indices. An
        // empty banner is hidden and its bottom margin is dropped.
        root.Controls.Add(new Label
        {
            Text = banner,
            AutoSize = true,
            ForeColor = UiTheme.WarningDark,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, banner.Length > 0 ? 8 : 0),
            Visible = banner.Length > 0,
        }, 0, 2);

        root.Controls.Add(SectionLabel("앞으로 24시간"), 0, 3);
        _hours = MakeGrid();
        _hours.Columns.Add("Time", "시각");
        _hours.Columns.Add("Sky", "날씨");
        _hours.Columns.Add("Temp", "기온");
        _hours.Columns.Add("Pop", "강수확률");
        // Only Sky stretches to fill the remaining width. Time, Temp and Pop keep fixed pixel
        // widths.
        Fixed(_hours, "Time", 130);
        _hours.Columns["Sky"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        Fixed(_hours, "Temp", 90);
        Fixed(_hours, "Pop", 100);

        // 시각 앞에 오늘·내일·모레, 그 뒤로는 날짜를 붙인다.
        foreach (var h in data.Hourly.Where(h => h.Time > now.AddMinutes(-30)).Take(24))
        {
            // Rows come from hours later than 30 minutes before `now`, at most 24 in source order,
            // so the 14:00 slot still shows at 14:20. Shift is the difference in calendar days: at
            // 23:00, a 01:00 slot gives 1 and reads "내일 01시", and anything 3 or more days away
            // reads like "7/3 09시".
            int shift = (h.Time.Date - now.Date).Days;
            string when = shift switch { 0 => "오늘", 1 => "내일", 2 => "모레", _ => h.Time.ToString("M/d", System.Globalization.CultureInfo.InvariantCulture) };
            // A missing precipitation probability shows as "—" instead of a percentage.
            int row = _hours.Rows.Add($"{when} {h.Time:HH}시", WeatherService.Label(h.Sky, h.Pty), WeatherService.Deg(h.Temp, "°"), h.Pop is { } popHour ? $"{popHour}%" : "—");
            // PaintWeatherCell reads this Tag to choose the icon. Only Sky cells get one, so the
            // other columns use default painting.
            _hours.Rows[row].Cells["Sky"].Tag = WeatherService.KindOf(h.Sky, h.Pty);
            // Probabilities of 60% or more are shown in blue bold. 59% and null values keep the
            // normal style.
            if (h.Pop is >= 60) { _hours.Rows[row].Cells["Pop"].Style.ForeColor = Color.FromArgb(0x1D, 0x4E, 0xD8); _hours.Rows[row].Cells["Pop"].Style.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold); }
        }
        root.Controls.Add(_hours, 0, 4);

        root.Controls.Add(SectionLabel("5일 예보"), 0, 5);
        _days = MakeGrid();
        _days.Columns.Add("Date", "날짜");
        _days.Columns.Add("Am", "오전");
        _days.Columns.Add("Pm", "오후");
        _days.Columns.Add("Range", "최저 / 최고");
        _days.Columns.Add("Pop", "강수확률(오전/오후)");
        _days.Columns.Add("Amount", "강수량·적설");
        Fixed(_days, "Date", 120);
        _days.Columns["Am"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _days.Columns["Pm"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        Fixed(_days, "Range", 100);
        Fixed(_days, "Pop", 170);
        Fixed(_days, "Amount", 110);
        // The weekday abbreviation uses Korean culture, while the M/d part stays invariant, giving
        // text like "7/3(목)".
        var koKr = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        // Only days on or after today that report HasValue are used, at most five. Past days never
        // appear, even when the data still contains them.
        foreach (var d in data.Days.Where(d => d.Date >= now.Date && d.HasValue).Take(5))
        {
            int shift = (d.Date - now.Date).Days;
            // The tag starts with a space so it can follow the weekday directly. Days three or
            // more ahead get no tag.
            string tag = shift switch { 0 => " 오늘", 1 => " 내일", 2 => " 모레", _ => "" };
            // This keeps any non-empty Pcp or Sno that is not the literal "none" text. Pcp "1mm"
            // with Sno "적설없음" shows "1mm". If both are "none", the cell shows "없음" because Pcp is
            // non-empty. If Pcp is empty, it shows "—".
            var precip = new[] { d.Pcp, d.Sno }.Where(s => s.Length > 0 && s is not ("강수없음" or "적설없음")).ToList();
            int row = _days.Rows.Add(
                $"{d.Date.ToString("M/d", System.Globalization.CultureInfo.InvariantCulture)}({d.Date.ToString("ddd", koKr)}){tag}",
                WeatherService.Label(d.SkyAm, d.PtyAm),
                WeatherService.Label(d.SkyPm, d.PtyPm),
                WeatherService.Deg(d.Min, "°") + " / " + WeatherService.Deg(d.Max, "°"),
                Pct(d.PopAm) + " / " + Pct(d.PopPm),
                precip.Count > 0 ? string.Join(", ", precip) : d.Pcp.Length > 0 ? "없음" : "—");
            // Morning and afternoon each get their own WeatherKind tag, so both cells draw an
            // icon.
            _days.Rows[row].Cells["Am"].Tag = WeatherService.KindOf(d.SkyAm, d.PtyAm);
            _days.Rows[row].Cells["Pm"].Tag = WeatherService.KindOf(d.SkyPm, d.PtyPm);
            // 날짜 칸의 글자색 — 행사가 걸린 날의 톤.
            var tone = WeatherService.DayTone(d.Date);
            // The date text is recoloured only when DayTone returns something other than None;
            // other dates keep the grid's default colour.
            if (tone != WeatherDayTone.None) _days.Rows[row].Cells["Date"].Style.ForeColor = WeatherCard.ToneColor(tone, UiTheme.TextStrong);
        }
        root.Controls.Add(_days, 0, 6);

        // 하단 — 출처와 닫기.
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = UiTheme.PanelBg, Padding = new Padding(18, 8, 18, 8) };
        // The button is fixed at 96×34 and docked to the right edge of the footer, so it keeps its
        // size at any dialog width.
        var close = UiHelpers.PrimaryButton("닫기");
        close.AutoSize = false;
        close.Size = new Size(96, 34);
        close.Dock = DockStyle.Right;
        // The button sets DialogResult OK, and because it is both AcceptButton and CancelButton,
        // Enter and Esc also close the dialog through it.
        close.DialogResult = DialogResult.OK;
        close.Click += (_, _) => Close();
        footer.Controls.Add(new Label
        {
            Text = "출처: " + (data.Source.Length > 0 ? data.Source : "기상청") + (view.Offline ? "  ·  연결 안 됨 — 마지막으로 받은 예보입니다" : ""),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = view.Offline ? UiTheme.WarningDark : UiTheme.TextMuted,
            Font = new Font("맑은 고딕", 8.5f),
        });
        footer.Controls.Add(close);
        Controls.Add(footer);

        AcceptButton = close;
        CancelButton = close;
        // Selection is cleared after the dialog is shown, so neither grid opens with a highlighted
        // first row.
        Shown += (_, _) => { _hours.ClearSelection(); _days.ClearSelection(); };

        DialogFit.Apply(this);
    }

    // 고정 폭 칸.
    private static void Fixed(DataGridView grid, string name, int width)
    {
        // Turning auto-size off must come before setting Width, or the column's fill or auto mode
        // would override the width.
        grid.Columns[name].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
        grid.Columns[name].Width = width;
    }

    /// <summary>
    /// Null becomes "—" and 30 becomes "30%". Pct is used for both halves of the "AM / PM"
    /// probability text.
    /// </summary>
    private static string Pct(int? p) => p is { } v ? $"{v}%" : "—";

    // 표 크기 회귀 테스트용.
    internal DataGridView HoursGridForTest => _hours;
    internal DataGridView DaysGridForTest => _days;

    private static Label SectionLabel(string text) => new()
    {
        Text = text,
        AutoSize = true,
        Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        ForeColor = UiTheme.TextStrong,
        Margin = new Padding(0, 6, 0, 4),
    };

    /// <summary>
    /// Both grids share this setup: read-only, no row headers, full-row selection, 28 px rows, dark
    /// headers with white text, and alternating row shading. The custom cell painter is attached
    /// here, so every grid built this way can draw icons.
    /// </summary>
    private static DataGridView MakeGrid()
    {
        var grid = UiHelpers.Grid();
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.RowTemplate.Height = 28;
        grid.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.TextStrong;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = UiTheme.TextStrong;
        grid.AlternatingRowsDefaultCellStyle.BackColor = UiTheme.PanelBg;
        grid.CellPainting += PaintWeatherCell;
        return grid;
    }

    /// <summary>날씨 칸 — 글자 앞에 종류별 그림을 그린다.</summary>
    private static void PaintWeatherCell(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header cells have index −1 and are left to default painting.
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics is null) return;
        // Cells without a WeatherKind tag return here, unhandled, so the grid paints them
        // normally.
        if (grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Tag is not WeatherKind kind) return;
        // The background, including the selection colour, is painted first, and the icon and text
        // are drawn over it.
        e.PaintBackground(e.CellBounds, cellsPaintSelectionBackground: true);
        // The icon is capped at 22 px. With 28 px rows, 28−4=24 gives 22, and the vertical offset
        // is (28−22)/2=3.
        int size = Math.Min(22, e.CellBounds.Height - 4);
        var icon = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + (e.CellBounds.Height - size) / 2, size, size);
        WeatherIcon.Draw(e.Graphics, icon, kind);
        // The text starts 6 px past the icon and stops 4 px before the cell's right edge, with
        // ellipsis if it overflows.
        var textRect = Rectangle.FromLTRB(icon.Right + 6, e.CellBounds.Y, e.CellBounds.Right - 4, e.CellBounds.Bottom);
        // Selected cells use the selection foreground colour, or white when none is set, so the
        // text stays readable on the highlight.
        bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
        TextRenderer.DrawText(
            e.Graphics,
            e.FormattedValue?.ToString() ?? "",
            e.CellStyle?.Font ?? grid.Font,
            textRect,
            selected ? e.CellStyle?.SelectionForeColor ?? Color.White : e.CellStyle?.ForeColor ?? UiTheme.TextPrimary,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        // Marking the event handled stops the grid from painting the cell again, which would draw
        // the text twice over the icon.
        e.Handled = true;
    }
}
