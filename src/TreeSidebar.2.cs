/*
 * Left sidebar control that lists page catalog sections as category nodes, with page nodes beneath
 * them, in an owner-drawn tree between a box naming the current location and a collapse toggle.
 * Page nodes carry their page key in Tag, and choosing one raises PageSelected only after a delay:
 * mouse selections are queued with BeginInvoke, keyboard moves wait for a 250 ms pause, and both
 * retry every 30 ms while input is waiting in the thread's message queue. SetActivePage marks a
 * page chosen elsewhere without raising PageSelected, and ApplyVisibility rebuilds the nodes only
 * when the list of visible labels changes. SetCollapsed hides the tree and location hosts and lets
 * the toggle fill the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 업무 페이지를 나무구조로 보여주는 왼쪽 메뉴.
/// </summary>
internal sealed class TreeSidebar : UserControl
{
    public const int ExpandedWidth = 230;
    /// <summary>
    /// Also sets the location box height; its host adds 12 for the 6-pixel padding on each side,
    /// giving 46.
    /// </summary>
    public const int CollapsedWidth = 34;

    public const string CollapsedKey = "ui.sidebar_collapsed";

    private static readonly Color BgColor = UiTheme.PanelBg;
    private static readonly Color TextColor = UiTheme.TextStrong;
    private static readonly Color BorderColor = UiTheme.Border;
    private static readonly Color ToggleBg = UiTheme.BorderLight;
    private static readonly Color ToggleHoverBg = UiTheme.Border;
    private static readonly Color VersionColor = UiTheme.TextFaint;
    private static Color BgActive => UiTheme.Accent;

    private readonly Panel _locationBox;
    private readonly Label _locationLabel;
    private readonly TreeView _tree;
    private readonly Button _toggle;
    private readonly Label _versionLabel;
    private readonly ToolTip _toggleTip = new HelpTip();
    private readonly Font _toggleFont = new("맑은 고딕", 8.5f, FontStyle.Bold);
    private readonly Font _toggleBoldFont = new("맑은 고딕", 10f, FontStyle.Bold);
    private readonly Font _categoryFont = new("맑은 고딕", 9.75f, FontStyle.Bold);
    private readonly Font _itemFont = new("맑은 고딕", 9f);
    private readonly Font _activeFont = new("맑은 고딕", 9f, FontStyle.Bold);
    /// <summary>
    /// Key of the page shown as current; empty until SetActivePage runs, and OnDrawNode highlights
    /// it whenever the selected node is not a page.
    /// </summary>
    private string _activeKey = "";
    private bool _collapsed;
    private AppDb? _db;
    private string _visibilitySignature = "";
    /// <summary>
    /// Restarted on each keyboard selection, so only the last key of a burst of arrow presses opens
    /// after 250 ms without another move.
    /// </summary>
    private readonly System.Windows.Forms.Timer _keyDelay = new() { Interval = 250 };
    private readonly System.Windows.Forms.Timer _inputWait = new() { Interval = 30 };
    /// <summary>
    /// Latest page key waiting to be opened; cleared when it is delivered or a category is
    /// selected.
    /// </summary>
    private string? _pendingKey;
    /// <summary>
    /// Set while a BeginInvoke of OpenPending is outstanding, so repeated mouse selections queue
    /// only one call.
    /// </summary>
    private bool _openQueued;
    internal static Func<bool>? InputWaitingForTest;

    [DllImport("user32.dll")]
    private static extern uint GetQueueStatus(uint flags);

    public event Action<string>? PageSelected;

    public event Action<bool>? CollapseChanged;

    /// <summary>
    /// Raised only by a toggle click, after SetCollapsed has applied and reported the new state
    /// through CollapseChanged.
    /// </summary>
    public event Action<bool>? UserToggled;

    public TreeSidebar()
    {
        BackColor = BgColor;
        Width = ExpandedWidth;
        DoubleBuffered = true;

        _versionLabel = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = 20,
            Text = "v1.37.0",
            ForeColor = VersionColor,
            Font = new Font("맑은 고딕", 7.5f),
            TextAlign = ContentAlignment.MiddleCenter
        };
        _toggle = new StandardActionButton
        {
            Dock = DockStyle.Bottom,
            Height = 28,
            Text = "《",
            FlatStyle = FlatStyle.Flat,
            BackColor = ToggleBg,
            ForeColor = UiTheme.TextMuted,
            Font = _toggleFont,
            Cursor = Cursors.Hand
        };
        _toggle.FlatAppearance.BorderSize = 0;
        _toggle.FlatAppearance.MouseOverBackColor = ToggleHoverBg;
        _toggle.Click += (_, _) =>
        {
            SetCollapsed(!_collapsed);
            UserToggled?.Invoke(_collapsed);
        };

        _locationLabel = new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 0, 0),
            BackColor = ToggleBg
        };
        _locationBox = new Panel
        {
            Dock = DockStyle.Top,
            Height = CollapsedWidth,
            BackColor = ToggleBg,
            Padding = new Padding(1)
        };
        // Draws a sunken frame: dark top and left edges, white bottom and right; Right and Bottom
        // are exclusive, hence the minus one.
        _locationBox.Paint += (_, e) =>
        {
            var rect = _locationBox.ClientRectangle;
            using var darkBorder = new Pen(UiTheme.TextFaint);
            using var lightBorder = new Pen(Color.White);
            e.Graphics.DrawLine(darkBorder, rect.Left, rect.Top, rect.Right - 1, rect.Top);
            e.Graphics.DrawLine(darkBorder, rect.Left, rect.Top, rect.Left, rect.Bottom - 1);
            e.Graphics.DrawLine(lightBorder, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
            e.Graphics.DrawLine(lightBorder, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom - 1);
        };
        _locationBox.Controls.Add(_locationLabel);

        // OwnerDrawAll leaves all painting, including the plus and minus boxes, to OnDrawNode; the
        // ImageList only supplies icons for it.
        _tree = new()
        {
            Dock = DockStyle.Fill,
            BackColor = BgColor,
            BorderStyle = BorderStyle.None,
            ShowLines = false,
            ShowRootLines = true,
            FullRowSelect = true,
            HideSelection = false,
            ItemHeight = 26,
            Indent = 16,
            Font = _itemFont,
            DrawMode = TreeViewDrawMode.OwnerDrawAll,
            ImageList = BuildImageList()
        };
        _tree.DrawNode += OnDrawNode;
        _tree.AfterSelect += OnAfterSelect;
        _keyDelay.Tick += (_, _) => OpenPending();
        _inputWait.Tick += (_, _) => OpenPending();
        Disposed += (_, _) => { _keyDelay.Dispose(); _inputWait.Dispose(); _toggleTip.Dispose(); };
        _tree.AfterExpand += (_, e) =>
        {
            if (e.Node is null) return;
            SetFolderIcon(e.Node, true);
            // Targets the third child, or the last when there are fewer (two children give index
            // 1); deferred with BeginInvoke, the tree then scrolls back to its first root if that
            // child lies within the first screen of rows.
            var focus = e.Node.Nodes.Count > 0 ? e.Node.Nodes[Math.Min(2, e.Node.Nodes.Count - 1)] : e.Node;
            if (_tree.IsHandleCreated)
                _tree.BeginInvoke(new Action(() => KeepTopVisible(focus)));
        };
        _tree.AfterCollapse += (_, e) =>
        {
            if (e.Node is not null)
                SetFolderIcon(e.Node, false);
        };
        BuildNodes();

        var treeHost = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4, 6, 4, 0), BackColor = BgColor };
        treeHost.Controls.Add(_tree);
        var locationHost = new Panel { Dock = DockStyle.Top, Height = CollapsedWidth + 12, Padding = new Padding(6), BackColor = BgColor };
        locationHost.Controls.Add(_locationBox);
        // Docking lays out later-added controls first, so the version label takes the very bottom,
        // the toggle sits above it, the location host takes the top and the tree host fills the
        // rest.
        Controls.Add(treeHost);
        Controls.Add(locationHost);
        Controls.Add(_toggle);
        Controls.Add(_versionLabel);

        Paint += (_, e) =>
        {
            using var p = new Pen(BorderColor);
            e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height);
        };
    }

    private static ImageList BuildImageList()
    {
        var images = new ImageList { ImageSize = new(20, 20), ColorDepth = ColorDepth.Depth32Bit };
        images.Images.Add("folder_closed", StandardUiIcons.Bitmap("\uE8B7", 20, UiTheme.TextSecondary));
        images.Images.Add("folder_open", StandardUiIcons.Bitmap("\uE838", 20, UiTheme.AccentDark));
        images.Images.Add("document", StandardUiIcons.Bitmap("\ue8a5", 20, UiTheme.TextSecondary));
        return images;
    }

    private static void AddImage(ImageList list, string key, string path)
    {
        if (File.Exists(path))
            list.Images.Add(key, System.Drawing.Image.FromFile(path));
        else
            list.Images.Add(key, new Bitmap(20, 20));
    }

    /// <summary>테스트 전용: 현재 선택된 페이지의 설정 키. 화면에 그려진 결과를 보지 않고
    /// 메뉴 항목을 눌렀을 때 어떤 키로 연결되는지 확인한다.</summary>
    internal string ActiveKeyForTest => _activeKey;

    /// <summary>테스트 전용: 키가 같은 페이지 항목을 선택한다.</summary>
    internal void SelectForTest(string key)
    {
        // Assigning SelectedNode raises AfterSelect with a non-keyboard action, so once the handle
        // exists the key goes through the queued OpenPending path.
        foreach (TreeNode category in _tree.Nodes)
        {
            foreach (TreeNode node in category.Nodes)
            {
                if (node.Tag as string == key)
                {
                    _tree.SelectedNode = node;
                    return;
                }
            }
        }
    }

    /// <summary>테스트 전용: 첫 분류 줄을 선택한다.</summary>
    internal void SelectGroupForTest()
    {
        _tree.SelectedNode = _tree.Nodes.Count > 0 ? _tree.Nodes[0] : null;
    }

    internal IReadOnlyList<string> VisibleKeysForTest =>
        _tree.Nodes.Cast<TreeNode>()
             .SelectMany(category => category.Nodes.Cast<TreeNode>())
             .Select(n => n.Tag as string ?? "")
             .ToList();

    internal IReadOnlyList<string> VisibleLabelsForTest =>
        _tree.Nodes.Cast<TreeNode>()
             .SelectMany(category => category.Nodes.Cast<TreeNode>())
             .Select(n => n.Text)
             .ToList();

    public void ApplyVisibility(AppDb db)
    {
        _db = db;
        // Labels of visible items in catalog order, so a change in visibility or in a label's text
        // changes the signature and forces a rebuild.
        var signature = string.Join(",", PageCatalog.TreePages.SelectMany(s => s.Items)
            .Where(i => PageCatalog.IsVisible(db, i.Key))
            .Select(i => PageCatalog.MenuLabel(db, i)));
        if (signature == _visibilitySignature) return;
        _visibilitySignature = signature;
        // BuildNodes clears the tree, so the active key is saved and reapplied through
        // SetActivePage, which reselects the node without raising PageSelected.
        var selected = _activeKey;
        BuildNodes();
        if (selected.Length > 0) SetActivePage(selected);
    }

    private void BuildNodes()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        foreach (var section in PageCatalog.TreePages)
        {
            var category = new TreeNode(section.Title)
            {
                ImageKey = "folder_closed",
                SelectedImageKey = "folder_closed",
                NodeFont = _categoryFont
            };
            foreach (var item in section.Items)
            {
                // Before ApplyVisibility supplies a database, every item is shown.
                if (_db is not null
                    && !PageCatalog.IsVisible(_db, item.Key)) continue;
                category.Nodes.Add(new TreeNode(PageCatalog.MenuLabel(_db, item))
                {
                    Tag = item.Key,
                    ImageKey = "document",
                    SelectedImageKey = "document",
                    NodeFont = _itemFont
                });
            }
            _tree.Nodes.Add(category);
        }
        if (_tree.Nodes.Count > 1)
        {
            _tree.Nodes[1].Expand();
            SetFolderIcon(_tree.Nodes[1], true);
        }
        _tree.EndUpdate();
    }

    private static void SetFolderIcon(TreeNode node, bool open)
    {
        if (node.Level != 0) return;
        node.ImageKey = open ? "folder_open" : "folder_closed";
        node.SelectedImageKey = node.ImageKey;
    }

    private void OnDrawNode(object? sender, DrawTreeNodeEventArgs e)
    {
        if (e.Node is null) return;
        var selected = (e.State & TreeNodeStates.Selected) != 0;
        // When a page node is selected the highlight follows the selection, so keyboard moves show
        // at once before the delayed PageSelected; otherwise the node matching _activeKey stays
        // highlighted.
        var pageSelected = _tree.SelectedNode?.Tag is string;
        var active = e.Node.Tag is string key && (pageSelected ? selected : key == _activeKey);
        var font = e.Node.Level == 0 ? _categoryFont : _itemFont;
        // The row spans the full client width from x 0, so the background also covers the indent
        // area.
        var row = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, e.Bounds.Height);
        var textColor = active ? UiTheme.AccentDark : TextColor;
        using (var background = new SolidBrush(BgColor)) e.Graphics.FillRectangle(background, row);
        var x = e.Node.Level * _tree.Indent;
        if (e.Node.Nodes.Count > 0)
        {
            // An 8-pixel box centred in the node's indent column: with Indent 16 and row height 26
            // it sits 3 pixels in and 8 down; a horizontal bar always, plus a vertical bar when
            // collapsed.
            var box = new Rectangle(x + (_tree.Indent - 9) / 2, row.Y + (row.Height - 9) / 2, 8, 8);
            using var pen = new Pen(UiTheme.TextSecondary);
            e.Graphics.DrawRectangle(pen, box);
            e.Graphics.DrawLine(pen, box.Left + 2, box.Top + 4, box.Right - 2, box.Top + 4);
            if (!e.Node.IsExpanded)
                e.Graphics.DrawLine(pen, box.Left + 4, box.Top + 2, box.Left + 4, box.Bottom - 2);
        }
        x += _tree.Indent;
        var text = StandardUiIcons.CleanCaption(e.Node.Text);
        var labelFont = active && e.Node.Level > 0 ? _activeFont : font;
        if (active || selected)
        {
            var labelWidth = TextRenderer.MeasureText(e.Graphics, text, labelFont, Size.Empty, TextFormatFlags.NoPrefix).Width;
            var iconWidth = _tree.ImageList?.ImageSize.Width ?? 0;
            // Width covers icon, 4-pixel gap, label and 8 pixels of margin, capped at the row's
            // right edge; a 20-pixel icon and a 60-pixel label give 92.
            var box = new Rectangle(x - 3, row.Y + 1, Math.Min(row.Right - x, iconWidth + 4 + labelWidth + 8), row.Height - 3);
            using var back = new SolidBrush(active ? UiTheme.AccentTint : UiTheme.BorderLight);
            e.Graphics.FillRectangle(back, box);
            if (active)
            {
                using var frame = new Pen(UiTheme.Accent);
                e.Graphics.DrawRectangle(frame, box);
            }
        }
        var icon = selected ? e.Node.SelectedImageKey : e.Node.ImageKey;
        var images = _tree.ImageList;
        // A node with no image key, or one absent from the list, is drawn as text only, starting
        // where the icon would be.
        if (images is not null && icon.Length > 0 && images.Images.ContainsKey(icon))
        {
            var image = images.Images[icon];
            e.Graphics.DrawImage(image, x, row.Y + (row.Height - image.Height) / 2, image.Width, image.Height);
            x += image.Width + 4;
        }
        TextRenderer.DrawText(e.Graphics, text, labelFont,
            new Rectangle(x, row.Y, Math.Max(0, row.Right - x), row.Height),
            textColor, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
    }

    private void OnAfterSelect(object? sender, TreeViewEventArgs e)
    {
        // Selecting a category cancels any keyboard open that is still waiting.
        if (e.Node?.Tag is not string keyValue)
        {
            _keyDelay.Stop();
            _pendingKey = null;
            return;
        }
        // Before the handle exists BeginInvoke cannot be used, so the page is reported at once.
        if (!IsHandleCreated)
        {
            PageSelected?.Invoke(keyValue);
            return;
        }
        // Mouse and keyboard want page changes. After mouse click, finish selection
        // painting first; keyboard move burst (up/down/etc.) queues only latest key.
        _pendingKey = keyValue;
        // Forces the tree to repaint now so the new selection is visible before the page opens.
        _tree.Update();
        if (e.Action == TreeViewAction.ByKeyboard)
        {
            _keyDelay.Stop();
            _keyDelay.Start();
        }
        else if (!_openQueued)
        {
            // Any other action, including selections set from code, queues one OpenPending call;
            // later selections before it runs only replace _pendingKey.
            _openQueued = true;
            BeginInvoke(new Action(OpenPending));
        }
    }

    /// <summary>
    /// Tests the high word of GetQueueStatus, which reports message types currently in the thread's
    /// queue, against the same flag mask as requested.
    /// </summary>
    private static bool InputWaiting() =>
        ((GetQueueStatus(0x0005) >> 16) & 0x0005) != 0;

    private void OpenPending()
    {
        // While input is queued the open is postponed and retried on the 30 ms timer, so the page
        // loads only once the queued input has been handled.
        if ((InputWaitingForTest ?? InputWaiting)())
        {
            _inputWait.Stop();
            _inputWait.Start();
        }
        else
        {
            _inputWait.Stop();
            _openQueued = false;
            _keyDelay.Stop();
            // The key is taken and cleared first, so a later tick from either timer finds nothing
            // and raises no second PageSelected.
            var key = _pendingKey;
            _pendingKey = null;
            if (key is not null && !IsDisposed)
                PageSelected?.Invoke(key);
        }
    }

    public void SetActivePage(string key)
    {
        _activeKey = key;
        _locationLabel.Text = PageCatalog.LocationFor(key);
        foreach (TreeNode category in _tree.Nodes)
        {
            foreach (TreeNode node in category.Nodes)
            {
                if (node.Tag is not string pageKey || pageKey != key) continue;
                // AfterSelect is detached while selecting so setting the selection from code does
                // not start another delayed PageSelected.
                _tree.AfterSelect -= OnAfterSelect;
                _tree.SelectedNode = node;
                category.Expand();
                _tree.AfterSelect += OnAfterSelect;
                _tree.Invalidate();
                if (_tree.IsHandleCreated)
                    _tree.BeginInvoke(new Action(() => KeepTopVisible(node)));
                return;
            }
        }
        // No node has this key: the selection is cleared, and OnDrawNode then highlights nothing
        // because no node carries _activeKey.
        _tree.AfterSelect -= OnAfterSelect;
        _tree.SelectedNode = null;
        _tree.AfterSelect += OnAfterSelect;
        _tree.Invalidate();
    }

    internal void KeepTopVisible(TreeNode focus)
    {
        if (focus is null || focus.TreeView != _tree || _tree.Nodes.Count == 0 || _tree.IsDisposed) return;
        var rowsAbove = 0;
        // Counts visible rows above focus, or every visible row if focus is never reached; focus
        // on the fourth row gives 3, and with VisibleCount 10 the tree scrolls to its first root.
        for (var node = _tree.Nodes[0]; node is not null && node != focus; node = node.NextVisibleNode)
            rowsAbove++;
        if (rowsAbove < _tree.VisibleCount && _tree.TopNode != _tree.Nodes[0])
            _tree.TopNode = _tree.Nodes[0];
    }

    internal string TopTextForTest => _tree.TopNode?.Text ?? "";

    internal TreeView TreeForTest => _tree;

    public void SetCollapsed(bool collapsed)
    {
        _collapsed = collapsed;
        // Collapsed, the toggle fills the control and its text stacks the arrow and label
        // characters on separate lines.
        _toggle.Dock = collapsed ? DockStyle.Fill : DockStyle.Bottom;
        _toggle.Text = collapsed ? "》\n\n메\n뉴" : "《";
        _toggle.BackColor = collapsed ? UiTheme.Accent : ToggleBg;
        _toggle.ForeColor = collapsed ? Color.White : UiTheme.TextMuted;
        _toggle.FlatAppearance.MouseOverBackColor = collapsed ? UiTheme.AccentDark : ToggleHoverBg;
        _toggle.Font = collapsed ? _toggleBoldFont : _toggleFont;
        _toggleTip.SetToolTip(_toggle, collapsed ? "왼쪽 메뉴 펼치기" : "왼쪽 메뉴 접기(화면을 넓게)");
        _locationBox.Parent!.Visible = !collapsed;
        _tree.Parent!.Visible = !collapsed;
        _versionLabel.Visible = !collapsed;
        CollapseChanged?.Invoke(collapsed);
    }

    public bool IsCollapsed => _collapsed;
}
