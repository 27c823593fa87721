/*
 * Builds a two-level page menu from PageCatalog sections, hides items that the AppDb marks
 * invisible, and paints every row itself. Choosing an item does not open a page at once: the key
 * waits in _pendingKey, and OpenPending releases it after a keyboard delay or a posted call.
 * OpenPending keeps retrying on a short timer while key or mouse-button input sits in the thread's
 * queue, then raises PageSelected for the last key only. SetActivePage works the other way: the
 * host reports the current page and the tree selects that row with its select handler detached.
 * SetCollapsed swaps between the full menu and a single handle that fills the control.
 */
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 왼쪽 메뉴 트리. 이 앱 포지션은 "앱 안의 브라우저"라서 단계 바 대신 이 트리가
/// 페이지 뼈대다(changelog 1.19.0). 항목 선택 = 페이지 이동, 가시성은 환경설정 탭이
/// 정하고(1.24.0 — PageCatalog.IsVisible), 접힘 상태·너비는 앱이 보관한다(1.36.0).
/// 접으면 《/》 버튼 하나만 남아 폼 왼쪽 끝에 붙는다.
/// </summary>
internal sealed class TreeSidebar : UserControl
{
    /// <summary>
    /// Not a child control, so the Disposed handler in the constructor disposes it along with the
    /// two timers.
    /// </summary>
    private readonly ToolTip _toggleTip = new HelpTip();
    /// <summary>
    /// SetCollapsed swaps between the two toggle fonts. Level-0 rows use the category font and item
    /// rows use the item font. Focused item rows switch to the bold active font.
    /// </summary>
    private readonly Font _toggleFont = new("맑은 고딕", 8.5f, FontStyle.Bold);
    private readonly Font _toggleBoldFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private readonly Font _categoryFont = new("맑은 고딕", 9.75f, FontStyle.Bold);
    private readonly Font _itemFont = new("맑은 고딕", 9.0f);
    private readonly Font _activeFont = new("맑은 고딕", 9.0f, FontStyle.Bold);
    private static readonly Color BgColor = UiTheme.SidebarBg;
    private static readonly Color TextColor = UiTheme.TextStrong;
    private static Color BgActive => UiTheme.Accent;
    private static readonly Color BorderColor = UiTheme.FrameLine;
    private static readonly Color ToggleBg = UiTheme.Border;
    private static readonly Color ToggleHoverBg = UiTheme.TextFaint;
    private static readonly Color VersionColor = UiTheme.TextMuted;
    private readonly Panel _locationBox;
    private readonly Label _locationLabel;
    private readonly TreeView _tree;
    private readonly Button _toggle;
    private readonly Label _versionLabel;
    /// <summary>
    /// An empty value means no current page. ApplyVisibility re-applies the key only when it is
    /// non-empty, and OnDrawNode matches it against row tags when no item row is selected.
    /// </summary>
    private string _activeKey = "";
    private bool _collapsed;
    /// <summary>
    /// _pendingKey holds the newest chosen key that has not been opened yet. _openQueued keeps
    /// mouse selections from posting more than one OpenPending before it runs.
    /// </summary>
    private string? _pendingKey;
    private bool _openQueued;
    /// <summary>
    /// PageSelected fires from OpenPending, or directly from OnAfterSelect before the handle
    /// exists. UserToggled fires only on toggle clicks, so the host can tell a user action from a
    /// collapse state set by code.
    /// </summary>
    public event Action<string>? PageSelected;
    public event Action<bool>? CollapseChanged;
    public event Action<bool>? UserToggled;
    /// <summary>
    /// CollapsedWidth is also the height of the location box.
    /// </summary>
    public const int ExpandedWidth = 180;
    public const int CollapsedWidth = 34;
    private AppDb? _db;
    public const string CollapsedKey = "ui.sidebar_collapsed";
    /// <summary>
    /// Item rows use this key. OnDrawNode skips it, so item text starts at ItemTextX with no icon
    /// gap.
    /// </summary>
    private const string NoImage = "none";
    /// <summary>
    /// Drawing and tooltip measuring both use this x position, so their idea of the available room
    /// agrees.
    /// </summary>
    private const int ItemTextX = 22;
    public TreeSidebar()
    {
        BackColor = BgColor;
        Width     = ExpandedWidth;
        Padding   = new Padding(0, 0, 2, 0);
        DoubleBuffered = true;

        // 버전 정보는 주 기능 영역 하단 바깥에 둔다(changelog 1.44.0). 맨 아래에 Dock한다.
        _versionLabel = new StandardIconLabel
        {
            Dock      = DockStyle.Bottom,
            Height    = 20,
            Text      = "v1.46.0",
            ForeColor = VersionColor,
            Font      = new Font("맑은 고딕", 7.5f),
            TextAlign = ContentAlignment.MiddleCenter,
        };

        _toggle = new StandardActionButton
        {
            Dock      = DockStyle.Bottom,
            Height    = 28,
            Text      = "《",
            FlatStyle = FlatStyle.Flat,
            BackColor = ToggleBg,
            ForeColor = UiTheme.TextStrong,
            Font      = _toggleFont,
            Cursor    = Cursors.Hand,
        };
        _toggle.FlatAppearance.BorderSize = 0;
        // 1.19.0: 접으면 《 대신 **메뉴**라고 적힌 손잡이가 폼 왼쪽 끝에 남는다 — 메뉴를
        // 숨기는 조작이 아니라 도로 여는 자리라는 걸 이름으로 알려준다.
        _toggle.FlatAppearance.MouseOverBackColor = ToggleHoverBg;
        // Flips the state through SetCollapsed first, so UserToggled receives the new state.
        _toggle.Click += (_, _) => { SetCollapsed(!_collapsed); UserToggled?.Invoke(_collapsed); };

        _locationLabel = new StandardIconLabel
        {
            Dock      = DockStyle.Fill,
            Font      = new Font("맑은 고딕", 9f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding   = new Padding(8, 0, 0, 0),
            BackColor = Color.White,
        };
        // Height 34 fills the 46-high top panel exactly: 46 minus 6 + 6 padding leaves 34. Padding
        // 1 keeps the label off the outer pixel ring that Paint draws on.
        _locationBox = new() { Dock = DockStyle.Top, Height = CollapsedWidth, BackColor = Color.White, Padding = new(1) };
        _locationBox.Paint += (_, e) =>
        {
            var r = _locationBox.ClientRectangle;
            using var edge = new Pen(UiTheme.TextFaint);
            using var fold = new Pen(Color.White);
            // Dark lines go on the top and left edges and white lines on the bottom and right.
            e.Graphics.DrawLine(edge, r.Left, r.Top, r.Right - 1, r.Top);
            e.Graphics.DrawLine(edge, r.Left, r.Top, r.Left, r.Bottom - 1);
            e.Graphics.DrawLine(fold, r.Left, r.Bottom - 1, r.Right - 1, r.Bottom - 1);
            e.Graphics.DrawLine(fold, r.Right - 1, r.Top, r.Right - 1, r.Bottom - 1);
        };
        _locationBox.Controls.Add(_locationLabel);

        // 대분류 그룹 아래 하위 항목을 두고, 글씨 크기·들여쓰기로 위계를 세운다.
        _tree = new MenuTree
        {
            Dock          = DockStyle.Fill,
            BackColor     = BgColor,
            BorderStyle   = BorderStyle.None,
            ShowLines     = false,
            ShowRootLines = true,
            FullRowSelect = true,
            HideSelection = false,
            ItemHeight    = 26,
            Indent        = 14,
            // 가로로 가려진 글은 마우스를 올리면 풍선으로 전부 보여준다.
            ShowNodeToolTips = true,
            Font          = _itemFont,
            DrawMode      = TreeViewDrawMode.OwnerDrawAll,
            ImageList     = BuildImageList(),
        };
        _tree.DrawNode    += OnDrawNode;
        _tree.AfterSelect += OnAfterSelect;
        // Both timers lead to OpenPending. Neither stops itself on Tick; OpenPending stops them.
        _keyDelay.Tick += (_, _) => OpenPending();
        _inputWait.Tick += (_, _) => OpenPending();
        Disposed += (_, _) => { _keyDelay.Dispose(); _inputWait.Dispose(); _toggleTip.Dispose(); };
        // Picks the third child as the row that must stay in view, or the last child if there are
        // fewer. Five children give Nodes[2] and one child gives Nodes[0]. A category with no
        // children uses itself. The call is posted so it runs after the expand has finished its
        // layout.
        _tree.AfterExpand += (_, e) =>
        {
            if (e.Node == null) return;
            SetFolderIcon(e.Node, true);
            // 펼친 카테고리의 하위 메뉴가 보이면 트리 꼭대기를 첫 줄로 되돌린다.
            var focus = e.Node.Nodes.Count > 0 ? e.Node.Nodes[Math.Min(2, e.Node.Nodes.Count - 1)] : e.Node;
            if (_tree.IsHandleCreated) _ = _tree.BeginInvoke(() => KeepTopVisible(focus));
        };
        _tree.AfterCollapse += (_, e) => { if (e.Node != null) SetFolderIcon(e.Node, false); };
        // 대분류는 하나만 펼친다(1.37.0) — 펼 때 다른 대분류를 접는다.
        _tree.BeforeExpand += (_, e) =>
        {
            var opening = e.Node;
            // A null node gives null != 0 and returns here. Only root categories collapse their
            // siblings. Each collapse raises AfterCollapse, which resets that folder icon.
            if (opening?.Level != 0) return;
            foreach (TreeNode node in _tree.Nodes)
                if (!ReferenceEquals(node, opening) && node.IsExpanded) node.Collapse();
        };
        // 트리 폭이 바뀌면(접기/펼치기) 가려진 글 판정이 달라진다 — 다시 계산한다.
        _tree.SizeChanged += (_, _) => UpdateNodeTips();

        // _db is still null here, so every item is added and MenuLabel receives a null database.
        BuildNodes();

        var navPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 6, 2, 0), BackColor = BgColor };
        navPanel.Controls.Add(_tree);

        var topPanel = new Panel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6, 6, 6, 6), BackColor = BgColor };
        topPanel.Controls.Add(_locationBox);

        // Docking handles the last-added control first. The version label therefore takes the very
        // bottom, the toggle sits above it, the top panel docks at the top, and the nav panel
        // fills the rest.
        Controls.Add(navPanel);
        Controls.Add(topPanel);
        Controls.Add(_toggle);
        Controls.Add(_versionLabel);
        // Draws a two-pixel border in the last two columns. The right padding of 2 keeps child
        // controls off those columns.
        Paint += (_, e) =>
        {
            using var p = new Pen(BorderColor);
            e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height);
            e.Graphics.DrawLine(p, Width - 2, 0, Width - 2, Height);
        };
    }
    /// <summary>
    /// The four keys added here must match the strings that BuildNodes, SetFolderIcon and
    /// OnDrawNode look up.
    /// </summary>
    private static ImageList BuildImageList()
    {
        var list = new ImageList { ImageSize = new Size(20, 20), ColorDepth = ColorDepth.Depth32Bit };
        // 1.34.0: 파일이 아니라 글리프로 그린 아이콘 — 폴더 닫힘/열림과 문서.
        // 아이콘 색은 한 톤씩 달리해 대분류↔항목이 한 덩어리로 보이지 않게 한다.
        list.Images.Add("folder_closed", StandardUiIcons.Bitmap("\uE8B7", 20, UiTheme.TextSecondary));
        list.Images.Add("folder_open", StandardUiIcons.Bitmap("\uE838", 20, UiTheme.AccentDark));
        list.Images.Add("document", StandardUiIcons.Bitmap("\uE8A5", 20, UiTheme.TextSecondary));
        // 그림 없는 줄용 빈 칸.
        list.Images.Add(NoImage, new Bitmap(20, 20));
        return list;
    }
    private static void AddImage(ImageList list, string key, string path)
    {
        if (File.Exists(path)) list.Images.Add(key, Image.FromFile(path));
        else
        {
            // 파일이 없으면 빈 칸만 둔다.
            var bmp = new Bitmap(20, 20);
            list.Images.Add(key, bmp);
        }
    }
    internal string ActiveKeyForTest => _activeKey;
    /// <summary>
    /// Setting SelectedNode raises AfterSelect like a mouse choice, so the key goes through the
    /// same queued open path.
    /// </summary>
    internal void SelectForTest(string key)
    {
        foreach (TreeNode s in _tree.Nodes)
            foreach (TreeNode n in s.Nodes)
                if (n.Tag as string == key) { _tree.SelectedNode = n; return; }
    }

    internal void SelectGroupForTest() => _tree.SelectedNode = _tree.Nodes.Count > 0 ? _tree.Nodes[0] : null;
    internal IReadOnlyList<string> VisibleKeysForTest =>
        _tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>()).Select(n => n.Tag as string ?? "").ToList();
    internal IReadOnlyList<string> VisibleLabelsForTest =>
        _tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>()).Select(n => n.Text).ToList();
    /// <summary>
    /// Compares a joined string of visible labels with the last one. When nothing changed, the tree
    /// is left alone and keeps its expansion and scroll. A rebuild opens the second category, then
    /// SetActivePage reselects the current row and expands its own category instead.
    /// </summary>
    public void ApplyVisibility(AppDb db)
    {
        _db = db;
        var signature = string.Join(",", PageCatalog.TreePages.SelectMany(s => s.Items)
            .Where(i => PageCatalog.IsVisible(db, i.Key))
            .Select(i => PageCatalog.MenuLabel(db, i)));
        if (signature == _visibilitySignature) return;
        _visibilitySignature = signature;
        var active = _activeKey;
        BuildNodes();
        if (active.Length > 0) SetActivePage(active);
    }
    private string _visibilitySignature = "";

    /// <summary>1.33.0: 키보드 이동은 모아두었다 한 메뉴만 연다 — 화살표로 위치를
    /// 찾는 동안의 중간 메뉴들을 건너뛴다.</summary>
    private readonly System.Windows.Forms.Timer _keyDelay = new() { Interval = 250 };

    /// <summary>입력 줄이 비어 있을 때만 실제 이동을 여는 정지 시계.</summary>
    private readonly System.Windows.Forms.Timer _inputWait = new() { Interval = 30 };

    /// <summary>
    /// Empty categories are still added. BeginUpdate and EndUpdate must stay paired, or the tree
    /// stops repainting.
    /// </summary>
    private void BuildNodes()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (var section in PageCatalog.TreePages)
        {
            // 평면 항목이 아니라 대분류 그룹으로 묶는다.
            var cat = new TreeNode(section.Title) { ImageKey = "folder_closed", SelectedImageKey = "folder_closed", NodeFont = _categoryFont };
            foreach (var item in section.Items)
            {
                // 환경설정에서 숨긴 항목은 메뉴에서 뺀다.
                if (_db == null || PageCatalog.IsVisible(_db, item.Key)) cat.Nodes.Add(new TreeNode(PageCatalog.MenuLabel(_db, item)) { Tag = item.Key, ImageKey = NoImage, SelectedImageKey = NoImage, NodeFont = _itemFont });
            }
            _tree.Nodes.Add(cat);
        }
        // The second category opens by default. With a single category nothing is expanded.
        if (_tree.Nodes.Count > 1)
        {
            _tree.Nodes[1].Expand();
            SetFolderIcon(_tree.Nodes[1], true);
        }
        _tree.EndUpdate();
        UpdateNodeTips();
    }

    /// <summary>
    /// 글씨가 잘린 줄에만 풍선(이름 전문)을 단다(1.36.0 1차 리뷰). FullRowSelect라 마우스가
    /// 줄 어디에 있든 같은 풍선이 ToolTipText가 비지 않은 줄에서 뜬다 — 잘리지 않은 줄은 비운다.
    /// 풍선 제목: 대분류 = 캡션(9.75pt), 하위 = 본문(9pt) — 그림·들여쓰기를 뺀 실제 폭으로 잰다.
    /// </summary>
    private void UpdateNodeTips()
    {
        // With 20-pixel images this is 24.
        var folderIcon = (_tree.ImageList?.ImageSize.Width ?? 0) + 4;    // 그림 + 여백 폭
        void SetTip(TreeNode node, Font font)
        {
            // 위계 기호가 제목에 섞여 와도 풍선과 칸에서는 떼어낸다 — 잴 때부터.
            var label = StandardUiIcons.CleanCaption(node.Text);
            // Category text starts at Indent plus the icon allowance, 14 + 24 = 38. Item text
            // starts at 22. With a client width of 170, an item has 170 − 22 − 2 = 146 pixels, and
            // any wider label gets a tooltip.
            var textX = node.Level == 0 ? _tree.Indent + folderIcon : ItemTextX;
            var room  = _tree.ClientSize.Width - textX - 2;
            var width = TextRenderer.MeasureText(label, font, Size.Empty, TextFormatFlags.NoPadding).Width;
            // An empty string means the row shows no balloon.
            node.ToolTipText = width > room ? label : "";
        }
        foreach (TreeNode section in _tree.Nodes)
        {
            SetTip(section, _categoryFont);
            foreach (TreeNode item in section.Nodes) SetTip(item, _itemFont);
        }
    }
    internal IReadOnlyList<string> TippedLabelsForTest =>
        _tree.Nodes.Cast<TreeNode>().SelectMany(s => s.Nodes.Cast<TreeNode>().Prepend(s))
            .Where(n => n.ToolTipText.Length > 0).Select(n => n.ToolTipText).ToList();
    internal IReadOnlyList<string> ExpandedSectionsForTest =>
        _tree.Nodes.Cast<TreeNode>().Where(n => n.IsExpanded).Select(n => n.Text).ToList();

    /// <summary>대분류 폴더 아이콘을 열림/닫힘에 맞춘다(1.34.0).</summary>
    private static void SetFolderIcon(TreeNode node, bool open)
    {
        // Only root rows change icon. Item rows keep NoImage.
        if (node.Level != 0) return;
        node.ImageKey = open ? "folder_open" : "folder_closed";
        // Kept equal so a selected category shows the same folder icon.
        node.SelectedImageKey = node.ImageKey;
    }

    /// <summary>
    /// Owner-draws the whole row in this order: background, expand knob, highlight chip, icon, then
    /// clipped text.
    /// </summary>
    private void OnDrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        if (e.Node == null) return;

        // 선택 상태는 이벤트가 넘겨준 그리기 상태에서 읽는다.
        var hot = (e.State & TreeNodeStates.Selected) != 0;
        // 메뉴 항목이 선택돼 있으면 선택 항목을, 아니면 현재 페이지를 진하게 표시한다.
        var keyOn = _tree.SelectedNode?.Tag is string;
        var focused = e.Node.Tag is string k && (keyOn ? hot : k == _activeKey);
        var f = e.Node.Level == 0 ? _categoryFont : _itemFont;
        // Spans the full client width rather than e.Bounds, so the background covers the whole
        // line.
        var row = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, e.Bounds.Height);
        Color color = focused ? UiTheme.AccentDark : TextColor;

        using (var bg = new SolidBrush(BgColor))
            e.Graphics.FillRectangle(bg, row);

        // 손잡이(+/−)는 우리가 직접 그린다.
        int left = e.Node.Level * _tree.Indent;
        if (e.Node.Nodes.Count > 0)
        {
            // An 8×8 box centred in the indent column: (14 − 9) / 2 = 2 from the left, and (26 −
            // 9) / 2 = 8 from the row top. It always draws a minus, and adds the vertical stroke
            // only while collapsed, which makes a plus.
            var knob = new Rectangle(left + (_tree.Indent - 9) / 2, row.Y + (row.Height - 9) / 2, 8, 8);
            using var pen = new Pen(UiTheme.TextSecondary);
            e.Graphics.DrawRectangle(pen, knob);
            e.Graphics.DrawLine(pen, knob.Left + 2, knob.Top + 4, knob.Right - 2, knob.Top + 4);
            if (!e.Node.IsExpanded) e.Graphics.DrawLine(pen, knob.Left + 4, knob.Top + 2, knob.Left + 4, knob.Bottom - 2);
        }
        // 하위 메뉴 줄은 글자 시작 좌표를 고정한다.
        left = e.Node.Level == 0 ? left + _tree.Indent : ItemTextX;

        // 위계 기호는 떼어내고 그린다.
        var text = StandardUiIcons.CleanCaption(e.Node.Text);
        var textFont = focused && e.Node.Level > 0 ? _activeFont : f;
        if (focused || hot)
        {
            // The chip width is icon allowance + text + 8, clipped to the row, starting 3 pixels
            // left of the text. Item text 60 wide gives a chip 68 wide starting at x 19. A focused
            // row gets white fill with an accent border. A selected row that is not focused, such
            // as a category, gets the Border colour.
            var textWidth = TextRenderer.MeasureText(e.Graphics, text, textFont, Size.Empty, TextFormatFlags.NoPadding).Width;
            var folderIcon = e.Node.Level == 0 ? (_tree.ImageList?.ImageSize.Width ?? 0) + 4 : 0;    // 그림과 글씨 사이 틈을 포함한다
            var chip = new Rectangle(left - 3, row.Y + 1, Math.Min(row.Right - left, folderIcon + textWidth + 8), row.Height - 3);
            using var fill = new SolidBrush(focused ? Color.White : UiTheme.Border);
            e.Graphics.FillRectangle(fill, chip);
            if (focused) using (var edge = new Pen(UiTheme.Accent)) e.Graphics.DrawRectangle(edge, chip);
        }

        var key = hot ? e.Node.SelectedImageKey : e.Node.ImageKey;
        var list = _tree.ImageList;
        // Skips NoImage and unknown keys, so left only moves when an icon is actually drawn.
        if (list != null && key.Length > 0 && key != NoImage && list.Images.ContainsKey(key))
        {
            var img = list.Images[key];
            e.Graphics.DrawImage(img, left, row.Y + (row.Height - img.Height) / 2, img.Width, img.Height);
            // Adds 24 for a 20-pixel image, the same allowance UpdateNodeTips uses.
            left += img.Width + 4;
        }
        // 남은 폭 안에서만 글을 그리고, 넘치면 말줄임표를 단다.
        TextRenderer.DrawText(e.Graphics, text, textFont,
            new Rectangle(left, row.Y, Math.Max(0, row.Right - left), row.Height), color,
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
    }

    /// <summary>
    /// Item rows queue their key. A category or empty selection cancels a pending keyboard open.
    /// </summary>
    private void OnAfterSelect(object? sender, TreeViewEventArgs e)
    {
        // 선택한 메뉴를 먼저 다시 그린 뒤 연다.
        var key = e.Node?.Tag as string;
        if (key != null)
        {
            // Without a handle, neither BeginInvoke nor the timers can deliver, so the page opens
            // at once.
            if (!IsHandleCreated) { PageSelected?.Invoke(key); return; }
            // 키보드 이동은 잠시 모았다가, 마우스 선택은 BeginInvoke로 연다. 연달아 고르면
            // **마지막 항목만** 연다.
            _pendingKey = key;
            // Paints the new selection now, before any page-opening work runs.
            _tree.Update();
            if (e.Action == TreeViewAction.ByKeyboard)
            {
                // Stop then Start restarts the full 250 ms, so fast arrow presses keep pushing the
                // open back.
                _keyDelay.Stop(); _keyDelay.Start();
            }
            else if (!_openQueued)
            {
                _openQueued = true;
                _ = BeginInvoke(OpenPending);
            }
        }
        else { _keyDelay.Stop(); _pendingKey = null; }
    }

    /// <summary>
    /// 시험에서 입력 대기 판정을 바꿔 끼우는 자리. 비어 있으면 실제 메시지 큐를 본다.
    /// </summary>
    internal static Func<bool>? InputWaitingForTest;

    /// <summary>
    /// The high-order word of the result lists the input kinds currently in the queue, so
    /// InputWaiting shifts it down by 16 and masks it with the same flags.
    /// </summary>
    [DllImport("user32.dll")] private static extern uint GetQueueStatus(uint flags);
    private const uint QS_KEY = 0x0001;
    private const uint QS_MOUSEBUTTON = 0x0004;

    // 키 입력이나 마우스 버튼 입력이 큐에 남아 있으면 참.
    private static bool InputWaiting()
    {
        // Without user32 (Mono off Windows) the queue can't be read and nothing counts as waiting.
        try
        {
            uint status = GetQueueStatus(QS_KEY | QS_MOUSEBUTTON);
            return (status >> 16 & (QS_KEY | QS_MOUSEBUTTON)) != 0;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return false; }
    }

    /// <summary>
    /// While input is waiting, it restarts the 30 ms timer and leaves the pending key and flags
    /// untouched so the next tick tries again. Otherwise it stops both timers, clears the flag,
    /// takes and clears the key, then raises PageSelected.
    /// </summary>
    private void OpenPending()
    {
        var test = InputWaitingForTest ?? InputWaiting;
        if (test())
        {
            _inputWait.Stop();
            _inputWait.Start();
            return;
        }
        _inputWait.Stop();
        _openQueued = false;
        _keyDelay.Stop();
        var key = _pendingKey;
        _pendingKey = null;
        // A posted call or timer tick can arrive after disposal; nothing is raised then.
        if (key != null && !IsDisposed) PageSelected?.Invoke(key);
    }

    /// <summary>
    /// Searches item rows only, and the first matching tag wins. The select handler is detached
    /// during the change so that a page the host just opened is not queued to open again.
    /// </summary>
    public void SetActivePage(string key)
    {
        _activeKey = key;
        _locationLabel.Text = PageCatalog.LocationFor(key);
        foreach (TreeNode section in _tree.Nodes)
        foreach (TreeNode node in section.Nodes)
        {
            if (node.Tag is string k && k == key)
            {
                _tree.AfterSelect -= OnAfterSelect;
                _tree.SelectedNode = node;
                // This raises BeforeExpand, which collapses the other categories, and AfterExpand,
                // which posts its own KeepTopVisible.
                section.Expand();           // 선택된 항목이 접힌 카테고리에 있으면 펼친다
                _tree.AfterSelect += OnAfterSelect;
                // The focused row depends on _activeKey as well as the selection, so a repaint is
                // forced even when the selection stays the same.
                _tree.Invalidate();
                if (_tree.IsHandleCreated) _ = _tree.BeginInvoke(() => KeepTopVisible(node));
                return;
            }
        }
        // 메인 메뉴처럼 사이드바에 항목이 없는 화면 — 이전 위치 표시가 남지 않게 지운다.
        _tree.AfterSelect -= OnAfterSelect;
        _tree.SelectedNode = null;
        _tree.AfterSelect += OnAfterSelect;
        _tree.Invalidate();
    }

    /// <summary>
    /// 주어진 줄이 첫 화면 안에 들면 트리 꼭대기를 메뉴 목록 첫 줄로 되돌린다 —
    /// 펼침으로 꼭대기가 밀려 목록이 올라가 보이던 것을 잡는다.
    /// </summary>
    internal void KeepTopVisible(TreeNode focus)
    {
        // This runs through BeginInvoke, so a rebuild may have removed the node from the tree
        // before it executes.
        if (focus == null || focus.TreeView != _tree || _tree.Nodes.Count == 0 || _tree.IsDisposed) return;
        int focusRow = 0;
        for (var n = _tree.Nodes[0]; n != null && n != focus; n = n.NextVisibleNode) focusRow++;
        if (focusRow < _tree.VisibleCount && _tree.TopNode != _tree.Nodes[0])
            _tree.TopNode = _tree.Nodes[0];
    }

    internal string TopTextForTest => _tree.TopNode?.Text ?? "";
    internal TreeView TreeForTest => _tree;

    /// <summary>
    /// Does not change the control's width; the host reacts to CollapseChanged. The event fires on
    /// every call, even when the state is unchanged.
    /// </summary>
    public void SetCollapsed(bool collapsed)
    {
        _collapsed = collapsed;
        _toggle.Dock = collapsed ? DockStyle.Fill : DockStyle.Bottom;
        _toggle.Text = collapsed ? "》\n\n메\n뉴" : "《";
        _toggle.BackColor = collapsed ? UiTheme.Accent : ToggleBg;
        _toggle.ForeColor = collapsed ? Color.White : UiTheme.TextStrong;
        _toggle.FlatAppearance.MouseOverBackColor = collapsed ? UiTheme.AccentDark : ToggleHoverBg;
        _toggle.Font = collapsed ? _toggleBoldFont : _toggleFont;
        // 접힌 손잡이는 "메뉴"라는 글자가 보이지만 펼친 《도 다음에 무엇이 펼쳐지는지가
        // 한눈에 보이지 않는다 — 풍선으로 받친다(1.36.0 검토).
        _toggleTip.SetToolTip(_toggle, collapsed ? "왼쪽 메뉴 펼치기" : "왼쪽 메뉴 접기(화면을 넓게)");
        // These parents are the top panel and nav panel set up in the constructor. Hiding them and
        // the version label leaves the fill-docked toggle covering the whole control.
        _locationBox.Parent!.Visible = !collapsed;
        _tree.Parent!.Visible = !collapsed;
        _versionLabel.Visible = !collapsed;
        CollapseChanged?.Invoke(collapsed);
    }
    public bool IsCollapsed => _collapsed;
    private sealed class MenuTree : TreeView
    {
        /// <summary>
        /// Adds one extra style bit to the native tree's create parameters, which take effect when
        /// its handle is created.
        /// </summary>
        protected override CreateParams CreateParams { get { var cp = base.CreateParams; cp.Style |= 0x8000; return cp; } }
    }
}
