
/*
 * Builds and wires the item grid of the auto-purchase page, adds small factories for its buttons,
 * and exposes grid, chip, tree and split state to tests. SetupItemsGrid first adds every column,
 * including hidden width-1 columns that carry per-row data such as ids, the scan box and source
 * page. It then fixes their order through DisplayIndex, sets widths and formats, and hooks the
 * edit, format, sort and mouse events and a context menu. SetupItemsColumnChooser runs afterwards,
 * so a saved layout is applied before the program decides, from row data and commission vendors,
 * whether Shipper, Commission, effective cost and Barcode columns are visible.
 */
namespace JalvaTec;

/// <summary>
/// 자동 구매 전표 — AI 명세서 결과를 바로 저장하지 않고, 사장님이 원본과 나란히
/// 확인·수정한 뒤 저장합니다.
/// 화면 구성: 왼쪽 트리 | 오른쪽 원본·엑셀·메모 | 맨 아래 저장.
/// </summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{

    internal List<string> IssueCellsForTest()
    {
        // Each issue becomes a "row:column:kind" string so tests can compare plain text.
        return CollectIssues().Select(i => $"{i.Row.Index}:{i.Column}:{i.Kind}").ToList();
    }

    internal string CurrentCellForTest
    {
        get
        {
            DataGridViewCell? cell = _items.CurrentCell;
            // Gives an empty string when no cell is current; otherwise the row index and the
            // column Name, not its header, e.g. "2:Qty".
            return cell is null ? "" : $"{cell.RowIndex}:{_items.Columns[cell.ColumnIndex].Name}";
        }
    }

    /// <summary>셀에 칠해진 색. The painted colours of a cell.</summary>
    internal Color CellBackForTest(int rowIndex, string column) =>
        _items.Rows[rowIndex].Cells[column].Style.BackColor;
    /// <summary>
    /// Reads the cell's own Style, so a colour that is only set on the column default style is not
    /// seen here.
    /// </summary>
    internal Color CellForeForTest(int rowIndex, string column) =>
        _items.Rows[rowIndex].Cells[column].Style.ForeColor;

    /// <summary>검증 근거의 표시 값. Displayed value for test.</summary>
    internal string FormattedCellForTest(int rowIndex, string column) =>
        Convert.ToString(_items.Rows[rowIndex].Cells[column].FormattedValue) ?? "";

    /// <summary>검증 프로필 묶음 창 표시값. Match-profile chip text for test.</summary>
    internal string PartnerChipTextForTest =>
        string.Join(" | ", _partnerMatchRow.Controls.Cast<Control>().Where(c => !c.IsDisposed).Select(c => c.Text));

    /// <summary>글자를 포함한 거래처 칩을 누릅니다. Clicks the chip whose text contains the given part.</summary>
    internal void ClickPartnerChipForTest(string textPart)
    {
        // Matches by ordinal substring and takes the first button in control order; when nothing
        // matches, no click happens and no error is raised.
        Button? b = _partnerMatchRow.Controls.Cast<Control>().OfType<Button>().FirstOrDefault(x => x.Text.Contains(textPart, StringComparison.Ordinal));
        b?.PerformClick();
    }

    /// <summary>
    /// Every node Tag is cast to AutoScanItem, so a node carrying any other tag makes the cast
    /// throw.
    /// </summary>
    internal List<long> ScanIdsInTreeOrderForTest() =>
        ScanNodesInOrder().Select(n => ((AutoScanItem)n.Tag!).Id).ToList();

    internal RectangleF? ScanBoxForTest(int rowIndex)
    {
        // The Box column holds encoded text; a row whose text does not decode yields null, and the
        // decoded id is discarded.
        if (!ScanChecks.TryDecodeBox(Str(_items.Rows[rowIndex], "Box"), out RectangleF box, out long _))
            return null;
        return box;
    }

    internal (int, int, bool) TreeSplitForTest()
    {
        SplitContainer? outer = _outerSplit;
        // Before the outer split exists, the result reports a collapsed tree of width 0.
        if (outer is null)
            return (0, 0, true);
        // A collapsed panel reports width 0 instead of the panel's last width.
        return (outer.Panel1Collapsed ? 0 : outer.Panel1.Width, outer.Panel1MinSize, outer.Panel1Collapsed);
    }

    private static Font IconFont()
    {
        // The font is cached in a static field and shared by every icon button, so it is created
        // once and never disposed per button.
        if (_iconFont is not null)
            return _iconFont;
        var font = new Font("Segoe Fluent Icons", 12f);
        // When the requested family is not installed, GDI+ substitutes another one, so the Name
        // comparison detects that and falls back to Segoe MDL2 Assets.
        if (!font.Name.Equals("Segoe Fluent Icons", StringComparison.OrdinalIgnoreCase))
        {
            font.Dispose();
            font = new Font("Segoe MDL2 Assets", 12f);
        }
        return _iconFont = font;
    }

    private Button MakeIconButton(string glyph, string tip, bool symbolFont = true)
    {
        // With symbolFont false, each button gets its own new Segoe UI Symbol font. AccessibleName
        // keeps only the text before the first em dash or opening parenthesis, e.g. "Save —
        // Ctrl+S" becomes "Save".
        var b = new Button
        {
            Text = glyph,
            Size = new Size(34, 27),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 245, 249),
            ForeColor = UiTheme.TextSecondary,
            Font = symbolFont ? IconFont() : new Font("Segoe UI Symbol", 13f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 3, 3),
            Padding = Padding.Empty,
            UseMnemonic = false,
            AccessibleName = tip.Split('—', '(')[0].Trim(),
        };
        b.FlatAppearance.BorderColor = UiTheme.Border;
        // An empty tip registers no tooltip, while the accessible name is still set from it.
        if (tip.Length > 0)
            _iconTips.SetToolTip(b, tip);
        return b;
    }

    private static Button MakeToolButton(string text, string tip)
    {
        var b = new StandardActionButton
        {
            Text = text,
            Size = new Size(52, 26),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(241, 245, 249),
            Font = ToolButtonFont,
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 0, 3, 3),
            Padding = Padding.Empty,
        };
        b.FlatAppearance.BorderColor = UiTheme.Border;
        // Each tool button gets a HelpTip of its own, unlike icon buttons, which share _iconTips.
        new HelpTip().SetToolTip(b, tip);
        return b;
    }

    private static Button MakeBottomButton(string text, Color bg)
    {
        var b = new StandardActionButton
        {
            Text = text,
            Height = 30,
            AutoSize = true,
            MinimumSize = new Size(84, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = bg,
            ForeColor = Color.White,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(0, 3, 4, 0),
            FlatAppearance = { BorderSize = 0 },
        };
        // Runs after BackColor is set and is passed the same colour.
        UiHelpers.ApplyButtonRole(b, bg);
        return b;
    }

    private void SetupItemsGrid()
    {
        _items.Dock = DockStyle.Fill;
        _items.ReadOnly = false;
        _items.MultiSelect = true;
        _items.AllowUserToAddRows = false;
        _items.ShowCellToolTips = false;
        _items.RowHeadersVisible = false;
        _items.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _items.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

        // Columns marked true here are read-only; the hidden width-1 columns only carry row data
        // for code.
        AddItemColumn("No", "No", 40, true);
        AddItemColumn("ProductId", "PID", 1, true);
        _items.Columns["ProductId"].Visible = false;
        AddItemColumn("Raw", "사진 글자", 100, true);
        _items.Columns["Raw"].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        _items.Columns["Raw"].DefaultCellStyle.Font = new Font("맑은 고딕", 8.5f);
        AddItemColumn("Barcode", "바코드", 115, false);
        AddItemColumn("Code", "품목코드", 80, false);
        AddItemColumn("Name", "품목명", 200, false);
        AddItemColumn("Shipper", "출하자(생산자)", 72, false);
        AddItemColumn("Grade", "등급", 56, false);
        AddItemColumn("Spec", "규격", 70, false);
        AddItemColumn("Origin", "원산지", 58, false);
        AddItemColumn("Unit", "단위", 48, false);
        AddItemColumn("Qty", "수량", 60, false);
        AddItemColumn("UnitPrice", "단가", 90, false);
        AddItemColumn("Amount", "금액", 100, false);
        AddItemColumn("Commission", "상장수수료", 120, true);
        AddItemColumn(EffectiveCostColumn, "", 96, true);
        _items.Columns[EffectiveCostColumn].DefaultCellStyle.ForeColor = UiTheme.Danger;
        // The tooltip tells the user that the effective unit cost adds commission divided by
        // quantity to the unit price, e.g. 10,000 + 2,000 ÷ 4 = 10,500. It is for display only,
        // and commission is settled in a separate screen.
        _items.Columns[EffectiveCostColumn].ToolTipText = "실매입단가 = 단가 + 상장수수료 ÷ 수량 (보기용)\n단가·금액·미지급 잔액은 명세서 그대로이고, 수수료는 [상장수수료 관리]에서 따로 정산합니다.";
        AddItemColumn("CommissionVendorId", "수수료업체ID", 1, true);
        _items.Columns["CommissionVendorId"].Visible = false;
        AddItemColumn("CommissionRate", "수수료율", 1, true);
        _items.Columns["CommissionRate"].Visible = false;
        AddItemColumn("CommissionAmount", "수수료금액", 1, true);
        _items.Columns["CommissionAmount"].Visible = false;
        // This call has to create a column named "SalePrice", because the order list below indexes
        // it by that name.
        PurchaseSalePrice.AddColumn(_items, true);
        AddItemColumn("Memo", "메모", 110, false);
        AddItemColumn("Confidence", "AI확신", 56, true);
        _items.Columns["Confidence"].DefaultCellStyle.Format = "0%";
        _items.Columns["Confidence"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        var cancel = new DataGridViewButtonColumn
        {
            Name = "Cancel",
            HeaderText = "취소",
            Text = "취소",
            UseColumnTextForButtonValue = true,
            Width = 54,
        };
        _items.Columns.Add(cancel);
        AddItemColumn("MatchBy", "연결", 1, true);
        _items.Columns["MatchBy"].Visible = false;
        AddItemColumn("ScanId", "스캔", 1, true);
        _items.Columns["ScanId"].Visible = false;
        AddItemColumn("Box", "위치", 1, true);
        _items.Columns["Box"].Visible = false;
        AddItemColumn(SrcPageColumn, "", 1, true);
        _items.Columns[SrcPageColumn].Visible = false;
        AddItemColumn(DocVatColumn, "", 1, true);
        _items.Columns[DocVatColumn].Visible = false;
        AddItemColumn(PackColumn, "", 1, true);
        _items.Columns[PackColumn].Visible = false;
        AddItemColumn(TradeSrcColumn, "", 1, true);
        _items.Columns[TradeSrcColumn].Visible = false;
        // The stock column is added to the grid before EntryStockColumn is built on it, and
        // OpenStockAdjust is handed in as its callback.
        _items.Columns.Add(EntryStockColumn.CreateColumn());
        _stock = new EntryStockColumn(_items, _db, OpenStockAdjust);
        AddMeatColumns();

        // Every name listed here must already exist: a missing column returns null and the
        // DisplayIndex assignment throws. Assigning indexes in sequence puts the columns left to
        // right in this order.
        string[] order =
        {
            "No", "ProductId", "Raw", "Code", "Name", "Shipper", "Grade", "Spec", "Origin", "Unit", MeatBoxesColumn, "Stock",
            "Qty", MeatKgColumn, "UnitPrice", "Amount", MeatTraceColumn, MeatPartColumn, "Commission", EffectiveCostColumn,
            "SalePrice", "CommissionVendorId", "CommissionRate", "CommissionAmount", "Confidence", "Barcode", "Memo", "Cancel",
            "MatchBy", "ScanId", "Box", MeatSpeciesColumn, MeatGradeColumn, MeatColdColumn, SrcPageColumn, DocVatColumn,
            PackColumn, TradeSrcColumn,
        };
        for (int i = 0; i < order.Length; i++)
            _items.Columns[order[i]].DisplayIndex = i;

        _items.Columns["Barcode"].MinimumWidth = 110;
        _items.Columns["Name"].MinimumWidth = 130;
        _items.Columns["Raw"].MinimumWidth = 56;
        _items.Columns["Shipper"].MinimumWidth = 44;
        _items.Columns["Spec"].MinimumWidth = 40;
        _items.Columns["Origin"].MinimumWidth = 40;
        _items.Columns["Unit"].MinimumWidth = 36;
        _items.Columns["Qty"].MinimumWidth = 46;
        _items.Columns["UnitPrice"].MinimumWidth = 70;
        _items.Columns["Amount"].MinimumWidth = 80;
        // AutoSizeColumnsMode is None, so Name alone fills the leftover width, down to its minimum
        // of 130.
        _items.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Code is hidden and passed with Name to UiHelpers.ShowCodeInName.
        _items.Columns["Code"].Visible = false;
        UiHelpers.ShowCodeInName(_items, "Name", "Code");
        SetupItemsColumnChooser();

        if (_items is EnterFlowGrid flow)
        {
            // Enter moves to the right, commits at UnitPrice and asks AddOneBlankRow for a new
            // row. Enter-flow navigation passes over Origin, Unit, Shipper and Grade.
            flow.EnterMovesRight = true;
            flow.EnterCommitColumn = "UnitPrice";
            flow.AddRowRequested = AddOneBlankRow;
            flow.FlowSkipColumns.Add("Origin");
            flow.FlowSkipColumns.Add("Unit");
            flow.FlowSkipColumns.Add("Shipper");
            flow.FlowSkipColumns.Add("Grade");
        }
        UiHelpers.EnableCellCursor(_items);

        foreach (string col in new[] { "Qty", "UnitPrice", "Amount", "CommissionAmount", EffectiveCostColumn })
        {
            _items.Columns[col].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Shows up to two decimals with thousands separators, e.g. 1234.5 becomes "1,234.5"
            // and 1000 becomes "1,000".
            _items.Columns[col].DefaultCellStyle.Format = "#,##0.##";
        }

        _items.CellBeginEdit += OnItemsCellBeginEdit;
        _items.CellEndEdit += OnItemsCellEndEdit;
        _items.CellFormatting += OnItemsCellFormatting;
        _items.SortCompare += (_, e) =>
        {
            // Only Confidence gets a custom order through ConfidenceValue; for other columns
            // Handled stays false and the grid sorts in its default way.
            if (e.Column.Name != "Confidence")
                return;
            e.SortResult = ConfidenceValue(e.CellValue1).CompareTo(ConfidenceValue(e.CellValue2));
            e.Handled = true;
        };
        _items.MouseWheel += OnItemsMouseWheel;
        // Cell clearing is reported only by an EnterFlowGrid; a plain grid gets no CellCleared
        // handler.
        if (_items is EnterFlowGrid clearGrid)
            clearGrid.CellCleared = OnItemsCellCleared;
        _items.CellDoubleClick += OnItemsCellDoubleClick;
        _items.CellValueChanged += OnItemsCellValueChanged;
        _items.CellClick += OnItemsCellClick;

        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        menu.Items.Add("📦 재고 조정 (F11)", null, OnItemsStockAdjustClick);
        var labels = new ToolStripMenuItem("라벨 출력");
        labels.DropDown.Font = menu.Font;
        labels.DropDownItems.Add("선택 행 1장씩", null, OnItemsPrintSelectedLabelsClick);
        labels.DropDownItems.Add("전표 전체 매입 수량만큼", null, OnItemsPrintAllLabelsClick);
        menu.Items.Add(labels);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("판매단가 일괄 적용…", null, OnItemsBulkSalePriceClick);
        menu.Items.Add("행사로 넘기기…", null, OnItemsMoveToPromotionClick);
        GridExport.RegisterManualMenu(_items, menu, "매입 입력");
        GridColumnChooser.For(_items)?.AppendTo(menu);
        // The menu is passed to the mouse-down handler rather than assigned here, and it is
        // disposed together with the page.
        _items.CellMouseDown += (_, e) => OnItemsCellMouseDown(menu, e);
        Disposed += (_, _) => menu.Dispose();
    }

    private void SetupItemsColumnChooser()
    {
        // The saved layout under "AutoPurchase.items" is applied first, and
        // ApplyItemsProgramColumns then sets program visibility for four columns on top of it.
        GridLayoutKit.Apply(
            _items,
            "AutoPurchase.items",
            ["Name", "Qty", "UnitPrice", "Amount"],
            null,
            new Dictionary<string, int> { ["Shipper"] = 90, ["Commission"] = -1, ["Raw"] = -1, ["Confidence"] = -1 },
            null,
            null,
            ["No", "Grade", "Origin", "Spec", "Unit", "Confidence", "Cancel", MeatBoxesColumn, MeatKgColumn, MeatTraceColumn, MeatPartColumn],
            null,
            "AutoPurchase.items");
        ApplyItemsProgramColumns();
        ProductGroupHierarchy.AttachGridBadges(_items, rowIdx =>
        {
            // A missing or non-positive ProductId, or one without an entry in _groupBadges,
            // returns default, meaning no badge for that row.
            long productId = Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[rowIdx].Cells["ProductId"].Value));
            if (productId <= 0 || !_groupBadges.TryGetValue(productId, out ProductGroupBadgeInfo badge))
                return default;
            return badge;
        }, "Name");
    }

    private void ApplyItemsProgramColumns()
    {
        foreach (string name in new[] { "Shipper", "Commission", EffectiveCostColumn, "Barcode" })
        {
            DataGridViewColumn? col = _items.Columns[name];
            // The null check skips a column that is not present in the grid.
            if (col is not null)
                GridLayoutKit.SetProgramVisible(col, DefaultItemsColumnVisible(name));
        }
    }

    private bool DefaultItemsColumnVisible(string name)
    {
        // Shipper shows when commission vendors exist or any row has a shipper. Commission and
        // effective cost show when vendors exist or any row has a commission amount. Barcode shows
        // only when some row has one, and any other name stays visible.
        switch (name)
        {
            case "Shipper":
                return HasCommissionVendors() || AnyRowValue("Shipper");
            case "Commission":
            case EffectiveCostColumn:
                return HasCommissionVendors() || AnyRowValue("CommissionAmount");
            case "Barcode":
                return AnyRowValue("Barcode");
            default:
                return true;
        }
    }

    private void OpenStockAdjust(DataGridViewRow? row)
    {
        // Rows from another grid are ignored.
        if (row is null || row.DataGridView != _items)
            return;
        // Ending the edit first commits a value still being typed, so the dialog reads it from the
        // row.
        if (_items.IsCurrentCellInEditMode)
            _items.EndEdit();
        // The unit comes from the row, or else from the matched product, or else is empty.
        string unit = Str(row, "Unit");
        if (StockQuickAdjust.Run(this, _db, EntryStockColumn.ProductIdOf(row), Str(row, "Name"),
                unit.Length > 0 ? unit : ProductOf(row)?.Unit ?? "", SuppressMessagesForTest))
        {
            // Only when the adjustment reports success are the stock column and the recent panel's
            // stock and prices refreshed.
            _stock?.Invalidate();
            _recent?.InvalidateStock();
            _recent?.RefreshPrices();
        }
    }
}
