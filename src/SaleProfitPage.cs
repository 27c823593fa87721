/*
 * Lists sale profit from Db.GetSaleProfit for the selected period, grouped either by sales partner
 * or by slip. Rows are filtered by a partner-name search and summed into the status line. Changing
 * the view or the search text reloads the page. Reload rebuilds the columns only when the Count
 * header no longer matches the chosen view, then refills the rows and totals. Profit is colored by
 * its sign, and estimated or unknown costs get muted text and explanatory tooltips.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>의뢰처가 붙은 매출로 매출원가를 계산해 이익을 봅니다.</summary>
internal sealed class SaleProfitPage : ReportPageBase
{
    private readonly ComboBox _view;
    private readonly TextBox _search;

    public SaleProfitPage(AppDb db) : base(db, "💵 매출 이익 분석", "매출액에서 매입원가를 빼 이익과 이익률을 봅니다. " +
        "원가는 선입선출 — 그 물건을 실제로 산 매입분과 짝지어 계산하고, 상장수수료가 붙은 매입은 수수료까지 원가로 봅니다. " +
        "매입 기록이 없는 품목은 이익에서 빼고 따로 셉니다.",
        "SaleProfit", "매출이익")
    {
        _view = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _search = new TextBox { Width = 200, PlaceholderText = "🔍 매출처 검색" };
        // The index is set before the handler is attached, so construction does not reload, and
        // the constructor builds the columns directly.
        _view.Items.AddRange(["매출처별", "전표별"]); _view.SelectedIndex = 0;
        _view.SelectedIndexChanged += (_, _) => Reload();
        // Every keystroke reloads the page and queries the database again.
        _search.TextChanged += (_, _) => Reload();
        Tools.Controls.Add(_search);
        Tools.Controls.Add(_view);
        Tools.Controls.Add(new StandardIconLabel { Text = "보기", AutoSize = true, Padding = new Padding(6, 5, 2, 0), Font = UiHelpers.HeaderFont });
        BuildColumns();
    }

    private void BuildColumns()
    {
        Grid.Columns.Clear();
        // Index 1 is the per-slip view. Reload later reads the Count header text to tell which
        // layout is currently built.
        bool byTransaction = _view.SelectedIndex == 1;
        AddCol("Date", byTransaction ? "거래일" : "최근 거래일", 100, right: false);
        AddCol("Partner", "매출처", 180, right: false);
        AddCol("Count", byTransaction ? "품목수" : "전표수", 70);
        AddCol("Sale", "매출액", 120);
        AddCol("Cost", "매입원가", 120);
        AddCol("Profit", "이익", 120);
        AddCol("Rate", "이익률", 80);
        AddCol("Unknown", "원가 모름", 110);
        Grid.Columns["Partner"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        Grid.Columns["Profit"].DefaultCellStyle.Font = UiHelpers.HeaderFont;
        Grid.Columns["Cost"].ToolTipText = "그 품목의 가장 최근 매입단가로 계산합니다. 상장수수료가 붙은 매입은 수수료만큼 원가가 올라갑니다.";
        Grid.Columns["Unknown"].ToolTipText = "매입 기록이 없어 원가를 알 수 없는 품목 수입니다. 이 품목들의 매출은 이익 계산에서 빠집니다.";
    }

    protected override void Reload()
    {
        bool byTransaction = _view.SelectedIndex == 1;
        if (Grid.Columns.Count == 0 || (Grid.Columns["Count"]?.HeaderText == "품목수") != byTransaction) BuildColumns();
        Grid.Rows.Clear();
        var rows = Db.GetSaleProfit(Period.From, Period.To, byTransaction);
        string keyword = _search.Text.Trim();
        // The filter runs after the query and ignores case, so the totals cover only partners that
        // match.
        if (keyword.Length > 0) rows = [.. rows.Where(x => x.PartnerName.Contains(keyword, StringComparison.OrdinalIgnoreCase))];

        decimal totalSale = 0, totalCost = 0, totalProfit = 0, unknownAmount = 0;
        int unknownCount = 0, estimatedCount = 0;
        foreach (var item in rows)
        {
            // Count and Rate are formatted with the invariant culture. The Unknown cell shows the
            // count and amount of unknown items, or a full-width dash when there are none.
            int rowIndex = Grid.Rows.Add(item.Date.ToString("yyyy-MM-dd"), item.PartnerName,
                item.Count.ToString("#,0", CultureInfo.InvariantCulture),
                Money(item.SaleAmount), Money(item.Cost), Money(item.Profit),
                item.Rate.ToString("0.0", CultureInfo.InvariantCulture) + "%",
                item.UnknownCount > 0 ? $"{item.UnknownCount}건 ({Money(item.UnknownAmount)}원)" : "－");
            var cells = Grid.Rows[rowIndex].Cells;
            // Negative profit is drawn in the danger color, and zero or positive profit in dark
            // blue.
            cells["Profit"].Style.ForeColor = item.Profit < 0 ? UiTheme.Danger : Color.FromArgb(30, 64, 175);
            if (item.UnknownCount > 0)
            {
                cells["Unknown"].Style.ForeColor = UiTheme.TextMuted;
                cells["Unknown"].ToolTipText = "이 품목들은 매입단가를 몰라 이익 계산에서 빠졌습니다. 매입을 입력하면 다음부터 반영됩니다.";
            }
            totalSale += item.SaleAmount; totalCost += item.Cost; totalProfit += item.Profit;
            unknownAmount += item.UnknownAmount; unknownCount += item.UnknownCount;
            estimatedCount += item.EstimatedCount;
            if (item.EstimatedCount > 0)
            {
                cells["Cost"].ToolTipText = $"이 중 {item.EstimatedCount}건은 매입분이 모자라 최근 매입단가로 메운 추정값입니다.";
                cells["Cost"].Style.ForeColor = UiTheme.TextMuted;
            }
        }
        // The overall rate divides profit by sales with known cost only. Sales of 1,000,000 with
        // 200,000 unknown and profit of 160,000 give 160,000 / 800,000 = 20.0%. When there are no
        // known sales, the rate shows 0.
        decimal knownSale = totalSale - unknownAmount;
        decimal overallRate = knownSale > 0 ? totalProfit / knownSale * 100 : 0;
        Status.Text = $"매출 {Money(totalSale)}원 · 원가 {Money(totalCost)}원 · 이익 {Money(totalProfit)}원 ({overallRate:0.0}%)"
            + (estimatedCount > 0 ? $"   ※ 추정 {estimatedCount:#,0}건(매입분 부족)" : "")
            + (unknownCount > 0 ? $"   ※ 원가 모름 {unknownCount:#,0}건 {Money(unknownAmount)}원은 계산에서 제외" : "");
    }

    internal void SetViewForTest(bool byTransaction)
    {
        // When the index changes, its event already reloads. The explicit call still reloads when
        // the index is unchanged.
        _view.SelectedIndex = byTransaction ? 1 : 0;
        Reload();
    }

    internal DataGridView GridForTest => Grid;
    internal string StatusForTest => Status.Text;
}
