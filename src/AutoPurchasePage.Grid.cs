namespace JalvaTec;

// 자동매입 — 품목 표의 칸 만들기와 표 이벤트(편집·서식·휠·지우기·더블클릭·클릭·오른쪽 메뉴).
internal sealed partial class AutoPurchasePage
{
    private void AddItemColumn(string name, string header, int width, bool readOnly = false)
    {
        var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = readOnly };
        // Hidden data columns ask for width 1: the grid keeps its minimum width (5) instead.
        column.Width = Math.Max(width, column.MinimumWidth);
        _items.Columns.Add(column);
    }

    private void OnItemsCellBeginEdit(object? sender, DataGridViewCellCancelEventArgs e)
    {
        // The value before the edit lets the end-edit handler tell a real change from an edit that
        // left the value as it was. Header cells store null.
        _editBefore = e.RowIndex >= 0 && e.ColumnIndex >= 0
            ? _items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value
            : null;
    }

    private void OnItemsCellEndEdit(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        object? before = _editBefore;
        bool changed = !SameCellValue(before, _items.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
        // Cleared first so a later edit never compares against this cell's old value.
        _editBefore = null;
        OnCellEdited(e.RowIndex, e.ColumnIndex, changed, before);
    }

    private void OnItemsCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _items.Rows.Count) return;
        string col = _items.Columns[e.ColumnIndex].Name;
        var row = _items.Rows[e.RowIndex];
        if (col == "Raw")
        {
            if (!RawVisibleFor(row))
            {
                e.Value = "";
                e.FormattingApplied = true;
            }
        }
        else if ((col == "Origin" || col == "Unit") && string.IsNullOrWhiteSpace(Convert.ToString(e.Value)))
        {
            // 상품에 원산지·단위가 잡혀 있으면 빈 칸에 흐리게 비춘다 — 표시만.
            var owner = ProductOf(row);
            string? back = owner is null ? null : col == "Origin" ? owner.Origin : owner.Unit;
            if (back is { Length: > 0 })
            {
                e.Value = back;
                e.CellStyle.ForeColor = UiTheme.TextFaint;
                e.FormattingApplied = true;
            }
        }
    }

    // Shift+휠 — 미리보기 확대/축소
    private void OnItemsMouseWheel(object? sender, MouseEventArgs e)
    {
        if ((ModifierKeys & Keys.Shift) != Keys.Shift || !_viewer.Visible || _viewer.Image is null) return;
        // One notch in and one out give back the same scale; the zoom is anchored at the centre.
        _viewer.ZoomBy(e.Delta > 0 ? 1.2f : 1f / 1.2f, new PointF(_viewer.Width / 2f, _viewer.Height / 2f));
        // The same wheel notch must not also scroll the grid.
        if (e is HandledMouseEventArgs handled) handled.Handled = true;
    }

    // Delete 로 칸을 비운 뒤
    private void OnItemsCellCleared(int r, int c)
    {
        var row = _items.Rows[r];
        string col = _items.Columns[c].Name;
        MarkHuman(row, col);
        // 규격을 손으로 지우면 이 줄의 표기는 사람 것
        if (col == "Spec") _editedRows.Add(row);
        if (col is "Qty" or "UnitPrice" or "Amount")
        {
            // 수량·단가만 바꾸면 금액칸은 예전 값 그대로라 줄이 어긋난다
            row.Cells["Amount"].Value = PurchaseMath.LineAmount(
                UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
        }
        RefreshCommissionRow(row);
        RecolorRow(row);
        UpdateTotal();
    }

    // 품목명 더블클릭 — 품목 찾기 창으로 고른다.
    private void OnItemsCellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || _items.Columns[e.ColumnIndex].Name != "Name") return;
        string typed = Convert.ToString(_items.Rows[e.RowIndex].Cells["Name"].Value) ?? "";
        // 고른 매입처가 있으면 그 거래처로 묶는다 — 없으면 입력된 상호로 찾은 매입처
        long partnerId = _selectedSupplierId > 0
            ? _selectedSupplierId
            : PartnerEntryFilter.FindActiveByName(_supplierCache, _partner.Text.Trim())?.Id ?? 0L;
        var picked = ProductSearchDialog.Pick(this, _db, typed, true, partnerId, TransactionKind.Purchase);
        if (picked is not null)
        {
            var row = _items.Rows[e.RowIndex];
            // The spec now comes from the picked product, so the row no longer counts as hand-edited.
            _editedRows.Remove(row);
            row.Cells["ProductId"].Value = picked.Id;
            row.Cells["Code"].Value = picked.Code;
            row.Cells["Name"].Value = picked.Name;
            ApplyProductSpec(row, picked.Spec);
            row.Cells["MatchBy"].Value = "user";
            MarkHuman(row, "Name");
            // 거래처 고정가가 우선, 없으면 품목 매입가 — 단가가 비었을 때만 채운다
            decimal autoPrice = TransactionEditForm.FixedPrice(_db, picked.Id, TransactionKind.Purchase) ?? picked.DefaultPurchasePrice;
            if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0 && autoPrice > 0)
                row.Cells["UnitPrice"].Value = autoPrice;
            RecomputeLine(row);
        }
        // 남은 편집 상태는 다음 틱에 정리한다
        BeginInvoke(new Action(() =>
        {
            try { _items.CancelEdit(); }
            catch (InvalidOperationException) { }
        }));
    }

    private void OnItemsCellValueChanged(object? sender, DataGridViewCellEventArgs e)
    {
        // Cells filled while the grid loads are not counted as user edits.
        if (_loadingGrid || e.RowIndex < 0 || e.ColumnIndex < 0) return;
        if (_items.Columns[e.ColumnIndex].Name is "Code" or "Name" or "Spec" or "Memo" or "Qty" or "UnitPrice"
            or "Amount" or "Shipper" or "Grade")
            _editCount++;
    }

    private void OnItemsCellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        string col = _items.Columns[e.ColumnIndex].Name;
        if (col == "Commission")
        {
            // 클릭 처리가 끝난 다음 틱에 띄운다. BeginInvoke needs a handle; without one it opens now.
            int pickedRow = e.RowIndex;
            if (IsHandleCreated) BeginInvoke(new Action(() => ShowCommissionPicker(pickedRow)));
            else ShowCommissionPicker(pickedRow);
        }
        else if (col == "Cancel")
        {
            ToggleStrike(_items.Rows[e.RowIndex]);
            UpdateTotal();   // 전표 합계에서 빠진다
        }
    }

    private void OnItemsStockAdjustClick(object? sender, EventArgs e) => OpenStockAdjust(_items.CurrentRow);
    private void OnItemsPrintSelectedLabelsClick(object? sender, EventArgs e) => PrintItemLabels(false);
    private void OnItemsPrintAllLabelsClick(object? sender, EventArgs e) => PrintItemLabels(true);
    private void OnItemsBulkSalePriceClick(object? sender, EventArgs e) => AskBulkMargin();
    private void OnItemsMoveToPromotionClick(object? sender, EventArgs e) => PurchaseSalePrice.SendToPromotion(this, _db, _menuRows);

    // 오른쪽 단추 — 여럿을 고른 안에서 눌렀으면 고른 줄 모두, 아니면 그 줄.
    private void OnItemsCellMouseDown(ContextMenuStrip menu, DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var selected = _items.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Distinct().ToList();
        if (selected.Count > 1 && selected.Contains(_items.Rows[e.RowIndex]))
        {
            // Bulk actions go in grid order, top to bottom.
            _menuRows = selected.OrderBy(r => r.Index).ToList();
        }
        else
        {
            // Moving the current cell can be refused; the menu still opens for the clicked row.
            try { _items.CurrentCell = _items.Rows[e.RowIndex].Cells[e.ColumnIndex]; }
            catch (InvalidOperationException) { }
            _menuRows = [_items.Rows[e.RowIndex]];
        }
        UiHelpers.ShowMenuAtCursorSmart(menu);
    }
}
