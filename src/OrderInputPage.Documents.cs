/*
 * Handles the sale-order page's inbox photos and item grid. It picks today's pending received
 * scans, then either opens one as the current order or appends its rows to the grid. Unread photos
 * are first read through Gemini, and the result is saved so a later pick reuses it. It also shows
 * the photo in a zoomable panel above the grid and sizes that panel and the bottom warning bar to
 * the space available. Each grid row recomputes its quantity, unit price, amount, recommended sale
 * price and below-cost colouring. A set of test-only members exposes internal state for the
 * regression harness.
 */
using System.Drawing;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using UglyToad.PdfPig;
namespace JalvaTec;
internal sealed partial class OrderInputPage : UserControl, IPageActivated
{
    /// <summary>
    /// Takes today's "sale" auto-scan items that are waiting, scanned or failed and that came from
    /// one of the listed memo sources, phone memos or HHT batches. Items with any other status or
    /// memo are dropped. The list is ordered newest first by Id, so the picker shows the latest
    /// arrival at the top.
    /// </summary>
    internal static System.Collections.Generic.List<AutoScanItem> PendingInboxScans(AppDb db) => db.GetAutoScanItemsForList("sale", DateTime.Today)
        .Where(x => x.Status is "대기" or "스캔완료" or "실패")
        .Where(x => x.Memo.StartsWith("텔레그램") || PhoneLink.IsPhoneMemo(x.Memo) || x.Memo.StartsWith("AI입력함")
            || x.Memo.StartsWith("PC ", StringComparison.Ordinal) || x.Memo.StartsWith("발주 회신 매출 초안 ", StringComparison.Ordinal) || HhtBatches.IsHhtScan(x))
        .OrderByDescending(x => x.Id).ToList();

    private async Task LoadInboxScanAsync()
    {
        // 스캔이 돌고 있는 동안에는 새로 받지 않습니다.
        if (_scanBusy) return;
        var currentId = _currentInboxScan?.Id ?? 0;
        // Leaves out the scan already open and any scan already merged into this order, so the
        // same photo cannot be loaded twice into one sale.
        var pool = PendingInboxScans(_db).Where(x => x.Id != currentId && _mergedScans.All(m => m.Id != x.Id)).ToList();
        if (pool.Count == 0) { MessageBox.Show(this, "처리할 수신 매출 사진이 없습니다.\n(폰·PC에서 인식한 주문이 매입 수신함에 '대기'로 있으면 여기에 보입니다.)", "수신사진"); return; }

        AutoScanItem? picked; InboxScanPickDialog.PickMode mode;
        using (var pick = new InboxScanPickDialog(pool, FilledRowCount() > 0))
        {
            // When the test hook is set, it supplies the pick and mode in place of the modal
            // dialog. The dialog object is still created and disposed.
            var pickHook = InboxPickForTest;
            if (pickHook != null) { (picked, mode) = pickHook(pool); }
            else
            {
                if (pick.ShowDialog(this) != DialogResult.OK || pick.Selected is null) return;
                picked = pick.Selected; mode = pick.Mode;
            }
        }
        if (picked is null) return;
        // 회신 초안은 [열기]로만 엽니다 — 거래처별 품목 연결을 그 자리에서 확인해야 하므로 붙이기는 막습니다.
        if (mode != InboxScanPickDialog.PickMode.Open && (_poSaleSource != null || picked.Memo.StartsWith("발주 회신 매출 초안 ")))
        { MessageBox.Show(this, "회신 매출 초안은 [열기]로 선택하여 거래처별 품목 연결을 확인해 주세요.", "품목 매칭"); return; }
        // Append modes add rows to the current grid and end here. Only the Open path goes on to
        // rebuild the scan tree.
        if (mode != InboxScanPickDialog.PickMode.Open) { await AppendInboxPickAsync(picked, mode == InboxScanPickDialog.PickMode.AppendTop); return; }
        await OpenInboxScanAsync(picked);
        RefreshScanTree();
    }

    /// <summary>
    /// Chooses one of three routes from the stored ResultJson. Saved raw text is fed through the
    /// text parser and the method returns without showing an image. A "po-sale" provider applies
    /// the stored draft without calling Gemini. Any other result is applied as scan rows, and an
    /// empty or missing result is first read by Gemini.
    /// </summary>
    private async Task OpenInboxScanAsync(AutoScanItem picked)
    {
        Cursor = Cursors.WaitCursor;
        try
        {
            GeminiScanResult? result = null;
            if (!string.IsNullOrWhiteSpace(picked.ResultJson)) result = JsonSerializer.Deserialize<GeminiScanResult>(picked.ResultJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // A result that has raw text is treated as typed order text. The photo viewer is not
            // refreshed on this path.
            if (result?.RawText is { Length: > 0 })
            {
                _orderText.Text = result.RawText;
                ApplyOrderText(result.RawText);
                _currentInboxScan = picked; return;
            }
            // 회신 건은 Gemini를 돌리지 않고 저장해 둔 초안을 그대로 씁니다.
            if (result?.Provider != "po-sale")
            {
                if (result == null || result.Items.Count == 0)
                {   // 인식 결과가 없을 때만 Gemini로 읽습니다.
                    // Both the AI consent and the usage confirmation must pass before Gemini is
                    // called. Cancelling either one leaves the grid and the stored item unchanged.
                    if (!AiConsent.EnsureInteractive(this, _db, false)) return;
                    if (!AiUsagePolicy.Confirm(this, _db, 1, "")) return;
                    result = await GeminiScanService.ScanAsync(_db, picked.ImagePath, "sale");
                    // Stores the new result on the item with a scanned status, so the next open
                    // takes the stored-result route.
                    picked = picked with { PartnerName = result.PartnerName, Status = "스캔완료", ResultJson = JsonSerializer.Serialize(result) };
                    _db.SaveAutoScanItem(picked);
                }
            }
            // By this point result is non-null: a missing result either went through the scan
            // above or made the method return. The method also returns early when the draft cannot
            // be applied, which leaves _currentInboxScan unchanged.
            if (result.Provider == "po-sale") { if (!ApplyPoSaleDraft(result)) return; }
            else ApplyScanResult(result!);
            _currentInboxScan = picked;
            ShowSaleScanImage(picked.ImagePath, picked.PartnerName);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "수신사진 스캔 실패"); }
        finally { Cursor = Cursors.Default; }
    }

    internal Task LoadInboxScanForTestAsync() => LoadInboxScanAsync();   // 회귀 테스트 하니스 — 제품 코드는 쓰지 않습니다
    /// <summary>
    /// Adds the picked scan's rows below the existing ones, or above them when top is true. If the
    /// scan is already held as another sheet, that sheet is appended instead. The row count taken
    /// first is used both to find the new rows and to report how many were added.
    /// </summary>
    private async Task AppendInboxPickAsync(AutoScanItem picked, bool top)
    {
        var before = FilledRowCount();
        var pendingSheetIndex = _sheetScans.FindIndex(s => s?.Id == picked.Id);
        if (pendingSheetIndex >= 0 && pendingSheetIndex != _sheetIndex) AppendSheet(pendingSheetIndex);
        else
        {
            // A photo with no recognised item lines would add no rows, so it is read first and the
            // result saved. The same consent and usage checks as the Open path apply.
            if (InboxScanPickDialog.LinesOf(picked).Count == 0)     // 인식 전 사진: 품목 줄이 없으면 행이 못 붙으니 먼저 읽어 둠
            {
                if (!AiConsent.EnsureInteractive(this, _db, false) || !AiUsagePolicy.Confirm(this, _db, 1, "")) return;
                try
                {
                    var r = await GeminiScanService.ScanAsync(_db, picked.ImagePath, "sale");
                    picked = picked with { PartnerName = r.PartnerName, Status = "스캔완료", ResultJson = JsonSerializer.Serialize(r) };  // 저장해 두면 다음엔 기존 결과를 씀
                    _db.SaveAutoScanItem(picked);
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "수신사진 스캔 실패"); return; }
            }
            AppendInboxScan(picked);
        }
        if (top)   // 방금 붙인 행을 그리드 맨 위로
        {
            // The new rows are the slots from the old filled count up to the new one. For example,
            // 3 rows before and 7 after selects rows 3 to 6, which are then moved using
            // int.MinValue as the target position.
            var added = Enumerable.Range(before, Math.Max(0, FilledRowCount() - before)).Select(i => _parsed.Rows[i]).ToList();
            MoveOrderRows(added, int.MinValue);
        }
        UiHelpers.ShowToast(this, $"⊕ {(picked.PartnerName.Length > 0 ? picked.PartnerName : "수신 건")} {FilledRowCount() - before}행을 {(top ? "위에" : "아래에")} 붙였습니다 — 저장하면 그 건도 처리완료", UiHelpers.SaleColor, 8000);
    }
    /// <summary>
    /// Resets every piece of per-order state so the next order starts from the plain text box:
    /// draft sources, grid rows, edit and price tracking, duplicate and paste batches, corner
    /// hints, warnings, the current and merged inbox scans, and the photo panel.
    /// </summary>
    private void ClearOrder()
    {
        _backorder = null; _poSaleSource = null;
        _orderText.Clear(); _parsed.Rows.Clear(); _editedRows.Clear(); _manualPriceRows.Clear(); _pasteBatch.Clear(); _dupRows.Clear(); _pasteBatchSeq = 0; _lastCorner.Clear();
        _cornerSelector.SetCurrentSilently("");
        _cornerHints.Clear(); _corner?.Refresh();
        _offlineMockScan = false;
        _dupWarn.Visible = false; _newWarn.Visible = false; if (_legend != null) _legend.Visible = false;
        _parsed.Visible = false; _orderText.Visible = true;
        _totalLabel.Visible = false;
        _currentInboxScan = null;
        _mergedScans.Clear();
        ShowSaleScanImage(null, null);   // 사진 판도 비우고 접습니다
    }
    internal ScanImageViewer SaleViewerForTest => _saleViewer;   // 회귀 테스트 하니스 — 제품 코드는 쓰지 않습니다
    internal bool SaleImageVisibleForTest => _saleImageTop is { Visible: true };
    internal int SaleImageHeightForTest => _saleImageTop?.Height ?? 0;
    /// <summary>회귀 테스트 하니스 전용 — 사진 판부터 이 페이지까지의 컨트롤 배치와 버튼 줄을 한 줄로 적습니다.</summary>
    internal string LayoutDumpForTest()
    {
        var sb = new System.Text.StringBuilder();
        // Walks up the parent chain from the editor wrapper to this page. At each level it records
        // the control's height and every visible child, with child text cut to 8 characters.
        for (Control? c = _saleEditorWrap; c != null && c != this; c = c.Parent)
        {
            sb.Append($"[{c.GetType().Name} h{c.Height}: ");
            foreach (Control k in c.Controls) if (k.Visible) sb.Append($"{k.GetType().Name}{(k.Text.Length > 0 ? "'" + k.Text[..Math.Min(8, k.Text.Length)] + "'" : "")}={k.Height} ");
            sb.Append("] ");
        }
        if (_actionButtons != null)
        {
            sb.Append($"[buttons w{_actionButtons.Width}: ");
            foreach (Control k in _actionButtons.Controls) if (k.Visible) sb.Append($"{k.Text}={k.Width}+{k.Margin.Horizontal}@{k.Top} ");
            sb.Append(']');
        }
        return sb.ToString();
    }
    /// <summary>
    /// The height left for the grid is the wrapper's client height minus the photo panel and its
    /// 6-pixel gap, and the panel is subtracted only when it is visible.
    /// </summary>
    internal int SaleGridRoomForTest => (_saleEditorWrap?.ClientSize.Height ?? 0) - (_saleImageTop is { Visible: true } ? _saleImageTop.Height + 6 : 0);  // 가용공간 검증용
    /// <summary>
    /// Builds a two-column layout: the shared viewer fills the left, and an 80-pixel tool column
    /// sits on the right. The tools fill a 2×4 grid of 38×30 cells with seven buttons, and a last
    /// row absorbs the leftover height.
    /// </summary>
    private Control BuildSaleImagePanel()
    {
        var host = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); host.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80)); host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        host.Controls.Add(_saleViewer, 0, 0);
        var tools = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(4, 4, 0, 0), Margin = Padding.Empty };
        tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38)); tools.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38));
        for (int i = 0; i < 4; i++) tools.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        tools.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var zoomIn = CreateIconButton("\uE8A3", "확대 (마우스 휠 올리기)", true); zoomIn.Click += (_, _) => _saleViewer.ZoomIn();
        var zoomOut = CreateIconButton("\uE71F", "축소 (마우스 휠 내리기)", true); zoomOut.Click += (_, _) => _saleViewer.ZoomOut();
        var width = CreateIconButton("↔", "가로맞춤 — 세로로 긴 발주서·주문서를 가로 폭에 맞춰 크게", false); width.Click += (_, _) => _saleViewer.FitToWidth();
        var fit = CreateIconButton("\uE9A6", "전체맞춤 — 한눈에 봅니다", true); fit.Click += (_, _) => _saleViewer.FitToWindow();
        var pop = CreateIconButton("\uE8A7", "크게 보기 — 따로 창으로 띄워 옆에 두고 봅니다", true);
        // The pop-out window receives the current image, store name, path and rotation. It is used
        // only when an image is loaded.
        pop.Click += (_, _) => { if (_saleViewer.Image != null) ScanZoomForm.ShowOrUpdate(FindForm(), ref _saleZoomPopup, _saleViewer.Image, _selectedStore.Text, _saleImagePath, _saleViewer.Rotation, null, null, null, true); };
        var rot = CreateIconButton("\uE7AD", "회전 — 오른쪽으로 90° 돌려 봅니다", true); rot.Click += (_, _) => { if (_saleViewer.Image != null) _saleViewer.Rotation += 90; };
        var closeImage = CreateIconButton("\uE70E", "사진 접기 — 품목 표를 크게 봅니다([표 크게]와 같음)", true); closeImage.Click += (_, _) => SetSaleTableBig(true);
        tools.Controls.Add(zoomIn, 0, 0); tools.Controls.Add(zoomOut, 1, 0); tools.Controls.Add(width, 0, 1); tools.Controls.Add(fit, 1, 1); tools.Controls.Add(pop, 0, 2); tools.Controls.Add(rot, 1, 2); tools.Controls.Add(closeImage, 0, 3);
        host.Controls.Add(tools, 1, 0);
        return host;
    }
    /// <summary>
    /// Keeps the photo panel, splitter and "table big" button consistent. Losing the image always
    /// clears table-big mode. The panel and splitter show only when there is an image and table-big
    /// is off, while the button shows whenever there is an image.
    /// </summary>
    private void SetSaleImageVisible(bool visible)
    {
        _saleHasImage = visible;
        if (!visible) _saleTableBig = false;
        bool show = visible && !_saleTableBig;
        if (_saleImageTop != null) _saleImageTop.Visible = show;
        if (_saleSplitter != null) _saleSplitter.Visible = show;
        if (_tableBigButton != null) { _tableBigButton.Visible = visible; _tableBigButton.Text = _saleTableBig ? "같이 보기" : "표 크게"; }
        FitSaleImage();
    }
    internal Button TableBigButtonForTest => _tableBigButton;   // 회귀 테스트 하니스 — 제품 코드는 쓰지 않습니다
    /// <summary>
    /// _saleTableBig is set before calling SetSaleImageVisible so that call hides or shows the
    /// panel accordingly. The call clears it when there is no image, so it is reassigned afterwards
    /// and big mode sticks only when an image exists.
    /// </summary>
    private void SetSaleTableBig(bool big)
    {
        _saleTableBig = big;
        bool hadImage = _saleHasImage;
        SetSaleImageVisible(hadImage);
        _saleTableBig = big && hadImage;
        if (_tableBigButton != null) _tableBigButton.Text = _saleTableBig ? "같이 보기" : "표 크게";
        if (_saleTableBig && _parsed.Visible && _parsed.CanFocus) _parsed.Focus();
    }
    // 글꼴: Win11의 'Segoe Fluent Icons'가 없으면(Win10) 'Segoe MDL2 Assets'로 물러갑니다.
    private static Font SaleIconFont()
    {
        // The font is cached in a static field and built once. GDI+ substitutes another family
        // when the requested one is not installed, so a mismatched Name means the fallback icon
        // font is needed instead.
        if (_saleIconFont != null) return _saleIconFont;
        var f = new Font("Segoe Fluent Icons", 12f);
        if (!f.Name.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase)) { f.Dispose(); f = new Font("Segoe MDL2 Assets", 12f); }
        return _saleIconFont = f;
    }
    // 사진 판 높이: 표 자리(최대 170)를 남기고, 나머지를 원하는 높이까지 사진에 줍니다(최소 60).
    private void FitSaleImage()
    {
        // Does nothing while the panel is hidden or the wrapper has no room. That leaves the last
        // height in place until the next visible fit.
        if (_saleImageTop == null || !_saleImageTop.Visible || _saleEditorWrap == null) return;
        int avail = _saleEditorWrap.ClientSize.Height - 6;
        if (avail <= 0) return;
        // For example, a client height of 506 gives avail 500 and keeps 170 for the table, so a
        // wanted height of 400 is clamped to 330. With avail 100, the table keeps 50, but the
        // photo still gets its 60 minimum.
        int tableHeader = Math.Min(170, avail / 2);
        int want = Math.Max(60, Math.Min(_saleImageWanted, avail - tableHeader));
        if (_saleImageTop.Height != want) _saleImageTop.Height = want;
    }
    /// <summary>
    /// Reports true when the page is between 1 and 759 pixels tall.
    /// </summary>
    private bool ScreenIsShort() => Height > 0 && Height < 760;
    // 아래 큰 버튼 줄: 확인·경고 줄은 글이 있을 때만 펼치고, 글이 없으면 접습니다(모니터 세로 공간 확보).
    private void FitBottomBar()
    {
        if (_bottomBar == null || _bottomBar.RowStyles.Count < 3) return;
        // Each visible warning row takes 22 pixels out of a 44-pixel confirm row, down to a
        // 26-pixel floor. None visible gives 44 in total, one gives 26+22=48, and both give
        // 26+44=70.
        float warn = _dupWarn.Visible ? 22f : 0f, unknown = _newWarn.Visible ? 22f : 0f;
        float confirm = Math.Max(26f, 44f - warn - unknown);
        _bottomBar.RowStyles[0].Height = confirm;
        _bottomBar.RowStyles[1].Height = warn;
        _bottomBar.RowStyles[2].Height = unknown;
        _bottomBar.Height = (int)(confirm + warn + unknown);
    }
    /// <summary>
    /// 매출 입력 안 사진 뷰어 — 스캔 자료창과 같은 돋보기판(ScanImageViewer)에 사진을 띄웁니다.
    /// </summary>
    private void ShowSaleScanImage(string? path, string? partnerName)
    {
        _saleImagePath = path;
        // The viewer is cleared before any checks, so a missing, .txt or unreadable path never
        // leaves the previous photo on screen.
        _saleViewer.SetImage(null);
        if (_saleImageTop == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path) || path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) { SetSaleImageVisible(false); return; }
        try
        {
            var image = UiHelpers.LoadPreviewImage(path, 3200);
            if (image == null) { SetSaleImageVisible(false); return; }
            _saleViewer.Caption = Path.GetFileName(path);
            SetSaleImageVisible(true);
            _saleViewer.SetImage(image);
            // An open pop-out follows the new photo too. It is captioned with the partner name
            // when one is given, otherwise with the selected store.
            if (_saleZoomPopup is { IsDisposed: false })     // 팝업이 열려 있으면 그 창도 새 사진으로
                ScanZoomForm.ShowOrUpdate(FindForm(), ref _saleZoomPopup, _saleViewer.Image, !string.IsNullOrWhiteSpace(partnerName) ? partnerName : _selectedStore.Text, path, _saleViewer.Rotation, null, null, null, false);
        }
        catch (Exception) { SetSaleImageVisible(false); }
    }
    /// <summary>
    /// Shows the grid if needed and pads it to at least 12 rows. Focus then goes to the first row
    /// whose Name is blank.
    /// </summary>
    private void AddManualItem() { if (!_parsed.Visible) ShowParsedGrid(); while (_parsed.Rows.Count < 12) AddOneBlankRow(); foreach (DataGridViewRow row in _parsed.Rows) if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) { _parsed.CurrentCell = row.Cells["Name"]; _parsed.Focus(); return; } }
    /// <summary>
    /// New rows start with ProductId 0, and every row's No column is renumbered from 1.
    /// </summary>
    private int AddOneBlankRow() { int idx = _parsed.Rows.Add(); _parsed.Rows[idx].Cells["ProductId"].Value = 0; RenumberRows(); return idx; }
    private void ApplyRowDefaults(DataGridViewRow row)
    {
        // Rows without a name are left untouched. Named rows get quantity 1 and the default unit
        // only where those cells are blank.
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value))) return;
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Qty"].Value))) row.Cells["Qty"].Value = 1;
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Unit"].Value))) row.Cells["Unit"].Value = "개";
    }
    internal void LoadSampleForTest()
    {
        var products = _db.GetActiveProducts("");
        // Adds one existing product, or a fixed name when the product list is empty, plus one name
        // that is not in the list. The grid then holds both a known and an unknown item.
        AddParsedRow(products, products.FirstOrDefault()?.Name ?? "마늘", 2, 0, "", "", "");
        AddParsedRow(products, "신규테스트품목", 1, 0, "", "", "");
        ShowParsedGrid();
    }
    internal int SuggestVisibleCountForTest => _itemAutoComplete?.VisibleCountForTest ?? 0;
    internal bool NameImeReadyForTest => _itemAutoComplete?.NameImeReadyForTest ?? false;
    /// <summary>
    /// Test helper: ensures the grid has rows, starts editing row 0's Name cell and types the text
    /// with the caret at its end.
    /// </summary>
    internal void BeginTypeForTest(string text) { if (!_parsed.Visible) AddManualItem(); _parsed.CurrentCell = _parsed.Rows[0].Cells["Name"]; _parsed.BeginEdit(true); if (_parsed.EditingControl is TextBox tb) { tb.Text = text; tb.SelectionStart = text.Length; } }
    private void ShowParsedGrid()
    {
        _orderText.Visible = false; _parsed.Visible = true; _parsed.BringToFront(); _corner?.Refresh(); UpdateTotal();
    }
    // 금액: 셀에 적힌 금액이 있으면 그것을 쓰고, 없으면 단가×수량으로 계산합니다.
    private static decimal ShownAmount(DataGridViewRow row, decimal qty, decimal price)
    { decimal a = UiHelpers.DecimalFrom(row.Cells["Amount"].Value); return UiHelpers.NormalizeDecimal(a != 0m ? a : qty * price); }
    internal void RecalcRowForTest(int rowIndex, string? editedColumn = null) => RecalcRow(rowIndex, editedColumn);

    /// <summary>
    /// An out-of-range index is ignored. Editing ManualPurchaseCost only refreshes the
    /// recommendation. Editing Amount derives the unit price from the amount, keeping the old price
    /// when qty is 0. Any other edit sets the amount to qty × price, for example 3 × 1200 = 3600
    /// after normalisation.
    /// </summary>
    private void RecalcRow(int rowIndex, string? editedColumn = null)
    {
        if (rowIndex < 0 || rowIndex >= _parsed.Rows.Count) return;
        DataGridViewRow row = _parsed.Rows[rowIndex];
        if (editedColumn == "ManualPurchaseCost") { RefreshRecommendation(row); return; }
        decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        decimal price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        // Writes the parsed quantity back, so text or blank input becomes a decimal and blank
        // becomes 0.
        row.Cells["Qty"].Value = qty;
        // 금액을 고치면 금액을 기준으로 단가가 따라갑니다.
        if (editedColumn == "Amount")
        {
            decimal shownAmount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            row.Cells["Amount"].Value = shownAmount;
            row.Cells["UnitPrice"].Value = qty != 0m ? UiHelpers.UnitPriceFromAmount(shownAmount, qty) : price;
        }
        else { row.Cells["UnitPrice"].Value = price; row.Cells["Amount"].Value = UiHelpers.NormalizeDecimal(qty * price); }
        RefreshRecommendation(row);
    }
    /// <summary>
    /// A blank name clears the value, tag, colours and tooltip. Otherwise it asks the pricing
    /// service for a recommendation and applies any manual cost entered on this row. The result is
    /// kept in the cell's Tag so OnRecommendDisplayChanged can redraw the text without recomputing
    /// it.
    /// </summary>
    private void RefreshRecommendation(DataGridViewRow row)
    {
        DataGridViewCell cell = row.Cells["RecommendedSalePrice"];
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        if (name.Length == 0) { cell.Value = null; cell.Tag = null; cell.Style.BackColor = Color.Empty; cell.Style.ForeColor = Color.Empty; cell.Style.SelectionBackColor = Color.Empty; cell.Style.SelectionForeColor = Color.Empty; cell.ToolTipText = ""; MarkPriceCell(row); return; }
        long productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        // Rows the user has edited pass 0 as the first product id, so the lookup does not reuse
        // the grid's stored product link there. The id is still passed in the later argument.
        MarginRecommendation result = _pricing.Recommend(_selectedStoreId, _editedRows.Contains(row) ? 0 : productId, name,
            Convert.ToString(row.Cells["Spec"].Value) ?? "", Convert.ToString(row.Cells["Grade"].Value) ?? "",
            Convert.ToString(row.Cells["Unit"].Value) ?? "", UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value), productId, Convert.ToString(row.Cells["Origin"].Value) ?? "");
        result = SaleManualCost.Apply(result, row, _pricing);   // 이 행에 직접 입력한 매입 원가를 반영
        cell.Tag = result;
        // 추천가가 없고 직접 입력 원가도 아니면 칸을 비웁니다.
        cell.Value = result.RecommendedPrice > 0m || result.CostSource == "이 매출의 직접 입력 원가" ? RecommendDisplay.Text(result, _recommendParts) : null;
        Color back = MarginPricingService.RateBackColor(result.ActualRate, result.MinimumRate, result.TargetRate);
        Color fore = MarginPricingService.RateForeColor(result.ActualRate, result.MinimumRate, result.TargetRate);
        cell.Style.BackColor = cell.Style.SelectionBackColor = back; cell.Style.ForeColor = cell.Style.SelectionForeColor = fore; cell.ToolTipText = MarginPricingService.Tooltip(result);
        MarkPriceCell(row);
    }
    private void OnRecommendDisplayChanged(RecommendParts parts)
    {
        // Saves the new display parts and reformats the column. Every row whose Tag holds a
        // recommendation has its text rebuilt from that stored result.
        if (IsDisposed || _parsed.IsDisposed) return;       // 폐기된 뒤 늦게 도착한 알림은 무시
        _recommendParts = parts;
        RecommendDisplay.ApplyColumn(_parsed, _parsed.Columns["RecommendedSalePrice"], parts, true);
        foreach (DataGridViewRow row in _parsed.Rows)
        {
            DataGridViewCell cell = row.Cells["RecommendedSalePrice"];
            if (cell.Tag is MarginRecommendation m)
                cell.Value = m.RecommendedPrice > 0m || m.CostSource == "이 매출의 직접 입력 원가" ? RecommendDisplay.Text(m, parts) : null;
        }
    }
    // 단가 칸: 원가보다 낮게 팔면 경고색과 툴팁, 단가가 없으면 옅은 주의색을 깝니다.
    private void MarkPriceCell(DataGridViewRow row)
    {
        DataGridViewCell c = row.Cells["UnitPrice"];
        decimal price = UiHelpers.DecimalFrom(c.Value);
        // The warning comes from the stored recommendation, the current unit price and the
        // quantity. An empty string means the price is not below cost.
        string warn = MarginPricingService.BelowCostWarning(row.Cells["RecommendedSalePrice"].Tag as MarginRecommendation, price, UiHelpers.DecimalFrom(row.Cells["Qty"].Value), false);
        bool below = warn.Length > 0;
        // Below-cost takes precedence over the pale colour used for a zero or negative price.
        c.Style.BackColor = below ? MarginPricingService.BelowCostBack : price <= 0 ? LowConfidence : Color.Empty;
        // 선택 행·선택 셀도 같은 색 — 안 그러면 포커스가 있는 행에서 경고색이 선택 색에 덮입니다.
        c.Style.SelectionBackColor = below ? MarginPricingService.BelowCostSelectionBack : Color.Empty;
        c.Style.ForeColor = c.Style.SelectionForeColor = below ? MarginPricingService.BelowCostFore : Color.Empty;
        c.ToolTipText = warn;
    }
    /// <summary>
    /// The grid's new-row placeholder is skipped. Every other row is recomputed.
    /// </summary>
    private void RefreshAllRecommendations() { foreach (DataGridViewRow row in _parsed.Rows) if (!row.IsNewRow) RefreshRecommendation(row); }
    private void RenumberRows() { for (int i = 0; i < _parsed.Rows.Count; i++) _parsed.Rows[i].Cells["No"].Value = i + 1; }
    /// <summary>
    /// Sums the Amount cell of every row, including rows without a name.
    /// </summary>
    private decimal CurrentTotal() { decimal sum = 0m; foreach (DataGridViewRow row in _parsed.Rows) sum += UiHelpers.DecimalFrom(row.Cells["Amount"].Value); return sum; }
    // 총금액 = 지금 화면의 모든 줄 합계
    private void UpdateTotal()
    {
        _totalLabel.Text = "총금액: " + UiHelpers.Money(CurrentTotal()) + "원";
        _totalLabel.Visible = _parsed.Visible;
        // 경고 줄은 글이 있을 때만 보입니다.
        _dupWarn.Visible = _parsed.Visible && _dupWarn.Text.Length > 0;
        _newWarn.Visible = _parsed.Visible && _newWarn.Text.Length > 0;
        if (_legend != null) _legend.Visible = _parsed.Visible;   // 표가 보일 때만
    }
}
