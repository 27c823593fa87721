/*
 * Prints a per-partner period summary on A4 pages: one row per partner with opening balance,
 * period charges, period payments and closing balance. The same Draw routine renders every page,
 * whether for the printer through CreateDocument, for the preview dialog, or as JPEG bitmaps
 * packed into a PDF by BuildPdf. Page layout is recomputed from the bounds rectangle on each call.
 * TablePages, MemoOnOwnPage and MemoPieces must agree so that PageCount and the pageIndex that
 * Draw receives match. The memo is either placed under the totals on the last table page or split
 * across extra memo-only pages.
 */
using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>
/// "기간 매입처별/매출처별 합계표" — A4에 거래처마다 한 줄씩 적는 표.
/// 번호 · 거래처 · 이월 잔액(기간 앞까지 쌓인 외상) · 기간 매입·매출(+) · 기간 지급·입금(−) · 미지급·미수 잔액(=).
/// </summary>
internal sealed class PeriodSummaryPrint(
    TransactionKind kind, DateTime from, DateTime to, string company, List<PeriodSummaryPrint.Line> lines,
    DateTime? printed = null)
{
    /// <summary>
    /// Text for the memo box; whitespace-only counts as no memo and yields no box. EditMemo stores
    /// it trimmed.
    /// </summary>
    public string Memo { get; set; } = "";

    /// <summary>미리보기에서 고친 메모를 저장해 두는 설정 키.</summary>
    internal const string MemoSettingKey = "period_summary.memo";

    private readonly TransactionKind _kind = kind;
    private readonly DateTime _from = from, _to = to;
    private readonly string _company = company;
    private readonly List<Line> _lines = lines;
    /// <summary>
    /// Captured once at construction, so every page of one print or PDF shows the same output time.
    /// </summary>
    private readonly DateTime _printed = printed ?? DateTime.Now;

    private bool Sale => _kind == TransactionKind.Sale;
    public string Title => Sale ? "매출처별 기간 거래 합계표" : "매입처별 기간 거래 합계표";

    /// <summary>열 너비(본문 폭의 비율)·머리글 —
    /// 잔액 = 이월 + 기간 { 매입·매출(+) − 지급·입금(−) }.</summary>
    private static readonly float[] Widths = [0.06f, 0.24f, 0.14f, 0.14f, 0.14f, 0.14f, 0.14f];
    /// <summary>
    /// Seven entries, matching Widths by index; the embedded newline splits a header over two lines
    /// inside the 40-unit header row.
    /// </summary>
    internal string[] Headers => Sale
        ? ["번호", "매출처", "이월 잔액\n(앞 기간까지)", "기간 매출\n(+)", "기간 입금\n(−)", "미수 잔액\n(=)", "비 고"]
        : ["번호", "매입처", "이월 잔액\n(앞 기간까지)", "기간 매입\n(+)", "기간 지급\n(−)", "미지급 잔액\n(=)", "비 고"];

    /// <summary>
    /// Units are page units: hundredths of an inch when printing, and pixels of the 100-dpi bitmaps
    /// in BuildPdf.
    /// </summary>
    private const float RowH = 26f, HeadH = 40f;
    /// <summary>메모 칸은 합계표 <b>맨 아래</b>, 표·합계와 <c>MemoGap</c>만큼 띄워 적고 위에 <c>MemoHeadH</c> 제목줄을 둡니다.
    /// 자리가 모자라면 따로 장을 냅니다.</summary>
    private const float MemoGap = 34f;
    /// <summary>
    /// MemoMinBody keeps even a one-line memo box visibly tall; FooterH is the strip above the
    /// bottom edge kept free for the page number.
    /// </summary>
    private const float MemoHeadH = 30f, MemoMinBody = 70f, FooterH = 26f;

    /// <summary>표 쪽수 + 따로 장을 잡는 메모 쪽수 = 인쇄되는 장수.</summary>
    internal int PageCount(Rectangle b) => TablePages(b) + (MemoOnOwnPage(b) ? MemoPieces(b).Count : 0);

    /// <summary>
    /// With the PDF bounds (top 50, bottom 1119) the table spans 168 to 1073, giving 33 rows per
    /// page; 40 lines plus the totals row make ceil(41/33) = 2 pages.
    /// </summary>
    private int TablePages(Rectangle b)
    {
        var perPage = RowsPerPage(TableBottom(b) - TableTop(b));
        // The totals row counts as a row, so exactly 33 lines still spill to a second page holding
        // only totals.
        var rows = _lines.Count + 1;                                  // + 합계 줄
        return Math.Max(1, (int)Math.Ceiling(rows / (double)perPage));
    }

    /// <summary>표의 아래경계선이 내려가는 y — 합계 줄까지 적었을 때의 자리.</summary>
    private float TableEndOnLastPage(Rectangle b)
    {
        // Both this and TablePages must use the same perPage, or the estimated end falls on the
        // wrong page.
        var perPage = RowsPerPage(TableBottom(b) - TableTop(b));
        var lastCount = _lines.Count - (TablePages(b) - 1) * perPage;
        // Max(0) covers a last page that carries only the totals; RowH + 4 equals the 30-unit
        // totals row height drawn in Draw. Example: 10 lines give 168 + 40 + 260 + 30 = 498.
        return TableTop(b) + HeadH + Math.Max(0, lastCount) * RowH + RowH + 4;
    }

    /// <summary>
    /// Returns a new Font every call; each caller disposes its own copy.
    /// </summary>
    private static Font MemoFont() => new("맑은 고딕", 10.5f);

    /// <summary>메모 칸의 높이 — 비면 0.</summary>
    internal float MemoHeight(float width) => MemoHeightOf(Memo, width);

    private static float MemoHeightOf(string memo, float width)
    {
        // A blank memo reserves no space, which also keeps MemoOnOwnPage false.
        if (memo.Trim().Length == 0) return 0;
        // Measuring on a 1×1 bitmap at 100 dpi gives sizes in the same units as the page layout
        // without needing the printer graphics.
        using var bmp = new Bitmap(1, 1);
        bmp.SetResolution(100, 100);
        using var g = Graphics.FromImage(bmp);
        using var f = MemoFont();
        // Width minus 36 matches the text rectangle in DrawMemo; the extra 20 covers its top
        // offset of 10 plus slack.
        var textH = g.MeasureString(memo, f, (int)(width - 36)).Height + 20;
        // The body is never shorter than MemoMinBody, so a short memo gives 30 + 70 = 100.
        return MemoHeadH + Math.Max(MemoMinBody, textH);
    }

    /// <summary>메모를 따로 장 한 장에 들어갈 만큼씩 자른 덩이들 — 줄이 잘리는 데서 가르지 않습니다.</summary>
    internal List<string> MemoPieces(Rectangle b)
    {
        var pieces = new List<string>();
        using var bmp = new Bitmap(1, 1);
        bmp.SetResolution(100, 100);
        using var g = Graphics.FromImage(bmp);
        using var f = MemoFont();
        using var fmt = new StringFormat(StringFormatFlags.LineLimit);
        // Room for text on a memo-only page, from the table top to above the footer, minus the
        // header, padding and one spare line height.
        var boxH = b.Bottom - FooterH - TableTop(b) - MemoHeadH - 12 - f.GetHeight(g);
        var rest = Memo.Trim();
        while (rest.Length > 0)
        {
            // LineLimit makes the charactersFitted result count only whole lines that fit in the
            // box height.
            g.MeasureString(rest, f, new SizeF(b.Width - 36, boxH), fmt,
                out var fit, out _);
            // If nothing fits, the whole remainder becomes one piece so the loop still ends.
            if (fit <= 0) fit = rest.Length;
            pieces.Add(rest[..fit].TrimEnd());
            // Leading whitespace after the cut is dropped so the next page does not open with a
            // blank line.
            rest = rest[fit..].TrimStart();
        }
        return pieces;
    }

    private bool MemoOnOwnPage(Rectangle b)
    {
        var memoH = MemoHeight(b.Width);
        // Example with 10 lines and a 100-unit memo: 498 + 34 + 100 = 632, which stays under 1119
        // − 26 = 1093, so the memo stays on the table page.
        return memoH > 0 && TableEndOnLastPage(b) + MemoGap + memoH > b.Bottom - FooterH;
    }

    /// <summary>확인용 — (메모가 붙을 쪽 인덱스, 메모 칸 높이). 쪽 인덱스가 <c>TablePages - 1</c>과 같으면
    /// 합계표 <b>맨 아래</b>에, 더 크면 따로 종이에 찍힙니다.</summary>
    internal (int PageIndex, float MemoH) MemoPlacementForTest(Rectangle b) =>
        (TablePages(b) - (MemoOnOwnPage(b) ? 0 : 1), MemoHeight(b.Width));

    private void DrawMemo(Graphics g, Rectangle b, float y, string memo)
    {
        // The height is clipped to the room left above the footer; zero or negative room, or a
        // blank memo, draws nothing.
        var memoH = Math.Min(MemoHeightOf(memo, b.Width), b.Bottom - FooterH - y);
        if (memoH <= 0) return;
        using var fg = MemoFont();
        using var font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        using var thin = new Pen(Color.Black, 0.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot };
        using var thick = new Pen(Color.Black, 1.6f);
        var left = new StringFormat { LineAlignment = StringAlignment.Center };
        // A small black bar to the left of the header title.
        g.FillRectangle(Brushes.Black, b.Left + 8, y + 8, 4, 14);
        g.DrawLine(thick, b.Left, y + MemoHeadH, b.Right, y + MemoHeadH);
        g.DrawString("메모 및 전달사항", font, Brushes.Black, new RectangleF(b.Left + 18, y, b.Width - 24, MemoHeadH), left);
        var lineSpacing = fg.GetHeight(g);
        // Ruled lines start one line height below the text top, so each one sits under a line of
        // text.
        var lineY = y + MemoHeadH + 10 + lineSpacing;
        while (lineY < y + memoH - 4) { g.DrawLine(thin, b.Left + 14, lineY, b.Right - 14, lineY); lineY += lineSpacing; }
        g.DrawString(memo, fg, Brushes.Black,
            new RectangleF(b.Left + 18, y + MemoHeadH + 10, b.Width - 36, memoH - MemoHeadH - 12),
            new StringFormat { FormatFlags = StringFormatFlags.LineLimit });
        // The frame is drawn last so it lies over the ruled lines and text edges.
        g.DrawRectangle(thick, b.Left, y, b.Width, memoH);
    }

    /// <summary>표가 시작하는 y.</summary>
    private float TableTop(Rectangle b) => b.Top + 118;
    /// <summary>
    /// Leaves 46 units under the table for the formula note and the page number.
    /// </summary>
    private float TableBottom(Rectangle b) => b.Bottom - 46;

    /// <summary>쪽마다 그릴 행 수 — 최소 5줄.</summary>
    internal static int RowsPerPage(float tableHeight) => Math.Max(5, (int)((tableHeight - HeadH) / RowH));

    /// <summary>이 합계표의 인쇄기 식별자(장부 인쇄기와 섞이지 않게).</summary>
    internal const string PrinterKey = "printer_기간합계표";

    /// <summary>인쇄기 이름표 후보 — 이 합계표의 인쇄기를 먼저, 그다음 A4 문서 인쇄기들.</summary>
    internal static string[] PrinterKeys
    {
        get
        {
            // This report's own key comes first, then the shared A4 document keys.
            return [PrinterKey, .. PrintSupport.A4DocumentPrinterKeys];
        }
    }

    /// <summary>미리보기 창 — 도구막대 맨 앞에 인쇄·메모·PDF 저장 단추를 둡니다.</summary>
    public void ShowPreview(IWin32Window owner, AppDb db)
    {
        // The document lives for the whole dialog and is disposed when ShowPreview returns.
        using var doc = CreateDocument();
        PrintSupport.ApplySavedPrinter(doc.PrinterSettings, db, PrinterKeys);
        using var dlg = new PrintPreviewDialog
        {
            Document = doc,
            Text = Title + " 미리보기",
            StartPosition = FormStartPosition.CenterScreen,
            WindowState = FormWindowState.Maximized,
        };
        var toolbar = dlg.Controls.OfType<ToolStrip>().FirstOrDefault();
        // Mono's preview has a ToolBar of its own, whose print button sends no job, and no ToolStrip:
        // the buttons get a strip of their own there.
        if (toolbar == null) dlg.Controls.Add(toolbar = new ToolStrip());
        // This hides the dialog's own first toolbar button (under Mono its ToolBar's), so printing goes
        // through PrintWithChoice instead.
        if (toolbar.Items.Count > 0) toolbar.Items[0].Visible = false;
        // Hides the first button of any ToolBar too, so printing only goes through the added
        // button.
        foreach (var bar in dlg.Controls.OfType<ToolBar>()) bar.Buttons[0].Visible = false;
        var printBtn = new ToolStripButton("🖨 인쇄(프린터 선택)") { DisplayStyle = ToolStripItemDisplayStyle.Text, Font = UiHelpers.HeaderFont };
        printBtn.Click += (_, _) => PrintWithChoice(dlg, doc, db);
        var pdfBtn = new ToolStripButton("📄 PDF로 저장") { DisplayStyle = ToolStripItemDisplayStyle.Text, Font = UiHelpers.HeaderFont };
        pdfBtn.Click += (_, _) => SavePdf(dlg);
        var memoBtn = new ToolStripButton("📝 메모 및 전달사항") { DisplayStyle = ToolStripItemDisplayStyle.Text, Font = UiHelpers.HeaderFont };
        memoBtn.Click += (_, _) =>
        {
            // Redrawing the preview re-runs Draw, so a memo that changes the page count shows up
            // at once.
            if (EditMemo(dlg, db)) dlg.Controls.OfType<PrintPreviewControl>().FirstOrDefault()?.InvalidatePreview();
        };
        foreach (var b in new ToolStripItem[] { printBtn, memoBtn, pdfBtn })
        {
            b.Padding = new Padding(10, 4, 10, 4);
            b.Margin = new Padding(4, 1, 4, 2);
        }
        // Inserting each item at index 0 in reverse order yields print, memo, PDF from the left,
        // with separators between.
        toolbar.Items.Insert(0, new ToolStripSeparator());
        toolbar.Items.Insert(0, pdfBtn);
        toolbar.Items.Insert(0, new ToolStripSeparator());
        toolbar.Items.Insert(0, memoBtn);
        toolbar.Items.Insert(0, new ToolStripSeparator());
        toolbar.Items.Insert(0, printBtn);
        dlg.ShowDialog(owner);
    }

    /// <summary>테스트용 — 지금 메모를 받아 새 메모(취소면 null)를 돌려줍니다.</summary>
    internal static Func<string, string?>? MemoDialogForTest;

    /// <summary>메모 및 전달사항 입력창 — 적용하면 합계표 맨 아래 칸에 찍히고 설정(<see cref="MemoSettingKey"/>)에 저장됩니다.
    /// 지우려면 비우고 적용합니다.</summary>
    internal bool EditMemo(IWin32Window owner, AppDb db)
    {
        // An unsaved Memo is edited as it stands; otherwise the box opens with the memo last saved
        // in settings.
        var fromPreview = Memo.Length > 0;
        var current = fromPreview ? Memo : db.GetSetting(MemoSettingKey, "");
        var result = MemoDialogForTest is { } hook ? hook(current) : ShowBox();
        // Cancel leaves both Memo and the saved setting unchanged.
        if (result == null) return false;
        Memo = result.Trim();
        // An empty result is saved too, which clears the stored memo.
        db.SaveSetting(MemoSettingKey, Memo);
        return true;

        string? ShowBox()
        {
            using var frm = new Form
            {
                Text = "메모 및 전달사항", StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false,
                ClientSize = new Size(620, 380), Font = new Font("맑은 고딕", 10.5f), BackColor = Color.White,
            };
            var note = new Label
            {
                Text = "합계표 맨 아래 '메모 및 전달사항' 칸에 찍힙니다. 길게 쓰면 칸이 늘어나고, 자리가 모자라면 다음 장에 따로 찍힙니다(한 장 약 45줄까지).",
                Dock = DockStyle.Top, Height = 46, Padding = new Padding(12, 10, 12, 0), ForeColor = Color.DimGray,
            };
            // The 3000-character limit bounds how many memo pages MemoPieces can produce.
            var box = new TextBox
            {
                Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                Font = new Font("맑은 고딕", 12f), Text = current, MaxLength = 3000,
            };
            // Right-to-left flow puts the first-added button, Apply, at the far right, then
            // Cancel, then Clear.
            var bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8),
            };
            var ok = UiHelpers.PrimaryButton("적용");
            ok.DialogResult = DialogResult.OK;
            var cancel = UiHelpers.OutlineButton("취소");
            cancel.DialogResult = DialogResult.Cancel;
            var clear = UiHelpers.OutlineButton("삭제");
            // Clear only empties the box; nothing changes until Apply is pressed.
            clear.Click += (_, _) => { box.Clear(); box.Focus(); };
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);
            bar.Controls.Add(clear);
            var pad = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 4) };
            pad.Controls.Add(box);
            // WinForms docks controls from the last added backwards, so the label takes the top,
            // the bar the bottom, and the padded box fills the rest.
            frm.Controls.Add(pad);
            frm.Controls.Add(bar);
            frm.Controls.Add(note);
            // No accept button, so Enter adds a line break in the multiline box instead of closing
            // the form.
            frm.AcceptButton = null;
            // Escape closes with Cancel and returns null.
            frm.CancelButton = cancel;
            return frm.ShowDialog(owner) == DialogResult.OK ? box.Text : null;
        }
    }

    /// <summary>인쇄기를 골라(쪽 지정 없이 전체) 인쇄하고, 고른 인쇄기를 저장한다.</summary>
    private static void PrintWithChoice(IWin32Window owner, PrintDocument doc, AppDb db)
    {
        using var dlg = PrintSupport.CreatePrintDialog(doc);
        // Page ranges are disabled, so the whole document is always printed.
        dlg.AllowSomePages = false;
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        // The printer is saved under this report's key only after the dialog is confirmed.
        db.SaveSetting(PrinterKey, doc.PrinterSettings.PrinterName);
        PrintSupport.PrintFromPreview(owner, doc);
    }

    /// <summary>PDF로 저장 — <see cref="BuildPdf"/>의 결과를 고른 파일에 씁니다.</summary>
    private void SavePdf(IWin32Window owner)
    {
        using var dlg = new SaveFileDialog
        {
            Title = "PDF로 저장", Filter = "PDF 파일|*.pdf",
            FileName = $"{(Sale ? "매출처" : "매입처")}별_기간합계_{_from:yyyyMMdd}-{_to:yyyyMMdd}.pdf",
        };
        if (dlg.ShowDialog(owner) != DialogResult.OK) return;
        // Only IO and access errors are reported here; other exceptions propagate to the caller.
        try { File.WriteAllBytes(dlg.FileName, BuildPdf()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageBox.Show(owner, "PDF를 저장하지 못했습니다.\n" + ex.Message, "PDF 저장"); return; }
        MessageBox.Show(owner, "PDF로 저장했습니다.\n" + dlg.FileName, "PDF 저장");
    }

    /// <summary>PDF — 인쇄기를 거치지 않고 쪽마다 그림으로 그려 담는다.</summary>
    internal byte[] BuildPdf(int scale = 2)
    {
        // Portrait A4 at 100 dpi is 827 × 1169; removing 50-unit margins on all sides leaves 727 ×
        // 1069.
        var b = new Rectangle(50, 50, 727, 1069);   // 세로 A4(100dpi), 본문 여백 50
        var pages = PageCount(b);
        var out2 = new List<ImagePdf.JpegPage>();
        for (var p = 0; p < pages; p++)
        {
            // The bitmap is scale times the page size; ScaleTransform lets Draw keep working in
            // 100-dpi units.
            using var bmp = new Bitmap(827 * scale, 1169 * scale);
            bmp.SetResolution(100, 100);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                g.ScaleTransform(scale, scale);
                Draw(g, b, p, pages);
            }
            // The factor maps the bitmap width onto 595 points, the width of an A4 page in PDF
            // points.
            out2.Add(ImagePdf.Jpeg(bmp, 595f / (827 * scale), 90L));
        }
        return ImagePdf.FromJpegs(out2);
    }

    public PrintDocument CreateDocument()
    {
        var doc = new PicturePrintDocument { DocumentName = $"{Title} {_from:yyyy-MM-dd}~{_to:yyyy-MM-dd}" };
        doc.DefaultPageSettings.Landscape = false;
        // If A4 cannot be set, the printer's default paper size is kept.
        try { doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc); } catch (Exception) { }
        doc.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(50, 50, 50, 50);
        var page = 0;
        // The page counter is reset on each print run, so rendering the preview and then printing
        // both start from page 0.
        doc.BeginPrint += (_, _) => page = 0;
        doc.PrintPage += (_, e) =>
        {
            // Page count is recomputed from the real printable bounds each page, so it matches the
            // chosen printer.
            var b = PrintSupport.SafeBounds(e);
            var pageCount = PageCount(b);
            Draw(e.Graphics!, b, page, pageCount);
            // Stops after the last memo page, or after the last table page when there is no
            // separate memo.
            e.HasMorePages = ++page < pageCount;
        };
        return doc;
    }

    /// <param name="pageIndex">거래처(표 한 줄)가 많아 한 장에 다 못 찍으면 쪽을 넘겨 잘라 그립니다.
    /// 머리에 제목과 정보(기간·거래처 수·상호·출력), 표, 마지막 장에 합계줄·계산식·메모, 맨 아래 쪽 번호입니다.</param>
    internal void Draw(Graphics g, Rectangle b, int pageIndex, int pageCount)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var title = new Font("맑은 고딕", 18, FontStyle.Bold);
        using var infoFont = new Font("맑은 고딕", 9.5f);
        using var infoBold = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
        using var th = new Font("맑은 고딕", 9, FontStyle.Bold);
        using var td = new Font("맑은 고딕", 9.5f);
        using var total = new Font("맑은 고딕", 10, FontStyle.Bold);
        using var small = new Font("맑은 고딕", 8.5f);
        using var thin = new Pen(Color.Black, 0.6f);
        using var thick = new Pen(Color.Black, 1.6f);
        var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        var right = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };

        var y = (float)b.Top;
        g.DrawString(Title, title, Brushes.Black, new RectangleF(b.Left, y, b.Width, 38), center);
        y += 42;
        g.DrawLine(thick, b.Left, y, b.Right, y);
        y += 8;

        // Inclusive count: from the 1st to the 31st gives 31 days.
        var days = (_to.Date - _from.Date).Days + 1;
        const float rowH = 23f;
        var infoTop = y;
        const float infoH = rowH * 2;
        g.DrawRectangle(thin, b.Left, infoTop, b.Width, infoH);
        var half = b.Width / 2f;
        g.DrawLine(thin, b.Left + half, infoTop, b.Left + half, infoTop + infoH);
        // Label gets 70 units; the value starts at x + 78 and ends 8 units before the half-width
        // edge.
        void Pair(float x, float yy, float ap, string label, string value)
        {
            g.DrawString(label, infoBold, Brushes.Black, new RectangleF(x + 8, yy, 70, rowH), left);
            g.DrawString(value, infoFont, Brushes.Black, new RectangleF(x + 78, yy, ap - 86, rowH), left);
        }
        Pair(b.Left, infoTop, half, "기    간", $"{_from:yyyy-MM-dd} ~ {_to:yyyy-MM-dd} ({days}일)");
        Pair(b.Left, infoTop + rowH, half, "거 래 처", $"{_lines.Count}곳");
        Pair(b.Left + half, infoTop, half, "상    호", _company.Length > 0 ? _company : "-");
        Pair(b.Left + half, infoTop + rowH, half, "출    력", $"{_printed:yyyy-MM-dd HH:mm}  ·  {pageIndex + 1} / {pageCount} 쪽");
        g.DrawLine(thin, b.Left, infoTop + rowH, b.Right, infoTop + rowH);

        // Indices past the table pages are memo-only pages, each showing one MemoPieces chunk at
        // the table top.
        if (pageIndex >= TablePages(b))   // 메모만 찍는 장
        {
            var pieces = MemoPieces(b);
            var piece = pageIndex - TablePages(b);
            // Guards against an index beyond the pieces, which then leaves just header and footer.
            if (piece < pieces.Count) DrawMemo(g, b, TableTop(b), pieces[piece]);
            g.DrawString($"- {pageIndex + 1} / {pageCount} -", small, Brushes.Black, new RectangleF(b.Left, b.Bottom - 20, b.Width, 20), center);
            g.DrawString("바로장부", small, Brushes.Black, new RectangleF(b.Left, b.Bottom - 20, b.Width, 20), right);
            return;
        }

        var tableTop = TableTop(b);
        var perPage = RowsPerPage(TableBottom(b) - tableTop);
        var widths = Widths;
        var bounds = new float[widths.Length + 1];
        bounds[0] = b.Left;
        // Column edges are running sums of the width fractions of the body width.
        for (var i = 0; i < widths.Length; i++) bounds[i + 1] = bounds[i] + b.Width * widths[i];
        // The last edge is pinned to b.Right so float rounding cannot leave a gap at the right
        // frame.
        bounds[^1] = b.Right;
        for (var i = 0; i < widths.Length; i++)
            g.DrawString(Headers[i], th, Brushes.Black, new RectangleF(bounds[i], tableTop, bounds[i + 1] - bounds[i], HeadH), center);
        var rowTop = tableTop + HeadH;
        var from = pageIndex * perPage;
        // Max(0) yields no rows on a page that holds only the totals row.
        var pageRows = Enumerable.Range(from, Math.Max(0, Math.Min(perPage, _lines.Count - from))).ToList();
        foreach (var i in pageRows)
        {
            var l = _lines[i];
            g.DrawString((i + 1).ToString(), td, Brushes.Black, new RectangleF(bounds[0], rowTop, bounds[1] - bounds[0], RowH), center);
            g.DrawString(l.Name, td, Brushes.Black, new RectangleF(bounds[1] + 6, rowTop, bounds[2] - bounds[1] - 10, RowH), left);
            // Cells 2–5 receive opening, charges, paid and balance; zero amounts print blank
            // through Won.
            foreach (var (cell, v) in new[] { (2, l.Opening), (3, l.Charges), (4, l.Paid), (5, l.Balance) })
                g.DrawString(Won(v), td, Brushes.Black, new RectangleF(bounds[cell] + 4, rowTop, bounds[cell + 1] - bounds[cell] - 10, RowH), right);
            g.DrawLine(thin, b.Left, rowTop + RowH, b.Right, rowTop + RowH);
            rowTop += RowH;
        }

        // 합계줄은 표의 마지막 장에만.
        var isLastTablePage = pageIndex == TablePages(b) - 1;
        if (isLastTablePage)
        {
            g.DrawLine(thick, b.Left, rowTop, b.Right, rowTop);
            g.DrawString("합   계", total, Brushes.Black, new RectangleF(bounds[0], rowTop, bounds[2] - bounds[0], 30), center);
            // Totals sum all lines in the report, not only the rows on this page.
            var sums = new[] { _lines.Sum(x => x.Opening), _lines.Sum(x => x.Charges), _lines.Sum(x => x.Paid), _lines.Sum(x => x.Balance) };
            for (var i = 0; i < 4; i++)
                g.DrawString(Won(sums[i]), total, Brushes.Black, new RectangleF(bounds[i + 2] + 4, rowTop, bounds[i + 3] - bounds[i + 2] - 10, 30), right);
            // The 30-unit totals row is the height TableEndOnLastPage assumes with RowH + 4.
            rowTop += 30;
            g.DrawLine(thick, b.Left, rowTop, b.Right, rowTop);
        }
        // Only the interior column edges are drawn; the outer frame comes from the rectangle
        // below.
        foreach (var x in bounds.Skip(1).Take(bounds.Length - 2))
            g.DrawLine(thin, x, tableTop, x, rowTop);
        g.DrawLine(thin, b.Left, tableTop + HeadH, b.Right, tableTop + HeadH);
        g.DrawRectangle(thick, b.Left, tableTop, b.Width, rowTop - tableTop);

        // 잔액 계산식을 표 밑에 한 줄로 적습니다.
        var note = Sale
            ? "미수 잔액 = 이월 잔액 + 기간 매출 − 기간 입금   ·   이월 잔액은 기간 첫날 앞까지 쌓인 외상입니다."
            : "미지급 잔액 = 이월 잔액 + 기간 매입 − 기간 지급   ·   이월 잔액은 기간 첫날 앞까지 쌓인 외상입니다.";
        if (isLastTablePage)
            g.DrawString(note, small, Brushes.Black, new RectangleF(b.Left, rowTop + 6, b.Width, 20), left);

        // The memo starts MemoGap below the totals, clearing the 20-unit note drawn at rowTop + 6.
        if (isLastTablePage && !MemoOnOwnPage(b))
            DrawMemo(g, b, rowTop + MemoGap, Memo);

        g.DrawString($"- {pageIndex + 1} / {pageCount} -", small, Brushes.Black, new RectangleF(b.Left, b.Bottom - 20, b.Width, 20), center);
        g.DrawString("바로장부", small, Brushes.Black, new RectangleF(b.Left, b.Bottom - 20, b.Width, 20), right);
    }

    /// <summary>
    /// Zero amounts are left empty so that rows with no activity read clearly.
    /// </summary>
    internal static string Won(decimal v) => v == 0 ? "" : UiHelpers.Money(v);

    /// <summary>
    /// Balance comes in with each line; it is printed as given and not recomputed here.
    /// </summary>
    internal sealed record Line(string Name, decimal Opening, decimal Charges, decimal Paid, decimal Balance);
}
