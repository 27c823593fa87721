/*
 * Builds the proof PDF from rendered statement pages and uploads it for the current cloud token,
 * reporting progress in the printer label. The pages are drawn at double size, reduced to 75% grey
 * bitmaps, packed into a PDF on a worker thread and uploaded with one retry. SchedulePdfAgain
 * debounces re-uploads after layout changes through a UI timer that reuses _cloudToken.
 */
using System.Drawing;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    private System.Windows.Forms.Timer? _pdfAgain;
    internal static bool SkipProofPdfForTest;
    internal static Func<AppDb, string, byte[], Task>? UploadProofPdfForTest;
    internal static int? PdfAgainDelayForTest, RetryDelayForTest;

    /// <summary>
    /// Uploads a proof PDF for `token`. It is skipped when tests turn it off, when there is no
    /// proof code, or after disposal. Any error that escapes both attempts is stored in
    /// LastProofPdfError, reported, and shown as a failure status.
    /// </summary>
    private async Task UploadProofPdfAsync(string token)
    {
        if (SkipProofPdfForTest || _proofCode.Length == 0 || IsDisposed) return;
        try
        {
            var pages = RenderProofPages();
            try
            {
                // For the A4 two-copy layout only the lower copy is kept, so the proof PDF shows
                // one statement per page.
                var lowerHalf = PaperIndex == 3;
                var small = pages.Select(p => CompactForPdf(p, lowerHalf)).ToList();
                byte[] pdf;
                try
                {
                    // Building the PDF runs off the UI thread; the reduced bitmaps are disposed
                    // whether or not the build succeeds.
                    pdf = await Task.Run(() => ImagePdf.Build(small, 0.5f, 70L));
                }
                finally
                {
                    foreach (var bitmap in small) bitmap.Dispose();
                }
                SetProofStatus("PDF 올리는 중…");
                // Two attempts at most. The first gets a timeout argument of 25 and the second 60.
                // After a first failure it waits 5 seconds, or the test delay, and tries again; a
                // second failure, or a first failure after disposal, falls through to the outer
                // catch.
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        if (UploadProofPdfForTest != null)
                        {
                            await UploadProofPdfForTest(_db, token, pdf);
                            break;
                        }
                        await CentralPublisher.UploadStatementPdfAsync(_db, token, pdf, attempt == 1 ? 25 : 60);
                        break;
                    }
                    catch (Exception) when (attempt == 1 && !IsDisposed)
                    {
                        await Task.Delay(RetryDelayForTest ?? 5000);
                    }
                }
                UploadedTokenForTest = token;
                SetProofStatus("PDF 올림 ✓ (폰 화면 [거래명세서 PDF 저장])");
            }
            finally
            {
                // The full-size proof pages are disposed after the whole upload, whether it
                // succeeded or failed.
                foreach (var page in pages) page.Dispose();
            }
        }
        catch (Exception ex)
        {
            LastProofPdfError = ex.ToString();
            ErrorReportService.Report(ex, "statement-pdf-upload");
            SetProofStatus("PDF 올리기 실패 — 미리보기를 다시 열면 다시 올립니다");
        }
    }

    /// <summary>
    /// Restarts a timer (1500 ms by default) so that quick paper changes lead to a single upload.
    /// It does nothing until a cloud token exists.
    /// </summary>
    private void SchedulePdfAgain()
    {
        if (_cloudToken.Length == 0 || IsDisposed) return;
        _pdfAgain ??= new System.Windows.Forms.Timer { Interval = PdfAgainDelayForTest ?? 1500 };
        _pdfAgain.Stop();
        // The handler is removed before it is added, so repeated calls never leave it subscribed
        // twice.
        _pdfAgain.Tick -= PdfAgainTick;
        _pdfAgain.Tick += PdfAgainTick;
        _pdfAgain.Start();
    }

    /// <summary>
    /// Fires once: the timer is stopped first and the upload uses whatever token is current at that
    /// moment.
    /// </summary>
    private void PdfAgainTick(object? sender, EventArgs e)
    {
        _pdfAgain?.Stop();
        _ = UploadProofPdfAsync(_cloudToken);
    }

    internal void SetCloudTokenForTest(string token) => _cloudToken = token;
    internal string ProofStatusForTest => _proofStatus;

    /// <summary>
    /// Stores the proof status and refreshes the printer label. Calls from a worker thread are
    /// re-posted to the UI thread with BeginInvoke.
    /// </summary>
    private void SetProofStatus(string status)
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(() => SetProofStatus(status))); return; }
        _proofStatus = status;
        UpdatePrinterLabel();
    }

    internal string UploadedTokenForTest { get; private set; } = "";

    /// <summary>
    /// Returns a new bitmap at 75% of the source size, turned to grey with the usual luma weights
    /// 0.299, 0.587 and 0.114. With lowerHalf set only the bottom half is copied: a 794x1123 source
    /// gives rows 561 to 1122 and a 595x421 result. The caller owns the bitmap.
    /// </summary>
    internal static Bitmap CompactForPdf(Bitmap src, bool lowerHalf)
    {
        var source = lowerHalf
            ? new Rectangle(0, src.Height / 2, src.Width, src.Height - src.Height / 2)
            : new Rectangle(0, 0, src.Width, src.Height);
        var w = (int)(source.Width * 0.75f);
        var h = (int)(source.Height * 0.75f);
        var dst = new Bitmap(w, h);
        using var g = Graphics.FromImage(dst);
        g.Clear(Color.White);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        using var attrs = new System.Drawing.Imaging.ImageAttributes();
        attrs.SetColorMatrix(new System.Drawing.Imaging.ColorMatrix(new[]
        {
            new[] { 0.299f, 0.299f, 0.299f, 0f, 0f },
            new[] { 0.587f, 0.587f, 0.587f, 0f, 0f },
            new[] { 0.114f, 0.114f, 0.114f, 0f, 0f },
            new[] { 0f,     0f,     0f,     1f, 0f },
            new[] { 0f,     0f,     0f,     0f, 1f }
        }));
        g.DrawImage(src, new Rectangle(0, 0, w, h), source.X, source.Y, source.Width, source.Height,
            GraphicsUnit.Pixel, attrs);
        return dst;
    }

    /// <summary>
    /// Draws proof pages at twice the paper pixel size: one tall bitmap for thermal, otherwise up
    /// to MaxImagePages sheet pages. Later pages are left out, and the caller disposes the bitmaps.
    /// </summary>
    internal List<Bitmap> RenderProofPages()
    {
        var size = SelectedPaperPixels();
        var bitmaps = new List<Bitmap>();
        if (IsThermal)
        {
            var thermal = new Bitmap(size.Width * 2, size.Height * 2);
            using (var g = Graphics.FromImage(thermal))
            {
                g.Clear(Color.White);
                g.ScaleTransform(2f, 2f);
                DrawPageOne(g, size);
            }
            bitmaps.Add(thermal);
            return bitmaps;
        }
        var data = BuildRenderData();
        var pages = ImagePages(size, data);
        for (var i = 0; i < Math.Min(pages.Count, MaxImagePages); i++)
        {
            var bitmap = new Bitmap(size.Width * 2, size.Height * 2);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                DrawImagePage(g, size, data, pages, i, 0);
            }
            bitmaps.Add(bitmap);
        }
        return bitmaps;
    }

    /// <summary>
    /// Renders pages for sending to the trading partner. _forTrade switches BuildRenderData to its
    /// stripped data and blocks StartSignQr during the render, and the finally block switches it
    /// back even if rendering throws.
    /// </summary>
    internal TradeLink.StatementPages TradePages()
    {
        _forTrade = true;
        try
        {
            // The proof code is passed only when a cloud link with a proof code exists; otherwise
            // it is an empty string.
            return new TradeLink.StatementPages(RenderProofPages(), IsA4Half, HasCloudProof ? _proofCode : "");
        }
        finally
        {
            _forTrade = false;
        }
    }

    internal StatementRenderData TradeRenderDataForTest()
    {
        _forTrade = true;
        try
        {
            return BuildRenderData();
        }
        finally
        {
            _forTrade = false;
        }
    }

    /// <summary>
    /// Renders trade pages for a draft through a hidden form from CreateSheet, which is disposed
    /// once the pages are made.
    /// </summary>
    internal static TradeLink.StatementPages RenderTradePages(AppDb db, TransactionDraft draft)
    {
        using var sheet = CreateSheet(db, draft);
        return sheet.TradePages();
    }

    /// <summary>
    /// Renders already-built statement data through a throwaway form. _fixedData makes
    /// BuildRenderData return `data` unchanged, and paper index 2 forces A4 portrait.
    /// </summary>
    internal static List<Bitmap> RenderDataPages(AppDb db, StatementRenderData data)
    {
        using var form = new StatementPrintForm(db,
            new TransactionDraft(0L, data.IssueDate, TransactionKind.Purchase, 0L, data.Supplier.Name, "", data.Items), true)
        {
            _fixedData = data
        };
        form._paper.SelectedIndex = 2;
        return form.RenderProofPages();
    }
}
