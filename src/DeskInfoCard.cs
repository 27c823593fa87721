/*
 * Renders one dashboard card whose content comes from DeskSlot.Build for the card's Kind and
 * today's date. The card shows a title row with two links, either an empty message or a list of
 * left/right line pairs, and an optional source footer. Reload throws away and rebuilds every
 * child control, and the constructor calls it once. Double-clicking the card or its labels, or
 * clicking the "see all" link, goes through OpenDetail, which picks a popup or a page by Kind.
 * Right-clicking anywhere shows the DeskSlot menu.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed class DeskInfoCard : TableLayoutPanel
{
    /// <summary>
    /// The fonts are shared by every card and are never used directly: each one passes through
    /// MarketNewsCard.Fit before it reaches a label.
    /// </summary>
    private static readonly System.Drawing.Font TitleFont = new("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold);
    private static readonly System.Drawing.Font LineFont = new("맑은 고딕", 10f);
    private static readonly System.Drawing.Font StrongFont = new("맑은 고딕", 10f, System.Drawing.FontStyle.Bold);
    private static readonly System.Drawing.Font SmallFont = new("맑은 고딕", 8.5f);
    private static readonly System.Drawing.Font LinkFont = new("맑은 고딕", 9.5f, System.Drawing.FontStyle.Bold);
    private readonly AppDb _db;

    internal string Kind { get; }
    internal DeskSlot.View ViewForTest { get; private set; }

    public DeskInfoCard(AppDb db, string kind)
    {
        _db = db;
        Kind = kind;
        Dock = DockStyle.Fill;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // Column 0 takes all remaining width at 100 percent, while columns 1 and 2 size to the two
        // header links.
        ColumnCount = 3;
        BackColor = System.Drawing.Color.White;
        Margin = new Padding(0, 0, 0, 16);
        Padding = new Padding(16, 7, 16, 12);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        ColumnStyles.Add(new ColumnStyle());
        ColumnStyles.Add(new ColumnStyle());
        DoubleBuffered = true;
        ResizeRedraw = true;
        ContextMenuStrip = null;
        MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) DeskSlot.Menu(db).Show(this, e.Location);
        };
        Paint += (_, e) =>
        {
            var dpi = DashboardStyle.Dpi(this);
            DashboardStyle.Inset(e.Graphics, ClientRectangle, dpi);
            // The divider sits 44 logical pixels down, scaled by DPI, with a 16-pixel inset; at
            // 144 dpi that is 66 pixels down and 24 in.
            DashboardStyle.Divider(e.Graphics, Width, 44 * dpi / 96, 16 * dpi / 96);
        };
        Reload();
    }

    public void Reload()
    {
        DeskSlot.View v;
        // A SqliteException makes Reload return early, leaving the previous controls and
        // ViewForTest as they were; on the first call the card stays empty.
        try { v = DeskSlot.Build(_db, Kind, DateTime.Today); }
        catch (Microsoft.Data.Sqlite.SqliteException) { return; }
        ViewForTest = v;
        SuspendLayout();
        // The children are copied to a list first because disposing a child removes it from the
        // collection being enumerated, and Clear alone would not dispose them.
        foreach (var child in Controls.Cast<Control>().ToList()) child.Dispose();
        Controls.Clear();
        RowStyles.Clear();
        var fit = MarketNewsCard.Fit;
        var row = 0;
        Controls.Add(new Label { Text = v.Title, AutoSize = true, Font = fit(TitleFont), ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 0, 0, 12),
            MinimumSize = new System.Drawing.Size(0, 30), TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row);
        Controls.Add(DeskSlot.ChangeLink(_db, fit(LinkFont)), 1, row);
        var more = new LinkLabel { Text = "전체 보기", MinimumSize = new System.Drawing.Size(0, 30), TextAlign = System.Drawing.ContentAlignment.MiddleCenter, AutoSize = true,
            Font = fit(LinkFont), LinkColor = UiTheme.TextSecondary, ActiveLinkColor = UiTheme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(8, 2, 0, 0) };
        more.LinkClicked += (_, _) => OpenDetail();
        // The title row is row 0, so the lines start at row 1.
        Controls.Add(more, 2, row++);
        if (v.Lines.Count == 0)
        {
            var empty = new Label { Text = v.Empty, AutoSize = true, Font = fit(LineFont), ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 4, 0, 4) };
            Controls.Add(empty, 0, row);
            // The empty message spans all three columns so it is not clipped to the first one.
            SetColumnSpan(empty, 3);
            row++;
        }
        foreach (var x in v.Lines)
        {
            // 왼쪽은 셀을 채워 두고 AutoEllipsis — 글자 크기가 커도 칸이 줄지 않고 말줄임표로 자른다.
            var left = new Label { Text = x.Left, AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill,
                Font = fit(x.Strong ? StrongFont : LineFont), ForeColor = x.Strong ? UiTheme.TextStrong : UiTheme.TextPrimary,
                Height = fit(LineFont).Height + 8, TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 1, 0, 1), UseMnemonic = false };
            var right = new Label { Text = x.Right, AutoSize = true,
                Font = fit(x.Strong ? StrongFont : LineFont), ForeColor = x.Strong ? UiTheme.Danger : UiTheme.TextSecondary,
                Margin = new Padding(8, 5, 0, 1), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Controls.Add(left, 0, row);
            Controls.Add(right, 1, row);
            // The value spans columns 1 and 2 so it can use the width under both header links.
            SetColumnSpan(right, 2);
            row++;
        }
        var stretch = row++;
        if (v.Source.Length > 0)
        {
            var source = new Label { Text = v.Source, AutoSize = true, Font = fit(SmallFont), ForeColor = UiTheme.TextFaint, Margin = new Padding(0, 3, 0, 0) };
            Controls.Add(source, 0, row);
            SetColumnSpan(source, 3);
        }
        RowCount = row + 1;
        for (var i = 0; i < RowCount; i += 1)
            RowStyles.Add(i == stretch ? new RowStyle(SizeType.Percent, 100f) : new RowStyle());
        // 자식 라벨까지 더블클릭·우클릭 가능하도록
        foreach (System.Windows.Forms.Control child in Controls)
            if (child is not LinkLabel)
            {
                // LinkLabels are skipped, so their own clicks are not also turned into
                // double-click or menu handling.
                DashboardPopup.OnDoubleClick(child, OpenDetail);
                child.MouseUp += (_, e) =>
                {
                    if (e.Button == MouseButtons.Right) DeskSlot.Menu(_db).Show(child, e.Location);
                };
            }
        DashboardPopup.OnDoubleClick(this, OpenDetail);
        Visible = true;
        ResumeLayout();
    }

    private void OpenDetail()
    {
        // Any Kind other than these three does nothing; "due" also does nothing unless the owning
        // form is a MainForm.
        switch (Kind)
        {
            case "biz": DashboardPopup.Show(new BizWatchForm(_db), FindForm()); break;
            case "due":
                if (FindForm() is MainForm main) main.OpenPage("receivable_payable");
                break;
            case "tax": DashboardPopup.Show(TaxScheduleForm(_db), FindForm()); break;
        }
    }

    /// <summary>
    /// Builds a dialog listing the tax deadlines that fall from today through one year ahead, using
    /// the profile that TaxCalendar reads from the database.
    /// </summary>
    internal static Form TaxScheduleForm(AppDb db)
    {
        var form = new FitDialogForm { Text = "세금 신고 일정", StartPosition = FormStartPosition.CenterParent,
            ClientSize = new System.Drawing.Size(640, 520), Font = new System.Drawing.Font("맑은 고딕", 10f) };
        var grid = UiHelpers.Grid();
        grid.Dock = DockStyle.Fill;
        grid.Columns.Add("Date", "기한");
        grid.Columns.Add("Left", "잔여일");
        grid.Columns.Add("Title", "신고");
        grid.Columns[0].Width = 120;
        grid.Columns[1].Width = 80;
        grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        var today = DateTime.Today;
        var culture = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");
        var profile = TaxCalendar.ProfileOf(db);
        // This year and next year are merged because the one-year window crosses the year end; for
        // example, starting in November it reaches into next November. Both ends of the window are
        // inclusive.
        foreach (var e in TaxCalendar.Year(today.Year, profile).Concat(TaxCalendar.Year(today.Year + 1, profile))
                     .Where(e => e.Start.Date >= today && e.Start.Date <= today.AddYears(1))
                     .OrderBy(e => e.Start))
        {
            // A deadline 3 days away shows "D-3", while a deadline on today itself gets the today
            // label instead of "D-0".
            var left = (e.Start.Date - today).Days;
            grid.Rows.Add(e.Start.ToString("yyyy-MM-dd(ddd)", culture), left == 0 ? "오늘" : $"D-{left}", e.Title);
        }
        var note = new Label { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(8, 6, 8, 0),
            ForeColor = UiTheme.TextMuted, Text = "휴일이면 다음 영업일입니다. 사업자 형태(법인·간이·직원 유무)에 맞춰 선택했습니다." };
        form.Controls.Add(grid);
        form.Controls.Add(note);
        return form;
    }

}
