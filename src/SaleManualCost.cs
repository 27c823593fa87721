/*
 * Keeps a purchase cost typed on one sale line in an extra grid column, and lets that cost
 * override the computed margin recommendation. Attach adds the column and hooks the grid's
 * formatting, value-change and validation events. Value reads the cell back, so it returns null
 * until Attach has added the column. Apply uses Value to replace the cost fields of a
 * MarginRecommendation.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace JalvaTec;

/// <summary>이 매출줄에만 저장되는 판매단위 매입단가.</summary>
internal static class SaleManualCost
{
    internal const string ColumnName = "ManualPurchaseCost";

    /// <summary>
    /// A detached row, a missing column or text that does not parse in the current culture all give
    /// null, and null means the line falls back to automatic cost.
    /// </summary>
    internal static decimal? Value(DataGridViewRow row) =>
        row.DataGridView?.Columns.Contains(ColumnName) == true &&
        decimal.TryParse(Convert.ToString(row.Cells[ColumnName].Value), NumberStyles.Number,
            CultureInfo.CurrentCulture, out decimal value)
            ? value
            : null;

    internal static MarginRecommendation Apply(MarginRecommendation value, DataGridViewRow row,
        MarginPricingService pricing)
    {
        if (Value(row) is not decimal cost) return value;
        decimal price = UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value);
        // The recommended price marks the cost up to the target margin. A cost of 8,000 at
        // TargetRate 20 gives 8,000 / 0.8 = 10,000 before rounding, and a zero cost gives 0.
        // ActualRate uses the row's UnitPrice: a price of 10,000 gives 20, and a price of 0 or
        // less gives -1 instead of dividing by zero.
        return value with
        {
            Cost = cost, PurchaseUnitPrice = cost, CostSource = "이 매출의 직접 입력 원가",
            CostNotice = "", RecommendedPrice = cost > 0
                ? MarginPricingService.RoundRecommendedPrice(cost / (1 - value.TargetRate / 100m), pricing.GetRoundingUnit())
                : 0,
            ActualRate = price > 0 ? (price - cost) / price * 100m : -1
        };
    }

    internal static void Attach(DataGridView grid, AppDb db)
    {
        var column = new DataGridViewTextBoxColumn
        {
            Name = ColumnName, HeaderText = "매입단가", Width = 90,
            ToolTipText = "판매 단위 1개당 원가. 옅은 숫자는 자동 원가입니다. 클릭해서 수정하면 이 매출 줄에만 저장됩니다. 삭제하면 자동 원가로 돌아갑니다.",
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Alignment = DataGridViewContentAlignment.MiddleRight,
                Format = "#,0.##",
                BackColor = Color.FromArgb(247, 248, 250)
            }
        };
        grid.Columns.Add(column);
        // Taking UnitPrice's display slot places this column just before it.
        column.DisplayIndex = grid.Columns["UnitPrice"].DisplayIndex;
        if (grid is EnterFlowGrid flow)
        {
            flow.FlowSkipColumns.Add(ColumnName);
            flow.TabSkipColumns.Add(ColumnName);
        }
        grid.CellFormatting += (_, e) =>
        {
            if (e.ColumnIndex != column.Index || e.RowIndex < 0) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            // Only the displayed text is set here; the stored cell value stays as entered.
            if (Value(row) is decimal cost) { e.Value = cost.ToString("#,0.##");
                e.CellStyle.ForeColor = Color.FromArgb(32, 57, 82); e.FormattingApplied = true; return; }
            // 입력한 값이 아니라 계산이 채운 예시답안임을 숫자 자체에서 보여줍니다.
            e.Value = row.Cells["RecommendedSalePrice"].Tag is MarginRecommendation value && value.Cost > 0
                ? value.Cost.ToString("#,0.##") : "";
            e.CellStyle.ForeColor = Color.FromArgb(130, 138, 149);
            e.FormattingApplied = true;
        };
        // Entries are keyed weakly by row, so rows removed from the grid do not keep their last
        // identity alive.
        var identities = new ConditionalWeakTable<DataGridViewRow, Identity>();
        grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            // 코드는 기본값일 수 있고, 영문 약칭이나 품목군/식별번호는 쓰지 않을 수 있습니다.
            var columns = new[] { "Name", "Origin", "Spec", "Grade", "Unit" };
            // Clearing the manual cost below raises this event again for ColumnName, and that call
            // stops at this check.
            if (!columns.Contains(grid.Columns[e.ColumnIndex].Name)) return;
            DataGridViewRow row = grid.Rows[e.RowIndex];
            // The unit separator keeps "ab"+"c" and "a"+"bc" as different keys.
            string identity = string.Join("\x1f", columns.Select(key => Convert.ToString(row.Cells[key].Value)));
            // 다른 물건으로 바뀌면 직접 입력한 원가를 지웁니다.
            if (identities.TryGetValue(row, out Identity existing) && existing.Value != identity)
                row.Cells[ColumnName].Value = null;
            // The first change seen on a row only records a baseline. ConditionalWeakTable.Add
            // throws on an existing key, so Remove runs first.
            identities.Remove(row); identities.Add(row, new Identity(identity));
        };
        grid.CellValidating += (_, e) =>
        {
            if (e.ColumnIndex != column.Index) return;
            if (string.IsNullOrWhiteSpace(Convert.ToString(e.FormattedValue)))
            {
                // A blank entry is accepted, and it returns the line to automatic cost.
                grid.Rows[e.RowIndex].ErrorText = "";
                return;
            }
            if (!decimal.TryParse(Convert.ToString(e.FormattedValue), NumberStyles.Number,
                CultureInfo.CurrentCulture, out decimal value) || value < 0 || value > 999999999)
            {
                // Cancelling keeps the cell in edit mode until the user enters a valid number or a
                // blank.
                e.Cancel = true;
                grid.Rows[e.RowIndex].ErrorText = "매입단가는 0~999,999,999원의 숫자로 입력하세요.";
                return;
            }
            grid.Rows[e.RowIndex].ErrorText = "";
        };
    }

    private sealed record Identity(string Value);
}
