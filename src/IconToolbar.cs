/*
 * A white strip under the menu holds two rows of buttons: page buttons on the left, rebuilt from a
 * list of page keys, and a fixed set of tool buttons on the right. Every button is made by Tool
 * and sized by Shape, which reads _compact. The host subscribes to the events and pushes state
 * back through the Set methods. SetPageKeys rebuilds the left row, SetCompact reshapes the tools
 * and then rebuilds the pages, and the count and caption setters change single tool buttons found
 * by key. The screen tool opens its own menu, which marks the current mode each time it opens.
 */
namespace JalvaTec;

/// <summary>
/// 메뉴 아래의 그림 툴바. 왼쪽은 사용자가 고른 화면 단추(툴바 메뉴 설정), 오른쪽은 인쇄·엑셀·수신함 같은
/// 도구 단추다. 화면 단추를 오른쪽 클릭하면 툴바에서 빼거나 설정 창을 연다.
/// </summary>
internal sealed class IconToolbar : Panel
{
    /// <summary>오른쪽 도구 중 사용자가 숨길 수 있는 것(설정 키, 보이는 이름).</summary>
    public static readonly IReadOnlyList<(string Key, string Label)> HideableUtilities = new[]
    {
        ("print", "인쇄"), ("excel", "엑셀"), ("telegram", "매입 수신함"), ("pass", "유통이력"),
        ("points", "포인트"), ("screen", "화면"), ("remote", "원격지원"),
    };

    /// <summary>
    /// PageRequested and PageRemoved pass the page key of the clicked button, and
    /// ScreenModeRequested passes the chosen ScreenMode value; the others pass nothing.
    /// </summary>
    public event Action<string>? PageRequested;
    public event Action<string>? PageRemoved;
    public event Action? CustomizeRequested;
    public event Action? HelpClicked;
    public event Action? RemoteSupportClicked;
    public event Action? PrintRequested;
    public event Action? ExcelRequested;
    public event Action? TelegramRequested;
    public event Action? PassRequested;
    public event Action? PointsRequested;
    public event Action<string>? ScreenModeRequested;

    private readonly FlowLayoutPanel _pages = new() { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = false, Padding = new Padding(4, 2, 0, 0) };
    private readonly FlowLayoutPanel _tools = new() { Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(0, 2, 6, 0) };
    private readonly HelpTip _tips = new();
    /// <summary>
    /// Tool buttons by key. SetHiddenUtilities, SetPoints, SetRemoteCaption, the count setters and
    /// the screen tool's click all look buttons up here, so their keys must match the AddUtility
    /// calls.
    /// </summary>
    private readonly Dictionary<string, Button> _utilities = new();
    private readonly Button _customize;
    private readonly ContextMenuStrip _screenMenu = new() { Font = UiHelpers.MenuFont };
    /// <summary>
    /// A copy of the last page list, kept so SetCompact can rebuild the left row without the caller
    /// passing it again.
    /// </summary>
    private List<string> _keys = new();
    private bool _compact;
    /// <summary>
    /// The last badge counts, so a repeated identical count skips rewriting the caption and color.
    /// </summary>
    private int _telegramCount;
    private int _passCount;

    public IconToolbar()
    {
        BackColor = Color.White;
        Height = 66;
        Padding = new Padding(0, 0, 0, 1);
        // The ⋯ button is built with Tool but not through AddUtility, so it has no picture, no Tag
        // and no entry in _utilities, and SetCompact never reshapes it.
        _customize = Tool("⋯", "툴바에 꺼내 둘 화면을 고릅니다.", () => CustomizeRequested?.Invoke());
        // 화면 단추가 많아 왼쪽 줄이 넘쳐도 ⋯는 가려지지 않도록 오른쪽 도구 줄의 맨 앞(화면 단추 바로 다음)에 둔다.
        _tools.Controls.Add(_customize);
        AddUtility("print", "인쇄", "_printer", "현재 화면 인쇄 (F9)", () => PrintRequested?.Invoke());
        AddUtility("excel", "엑셀", "_excel", "지금 화면의 표를 엑셀로 저장", () => ExcelRequested?.Invoke());
        AddUtility("telegram", "매입 수신함", "telegram_inbox", "폰·텔레그램으로 받은 매입 사진과 주문", () => TelegramRequested?.Invoke());
        AddUtility("pass", "유통이력", "pass_report", "확인할 유통이력 신고", () => PassRequested?.Invoke());
        AddUtility("points", "포인트", "", "포인트 잔액 · 이번 달 기본 제공", () => PointsRequested?.Invoke());
        // The screen button is looked up in _utilities when clicked, and by then AddUtility has
        // stored it, so the menu opens under that button.
        AddUtility("screen", "화면", "", "화면 모드(자동·넓게·좁게)", () => UiHelpers.ShowMenuSmart(_screenMenu, _utilities["screen"]));
        AddUtility("remote", "원격지원", "remote_support", "원격지원 받기", () => RemoteSupportClicked?.Invoke());
        AddUtility("help", "도움말", "help", "사용설명서 (F1)", () => HelpClicked?.Invoke());
        foreach (var choice in new[] { ScreenMode.Auto, ScreenMode.Wide, ScreenMode.Compact })
        {
            // Tag keeps the mode value so the Opening handler can compare it with the current
            // choice.
            var item = new ToolStripMenuItem(ScreenMode.Label(choice)) { Tag = choice };
            item.Click += (_, _) => ScreenModeRequested?.Invoke(choice);
            _screenMenu.Items.Add(item);
        }
        _screenMenu.Opening += (_, _) =>
        {
            // The checks are recomputed on every opening, so a mode changed elsewhere is shown
            // correctly.
            foreach (ToolStripMenuItem item in _screenMenu.Items) item.Checked = (string)item.Tag! == ScreenMode.Choice;
        };
        Controls.Add(_pages);
        // _tools is added last and so is docked first: it takes its width on the right, and _pages
        // fills what is left.
        Controls.Add(_tools);
        // The tooltip helper and the shared screen menu are not child controls, so they are
        // disposed here.
        Disposed += (_, _) => { _tips.Dispose(); _screenMenu.Dispose(); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(UiTheme.BorderLight);
        // The bottom padding of 1 keeps the docked rows from covering this border line.
        e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
    }

    private int IconSize => _compact ? 20 : 30;

    private Button Tool(string text, string tip, Action click)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = Color.White,
            ForeColor = UiTheme.TextStrong, Font = UiHelpers.ToolbarButtonFont, Cursor = Cursors.Hand,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(1, 0, 1, 0), Padding = new Padding(2, 0, 2, 0),
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = UiHelpers.OutlineHover;
        b.Click += (_, _) => click();
        _tips.SetToolTip(b, tip);
        return b;
    }

    private void Shape(Button b, string artKey)
    {
        // The new picture is set before the old one is disposed. An empty art key, as for points
        // and screen, gives a text-only button.
        var old = b.Image;
        b.Image = artKey.Length > 0 ? ToolbarArtwork.Render(artKey, IconSize) : null;
        old?.Dispose();
        b.TextImageRelation = _compact ? TextImageRelation.ImageBeforeText : TextImageRelation.ImageAboveText;
        // Wide mode puts the picture above the text with a 64×60 minimum; compact mode puts it
        // beside the text with only a 30-pixel minimum height.
        b.MinimumSize = new Size(_compact ? 0 : 64, _compact ? 30 : 60);
    }

    private void AddUtility(string key, string text, string artKey, string tip, Action click)
    {
        var b = Tool(text, tip, click);
        b.Name = key;
        // Tag keeps the art key so SetCompact can render the picture again at the new size.
        b.Tag = artKey;
        Shape(b, artKey);
        _utilities[key] = b;
        _tools.Controls.Add(b);
    }

    /// <summary>
    /// A label from the toolbar extra entries wins; otherwise the page title is used.
    /// </summary>
    private static string Caption(string key) =>
        PageCatalog.ToolbarExtraEntries.FirstOrDefault(x => x.Key == key)?.Label ?? PageCatalog.TitleFor(key);

    /// <summary>왼쪽 화면 단추를 이 순서로 다시 만든다.</summary>
    public void SetPageKeys(List<string> keys)
    {
        // The list is copied before the row is cleared, so SetCompact can safely pass _keys
        // itself.
        _keys = keys.ToList();
        SuspendLayout();
        // The controls are listed first because removing them while looping over the collection
        // would fail. The image of each removed button is disposed with it, and its context menu
        // goes through the Disposed handler below.
        foreach (Control c in _pages.Controls.Cast<Control>().ToList())
        {
            _pages.Controls.Remove(c);
            (c as Button)?.Image?.Dispose(); c.Dispose();
        }
        foreach (var key in _keys)
        {
            // A per-key copy for the click and menu lambdas.
            var k = key;
            var caption = Caption(k);
            var b = Tool(caption, caption, () => PageRequested?.Invoke(k));
            b.Name = "page_" + k;
            // The page key also serves as the artwork key.
            Shape(b, k);
            var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
            menu.Items.Add("툴바에서 빼기", null, (_, _) => PageRemoved?.Invoke(k));
            menu.Items.Add("툴바 메뉴 설정…", null, (_, _) => CustomizeRequested?.Invoke());
            b.ContextMenuStrip = menu;
            b.Disposed += (_, _) => menu.Dispose();
            _pages.Controls.Add(b);
        }
        ResumeLayout();
    }

    /// <summary>좁은 화면에서는 그림을 작게, 글을 그림 옆에 둔다.</summary>
    public void SetCompact(bool compact)
    {
        // The early return needs at least one page button. While the left row is empty, every call
        // still resizes and reshapes, so the first call lays things out even if the mode has not
        // changed.
        if (_compact == compact && _pages.Controls.Count > 0) return;
        _compact = compact;
        Height = compact ? 38 : 66;
        // Tool buttons are reshaped in place, while page buttons are rebuilt from the saved keys.
        foreach (var b in _utilities.Values) Shape(b, (string)b.Tag!);
        SetPageKeys(_keys);
    }

    public void SetHiddenUtilities(IEnumerable<string> hidden)
    {
        var set = hidden.ToHashSet(StringComparer.Ordinal);
        // Only keys listed in HideableUtilities are touched, so help always stays visible. Every
        // listed key not in the set is shown again, so each call replaces the previous hidden set.
        foreach (var (key, _) in HideableUtilities)
            if (_utilities.TryGetValue(key, out var b)) b.Visible = !set.Contains(key);
    }

    public void SetRemoteCaption(string caption, string tip)
    {
        var b = _utilities["remote"];
        b.Text = caption;
        _tips.SetToolTip(b, tip);
    }

    public void SetPoints(PointService.Summary? summary) =>
        _utilities["points"].Text = summary == null ? "포인트" : PointService.BadgeText(summary);

    public void SetTelegramCount(int count)
    {
        if (_telegramCount == count) return;
        _telegramCount = count;
        Badge(_utilities["telegram"], "매입 수신함", count);
    }

    public void SetPassCount(int count)
    {
        if (_passCount == count) return;
        _passCount = count;
        Badge(_utilities["pass"], "유통이력", count);
    }

    /// <summary>건수가 있으면 이름 뒤에 (n)을 붙이고 주의색으로 보인다.</summary>
    private static void Badge(Button b, string text, int count)
    {
        // For example, a count of 1234 shows "매입 수신함 (1,234)" in the danger color. Zero or a
        // negative count restores the plain name and normal color.
        b.Text = count > 0 ? $"{text} ({count:#,0})" : text;
        b.ForeColor = count > 0 ? UiTheme.Danger : UiTheme.TextStrong;
    }
}
