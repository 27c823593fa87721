/*
 * Turns a received purchase-order scan into a sale draft in the parsed grid, then checks that
 * draft and learns product links before it is saved. OpenPoProductLinks lets the user edit links
 * and then re-runs ApplyPoSaleDraft. ApplyPoSaleDraft picks the store account, clears the order
 * and fills one row per scan line from a stored link, a name-based suggestion or nothing.
 * ValidatePoSaleRows later rechecks the inbox scan and the partner, and asks to remember any new
 * pairings. The state shared across these steps is _poSaleSource, _currentInboxScan,
 * _selectedStoreId and _manualPriceRows. Test hooks and small grid and button helpers complete the
 * class part.
 */
using JalvaTec;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;
internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    internal static string LastBackorderPromptForTest = "";
    private static readonly Color ScanPending = Color.FromArgb(180, 83, 9);
    private static readonly Font ScanCurrentFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Color LowConfidence = Color.FromArgb(254, 249, 195);
    private static readonly Color NewItemHi = Color.FromArgb(255, 225, 102);
    private static readonly Color NewItemText = UiTheme.WarningDark;
    private static readonly Color PassHi = Color.FromArgb(237, 233, 254);
    private static readonly Color PassText = Color.FromArgb(109, 40, 217);
    private static readonly Font PassFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Color DupHi = Color.FromArgb(254, 226, 226);
    private static readonly Color DupText = UiTheme.DangerDark;
    private static readonly Font DupFont = new("맑은 고딕", 9f, FontStyle.Bold);
    private static readonly Color BatchDivider = Color.FromArgb(30, 64, 175);
    private static readonly Font MatchButtonFont = new("맑은 고딕", 8.5f, FontStyle.Bold);
    private static readonly Color SelectedStoreBack = UiHelpers.PickedPartnerBack;
    /// <summary>
    /// Background painted on the Name cell of rows that ApplyPoSaleDraft filled from a name-based
    /// suggestion rather than a stored link.
    /// </summary>
    private static readonly Color PoGuessBack = Color.FromArgb(255, 243, 196);

    /// <summary>
    /// After a removal it renumbers, re-marks duplicates and re-totals in that order, so totals
    /// reflect the remaining rows.
    /// </summary>
    internal void DeleteRowForTest(int rowIndex) { _parsed.Rows.RemoveAt(rowIndex); RenumberRows(); RefreshDuplicateMarks(); UpdateTotal(); }
    internal void SearchStoreForTest(string query) { _search.Text = query; SearchStore(); }
    internal string MatchHintTextForTest => _matchHint.Text;
    internal long LastSavedTransactionIdForTest { get; private set; }
    internal void SetDateForTest(DateTime date) { _date.Value = date; }
    internal string StockTextForTest(int rowIndex) => _stock?.TextFor(_parsed.Rows[rowIndex], true, out _) ?? "";
    internal int StockDisplayIndexForTest => _parsed.Columns["Stock"].DisplayIndex;
    internal int QtyDisplayIndexForTest => _parsed.Columns["Qty"].DisplayIndex;
    internal void OpenStockAdjustForTest(int rowIndex) { OpenStockAdjust(_parsed.Rows[rowIndex]); }
    internal bool ClickStockCellForTest(int rowIndex) => _stock?.ClickForTest(rowIndex) ?? false;

    /// <summary>
    /// Reveals the Stock column first, because WinForms rejects an invisible cell as CurrentCell.
    /// It returns the column name and row index the Enter key moved to, or ("", -1) when there is
    /// no current cell.
    /// </summary>
    internal (string, int) EnterFromStockForTest(int rowIndex)
    {
        GridLayoutKit.RevealColumn(_parsed, "Stock");
        _parsed.CurrentCell = _parsed.Rows[rowIndex].Cells["Stock"];
        if (_parsed is EnterFlowGrid grid) grid.DataGridViewKeyForTest(Keys.Enter);
        return (_parsed.CurrentCell?.OwningColumn?.Name ?? "", _parsed.CurrentCell?.RowIndex ?? -1);
    }

    internal bool CornerSelectorVisibleForTest => _cornerSelector.Visible;
    internal string CornerSelectorCurrentForTest => _cornerSelector.Current;
    internal void ChooseOrderCornerForTest(string corner) { _cornerSelector.ChooseForTest(corner); }

    /// <summary>
    /// Selects the given rows and prepares the context menu as if it were opened on the last row's
    /// Name cell. An empty corner maps to the clear-corner item's label. It returns false when the
    /// corner submenu is unavailable or has no item with that text, and it needs at least one row
    /// index.
    /// </summary>
    internal bool ChangeCornerForTest(IEnumerable<int> rowIndexes, string corner)
    {
        var rows = rowIndexes.ToList();
        _parsed.ClearSelection();
        foreach (int index in rows) _parsed.Rows[index].Selected = true;
        PrepareParsedMenu(rows[^1], _parsed.Columns["Name"].Index);
        string label = corner.Length == 0 ? "코너 삭제(공란)" : corner;
        var item = _cornerChangeMenu?.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(x => x.Text == label);
        if (_cornerChangeMenu is not { Available: true } || item is null) return false;
        item.PerformClick();
        return true;
    }

    internal bool ParsedMultiSelectForTest => _parsed.MultiSelect;

    internal void ClearForTest()
    {
        ClearPendingSheets();
        ClearOrder();
        ClearStoreSelection();
    }

    /// <summary>
    /// The business number comes from the open draft when there is one, otherwise from the selected
    /// store's digits. After OK the draft is only re-applied when the picked partner's digits equal
    /// the draft's number.
    /// </summary>
    internal void OpenPoProductLinks()
    {
        string bizNo = _poSaleSource?.BizNo ?? PoSaleDraft.Digits(_db.GetPartner(_selectedStoreId)?.BusinessNumber);
        using var dialog = new PoProductLinkDialog(_db, bizNo, _poSaleSource, _selectedStoreId);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (_poSaleSource is not { } source) return;
        // Kept aside and put back after re-applying, so the draft stays tied to the same inbox
        // scan whatever ApplyPoSaleDraft's ClearOrder call does.
        var inboxScan = _currentInboxScan;
        var partner = _db.GetPartner(dialog.SelectedPartnerId);
        if (partner is null || PoSaleDraft.Digits(partner.BusinessNumber) != source.BizNo) return;
        ApplyPoSaleDraft(source, partner.Id);
        _currentInboxScan = inboxScan;
    }

    /// <summary>
    /// Throws when the draft's business number is not 10 characters or no active store has the same
    /// digits. It returns false when the picker is cancelled or the given accountId is not among
    /// those stores, and true once the rows are built.
    /// </summary>
    internal bool ApplyPoSaleDraft(GeminiScanResult source, long? accountId = null)
    {
        var accounts = _db.GetPartners(PartnerKind.Store, "")
            .Where(p => p.IsActive && PoSaleDraft.Digits(p.BusinessNumber) == source.BizNo)
            .ToList();
        if (source.BizNo.Length != 10 || accounts.Count == 0)
            throw new InvalidOperationException("사업자번호가 일치하는 매출처를 등록한 뒤 초안을 열어 주세요.");

        IWin32Window owner = FindForm() ?? (IWin32Window)this;
        // With an explicit accountId the choice is made among the matching accounts without a
        // dialog; otherwise the picker opens with the draft's LocalPartnerId passed along.
        Partner? partner = accountId is long id
            ? accounts.SingleOrDefault(p => p.Id == id)
            : PartnerAccounts.Pick(owner, accounts, "매출 초안의 관리 거래처 선택", source.LocalPartnerId);
        if (partner is null) return false;

        // The order is cleared before the store is selected. The chosen partner is then written
        // back into the source so PoSalePartnerMatches later compares against this choice.
        ClearOrder();
        SelectStore(partner);
        source.LocalPartnerId = partner.Id;
        source.PartnerName = partner.Name;
        _poSaleSource = source;
        if (DateTime.TryParse(source.Date, out var orderDate)) _date.Value = orderDate;

        var products = _db.GetActiveProducts("");
        var productsById = products.ToDictionary(p => p.Id);
        int unlinked = 0, guessed = 0;
        // With autoPrice, lines whose unit price is zero or negative get a computed sale price
        // instead of the draft's price.
        bool autoPrice = source.PoUnreplied || source.PoItemsVer > 0;

        void FillProductCells(DataGridViewRow row, Product product)
        {
            row.Cells["ProductId"].Value = product.Id;
            row.Cells["Code"].Value = product.Code;
            row.Cells["Name"].Value = product.Name;
            row.Cells["Origin"].Value = product.Origin;
            row.Cells["Grade"].Value = product.Grade;
            row.Cells["Spec"].Value = product.Spec;
            row.Cells["Unit"].Value = product.Unit;
        }

        // Paired with EndPriceMemo in finally, so the bracket is closed even if building a row
        // throws.
        BeginPriceMemo();
        try
        {
            foreach (var line in source.Items)
            {
                var link = PoSaleDraft.Resolve(_db, source.BizNo, line, products, partner.Id);
                Product? linked = link != null ? productsById.GetValueOrDefault(link.ProductId) : null;
                // A suggestion is tried only when no active linked product was found and the link
                // is either absent or points to a nonzero ProductId. A stored link with ProductId
                // 0 therefore suppresses suggestions.
                Product? guess = linked == null && (link == null || link.ProductId != 0) ? PoSaleDraft.Suggest(products, line) : null;
                string memoPrefix = line.Memo.Length > 0 ? line.Memo + " · " : "";

                if (guess != null)
                {
                    bool fillPrice = autoPrice && line.UnitPrice <= 0;
                    decimal price = UiHelpers.NormalizeDecimal(fillPrice ? AutoSalePrice(guess) : line.UnitPrice);
                    // Example: a line of quantity 3 with no price and an auto price of 1250 gets
                    // amount 3 × 1250 = 3750, rounded to whole units.
                    decimal amount = UiHelpers.NormalizeDecimal(fillPrice ? decimal.Round(line.Quantity * price, 0) : line.Amount);
                    var row = AddParsedRow(new List<Product>(), line.Name, line.Quantity, price, line.Spec, line.Unit, "");
                    row.Tag = line;
                    FillProductCells(row, guess);
                    row.Cells["Memo"].Value = memoPrefix + "이름 같은 우리 품목으로 채움 · 맞으면 그대로 저장(다음부터 저절로)";
                    // Amount is written after RecalcRow, so the row keeps the draft's or computed
                    // amount rather than whatever the recalculation left.
                    RecalcRow(row.Index, null);
                    row.Cells["Amount"].Value = amount;
                    // Rows whose price was auto-filled to zero are left out of _manualPriceRows;
                    // every other suggested row is added.
                    if (!autoPrice || price > 0) _manualPriceRows.Add(row);
                    RecolorRow(row);
                    row.Cells["Name"].Style.BackColor = PoGuessBack;
                    guessed++;
                    continue;
                }

                // The link factor converts the partner's quantity into ours. For example, 2 boxes
                // with factor 10 become qty 20.
                decimal factor = linked == null ? 1m : link!.Factor;
                decimal qty = UiHelpers.NormalizeDecimal(line.Quantity * factor);
                decimal unitPrice, lineAmount;
                if (linked != null && autoPrice && line.UnitPrice <= 0)
                {
                    (decimal, DateTime)? returnedPrice = null;
                    // A negative line whose reply key parses as a return key is priced at the sale
                    // price traded on the returned date, if one is found; otherwise AutoSalePrice
                    // applies.
                    if (line.Quantity < 0 && line.ReplyKey is { } replyKey
                        && PurchaseOrders.TryParseReturnKey(replyKey, out _, out var returnDate))
                        returnedPrice = _db.GetTradePriceOn(TransactionKind.Sale, partner.Id, linked.Id, returnDate);
                    unitPrice = UiHelpers.NormalizeDecimal(returnedPrice.HasValue ? returnedPrice.Value.Item1 : AutoSalePrice(linked));
                    lineAmount = UiHelpers.NormalizeDecimal(decimal.Round(qty * unitPrice, 0));
                }
                else
                {
                    // The unit price is divided by the same factor to 6 decimals while the draft's
                    // amount is kept. For example, 50000 over factor 10 gives 5000 per unit.
                    unitPrice = UiHelpers.NormalizeDecimal(decimal.Round(line.UnitPrice / factor, 6));
                    lineAmount = UiHelpers.NormalizeDecimal(line.Amount);
                }

                var parsedRow = AddParsedRow(new List<Product>(), line.Name, qty, unitPrice, line.Spec, line.Unit, "");
                parsedRow.Tag = line;
                if (linked != null)
                {
                    FillProductCells(parsedRow, linked);
                    parsedRow.Cells["Memo"].Value = memoPrefix + $"상대 {line.Quantity:#,0.######}{line.Unit} · 수량 환산 ×{factor:0.######}";
                    if (!autoPrice || unitPrice > 0) _manualPriceRows.Add(parsedRow);
                }
                else
                {
                    // Unmatched rows are counted for the hint and carry the partner's remote code
                    // in Memo so they can be linked later.
                    unlinked++;
                    parsedRow.Cells["Memo"].Value = memoPrefix + "발주 회신 연결에서 연결 필요 · 상대 코드 " + line.RemoteKey;
                    if (!autoPrice) _manualPriceRows.Add(parsedRow);
                }
                RecalcRow(parsedRow.Index, null);
                parsedRow.Cells["Amount"].Value = lineAmount;
                RecolorRow(parsedRow);
            }
        }
        finally
        {
            EndPriceMemo();
        }

        ShowParsedGrid();
        UpdateTotal();
        // The hint names the partner, the draft kind, and counts of suggested and unmatched rows.
        // It reports linking complete only when both counts are zero.
        string kind = autoPrice
            ? source.PoItemsVer > 0 ? "받은 발주서(단가 자동 채움 · 매출 등록 시 회신 함께 전송)" : "받은 발주서(추가 주문 · 단가 자동 채움)"
            : "회신 매출 초안";
        _matchHint.Text = partner.Name + " · " + kind
            + (guessed > 0 ? $" · 이름 같은 품목 {guessed}개 채움(노랑 — 맞는지 확인)" : "")
            + (unlinked > 0 ? $" · 짝 없는 품목 {unlinked}개: 품목 칸에서 우리 품목을 선택하면 저장할 때 기억" : guessed == 0 ? " · 품목 연결 완료" : "");
        PoGuessedForTest = guessed;
        return true;
    }

    internal int PoGuessedForTest { get; private set; }

    /// <summary>
    /// Returns true immediately when no draft is open. It returns false, with a message, when a
    /// newer reply has arrived, the draft is a revision of an already saved sale, the partner no
    /// longer matches, or a counted row lacks a usable product. Links are saved only after the user
    /// confirms.
    /// </summary>
    private bool ValidatePoSaleRows()
    {
        if (_poSaleSource == null) return true;
        // A changed image hash on the stored inbox item means a newer revised reply replaced the
        // one this draft was built from.
        if (_currentInboxScan is { } scan && _db.GetAutoScanItem(scan.Id)?.ImageHash != scan.ImageHash)
        {
            MessageBox.Show(this, "새 수정 회신이 도착했습니다. 수신 자료에서 최신 초안을 다시 열어 주세요.", "회신 갱신 확인");
            return false;
        }
        if (_currentInboxScan?.Memo.Contains("기존 매출 저장 후 수정 회신") == true)
        {
            MessageBox.Show(this, "이미 저장된 매출의 수정 회신입니다. 중복 매출로 저장하지 말고 원장에서 기존 매출과 비교하여 수정해 주세요.", "변경 검토 초안");
            return false;
        }
        var partner = _db.GetPartner(_selectedStoreId);
        if (!PoSalePartnerMatches())
        {
            MessageBox.Show(this, "초안의 관리 거래처와 현재 매출처가 다릅니다. 발주 회신 연결에서 대상 관리처를 확인해 주세요.", "매출 관리처 확인");
            return false;
        }

        var products = _db.GetActiveProducts("");
        var toLearn = new List<(GeminiScanLine Line, Product Product, decimal Qty, decimal Factor, bool Replaces)>();
        // Only rows tagged with a scan line and with quantity above zero are checked. Rows whose
        // product already equals their stored positive link are skipped.
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            if (row.Tag is not GeminiScanLine line || qty <= 0) continue;
            // partner is non-null here because PoSalePartnerMatches has just required it.
            var link = PoSaleDraft.Resolve(_db, _poSaleSource.BizNo, line, products, partner!.Id);
            long productId = Convert.ToInt64(row.Cells["ProductId"].Value ?? 0);
            if (link != null && link.ProductId > 0 && productId == link.ProductId) continue;
            var product = productId > 0 ? products.FirstOrDefault(p => p.Id == productId) : null;
            // The factor is our quantity over the partner's. For example, 20 / 2 = 10. A partner
            // quantity of zero or less yields 0, which the bounds check rejects.
            decimal factor = product != null && line.Quantity > 0 ? decimal.Round(qty / line.Quantity, 6) : 0m;
            if (product == null || factor < 0.000001m || factor > 1000000m)
            {
                MessageBox.Show(this, "'" + line.Name + "' 줄에 우리 품목이 아직 없습니다. 품목 칸에서 우리 품목을 선택해 주세요(한 번 선택하면 다음 회신부터 저절로).", "품목 연결 확인");
                return false;
            }
            // Replaces is true when an earlier positive link existed and the row now uses a
            // different product.
            toLearn.Add((line, product, qty, factor, link != null && link.ProductId > 0));
        }
        if (toLearn.Count == 0) return true;

        string prompt = "다음 품목을 이 거래처 짝꿍으로 기억할까요? 다음 회신부터 우리 품목으로 바로 들어옵니다.\n\n"
            + string.Join("\n", toLearn.Select(l =>
                $"· 상대 '{l.Line.Name}{(l.Line.Spec.Length > 0 ? " " + l.Line.Spec : "")}' {l.Line.Quantity:0.######}{l.Line.Unit} → 우리 '{l.Product.Name}{(l.Product.Spec.Length > 0 ? " " + l.Product.Spec : "")}' {l.Qty:0.######}{l.Product.Unit}"
                + (l.Factor != 1m ? $" (수량 ×{l.Factor:0.######})" : "")
                + (l.Replaces ? "  ※ 전에 기억한 연결을 바꿈" : "")));
        // The test hook, when set, answers the prompt in place of the Yes/No dialog.
        bool confirmed = PoLearnConfirmForTest?.Invoke(prompt)
            ?? MessageBox.Show(this, prompt, "품목 매칭 기억", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        if (!confirmed) return false;

        // Reached only after every counted row passed and the user agreed, so a rejection anywhere
        // saves no links.
        foreach (var learn in toLearn)
            _db.SavePoProductLink(_poSaleSource.BizNo, learn.Line, learn.Product, learn.Factor, partner!.Id);
        return true;
    }

    internal bool ValidatePoSaleRowsForTest() => ValidatePoSaleRows();

    /// <summary>
    /// True when no draft is open. Otherwise the selected partner must be an active store whose id
    /// is the draft's LocalPartnerId and whose business-number digits equal the draft's.
    /// </summary>
    internal bool PoSalePartnerMatches()
    {
        if (_poSaleSource == null) return true;
        var partner = _db.GetPartner(_selectedStoreId);
        return partner != null && partner.IsActive && partner.Kind == PartnerKind.Store
            && partner.Id == _poSaleSource.LocalPartnerId
            && PoSaleDraft.Digits(partner.BusinessNumber) == _poSaleSource.BizNo;
    }

    /// <summary>
    /// With a purchase-order draft open no raw texts are passed; otherwise the Raw text of each
    /// non-new row is passed.
    /// </summary>
    internal void OpenRecognitionLinks()
    {
        IEnumerable<string> raws = _poSaleSource != null
            ? Enumerable.Empty<string>()
            : _parsed.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => Convert.ToString(r.Cells["Raw"].Value) ?? "");
        using var dialog = new RecognitionLinksDialog(_db, PartnerKind.Store, _selectedStoreId, raws);
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Invariant culture, at most two decimals: 2.5 gives "2.5" and 3 gives "3".
    /// </summary>
    internal static string FormatQty(decimal v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Events raised for another AppDb instance, or after disposal, are ignored.
    /// </summary>
    private void OnFixedCostChanged(AppDb changedDb) { if (!IsDisposed && ReferenceEquals(changedDb, _db)) RefreshAllRecommendations(); }
    private void OnDisposedUnhookFixedCost(object? a, EventArgs b) => ProductFixedCost.Changed -= OnFixedCostChanged;
    private void OnDisposedUnhookRecommendDisplay(object? a, EventArgs b) => RecommendDisplay.Changed -= OnRecommendDisplayChanged;
    private void OnDisposedResetDateMemo(object? a, EventArgs b) => _dateMemo.Reset();
    private void OnSearchKeyDown(object? a, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter) { SearchStore(); e.Handled = e.SuppressKeyPress = true; }
    }
    /// <summary>
    /// Returns -1 for rows in _editedRows, so callers treat them as having no product.
    /// </summary>
    private long ProductIdAt(int r) => _editedRows.Contains(_parsed.Rows[r]) ? -1 : Convert.ToInt64(UiHelpers.DecimalFrom(_parsed.Rows[r].Cells["ProductId"].Value));
    private bool FillRowFromProductId(int r, long pid)
    {
        if (!_productById.TryGetValue(pid, out var product)) return false;
        FillParsedRowFromProduct(r, product);
        ApplyDefaultCorner(_parsed.Rows[r]);
        return true;
    }
    private void RefreshRowAfterScan(int r)
    {
        RecalcRow(r, "Qty");
        RecolorRow(_parsed.Rows[r]);
        RefreshDuplicateMarks();
        UpdateTotal();
    }
    private bool IsPosScanMode() => GridBarcodeScan.PosModeFor(_db, "sale", true);
    /// <summary>
    /// Returns the first active product whose code matches exactly, or 0 when none does.
    /// </summary>
    private long FindProductIdByCode(string code) => _productById.Values.FirstOrDefault(p => p.IsActive && p.Code == code)?.Id ?? 0;
    /// <summary>
    /// Reuses the first non-new row with a blank Name before adding a new blank row.
    /// </summary>
    private int FindOrAddBlankRow()
    {
        for (int i = 0; i < _parsed.Rows.Count; i++)
            if (!_parsed.Rows[i].IsNewRow && string.IsNullOrWhiteSpace(Convert.ToString(_parsed.Rows[i].Cells["Name"].Value))) return i;
        return AddOneBlankRow();
    }
    private void OnDisposedCloseRecentFloat(object? a, EventArgs b) => _recent?.CloseFloat();
    private void OnDisposedDisposePricingToolTip(object? a, EventArgs b) => _pricingToolTip.Dispose();
    /// <summary>
    /// Combines store id, date and order text, so a change to any of them produces a different key.
    /// </summary>
    private string DraftStateKey() => $"{_selectedStoreId}|{_date.Value:yyyy-MM-dd}|{_orderText.Text}";
    private void AddTextColumn(string name, string header, int width, bool readOnly = false)
    {
        UiHelpers.AddTextColumn(_parsed, name, header, width, readOnly);
    }
    /// <summary>
    /// AccessibleName is the tip text before the first em dash or opening parenthesis, trimmed. For
    /// example, "Save — Ctrl+S" gives "Save". When symbolFont is false, a bold 13pt Segoe UI Symbol
    /// font is used instead of SaleIconFont.
    /// </summary>
    internal static Button CreateIconButton(string glyph, string tip, bool symbolFont = true)
    {
        var button = new StandardActionButton
        {
            Text = glyph,
            Size = new Size(34, 27),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 245, 249),
            ForeColor = UiTheme.TextSecondary,
            Font = symbolFont ? SaleIconFont() : new Font("Segoe UI Symbol", 13f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 3, 3),
            Padding = Padding.Empty,
            UseMnemonic = false,
            AccessibleName = tip.Split('—', '(')[0].Trim(),
        };
        button.FlatAppearance.BorderColor = UiTheme.Border;
        new HelpTip().SetToolTip(button, tip);
        return button;
    }
    private sealed partial record BackorderLine(DataGridViewRow Row, string Name, string Spec, string Unit, decimal Ordered);
}
