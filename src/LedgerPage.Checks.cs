/*
 * Tracks which ledger rows are checked, and uses that to drive the grid's selection column,
 * context menus, batch and label printing, and cell markers. The `_checked` id set survives
 * reloads. `RestoreChecks` rebuilds the `_rowById` map after each load and prunes checks whose
 * rows are gone. Batch actions target the checked rows plus any multi-selection of two or more
 * rows, in grid order. `UpdateSelColumn` shows the Sel column only while something is checked or
 * multi-selected, and it defers work while the mouse is down on the grid.
 */
using System.Drawing;

namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
        /// <summary>
        /// Does nothing unless the current transaction has an entry in `_sameDay`. Otherwise it
        /// writes the opposite of the stored OK state for that mark's key, reloads, returns the
        /// cursor to the same transaction and restores the previous scroll offset.
        /// </summary>
        internal void ToggleSameDayOk() {
        var current = CurrentTransactionId();
        if (current is not long txId || !_sameDay.TryGetValue(txId, out var mark)) return;
        var ok = LedgerSameDay.LoadOk(_db);
        var nowOk = ok.Contains(mark.Key);
        LedgerSameDay.SetOk(_db, mark.Key, !nowOk);
        // The scroll offset is captured before `LoadRows` so it can be reapplied to the rebuilt
        // grid.
        var top = _grid.FirstDisplayedScrollingRowIndex;
        LoadRows();
        // Rows with a non-null Tag are skipped, so only an untagged row whose Id matches counts as
        // the transaction row.
        foreach (DataGridViewRow r in _grid.Rows)
            if (r.Tag == null && r.Cells["Id"].Value is long lid && lid == txId)
            {
                // Setting `CurrentCell` can throw `InvalidOperationException`; if it does, the
                // selection stays where `LoadRows` left it.
                try { _grid.CurrentCell = r.Cells["Date"]; } catch (InvalidOperationException) { }
                break;
            }
        // The reload may produce fewer rows, so the old offset is reused only if it still falls
        // inside the row count.
        if (top >= 0 && top < _grid.RowCount)
            try { _grid.FirstDisplayedScrollingRowIndex = top; } catch (InvalidOperationException) { }
    }

    private void SendTradeDoc() {
        if (CurrentTransactionId() is not long txId)
        { MessageBox.Show(this, "보낼 매출 건을 선택하세요.", "거래처 명세서 보내기"); return; }
        // A null choice from `TradeIssue.Ask` means the user cancelled, and nothing is queued.
        var choice = TradeIssue.Ask(FindForm(), _db, txId);
        if (choice is null) return;
        var res = TradeLink.QueueStatement(_db, txId, true, null, choice.Value);
        // The icon is Information when `res.Ok` is true and Warning otherwise.
        MessageBox.Show(this, res.Message, "거래처 명세서 보내기",
            MessageBoxButtons.OK, res.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void OnGridMenuClosed(ToolStripDropDownCloseReason reason)
    {
        // An item click keeps `_menuCell` so the clicked action can still read it; `RunMenuAction`
        // clears it afterwards.
        if (reason != ToolStripDropDownCloseReason.ItemClicked) _menuCell = null;
    }

    private void RunMenuAction(Action action)
    {
        // The finally block clears `_menuCell` even when the action throws.
        try { action(); }
        finally { _menuCell = null; }
    }

    /// <summary>
    /// Adjusts the grid menu's wording, visibility and counts. When a payment row is current, the
    /// delete item switches to collection wording for sales or payment wording for purchases.
    /// </summary>
    private void PrepareGridMenu()
    {
        var pay = CurrentPayment();
        if (_payEditMenuItem is not null) _payEditMenuItem.Available = pay is not null;
        if (_deleteMenuItem is not null)
            _deleteMenuItem.Text = pay is not null ? (_kind == TransactionKind.Sale ? "🗑 수금 삭제" : "🗑 지급 삭제") : "🗑 거래 삭제";
        if (_batchDeleteMenuItem is not null)
        {
            var n = TotalBatchDeleteCount();
            // Batch delete is offered only for two or more rows; n = 3 shows "(3건)".
            _batchDeleteMenuItem.Available = n >= 2;
            _batchDeleteMenuItem.Text = n >= 2 ? $"선택 건 일괄 삭제 ({n}건)" : "선택 건 일괄 삭제";
        }
        // The print items are updated only when all three exist.
        if (_batchPrintMenuItem is not null && _batchPreviewMenuItem is not null && _dayPrintMenuItem is not null)
        {
            var bn = BatchTargetIds().Count;
            _batchPrintMenuItem.Text = bn > 0 ? $"선택 건 일괄 인쇄 ({bn}건)" : "선택 건 일괄 인쇄";
            _batchPrintMenuItem.Enabled = bn > 0;
            _batchPreviewMenuItem.Text = bn > 0 ? $"선택 건 미리보기 ({bn}건)" : "선택 건 미리보기";
            _batchPreviewMenuItem.Enabled = bn > 0;

            var ids = SameDayTargetIds(out var date);
            // For example, four rows dated 2024-03-05 give "(3/5 · 4건)".
            _dayPrintMenuItem.Text = ids.Count > 0 ? $"이 날짜 전체 인쇄 ({date.Month}/{date.Day} · {ids.Count}건)" : "이 날짜 전체 인쇄";
            _dayPrintMenuItem.Enabled = ids.Count > 0;
        }
    }

    /// <summary>
    /// Returns the ids of every row whose Date text equals the action row's Date text. If that text
    /// is missing or doesn't parse exactly as yyyy-MM-dd, it returns an empty list and `date` stays
    /// default.
    /// </summary>
    private List<long> SameDayTargetIds(out DateTime date)
    {
        date = default;
        if (ActionRow()?.Cells["Date"].Value is not string ds || string.IsNullOrEmpty(ds) ||
            !DateTime.TryParseExact(ds, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out date))
            return [];
        var list = new List<long>();
        foreach (DataGridViewRow row in _grid.Rows)
            if (RowTransactionId(row) is long id && (row.Cells["Date"].Value as string) == ds)
                list.Add(id);
        return list;
    }

    /// <summary>
    /// Null or `DBNull` gives null; any other value goes through `Convert.ToInt64`.
    /// </summary>
    private static long? RowTransactionId(DataGridViewRow row) =>
        row.Cells["Id"].Value is null or DBNull ? null : Convert.ToInt64(row.Cells["Id"].Value);

    private void ToggleChecked(int rowIndex)
    {
        var id = (rowIndex >= 0 && rowIndex < _grid.Rows.Count) ? RowTransactionId(_grid.Rows[rowIndex]) : null;
        if (id is not long txId) return;
        // `HashSet.Add` returns false when the id is already present, so that branch removes it,
        // which makes this a toggle.
        if (!_checked.Add(txId))
            _checked.Remove(txId);
        UpdateSelColumn();
    }

    private void ToggleCheckedBySpace()
    {
        var multi = MultiSelectedIds();
        if (multi.Count > 0)
        {
            // Space checks every multi-selected id unless all are already checked; in that case it
            // unchecks them all.
            if (multi.All(_checked.Contains))
                _checked.ExceptWith(multi);
            else
                _checked.UnionWith(multi);
            UpdateSelColumn();
            return;
        }

        if (_grid.CurrentRow is not null)
            ToggleChecked(_grid.CurrentRow.Index);
    }

    private void OnSelCellClick(int rowIndex)
    {
        // Shift or Ctrl clicks are left to row selection; `ModifiersForTest` lets tests supply the
        // modifier state.
        if (((ModifiersForTest?.Invoke() ?? Control.ModifierKeys) & (Keys.Shift | Keys.Control)) != Keys.None) return;
        // If the click collapsed an earlier multi-selection, the snapshot's ids are checked first
        // so that selection isn't lost, and then the clicked row toggles.
        if (_multiSnapshot is { Count: > 0 } saved && MultiSelectedIds().Count == 0)
            _checked.UnionWith(saved);
        _multiSnapshot = null;
        ToggleChecked(rowIndex);
    }

    private void CheckAllVisible(bool on)
    {
        // Covers only rows with an id as of the last `RestoreChecks`.
        foreach (var id in _rowById.Keys)
        {
            if (on) _checked.Add(id); else _checked.Remove(id);
        }

        UpdateSelColumn();
    }

    private void ResetChecks()
    {
        _checked.Clear();
        _multiSnapshot = null;
    }

    private List<DataGridViewRow> MultiSelectedRows()
    {
        var rows = new List<DataGridViewRow>();
        // A single selected row never counts as a multi-selection. Rows without an id are dropped,
        // so the result can still hold fewer than two.
        if (_grid.SelectedRows.Count < 2) return rows;
        foreach (DataGridViewRow r in _grid.SelectedRows)
            if (RowTransactionId(r) != null) rows.Add(r);
        return rows;
    }

        /// <summary>
        /// The null-forgiving `!` holds because `MultiSelectedRows` keeps only rows with an id.
        /// </summary>
        private HashSet<long> MultiSelectedIds() => MultiSelectedRows().Select(r => RowTransactionId(r)!.Value).ToHashSet();

    private List<DataGridViewRow> BatchTargetRows()
    {
        // The set removes duplicates when a row is both checked and selected; checked ids with no
        // current row are ignored.
        var set = new HashSet<DataGridViewRow>();
        foreach (var id in _checked)
            if (_rowById.TryGetValue(id, out var r)) set.Add(r);
        set.UnionWith(MultiSelectedRows());
        return [.. set.OrderBy(r => r.Index)];
    }

    private void PrintPurchaseLabels(bool useQty)
    {
        var ids = BatchTargetIds();
        // Falls back to the current transaction when nothing is checked or multi-selected.
        if (ids.Count == 0 && CurrentTransactionId() is { } one) ids = [one];
        // `OfType` drops ids for which `GetTransaction` yields no `TransactionDraft`.
        var txns = ids.Select(_db.GetTransaction).OfType<TransactionDraft>();
        var items = txns.SelectMany(t => t.Lines).Select(LabelLine).ToList();
        LabelQuickPrintForm.OpenFor(FindForm(), _db, items, useQty);
    }

    /// <summary>
    /// Only sales carry a unit price onto labels; purchase labels get zero.
    /// </summary>
    private (long ProductId, decimal Qty, decimal Price) LabelLine(TransactionLine l) =>
        (l.ProductId, l.Quantity, _kind == TransactionKind.Sale ? l.UnitPrice : decimal.Zero);

    internal void PrintDetailLabels(bool useQty)
    {
        // The current row is appended to the selection. `OfType` drops it when it is null,
        // `Distinct` removes it when it is already selected, and only rows tagged with a
        // `TransactionLine` remain.
        var rows = _detail.SelectedRows.Cast<DataGridViewRow>().Append(_detail.CurrentRow)
                          .OfType<DataGridViewRow>().Distinct()
                          .Where(r => r.Tag is TransactionLine)
                          .OrderBy(r => r.Index).ToList();
        if (rows.Count == 0)
        {
            MessageBox.Show(FindForm(), "아래 품목 표에서 라벨을 찍을 품목 행을 선택해 주세요.", "라벨 출력");
            return;
        }
        LabelQuickPrintForm.OpenFor(FindForm(), _db, rows.Select(r => LabelLine((TransactionLine)r.Tag!)), useQty);
    }

    private void BuildDetailMenu()
    {
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        var labels = new ToolStripMenuItem("라벨 출력");
        labels.DropDown.Font = menu.Font;
        labels.DropDownItems.Add(_kind == TransactionKind.Sale ? "매출 수량만큼" : "매입 수량만큼",
                                 null, (_, _) => PrintDetailLabels(true));
        labels.DropDownItems.Add("한장", null, (_, _) => PrintDetailLabels(false));
        menu.Items.Add(labels);
        _detail.ContextMenuStrip = menu;

        _detail.CellMouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0) return;
            var row = _detail.Rows[e.RowIndex];
            // Right-clicking inside an existing selection keeps that selection; right-clicking
            // elsewhere replaces it with the clicked row.
            if (!row.Selected) { _detail.ClearSelection(); row.Selected = true; }
            // The current cell moves only for a real, visible column.
            if (e.ColumnIndex >= 0 && _detail.Columns[e.ColumnIndex].Visible)
                _detail.CurrentCell = row.Cells[e.ColumnIndex];
        };

        menu.Opening += (_, e) =>
        {
            // The label submenu is enabled only when some selected row holds a `TransactionLine`.
            labels.Enabled = _detail.SelectedRows.Cast<DataGridViewRow>().Any(r => r.Tag is TransactionLine);
        };
    }

    private List<long> BatchTargetIds() =>
        [.. BatchTargetRows().Select(RowTransactionId).OfType<long>().Distinct()];

    private void UpdateSelColumn()
    {
        // The checks run in this order: skip during row loading, defer with `_selColumnPending`
        // while the mouse is pressed on the grid, then block re-entrant calls made while the
        // column is being changed.
        if (_loadingRows) return;
        if (MousePressedOnGrid()) { _selColumnPending = true; return; }
        if (_updatingSelColumn) return;
        _updatingSelColumn = true;
        try
        {
            _selColumnPending = false;
            var multi = MultiSelectedIds();
            _multiActive = multi.Count > 0;
            // The snapshot lets `OnSelCellClick` recover a multi-selection that a click has just
            // collapsed.
            _multiSnapshot = _multiActive ? multi : null;
            var col = _grid.Columns["Sel"];
            var on = _checked.Count > 0 || _multiActive;
            // Before Sel is hidden, the current cell moves to Date so that it isn't left on the
            // hidden column.
            if (!on && col.Visible && _grid.CurrentCell?.ColumnIndex == col.Index
                   && _grid.CurrentRow is { } selRow)
                try { _grid.CurrentCell = selRow.Cells["Date"]; } catch (InvalidOperationException) { }
            GridColumnStore.SetColumnVisible(_grid, col, on, SelColumnWidth);
            if (col.Visible) _grid.InvalidateColumn(col.Index);
            UpdateCheckedLabel();
        }
        finally
        {
            _updatingSelColumn = false;
        }
    }

    private bool MousePressedOnGrid()
    {
        if (MousePressedForTest is { } fake) return fake();
        // The mouse counts as pressed on the grid when a button is down and either the grid has
        // capture or the cursor is inside its screen rectangle.
        return Control.MouseButtons != MouseButtons.None
            && (_grid.Capture || _grid.RectangleToScreen(_grid.ClientRectangle).Contains(Cursor.Position));
    }

    private void RestoreChecks()
    {
        // Rebuilds the id-to-row map from the freshly loaded rows.
        _rowById.Clear();
        foreach (DataGridViewRow row in _grid.Rows)
            if (RowTransactionId(row) is long rid) _rowById[rid] = row;
        // `ToList` is needed because `_pendingChecks` is modified inside the loop; pending ids not
        // yet shown stay pending.
        foreach (var p in _pendingChecks.Where(_rowById.ContainsKey).ToList())
        {
            _checked.Add(p);
            _pendingChecks.Remove(p);
        }

        // Drops checks for transactions no longer in the grid.
        _checked.IntersectWith(_rowById.Keys);

        var present = _rowById.Keys.ToHashSet();
        // Tax invoice and signature markers apply only to sales, and only when the grid holds rows
        // with ids.
        if (_kind == TransactionKind.Sale && present.Count > 0)
        {
            var einv = _db.GetTaxInvoiceMarks(present);
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (RowTransactionId(row) is not long id || !einv.TryGetValue(id, out var issued)) continue;
                var cell = row.Cells["Einv"];
                // Issued invoices get `EinvIssued` in bold with `EinvIssuedColor`; recorded-only
                // invoices get "기록" in muted text.
                cell.Value = issued ? EinvIssued : "기록";
                cell.Style.ForeColor = issued ? EinvIssuedColor : UiTheme.TextMuted;
                cell.Style.Font = issued ? BoldCell : null;
                cell.ToolTipText = issued
                    ? "국세청에 전송된 전자세금계산서(계산서)입니다 — 다시 넣을 수 없습니다."
                    : "세금계산서 목록에 장부 기록만 된 거래입니다(전자발행 전) — 다시 넣을 수 없습니다.";
            }

            var signed = DoorQrLink.SignedTxIds(_db);
            if (signed.Count > 0)
                foreach (DataGridViewRow row in _grid.Rows)
                    if (RowTransactionId(row) is long id && signed.ContainsKey(id))
                    {
                        var cell = row.Cells["Sign"];
                        cell.Value = "서명";
                        cell.ToolTipText = "받는 분 서명이 있는 전표입니다 — 누르면 서명을 봅니다.";
                    }
        }
        UpdateCheckedLabel();
    }

    private static void BlankZeroTax(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Acts only on non-null values in the Tax column.
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0 ||
            grid.Columns[e.ColumnIndex].Name != "Tax" || e.Value is null) return;
        var t = (Convert.ToString(e.Value) ?? "").Trim();
        if (t.Length == 0) return;
        // Any text made only of zeros, commas and dots after leading minus signs is blanked, such
        // as "0", "-0" or "0.00". A value like "1,000" stays visible.
        if (t.TrimStart('-').All(ch => ch is ',' or '.' or '0'))
        {
            e.Value = "";
            e.FormattingApplied = true;
        }
    }

    private void UpdateCheckedLabel()
    {
        var batchN = TotalBatchDeleteCount();
        if (_batchDeleteButton is not null)
        {
            var showBatch = batchN >= 2;
            var btnText = showBatch ? $"🗑 선택 삭제 ({batchN}건)" : "🗑 선택 삭제";
            // The layout is refreshed only when the button's text or visibility actually changes.
            if (_batchDeleteButton.Text != btnText || _batchDeleteButton.Visible != showBatch)
            {
                _batchDeleteButton.Text = btnText;
                _batchDeleteButton.Visible = showBatch;
                UpdateBottomLayout();
            }
        }

        var rows = BatchTargetRows();
        if (rows.Count == 0) { _checkedLabel.Text = ""; return; }
        decimal sum = 0;
        foreach (var r in rows)
            if (decimal.TryParse(Convert.ToString(r.Cells["Total"].Value)?.Replace(",", ""), out var n)) sum += n;
        var einvN = _kind == TransactionKind.Sale
            ? rows.Count(r => (Convert.ToString(r.Cells["Einv"].Value) ?? "").Length > 0) : 0;
        _checkedLabel.Text = $"☑ 체크 {rows.Count}건 · {UiHelpers.Money(sum)}원"
                             + (einvN > 0 ? $"   ⚠ 이미 세금계산서 발행 {einvN}건" : "");
        _checkedLabel.ForeColor = einvN > 0
            ? UiTheme.Danger
            : Color.FromArgb(180, 83, 9);
    }

    internal IReadOnlyCollection<long> CheckedForTest => _checked;
    internal void ToggleForTest(int rowIndex) => ToggleChecked(rowIndex);
    internal void ReloadForTest() => LoadRows();
    internal void SetItemNamesForTest(bool on) => _itemNames.Checked = on;
    internal string SummaryCellForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Summary"].Value) ?? "";

    /// <summary>
    /// Keeps separate item-name settings for the sale and purchase ledgers.
    /// </summary>
    private string ItemNamesKey => "ledger.item_names." + (_kind == TransactionKind.Sale ? "sale" : "purchase");

    /// <summary>
    /// Returns an empty string when no row has the given id.
    /// </summary>
    internal string EinvTextForTest(long transactionId) =>
        (from DataGridViewRow r in _grid.Rows where RowTransactionId(r) == transactionId select Convert.ToString(r.Cells["Einv"].Value) ?? "").FirstOrDefault() ?? "";
}
