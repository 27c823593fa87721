using System.Text.Json;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage
{
    // ── 증빙 붙이기.
    private void OfferPair()
    {
        // Only photo scans can be attached as evidence, so a missing selection and a text order
        // are turned away with the same message.
        if (_current == null || IsTextOrder(_current))
        {
            MessageBox.Show(this, "왼쪽 목록에서 사진으로 온 건을 먼저 선택하세요.", "증빙 첨부"); return;
        }
        // Candidates are cached per selection and looked up only when the cache is empty. The
        // search window is the day before through the day after the scan date, and PairCandidates
        // narrows it further.
        if (_pairCandidates.Count == 0)
            _pairCandidates = PairCandidates(
                _db.GetAutoScanItems("purchase", _current.ScanDate.Date.AddDays(-1), _current.ScanDate.Date.AddDays(1)), _current);
        if (_pairCandidates.Count == 0)
        {
            MessageBox.Show(this, "비슷한 시각(±40분)에 받은 텍스트 매입(확정 대기)이 없습니다.\n" +
                "이 사진은 [▶ AI스캔]으로 직접 읽힐 수 있습니다.", "증빙 첨부"); return;
        }
        // A single candidate is attached without asking. Several candidates open a picker, and
        // cancelling it leaves everything unchanged.
        var target = _pairCandidates.Count == 1 ? _pairCandidates[0] : PickPairTarget(_pairCandidates);
        if (target == null) return;
        AttachImageAsEvidence(_current, target);
    }

    private AutoScanItem? PickPairTarget(List<AutoScanItem> candidates)
    {
        using var dialog = new FitDialogForm
        {
            Text = "📎 어느 텍스트 매입의 영수증인가요?", ClientSize = new Size(420, 260),
            StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, Font = UiHelpers.BaseFont
        };
        var list = new ListBox { Dock = DockStyle.Fill, Font = new("맑은 고딕", 10F), ItemHeight = 26 };
        foreach (var candidate in candidates)
            list.Items.Add($"{candidate.ScanDate:HH:mm} · {(candidate.PartnerName.Trim().Length > 0 ? candidate.PartnerName : "(거래처 미상)")} · {UiHelpers.Money(candidate.TotalAmount)}원");
        // Preselecting the first entry means OK always returns a candidate. List positions match
        // candidates because items are added in the same order.
        list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46,
            FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 10, 0) };
        var ok = UiHelpers.PrimaryButton("이 건에 붙이기");
        ok.Click += (_, _) => dialog.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => dialog.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(ok); buttons.Controls.Add(cancel);
        list.DoubleClick += (_, _) => dialog.DialogResult = DialogResult.OK;
        dialog.Controls.Add(list); dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok; dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? candidates[list.SelectedIndex] : null;
    }

    private void AssignPartnerToCurrent()
    {
        if (_current == null)
        {
            MessageBox.Show(this, "왼쪽 목록에서 스캔 건을 먼저 선택하세요.", "매입처 지정"); return;
        }
        var name = _partner.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "위 [매입처 검색]에서 매입처를 먼저 선택하세요.\n선택한 매입처 이름으로 이 스캔 건이 묶입니다.", "매입처 지정");
            return;
        }
        // The record is copied with the new name and saved before the receipt file is looked up,
        // so the scan keeps the name even if no receipt file is found.
        _current = _current with { PartnerName = name };
        _db.SaveAutoScanItem(_current);
        var path = ResolveScanPath(_current);
        // Lookup order is the file at the stored image path, then the file at the resolved path,
        // then a companion PDF of the resolved path, then a companion PDF of the stored path.
        var pair = _db.FindReceiptFileByPath(_current.ImagePath)
            ?? (path != null ? (_db.FindReceiptFileByPath(path) ?? FindCompanionPdfReceipt(path)) : null)
            ?? FindCompanionPdfReceipt(_current.ImagePath);
        // A receipt file that already has a supplier name keeps it; only a blank name is filled.
        if (pair != null && pair.PartnerName.Trim().Length == 0)
            _db.SaveReceiptFile(pair with { PartnerName = name });
        RefreshTree();
    }

    internal bool ClosedViewForTest => _closedView;

    private void ApplyClosedState()
    {
        var closed = _db.IsPeriodClosed(_date.Value);
        // If the state is unchanged and the banner is already showing, only the gray is reapplied,
        // because reloaded rows lose their colors.
        if (closed == _closedView && (!closed || _closedBanner.Visible))
        {
            if (closed) GrayRows(); return;
        }
        _closedView = closed;
        _closedBanner.Text = closed ? $"🔒 마감된 기간({_db.GetLedgerClosedUntil():yyyy-MM-dd}까지)의 날짜 — 열람만 됩니다. 매입일을 바꾸거나 장부 관리에서 마감을 푸세요." : "";
        _closedBanner.Visible = closed;
        _items.ReadOnly = closed;
        foreach (var button in _closedEditButtons) button.Enabled = !closed;
        if (closed) { GrayRows(); return; }
        // When a period reopens, the gray is cleared first and each real row is recolored from its
        // own state.
        foreach (DataGridViewRow row in _items.Rows)
        {
            row.DefaultCellStyle.ForeColor = Color.Empty; row.DefaultCellStyle.BackColor = Color.Empty;
            if (!row.IsNewRow) RecolorRow(row);
        }
    }

    private void GrayRows()
    {
        foreach (DataGridViewRow row in _items.Rows)
        {
            row.DefaultCellStyle.BackColor = Color.FromArgb(243, 244, 246);
            row.DefaultCellStyle.ForeColor = Color.FromArgb(107, 114, 128);
        }
    }

    private void LoadItems(AutoScanItem item)
    {
        _loadingGrid = true;                                 // 적재 중에는 최근 단가 패널 동기화를 멈춘다
        try { LoadItemsCore(item); }
        finally { _loadingGrid = false; SyncRecentPanelToCurrentRow(); }
        ApplyClosedState();                                  // 그리드가 다시 채워졌으니 마감 잠금도 다시 적용
    }

    private void LoadItemsCore(AutoScanItem item)
    {
        _items.Rows.Clear(); _humanCells.Clear(); _printedPages.Clear();
        // Scan totals are zeroed before parsing. A result that fails to parse therefore leaves
        // zeros, and UpdateTotal falls back to the scan-list comparison.
        _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0;
        var result = ParseResult(item.ResultJson);
        if (result == null) { UpdateTotal(); return; }
        _scanSupply = result.SupplyTotal; _scanVat = result.VatTotal;
        _scanDeposit = result.DepositTotal; _scanGrand = result.GrandTotal;
        var products = _db.GetProducts("");
        _productById = products.ToDictionary(p => p.Id);
        _groupBadges = ProductGroupHierarchy.Analyze(products);
        var selectable = ProductEntryFilter.ForNewEntry(products);
        // An explicitly chosen supplier wins. An ambiguous business number yields 0 instead of
        // guessing from the scanned name.
        var effectivePartnerId = _selectedSupplierId > 0 ? _selectedSupplierId
            : (_scanBizNo?.Verdict == ScanChecks.BizNoVerdict.Ambiguous ? 0
                : PartnerEntryFilter.FindActiveByName(_supplierCache, item.PartnerName)?.Id ?? 0);
        _currentPartnerId = effectivePartnerId;
        // Cached prices belong to the previous supplier, so they are dropped here.
        _priceCache.Clear();

        _items.SuspendLayout();
        var meatDoc = MeatScan.IsMeatDoc(result);
        // When charges are folded into line totals, separate tax and deposit rows are not added
        // later.
        var fold = FoldCharges && !meatDoc && PurchasePack.CanFold(result.Items, result.GrandTotal);
        foreach (var line in result.Items)
            if (!meatDoc || !MeatScan.IsTotalLine(line))
            {
                // The |= keeps a line already marked as from trade; it only adds the mark for this
                // provider.
                line.FromTrade |= result.Provider == "xdoc";
                AddScanLineRow(line, selectable, effectivePartnerId, item.Id, fold);
            }
        _printedPages.Clear();                               // 인쇄된 합계와 품목 금액+세액+보증금을 함께 기록한다
        // This uses the same total-line filter as the row loop above. For example, items 10,000 +
        // VAT 1,000 + deposit 200 give 11,200, which is set against the printed grand total.
        _printedPages.Add((result.GrandTotal,
            result.Items.Where(x => !meatDoc || !MeatScan.IsTotalLine(x)).Sum(x => x.Amount) + result.VatTotal + result.DepositTotal));
        if (!fold) AddChargeRows(result.VatTotal, result.DepositTotal, result.GrandTotal);
        RenumberItems();
        _items.ResumeLayout();
        ApplyItemsProgramColumns(); UpdateTotal();
    }

    private DataGridViewRow AddScanLineRow(GeminiScanLine line, List<Product> products, long partnerId, long scanId, bool fold = false)
    {
        ScanChecks.TidyLine(line);
        var tradeLink = FindTradeLinkedProduct(line, products, partnerId);
        // Alias lookup is skipped when a trade link already decided the product.
        var alias = tradeLink.HasValue ? null : _db.FindAlias(partnerId, line.Name);
        var (product, matchBy, confidence) = tradeLink.HasValue
            ? (tradeLink.Value.Product, "link", 1d)
            : MatchProductEx(products, line.Name, line.Spec, line.Unit, alias?.ProductId ?? 0);
        // The match reason is stored as text. A learned alias becomes "alias:date:p" or
        // "alias:date:g", and a fuzzy match at confidence 0.87 becomes "fuzzy:87".
        var reason = product == null ? "" : tradeLink.HasValue ? tradeLink.Value.Basis
            : matchBy switch { "link" => tradeLink!.Value.Basis,
                "alias" when alias is { } learned => $"alias:{learned.LearnedAt:yyyy-MM-dd}:{(learned.FromProduct ? "p" : "g")}",
                "fuzzy" => $"fuzzy:{confidence * 100:0}", _ => matchBy };
        var index = _items.Rows.Add(); var row = _items.Rows[index];
        row.Cells["No"].Value = index + 1; row.Cells["ProductId"].Value = product?.Id ?? 0L;
        // 원본 이름·바코드는 스캔값 그대로. 코드·이름은 상품이 있으면 상품 정보로, 아니면 스캔값으로.
        row.Cells["Raw"].Value = line.Name; row.Cells["Barcode"].Value = line.Barcode;
        row.Cells["Code"].Value = product?.Code ?? line.Code;
        row.Cells["Name"].Value = product?.Name ?? line.Name;
        row.Cells["Shipper"].Value = line.Shipper;
        row.Cells["Spec"].Value = (line.Spec ?? "").Trim();
        row.Cells["Grade"].Value = (line.Grade ?? "").Trim();
        if (product != null) ApplyProductSpec(row, product.Spec);
        row.Cells["Origin"].Value = line.Origin.Trim();
        var meatQuantity = MeatScan.LineQuantity(line);
        row.Cells["Unit"].Value = (meatQuantity.Unit ?? "").Trim(); row.Cells["Qty"].Value = meatQuantity.Qty;
        row.Cells["UnitPrice"].Value = line.UnitPrice;
        // With no printed amount, the amount is quantity times unit price, e.g. 3 × 1,500 = 4,500.
        row.Cells["Amount"].Value = line.Amount != 0 ? line.Amount : line.Quantity * line.UnitPrice;
        row.Cells["Commission"].Value = ""; row.Cells[EffectiveCostColumn].Value = null;
        row.Cells["CommissionVendorId"].Value = 0L; row.Cells["CommissionRate"].Value = 0d; row.Cells["CommissionAmount"].Value = 0m;
        row.Cells["Memo"].Value = line.Memo; row.Cells["Confidence"].Value = line.Confidence > 0 ? line.Confidence : null;
        row.Cells["MatchBy"].Value = reason; row.Cells["ScanId"].Value = scanId;
        row.Cells["Box"].Value = ScanChecks.EncodeBox(line.Box, line.Page, scanId);
        row.Cells[SrcPageColumn].Value = line.Page > 0 ? line.Page : null;
        row.Cells[DocVatColumn].Value = DocVatCell(line);
        row.Cells[TradeSrcColumn].Value = TradeSrcCell(line);
        FillMeatCells(row, line, product?.Id ?? 0);
        if (fold)
        {
            // In fold mode a positive line total replaces the amount, and the unit price is
            // derived back from it.
            if (line.LineTotal is decimal bundlePay && bundlePay > 0)
            {
                row.Cells["Amount"].Value = bundlePay;
                row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(UiHelpers.DecimalFrom(row.Cells["Qty"].Value), bundlePay);
                row.Cells[DocVatColumn].Value = FoldVatCell(line, bundlePay);
            }
        }
        // Only barcodes of 8 or more characters are trusted enough to re-resolve the row.
        if (line.Barcode.Trim().Length >= 8) { ResolveTextRow(index); GuardBarcodeMatch(row, line); }
        ApplyPackToRow(row, line, partnerId);
        // Recoloring comes last so the colors reflect the final cell values.
        RecolorRow(row);
        return row;
    }

    private int AddChargeRows(decimal vat, decimal deposit, decimal grandTotal)
    {
        // Rows tagged true and rows without a name are left out, as in UpdateTotal.
        var dataRows = _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && (r.Tag is not true) && (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length > 0).ToList();
        // If any charge row already exists, nothing is added, so reloading never duplicates tax or
        // deposit rows.
        if (dataRows.Any(r => ReceiptCharges.IsChargeName(Convert.ToString(r.Cells["Name"].Value)))) return 0;
        var lineTotal = dataRows.Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
        if (!ReceiptCharges.ShouldAdd(lineTotal, vat, deposit, grandTotal)) return 0;
        var added = 0;
        (string Name, decimal Amount)[] charges = [("부가세", vat), ("공병보증금", deposit)];
        // Zero amounts get no row. These names must match the exact names UpdateTotal uses to
        // split charges from items.
        foreach (var (name, amount) in charges)
            if (amount > 0)
            {
                var product = ReceiptCharges.Ensure(_db, name);
                var index = AddOneBlankRow(); var row = _items.Rows[index];
                row.Cells["ProductId"].Value = product.Id; row.Cells["Code"].Value = product.Code;
                row.Cells["Name"].Value = name; row.Cells["Raw"].Value = name;
                row.Cells["Qty"].Value = 1m; row.Cells["UnitPrice"].Value = amount; row.Cells["Amount"].Value = amount;
                row.Cells["Memo"].Value = "영수증 합계 항목에서 자동"; RecolorRow(row);
                added++;
            }
        RenumberItems(); return added;
    }

    private void ApplyRecentPriceToCurrentRow(decimal price)
    {
        var row = _items.CurrentRow;
        if (row == null || row.IsNewRow) return;
        row.Cells["UnitPrice"].Value = price;
        // The amount follows the new price, e.g. 2 × 3,000 = 6,000. The cell is marked as a human
        // edit.
        row.Cells["Amount"].Value = UiHelpers.DecimalFrom(row.Cells["Qty"].Value) * price;
        MarkHuman(row, "UnitPrice"); RefreshCommissionRow(row); RecolorRow(row); UpdateTotal();
    }

    private void SyncRecentPanelToCurrentRow()
    {
        if (_loadingGrid) return;
        // An InvalidOperationException from the panel is ignored and leaves the grid unchanged.
        try { _recent?.RequestItemFilter(Convert.ToString(_items.CurrentRow?.Cells["Name"].Value)); }
        catch (InvalidOperationException) { }
    }

    private void EnsureTrailingBlankRows()
    {
        bool HasName(int row) => row >= 0 && row < _items.Rows.Count
            && !string.IsNullOrWhiteSpace(Convert.ToString(_items.Rows[row].Cells["Name"].Value));
        if (_loadingGrid) return;
        var current = _items.CurrentCell?.RowIndex ?? -1;
        // A row is added only while the cursor is within the last two rows and the grid holds
        // fewer than 500 rows.
        if (current < 0 || current < _items.Rows.Count - 2 || _items.Rows.Count >= 500) return;
        // Only a named last row triggers a new blank row, so blanks never pile up.
        if (HasName(_items.Rows.Count - 1)) AddOneBlankRow();
    }

    private void UpdateTotal()
    {
        // 품목 합계. 부가세·보증금은 품목 합계에 넣지 않는다.
        decimal items = 0, vat = 0, deposit = 0, all = 0, amount;
        foreach (DataGridViewRow row in _items.Rows)
            if (row.IsNewRow || row.Tag is true) continue;
            else
            {
                amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value); all += amount;
                var nm = Str(row, "Name");
                if (nm == "부가세") vat += amount;
                else if (nm == "공병보증금") deposit += amount;
                else items += amount;
            }
        // The verdict is cleared first so the review strip never shows a difference left over from
        // an earlier comparison.
        _lastTotalVerdict = null;   // 영수증 합계 대조를 못하는 분기는 판정을 지운다
        if (_current != null && (_scanGrand > 0 || _scanSupply > 0))
        {
            var v = ScanChecks.CompareTotals(items, vat + deposit, _scanSupply, _scanGrand);
            _lastTotalVerdict = v;
            var segs = new List<string> { "품목 " + UiHelpers.Money(items) };
            if (vat != 0) segs.Add("부가세 " + UiHelpers.Money(vat));
            if (deposit != 0) segs.Add("보증금 " + UiHelpers.Money(deposit));
            var calc = string.Join(" · ", segs) + " · 합계 " + UiHelpers.Money(all) + "원";
            var mark = v.Match ? "  ✔ 영수증 합계와 같음" : "  ⚠ 영수증 합계보다 " + UiHelpers.Money(Math.Abs(v.Diff)) + "원 " + (v.Diff < 0 ? "적음" : "많음");
            SetTotalText(calc + mark, "합계 " + UiHelpers.Money(all) + "원" + mark, v.Match ? UiTheme.Success : MathErrorText);
        }
        else
        {
            // 합친 추가 건이 있으면 합산 기준으로 비교
            var scanGrand = (_current?.TotalAmount ?? 0) + _merged.Sum(m => m.TotalAmount);
            var merged = scanGrand - items;
            // A difference of up to 1 won is tolerated; for example, scan 10,000 against items
            // 9,999 gives no warning.
            if (scanGrand > 0 && Math.Abs(merged) > 1)
            {
                var msg = $"품목합계 {UiHelpers.Money(items)}원   ⚠ 스캔합계와 {UiHelpers.Money(Math.Abs(merged))}원 차이";
                SetTotalText(msg, msg, MathErrorText);
            }
            else
            {
                var summary = "합계(취소 제외): " + UiHelpers.Money(all) + "원";
                SetTotalText(summary, summary, Color.FromArgb(ScanListAheadDays, 64, 175));
            }
        }
        UpdateLegendMode(); UpdateReviewStrip();
    }

    private List<Issue> CollectIssues()
    {
        var result = new List<Issue>();
        foreach (DataGridViewRow row in _items.Rows) result.AddRange(RowIssues(row));
        return result;
    }

    private List<(string Label, string ChipLabel, Action? Action)> ReviewGroups()
    {
        var groups = new List<(string Label, string ChipLabel, Action? Action)>();
        if (_scanIsOffline) groups.Add(("오프라인 모의 결과", "모의 결과", null));
        // The total group is placed just before the price-jump group. If that kind never comes up,
        // it is added at the end.
        var totalPending = _lastTotalVerdict is { HasPrinted: true, Match: false };
        foreach (var (kind, label, chipLabel) in IssueOrder)
        {
            // 단가 급등 앞에서 합계 표식을 먼저 놓는다 — 체크리스트 순서(합계를 먼저 고치는 순서).
            if (totalPending && kind == IssueKind.PriceJump) { groups.Add(TotalGroup()); totalPending = false; }
            var items = _issues.Where(i => i.Kind == kind).ToList();
            if (items.Count == 0) continue;
            // Rows are counted once each, since one row can carry several issues of the same kind.
            var rows = items.Select(i => i.Row).Distinct().Count();
            var itemLabel = $"{label} {rows}행";
            var itemChipLabel = $"{chipLabel} {rows}";
            if (kind == IssueKind.PriceJump && rows == 1)
            {
                var row = items[0].Row;
                var normal = PriceStatFor(Str(row, "Name"));
                var price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
                if (normal.Avg > 0)
                {
                    // For example, an average of 1,000 and a price of 1,250 give "단가 25%↑".
                    var percent = (price - normal.Avg) / normal.Avg * 100m;
                    itemChipLabel = $"단가 {Math.Abs(percent):0}%{(percent >= 0 ? "↑" : "↓")}";
                    itemLabel = itemChipLabel + " 1행";
                }
            }
            var target = items[0];
            var anchor = target.Row.Index; var column = target.Column;
            groups.Add((itemLabel, itemChipLabel, () =>
            {
                // The row index is captured when the list is built, so it is rechecked in case the
                // grid has shrunk since.
                if (anchor >= 0 && anchor < _items.Rows.Count) SetCurrentCell(_items.Rows[anchor], column);
            }));
        }
        if (totalPending) groups.Add(TotalGroup());
        return groups;
    }

    private (string Label, string ChipLabel, Action? Action) TotalGroup()
    {
        var abs = UiHelpers.Money(Math.Abs(_lastTotalVerdict?.Diff ?? 0));
        return ("영수증 합계와 " + abs + "원 차이", "합계 " + abs + "원 차이", () =>
        {
            // The total difference jumps to the amount cell of the last named row that counts
            // toward the totals.
            var last = _items.Rows.Cast<DataGridViewRow>().LastOrDefault(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0);
            if (last != null) SetCurrentCell(last, "Amount");
        });
    }
}
