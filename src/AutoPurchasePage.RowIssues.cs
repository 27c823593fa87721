/*
 * Lets the user review and correct automatically read purchase-slip rows in a grid, and keeps
 * derived cells, commission figures, cell colors and the running total in step after each edit. A
 * cell edit flows through OnCellEdited, which records hand edits and recomputes amount or unit
 * price. It then refreshes commission, recolors the row and updates the total, in that order.
 * Coloring comes from RowIssues, which checks one row's values, its hand-edited cells and the AI
 * confidence. Per-row state lives in collections keyed by the row object (hand-edited cells,
 * commission opt-out, variant edits), and row.Tag being true marks a struck row.
 */
using System.Collections.Concurrent;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매입전표 검수 화면. row.Tag=true = 취소선(제외).
/// </summary>
internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    /// <summary>
    /// Runs after a cell edit is committed; changed tells whether the value really differs, and
    /// before holds the old value, which only reaches TryPackEdit. Numbers are normalized first,
    /// then the derived price or amount, and commission, colors and total come last, so each later
    /// step reads freshly computed cells.
    /// </summary>
    private void OnCellEdited(int rowIndex, int columnIndex, bool changed, object? before = null)
    {
        var row = _items.Rows[rowIndex];
        var column = _items.Columns[columnIndex].Name;
        if (changed) MarkHuman(row, column);
        if (column is "Spec" or "Unit" or "Origin")
        {
            // Remembers which variant field was edited last for this row and flags the row as
            // edited, keyed by the row object itself.
            _lastEditedVariantField[row] = column;
            _editedRows.Add(row);
        }
        // TryPackEdit is only called for a real quantity change; when it returns true, the amount
        // below is left as it stands instead of being rebuilt.
        var packed = column == "Qty" && changed && TryPackEdit(row, before);
        if (column is "Qty" or "UnitPrice" or "Amount")
            row.Cells[columnIndex].Value = UiHelpers.DecimalFrom(row.Cells[columnIndex].Value);
        // A new name may link a different product, so the match source becomes "user" and row
        // defaults are reapplied before amounts are recomputed.
        if (column == "Name")
        {
            ResolveEditedProduct(row);
            if (changed) row.Cells["MatchBy"].Value = "user";
            ApplyRowDefaults(row);
        }
        // Editing the amount derives the unit price instead, from qty and amount through
        // UnitFromAmount; when either is zero or negative, the unit price is left untouched.
        if (column == "Amount")
        {
            var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
            var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
            if (qty > 0 && amount > 0)
                row.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(qty, amount);
        }
        else if (!packed && column is "Qty" or "UnitPrice" or "Name")
        {
            // Quantity, unit price or name edits rebuild the amount from qty and unit price, with
            // the current amount also passed to LineAmount.
            row.Cells["Amount"].Value = PurchaseMath.LineAmount(
                UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
        }
        RefreshCommissionRow(row);
        RecolorRow(row);
        UpdateTotal();
    }

    /// <summary>
    /// Builds a fresh menu of active commission vendors under the Commission cell on each call;
    /// every item handler captures this row, so a choice applies only to it.
    /// </summary>
    private void ShowCommissionPicker(int rowIndex)
    {
        if (IsDisposed || _items.IsDisposed || rowIndex < 0 || rowIndex >= _items.Rows.Count) return;
        var row = _items.Rows[rowIndex];
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        foreach (var vendor in _commissionVendors.Where(x => x.IsActive))
        {
            // The default vendor is starred, and the rate shows up to two decimals, e.g. 3.5 shows
            // as "3.5%".
            menu.Items.Add($"{(vendor.IsDefault ? "★ 기본 · " : "")}{vendor.Name}  {vendor.CommissionRate:0.##}%", null, (_, _) =>
            {
                // Picking a vendor clears an earlier opt-out, so ApplyAutoCommission may act on
                // the row again later.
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
            // Opting out zeroes the vendor and rate and records the row, which stops
            // ApplyAutoCommission from refilling a vendor on later edits.
            _commissionOptOut.Add(row);
            row.Cells["CommissionVendorId"].Value = 0;
            row.Cells["CommissionRate"].Value = 0;
            RefreshCommissionRow(row);
        });
        // Only one menu is kept; the previous one is disposed before the new one is stored.
        _commissionMenu?.Dispose();
        _commissionMenu = menu;
        // Removing before adding keeps a single Disposed subscription however many times the
        // picker opens.
        Disposed -= DisposeCommissionMenu;
        Disposed += DisposeCommissionMenu;
        var rect = _items.GetCellDisplayRectangle(_items.Columns["Commission"].Index, rowIndex, true);
        // If the grid or menu is disposed or cannot be shown at that moment, the menu simply does
        // not appear.
        try
        {
            UiHelpers.ShowMenuSmart(menu, _items, new Point(Math.Max(0, rect.Left), Math.Max(0, rect.Bottom)));
        }
        catch (ObjectDisposedException) { }
        catch (InvalidOperationException) { }
    }

    private void DisposeCommissionMenu(object? sender, EventArgs e) => _commissionMenu?.Dispose();

    internal void ShowCommissionPickerForTest(int rowIndex) => ShowCommissionPicker(rowIndex);

    internal bool CommissionMenuAliveForTest => _commissionMenu is { IsDisposed: false };

    internal void CloseCommissionMenuForTest() => _commissionMenu?.Close();

    /// <summary>
    /// Recomputes commission and effective unit cost; commission is the absolute line amount times
    /// rate/100, so if LineAmount gives 10000 at rate 5, the commission is 10000 × 5 / 100 = 500.
    /// </summary>
    private void RefreshCommissionRow(DataGridViewRow row)
    {
        ApplyAutoCommission(row);
        var vendorId = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["CommissionVendorId"].Value));
        var rate = UiHelpers.DecimalFrom(row.Cells["CommissionRate"].Value);
        var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        var unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        var commission = Math.Abs(PurchaseMath.LineAmount(qty, unitPrice, UiHelpers.DecimalFrom(row.Cells["Amount"].Value))) * rate / 100m;
        row.Cells["CommissionAmount"].Value = commission;
        // Effective cost is computed only when a vendor and a positive rate apply; a zero or
        // negative result leaves the cell empty.
        var effective = vendorId > 0 && rate > 0 ? PurchaseMath.EffectiveUnitCost(unitPrice, qty, commission, rate) : 0m;
        row.Cells[EffectiveCostColumn].Value = effective > 0 ? effective : null;
        var cell = row.Cells["Commission"];
        // Without a vendor or rate, the cell's text, colors and tooltip are all cleared.
        if (vendorId <= 0 || rate <= 0)
        {
            cell.Value = null;
            cell.Style.BackColor = Color.Empty;
            cell.Style.ForeColor = Color.Empty;
            cell.ToolTipText = "";
            return;
        }
        // The vendor id may not be in the loaded list, so a generic name is shown in that case.
        var vendorName = _commissionVendors.FirstOrDefault(x => x.Id == vendorId)?.Name ?? "기존 수수료 업체";
        cell.Value = $"{rate:0.##}% / {UiHelpers.Money(commission)}원";
        cell.Style.BackColor = Color.FromArgb(254, 242, 242);
        cell.Style.ForeColor = UiTheme.Danger;
        cell.ToolTipText = vendorName + " · 공급사 매입금액과 별도 계산";
    }

    /// <summary>
    /// Lists one row's problems, each tied to the column it is shown on; new, struck and nameless
    /// rows yield none.
    /// </summary>
    private List<Issue> RowIssues(DataGridViewRow row)
    {
        var issues = new List<Issue>();
        if (row.IsNewRow || row.Tag is true) return issues;
        var name = Str(row, "Name");
        if (name.Length == 0) return issues;
        var pid = PidOf(row);
        var qty = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        var unitPrice = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        var amount = UiHelpers.DecimalFrom(row.Cells["Amount"].Value);
        var isCharge = ReceiptCharges.IsChargeName(name);
        var human = HumanCellsOf(row);
        var matchBy = Str(row, "MatchBy");
        // An unlinked product and a fuzzy match are mutually exclusive, and the fuzzy note is
        // dropped once the name has been edited by hand.
        if (pid <= 0)
            issues.Add(new Issue(IssueKind.Unlinked, row, "Name", "품목 미연결 — 품목명을 두 번 눌러 선택하세요. 그대로 저장하면 새 품목으로 등록됩니다."));
        else if (matchBy.StartsWith("fuzzy", StringComparison.Ordinal) && !human.Contains("Name"))
            issues.Add(new Issue(IssueKind.Fuzzy, row, "Name", MatchExplain(row) + " (사진 글자: " + Str(row, "Raw") + ")"));
        if (qty == 0)
            issues.Add(new Issue(IssueKind.QtyZero, row, "Qty", "수량이 없습니다 — 수량이 0인 줄은 저장에서 빠집니다."));
        // Price outliers are checked only for positive prices on non-charge rows, against the
        // stats for this item name.
        if (unitPrice <= 0)
        {
            issues.Add(new Issue(IssueKind.PriceZero, row, "UnitPrice", "단가가 비었습니다."));
        }
        else if (!isCharge)
        {
            var stat = PriceStatFor(name);
            if (AnomalyService.IsPriceOutlier(stat, unitPrice))
                issues.Add(new Issue(IssueKind.PriceJump, row, "UnitPrice", "⚠ 단가 급변 — " + AnomalyService.PriceOutlierNote(stat, unitPrice)));
        }
        // The consistency check runs even when qty or price is zero, so one row may carry several
        // issues.
        if (!PurchaseMath.IsConsistent(qty, unitPrice, amount))
            issues.Add(new Issue(IssueKind.MathError, row, "Amount", $"계산 안 맞음 — 수량×단가 {UiHelpers.Money(qty * unitPrice)}원 ≠ 금액 {UiHelpers.Money(amount)}원"));
        var confidence = ConfidenceOf(row);
        if (confidence > 0 && confidence < 0.7 && !isCharge && !ItemCells.Any(human.Contains))
            issues.Add(new Issue(IssueKind.LowConfidence, row, "Name", $"AI 자신 없음 — 확신 {confidence:P0}. 사진과 품목명·수량·단가·금액을 비교해 주세요."));
        var barcode = Str(row, "Barcode");
        // Only barcode-like codes that fail validation are reported; other numbers are ignored,
        // matching RecolorBarcode.
        if (barcode.Length > 0 && BarcodeCheck.LooksLikeBarcode(barcode) && !BarcodeCheck.IsValid(barcode))
            issues.Add(new Issue(IssueKind.BadBarcode, row, "Barcode", BarcodeCheck.Explain(barcode)));
        var unit = Str(row, "Unit");
        // A unit mismatch is raised only when both the row and its linked product have a unit and
        // ScanChecks.SameUnit says they differ.
        if (!isCharge && unit.Length > 0 && ProductOf(row) is { } product
            && !string.IsNullOrEmpty(product.Unit) && !ScanChecks.SameUnit(unit, product.Unit))
            issues.Add(new Issue(IssueKind.UnitDiff, row, "Unit", $"품목 기본 단위는 {product.Unit}입니다 — 이대로 저장하면 이 줄은 '{unit}'(으)로 들어갑니다."));
        return issues;
    }

    /// <summary>
    /// Price stats are cached by item name; the first lookup uses the selected supplier, or else
    /// the current partner.
    /// </summary>
    private PriceStat PriceStatFor(string name)
    {
        if (!_priceCache.TryGetValue(name, out var stat))
        {
            stat = _db.GetItemPriceStats(_selectedSupplierId > 0 ? _selectedSupplierId : _currentPartnerId, name, TransactionKind.Purchase);
            _priceCache[name] = stat;
        }
        return stat;
    }

    private static string Str(DataGridViewRow row, string column) =>
        (Convert.ToString(row.Cells[column].Value) ?? "").Trim();

    private static long PidOf(DataGridViewRow row) =>
        Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));

    private static long ScanIdOf(DataGridViewRow row) =>
        Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ScanId"].Value));

    private static double ConfidenceOf(DataGridViewRow row) => ConfidenceValue(row.Cells["Confidence"].Value);

    /// <summary>
    /// Turns a confidence into a fraction: numeric types pass through, and text is parsed
    /// invariantly, so "85%" and "85" both become 0.85 while "0.85" stays. "1" stays 1, and null or
    /// unreadable text gives 0, which callers treat as no score.
    /// </summary>
    private static double ConfidenceValue(object? value)
    {
        switch (value)
        {
            case null or DBNull: return 0;
            case double d: return d;
            case float f: return f;
            case decimal m: return (double)m;
        }
        var text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        var percent = text.EndsWith('%');
        if (!double.TryParse(text.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)) return 0;
        return percent || parsed > 1 ? parsed / 100 : parsed;
    }

    /// <summary>
    /// Sends product ids and quantities to the label print form, for either all rows or the
    /// selected cells' rows plus the current row.
    /// </summary>
    private void PrintItemLabels(bool all)
    {
        // 입력 중이던 셀의 새 바코드가 표로 반영되기 전 인쇄를 막는다(방금 수정한 번호 대신 이전 번호로 라벨이 나가던 문제)
        if (_items.IsCurrentCellInEditMode) _items.EndEdit();
        // Distinct removes rows counted twice, and OfType drops a null CurrentRow.
        var dataRows = all
            ? _items.Rows.Cast<DataGridViewRow>()
            : _items.SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningRow)
                .Append(_items.CurrentRow).Distinct().OfType<DataGridViewRow>();
        // New and struck rows never get labels.
        var labelItems = dataRows.Where(r => !r.IsNewRow && r.Tag is not true)
            .Select(r => (pid: PidOf(r), qty: UiHelpers.DecimalFrom(r.Cells["Qty"].Value)))
            .ToList();
        LabelQuickPrintForm.OpenFor(FindForm(), _db, labelItems, all);
    }
    /// <summary>
    /// Looks up the loaded product for the row's ProductId; a 0 or unknown id gives null.
    /// </summary>
    private Product? ProductOf(DataGridViewRow row)
    {
        var pid = PidOf(row);
        return pid > 0 ? _productById.GetValueOrDefault(pid) : null;
    }
    /// <summary>원문 글자 보기 — 저장된 원본이 있고 품목명과 다를 때만.</summary>
    private static bool RawVisibleFor(DataGridViewRow row)
    {
        var raw = Str(row, "Raw");
        return ScanIdOf(row) > 0 && raw.Length > 0 && !SameText(raw, Str(row, "Name"));
    }
    /// <summary>글자가 같은지(공백 차이는 같은 것으로)</summary>
    private static bool SameText(string a, string b) =>
        string.Equals(Regex.Replace(a, @"\s", ""), Regex.Replace(b, @"\s", ""), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Compares the values first as trimmed text, then as numbers with thousands commas removed, so
    /// "1,000" and "1000" count as unchanged.
    /// </summary>
    private static bool SameCellValue(object? before, object? after)
    {
        var ts = (Convert.ToString(before) ?? "").Trim();
        var tn = (Convert.ToString(after) ?? "").Trim();
        if (ts == tn) return true;
        return decimal.TryParse(ts.Replace(",", ""), out var nd) && decimal.TryParse(tn.Replace(",", ""), out var nn)
            && nd == nn;
    }

    /// <summary>사람이 손댄 셀 표시</summary>
    private void MarkHuman(DataGridViewRow row, string column)
    {
        // Values written while the grid is loading are not counted as hand edits.
        if (_loadingGrid || row.IsNewRow) return;
        if (!_humanCells.TryGetValue(row, out var s)) _humanCells[row] = s = new(StringComparer.Ordinal);
        s.Add(column);
    }
    private IReadOnlySet<string> HumanCellsOf(DataGridViewRow row) =>
        _humanCells.TryGetValue(row, out var s) ? s : EmptyNames;
    /// <summary>자동 연결("저장 전 확인 필요")의 근거를 쉬운 말로</summary>
    private static string MatchExplain(DataGridViewRow row)
    {
        // MatchBy holds colon-separated parts: "fuzzy:87" reads as a similar name at 87%, and an
        // alias with a parsable date plus "p" adds the date and the supplier-learned note. Unknown
        // kinds give an empty string.
        var spec = Str(row, "MatchBy").Split(':');
        return spec[0] switch
        {
            "alias" when spec.Length > 1 && DateTime.TryParse(spec[1], CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                => $"✨ {d.Month}/{d.Day}에 수정한 이름으로 연결" + (spec.Length > 2 && spec[2] == "p" ? " (이 매입처에서 배움)" : ""),
            "alias" => "✨ 이전 수정 이름으로 연결",
            "fuzzy" => "비슷한 이름(" + (spec.Length > 1 ? spec[1] : "?") + "%)으로 연결 — 맞는지 확인해 주세요",
            "link" => spec.Length > 1 && spec[1] == "code" ? "📨 보낸 곳 품목코드로 연결 (이 매입처에서 배움)" : "📨 보낸 곳 이름·규격으로 연결 (이 매입처에서 배움)",
            "barcode" => "바코드로 연결",
            "exact" => "같은 이름의 품목으로 연결",
            "user" => "사람이 선택한 품목",
            _ => ""
        };
    }
    /// <summary>
    /// Flips the struck state in row.Tag and swaps the row font between regular and strikeout, with
    /// a matching text color; RowIssues, RecolorRow and label printing all read Tag to skip the
    /// row.
    /// </summary>
    private static void ToggleStrike(DataGridViewRow row)
    {
        var removed = row.Tag is true;
        row.Tag = !removed;
        row.DefaultCellStyle.Font = new Font("맑은 고딕", 9f, removed ? FontStyle.Regular : FontStyle.Strikeout);
        row.DefaultCellStyle.ForeColor = removed ? UiTheme.TextPrimary : UiTheme.TextFaint;
    }

    /// <summary>
    /// Repaints one row from RowIssues; per cell, the color priority is math error, then price
    /// jump, then unlinked, zero or low-confidence issues, then hand-edited, then row-level low
    /// confidence.
    /// </summary>
    private void RecolorRow(DataGridViewRow row)
    {
        RecolorBarcode(row);
        PaintMeatCells(row);
        // Struck rows keep their barcode and meat-cell painting but skip all issue colors and
        // tooltips.
        if (row.Tag is true) return;
        var name = Str(row, "Name");
        var issues = RowIssues(row);
        var human = HumanCellsOf(row);
        var confidence = ConfidenceOf(row);
        var isCharge = ReceiptCharges.IsChargeName(name);
        // Low confidence means a known score below 0.7 (0 means no score) on a named, non-charge
        // row where no item cell was edited by hand; one hand edit clears the warning for the
        // whole row.
        var lowConfidence = confidence > 0 && confidence < 0.7 && !isCharge && name.Length > 0 && !ItemCells.Any(human.Contains);
        foreach (var col in ColoredColumns)
        {
            var cell = row.Cells[col];
            var cellIssues = issues.Where(i => i.Column == col).ToList();
            var back = Color.Empty;
            var fore = Color.Empty;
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
            else if (cellIssues.Any(i => i.Kind is IssueKind.Unlinked or IssueKind.QtyZero or IssueKind.PriceZero or IssueKind.LowConfidence))
            {
                back = LowConfidence;
            }
            else if (human.Contains(col))
            {
                back = HumanEdited;
            }
            else if (lowConfidence && ItemCells.Contains(col))
            {
                back = LowConfidence;
            }
            // The tooltip joins all of the cell's issue tips; the fallback texts apply only when
            // there are none.
            var tip = string.Join("\n", cellIssues.Select(i => i.Tip));
            if (tip.Length == 0 && lowConfidence && ItemCells.Contains(col))
                tip = $"AI 자신 없음 — 확신 {confidence:P0}. 사진과 비교해 주세요.";
            if (tip.Length == 0 && human.Contains(col))
                tip = "사용자 수정";
            cell.Style.BackColor = back;
            cell.Style.ForeColor = fore;
            cell.ToolTipText = tip;
        }
        PaintPackCell(row);
        // Charge rows get their own name color, painted over the issue colors set above.
        if (isCharge)
        {
            row.Cells["Name"].Style.BackColor = ChargeRow;
            row.Cells["Name"].ToolTipText = "영수증의 부가세·공병보증금 — 전표 합계를 실제 청구액과 맞추려고 자동으로 넣은 줄입니다. 필요 없으면 [취소].";
        }
        var confidenceCell = row.Cells["Confidence"];
        // The confidence cell turns red and bold under 0.7 even after hand edits, unlike the item
        // cells.
        var low = confidence > 0 && confidence < 0.7;
        confidenceCell.Style.BackColor = Color.Empty;
        confidenceCell.Style.ForeColor = low ? MathErrorText : Color.Empty;
        confidenceCell.Style.Font = low ? ConfidenceBold : null;
        confidenceCell.ToolTipText = confidence > 0
            ? $"AI가 이 행을 읽은 확신도 {confidence:P0}{(low ? " — 낮음: 사진과 비교해 주세요" : "")}"
            : "";
    }
}
