/*
 * Shows a date-filtered grid of buyer transaction review rows from AppDb, with buttons to reload,
 * open a batch review dialog and copy the grid as text. OnActivated is the single refresh path:
 * the load button, the closing of the batch dialog and the page-activation interface all call it.
 * Rows whose Review flag is set are tinted with the warning colour.
 */
namespace JalvaTec;

/// <summary>
/// Review drives both the last column's value and the row tint.
/// </summary>
internal sealed record BuyerTxProgress(
    long ItemId, string Date, string Product, string TitleCustomer, string ActualBuyer,
    decimal Counterpart, string Invoice, string Trace, string Stock, string Present, string Guide, bool Review);

internal sealed class BuyerTxProgressPage : UserControl, IPageActivated
{
    private readonly AppDb _db; private readonly DataGridView _grid = UiHelpers.Grid(); private readonly DateTimePicker _from = new() { Width = 120 }, _to = new() { Width = 120 };
    internal BuyerTxProgressPage(AppDb db)
    {
        _db = db;
        BackColor = Color.White;
        // The start date defaults to three months before today, while the end date keeps the
        // picker's own initial value.
        _from.Value = DateTime.Today.AddMonths(-3); _from.Format = DateTimePickerFormat.Short; _to.Format = DateTimePickerFormat.Short;
        FlowLayoutPanel top = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        top.Controls.AddRange([_from, _to]);
        Button load = UiHelpers.SoftButton("조회"); load.Click += (_, _) => OnActivated();
        // The dialog is modal and disposed on close; the grid reloads afterwards whatever the
        // dialog returned, so any batch changes show up.
        Button batch = UiHelpers.PrimaryButton("기존 판매 묶음 검수"); batch.AutoSize = true; batch.Click += (_, _) => { using BuyerTxBatchForm f = new(_db); f.ShowDialog(this); OnActivated(); };
        // Only cell values are copied, not headers. Tabs and newlines inside values become spaces
        // so each row stays one line and each cell one column. An empty grid yields empty text,
        // and nothing is put on the clipboard.
        Button copy = UiHelpers.SoftButton("표시 결과 복사"); copy.Click += (_, _) => { string text = string.Join("\r\n", _grid.Rows.Cast<DataGridViewRow>().Select(r => string.Join("\t", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)?.Replace('\t', ' ').Replace('\n', ' '))))); if (text.Length == 0) return; Clipboard.SetText(text); UiHelpers.ShowCopyCompleted(copy); };
        top.Controls.AddRange([load, batch, copy]);
        (string Name, string Head)[] cols = [("Id","거래행 ID"),("Date","날짜"),("Product","품명"),("Customer","표시 고객"),("Buyer","실사용자"),("Old","기존 상대처"),("Invoice","계산서"),("Trace","영수증·이력"),("Stock","적재·현재고"),("Present","원본열"),("Guide","행동안내"),("Review","검수")];
        foreach ((string n, string h) in cols) _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = n is "Product" or "Invoice" or "Guide" ? 240 : 150 });
        GridLayoutKit.Apply(_grid, "BuyerTxProgress512", new("Id", "Product", "Guide"), null, null, null, null, new("Date", "Trace", "Stock", "Present", "Review"), null, null);
        Label note = new() { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8), Text = "표시 고객은 적재·현재고 차감의 주체가 아닙니다. 전용 또는 확정 연결이 없으면 기존 고객 판매 내역으로 분리해 표시합니다." };
        Controls.Add(_grid); Controls.Add(top); Controls.Add(note);
    }
    public void OnActivated()
    {
        // Rows are cleared before the query, so a failure leaves a partly filled grid and shows
        // the message. Dates are cut to their day part. Counterpart is formatted with N0, so
        // 1234567 shows as 1,234,567 in a culture using comma separators.
        try { _grid.Rows.Clear(); foreach (BuyerTxProgress r in _db.GetBuyerTransactionReviewProgress(_from.Value.Date, _to.Value.Date)) { int i = _grid.Rows.Add(r.ItemId, r.Date, r.Product, r.TitleCustomer, r.ActualBuyer, r.Counterpart.ToString("N0"), r.Invoice, r.Trace, r.Stock, r.Present, r.Guide, r.Review); if (r.Review) _grid.Rows[i].DefaultCellStyle.BackColor = UiTheme.WarningTint; } } catch (Exception ex) { MessageBox.Show(this, ex.Message, "판매 이력 준비표"); }
    }
}
