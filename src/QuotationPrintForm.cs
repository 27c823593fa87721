using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>
/// 견적서 양식 보기 — QuotationRenderer 로 A4 한 장을 그려 보여 주고 인쇄한다. 부가세 방식(별도·포함·면세)을 바꿔 볼 수 있고,
/// 저장된 견적서면 바꾼 방식과 합계를 저장한다. 바꾼 방식은 ChangedVatMode 로 알린다.
/// </summary>
internal sealed class QuotationPrintForm : FitDialogForm
{
    private const float PageRatio = 297f / 210f;
    private readonly AppDb _db;
    private BusinessDocument _doc;
    private readonly bool _saved;
    private readonly PictureBox _page = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(226, 232, 240), SizeMode = PictureBoxSizeMode.Zoom };
    private readonly ComboBox _vat = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };

    /// <summary>미리보기에서 부가세 방식을 바꿨으면 새 방식, 아니면 null.</summary>
    internal string? ChangedVatMode { get; private set; }

    public QuotationPrintForm(AppDb db, BusinessDocument doc, bool saved)
    {
        _db = db;
        _doc = doc;
        _saved = saved;
        Text = "견적서 양식 — " + doc.PartnerName;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(760, 900);
        Font = UiHelpers.BaseFont;
        _vat.Items.AddRange(new object[] { "별도", "포함", "면세" });
        _vat.SelectedItem = doc.VatMode;
        _vat.SelectedIndexChanged += (_, _) => ChangeVat(Convert.ToString(_vat.SelectedItem) ?? "별도");
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 6, 8, 6) };
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        print.Click += (_, _) => Print();
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        bar.Controls.AddRange(new Control[] { new Label { Text = "부가세", AutoSize = true, Margin = new Padding(0, 8, 4, 0) }, _vat, print, close });
        Controls.Add(_page);
        Controls.Add(bar);
        CancelButton = close;
        Render();
    }

    private void ChangeVat(string mode)
    {
        if (mode == _doc.VatMode) return;
        var total = QuotationMath.Compute(QuotationItems.Parse(_doc.ItemsJson), mode).Total;
        _doc = _doc with { VatMode = mode, TotalAmount = total };
        if (_saved && _doc.Id > 0) _db.SaveBusinessDocument(_doc);
        ChangedVatMode = mode;
        Render();
    }

    private void Render()
    {
        const int width = 1440;
        var bmp = new Bitmap(width, (int)(width * PageRatio));
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            QuotationRenderer.Draw(g, 0, 0, width, bmp.Height, _db, _doc, QuotationShare.QrPayload(_db, _doc));
        }
        var old = _page.Image;
        _page.Image = bmp;
        old?.Dispose();
    }

    private void Print()
    {
        using var doc = CreateDocument();
        using var dialog = new PrintDialog { Document = doc, UseEXDialog = true };
        if (dialog.ShowDialog(this) == DialogResult.OK) doc.Print();
    }

    internal PrintDocument CreateDocument()
    {
        var doc = new PicturePrintDocument { DocumentName = "견적서 " + _doc.PartnerName };
        doc.PrintPage += (_, e) =>
        {
            var r = e.MarginBounds;
            QuotationRenderer.Draw(e.Graphics!, r.Left, r.Top, r.Width, r.Height, _db, _doc, QuotationShare.QrPayload(_db, _doc));
        };
        return doc;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _page.Image?.Dispose();
        base.Dispose(disposing);
    }
}
