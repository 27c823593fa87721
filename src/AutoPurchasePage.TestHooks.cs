/*
 * Adds keyboard shortcuts, internal test accessors and a one-time splitter layout to this page.
 * ProcessCmdKey returns true for each key it consumes and otherwise hands the key to the base
 * handler. The ...ForTest members read private fields and controls, or call private handlers
 * directly, so tests can drive the page without real input. OnLoad and OnSizeChanged both call
 * ScheduleSplitInit, which lays out the splitters once, deferred through BeginInvoke, after the
 * handle exists and the width reaches 600.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Returning true stops further processing of the key; every branch that does not handle the
    /// key falls through to base.ProcessCmdKey so child controls still receive it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        switch (keyData)
        {
            case Keys.F2: PickPartner(); return true;
            case Keys.F3: CreatePartner(); return true;
            case Keys.F5: SaveCurrent(); return true;
            case Keys.F8: GoToIssue(forward: true); return true;   // 다음 문제 칸
            case Keys.Shift | Keys.F8: GoToIssue(forward: false); return true;  // 이전 문제 칸
            case Keys.F11: OpenStockAdjust(_items.CurrentRow); return true;
            case Keys.Control | Keys.V:
                // The child control under the message's window handle is passed to the paste
                // handler; when it reports false, normal Ctrl+V paste proceeds through the base
                // handler.
                if (HandlePasteKey(Control.FromChildHandle(msg.HWnd), SafeClipboard())) return true;
                return base.ProcessCmdKey(ref msg, keyData);
            case Keys.Control | Keys.PageDown: SelectAdjacentScan(+1); return true;   // 목록 이동 단축키
            case Keys.Control | Keys.PageUp: SelectAdjacentScan(-1); return true;
            case Keys.Control | Keys.Add:
            case Keys.Control | Keys.Oemplus:
            // Shift+Oemplus is also accepted because on many layouts "+" shares a key with "=" and
            // needs Shift.
            case Keys.Control | Keys.Shift | Keys.Oemplus:
                // Zoom and fit keys act only while the image viewer is visible; otherwise they
                // pass on unchanged.
                if (_viewer.Visible) { _viewer.ZoomIn(); return true; }    // 스캔 이미지 크게(Ctrl+0 맞춤)
                return base.ProcessCmdKey(ref msg, keyData);
            case Keys.Control | Keys.Subtract:
            case Keys.Control | Keys.OemMinus:
                if (_viewer.Visible) { _viewer.ZoomOut(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            case Keys.Control | Keys.D0:
            case Keys.Control | Keys.NumPad0:
                if (_viewer.Visible) { _viewer.FitToWindow(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            default:
                return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    internal void ClearPasteAndRowsForTest() => ClearPasteAndRows();

    internal void SetPartnerForTest(string name)
    {
        // Matches the exact name, takes the first match if names repeat, and does nothing when no
        // supplier matches.
        var p = _supplierCache.FirstOrDefault(x => x.Name == name);
        if (p is not null) SelectSupplier(p);
    }

    internal string PartnerTextForTest => _partner.Text;

    internal long SelectedSupplierIdForTest => _selectedSupplierId;

    internal void ClearPartnerForTest() => ClearSupplier();

    /// <summary>
    /// Counts only Button children, so any labels or other controls in the match row are ignored.
    /// </summary>
    internal int PartnerMatchCountForTest =>
        _partnerMatchRow.Controls.Cast<Control>().Count(x => x is Button);

    /// <summary>
    /// The index counts buttons only; ElementAt throws when the index is out of range.
    /// </summary>
    internal void ClickPartnerMatchForTest(int index) =>
        (_partnerMatchRow.Controls.Cast<Control>().Where(x => x is Button).ElementAt(index) as Button)?.PerformClick();

    internal bool SaveManualForTest() => SaveAsPurchase();

    internal void LoadScanForTest(long scanId)
    {
        // Searches only "purchase" scans dated from yesterday through tomorrow; a scan outside
        // that window is silently not loaded.
        var scan = _db.GetAutoScanItems("purchase", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1))
            .FirstOrDefault(x => x.Id == scanId);
        if (scan is not null)
        {
            // _current is assigned before loading so both following calls see the same scan.
            _current = scan;
            LoadItems(scan);
            UpdateXdocReconcile(scan);
        }
    }

    internal int AllRowCountForTest => _items.Rows.Count;

    internal int MergedCountForTest => _merged.Count;

    internal void SaveCurrentForTest() => SaveCurrent();
    internal int PendingSheetCountForTest => _pendingSheets.Count;   // 분리 장부 남은 분
    /// <summary>
    /// Yields 0 when no node is selected or the node's Tag is not a scan item.
    /// </summary>
    internal long SelectedScanIdForTest => (_tree.SelectedNode?.Tag as AutoScanItem)?.Id ?? 0;
    internal int TreeSelectLoadsForTest { get; private set; }
    internal string TreeTopForTest => _tree.TopNode?.Text ?? "";                // 스크롤 자리
    internal string CheckBannerForTest => _checkBanner.Visible ? _checkBanner.Text : "";   // 교차 점검 경고 배지

    internal int SheetIndexForTest => _sheetIndex;

    internal string SheetBannerForTest => _sheetBanner.Visible ? _sheetBanner.Text : "";

    internal string ItemCellForTest(int rowIndex, string column) =>
        Convert.ToString(_items.Rows[rowIndex].Cells[column].Value) ?? "";

    internal bool OfflineFlagForTest => _scanIsOffline;                  // 이 전표가 폰에서 들어온 것인가
    internal bool OfflineBannerShownForTest => _offlineBanner.Visible;   // 폰에서 들어온 전표 배너

    /// <summary>
    /// Prefers the untruncated text when one is stored; otherwise falls back to what the label
    /// shows.
    /// </summary>
    internal string TotalTextForTest => _totalFull?.Length > 0 ? _totalFull! : _total.Text;        // 잘리지 않은 전체 사유
    internal ScanChecks.TotalVerdict TotalVerdictForTest => _lastTotalVerdict;
    /// <summary>
    /// Same fallback as the total: stored full text first, else the chip texts joined by spaces.
    /// </summary>
    internal string ReviewStripTextForTest => _reviewFullText?.Length > 0 ? _reviewFullText!
        : string.Join(" ", _reviewItems.Controls.Cast<Control>().Select(c => c.Text));             // 전표 문제 사유 전체
    internal string ReviewStripShownForTest => string.Join(" ", _reviewItems.Controls.Cast<Control>().Select(c => c.Text));  // 칩 줄에 보이는 그대로
    internal string GoToIssueForTest(bool forward)
    {
        GoToIssue(forward);
        return CurrentCellForTest;
    }
    internal void SetCurrentCellForTest(int rowIndex, string column) =>
        SetCurrentCell(_items.Rows[rowIndex], column);

    internal string ExplainTextForTest => _explain.Text;

    internal void EditCellForTest(int rowIndex, string column, object? value)
    {
        var cell = _items.Rows[rowIndex].Cells[column];
        // The prior value is kept so OnCellEdited gets both a changed flag, computed by
        // SameCellValue, and the old value, as for a user edit.
        var before = cell.Value;
        cell.Value = value;
        OnCellEdited(rowIndex, cell.ColumnIndex, !SameCellValue(before, value), before);
    }
    internal bool RawVisibleForTest(int rowIndex) => RawVisibleFor(_items.Rows[rowIndex]);
    internal string RawDisplayForTest(int rowIndex) => Convert.ToString(_items.Rows[rowIndex].Cells["Raw"].FormattedValue) ?? "";
    internal ScanImageViewer ViewerForTest => _viewer;
    internal void ClickImageForTest(PointF norm) => OnImageClicked(norm);
    internal void RotateForTest(int degrees) => RotateImage(degrees);
    internal int RotationForTest => _rotation;
    internal string PartnerHintForTest => _partnerHint.Text;
    internal long FindNextPendingIdForTest(long id) => FindNextPendingId(id);
    internal void KeyForTest(Keys keys)
    {
        // The default Message has a zero window handle, and that zero handle is what the Ctrl+V
        // branch passes to Control.FromChildHandle.
        var m = new Message();
        ProcessCmdKey(ref m, keys);
    }
    internal bool OpenNextAfterSaveForTest => _openNextAfterSave.Checked;
    internal void SetOpenNextAfterSaveForTest(bool on) => _openNextAfterSave.Checked = on;
    internal SplitContainer? ImageSplitForTest => _imageSplit;
    internal DataGridView ItemsGridForTest => _items;
    internal List<string> SortedConfidenceForTest()
    {
        // Sorts the live grid in place, so row order stays changed after the call.
        _items.Sort(_items.Columns["Confidence"]!, System.ComponentModel.ListSortDirection.Descending);
        return _items.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells["Confidence"].FormattedValue) ?? "").ToList();
    }

    // F5와 같은 경로
    private void SaveManual() => SaveCurrent();

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Width or handle may not be ready yet; ScheduleSplitInit's guard makes repeated calls
        // harmless.
        ScheduleSplitInit();
    }

    // 창 시작 크기가 작으면 OnLoad 시점에 분할을 건너뛰므로, 너비가 충분해지면 여기서 적용한다.
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        ScheduleSplitInit();
    }

    void ScheduleSplitInit()
    {
        // _splitReady is set before posting, so the layout is scheduled at most once even when
        // size events arrive in bursts.
        if (_splitReady || !IsHandleCreated || Width < 600) return;
        _splitReady = true;
        BeginInvoke(() =>
        {
            var outerSplit = _outerSplit;
            if (outerSplit is not null)
            {
                outerSplit.Panel1Collapsed = false;
                var min1 = outerSplit.LogicalToDeviceUnits(TreeMinWidth);
                // With a saved width the current distance is kept but raised to the scaled
                // minimum; without one a default of 190 (compact) or 250 logical units is used,
                // and Panel2 keeps at least 340 logical units.
                var saved = SplitStore.HasSaved("AutoPurchase.tree")
                    ? Math.Max(outerSplit.SplitterDistance, min1)              // 저장분은 최소 폭 아래로 되감지 않는다
                    : outerSplit.LogicalToDeviceUnits(ScreenMode.IsCompact ? 190 : 250);
                SetPanel1Width(outerSplit, saved, min1, outerSplit.LogicalToDeviceUnits(340));
            }
            var innerSplit = _innerSplit;
            // This block and the next are mutually exclusive: this one runs only when a saved
            // value exists and only widens Panel2 if it has shrunk below 150 scaled units.
            if (innerSplit is not null && SplitStore.HasSaved("AutoPurchase.recent")
                && !innerSplit.Panel2Collapsed && innerSplit.Width > 600)
            {
                var c = innerSplit;
                if (c.Panel2.Width < c.LogicalToDeviceUnits(150))
                    SetPanel1Width(c, c.Width - (ScreenMode.IsCompact ? 300 : Math.Max(296, (_recent?.PreferredInlineWidth ?? 290) + 6)), 360, 150);
            }
            if (innerSplit is not null && !SplitStore.HasSaved("AutoPurchase.recent"))    // 첫 실행만 — 사용자 끌기는 저장값보다 우선
            {
                var c = innerSplit;
                // Example: PreferredInlineWidth 320 gives max(296, 326) = 326; a missing _recent
                // gives 296.
                var right = ScreenMode.IsCompact ? 300 : Math.Max(296, (_recent?.PreferredInlineWidth ?? 290) + 6);   // 동향 창이 최소로 필요한 폭
                SetPanel1Width(c, c.Width - right, 360, 150);
            }
        });
    }

    // 최소 폭을 잠시 풀고 거리를 맞춘 뒤 다시 건다 — 폭이 모자라면 손대지 않는다.
    private static void SetPanel1Width(SplitContainer? sc, int panel1, int min1, int min2)
    {
        if (sc is null) return;
        try
        {
            // Both minimums are cleared first so the new distance is not rejected by the old
            // limits, then restored after it is set.
            sc.Panel1MinSize = 0; sc.Panel2MinSize = 0;
            var total = sc.Width;
            // Example: width 1000, splitter 4, minimums 360 and 150 gives a threshold of 518, so
            // the layout proceeds.
            if (total <= min1 + min2 + sc.SplitterWidth + 4) return;
            // Continuing: a requested 704 is capped at 1000 − 150 − 4 = 846 and raised to at least
            // 360, so 704 is kept.
            var dist = Math.Max(min1, Math.Min(panel1, total - min2 - sc.SplitterWidth));
            sc.SplitterDistance = dist;
            sc.Panel1MinSize = min1; sc.Panel2MinSize = min2;
        }
        catch (InvalidOperationException) { }   // 레이아웃 중 크기 재계산 실패
        catch (ArgumentException) { }           // 잘못된 SplitterDistance
    }
}
