/*
 * Builds the colour legend and the totals line, explains the current grid cell, shows a timed
 * status message, places the image/grid splitter once, and saves the reviewed table as a purchase,
 * optionally with a payment. SetTotalText feeds UpdateLegendMode, which decides from measured
 * widths whether the legend labels and the total text use their short forms. SaveWithPayment runs
 * SaveCurrent and then reads _lastSavedTxId to attach the payment to the one purchase just saved.
 * MergeOtherScans appends other unsaved scans through AppendScanLines and adds them to _merged, so
 * SaveCurrent later marks every merged scan as saved along with the current one.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace JalvaTec;

/// <summary>자동 매입 — 직원이 사진만 찍으면 앱이 읽고, 직원은 확인만 한다.
/// 한 화면에서 가져오기·AI 스캔·편집·저장까지(엑셀 판독 화면 방식).
/// 원칙: 숫자를 추측해서 고치는 기능은 넣지 않는다 — 품목만 연결하고, 값은 AI 결과 그대로.</summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

    /// <summary>합계 칸의 글·범례 접힘을 실제 배치 폭으로 함께 맞춘다(UpdateLegendMode가 판정).</summary>
    private void SetTotalText(string full, string shortText, System.Drawing.Color color)
    {
        // Both forms are kept so that UpdateLegendMode can choose again whenever the row width
        // changes, not only when the total changes.
        _totalFull = full;
        _totalShort = shortText;
        _total.Text = full;
        _total.ForeColor = color;
        UpdateLegendMode();
    }

    /// <summary>저장·합치기 같은 외부 실행의 결과 — 색으로 알리고 잠시 남겨 둔 뒤 지운다.
    /// 안내선(_explain)은 그대로 지킨다.</summary>
    private void ShowStatus(string text, Color color)
    {
        // Stopping before starting restarts the countdown, so a new message gets its full display
        // time instead of being cleared by an earlier tick.
        _statusTimer.Stop();
        _statusLine.Text = text;
        _statusLine.ForeColor = color;
        _statusLine.Font = StripBoldFont;
        _statusTip.SetToolTip(_statusLine, text);
        _statusTimer.Start();
    }

    /// <summary>타이머가 치운 뒤엔 결과 칸도 비운다(저장·합치기 뒤 아무 칸도 누르기 전 — 39차).</summary>
    private void ResetStatusLine()
    {
        // Undoes everything ShowStatus set: the text, colour, bold font and tooltip all return to
        // their idle state.
        _statusTimer.Stop();
        _statusLine.Text = "";
        _statusLine.ForeColor = UiTheme.TextFaint;
        _statusLine.Font = StripFont;
        _statusTip.SetToolTip(_statusLine, "");
    }

    /// <summary>그림(위) ⇄ 표(아래) 칸막이를 한 번만 놓는다.
    /// SplitterDistance는 그것을 담는 칸이 그려지기 전엔 컨트롤 범위를 벗어나 던져진다 —
    /// 핸들이 만들어지고 높이가 충분할 때만 놓는다.</summary>
    private void InitImageSplit()
    {
        // Runs only once, and only after the container has a handle and is at least 220 px tall;
        // earlier calls simply return and can try again later.
        if (_imageSplitReady || _imageSplit is not { IsHandleCreated: true } sc || sc.Height < 220) return;
        // The flag is set before queuing the work, so repeated calls before the queued delegate
        // runs do not queue it again.
        _imageSplitReady = true;
        BeginInvoke(() =>
        {
            // 저장된 칸막이가 없으면 그림에 높이의 45%를 주되 표에 230px는 남긴다.
            int image = SplitStore.HasSaved("AutoPurchase.image") ? sc.SplitterDistance : Math.Max(120, Math.Min((int)(sc.Height * 0.45), sc.Height - 230));
            // Example with no saved position: height 600 gives 270 (45%) against 370 (600 − 230),
            // so 270 is used; height 300 gives min(135, 70) = 70, which the Math.Max raises to
            // 120.
            SetPanel1Height(sc, image, 120, 150);
        });
    }

    private void SaveCurrent()
    {
        if (!ConfirmOverPhoneFix()) return;
        bool hadCurrent = _current is not null;
        // The next pending id is looked up now because _current is cleared after saving.
        long nextId = hadCurrent ? FindNextPendingId(_current!.Id) : 0;
        // The count and amount are taken before saving because the rows may be cleared below; they
        // feed only the status message.
        int items = _items.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0 && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) != 0);
        decimal amount = _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0 && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) != 0)
                                   .Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
        // If the purchase save fails, no scan is marked saved and the table is left as it is.
        if (!SaveAsPurchase()) return;
        var partnerName = _partner.Text.Trim();
        string bundleNote = FinishPdfBundleAfterSave(partnerName);
        // The merged scans and the current scan are each stored with the typed partner name and
        // the saved status.
        foreach (var scan in _merged.Concat(_current is not null ? new[] { _current } : []))
        {
            _db.SaveAutoScanItem(scan with { PartnerName = partnerName, Status = "저장완료" });
            // Links to the saved transaction are made only when a transaction id was actually
            // recorded.
            if (TradeLink.IsXdocScan(scan) && _lastSavedTxId > 0) _db.LinkXdocInboxTx(scan.Id, _lastSavedTxId);
            if (HhtBatches.IsHhtScan(scan) && _lastSavedTxId > 0) AfterHhtSaved(scan, _lastSavedTxId);
            // 손글씨(HHT)를 거치지 않은 건은 맞춰진 PDA 묶음을 닫는다.
            if (!HhtBatches.IsHhtScan(scan) && _lastSavedTxId > 0) ClosePdaMatchedBatches(_lastSavedTxId);
            // The inbox entry is matched by the image's file name alone, not its full path.
            _db.MarkTelegramInboxProcessed(System.IO.Path.GetFileName(scan.ImagePath), $"{partnerName} 매입 저장 ({DateTime.Now:MM-dd HH:mm})");
        }
        if (bundleNote.Length > 0 && !SuppressMessagesForTest)
            MessageBox.Show(this, "매입은 저장했습니다. 다만 " + bundleNote + "\n매입 통합 검수에서 원본을 다시 연결할 수 있습니다.", "PDF 묶음");
        // 2차 필터의 지표: 저장 전 마지막 상태에서 사람이 고친 칸 수 — 낮을수록 정확하게 읽은 것이다.
        if (_current is not null) RecordEditMetric(_editCount);
        _merged.Clear(); _current = null; _currentResult = null; _scanIsOffline = false; _offlineBanner.Visible = false; _checkBanner.Visible = false; _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0; ResetMeatMode(); RefreshTree();
        string savedMsg = $"✔ {partnerName} {items}품목 {UiHelpers.Money(amount)}원 저장";
        // 사용자가 켜 둔 옵션이면 다음 확인 대기 건을 연다.
        bool openedNext = false;
        // The next pending item is opened only when the option is checked and a next item was
        // found before saving.
        if (hadCurrent && _openNextAfterSave.Checked && nextId > 0) openedNext = SelectTreeItem(nextId);
        // The table is cleared unless the next item was opened, or there was no current scan and
        // more than one pending sheet remains.
        if (!openedNext && (hadCurrent || _pendingSheets.Count <= 1))
        // 이어서 읽을 분할 장(_pendingSheets)이 남아 있으면 표를 비우지 않는다.
        { _items.Rows.Clear(); _humanCells.Clear(); UpdateTotal(); UnsavedEntry.MarkSaved(this); }
        // 남은 확인 건수를 알린다(다음 건은 [저장 후 다음 건 열기]).
        int remain = ScanNodesInOrder().Count(n => n.Tag is AutoScanItem s && s.Status == "스캔완료");
        if (openedNext) savedMsg += $" — 다음 건을 열었습니다 (확인 대기 {remain}건 남음)";
        else if (hadCurrent && remain > 0) savedMsg += $" (확인 대기 {remain}건 남음)";
        if (_lastLearnedNotice.Length > 0) savedMsg += "  ·  " + _lastLearnedNotice;
        ShowStatus(savedMsg, UiTheme.Success);
    }

    internal string StatusLineTextForTest => _statusLine.Text;
    internal string LearnedNoticeForTest => _lastLearnedNotice;
    internal void SetDateForTest(DateTime date) => _date.Value = date;
    internal void OpenStockAdjustForTest(int rowIndex) => OpenStockAdjust(_items.Rows[rowIndex]);
    // 재고에서 Enter를 누른 실제 흐름: 숨긴 재고 칸을 보이게 올린
    // 뒤 키보드 이동을 태운다. {현재 열, 현재 행}을 돌려준다.
    internal (string column, int row) EnterFromStockForTest(int rowIndex)
    {
        // A hidden column's cell cannot become the current cell, so the Stock column is revealed
        // before it is assigned.
        GridLayoutKit.RevealColumn(_items, "Stock");
        _items.CurrentCell = _items.Rows[rowIndex].Cells["Stock"];
        // Only an EnterFlowGrid simulates the key; any other grid returns the position unchanged.
        if (_items is EnterFlowGrid flow)
            flow.DataGridViewKeyForTest(Keys.Enter);
        return (_items.CurrentCell?.OwningColumn?.Name ?? "", _items.CurrentCell?.RowIndex ?? -1);
    }

    /// <summary>광역 재계산 — 합칠 때만. 일반 칸 수정은 ReguardRow(그 행만)를 쓴다.</summary>
    private void MarkDuplicateGuard() => RenumberItems();

    // 되돌릴 수 없는 확인창은 [아니요]를 기본으로 둔다.

    /// <summary>확인창 대신 테스트용 응답을 받는다(기본은 실제 대화상자).</summary>
    private bool Confirm(string title, string text)
    {
        // In test mode the hook receives only the title; with no hook, the answer is yes.
        if (SuppressMessagesForTest) return ConfirmForTest?.Invoke(title) ?? true;
        // Button2, which is No, is the default, so pressing Enter declines.
        return MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                               MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }
}
