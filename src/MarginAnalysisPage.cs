/*
 * Shows each product's sales, cost of goods sold, profit and margin rate for the chosen period,
 * and shades the rate against that product's margin rule. Reload pulls product summaries from the
 * database and drops rows with no sales. It asks Compute for cost and rate, using period purchases
 * or the product's fixed cost, then fills the grid and the totals label. Changing the period or
 * the below-minimum checkbox reruns Reload.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 마진율 분석 — 기간 안 품목별 매출과 판매 원가(이 매출에 직접 넣은 원가 + 나머지 수량 × 기간 평균 매입원가(수수료 포함),
/// 매입이 없으면 품목별 고정 원가)로 이익과 이익률을 보고, 품목의 목표·최소 이익률과 견줘 색을 입힌다.
/// </summary>
internal sealed class MarginAnalysisPage : UserControl
{
    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly DataGridView _grid = UiHelpers.Grid("MarginAnalysis.grid");
    private readonly Label _sum = new() { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(6, 8, 0, 0), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold) };
    private readonly CheckBox _belowOnly = new() { Text = "최소 이익률 밑만", AutoSize = true, Margin = new Padding(8, 6, 0, 0) };

    /// <summary>한 품목의 판매 원가·이익·이익률. 원가를 모르는 수량이 있으면 Rate는 null.</summary>
    internal readonly record struct Result(decimal Cost, decimal Margin, decimal? Rate, bool CostKnown);

    public MarginAnalysisPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        _period.Dock = DockStyle.None;
        _period.Changed += Reload;
        _belowOnly.CheckedChanged += (_, _) => Reload();
        bar.Controls.AddRange(new Control[] { _period, _belowOnly });
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        foreach (var (name, head, w) in new[] { ("Name", "품목", 220), ("Spec", "규격", 80), ("Qty", "판매수량", 90), ("Sale", "매출", 110), ("Cost", "판매 원가", 110),
                     ("Margin", "이익", 110), ("Rate", "이익률", 80), ("Target", "목표/최소", 90), ("Note", "원가 근거", 200) })
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w };
            if (name is "Qty" or "Sale" or "Cost" or "Margin" or "Rate") c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(c);
        }
        // The grid is added first and the header last because WinForms docks from the end of the
        // collection. The header takes the top, the bar sits under it, the totals label takes the
        // bottom, and the fill grid gets what is left.
        Controls.Add(_grid);
        Controls.Add(_sum);
        Controls.Add(bar);
        Controls.Add(UiHelpers.PageHeader("📊 마진율 분석", "기간 안 품목별 매출·판매 원가·이익률 | 빨강 = 최소 이익률 밑, 노랑 = 목표 밑"));
        Reload();
    }

    internal DataGridView GridForTest => _grid;

    /// <summary>
    /// 판매 원가 = 직접 넣은 원가 합계 + (판매수량 − 직접 넣은 수량) × 평균 매입원가. 평균 매입원가는 기간 매입금액+수수료 ÷ 매입수량,
    /// 기간 매입이 없으면 고정 원가. 둘 다 없으면 그 수량의 원가는 모른다(CostKnown=false, Rate=null).
    /// </summary>
    internal static Result Compute(ProductSummaryRow r, decimal fixedCost)
    {
        // Quantity not covered by manually entered cost, clamped at zero when the manual quantity
        // exceeds the quantity sold.
        var rest = Math.Max(0m, r.SaleQty - r.ManualCostQty);
        // The period average includes commission: 20 bought for 14,000 plus 600 commission gives
        // 730 a unit. The fixed cost is used only when nothing was bought in the period and it is
        // positive.
        decimal? unit = r.PurchaseQty > 0 ? (r.PurchaseAmount + r.PurchaseCommission) / r.PurchaseQty : fixedCost > 0 ? fixedCost : null;
        bool known = rest == 0 || unit is not null;
        // Example: 10 sold for 10,000, 3 of them with manual cost 2,100, unit 730. Cost is 2,100 +
        // 7 × 730 = 7,210, margin 2,790, rate 27.9%. An unknown unit counts as zero here, but Rate
        // is then null.
        var cost = r.ManualCostTotal + rest * (unit ?? 0m);
        var margin = r.SaleAmount - cost;
        // Rate also stays null when the sales amount is zero, which avoids dividing by zero.
        return new Result(cost, margin, known && r.SaleAmount > 0 ? margin / r.SaleAmount * 100m : null, known);
    }

    private void Reload()
    {
        // Keeps only products actually sold in the period, with positive quantity or amount.
        var rows = _db.GetProductSummary(_period.From, _period.To, distinguishProducts: true).Where(r => r.SaleQty > 0 || r.SaleAmount > 0).ToList();
        decimal sale = 0, cost = 0;
        int unknown = 0;
        _grid.SuspendLayout();
        _grid.Rows.Clear();
        foreach (var r in rows)
        {
            // Fixed cost is looked up only for rows tied to a product id; other rows get 0 and can
            // only use period purchases.
            var fixedCost = r.ProductId > 0 ? ProductFixedCost.Load(_db, r.ProductId) : 0m;
            var res = Compute(r, fixedCost);
            var rule = _db.ResolveMarginRule(0, r.ProductId);
            // With the filter on, rows whose rate is unknown are hidden along with those at or
            // above the minimum.
            if (_belowOnly.Checked && !(res.Rate is { } rr && rr < rule.MinimumRate)) continue;
            var note = r.ManualCostQty > 0 ? "직접 넣은 원가 포함" : r.PurchaseQty > 0 ? "기간 평균 매입가" : fixedCost > 0 ? "품목별 고정 원가" : "매입 기록 없음";
            int i = _grid.Rows.Add(r.Name, r.Spec, r.SaleQty.ToString("#,0.##", CultureInfo.InvariantCulture), UiHelpers.Money(r.SaleAmount),
                res.CostKnown ? UiHelpers.Money(res.Cost) : "?", res.CostKnown ? UiHelpers.Money(res.Margin) : "?",
                res.Rate is { } rate ? rate.ToString("0.0", CultureInfo.InvariantCulture) + "%" : "",
                $"{rule.TargetRate:0.#}/{rule.MinimumRate:0.#}%", note);
            if (res.Rate is { } x)
            {
                var cell = _grid.Rows[i].Cells["Rate"];
                cell.Style.BackColor = MarginPricingService.RateBackColor(x, rule.MinimumRate, rule.TargetRate);
                cell.Style.ForeColor = MarginPricingService.RateForeColor(x, rule.MinimumRate, rule.TargetRate);
            }
            // Totals include only products with known cost; the rest are counted and reported
            // separately. Rows skipped by the filter never reach here, so the totals match what
            // the grid shows.
            if (res.CostKnown) { sale += r.SaleAmount; cost += res.Cost; } else unknown++;
        }
        _grid.ResumeLayout();
        _sum.Text = $"원가를 아는 품목 합계 — 매출 {UiHelpers.Money(sale)}원 · 원가 {UiHelpers.Money(cost)}원 · 이익 {UiHelpers.Money(sale - cost)}원"
            + (sale > 0 ? $" ({(sale - cost) / sale * 100m:0.0}%)" : "") + (unknown > 0 ? $" · 원가 모르는 품목 {unknown}개" : "");
    }
}
