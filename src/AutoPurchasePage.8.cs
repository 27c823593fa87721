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
    private void BuildLegend()
    {
        // 색의 뜻을 칸마다 설명한다(처음 보는 직원도 안내 없이 이해).
        var items = new[]
        {
            (LowConfidence, "미연결", "미연결"), (ChargeRow, "자동 추가(부가세·보증금)", "자동"),
            (HumanEdited, "사용자 수정", "수정"),
        };
        // One ToolTip serves every swatch and label, and it always holds the full text, so the
        // meaning stays readable after the labels fold to their brief form.
        var tips = new ToolTip();
        foreach (var (color, text, brief) in items)
        {
            var swatch = new Panel { Size = new Size(12, 12), BackColor = color, BorderStyle = BorderStyle.FixedSingle,
                                     Margin = new Padding(4, 4, 2, 0) };
            var lb = new StandardIconLabel { Text = text, AutoSize = true, Font = LegendFont, ForeColor = UiTheme.TextMuted,
                                     Margin = new Padding(0, 2, 6, 0) };
            tips.SetToolTip(swatch, text);
            tips.SetToolTip(lb, text);
            _legend.Controls.Add(swatch);
            _legend.Controls.Add(lb);
            // Each label is kept with both its full and brief text; UpdateLegendMode measures
            // these strings and swaps the label text between them.
            _legendLabels.Add((lb, text, brief));
        }
    }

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

    /// <summary>합계 칸과 범례가 한 줄에 다 들어가는지 실제 폭으로 정하고
    /// 접힘 상태가 바뀔 때만 범례 글을 다시 짠다. 들어가나를 줄 폭 한 가지로 잰다.</summary>
    private void UpdateLegendMode()
    {
        // Before layout the row width is zero; returning here leaves the full texts in place until
        // a real width is known.
        if (_legendRow is null || _legendRow.Width <= 0) return;
        int totalWidth = TextRenderer.MeasureText(_totalFull, _total.Font).Width + 16;
        // Each legend entry counts as its text width plus 26 px for the swatch and margins, and
        // the total gets 16 px of padding.
        int fullWidth = _legendLabels.Sum(x => TextRenderer.MeasureText(x.Item2, LegendFont).Width + 26);
        int briefWidth = _legendLabels.Sum(x => TextRenderer.MeasureText(x.Item3, LegendFont).Width + 26);
        // Example: row 400, total 250, so 150 px remain. Full labels summing to 180 make compact
        // true. Brief labels summing to 120 fit, so the total keeps its full text; if they summed
        // to 160, the short total would be used.
        bool compact = _legendRow.Width - totalWidth < fullWidth;
        string text = compact && _legendRow.Width - totalWidth < briefWidth ? _totalShort : _totalFull;
        if (_total.Text != text) _total.Text = text;
        // The tooltip always carries the full total, even while the short text is shown.
        _totalTip.SetToolTip(_total, _totalFull);
        // The labels are rewritten only when the compact state flips, so repeated calls with an
        // unchanged result cost no relayout.
        if (compact == _legendCompact) return;
        _legendCompact = compact;
        // Suspending layout lets all the label changes produce a single layout pass.
        _legend.SuspendLayout();
        foreach (var (label, full, brief) in _legendLabels)
            label.Text = compact ? brief : full;
        _legend.ResumeLayout();
    }

    /// <summary>지금 칸이 무엇인지 설명 줄에 보인다.</summary>
    private void UpdateExplain()
    {
        // An empty text at the end means the fallback hint below is shown instead.
        string text = "";
        try
        {
            var cell = _items.CurrentCell;
            // The current cell can point past the last row while rows are being removed, so the
            // index is checked before the row is read.
            if (cell is not null && cell.RowIndex >= 0 && cell.RowIndex < _items.Rows.Count)
            {
                var row = _items.Rows[cell.RowIndex];
                var col = _items.Columns[cell.ColumnIndex];
                string tip = cell.ToolTipText ?? "";
                if (col.Name == "Name" && Str(row, "Name").Length > 0)
                {
                    // 이름을 적히는 대로 바꿔도 칸 설명이 그대로라는 지적(51차) — 마지막 연결 기준과
                    // 지금 글을 대보고, 어긋나면 그 설명을 덧붙인다.
                    string why = MatchExplain(row);
                    // The match explanation is appended only if the tooltip does not already
                    // contain it, so the same sentence never appears twice.
                    if (why.Length > 0 && !tip.Contains(why, StringComparison.Ordinal))
                        tip = tip.Length > 0 ? tip + "  ·  " + why : why;
                }
                else if (col.Name == "Raw")
                    tip = "AI가 사진에서 읽은 글자 그대로 — 품목명과 다를 때만 보입니다";
                else if (col.Name is "Origin" or "Unit" && tip.Length == 0 && Str(row, col.Name).Length == 0
                         && ProductOf(row) is { } bound && (col.Name == "Origin" ? bound.Origin : bound.Unit).Length > 0)
                    tip = "회색 글자 = 연결된 품목의 값(저장할 때 이 값이 들어갑니다)";
                // Newlines in a tooltip become spaces because the explain line is a single line,
                // and the column header is used as the prefix.
                if (tip.Length > 0)
                    text = "ⓘ " + col.HeaderText + ": " + tip.Replace('\n', ' ');
            }
        }
        catch (InvalidOperationException) { /* 행이 줄어든 찰나 */ }
        _explain.Text = text.Length > 0 ? text : "ⓘ 칸을 누르면 이 줄이 그때그때 설명해 줍니다";
        _explain.ForeColor = text.Length > 0 ? UiTheme.TextSecondary : UiTheme.TextFaint;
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

    /// <summary>칸막이 위치를 두 칸의 최소 몫 안에서 놓는다. 그려지기 전이면 무시한다(25차).</summary>
    private static void SetPanel1Height(SplitContainer sc, int panel1, int min1, int min2)
    {
        try
        {
            sc.Panel1MinSize = 0; sc.Panel2MinSize = 0;               // 먼저 최소만 비운다
            int total = sc.Height;
            // Example with a 4 px splitter: a height of 278 or less leaves too little room for 120
            // + 150, so it returns with both minimums still at zero.
            if (total <= min1 + min2 + sc.SplitterWidth + 4) return;
            // 먼저 새 값을 둘 수 있게 폭을 넓히고, 그 뒤에 최소를 건다(5차)
            sc.SplitterDistance = Math.Max(min1, Math.Min(panel1, total - min2 - sc.SplitterWidth));
            sc.Panel1MinSize = min1; sc.Panel2MinSize = min2;
        }
        catch (InvalidOperationException) { /* 칸막이가 아직 그려지지 않음 */ }
        catch (ArgumentException) { /* Panel1MinSize + Panel2MinSize > Height */ }
    }

    /// <summary>결제 후 저장 — 결제 다이얼로그에서 지급액·에누리를 받는다.
    /// 공급사를 확정하고 표 합계를 본 뒤, 그 결제를 이번 매입에 바로 물려 지급 장부에 잡는다.</summary>
    internal void SaveWithPayment()
    {
        // Only rows with a name, a non-zero quantity and a Tag other than true are counted, the
        // same filter SaveCurrent uses for its message.
        var rows = _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0 && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) != 0).ToList();
        decimal amount = rows.Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
        // An empty table or a non-positive total stops before any dialog, so no payment can be
        // recorded without goods.
        if (rows.Count == 0 || amount <= 0)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "표에 품목을 먼저 넣어 주세요.\n(지급만 잡으려면 매입원장의 [💰 지급 등록]이나 미수금/미지급 화면을 쓰세요)", "결제 후 저장");
            return;
        }
        // 연결 확정 전(자유 입력)이라도 거래처 이름으로 찾아 이어 붙일 수 있게 한다.
        string name = _partner.Text.Trim();
        // A chosen supplier wins; otherwise an active supplier whose name matches the typed text
        // is used, and 0 means none was found.
        long conciled = _selectedSupplierId > 0 ? _selectedSupplierId
            : PartnerEntryFilter.FindActiveByName(_db!.GetPartners(PartnerKind.Supplier), name)?.Id ?? 0;
        if (conciled <= 0) { SaveCurrent(); return; }   // 지급 잡을 상대가 없으면 보통 저장으로(안내는 거기서)
        decimal prior = 0;
        // The prior balance only informs the dialog; if the lookup throws, it stays 0 and saving
        // continues.
        try { prior = _db.GetOutstandingBalance(conciled); } catch (Exception) { /* 표시용 — 없어도 진행 */ }
        // The purchase date is captured before the dialog opens, and the payment is booked on that
        // date.
        var pickDate = _date.Value.Date;
        using var pay = new PaymentQuickDialog(TransactionKind.Purchase, _db.GetPartner(conciled)?.Name ?? name, amount, prior);
        // A test hook decides the result first; with messages suppressed and no hook, the result
        // is Cancel, so nothing is saved.
        var pick = PaymentDialogForTest?.Invoke(pay) ?? (SuppressMessagesForTest ? DialogResult.Cancel : pay.ShowDialog(this));
        if (pick != DialogResult.OK) return;   // 취소 — 저장하지 않는다
        // 이번 매입이 저장되는 '그 한 건'에 결제를 물린다 — 위치·기간 추정은 하지 않는다(69차).
        _lastSavedTxId = 0;
        // Zeroing _lastSavedTxId first means a positive value after SaveCurrent proves this call
        // saved a purchase; SaveCurrent returns early on a refused confirmation or a failed save.
        SaveCurrent();
        if (_lastSavedTxId <= 0) return;   // 저장 자체가 취소됨(확정 확인 거절 등)
        try
        {
            SlipPayments.Apply(_db, pay, _lastSavedPartnerId, "지급", pickDate, _lastSavedTxId);
            // The payment note is appended to the save message that SaveCurrent just put on the
            // status line, so both appear together.
            if (pay.Amount + pay.Discount > 0) ShowStatus($"{_statusLine.Text} · 지급 {UiHelpers.Money(pay.Amount)}원" + (pay.Discount > 0 ? $"(에누리 {UiHelpers.Money(pay.Discount)}원)" : ""), UiTheme.Success);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "매입은 저장됐지만 지급 기록에 실패했습니다: " + ex.Message + "\n매입원장의 [💰 지급 등록]으로 직접 잡아 주세요.", "결제 후 저장");
        }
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
    internal string StockTextForTest(int rowIndex) => _stock?.TextFor(_items.Rows[rowIndex], true, out _) ?? "";
    internal void OpenStockAdjustForTest(int rowIndex) => OpenStockAdjust(_items.Rows[rowIndex]);
    internal bool ClickStockCellForTest(int rowIndex) => _stock?.ClickForTest(rowIndex) ?? false;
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
    private void MergeOtherScans()
    {
        string name = _partner.Text.Trim();
        // Candidates are unsaved scans from the last 30 days through tomorrow, excluding the
        // current scan and any already merged, with scans from the same partner ordered first.
        var others = _db!.GetAutoScanItems("purchase", DateTime.Today.AddDays(-30), DateTime.Today.AddDays(1))
            .Where(x => x.Status != "저장완료" && (_current is null || x.Id != _current.Id) && _merged.All(m => m.Id != x.Id)).OrderByDescending(x => name.Length > 0 && x.PartnerName.Trim() == name).ThenByDescending(x => x.Id).ToList();  // 같은 거래처 건이 위(51차)
        if (others.Count == 0)
        {
            MessageBox.Show(this, "합칠 다른 건이 없습니다.\n(아직 저장하지 않은 스캔 건만 합칠 수 있습니다)", "다른 건 합치기");
            return;
        }
        using var dlg = new ScanMergeDialog(others, name);
        // A cancelled dialog or an empty selection leaves the table untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected.Count == 0) return;
        int added = 0;
        foreach (var pick in dlg.Selected)
        {
            // Each pick is added to _merged so that SaveCurrent marks it as saved together with
            // the current scan.
            added += AppendScanLines(pick);
            _merged.Add(pick);
        }
        MarkDuplicateGuard();
        UpdateTotal();
        MessageBox.Show(this, $"{dlg.Selected.Count}건에서 품목 {added}행을 이 표에 붙였습니다.\n" +
                              "저장하면 합친 건들도 함께 처리완료가 됩니다.", "다른 건 합치기");
    }

    /// <summary>스캔결과를 표에 붙인다. 반환: 붙인 품목 행 수.</summary>
    private int AppendScanLines(AutoScanItem scan)
    {
        // A result that cannot be parsed adds no rows and changes no totals.
        var parsed = ParseResult(scan.ResultJson);
        if (parsed is null) return 0;
        var products = _db!.GetProducts();
        // The product cache and group badges are rebuilt on every append so new scans bind against
        // current data.
        _productById = products.ToDictionary(p => p.Id);
        _groupBadges = ProductGroupHierarchy.Analyze(products);
        var candidates = ProductEntryFilter.ForNewEntry(products);
        int added = 0;
        var branch = _selectedSupplierId > 0 ? _selectedSupplierId : _currentPartnerId;   // 연결 기준 거래처(없으면 0 = 미적용)
        bool meatDoc = MeatScan.IsMeatDoc(parsed);
        // 품목 행은 항상 추가하고, 토글은 부가세·보증금 '행'을 덧붙일지만 가른다.
        bool fold = FoldCharges && !meatDoc && PurchasePack.CanFold(parsed.Items, parsed.GrandTotal);
        foreach (var l in parsed.Items.Where(x => x.Name.Trim().Length > 0))
        {
            if (meatDoc && MeatScan.IsTotalLine(l)) continue;  // 합계행은 시스템 합계 행이 만든다
            // The |= keeps the flag true once it is set, and only sets it for xdoc results.
            l.FromTrade |= parsed.Provider == "xdoc";
            AddScanLineRow(l, candidates, branch, scan.Id, fold);
            added++;
        }
        // Charge rows are added only when they were not folded into the item rows.
        if (!fold) AddChargeRows(parsed.VatTotal, parsed.DepositTotal, 0);   // 부가세·보증금을 해당 품목에 붙이지 않으면 새 행으로 추가
        RenumberItems();                                // 붙인 순서대로 번호를 매긴다
        // 정육 문서면 정육 모드로 전환한다.
        if (meatDoc && !_meatMode) SetMeatMode(parsed);
        else if (_meatMode)
        {
            // 이미 정육 모드면 방금 붙인 행도 칠해 주고 묶음 줄을 새로 잰다 — 안 그러면 표는
            // 총계로 저장되는데 창 아래 줄이 품목 합으로 남는다(94차 점검, 51차와 같은 류).
            foreach (DataGridViewRow r in _items.Rows) PaintMeatCells(r);
            UpdateMeatBar(null);
        }
        // 쪽마다 (인쇄 합계, 품목 합 + 부가세 + 보증금)을 모아 두고, 합친 인쇄 합계가
        // 쪽별 인쇄 합계의 단순 합과 다르면 그 값을 총액으로 삼는다.
        var first = _printedPages.Count == 0 ? (_scanGrand, 0m) : _printedPages[0];
        if (_printedPages.Count == 0) _printedPages.Add(first);
        _printedPages.Add((parsed.GrandTotal, parsed.Items.Where(x => !meatDoc || !MeatScan.IsTotalLine(x)).Sum(x => x.Amount) + parsed.VatTotal + parsed.DepositTotal));
        decimal combined = MeatScan.CombinedPrinted(_printedPages), printSum = _printedPages.Where(p => p.Item1 > 0).Sum(p => p.Item1);
        // Example: the earlier grand total is 100000 and this page prints 50000, so printSum is
        // 150000; if the combined value differs from that, it replaces the total and the supply
        // total is dropped.
        if (_scanGrand > 0 && parsed.GrandTotal > 0 && combined > 0 && combined != printSum) {
            _scanGrand = combined; _scanSupply = 0;
        }
        else if (_scanGrand > 0 && parsed.GrandTotal > 0) { _scanGrand += parsed.GrandTotal; _scanVat += parsed.VatTotal; _scanDeposit += parsed.DepositTotal; _scanSupply = _scanSupply > 0 && parsed.SupplyTotal > 0 ? _scanSupply + parsed.SupplyTotal : 0; }
        else if (_scanGrand == 0 && _scanSupply > 0 && parsed.SupplyTotal > 0) _scanSupply += parsed.SupplyTotal;   // 공급가액만 있는 건끼리는 공급가액을 더한다
        else _scanSupply = _scanVat = _scanDeposit = _scanGrand = 0;
        // The offline flag only ever turns on here; SaveCurrent is what clears it.
        if (parsed.Provider == "offline") { _scanIsOffline = true; _offlineBanner.Visible = true; }
        return added;
    }

    /// <summary>광역 재계산 — 합칠 때만. 일반 칸 수정은 ReguardRow(그 행만)를 쓴다.</summary>
    private void MarkDuplicateGuard() => RenumberItems();

    /// <summary>이 건의 수정량을 누적한다 — 2차 필터의 지표(낮을수록 정확하게 읽은 것).</summary>
    private void RecordEditMetric(int cells)
    {
        // A missing or unparsable setting counts as 0.
        int total = int.TryParse(_db!.GetSetting("scan.metric.cells", "0"), out var t) ? t : 0;
        int count = int.TryParse(_db!.GetSetting("scan.metric.count", "0"), out var c) ? c : 0;
        // A negative cell count is clamped to 0, but the scan still counts toward the number of
        // cases.
        total += Math.Max(0, cells); count++;
        _db!.SaveSetting("scan.metric.cells", total.ToString());
        _db!.SaveSetting("scan.metric.count", count.ToString());
        // Example: a stored total of 10 over 4 cases plus 2 new cells gives 12/5 = 2.4, which is
        // above 2 and shown in the warning colour.
        double avg = count > 0 ? (double)total / count : 0;
        _progress.Text = $"확정 완료 — 이번 {cells}칸 수정 · 평균 {avg:0.0}칸/건 (누적 {count}건)";
        _progress.ForeColor = avg <= 2 ? UiTheme.Success : UiTheme.Warning;   // 2칸 이하가 목표
    }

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
