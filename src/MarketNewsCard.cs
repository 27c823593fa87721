/*
 * Shows a dashboard card of cached market prices, rebuilding all of its child controls from the
 * view that MarketWatch.BuildCard returns each time Reload runs. Bind lays out a header, action
 * links, one MarketLineView per line, and note and source labels whose original text is rewrapped
 * at spaces on every size change. MarketLineView paints each line itself. It measures the lead,
 * change and price with the same fonts and flags it draws with, and drops the price before
 * shortening the lead. Closing the detail dialog with OK or Retry reloads the card, and Retry also
 * reopens the dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// 대시보드 "시세 정보" 카드
internal sealed class MarketNewsCard : TableLayoutPanel
{
    /// <summary>
    /// Returns f itself when the scale is within 0.001 of 1. Otherwise it returns one cached Font
    /// per (font, scale) pair, so repeated rebuilds reuse the same object; for example, 10.5pt at
    /// scale 1.5 becomes 15.75pt. The lock guards the shared static dictionary.
    /// </summary>
    internal static Font Fit(Font f)
    {
        float scale = FontScaleForTest;
        if (Math.Abs(scale - 1f) < 0.001f) return f;
        lock (ScaledFonts)
        {
            if (!ScaledFonts.TryGetValue((f, scale), out var scaled))
            {
                scaled = new Font(f.FontFamily, f.Size * scale, f.Style);
                ScaledFonts[(f, scale)] = scaled;
            }
            return scaled;
        }
    }
    static readonly Font TitleFont = new("맑은 고딕", 10.5f, FontStyle.Bold);
    static readonly Font SmallFont = new("맑은 고딕", 8.5f);
    static readonly Font LinkFont = new("맑은 고딕", 9.5f, FontStyle.Bold);
    static readonly Font WaitFont = new("맑은 고딕", 10.0f);
    /// 검증용 글꼴 배율 — 1이 아니면 Fit이 글꼴을 그 배율로 키운다.
    internal static float FontScaleForTest { get; set; } = 1f;

    /// <summary>
    /// Only Fit touches this cache, and it never removes entries, so scaled fonts live as long as
    /// the process.
    /// </summary>
    static readonly Dictionary<(Font, float), Font> ScaledFonts = [];

    /// <summary>
    /// Stays null when nothing is cached; OpenDetail checks this.
    /// </summary>
    MarketNewsData? _data;
    List<MarketStoreItem> _store = [];
    readonly AppDb _db;

    public MarketNewsCard(AppDb db)
    {
        _db = db;
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ColumnCount = 2;
        BackColor = Color.White;
        Margin = new Padding(0, 0, 0, 16);
        Padding = new Padding(16, 7, 16, 12);
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        DoubleBuffered = true;
        ResizeRedraw = true;
        DoubleClick += (_, _) => OpenDetail();
        MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) DeskSlot.Menu(_db).Show(this, e.Location);
        };
        Paint += (_, e) =>
        {
            DashboardStyle.Inset(e.Graphics, ClientRectangle, DashboardStyle.Dpi(this));
            var dpi = DashboardStyle.Dpi(this);
            DashboardStyle.Divider(e.Graphics, Width, 44 * dpi / 96, 16 * dpi / 96);
        };
        // Runs before the card has a parent, so FitWrapLabels exits early here and wrapping first
        // happens on a later size change.
        Reload();
    }

    /// 검증 캡슐 DOM 검사용 — 카드에 실제 그려진 줄
    internal MarketCardView? View { get; private set; }

    public void Reload()
    {
        // Both are reset before the try so that a SqliteException still leaves an empty store and
        // watch list for Bind. If LoadCached itself throws, _data keeps its previous value.
        _store = [];
        var watch = new HashSet<string>();
        try
        {
            _data = MarketNewsService.LoadCached(_db);
            watch = MarketWatch.Load(_db);
            // 오래된 시세이면 저장소 항목을 만들지 않는다
            _store = _data is not null && _data.Rows.Count > 0 && !MarketNewsService.IsStale(_data, DateTime.Now)
                ? MarketNewsService.StoreItems(_db, _data, DateTime.Today) : [];
        }
        // 시세 저장소/관심 목록 조회 실패가 카드 표시를 막으면 안 된다
        catch (SqliteException) { }
        // BuildCard may return null, and Bind then hides the card.
        Bind(MarketWatch.BuildCard(_data, _store, watch));
    }

    void Bind(MarketCardView? view)
    {
        View = view;
        SuspendLayout();
        // The list is copied first because disposing a child removes it from Controls while the
        // loop would still be enumerating it.
        foreach (var c in Controls.Cast<Control>().ToList()) c.Dispose();
        Controls.Clear();
        RowStyles.Clear();
        // Cleared so that FitWrapLabels never rewraps labels that were just disposed.
        _wrapLabels.Clear();
        _wrapTexts.Clear();
        if (view is null) { Visible = false; ResumeLayout(); return; }

        int row = 0;
        var header = new StandardIconLabel
        {
            Text = view.Title, AutoSize = true, Font = Fit(TitleFont),
            ForeColor = UiTheme.TextStrong, Margin = new Padding(0, 0, 0, 12),
            MinimumSize = new Size(0, 30), TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.Hand,
        };
        // In the preparing state the card shows only the header and a wait note spanning both
        // columns. The header has no hand cursor and no double-click hooks are added.
        if (view.Preparing)
        {
            header.Cursor = Cursors.Default;
            Controls.Add(header, 0, row++);
            var wait = new Label
            {
                Text = view.Note, AutoSize = true, Font = WaitFont, ForeColor = UiTheme.TextMuted,
                Margin = new Padding(0, 2, 0, 2),
            };
            Controls.Add(wait, 0, row);
            SetColumnSpan(wait, 2);
            RowCount = row + 1;
            for (int i = 0; i < RowCount; i++) RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Visible = true;
            ResumeLayout();
            return;
        }
        // The header takes column 0 without advancing row, so the action links share its row in
        // column 1.
        Controls.Add(header, 0, row);

        var detailLink = new LinkLabel
        {
            Text = "전체 보기", MinimumSize = new Size(0, 30),
            TextAlign = ContentAlignment.MiddleCenter, AutoSize = true,
            Font = Fit(LinkFont), LinkColor = UiTheme.TextSecondary, ActiveLinkColor = UiTheme.Accent,
            LinkBehavior = LinkBehavior.HoverUnderline,
            Margin = new Padding(8, 2, 0, 0), Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        detailLink.LinkClicked += (_, _) => OpenDetail();
        var actions = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        actions.Controls.Add(DeskSlot.ChangeLink(_db, Fit(LinkFont)));
        actions.Controls.Add(detailLink);
        Controls.Add(actions, 1, row++);

        foreach (var line in view.Lines)
        {
            var item = new MarketLineView(line) { Dock = DockStyle.Top, Margin = new Padding(0, 2, 0, 2) };
            Controls.Add(item, 0, row);
            SetColumnSpan(item, 2);
            row++;
        }

        int wrapRow = row++;
        if (view.Note.Length > 0) AddWrapLabel("※ " + view.Note, UiTheme.TextMuted, row++);
        AddWrapLabel("출처: 한국농수산식품유통공사(KAMIS)", UiTheme.TextFaint, row);

        RowCount = row + 1;
        for (int i = 0; i < RowCount; i++)
            RowStyles.Add(i == wrapRow ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.AutoSize));

        FitWrapLabels();
        // Each direct child is registered so that double-clicking the card's contents, not just
        // its background, opens the detail dialog.
        foreach (Control c in Controls) DashboardPopup.OnDoubleClick(c, OpenDetail);
        Visible = true;
        ResumeLayout();
    }

    /// <summary>
    /// _wrapLabels and _wrapTexts are parallel lists that share an index. The texts keep the
    /// unwrapped originals, so every rewrap starts from the original string rather than from
    /// earlier line breaks.
    /// </summary>
    readonly List<Label> _wrapLabels = [];
    readonly List<string> _wrapTexts = [];

    void AddWrapLabel(string text, Color color, int row)
    {
        var label = new Label
        {
            Text = text, AutoSize = true, Font = Fit(SmallFont), ForeColor = color,
            Margin = new Padding(0, 3, 0, 0),
        };
        Controls.Add(label, 0, row);
        SetColumnSpan(label, 2);
        _wrapLabels.Add(label);
        _wrapTexts.Add(text);
    }

    /// 카드 폭에 맞춰 안내 줄을 공백에서 줄넘김한다 (WrapAtSpaces).
    void FitWrapLabels()
    {
        if (Parent is null) return;
        // The usable width is the client width minus the horizontal padding of 32 and 6 more. For
        // example, a client width of 400 gives 362, and any width of 40 or less leaves the text
        // unwrapped.
        int width = ClientSize.Width - Padding.Horizontal - 6;
        for (int i = 0; i < _wrapLabels.Count; i++)
        {
            string wrapped = width > 40 ? WrapAtSpaces(_wrapTexts[i], _wrapLabels[i].Font, width) : _wrapTexts[i];
            // Assigning Text only when it changes avoids a relayout on every resize.
            if (_wrapLabels[i].Text != wrapped) _wrapLabels[i].Text = wrapped;
        }
    }

    /// 공백에서 줄넘김 — TextRenderer.MeasureText로 잰다.
    internal static string WrapAtSpaces(string text, Font font, int width)
    {
        const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;
        int Width(string s) => TextRenderer.MeasureText(s, font, Size.Empty, flags).Width;
        // Text that already fits is returned as is. Otherwise words are packed greedily, and runs
        // of spaces collapse because empty entries are removed.
        if (Width(text) <= width) return text;
        var lines = new List<string>();
        var current = "";
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string joined = current.Length == 0 ? word : current + " " + word;
            // The current.Length check places the first word of a line even when it alone is wider
            // than the width, so long words are never split. For example, "a b c" at a width that
            // fits only "a b" gives "a b\nc".
            if (current.Length > 0 && Width(joined) > width) { lines.Add(current); current = word; }
            else current = joined;
        }
        lines.Add(current);
        return string.Join("\n", lines);
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        FitWrapLabels();
    }
    internal IReadOnlyList<Label> WrapLabelsForTest => _wrapLabels;

    void OpenDetail()
    {
        if (_data is null || _data.Rows.Count == 0) return;
        // The dialog receives the current data and store objects, so it must open before the next
        // Reload replaces them.
        var dialog = new MarketNewsDialog(_data, _store, _db);
        dialog.FormClosed += (_, _) =>
        {
            // The card may be disposed while the dialog is open.
            if (IsDisposed) return;
            // 확인으로 닫으면 카드를 다시 읽는다
            if (dialog.DialogResult == DialogResult.OK) Reload();
            // 다시 시도: 카드를 다시 읽고 창을 다시 연다
            if (dialog.DialogResult == DialogResult.Retry) { Reload(); BeginInvoke(OpenDetail); }
        };
        DashboardPopup.Show(dialog, FindForm());
    }

    internal IReadOnlyList<MarketLineView> LinesForTest => Controls.OfType<MarketLineView>().ToList();
}

/// 줄 그리기 전담 컨트롤 — 줄 안 크기·굵기 다른 조각(앞글·굵은 변화·가격)
internal sealed class MarketLineView : Control
{
    static readonly Font LeadFont = new("맑은 고딕", 10.0f);
    static readonly Font ChangeFont = new("맑은 고딕", 10.0f, FontStyle.Bold);
    static readonly Font PriceFont = new("맑은 고딕", 9.0f);
    /// <summary>
    /// Per-instance fonts come from Fit, which follows FontScaleForTest at the time of
    /// construction.
    /// </summary>
    readonly Font _leadFont, _changeFont, _priceFont;
    const TextFormatFlags Flags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix
        | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
    const int PriceGap = 14;
    readonly ToolTip _tip;

    public MarketLineView(MarketCardLine line)
    {
        // 검증용 글꼴 확대 (카드와 같은 의미, MarketNewsCard.FontScaleForTest와 한 쌍)
        _leadFont = MarketNewsCard.Fit(LeadFont);
        _changeFont = MarketNewsCard.Fit(ChangeFont);
        _priceFont = MarketNewsCard.Fit(PriceFont);
        _tip = new HelpTip();
        Line = line;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        // The height is the measured height of sample glyphs in the bold change font plus 8, and
        // at least 26.
        Height = Math.Max(26, TextRenderer.MeasureText("가▲", _changeFont, Size.Empty, Flags).Height + 8);
        BackColor = Color.White;
        // 잘린 줄은 마우스를 가져가면 말풍선으로 보인다
        _tip.SetToolTip(this, (line.Text + (line.PriceText.Length > 0 ? "  ·  " + line.PriceText : "")).Trim());
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }

    /// 그림이 쓰는 줄 — 검증 캡슐이 DOM으로 검사한다
    public MarketCardLine Line { get; }

    /// <summary>
    /// A null Direction and zero both fall to the default arm.
    /// </summary>
    Color ChangeColor => Line.Direction switch
    {
        > 0 => MarketNewsService.UpColor,
        < 0 => MarketNewsService.DownColor,
        _ => UiTheme.TextSecondary,
    };

    /// 폭에 맞춰 그릴 앞글과 가격 표시 여부를 정한다 — 그릴 때와 같은 글꼴·플래그로 잰다
    internal (string Lead, bool ShowPrice, bool Collapsed, int Width) LayoutFor(int width)
    {
        // There are three tiers: everything fits; the price (with its 14px gap) is dropped; or the
        // lead is shortened. For example, with lead 120, change 50 and price 74, a width of 200
        // drops the price and reports a width of 170.
        int leadWidth = TextRenderer.MeasureText(Line.Lead, _leadFont, Size.Empty, Flags).Width;
        int changeWidth = Line.Change.Length > 0
            ? TextRenderer.MeasureText(Line.Change, _changeFont, Size.Empty, Flags).Width : 0;
        int priceWidth = Line.PriceText.Length > 0 ? PriceGap
            + TextRenderer.MeasureText(Line.PriceText, _priceFont, Size.Empty, Flags).Width : 0;
        // 좁으면 가격부터 뺀다
        if (leadWidth + changeWidth + priceWidth <= width) return (Line.Lead, priceWidth > 0, false, leadWidth + changeWidth + priceWidth);
        if (leadWidth + changeWidth <= width) return (Line.Lead, false, false, leadWidth + changeWidth);
        // 더 좁으면 앞글(품목명)을 "…"으로 줄이고 변화 값은 끝까지 남긴다
        string lead = Line.Lead.TrimEnd();
        // Removes one character at a time until the lead, ellipsis and change fit, always keeping
        // at least one character. The loop measures with a trailing space even when there is no
        // change text.
        while (lead.Length > 1 && TextRenderer.MeasureText(lead + "… ", _leadFont, Size.Empty, Flags).Width
               + changeWidth > width)
            lead = lead[..^1];
        string shown = lead + (Line.Change.Length > 0 ? "… " : "…");
        return (shown, false, true, TextRenderer.MeasureText(shown, _leadFont, Size.Empty, Flags).Width + changeWidth);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Painting reuses LayoutFor so that the drawn pieces match the measured decision.
        var (lead, showPrice, collapsed, _) = LayoutFor(Width);
        int x = 0, h = Height;
        var baseColor = Line.Direction is null ? UiTheme.TextSecondary : UiTheme.TextStrong;
        TextRenderer.DrawText(e.Graphics, lead, _leadFont, new Rectangle(x, 0, Width, h), baseColor, Flags);
        // x advances by the measured lead width, so the change starts right after the lead, just
        // as LayoutFor assumed.
        x += TextRenderer.MeasureText(lead, _leadFont, Size.Empty, Flags).Width;
        if (Line.Change.Length > 0)
        {
            // The rectangle width is clamped at zero when x has already passed the control's
            // width.
            TextRenderer.DrawText(e.Graphics, Line.Change, _changeFont,
                new Rectangle(x, 0, Math.Max(0, Width - x), h), ChangeColor, Flags);
            x += TextRenderer.MeasureText(Line.Change, _changeFont, Size.Empty, Flags).Width;
        }
        if (showPrice)
        {
            x += PriceGap;
            TextRenderer.DrawText(e.Graphics, Line.PriceText, _priceFont,
                new Rectangle(x, 0, Math.Max(0, Width - x), h), UiTheme.TextMuted, Flags);
        }
    }
}
