/*
 * Lets the user pick which suppliers receive purchase orders and which products each of them gets,
 * in paper order, on two tabs. On the first tab, the left grid lists the chosen suppliers in their
 * stored order; selecting one fills the right grid with its products, whose alias and slot cells
 * are edited in place and saved to AppDb. On the second tab, each product has a vendor combo, and
 * a change reassigns that product. Most edits write to the database and then call Reload, which
 * rebuilds the cached products and supplier lists and redraws the grids. The shared _loading flag
 * stops save handlers from firing while the grids are filled by code.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매입처 화면 — 좌: 발주 대상 매입처 / 우: 그 매입처에 발주하는 품목을 종이 순서대로.
/// 발주서는 [📝 매입 발주서 작성]에서 씁니다.
/// </summary>
internal sealed class PoVendorsPage : UserControl, IPageActivated
{
    /// <summary>
    /// Every read and write goes through this database; the page holds no unsaved state beyond what
    /// the grids show.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Opens another page by key; when it is null, the order-sheet button does nothing.
    /// </summary>
    private readonly Action<string>? _openPage;
    /// 로딩 중에는 행 선택·체크박스 이벤트가 저장을 부르지 않게.
    private bool _loading;
    /// <summary>
    /// Test hook: when set, Suggest calls it with the (product, purchase count) candidates instead
    /// of showing the dialog, and uses the ids it returns.
    /// </summary>
    internal static Func<List<(Product, int)>, List<long>>? PickSuggestForTest;
    /// <summary>
    /// Test hook: when set, AddProduct uses its list instead of opening the product search dialog.
    /// </summary>
    internal static Func<List<Product>>? PickProductForTest;
    public DataGridView SuppliersForTest => _suppliers;
    public DataGridView ItemsForTest => _items;
    public DataGridView ByProductForTest => _byProduct;
    public CheckBox BalanceForTest => _balance;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly DataGridView _suppliers = UiHelpers.Grid();
    /// <summary>
    /// The layout key passed here matches the one GridLayoutKit.Apply uses for this grid below.
    /// </summary>
    private readonly DataGridView _items = UiHelpers.Grid("PoVendorItems");
    private readonly DataGridView _byProduct = UiHelpers.Grid("PoByProduct");
    /// <summary>
    /// Whether the selected supplier is an order target; both checkboxes are written together by
    /// SaveVendorOptions.
    /// </summary>
    private readonly CheckBox _enabled = new() { Text = "발주 대상", AutoSize = true, Margin = new Padding(0, 8, 12, 0) };
    private readonly CheckBox _balance = new() { Text = "미지급 잔액 표시", AutoSize = true, Margin = new Padding(0, 8, 12, 0) };
    private readonly Label _vendorTitle = new()
    {
        AutoSize = true, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextStrong,
        Margin = new Padding(0, 8, 12, 0),
    };
    // 발주서에 찍을 칸 이름(쉼표로 나눔).
    private readonly TextBox _columns = new() { Width = 220, Margin = new Padding(0, 6, 6, 0) };
    /// <summary>
    /// Filters the product tab; every text change rebuilds that grid.
    /// </summary>
    private readonly TextBox _search = new() { Width = 180, PlaceholderText = "품목 찾기", Margin = new Padding(0, 6, 6, 0) };
    private readonly Label _status = new StandardIconLabel
    { Dock = DockStyle.Fill, ForeColor = UiTheme.TextSecondary, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Suppliers chosen as order vendors, in stored vendor order and limited to active suppliers;
    /// the rows of _suppliers follow this list one to one.
    /// </summary>
    private List<Partner> _supplierList = new();
    /// <summary>
    /// Every active supplier, sorted by name in the current culture; the source for vendor
    /// candidates, copy targets and combo choices.
    /// </summary>
    private List<Partner> _allSuppliers = new();
    /// <summary>
    /// All products keyed by id, refreshed on each Reload; vendor items whose product is not here
    /// are skipped when drawing.
    /// </summary>
    private Dictionary<long, Product> _products = new();

    /// <summary>
    /// Builds the whole layout once, then fills it through Reload; the page is usable as soon as
    /// the constructor returns.
    /// </summary>
    public PoVendorsPage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
        Controls.Add(stack);
        stack.Controls.Add(BuildColumnsBar(), 0, 1);  // 표시할 칸(그 위에 페이지 설명이 함께 있음)
        _tabs.TabPages.Add(BuildVendorTab());         // 매입처별 ↔ 품목별 매입처
        _tabs.TabPages.Add(BuildProductTab());
        // Index 1 is the product tab, which only needs its own grid; any other tab goes through
        // the full Reload.
        _tabs.SelectedIndexChanged += (_, _) =>
        {
            if (_tabs.SelectedIndex == 1) LoadByProduct(); else Reload();
        };
        stack.Controls.Add(_tabs, 0, 2);
        stack.Controls.Add(_status, 0, 3);
        Reload();
    }

    /// <summary>
    /// Called each time the page is shown, so products and suppliers changed on other pages are
    /// reread.
    /// </summary>
    public void OnActivated() => Reload();  // 재고에서 매입처가 바뀌면 품목 정보가 따라오도록

    public TextBox ColumnsBoxForTest => _columns;

    /// 상단 바 — 페이지 제목과 발주서에 찍을 칸(인쇄 항목) 설정.
    private Control BuildColumnsBar()
    {
        var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        // 페이지 설명을 상단 바 안에 둔다.
        bar.Controls.Add(UiHelpers.ToolbarTitle(
            "🏷 매입처 발주품목관리", "매입처별 발주 품목·표시 순서·기본 적재 위치를 관리합니다."));
        // Starts from the saved print columns, formatted as comma-separated text.
        _columns.Text = PurchaseOrders.ColumnsText(PurchaseOrders.Columns(_db));
        var save = UiHelpers.ToolbarButton("열 이름 저장");
        save.Click += (_, _) => SaveColumns(_columns.Text);
        var reset = new ToolStripMenuItem("인쇄 항목 기본값 복원");
        // Resetting goes through SaveColumns, so the defaults are saved, normalized and redrawn
        // the same way as typed text.
        reset.Click += (_, _) => SaveColumns(PurchaseOrders.ColumnsText(PurchaseOrders.DefaultColumns));
        var withdraw = new ToolStripMenuItem("온라인 회신 동의 철회");
        withdraw.Click += (_, _) =>
        {
            // Only the consent flag is changed here; the status text tells the user how it is
            // turned back on.
            PurchaseOrderLink.SetConsent(_db, false);
            _status.Text = "회신 링크를 껐습니다. 이제 [📋 복사]는 글만 복사하고, 다시 켜려면 " +
                           "복사할 때 나오는 안내에서 동의하면 됩니다.";
        };
        // Enter saves the columns; SuppressKeyPress keeps the key from also reaching the text box.
        _columns.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; SaveColumns(_columns.Text); } };
        var settings = UiHelpers.ToolbarButton("발주 설정 ▾");
        var settingsMenu = new ContextMenuStrip();
        settingsMenu.Items.AddRange(new ToolStripItem[] { reset, withdraw });
        settings.Click += (_, _) => UiHelpers.ShowMenuSmart(settingsMenu, settings);
        // The context menu is not in any Controls collection, so it is disposed explicitly along
        // with the page.
        Disposed += (_, _) => settingsMenu.Dispose();
        bar.Controls.AddRange(new Control[]
        {
            new Label { Text = "인쇄 항목:", AutoSize = true, Margin = new Padding(0, 5, 6, 0), ForeColor = UiTheme.TextSecondary },
            _columns, save, settings,
            new Label { Text = "쉼표로 나눠 6칸까지 · 한 칸 5글자까지 · 발주판 '자리'에서 선택한 칸에 ● 가 찍힙니다",
                AutoSize = true, Margin = new Padding(6, 5, 0, 0), ForeColor = UiTheme.TextSecondary },
        });
        return bar;
    }

    /// <summary>
    /// Stores the typed column names, puts the stored form back into the box, and redraws the item
    /// grid so its columns match; an empty result gets a separate message.
    /// </summary>
    internal void SaveColumns(string text)
    {
        var saved = PurchaseOrders.SaveColumns(_db, text);
        _columns.Text = PurchaseOrders.ColumnsText(saved);   // 정규화된 모습으로
        LoadItems();                                         // 우측 표의 칸도 바로 다시 그림
        _status.Text = saved.Count == 0
            ? "종이 칸을 모두 뺐습니다(품목·재고·발주·단가만)."
            : "종이 칸을 '" + _columns.Text + "'(으)로 저장했습니다.";
    }

    /// 탭1 — 발주처를 고르고 그 발주처에 발주하는 품목을 담는 화면.
    private TabPage BuildVendorTab()
    {
        var tab = new TabPage("매입처별") { BackColor = UiTheme.PanelBg, Padding = new Padding(6) };
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1, SplitterWidth = 6 };
        // 왼쪽 패널 너비는 300으로 시작.
        split.HandleCreated += (_, _) => { try { split.SplitterDistance = 300; } catch (InvalidOperationException) { } };
        var leftStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        leftStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var leftTools = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        var vendorAdd = UiHelpers.OutlineButton("＋ 매입처 추가");
        vendorAdd.Click += (_, _) => AddVendors();
        var vendorRemove = UiHelpers.SoftButton("목록 제외");
        vendorRemove.Click += (_, _) => RemoveVendor();
        var vendorUp = UiHelpers.SoftButton("▲"); vendorUp.AutoSize = false; vendorUp.Size = new Size(36, 34);
        vendorUp.Click += (_, _) => MoveVendor(-1);
        var vendorDown = UiHelpers.SoftButton("▼"); vendorDown.AutoSize = false; vendorDown.Size = new Size(36, 34);
        vendorDown.Click += (_, _) => MoveVendor(1);
        leftTools.Controls.AddRange(new Control[] { vendorAdd, vendorRemove, vendorUp, vendorDown });
        leftStack.Controls.Add(leftTools, 0, 0);
        _suppliers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "매입처", Width = 170 });
        _suppliers.Columns.Add(new DataGridViewTextBoxColumn { Name = "Items", HeaderText = "취급 품목", Width = 74,
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _suppliers.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _suppliers.MultiSelect = true;                     // ▲▼는 1행에만, 삭제는 여러 행에
        // Selection changes made while loading, or by the grid's own dispose (Mono clears its selection
        // there, after the item grid lost its columns), do not reload the item grid.
        _suppliers.SelectionChanged += (_, _) => { if (!_loading && !Disposing) LoadItems(); };
        leftStack.Controls.Add(_suppliers, 0, 1);
        split.Panel1.Controls.Add(leftStack);

        var rightStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var rightTop = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        // These also fire when LoadItems sets Checked for a newly selected supplier;
        // SaveVendorOptions returns early during loading, so only user clicks are saved.
        _enabled.CheckedChanged += (_, _) => SaveVendorOptions();
        _balance.CheckedChanged += (_, _) => SaveVendorOptions();
        rightTop.Controls.AddRange(new Control[] { _vendorTitle, _enabled, _balance });
        rightStack.Controls.Add(rightTop, 0, 0);
        var rightActions = new FlowLayoutPanel
        { AutoSize = true, Dock = DockStyle.Top, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        var add = UiHelpers.PrimaryButton("＋ 품목 추가");
        add.Click += (_, _) => AddProduct();
        var suggest = UiHelpers.OutlineButton("💡 매입 이력 조회");
        suggest.Click += (_, _) => Suggest();
        var copyTo = UiHelpers.SoftButton("다른 매입처에 품목 복사");
        copyTo.Click += (_, _) => CopyItemsToOthers();
        var up = UiHelpers.SoftButton("▲"); up.AutoSize = false; up.Size = new Size(36, 34);
        up.Click += (_, _) => MoveItem(-1);
        var down = UiHelpers.SoftButton("▼"); down.AutoSize = false; down.Size = new Size(36, 34);
        down.Click += (_, _) => MoveItem(1);
        var remove = UiHelpers.SoftButton("목록 제외");
        remove.Click += (_, _) => RemoveItem();
        var toBoard = UiHelpers.SoftButton("📝 매입 발주서 작성");
        // Asks the host to switch to the order-board page by its key.
        toBoard.Click += (_, _) => _openPage?.Invoke("po_board");
        var slotAll = UiHelpers.SoftButton("🚚 적재 위치 일괄 변경");
        // The menu is rebuilt on every click, so slots configured since the last click show up; an
        // empty slot name means clearing the slot.
        slotAll.Click += (_, _) =>
        {
            var menu = new ContextMenuStrip();
            foreach (var name in PurchaseOrders.Slots(_db))   // 설정 표 그대로
            {
                menu.Items.Add(name.Length == 0 ? "(자리 비우기)" : "🚚 " + name,
                    null, (_, _) => ApplySlotToSelected(name));
            }
            UiHelpers.ShowMenuSmart(menu, slotAll);
        };
        rightActions.Controls.AddRange(new Control[] { add, suggest, copyTo, up, down, remove, slotAll, toBoard });
        rightStack.Controls.Add(rightActions, 0, 1);
        _items.ReadOnly = false;    // 별칭·자리 칸만 이 화면에서 고침
        _items.MultiSelect = true;  // 품목은 여러 개 선택해서 자리를 한 번에
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "순서", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable });
        _items.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Alias", HeaderText = "거래처별 별칭", MaxInputLength = 80,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "이 매입처에 보내는 발주서에만 사용합니다. 원래 품목명·규격은 바꾸지 않습니다.",
        });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable });
        _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "단위", ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable });
        var slotCombo = new DataGridViewComboBoxColumn { Name = "Slot", HeaderText = "자리", FlatStyle = FlatStyle.Flat,
            SortMode = DataGridViewColumnSortMode.NotSortable };   // 선택지는 PoBoardPage.SetSlotChoices가 자리 표에서 넣음
        _items.Columns.Add(slotCombo);
        // Attaches the alias editing helper to the Alias column.
        GridAliasEditor.Attach(_items, "Alias");
        GridLayoutKit.Apply(_items, "PoVendorItems", new[] { "Name", "Alias" }, null,
            new Dictionary<string, int> { ["No"] = 50, ["Name"] = 200, ["Alias"] = 180, ["Spec"] = 80, ["Unit"] = 50, ["Slot"] = 60 },
            null, null, new[] { "Name", "Alias", "Spec", "Unit", "Slot" });
        // A combo edit is normally committed only when the cell is left; committing on the dirty
        // state raises CellValueChanged at once, so a slot pick is saved immediately. Alias text
        // still commits the usual way.
        _items.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_items.IsCurrentCellDirty && _items.CurrentCell?.OwningColumn?.Name == "Slot")
                _items.CommitEdit(DataGridViewDataErrorContexts.Commit);  // 콤보 변경을 즉시 확정
        };
        // An alias change saves just that one alias for the selected supplier. Any other editable
        // column, which here is only Slot, rewrites the whole list from the grid. When the alias
        // save throws InvalidOperationException, its message is shown and the grid is redrawn from
        // stored values.
        _items.CellValueChanged += (_, e) =>
        {
            if (_loading || e.RowIndex < 0) return;
            if (_items.Columns[e.ColumnIndex].Name == "Alias" && _items.Rows[e.RowIndex].Tag is long productId)
            {
                try { _db.SavePoVendorAlias(SelectedSupplierId, productId, Convert.ToString(_items.Rows[e.RowIndex].Cells["Alias"].Value) ?? ""); }
                catch (InvalidOperationException ex) { _status.Text = ex.Message; LoadItems(); }
            }
            else
            {
                SaveItems();  // 자리(콤보) 변경
            }
        };
        _items.DataError += (_, e) => e.ThrowException = false;    // 콤보 값이 목록에 없을 때 조용히 무시
        rightStack.Controls.Add(_items, 0, 2);
        split.Panel2.Controls.Add(rightStack);
        tab.Controls.Add(split);
        return tab;
    }

    /// 탭2 — 품목별 매입처. 품목 옆에서 매입처를 바로 고칩니다.
    private TabPage BuildProductTab()
    {
        var tab = new TabPage("품목별 매입처") { BackColor = UiTheme.PanelBg, Padding = new Padding(6) };
        var stack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var tools = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, WrapContents = true };
        _search.TextChanged += (_, _) => LoadByProduct();
        tools.Controls.AddRange(new Control[]
        {
            _search,
            new Label { AutoSize = true, Margin = new Padding(0, 9, 0, 0), ForeColor = UiTheme.TextSecondary,
                Text = "최근 60일 판 품목 + 이미 정한 품목 | 발주처 칸을 선택하면 그 발주처 종이에 들어갑니다(찾기로 다른 품목도)" },
        });
        stack.Controls.Add(tools, 0, 0);
        _byProduct.ReadOnly = false;   // 발주처 칸만 고침 — 나머지 칸은 입력 차단됨
        _byProduct.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", ReadOnly = true });
        _byProduct.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", ReadOnly = true });
        _byProduct.Columns.Add(new DataGridViewComboBoxColumn { Name = "Vendor", HeaderText = "매입처", FlatStyle = FlatStyle.Flat });
        _byProduct.Columns.Add(new DataGridViewTextBoxColumn { Name = "Others", HeaderText = "다른 발주처", ReadOnly = true });
        GridLayoutKit.Apply(_byProduct, "PoByProduct", new[] { "Name", "Vendor" }, null,
            new Dictionary<string, int> { ["Name"] = 200, ["Spec"] = 80, ["Vendor"] = 170, ["Others"] = 200 });
        // Commits combo picks at once so AssignFromProductRow runs as soon as a vendor is chosen.
        _byProduct.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_byProduct.IsCurrentCellDirty) _byProduct.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // Skips events from filling the grid and from the header row.
        _byProduct.CellValueChanged += (_, e) =>
        {
            if (!_loading && e.RowIndex >= 0) AssignFromProductRow(e.RowIndex);
        };
        _byProduct.DataError += (_, e) => e.ThrowException = false;
        stack.Controls.Add(_byProduct, 0, 1);
        tab.Controls.Add(stack);
        return tab;
    }

    /// 현재 선택한 발주처(왼쪽 표).
    private long SelectedSupplierId =>
        _suppliers.CurrentRow?.Tag is long id ? id : 0;

    // ---------- 데이터 적재 ----------

    public void Reload()
    {
        // Keeps the current supplier so it can be reselected after the grid is rebuilt.
        var keep = SelectedSupplierId;
        _products = _db.GetProducts().ToDictionary(p => p.Id);
        var vendors = _db.GetPoVendors();
        var vendorBy = vendors.ToDictionary(v => v.PartnerId);
        // Number of item rows per supplier, shown in the Items column.
        var countBy = _db.GetPoVendorItems()
            .GroupBy(i => i.PartnerId)
            .ToDictionary(g => g.Key, g => g.Count());
        // 사용 중인 매입처만 발주처 선택지로 씁니다.
        _allSuppliers = _db.GetPartners(PartnerKind.Supplier)
            .Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        var byId = _allSuppliers.ToDictionary(p => p.Id);
        // Keeps the order that GetPoVendors returns and drops vendors whose partner is inactive or
        // not a supplier.
        _supplierList = vendors.Where(v => byId.ContainsKey(v.PartnerId)).Select(v => byId[v.PartnerId]).ToList();
        _loading = true;                                   // 행 추가/선택의 중간 이벤트로 저장하지 않도록
        try
        {
            _suppliers.Rows.Clear();
            foreach (var p in _supplierList)
            {
                var n = countBy.GetValueOrDefault(p.Id);
                // A count of zero is shown as a blank cell; InvariantCulture keeps the digits
                // plain.
                var row = _suppliers.Rows.Add(p.Name, n == 0 ? "" : n.ToString(System.Globalization.CultureInfo.InvariantCulture));
                _suppliers.Rows[row].Tag = p.Id;
                // Suppliers that already have items are shown in bold.
                if (n > 0) _suppliers.Rows[row].DefaultCellStyle.Font = new Font(UiHelpers.BaseFont, FontStyle.Bold);
                // 발주 대상에서 제외된 발주처는 흐리게.
                if (vendorBy.TryGetValue(p.Id, out var link) && !link.Enabled)
                    _suppliers.Rows[row].DefaultCellStyle.ForeColor = UiTheme.TextSecondary;
            }
            // Reselects the remembered supplier, or else the first row; with no rows at all,
            // nothing is selected and SelectedSupplierId becomes 0.
            var paint = _suppliers.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is long id && id == keep)
                        ?? _suppliers.Rows.Cast<DataGridViewRow>().FirstOrDefault();
            if (paint != null)
            {
                _suppliers.ClearSelection();
                _suppliers.CurrentCell = paint.Cells[0];
                paint.Selected = true;
            }
        }
        finally { _loading = false; }
        // Called explicitly because SelectionChanged was suppressed while _loading was set.
        LoadItems();
        // The product tab is only rebuilt while it is visible; otherwise it loads when the tab is
        // switched.
        if (_tabs.SelectedIndex == 1) LoadByProduct();
        // Three cases: no active suppliers at all, suppliers exist but none are chosen as vendors,
        // or a normal count message.
        _status.Text = _allSuppliers.Count == 0
            ? "매입처가 없습니다 — 매입처 관리에서 먼저 등록해 주세요."
            : _supplierList.Count == 0
                ? "[＋ 매입처 추가]로 발주하는 매입처를 선택해 넣으세요(여러 곳 한 번에). 순서는 ▲▼"
                : $"발주처 {_supplierList.Count}곳 | 발주처를 고르고 [💡 매입 이력 조회]을 누르면 그곳에서 산 품목을 모아 드립니다";
    }

    /// 그 매입처를 선택하고 우측 품목을 다시 그립니다.
    internal void SelectSupplier(long partnerId)
    {
        var row = _suppliers.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Tag is long id && id == partnerId);
        if (row == null) return;
        _suppliers.ClearSelection();
        _suppliers.CurrentCell = row.Cells[0];
        row.Selected = true;
        LoadItems();
    }

    private void LoadItems()
    {
        // Reads the supplier first; everything below fills the title, checkboxes and item rows for
        // it.
        var pid = SelectedSupplierId;
        _loading = true;
        try
        {
            _items.Rows.Clear();
            var supplier = _supplierList.FirstOrDefault(p => p.Id == pid);
            // The phone is added in parentheses only when PhoneOf returns a non-empty value.
            _vendorTitle.Text = supplier == null ? "발주처를 선택하세요"
                : supplier.Name + (PurchaseOrders.PhoneOf(supplier)?.Length > 0 ? " (" + PurchaseOrders.PhoneOf(supplier) + ")" : "");
            // A supplier without a vendor row gets both flags as true, matching the defaults that
            // SaveVendorOptions would then store.
            var vendor = _db.GetPoVendors().FirstOrDefault(x => x.PartnerId == pid);
            _enabled.Checked = vendor?.Enabled ?? true;         // 기본: 발주 대상
            _balance.Checked = vendor?.IncludeBalance ?? true;  // 기본: 잔액 표시
            // With no supplier, both checkboxes are disabled; the early return still runs the
            // finally block that clears _loading.
            _enabled.Enabled = _balance.Enabled = supplier != null;
            if (supplier == null) return;
            var no = 1;
            var items = _db.GetPoVendorItems(pid);
            // Gives the Slot column the configured slots and each item's normalized slot, before
            // any rows are added.
            PoBoardPage.SetSlotChoices(_items, PurchaseOrders.Slots(_db), items.Select(i => PurchaseOrders.NormalizeSlot(i.Slot)));
            foreach (var i in items)
            {
                // Items whose product is not in _products are not shown.
                if (!_products.TryGetValue(i.ProductId, out var p)) continue;
                // Numbers count only the rows shown, so they run 1, 2, 3 without gaps even when
                // items are skipped.
                var r = _items.Rows.Add(no++, p.Name, i.Alias, p.Spec, p.Unit, PurchaseOrders.NormalizeSlot(i.Slot));
                // The product id in the row tag is what CurrentItems, MoveItem, RemoveItem and the
                // alias save read back.
                _items.Rows[r].Tag = p.Id;
            }
        }
        finally { _loading = false; }
    }

    /// 다른 발주처에 품목 복사 — 무엇을·어느 곳에·기존 품목 처리를 한 번에 확인.
    private void CopyItemsToOthers()
    {
        // Ends any pending alias edit first so it is saved before the list is read; if the edit
        // cannot end, nothing is copied.
        if (!_items.EndEdit()) return;
        var from = SelectedSupplierId;
        // Each entry pairs a product id with a label built from name, origin, spec, unit and code
        // in parentheses.
        var items = _db.GetPoVendorItems(from).Where(i => _products.ContainsKey(i.ProductId))
            .Select(i => { var p = _products[i.ProductId]; return (p.Id, $"{p.Name} · {p.Origin} · {p.Spec} · {p.Unit} ({p.Code})"); }).ToList();
        if (from <= 0 || items.Count == 0) { _status.Text = "복사할 품목이 없습니다."; return; }
        // Targets are all active suppliers except the source, including ones not yet in the vendor
        // list.
        var targets = _allSuppliers.Where(p => p.Id != from).Select(p => (p.Id, p.Name)).ToList();
        using var dialog = new PoVendorCopyDialog(items, targets);
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The dialog gives the chosen targets, the chosen products and whether existing items are
        // overwritten; the call returns how many item settings were copied.
        var copied = _db.CopyPoVendorItems(from, dialog.TargetIds, dialog.ProductIds, dialog.Overwrite);
        Reload();                                  // 발주처별 취급 품목 수를 새로고침
        SelectSupplier(from);
        _status.Text = $"{dialog.TargetIds.Count}개 매입처 · {copied}개 품목 설정 복사 완료";
    }

    /// 우측 표의 현재 순서대로 (재고 id, 자리) 목록.
    private List<ValueTuple<long, string>> CurrentItems() =>
        _items.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is long)
            .Select(r => ((long)r.Tag!, PurchaseOrders.NormalizeSlot(Convert.ToString(r.Cells["Slot"].Value)))).ToList();

    /// 발주 품목 저장 — items를 주면(품목 변경) 그 목록으로 통째로, 없으면(순서 변경) 표의 현재 모습으로.
    private void SaveItems(List<ValueTuple<long, string>>? items = null, long? focusProduct = null)
    {
        var pid = SelectedSupplierId;
        if (pid <= 0) return;                                    // 대상이 없을 때 빈 목록으로 모두 지우지 않게
        // Replaces the supplier's whole item list with the given one, so the list must hold every
        // item to keep.
        _db.ReplacePoVendorItems(pid, items ?? CurrentItems());
        // Without a new list, the grid already shows what was saved (a slot change), so nothing is
        // redrawn.
        if (items != null)                                      // 품목이 바뀌면 표도 저장된 모습으로 다시 그림
        {
            Reload();
            SelectSupplier(pid);
            // After the redraw, moves the current cell to the given product so it scrolls into
            // view.
            if (focusProduct is long fp)
            {
                var row = _items.Rows.Cast<DataGridViewRow>()
                    .FirstOrDefault(r => r.Tag is long id && id == fp);
                if (row != null) _items.CurrentCell = row.Cells["Name"];   // 그 품목 자리로 스크롤
            }
        }
    }

    /// 발주처 옵션 — 행에 없으면 끝 순서로 새로 만듦.
    private void SaveVendorOptions()
    {
        if (_loading) return;                                   // 선택 이동 중 중간 이벤트는 저장하지 않음
        var pid = SelectedSupplierId;
        if (pid <= 0) return;
        var current = _db.GetPoVendors().FirstOrDefault(v => v.PartnerId == pid);
        var order = current?.SortNo ?? (_db.GetPoVendors().Select(v => v.SortNo).DefaultIfEmpty(-1).Max() + 1);
        // Both checkboxes are saved together each time, even when only one changed.
        _db.SavePoVendor(new PoVendor(pid, order, _enabled.Checked, _balance.Checked));
        _status.Text = $"저장했습니다 — 발주판 {(_enabled.Checked ? "씀" : "안 씀")} · 잔액 문구 {(_balance.Checked ? "넣음" : "안 넣음")}";
    }

    // ---------- 품목 추가·추천 ----------

    /// [＋품목 추가] — 품목마스터에서 골라 맨 끝에 붙임(같은 품목은 한 번만, 여러 개 한 번에),
    /// 추가한 품목을 표에서 바로 보이게 스크롤합니다.
    internal void AddProduct()
    {
        if (SelectedSupplierId <= 0) return;
        var items = CurrentItems();
        var picked = PickProductForTest != null
            ? PickProductForTest()
            : ProductSearchDialog.PickMany(FindForm() ?? (IWin32Window)this, _db, items.Select(i => i.Item1));
        // Drops picks that are already in the list; new items go at the end with an empty slot.
        var added = picked.Where(p => items.All(i => i.Item1 != p.Id)).ToList();
        if (added.Count <= 0) return;
        items.AddRange(added.Select(p => (p.Id, "")));
        SaveItems(items, added[0].Id);                          // 품목이 바뀐 저장 — 넣은 첫 품목으로 스크롤
        _status.Text = added.Count == 1 ? $"'{added[0].Name}'을(를) 넣었습니다."
                       : $"품목 {added.Count}개를 넣었습니다(맨 뒤). 순서는 ▲▼";
    }

    /// [💡 매입 이력 조회] — 최근 90일 이 매입처에서 산 품목 중 아직 없는 것을 골라 맨 뒤에 넣습니다.
    internal int Suggest()
    {
        var pid = SelectedSupplierId;
        if (pid <= 0) return 0;
        var have = CurrentItems().Select(i => i.Item1).ToHashSet();
        // History entries are (product id, times bought). Only products that are not yet in the
        // list, are known and are active are kept; for example, with products 5 and 8 in history
        // and 5 already in the list, only 8 is offered, and only if it is active.
        var candidates = _db.GetPoPurchaseHistory(pid, 90)
            .Where(h => !have.Contains(h.Item1) && _products.TryGetValue(h.Item1, out var p) && p.IsActive)
            .Select(h => (_products[h.Item1], h.Item2)).ToList();
        if (candidates.Count == 0)
        {
            _status.Text = "추천할 품목이 없습니다 — 최근 90일 이 매입처 매입이 없거나 이미 다 넣었습니다.";
            return 0;
        }
        var picked = PickSuggestForTest != null ? PickSuggestForTest(candidates) : ShowSuggestDialog(candidates);
        if (picked.Count == 0) return 0;
        var items = CurrentItems();
        // Filters against the list again so a picked id already present is not added twice.
        items.AddRange(picked.Where(id => !have.Contains(id)).Select(id => (id, "")));
        SaveItems(items);
        _status.Text = $"추천에서 {picked.Count}개 넣었습니다. 순서는 ▲▼로 종이처럼 맞춰 주세요.";
        return picked.Count;
    }

    /// 추천 후보를 체크 목록으로 보여 주고, 체크한 품목 id를 돌려줍니다(취소면 빈 목록).
    private List<long> ShowSuggestDialog(List<(Product, int)> candidates)
    {
        using var dlg = new Form
        {
            Text = "💡 매입 이력 조회", StartPosition = FormStartPosition.CenterParent, Size = new Size(440, 560),
            MinimizeBox = false, MaximizeBox = false, Font = UiHelpers.BaseFont, BackColor = UiTheme.PanelBg,
        };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        // Every candidate starts checked, so OK adds all of them unless some are unchecked.
        foreach (var (product, times) in candidates) list.Items.Add(new SuggestItem(product, times), true);
        var hint = new Label
        {
            Dock = DockStyle.Top, Height = 34, ForeColor = UiTheme.TextSecondary,
            Text = "최근 90일 이 매입처에서 산 품목입니다(많이 산 순). 넣을 것만 체크하세요.",
        };
        var buttons = new FlowLayoutPanel
        { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(4) };
        var ok = UiHelpers.PrimaryButton("추가");
        // Only OK sets DialogResult.OK; the cancel button and the window close leave a different
        // result, which the caller treats as nothing picked.
        ok.Click += (_, _) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => dlg.Close();
        var clear = UiHelpers.SoftButton("전체 사용 중지");
        // Unchecks every entry at once.
        clear.Click += (_, _) => { for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, false); };
        // RightToLeft flow puts the first added button, cancel, at the far right.
        buttons.Controls.AddRange(new Control[] { cancel, ok, clear });
        dlg.Controls.Add(list);
        dlg.Controls.Add(hint);
        dlg.Controls.Add(buttons);
        return dlg.ShowDialog(FindForm()) == DialogResult.OK
            ? list.CheckedItems.Cast<SuggestItem>().Select(s => s.Product.Id).ToList()
            : new List<long>();
    }

    /// [🚚 적재 위치 일괄 변경] — 자리 표의 모든 옵션.
    /// 행 선택(Ctrl/Shift)이 2줄 이상이면 그 줄들만, 한 줄뿐이면 '이 발주처 모두?'를 한 번 묻습니다.
    internal int ApplySlotToSelected(string slot, bool? wholeVendor = null)
    {
        _items.EndEdit();
        // Only rows with a product tag count.
        var rows = _items.SelectedRows.Cast<DataGridViewRow>().Where(r => r.Tag is long).ToList();
        // With zero or one row selected, Yes widens the change to every product row; No keeps the
        // selection as it is, which can be a single row or none.
        if (rows.Count <= 1)
        {
            if (wholeVendor ?? MessageBox.Show(this,
                    $"선택한 행이 하나뿐입니다. 이 발주처 품목 {_items.Rows.Count}줄 모두를 '{(slot.Length == 0 ? "빈칸" : slot)}'(으)로 할까요?\r\n(아니요 = 선택한 줄만 · 여러 줄은 Shift/Ctrl로 선택하세요)",
                    "자리 일괄", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                rows = _items.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is long).ToList();
        }
        _loading = true;                                        // 셀 값 변경마다 저장하지 않고 한 번에
        try { foreach (var r in rows) r.Cells["Slot"].Value = slot; }
        finally { _loading = false; }
        // Saves the grid as it now stands; the list is not rebuilt.
        SaveItems();
        _status.Text = $"🚚 {rows.Count}줄 자리를 '{(slot.Length == 0 ? "빈칸" : slot)}'(으)로 바꿨습니다.";
        return rows.Count;
    }

    /// 우측 표에서 고른 품목을 한 줄 위(-1)·아래(+1)로.
    internal void MoveItem(int dir)
    {
        if (_items.CurrentRow?.Tag is not long id) return;
        var rows = CurrentItems();
        var i = rows.FindIndex(x => x.Item1 == id);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= rows.Count) return;
        (rows[i], rows[j]) = (rows[j], rows[i]);
        SaveItems(rows, id);                         // 옮긴 품목을 따라가 보이게
    }

    /// 그 발주처에서 현재 품목을 뺍니다. 지난 발주 기록은 지우지 않습니다.
    internal void RemoveItem()
    {
        if (_items.CurrentRow?.Tag is not long id) return;
        var rows = CurrentItems();
        rows.RemoveAll(x => x.Item1 == id);
        SaveItems(rows);
        _status.Text = "뺐습니다(지난 발주 기록은 그대로 남습니다).";
    }

    // ---------- 발주처 목록 — 추가·제외·순서 ----------

    /// [＋ 매입처 추가] — 이름 입력으로 골라 맨 뒤에 넣습니다(여러 곳 한 번에).
    /// 같은 거래처로 보이는 매입처(사업자번호 또는 이름이 같음)는 대표 한 곳만 후보에 보이고 나머지는 숨깁니다.
    internal int AddVendors()
    {
        var have = _supplierList.Select(p => p.Id).ToHashSet();
        // Map keyed by partner id; a key being present is taken as a POS link, both for choosing
        // representatives and for the note text.
        var posMap = _db.GetPosPartnerMap();
        var groups = DedupSuppliers(_allSuppliers, posMap);
        // Maps each representative to its hidden duplicates, for the note shown next to each
        // candidate.
        var extra = groups.ToDictionary(g => g.Keep.Id, g => g.Extra);
        // A group is offered only when neither its representative nor any hidden duplicate is
        // already a vendor, so a supplier added through a duplicate does not show up again.
        var candidates = groups.Where(g => !have.Contains(g.Keep.Id) && g.Extra.All(o => !have.Contains(o.Id)))
            .Select(g => (Id: g.Keep.Id, g.Keep.Name)).ToList();
        if (candidates.Count == 0) { _status.Text = "더 넣을 매입처가 없습니다(매입처 관리에서 등록)."; return 0; }
        var picked = PartnerPickDialog.Pick(FindForm(), "＋ 매입처 추가",
            "이름을 치고 Enter를 누르면 넣고 다음 이름을 칠 수 있어요. 넣은 뒤 ▲▼로 순서를 바꿉니다.", candidates,
            note: id =>
            {
                // The note reads "POS link", the hidden-duplicate count, or both joined by " · ",
                // and is empty when neither applies.
                var link = posMap.ContainsKey(id) ? "포스 연결" : "";
                var dup = extra.TryGetValue(id, out var d) && d.Count > 0
                    ? $"{(posMap.ContainsKey(id) ? " · " : "")}같은 사업자 {d.Count}곳 더(숨김)" : "";
                return link + dup;
            }, okText: "추가");
        if (picked == null || picked.Count <= 0) return 0;
        // The picked suppliers are added as vendors; the status message says they go at the end of
        // the list.
        _db.AddPoVendors(picked);
        Reload();
        // Selects the first picked supplier so its empty item list is shown right away.
        SelectSupplier(picked[0]);
        _status.Text = $"발주처 {picked.Count}곳을 넣었습니다(맨 뒤). [💡 매입 이력 조회]으로 품목을 모아 보세요.";
        return picked.Count;
    }

    /// 같은 거래처로 보이는 매입처를 모음 — 사업자번호(숫자로만) 10자리면 그것, 아니면 이름(공백 제거·소문자).
    /// 대표는 포스와 이어진 곳, 같으면 번호가 작은 곳. 나머지(Extra)는 숨깁니다.
    internal static List<(Partner Keep, List<Partner> Extra)> DedupSuppliers(
        IEnumerable<Partner> all, IReadOnlyDictionary<long, long> posMap)
    {
        static string Key(Partner p)
        {
            // Only digits of the business number are kept; with exactly 10 the key is "b" plus
            // them, so "123-45-67890" gives "b1234567890". Otherwise the name without whitespace,
            // lowercased, so "Fresh Mart" gives "nfreshmart"; the prefixes keep the two kinds of
            // key apart.
            var bn = new string(p.BusinessNumber.Where(char.IsDigit).ToArray());
            return bn.Length == 10 ? "b" + bn : "n" + string.Concat(p.Name.Where(c => !char.IsWhiteSpace(c))).ToLowerInvariant();
        }

        var groups = new List<(Partner Keep, List<Partner> Extra)>();
        foreach (var g in all.GroupBy(Key))
        {
            // POS-linked partners sort first, because true sorts before false when descending;
            // ties go to the smaller id.
            var list = g.OrderByDescending(p => posMap.ContainsKey(p.Id)).ThenBy(p => p.Id).ToList();
            groups.Add((list[0], list.Skip(1).ToList()));
        }
        // 대표 행의 원래 순서를 유지
        var order = all.Select((p, i) => (p.Id, i)).ToDictionary(x => x.Id, x => x.i);
        // Groups follow the position of their representative in the input, so for _allSuppliers
        // the output stays in name order.
        return groups.OrderBy(r => order[r.Keep.Id]).ToList();
    }

    /// [목록 제외] — 선택한 발주처를 목록에서 뺍니다(여러 곳 한 번에, 발주 기록·품목 설정은 남깁니다).
    internal int RemoveVendor(bool confirm = true)
    {
        var ids = _suppliers.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<long>()
            .Concat(_suppliers.SelectedCells.Cast<DataGridViewCell>().Select(c => _suppliers.Rows[c.RowIndex].Tag).OfType<long>())
            .ToHashSet();
        if (ids.Count == 0 && SelectedSupplierId != 0) ids.Add(SelectedSupplierId);
        var pick = _supplierList.Where(x => ids.Contains(x.Id)).ToList();
        if (pick.Count == 0) return 0;
        // Names the first supplier and counts the rest, for both the question and the status text.
        var tag = pick.Count == 1 ? $"'{pick[0].Name}'을(를)" : $"'{pick[0].Name}' 외 {pick.Count - 1}곳을";
        if (confirm && MessageBox.Show(this,
                tag + " 발주처에서 뺄까요?\r\n(넣어 둔 품목은 지우지 않아 다시 넣으면 그대로 돌아옵니다)",
                "발주처 제외", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
        // Each supplier is removed from the vendor list one at a time.
        foreach (var p in pick) _db.RemovePoVendor(p.Id);
        Reload();
        _status.Text = tag + " 발주처에서 뺐습니다.";
        return pick.Count;
    }

    /// 발주처를 한 칸 위(dir=-1)/아래(dir=+1)로.
    internal void MoveVendor(int dir)
    {
        var pid = SelectedSupplierId;
        var rows = _supplierList.Select(p => p.Id).ToList();
        var i = rows.IndexOf(pid);
        var j = i + dir;
        if (i < 0 || j < 0 || j >= rows.Count) return;
        (rows[i], rows[j]) = (rows[j], rows[i]);
        _db.SetPoVendorOrder(rows);
        Reload();
        SelectSupplier(pid);                         // 옮긴 발주처를 따라가 보이게
    }

    // ---------- 품목별 매입처 ----------

    /// 품목마다 매입처를 붙이는 칸에 넣는 후보(이름이 겹치면 '#번호'로 구분).
    private sealed record VendorChoice(long Id, string Label) { public override string ToString() => Label; }

    /// 매입 이력 조회 후보 한 줄 — 품목과 산 횟수.
    private sealed record SuggestItem(Product Product, int Times)
    {
        /// <summary>
        /// Text shown in the checked list, such as a product name with its spec in parentheses
        /// followed by how many times it was bought.
        /// </summary>
        public override string ToString() =>
            $"{Product.Name}{(Product.Spec.Length > 0 ? " (" + Product.Spec + ")" : "")} — {Times}번";
    }

    /// 품목별 매입처 표를 채웁니다 — 찾기가 있으면 전체 품목에서, 없으면 최근 60일 판 품목과 이미 정한 품목.
    internal void LoadByProduct()
    {
        // Partner ids per product in the order GetPoVendorItems returns them; the first is treated
        // as the primary vendor and the rest as others.
        var byProduct = _db.GetPoVendorItems().GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.PartnerId).ToList());
        var names = _allSuppliers.ToDictionary(p => p.Id, p => p.Name);
        // Names shared by more than one supplier get "#id" appended so combo labels stay unique:
        // two "Mart" suppliers with ids 7 and 9 become "Mart #7" and "Mart #9". An id with no
        // known name shows as "#id".
        var dupNames = _allSuppliers.GroupBy(p => p.Name).Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet();
        string Label(long id) => names.TryGetValue(id, out var n) ? dupNames.Contains(n) ? $"{n} #{id}" : n : $"#{id}";
        // Choice 0 is "(none)"; then come vendor-list suppliers in their order, then the remaining
        // active suppliers in name order.
        var choices = new List<VendorChoice> { new(0, "(없음)") };
        choices.AddRange(_supplierList.Concat(_allSuppliers.Where(p => !_supplierList.Contains(p))).Select(p => new VendorChoice(p.Id, Label(p.Id))));
        var vendorColumn = (DataGridViewComboBoxColumn)_byProduct.Columns["Vendor"];
        vendorColumn.Items.Clear();
        // The combo holds only label strings; the choice list in the column Tag maps a label back
        // to its supplier id.
        vendorColumn.Items.AddRange(choices.Select(c => c.Label).Cast<object>().ToArray());
        vendorColumn.Tag = choices;                  // 선택한 라벨 → 발주처를 되찾는 표(중복 번호 구분용)
        var query = _search.Text.Trim();
        IEnumerable<long> showIds;
        if (query.Length > 0)
        {
            // A search takes active products whose name contains the text, ignoring case, sorted
            // by name and capped at 300.
            showIds = _products.Values.Where(p => p.IsActive && p.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.Name).Take(300).Select(p => p.Id);
        }
        else
        {
            // Without a search, shows products sold in the last 60 days first, then products that
            // already have a vendor.
            var recent = _db.GetPoRecentSaleProducts(60);
            showIds = recent.Concat(byProduct.Keys.Where(k => !recent.Contains(k)));
        }
        _loading = true;
        try
        {
            _byProduct.Rows.Clear();
            // Distinct drops repeated ids; products missing from _products are skipped.
            foreach (var id in showIds.Distinct())
            {
                if (!_products.TryGetValue(id, out var p)) continue;
                var arr = byProduct.GetValueOrDefault(id) ?? new List<long>();
                // 0 means no vendor and is shown as "(none)".
                var primary = arr.FirstOrDefault();
                var row = _byProduct.Rows.Add(p.Name, p.Spec,
                    (primary == 0 ? "(없음)" : Label(primary)),
                    string.Join(", ", arr.Skip(1).Select(Label)));
                // The tag keeps the product id and the vendor shown at load time, so a change can
                // be compared against it.
                _byProduct.Rows[row].Tag = (Id: id, Primary: primary);   // 처음 매입처를 기억해 바뀐 줄만 저장
            }
        }
        finally { _loading = false; }
    }

    /// 한 행에서 고른 매입처를 저장합니다("(없음)"이면 그 매입처에서 뺌).
    /// 셀 값이 바뀐(=사람이 고른) 행만 부르며, 매입처가 그대로면 저장하지 않습니다.
    internal void AssignFromProductRow(int rowIndex)
    {
        // Rows without the (product, vendor) tag are ignored; picked is the vendor the row showed
        // before this change.
        if (_byProduct.Rows[rowIndex].Tag is not (long productId, long picked)) return;  // 0 = 안 정함
        var label = Convert.ToString(_byProduct.Rows[rowIndex].Cells["Vendor"].Value) ?? "";
        // Finds the id by exact label from the column's choice list, so "Mart #9" resolves to 9;
        // an unknown label gives 0.
        var partnerId = ((List<VendorChoice>)((DataGridViewComboBoxColumn)_byProduct.Columns["Vendor"]).Tag!)
            .FirstOrDefault(c => c.Label == label)?.Id ?? 0;   // 중복 이름(#번호)도 정확히 되찾음
        if (partnerId == picked) return;             // 선택이 그대로(다시 불러온 경우 등) — 저장하지 않음
        // Passes both the new vendor and the previous one for this product.
        _db.AssignPoVendorItem(productId, partnerId, picked);
        // Updating the tag makes the next change compare against the vendor just saved; the Others
        // column is only refreshed on the next load.
        _byProduct.Rows[rowIndex].Tag = (productId, partnerId);   // 저장된 쪽을 지정 기준으로
        _status.Text = partnerId == 0 ? "발주처에서 뺐습니다."
            : $"'{label}' 발주처에 넣었습니다(그 발주처 품목 맨 끝).";
    }
}
