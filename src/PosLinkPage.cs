/*
 * Shows the active products in a grid and links each one to a POS item code. Direct per-product
 * links live in _map and name-group links in _groupMap, and the two are combined into _resolved,
 * the code each product actually uses. Reload reads the POS items and the direct map, then
 * rebuilds the match index. LoadProducts re-reads products, group links and recent purchases,
 * recomputes _resolved and refills the grid. Most actions write to the database, update _map and
 * then call LoadProducts, so the grid and the status line follow. Links come from autocomplete
 * picks in the PosName column, typed codes, a bulk preview dialog and exact-name auto-matching,
 * and a direct link can also be offered as a group link that name variants inherit.
 */
using System.Data;

namespace JalvaTec;

/// <summary>포스 바코드 연결 화면.</summary>
internal sealed class PosLinkPage : UserControl
{
    private readonly AppDb _db;
    /// <summary>
    /// Created in the constructor only after the grid columns exist, so the cell-click handler and
    /// the test hooks read it with a null check.
    /// </summary>
    private PosItemAutoComplete? _auto;

    /// <summary>이 기간 안에 매입한 품목이 '자주 쓰는 품목'이다.</summary>
    private const int RecentDays = 30;
    /// <summary>최근 기간에 매입이 하나도 없을 때 전체로 물러서기 위한 표시 플래그.</summary>
    private bool _recentFallback;
    /// <remarks>null이면 다른 화면을 열지 않고 안내만 보여 준다.</remarks>
    private readonly Action<string>? _openPage;

    /// <summary>
    /// The same layout key string is repeated in the GridLayoutKit.Apply call in the constructor.
    /// </summary>
    private readonly DataGridView _products = UiHelpers.Grid("PosLink.products.v2");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Fill, AutoSize = false, ForeColor = Ink, Font = UiHelpers.HeaderFont, TextAlign = ContentAlignment.MiddleLeft };
    private readonly TextBox _search = new() { Width = 200, PlaceholderText = "품목 검색 (Enter)" };
    private readonly CheckBox _onlyMissing = new() { Text = $"최근 {RecentDays}일 매입 중 연결 안 된 것만", AutoSize = true, Checked = true, Padding = new Padding(10, 6, 0, 0) };
    /// <summary>이 화면에서 바로 처리할 수 있는 남은 개수.</summary>
    private readonly Label _remain = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 11F, FontStyle.Bold), ForeColor = UiTheme.WarningDark, Padding = new Padding(14, 6, 0, 0) };
    /// <summary>
    /// Active products from the last LoadProducts. RowProduct, SelectedProduct, SelectedProducts
    /// and the auto-link loop all look products up here by Id, so a grid row only resolves to a
    /// product that is still in this snapshot.
    /// </summary>
    private List<Product> _all = new();
    /// <summary>
    /// Full POS item list from the last Reload. Throughout the page, an empty list means the master
    /// has not been received yet.
    /// </summary>
    private List<PosItem> _posItems = new();
    /// <summary>매칭 후보로 쓰는 포스 상품 목록(PosScale.ForMatching으로 거른 것).</summary>
    private List<PosItem> _matchItems = new();
    /// <summary>
    /// Product Id to the code linked directly to that product. Link, ApplyLinks and AutoLinkSure
    /// write it alongside the database, so the grid can be refreshed without re-reading the map.
    /// </summary>
    private Dictionary<long, string> _map = new();
    /// <summary>
    /// Group key or base name to code, re-read on every LoadProducts. Products without a direct
    /// link can inherit from it through PosMatch.ResolveBarcode.
    /// </summary>
    private Dictionary<string, string> _groupMap = new();
    /// <summary>품목 ID → 실제로 쓸 포스 코드(직접 연결 또는 종류 연결).</summary>
    private Dictionary<long, string> _resolved = new();
    /// <summary>
    /// Starts as an index over no items, so the autocomplete has an index to query before Reload
    /// builds the real one.
    /// </summary>
    private PosMatchIndex _index = PosMatchIndex.Build(Array.Empty<PosItem>());

    /// <summary>
    /// Builds a four-row layout (toolbar, search bar, grid, status line) and wires every action. It
    /// then runs Reload and a quiet auto-link of recently bought products. When openPage is null,
    /// the send button explains where sending happens instead of navigating.
    /// </summary>
    public PosLinkPage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        _openPage = openPage;
        BackColor = Color.White;
        Padding = new Padding(6);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // 설명
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));           // 툴바
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));       // 그리드
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));       // 상태
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 2) };
        bar.Controls.Add(UiHelpers.ToolbarTitle("📟 핸드터미널",
            "포스 상품 바코드를 바로장부 품목에 연결합니다(포스 DB에는 쓰지 않고 읽기만 합니다).\n" +
            "· 노란 줄 [포스 상품] 칸에 이름·코드를 몇 글자 치고 후보에서 선택하면 연결됩니다.\n" +
            "· 이름이 딱 맞는 품목은 알아서 연결해 둡니다."));

        var syncMasterButton = UiHelpers.ToolbarButton("📥 마스터 수신");
        new HelpTip().SetToolTip(syncMasterButton, "포스의 상품·공급사 목록을 통째로 받아옵니다(핸드터미널의 '마스터 수신'과 같습니다).\n처음 한 번이면 됩니다. 새 상품만 받을 때는 [🆕 신규품목 갱신]이 빠릅니다.");
        syncMasterButton.Click += (_, _) => SyncFromPos();

        var refresh = UiHelpers.ToolbarButton("🆕 신규품목 갱신");
        new HelpTip().SetToolTip(refresh, "포스에서 새 상품을 등록한 뒤 누르세요.\n새로 생기거나 바뀐 상품만 받아 오고, 이름이 맞는 품목은 바로 연결합니다.");
        // The button is passed in so that RefreshNewItemsAsync can disable it while the background
        // sync runs.
        refresh.Click += async (_, _) => await RefreshNewItemsAsync(refresh);

        var bulk = UiHelpers.ToolbarPrimaryButton("🔗 나머지 일괄 연결");
        new HelpTip().SetToolTip(bulk, "아래 목록(연결 안 된 품목)의 추천 포스 상품을 한 표로 보여 드립니다.\n확실한 것은 미리 체크돼 있고, 체크한 것만 한 번에 연결합니다.\n(Ctrl/Shift로 몇 줄만 고르고 누르면 그 줄만)");
        bulk.Click += (_, _) => BulkLink();

        // These menu items are never placed on a strip. The More button triggers them through
        // PerformClick, which is why they are disposed by hand when that button is disposed.
        var partnerLink = new ToolStripMenuItem("🏪 거래처 연결");
        partnerLink.Click += (_, _) => LinkPartners();

        var manual = new ToolStripMenuItem("⌨ 포스 코드 직접 입력");
        manual.Click += (_, _) => ManualLink();

        var unlink = new ToolStripMenuItem("✂ 연결 해제");
        unlink.Click += (_, _) => Unlink();

        var settings = new ToolStripMenuItem("⚙ 포스 접속 설정");
        settings.Click += (_, _) => OpenSettings();

        var turnOff = new ToolStripMenuItem("⏻ 연동 해제");
        turnOff.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "핸드터미널 연동을 끌까요?\n\n" +
                                      "· 이 화면과 위쪽 [핸드터미널] 버튼이 사라집니다\n" +
                                      "· 매입원장의 [핸드터미널 전송] 버튼도 사라집니다\n" +
                                      "· 지금까지 연결해 둔 품목 코드는 지워지지 않습니다 (다시 켜면 그대로 이어집니다)",
                    "연동 중지", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            // Runs only after a Yes answer. The page itself stays open; the message only tells the
            // user how to turn the feature back on.
            PosSettings.DisableAndUnpin(_db);
            MessageBox.Show(this, "껐습니다.\n\n다시 쓰시려면 [시스템 > 확장 기능]에서 핸드터미널을 켜시면 됩니다.", "연동 중지");
        };

        _search.KeyDown += (_, e) =>
        {
            // Enter runs the search. Setting Handled and SuppressKeyPress keeps the key from
            // reaching the TextBox, which would otherwise beep on Enter in a single-line box.
            if (e.KeyCode == Keys.Enter)
            {
                LoadProducts();
                e.Handled = e.SuppressKeyPress = true;
            }
        };
        // Toggling the filter rebuilds the grid immediately, recomputing the remaining count and
        // the fallback.
        _onlyMissing.CheckedChanged += (_, _) => LoadProducts();

        var sendButton = UiHelpers.ToolbarButton("📟 전송하러 가기");
        new HelpTip().SetToolTip(sendButton, "매입을 포스로 보내는 곳은 [매입원장]입니다.\n원장에서 보낼 전표를 고르고 [📟 핸드터미널 전송]을 누르세요.\n(Ctrl·Shift로 여러 건을 한 번에 고를 수 있습니다)");
        sendButton.Click += (_, _) =>
        {
            if (_openPage == null)
            {
                MessageBox.Show(this, "매입을 포스로 보내는 곳은 [매입원장]입니다.\n\n" +
                                      "① 왼쪽 메뉴에서 [매입원장]을 엽니다\n" +
                                      "② 보낼 매입 전표를 선택합니다 (Ctrl·Shift로 여러 건)\n" +
                                      "③ 아래 [📟 핸드터미널 전송]을 누릅니다\n\n" +
                                      "매입 입력(자동)에서 저장한 직후에도 바로 보낼지 물어봅니다.", "핸드터미널 전송 안내");
                return;
            }
            // Hands the host a page key string and leaves the navigation itself to the callback.
            _openPage("partner_transaction_supplier");
        };

        var duplicates = new ToolStripMenuItem("🧹 중복 상품 정리");
        duplicates.Click += (_, _) =>
        {
            using var dialog = new PosDuplicateDialog(_db);
            dialog.ShowDialog(this);
            // Reloads only when the dialog reports a positive Changed count, so closing it without
            // changes costs no database reads.
            if (dialog.Changed > 0) Reload();
        };

        var storeCode = new ToolStripMenuItem("🏷 매장 전용 코드");
        storeCode.Click += (_, _) => { using var dialog = new PrivateBarcodeSettingsForm(_db); dialog.ShowDialog(this); };

        var moreButton = UiHelpers.ToolbarMoreButton("more.poslink",
            new MoreItem("중복 상품 정리", () => duplicates.PerformClick()),
            new MoreItem("매장 전용 코드", () => storeCode.PerformClick()),
            new MoreItem("거래처 연결", () => partnerLink.PerformClick()),
            new MoreItem("포스 코드 직접 입력", () => manual.PerformClick()),
            new MoreItem("연결 해제", () => unlink.PerformClick()),
            new MoreItem("포스 접속 설정", () => settings.PerformClick()),
            new MoreItem("연동 해제", () => turnOff.PerformClick()));
        // Ties the lifetime of the unattached menu items to the More button.
        moreButton.Disposed += (_, _) =>
        {
            foreach (var item in new ToolStripMenuItem[] { duplicates, storeCode, partnerLink, manual, unlink, settings, turnOff })
                item.Dispose();
        };

        var importButton = UiHelpers.ToolbarButton("📦 포스 상품으로 품목 만들기");
        new HelpTip().SetToolTip(importButton, "포스에서 최근 매입한 상품을 바로장부 품목으로 만들고 바코드로 잇습니다.\n몇 개가 생기는지 먼저 보여 주고, 만들기 전에 장부를 백업합니다.");
        importButton.Click += (_, _) =>
        {
            using var dialog = new PosProductImportDialog(_db);
            dialog.ShowDialog(this);
            // 만든 품목이 이 화면 목록에 바로 나타나도록.
            if (dialog.ResultText.Length > 0) Reload();
        };

        bar.Controls.AddRange(new Control[] { syncMasterButton, refresh, bulk, importButton, sendButton, moreButton });
        layout.Controls.Add(bar, 0, 0);

        var found = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        _search.Margin = new Padding(0, 2, 4, 2);
        var searchButton = UiHelpers.ToolbarButton("🔍");
        searchButton.Click += (_, _) => LoadProducts();
        _onlyMissing.Padding = new Padding(8, 4, 0, 0);
        _remain.Padding = new Padding(12, 3, 0, 0);
        found.Controls.AddRange(new Control[] { _search, searchButton, _onlyMissing, _remain });
        layout.Controls.Add(found, 0, 1);

        // Multi-select is what lets bulk link and unlink work on several rows at once.
        _products.MultiSelect = true;
        _products.Columns.Add("Id", "ID");
        _products.Columns.Add("Name", "바로장부 품목");
        _products.Columns.Add("Spec", "규격");
        _products.Columns.Add("Unit", "단위");
        _products.Columns.Add("Price", "매입 단가");
        _products.Columns.Add("PosName", "포스 상품  (여기에 타이핑 → 후보에서 선택)");
        _products.Columns.Add("PosPrice", "포스 매입가");
        _products.Columns.Add("Barcode", "연결된 포스 코드");
        // Kept but hidden; RowProduct, SelectedProduct, SelectedProducts and VisibleProducts read
        // the product Id from this cell.
        _products.Columns["Id"]!.Visible = false;
        UiHelpers.RightAlign(_products, "Price", "PosPrice");
        _products.Columns["Name"]!.Width = 220;
        _products.Columns["PosName"]!.Width = 300;
        _products.Columns["Spec"]!.Width = 64;
        _products.Columns["Spec"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _products.Columns["Unit"]!.Width = 46;
        _products.Columns["Unit"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _products.Columns["Price"]!.Width = 84;
        _products.Columns["PosPrice"]!.Width = 84;
        _products.Columns["Barcode"]!.Width = 110;
        GridLayoutKit.Apply(_products, "PosLink.products.v2",
            new[] { "Name", "PosName" }, exclude: new[] { "Id" },
            widths: new Dictionary<string, int>
            {
                ["Name"] = 220, ["PosName"] = 300, ["Spec"] = 64, ["Unit"] = 46,
                ["Price"] = 84, ["PosPrice"] = 84, ["Barcode"] = 110
            });
        foreach (var priceColumn in new[] { "Price", "PosPrice" })
        {
            _products.Columns[priceColumn]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _products.Columns[priceColumn]!.DefaultCellStyle.ForeColor = Color.FromArgb(29, 78, 216);
        }

        // 연결 칸만 수정 가능, 나머지는 읽기 전용
        _products.ReadOnly = false;
        // Every column except PosName is read-only, so the only edit possible in the grid is the
        // autocomplete cell.
        foreach (DataGridViewColumn column in _products.Columns)
            column.ReadOnly = column.Name != "PosName";

        // 포스 상품 칸은 입력칸+자동완성으로 고른다
        _auto = new PosItemAutoComplete(this, _products, "PosName", () => _index,
            rowIndex => RowProduct(rowIndex) is { } pr ? PosMatch.BaseName(pr.Name) : "",
            (rowIndex, picked) => OnPickPosItem(rowIndex, picked));
        _products.CellClick += (_, e) =>
        {
            // Header clicks arrive with an index of -1 and are ignored; only a real cell in the
            // PosName column starts editing.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0
                && _products.Columns[e.ColumnIndex].Name == "PosName")
                _auto?.StartEditing(e.RowIndex);
        };

        // Sets up the row context menu and the right-click selection behaviour.
        SetupProductMenu();

        layout.Controls.Add(_products, 0, 2);
        layout.Controls.Add(_status, 0, 3);
        // Must run before AutoLinkRecentQuietly, which reads _matchItems, _index, _all and
        // _resolved filled by Reload and LoadProducts.
        Reload();
        AutoLinkRecentQuietly();

        // 화면이 보일 때마다 계량 상품 안내를 확인한다.
        VisibleChanged += (_, _) =>
        {
            // BeginInvoke needs a window handle, hence the IsHandleCreated check. Deferring the
            // call lets the notice appear after the page has finished becoming visible.
            if (Visible && IsHandleCreated)
                BeginInvoke(() => PosScaleNotice.ShowIfAny(this, _db));
        };
    }

    /// <summary>행 인덱스에 해당하는 품목.</summary>
    private Product? RowProduct(int rowIndex)
    {
        // Returns null for an out-of-range index or an empty Id cell. Because the lookup goes
        // through _all, a product missing from the last load also yields null.
        if (rowIndex < 0 || rowIndex >= _products.Rows.Count) return null;
        var value = _products.Rows[rowIndex].Cells["Id"].Value;
        if (value is null || value is DBNull) return null;
        long id = Convert.ToInt64(value);
        return _all.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>자동완성에서 포스 품목을 고르면 그 행의 품목에 연결한다.</summary>
    private void OnPickPosItem(int rowIndex, PosItem picked)
    {
        // Rows with no matching product are ignored, so a pick on such a row saves nothing.
        if (RowProduct(rowIndex) is { } product)
            Link(product, picked.Barcode);
    }

    /// <summary>
    /// Full refresh. PosScale.UnlinkScaleMaps runs before GetPosItemMap, so the map read afterwards
    /// reflects whatever it removed. The match index is built from the filtered _matchItems, while
    /// _posItems keeps every item for name lookup and the status counts.
    /// </summary>
    private void Reload()
    {
        _posItems = _db.GetPosItems();
        PosScale.UnlinkScaleMaps(_db);
        _matchItems = PosScale.ForMatching(_posItems, _db);
        _map = _db.GetPosItemMap();
        _index = PosMatchIndex.Build(_matchItems);
        // 이 화면이 이미 켜진 채로 다시 읽을 때도 계량 상품 안내를 확인한다.
        if (Visible && IsHandleCreated)
            BeginInvoke(() => PosScaleNotice.ShowIfAny(this, _db));
        LoadProducts();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Counts direct and inherited links alike. For example, 120 products with 90 non-empty
        // resolved codes show 90 linked and 30 remaining.
        int linked = _resolved.Count(x => x.Value.Length > 0);
        string synced = _db.GetPosMasterSyncedAt();
        // With no POS items the whole line becomes a prompt to receive the master, shown in the
        // warning colour.
        _status.Text = _posItems.Count == 0
            ? "아직 마스터를 받지 않았습니다 — [📥 마스터 수신]을 먼저 누르세요."
            : $"마스터 수신 {(synced.Length > 0 ? synced : "-")} · 포스 상품 {_posItems.Count:N0}개 " +
              $"· 바로장부 품목 {_all.Count:N0}개 중 연결됨 {linked:N0} · 남음 {_all.Count - linked:N0}" +
              (_groupMap.Count > 0 ? $"   (종류 연결 {_groupMap.Count}건 — 산지만 다른 새 품목은 자동으로 이어집니다)" : "");
        _status.ForeColor = _posItems.Count == 0 ? UiTheme.WarningDark : Ink;
    }

    private void LoadProducts()
    {
        string keyword = _search.Text.Trim();
        // Only active products take part, so inactive ones are never listed, counted or
        // auto-linked.
        _all = _db.GetProducts().Where(p => p.IsActive).ToList();

        // Barcodes can repeat in the POS list. GroupBy keeps the first item per barcode, so
        // ToDictionary cannot throw on a duplicate key.
        var posItemByBarcode = _posItems.GroupBy(x => x.Barcode).ToDictionary(g => g.Key, g => g.First());
        _groupMap = _db.GetPosGroupMap();
        // Rebuilt here because group links may have changed since the last load.
        _resolved = _all.ToDictionary(p => p.Id, p => PosMatch.ResolveBarcode(p, _map, _groupMap));
        var recentIds = _db.GetRecentPurchasedProductIds(RecentDays);
        // 최근 기간에 매입이 하나도 없으면 전체로 물러선다 — 그때만.
        _recentFallback = _onlyMissing.Checked && recentIds.Count == 0;
        // A product counts as missing when it has no resolved code and was either bought recently
        // or the fallback is on. For example, with the checkbox on and no recent purchases, every
        // unlinked product is shown. With the checkbox off the fallback is false, so the count
        // only covers recent ones, but the label is blank then.
        bool MissingShown(Product p)
            => _resolved[p.Id].Length == 0 && (_recentFallback || recentIds.Contains(p.Id));

        int unlinked = _all.Count(p => MissingShown(p));

        // Keyword matching is a case-insensitive substring test on the name. The sort key puts
        // unlinked rows (0) before linked ones (1), and names within each part are sorted by the
        // current culture.
        var view = _all
            .Where(p => keyword.Length == 0 || p.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .Where(p => !_onlyMissing.Checked || MissingShown(p))
            .OrderBy(p => _resolved[p.Id].Length > 0 ? 1 : 0)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();

        // Empty when the filter is off. It shows a done message only when there were recent
        // purchases and none are left, and otherwise the number of unlinked products.
        _remain.Text = !_onlyMissing.Checked ? ""
            : unlinked == 0 ? (recentIds.Count > 0 ? $"✔ 최근 {RecentDays}일 매입 품목은 모두 연결됐습니다" : "")
            : $"연결할 품목 {unlinked:N0}개 남음";
        _remain.ForeColor = unlinked == 0 ? UiTheme.Success : UiTheme.WarningDark;

        // Rows are built into a list and added in one AddRange while layout is suspended, instead
        // of being added one by one.
        _products.SuspendLayout();
        _products.Rows.Clear();
        var rows = new List<DataGridViewRow>(view.Count);
        foreach (var p in view)
        {
            // A direct link wins over the resolved code. For example, a product with no direct
            // link whose group resolves to a code is shown with that code, inherited is true and
            // the name gets the group-link suffix.
            string manual = _map.GetValueOrDefault(p.Id, "");
            string barcode = manual.Length > 0 ? manual : _resolved[p.Id];
            bool inherited = manual.Length == 0 && barcode.Length > 0;
            // A code that is not in the POS list still displays, with placeholder text and no POS
            // price.
            PosItem? pos = barcode.Length > 0 && posItemByBarcode.TryGetValue(barcode, out var item) ? item : null;
            string posName = pos?.Name ?? (barcode.Length > 0 ? "(포스 목록에 없는 코드 — 그대로 보냄)" : "");
            if (inherited) posName = posName.Length > 0 ? posName + " (계열 연결)" : "(계열 연결)";
            var row = new DataGridViewRow();
            // The values must follow the order in which the columns were added in the constructor.
            row.CreateCells(_products, p.Id, p.Name, p.Spec, p.Unit,
                p.DefaultPurchasePrice > 0 ? UiHelpers.Money(p.DefaultPurchasePrice) : "",
                posName.Length > 0 ? posName : "여기에 타이핑 →",
                pos is null ? "" : UiHelpers.Money(pos.BuyPrice),
                barcode);
            // Green for any code, direct or inherited; yellow for rows still missing one, matching
            // the yellow rows mentioned in the toolbar help.
            row.DefaultCellStyle.BackColor = barcode.Length > 0 ? LinkedBack : MissingBack;
            rows.Add(row);
        }
        _products.Rows.AddRange(rows.ToArray());
        _products.ResumeLayout();
        // Runs again so the status uses the freshly rebuilt _all, _groupMap and _resolved.
        UpdateStatus();
    }

    /// <summary>
    /// Uses the current row, not the selection, so it returns one product even when several rows
    /// are selected.
    /// </summary>
    private Product? SelectedProduct()
    {
        if (_products.CurrentRow is null) return null;
        var value = _products.CurrentRow.Cells["Id"].Value;
        if (value is null || value is DBNull) return null;
        long id = Convert.ToInt64(value);
        return _all.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>선택한 행 전부의 품목(다중 선택용 — 일괄 연결·연결 해제).</summary>
    private List<Product> SelectedProducts()
    {
        // Collects the Ids into a set, so the result follows the order of _all rather than the
        // selection order, and Ids missing from _all are dropped.
        var ids = _products.SelectedRows.Cast<DataGridViewRow>()
            .Select(r => r.Cells["Id"].Value)
            .Where(v => v is not null && v is not DBNull)
            .Select(Convert.ToInt64)
            .Distinct()
            .ToHashSet();
        return _all.Where(p => ids.Contains(p.Id)).ToList();
    }

    /// <summary>보이는 행 전부(일괄 연결의 기본 범위 — 필터된 목록 기준).</summary>
    private List<Product> VisibleProducts()
    {
        // Reads the rows currently in the grid, so the result respects the search and filter
        // applied by the last LoadProducts.
        var ids = _products.Rows.Cast<DataGridViewRow>()
            .Select(r => r.Cells["Id"].Value)
            .Where(v => v is not null && v is not DBNull)
            .Select(Convert.ToInt64)
            .ToHashSet();
        return _all.Where(p => ids.Contains(p.Id)).ToList();
    }

    private void SetupProductMenu()
    {
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        menu.Items.Add("🔗 일괄 연결", null, (_, _) => BulkLink());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("바코드 입력", null, (_, _) => ManualLink());
        menu.Items.Add("연결 해제", null, (_, _) => Unlink());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("전체 선택 (Ctrl+A)", null, (_, _) => { _products.Focus(); _products.SelectAll(); });
        // Relabels the menu each time it opens, so the text reflects the selection at that moment.
        menu.Opening += (_, _) =>
        {
            // 선택한 줄 수에 따라 첫 항목 이름을 바꾼다.
            int selected = _products.SelectedRows.Count;
            // Assumes the bulk-link entry is item 0, the first item added above.
            menu.Items[0].Text = selected > 1 ? $"🔗 선택한 {selected}개 한 번에 연결 (추천 확인 후)" : "🔗 일괄 연결 (추천 확인 후)";
        };
        _products.ContextMenuStrip = menu;
        // 오른쪽 클릭으로 행 선택 (엑셀과 동일)
        _products.CellMouseDown += (_, e) =>
        {
            // Right-clicking an unselected row makes it current, so the menu acts on that row. An
            // already selected row is left alone so that a multi-row selection survives the
            // right-click.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (!_products.Rows[e.RowIndex].Selected)
                _products.CurrentCell = _products.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };
    }

    /// <summary>포스 코드를 품목에 연결한다 — 단일(자동완성 선택·바코드 입력) 경로.<br/>
    /// 괄호 표기만 다른 같은 종류 품목이 있으면 '종류 연결'을 제안한다.</summary>
    private void Link(Product product, string barcode)
    {
        // The direct link is saved and mirrored in _map first; everything after this only decides
        // whether to offer a group link.
        _db.SavePosItemMap(product.Id, barcode, "user");
        _map[product.Id] = barcode;
        string group = PosMatch.GroupKey(product);
        string baseName = PosMatch.BaseName(product.Name);
        // hasVariants is true when the base name differs from the trimmed full name. For example,
        // if a name with a bracketed suffix reduces to the part before the bracket, the two differ
        // and a group link is offered.
        bool hasVariants = baseName.Length > 0
                           && !baseName.Equals(product.Name.Trim(), StringComparison.Ordinal);
        int sameBaseCount = _all.Count(p => PosMatch.BaseName(p.Name).Equals(baseName, StringComparison.OrdinalIgnoreCase));
        // No offer is made when the name has no variant part and no other product shares the base
        // name, when the group already points at this code, or when PosMatch.IsGroupLinkSafe
        // refuses.
        if ((!hasVariants && sameBaseCount <= 1)
            || _db.GetPosGroupMap().GetValueOrDefault(group, "") == barcode
            || !PosMatch.IsGroupLinkSafe(_db, _all, product))
        {
            LoadProducts();
            return;
        }
        if (MessageBox.Show(this,
                $"'{group}' 종류를 모두 이 포스 코드로 보낼까요?\n\n" +
                $"예를 선택하면, 앞으로 '{baseName}[다른 표기]' 같은 품목이 새로 생겨도\n" +
                "다시 연결하지 않아도 같은 코드로 나갑니다 (포스에 새 상품이 안 늘어납니다).\n" +
                "(산지만 바뀌는 농산물에 편한 기능입니다 — 규격이 다른 상품이면 [아니요]를 누르세요)\n\n" +
                $"지금 '{baseName}'으로 시작하는 품목: {sameBaseCount}개",
                "같은 종류 모두 적용", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            // The group key is saved, and the base name as well when it differs, so new variants
            // that resolve through either key inherit the code.
            _db.SavePosGroupMap(group, barcode);
            // 괄호 앞 이름으로도 함께 건다.
            if (!group.Equals(baseName, StringComparison.OrdinalIgnoreCase))
                _db.SavePosGroupMap(baseName, barcode);
        }
        // Reached whether or not the user accepted, so the grid always shows the new direct link.
        LoadProducts();
    }

    /// <summary>일괄 연결 — 추천이 있는 품목을 한 표로 보여 주고, 체크한 것만 연결한다.<br/>
    /// 대상은 여러 줄을 골랐으면 그 줄들, 아니면 화면에 보이는 행 전부다.</summary>
    private void BulkLink()
    {
        // Without POS items there is nothing to match against, so the dialog is never built.
        if (_posItems.Count == 0)
        {
            MessageBox.Show(this, "먼저 [📥 마스터 수신]을 눌러 포스 상품을 받아 주세요.", "일괄 연결");
            return;
        }
        var targets = SelectedProducts();
        bool allVisible = false;
        // A single selected row counts as no selection, and the target becomes every visible row.
        // allVisible tells the dialog which of the two scopes it is showing.
        if (targets.Count <= 1)
        {
            targets = VisibleProducts();
            allVisible = true;
        }
        if (targets.Count == 0)
        {
            MessageBox.Show(this, "연결할 품목이 없습니다.", "일괄 연결");
            return;
        }
        Cursor = Cursors.WaitCursor;
        List<PosBulkLink.Row> plan;
        PosBulkLinkDialog? dialog;
        try
        {
            // Passes only the targets' current codes, with an empty string for none, to BuildPlan.
            var resolved = targets.ToDictionary(p => p.Id, p => _resolved.GetValueOrDefault(p.Id, ""));
            plan = PosBulkLink.BuildPlan(targets, _index, resolved);
        }
        finally { Cursor = Cursors.Default; }
        // An empty plan is reported as everything already linked.
        if (plan.Count == 0)
        {
            MessageBox.Show(this, "선택한 품목은 이미 모두 연결되어 있습니다.", "일괄 연결");
            return;
        }
        using (dialog = new PosBulkLinkDialog(plan, _matchItems, allVisible))
        {
            // Only OK applies the pairs; the using block disposes the dialog on every path.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            ApplyLinks(dialog.AppliedPairs(), "bulk");
        }
    }

    /// <summary>미리보기에서 고른 (품목, 포스 코드) 쌍을 실제로 저장한다.</summary>
    private void ApplyLinks(List<(Product Product, string Barcode)> pairs, string matchedBy)
    {
        // An empty list of checked pairs saves nothing and only informs the user.
        if (pairs.Count == 0)
        {
            MessageBox.Show(this, "체크한 품목이 없어 연결하지 않았습니다.", "일괄 연결");
            return;
        }
        Cursor = Cursors.WaitCursor;
        int saved;
        List<(string BaseName, string Barcode, int LinksCount)> offers;
        try
        {
            // The count shown comes from SavePosItemMaps; _map receives the trimmed code for each
            // pair.
            saved = _db.SavePosItemMaps(pairs.Select(x => (x.Product.Id, x.Barcode)), matchedBy);
            foreach (var (product, barcode) in pairs)
                _map[product.Id] = barcode.Trim();
        }
        finally { Cursor = Cursors.Default; }
        // The grid is refreshed before the group-link question, so the user sees the new links
        // behind the dialog.
        LoadProducts();
        offers = PosBulkLink.GroupOffers(pairs);
        MessageBox.Show(this, $"{saved:N0}개를 연결했습니다.", "일괄 연결");
        if (offers.Count > 0)
            OfferGroupLinks(offers);
    }

    /// <summary>같은 종류 품목에 같은 포스 코드가 들어간 경우 '종류 연결'로 한 번에 저장할지 묻는다.</summary>
    private void OfferGroupLinks(List<(string BaseName, string Barcode, int LinksCount)> offers)
    {
        // Each offer is tested with the first product in _all that has the same base name; offers
        // with no such product, or that IsGroupLinkSafe rejects, are dropped.
        offers = offers.Where(o =>
        {
            var sample = _all.FirstOrDefault(p => PosMatch.BaseName(p.Name).Equals(o.BaseName, StringComparison.OrdinalIgnoreCase));
            return sample is not null && PosMatch.IsGroupLinkSafe(_db, _all, sample);
        }).ToList();
        if (offers.Count == 0)
        {
            LoadProducts();
            return;
        }

        // At most eight offers are listed. For example, eleven offers show eight lines and a note
        // for the three others.
        var preview = offers.Take(8).Select(o => $" · {o.BaseName} → 코드 {o.Barcode} ({o.LinksCount}개)");
        if (MessageBox.Show(this,
                "괄호 표기(산지 등)만 다른 같은 품목들이 같은 포스 코드로 연결됐습니다.\n\n" +
                string.Join("\n", preview) + (offers.Count > 8 ? $"\n … 외 {offers.Count - 8}종류" : "") +
                "\n\n이걸 '종류 연결'로 저장할까요?\n" +
                "저장하면 앞으로 같은 이름의 다른 산지 품목이 새로 생겨도 다시 연결하지 않아도 됩니다.",
                "같은 종류 모두 적용", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // Group links from bulk linking are stored under the base name only.
        foreach (var (baseName, barcode, _) in offers)
            _db.SavePosGroupMap(baseName, barcode);
        LoadProducts();
    }

    private void ManualLink()
    {
        // Uses the current row, so with several rows selected only the current one is linked.
        var product = SelectedProduct();
        if (product is null)
        {
            MessageBox.Show(this, "왼쪽에서 품목을 먼저 선택하세요.", "바코드 직접 입력");
            return;
        }
        // The prompt is prefilled with the existing direct code, or empty when there is none.
        string? input = PromptBarcode("'" + product.Name + "'에 연결할 포스 바코드를 입력하세요.\n(야채·정육 등 바코드 없는 품목은 포스 내부코드 6자리)",
            _map.GetValueOrDefault(product.Id, ""));
        if (input is null) return;
        string barcode = input.Trim();
        // Cancel returns null and blank input is ignored, so neither one changes a link.
        if (barcode.Length == 0) return;

        // With an empty POS list any code is accepted without asking. Otherwise a code that
        // matches no POS item needs confirmation.
        if (_posItems.Count > 0 && _posItems.All(x => x.Barcode != barcode))
        {
            if (MessageBox.Show(this, "포스 상품 목록에 없는 바코드입니다. 그래도 연결할까요?\n(포스에 아직 없는 새 상품이면 그대로 보내도 됩니다)",
                    "확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
        }
        Link(product, barcode);
    }

    private void Unlink()
    {
        // 여러 줄을 선택했으면 선택한 전부를 푼다.
        var selected = SelectedProducts();
        // More than one selected row switches to UnlinkMany; otherwise the current row is used.
        if (selected.Count > 1)
        {
            UnlinkMany(selected);
            return;
        }
        var product = SelectedProduct();
        if (product is null)
        {
            MessageBox.Show(this, "왼쪽 목록에서 품목을 먼저 선택하세요.", "연결 해제");
            return;
        }
        // Removing a direct link leaves any group link in place, so the product may still show an
        // inherited code afterwards.
        if (_map.ContainsKey(product.Id))
        {
            _db.DeletePosItemMap(product.Id);
            _map.Remove(product.Id);
            LoadProducts();
            MessageBox.Show(this, "'" + product.Name + "'의 포스 코드 연결을 해제했습니다.", "연결 해제");
            return;
        }
        var groupMap = _db.GetPosGroupMap();
        // Resolves against a freshly read group map, not the cached _groupMap.
        string inherited = PosMatch.ResolveBarcode(product, _map, groupMap);
        if (inherited.Length == 0)
        {
            MessageBox.Show(this, "'" + product.Name + "'에는 아직 포스 코드가 연결되어 있지 않습니다.\n\n" +
                                  "오른쪽 목록은 \"이 상품 아닐까요?\" 하고 보여 주는 후보일 뿐, 연결된 것이 아닙니다.\n" +
                                  "맞는 것을 두 번 누르면 그때 연결됩니다.\n\n" +
                                  "지금 연결된 코드는 왼쪽 표의 [연결된 포스 코드] 칸에서 확인할 수 있습니다.",
                "연결 해제");
            return;
        }
        string group = PosMatch.GroupKey(product);
        string baseName = PosMatch.BaseName(product.Name);
        // Uses the group key when it has an entry, and the base name otherwise.
        string key = groupMap.ContainsKey(group) ? group : baseName;
        // Counts products without a direct link whose resolved code equals this code. These are
        // the rows the message says will lose their code.
        int affected = _all.Count(p => PosMatch.ResolveBarcode(p, _map, groupMap) == inherited && !_map.ContainsKey(p.Id));
        if (MessageBox.Show(this,
                $"'{product.Name}'은(는) '{key}' 종류 연결(코드 {inherited})을 물려받고 있습니다.\n" +
                "이 품목만 따로 떼어낼 수는 없고, 종류 연결을 지워야 합니다.\n\n" +
                "'" + key + "' 종류 연결을 삭제할까요?\n" +
                $"(이 연결을 쓰는 품목 {affected}개가 함께 연결 없음으로 바뀝니다)",
                "연결 해제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // 괄호 앞 이름(BaseName)으로 걸린 종류 연결도 함께 지운다
        _db.DeletePosGroupMap(key);
        // Also removes the base-name entry when it differs from the key, mirroring the two entries
        // Link can create.
        if (!key.Equals(baseName, StringComparison.OrdinalIgnoreCase)) _db.DeletePosGroupMap(baseName);
        LoadProducts();
        MessageBox.Show(this, "'" + key + "' 종류 연결을 삭제했습니다.", "연결 해제");
    }

    /// <summary>선택한 품목 전부의 연결을 한 번에 푼다.</summary>
    private void UnlinkMany(List<Product> products)
    {
        // Only direct links are removed. inherited is every selected product without a direct
        // link, and the message reports those as left unchanged.
        var linked = products.Where(p => _map.ContainsKey(p.Id)).ToList();
        int inherited = products.Count - linked.Count;
        if (linked.Count == 0)
        {
            MessageBox.Show(this,
                $"선택한 {products.Count}개 중 따로 연결해 둔 것이 없습니다.\n\n" +
                "코드가 보이는데 해제할 것이 없다면 '종류 연결'을 물려받은 것입니다 — 그 품목 하나만 골라서 [연결 해제]를 누르시면 종류 연결을 지울지 물어봅니다.",
                "연결 해제");
            return;
        }
        if (MessageBox.Show(this,
                $"선택한 품목 {linked.Count}개의 포스 코드 연결을 해제할까요?\n" +
                (inherited > 0 ? $"(그중 {inherited}개는 종류 연결을 물려받은 것이라 그대로 둡니다)\n" : "") +
                "\n품목 자체는 지워지지 않습니다.",
                "연결 해제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // The count in the final message is the one returned by DeletePosItemMaps.
        int removed = _db.DeletePosItemMaps(linked.Select(p => p.Id));
        foreach (var p in linked) _map.Remove(p.Id);
        LoadProducts();
        MessageBox.Show(this, $"{removed:N0}개의 연결을 해제했습니다.", "연결 해제");
    }

    /// <summary>상품·공급사 목록을 통째로 다시 받아 온다.</summary>
    private void SyncFromPos()
    {
        // Stops before any network work when no connection is configured.
        if (!PosSettings.IsConfigured(_db))
        {
            MessageBox.Show(this, "포스 접속 설정이 아직 비어 있습니다.\n[⚙ 포스 접속 설정]에서 서버 주소와 아이디·비밀번호를 넣어 주세요.",
                "마스터 수신");
            return;
        }

        // Takes a snapshot of the barcodes before the sync so that newly added ones can be counted
        // afterwards.
        var before = _db.GetPosBarcodes().ToHashSet();

        Cursor = Cursors.WaitCursor;
        PosSyncResult result;
        // Runs synchronously on the UI thread under a wait cursor; the finally block restores the
        // cursor even if the sync throws.
        try { result = PosLink.SyncMasters(_db); }
        finally { Cursor = Cursors.Default; }

        string detail = result.Message;
        if (result.Ok)
        {
            int added = _db.GetPosBarcodes().Count(x => !before.Contains(x));
            // An empty snapshot means a first sync, so no comparison is shown. For example, 1,000
            // codes before and 12 unseen ones afterwards report 12 added.
            detail += before.Count == 0 ? ""
                : added > 0 ? $"\n\n지난번보다 상품 {added:N0}개가 늘었습니다."
                : "\n\n상품 수는 그대로이고, 바뀐 이름·가격만 반영됐습니다.";
            // Reload comes before AutoLinkSure so that matching uses the new index, and the
            // auto-link runs without a scope over every unlinked product.
            Reload();
            int linked = AutoLinkSure();   // 이름이 딱 맞는 것은 바로 연결 (핸드터미널식 동작)
            detail += linked > 0
                ? $"\n\n이름이 딱 맞는 품목 {linked:N0}개는 자동으로 연결했습니다.\n남은 것은 [포스 상품] 칸에 몇 글자 쳐서 고르시면 됩니다."
                : "\n\n남은 품목은 [포스 상품] 칸에 몇 글자 쳐서 후보에서 고르시면 됩니다.";
        }
        MessageBox.Show(this, detail, result.Ok ? "마스터 수신 완료" : "마스터 수신");

        // The supplier import is offered only after a successful sync, once the result message has
        // been closed.
        if (result.Ok) OfferSupplierImport();
    }

    /// <summary>받아 온 포스 공급사를 바로장부 매입처로도 가져올지 묻는다.</summary>
    private void OfferSupplierImport()
    {
        // Suppliers with blank names are not counted; with none left, nothing is asked.
        int count = _db.GetPosSuppliers().Count(s => s.Name.Trim().Length > 0);
        if (count == 0) return;
        if (MessageBox.Show(this,
                $"포스 공급사 {count:N0}곳을 바로장부 매입처로도 가져올까요?\n\n" +
                "이미 있는 매입처(사업자번호·이름이 같은 곳)는 새로 만들지 않고 포스 연결만 채웁니다.\n장부에 없는 곳만 매입처로 새로 만듭니다.",
                "포스 거래처 가져오기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        var (created, filled, already) = PosBulkLink.ImportSuppliersAsPartners(_db);
        MessageBox.Show(this,
            $"완료했습니다.\n\n새 매입처: {created:N0}곳\n기존 매입처에 연결만 채움: {filled:N0}곳\n이미 연결돼 있던 곳: {already:N0}곳\n관리처 직접 선택 필요: {PosBulkLink.SupplierImportNeedsChoice:N0}곳",
            "포스 거래처 가져오기");
    }

    /// <summary>화면을 열 때 최근 매입 품목 중 이름이 딱 맞는 것을 조용히 연결한다.</summary>
    private void AutoLinkRecentQuietly()
    {
        // Without match candidates there is nothing to pick, so it returns before reading recent
        // purchases.
        if (_matchItems.Count == 0) return;
        var recentIds = _db.GetRecentPurchasedProductIds(RecentDays);
        int linked = AutoLinkSure(recentIds);
        if (linked > 0)
            _status.Text = $"이름이 딱 맞는 품목 {linked:N0}개를 자동으로 연결했습니다. " + _status.Text;
    }

    /// <summary>포스에서 새로 등록하거나 바뀐 상품만 받아 오고, 이름이 맞는 품목은 바로 연결한다.</summary>
    private async Task RefreshNewItemsAsync(Button button)
    {
        if (!PosSettings.IsConfigured(_db))
        {
            MessageBox.Show(this, "포스 접속 설정이 아직 비어 있습니다.\n[⋯ 더보기 → 포스 접속 설정]에서 서버 주소와 아이디·비밀번호를 넣어 주세요.",
                "🆕 신규품목 갱신");
            return;
        }
        // The button is disabled during the sync and re-enabled in finally, so it cannot be
        // started twice and always comes back even on failure.
        button.Enabled = false;
        UseWaitCursor = true;
        PosSyncResult result;
        try
        {
            // Runs on a worker thread so the UI keeps responding; the second output of
            // SyncChangedItems is discarded.
            result = await Task.Run(() => PosLink.SyncChangedItems(_db, out _));
        }
        finally
        {
            UseWaitCursor = false;
            button.Enabled = true;
        }
        // 기다리는 동안 화면이 닫혔으면 물러선다.
        if (IsDisposed) return;

        string text = result.Message;
        if (result.Ok)
        {
            // Same order as after a full sync: Reload first, then an unscoped auto-link.
            Reload();
            int linked = AutoLinkSure();
            text += linked > 0 ? $"\n이름이 맞는 품목 {linked:N0}개를 바로 연결했습니다." : "";
        }
        MessageBox.Show(this, text, "🆕 신규품목 갱신",
            MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>연결이 안 됐는데 이름이 딱 맞는 품목을 자동으로 연결한다.<br/>
    /// scope가 있으면 그 id만 본다.</summary>
    private int AutoLinkSure(IReadOnlySet<long>? scope = null)
    {
        var fresh = new List<(long ProductId, string Barcode)>();
        Cursor = Cursors.WaitCursor;
        try
        {
            // Candidates are products with an empty resolved code, narrowed to scope when one is
            // given. _resolved is not updated inside the loop.
            foreach (var p in _all.Where(p => _resolved.GetValueOrDefault(p.Id, "").Length == 0 && (scope == null || scope.Contains(p.Id))))
            {
                // A null result means there is no sure match, and the product is left unlinked.
                var pos = PosMatch.AutoPick(p, _index);
                if (pos is not null)
                {
                    fresh.Add((p.Id, pos.Barcode));
                    _map[p.Id] = pos.Barcode;
                }
            }
            // All matches are saved in one batch tagged auto. The grid is reloaded only when
            // something was linked, and the returned count is the number of pairs collected.
            if (fresh.Count > 0)
            {
                _db.SavePosItemMaps(fresh, "auto");
                LoadProducts();
            }
        }
        finally { Cursor = Cursors.Default; }
        return fresh.Count;
    }

    /// <summary>매입처↔포스 공급사 연결 — 사업자번호·이름으로 자동 연결하고, 안 된 것은 직접 고른다.</summary>
    private void LinkPartners()
    {
        // Suppliers come from the master sync, so an empty list means it has to run first.
        var suppliers = _db.GetPosSuppliers();
        if (suppliers.Count == 0)
        {
            MessageBox.Show(this, "먼저 [📥 마스터 수신]을 눌러 주세요 (공급사도 함께 읽어옵니다).", "거래처 연결");
            return;
        }
        var partners = _db.GetPartners(PartnerKind.Supplier).Where(x => x.IsActive).ToList();
        var map = _db.GetPosPartnerMap();

        int auto = 0;
        // Only active supplier partners without a mapping are matched; both the database and the
        // local map are updated for each hit.
        foreach (var p in partners.Where(p => !map.ContainsKey(p.Id)))
        {
            var hit = PosMatch.AutoPickSupplier(p, suppliers);
            if (hit is not null)
            {
                _db.SavePosPartnerMap(p.Id, hit.SupCode, "auto");
                map[p.Id] = hit.SupCode;
                auto++;
            }
        }

        var unlinked = partners.Where(p => !map.ContainsKey(p.Id)).ToList();
        MessageBox.Show(this,
            (auto > 0 ? $"사업자번호·이름이 같은 매입처 {auto}곳을 자동으로 연결했습니다.\n\n" : "") +
            (unlinked.Count == 0 ? "모든 매입처가 포스 공급사와 연결되어 있습니다."
                : "아직 연결 안 된 매입처가 " + unlinked.Count + "곳 있습니다:\n - " +
                  string.Join("\n - ", unlinked.Take(10).Select(x => x.Name)) +
                  (unlinked.Count > 10 ? $"\n … 외 {unlinked.Count - 10}곳" : "") +
                  "\n\n연결하려면 그 매입처를 선택해 [이 매입처 연결]을 눌러 주세요."),
            "거래처 연결");

        // Opens the picker only for the first unlinked partner; the rest stay for later runs.
        if (unlinked.Count > 0) PickSupplierFor(unlinked[0], suppliers);
    }

    /// <summary>공급사를 고르는 창을 띄워 매입처에 연결한다.</summary>
    private void PickSupplierFor(Partner partner, List<PosSupplier> suppliers)
    {
        var picked = PosSupplierPicker.Pick(this, suppliers, $"'{partner.Name}' → 포스 공급사 고르기", partner.Name);
        if (picked is null) return;
        // The user's pick is saved with the user tag, and this page does not keep a local partner
        // map to update.
        _db.SavePosPartnerMap(partner.Id, picked.SupCode, "user");
        MessageBox.Show(this, $"'{partner.Name}' → 포스 공급사 {picked.Name}({picked.SupCode})로 연결했습니다.", "거래처 연결");
    }

    private void OpenSettings()
    {
        using var dialog = new PosSettingsDialog(_db);
        dialog.ShowDialog(this);
        // Reloads whatever the dialog result, so changed connection settings are picked up.
        Reload();
    }

    /// <summary>바코드를 직접 입력받는 작은 창. 취소하면 null.</summary>
    private string? PromptBarcode(string message, string initial)
    {
        // Returns the raw text on OK and null on cancel; the caller trims it and ignores a blank
        // result.
        using var form = new FitDialogForm
        {
            Text = "바코드 직접 입력",
            ClientSize = new Size(460, 160),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowIcon = false,
            Font = UiHelpers.BaseFont
        };
        var label = new StandardIconLabel { Text = message, Dock = DockStyle.Top, Height = 52, Padding = new Padding(12, 10, 12, 0) };
        var input = new TextBox { Text = initial, Dock = DockStyle.Fill };
        var inputPanel = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(12, 4, 12, 4) };
        inputPanel.Controls.Add(input);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 46, Padding = new Padding(8) };
        var ok = UiHelpers.PrimaryButton("연결");
        ok.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        // With right-to-left flow the first added button ends up rightmost, so OK sits at the
        // right edge.
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        // Docking lays out from the last added control back: buttons take the bottom, then the
        // label the top, then the input panel fills in below the label.
        form.Controls.Add(inputPanel);
        form.Controls.Add(label);
        form.Controls.Add(buttons);
        // Enter confirms and Esc cancels through the form's accept and cancel buttons.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(this) == DialogResult.OK ? input.Text : null;
    }

    /// <summary>
    /// Test hooks that expose grid, label, menu and autocomplete state without making the controls
    /// public.
    /// </summary>
    internal int ProductRowCountForTest => _products.Rows.Count;
    internal string RemainTextForTest => _remain.Text;
    internal void SetRecentOnlyForTest(bool value) => _onlyMissing.Checked = value;
    internal List<string> RowNamesForTest =>
        _products.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["Name"].Value) ?? "").ToList();
    internal bool MultiSelectForTest => _products.MultiSelect;
    internal int ProductMenuItemCountForTest =>
        _products.ContextMenuStrip is { } menu ? menu.Items.Count : 0;
    internal int SuggestVisibleCountForTest => _auto?.VisibleCountForTest ?? 0;
    /// <summary>포스 상품 칸에 글자를 넣고 n번째 후보를 고른다.</summary>
    internal void TypeAndPickForTest(int rowIndex, string text, int candIndex = 0)
    {
        // Both calls are skipped when the autocomplete has not been created.
        _auto?.TypeForTest(rowIndex, text);
        _auto?.PickForTest(candIndex);
    }

    private static readonly Color Ink = UiTheme.TextStrong;
    private static readonly Color Muted = UiTheme.TextMuted;
    /// <summary>
    /// Pale green marks rows with a code and pale yellow marks rows still missing one.
    /// </summary>
    private static readonly Color LinkedBack = Color.FromArgb(220, 252, 231);
    private static readonly Color MissingBack = Color.FromArgb(254, 243, 199);
}
