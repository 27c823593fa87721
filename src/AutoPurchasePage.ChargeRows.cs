/*
 * Grays the purchase grid, appends receipt VAT and deposit charge rows, and builds the review
 * checklist groups. AddChargeRows reads the named item rows and stops if a charge row already
 * exists or ReceiptCharges.ShouldAdd declines. Otherwise it adds one row per positive charge and
 * renumbers the grid. ReviewGroups turns _issues into labeled groups in IssueOrder, each with an
 * action that jumps to the first flagged cell. A pending total-mismatch group is placed ahead of
 * the price-jump kind.
 */
using System.Text.Json;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage
{

    internal bool ClosedViewForTest => _closedView;

    private void GrayRows()
    {
        foreach (DataGridViewRow row in _items.Rows)
        {
            // Every row, including the new-row placeholder, gets the same fixed gray background
            // and text color.
            row.DefaultCellStyle.BackColor = Color.FromArgb(243, 244, 246);
            row.DefaultCellStyle.ForeColor = Color.FromArgb(107, 114, 128);
        }
    }

    private int AddChargeRows(decimal vat, decimal deposit, decimal grandTotal)
    {
        // Item rows exclude the placeholder row, rows whose Tag is true, and rows with a blank or
        // whitespace-only name.
        var dataRows = _items.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && (r.Tag is not true) && (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length > 0).ToList();
        // An existing charge-named row makes this return 0, so calling it again adds no
        // duplicates.
        if (dataRows.Any(r => ReceiptCharges.IsChargeName(Convert.ToString(r.Cells["Name"].Value)))) return 0;
        var lineTotal = dataRows.Sum(r => UiHelpers.DecimalFrom(r.Cells["Amount"].Value));
        if (!ReceiptCharges.ShouldAdd(lineTotal, vat, deposit, grandTotal)) return 0;
        var added = 0;
        (string Name, decimal Amount)[] charges = [("부가세", vat), ("공병보증금", deposit)];
        // Only positive amounts get a row: vat 1000 with deposit 0 adds one VAT row and returns 1.
        foreach (var (name, amount) in charges)
            if (amount > 0)
            {
                var product = ReceiptCharges.Ensure(_db, name);
                var index = AddOneBlankRow(); var row = _items.Rows[index];
                row.Cells["ProductId"].Value = product.Id; row.Cells["Code"].Value = product.Code;
                row.Cells["Name"].Value = name; row.Cells["Raw"].Value = name;
                row.Cells["Qty"].Value = 1m; row.Cells["UnitPrice"].Value = amount; row.Cells["Amount"].Value = amount;
                row.Cells["Memo"].Value = "영수증 합계 항목에서 자동"; RecolorRow(row);
                added++;
            }
        RenumberItems(); return added;
    }

    private List<(string Label, string ChipLabel, Action? Action)> ReviewGroups()
    {
        var groups = new List<(string Label, string ChipLabel, Action? Action)>();
        if (_scanIsOffline) groups.Add(("오프라인 모의 결과", "모의 결과", null));
        // A total is pending only when a printed total exists and does not match.
        var totalPending = _lastTotalVerdict is { HasPrinted: true, Match: false };
        foreach (var (kind, label, chipLabel) in IssueOrder)
        {
            // 단가 급등 앞에서 합계 표식을 먼저 놓는다 — 체크리스트 순서(합계를 먼저 고치는 순서).
            if (totalPending && kind == IssueKind.PriceJump) { groups.Add(TotalGroup()); totalPending = false; }
            var items = _issues.Where(i => i.Kind == kind).ToList();
            if (items.Count == 0) continue;
            // Counts distinct rows, because one row can carry several issues of the same kind.
            var rows = items.Select(i => i.Row).Distinct().Count();
            var itemLabel = $"{label} {rows}행";
            var itemChipLabel = $"{chipLabel} {rows}";
            if (kind == IssueKind.PriceJump && rows == 1)
            {
                var row = items[0].Row;
                var normal = PriceStatFor(Str(row, "Name"));
                var price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
                if (normal.Avg > 0)
                {
                    // For a unit price of 12000 and an average of 10000, this gives 20, shown as
                    // "단가 20%↑".
                    var percent = (price - normal.Avg) / normal.Avg * 100m;
                    itemChipLabel = $"단가 {Math.Abs(percent):0}%{(percent >= 0 ? "↑" : "↓")}";
                    itemLabel = itemChipLabel + " 1행";
                }
            }
            var target = items[0];
            // The row index is captured now, so the action checks it is still in range before
            // moving the current cell.
            var anchor = target.Row.Index; var column = target.Column;
            groups.Add((itemLabel, itemChipLabel, () =>
            {
                if (anchor >= 0 && anchor < _items.Rows.Count) SetCurrentCell(_items.Rows[anchor], column);
            }));
        }
        // If the loop never reached the price-jump kind, the total group goes last.
        if (totalPending) groups.Add(TotalGroup());
        return groups;
    }
}
