/*
 * Configures the editable order-entry grid `_parsed` and handles the row commands on it: its
 * columns, helper columns, context menu, keys and mouse events. Cell edits and Delete-key clears
 * go through a shared sequence of `RecalcRow`, `RecolorRow`, `RefreshDuplicateMarks` and
 * `UpdateTotal`. Per-row state lives in collections keyed by the row object, such as
 * `_editedRows`, `_manualPriceRows` and `_pasteBatch`. Because of that, moving rows by removing
 * and re-inserting them keeps this state, while deleting rows must purge it. Products reach a row
 * through `FillParsedRowFromProduct`, which is called from the search dialog, from new-product
 * registration, or when `ResolveEditedProduct` finds a match for an edited name.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

sealed partial class OrderInputPage : UserControl, IPageActivated
{
    /// <summary>
    /// Columns must be added before any line that looks them up by name, and
    /// `BuildParsedContextMenu` must run before `GridLayoutKit.Apply` so that `_parsedMenu` is
    /// already set. Every event handler here is attached with +=, so a second call would attach
    /// them all again.
    /// </summary>
    private void SetupParsedGrid()
    {
        _parsed.ReadOnly = false;
        _parsed.AllowUserToAddRows = false;
        _parsed.ShowCellToolTips = false;
        // These Enter-key settings apply only when the grid is an `EnterFlowGrid`; a plain grid
        // keeps its default Enter behaviour.
        if (_parsed is EnterFlowGrid entry)
        {
            entry.EnterMovesRight = true;
            entry.EnterCommitColumn = "UnitPrice";   // Enter는 단가칸에서 입력을 마무리한다.
            entry.AddRowRequested = AddOneBlankRow;  // 마지막 칸에서 Enter — 입력칸 한 줄 추가.
        }
        _parsed.RowHeadersVisible = false;
        _parsed.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _parsed.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(229, 235, 231);
        _parsed.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.TextStrong;

        AddTextColumn("No", "No", 42, true);
        AddTextColumn("Code", "품목코드", 80, true);
        // ProductId is a hidden data column. A value of 0 or less means no product is assigned,
        // and the badge lookup, the Code click and `ResolveEditedProduct` all test for this.
        AddTextColumn("ProductId", "PID", 1, true);
        _parsed.Columns["ProductId"].Visible = false;
        // Raw is hidden and keeps the first name text the row had: `FillParsedRowFromProduct` and
        // `ResolveEditedProduct` write it only while it is blank.
        AddTextColumn("Raw", "RAW", 1, true);
        _parsed.Columns["Raw"].Visible = false;
        AddTextColumn("Name", "품목명", 180, false);
        AddTextColumn("Origin", "원산지", 85, false);
        AddTextColumn("Grade", "등급", 75, false);
        AddTextColumn("Spec", "규격", 60, false);
        AddTextColumn("Unit", "단위", 52, false);
        AddTextColumn("Qty", "수량", 62, false);
        AddTextColumn("UnitPrice", "단가", 70, false);
        AddTextColumn("Amount", "금액", 80, false);
        // The header comes from `_recommendParts`. With None the column is hidden, and with any
        // value other than All its width is narrowed further down.
        AddTextColumn("RecommendedSalePrice", RecommendDisplay.Header(_recommendParts), 215, true);
        _parsed.Columns["RecommendedSalePrice"].Visible = _recommendParts != RecommendParts.None;
        AddTextColumn("Memo", "비고", 70, false);
        var del = new DataGridViewButtonColumn { Name = "Del", HeaderText = "삭제", Text = "✕", UseColumnTextForButtonValue = true, Width = 50 };
        _parsed.Columns.Add(del);
        var cornerNew = CornerColumn.CreateColumn();
        cornerNew.Width = 84;
        _parsed.Columns.Add(cornerNew);
        // DisplayIndex is set after Add so the column is already part of the grid; it places the
        // corner column right after No.
        cornerNew.DisplayIndex = _parsed.Columns["No"].DisplayIndex + 1;   // No 바로 옆
        // When a corner is picked, it is remembered per store only when a store is selected (id >
        // 0). The selector is then updated and duplicate marks are refreshed.
        _corner = new CornerColumn(_parsed, picked =>
        {
            if (_selectedStoreId > 0) _lastCorner[_selectedStoreId] = picked;
            _cornerSelector.SetCurrentSilently(picked);
            RefreshDuplicateMarks();
        });
        var stockNew = EntryStockColumn.CreateColumn();          // 재고칸
        _parsed.Columns.Add(stockNew);
        // Giving the stock column Qty's current DisplayIndex puts it in that slot and shifts Qty
        // one place right, so stock sits just left of quantity.
        stockNew.DisplayIndex = _parsed.Columns["Qty"].DisplayIndex;   // 수량칸 왼쪽
        _stock = new EntryStockColumn(_parsed, _db, row => OpenStockAdjust(row));
        SaleManualCost.Attach(_parsed, _db);                     // 수기 매입원가

        // 여러 행/칸을 골라(Ctrl·Shift) 한꺼번에 지우거나 옮긴다.
        _parsed.MultiSelect = true;
        BuildParsedContextMenu();

        _parsed.Columns["Code"].Visible = false;                 // 코드칸은 숨기고 품목명 옆에 코드를 표시
        UiHelpers.ShowCodeInName(_parsed, "Name", "Code");
        _parsed.Columns["Memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        UiHelpers.EnableCellCursor(_parsed);
        // With "#,0.##", 12345.678 displays as 12,345.68 and 1000 displays as 1,000.
        foreach (var name in new[] { "Qty", "UnitPrice", "Amount" })
        {
            _parsed.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _parsed.Columns[name].DefaultCellStyle.Format = "#,0.##";
        }
        _parsed.Columns["Amount"].ToolTipText = "수량과 금액만 넣으면 단가는 자동으로 계산됩니다 (금액은 넣은 값 그대로 저장)";
        _parsed.Columns["RecommendedSalePrice"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _parsed.Columns["RecommendedSalePrice"].DefaultCellStyle.Format = "#,0.##";
        _parsed.Columns["RecommendedSalePrice"].DefaultCellStyle.Font = UiHelpers.HeaderFont;
        if (_recommendParts != RecommendParts.All)   // 표시 항목에 맞춘 폭
        {
            var recCol = _parsed.Columns["RecommendedSalePrice"];
            recCol.Width = RecommendDisplay.SuggestedWidth(recCol, _recommendParts);
        }
        GridLayoutKit.Apply(_parsed, "OrderInput.parsed",
            new[] { "Name", "Qty", "UnitPrice", "Amount" },
            rowMenu: _parsedMenu,
            essential: new[] { "No", "Corner", "Origin", "Spec", "Unit", "Del", "RecommendedSalePrice" });
        // 품목명칸 — 상품그룹에 속한 품목의 배지.
        ProductGroupHierarchy.AttachGridBadges(_parsed, rowIndex =>
        {
            // A badge is returned only for an assigned product (pid > 0) that has an entry in
            // `_groupBadges`; otherwise the default value is returned.
            long pid = Convert.ToInt64(UiHelpers.DecimalFrom(_parsed.Rows[rowIndex].Cells["ProductId"].Value));
            return pid > 0 && _groupBadges.TryGetValue(pid, out var badge) ? badge : default;
        }, "Name");
        _parsed.CellEndEdit += (_, e) =>
        {
            // Negative indices come from header cells, which are not data.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            var row = _parsed.Rows[e.RowIndex];
            string col = _parsed.Columns[e.ColumnIndex].Name;
            if (col == "Corner")
            {
                RefreshDuplicateMarks();
                return;
            }
            // A variant-field edit records which field was changed last and marks the row as
            // edited. A price or amount edit adds the row to `_manualPriceRows`.
            if (col is "Origin" or "Spec" or "Unit" or "Grade") { _lastEditedVariantField[row] = col; _editedRows.Add(row); }
            if (col is "UnitPrice" or "Amount") _manualPriceRows.Add(row);
            // For a Name edit the product is resolved first, then defaults and the default corner
            // are applied. A match has already run `FillParsedRowFromProduct` by the time the
            // general recalculation below runs.
            if (col == "Name")
            {
                ResolveEditedProduct(e.RowIndex);    // 품목명을 고치면 품목을 다시 찾는다
                ApplyRowDefaults(row);
                ApplyDefaultCorner(row);
            }
            RecalcRow(e.RowIndex, col);
            RecolorRow(row);
            RefreshDuplicateMarks();
            UpdateTotal();
        };
        if (_parsed is EnterFlowGrid entryFlow)
        {
            entryFlow.DeleteSelectionRequested = DeleteSelectedRows;  // Delete 키 — 행 삭제 여부를 돌려준다
            // Unlike CellEndEdit, a clear does not re-resolve the product when Name is emptied,
            // does not add the row to `_manualPriceRows`, and does not record
            // `_lastEditedVariantField`.
            entryFlow.CellCleared = (r, c) =>                        // Delete 후 — 코너칸이면 중복 표시만 갱신, 그 밖의 칸은 재계산
            {
                if (_parsed.Columns[c].Name == "Corner") { RefreshDuplicateMarks(); return; }
                string cleared = _parsed.Columns[c].Name;
                if (cleared is "Origin" or "Spec" or "Unit" or "Grade") _editedRows.Add(_parsed.Rows[r]);
                RecalcRow(r, _parsed.Columns[c].Name);
                RecolorRow(_parsed.Rows[r]);
                RefreshDuplicateMarks();
                UpdateTotal();
            };
        }
        _parsed.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string col = _parsed.Columns[e.ColumnIndex].Name;
            // The Del button removes only the clicked row, through the same path as the menu and
            // the Delete key.
            if (col == "Del") RemoveOrderRows(new[] { _parsed.Rows[e.RowIndex] });
            else if (col == "Code")
            {
                // 코드칸 클릭 — 품목이 잡혀 있으면 품목 검색으로 바꾸고, 미지정(품목코드 0)인 행일 때만 신규 등록
                var codeRow = _parsed.Rows[e.RowIndex];
                // A row without a product opens new-product registration. A row with a product
                // reopens the search, seeded with the current name.
                if (Convert.ToInt64(UiHelpers.DecimalFrom(codeRow.Cells["ProductId"].Value)) <= 0)
                    RegisterNewProductForRow(e.RowIndex);
                else
                {
                    var picked = ProductSearchDialog.Pick(this, _db, Convert.ToString(codeRow.Cells["Name"].Value) ?? "", true, _selectedStoreId, TransactionKind.Sale);
                    if (picked != null) FillParsedRowFromProduct(e.RowIndex, picked);
                }
            }
        };
        _parsed.CellMouseEnter += (_, e) =>
        {
            // Only these two columns show the custom tooltip, and only when the cell carries text.
            // It opens under the cell's left edge for 10000 ms; built-in cell tooltips are turned
            // off above so the two do not overlap.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _parsed.Columns[e.ColumnIndex].Name is not ("RecommendedSalePrice" or "UnitPrice")) return;
            var cell = _parsed.Rows[e.RowIndex].Cells[e.ColumnIndex];
            if (cell.ToolTipText.Length == 0) return;
            var rect = _parsed.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            _pricingToolTip.Show(cell.ToolTipText, _parsed, rect.Left, rect.Bottom, 10000);
        };
        _parsed.CellMouseLeave += (_, e) => { if (e.ColumnIndex >= 0 && _parsed.Columns[e.ColumnIndex].Name is "RecommendedSalePrice" or "UnitPrice") _pricingToolTip.Hide(_parsed); };
        _parsed.RowPostPaint += (_, e) =>   // 붙여넣기 묶음 경계선
        {
            // Row 0 has no previous row. A 2-pixel line is drawn only where both rows belong to
            // paste batches and the batch numbers differ. For example, rows 3–4 in batch 1 and row
            // 5 in batch 2 get a line at the top of row 5; typed rows never get one.
            if (e.RowIndex <= 0 || e.RowIndex >= _parsed.Rows.Count) return;
            if (!_pasteBatch.TryGetValue(_parsed.Rows[e.RowIndex], out int batch) || !_pasteBatch.TryGetValue(_parsed.Rows[e.RowIndex - 1], out int prev) || batch == prev) return;
            using var pen = new Pen(BatchDivider, 2f);
            int boundary = e.RowBounds.Top + 1;
            e.Graphics.DrawLine(pen, e.RowBounds.Left, boundary, e.RowBounds.Right, boundary);
        };
        _parsed.CellDoubleClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _parsed.Columns[e.ColumnIndex].Name != "Name") return;
            string typed = Convert.ToString(_parsed.Rows[e.RowIndex].Cells["Name"].Value) ?? "";
            var picked = ProductSearchDialog.Pick(this, _db, typed, true, _selectedStoreId, TransactionKind.Sale);
            if (picked != null) FillParsedRowFromProduct(e.RowIndex, picked);
            // The edit the double-click may have started is cancelled after current event
            // processing ends. If the cancel throws `InvalidOperationException`, the exception is
            // ignored.
            BeginInvoke(new Action(() => { try { _parsed.CancelEdit(); } catch (InvalidOperationException) { } }));
        };
    }

    private void BuildParsedContextMenu()
    {
        // The menu is also stored in `_parsedMenu`, which `GridLayoutKit.Apply` later receives as
        // the row menu.
        var menu = _parsedMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        menu.Items.Add("선택 항목 삭제", null, (_, _) => ClearSelectedCells());   // 현재 칸의 값 지움
        // `_contextRows` is filled by `PrepareParsedMenu` on the right-click that opens this menu,
        // which is why the null-forgiving operator is used.
        menu.Items.Add("선택 행 삭제", null, (_, _) => RemoveOrderRows(_contextRows!));
        menu.Items.Add("전체 삭제", null, (_, _) => ResetOrderInput());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("▲ 위로 옮기기 (Alt+↑)", null, (_, _) => MoveOrderRows(_contextRows!, -1));
        menu.Items.Add("▼ 아래로 옮기기 (Alt+↓)", null, (_, _) => MoveOrderRows(_contextRows!, 1));
        // `int.MinValue` and `int.MaxValue` are sentinels that `MoveOrderRows` reads as "to the
        // top" and "to the bottom".
        menu.Items.Add("⤒ 맨 위로", null, (_, _) => MoveOrderRows(_contextRows!, int.MinValue));
        menu.Items.Add("⤓ 맨 아래로", null, (_, _) => MoveOrderRows(_contextRows!, int.MaxValue));
        _parsed.KeyDown += (_, e) =>
        {
            // Alt+↑/↓ — 골라진 칸의 행들(없으면 현재 행)을 한 칸 옮긴다.
            if (e.Alt && e.KeyCode is Keys.Up or Keys.Down)
            {
                var current = _parsed.CurrentRow;
                // The rows to move are the distinct rows owning the selected cells. If none
                // qualify, the current row is moved alone.
                if (current != null && !current.IsNewRow)
                {
                    var rows = _parsed.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Where(r => !r.IsNewRow).Distinct().ToList();
                    MoveOrderRows(rows.Count > 0 ? rows : new List<DataGridViewRow> { current }, e.KeyCode == Keys.Up ? -1 : 1);
                    e.Handled = true;
                    e.SuppressKeyPress = true;   // 기본 키이동은 하지 않는다(행 이동만)
                }
            }
        };
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("📦 재고 조정 (F11)", null, (_, _) => OpenStockAdjust(_parsed.CurrentRow));
        // Hidden until `PrepareParsedMenu` finds corners and context rows to offer.
        _cornerChangeMenu = new ToolStripMenuItem("🏷 코너 변경") { Visible = false };  // 우클릭한 행들의 코너를 한꺼번에 바꾼다
        menu.Items.Add(_cornerChangeMenu);
        GridExport.RegisterManualMenu(_parsed, menu, "매출 입력");
        _parsed.CellMouseDown += (_, e) =>
        {
            // Only right-clicks on data cells open the menu, and the context rows are prepared
            // before it is shown.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0)
            {
                PrepareParsedMenu(e.RowIndex, e.ColumnIndex);
                UiHelpers.ShowMenuAtCursorSmart(menu);
            }
        };
        Disposed += (_, _) => menu.Dispose();
    }

    /// <summary>
    /// Rows are collected from both the selected cells and the selected rows, deduplicated, and the
    /// new row is excluded. Two or more rows are removed. A single row is removed only when the
    /// current cell is in No; otherwise it returns false, so a lone Qty cell selection leaves the
    /// row in place.
    /// </summary>
    private bool DeleteSelectedRows()
    {
        // 여러 행이 골라진 경우 골라진 행을 한 번에 지운다
        var rows = _parsed.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow).Concat(_parsed.SelectedRows.Cast<DataGridViewRow>())
            .OfType<DataGridViewRow>().Where(r => !r.IsNewRow).Distinct().ToList();
        // 한 행만 골랐으면 No칸에서만 행을 지운다.
        if (rows.Count < 2 && _parsed.CurrentCell?.OwningColumn?.Name != "No")
            return false;
        RemoveOrderRows(rows);
        return true;
    }

    /// <summary>행을 화면 순서대로 위/아래로 옮긴다. 마지막으로 이름이 채워진 줄 아래로는 내려가지 않는다.
    /// 두 줄을 맞바꾸지 않고 행 객체를 빼서 다시 넣어 위치만 옮긴다.
    /// 화면 전용 상태(_editedRows/_manualPriceRows/_pasteBatch/_dupRows/_cornerHints)는 행 객체에 묶여 있어 함께 옮겨진다.</summary>
    private void MoveOrderRows(IEnumerable<DataGridViewRow> rows, int step)
    {
        // If the pending edit cannot be committed, nothing moves.
        if (!_parsed.EndEdit()) return;   // 편집 중인 칸을 먼저 마무리한다
        var sel = rows.Where(r => r.DataGridView == _parsed && !r.IsNewRow).Distinct().OrderBy(r => r.Index).ToList();
        if (sel.Count == 0) return;
        // `lastFilled` is the index of the last row whose Name is not blank, or -1 when no row has
        // a name.
        int lastFilled = -1;
        for (int i = 0; i < _parsed.Rows.Count; i++)
            if (!_parsed.Rows[i].IsNewRow && !string.IsNullOrWhiteSpace(Convert.ToString(_parsed.Rows[i].Cells["Name"].Value)))
                lastFilled = i;
        int from0 = sel[0].Index;
        int to = step == int.MinValue ? 0
            : step == int.MaxValue ? Math.Max(0, lastFilled - sel.Count + 1)
            : from0 + step;
        // The upper bound lets the block end at `lastFilled`, or at its own last row if that is
        // lower down. Example: names in rows 0–6 and rows 2–3 selected; a step of +1 gives to=3,
        // and the bottom command gives 6−2+1=5, so the rows land at 5–6. Selected rows that were
        // not adjacent end up adjacent at `to`.
        to = Math.Clamp(to, 0, Math.Max(0, Math.Max(lastFilled, sel[^1].Index) - sel.Count + 1));
        if (to == from0) return;
        // All rows are removed before inserting. `to` is measured in the shortened list, and the
        // clamp keeps `to + i` within it.
        foreach (var r in sel) _parsed.Rows.Remove(r);
        for (int i = 0; i < sel.Count; i++) _parsed.Rows.Insert(to + i, sel[i]);
        _parsed.ClearSelection();
        foreach (var r in sel) r.Selected = true;
        // Setting CurrentCell can throw `InvalidOperationException`; in that case the current cell
        // is left as it is.
        try { _parsed.CurrentCell = sel[0].Cells["Name"]; }
        catch (InvalidOperationException) { }
        RenumberRows();
        _parsed.Invalidate();
    }

    /// <summary>테스트용 진입점 — 행 번호로 행 객체를 골라 옮긴다.</summary>
    internal void MoveRowsForTest(int fromRow, int count, int step)
        => MoveOrderRows(Enumerable.Range(fromRow, count).Select(i => _parsed.Rows[i]).ToList(), step);

    private void RemoveOrderRows(IEnumerable<DataGridViewRow> rows)
    {
        // Rows are removed from the bottom up. Before each row leaves the grid, its entries in the
        // row-keyed collections are dropped so they do not keep removed rows.
        if (!_parsed.EndEdit()) return;   // 편집 중인 칸을 먼저 마무리한다
        foreach (var row in rows.Where(r => r.DataGridView == _parsed && !r.IsNewRow).Distinct().OrderByDescending(r => r.Index).ToList())
        {
            _editedRows.Remove(row);
            _manualPriceRows.Remove(row);
            _pasteBatch.Remove(row);
            _dupRows.Remove(row);
            _cornerHints.Remove(row);
            _parsed.Rows.Remove(row);
        }
        RenumberRows();
        RefreshDuplicateMarks();
        UpdateTotal();
    }

    /// <summary>현재 칸의 값만 지운다 — 읽기 전용 칸과 새 행은 건드리지 않는다.</summary>
    private void ClearSelectedCells()
    {
        // Only the current cell is cleared. A failed commit, a read-only cell or the new row stops
        // it.
        if (!_parsed.EndEdit()) return;
        var cur = _parsed.CurrentCell;
        if (cur == null || cur.ReadOnly || cur.OwningRow == null || cur.OwningRow.IsNewRow) return;
        // After the value is nulled, `CellCleared` is invoked so the same recalculation runs as
        // for the Delete key.
        cur.OwningRow.Cells[cur.ColumnIndex].Value = null;
        if (_parsed is EnterFlowGrid entry) entry.CellCleared?.Invoke(cur.RowIndex, cur.ColumnIndex);
    }

    /// <summary>테스트/검증용 진입점 — 행 우클릭과 같은 경로로 컨텍스트 행을 잡은 뒤 제거한다.</summary>
    internal void DeleteContextRowsForTest(int row, int col)
    {
        // Runs the same preparation as a right-click on that cell, then removes the rows it
        // selected.
        PrepareParsedMenu(row, col);
        RemoveOrderRows(_contextRows!);
    }

    private void PrepareParsedMenu(int rowIndex, int columnIndex)
    {
        // The corner-change item is shown only when corners exist and at least one context row was
        // found. Its handler reads `_contextRows` at click time.
        _contextRows = CornerTools.PrepareContextRows(_parsed, rowIndex, columnIndex);
        if (_cornerChangeMenu == null) return;
        var corners = _corner?.Corners ?? (IReadOnlyList<string>)Array.Empty<string>();
        bool show = corners.Count > 0 && _contextRows.Count > 0;
        _cornerChangeMenu.Visible = show;
        if (show) CornerTools.FillChangeMenu(_cornerChangeMenu, corners, _contextRows.Count,
            corner => _corner?.SetRows(_contextRows!, corner));
    }

    /// <summary>품목이 지정되지 않은 행의 코드칸 클릭 — 행의 값으로 품목 등록창을 띄우고,
    /// 저장되면 그 품목으로 행을 채운다.</summary>
    private void RegisterNewProductForRow(int rowIndex)
    {
        // The registration form is prefilled with id 0 and the row's name, origin, spec, unit and
        // grade.
        var row = _parsed.Rows[rowIndex];
        string name = Convert.ToString(row.Cells["Name"].Value) ?? "";
        using var edit = new ProductEditForm(new Product(0, "", name,
            Convert.ToString(row.Cells["Origin"].Value) ?? "", Convert.ToString(row.Cells["Spec"].Value) ?? "",
            Convert.ToString(row.Cells["Unit"].Value) ?? "개", 0m, 0m, true, "신규", name,
            Convert.ToString(row.Cells["Grade"].Value) ?? ""), _db);
        // If the dialog is cancelled, nothing is saved and the row is left unchanged.
        if (edit.ShowDialog(this) != DialogResult.OK) return;
        // The product is saved first so pricing can be applied under its new id, and then it is
        // reloaded. Caches are rebuilt and the row is filled only when the reload returns a
        // product.
        long pid = _db.SaveProduct(edit.Value);
        edit.ApplyPricing(_db, pid);
        var saved = _db.GetProduct(pid);
        if (saved != null) { InvalidateItemCache(); BuildItemCands(); FillParsedRowFromProduct(rowIndex, saved); }
    }

    /// <summary>그리드 한 행에 품목을 채운다. 자동 단가가 있을 때만 단가칸을 채운다.</summary>
    private void FillParsedRowFromProduct(int rowIndex, Product p)
    {
        // Picking a product clears the edited and manual-price marks, marks the row as user-picked
        // and forgets any earlier rename. It then writes the product fields, keeping Raw if it was
        // already set.
        var row = _parsed.Rows[rowIndex];
        _editedRows.Remove(row);
        _manualPriceRows.Remove(row);
        _userPickedRows.Add(row);
        _renamedFromProduct.Remove(row);
        row.Cells["ProductId"].Value = p.Id;
        row.Cells["Code"].Value = p.Code;
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Raw"].Value))) row.Cells["Raw"].Value = p.Name;
        row.Cells["Name"].Value = p.Name;
        row.Cells["Origin"].Value = p.Origin;
        row.Cells["Grade"].Value = p.Grade;
        row.Cells["Spec"].Value = p.Spec;
        row.Cells["Unit"].Value = p.Unit;
        decimal autoUnitPrice = AutoSalePrice(p);   // 자동 단가가 0보다 클 때만 채우고, 아니면 기존 값을 둔다.
        // The price is written only when the automatic price is above 0. With 0, a typed 1500
        // stays in the cell.
        if (autoUnitPrice > 0) row.Cells["UnitPrice"].Value = autoUnitPrice;
        ApplyRowDefaults(row);
        // A null column asks `RecalcRow` for a full recalculation rather than one driven by a
        // single edited cell.
        RecalcRow(rowIndex, null);
        RecolorRow(row);
        UpdateTotal();
    }

    /// <summary>품목명칸을 고친 뒤 호출 — 이름이 지금 품목과 같으면 그대로 두고,
    /// 다르면 거래처 별칭과 품목 목록에서 다시 찾는다. 찾으면 그 품목으로 채우고,
    /// 못 찾으면 품목 지정을 풀고 수정된 행으로 표시한다.</summary>
    private void ResolveEditedProduct(int rowIndex)
    {
        var row = _parsed.Rows[rowIndex];
        // The name is trimmed. If it equals the assigned product's name ignoring case (for example
        // "apple" against "Apple"), the row is left untouched.
        string name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
        long productId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));
        Product? original = _productById.GetValueOrDefault(productId);
        if (original != null && original.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return;
        // The store's alias id is 0 when no alias matches. The match also uses the row's spec,
        // grade and unit.
        long aliasId = _db.FindAliasProductId(_selectedStoreId, name) ?? 0;   // 거래처 전용 별칭
        Product? resolved = MatchProduct(ProductEntryFilter.ForNewEntry(_productById!.Values), name, Convert.ToString(row.Cells["Spec"].Value) ?? "",
            Convert.ToString(row.Cells["Grade"].Value) ?? "", Convert.ToString(row.Cells["Unit"].Value) ?? "", aliasId);
        if (resolved != null)
        {
            FillParsedRowFromProduct(rowIndex, resolved);
            return;
        }
        // For an empty name, the rename memory and the last-edited field are dropped. For a
        // renamed user-picked product, the earlier product is kept and Name is recorded as the
        // last edited field.
        if (name.Length == 0)
        {
            _renamedFromProduct.Remove(row);
            _lastEditedVariantField.Remove(row);
        }
        else if (original != null && _userPickedRows.Contains(row))
        {
            _renamedFromProduct[row] = original;   // 사용자가 고른 품목의 이름을 고친 경우 — 고치기 전 품목을 기억한다
            _lastEditedVariantField[row] = "Name";
        }
        // With no match, the product is unassigned (id 0, empty code), Raw takes the name if it
        // was blank, and the row is marked as edited.
        row.Cells["ProductId"].Value = 0;   // 품목 지정 해제
        row.Cells["Code"].Value = "";
        if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Raw"].Value)))
            row.Cells["Raw"].Value = name;
        _editedRows.Add(row);
    }
}
