/*
 * Carries the statement to its outputs: printer choice and fit checks, direct printing, PDF
 * through the system PDF printer, PNG files, the clipboard, and sending to the trading partner.
 * All of these except choosing a printer go through BeginOutput and EndOutput. Image outputs share
 * RenderImageBitmap, which stacks up to MaxImagePages pages drawn at twice their size with gaps
 * between them. PrintPage, and the sheet methods used by outside print jobs, paginate once per job
 * and draw one page per call until DrawPortraitPrintSheet reports no more pages.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    internal static Func<string, PrinterMismatchChoice>? MismatchPromptForTest;
    internal static Action<Bitmap>? CopyImageForTest;

    /// <summary>
    /// Shows the print dialog for the configured document. The settings generation is raised even
    /// on cancel because the dialog may have changed the document; the printer name is saved only
    /// on OK.
    /// </summary>
    private void ChoosePrinter()
    {
        ConfigurePrinter();
        using var dialog = PrintSupport.CreatePrintDialog(_document);
        var ok = dialog.ShowDialog(this) == DialogResult.OK;
        DocumentSettingsChanged();
        if (ok)
        {
            _db.SaveSetting(PrinterSettingKey, _document.PrinterSettings.PrinterName);
            UpdatePrinterLabel();
        }
    }

    /// <summary>
    /// Prints only when BeginOutput allows it, and always balances it with EndOutput, even when
    /// printing throws.
    /// </summary>
    private void PrintDirect()
    {
        if (!BeginOutput("인쇄")) return;
        try
        {
            PrintDirectCore();
        }
        finally
        {
            EndOutput();
        }
    }

    private void PrintDirectCore()
    {
        ConfigurePrinter();
        // Before the first print, or when the saved printer is no longer valid, the user must
        // choose a printer; cancelling that dialog stops the print.
        if (string.IsNullOrEmpty(_db.GetSetting(PrinterSettingKey, "")) || !_document.PrinterSettings.IsValid)
        {
            using var dialog = PrintSupport.CreatePrintDialog(_document);
            var ok = dialog.ShowDialog(this) == DialogResult.OK;
            DocumentSettingsChanged();
            if (!ok) return;
            _db.SaveSetting(PrinterSettingKey, _document.PrinterSettings.PrinterName);
            UpdatePrinterLabel();
        }
        if (!ConfirmPrinterFits()) return;
        // The shipment check runs after the printer checks, so a refusal there still prints
        // nothing.
        if (!ShipmentCheck.BeforePrint(this, _db, [_draft])) return;
        _document.Print();
        NoteStatementIssued();
        // TradePages is passed as a method, so trade pages are rendered only if TradeLink asks for
        // them.
        TradeLink.OnStatementPrinted(_db, _draft, TradePages);
    }

    /// <summary>
    /// Only a saved sale (Id &gt; 0) is marked as issued, together with the current proof code.
    /// </summary>
    private void NoteStatementIssued()
    {
        if (_draft.Kind == TransactionKind.Sale && _draft.Id > 0)
            SameDaySaleGuard.MarkStatementIssued(_db, _draft.Id, _proofCode, null);
    }

    internal Button? SendDocButtonForTest => _sendDocButton;
    internal Button? CopyReplyButtonForTest => _copyReplyButton;
    internal bool CopyReplyShownForTest => _copyReplyShown && _copyReplyButton != null;

    /// <summary>
    /// Sends the statement to the trading partner. EndOutput is called on every path: directly when
    /// the choice dialog is cancelled, and in finally after queueing. Output therefore counts as
    /// finished before any result dialog opens.
    /// </summary>
    private void SendTradeDoc()
    {
        if (!BeginOutput("보내기")) return;
        var choice = TradeIssue.Ask(this, _db, _draft.Id);
        if (choice == null)
        {
            EndOutput();
            return;
        }
        TradeLink.QueueResult result;
        try
        {
            result = TradeLink.QueueStatement(_db, _draft.Id, true, TradePages, choice.Value);
        }
        finally
        {
            EndOutput();
        }
        // A successful send that adds to a sale, or a sale that already has an add-on link, shows
        // the copy-reply button and its dialog instead of the plain message box.
        if (result.Ok && (choice == TradeIssue.Choice.Add || SameDaySaleGuard.GetAddonLink(_db, _draft.Id) != null))
        {
            _copyReplyShown = true;
            if (_copyReplyButton != null) _copyReplyButton.Visible = true;
            DrawPreviewBitmap();
            SameDaySaleGuard.ShowReplyCopyDialog(this, _db, _draft.Id, result.Message, false);
            return;
        }
        if (result.Message.Length > 0)
            MessageBox.Show(this, result.Message, "거래처 명세서 보내기", MessageBoxButtons.OK,
                result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Checks whether the chosen printer can take the chosen paper. Print-anyway returns true and
    /// Cancel returns false. Change-printer saves the new printer and checks again, up to five
    /// rounds; if it still does not fit after that, it returns false.
    /// </summary>
    private bool ConfirmPrinterFits()
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            var mismatch = PrinterMismatchFor(_document.PrinterSettings.PrinterName);
            if (mismatch == null) return true;
            var choice = AskPrinterMismatch(mismatch);
            if (choice == PrinterMismatchChoice.PrintAnyway) return true;
            if (choice != PrinterMismatchChoice.ChangePrinter) return false;
            using (var dialog = PrintSupport.CreatePrintDialog(_document))
            {
                var ok = dialog.ShowDialog(this) == DialogResult.OK;
                DocumentSettingsChanged();
                if (!ok) return false;
            }
            _db.SaveSetting(PrinterSettingKey, _document.PrinterSettings.PrinterName);
            ConfigurePrinter();
            UpdatePrinterLabel();
        }
        return false;
    }

    /// <summary>
    /// A thermal paper form gets a hint to switch to a receipt printer or to sheet paper; a sheet
    /// form gets a hint naming that paper and suggesting the 80 mm thermal form.
    /// </summary>
    private PrinterMismatchChoice AskPrinterMismatch(string message)
    {
        if (MismatchPromptForTest is { } prompt) return prompt(message);
        var hint = PrinterPaperCheck.IsThermal(CurrentPaperForm)
            ? "영수증(감열) 프린터로 바꾸거나, 양식을 A4·A5로 바꾸세요."
            : PrinterPaperCheck.Label(CurrentPaperForm) + " 종이가 들어 있는 프린터(레이저 등)로 바꾸거나, 양식을 '감열 80mm'로 바꾸세요.";
        try
        {
            var change = new TaskDialogButton("프린터 변경", true, true);
            var anyway = new TaskDialogButton("그래도 인쇄", true, true);
            var cancel = new TaskDialogButton("취소", true, true);
            var page = new TaskDialogPage
            {
                Caption = "프린터 확인",
                Heading = message,
                Text = hint,
                Icon = TaskDialogIcon.Warning,
                AllowCancel = true,
                DefaultButton = change
            };
            page.Buttons.Add(change);
            page.Buttons.Add(anyway);
            page.Buttons.Add(cancel);
            var clicked = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
            return clicked == change ? PrinterMismatchChoice.ChangePrinter
                : clicked == anyway ? PrinterMismatchChoice.PrintAnyway
                : PrinterMismatchChoice.Cancel;
        }
        catch (Exception)
        {
            return MessageBox.Show(this, message + "\n\n" + hint + "\n\n[예] 프린터 바꾸기   [아니요] 그래도 인쇄   [취소] 인쇄 안 함",
                    "프린터 확인", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) switch
                {
                    DialogResult.Yes => PrinterMismatchChoice.ChangePrinter,
                    DialogResult.No => PrinterMismatchChoice.PrintAnyway,
                    _ => PrinterMismatchChoice.Cancel
                };
        }
    }

    /// <summary>
    /// Prints through the system PDF printer into the file the user picks. The file dialog comes
    /// before BeginOutput, so cancelling it never brings up the QR prompt. The saved printer is
    /// never changed; the printer name is put back in finally.
    /// </summary>
    private void SavePdf()
    {
        if (!PrinterSettings.InstalledPrinters.Cast<string>()
                .Any(x => x.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "이 PC에 'Microsoft Print to PDF' 프린터가 없습니다.", "PDF 저장");
            return;
        }
        using var dialog = new SaveFileDialog
        {
            Title = "PDF로 저장",
            Filter = "PDF 파일|*.pdf",
            FileName = $"거래명세서_{_draft.PartnerName}_{_draft.Date:yyyyMMdd}.pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!BeginOutput("PDF 저장")) return;
        ConfigurePrinter();
        var previous = _document.PrinterSettings.PrinterName;
        try
        {
            _document.PrinterSettings.PrinterName = "Microsoft Print to PDF";
            _document.PrinterSettings.PrintToFile = true;
            _document.PrinterSettings.PrintFileName = dialog.FileName;
            // Switching printers changes the printable area, so the generation is raised and the
            // thermal width ratio is read again for the PDF driver.
            DocumentSettingsChanged();
            _document.Print();
            NoteStatementIssued();
            MessageBox.Show(this, "PDF로 저장했습니다.\n" + dialog.FileName + "\n\n카톡/문자에 파일로 첨부해 보내세요.", "PDF 저장");
        }
        finally
        {
            _document.PrinterSettings.PrinterName = previous;
            // The document is reset to normal printing and the generation is raised again, so
            // later prints measure against the restored printer.
            _document.PrinterSettings.PrintToFile = false;
            DocumentSettingsChanged();
            EndOutput();
        }
    }

    /// <summary>
    /// Writes the stacked page image as PNG. The page-count warning comes first, and the
    /// confirmation message is shown only after EndOutput.
    /// </summary>
    private void SaveImage()
    {
        if (!ConfirmImagePages()) return;
        using var dialog = new SaveFileDialog
        {
            Title = "이미지로 저장",
            Filter = "PNG 이미지|*.png",
            FileName = $"거래명세서_{_draft.PartnerName}_{_draft.Date:yyyyMMdd}.png"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!BeginOutput("이미지 저장")) return;
        try
        {
            using var bitmap = RenderImageBitmap(out _, out _);
            bitmap.Save(dialog.FileName, ImageFormat.Png);
            NoteStatementIssued();
        }
        finally
        {
            EndOutput();
        }
        MessageBox.Show(this, "이미지로 저장했습니다.\n" + dialog.FileName + "\n\n카카오톡에 사진으로 첨부해 보내세요.", "이미지 저장");
    }

    /// <summary>
    /// Returns one bitmap at double scale. For thermal paper it is the single page. For sheet
    /// paper, up to MaxImagePages pages are stacked with ImagePageGap pixels between them on the
    /// gap colour, and `total` and `shown` report how many pages exist and how many were drawn.
    /// </summary>
    private Bitmap RenderImageBitmap(out int total, out int shown)
    {
        var size = SelectedPaperPixels();
        if (IsThermal)
        {
            total = shown = 1;
            var thermal = new Bitmap(size.Width * 2, size.Height * 2);
            using (var g = Graphics.FromImage(thermal))
            {
                g.Clear(Color.White);
                g.ScaleTransform(2f, 2f);
                DrawPageOne(g, size);
            }
            return thermal;
        }
        var data = BuildRenderData();
        var pages = ImagePages(size, data);
        total = pages.Count;
        shown = Math.Min(total, MaxImagePages);
        // Example: A4 portrait (height 1123) with 3 pages shown gives 3*1123 + 12*2 = 3393, so the
        // bitmap is 1588x6786.
        var height = size.Height * shown + ImagePageGap * (shown - 1);
        var bitmap = new Bitmap(size.Width * 2, height * 2);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(PageGapColor);
            for (var i = 0; i < shown; i++)
                DrawImagePage(g, size, data, pages, i, i * (size.Height + ImagePageGap));
        }
        return bitmap;
    }

    /// <summary>
    /// Paginates on a 1x1 bitmap with the same 2x scale that DrawImagePage uses, so the page breaks
    /// match the image drawn later.
    /// </summary>
    private List<List<TransactionLine>> ImagePages(Size size, StatementRenderData data)
    {
        using var bitmap = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bitmap);
        g.ScaleTransform(2f, 2f);
        return PreviewPages(g, size, data);
    }

    /// <summary>
    /// Draws one page at double scale, shifted down by `top` in unscaled pixels, on a white page
    /// background. The graphics state is saved and restored so transforms do not build up from page
    /// to page.
    /// </summary>
    private void DrawImagePage(Graphics graphics, Size size, StatementRenderData data, List<List<TransactionLine>> pages, int index, int top)
    {
        GraphicsState state = graphics.Save();
        try
        {
            graphics.ScaleTransform(2f, 2f);
            graphics.TranslateTransform(0f, top);
            graphics.FillRectangle(Brushes.White, 0, 0, size.Width, size.Height);
            DrawPreviewPage(graphics, size, data, pages, index);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    /// <summary>
    /// With more than MaxImagePages pages, the user must agree that the image holds only the first
    /// pages. Ten pages means only 8 go in, and the last page with the totals is dropped.
    /// </summary>
    private bool ConfirmImagePages()
    {
        var pages = IsThermal ? 1 : ImagePages(SelectedPaperPixels(), BuildRenderData()).Count;
        if (pages <= MaxImagePages) return true;
        return MessageBox.Show(this,
            $"명세서가 {pages}장이라 이미지에는 앞 {MaxImagePages}장만 담깁니다.\n합계·잔액이 있는 마지막 장은 빠집니다.\n\n"
            + "전체를 보내려면 [📄 PDF]로 저장해 파일로 보내세요.\n\n"
            + $"앞 {MaxImagePages}장만 이미지로 만들까요?",
            "이미지 장 수", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    private void CopyImage(Button? source = null)
    {
        // The page confirmation runs before BeginOutput, so a refusal does not bring up the QR
        // prompt.
        if (!ConfirmImagePages()) return;
        if (!BeginOutput("복사")) return;
        try
        {
            using var bitmap = RenderImageBitmap(out _, out _);
            NoteStatementIssued();
            CopiedQrForTest = BuildQrPayload();
            // With the test hook set, the bitmap goes to the hook instead of the clipboard; the
            // return still passes through finally, so EndOutput runs.
            if (CopyImageForTest is { } copy)
            {
                copy(bitmap);
                return;
            }
            ShareSupport.CopyImage(this, bitmap, $"{_draft.PartnerName} 거래명세서({_draft.Date:yyyy-MM-dd})", source);
        }
        finally
        {
            EndOutput();
        }
    }

    private void PrintPage(object? sender, PrintPageEventArgs e) => e.HasMorePages = DrawPrintPage(e);

    /// <summary>
    /// Draws one printer page and returns whether more pages follow. Thermal output is always one
    /// page. Its width is the driver's printable width when that lies between 100 and the page
    /// width, and the page width otherwise.
    /// </summary>
    private bool DrawPrintPage(PrintPageEventArgs e)
    {
        var data = BuildRenderData();
        if (IsThermal)
        {
            var printable = Areas.PrintableArea(e);
            var width = printable.Width >= 100f && printable.Width <= e.PageBounds.Width
                ? (int)printable.Width
                : e.PageBounds.Width;
            var content = ThermalContentRect(new Rectangle(0, 0, width, e.PageBounds.Height));
            StatementTemplates.RenderThermal(e.Graphics!, content, data, IsNarrow, content.Width / ContentPtWidth);
            _lastSheetPage = (1, 1);
            return false;
        }
        return DrawPortraitPrintSheet(e.Graphics!, Areas.SafeBounds(e), data);
    }

    /// <summary>
    /// Makes a hidden statement form for callers that print or render outside this window, with the
    /// saved printer already set on its document.
    /// </summary>
    internal static StatementPrintForm CreateSheet(AppDb db, TransactionDraft draft)
    {
        var sheet = new StatementPrintForm(db, draft, true);
        var printer = db.GetSetting(PrinterSettingKey, "");
        if (!string.IsNullOrEmpty(printer)) sheet._document.PrinterSettings.PrinterName = printer;
        return sheet;
    }

    internal void ConfigureDocument(PrintDocument document) => ConfigurePrinter(document);

    internal PaperSize? SheetPaperSize() => IsThermal ? ThermalPaper() : null;

    /// <summary>
    /// Resets the page counter and pagination before an outside print job, just as OnBeginPrint
    /// does for this form's own document.
    /// </summary>
    internal void BeginSheets()
    {
        _printIndex = 0;
        _printPages = null;
    }

    internal bool PrintSheetPage(PrintPageEventArgs e) => DrawPrintPage(e);

    internal (int, int) LastSheetPage => _lastSheetPage;

    internal string PaperName => PaperNames[PaperIndex];

    internal string? PrinterMismatchMessage(string printerName) => PrinterMismatchFor(printerName);

    internal StatementRenderData SheetData() => BuildRenderData();

    /// <summary>
    /// Paginates once per job against the printable sheet, then draws the page at _printIndex and
    /// moves the index on. It returns true while pages remain, which is the HasMorePages answer.
    /// </summary>
    private bool DrawPortraitPrintSheet(Graphics g, Rectangle sheet, StatementRenderData data)
    {
        _printPages ??= Paginate(g, PortraitCapacityRect(sheet), data, PortraitOpts, sheet.Width / ContentPtWidth);
        var index = _printIndex;
        var startNo = _printPages.Take(index).Sum(p => p.Count) + 1;
        DrawPortraitPageInto(g, sheet, data, _printPages[index], startNo, (index + 1, _printPages.Count));
        _lastSheetPage = (index + 1, _printPages.Count);
        _printIndex++;
        return _printIndex < _printPages.Count;
    }

    /// <summary>
    /// Runs a real print job into a preview controller and rescales each page to the given dpi;
    /// page sizes are in hundredths of an inch, so at dpi 200 an 827-wide page becomes 1654 pixels.
    /// This also saves `printerName` as the statement printer.
    /// </summary>
    internal List<Bitmap> RenderPrintPagesForTest(string printerName, float dpi, out string info)
    {
        var original = _document.PrintController;
        var preview = new PreviewPrintController();
        var pages = new List<Bitmap>();
        try
        {
            _db.SaveSetting(PrinterSettingKey, printerName);
            ConfigurePrinter();
            _document.PrintController = preview;
            _document.Print();
            var settings = _document.DefaultPageSettings;
            info = $"paper={settings.PaperSize.PaperName}({settings.PaperSize.Kind}) {settings.PaperSize.Width}x{settings.PaperSize.Height} "
                + $"landscape={settings.Landscape} margins={settings.Margins} hard={settings.HardMarginX}x{settings.HardMarginY} printable={settings.PrintableArea}";
            foreach (var page in preview.GetPreviewPageInfo())
            {
                var width = (int)Math.Round((double)(page.PhysicalSize.Width * dpi / 100f));
                var height = (int)Math.Round((double)(page.PhysicalSize.Height * dpi / 100f));
                var bitmap = new Bitmap(width, height);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.DrawImage(page.Image, 0, 0, width, height);
                }
                page.Image.Dispose();
                pages.Add(bitmap);
            }
        }
        finally
        {
            _document.PrintController = original;
        }
        return pages;
    }

    /// <summary>
    /// Draws sheets into bitmaps the way printing would, stopping after 20 pages or at `onlyPage`
    /// when that is set, and leaves the page counter and pagination reset afterwards.
    /// </summary>
    internal List<Bitmap> RenderSafeSheetsForTest(Rectangle marginBounds, float hardX, float hardY, SizeF printable, Size canvas,
        out Rectangle sheet, int onlyPage = -1)
    {
        sheet = PrintSupport.SafeRect(marginBounds, hardX, hardY, printable);
        var data = BuildRenderData();
        _printIndex = 0;
        _printPages = null;
        var sheets = new List<Bitmap>();
        bool more;
        var page = 0;
        do
        {
            var bitmap = new Bitmap(canvas.Width, canvas.Height);
            bitmap.SetResolution(100f, 100f);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                more = DrawPortraitPrintSheet(g, sheet, data);
            }
            if (onlyPage < 0 || page == onlyPage) sheets.Add(bitmap);
            else bitmap.Dispose();
            if (page == onlyPage) break;
            page++;
        } while (more && page < 20);
        _printIndex = 0;
        _printPages = null;
        return sheets;
    }

    internal List<int> PreviewPageSizesForTest()
    {
        var size = SelectedPaperPixels();
        using var bitmap = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bitmap);
        return PreviewPages(g, size, BuildRenderData()).Select(p => p.Count).ToList();
    }

    internal List<List<string>> PreviewPageNamesForTest()
    {
        var size = SelectedPaperPixels();
        using var bitmap = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bitmap);
        return PreviewPages(g, size, BuildRenderData()).Select(p => p.Select(l => l.ProductName).ToList()).ToList();
    }

    internal List<TransactionLine> RenderItemsForTest() => BuildRenderData().Items;

    internal Bitmap RenderImageBitmapForTest(out int total, out int shown) => RenderImageBitmap(out total, out shown);

    internal Bitmap RenderImagePageForTest(int index)
    {
        var size = SelectedPaperPixels();
        var data = BuildRenderData();
        var pages = ImagePages(size, data);
        var bitmap = new Bitmap(size.Width * 2, size.Height * 2);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(PageGapColor);
        DrawImagePage(g, size, data, pages, index, 0);
        return bitmap;
    }

    internal Bitmap RenderPageOneImageForTest()
    {
        var size = SelectedPaperPixels();
        var bitmap = new Bitmap(size.Width * 2, size.Height * 2);
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.ScaleTransform(2f, 2f);
        DrawPageOne(g, size);
        return bitmap;
    }

    internal Size PaperPixelsForTest => SelectedPaperPixels();

    internal int PreviewPageCountForTest =>
        _preview.Controls.OfType<FlowLayoutPanel>().Sum(host => host.Controls.OfType<PictureBox>().Count());

    internal bool SupplierNoticeShownForTest => _supplierMissing;

    internal void EnterCompanyInfoForTest() => EnterCompanyInfo();

    internal string? PrinterMismatchForTest => _printerMismatch;

    internal string PrinterLabelForTest => _printerLabel.Text;

    internal void RefreshPrinterLabelForTest() => UpdatePrinterLabel();

    internal bool ConfirmPrinterFitsForTest()
    {
        ConfigurePrinter();
        return ConfirmPrinterFits();
    }

    internal Bitmap RenderPageBitmapForTest()
    {
        var size = SelectedPaperPixels();
        var bitmap = new Bitmap(size.Width, size.Height);
        using var g = Graphics.FromImage(bitmap);
        DrawPageOne(g, size);
        return bitmap;
    }
}
