/*
 * Handles the 품목 grid's side features in the transaction edit form: the partner balance banner,
 * the current-row code line, trailing blank rows, the right-click menu, 매입 commission handling,
 * NO-column multi-row picking and row deletion. ReadPartnerInfo queries the database once into a
 * PartnerInfoData snapshot, and RenderPartnerInfo reformats that cached snapshot against the live
 * _gridSavedTotal. Commission state is split across _autoCommissionRows, which
 * ReapplyAutoCommission may clear, and _commissionOptOut, which blocks auto-fill. Picks live in
 * the _pickedRow anchor and the _pickedRows list, and MultiPickedRows feeds both delete paths
 * before either falls back to a single row.
 */
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class TransactionEditForm : FitDialogForm
{
    /// <summary>
    /// Builds the banner snapshot for one partner. The previous balance comes from the statement as
    /// of the slip date, with this slip's id passed along. The summary and the month fallback are
    /// based on today's date, not on the slip date.
    /// </summary>
    PartnerInfoData ReadPartnerInfo(Partner partner, bool monthShortcut)
    {
        var today = DateTime.Today;
        var slipDate = _date.Value.Date;
        var statement = _db.GetStatementBalance(_kind, partner.Id, slipDate, _id);
        var previous = statement.Previous;
        // When an already saved slip for the same partner is being edited and its stored date is
        // earlier than the date now picked, its saved total is subtracted from previous. For
        // example, a statement previous of 500,000 and a loaded total of 80,000 give 420,000.
        if (_id > 0 && _loadedSlip is { } loaded
            && loaded.Partner == partner.Id && loaded.Date.Date < slipDate)
        {
            previous -= loaded.Total;
        }
        var month = new DateTime(today.Year, today.Month, 1);
        // The current-month rows are always fetched because the month summary needs them, even
        // when the recent-trade line reads from the one-year range instead.
        var monthRows = _db.GetLedgerRows(_kind, partner.Id, month, today);
        // The month rows serve as the source only when the shortcut is requested and the month has
        // at least one row. Otherwise the last year up to today is queried.
        var source = monthShortcut && monthRows.Count > 0
            ? monthRows
            : _db.GetLedgerRows(_kind, partner.Id, today.AddYears(-1), today);
        // Takes the newest row by date, and among rows with the same date the one with the highest
        // Id. If there are no rows, the recent text says there is no trade.
        var recentRow = source.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id).FirstOrDefault();
        var recent = recentRow == null
            ? "최근 거래 없음"
            : $"최근 {recentRow.Date:MM-dd} {UiHelpers.Money(recentRow.TotalAmount)}원";
        var monthSummary = $"이번 달 {monthRows.Count}건 {UiHelpers.Money(monthRows.Sum(r => r.TotalAmount))}원";
        return new(partner.Name, previous, statement.Paid, statement.Discount,
            recent, monthSummary);
    }
    /// <summary>
    /// Combines the cached snapshot with the current grid total, so it changes as rows are edited
    /// without a new query. For example, previous 100,000 plus grid 30,000 minus paid 20,000 minus
    /// discount 5,000 gives 105,000.
    /// </summary>
    decimal FinalBalance(PartnerInfoData data)
        => data.Previous + _gridSavedTotal - data.Paid - data.Discount;
    string PartnerInfoText(PartnerInfoData data)
    {
        var (key, more) = PartnerInfoParts(data);
        return key + more;
    }
    (string Key, string More) PartnerInfoParts(PartnerInfoData data)
    {
        var previousLabel = _kind == TransactionKind.Sale ? "전미수" : "전미지급";
        var finalLabel = _kind == TransactionKind.Sale ? "최종미수금" : "최종미지급금";
        var final = FinalBalance(data);
        var key = $"📊 {data.Name}  ·  {previousLabel} {UiHelpers.Money(data.Previous)}원  ·  {finalLabel} {UiHelpers.Money(final)}원";
        var more = "  ·  " + data.RecentText + "  ·  " + data.MonthText;
        return (key, more);
    }
    /// <summary>
    /// Each label is assigned only when its text differs, so re-rendering unchanged values leaves
    /// the labels alone.
    /// </summary>
    void SetPartnerInfoText(string key, string more)
    {
        if (_partnerInfo.Text != key)
        {
            _partnerInfo.Text = key;
        }
        if (_partnerInfoMore.Text != more)
        {
            _partnerInfoMore.Text = more;
        }
    }

    /// <summary>
    /// Does nothing until a snapshot has been loaded. The key label turns to the danger colour
    /// whenever the final balance is above zero.
    /// </summary>
    void RenderPartnerInfo()
    {
        var data = _partnerInfoData;
        if (data == null)
        {
            return;
        }
        var (key, more) = PartnerInfoParts(data);
        SetPartnerInfoText(key, more);
        _partnerInfo.ForeColor = FinalBalance(data) > 0 ? UiTheme.DangerDark : UiTheme.TextSecondary;
    }
    internal int PartnerInfoQueryCountForTest { get; private set; }
    internal string PartnerInfoTextForTest => _partnerInfo.Text + _partnerInfoMore.Text;
    internal Label PartnerInfoKeyLabelForTest => _partnerInfo;
    internal Label PartnerInfoMoreLabelForTest => _partnerInfoMore;
    /// <summary>
    /// Bypasses the cached snapshot and queries directly with the month shortcut off. It returns
    /// the placeholder text when no partner resolves.
    /// </summary>
    internal string PartnerInfoDirectForTest()
        => ResolvePartner() is { } p ? PartnerInfoText(ReadPartnerInfo(p, false))
            : "거래처를 선택하면 전미수·최근 거래가 여기에 표시됩니다.";
    internal void UpdatePartnerInfoForTest() => UpdatePartnerInfo();
    internal (decimal Previous, decimal Final)? PartnerBalanceForTest
        => _partnerInfoData is { } d ? (d.Previous, FinalBalance(d)) : null;
    // Shows the current row's item code, or that one is assigned on save.
    void UpdateRowInfo()
    {
        var row = _items.CurrentRow;
        if (row == null || row.IsNewRow)
        {
            _rowInfo.Text = "";
            return;
        }
        var code = (Convert.ToString(row.Cells["Code"].Value) ?? "").Trim();
        // A row without a name shows nothing, even if it has a code. A named row without a code
        // says that one is assigned on save.
        if ((Convert.ToString(row.Cells["Name"].Value) ?? "").Trim().Length == 0)
        {
            _rowInfo.Text = "";
            return;
        }
        _rowInfo.Text = code.Length > 0
            ? "품목코드 " + code
            : "품목코드 — 저장 시 자동 부여";
    }
    // Keeps three blank rows below the current row. A bounded row
    // limit prevents the dynamic tail from growing indefinitely.
    void EnsureTrailingBlankRows()
    {
        // Bounds-checked, so indexes outside the grid count as having no name.
        bool HasName(int r) => r >= 0 && r < _items.Rows.Count
            && !string.IsNullOrWhiteSpace(Convert.ToString(_items.Rows[r].Cells["Name"].Value));
        var current = _items.CurrentCell?.RowIndex ?? -1;
        // Acts only when the current cell is in one of the last two rows. With 10 rows, index 8 or
        // 9 qualifies and index 7 returns. Nothing is added once the grid holds 500 rows.
        if (current < 0 || current < _items.Rows.Count - 2 || _items.Rows.Count >= 500)
        {
            return;
        }
        // Adds three rows only when either of the last two rows already has a name, so blank tail
        // rows don't multiply.
        if (HasName(_items.Rows.Count - 1) || HasName(_items.Rows.Count - 2))
        {
            AddEmptyRows(3);
        }
    }

    // Builds the right-click menu on the 품목 grid.
    void BuildItemsContextMenu()
    {
        // The menu is kept in _itemsMenu. Its items act on _items.CurrentRow at click time, not on
        // the row that was right-clicked.
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        _itemsMenu = menu;
        menu.Items.Add("✏ 품목 수정", null, (_, _) => EditProductForRow());
        menu.Items.Add("＋ 신규 품목 등록", null, (_, _) => RegisterNewProductForRow(false));
        menu.Items.Add("🔍 품목 검색", null, (_, _) =>
        {
            var cell = _items.CurrentCell;
            if (cell != null && cell.RowIndex >= 0 && !_items.Rows[cell.RowIndex].IsNewRow)
            {
                FillRowFromSearch(cell.RowIndex);
            }
        });
        // The commission submenu, the commission-clear item and the sale-price items exist only on
        // 매입 forms. The vendor list is read once, when the menu is built.
        if (_kind == TransactionKind.Purchase)
        {
            menu.Items.Add(new ToolStripSeparator());
            var up = new ToolStripMenuItem("🏷 상장수수료 적용");
            foreach (var vendor in _commissionVendors.Where(x => x.IsActive))
            {
                var text = $"{(vendor.IsDefault ? "★ " : "")}{vendor.Name} ({vendor.CommissionRate:0.##}%)";
                up.DropDownItems.Add(text, null, (_, _) => ApplyCommission(_items.CurrentRow, vendor));
            }
            // With no active vendor, the submenu holds a single disabled entry instead of being
            // empty.
            if (!_commissionVendors.Any(x => x.IsActive))
            {
                up.DropDownItems.Add("등록된 업체 없음").Enabled = false;
            }
            menu.Items.Add(up);
            menu.Items.Add("상장수수료 해제", null, (_, _) => ClearCommission(_items.CurrentRow));
            AddSalePriceMenu(menu);
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("📦 재고 조정 (F11)", null, (_, _) => OpenStockAdjust(_items.CurrentRow));
        var labelMenu = new ToolStripMenuItem("라벨 출력");
        labelMenu.DropDown.Font = menu.Font;
        labelMenu.DropDownItems.Add(_kind == TransactionKind.Sale ? "매출 수량만큼" : "매입 수량만큼",
            null, (_, _) => PrintItemLabels(true));
        labelMenu.DropDownItems.Add("한장", null, (_, _) => PrintItemLabels(false));
        menu.Items.Add(labelMenu);
        // Starts hidden. PrepareItemsMenu shows and fills it on each right-click when corners are
        // available.
        _cornerChangeMenu = new ToolStripMenuItem("🏷 코너 변경") { Visible = false };
        menu.Items.Add(_cornerChangeMenu);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("🗑 행 삭제 (F7)", null, (_, _) => DeleteCurrentItemRow());
        menu.Items.Add("＋ 행 추가 (F3)", null, (_, _) => InsertRowBelowCurrent());
        _items.CellMouseDown += (_, e) =>
        {
            // Only right-clicks on data cells open the menu. Header clicks have a negative row or
            // column index.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                PrepareItemsMenu(e.RowIndex, e.ColumnIndex);
                UiHelpers.ShowMenuAtCursorSmart(menu);
            }
        };
    }

    // Right-click row targeting: collects the context rows and shows the
    // corner change menu only when there are corners to choose from.
    void PrepareItemsMenu(int rowIndex, int columnIndex)
    {
        // Context rows are recomputed on every right-click, before the corner item's visibility is
        // decided.
        _contextRows = CornerTools.PrepareContextRows(_items, rowIndex, columnIndex);
        if (_cornerChangeMenu == null)
        {
            return;
        }
        // A missing corner helper is treated as having no corners, so the item stays hidden.
        var corners = _corner?.Corners ?? [];
        var eligible = _corner != null && corners.Count > 0 && _contextRows.Count > 0;
        _cornerChangeMenu.Visible = eligible;
        if (eligible)
        {
            CornerTools.FillChangeMenu(_cornerChangeMenu, corners, _contextRows!.Count,
                ChangeCornerOfContextRows);
        }
    }

    // Writes the chosen corner into every context row.
    void ChangeCornerOfContextRows(string corner)
    {
        if (_corner == null || _contextRows.Count == 0)
        {
            return;
        }
        _corner.SetRows(_contextRows, corner);
    }

    // Shows the commission-vendor picker for a 매입 row, anchored just below
    // that row's cell.
    void ShowCommissionPicker(int rowIndex)
    {
        // Returns silently when the form or grid is disposed, on non-매입 forms, or for an
        // out-of-range or new row.
        if (IsDisposed || _items.IsDisposed || _kind != TransactionKind.Purchase
            || rowIndex < 0 || rowIndex >= _items.Rows.Count || _items.Rows[rowIndex].IsNewRow)
        {
            return;
        }
        var row = _items.Rows[rowIndex];
        GridLayoutKit.RevealColumn(_items, "Commission");
        // If moving the current cell throws InvalidOperationException, the picker is still shown.
        try { _items.CurrentCell = row.Cells["Commission"]; }
        catch (InvalidOperationException) { }
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // Each lambda captures its own vendor and the row fixed at open time, so the choice
        // applies to that row even if the current row changes later.
        foreach (var vendor in _commissionVendors.Where(x => x.IsActive))
        {
            var text = $"{(vendor.IsDefault ? "★ 기본 · " : "")}{vendor.Name}  {vendor.CommissionRate:0.##}%";
            menu.Items.Add(text, null, (_, _) => ApplyCommission(row, vendor));
        }
        if (!_commissionVendors.Any(x => x.IsActive))
        {
            menu.Items.Add("등록된 업체 없음").Enabled = false;
        }
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("적용 안 함", null, (_, _) => ClearCommission(row));
        // Only one picker is kept. The previous one is disposed before it is replaced.
        _commissionMenu?.Dispose();
        _commissionMenu = menu;
        var cell = _items.GetCellDisplayRectangle(_items.Columns["Commission"].Index, rowIndex, true);
        // The coordinates are clamped to zero, so an empty rectangle for a cell that is not
        // displayed still yields a point at the grid's top-left. Disposal or invalid-state errors
        // while showing are swallowed.
        try { UiHelpers.ShowMenuSmart(menu, _items, new Point(Math.Max(0, cell.Left), Math.Max(0, cell.Bottom))); }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    void ApplyAutoCommission(DataGridViewRow row)
    {
        // Auto-fill is skipped for non-매입 forms, new rows, rows loaded from the saved slip,
        // opted-out rows, rows that already have a vendor id above zero, and rows without a name.
        if (_kind != TransactionKind.Purchase || row.IsNewRow || _loadedRows.Contains(row)
            || _commissionOptOut.Contains(row)
            || Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value)) > 0
            || (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim().Length == 0)
        {
            return;
        }
        var partner = ResolvePartner();
        if (partner == null || partner.Id <= 0)
        {
            return;
        }
        // The partner's default vendor is cached per partner id. ReapplyAutoCommission resets the
        // id to -1 to force a fresh lookup.
        if (_autoVendorPartnerId != partner.Id)
        {
            _autoVendorPartnerId = partner.Id;
            _autoVendorId = _db.GetPartnerCommissionVendor(partner.Id);
        }
        // The cached vendor id must match an active vendor in the loaded list, or nothing is
        // applied.
        var vendor = _commissionVendors.FirstOrDefault(x =>
            x.Id == _autoVendorId && x.IsActive);
        if (vendor == null)
        {
            return;
        }
        row.Cells["CommissionVendorId"].Value = vendor.Id;
        row.Cells["CommissionRate"].Value = vendor.CommissionRate;
        // Recording the row lets a later partner change strip this commission without touching
        // manual choices.
        _autoCommissionRows.Add(row);
    }

    // Clears the automatically applied commission from 매입 rows and refreshes
    // every row's pricing, so the partner's default vendor is looked up again.
    // Rows with a manually chosen commission stay untouched.
    void ReapplyAutoCommission()
    {
        if (_kind != TransactionKind.Purchase)
        {
            return;
        }
        // Resetting the cache makes the next auto-fill query the partner's default vendor again.
        _autoVendorPartnerId = -1;
        foreach (DataGridViewRow row in _items.Rows)
        {
            // Only rows in the auto set are reset. Manually chosen and opted-out rows keep their
            // values.
            if (!row.IsNewRow && _autoCommissionRows.Contains(row))
            {
                row.Cells["CommissionVendorId"].Value = 0;
                row.Cells["CommissionRate"].Value = 0;
                _autoCommissionRows.Remove(row);
            }
        }
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (!row.IsNewRow)
            {
                RefreshPricingForRow(row);
            }
        }
        UpdateTotalLabel();
    }

    void ApplyCommission(DataGridViewRow? row, CommissionVendor vendor)
    {
        if (row == null || row.IsNewRow)
        {
            return;
        }
        // A manual choice removes the row from both the opt-out and the auto sets, so reapplying
        // never clears it and auto-fill sees its vendor id as taken.
        _commissionOptOut.Remove(row);
        _autoCommissionRows.Remove(row);
        row.Cells["CommissionVendorId"].Value = vendor.Id;
        row.Cells["CommissionRate"].Value = vendor.CommissionRate;
        RefreshPricingForRow(row);
        UpdateTotalLabel();
    }

    void ClearCommission(DataGridViewRow? row)
    {
        if (row == null || row.IsNewRow)
        {
            return;
        }
        // Opting out blocks ApplyAutoCommission from refilling this row later.
        _commissionOptOut.Add(row);
        _autoCommissionRows.Remove(row);
        row.Cells["CommissionVendorId"].Value = 0;
        row.Cells["CommissionRate"].Value = 0;
        // Besides the vendor and rate, the stored amount, the displayed commission value and its
        // colours are reset.
        row.Cells["CommissionAmount"].Value = 0;
        row.Cells["Commission"].Value = null;
        row.Cells["Commission"].Style.BackColor = System.Drawing.Color.Empty;
        row.Cells["Commission"].Style.ForeColor = System.Drawing.Color.Empty;
        RefreshPricingForRow(row);
        UpdateTotalLabel();
    }

    // Highlights exactly one row as the NO multi-row picker's reference.
    void HighlightPickedRow(DataGridViewRow? row)
    {
        // Rows already removed from the grid no longer belong to _items and are skipped.
        foreach (var old in _pickedRows
            .Where(r => ReferenceEquals(r.DataGridView, _items)))
        {
            old.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
        }
        _pickedRows.Clear();
        if (_pickedRow != null && ReferenceEquals(_pickedRow.DataGridView, _items))
        {
            _pickedRow.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
        }
        _pickedRow = row;
        if (_pickedRow != null)
        {
            _pickedRows.Add(_pickedRow);
            _pickedRow.DefaultCellStyle.BackColor = PickedBack;
        }
    }

    // NO-column click rules: plain click selects one row; Shift extends the
    // highlighted range from the anchor; Ctrl toggles additional rows.
    void PickNoRow(DataGridViewRow row, Keys modifiers)
    {
        var anchor = _pickedRow;
        // For example, with anchor 2 a Shift-click on row 5 highlights rows 2 to 5 and keeps row 2
        // as the anchor for the next Shift-click.
        if ((modifiers & Keys.Shift) != 0 && anchor != null
            && ReferenceEquals(anchor.DataGridView, _items))
        {
            var from = Math.Min(anchor.Index, row.Index);
            var to = Math.Max(anchor.Index, row.Index);
            // HighlightPickedRow would clear anchor too, so re-read it and
            // clear without losing the anchor identity.
            var keep = _pickedRow;
            HighlightPickedRow(null);
            _pickedRow = keep;
            for (var i = from; i <= to; i++)
            {
                if (!_items.Rows[i].IsNewRow)
                {
                    AddPicked(_items.Rows[i]);
                }
            }
        }
        else if ((modifiers & Keys.Control) != 0 && _pickedRows.Count > 0)
        {
            // Ctrl+click toggles this row's highlight.
            if (_pickedRows.Remove(row))
            {
                row.DefaultCellStyle.BackColor = System.Drawing.Color.Empty;
            }
            else
            {
                AddPicked(row);
            }
            // The Ctrl-clicked row becomes the new anchor even when it was just toggled off.
            _pickedRow = row;
        }
        else
        {
            // Plain click: reset to just this row.
            HighlightPickedRow(row);
        }
        // The current cell moves to the NO column, and the cell selection is cleared so that only
        // the highlight marks the picked rows.
        try { _items.CurrentCell = row.Cells["No"]; }
        catch (InvalidOperationException) { }
        _items.ClearSelection();
    }

    /// <summary>
    /// Adds a row at most once and always applies the highlight colour.
    /// </summary>
    void AddPicked(DataGridViewRow row)
    {
        if (!_pickedRows.Contains(row))
        {
            _pickedRows.Add(row);
        }
        row.DefaultCellStyle.BackColor = PickedBack;
    }

    // The rows picked on the NO column when two or more are picked; otherwise
    // the rows of a multi-row cell selection. Returned in row order.
    List<DataGridViewRow> MultiPickedRows()
    {
        // The NO highlight (with or without Shift/Ctrl range picks) wins first
        // so a stale 품목 range selection can never pre-empt a NO pick.
        var pick = _pickedRows.Where(r => ReferenceEquals(r.DataGridView, _items) && !r.IsNewRow)
            .Distinct().ToList();
        // A single pick doesn't count as a multi pick, so the cell-selection fallback is tried.
        if (pick.Count > 1)
        {
            return pick.OrderBy(r => r.Index).ToList();
        }
        var cells = _items.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow)
            .Where(r => !r.IsNewRow).Distinct().ToList();
        // An empty list for one or zero rows tells the callers to use their single-row path.
        return cells.Count > 1 ? cells.OrderBy(r => r.Index).ToList() : [];
    }

    // Removes all picked rows after a single confirmation.
    bool DeleteMultiPickedRows()
    {
        // Returns false only when fewer than two rows are picked. True means the request was
        // handled, even when the user answered No.
        var rows = MultiPickedRows();
        if (rows.Count < 2)
        {
            return false;
        }
        // Rows without names are counted in the total but not listed. The message shows at most
        // six names, so nine names show six followed by 외 3.
        var names = rows.Select(r => (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim())
            .Where(n => n.Length > 0).ToList();
        if (!SuppressMessagesForTest && MessageBox.Show(this,
            $"선택한 {rows.Count}행을 삭제할까요?\n{string.Join(", ", names.Take(6))}{(names.Count > 6 ? $" 외 {names.Count - 6}" : "")}",
            "여러 행 삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return true;
        }
        // Highlights are cleared before removal, so no stale picks point at deleted rows.
        HighlightPickedRow(null);
        foreach (var r in rows.OrderByDescending(r => r.Index))
        {
            // Each deleted row is also dropped from _editedRows.
            _editedRows.Remove(r);
            _items.Rows.Remove(r);
        }
        return true;
    }

    // Test hook: drive the NO-column picker directly.
    internal void PickNoRowForTest(int rowIndex, Keys modifiers) => PickNoRow(_items.Rows[rowIndex], modifiers);
    internal void DeleteButtonForTest() => DeleteItemRowWithConfirm(_items.CurrentCell?.RowIndex ?? -1);

    // Removes the picked rows, or else the current row, when the user
    // presses 행 삭제.
    void DeleteCurrentItemRow()
    {
        // Unlike the confirm path, a single current row is removed here without a prompt.
        if (DeleteMultiPickedRows())
        {
            return;
        }
        var row = _items.CurrentRow;
        if (row == null || row.IsNewRow)
        {
            return;
        }
        _editedRows.Remove(row);
        // The anchor is cleared if it is the row being deleted.
        if (row == _pickedRow)
        {
            _pickedRow = null;
        }
        _items.Rows.Remove(row);
    }

    // A delete request right after the form opens is ignored rather than
    // popping a confirm the moment the form appears.
    bool JustOpened => (DateTime.Now - _shownAt).TotalMilliseconds < 700;

    void DeleteItemRowWithConfirm(int rowIndex)
    {
        if (JustOpened)
        {
            return;
        }
        if (DeleteMultiPickedRows())
        {
            return;
        }
        if (rowIndex < 0 || rowIndex >= _items.Rows.Count || _items.Rows[rowIndex].IsNewRow)
        {
            return;
        }
        var row = _items.Rows[rowIndex];
        var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        // Rows without a name are deleted without asking. Named rows need a Yes, unless messages
        // are suppressed.
        if (name.Length > 0 && !SuppressMessagesForTest
            && MessageBox.Show(this, "'" + name + "' 행을 삭제할까요?", "행 삭제",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }
        _editedRows.Remove(row);
        if (row == _pickedRow)
        {
            _pickedRow = null;
        }
        _items.Rows.Remove(row);
    }

    // Fills the 품목 row from the product picked in the 품목 search dialog.
    void FillRowFromSearch(int rowIndex)
    {
        // The row's current name text becomes the search filter. Without a resolved partner, id 0
        // is passed.
        var filter = Convert.ToString(_items.Rows[rowIndex].Cells["Name"].Value) ?? "";
        var partner = ResolvePartner()?.Id ?? 0;
        var picked = ProductSearchDialog.Pick(this, _db, filter, _kind == TransactionKind.Sale,
            partner, _kind);
        // If the dialog returns nothing, the row is left unchanged.
        if (picked != null)
        {
            FillRowFromProduct(rowIndex, picked);
        }
    }
}
