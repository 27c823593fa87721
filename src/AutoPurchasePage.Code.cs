using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

// 자동 매입 입력(AI) 화면.
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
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

        AddItemsColumn("No", "No", 40, true);
        AddItemsColumn("ProductId", "PID", 1, true);
        _items.Columns["ProductId"].Visible = false;
        AddItemsColumn("Raw", "사진 글자", 100, true);
        _items.Columns["Raw"].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        _items.Columns["Raw"].DefaultCellStyle.Font = new Font("맑은 고딕", 8.5f);
        AddItemsColumn("Barcode", "바코드", 115, false);
        AddItemsColumn("Code", "품목코드", 80, false);
        AddItemsColumn("Name", "품목명", 200, false);
        AddItemsColumn("Shipper", "출하자(생산자)", 72, false);
        AddItemsColumn("Grade", "등급", 56, false);
        AddItemsColumn("Spec", "규격", 70, false);
        AddItemsColumn("Origin", "원산지", 58, false);
        AddItemsColumn("Unit", "단위", 48, false);
        AddItemsColumn("Qty", "수량", 60, false);
        AddItemsColumn("UnitPrice", "단가", 90, false);
        AddItemsColumn("Amount", "금액", 100, false);
        AddItemsColumn("Commission", "상장수수료", 120, true);
        AddItemsColumn(EffectiveCostColumn, "", 96, true);
        _items.Columns[EffectiveCostColumn].DefaultCellStyle.ForeColor = UiTheme.Danger;
        _items.Columns[EffectiveCostColumn].ToolTipText =
            "실매입단가 = 단가 + 상장수수료 ÷ 수량 (보기용)\n단가·금액·미지급 잔액은 명세서 그대로이고, 수수료는 [상장수수료 관리]에서 따로 정산합니다.";
        AddItemsColumn("CommissionVendorId", "수수료업체ID", 1, true);
        _items.Columns["CommissionVendorId"].Visible = false;
        AddItemsColumn("CommissionRate", "수수료율", 1, true);
        _items.Columns["CommissionRate"].Visible = false;
        AddItemsColumn("CommissionAmount", "수수료금액", 1, true);
        _items.Columns["CommissionAmount"].Visible = false;
        PurchaseSalePrice.AddColumn(_items, true);
        AddItemsColumn("Memo", "메모", 110, false);
        AddItemsColumn("Confidence", "AI확신", 56, true);
        _items.Columns["Confidence"].DefaultCellStyle.Format = "0%";
        _items.Columns["Confidence"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _items.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Cancel",
            HeaderText = "취소",
            Text = "취소",
            UseColumnTextForButtonValue = true,
            Width = 54
        });
        AddItemsColumn("MatchBy", "연결", 1, true);
        _items.Columns["MatchBy"].Visible = false;
        AddItemsColumn("ScanId", "스캔", 1, true);
        _items.Columns["ScanId"].Visible = false;
        AddItemsColumn("Box", "위치", 1, true);
        _items.Columns["Box"].Visible = false;
        AddItemsColumn(SrcPageColumn, "", 1, true);
        _items.Columns[SrcPageColumn].Visible = false;
        AddItemsColumn(DocVatColumn, "", 1, true);
        _items.Columns[DocVatColumn].Visible = false;
        AddItemsColumn(PackColumn, "", 1, true);
        _items.Columns[PackColumn].Visible = false;
        AddItemsColumn(TradeSrcColumn, "", 1, true);
        _items.Columns[TradeSrcColumn].Visible = false;
        _items.Columns.Add(EntryStockColumn.CreateColumn());
        _stock = new EntryStockColumn(_items, _db, OpenStockAdjust);
        AddMeatColumns();

        string[] order =
        [
            "No", "ProductId", "Raw", "Code", "Name", "Shipper", "Grade", "Spec", "Origin", "Unit",
            MeatBoxesColumn, "Stock", "Qty", MeatKgColumn, "UnitPrice", "Amount", MeatTraceColumn, MeatPartColumn,
            "Commission", EffectiveCostColumn, "SalePrice", "CommissionVendorId", "CommissionRate", "CommissionAmount",
            "Confidence", "Barcode", "Memo", "Cancel", "MatchBy", "ScanId", "Box",
            MeatSpeciesColumn, MeatGradeColumn, MeatColdColumn, SrcPageColumn, DocVatColumn, PackColumn, TradeSrcColumn
        ];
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
        _items.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _items.Columns["Code"].Visible = false;
        UiHelpers.ShowCodeInName(_items, "Name", "Code");
        SetupItemsColumnChooser();

        if (_items is EnterFlowGrid flow)
        {
            flow.EnterMovesRight = true;
            flow.EnterCommitColumn = "UnitPrice";
            flow.AddRowRequested = AddOneBlankRow;
            flow.FlowSkipColumns.Add("Origin");
            flow.FlowSkipColumns.Add("Unit");
            flow.FlowSkipColumns.Add("Shipper");
            flow.FlowSkipColumns.Add("Grade");
        }
        UiHelpers.EnableCellCursor(_items);
        foreach (string name in new[] { "Qty", "UnitPrice", "Amount", "CommissionAmount", EffectiveCostColumn })
        {
            _items.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _items.Columns[name].DefaultCellStyle.Format = "#,##0.##";
        }

        _items.CellBeginEdit += Items_CellBeginEdit;
        _items.CellEndEdit += Items_CellEndEdit;
        _items.CellFormatting += Items_CellFormatting;
        _items.SortCompare += (_, e) =>
        {
            if (e.Column.Name != "Confidence")
                return;
            e.SortResult = ConfidenceValue(e.CellValue1).CompareTo(ConfidenceValue(e.CellValue2));
            e.Handled = true;
        };
        _items.MouseWheel += Items_MouseWheel;
        if (_items is EnterFlowGrid clearingFlow)
            clearingFlow.CellCleared = Items_CellCleared;
        _items.CellDoubleClick += Items_CellDoubleClick;
        _items.CellValueChanged += Items_CellValueChanged;
        _items.CellClick += Items_CellClick;

        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        menu.Items.Add("📦 재고 조정 (F11)", null, StockAdjustMenu_Click);
        var labels = new ToolStripMenuItem("라벨 출력");
        labels.DropDown.Font = menu.Font;
        labels.DropDownItems.Add("선택 행 1장씩", null, PrintSelectedLabels_Click);
        labels.DropDownItems.Add("전표 전체 매입 수량만큼", null, PrintAllLabels_Click);
        menu.Items.Add(labels);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("판매단가 일괄 적용…", null, ApplySalePriceToSelection_Click);
        menu.Items.Add("행사로 넘기기…", null, SendToPromotion_Click);
        GridExport.RegisterManualMenu(_items, menu, "매입 입력");
        GridColumnChooser.For(_items)?.AppendTo(menu);
        _items.CellMouseDown += (_, e) => Items_CellMouseDown(menu, e);
        Disposed += (_, _) => menu.Dispose();
    }

    private void SetupItemsColumnChooser()
    {
        GridLayoutKit.Apply(_items, "AutoPurchase.items",
            ["Name", "Qty", "UnitPrice", "Amount"],
            null,
            new Dictionary<string, int> { ["Shipper"] = 90, ["Commission"] = -1, ["Raw"] = -1, ["Confidence"] = -1 },
            null,
            null,
            ["No", "Grade", "Origin", "Spec", "Unit", "Confidence", "Cancel",
                MeatBoxesColumn, MeatKgColumn, MeatTraceColumn, MeatPartColumn],
            null,
            "AutoPurchase.items");
        ApplyItemsProgramColumns();

        ProductGroupHierarchy.AttachGridBadges(_items, rowIndex =>
        {
            long productId = Convert.ToInt64(UiHelpers.DecimalFrom(_items.Rows[rowIndex].Cells["ProductId"].Value));
            return productId > 0 && _groupBadges.TryGetValue(productId, out var info) ? info : default;
        }, "Name");
    }

    private void ApplyItemsProgramColumns()
    {
        foreach (string name in new[] { "Shipper", "Commission", EffectiveCostColumn, "Barcode" })
        {
            var column = _items.Columns[name];
            if (column != null)
                GridLayoutKit.SetProgramVisible(column, DefaultItemsColumnVisible(name));
        }
    }

    private bool HasCommissionVendors()
    {
        try
        {
            _hasCommissionVendors ??= _db.GetCommissionVendors(true).Count > 0;
            return _hasCommissionVendors.Value;
        }
        catch
        {
            return false;
        }
    }

    private bool AnyRowValue(string column)
    {
        return _items.Rows.Cast<DataGridViewRow>().Any(r =>
        {
            if (r.IsNewRow)
                return false;
            object? value = r.Cells[column].Value;
            if (value == null || value is DBNull)
                return false;
            if (value is decimal number)
                return number != 0m;
            string text = (Convert.ToString(value) ?? "").Trim();
            return text.Length > 0 && text != "0";
        });
    }

    private bool DefaultItemsColumnVisible(string name)
    {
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

    private void OpenStockAdjust(DataGridViewRow row)
    {
        if (row == null || row.DataGridView != _items)
            return;
        if (_items.IsCurrentCellInEditMode)
            _items.EndEdit();

        string unit = Str(row, "Unit");
        if (StockQuickAdjust.Run(this, _db, EntryStockColumn.ProductIdOf(row), Str(row, "Name"),
                unit.Length > 0 ? unit : ProductOf(row)?.Unit ?? "", SuppressMessagesForTest))
        {
            _stock?.Invalidate();
            _recent?.InvalidateStock();
            _recent?.RefreshPrices();
        }
    }

    private void OnCellEdited(int rowIndex, int columnIndex, bool changed, object? before = null)
    {
        var row = _items.Rows[rowIndex];
        string column = _items.Columns[columnIndex].Name;
        if (changed)
            MarkHuman(row, column);

        if (column is "Spec" or "Unit" or "Origin")
        {
            _lastEditedVariantField[row] = column;
            _editedRows.Add(row);
        }

        bool packHandled = column == "Qty" && changed && TryPackEdit(row, before);

        if (column is "Qty" or "UnitPrice" or "Amount")
            row.Cells[columnIndex].Value = UiHelpers.DecimalFrom(row.Cells[columnIndex].Value);

        if (column == "Name")
        {
            ResolveEditedProduct(row);
            if (changed)
                row.Cells["MatchBy"].Value = "user";
            ApplyRowDefaults(row);
        }

        if (column == "Amount")
        {
            decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            decimal amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            if (qty > 0 && amount > 0)
                row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(qty, amount);
        }
        else if (!packHandled && column is "Qty" or "UnitPrice" or "Name")
        {
            row.Cells["Amount"].Value = PurchaseMath.LineAmount(
                UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
        }

        RefreshCommissionRow(row);
        RecolorRow(row);
        UpdateTotal();
    }

    private void ShowCommissionPicker(int rowIndex)
    {
        if (IsDisposed || _items.IsDisposed || rowIndex < 0 || rowIndex >= _items.Rows.Count)
            return;

        var row = _items.Rows[rowIndex];
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        foreach (var vendor in _commissionVendors.Where(x => x.IsActive))
        {
            menu.Items.Add($"{(vendor.IsDefault ? "★ 기본 · " : "")}{vendor.Name}  {vendor.CommissionRate:0.##}%", null, (_, _) =>
            {
                _commissionOptOut.Remove(row);
                row.Cells["CommissionVendorId"].Value = vendor.Id;
                row.Cells["CommissionRate"].Value = vendor.CommissionRate;
                RefreshCommissionRow(row);
                UpdateTotal();
            });
        }
        if (!_commissionVendors.Any(x => x.IsActive))
            menu.Items.Add("등록된 업체 없음").Enabled = false;
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("적용 안 함", null, (_, _) =>
        {
            _commissionOptOut.Add(row);
            row.Cells["CommissionVendorId"].Value = 0;
            row.Cells["CommissionRate"].Value = 0;
            RefreshCommissionRow(row);
        });

        _commissionMenu?.Dispose();
        _commissionMenu = menu;
        Disposed -= DisposeCommissionMenu;
        Disposed += DisposeCommissionMenu;

        var cell = _items.GetCellDisplayRectangle(_items.Columns["Commission"].Index, rowIndex, true);
        try
        {
            UiHelpers.ShowMenuSmart(menu, _items, new Point(Math.Max(0, cell.Left), Math.Max(0, cell.Bottom)));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    private void DisposeCommissionMenu(object? sender, EventArgs e)
    {
        _commissionMenu?.Dispose();
    }

    internal void ShowCommissionPickerForTest(int rowIndex) => ShowCommissionPicker(rowIndex);

    internal bool CommissionMenuAliveForTest => _commissionMenu is { IsDisposed: false };

    internal void CloseCommissionMenuForTest() => _commissionMenu?.Close();

    private void ApplyAutoCommission(DataGridViewRow row)
    {
        if (row.IsNewRow
            || _commissionOptOut.Contains(row)
            || Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value)) > 0
            || (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim().Length == 0)
            return;

        string partnerName = _partner.Text.Trim();
        if (partnerName.Length == 0)
            return;

        long partnerId = _selectedSupplierId > 0
            ? _selectedSupplierId
            : PartnerEntryFilter.FindActiveByName(_supplierCache, partnerName)?.Id ?? 0;
        if (!string.Equals(_autoVendorPartnerName, partnerName, StringComparison.Ordinal) || _autoVendorPartnerId != partnerId)
        {
            _autoVendorPartnerName = partnerName;
            _autoVendorPartnerId = partnerId;
            _autoVendorId = partnerId > 0 ? _db.GetPartnerCommissionVendor(partnerId) : 0;
        }

        var vendor = _commissionVendors.FirstOrDefault(x => x.Id == _autoVendorId && x.IsActive);
        if (vendor == null)
            return;
        row.Cells["CommissionVendorId"].Value = vendor.Id;
        row.Cells["CommissionRate"].Value = vendor.CommissionRate;
    }

    private void RefreshCommissionRow(DataGridViewRow row)
    {
        ApplyAutoCommission(row);
        long vendorId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value));
        decimal rate = UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value);
        decimal qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        decimal unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        decimal commission = Math.Abs(PurchaseMath.LineAmount(qty, unitPrice, UiHelpers.DecimalFrom(row.Cells["Amount"].Value))) * rate / 100m;
        row.Cells["CommissionAmount"].Value = commission;

        decimal effective = vendorId > 0 && rate > 0 ? PurchaseMath.EffectiveUnitCost(unitPrice, qty, commission, rate) : 0m;
        row.Cells[EffectiveCostColumn].Value = effective > 0 ? effective : (object?)null;

        var cell = row.Cells["Commission"];
        if (vendorId <= 0 || rate <= 0)
        {
            cell.Value = null;
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            return;
        }

        string vendorName = _commissionVendors.FirstOrDefault(x => x.Id == vendorId)?.Name ?? "기존 수수료 업체";
        cell.Value = $"{rate:0.##}% / {UiHelpers.Money(commission)}원";
        cell.Style.BackColor = Color.FromArgb(254, 242, 242);
        cell.Style.ForeColor = UiTheme.Danger;
        cell.ToolTipText = vendorName + " · 공급사 매입금액과 별도 계산";
    }

    private static void RecolorBarcode(DataGridViewRow row)
    {
        if (row.DataGridView?.Columns.Contains("Barcode") != true)
            return;

        var cell = row.Cells["Barcode"];
        string code = (Convert.ToString(cell.Value) ?? "").Trim();
        if (code.Length == 0)
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            cell.ToolTipText = "";
            return;
        }
        if (BarcodeCheck.IsValid(code))
        {
            cell.Style.BackColor = Color.FromArgb(220, 252, 231);
            cell.Style.ForeColor = Color.FromArgb(20, 83, 45);
            cell.ToolTipText = "포스로 이 번호가 나갑니다.";
            return;
        }
        if (!BarcodeCheck.LooksLikeBarcode(code))
        {
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = UiTheme.TextMuted;
            cell.ToolTipText = "바코드가 아닌 번호로 보입니다(품명번호·가게 코드 등) — 품목에 잇지 않습니다.";
            return;
        }
        cell.Style.BackColor = Color.FromArgb(254, 226, 226);
        cell.Style.ForeColor = Color.FromArgb(153, 27, 27);
        cell.ToolTipText = BarcodeCheck.Explain(code) + "\n이대로는 품목에 이어 두지 않습니다 — 수정하면 바로 이어집니다.";
    }

    private void RecolorRow(DataGridViewRow row)
    {
        RecolorBarcode(row);
        PaintMeatCells(row);
        if (row.Tag is true)
            return;

        string name = Str(row, "Name");
        List<Issue> issues = RowIssues(row);
        IReadOnlySet<string> human = HumanCellsOf(row);
        double confidence = ConfidenceOf(row);
        bool isCharge = ReceiptCharges.IsChargeName(name);
        bool lowConfidenceRow = confidence > 0 && confidence < 0.7 && !isCharge && name.Length > 0
            && !ItemCells.Any(human.Contains);

        foreach (string col in ColoredColumns)
        {
            var cell = row.Cells[col];
            var cellIssues = issues.Where(i => i.Column == col).ToList();
            Color back = Color.Empty;
            Color fore = Color.Empty;
            if (cellIssues.Any(i => i.Kind == IssueKind.MathError))
            {
                back = MathError;
                fore = MathErrorText;
            }
            else if (cellIssues.Any(i => i.Kind == IssueKind.PriceJump))
            {
                back = PriceWarn;
                fore = PriceWarnText;
            }
            else if (cellIssues.Any(i => i.Kind is IssueKind.Unmatched or IssueKind.MissingValue
                         or IssueKind.OcrDoubt or IssueKind.LowConfidence))
            {
                back = LowConfidence;
            }
            else if (human.Contains(col))
            {
                back = HumanEdited;
            }
            else if (lowConfidenceRow && ItemCells.Contains(col))
            {
                back = LowConfidence;
            }

            string tip = string.Join("\n", cellIssues.Select(i => i.Tip));
            if (tip.Length == 0 && lowConfidenceRow && ItemCells.Contains(col))
                tip = $"AI 자신 없음 — 확신 {confidence:P0}. 사진과 비교해 주세요.";
            if (tip.Length == 0 && human.Contains(col))
                tip = "사용자 수정";

            cell.Style.BackColor = back;
            cell.Style.ForeColor = fore;
            cell.ToolTipText = tip;
        }

        PaintPackCell(row);
        if (isCharge)
        {
            row.Cells["Name"].Style.BackColor = ChargeRow;
            row.Cells["Name"].ToolTipText = "영수증의 부가세·공병보증금 — 전표 합계를 실제 청구액과 맞추려고 자동으로 넣은 줄입니다. 필요 없으면 [취소].";
        }

        var confidenceCell = row.Cells["Confidence"];
        bool low = confidence > 0 && confidence < 0.7;
        confidenceCell.Style.BackColor = Color.Empty;
        confidenceCell.Style.ForeColor = low ? MathErrorText : Color.Empty;
        confidenceCell.Style.Font = low ? ConfidenceBold : null;
        confidenceCell.ToolTipText = confidence > 0
            ? $"AI가 이 행을 읽은 확신도 {confidence:P0}{(low ? " — 낮음: 사진과 비교해 주세요" : "")}"
            : "";
    }
}
