/*
 * Backs an auto-purchase entry page: it keeps a review strip of things to check, a colour legend
 * and total that shorten when the row is too narrow, and a one-line explanation of the current
 * grid cell. It also sizes a split panel, saves with a payment, and merges other unsaved scans
 * into the grid. UpdateReviewStrip rebuilds its labels only when a signature of its inputs
 * changes, and it always ends by calling UpdateExplain. SaveWithPayment relies on SaveCurrent to
 * set _lastSavedTxId and _lastSavedPartnerId before the payment is attached. MergeOtherScans
 * records each merged scan in _merged, which keeps that scan out of later candidate lists.
 */
namespace JalvaTec;

internal sealed partial class AutoPurchasePage
{
    // 확인할 것 줄 — 검토 묶음을 라벨로 채우고, 칸이 모자라면 줄인 문구로 보인다.
    private void UpdateReviewStrip()
    {
        // _issues is refreshed first because the signature and the next-issue button both read it.
        _issues = CollectIssues();
        // A row counts only if it is not the grid's new-row placeholder and its Name is non-empty;
        // with no such rows no review groups are gathered.
        bool hasRows = _items.Rows.Cast<DataGridViewRow>().Any(r => !r.IsNewRow && Str(r, "Name").Length > 0);
        List<(string Short, string Full, Action? Go)> review = hasRows
            ? ReviewGroups()
            : new List<(string Short, string Full, Action? Go)>();
        Color amber = Color.FromArgb(146, 64, 14);
        string prefix = $"확인할 것 {review.Count}개 —";
        // Estimates the one-line width as the bold prefix plus each group's short text with its "
        // ·" separator and 2 px of slack.
        int fullWidth = TextRenderer.MeasureText(prefix, StripBoldFont).Width
            + review.Sum(g => TextRenderer.MeasureText(g.Short + " ·", StripLinkFont).Width + 2);
        // Short mode starts when that estimate exceeds the client width minus 6; a width of 0,
        // before layout, keeps full mode.
        bool shortMode = _reviewItems.ClientSize.Width > 0 && fullWidth > _reviewItems.ClientSize.Width - 6;
        // The signature encodes row presence, mode, the group texts and each issue's row index,
        // column and kind, so any change to these forces a rebuild.
        string signature = $"{hasRows}|{shortMode}|{string.Join("|", review.Select(g => g.Short))}|"
            + string.Join(",", _issues.Select(i => $"{i.Row.Index}:{i.Column}:{i.Kind}"));
        // The Controls.Count check makes the first call always build, even when the signature
        // happens to match.
        if (signature == _stripSignature && _reviewItems.Controls.Count > 0)
        {
            _nextIssueButton.Enabled = _issues.Count > 0;
            UpdateExplain();
            return;
        }
        _stripSignature = signature;
        _reviewItems.SuspendLayout();
        try
        {
            // Old labels are detached now but disposed later through BeginInvoke when a handle
            // exists, so a label whose Click handler triggered this call is not disposed
            // mid-event.
            List<Control> old = _reviewItems.Controls.Cast<Control>().ToList();
            _reviewItems.Controls.Clear();
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke(() => old.ForEach(c => c.Dispose()));
            else
                old.ForEach(c => c.Dispose());
            // There are three states: a grey hint when there are no rows, a green all-clear when
            // there are rows but no groups, and otherwise an amber list.
            if (!hasRows)
            {
                _reviewStrip.BackColor = Color.FromArgb(248, 250, 252);
                _reviewItems.Controls.Add(StripLabel("글자·이미지 등록을 했다면, 저장(F5) 전에 여기에 확인할 것이 나타납니다", UiTheme.TextFaint, StripFont));
            }
            else if (review.Count == 0)
            {
                _reviewStrip.BackColor = Color.FromArgb(240, 253, 244);
                _reviewItems.Controls.Add(StripLabel("✔ 확인할 것 없음 — 저장(F5)하셔도 됩니다", Color.FromArgb(22, 101, 52), StripBoldFont));
            }
            else
            {
                _reviewStrip.BackColor = Color.FromArgb(254, 252, 232);
                _reviewItems.Controls.Add(StripLabel(shortMode ? $"확인 {review.Count}개:" : prefix, amber, StripBoldFont));
                for (int i = 0; i < review.Count; i++)
                {
                    (string shortText, string fullText, Action? go) = review[i];
                    // In short mode the label takes the tuple's Full element, otherwise its Short
                    // one; every group but the last gets a " ·" separator.
                    Label group = StripLabel((shortMode ? fullText : shortText) + (i < review.Count - 1 ? " ·" : ""),
                        amber, go == null ? StripFont : StripLinkFont);
                    _stripTip.SetToolTip(group, shortText + (go == null ? "" : " — 누르면 해당 항목으로"));
                    if (go != null)
                    {
                        group.Cursor = Cursors.Hand;
                        // After jumping to the item, focus goes back to the grid so typing
                        // continues there.
                        group.Click += (_, _) => { go(); _items.Focus(); };
                    }
                    _reviewItems.Controls.Add(group);
                }
            }
        }
        finally { _reviewItems.ResumeLayout(); }
        // Stays empty unless there are groups to show.
        _reviewFullText = hasRows && review.Count > 0
            ? prefix + " " + string.Join(" · ", review.Select(g => g.Short)) : "";
        _nextIssueButton.Enabled = _issues.Count > 0;
        UpdateExplain();
    }

    // 범례 — 색 견본과 설명 라벨(줄인 글도 함께 기억).
    private void BuildLegend()
    {
        (Color, string, string)[] items =
        [
            (LowConfidence, "미연결", "미연결"),
            (ChargeRow, "자동 추가(부가세·보증금)", "자동"),
            (HumanEdited, "사용자 수정", "수정")
        ];
        // One ToolTip serves every swatch and label.
        ToolTip tips = new();
        foreach ((Color color, string text, string shortText) in items)
        {
            Panel swatch = new() { Size = new Size(12, 12), BackColor = color, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(4, 4, 2, 0) };
            StandardIconLabel label = new() { Text = text, AutoSize = true, Font = LegendFont, ForeColor = UiTheme.TextMuted, Margin = new Padding(0, 2, 6, 0) };
            tips.SetToolTip(swatch, text);
            tips.SetToolTip(label, text);
            _legend.Controls.Add(swatch);
            _legend.Controls.Add(label);
            // Keeps both texts per label so UpdateLegendMode can switch between them.
            _legendLabels.Add((label, text, shortText));
        }
    }

    // 칸이 모자라면 범례를 줄인 글로, 그래도 모자라면 합계도 짧게 보인다.
    private void UpdateLegendMode()
    {
        // Skips the call until the row has been laid out.
        if (_legendRow == null || _legendRow.Width <= 0)
            return;
        // Reserves room for the full total text plus 16 px; each legend entry costs its text width
        // plus 26 px for the swatch and margins.
        int fullLegend = TextRenderer.MeasureText(_totalFull, _total.Font).Width + 16;
        int normal = _legendLabels.Sum(x => TextRenderer.MeasureText(x.Item2, LegendFont).Width + 26);
        int shortWidth = _legendLabels.Sum(x => TextRenderer.MeasureText(x.Item3, LegendFont).Width + 26);
        // Example: row 500, total 200, full legend 320, short legend 150 gives compact (300 < 320)
        // but not shortTotal (300 ≥ 150).
        bool compact = _legendRow.Width - fullLegend < normal;
        bool shortTotal = compact && _legendRow.Width - fullLegend < shortWidth;
        string wanted = shortTotal ? _totalShort : _totalFull;
        if (_total.Text != wanted)
            _total.Text = wanted;
        // The tooltip always carries the full total, even when the label shows the short one.
        _totalTip.SetToolTip(_total, _totalFull);
        // Label texts are rewritten only when compact mode flips.
        if (compact == _legendCompact)
            return;
        _legendCompact = compact;
        _legend.SuspendLayout();
        foreach ((Label label, string full, string shortText) in _legendLabels)
            label.Text = compact ? shortText : full;
        _legend.ResumeLayout();
    }

    // 현재 칸이 뜻하는 것 설명.
    private void UpdateExplain()
    {
        // An empty text clears the explanation label.
        string text = "";
        try
        {
            DataGridViewCell? cell = _items.CurrentCell;
            // The range check guards against a current cell that refers to a row that is gone.
            if (cell != null && cell.RowIndex >= 0 && cell.RowIndex < _items.Rows.Count)
            {
                DataGridViewRow row = _items.Rows[cell.RowIndex];
                DataGridViewColumn column = _items.Columns[cell.ColumnIndex];
                string explain = cell.ToolTipText ?? "";
                if (column.Name == "Name" && Str(row, "Name").Length > 0)
                {
                    // 품목명 칸은 연결 설명까지 붙인다.
                    string match = MatchExplain(row);
                    // Skips the match text when the cell tooltip already contains it.
                    if (match.Length > 0 && !explain.Contains(match, StringComparison.Ordinal))
                        explain = explain.Length > 0 ? explain + "  ·  " + match : match;
                }
                else if (column.Name == "Raw")
                {
                    explain = "AI가 사진에서 읽은 글자 그대로 — 품목명과 다를 때만 보입니다";
                }
                else if ((column.Name is "Origin" or "Unit") && explain.Length == 0
                    && Str(row, column.Name).Length == 0)
                {
                    // 비어 보이는데 연결된 품목엔 값이 있으면 그 값이 회색으로 보인다.
                    Product? product = ProductOf(row);
                    if (product != null && (column.Name == "Origin" ? product.Origin : product.Unit).Length > 0)
                        explain = "회색 글자 = 연결된 품목의 값(저장할 때 이 값이 들어갑니다)";
                }
                if (explain.Length > 0)
                    text = "ⓘ " + column.HeaderText + ": " + explain.Replace('\n', ' ');
            }
        }
        catch (InvalidOperationException) { }
        _explain.Text = text.Length > 0 ? text : "";
        _explain.ForeColor = text.Length > 0 ? UiTheme.TextSecondary : UiTheme.TextFaint;
    }

    // Panel1 높이 지정 + 두 칸 최소치 복귀 — 공간이 모자라면 그대로 둔다.
    private static void SetPanel1Height(SplitContainer sc, int panel1, int min1, int min2)
    {
        try
        {
            // Both minimums drop to 0 first so the old ones cannot reject the new
            // SplitterDistance.
            sc.Panel1MinSize = 0;
            sc.Panel2MinSize = 0;
            int total = sc.Height;
            // When the container is too short, it returns with both minimums left at 0.
            if (total <= min1 + min2 + sc.SplitterWidth + 4)
                return;
            // Example: height 600, splitter 4, min1 100, min2 200, request 450 gives Min(450, 396)
            // = 396, then Max(100, 396) = 396.
            sc.SplitterDistance = Math.Max(min1, Math.Min(panel1, total - min2 - sc.SplitterWidth));
            sc.Panel1MinSize = min1;
            sc.Panel2MinSize = min2;
        }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    // 결제 포함 저장 — 결제창에서 확인한 뒤 저장하고, 저장된 전표에 지급을 묶는다.
    internal void SaveWithPayment()
    {
        // Rows whose Tag is true, rows with an empty Name and rows with zero Qty are left out of
        // the payable total.
        List<DataGridViewRow> rows = _items.Rows.Cast<DataGridViewRow>()
            .Where(r => !r.IsNewRow && r.Tag is not true
                && Str(r, "Name").Length > 0 && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) != 0)
            .ToList();
        decimal total = rows.Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
        if (rows.Count == 0 || total <= 0)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "표에 품목을 먼저 넣어 주세요.\n(지급만 잡으려면 매입원장의 [💰 지급 등록]이나 미수금/미지급 화면을 쓰세요)", "결제 후 저장");
            return;
        }
        string partner = _partner.Text.Trim();
        // A selected supplier wins; otherwise an active supplier is looked up by the typed name,
        // and 0 means none was found.
        long supplierId = _selectedSupplierId > 0
            ? _selectedSupplierId : PartnerEntryFilter.FindActiveByName(_db.GetPartners(PartnerKind.Supplier, ""), partner)?.Id ?? 0L;
        if (supplierId <= 0)
        {
            // 등록된 거래처가 아니면 결제 없이 저장만 한다.
            SaveCurrent();
            return;
        }
        decimal before = 0;
        // If the balance lookup fails, the dialog shows a prior balance of 0.
        try { before = _db.GetOutstandingBalance(supplierId, false); } catch (Exception) { }
        // The slip date is read before saving so the payment uses the same date.
        DateTime slipDate = _date.Value.Date;
        using PaymentQuickDialog quick = new(TransactionKind.Purchase, _db.GetPartner(supplierId)?.Name ?? partner, total, before);
        // The test hook decides the result when it is set; with messages suppressed and no hook,
        // the result counts as Cancel.
        if ((PaymentDialogForTest?.Invoke(quick) ?? (SuppressMessagesForTest ? DialogResult.Cancel : quick.ShowDialog(this))) != DialogResult.OK)
            return;
        // The ID is reset so a stale ID cannot be used; a successful SaveCurrent sets it again.
        _lastSavedTxId = 0;
        SaveCurrent();
        if (_lastSavedTxId <= 0)
            return;
        try
        {
            // The payment is tied to the partner ID recorded by the save, not to supplierId.
            SlipPayments.Apply(_db, quick, _lastSavedPartnerId, "지급", slipDate, _lastSavedTxId);
            // The status line is extended only when an amount or a discount was entered.
            if (quick.Amount + quick.Discount > 0)
                ShowStatus(_statusLine.Text + " · 지급 " + UiHelpers.Money(quick.Amount) + "원"
                    + (quick.Discount > 0 ? "(에누리 " + UiHelpers.Money(quick.Discount) + "원)" : ""), UiTheme.Success);
        }
        catch (Exception ex)
        {
            // The purchase is already saved at this point, so a failure is only reported.
            MessageBox.Show(this, "매입은 저장됐지만 지급 기록에 실패했습니다: " + ex.Message + "\n매입원장의 [💰 지급 등록]으로 직접 잡아 주세요.", "결제 후 저장");
        }
    }

    /// <summary>
    /// Returns an empty string when no stock helper exists.
    /// </summary>
    internal string StockTextForTest(int rowIndex)
        => _stock?.TextFor(_items.Rows[rowIndex], true, out _) ?? "";

    internal bool ClickStockCellForTest(int rowIndex)
        => _stock?.ClickForTest(rowIndex) ?? false;

    // 다른 건 합치기 — 최근 30일의 미저장 건을 골라 현재 표에 잇는다(저장 시 함께 처리완료). 건 정체성은 ID로.
    private void MergeOtherScans()
    {
        string partnerName = _partner.Text.Trim();
        // The window runs from 30 days ago to tomorrow and excludes saved scans, the current scan
        // and those already merged; scans with the same partner name come first, then the newest
        // IDs.
        List<AutoScanItem> candidates = _db.GetAutoScanItems("purchase", DateTime.Today.AddDays(-30), DateTime.Today.AddDays(1))
            .Where(x => x.Status != "저장완료"
                && (_current == null || x.Id != _current.Id)
                && _merged.All(m => m.Id != x.Id))
            .OrderByDescending(x => partnerName.Length > 0 && x.PartnerName.Trim() == partnerName)
            .ThenByDescending(x => x.Id)
            .ToList();
        if (candidates.Count == 0)
        {
            MessageBox.Show(this, "합칠 다른 건이 없습니다.\n(아직 저장하지 않은 스캔 건만 합칠 수 있습니다)", "다른 건 합치기");
            return;
        }
        using ScanMergeDialog dialog = new(candidates, partnerName);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Selected.Count == 0)
            return;
        int added = 0;
        foreach (AutoScanItem other in dialog.Selected)
        {
            added += AppendScanLines(other);
            _merged.Add(other);
        }
        // The duplicate guard and total are refreshed once, after all selected scans are appended.
        MarkDuplicateGuard();
        UpdateTotal();
        MessageBox.Show(this, $"{dialog.Selected.Count}건에서 품목 {added}행을 이 표에 붙였습니다.\n"
            + "저장하면 합친 건들도 함께 처리완료가 됩니다.", "다른 건 합치기");
    }
}
