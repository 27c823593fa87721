using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>기간별 자료집계표 미리보기·인쇄 — 쪽마다 <see cref="VatAggregateReport.DrawPage"/>로 그린다(A4 세로).</summary>
internal sealed class VatAggregatePrintForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly VatAggregateReport.Args _args;
    private readonly PrintPreviewControl _preview = new() { Dock = DockStyle.Fill, AutoZoom = true, BackColor = Color.FromArgb(148, 163, 184) };
    private PrintDocument? _doc;

    public VatAggregatePrintForm(AppDb db, VatAggregateReport.Args args)
    {
        _db = db;
        _args = args;
        Text = $"기간별 {args.Title} 자료집계 — 미리보기";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 820);
        Font = UiHelpers.BaseFont;
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8), BackColor = UiTheme.PanelBg };
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        print.Click += (_, _) => Print();
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        bar.Controls.AddRange(new Control[] { print, close });
        Controls.Add(_preview);
        Controls.Add(bar);
        CancelButton = close;
        _doc = CreateDocument();
        _preview.Document = _doc;
        FormClosed += (_, _) => _doc?.Dispose();
    }

    private PrintDocument CreateDocument()
    {
        var pd = new PicturePrintDocument { DocumentName = $"{_args.Title} 자료집계" };
        PrintSupport.ApplySavedPrinter(pd.PrinterSettings, _db, PrintSupport.A4DocumentPrinterKeys);
        pd.DefaultPageSettings.PaperSize = PrintSupport.A4(pd);
        pd.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
        int page = 0;
        pd.BeginPrint += (_, _) => page = 0;
        pd.PrintPage += (_, e) =>
        {
            RectangleF b = e.MarginBounds;
            int count = VatAggregateReport.PageCount(_args.Rows.Count, VatAggregateReport.Page.ContentHeightHint, b.Width);
            VatAggregateReport.DrawPage(e.Graphics!, b.Left, b.Top, b.Width, _args, page, count);
            page++;
            e.HasMorePages = page < count;
        };
        return pd;
    }

    private void Print()
    {
        using var doc = CreateDocument();
        using var dialog = PrintSupport.CreatePrintDialog(doc);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { doc.Print(); }
        catch (Exception ex) when (ex is InvalidPrinterException or System.ComponentModel.Win32Exception)
        { MessageBox.Show(this, "인쇄에 실패했습니다.\n" + ex.Message, Text); }
    }
}
