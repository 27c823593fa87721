using System.Drawing.Printing;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 매입전표 인쇄 — 매입 한 건의 줄을 보여 주고, 줄마다 판매가를 적거나(마진율·올림 단위로 한꺼번에 채우기)
/// 찍을 칸을 골라 미리보기·인쇄한다. 판매가는 이 매입 건에만(<see cref="PurchaseSlip.SavePrices"/>),
/// 칸 선택·마진율·올림 단위는 다음 전표에도 그대로 쓴다.
/// </summary>
internal sealed class PurchaseSlipForm : Form
{
    private readonly AppDb _db;
    private readonly TransactionDraft _tx;
    private readonly List<PurchaseSlipLine> _lines;
    private readonly DataGridView _grid = UiHelpers.Grid("PurchaseSlip");
    private readonly NumericUpDown _markup = new() { Minimum = 0, Maximum = 90, DecimalPlaces = 0, Width = 60 };
    private readonly ComboBox _round = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
    private readonly Dictionary<string, CheckBox> _options = new();
    private static readonly int[] Rounds = [1, 10, 100, 500, 1000];

    internal PurchaseSlipForm(AppDb db, TransactionDraft tx)
    {
        _db = db;
        _tx = tx;
        _lines = PurchaseSlip.BuildLines(db, tx);
        Text = $"매입전표 — {tx.PartnerName} {tx.Date:yyyy-MM-dd}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        MinimumSize = new Size(700, 420);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        _markup.Value = decimal.TryParse(db.GetSetting(PurchaseSlip.MarkupKey, "30"), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? Math.Clamp(m, 0, 90) : 30;
        foreach (var r in Rounds) _round.Items.Add(r.ToString("#,0") + "원");
        int saved = int.TryParse(db.GetSetting(PurchaseSlip.RoundKey, "100"), out var rr) ? rr : 100;
        _round.SelectedIndex = Math.Max(0, Array.IndexOf(Rounds, saved));
        var fill = UiHelpers.SoftButton("판매가 채우기");
        fill.AutoSize = true;
        fill.Click += (_, _) => FillSalePrices();
        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        head.Controls.AddRange([
            new Label { Text = "마진율", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _markup,
            new Label { Text = "% · 올림", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _round, fill]);

        var opt = PurchaseSlipOptions.Load(db);
        var optionRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 0, 12, 6), WrapContents = true };
        optionRow.Controls.Add(new Label { Text = "찍을 칸:", AutoSize = true, Margin = new Padding(0, 4, 4, 0) });
        foreach (var (key, label) in PurchaseSlipOptions.Items)
        {
            var box = new CheckBox { Text = label, AutoSize = true, Checked = opt.Has(key) };
            box.CheckedChanged += (_, _) => Options().Save(_db);
            _options[key] = box;
            optionRow.Controls.Add(box);
        }

        _grid.ReadOnly = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "No", ReadOnly = true, FillWeight = 30 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", ReadOnly = true, FillWeight = 160 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", ReadOnly = true, FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "수량", ReadOnly = true, FillWeight = 50 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Cost", HeaderText = "매입단가", ReadOnly = true, FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sale", HeaderText = "판매가", FillWeight = 70 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Margin", HeaderText = "마진율", ReadOnly = true, FillWeight = 50 });
        UiHelpers.RightAlign(_grid, "Qty", "Cost", "Sale", "Margin");
        _grid.Columns["Sale"].DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
        // Each row's Tag holds its index in _lines, which stays right after the user sorts.
        foreach (var l in _lines)
            _grid.Rows[_grid.Rows.Add(l.No, l.Name, l.Spec, l.Quantity.ToString("#,0.##"), UiHelpers.Money(l.UnitCost), l.SalePrice is > 0 ? UiHelpers.Money(l.SalePrice.Value) : "", Margin(l))].Tag = _grid.Rows.Count - 1;
        _grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Sale") return;
            var price = UiHelpers.DecimalFrom(_grid.Rows[e.RowIndex].Cells["Sale"].Value);
            SetSale((int)_grid.Rows[e.RowIndex].Tag!, price > 0 ? price : null);
        };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        var preview = UiHelpers.OutlineButton("미리보기");
        var close = UiHelpers.OutlineButton("닫기");
        print.Click += (_, _) => Print(false);
        preview.Click += (_, _) => Print(true);
        close.Click += (_, _) => Close();
        bottom.Controls.AddRange([close, print, preview]);
        CancelButton = close;

        Controls.Add(_grid);
        Controls.Add(optionRow);
        Controls.Add(head);
        Controls.Add(bottom);
        FormClosed += (_, _) => SavePrices();
    }

    private static string Margin(PurchaseSlipLine l) => l.MarginPercent is { } p ? p.ToString("0.#") + "%" : "";

    private PurchaseSlipOptions Options() => PurchaseSlipOptions.From(_options.Where(kv => kv.Value.Checked).Select(kv => kv.Key).ToHashSet());

    private void SetSale(int index, decimal? price)
    {
        _lines[index] = _lines[index] with { SalePrice = price };
        var row = _grid.Rows.Cast<DataGridViewRow>().First(r => (int)r.Tag! == index);
        row.Cells["Sale"].Value = price is > 0 ? UiHelpers.Money(price.Value) : "";
        row.Cells["Margin"].Value = Margin(_lines[index]);
    }

    // 마진율·올림 단위로 모든 줄의 판매가를 다시 채운다.
    private void FillSalePrices()
    {
        int round = Rounds[Math.Max(0, _round.SelectedIndex)];
        _db.SaveSetting(PurchaseSlip.MarkupKey, _markup.Value.ToString(CultureInfo.InvariantCulture));
        _db.SaveSetting(PurchaseSlip.RoundKey, round.ToString(CultureInfo.InvariantCulture));
        for (int i = 0; i < _lines.Count; i++)
            SetSale(i, PurchaseSlip.Markup(_lines[i].UnitCost, _markup.Value, round));
    }

    private void SavePrices() => PurchaseSlip.SavePrices(_db, _tx.Id, _lines.Select(l => l.SalePrice));

    private void Print(bool preview)
    {
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        SavePrices();
        var opt = Options();
        var printTime = DateTime.Now;
        int page = 0;
        using var doc = new PicturePrintDocument { DocumentName = Text };
        doc.BeginPrint += (_, _) => page = 0;
        doc.PrintPage += (_, e) =>
        {
            PurchaseSlip.DrawPage(e.Graphics!, e.MarginBounds, _db, _tx, _lines, opt, page, printTime);
            page++;
            e.HasMorePages = page < PurchaseSlip.PageCount(_lines.Count);
        };
        try
        {
            if (preview)
            {
                using var dialog = new PrintPreviewDialog { Document = doc, Width = 1000, Height = 800, UseAntiAlias = true, Text = Text };
                PrintSupport.MendPreviewPrint(dialog);
                dialog.ShowDialog(this);
            }
            else
            {
                using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
                if (dialog.ShowDialog(this) == DialogResult.OK) doc.Print();
            }
        }
        catch (InvalidPrinterException ex) { MessageBox.Show(this, ex.Message, "매입전표"); }
    }
}
