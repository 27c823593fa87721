/*
 * Lists delivery orders for a date range and search text in a checkable grid, then prints or
 * deletes either the checked rows or, with none checked, every loaded row. Reload refills _rows
 * and the grid together, and each grid row's Tag holds its DeliveryOrderRow so Checked can map
 * selections back. Printing groups rows by store and delivery date into batches for
 * DeliveryOrderPrint, and marks them printed only when Print returns true. DeliveryOrderPrint
 * keeps its page counters in variables shared across PrintPage calls, so one batch can run onto
 * several pages.
 */
using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>
/// 주문장 — 매출 입력·원장에서 보낸 납품 주문(delivery_orders)을 날짜별로 보고, 가게별 A4로 인쇄하고(인쇄함 표시), 지운다.
/// </summary>
internal sealed class DeliveryOrderPage : UserControl, IPageActivated
{
    /// <summary>다음에 열 때 보여 줄 납품일(원장에서 주문장으로 보낸 뒤).</summary>
    internal static DateTime? ShowDateOnOpen;

    private readonly AppDb _db;
    private readonly DataGridView _grid = UiHelpers.Grid("DeliveryOrders");
    private readonly DateTimePicker _from = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "가게·품목 찾기" };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont };
    /// <summary>
    /// Kept in step with the grid by Reload; Checked falls back to it when nothing is ticked.
    /// </summary>
    private List<DeliveryOrderRow> _rows = [];

    public DeliveryOrderPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _from.Value = _to.Value = DateTime.Today;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("📦 주문장", "매출 입력에서 저장한 품목이 납품일별 주문장으로 모입니다. 가게별로 A4 한 장씩 인쇄합니다."));
        toolbar.Controls.Add(new StandardIconLabel { Text = "납품일:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) });
        toolbar.Controls.AddRange(new Control[] { _from, new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 4, 2, 0) }, _to, _search });
        var load = UiHelpers.ToolbarButton("🔍 조회"); load.Click += (_, _) => Reload();
        var print = UiHelpers.ToolbarPrimaryButton("🖨 가게별 인쇄"); print.Click += (_, _) => PrintChecked();
        var delete = UiHelpers.ToolbarButton("🗑 지우기"); delete.Click += (_, _) => DeleteChecked();
        var export = UiHelpers.ToolbarButton("📊 엑셀"); export.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, "주문장", false);
        toolbar.Controls.AddRange(new Control[] { load, print, delete, export });
        // Enter in the search box reloads; SuppressKeyPress keeps the key from reaching the text
        // box.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { Reload(); e.SuppressKeyPress = true; } };

        // The grid must be editable for the check boxes to toggle; every text column is set
        // ReadOnly below.
        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "선택", Width = 46 });
        foreach (var (name, text, width) in new[] { ("Date", "납품일", 90), ("Store", "가게", 160), ("Corner", "코너", 80), ("Name", "품목", 200), ("Spec", "규격", 90),
                     ("Qty", "수량", 70), ("Unit", "단위", 60), ("Source", "보낸 곳", 110), ("Printed", "인쇄", 50), ("Memo", "비고", 140) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width, ReadOnly = true });
        _grid.Columns["Qty"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["Memo"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.ColumnHeaderMouseClick += (_, e) =>
        {
            // Only the check-box column header acts; if any row is unticked (including a never-set
            // null), all are ticked, otherwise all are cleared.
            if (e.ColumnIndex != 0) return;
            var on = _grid.Rows.Cast<DataGridViewRow>().Any(r => r.Cells["Sel"].Value is not true);
            foreach (DataGridViewRow r in _grid.Rows) r.Cells["Sel"].Value = on;
        };
        Controls.Add(_grid);
        Controls.Add(_summary);
        Controls.Add(toolbar);
        OnActivated();
    }

    public void OnActivated()
    {
        // ShowDateOnOpen is consumed once. From becomes that day and To only moves forward: with
        // To on the 3rd, a day of the 5th gives 5th–5th, while a day of the 1st gives 1st–3rd.
        if (ShowDateOnOpen is { } day)
        {
            ShowDateOnOpen = null;
            _from.Value = day.Date;
            _to.Value = day.Date > _to.Value ? day.Date : _to.Value;
        }
        Reload();
    }

    private void Reload()
    {
        _rows = _db.GetDeliveryOrders(_from.Value.Date, _to.Value.Date, _search.Text);
        // Corners for all loaded ids come in one call; an order without one shows blank.
        var corners = _db.GetDeliveryOrderCorners(_rows.Select(r => r.Id));
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            var i = _grid.Rows.Add(false, r.DeliveryDate.ToString("yyyy-MM-dd"), r.StoreName, corners.GetValueOrDefault(r.Id, ""), r.ProductName, r.Spec,
                r.Quantity.ToString("#,0.###"), r.Unit, r.SourcePage, r.IsPrinted ? "✔" : "", r.Memo);
            _grid.Rows[i].Tag = r;
            // Rows already printed are greyed but still listed and selectable.
            if (r.IsPrinted) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextSecondary;
        }
        // Stores are counted by distinct name, items by row, and the last figure counts rows not
        // yet printed.
        _summary.Text = $"가게 {_rows.Select(r => r.StoreName).Distinct().Count()}곳 · 품목 {_rows.Count}줄 · 인쇄 전 {_rows.Count(r => !r.IsPrinted)}줄";
    }

    /// <summary>고른 줄(없으면 보이는 줄 모두).</summary>
    private List<DeliveryOrderRow> Checked()
    {
        // EndEdit commits a check box still being edited, so the last click is counted.
        _grid.EndEdit();
        var picked = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Cells["Sel"].Value is true).Select(r => (DeliveryOrderRow)r.Tag).ToList();
        // With nothing ticked, print and delete act on every loaded row.
        return picked.Count > 0 ? picked : _rows;
    }

    private void PrintChecked()
    {
        var rows = Checked();
        if (rows.Count == 0) { MessageBox.Show(this, "인쇄할 주문장이 없습니다.", "주문장"); return; }
        // One batch per store and delivery day, so the same store on two dates prints as two
        // batches.
        var batches = rows.GroupBy(r => (r.StoreName, r.DeliveryDate.Date))
            .Select(g => (g.Key.StoreName, g.Key.Item2, g.ToList())).ToList();
        if (DeliveryOrderPrint.Print(this, batches, "주문장"))
        {
            // Every selected row is marked printed once the print dialog was accepted.
            _db.MarkDeliveryOrdersPrinted(rows.Select(r => r.Id));
            Reload();
        }
    }

    private void DeleteChecked()
    {
        var rows = Checked();
        if (rows.Count == 0) return;
        if (MessageBox.Show(this, $"주문장 {rows.Count}줄을 지울까요?", "주문장", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _db.DeleteDeliveryOrders(rows.Select(r => r.Id));
        Reload();
    }
}

/// <summary>납품 주문장 인쇄 — 가게·납품일 한 묶음이 A4 한 장(넘치면 다음 장).</summary>
internal static class DeliveryOrderPrint
{
    /// <summary>시험: 인쇄 창 대신 이 함수가 묶음을 받는다.</summary>
    internal static Func<List<(string Dest, DateTime Delivery, List<DeliveryOrderRow> Rows)>, bool>? PrintForTest;

    internal static bool Print(IWin32Window owner, List<(string Dest, DateTime Delivery, List<DeliveryOrderRow> Rows)> batches, string title)
    {
        // An empty list only shows a message and returns false, so nothing is marked printed.
        if (batches.Count == 0) { MessageBox.Show(owner, "인쇄할 품목이 없습니다.", title); return false; }
        // When the test hook is set, the batches go to it and no dialog or printer is used.
        if (PrintForTest is { } fake) return fake(batches);
        using var doc = new PicturePrintDocument { DocumentName = title };
        // A4 is used when the printer lists it; otherwise the default paper stays.
        doc.DefaultPageSettings.PaperSize = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().FirstOrDefault(p => p.Kind == PaperKind.A4) ?? doc.DefaultPageSettings.PaperSize;
        // batch and line are captured by the PrintPage handler and persist across pages, so a long
        // batch resumes at the next unprinted row.
        int batch = 0, line = 0;
        using var head = new Font("맑은 고딕", 16f, FontStyle.Bold);
        using var body = new Font("맑은 고딕", 11f);
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var (dest, day, rows) = batches[batch];
            float x = e.MarginBounds.Left, y = e.MarginBounds.Top, w = e.MarginBounds.Width;
            g.DrawString($"{title} — {dest}", head, Brushes.Black, x, y);
            y += head.GetHeight(g) + 4;
            g.DrawString($"납품일 {day:yyyy-MM-dd} · {rows.Count}품목", body, Brushes.Black, x, y);
            y += body.GetHeight(g) + 10;
            // Column offsets are fractions of the margin width: 0, 45 %, 65 % and 80 %.
            float[] cols = [0, w * 0.45f, w * 0.65f, w * 0.8f];
            string[] heads = ["품목", "규격", "수량", "단위·비고"];
            for (int c = 0; c < cols.Length; c++) g.DrawString(heads[c], body, Brushes.Black, x + cols[c], y);
            y += body.GetHeight(g) + 2;
            g.DrawLine(Pens.Black, x, y, x + w, y);
            y += 4;
            // Rows are drawn while one more line fits above the bottom margin; the title and
            // column heads repeat on every page.
            while (line < rows.Count && y + body.GetHeight(g) < e.MarginBounds.Bottom)
            {
                var r = rows[line++];
                string[] cells = [r.ProductName, r.Spec ?? "", r.Quantity.ToString("#,0.###"), (r.Unit ?? "") + (string.IsNullOrEmpty(r.Memo) ? "" : " " + r.Memo)];
                for (int c = 0; c < cols.Length; c++) g.DrawString(cells[c], body, Brushes.Black, x + cols[c], y);
                y += body.GetHeight(g) + 4;
            }
            // A finished batch moves to the next one, which starts on a fresh page.
            if (line >= rows.Count) { batch++; line = 0; }
            e.HasMorePages = batch < batches.Count;
        };
        using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
        // Cancelling returns false, so the caller marks nothing printed.
        if (dialog.ShowDialog(owner) != DialogResult.OK) return false;
        doc.Print();
        return true;
    }
}
