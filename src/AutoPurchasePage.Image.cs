/*
 * Drives the photo pane of the purchase review page: it loads a scan or text order into the
 * viewer, pages through multi-page PDFs, rotates the image, and links the selected grid row to a
 * box on the photo and back again. LoadImage resets the viewer and paging state each time, and
 * almost every path ends in SyncZoomPopupIfOpen so an open zoom window mirrors the viewer. It also
 * pairs a photo with text orders received within 40 minutes and merges the photo into the chosen
 * order as evidence. It assigns a supplier name to the current item and to its blank receipt file.
 * LoadItems rebuilds the item grid from the stored scan result and then applies the closed-period
 * lock.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

    /// <summary>표시 이미지가 합본 PNG(종이보다 훨씬 긴 세로)인지 — PDF 첫 페이지와 세로 비율을 비교.</summary>
    private static bool LooksStitched(System.Drawing.Image img, string pdf)
    {
        // Example: if the first PDF page renders at 1000x1414 (ratio 1.414), the threshold is
        // 2.26, so a displayed 1000x2800 image (ratio 2.8) counts as stitched and paging is
        // refused. Math.Max(1, width) avoids division by zero.
        try
        {
            using var first = DocCabinet.RenderPdfPage(pdf, 0, 200);
            var pdfRatio = first.Height / (double)Math.Max(1, first.Width);
            return img.Height / (double)Math.Max(1, img.Width) > pdfRatio * 1.6;
        }
        catch (Exception)
        { return true; }   // 확인 못 하면 안전한 쪽(넘기기 끔)
    }

    /// <summary>다중 페이지 스캔의 n번째 장을 PDF에서 새로 그려 보여 준다.</summary>
    private void ShowScanPage(int index)
    {
        // Out-of-range indexes, including a press past the last page, do nothing.
        if (_pagePdf == null || _current == null || index < 0 || index >= _pageCount) return;
        // Locals hold the PDF and count because the first-page branch calls LoadImage, which
        // resets these fields; the label below uses the local count.
        var pdf = _pagePdf;
        var pages = _pageCount;
        if (index == 0)
        {
            // Page 0 goes back through LoadImage so the original photo, not a PDF render, is
            // shown.
            LoadImage(_current.ImagePath);          // 첫 장은 원본 사진
        }
        else
        {
            System.Drawing.Bitmap bmp;
            try
            {
                // On a render failure the current image and _pageIndex stay as they are; only the
                // label reports the failed page.
                bmp = DocCabinet.RenderPdfPage(pdf, index, 3200);
            }
            catch (Exception)
            {
                _viewer.PageLabel = $"{index + 1}장을 열지 못했습니다 · 영수증철 PDF로 확인해 주세요";
                return;
            }
            _viewer.SetImage(bmp);
            // The new bitmap needs the current rotation reapplied; a rotation of 0 is left to the
            // viewer's own state.
            if (_rotation != 0) _viewer.Rotation = _rotation;
            _pagePdf = pdf;
            _pageCount = pages;
            _pageButton!.Visible = true;
        }
        _pageIndex = index;
        _viewer.PageLabel = $"{index + 1}/{pages}장 · 오른쪽 [다음 장]";
        // UpdateHighlight highlights only when _pageIndex is 0, so on later pages this clears the
        // box.
        UpdateHighlight();
        SyncZoomPopupIfOpen();
    }
    /// <summary>
    /// The test hook pages forward by clicking the real page button, so it runs the same handler as
    /// a user.
    /// </summary>
    internal void NextScanPageForTest() => _pageButton!.PerformClick();

    private void UpdateBoxToggle()
    {
        // The toggle button may not exist yet, in which case only the viewer flag changed.
        if (_boxToggle == null) return;
        _boxToggle.BackColor = _viewer.ShowHighlight
            ? System.Drawing.Color.FromArgb(0xFE, 0xF3, 0xC7)
            : System.Drawing.Color.FromArgb(0xF1, 0xF5, 0xF9);
        _boxToggle.ForeColor = _viewer.ShowHighlight
            ? System.Drawing.Color.FromArgb(0x92, 0x40, 0x0E)
            : UiTheme.TextMuted;
        _iconTips.SetToolTip(_boxToggle, _viewer.ShowHighlight
            ? "위치 표시 켜짐 — 표에서 선택한 행이 사진의 어디인지 노란 띠로 보여 줍니다(누르면 끔)"
            : "위치 표시 꺼짐 — 누르면 표에서 선택한 행을 사진에 노란 띠로 보여 줍니다");
    }

    /// <summary>사진을 누르면 그 위치에 해당하는 품목행으로 커서가 이동한다.</summary>
    private void OnImageClicked(System.Drawing.PointF norm)
    {
        if (_current == null) return;
        var boxes = new List<(int row, System.Drawing.RectangleF box)>();
        // Builds (row index, box) pairs for rows whose box belongs to the current item; new rows
        // and evidence rows tagged true are left out, so clicks never land on them.
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            if (row.Tag is bool b && b) continue;   // 증거 행은 표시용 → 클릭 대상 아님
            if (!ScanChecks.TryDecodeBox(Str(row, "Box"), out var box, out var link) || link != _current.Id) continue;
            boxes.Add((row.Index, box));
        }
        // A negative result means the click hit no box, and the cursor stays where it is.
        var idx = ScanChecks.HitTest(boxes, norm);
        if (idx >= 0) SetCurrentCell(_items.Rows[idx], "Name");
    }

    /// <summary>편집 중이면 먼저 확정하고 커서 이동 — 보이지 않는 셀이면 Name으로 폴백.</summary>
    private void SetCurrentCell(DataGridViewRow row, string column)
    {
        try
        {
            // A pending edit is committed first, because moving CurrentCell during edit mode can
            // fail or lose the typed value.
            if (_items.IsCurrentCellInEditMode) _items.EndEdit();
            var cell = row.Cells[column];
            if (!cell.Visible) cell = row.Cells["Name"];
            // Invalid-operation and argument errors from a missing column or a busy grid are
            // swallowed, leaving the cursor unmoved.
            _items.CurrentCell = cell;
        }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    /// <summary>보조창이 열려 있으면 현재 사진·위치 표시로 갱신한다.</summary>
    private void SyncZoomPopupIfOpen()
    {
        // Only updates an existing window; focusWindow: false refreshes it without taking focus from
        // the page.
        var popup = _zoomPopup;
        if (popup == null || popup.IsDisposed) return;
        // Path order: the resolved path of the current item, then the last loaded path, then the
        // stored ImagePath.
        var path = ResolveScanPath(_current) ?? _lastLoadedImagePath ?? _current?.ImagePath;
        // The header prefers the partner name saved on the item and falls back to the supplier box
        // text when that name is empty.
        var header = _current?.PartnerName is { Length: > 0 } snap ? snap : _partner.Text;
        ScanZoomForm.ShowOrUpdate(FindForm(), ref _zoomPopup, _viewer.Image, header, path, _viewer.Rotation,
            _viewer.HighlightRect, _viewer.HighlightColor, OnImageClicked, focusWindow: false);
    }

    private void OpenImageExternal()
    {
        // Opens the file in its default app through the shell, and only when the path resolves to
        // an existing file; otherwise it does nothing.
        var path = ResolveScanPath(_current) ?? ResolveScanPath(_lastLoadedImagePath) ?? _lastLoadedImagePath;
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>스캔 사진의 배경을 잘라낸다(ReceiptCropDialog) — 확인하면 회전을 풀고 사진을 다시 읽는다.</summary>
    private void CropCurrentImage()
    {
        // Text orders have no photo to crop, so they get the same message as no selection.
        var path = _current != null && !IsTextOrder(_current) ? ResolveScanPath(_current) : null;
        if (_current == null || path == null)
        {
            MessageBox.Show(this, "사진이 있는 스캔 건을 왼쪽 목록에서 먼저 선택하세요.", "배경 잘라내기");
            return;
        }
        using var dlg = new ReceiptCropDialog(path);
        if (dlg.ShowDialog(this) == DialogResult.OK)
        {
            // Rotation is reset because the cropped file is read again from disk as a new image.
            _rotation = 0;
            LoadImage(_current.ImagePath);
        }
    }

    /// <summary>영수증 사진을 텍스트 주문 건에 증빙으로 붙인다.</summary>
    internal void AttachImageAsEvidence(AutoScanItem image, AutoScanItem target)
    {
        // The target is saved with the photo path before the photo item is deleted, so the file
        // reference is kept on the target.
        _db.SaveAutoScanItem(target with { ImagePath = image.ImagePath });
        _db.DeleteAutoScanItem(image.Id);
        // The inbox entry is matched by file name, and its note is prefixed with the partner name
        // when that name is not blank.
        _db.MarkTelegramInboxProcessed(Path.GetFileName(image.ImagePath),
            (target.PartnerName.Trim().Length > 0 ? target.PartnerName + " " : "") + "텍스트 매입의 증빙으로 첨부");
        _pairBanner.Visible = false;
        RefreshTree();
        SelectTreeItem(target.Id);
    }

    /// <summary>화면 순서로 이전·다음 건을 선택한다.</summary>
    private void SelectAdjacentScan(int delta)
    {
        var nodes = ScanNodesInOrder();
        if (nodes.Count == 0) return;
        var cur = _tree.SelectedNode;
        var idx = cur != null ? nodes.IndexOf(cur) : -1;
        // Example: with no selection, +1 picks the first node and -1 the last; at index 3 of 5
        // nodes, +5 clamps to 4. A move clamped onto the current node returns without a change.
        int target = idx < 0 ? (delta > 0 ? 0 : nodes.Count - 1) : Math.Clamp(idx + delta, 0, nodes.Count - 1);
        if (target == idx) return;
        // The parent folder is expanded so the selected node can actually be shown.
        nodes[target].Parent?.Expand();
        _tree.SelectedNode = nodes[target];
        nodes[target].EnsureVisible();
    }

    private void UpdatePairBanner(AutoScanItem item)
    {
        _pairCandidates = new List<AutoScanItem>();          // 새 항목 기준으로 항상 초기화
        // No banner for text orders, items with the saved status, or xdoc scans.
        if (IsTextOrder(item) || item.Status == "저장완료" || TradeLink.IsXdocScan(item))
        {
            _pairBanner.Visible = false;
            return;
        }
        // The query spans the day before through the day after, so a photo at 00:10 can still
        // match a text order at 23:50 the previous day (20 minutes apart).
        _pairCandidates = PairCandidates(_db.GetAutoScanItems("purchase", item.ScanDate.Date.AddDays(-1), item.ScanDate.Date.AddDays(1)), item);
        if (_pairCandidates.Count == 0)
        {
            _pairBanner.Visible = false;
            return;
        }
        // Candidates are sorted by time difference, so the first one is the closest.
        var top = _pairCandidates[0];
        _pairText.Text = $"💡 이 사진, {top.ScanDate:HH:mm}에 받은 "
                         + (top.PartnerName.Trim().Length > 0 ? $"'{top.PartnerName}' " : "")
                         + "텍스트 매입의 영수증 같습니다.";
        _pairBanner.Visible = true;
    }

    private void OfferPair()
    {
        if (_current == null || IsTextOrder(_current))
        {
            MessageBox.Show(this, "왼쪽 목록에서 사진으로 온 건을 먼저 선택하세요.", "증빙 첨부");
            return;
        }
        // Rebuilds the list when the banner left it empty, for example after a status change.
        if (_pairCandidates.Count == 0)
            _pairCandidates = PairCandidates(_db.GetAutoScanItems("purchase", _current.ScanDate.Date.AddDays(-1), _current.ScanDate.Date.AddDays(1)), _current);
        if (_pairCandidates.Count == 0)
        {
            MessageBox.Show(this, "비슷한 시각(±40분)에 받은 텍스트 매입(확정 대기)이 없습니다.\n이 사진은 [▶ AI스캔]으로 직접 읽힐 수 있습니다.", "증빙 첨부");
            return;
        }
        AutoScanItem? target;
        // A single candidate is attached without asking; several open the picker, and cancelling
        // there attaches nothing.
        if (_pairCandidates.Count == 1) target = _pairCandidates[0];
        else
        {
            target = PickPairTarget(_pairCandidates);
            if (target == null) return;
        }
        AttachImageAsEvidence(_current, target);      // 선택한 텍스트 매입 건에 증빙으로 붙인다
    }

    /// <summary>
    /// List lines are added in candidate order, so SelectedIndex maps straight into candidates. The
    /// first line is preselected, and double-click or Enter accepts it. The method returns null on
    /// cancel.
    /// </summary>
    private AutoScanItem? PickPairTarget(List<AutoScanItem> candidates)
    {
        using var dialog = new FitDialogForm { Text = "📎 어느 텍스트 매입의 영수증인가요?", ClientSize = new Size(420, 260), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, Font = UiHelpers.BaseFont };
        var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 10F), ItemHeight = 26 };
        foreach (var c in candidates)
            list.Items.Add($"{c.ScanDate:HH:mm} · {(c.PartnerName.Trim().Length > 0 ? c.PartnerName : "(거래처 미상)")} · {UiHelpers.Money(c.TotalAmount)}원");
        list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 10, 0) };
        var ok = UiHelpers.PrimaryButton("이 건에 붙이기");
        ok.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => { dialog.DialogResult = DialogResult.Cancel; };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(cancel);
        list.DoubleClick += (_, _) => { dialog.DialogResult = DialogResult.OK; };
        dialog.Controls.Add(list);
        dialog.Controls.Add(buttons);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        return dialog.ShowDialog(this) == DialogResult.OK && list.SelectedIndex >= 0 ? candidates[list.SelectedIndex] : null;
    }

    /// <summary>선택된 대기 건에 매입처(거래처)를 수동으로 묶는다.</summary>
    private void AssignPartnerToCurrent()
    {
        if (_current == null)
        {
            MessageBox.Show(this, "왼쪽 목록에서 스캔 건을 먼저 선택하세요.", "매입처 지정");
            return;
        }
        var name = _partner.Text.Trim();
        if (name.Length == 0)
        {
            MessageBox.Show(this, "위 [매입처 검색]에서 매입처를 먼저 선택하세요.\n선택한 매입처 이름으로 이 스캔 건이 묶입니다.", "매입처 지정");
            return;
        }
        // The in-memory item is updated too, so later zoom headers and receipt lookups use the new
        // name.
        _current = _current with { PartnerName = name };
        // Saves whichever record PhoneFix.NewerThan returns, or _current when it returns null,
        // with the new name applied.
        _db.SaveAutoScanItem((PhoneFix.NewerThan(_db, _current) ?? _current) with { PartnerName = name });
        // 같은 종이의 영수증 파일에 거래처명이 비어 있으면 함께 맞춘다.
        var resolved = ResolveScanPath(_current);
        // Receipt lookup order: the stored path, then the resolved path, then a companion PDF of
        // the resolved path, then a companion PDF of the stored path.
        var receipt = _db.FindReceiptFileByPath(_current.ImagePath)
                      ?? (resolved != null ? (_db.FindReceiptFileByPath(resolved) ?? FindCompanionPdfReceipt(resolved)) : null)
                      ?? FindCompanionPdfReceipt(_current.ImagePath);
        // Only a receipt with a blank partner name is filled in; an existing name is never
        // overwritten.
        if (receipt != null && receipt.PartnerName.Trim().Length == 0)
            _db.SaveReceiptFile(receipt with { PartnerName = name });
        RefreshTree();
    }

    /// <summary>마감 기간의 날짜면 표 입력·저장을 막고 회색으로 표시한다. 열람은 허용.</summary>
    private void ApplyClosedState()
    {
        bool closed = _db.IsPeriodClosed(_date.Value);
        // With no state change and the banner already in sync, it returns early. A still-closed
        // period is grayed again because the grid may have been refilled with default colors.
        if (closed == _closedView && (!closed || _closedBanner.Visible))
        {
            if (closed) GrayRows();       // 표 데이터가 바뀌었으면 회색 재적용
            return;
        }
        _closedView = closed;
        _closedBanner.Text = closed
            ? $"🔒 마감된 기간({_db.GetLedgerClosedUntil():yyyy-MM-dd}까지)의 날짜 — 열람만 됩니다. 매입일을 바꾸거나 장부 관리에서 마감을 푸세요."
            : "";
        _closedBanner.Visible = closed;
        // The grid becomes read-only and the edit buttons are disabled together, so a closed date
        // cannot be edited or saved.
        _items.ReadOnly = closed;
        foreach (var b in _closedEditButtons) b.Enabled = !closed;
        if (closed)
        {
            GrayRows();
            return;
        }
        // 마감 해제 시 행 색 복원
        foreach (DataGridViewRow row in _items.Rows)
        {
            // Colors are cleared first, then RecolorRow reapplies the normal per-row coloring,
            // skipping the new row.
            row.DefaultCellStyle.ForeColor = Color.Empty;
            row.DefaultCellStyle.BackColor = Color.Empty;
            if (!row.IsNewRow) RecolorRow(row);
        }
    }

    private void LoadItems(AutoScanItem item)
    {
        _loadingGrid = true;                 // 그리는 중 CurrentRow/선택은 유령행이 될 수 있다(UpdateHighlight 가드)
        // The finally block clears the flag even if loading throws, then syncs the recent panel.
        // The closed state is applied afterwards so new rows get grayed.
        try { LoadItemsCore(item); }
        finally { _loadingGrid = false; SyncRecentPanelToCurrentRow(); }
        ApplyClosedState();
    }

    private void LoadItemsCore(AutoScanItem item)
    {
        // Human-edited cells, page totals and the stated scan totals are all reset, so nothing
        // from the previous item carries over.
        _items.Rows.Clear();
        _humanCells.Clear();
        _printedPages.Clear();
        // 종이가 실제로 명시한 금액 — 행을 고쳐 합계가 달라졌는지 대조용
        _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0m;
        var scan = ParseResult(item.ResultJson);
        // An unreadable or empty result leaves an empty grid with zero stated totals.
        if (scan == null) { UpdateTotal(); return; }
        _scanSupply = scan.SupplyTotal;
        _scanVat = scan.VatTotal;
        _scanDeposit = scan.DepositTotal;
        _scanGrand = scan.GrandTotal;
        // 소속상품(그룹) 판정은 전체 상품 기준으로 한다.
        var productsAll = _db.GetProducts("");
        _productById = productsAll.ToDictionary(p => p.Id);
        _groupBadges = ProductGroupHierarchy.Analyze(productsAll);
        var products = ProductEntryFilter.ForNewEntry(productsAll);
        // Supplier order: an explicitly selected supplier, then 0 when the business number is
        // ambiguous, then an active supplier matching the item's partner name, else 0.
        long savePartnerId = _selectedSupplierId > 0 ? _selectedSupplierId
            : _scanBizNo?.Verdict == ScanChecks.BizNoVerdict.Ambiguous ? 0
            : PartnerEntryFilter.FindActiveByName(_supplierCache, item.PartnerName)?.Id ?? 0;
        _currentPartnerId = savePartnerId;
        // The price cache is cleared so unit-price statistics are queried again for the supplier
        // chosen above.
        _priceCache.Clear();                     // 거래처가 바뀌어 다시 그리면 단가 통계도 새로 조회
        _items.SuspendLayout();
        var meatDoc = MeatScan.IsMeatDoc(scan);
        // Charges are folded into item rows only when FoldCharges is on, the scan is not a meat
        // document, and PurchasePack.CanFold accepts the lines against the grand total.
        var fold = FoldCharges && !meatDoc && PurchasePack.CanFold(scan.Items, scan.GrandTotal);
        foreach (var line in scan.Items)
        {
            if (meatDoc && MeatScan.IsTotalLine(line)) continue;   // 합계 줄은 품목이 아니다
            // Lines from an xdoc provider are marked as coming from a trade; the |= keeps lines
            // already marked true.
            line.FromTrade |= scan.Provider == "xdoc";
            AddScanLineRow(line, products, savePartnerId, item.Id, fold);
        }
        _printedPages.Clear();
        // Example: item amounts 10000 and 20000, VAT 3000 and deposit 0 give the pair (GrandTotal,
        // 33000). Meat total lines are left out of the sum.
        _printedPages.Add((scan.GrandTotal, scan.Items.Where(x => !meatDoc || !MeatScan.IsTotalLine(x)).Sum(x => x.Amount) + scan.VatTotal + scan.DepositTotal));   // 첫 장 기준, 품목합+부가세+보증금
        // Separate VAT, deposit and total rows are added only when they were not folded into the
        // items.
        if (!fold) AddChargeRows(scan.VatTotal, scan.DepositTotal, scan.GrandTotal);
        RenumberItems();
        _items.ResumeLayout();
        ApplyItemsProgramColumns();
        UpdateTotal();
    }
}
