namespace JalvaTec;

/// <summary>
/// 전표(매입/매출 거래) 입력·수정 폼.
/// </summary>
internal sealed partial class TransactionEditForm : FitDialogForm
{
    // ── 품목 등록·수정 (원장 입력 창에서 바로) ──

    /// <summary>현재 행에 적힌 내용으로 신규 품목 등록 창을 열고, 저장하면 그 품목을 행에 채운다.</summary>
    private void RegisterNewProductForRow(bool fromButton = false)
    {
        // A cell still in edit (the row menu leaves it open) would write its text back over the filled row.
        _items.EndEdit();
        // 버튼으로 온 경우 현재 행이 비어 있으면 그 행을, 아니면 이름이 빈 다른 행을 쓴다.
        int row = _items.CurrentCell?.RowIndex ?? -1;
        if (fromButton) row = NewProductTargetRow(row);

        Product? draft = null;
        // A draft is built only when the row has a name. Otherwise the form opens empty.
        if (row >= 0 && !_items.Rows[row].IsNewRow)
        {
            var r = _items.Rows[row];
            string Cell(string col) => (Convert.ToString(r.Cells[col].Value) ?? "").Trim();
            string name = Cell("Name");
            if (name.Length > 0)
            {
                decimal price = UiHelpers.DecimalFrom(r.Cells["UnitPrice"].Value);
                string unit = Cell("Unit");
                // A blank unit defaults to "개". The row's price becomes the default purchase or
                // sale price by slip kind, and the other is 0. For example, a purchase slip at
                // 5,000 gives purchase 5,000 and sale 0.
                draft = new Product(0, "", name, Cell("Origin"), Cell("Spec"), unit.Length > 0 ? unit : "개",
                    _kind == TransactionKind.Purchase ? price : 0, _kind == TransactionKind.Sale ? price : 0,
                    true, "", "", Cell("Grade"), false, 0, "");
            }
        }
        using var edit = new ProductEditForm(draft ?? new Product(0, "", "", "", "", "개", 0m, 0m, true), _db, null);
        if (edit.ShowDialog(this) != DialogResult.OK) return;
        long id = _db.SaveProduct(edit.Value);
        edit.ApplyPricing(_db, id);
        // Reload first so the just-saved product is in _products before it is looked up by id.
        LoadCombos();
        var saved = _products.FirstOrDefault(p => p.Id == id);
        // The row is checked again because the grid may have changed while the dialog was open.
        if (saved != null && row >= 0 && !_items.Rows[row].IsNewRow) FillRowFromProduct(row, saved);
    }

    /// <summary>신규 품목으로 채워 넣을 행: 현재 행이 비어 있으면 그 자신, 아니면 이름이 빈 첫 행
    /// (없으면 -1)을 골라 새 품목이 기존 줄을 덮어쓰지 않도록 한다.</summary>
    private int NewProductTargetRow(int current)
    {
        bool Free(int i)
        {
            if (i < 0 || i >= _items.Rows.Count || _items.Rows[i].IsNewRow) return false;
            var row = _items.Rows[i];
            string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            decimal pid = UiHelpers.DecimalFrom(row.Cells["ProductId"].Value);
            // A row also counts as free when its typed name has no product id and matches no
            // active product. That is the row the new product is meant to fill.
            return name.Length == 0 || (pid <= 0 && !_products.Any(p => p.IsActive && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }
        if (Free(current)) return current;
        // This fallback accepts only rows with an empty name. -1 leaves the saved product unplaced
        // in any row.
        for (int i = 0; i < _items.Rows.Count; i++)
            if (!_items.Rows[i].IsNewRow && (Convert.ToString(_items.Rows[i].Cells["Name"].Value) ?? "").Trim().Length == 0) return i;
        return -1;
    }

    /// <summary>현재 행의 품목을 수정.</summary>
    private void EditProductForRow()
    {
        int row = _items.CurrentCell?.RowIndex ?? -1;
        if (row < 0 || _items.Rows[row].IsNewRow) return;
        var cur = _items.Rows[row];
        long pid = Convert.ToInt64(UiHelpers.DecimalFrom(cur.Cells["ProductId"].Value));
        string name = (Convert.ToString(cur.Cells["Name"].Value) ?? "").Trim();
        // ProductId로 찾지 못하면 이름이 같은 사용 중 품목을 찾는다.
        Product? p = (pid > 0 ? _products.FirstOrDefault(x => x.Id == pid) : null)
            ?? _products.FirstOrDefault(x => x.IsActive && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (p == null)
        {
            MessageBox.Show(this, "아직 등록되지 않은 품목입니다. 위쪽 [＋ 신규 품목]을 눌러 등록하세요.",
                "품목 수정");
            return;
        }
        using var edit = new ProductEditForm(p, _db, null);
        if (edit.ShowDialog(this) != DialogResult.OK) return;
        // 0이면 저장하지 않은 것.
        long id = ProductMerge.SaveWithMergePrompt(this, _db, edit.Value, "품목 수정(원장 입력)");
        // An id of 0 means nothing was saved, so pricing and refresh are skipped.
        if (id == 0) return;
        edit.ApplyPricing(_db, id);
        _recent?.InvalidateStock();
        LoadCombos();
        var saved = _products.FirstOrDefault(x => x.Id == id);
        if (saved != null) FillRowFromProduct(row, saved);
    }

    /// <summary>행에 품목 정보를 채워 넣음.</summary>
    private void FillRowFromProduct(int rowIndex, Product p)
    {
        var row = _items.Rows[rowIndex];
        // Clearing the per-row edit tracking makes the filled-in product values count as
        // untouched.
        _editedRows.Remove(row);
        _renamedFromProduct.Remove(row);
        _lastEditedVariantField.Remove(row);
        row.Cells["ProductId"].Value = p.Id;
        row.Cells["Code"].Value = p.Code;
        row.Cells["Name"].Value = p.Name;
        row.Cells["Origin"].Value = p.Origin;
        row.Cells["Grade"].Value = p.Grade;
        row.Cells["Spec"].Value = p.Spec;
        row.Cells["Unit"].Value = p.Unit;
        // 이미 적힌 단가는 그대로 둔다.
        bool hasPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) != 0;
        decimal autoPrice = LookupAutoPrice(p);
        if (!hasPrice && autoPrice > 0) row.Cells["UnitPrice"].Value = autoPrice;
        if (hasPrice) _lastDiscount = null;          // 기존 단가가 있으면 이전 할인 기준은 버린다
        // -1 is passed when the row already had a price, since no automatic price was applied.
        ApplyPriceMemo(row, p.Id, hasPrice ? -1 : autoPrice);
        // For example, 3 × 1,200 = 3,600.
        row.Cells["Amount"].Value = UiHelpers.DecimalFrom(row.Cells["Qty"].Value) * UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        ApplyDefaultCorner(row);   // 이 거래처가 이 품목을 무슨 코너에 놓는지
        ApplyShipperForProduct(row);
        Recalculate();
    }

    /// <summary>거래처/품목 목록 캐시를 갱신. 폼을 연 뒤 옆 창에서 등록한 품목도 검색에 잡히도록 합니다.</summary>
    private void LoadCombos()
    {
        // 목록을 다시 채워도 입력해 둔 거래처 이름은 유지한다.
        string typedPartner = _partner.Text;
        _partnersAll = _db.GetPartners(_kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier);
        _partners = _partnersAll.Where(x => x.IsActive).ToList();   // 새 전표 선택 목록은 사용 중인 거래처만
        _products = _db.GetProducts();
        _groupBadges = ProductGroupHierarchy.Analyze(_products);    // 묶음/참조 배지
        // long.MinValue never matches a partner id (0 is used for no partner), and -1 never
        // matches a list count, so the next EnsureCands call always rebuilds the candidate list.
        _candPartnerId = long.MinValue;      // 후보 캐시 무효화
        _candProductCount = -1;
        _purchaseHistory = null;             // 매입 이력도 다시 읽게 한다
        _priceMemo.Clear();                  // 거래처별 단가 이력 캐시
        BuildCands();
        _partner.Items.Clear();
        foreach (var p in _partners) _partner.Items.Add(p.Name);
        _partner.SelectedIndex = -1;
        _partner.Text = typedPartner;
    }

    private void BuildCands()
    {
    }

    /// <summary>품목 추천 후보 목록. 같은 (거래처·품목 수)라면 이미 만든 목록을 그대로 돌려준다.</summary>
    private List<ItemSuggest.Cand> EnsureCands()
    {
        long partnerId = ResolvePartner()?.Id ?? 0;
        // The cache is keyed only on partner id and product count. An edit that leaves the count
        // unchanged is picked up only because LoadCombos resets both keys.
        if (_candPartnerId == partnerId && _candProductCount == _products.Count) return _cands;
        _candPartnerId = partnerId;
        _candProductCount = _products.Count;
        var freq = _db.GetRecentPartnerProductFrequency(_kind, partnerId, 90, 200);
        var partnerRecent = partnerId > 0
            ? _db.GetPartnerRecentProductPrices(partnerId, _kind).Where(r => r.ProductId > 0)
                .GroupBy(r => r.ProductId).ToDictionary(g => g.Key, g => g.First())
            : new Dictionary<long, PartnerPrice>();
        // 365 * 3 = 1,095 days of purchase dates. They are read once and reused until LoadCombos
        // clears them.
        var lastPurchases = _purchaseHistory ??= _db.GetRecentPurchaseDates(365 * 3);
        var groupPurchases = ProductGroupConversion.BuildGroupLastDates(_products, lastPurchases);
        // 품목 자체의 매입일이 없을 때만 그룹의 마지막 매입일을 쓴다.
        _cands = ProductEntryFilter.ForNewEntry(_products)
            .Select(p => new ItemSuggest.Cand(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit,
                p.DefaultSalePrice, p.DefaultPurchasePrice,
                freq.GetValueOrDefault(p.Id), p.Grade,
                lastPurchases.TryGetValue(p.Id, out var last) ? last : (DateTime?)null,
                !lastPurchases.ContainsKey(p.Id) && groupPurchases.TryGetValue(p.Id, out var gLast) ? gLast : (DateTime?)null,
                partnerRecent.TryGetValue(p.Id, out var pr) ? pr.UpdatedAt : null,
                partnerRecent.TryGetValue(p.Id, out var pr2) ? pr2.UnitPrice : 0,
                _groupBadges.TryGetValue(p.Id, out var b) ? b.Role : ProductGroupRole.None))
            .ToList();
        return _cands;
    }

    /// <summary>저장된 전표를 폼에 채운다.</summary>
    private void LoadDraft(TransactionDraft draft)
    {
        _date.Value = draft.Date;
        _memo.Text = draft.Memo;
        // 기존 전표를 고치는 경우 원래 거래일과 원래 모습(거래처·날짜·합계)을 기억해 둔다.
        if (draft.Id != 0)
        {
            _originalDate = draft.Date.Date;
            _loadedSlip = (draft.PartnerId, draft.Date.Date, draft.Lines.Sum(l => l.Amount));
        }
        int partnerIndex = _partners.FindIndex(x => x.Id == draft.PartnerId);
        if (partnerIndex >= 0) _partner.SelectedIndex = partnerIndex;
        else _partner.Text = draft.PartnerName;
        // 수량이 전부 0 이하이고 음수가 있으면 반품(환입) 전표.
        bool serverReturn = draft.Lines.Count > 0 && draft.Lines.All(l => l.Quantity <= 0)
                                                  && draft.Lines.Any(l => l.Quantity < 0);
        _return.Checked = serverReturn;

        _items.SuspendLayout();
        foreach (var line in draft.Lines) AddLoadedLine(line, serverReturn);
        // Pad to 12 rows with at least 3 blanks. For example, 5 lines get 7 blanks and 10 lines
        // get 3.
        AddEmptyRows(Math.Max(3, 12 - draft.Lines.Count));
        LoadPurchaseSalePrices(draft);
        _items.ResumeLayout();
        Renumber();
        if (_corner != null)
        {
            // 코너가 적힌 마지막 줄의 코너를 이 거래처의 마지막 코너로 기억하고 선택해 둔다.
            string? recentCorner = draft.Lines.Select(l => (l.Corner ?? "").Trim()).LastOrDefault(c => c.Length > 0);
            if (recentCorner != null && draft.PartnerId > 0)
            {
                _lastCorner[draft.PartnerId] = recentCorner;
                _cornerSelector.SetCurrentSilently(recentCorner);
            }
            _corner.Refresh();
        }
    }

    /// <summary>저장된 전표 줄을 한 행으로 붙인다. 반품(환입)이면 수량·금액·수수료를 양수로 보인다.</summary>
    private DataGridViewRow AddLoadedLine(TransactionLine line, bool isReturn)
    {
        int row = _items.Rows.Add();
        var item = _items.Rows[row];
        item.Cells["ProductId"].Value = line.ProductId;
        item.Cells["Code"].Value = line.ProductCode;
        item.Cells["Name"].Value = line.ProductName;
        item.Cells["Origin"].Value = line.Origin;
        item.Cells["Grade"].Value = line.Grade;
        item.Cells["Spec"].Value = line.Spec;
        item.Cells["Unit"].Value = line.Unit;
        item.Cells["Qty"].Value = isReturn ? Math.Abs(line.Quantity) : line.Quantity;
        item.Cells["UnitPrice"].Value = line.UnitPrice;
        item.Cells["Amount"].Value = isReturn ? Math.Abs(line.Amount) : line.Amount;
        item.Cells["CommissionVendorId"].Value = line.CommissionVendorId;
        item.Cells["CommissionRate"].Value = line.CommissionRate;
        item.Cells["CommissionAmount"].Value = isReturn ? Math.Abs(line.CommissionAmount) : line.CommissionAmount;
        item.Cells["Memo"].Value = line.Memo;
        item.Cells["Shipper"].Value = (line.Shipper ?? "").Trim();
        item.Cells["Corner"].Value = (line.Corner ?? "").Trim();
        SetLastModifiedCell(item, line.UpdatedAt);
        // The lot's unit cost Tag is not set here. Loaded lines fall back to manual or recommended
        // cost in the profit summary until a lot is picked again.
        item.Cells["SourceLotId"].Value = line.SourcePurchaseItemId;
        if (_kind == TransactionKind.Sale) item.Cells["ManualPurchaseCost"].Value = line.ManualUnitCost;
        if (line.SourcePurchaseItemId > 0)
        {
            item.Cells["SourceLot"].Value = "지정됨";
            item.Cells["SourceLot"].ToolTipText = "이 줄은 특정 매입분에서 나가도록 지정돼 있습니다. 바꾸려면 칸을 클릭하세요.";
        }
        _loadedRows.Add(item);
        return item;
    }

    /// <summary>총액 옆에 붙일 매출이익(매출액 - 원가 합)과 이익률 문구. 원가를 알 수 없는 줄은 계산에서 빠진다.</summary>
    private string BuildProfitSummary()
    {
        decimal revenue = 0, cogs = 0;
        int missing = 0;
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))) continue;
            decimal amount = UiHelpers.DecimalFrom(r.Cells["Amount"].Value);
            if (amount == 0) continue;
            // 기준 원가:
            //   1) 수기 매입원가(있으면 그걸 그대로)
            //   2) 지정한 매입분(LOT)의 매입단가
            //   3) 추천가 산정에 쓴 원가
            decimal baseCost = SaleManualCost.Value(r) ?? (r.Cells["SourceLotId"].Tag as decimal?
                ?? ((r.Cells["RecommendedSalePrice"].Tag as MarginRecommendation)?.Cost ?? 0));
            // Lines with no known cost are left out of both revenue and cost, so the rate covers
            // only costed lines. For example, revenue 10,000 and cost 7,500 give profit 2,500
            // (25.0%).
            if (baseCost <= 0 && SaleManualCost.Value(r) == null) { missing++; continue; }
            revenue += amount;
            cogs += baseCost * UiHelpers.DecimalFrom(r.Cells["Qty"].Value);
        }
        // This also returns an empty string when every line with an amount lacked a cost.
        if (revenue <= 0) return "";
        decimal profit = revenue - cogs;
        decimal rate = revenue > 0 ? profit / revenue * 100 : 0;
        return $"   ·  이익 {UiHelpers.Money(profit)}원 ({rate:0.0}%)";
    }

    // ── 매입분(LOT) 선택 ──

    private void ShowLotPicker(int rowIndex)
    {
        // 창이나 표가 이미 닫혔거나 행이 유효하지 않으면 아무것도 하지 않는다.
        if (IsDisposed || _items.IsDisposed || rowIndex < 0 || rowIndex >= _items.Rows.Count || _items.Rows[rowIndex].IsNewRow) return;
        var row = _items.Rows[rowIndex];
        long productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        if (productId <= 0) { MessageBox.Show(this, "먼저 품목을 선택하면 그 품목의 매입분을 고를 수 있습니다.", "매입분 선택"); return; }
        var lots = _db.GetOpenLots(productId);
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // Lot id 0 with no lot means automatic first-in-first-out.
        menu.Items.Add("자동 (선입선출)", null, (_, _) => ApplyLot(row, 0, null));
        if (lots.Count == 0) { menu.Items.Add(new ToolStripSeparator()); menu.Items.Add("잔여 매입분 없음").Enabled = false; }
        else
        {
            menu.Items.Add(new ToolStripSeparator());
            foreach (var lot in lots)
            {
                var capturedLot = lot;
                menu.Items.Add(capturedLot.Label, null, (_, _) => ApplyLot(row, capturedLot.PurchaseItemId, capturedLot));
            }
        }
        // Only one lot menu is kept alive. The previous one is disposed before it is replaced.
        _lotMenu?.Dispose();
        _lotMenu = menu;
        var rect = _items.GetCellDisplayRectangle(_items.Columns["SourceLot"].Index, rowIndex, true);
        // Math.Max keeps the point non-negative, since a cell scrolled out of view gives an empty
        // rectangle. The catches cover the grid or form being disposed before the menu shows.
        try { UiHelpers.ShowMenuSmart(menu, _items, new Point(Math.Max(0, rect.Left), Math.Max(0, rect.Bottom))); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void ApplyLot(DataGridViewRow row, long lotId, PurchaseLot? lot)
    {
        // 매입분을 바꾸면 출하처 표시는 비운다.
        row.Cells["Shipper"].Value = "";
        row.Cells["SourceLotId"].Value = lotId;
        // The profit summary reads this Tag as the lot's unit cost. It is null for automatic.
        row.Cells["SourceLotId"].Tag = lot?.UnitCost;
        row.Cells["SourceLot"].Value = lot == null ? "" : $"{lot.Date:MM-dd} {lot.SupplierName}";
        row.Cells["SourceLot"].ToolTipText = lot == null ? "오래된 매입분부터 자동으로 나갑니다(선입선출)."
            : $"{lot.Date:yyyy-MM-dd} {lot.SupplierName} · 매입단가 {UiHelpers.Money(lot.UnitCost)}원(수수료 포함) · 남은 {lot.Remaining:0.##}{lot.Unit}";
        // Pricing is refreshed only when no unit price has been entered, so a typed price is kept.
        if (lot != null && UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0) RefreshPricingForRow(row);
        UpdateTotalLabel();
    }

    /// <summary>행의 '마지막 수정시각' 칸을 채운다(툴팁으로 풀어 보임).</summary>
    private static void SetLastModifiedCell(DataGridViewRow row, string updatedAt)
    {
        var cell = row.Cells["LastModified"];
        string v = (updatedAt ?? "").Trim();
        cell.Value = v;
        cell.ToolTipText = v.Length > 0 ? v + " 에 이 행을 수정했습니다 (단가·수량·규격·수수료·비고 중 하나가 바뀜)."
                                        : "처음 입력한 뒤 수정한 적이 없습니다.";
    }

    private void Renumber()
    {
        // Setting cell values can raise grid events that call back here. The flag stops that
        // nesting.
        if (_renumbering) return;                       // 번호 매기는 중에 다시 불리면 건너뛴다
        _renumbering = true;
        try
        {
            int n = 0;
            foreach (DataGridViewRow row in _items.Rows)
                if (!row.IsNewRow) row.Cells["No"].Value = (++n).ToString();
        }
        finally { _renumbering = false; }
    }

    /// <summary>거래처 검색 창을 열어 고른 거래처를 선택한다.</summary>
    private void OpenPartnerSearch()
    {
        using var search = new PartnerSearchDialog(_db, _kind == TransactionKind.Purchase ? PartnerKind.Supplier : PartnerKind.Store, null);
        if (search.ShowDialog(this) != DialogResult.OK) return;
        var picked = search.Selected;
        if (picked == null) return;
        int idx = _partners.FindIndex(x => x.Id == picked.Id);
        if (idx >= 0) _partner.SelectedIndex = idx;
        else _partner.Text = picked.Name;
    }

    // ── 마감된 기간(열람만) ──
    internal bool ClosedViewForTest => _closedView;
    private void ApplyClosedView(Control top, FlowLayoutPanel gridBar, Control memoPanel, Button[] editButtons, Button cancel)
    {
        _closedView = true;
        var closedBgColour = System.Drawing.Color.FromArgb(243, 244, 246);   // #f3f4f6
        var closedFgColour = System.Drawing.Color.FromArgb(107, 114, 128);   // #6b7280
        Text += " — 🔒 마감된 기간(열람만)";
        top.Enabled = false;
        memoPanel.Enabled = false;
        // 버튼 막대에는 마감 안내만 남긴다.
        gridBar.Controls.Clear();
        gridBar.Controls.Add(new StandardIconLabel { Text = $"🔒 {_db.GetLedgerClosedUntil():yyyy-MM-dd}까지 마감된 기간의 전표입니다 — 열람만 할 수 있습니다. 고치려면 [8.시스템 > 장부 관리]에서 마감을 먼저 푸세요.",
            AutoSize = true, Font = new System.Drawing.Font("맑은 고딕", 10.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(55, 65, 81), Padding = new Padding(4, 9, 0, 0) });
        foreach (var btn in editButtons) btn.Visible = false;
        cancel.Text = "닫기(Esc)";
        // With no accept button, Enter no longer triggers saving in read-only mode.
        AcceptButton = null;
        _items.ReadOnly = true;
        _items.AllowUserToAddRows = false;
        _items.AllowUserToDeleteRows = false;
        _items.ContextMenuStrip = null;
        _items.BackgroundColor = closedBgColour;
        _items.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(209, 213, 219);
        _items.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
        // Row styles override the grid default, so existing rows are restyled one by one.
        foreach (DataGridViewRow row in _items.Rows)
        {
            row.DefaultCellStyle.BackColor = closedBgColour;
            row.DefaultCellStyle.ForeColor = closedFgColour;
            row.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.FromArgb(209, 213, 219);
            row.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.FromArgb(55, 65, 81);
        }
        _total.ForeColor = closedFgColour;   // 합계 라벨도 흐리게
    }

    /// <summary>원장 입력 단축키: F2 거래처 검색, F3 현재 행 아래에 빈 행 삽입, F5·Ctrl+S 저장,
    /// F7 품목 행 삭제, F9 저장 후 명세서(매출), F11 재고 조정. 스캔한 저장 명령(Enter)도 처리한다.</summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // 마감된 기간 열람 모드면 수정성 단축키를 막는다.
        if (_closedView && (keyData is Keys.Delete or Keys.F2 or Keys.F3 or Keys.F5 or Keys.F7 or Keys.F9
                            || keyData == (Keys.Control | Keys.S)))
            return true;
        switch (keyData)
        {
            case Keys.F2:
                OpenPartnerSearch();
                return true;
            case Keys.Enter:
                var scan = _scanKeys.TakeOnEnter();
                // Enter that is not a scanned save command falls through to the base, so normal
                // Enter still works.
                if (scan == null || ScanCommands.Of(scan) != ScanCommands.Command.Save) break;

                // The scanned characters are removed from the active control before saving so they
                // do not end up in a cell.
                ScanKeyBuffer.RemoveTyped(ActiveControl, scan);
                Save();
                return true;
            case Keys.F5:
            case Keys.Control | Keys.S:
                Save();
                return true;
            // On a purchase slip F9 is not handled here and goes to the base.
            case Keys.F9 when _kind == TransactionKind.Sale:
                if (!HeldKeyRepeatFilter.IsRepeat(msg)) SaveAndShowStatement();   // 자동 반복 한 줄이 명세서 창을 둥둥 띄우지 않도록
                return true;
            case Keys.F3:
                InsertRowBelowCurrent();   // 현재 칸 아래에 빈 행을 넣고 그 칸으로
                return true;
            case Keys.F7:
                DeleteCurrentItemRow();
                return true;
            case Keys.F11:
                OpenStockAdjust(_items.CurrentRow);
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>선택한 전표 줄로 라벨 출력 창을 연다(저장 전에도 가능).</summary>
    internal void PrintItemLabels(bool useQty)
    {
        // End editing first so a value still being typed is included.
        if (_items.IsCurrentCellInEditMode) _items.EndEdit();   // 칸에 쓰는 중인 수량·단가까지 전달
        // This combines the rows of the selected cells with the current row. OfType drops a null
        // current row, and rows are kept once each in grid order.
        var lines = _items.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Append(_items.CurrentRow)
            .OfType<DataGridViewRow>().Where(r => !r.IsNewRow).Distinct().OrderBy(r => r.Index)
            .Select(r => (EntryStockColumn.ProductIdOf(r), UiHelpers.DecimalFrom(r.Cells["Qty"].Value),
                // 라벨의 단가는 판매 입력의 단가 칸 — 매입 입력에서는 비운다.
                _kind == TransactionKind.Sale ? UiHelpers.DecimalFrom(r.Cells["UnitPrice"].Value) : 0)).ToList();
        LabelQuickPrintForm.OpenFor(this, _db, lines, useQty);
    }
}
