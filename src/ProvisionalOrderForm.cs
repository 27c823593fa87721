/*
 * Read-only dialog of pending orders. ProvisionalOrders.Collect gathers them per store, and Pivot
 * turns them into one row per product with a total and a quantity per store. The same store list
 * feeds both the grid columns and the A4 print batches.
 */
namespace JalvaTec;

/// <summary>
/// 가게별로 보기 — 대기 주문을 품목 × 가게 표(가주문장)로 모아 보고, 가게마다 A4 가주문장으로 인쇄한다.
/// </summary>
internal sealed class ProvisionalOrderForm : FitDialogForm
{
    private ProvisionalOrderForm(AppDb db, Action<string>? openPage)
    {
        Text = "가게별로 보기 — 가주문장";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 620);
        Font = UiHelpers.BaseFont;
        var stores = ProvisionalOrders.Collect(db);
        var pivot = ProvisionalOrders.Pivot(stores);
        var grid = UiHelpers.Grid("ProvisionalOrders.pivot");
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.Columns.Add("Name", "품목");
        grid.Columns.Add("Unit", "단위");
        grid.Columns.Add("Total", "합계");
        // Store columns are named S3, S4 and so on by position; store names are used only as
        // headers.
        foreach (var s in stores) grid.Columns.Add("S" + grid.Columns.Count, s.Name);
        // Index 2 and above are the total and store columns, right-aligned as quantities.
        foreach (DataGridViewColumn c in grid.Columns) if (c.Index >= 2) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (var line in pivot)
        {
            var cells = new List<object> { line.Name, line.Unit, line.Total.ToString("#,0.###") };
            // Each store cell looks up the line's quantity by store name and stays blank when that
            // store did not order the item.
            cells.AddRange(stores.Select(s => (object)(line.ByStore.TryGetValue(s.Name, out var q) ? q.ToString("#,0.###") : "")));
            var i = grid.Rows.Add(cells.ToArray());
            // Items whose name is not in the product list are marked in the warning colour.
            if (!line.Known) grid.Rows[i].Cells["Name"].Style.ForeColor = UiTheme.WarningDark;
        }
        // The delivery date defaults to tomorrow; only its date part goes to the print batches.
        var date = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today.AddDays(1) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var print = UiHelpers.PrimaryButton("🖨 가게별 A4 인쇄");
        print.Click += (_, _) => DeliveryOrderPrint.Print(this, ProvisionalOrders.PrintBatches(stores, date.Value.Date), "가주문장");
        var inbox = UiHelpers.SoftButton("매출 수신함");
        // The dialog closes before the inbox page is opened.
        inbox.Click += (_, _) => { Close(); openPage?.Invoke(OrderInboxPage.PageKey); };
        // The bar lays out right to left, so Close appears rightmost.
        bar.Controls.AddRange(new Control[] { close, print, date, new Label { Text = "납품일", AutoSize = true, Margin = new Padding(0, 8, 4, 0) }, inbox });
        Controls.Add(grid);
        Controls.Add(new Label { Dock = DockStyle.Top, Height = 26, Padding = new Padding(8, 6, 8, 0), ForeColor = UiTheme.TextSecondary,
            Text = $"대기 주문 {stores.Sum(s => s.Orders.Count)}건 · 가게 {stores.Count}곳 · 품목 {pivot.Count}개 (주황 = 품목 목록에 없는 이름)" });
        Controls.Add(bar);
        CancelButton = close;
    }

    internal static void ShowSheet(IWin32Window? owner, AppDb db, Action<string>? openPage)
    {
        // Shown modally and disposed when it closes.
        using var form = new ProvisionalOrderForm(db, openPage);
        form.ShowDialog(owner);
    }
}
