/*
 * Lets the user choose which columns of a DataGridView are shown, keeping at most one chooser per
 * grid. Attach or AttachKit builds the chooser, registers it, hooks the grid's menus and mouse,
 * and applies visibility at once. Choices are stored through GridColumnStore as a name-to-int map
 * under the key plus "|show": 1 means shown, 0 hidden, and a name missing from the map falls back
 * to the default-visibility delegate. Every change path (menu check, dialog OK, reset) writes that
 * map first and then calls ApplyVisibility, which walks the managed columns and toggles only those
 * that differ. In kit mode the column sets and the compact/expanded mode rules come from
 * GridLayoutKit instead of a fixed list.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 그리드 열의 표시/숨김을 사용자가 고르게 합니다. 헤더 우클릭 메뉴 > "열 선택" 또는 "세부 선택…" 대화상자에서
/// 고른 값은 그리드별로 저장되고, 필수 열은 끌 수 없습니다.
/// </summary>
sealed class GridColumnChooser
{
    /// <summary>
    /// The weak table keys on the grid without keeping it alive, and AddOrUpdate replaces any
    /// chooser already registered for the same grid.
    /// </summary>
    static readonly ConditionalWeakTable<DataGridView, GridColumnChooser> All = new();

    /// <summary>
    /// Returns the chooser registered for the grid, or null if none was attached.
    /// </summary>
    internal static GridColumnChooser? For(DataGridView grid) => All.TryGetValue(grid, out var c) ? c : null;
    internal List<string> ChoosableForTest => [.. ChoosableNames()];

    readonly DataGridView _grid;
    readonly string _key;
    /// <summary>
    /// Filtered at construction to names the grid already has, so a column added later never
    /// becomes choosable here.
    /// </summary>
    readonly List<string> _choosable;
    readonly HashSet<string> _required;
    readonly Func<string, bool> _defaultVisible;
    readonly ContextMenuStrip _menu;
    /// <summary>
    /// Set while an ApplyVisibility is pending, so a burst of RowsAdded and RowsRemoved events
    /// triggers only one deferred apply.
    /// </summary>
    bool _queued;
    /// <summary>
    /// True only for AttachKit: column sets come from GridLayoutKit, and row events are not hooked.
    /// </summary>
    readonly bool _kit;

    GridColumnChooser(DataGridView grid, string key, IEnumerable<string> choosable,
        IEnumerable<string> required, Func<string, bool>? defaultVisible, bool kit = false)
    {
        _grid = grid;
        _key = key;
        _kit = kit;
        _choosable = choosable.Where(n => grid.Columns.Contains(n)).ToList();
        _required = new(required);
        // With no delegate, every column that has no stored choice counts as shown.
        _defaultVisible = defaultVisible ?? (_ => true);
        _menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // The menu is rebuilt on each opening so its check marks reflect the stored choices at
        // that moment.
        _menu.Opening += (_, _) => BuildMenu();
        grid.Disposed += (_, _) => _menu.Dispose();
    }

    /// <summary>
    /// For key "orders" this gives "orders|show", keeping visibility choices apart from other data
    /// stored under the same key.
    /// </summary>
    string ShowKey => _key + "|show";

    public static GridColumnChooser Attach(DataGridView grid, string key, IEnumerable<string> choosable,
        IEnumerable<string> required, Func<string, bool>? defaultVisible = null)
    {
        var c = new GridColumnChooser(grid, key, choosable, required, defaultVisible);
        // The chooser is registered before wiring and applying, so For already finds it while
        // those steps run.
        All.AddOrUpdate(grid, c);
        c.Wire();
        c.ApplyVisibility();
        return c;
    }

    internal static GridColumnChooser AttachKit(DataGridView grid, string key, IEnumerable<string> required,
        Func<string, bool> defaultVisible, ContextMenuStrip? rowMenu)
    {
        // No fixed list is passed because in kit mode ChoosableNames and ManagedNames query
        // GridLayoutKit.
        var c = new GridColumnChooser(grid, key, Array.Empty<string>(), required, defaultVisible, kit: true);
        All.AddOrUpdate(grid, c);
        c.Wire();
        c.ApplyVisibility();
        if (rowMenu != null) c.AppendTo(rowMenu);
        return c;
    }

    /// <summary>줄 메뉴가 따로 있을 때: 줄 메뉴 맨 아래에 열 항목을 붙입니다</summary>
    internal void AppendTo(ContextMenuStrip menu)
    {
        // Items are appended only when no earlier handler cancelled the opening, such as the
        // header check that swaps in the chooser menu.
        menu.Opening += (_, e) => { if (!e.Cancel) AppendItems(menu); };
    }

    void AppendItems(ContextMenuStrip menu)
    {
        // Earlier "gk_" items are removed first so repeated openings do not stack duplicates;
        // ToList snapshots the matches because the collection cannot change while it is
        // enumerated.
        foreach (var old in menu.Items.Cast<ToolStripItem>().Where(i => i.Name?.StartsWith("gk_", StringComparison.Ordinal) == true).ToList())
        {
            menu.Items.Remove(old); old.Dispose();
        }
        menu.Items.Add(new ToolStripSeparator { Name = "gk_sep" });
        FillItems(menu.Items, "gk_");
    }

    /// <summary>그리드 메뉴 연결, 헤더 우클릭, 행 추가/삭제 시 표시 재적용</summary>
    void Wire()
    {
        ContextMenuStrip? hooked = null;
        // Keeps the Opening handler attached to whatever menu the grid currently has, moving it
        // when ContextMenuStrip is replaced or cleared.
        void Hook()
        {
            if (hooked == _grid.ContextMenuStrip) return;
            if (hooked != null) hooked.Opening -= OnGridMenuOpening;
            hooked = _grid.ContextMenuStrip;
            if (hooked != null) hooked.Opening += OnGridMenuOpening;
        }
        Hook();
        _grid.ContextMenuStripChanged += (_, _) => Hook();
        _grid.MouseUp += (_, e) =>
        {
            // The chooser menu is shown here only when the grid has no menu of its own; otherwise
            // OnGridMenuOpening handles header clicks.
            if (e.Button == MouseButtons.Right && _grid.ContextMenuStrip == null && OnHeader(e.Location))
                ShowMenu();
        };
        if (_kit) return;
        _grid.RowsAdded += (_, _) => QueueApply();
        _grid.RowsRemoved += (_, _) => QueueApply();
    }

    /// <summary>표시 여부를 이 객체가 관리하는 열 이름</summary>
    IEnumerable<string> ManagedNames()
    {
        if (!_kit) return ChoosableNames();
        // Kit mode also manages excluded detail columns, which UserShown always treats as shown,
        // so only the mode decides whether they are visible.
        return _grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => !string.IsNullOrEmpty(c.Name) && (GridLayoutKit.IsChoosable(_grid, c) || GridLayoutKit.IsExcluded(_grid, c.Name) && GridLayoutKit.IsDetail(_grid, c)))
            .Select(c => c.Name);
    }

    /// <summary>사용자가 고를 수 있는 열 이름(표시 순서대로)</summary>
    IEnumerable<string> ChoosableNames()
    {
        if (!_kit)
            return _choosable
                .Where(n => _grid.Columns.Contains(n))
                .OrderBy(n => _grid.Columns[n]!.DisplayIndex);
        return _grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => GridLayoutKit.IsChoosable(_grid, c))
            .OrderBy(c => c.DisplayIndex)
            .Select(c => c.Name);
    }

    bool OnHeader(Point client) => _grid.HitTest(client.X, client.Y).Type == DataGridViewHitTestType.ColumnHeader;

    void OnGridMenuOpening(object? sender, CancelEventArgs e)
    {
        // A right-click over the header cancels the grid's own menu and shows the chooser instead,
        // posted with BeginInvoke so it opens after the cancelled opening has finished.
        if (_grid.IsHandleCreated && OnHeader(_grid.PointToClient(Cursor.Position)))
        {
            e.Cancel = true;
            _grid.BeginInvoke(ShowMenu);
            return;
        }
        // Elsewhere on the grid, kit mode adds the column items to the bottom of the grid's own
        // menu.
        if (_kit && !e.Cancel && sender is ContextMenuStrip cm) AppendItems(cm);
    }

    void ShowMenu()
    {
        if (_grid.IsDisposed) return;
        UiHelpers.ShowMenuAtCursorSmart(_menu);
    }

    void QueueApply()
    {
        if (_queued) return;
        _queued = true;
        // Without a handle BeginInvoke cannot post, so the apply waits for HandleCreated and the
        // handler removes itself after one run.
        if (!_grid.IsHandleCreated)
        {
            _grid.HandleCreated += ApplyOnceCreated;
            void ApplyOnceCreated(object? s, EventArgs e) { _grid.HandleCreated -= ApplyOnceCreated; _queued = false; ApplyVisibility(); }
            return;
        }
        _grid.BeginInvoke((Action)(() =>
        {
            _queued = false;
            // The grid may be disposed before the posted call runs.
            if (!_grid.IsDisposed) ApplyVisibility();
        }));
    }

    Dictionary<string, int> Choices()
        => GridColumnStore.GetExtra(ShowKey) ?? new Dictionary<string, int>();

    public bool UserShown(string name, Dictionary<string, int>? choices = null)
    {
        if (_required.Contains(name)) return true;
        if (_kit && (string.IsNullOrEmpty(name) || GridLayoutKit.IsExcluded(_grid, name))) return true;
        choices ??= Choices();
        // With stored {"Price": 0}, Price is hidden; "Qty" has no entry, so _defaultVisible("Qty")
        // decides.
        return choices.TryGetValue(name, out var c) ? c != 0 : _defaultVisible(name);
    }

    public bool WantVisible(string name, Dictionary<string, int>? choices = null)
        => UserShown(name, choices) && (!_kit || GridLayoutKit.ModeAllows(_grid, name));

    public void ApplyVisibility()
    {
        var choices = Choices();
        using var q = GridLayoutKit.Quiet(_grid);
        // The names are snapshotted because changing visibility can alter what the kit queries
        // return.
        foreach (var name in ManagedNames().ToList())
        {
            var col = _grid.Columns[name];
            if (col == null) continue;
            // Kit columns the program has hidden are left alone, so a user choice never reveals
            // them.
            if (_kit && !GridLayoutKit.IsProgramVisible(col)) continue;
            var want = WantVisible(name, choices);
            if (col.Visible == want) continue;
            // A column holding the current cell is hidden only after the current cell moves to the
            // first other visible column in display order on the same row, or to none; edit mode
            // is ended first, and an InvalidOperationException from the grid is ignored.
            if (!want && _grid.CurrentCell?.OwningColumn == col)
            {
                try
                {
                    if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
                    int r = _grid.CurrentCell.RowIndex;
                    var alt = _grid.Columns.Cast<DataGridViewColumn>()
                        .Where(c => c.Visible && c != col).OrderBy(c => c.DisplayIndex).FirstOrDefault();
                    _grid.CurrentCell = alt == null ? null : _grid.Rows[r].Cells[alt.Index];
                }
                catch (InvalidOperationException) { }
            }
            GridColumnStore.SetColumnVisible(_grid, col, want, col.Width);
        }
    }

    public bool SetShown(string name, bool shown)
    {
        // Hiding a required column is refused, returns false and stores nothing.
        if (_required.Contains(name) && !shown) return false;
        var c = Choices();
        c[name] = shown ? 1 : 0;
        GridColumnStore.SetExtra(ShowKey, c);
        ApplyVisibility();
        return true;
    }

    public void ResetShown()
    {
        // Clearing the map makes every column fall back to its default visibility.
        GridColumnStore.SetExtra(ShowKey, null);
        ApplyVisibility();
    }

    /// <summary>대화상자 저장용(필수 열은 무시)</summary>
    public void SetMany(IReadOnlyDictionary<string, bool> shown)
    {
        var c = Choices();
        foreach (var (name, on) in shown)
            if (!_required.Contains(name)) c[name] = on ? 1 : 0;
        GridColumnStore.SetExtra(ShowKey, c);
        ApplyVisibility();
    }

    /// <summary>
    /// Line breaks in multi-line headers become spaces so each menu and list entry fits on one
    /// line.
    /// </summary>
    string Header(string name) => (_grid.Columns[name]?.HeaderText ?? name).Replace("\n", " ");

    internal ContextMenuStrip MenuForTest { get { BuildMenu(); return _menu; } }

    void BuildMenu()
    {
        _menu.Items.Clear();
        FillItems(_menu.Items, "");
    }

    void FillItems(ToolStripItemCollection items, string prefix)
    {
        if (_kit && GridLayoutKit.HasModes(_grid))
        {
            bool expanded = GridLayoutKit.IsExpanded(_grid);
            var compact = new ToolStripMenuItem("축소 보기") { Name = prefix + "Compact", Checked = !expanded, ShortcutKeyDisplayString = "Ctrl+E" };
            compact.Click += (_, _) => GridLayoutKit.SetExpanded(_grid, false, persist: true);
            var expand = new ToolStripMenuItem("펼쳐보기") { Name = prefix + "Expand", Checked = expanded, ShortcutKeyDisplayString = "Ctrl+E" };
            expand.Click += (_, _) => GridLayoutKit.SetExpanded(_grid, true, persist: true);
            items.Add(compact);
            items.Add(expand);
            items.Add(new ToolStripSeparator { Name = prefix + "sep1" });
        }
        var choosable = ChoosableNames().ToList();
        // False when every choosable column is required, which disables both the column submenu
        // and the reset item.
        bool any = choosable.Any(n => !_required.Contains(n));
        var cols = new ToolStripMenuItem("열 선택") { Name = prefix + "Columns", Enabled = any };
        cols.DropDownItems.Add("세부 선택…", null, (_, _) =>
        {
            _menu.Close();
            _grid.BeginInvoke(OpenDialog);
        }).Name = "Detail";
        cols.DropDownItems.Add(new ToolStripSeparator());
        var choices = Choices();
        foreach (var name in ChoosableNames())
        {
            bool req = _required.Contains(name);   // 필수 열은 끌 수 없음
            // Marks detail columns that only appear in the expanded view.
            bool openPane = _kit && GridLayoutKit.HasModes(_grid)
                && _grid.Columns[name] is { } c && GridLayoutKit.IsDetail(_grid, c);
            var item = new ToolStripMenuItem(Header(name) + (!req && openPane ? " · 펼쳐보기" : ""))
            {
                Name = "col_" + name,
                Checked = UserShown(name, choices),
                CheckOnClick = !req,
                Enabled = !req,
                Tag = name,
            };
            // Checked is set in the initializer before this handler is attached, so building the
            // menu triggers no store.
            item.CheckedChanged += (_, _) => SetShown(name, item.Checked);
            cols.DropDownItems.Add(item);
        }
        // A click on a "col_" item keeps the drop-down open so several columns can be toggled in a
        // row; any other click lets it close.
        bool keepOpen = false;
        ((ToolStripDropDownItem)cols).DropDown.ItemClicked += (_, e) =>
            keepOpen = e.ClickedItem?.Name?.StartsWith("col_", StringComparison.Ordinal) == true;
        ((ToolStripDropDownItem)cols).DropDown.Closing += (_, e) =>
        {
            if (e.CloseReason == ToolStripDropDownCloseReason.ItemClicked && keepOpen) e.Cancel = true;
            keepOpen = false;
        };
        items.Add(cols);
        ToolStripItemCollection placesCol = items;
        // When appended to a row menu, the width and reset items are grouped under a submenu; in
        // the chooser's own menu they follow a separator.
        if (prefix.Length > 0)
        {
            var arrange = new ToolStripMenuItem("열 정리") { Name = prefix + "Arrange" };
            arrange.DropDown.Font = _grid.ContextMenuStrip?.Font ?? arrange.DropDown.Font;
            items.Add(arrange);
            placesCol = arrange.DropDownItems;
        }
        else items.Add(new ToolStripSeparator { Name = "sep2" });
        placesCol.Add("너비 맞춤", null, (_, _) => GridColumnStore.FitWidths(_grid, expand: false)).Name = prefix + "FitText";
        placesCol.Add("너비 초기화", null, (_, _) => GridColumnStore.ResetWidths(_grid)).Name = prefix + "ResetWidths";
        var reset = placesCol.Add("열 초기화", null, (_, _) => ResetShown());
        reset.Name = prefix + "ResetShown";
        reset.Enabled = any;
    }

    void OpenDialog()
    {
        // The chooser menu is closed again in case it is still open when the posted call runs.
        _menu.Close();
        using var f = new Form
        {
            Text = "표시 열 선택",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            Font = UiHelpers.BaseFont,
            AutoScaleMode = AutoScaleMode.Dpi,
            ClientSize = new(300, 460),
        };
        var hint = new Label
        {
            Text = "체크를 풀면 우리 매장에서 안 쓰는 칸으로 숨깁니다.\n흐린 칸은 끌 수 없는 칸입니다.",
            Dock = DockStyle.Top, Height = 44, Padding = new(8, 6, 8, 0),
        };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        var names = ChoosableNames().ToList();
        var choices = Choices();
        foreach (var n in names)
            list.Items.Add(Header(n) + (_required.Contains(n) ? " (꼭 필요)" : ""), UserShown(n, choices));
        // Forces required entries back to checked whenever the user tries to uncheck them.
        list.ItemCheck += (_, e) => { if (_required.Contains(names[e.Index])) e.NewValue = CheckState.Checked; };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new(6) };
        var ok = new Button { Text = "확인", DialogResult = DialogResult.OK, AutoSize = true };
        var no = new Button { Text = "취소", DialogResult = DialogResult.Cancel, AutoSize = true };
        var reset = new Button { Text = "초기화", AutoSize = true };
        // Only resets the check boxes to their defaults; nothing is stored until OK.
        reset.Click += (_, _) =>
        {
            for (int i = 0; i < names.Count; i++)
                list.SetItemChecked(i, _required.Contains(names[i]) || _defaultVisible(names[i]));
        };
        bar.Controls.AddRange(new Control[] { ok, no, reset });
        f.Controls.Add(list);
        f.Controls.Add(hint);
        f.Controls.Add(bar);
        f.AcceptButton = ok;
        f.CancelButton = no;
        // On OK every listed name is saved with its check state; Cancel stores nothing.
        if (f.ShowDialog(_grid.FindForm()) == DialogResult.OK)
            SetMany(names.Select((n, i) => (n, list.GetItemChecked(i))).ToDictionary(x => x.n, x => x.Item2));
    }
}
