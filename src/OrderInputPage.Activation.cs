/*
 * Handles the order-entry page's activation and hand-offs. It lists waiting customer orders in a
 * popup menu and applies any sale text or scan result left in the static AiInboxHandoff slots. It
 * also rebuilds the cached item-suggestion candidates. Automatic sale prices come from a fallback
 * chain. Inside a Begin/End scope they are memoized per store, product id and name, and the memo
 * is cleared whenever AppDb.DataVersion moves. Function-key shortcuts, a per-store remembered
 * corner, deferred corner hints from pasting and a one-time root splitter layout complete the
 * page's behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    /// <summary>
    /// Builds a throwaway menu of at most 30 waiting orders. Each label is the created month/day,
    /// the partner, and the first line of the order text that starts with '·' or '-', with the
    /// marker removed. For example, text "note\n· apples 3" shows "apples 3 …" after the partner.
    /// </summary>
    void ShowWaitingOrders(Control anchor)
    {
        var list = CustomerOrderInboxPage.Waiting(_db);
        RefreshOrdersCount();
        var menu = new ContextMenuStrip();
        // An empty list still gets a disabled placeholder, so the separator and the inbox link
        // below are always reachable.
        if (list.Count == 0)
            menu.Items.Add(new ToolStripMenuItem("받은 주문 없음") { Enabled = false });
        foreach (var o in list.Take(30))
        {
            var first = (o.OrderJson ?? "").Split('\n').Select(l => l.Trim())
                .FirstOrDefault(l => l.StartsWith('·') || l.StartsWith('-')) ?? "";
            var item = new ToolStripMenuItem(
                $"{o.Created:M/d} {o.Partner}{(first.Length > 0 ? "  " + first.TrimStart('·', '-', ' ') + " …" : "")}");
            item.Click += (_, _) => OpenWaitingOrder(o);
            menu.Items.Add(item);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("매출 수신함", null, (_, _) => _openPage("order_inbox"));
        // Disposal is posted to the message loop instead of running inside the menu's own Closed
        // handler.
        menu.Closed += (_, _) => BeginInvoke(() => menu.Dispose());
        UiHelpers.ShowMenuSmart(menu, anchor);
    }

    void OpenWaitingOrder(WaitingOrder row)
    {
        // Asks only when prompts are not suppressed, the entry has unsaved changes and the grid
        // has at least one row. Any answer other than Yes returns and leaves the current entry as
        // it is.
        if (!SuppressPromptsForTest && UnsavedEntry.HasChanges(this) && _parsed.Rows.Count > 0 &&
            MessageBox.Show(this, "지금 표에 저장하지 않은 품목이 있습니다. 지우고 이 주문을 불러올까요?",
                "받은 주문", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // ConsumeAiInboxHandoff runs right after the hand-off, so whatever is pending in the
        // hand-off slots is applied now rather than on the next activation.
        CustomerOrderInboxPage.HandOff(_db, row);
        ConsumeAiInboxHandoff();
        RefreshOrdersCount();
    }

    internal void OpenNextWaitingOrderForTest()
    {
        var list = CustomerOrderInboxPage.Waiting(_db);
        // Opens the oldest-listed waiting order, and does nothing when the list is empty.
        if (list is { Count: > 0 }) OpenWaitingOrder(list[0]);
    }

    /// <summary>
    /// Caches are cleared before BuildItemCands so products are reloaded from the database. The
    /// scan tree is refreshed last so it includes scans merged while consuming the hand-off.
    /// </summary>
    public void OnActivated()
    {
        RefreshInboxCount();
        _dateMemo.Reset();
        InvalidateItemCache();
        BuildItemCands();
        _recent?.InvalidateStock();
        RefreshAllRecommendations();
        ConsumeAiInboxHandoff();
        RefreshScanTree();
    }

    /// <summary>
    /// Reads two independent hand-off channels in turn: plain sale text, then a saved scan. Each
    /// slot is cleared before its content is applied, so a failure or re-entry cannot apply it a
    /// second time.
    /// </summary>
    void ConsumeAiInboxHandoff()
    {
        var pending = AiInboxHandoff.PendingSaleText;
        if (!string.IsNullOrEmpty(pending))
        {
            AiInboxHandoff.PendingSaleText = null;
            var handoffStoreId = AiInboxHandoff.PendingSaleStoreId;
            AiInboxHandoff.PendingSaleStoreId = 0;
            var orderId = AiInboxHandoff.PendingSaleOrderId;
            AiInboxHandoff.PendingSaleOrderId = 0;
            if (AiInboxHandoff.PendingSaleDate is { } saleDate)
            {
                AiInboxHandoff.PendingSaleDate = null;
                _date.Value = saleDate.Date;
            }
            // A store id of 0 means none was handed off. An id missing from _stores also gives
            // null, and then the text goes through ApplyOrderTextOrSheets instead.
            var target = handoffStoreId > 0
                ? _stores.FirstOrDefault(s => s.Id == handoffStoreId)
                : null;
            if (target != null)
                SelectStore(target);
            _orderText.Text = pending;
            // With the store already selected from the hand-off, partner matching on the text is
            // skipped.
            if (target != null)
                ApplyOrderText(pending, skipPartnerMatch: true);
            else
                ApplyOrderTextOrSheets(pending);
            // A backorder is remembered only when both the order id and a matching store are
            // known.
            if (orderId > 0 && target != null)
                RememberBackorder(orderId, target.Id);
            // Both flags are overwritten on every text hand-off, so an order id of 0 resets them.
            _fromCustomerOrder = orderId > 0;
            _handoffOrderId = orderId;
        }

        var pendingScan = AiInboxHandoff.PendingSale;
        if (pendingScan != null)
        {
            AiInboxHandoff.PendingSale = null;
            // Any exception while deserializing or applying is swallowed. The extra scans below
            // are still processed if a current scan was set earlier.
            try
            {
                var result = System.Text.Json.JsonSerializer.Deserialize<GeminiScanResult>(
                    pendingScan.ResultJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A non-empty RawText is treated as order text. Otherwise a "po-sale" provider
                // goes through ApplyPoSaleDraft, and any other result is applied as a structured
                // scan. A JSON null result changes nothing.
                if (result is { RawText.Length: > 0 })
                {
                    _orderText.Text = result.RawText;
                    ApplyOrderText(result.RawText);
                    _currentInboxScan = pendingScan;
                }
                else if (result != null)
                {
                    if (result.Provider == "po-sale")
                    {
                        // A false return leaves the whole method, so the extra scans in
                        // PendingSaleMore are not cleared or appended.
                        if (!ApplyPoSaleDraft(result))
                            return;
                    }
                    else
                        ApplyScanResult(result);
                    _currentInboxScan = pendingScan;
                    ShowSaleScanImage(pendingScan.ImagePath, pendingScan.PartnerName);
                }
            }
            catch { /* 형식이 깨진 보낸 사진은 표 반영을 넘긴다 */ }
            // The extra list is cleared even when it is not used. It is appended only when a
            // current scan exists to merge into. The returned task is stored, not awaited.
            var more = AiInboxHandoff.PendingSaleMore;
            AiInboxHandoff.PendingSaleMore = null;
            if (more is { Count: > 0 } && _currentInboxScan != null)
                LastAppendMoreForTest = AppendMoreScansAsync(more);
        }
    }

    internal int MergedScanCountForTest => _mergedScans.Count;
    internal int FilledRowCountForTest => FilledRowCount();
    internal string RowNamesForTest => string.Join(",", _parsed.Rows.Cast<DataGridViewRow>()
        .Select(r => Convert.ToString(r.Cells["Name"].Value))!);

    /// <summary>
    /// Skips the current scan and any scan whose Id is already merged. The rest are handled one at
    /// a time in order. A non-empty RawText goes to AppendInboxScan, while everything else,
    /// including malformed JSON, is awaited through AppendInboxPickAsync.
    /// </summary>
    async Task AppendMoreScansAsync(List<AutoScanItem> more)
    {
        foreach (var scan in more.Where(x => x.Id != _currentInboxScan?.Id
            && _mergedScans.All(m => m.Id != x.Id)))
        {
            bool structured = false;
            try
            {
                var r = System.Text.Json.JsonSerializer.Deserialize<GeminiScanResult>(
                    scan.ResultJson ?? "",
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                structured = r?.RawText is { Length: > 0 };
            }
            catch (System.Text.Json.JsonException) { }
            if (structured)
                AppendInboxScan(scan);
            else
                await AppendInboxPickAsync(scan, false);
        }
        RefreshScanTree();
    }

    /// <summary>
    /// Nulling these makes the next ??= in BuildItemCands and EnsureItemCands query the database
    /// again.
    /// </summary>
    void InvalidateItemCache()
    {
        _productsCache = null;
        _lastPurchaseCache = null;
        _groupPurchaseCache = null;
    }

    /// <summary>
    /// Refreshes the id lookup and group badges but only marks the candidate list dirty.
    /// EnsureItemCands builds the list lazily on first use.
    /// </summary>
    void BuildItemCands()
    {
        var products = _productsCache ??= _db.GetProducts("");
        _productById = products.ToDictionary(p => p.Id);
        _groupBadges = ProductGroupHierarchy.Analyze(products);
        _itemCandsDirty = true;
    }

    /// <summary>
    /// Returns the cached list unless it is marked dirty. Otherwise it rebuilds one candidate per
    /// product kept by ProductEntryFilter.ForNewEntry. Each candidate combines the selected store's
    /// sale frequency, its own last purchase date, and the group's last date, which is used only
    /// when the product has no date of its own. It also carries the store's most recent price row
    /// for that product.
    /// </summary>
    List<ItemSuggest.Cand> EnsureItemCands()
    {
        if (!_itemCandsDirty) return _itemCands!;
        var products = _productsCache ??= _db.GetProducts("");
        // Badges are recomputed when none exist yet but products do.
        if (_groupBadges.Count == 0 && products.Count > 0)
            _groupBadges = ProductGroupHierarchy.Analyze(products);
        var freq = _db.GetRecentPartnerProductFrequency(TransactionKind.Sale, _selectedStoreId, 90, 200);
        // Without a selected store the partner map is empty. Otherwise only the first row per
        // positive product id is kept.
        var partnerRecent = _selectedStoreId > 0
            ? _db.GetPartnerRecentProductPrices(_selectedStoreId, TransactionKind.Sale)
                .Where(r => r.ProductId > 0)
                .GroupBy(r => r.ProductId)
                .ToDictionary(g => g.Key, g => g.First())
            : new Dictionary<long, PartnerPrice>();
        var lastPurchases = _lastPurchaseCache ??= _db.GetRecentPurchaseDates(RecentPurchaseDays);
        var groupPurchases = _groupPurchaseCache ??= ProductGroupConversion.BuildGroupLastDates(products, lastPurchases);
        _itemCands = ProductEntryFilter.ForNewEntry(products).Select(p =>
        {
            DateTime? last = lastPurchases.TryGetValue(p.Id, out var d) ? d : null;
            DateTime? groupLast = last == null && groupPurchases.TryGetValue(p.Id, out var gd) ? gd : null;
            var hasRecent = partnerRecent.TryGetValue(p.Id, out var recent);
            var role = _groupBadges.TryGetValue(p.Id, out var badge) ? badge.Role : default;
            return new ItemSuggest.Cand(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit,
                p.DefaultSalePrice, p.DefaultPurchasePrice, freq.GetValueOrDefault(p.Id), p.Grade,
                last, groupLast, hasRecent ? recent!.UpdatedAt : null, hasRecent ? recent!.UnitPrice : 0m, role);
        }).ToList();
        _itemCandsDirty = false;
        return _itemCands;
    }

    internal int PriceLookupCountForTest { get; private set; }

    /// <summary>
    /// A depth counter lets scopes nest. Only the outermost Begin creates the memo and records the
    /// data version.
    /// </summary>
    void BeginPriceMemo()
    {
        if (_priceMemoDepth++ == 0)
        {
            _priceMemo = new Dictionary<(long, long, string), decimal?>();
            _priceMemoVersion = AppDb.DataVersion;
        }
    }

    void EndPriceMemo()
    {
        // Only the outermost End drops the memo, and an unmatched End clamps the depth back to 0.
        if (--_priceMemoDepth <= 0) { _priceMemoDepth = 0; _priceMemo = null; }
    }

    /// <summary>
    /// Outside a memo scope every call queries the database. The key includes the selected store,
    /// so switching stores inside a scope does not reuse prices. A null from the whole chain is
    /// memoized too and falls back to DefaultSalePrice.
    /// </summary>
    decimal AutoSalePrice(Product p)
    {
        // A changed DataVersion empties the memo before lookup, so every entry was computed under
        // the current version.
        if (_priceMemo != null && _priceMemoVersion != AppDb.DataVersion)
        {
            _priceMemo.Clear();   // 편집/삭제 후 낡은 단가로 덮어쓰지 않도록
            _priceMemoVersion = AppDb.DataVersion;
        }
        var key = (_selectedStoreId, p.Id, p.Name);
        if (_priceMemo == null || !_priceMemo.TryGetValue(key, out var found))
        {
            PriceLookupCountForTest++;
            // 우선순위: (1) 거래처 단가, (2) 단가 등급가, (3) 고정가, (4) 거래처 과거 판매가,
            // (5) 전체 과거 판매가, 모두 없으면 정찰가.
            found = _db.GetPartnerPrice(_selectedStoreId, p.Id, p.Name, TransactionKind.Sale)
                  ?? PriceTiers.SalePrice(_db, _selectedStoreId, p.Id)
                  ?? TransactionEditForm.FixedPrice(_db, p.Id, TransactionKind.Sale)
                  ?? _db.GetPartnerItemLastPrice(_selectedStoreId, p.Id, p.Name, TransactionKind.Sale)
                  ?? _db.GetItemLastPrice(p.Id, p.Name, TransactionKind.Sale);
            if (_priceMemo != null)
                _priceMemo[key] = found;
        }
        return found ?? p.DefaultSalePrice;
    }

    /// <summary>하나의 단가 메모 범위 안에서 상품별 자동 판매 단가를 구합니다.</summary>
    internal List<decimal> AutoSalePricesForTest(IEnumerable<Product> products)
    {
        BeginPriceMemo();
        try { return products.Select(AutoSalePrice).ToList(); }
        finally { EndPriceMemo(); }
    }

    /// <summary>
    /// Applies the same priority chain as AutoSalePrice without the memo, useful for comparing the
    /// two results.
    /// </summary>
    internal decimal DirectSalePriceForTest(Product p)
    {
        var partnerPrice = _db.GetPartnerPrice(_selectedStoreId, p.Id, p.Name, TransactionKind.Sale);
        if (partnerPrice == null)
        {
            var tierPrice = PriceTiers.SalePrice(_db, _selectedStoreId, p.Id);
            if (tierPrice == null)
            {
                var fixedPrice = TransactionEditForm.FixedPrice(_db, p.Id, TransactionKind.Sale);
                if (fixedPrice == null)
                {
                    var partnerLastPrice = _db.GetPartnerItemLastPrice(
                        _selectedStoreId, p.Id, p.Name, TransactionKind.Sale);
                    return partnerLastPrice ?? _db.GetItemLastPrice(p.Id, p.Name, TransactionKind.Sale) ?? p.DefaultSalePrice;
                }
                return fixedPrice.Value;
            }
            return tierPrice.Value;
        }
        return partnerPrice.Value;
    }

    void OnPickItemCand(int rowIndex, ItemSuggest.Cand cand)
    {
        // A candidate whose product id is no longer in the lookup is ignored.
        if (!_productById.TryGetValue(cand.ProductId, out var p)) return;
        FillParsedRowFromProduct(rowIndex, p);
        ApplyDefaultCorner(_parsed.Rows[rowIndex]);
    }

    void ApplyDefaultCorner(DataGridViewRow row)
    {
        // Fills the store's remembered corner only if a corner control exists and the row is not
        // the new-row placeholder. The row's corner must also be blank, a store selected, and the
        // remembered corner still one of that store's corners.
        if (_corner == null || row.IsNewRow || CornerColumn.Get(row).Length > 0
            || _selectedStoreId <= 0
            || !_lastCorner.TryGetValue(_selectedStoreId, out var def)
            || !_corner.Corners.Contains(def)) return;
        row.Cells["Corner"].Value = def;
        RefreshDuplicateMarks();
    }

    void MoveParsedToQty(int rowIndex)
    {
        // Moving the current cell can throw while the grid is busy or the row is gone. The move is
        // best-effort.
        try { _parsed.CurrentCell = _parsed.Rows[rowIndex].Cells["Qty"]; }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    internal GridBarcodeScan Scan { get; private set; } = null!;

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F2:
                SearchStore();
                return true;
            case Keys.F3:
                AddNewStore();
                return true;
            case Keys.F5:
                SaveOrder();
                return true;
            case Keys.F11:
                // When the grid is hidden, F11 falls through to the base handler.
                if (!_parsed.Visible) break;
                OpenStockAdjust(_parsed.CurrentRow);
                return true;
            case Keys.Control | Keys.V:
                // Ctrl+V — 주문 칸이나 편집 중이 아닌 표에서 주문 붙여넣기.
                if (_orderText.ContainsFocus || (_parsed.ContainsFocus && !_parsed.IsCurrentCellInEditMode))
                {
                    PasteOrder();
                    return true;
                }
                break;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>F11 — 현재 행 상품의 재고 가감 팝업을 띄웁니다.</summary>
    void OpenStockAdjust(DataGridViewRow? row)
    {
        // Ignores rows that do not belong to the grid. Ending the edit first commits a typed name
        // or unit before they are read.
        if (row == null || row.DataGridView != _parsed) return;
        if (_parsed.IsCurrentCellInEditMode) _parsed.EndEdit();
        var pid = EntryStockColumn.ProductIdOf(row);
        var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        if (StockQuickAdjust.Run(this, _db, pid, name, Convert.ToString(row.Cells["Unit"].Value) ?? "",
                SuppressPromptsForTest))
        {
            // Stock displays are invalidated only when the popup reports a change.
            _stock?.Invalidate();
            _recent?.InvalidateStock();
            _recent?.RefreshPrices();
        }
    }

    /// <summary>
    /// An empty corner forgets the store's default. A non-empty one becomes the default, and when
    /// the grid is visible with blank-corner rows the user is offered a fill.
    /// </summary>
    void OnOrderCornerChosen(string corner)
    {
        if (_corner == null || _selectedStoreId <= 0) return;
        if (corner.Length == 0)
        {
            _lastCorner.Remove(_selectedStoreId);
            return;
        }
        _lastCorner[_selectedStoreId] = corner;
        var blanks = _parsed.Visible ? CornerTools.BlankCornerRows(_parsed) : 0;
        if (blanks > 0 && CornerTools.AskFillBlank(this, corner, blanks, SuppressPromptsForTest))
            _corner.FillBlank(corner);
    }

    /// <summary>거래처를 골랐으면 그 거래처의 코너, 아니면 전 거래처 코너를 중복 없이.</summary>
    IReadOnlyCollection<string> HeaderCornerNames() =>
        _selectedStoreId > 0
            ? _corner?.Corners ?? Array.Empty<string>()
            : _stores.SelectMany(s => s.CornerNames).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// With no store selected this lists stores that have corners. Otherwise it lists only the
    /// selected store's name as typed.
    /// </summary>
    IReadOnlyCollection<string> HeaderStoreNames() =>
        _selectedStoreId <= 0
            ? _stores.Where(s => s.CornerNames.Count > 0).Select(s => s.Name).ToList()
            : [_selectedStore.Text.Trim()];

    /// <summary>붙여넣기로 들어온 코너 칸을 현재 거래처의 코너로 맞춤 — 일치 없으면 힌트만 보관했다가
    /// 코너가 추가된 다음 같은 값으로 다시 맞춤(<see cref="ApplyCornerHints"/>).</summary>
    void ApplyPastedCorner(DataGridViewRow row, string corner)
    {
        // A case-insensitive match is stored in the store's own spelling. With no match the text
        // is kept as a hint keyed by the row.
        if (row == null || corner.Length == 0 || _corner == null) return;
        var match = _corner.Corners.FirstOrDefault(c =>
            c.Equals(corner, StringComparison.OrdinalIgnoreCase));
        if (match != null) row.Cells["Corner"].Value = match;
        else _cornerHints[row] = corner;
    }

    void ApplyCornerHints()
    {
        if (_corner == null || _cornerHints.Count == 0) return;
        var any = false;
        // Iterates a copy because entries are removed. Rows no longer in the grid are dropped.
        // Hints for rows that already have a corner stay but are skipped.
        foreach (var (row, hint) in _cornerHints.ToList())
        {
            if (row.DataGridView != _parsed) { _cornerHints.Remove(row); continue; }
            if (CornerColumn.Get(row).Length > 0) continue;
            var match = _corner.Corners.FirstOrDefault(c =>
                c.Equals(hint, StringComparison.OrdinalIgnoreCase));
            if (match == null) continue;
            row.Cells["Corner"].Value = match;
            any = true;
        }
        if (any)
        {
            _corner.Refresh();
            RefreshDuplicateMarks();
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        ScheduleSplitInit();
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        ScheduleSplitInit();
    }

    /// <summary>
    /// Runs once, and only after the handle exists and the width reaches 500. The flag is set
    /// before posting, so later resizes do nothing. In compact mode the order list starts collapsed
    /// unless it is shown.
    /// </summary>
    void ScheduleSplitInit()
    {
        if (_splitReady || !IsHandleCreated || Width < 500) return;
        _splitReady = true;
        BeginInvoke(() =>
        {
            InitSplit(_rootSplit!, 0.72, RootMin1, RootMin2, SplitStore.HasSaved("OrderInput.root"));
            if (ScreenMode.IsCompact && !_orderListShown && _rootSplit is { } rs)
                rs.Panel2Collapsed = true;
        });
    }

    /// <summary>
    /// Showing the list re-runs the split layout to un-collapse it. Hiding it only collapses panel
    /// 2.
    /// </summary>
    void SetOrderListShown(bool shown)
    {
        _orderListShown = shown;
        if (_rootSplit is { } sc)
        {
            if (shown)
                InitSplit(sc, 0.72, RootMin1, RootMin2, SplitStore.HasSaved("OrderInput.root"));
            else
                sc.Panel2Collapsed = true;
        }
        if (_orderListButton != null)
            _orderListButton.Text = shown ? "주문 내역 ◂" : "주문 내역 ▸";
    }

    internal bool OrderListCollapsedForTest => _rootSplit?.Panel2Collapsed ?? false;

    /// <summary>
    /// Example: vertical, width 1000, mins 300 and 200, splitter 4, no DPI scaling. 504 plus 4 fits
    /// in 1000, so wanted is max(300, min(720, 796)), which is 720. Mins are zeroed before moving
    /// the splitter so the old limits cannot reject the new distance. With skipDistance, a saved
    /// distance is kept unless it breaks a minimum, and then it is clamped.
    /// </summary>
    static void InitSplit(SplitContainer sc, double ratio, int min1, int min2, bool skipDistance = false)
    {
        if (sc == null) return;
        try
        {
            sc.Panel1Collapsed = false;
            sc.Panel2Collapsed = false;
            // 최소 크기는 들어갈 여유가 있을 때만 DPI 기준 장치 단위로 환산합니다.
            var longSide = sc.Orientation == Orientation.Vertical ? sc.Width : sc.Height;
            // When the scaled minimums would not fit, the logical values are kept.
            if (sc.LogicalToDeviceUnits(min1) + sc.LogicalToDeviceUnits(min2) + sc.SplitterWidth + 4 < longSide)
            {
                min1 = sc.LogicalToDeviceUnits(min1);
                min2 = sc.LogicalToDeviceUnits(min2);
            }
            var span = longSide;
            // Too small for both minimums plus the splitter: the layout is left as it is, apart
            // from both panels being un-collapsed.
            if (span <= min1 + min2 + sc.SplitterWidth + 4) return;
            if (!skipDistance)
            {
                sc.Panel1MinSize = 0;
                sc.Panel2MinSize = 0;
                var wanted = Math.Max(min1, Math.Min((int)(span * ratio), span - min2 - sc.SplitterWidth));
                sc.SplitterDistance = wanted;
            }
            else if (sc.SplitterDistance < min1 || span - sc.SplitterDistance - sc.SplitterWidth < min2)
            {
                sc.Panel1MinSize = 0;
                sc.Panel2MinSize = 0;
                sc.SplitterDistance = Math.Clamp(sc.SplitterDistance, min1, span - min2 - sc.SplitterWidth);
            }
            sc.Panel1MinSize = min1;
            sc.Panel2MinSize = min2;
        }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    /// <summary>
    /// Returns all zeros when the splitter does not exist yet.
    /// </summary>
    internal (int p1, int p2, int min1, int min2) RootSplitForTest()
    {
        var s = _rootSplit;
        return s == null ? (0, 0, 0, 0) : (s.Panel1.Width, s.Panel2.Width, s.Panel1MinSize, s.Panel2MinSize);
    }
}
