/*
 * Shows a month calendar on the left and, on the right, what must be made on the selected day:
 * item totals, then each item's split across delivery stores. The constructor only builds the
 * layout and loads no data, so a caller must call RefreshAll or ShowDate before anything appears.
 * RefreshAll loads totals and notes for all 42 visible calendar cells and then calls ShowDay.
 * Changing the calendar selection calls only ShowDay. Buttons and a double-click on a day raise
 * Open with a view key and a date, and a Resize handler switches to a compact layout when the
 * panel is under 1000 pixels wide.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>라벨 작업실 홈 — 달력 + 그 날 납품표 + 인쇄.</summary>
internal sealed class LabelWorkPage : Panel
{
    /// <summary>
    /// Data source for the calendar range queries, the day's work lines and the order check before
    /// printing.
    /// </summary>
    private readonly AppDb _db;
    private readonly LabelMonthView _month;
    private readonly Label _monthTitle = new()
    {
        AutoSize = false, Width = 230, Height = 48, TextAlign = ContentAlignment.MiddleCenter,
        Font = new Font("맑은 고딕", 20, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59)
    };
    private readonly Label _dayTitle = new()
    {
        Dock = DockStyle.Top, Height = 48, Font = new Font("맑은 고딕", 20, FontStyle.Bold),
        TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly Label _daySum = new()
    {
        Dock = DockStyle.Top, Height = 36, Font = new Font("맑은 고딕", 14, FontStyle.Bold),
        ForeColor = Color.FromArgb(71, 85, 105), TextAlign = ContentAlignment.MiddleLeft
    };
    private readonly DataGridView _total = LabelMainForm.Grid(17);
    private readonly DataGridView _split = LabelMainForm.Grid(14);

    internal LabelMonthView MonthView => _month;
    internal DataGridView TotalGrid => _total;
    internal DataGridView SplitGrid => _split;

    /// <summary>
    /// The first argument is a view key, "ledger" or "input", and the second is the day it applies
    /// to; the double-click and the two action buttons raise it.
    /// </summary>
    public event Action<string, DateTime>? Open;

    public LabelWorkPage(AppDb db)
    {
        _db = db;
        Padding = new Padding(12);

        // Selection starts on tomorrow, matching the "내일" button, but the grids stay empty until
        // RefreshAll runs.
        _month = new LabelMonthView
        {
            Dock = DockStyle.Fill,
            MoreWord = "품목", LineFontSize = 13, LineBold = true,
            Selected = DateTime.Today.AddDays(1)
        };
        // A selection change inside the visible month only rebuilds the right side, because the
        // calendar totals already cover every visible cell.
        _month.SelectedChanged += (_, _) => ShowDay();
        _month.DayDoubleClicked += (_, d) => Open?.Invoke("ledger", d);

        var prev = NavButton("◀ 지난달");
        var next = NavButton("다음달 ▶");
        var tomorrow = NavButton("내일");
        // After the month changes, RefreshAll reloads the totals and notes, because the visible
        // 42-cell range now starts somewhere else.
        prev.Click += (_, _) => { _month.Month = _month.Month.AddMonths(-1); RefreshAll(); };
        next.Click += (_, _) => { _month.Month = _month.Month.AddMonths(1); RefreshAll(); };
        // RefreshAll runs even when the month may not change, so the title, totals and day panel
        // stay in step with the new selection.
        tomorrow.Click += (_, _) => { _month.Selected = DateTime.Today.AddDays(1); RefreshAll(); };
        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 58, WrapContents = false,
            Padding = new Padding(0, 4, 0, 0)
        };
        head.Controls.AddRange(new Control[] { prev, _monthTitle, next, tomorrow });
        // 버튼 줄 끝에 설명을 둔다.
        var hint = new Label
        {
            Text = "날짜마다 품목별 합계 · 누르면 오른쪽에 작업량",
            AutoSize = true, Margin = new Padding(16, 14, 0, 0),
            ForeColor = Color.FromArgb(100, 116, 139), Font = new Font("맑은 고딕", 11)
        };
        head.Controls.Add(hint);

        // Docking goes from the last added control to the first, so head, added after _month,
        // takes the top strip and the calendar fills the rest.
        var left = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 10, 0) };
        left.Controls.Add(_month);
        left.Controls.Add(head);

        // 오른쪽: 그 날 할 일 — 만들 양(품목) → 나누기(납품처)
        _total.Columns.Add("item", "품목");
        _total.Columns.Add("qty", "만들 수량");
        _total.Columns["item"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _total.Columns["qty"].Width = 150;
        _total.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _total.Columns["qty"].DefaultCellStyle.Font = new Font("맑은 고딕", 20, FontStyle.Bold);
        _total.Columns["qty"].DefaultCellStyle.ForeColor = Color.FromArgb(29, 78, 216);
        _total.Columns["item"].DefaultCellStyle.Font = new Font("맑은 고딕", 17, FontStyle.Bold);
        _total.RowTemplate.Height = 52;
        _total.ColumnHeadersHeight = 42;
        Bordered(_total);
        _split.Columns.Add("store", "납품처");
        _split.Columns.Add("qty", "나눌 수량");
        _split.Columns["store"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _split.Columns["qty"].Width = 150;
        _split.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _split.Columns["qty"].DefaultCellStyle.Font = new Font("맑은 고딕", 15, FontStyle.Bold);
        _split.RowTemplate.Height = 40;
        _split.ColumnHeadersHeight = 40;
        Bordered(_split);

        var toLedger = Small("🖨 이 날 장부·라벨 인쇄", Color.FromArgb(124, 58, 237));
        var toInput = Small("📝 이 날 주문 넣기", Color.FromArgb(5, 150, 105));
        toLedger.Click += (_, _) => Open?.Invoke("ledger", _month.Selected);
        toInput.Click += (_, _) => Open?.Invoke("input", _month.Selected);
        var actRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 60, WrapContents = false,
            Padding = new Padding(0, 8, 0, 0)
        };
        actRow.Controls.AddRange(new Control[] { toLedger, toInput });
        var print = LabelPreviewForm.BigButton(
            "🖨  작업표 인쇄 (A4)", Color.FromArgb(14, 116, 144), 56);
        print.Dock = DockStyle.Bottom;
        print.Click += (_, _) => PrintSheet();

        // The absolute rows hold the two captions at 36 and 44 pixels, and the 42%/58% rows share
        // the remaining height between the totals and split grids.
        var grids = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1
        };
        grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        grids.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        grids.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        grids.Controls.Add(Caption("① 만들 양 (품목별 합계)"), 0, 0);
        grids.Controls.Add(_total, 0, 1);
        grids.Controls.Add(Caption("② 다 만들면 납품처별로 나누기"), 0, 2);
        grids.Controls.Add(_split, 0, 3);
        _total.Dock = _split.Dock = DockStyle.Fill;

        // right is added to this panel's Controls last, so it docks to the right edge first and
        // left fills what is left.
        var right = new Panel { Dock = DockStyle.Right, Width = 560, BackColor = Color.White, Padding = new Padding(16, 8, 16, 12) };
        // 화면을 줄이면(우리 창 절반폭) 오른쪽 폭·달력 글씨·버튼 글씨도 줄여 안 잘리게.
        Resize += (_, _) =>
        {
            // The Width > 0 check keeps the zero-size first layout from switching to compact mode.
            bool half = Width > 0 && Width < 1000;
            right.Width = half ? 380 : 560;
            _month.Brief = half;
            hint.Visible = !half; // 버튼이 좁아지는데 옆의 설명은 남지 않게
            prev.Text = half ? "◀" : "◀ 지난달"; tomorrow.Width = half ? 70 : 110;
            next.Text = half ? "▶" : "다음달 ▶"; prev.Width = next.Width = half ? 52 : 110;
            _monthTitle.Width = half ? 200 : 230;
            // 좁은 화면에서는 버튼 글씨를 짧고 작게 한다.
            toLedger.Text = half ? "🖨 장부·라벨" : "🖨 이 날 장부·라벨 인쇄";
            toInput.Text = half ? "📝 주문 넣기" : "📝 이 날 주문 넣기";
            // A new Font object is created on every Resize event.
            toLedger.Font = toInput.Font = new Font("맑은 고딕", half ? 11 : 13, FontStyle.Bold);
            // 좁은 화면에서는 버튼 폭을 고정해 둘이 한 줄에 나란히 들어가게 한다.
            toLedger.AutoSize = toInput.AutoSize = !half;
            toLedger.MinimumSize = toInput.MinimumSize = new Size(half ? 158 : 150, 48);
            // In full mode AutoSize is true, so this fixed width gives way to the text width, with
            // the 150-pixel minimum as the floor; in compact mode both buttons stay 158 pixels
            // wide.
            toLedger.Size = toInput.Size = new Size(158, 48);
            _total.Columns["qty"].Width = _split.Columns["qty"].Width = half ? 130 : 150;
            _month.Invalidate();
        };
        // Adding order sets docking: actRow, added last, takes the very bottom, print sits above
        // it, _dayTitle takes the top with _daySum below it, and grids fills the middle.
        right.Controls.Add(grids);
        right.Controls.Add(_daySum);
        right.Controls.Add(_dayTitle);
        right.Controls.Add(print);
        right.Controls.Add(actRow);

        Controls.Add(left);
        Controls.Add(right);
    }

    /// <summary>표 칸에 선이 있어야 행이 섞이지 않는다.</summary>
    internal static void Bordered(DataGridView g)
    {
        g.CellBorderStyle = DataGridViewCellBorderStyle.Single;
        g.GridColor = Color.FromArgb(203, 213, 225);
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        g.BorderStyle = BorderStyle.FixedSingle;
    }

    /// <summary>
    /// BottomLeft alignment places each caption right above the grid in the next table row.
    /// </summary>
    private static Label Caption(string text) => new()
    {
        Text = text, Dock = DockStyle.Fill,
        Font = new Font("맑은 고딕", 13.5f, FontStyle.Bold),
        ForeColor = LabelMainForm.Navy, TextAlign = ContentAlignment.BottomLeft
    };

    // 넉넉한 높이·글씨의 달력 이동 버튼.
    private static Button NavButton(string text)
    {
        var b = new Button
        {
            Text = text, Width = 110, Height = 44, FlatStyle = FlatStyle.Flat,
            BackColor = Color.White, Font = new Font("맑은 고딕", 12, FontStyle.Bold),
            Cursor = Cursors.Hand, Margin = new Padding(0, 2, 4, 0)
        };
        b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        return b;
    }
    // 글씨는 동적으로 바꾸므로(AutoSize) 내용폭으로 커지고, Min은 좁은/분리창에서 덜 잘리게 둔다.
    private static Button Small(string text, Color back)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, Height = 48, MinimumSize = new Size(150, 48),
            FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White,
            Font = new Font("맑은 고딕", 13, FontStyle.Bold), Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 8, 0)
        };
        b.FlatAppearance.BorderSize = 0;
        return b;
    }

    // 선택한 날의 작업표를 인쇄 작업표 창(LabelWorkSheetForm)으로 연다.
    internal void PrintSheet()
    {
        // The check uses the same day key as ShowDay, so an empty day is caught before the
        // worksheet window opens.
        if (_db.GetLabelOrders(LabelLogic.Day(_month.Selected)).Count == 0)
        {
            // 인쇄 안 된 것이 아니라 보낼 주문이 없는 상황(단위 테스트는 조용).
            if (LabelWorkSheetForm.ShowForTest == null)
                MessageBox.Show(this, "이 날짜에는 납품 주문이 없습니다.", "작업표 인쇄");
            return;
        }
        // 창을 띄우고 인쇄는 그 창 안에서 한다.
        LabelWorkSheetForm.Open(FindForm(), _db, _month.Selected);
    }

    // ---------------- 데이터 ----------------

    internal void ShowDate(DateTime day) { _month.Selected = day; RefreshAll(); }

    public void RefreshAll()
    {
        // 품목별 합계도 grid(42일)에 보이는 칸만 — 달력이 N월+(N+1) 첫 주까지 보여주는데
        // 전·다음달인 칸인데도 합계에 잡혀 "N월은 30개인데 왜 더 나오지?"가 됐었다.
        var gs = _month.GridStart;
        // GridStart is the first of 42 cells (six weeks), so AddDays(41) is the last visible cell;
        // days from the previous and next month shown in the grid are included, and no days
        // outside it are.
        _month.Totals = LabelLogic.DayItemTotals(_db, gs, gs.AddDays(41));
        _month.Notes = _db.GetLabelNotesBetween(LabelLogic.Day(gs), LabelLogic.Day(gs.AddDays(41)));
        _monthTitle.Text =
            _month.Month.ToString("yyyy년 M월", System.Globalization.CultureInfo.InvariantCulture);
        _month.Invalidate();
        ShowDay();
    }

    private void ShowDay()
    {
        var d = _month.Selected;
        // 휴일/일요일은 제목도 빨간색(오른쪽 위젯은 칸 안 그려서 수동으로 입힘)
        var holiday = KoreanDayStyle.HolidayName(d);
        // This is exact DateTime equality, so "오늘"/"내일" shows only when Selected has no time part.
        var when = (d == DateTime.Today ? "오늘 " : d == DateTime.Today.AddDays(1) ? "내일 " : "");
        // The ko-KR culture makes ddd a Korean short weekday name, e.g. "(월)".
        _dayTitle.Text = when + d.ToString("M월 d일 (ddd)",
            System.Globalization.CultureInfo.GetCultureInfo("ko-KR")) + " 납품" +
            (holiday.Length > 0 ? "  " + holiday : "");
        // KoreanDayStyle.ColorOf picks the title color for this day, with dark blue as the
        // fallback.
        _dayTitle.ForeColor = KoreanDayStyle.ColorOf(d, Color.FromArgb(29, 78, 216));
        var lines = LabelLogic.WorkLines(_db, LabelLogic.Day(d));
        _total.Rows.Clear();
        _split.Rows.Clear();
        foreach (var w in lines)
        {
            _total.Rows.Add(w.Name, w.Total);
            // Each item gets a highlighted header row with an empty quantity cell, and its store
            // rows follow with indented names; the returned index h is used to style only that
            // header row.
            int h = _split.Rows.Add($"■ {w.Name}  (모두 {w.Total})", "");
            var hdr = _split.Rows[h];
            hdr.DefaultCellStyle.BackColor = Color.FromArgb(224, 231, 255);
            hdr.DefaultCellStyle.Font = new Font("맑은 고딕", 14, FontStyle.Bold);
            hdr.DefaultCellStyle.ForeColor = Color.FromArgb(30, 58, 138);
            foreach (var (store, qty) in w.Stores)
                _split.Rows.Add("     " + store, qty);
        }
        // Only the totals grid gets a placeholder row on an empty day, and the split grid stays
        // empty.
        if (lines.Count == 0)
            _total.Rows.Add("이 날은 납품 주문이 없습니다.", "");
        _total.ClearSelection();
        _split.ClearSelection();
        // Stores are counted once across items: if item A goes to stores X and Y and item B goes
        // to Y, the line shows 2 items and 2 stores, and N0 adds thousand separators to the unit
        // sum.
        _daySum.Text = lines.Count == 0 ? ""
            : $"품목 {lines.Count}가지 · 모두 {lines.Sum(w => w.Total):N0}개 · 납품처 " +
              $"{lines.SelectMany(w => w.Stores).Select(s => s.Item1).Distinct().Count()}곳";
    }
}
