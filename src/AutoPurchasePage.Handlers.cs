/*
 * Holds the WinForms event handlers of the purchase page, plus small grid helpers and two nested
 * types. Most handlers only forward to page methods defined elsewhere in the partial class. A few
 * do their own work: they keep the checked-scan id set in step with the tree, propagate a
 * cluster's checkbox to its children, ignore selection changes while _keepingTreeView is set, and
 * release popups, timers and tooltips when the page is disposed. The grid helpers read and write
 * cells by column name and finish by refreshing commission, colour and the total.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace JalvaTec;

/// <summary>
/// 来单 + 拍照/扫描件识别合并成一个签：左侧一棵树放全部来单，选中图片显示图片，
/// 选中簇显示粘贴文本 + 可编辑明细，复选框选中后按钮一键移入废纸桶。
/// </summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// The dialog is shown modally over the page, and the using declaration disposes it once
    /// ShowDialog returns; OnAiPrompt does exactly the same.
    /// </summary>
    private void MenuAiPrompt(object? a, EventArgs b)
    {
        using var dlg = new AiPromptDialog(_db);
        dlg.ShowDialog(this);
    }
    private void MenuRecTimes(object? a, EventArgs b) => OpenRecognitionLinks();
    private void MenuFreeAi(object? a, EventArgs b) => OpenFreeAiRead();

    private void OnClearPaste(object? a, EventArgs b) => ClearPasteAndRows();
    /// <summary>
    /// Clearing everything and clearing the paste run the same routine.
    /// </summary>
    private void OnClearAll(object? a, EventArgs b) => ClearPasteAndRows();
    private void OnWireScanDrop(object? a, EventArgs b) => WireScanDrop();
    private void OnImportPdaBackground(object? a, EventArgs b) => ImportPosPdaInBackground();
    private void OnApplyPasted(object? a, EventArgs b) => ApplyPastedText();
    private void OnOpenPdfBundles(object? a, EventArgs b) => OpenPdfBundles(null);
    private void OnImportPdaNow(object? a, EventArgs b) => ImportPosPdaNow();

    private void OnTreeVisibleChanged(object? s, EventArgs e) => InitImageSplit();

    private void OnViewerVisibleChanged(object? s, EventArgs e) => InitImageSplit();

    private void OnTreeSelect(object? s, TreeViewEventArgs e)
    {
        // While _keepingTreeView is true, selection events are dropped, so code that sets the flag
        // can move the selection without running the selection logic.
        if (!_keepingTreeView) OnTreeSelect(e.Node);
    }

    private void OnAiPrompt(object? a, EventArgs b)
    {
        using var dlg = new AiPromptDialog(_db);
        dlg.ShowDialog(this);
    }

    private void OnFreeAi(object? a, EventArgs b) => OpenFreeAiRead();

    private void OnStop(object? a, EventArgs b)
    {
        // This only raises the flag; the running work has to poll it, and nothing here clears it.
        _stopRequested = true;   // 识别/导入任务收这个信号停下
    }

    private void OnAddFiles(object? a, EventArgs b) => AssignPartnerToCurrent();
    private void OnRunScan(object? a, EventArgs b) => OfferPair();
    private void OnHelpVideo(object? a, EventArgs b) => HelpVideoForm.Open(this);
    private void OnNodeCheckChanged(object? s, TreeViewEventArgs e)
    {
        // Scan nodes are tracked by Id in _checkedScanIds, so a checked scan stays recorded even
        // when its TreeNode is rebuilt.
        if (e.Node is null) return;
        if (e.Node.Tag is AutoScanItem scan)
        {
            // 单据节点：逐文件复选
            if (e.Node.Checked) _checkedScanIds.Add(scan.Id);
            else _checkedScanIds.Remove(scan.Id);
        }
        else if (e.Action != TreeViewAction.Unknown)
        {
            // 簇节点：复选联动它底下的全部子节点
            foreach (System.Windows.Forms.TreeNode child in e.Node.Nodes) child.Checked = e.Node.Checked;
        }
        // Runs after every check change, so the trash button always reflects the current state of
        // the set.
        UpdateTrashButton();
    }

    private void OnCropImage(object? a, EventArgs b) => CropCurrentImage();
    private void OnMoveToCard(object? a, EventArgs b) => MoveCurrentToCard();
    private void OnDeleteCurrent(object? a, EventArgs b) => DeleteCurrent();
    private void OnTrashChecked(object? a, EventArgs b) => TrashChecked();
    private void OnTrashCheckedMenu(object? a, EventArgs b) => TrashChecked();

    private void OnNodeMouseClick(object? s, TreeNodeMouseClickEventArgs e)
    {
        // WinForms does not select a node on right-click, so it is selected here and the context
        // menu then acts on the clicked node.
        if (e.Button == System.Windows.Forms.MouseButtons.Right) _tree.SelectedNode = e.Node;
    }

    private void ToggleScanView(object? sender, EventArgs e)
        => SetScanView(_scanView == ScanView.Photo ? default : ScanView.Photo);

    private void OnImageFit(object? a, EventArgs b) => _viewer.FitToWidth(null);
    private void OnImageFitAll(object? a, EventArgs b) => _viewer.FitToWindow();
    private void OnImageRotate(object? a, EventArgs b) => RotateImage(90);
    private void OnImageBox(object? a, EventArgs b) => ToggleBoxHighlight();
    /// <summary>
    /// The page index wraps: with _pageCount 3, index 2 goes to 0; with _pageCount 0 the test 1
    /// &gt;= 0 also gives 0.
    /// </summary>
    private void OnImageNextPage(object? a, EventArgs b) => ShowScanPage((_pageIndex + 1 >= _pageCount) ? 0 : _pageIndex + 1);
    private void OnImagePair(object? a, EventArgs b) => OfferPair();
    private void OnGoToIssue(object? a, EventArgs b) => GoToIssue(true);

    private void OnImageZoomOut(object? a, EventArgs b) => _viewer.ZoomOut();

    private void OnImageZoomIn(object? a, EventArgs b) => _viewer.ZoomIn();

    private void OnScanViewMenuToggle(object? a, EventArgs b)
    {
        // 「查看模式」项：表格视图开关。
        SetScanView(_scanView == ScanView.Table ? default : ScanView.Table);
    }

    private void OnOpenNextChanged(object? a, EventArgs b)
        => _db.SaveSetting(OpenNextSettingKey, _openNextAfterSave.Checked ? "1" : "0");

    private void OnLegendToggle(object? a, EventArgs b) => UpdateLegendMode();

    private void OnGridCurrentCellChanged(object? s, EventArgs e)
    {
        // The panel is synced first, then blank rows are ensured, and only then are the
        // explanation and highlight refreshed for the new cell.
        SyncRecentPanelToCurrentRow();
        EnsureTrailingBlankRows();
        UpdateExplain();
        UpdateHighlight();
    }

    private void OnGridCurrentCellChangedHighlightOnly(object? s, DataGridViewCellEventArgs e)
        => SyncRecentPanelToCurrentRow();

    private void OnPageDispose(object? s, EventArgs e)
    {
        _recent?.CloseFloat();
        // The field is copied to a local so the null and IsDisposed checks and the Dispose call
        // all act on the same window.
        var zoom = _zoomPopup;
        if (zoom is not null && !zoom.IsDisposed) zoom.Dispose();   // 非模态放大窗随页销毁
    }

    private void OnAddBlankRow(object? a, EventArgs b) => AddManualItem();
    private void OnMergeScan(object? a, EventArgs b) => MergeOtherScans();
    private void OnSaveCurrent(object? a, EventArgs b) => SaveCurrent();
    private void OnSaveWithPayment(object? a, EventArgs b) => SaveWithPayment();
    private void OnDeletePurchase(object? a, EventArgs b) => DeleteCurrent();
    /// <summary>
    /// It is async void because event handlers must return void; the await keeps the retry on the
    /// UI context.
    /// </summary>
    private async void OnRetryFailed(object? a, EventArgs b) => await RetryFailedAsync();
    private void OnToggleClosed(object? a, EventArgs b) => ApplyClosedState();
    private void OnStatusClick(object? a, EventArgs b) => ResetStatusLine();

    private void OnPageDisposed(object? s, EventArgs e)
    {
        // Runs on Disposed, separately from OnPageDispose, and releases the timer and the three
        // tooltips.
        _statusTimer.Dispose();
        _statusTip.Dispose();
        _totalTip.Dispose();
        _stripTip.Dispose();
    }


    // ========= 表格操作 =========

    private System.Collections.Generic.List<ItemSuggest.Cand> AllowedCands() => _cands;

    // 取第 r 行的产品 Id；编辑过的行返回 -1
    private long RowPid(int r) => _editedRows.Contains(_items.Rows[r]) ? -1
        : Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[r].Cells["ProductId"].Value));

    private bool TryApplySuggest(int r, long productId)
    {
        // It returns false without touching the row when the product is not among the current
        // candidates in _cands.
        var c = _cands.FirstOrDefault(x => x.ProductId == productId);
        if (c is null) return false;
        OnPickItemCand(r, c);
        return true;
    }

    // 行算价后统一回写 Amount、刷提成、刷着色、合计
    private void CommitRowPrice(int r)
    {
        var row = _items.Rows[r];
        // Amount is rebuilt from the Qty and UnitPrice cells, with 0m as the third argument,
        // before commission, colour and total are refreshed.
        row.Cells["Amount"].Value = PurchaseMath.LineAmount(
            UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
            UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value), 0m);
        RefreshCommissionRow(row);
        RecolorRow(row);
        UpdateTotal();
    }

    /// <summary>条码枪开关：借用采购页的开关（"purchase"）。</summary>
    private bool BarcodeModeOn() => GridBarcodeScan.PosModeFor(_db, "purchase", false);

    // 按条码找启用产品的 Id，没有 0
    private long ProductIdByCode(string code) =>
        _productById.Values.FirstOrDefault(p => p.IsActive && p.Code == code)?.Id ?? 0L;

    // 条码只补空的单元格值
    private void FillScanBarcode(int r, string code)
    {
        var cell = _items.Rows[r].Cells["Barcode"];
        // An existing non-blank barcode is kept, and only an empty or whitespace cell takes the
        // scanned code.
        if (string.IsNullOrWhiteSpace(Convert.ToString(cell.Value))) cell.Value = code;
    }

    /// <summary>返回第一个品名为空的行下标；没有就新建一行。</summary>
    private int FocusNextEmptyItemRow()
    {
        // The grid's new-row placeholder is skipped, and Take(1) yields the first blank Name row
        // in grid order, if there is one.
        var blanks = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value))).Take(1).ToList();
        // When no blank row exists, AddOneBlankRow supplies the index of a newly added row.
        return blanks.Count > 0 ? blanks[0].Index : AddOneBlankRow();
    }

    // 来单人 | 日期 | 粘贴文本 拼成的当前状态键
    private string SnapshotKey() => $"{_partner.Text}|{_date.Value:yyyy-MM-dd}|{_pasteText.Text}";

    // 不横向滚动、不可折叠的平铺树
    private sealed class FlatListTree : TreeView
    {
        private const int TVS_NOHSCROLL = 0x8000;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                // The style bit is ORed into CreateParams so the native tree is created without a
                // horizontal scrollbar.
                cp.Style |= TVS_NOHSCROLL;
                return cp;
            }
        }

        protected override void OnBeforeCollapse(TreeViewCancelEventArgs e)
        {
            // Every collapse is cancelled, so all nodes stay expanded and the tree reads as a flat
            // list.
            e.Cancel = true;
            base.OnBeforeCollapse(e);
        }
    }

    /// <summary>
    /// Pairs an issue kind with the grid row and column name it points to, plus the tip text to
    /// show.
    /// </summary>
    private sealed record Issue(IssueKind Kind, DataGridViewRow Row, string Column, string Tip);
}
