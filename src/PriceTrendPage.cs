/*
 * Shows how one product's prices move month by month. The product box (on selection or Enter) and
 * the period picker both call Reload, which asks the database for the product's monthly rows over
 * the chosen period, fills the grid from them and invalidates the chart panel. Draw then paints
 * from the same _rows list, so the table and the chart reflect one query. An empty product text
 * gives no rows and makes no database call.
 */
using System.Drawing.Drawing2D;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 품목별 단가변동 — 품목 하나를 고르면 기간 안 달마다 평균 매출 단가·매입 단가와 매출 단가의 최저~최고를 표와 선그림으로 보여 준다.
/// </summary>
internal sealed class PriceTrendPage : UserControl
{
    private readonly AppDb _db;
    private readonly ComboBox _product = new() { Width = 280, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly PeriodPicker _period = new();
    private readonly DataGridView _grid = UiHelpers.Grid("PriceTrend.grid");
    private readonly Panel _chart = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    /// <summary>
    /// Result of the last Reload, shared by the grid fill, Draw and the test accessor.
    /// </summary>
    private List<PriceTrendRow> _rows = new();

    public PriceTrendPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(10);
        // Only active products are listed, with names trimmed, blanks dropped and exact duplicates
        // merged, then sorted for the current culture so autocomplete suggests names in reading
        // order.
        var names = db.GetProducts("").Where(p => p.IsActive).Select(p => p.Name.Trim()).Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.CurrentCulture).ToArray();
        _product.Items.AddRange(names.Cast<object>().ToArray());
        _product.SelectedIndexChanged += (_, _) => Reload();
        // Enter reloads text that was typed rather than picked from the list; suppressing the key
        // press stops the Enter from going any further.
        _product.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Reload(); e.SuppressKeyPress = true; } };
        _period.Dock = DockStyle.None;
        _period.Changed += Reload;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.AddRange(new Control[] { new Label { Text = "품목", AutoSize = true, Margin = new Padding(0, 7, 4, 0) }, _product, _period });
        _grid.Dock = DockStyle.Left;
        _grid.ReadOnly = true;
        _grid.Width = 520;
        foreach (var (name, head) in new[] { ("Month", "달"), ("Sale", "매출 단가"), ("Buy", "매입 단가"), ("Range", "매출 최저~최고"), ("Gap", "차이") })
            _grid.Columns.Add(name, head);
        _chart.Paint += (_, e) => Draw(e.Graphics);
        _chart.Resize += (_, _) => _chart.Invalidate();
        // The chart is added first because later-added controls dock first: the header and the bar
        // take the top, the grid takes the left 520 pixels and the chart fills what remains.
        Controls.Add(_chart);
        Controls.Add(_grid);
        Controls.Add(bar);
        Controls.Add(UiHelpers.PageHeader("📈 품목별 단가변동", "달마다 평균 매출·매입 단가의 흐름 | 0원 단가는 빼고 계산합니다"));
    }

    internal void ShowForTest(string name) { _product.Text = name; Reload(); }
    internal IReadOnlyList<PriceTrendRow> RowsForTest => _rows;

    private void Reload()
    {
        var name = _product.Text.Trim();
        _rows = name.Length == 0 ? new List<PriceTrendRow>() : _db.GetProductPriceTrend(name, _period.From, _period.To);
        _grid.Rows.Clear();
        // The range cell stays blank when SaleMin is 0. The gap cell (sale minus purchase) appears
        // only when both averages are positive, e.g. 1,200 and 900 give 300.
        foreach (var r in _rows)
            _grid.Rows.Add(r.Month, UiHelpers.Money(r.SalePrice), UiHelpers.Money(r.PurchasePrice),
                r.SaleMin > 0 ? $"{UiHelpers.Money(r.SaleMin)} ~ {UiHelpers.Money(r.SaleMax)}" : "",
                r.SalePrice > 0 && r.PurchasePrice > 0 ? UiHelpers.Money(r.SalePrice - r.PurchasePrice) : "");
        _chart.Invalidate();
    }

    private void Draw(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The plot area leaves 60 pixels on the left for price labels, 20 on top for the legend
        // and room below for month labels; the 10-pixel minimum keeps the rectangle valid on a
        // tiny panel.
        var area = new Rectangle(60, 20, Math.Max(10, _chart.Width - 90), Math.Max(10, _chart.Height - 60));
        using var axis = new Pen(Color.FromArgb(203, 213, 225));
        g.DrawRectangle(axis, area);
        // Zero prices are left out of the scale, so the low end is not pulled down to 0 by months
        // without trades.
        var values = _rows.SelectMany(r => new[] { r.SalePrice, r.PurchasePrice, r.SaleMin, r.SaleMax }).Where(v => v > 0).ToList();
        if (_rows.Count == 0 || values.Count == 0)
        {
            TextRenderer.DrawText(g, _product.Text.Trim().Length == 0 ? "품목을 고르세요" : "기간 안 거래가 없습니다", Font, area, UiTheme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        decimal lo = values.Min(), hi = values.Max();
        // A flat series would divide by zero in Y. Widening it by 1 each way centres the line: all
        // 1,000 becomes 999 to 1,001. The low end is kept at 0 or above.
        if (hi == lo) { hi += 1; lo = Math.Max(0, lo - 1); }
        // With one month the point sits in the middle. Otherwise months are spread evenly, so 5
        // months over a 400-pixel area fall at 0, 100, 200, 300 and 400 from the left edge.
        float X(int i) => area.Left + (_rows.Count == 1 ? area.Width / 2f : area.Width * i / (float)(_rows.Count - 1));
        // Linear scale with lo at the bottom and hi at the top: with lo 800, hi 1,200 and a height
        // of 300, a price of 1,000 lands 150 pixels above the bottom.
        float Y(decimal v) => area.Bottom - (float)((v - lo) / (hi - lo)) * area.Height;
        using var font = new Font("맑은 고딕", 8.5f);
        TextRenderer.DrawText(g, UiHelpers.Money(hi), font, new Point(2, area.Top - 6), UiTheme.TextMuted);
        TextRenderer.DrawText(g, UiHelpers.Money(lo), font, new Point(2, area.Bottom - 8), UiTheme.TextMuted);
        for (int i = 0; i < _rows.Count; i++)
        {
            // The month label drops the first two characters of the month text and is shifted 16
            // pixels left so it sits roughly under its point.
            TextRenderer.DrawText(g, _rows[i].Month[2..], font, new Point((int)X(i) - 16, area.Bottom + 6), UiTheme.TextMuted);
            // Range bars are drawn before the price lines so the lines and dots stay on top of
            // them.
            if (_rows[i].SaleMin > 0)
                using (var range = new Pen(Color.FromArgb(147, 197, 253), 5)) g.DrawLine(range, X(i), Y(_rows[i].SaleMin), X(i), Y(_rows[i].SaleMax));
        }
        void Line(Func<PriceTrendRow, decimal> pick, Color color)
        {
            // Months with a zero price are skipped, so the line joins the nearest months with data
            // directly. A series with a single point gets only its dot, because DrawLines needs at
            // least two points.
            var pts = _rows.Select((r, i) => (r, i)).Where(x => pick(x.r) > 0).Select(x => new PointF(X(x.i), Y(pick(x.r)))).ToArray();
            using var pen = new Pen(color, 2.5f);
            if (pts.Length > 1) g.DrawLines(pen, pts);
            using var dot = new SolidBrush(color);
            foreach (var p in pts) g.FillEllipse(dot, p.X - 3.5f, p.Y - 3.5f, 7, 7);
        }
        Line(r => r.SalePrice, Color.FromArgb(37, 99, 235));
        Line(r => r.PurchasePrice, Color.FromArgb(234, 88, 12));
        TextRenderer.DrawText(g, "● 매출 단가   ● 매입 단가   ▮ 매출 최저~최고", font, new Point(area.Left, 2), Color.FromArgb(71, 85, 105));
    }
}
