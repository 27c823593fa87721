/*
 * Draws tax invoice records onto bitmaps, printer pages and PDFs, and hosts a preview dialog for a
 * single record. The static helpers form one path: ItemsOf supplies the line items, DrawDoc draws
 * one copy or a stacked pair through the paper or electronic renderer, and DrawHalfPage fits up to
 * two slots into the halves of a page. RenderImage, RenderPage, RenderA4 and PrintPages wrap that
 * path for images and printing. The dialog keeps the record and its items, and two combo boxes
 * whose selections feed CopyMode and IsClaim. Any selection change redraws the preview through
 * Reload, and the print, image and PDF outputs read the same selections.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.Versioning;
using System.Text.Json;

namespace JalvaTec;

/// <summary>거래 한 건의 세금계산서 양식(국세청 서식 준용)을 인쇄·PDF로 출력하는 화면</summary>
[SupportedOSPlatform("windows6.1")]
internal sealed class TaxInvoicePrintForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TaxInvoiceRecord _record;
    /// <summary>
    /// Built once in the constructor through ItemsOf and reused by DrawTo for every preview and
    /// print of this record.
    /// </summary>
    private readonly List<TaxInvoiceItem> _items;
    /// <summary>
    /// Its selected index is the copy mode (0 buyer copy, 1 supplier copy, 2 both on one page),
    /// read through CopyMode.
    /// </summary>
    private readonly ComboBox _copy;
    /// <summary>
    /// Index 0 is 청구 and index 1 is 영수; IsClaim is true only for index 0.
    /// </summary>
    private readonly ComboBox _claim;
    private readonly Panel _preview;

    /// <summary>한 장에 놓일 거래 한 건과 보관용(0=공급받는자, 1=공급자)</summary>
    internal readonly record struct Slot(TaxInvoiceRecord Record, int Copy);

    /// <summary>품목 JSON이 비어 있으면 공급가액/비고로 한 줄을 합성한다</summary>
    internal static List<TaxInvoiceItem> ItemsOf(TaxInvoiceRecord record)
    {
        var items = TaxInvoiceItems.Parse(record.ItemsJson);
        // A row is synthesized only when parsing yields nothing and the supply amount is positive,
        // so a record with zero supply and no items returns an empty list. The row uses the issue
        // date as MMdd, the memo or a fallback label, and the record's supply and tax amounts.
        if (items.Count == 0 && record.SupplyAmount > 0)
            items.Add(new TaxInvoiceItem(
                record.IssueDate.ToString("MMdd"),
                record.Memo.Length > 0 ? record.Memo : "거래분",
                "", "", 0, 0, record.SupplyAmount, record.TaxAmount, "", 0));
        return items;
    }

    /// <summary>보관용 1장 그리기. copyMode 0=공급받는자(청색)/1=공급자(적색)/2=한 장 두 보관용</summary>
    internal static float DrawDoc(Graphics g, AppDb db, TaxInvoiceRecord record,
        List<TaxInvoiceItem> items, float x, float y, float width, int copyMode, bool isClaim)
    {
        var supplier = IssuerProfiles.Party(db, record.OwnCorp);
        var partner = TaxInvoiceRenderer.PartnerParty(db, record);
        // For a purchase (매입) the partner is the supplier and the own company is the buyer; every
        // other direction keeps the own company as supplier.
        var (supp, buyer) = record.Direction == "매입"
            ? (partner, supplier) : (supplier, partner);
        // No stamp is looked up for purchases, so the renderers receive null there.
        var stamp = record.Direction == "매입"
            ? null : StampSettings.For(db, StampDoc.TaxInvoice, record.OwnCorp);
        bool paper = PaperInvoice.IsIssuedPaper(record);
        // Paper-issued records use the paper renderer and others use the electronic one; both get
        // the same arguments and return the height they drew.
        float One(float top, bool supplierCopy) => paper
            ? PaperTaxInvoiceRenderer.Draw(g, x, top, width, record, supp, buyer, items, supplierCopy, isClaim, stamp)
            : TaxInvoiceRenderer.Draw(g, x, top, width, record, supp, buyer, items, supplierCopy, isClaim, stamp);
        // Modes 0 and 1 draw a single copy, and only mode 1 is the supplier copy; any other non-2
        // value also falls here as a buyer copy.
        if (copyMode != 2) return One(y, copyMode == 1);

        float h1 = One(y, true);                          // 공급자 보관용(적색)
        // The gap scales with the drawing width against a 740 base, so a width of 740 gives 28 and
        // a width of 370 gives 14.
        float gap = 28f * width / 740f;
        using (var dash = new Pen(Color.FromArgb(156, 163, 175), 1f) { DashStyle = DashStyle.Dash })
        {
            // The dashed cut line runs through the middle of the gap between the two copies.
            float my = y + h1 + gap / 2f;
            g.DrawLine(dash, x, my, x + width, my);
            using var f = new Font("맑은 고딕", 7f * width / 740f);
            g.DrawString("✂ 자르는 선", f, Brushes.Gray, x + width - 70f * width / 740f, my - 12f * width / 740f);
        }
        float h2 = One(y + h1 + gap, false);              // 공급받는자 보관용(청색)
        // The combined height is returned so callers can size a bitmap or fit the pair into a page
        // half.
        return h1 + gap + h2;
    }

    /// <summary>보관용 1장을 비트맵으로(이미지 저장·복사용)</summary>
    internal static Bitmap RenderImage(AppDb db, TaxInvoiceRecord record, int copyMode,
        int scale = 2, bool? claim = null)
    {
        var items = ItemsOf(record);
        // With no explicit claim, every claim type except 영수 prints as 청구.
        bool isClaim = claim ?? record.ClaimType != "영수";
        // At scale 2, pad is 52 and w is (794 - 60) * 2 = 1468, so the final bitmap is 1572 pixels
        // wide.
        int pad = 26 * scale, w = (A4Pixels.Width - 60) * scale;
        float h;
        // A first pass on a throwaway 1x1 bitmap only measures the height, which the real bitmap
        // needs before the second pass can draw into it.
        using (var bm = new Bitmap(1, 1))
        using (var g = Graphics.FromImage(bm))
            h = DrawDoc(g, db, record, items, 0, 0, w, copyMode, isClaim);
        var bmp = new Bitmap(w + pad * 2, (int)Math.Ceiling(h) + pad * 2);
        using var gg = Graphics.FromImage(bmp);
        gg.SmoothingMode = SmoothingMode.AntiAlias;
        gg.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        gg.Clear(Color.White);
        DrawDoc(gg, db, record, items, pad, pad, w, copyMode, isClaim);
        return bmp;
    }

    /// <summary>반장(A4 반쪽)에 보관용 1~2장을 위/아래로 그린다</summary>
    internal static void DrawHalfPage(System.Drawing.Graphics g, AppDb db,
        System.Drawing.RectangleF page, IReadOnlyList<Slot> slots, bool? claim = null)
    {
        // sc is the page width over 734, which is the printable width of RenderPage at scale 1, so
        // sc equals the render scale there.
        float hh = page.Height / 2f, sc = page.Width / 734f;
        // At most two slots are drawn; any further slots in the list are ignored.
        for (int i = 0; i < Math.Min(2, slots.Count); i++)
        {
            var s = slots[i];
            var items = ItemsOf(s.Record);
            bool isClaim = claim ?? s.Record.ClaimType != "영수";
            using (var bm = new System.Drawing.Bitmap(1, 1))
            using (var m = System.Drawing.Graphics.FromImage(bm))
            {
                // The copy is first measured at full page width to learn its natural height.
                float h = DrawDoc(m, db, s.Record, items, 0, 0, page.Width, s.Copy, isClaim);
                // If the copy is taller than its half minus 16*sc, the width is shrunk in
                // proportion so the height fits, and the copy is centered. Example: a width of 734
                // and a height of 1067 give hh 533.5 and cap 517.5; a copy measuring 600 then
                // draws at width about 633.1, offset about 50.5.
                float cap = hh - 16f * sc, use = h > cap ? page.Width * cap / h : page.Width;
                DrawDoc(g, db, s.Record, items, page.Left + (page.Width - use) / 2f,
                    page.Top + hh * i + (i == 1 ? 12f * sc : 0), use, s.Copy, isClaim);
            }
        }
        // The cut line sits 2*sc below the half mark, between the upper copy and the lower slot,
        // which starts 12*sc below the half.
        if (slots.Count > 1)
        {
            using var dash = new System.Drawing.Pen(System.Drawing.Color.FromArgb(156, 163, 175), Math.Max(1f, sc))
                { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            using var f = new System.Drawing.Font("맑은 고딕", 7f * sc);
            float my = page.Top + hh + 2f * sc;
            g.DrawLine(dash, page.Left, my, page.Right, my);
            g.DrawString("✂ 자르는 선", f, System.Drawing.Brushes.Gray, page.Right - 64f * sc, my - 12f * sc);
        }
    }

    /// <summary>A4 한 장에 들어갈 슬롯 묶음 — "두 사본 페어" 모드는 같은 건의 두 보관용을 한 장에 같이 놓는다</summary>
    internal static List<List<Slot>> Pages(IEnumerable<TaxInvoiceRecord> records, PaperPages mode)
    {
        // BothEach gives one page per record, with the supplier copy on top and the buyer copy
        // below. The other modes take one slot per record and pair them, so five records make
        // three pages and the last page holds one slot.
        return mode == PaperPages.BothEach
            ? records.Select(r => new List<Slot> { new(r, 1), new(r, 0) }).ToList()
            : records.Select(r => new Slot(r, mode == PaperPages.SupplierCopies ? 1 : 0))
                     .Chunk(2).Select(c => c.ToList()).ToList();
    }

    /// <summary>A4 한 장을 "반장씩 위/아래" 형태로 그린다(PDF 여러 건 합본·이미지 미리보기용)</summary>
    internal static Bitmap RenderPage(AppDb db, IReadOnlyList<Slot> slots, int scale = 3)
    {
        // The page uses 30*scale left and top margins, trims 60 from the width and 56 from the
        // height, and passes no claim override, so each record's own claim type applies.
        var bmp = new Bitmap(A4Pixels.Width * scale, A4Pixels.Height * scale);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Color.White);
        DrawHalfPage(g, db, new RectangleF(30 * scale, 30 * scale,
            (A4Pixels.Width - 60) * scale, (A4Pixels.Height - 56) * scale), slots);
        return bmp;
    }

    /// <summary>거래 한 건의 보관용을 A4 한 장(반장 한 장 또는 두 보관용 페어)에 그린다</summary>
    internal static Bitmap RenderA4(AppDb db, TaxInvoiceRecord record, int copyMode, int scale = 3)
    {
        // Mode 2 puts the supplier copy above the buyer copy on one page; any other mode gives a
        // single slot with that copy value.
        IReadOnlyList<Slot> slots = copyMode == 2
            ? new[] { new Slot(record, 1), new Slot(record, 0) }
            : new[] { new Slot(record, copyMode) };
        return RenderPage(db, slots, scale);
    }

    /// <summary>한 장에 2건까지 배치해 인쇄한다</summary>
    internal static void PrintPages(IWin32Window owner, AppDb db, List<List<Slot>> pages)
    {
        // An empty list returns before any printer setup or dialog.
        if (pages.Count == 0) return;
        using var pd = new PicturePrintDocument();
        PrintSupport.ApplySavedPrinter(pd.PrinterSettings, db, PrintSupport.A4DocumentPrinterKeys);
        pd.DefaultPageSettings.PaperSize = PrintSupport.A4(pd);
        pd.DefaultPageSettings.Margins = PrintSupport.WithOffset(db, new Margins(30, 30, 30, 30));
        int index = 0;
        // index is captured by the PrintPage handler and reset at the start of each print job.
        pd.BeginPrint += (_, _) => index = 0;
        pd.PrintPage += (_, e) =>
        {
            var b = PrintSupport.SafeBounds(e);
            DrawHalfPage(e.Graphics, db, new RectangleF(b.Left, b.Top, b.Width, b.Height), pages[index]);
            // With three pages, the third call leaves index at 3 and stops the job.
            e.HasMorePages = ++index < pages.Count;
        };
        try
        {
            // The print dialog appears only when the saved printer is not valid; cancelling it
            // prints nothing.
            if (!pd.PrinterSettings.IsValid)
            {
                using var dlg = PrintSupport.CreatePrintDialog(pd);
                if (dlg.ShowDialog(owner) != DialogResult.OK) return;
            }
            pd.Print();
        }
        catch (Exception ex)
        {
            // Print failures are reported in a message box and do not propagate to the caller.
            MessageBox.Show(owner, "인쇄에 실패했습니다.\n" + ex.Message, "세금계산서 인쇄");
        }
    }

    /// <remarks>bothCopies — "공급자 보관용+공급받는자 보관용" 한 장을 기본 선택으로 연다</remarks>
    public TaxInvoicePrintForm(AppDb db, TaxInvoiceRecord record, bool bothCopies = false)
    {
        _db = db;
        _record = record;
        _items = ItemsOf(record);
        Text = $"세금계산서 양식 — {record.PartnerName} ({record.IssueDate:yyyy-MM-dd})";
        Size = new Size(900, 820); StartPosition = FormStartPosition.CenterScreen; Font = UiHelpers.BaseFont;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        _copy = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
        _copy.Items.AddRange(new object[] { "공급받는자 보관용 (청색)", "공급자 보관용 (적색)", "두 장 — 공급자(적색)+공급받는자(청색)" });
        // Unless both copies are requested, purchases open on the supplier copy and all other
        // directions open on the buyer copy.
        _copy.SelectedIndex = bothCopies ? 2 : (record.Direction == "매입" ? 1 : 0);
        _copy.SelectedIndexChanged += (_, _) => Reload();
        _claim = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
        _claim.Items.AddRange(new object[] { "청구", "영수" });
        // The claim box starts on 영수 only when the record's claim type is exactly 영수.
        _claim.SelectedIndex = record.ClaimType == "영수" ? 1 : 0;
        _claim.SelectedIndexChanged += (_, _) => Reload();
        bar.Controls.Add(new StandardIconLabel { Text = "용도:", AutoSize = true, Padding = new Padding(0, 9, 4, 0) });
        bar.Controls.Add(_copy);
        bar.Controls.Add(new StandardIconLabel { Text = "영수/청구:", AutoSize = true, Padding = new Padding(8, 9, 4, 0) });
        bar.Controls.Add(_claim);
        var printBtn = UiHelpers.PrimaryButton("🖨 인쇄 (F9)");
        printBtn.Click += (_, _) => PrintDirect();
        var copyImg = UiHelpers.OutlineButton("📋 이미지 복사");
        copyImg.Click += (_, _) => CopyImage(copyImg);
        var imgBtn = UiHelpers.SoftButton("📷 이미지 저장");
        imgBtn.Click += (_, _) => SaveImage();
        var pdfBtn = UiHelpers.SoftButton("📄 PDF (F10)");
        pdfBtn.Click += (_, _) => SavePdf();
        bar.Controls.AddRange(new Control[] { printBtn, copyImg, imgBtn, pdfBtn });
        // The send button appears only for paper-issued records, and it reads the record through a
        // lambda on each use.
        if (PaperInvoice.IsIssuedPaper(record))
            bar.Controls.Add(PaperSend.Button(this, db, () => _record));
        layout.Controls.Add(bar, 0, 0);

        _preview = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(229, 231, 235), AutoScroll = true };
        layout.Controls.Add(_preview, 0, 1);

        // KeyPreview lets the form handle F9, F10 and Escape even when a combo box or button has
        // focus.
        KeyPreview = true;
        KeyDown += (_, e) =>
        {
            switch (e.KeyCode)
            {
                case Keys.F9: PrintDirect(); break;
                case Keys.F10: SavePdf(); break;
                case Keys.Escape: Close(); break;
            }
        };
        Reload();
    }

    /// <summary>0=공급받는자(청색), 1=공급자(적색), 2=한 장에 두 보관용</summary>
    private int CopyMode => Math.Max(0, _copy.SelectedIndex);

    /// <summary>청구 여부 — "영수"가 아니면 청구로 출력한다</summary>
    private bool IsClaim => _claim.SelectedIndex == 0;

    /// <summary>
    /// 794 by 1123 pixels is A4 at 96 DPI; the static renderers and the preview derive their sizes
    /// from it.
    /// </summary>
    private static readonly Size A4Pixels = new(794, 1123);

    private void DrawTo(Graphics g, float x, float y, float width, float height)
    {
        // Mode 2 goes through DrawHalfPage so both copies are fitted into page halves. Modes 0 and
        // 1 draw at full width, and the height argument goes unused there.
        if (CopyMode == 2)
        {
            DrawHalfPage(g, _db, new System.Drawing.RectangleF(x, y, width, height),
                new[] { new Slot(_record, 1), new Slot(_record, 0) }, IsClaim);
            return;
        }
        DrawDoc(g, _db, _record, _items, x, y, width, CopyMode, IsClaim);
    }

    private void Reload()
    {
        // The preview uses the same 30/30/60/56 margins as RenderPage at scale 1, and each reload
        // replaces the previous holder panel.
        var bm = new Bitmap(A4Pixels.Width, A4Pixels.Height);
        using (var g = Graphics.FromImage(bm))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(Color.White);
            DrawTo(g, 30, 30, A4Pixels.Width - 60, A4Pixels.Height - 56);
        }
        var pic = new PictureBox { Image = bm, Size = bm.Size, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
        var holder = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(18) };
        holder.Controls.Add(pic);
        _preview.Controls.Clear();
        _preview.Controls.Add(holder);
    }

    /// <summary>화면 미리보기와 같은 보관용을 고해상도 비트맵으로 생성</summary>
    private Bitmap RenderImageBitmap() =>
        RenderImage(_db, _record, CopyMode, claim: IsClaim);

    private void CopyImage(Button? source = null)
    {
        // The bitmap is disposed once ShareSupport returns; the caption combines the partner name
        // and the issue date.
        using var bmp = RenderImageBitmap();
        ShareSupport.CopyImage(this, bmp,
            $"{_record.PartnerName} 세금계산서({_record.IssueDate:yyyy-MM-dd})", source);
    }

    private void SaveImage()
    {
        using var dlg = new SaveFileDialog
        {
            Title = "이미지로 저장", Filter = "PNG 이미지|*.png",
            FileName = $"세금계산서_{_record.PartnerName}_{_record.IssueDate:yyyyMMdd}.png"
        };
        // Rendering happens only after the user confirms a file path.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        using var bmp = RenderImageBitmap();
        bmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
        MessageBox.Show(this, "이미지로 저장했습니다.\n" + dlg.FileName, "이미지 저장");
    }

    private void PrintDirect()
    {
        // Each direct print builds and disposes its own document, so it picks up the current copy
        // and claim selections.
        using var pd = CreateDocument();
        try
        {
            if (!pd.PrinterSettings.IsValid)
            {
                using var dlg = PrintSupport.CreatePrintDialog(pd);
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            pd.Print();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "인쇄에 실패했습니다.\n" + ex.Message, "세금계산서 인쇄");
        }
    }

    /// <summary>
    /// Each call returns a new single-page document that the caller must dispose; its top margin is
    /// 40 where the batch path uses 30.
    /// </summary>
    internal PrintDocument CreateDocument()
    {
        var pd = new PicturePrintDocument();
        PrintSupport.ApplySavedPrinter(pd.PrinterSettings, _db, PrintSupport.A4DocumentPrinterKeys);
        pd.DefaultPageSettings.PaperSize = PrintSupport.A4(pd);
        pd.DefaultPageSettings.Margins = PrintSupport.WithOffset(_db, new Margins(30, 30, 40, 30));
        pd.PrintPage += (_, e) =>
        {
            var b = PrintSupport.SafeBounds(e);
            DrawTo(e.Graphics, b.Left, b.Top, b.Width, b.Height);
            e.HasMorePages = false;
        };
        return pd;
    }

    private void SavePdf()
    {
        // The PDF printer is matched by name ignoring case; without it the save stops before any
        // file dialog.
        if (!PrinterSettings.InstalledPrinters.Cast<string>()
                .Any(x => x.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase)))
        {
            MessageBox.Show(this, "이 PC에 'Microsoft Print to PDF' 프린터가 없습니다.", "PDF 저장");
            return;
        }
        using var dlg = new SaveFileDialog
        {
            Title = "PDF로 저장", Filter = "PDF 파일|*.pdf",
            FileName = $"세금계산서_{_record.PartnerName}_{_record.IssueDate:yyyyMMdd}.pdf"
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        using var pd = CreateDocument();
        // The saved printer is replaced with the PDF printer, and PrintToFile with PrintFileName
        // sends the output to the chosen path.
        pd.PrinterSettings.PrinterName = "Microsoft Print to PDF";
        pd.PrinterSettings.PrintToFile = true;
        pd.PrinterSettings.PrintFileName = dlg.FileName;
        pd.Print();
        MessageBox.Show(this, "PDF로 저장했습니다.\n" + dlg.FileName, "PDF 저장");
    }

    /// <summary>PDF 변환 없이 화면 렌더링만 검증하기 위한 테스트 전용 진입점</summary>
    internal Bitmap RenderBitmapForTest() => RenderImageBitmap();

    /// <summary>저장된 프린터 설정이 적용되는지 검증하기 위한 테스트 전용 진입점</summary>
    internal string? PrinterNameForTest { get { using var pd = CreateDocument(); return pd.PrinterSettings.PrinterName; } }

    /// <summary>공급받는자(false)/공급자(true) 보관용을 선택</summary>
    internal void SetCopyForTest(bool supplierCopy) => _copy.SelectedIndex = supplierCopy ? 1 : 0;
}
