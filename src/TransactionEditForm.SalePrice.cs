/*
 * Purchase-specific behaviour and test hooks for the transaction edit form. Shipper suggestions
 * come from a per-partner cache that is seeded from recent purchase lines and topped up with
 * shippers already typed in the grid. For purchases, three trace columns are added, filled from
 * stored meat trades, validated before save and registered afterwards, returning a summary
 * message. A sale-price column, bulk-margin and promotion menu items, and post-save price storage
 * are delegated to PurchaseSalePrice, with rows taken from the context rows, the multi-picked rows
 * or the current row. The many ForTest members expose grid, menu and selector state to tests.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class TransactionEditForm : FitDialogForm
{
    /// <summary>
    /// Returns the cached collection for the resolved partner, using key 0 when no partner
    /// resolves. Every call also appends shippers typed in existing rows, so the cached collection
    /// only grows. For example, typing "A" into a row adds "A" to every later suggestion list for
    /// that partner.
    /// </summary>
    private AutoCompleteStringCollection ShipperSource()
    {
        // Key 0 never loads history, because RecentShippers returns an empty list for ids of 0 or
        // below.
        var partnerId = ResolvePartner()?.Id ?? 0L;
        if (!_shipperSources.TryGetValue(partnerId, out var source))
        {
            source = new AutoCompleteStringCollection();
            source.AddRange(RecentShippers(partnerId).ToArray());
            _shipperSources[partnerId] = source;
        }
        foreach (DataGridViewRow row in _items.Rows)
        {
            if (row.IsNewRow) continue;
            var shipper = ShipperOf(row);
            if (!string.IsNullOrEmpty(shipper) && !source.Contains(shipper)) source.Add(shipper);
        }
        return source;
    }

    /// <summary>
    /// Collects distinct, trimmed shipper names from this partner's purchase lines, newest first.
    /// On any database exception, it returns whatever it gathered before the failure, which may be
    /// empty.
    /// </summary>
    private List<string> RecentShippers(long partnerId)
    {
        var result = new List<string>();
        if (partnerId <= 0L) return result;
        try
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The window runs from 120 days ago to tomorrow. Sorting by date and then id before
            // Take(40) keeps the 40 newest entries, not an arbitrary 40.
            var ledger = _db.GetLedgerRows(TransactionKind.Purchase, partnerId,
                    DateTime.Today.AddDays(-120), DateTime.Today.AddDays(1), null)
                .OrderByDescending(r => r.Date)
                .ThenByDescending(r => r.Id)
                .Take(40);
            foreach (var entry in ledger)
            {
                foreach (var line in _db.GetTransactionItems(entry.Id))
                {
                    var shipper = (line.Shipper ?? "").Trim();
                    // The set ignores case, so "abc" after "ABC" is dropped and the spelling seen
                    // first, which is the newest, is kept.
                    if (shipper.Length > 0 && seen.Add(shipper)) result.Add(shipper);
                }
            }
        }
        catch (Exception)
        {
        }
        return result;
    }

    internal bool CornerColumnVisibleForTest => _items.Columns["Corner"].Visible;

    internal bool ShipperColumnVisibleForTest => _items.Columns["Shipper"].Visible;

    internal List<string> CornerChoicesForTest
    {
        get
        {
            // Yields an empty list instead of throwing when Corner is not a combo-box column.
            if (_items.Columns["Corner"] is not DataGridViewComboBoxColumn column) return new List<string>();
            return column.Items.Cast<object>().Select(x => Convert.ToString(x) ?? "").ToList();
        }
    }

    internal void PickCornerForTest(int rowIndex, string corner) => _corner?.Pick(_items.Rows[rowIndex], corner);

    internal void FillBlankCornersForTest(string corner) => _corner?.FillBlank(corner);

    internal List<string> ShipperSuggestionsForTest() => ShipperSource().Cast<string>().ToList();

    internal bool CornerFlowSkippedForTest => _items.FlowSkipColumns.Contains("Corner");

    internal void RefreshCornerColumnForTest() => UpdateCornerColumn();

    internal int CurrentRowIndexForTest => _items.CurrentCell?.RowIndex ?? -1;

    internal long SavedTransactionIdForTest { get; private set; }

    internal int SalePriceChangedForTest { get; private set; }

    internal string CreditWarningForTest { get; private set; }

    internal void SetDateForTest(DateTime date) => _date.Value = date;

    internal void SetMemoForTest(string memo) => _memo.Text = memo;

    internal bool MemoScrollForTest => _memo.ScrollBars == ScrollBars.Vertical;

    internal int TotalHeightForTest => _total.Height;

    /// <summary>
    /// Shows a vertical scrollbar only once the memo exceeds two lines. The line count is the line
    /// of the last character plus one, and an empty memo counts as one line. For example, text
    /// holding two line breaks gives index 2, so 3 lines, so a vertical scrollbar.
    /// </summary>
    private void UpdateMemoScroll()
    {
        var lines = _memo.TextLength == 0 ? 1 : _memo.GetLineFromCharIndex(_memo.TextLength) + 1;
        var bars = lines > 2 ? ScrollBars.Vertical : ScrollBars.None;
        // Assigns the property only when the value actually changes.
        if (_memo.ScrollBars != bars) _memo.ScrollBars = bars;
    }

    internal void SetQtyForTest(int rowIndex, decimal qty)
        => EditCellForTest(rowIndex, "Qty", qty.ToString(CultureInfo.InvariantCulture));

    internal void PayAndSaveForTest() => PayAndSave();

    internal string StockTextForTest(int rowIndex) => _stock?.TextFor(_items.Rows[rowIndex], true, out _) ?? "";

    internal bool ClickStockCellForTest(int rowIndex) => _stock?.ClickForTest(rowIndex) ?? false;

    internal int StockQueryCountForTest => _stock?.QueryCountForTest ?? 0;

    internal bool StockColumnReadOnlyForTest
    {
        get
        {
            var column = _items.Columns["Stock"];
            // True only when the Stock column exists, is read-only, is visible and is skipped by
            // flow navigation.
            return column is not null && column.ReadOnly && column.Visible && _items.FlowSkipColumns.Contains("Stock");
        }
    }

    internal void OpenStockAdjustForTest(int rowIndex) => OpenStockAdjust(_items.Rows[rowIndex]);

    internal bool CornerSelectorVisibleForTest => _cornerSelector.Visible;

    internal string CornerSelectorCurrentForTest => _cornerSelector.Current;

    internal IReadOnlyList<string> CornerSelectorChoicesForTest => _cornerSelector.Choices;

    internal void ChooseOrderCornerForTest(string corner) => _cornerSelector.ChooseForTest(corner);

    /// <summary>
    /// Drives the real context menu: it selects the rows, prepares the menu at the last row's Name
    /// cell, then clicks the sub-item whose text matches. An empty corner maps to the label of the
    /// clearing entry. It returns false if the menu is absent, unavailable or lacks that item. An
    /// empty index list throws at rows[rows.Count - 1].
    /// </summary>
    internal bool ChangeCornerForTest(IEnumerable<int> rowIndexes, string corner)
    {
        var rows = rowIndexes.ToList();
        SelectCellsForTest(rows);
        PrepareItemsMenu(rows[rows.Count - 1], _items.Columns["Name"].Index);
        var label = corner.Length == 0 ? "코너 삭제(공란)" : corner;
        var item = _cornerChangeMenu?.DropDownItems.OfType<ToolStripMenuItem>().FirstOrDefault(x => x.Text == label);
        if (_cornerChangeMenu is null || !_cornerChangeMenu.Available || item is null) return false;
        item.PerformClick();
        return true;
    }

    internal (bool, string, List<string>) CornerMenuForTest(int rowIndex)
    {
        PrepareItemsMenu(rowIndex, _items.Columns["Name"].Index);
        // Reports the corner submenu's availability, caption and item captions, or a neutral
        // triple when no menu was built.
        if (_cornerChangeMenu is not null)
            return (_cornerChangeMenu.Available, _cornerChangeMenu.Text ?? "",
                _cornerChangeMenu.DropDownItems.OfType<ToolStripMenuItem>().Select(x => x.Text ?? "").ToList());
        return (false, "", new List<string>());
    }

    internal int ContextRowCountForTest(int clickedRow) => CornerTools.ContextRows(_items, clickedRow).Count;

    internal int PrepareContextForTest(int rowIndex, string column)
        => CornerTools.PrepareContextRows(_items, rowIndex, _items.Columns[column].Index).Count;

    internal void SelectCellsForTest(IEnumerable<int> rowIndexes)
    {
        _items.ClearSelection();
        foreach (var index in rowIndexes) _items.Rows[index].Cells["Name"].Selected = true;
    }

    /// <summary>
    /// Purchases only. Each added column is put in FlowSkipColumns, so flow navigation passes over
    /// it. The attach button writes the chosen file's path into the current row's PurchaseSource
    /// cell and does nothing on the new row or with no current row.
    /// </summary>
    private void InitializePurchaseMeatColumns(FlowLayoutPanel bar)
    {
        if (_kind != TransactionKind.Purchase) return;
        foreach (var (name, header, width) in new[]
                 {
                     ("PurchaseTrace", "이력번호", 250),
                     ("PurchaseKg", "확인 kg", 105),
                     ("PurchaseSource", "이력 원본", 320),
                 })
        {
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
            _items.FlowSkipColumns.Add(name);
        }
        var attach = UiHelpers.SoftButton("이력 원본 첨부");
        attach.AutoSize = true;
        attach.Click += (_, _) =>
        {
            var row = _items.CurrentRow;
            if (row is null || row.IsNewRow) return;
            using var dialog = new OpenFileDialog { Filter = "영수증·명세서|*.pdf;*.jpg;*.jpeg;*.png" };
            if (dialog.ShowDialog(this) == DialogResult.OK) row.Cells["PurchaseSource"].Value = dialog.FileName;
        };
        bar.Controls.Add(attach);
    }

    /// <summary>
    /// Fills the trace columns for a saved purchase. Grid rows are paired with item ids by
    /// position, up to the shorter of the two lists. Only trades dated on the form's date are
    /// consulted.
    /// </summary>
    private void LoadPurchaseMeatColumns()
    {
        if (_kind != TransactionKind.Purchase || _id <= 0L) return;
        var ids = _db.TransactionItemIds(_id);
        var trades = _db.GetMeatTradeRows(_date.Value.Date, _date.Value.Date).ToDictionary(r => r.ItemId);
        var documents = _db.GetMeatDocuments().ToDictionary(d => d.Id);
        var lots = _db.GetMeatLots();
        for (var i = 0; i < Math.Min(ids.Count, _items.Rows.Count); i++)
        {
            if (!trades.TryGetValue(ids[i], out var trade)) continue;
            var cells = _items.Rows[i].Cells;
            cells["PurchaseTrace"].Value = trade.TraceNo;
            var itemId = ids[i];
            var lot = lots.FirstOrDefault(l => l.PurchaseItemId == itemId);
            var verified = trade.Detail.VerifiedKg;
            // Verified kg wins when positive. Otherwise the trade weight is used, but only if a
            // trace number or lot exists and the weight is positive. For example, verified 0, no
            // trace, no lot and weight 12 gives an empty cell.
            decimal? kg = verified > 0m ? verified
                : (trade.TraceNo.Length > 0 || lot is not null) && trade.WeightKg > 0m ? (decimal?)trade.WeightKg : null;
            cells["PurchaseKg"].Value = kg;
            // Without a lot the id is 0, and the document lookup then normally misses, leaving the
            // source cell untouched.
            var documentId = lot is null ? 0L : _db.GetMeatLotDocumentIds(lot.Id).FirstOrDefault();
            if (documents.TryGetValue(documentId, out var document))
            {
                try
                {
                    // If resolving the verified path throws, the source cell stays blank and
                    // loading continues with the next row.
                    cells["PurchaseSource"].Value = _db.VerifiedMeatDocumentPath(document);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Checks only non-blank kg cells, and skips sales and returns entirely. A kg value fails if it
    /// does not parse, is not positive, or differs from Qty when the row unit is kg. For example,
    /// unit kg, Qty 10 and kg 9.5 fails. The first failure focuses that cell and stops the check.
    /// </summary>
    private bool ValidateManualPurchaseMeat(List<(DataGridViewRow Row, int Index)> rows)
    {
        if (_kind != TransactionKind.Purchase || _return.Checked) return true;
        foreach (var (row, _) in rows)
        {
            var text = (Convert.ToString(row.Cells["PurchaseKg"].Value) ?? "").Trim();
            if (text.Length == 0) continue;
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            var unit = (Convert.ToString(row.Cells["Unit"].Value) ?? "").Trim();
            if (!decimal.TryParse(text, out var kg) || kg <= 0m || ScanChecks.SameUnit(unit, "kg") && kg != qty)
            {
                if (!SuppressMessagesForTest)
                    MessageBox.Show(this, "확인 kg는 양수여야 합니다. 매입 단위가 kg이면 원래 수량과 같아야 합니다.\n번호 연결을 위해 매입 수량을 임의로 바꾸지 마세요.", "이력 중량 확인");
                _items.CurrentCell = row.Cells["PurchaseKg"];
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Registers only rows carrying a trace number or source file, and returns "" when there are
    /// none or when the form is not an ordinary purchase. Exceptions become a message saying the
    /// purchase was saved but the link needs checking, so they never abort the caller.
    /// </summary>
    private string RegisterManualPurchaseMeat(long txId, string supplier, List<(DataGridViewRow Row, int Index)> rows, int offset)
    {
        if (_kind != TransactionKind.Purchase || _return.Checked) return "";
        static string Text(DataGridViewRow row, string column) => (Convert.ToString(row.Cells[column].Value) ?? "").Trim();
        var marked = rows.Where(r => Text(r.Row, "PurchaseTrace").Length > 0 || Text(r.Row, "PurchaseSource").Length > 0).ToArray();
        if (marked.Length == 0) return "";
        try
        {
            var lines = marked.Select(r =>
            {
                var kg = UiHelpers.DecimalFrom(r.Row.Cells["PurchaseKg"].Value);
                var qty = UiHelpers.DecimalFrom(r.Row.Cells["Qty"].Value);
                // The weight prefers a positive kg cell, then Qty when the unit is kg and Qty is
                // positive, and is null otherwise. For example, kg empty, unit kg and Qty 3 gives
                // a weight of 3.
                decimal? weight = kg > 0m ? kg
                    : ScanChecks.SameUnit(Text(r.Row, "Unit"), "kg") && qty > 0m ? (decimal?)qty : null;
                // The offset shifts the grid row index into the line numbering used by the saved
                // transaction.
                return new MeatScan.SaveLine(offset + r.Index, Text(r.Row, "Name"), Text(r.Row, "PurchaseTrace"), weight,
                    null, "", "", Text(r.Row, "Grade"), "", Text(r.Row, "PurchaseSource"), 0);
            }).ToList();
            var result = MeatScan.RegisterAfterPurchase(_db, txId, _date.Value.Date, supplier, lines, lines.Select(l => l.Image));
            ManualMeatResultForTest = result;
            return $"매입 저장 완료 · 이력번호함 연결 {result.Lots}행 · 원본/번호/kg 확인 대기 {result.Checks}행."
                + (result.DocId > 0L ? " 원본은 서류함에 보관했습니다." : " 원본 파일은 아직 연결되지 않았습니다.")
                + (result.Errors.Count > 0 ? "\n" + string.Join("\n", result.Errors) : "");
        }
        catch (Exception ex)
        {
            return "매입은 저장했지만 이력 연결은 확인이 필요합니다: " + ex.Message;
        }
    }

    private void AddPurchaseSalePriceColumn() => PurchaseSalePrice.AddColumn(_items, _kind == TransactionKind.Purchase);

    private void AddSalePriceMenu(ContextMenuStrip menu)
    {
        if (_kind != TransactionKind.Purchase) return;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("판매단가 일괄 적용…", null, (_, _) => AskBulkMargin());
        menu.Items.Add("행사로 넘기기…", null, (_, _) => SendRowsToPromotion());
    }

    /// <summary>
    /// Uses the right-click context rows first, then multi-picked rows, then the current row. It
    /// keeps only rows of this grid that are not the new row and have a name, removes duplicates
    /// and sorts by grid order.
    /// </summary>
    private List<DataGridViewRow> SalePriceTargetRows()
    {
        var rows = _contextRows.Count > 0 ? _contextRows.ToList() : MultiPickedRows();
        if (rows.Count == 0 && _items.CurrentRow is { } current) rows = new List<DataGridViewRow> { current };
        return rows
            .Where(r => ReferenceEquals(r.DataGridView, _items) && !r.IsNewRow
                && !string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)))
            .Distinct()
            .OrderBy(r => r.Index)
            .ToList();
    }

    /// <summary>
    /// Supplies the effective unit cost from price, quantity and commission cells, and serves as
    /// the cost callback for ApplyMargin.
    /// </summary>
    private static decimal RowCost(DataGridViewRow row)
        => PurchaseMath.EffectiveUnitCost(
            UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
            UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
            UiHelpers.DecimalFrom(row.Cells["CommissionAmount"].Value),
            UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value));

    internal static decimal? MarkupWon(decimal unitCost, decimal won, int roundTo)
        => PurchaseSalePrice.MarkupWon(unitCost, won, roundTo);

    internal int ApplyMarginToRows(IReadOnlyList<DataGridViewRow> rows, bool percent, decimal value, int roundTo)
        => PurchaseSalePrice.ApplyMargin(_items, rows, percent, value, roundTo, RowCost);

    /// <summary>
    /// Stops silently when no rows qualify or the margin dialog returns nothing. Otherwise it
    /// reports how many targeted rows the margin could not be applied to.
    /// </summary>
    private void AskBulkMargin()
    {
        var rows = SalePriceTargetRows();
        if (rows.Count == 0) return;
        if (PurchaseSalePrice.AskMargin(this, _db, rows.Count) is not { } margin) return;
        var (percent, value, roundTo) = margin;
        var applied = ApplyMarginToRows(rows, percent, value, roundTo);
        if (applied < rows.Count && !SuppressMessagesForTest)
            MessageBox.Show(this, $"{rows.Count - applied}행은 매입단가가 없어 넣지 못했습니다.", "판매단가 일괄 적용");
    }

    private void SendRowsToPromotion() => PurchaseSalePrice.SendToPromotion(this, _db, SalePriceTargetRows());

    /// <summary>
    /// Skips returns and appended saves as well as non-purchases, returning 0. It passes a null
    /// owner when messages are suppressed, which keeps dialogs out of tests.
    /// </summary>
    private int SavePurchaseSalePrices(long txId, bool appended, IReadOnlyList<TransactionLine> lines,
        IReadOnlyList<decimal?> prices, string partnerName)
    {
        if (_kind != TransactionKind.Purchase || _return.Checked || appended) return 0;
        return PurchaseSalePrice.SaveAfterPurchase(_db, txId, lines, prices, partnerName,
            SuppressMessagesForTest ? null : Owner);
    }

    private void LoadPurchaseSalePrices(TransactionDraft draft)
    {
        if (_kind == TransactionKind.Purchase) PurchaseSalePrice.LoadInto(_db, draft.Id, _items);
    }

    internal bool ColumnVisibleForTest(string name) => _items.Columns[name].Visible;

    /// <summary>
    /// Replaces the context rows, which SalePriceTargetRows then prefers over picked and current
    /// rows.
    /// </summary>
    internal void SetContextRowsForTest(IEnumerable<int> rowIndexes)
        => _contextRows = rowIndexes.Select(i => _items.Rows[i]).ToList();

    internal int ApplyMarginForTest(bool percent, decimal value, int roundTo)
        => ApplyMarginToRows(SalePriceTargetRows(), percent, value, roundTo);

    internal void SetSalePriceCellForTest(int row, decimal? price) => _items.Rows[row].Cells[SalePriceColumn].Value = price;

    internal decimal? SalePriceCellForTest(int row) => PurchaseSalePrice.Value(_items.Rows[row]);

    internal bool TradeRevisionApplied { get; private set; }

    internal bool TradeDeleted { get; private set; }

    internal long SavedTransactionIdForTrade => _savedTransactionId;

    /// <summary>
    /// Builds a top-docked, auto-sizing panel with a top-down flow holding one bold label, adds it
    /// to the form and returns it. The label is stored in _tradeBannerText so later text updates
    /// reach it, and each call repoints that field to the newest banner. The 1100-pixel maximum
    /// width makes long text wrap instead of widening the form.
    /// </summary>
    private Panel MakeTradeBanner(Color back, Color fore, string text)
    {
        var banner = new Panel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = back,
            Padding = new Padding(14, 10, 14, 10),
        };
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            BackColor = back,
        };
        _tradeBannerText = new StandardIconLabel
        {
            Text = text,
            AutoSize = true,
            MaximumSize = new Size(1100, 0),
            ForeColor = fore,
            Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 6),
        };
        flow.Controls.Add(_tradeBannerText);
        banner.Controls.Add(flow);
        Controls.Add(banner);
        return banner;
    }
}
