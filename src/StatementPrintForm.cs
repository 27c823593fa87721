/*
 * Runs the statement print-preview window: it draws the statement onto preview bitmaps, sends it
 * to a printer, and starts a background publish to the cloud so that a QR link can be printed on
 * it. StartPublish and PublishToCloudAsync fill the cloud fields (_cloudUrl, _proofCode,
 * _cloudToken) and move _cloudState through Publishing to Ready or Failed. Every output path
 * (print, PDF, image, copy, send) is wrapped in BeginOutput and EndOutput. A publish result that
 * arrives while an output is running is held back and applied once the last output ends, so one
 * job never mixes pages drawn with and without the QR. The preview is rebuilt from scratch
 * whenever the paper, zoom or cloud state changes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed partial class StatementPrintForm : FitDialogForm
{
    /// <summary>
    /// Settings key under which the chosen printer name is stored; the same key is read by
    /// ConfigurePrinter, CreateSheet and the printer label.
    /// </summary>
    private const string PrinterSettingKey = "printer_거래명세서";
    private static readonly string[] PaperNames = ["감열 80mm", "감열 57mm", "A4 세로", "A4 반지(2단)", "A5 세로", "A5 가로"];
    private const float MmToPt = 2.8346457f;
    private const float PxPerMm = 3.7795277f;
    /// <summary>
    /// At most this many pages are drawn into preview bitmaps, image files, copied images and proof
    /// PDFs; printing and PDF output are not limited by it.
    /// </summary>
    internal const int MaxImagePages = 8;
    internal const int ImagePageGap = 12;
    private static readonly Color PageGapColor = Color.FromArgb(229, 231, 235);

    /// <summary>
    /// Longest time WaitPublish pumps messages while waiting for a running publish before an output
    /// goes ahead; it is static and writable so tests can shorten it.
    /// </summary>
    internal static TimeSpan CloudWaitLimit = TimeSpan.FromSeconds(10);
    internal enum CloudState { Off, Publishing, Ready, Failed }
    internal enum QrMissingChoice { Retry, WithoutQr, Cancel }

    internal static string LastProofPdfError = "";
    internal enum PrinterMismatchChoice { ChangePrinter, PrintAnyway, Cancel }
    private readonly AppDb _db;
    private readonly TransactionDraft _draft;
    private readonly System.Drawing.Printing.PrintDocument _document;
    private readonly ComboBox _paper;
    private readonly Panel _preview;
    private readonly Label _printerLabel;
    private readonly Label _zoomLabel;
    private readonly FlowLayoutPanel _supplierNotice;
    private bool _supplierMissing;
    private string? _printerMismatch;
    private double _zoom;
    private int _printIndex;
    private string? _cloudUrl;
    private string _cloudToken = "";
    private CloudState _cloudState = CloudState.Off;
    private string _cloudReason = "";
    private readonly Stopwatch _publishWatch = Stopwatch.StartNew();
    /// <summary>
    /// Count of outputs in progress; BeginOutput raises it and EndOutput lowers it, never below
    /// zero. While it is above zero a finished publish is parked in _pendingResult instead of being
    /// applied.
    /// </summary>
    private int _outputDepth;
    private CentralPublisher.PublishResult? _pendingResult;
    /// <summary>
    /// Set only while WaitPublish is pumping messages, so that an output started from a handler run
    /// by DoEvents is refused rather than nested.
    /// </summary>
    private bool _waitingCloud;
    private readonly Label _qrStatus;
    private Button? _qrRetry;
    private Task? _publishTask;
    private string _proofStatus = "";
    private StatementRenderData? _fixedData;
    private bool _forTrade;
    /// <summary>
    /// Measured thermal heights keyed by ThermalHeightKey, so the expensive trial render runs once
    /// per distinct content and width.
    /// </summary>
    private readonly Dictionary<string, int> _thermalHeights = new();
    /// <summary>
    /// Generation counter for printer settings, raised by DocumentSettingsChanged; _ratioMemo is
    /// valid only for the generation it was stored under.
    /// </summary>
    private int _docGen;
    private (int, float)? _ratioMemo;
    private ReceiverSignDraw? _receiverSign;
    private bool _receiverSignRead;
    private IReadOnlyDictionary<(long, string, decimal, decimal), LineVat>? _lineVats;
    private Dictionary<TransactionLine, LineVat>? _itemVats;
    private List<LineVat>? _lineVatList;
    private (StampDraw, StampDraw)? _stamps;
    private (StatementBalanceAmounts, bool)? _balance;
    private Button? _sendDocButton;
    private Button? _copyReplyButton;
    private bool _copyReplyShown;
    /// <summary>
    /// Print pagination cached for the running print job; it is reset to null when a job begins or
    /// when the QR content changes, because the layout depends on both.
    /// </summary>
    private List<List<TransactionLine>>? _printPages;
    internal PrintSupport.AreaMemo Areas = new();
    /// <summary>
    /// Page number and page count of the last sheet drawn, read by callers that drive printing
    /// through PrintSheetPage.
    /// </summary>
    private (int, int) _lastSheetPage;
    /// <summary>
    /// Test hook that replaces the real publish call; when it is null, CentralPublisher is used.
    /// </summary>
    internal static Func<AppDb, TransactionDraft, Task<CentralPublisher.PublishResult>>? PublishForTest;
    internal static Func<string, QrMissingChoice>? QrMissingPromptForTest;

    public StatementPrintForm(AppDb db, TransactionDraft draft) : this(db, draft, false)
    {
    }

    /// <summary>
    /// True only when a cloud URL exists and a non-empty proof code came with it; this decides
    /// whether the proof code goes into trade pages and into portrait layout options.
    /// </summary>
    private bool HasCloudProof => _cloudUrl != null && _proofCode.Length > 0;

    internal CloudState CloudStateForTest => _cloudState;

    internal int PublishCountForTest { get; private set; }

    /// <summary>
    /// Starts one publish attempt. It does nothing while a publish is already running or after the
    /// form is disposed, so repeated clicks on retry never start two publishes at once.
    /// </summary>
    private void StartPublish()
    {
        if (_cloudState == CloudState.Publishing || IsDisposed) return;
        _cloudState = CloudState.Publishing;
        _cloudReason = "";
        _publishWatch.Restart();
        PublishCountForTest++;
        UpdateQrStatus();
        // The task is kept so that WaitPublish knows whether there is anything to wait for.
        _publishTask = PublishToCloudAsync();
    }

    /// <summary>
    /// Gets a publish result, checks it, then applies it now or defers it until the running output
    /// ends; any failure, including a URL that is not an external link, ends in the Failed state
    /// with a reason.
    /// </summary>
    private async Task PublishToCloudAsync()
    {
        try
        {
            var result = PublishForTest != null
                ? await PublishForTest(_db, _draft)
                : await CentralPublisher.PublishStatementAsync(_db, _draft, 8);
            // A result whose URL cannot be opened from outside is treated like a failed publish,
            // so a QR that only works on this machine is never printed.
            if (!StatementQr.IsExternalLink(result.Url))
                throw new CentralPublishException("외부주소아님", null, "발행 주소가 밖에서 열리는 https 주소가 아님");
            StatementQr.Log("창 발행", "성공", _publishWatch.ElapsedMilliseconds);
            if (IsDisposed) return;
            // During an output the result waits in _pendingResult; EndOutput applies it once the
            // last output finishes.
            if (_outputDepth > 0) _pendingResult = result;
            else ApplyCloud(result);
        }
        catch (Exception ex)
        {
            // The exception is reduced to an HTTP status, a response body and a DNS flag; these
            // feed both the log and the reason text shown in the QR status line.
            var (status, body, dns) = StatementQr.Classify(ex);
            StatementQr.Log("창 발행", "실패", _publishWatch.ElapsedMilliseconds, dns, status, body);
            _cloudReason = StatementQr.Reason(status, body, dns);
            _cloudState = CloudState.Failed;
            if (!IsDisposed) UpdateQrStatus();
        }
    }

    /// <summary>
    /// Installs a publish result: it stores the link, proof code and token, drops any cached print
    /// pagination, raises the settings generation, refreshes the status line and preview, and then
    /// uploads the proof PDF for the new token without waiting for it.
    /// </summary>
    private void ApplyCloud(CentralPublisher.PublishResult result)
    {
        _cloudUrl = result.Url;
        _proofCode = result.ProofCode;
        _cloudToken = result.Token;
        // ExpiresAt is read as UTC and shown as a local date; a value that cannot be parsed leaves
        // the valid-until text empty rather than failing.
        _validUntil = DateTime.TryParse(result.ExpiresAt, null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exp)
            ? exp.ToLocalTime().ToString("yyyy-MM-dd")
            : "";
        _cloudState = CloudState.Ready;
        _printPages = null;
        // A sign QR that was already started is asked for again, because the sign link is built
        // from the new cloud URL.
        if (_signQrTask != null) StartSignQr();
        DocumentSettingsChanged();
        UpdateQrStatus();
        DrawPreviewBitmap();
        // The upload is not awaited; UploadProofPdfAsync catches its own errors and reports them
        // through the proof status.
        _ = UploadProofPdfAsync(result.Token);
    }

    /// <summary>
    /// Derives the QR status text and colour from whether a receipt share link exists and from
    /// _cloudState. A receipt link wins over every cloud state.
    /// </summary>
    private void UpdateQrStatus()
    {
        if (IsDisposed) return;
        var hasQr = ReceiptQrUrl() != null;
        _qrStatus.Text = hasQr ? "QR: 전자 거래명세표 링크가 들어갑니다"
            : _cloudState switch
            {
                CloudState.Publishing => "QR 만드는 중… (잠시 뒤 인쇄하면 QR이 들어갑니다)",
                CloudState.Ready => "QR 준비됨" + (_proofCode.Length > 0 ? $" · 발행번호 {_proofCode}" : ""),
                CloudState.Failed => $"⚠ QR을 못 만들었습니다({_cloudReason}). [QR 다시 만들기]를 눌러 주세요. QR 없이도 인쇄됩니다.",
                _ => "QR 없음 · 환경설정 > [모바일과 문서 공유]에서 클라우드 공유를 켜면 QR이 들어갑니다"
            };
        _qrStatus.ForeColor = hasQr ? Color.FromArgb(21, 128, 61)
            : _cloudState switch
            {
                CloudState.Publishing => Color.FromArgb(71, 85, 105),
                CloudState.Ready => Color.FromArgb(21, 128, 61),
                CloudState.Failed => Color.FromArgb(180, 83, 9),
                _ => Color.FromArgb(100, 116, 139)
            };
        if (_qrRetry != null)
        {
            // The retry button is shown while publishing or after a failure but can be clicked
            // only after a failure, so a click cannot start a second publish alongside a running
            // one.
            _qrRetry.Visible = !hasQr && _cloudState is CloudState.Publishing or CloudState.Failed;
            _qrRetry.Enabled = _cloudState == CloudState.Failed;
        }
    }

    /// <summary>
    /// Gatekeeper for every output; `path` is the action name shown in the dialogs and the log. It
    /// returns false when the output must not run. When it returns true, the caller must call
    /// EndOutput exactly once afterwards.
    /// </summary>
    private bool BeginOutput(string path)
    {
        // Refuses to start while WaitPublish is already pumping messages for another output.
        if (_waitingCloud) return false;
        // The QR prompt appears only when there is no receipt share link and cloud sharing is on.
        // When sharing is off, or the publish is already Ready, output starts at once.
        if (ReceiptQrUrl() == null && _cloudState != CloudState.Off)
        {
            const int maxAttempts = 5;
            // Up to five rounds of wait-then-ask. Retry restarts the publish and loops again;
            // after the fifth round the loop ends and the output goes ahead even without a QR.
            for (var attempt = 0; attempt < maxAttempts && _cloudState != CloudState.Ready; attempt++)
            {
                if (_cloudState == CloudState.Publishing) WaitPublish();
                if (_cloudState == CloudState.Ready) break;
                var timedOut = _cloudState == CloudState.Publishing;
                var reason = timedOut ? "서버 응답이 늦습니다" : _cloudReason;
                var choice = AskQrMissing("명세서 QR을 아직 못 만들었습니다(" + reason + ").\n\n[다시 시도] 서버에 다시 올려 봅니다.\n"
                    + $"[QR 없이 {path}] QR 칸을 비우고 {path}합니다(받는 곳에서 QR로 열 수 없습니다).\n"
                    + "[취소] 아무것도 하지 않습니다.", path);
                if (choice == QrMissingChoice.Cancel) return false;
                if (choice == QrMissingChoice.WithoutQr)
                {
                    StatementQr.Log(path, timedOut ? "QR없이(발행 중 시간초과)" : "QR없이(발행 실패)",
                        _publishWatch.ElapsedMilliseconds, timedOut);
                    break;
                }
                // Retry: a new publish starts here and the next round waits on it.
                StartPublish();
            }
        }
        // Counting starts only after the QR decision, so a publish that finishes during the prompt
        // is applied at once and does not wait for EndOutput.
        _outputDepth++;
        return true;
    }

    /// <summary>
    /// Closes one output. When the count reaches zero, a publish result held back during the output
    /// is applied now, which redraws the preview with the QR.
    /// </summary>
    private void EndOutput()
    {
        _outputDepth = Math.Max(0, _outputDepth - 1);
        if (_outputDepth == 0 && _pendingResult is { } pending && !IsDisposed)
        {
            _pendingResult = null;
            ApplyCloud(pending);
        }
    }

    /// <summary>
    /// Blocks the calling UI handler for up to CloudWaitLimit while still pumping messages, so the
    /// publish continuation can run and change _cloudState. It returns on Ready or Failed, or when
    /// the deadline passes and the state is still Publishing.
    /// </summary>
    private void WaitPublish()
    {
        if (_publishTask == null) return;
        _waitingCloud = true;
        var cursor = Cursor.Current;
        try
        {
            Cursor.Current = Cursors.WaitCursor;
            var deadline = DateTime.UtcNow + CloudWaitLimit;
            // Polls every 20 ms. With the default 10-second limit that is about 500 rounds of
            // DoEvents before giving up.
            while (_cloudState == CloudState.Publishing && DateTime.UtcNow < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            // One more pump lets any continuation queued just before the loop ended finish
            // applying its state.
            Application.DoEvents();
        }
        finally
        {
            _waitingCloud = false;
            Cursor.Current = cursor;
        }
    }

    /// <summary>
    /// Asks whether to retry, continue without a QR, or cancel. A test hook answers first if it is
    /// set. If TaskDialog throws, a Yes/No/Cancel message box is used instead, with Yes meaning
    /// retry and No meaning continue without a QR.
    /// </summary>
    private QrMissingChoice AskQrMissing(string message, string path)
    {
        if (QrMissingPromptForTest is { } prompt) return prompt(message);
        try
        {
            var retry = new TaskDialogButton("다시 시도", true, true);
            var withoutQr = new TaskDialogButton("QR 없이 " + path, true, true);
            var cancel = TaskDialogButton.Cancel;
            var page = new TaskDialogPage
            {
                Caption = "명세서 QR",
                Heading = "명세서 QR을 아직 못 만들었습니다",
                Text = message,
                Icon = TaskDialogIcon.Warning,
                AllowCancel = true,
                DefaultButton = retry
            };
            page.Buttons.Add(retry);
            page.Buttons.Add(withoutQr);
            page.Buttons.Add(cancel);
            var clicked = TaskDialog.ShowDialog(this, page, TaskDialogStartupLocation.CenterOwner);
            return clicked == retry ? QrMissingChoice.Retry : clicked == withoutQr ? QrMissingChoice.WithoutQr : QrMissingChoice.Cancel;
        }
        catch (Exception)
        {
            return MessageBox.Show(this, message + "\n\n[예] 다시 시도   [아니요] QR 없이 " + path + "   [취소] 안 함", "명세서 QR",
                    MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning) switch
                {
                    DialogResult.Yes => QrMissingChoice.Retry,
                    DialogResult.No => QrMissingChoice.WithoutQr,
                    _ => QrMissingChoice.Cancel
                };
        }
    }

    /// <summary>
    /// Only in compact screen mode and only for sheet paper, the zoom is set so that a whole page
    /// fits the preview. It returns false when nothing was done, so the caller redraws by itself.
    /// </summary>
    private bool FitWholePageIfCompact()
    {
        if (!ScreenMode.IsCompact || IsThermal) return false;
        if (WholePageZoom(SelectedPaperPixels(), _preview.ClientSize) is not { } zoom) return false;
        SetZoom(zoom);
        return true;
    }

    /// <summary>
    /// Computes the largest zoom, floored to whole percent and capped at 100%, at which a page fits
    /// the viewport with 76 pixels left in each direction. It returns null for an empty page or a
    /// viewport of 76 pixels or less.
    /// </summary>
    internal static double? WholePageZoom(Size page, Size viewport)
    {
        if (page.Width <= 0 || page.Height <= 0 || viewport.Width <= 76 || viewport.Height <= 76) return null;
        // Example: page 794x1123 in a 900x800 viewport gives min(724/1123, 824/794) = min(0.6447,
        // 1.0378) = 0.6447, floored to 0.64, so the zoom is 64%.
        var fit = Math.Min((double)(viewport.Height - 76) / page.Height, (double)(viewport.Width - 76) / page.Width);
        return Math.Min(1d, Math.Floor(fit * 100d) / 100d);
    }

    private void SetZoom(double zoom)
    {
        // Zoom is kept between 40% and 250%, so a fit result below 0.4 still shows at 40%; each
        // zoom step of ±0.15 also stops at these limits.
        _zoom = Math.Clamp(zoom, 0.4, 2.5);
        UpdateZoomLabel();
        DrawPreviewBitmap();
    }

    private void UpdateZoomLabel() => _zoomLabel.Text = $"{_zoom * 100d:0}%";

    /// <summary>
    /// Rebuilds the printer line from the saved printer, the paper-fit check, the web share address
    /// and the proof status, and colours it as a warning when the printer cannot take the chosen
    /// paper.
    /// </summary>
    private void UpdatePrinterLabel()
    {
        var printer = _db.GetSetting(PrinterSettingKey, "");
        // With no saved printer no fit check runs, so no mismatch warning can appear until a
        // printer is chosen.
        _printerMismatch = string.IsNullOrEmpty(printer) ? null : PrinterMismatchFor(printer);
        var text = string.IsNullOrEmpty(printer) ? "프린터 미지정 (첫 인쇄 시 선택·저장)" : "프린터: " + printer;
        if (_printerMismatch != null)
            text += "  ⚠ 이 프린터로는 " + PaperNames[PaperIndex] + " 양식을 찍을 수 없습니다";
        _printerLabel.Text = (WebShareService.IsRunning ? text + "  |  공유: " + WebShareService.BaseUrl() : text)
            + (_proofCode.Length > 0 ? "  |  발행번호 " + _proofCode + (_proofStatus.Length > 0 ? " · " + _proofStatus : "") : "");
        _printerLabel.ForeColor = _printerMismatch == null ? Color.FromArgb(71, 85, 105) : UiTheme.DangerDark;
    }

    /// <summary>
    /// Maps the paper choice to the form the fit check knows: both A4 layouts count as A4, and both
    /// A5 layouts count as A5.
    /// </summary>
    private PrinterPaperCheck.PaperForm CurrentPaperForm => PaperIndex switch
    {
        0 => PrinterPaperCheck.PaperForm.Thermal80,
        1 => PrinterPaperCheck.PaperForm.Thermal57,
        2 or 3 => PrinterPaperCheck.PaperForm.A4,
        _ => PrinterPaperCheck.PaperForm.A5
    };

    private string? PrinterMismatchFor(string printerName) =>
        PrinterPaperCheck.Mismatch(printerName, CurrentPaperForm, PrinterPaperCheck.ReadPapers(printerName), "명세서");

    private void RefreshSupplierNotice()
    {
        _supplierMissing = CompanyInfoDialog.IsSupplierMissing(_db);
        _supplierNotice.Visible = _supplierMissing;
    }

    private void EnterCompanyInfo()
    {
        if (!CompanyInfoDialog.Edit(this, _db)) return;
        RefreshSupplierNotice();
        DrawPreviewBitmap();
    }

    /// <summary>
    /// Sheet previews leave a 30-pixel margin on every side; for A4 portrait the 794x1123 page
    /// becomes a 734x1063 drawing area at (30,30).
    /// </summary>
    private static Rectangle PreviewInner(Size size)
    {
        const int margin = 30;
        return Rectangle.Inflate(new Rectangle(Point.Empty, size), -margin, -margin);
    }

    /// <summary>
    /// The preview is paginated against the inner rectangle, with the scale factor set to the inner
    /// width divided by the content width in points, so its page breaks follow the same rules as
    /// printing.
    /// </summary>
    private List<List<TransactionLine>> PreviewPages(Graphics g, Size size, StatementRenderData data)
    {
        var inner = PreviewInner(size);
        return Paginate(g, PortraitCapacityRect(inner), data, PortraitOpts, inner.Width / ContentPtWidth);
    }

    private void DrawPreviewPage(Graphics g, Size size, StatementRenderData data, List<List<TransactionLine>> pages, int index)
    {
        var startNo = pages.Take(index).Sum(p => p.Count) + 1;
        DrawPortraitPageInto(g, PreviewInner(size), data, pages[index], startNo, (index + 1, pages.Count));
    }

    private void DrawThermalPreview(Graphics graphics, Size size, StatementRenderData data)
    {
        var content = ThermalContentRect(new Rectangle(Point.Empty, size), true);
        StatementTemplates.RenderThermal(graphics, content, data, IsNarrow, content.Width / ContentPtWidth);
    }

    private void DrawPageOne(Graphics graphics, Size size)
    {
        graphics.Clear(Color.White);
        var data = BuildRenderData();
        if (IsThermal)
        {
            DrawThermalPreview(graphics, size, data);
            return;
        }
        DrawPreviewPage(graphics, size, data, PreviewPages(graphics, size, data), 0);
    }

    /// <summary>
    /// Replaces the preview with a fresh panel of page pictures, sized by the current zoom, and
    /// adds a note when more pages exist than are shown. The old panel and its bitmaps are disposed
    /// only after the new one is in place.
    /// </summary>
    private void DrawPreviewBitmap()
    {
        var size = SelectedPaperPixels();
        var bitmaps = RenderPreviewPages(size, out var total);
        var host = new FlowLayoutPanel
        {
            AutoSize = true,
            Padding = new Padding(20),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false
        };
        foreach (var bitmap in bitmaps)
        {
            host.Controls.Add(new PictureBox
            {
                Image = bitmap,
                SizeMode = PictureBoxSizeMode.Zoom,
                Width = (int)(size.Width * _zoom),
                Height = (int)(size.Height * _zoom),
                BackColor = Color.White,
                Margin = new Padding(16)
            });
        }
        if (total > bitmaps.Count)
        {
            host.Controls.Add(new StandardIconLabel
            {
                Text = $"… 전체 {total}장 중 앞 {bitmaps.Count}장만 미리보기에 보입니다. 인쇄·PDF에는 모두 나옵니다.",
                AutoSize = true,
                ForeColor = Color.FromArgb(71, 85, 105),
                Margin = new Padding(16, 0, 16, 16)
            });
        }
        // The old controls are copied to a list before Clear, so they can still be disposed after
        // they leave the preview.
        var old = _preview.Controls.Cast<Control>().ToList();
        _preview.Controls.Clear();
        _preview.Controls.Add(host);
        foreach (var control in old) DisposePreviewHost(control);
    }

    /// <summary>
    /// Draws up to MaxImagePages page bitmaps at preview size and reports the full page count in
    /// `total`. Thermal paper is always one page.
    /// </summary>
    private List<Bitmap> RenderPreviewPages(Size size, out int total)
    {
        var data = BuildRenderData();
        // The first bitmap's Graphics is also used to paginate, so page breaks are measured with
        // the same device as the pixels drawn.
        var first = new Bitmap(size.Width, size.Height);
        var bitmaps = new List<Bitmap> { first };
        List<List<TransactionLine>> pages;
        using (var g = Graphics.FromImage(first))
        {
            g.Clear(Color.White);
            if (IsThermal)
            {
                DrawThermalPreview(g, size, data);
                total = 1;
                return bitmaps;
            }
            pages = PreviewPages(g, size, data);
            DrawPreviewPage(g, size, data, pages, 0);
        }
        total = pages.Count;
        for (var i = 1; i < Math.Min(pages.Count, MaxImagePages); i++)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.White);
                DrawPreviewPage(g, size, data, pages, i);
            }
            bitmaps.Add(bitmap);
        }
        return bitmaps;
    }

    /// <summary>
    /// Disposes the images inside a preview panel before the panel itself. Each image is detached
    /// from its PictureBox first, so the box never paints a disposed image.
    /// </summary>
    private static void DisposePreviewHost(Control host)
    {
        foreach (var box in host.Controls.OfType<PictureBox>().ToList())
        {
            var image = box.Image;
            box.Image = null;
            image?.Dispose();
        }
        host.Dispose();
    }

    /// <summary>
    /// Every print job starts again at page 0 with fresh pagination and a fresh printable-area
    /// memo. Without this, a second print would continue from where the first stopped.
    /// </summary>
    private void OnBeginPrint(object? sender, System.Drawing.Printing.PrintEventArgs e)
    {
        _printIndex = 0;
        _printPages = null;
        Areas = new PrintSupport.AreaMemo();
    }

    private void OnSupplierNoticeClick(object? sender, EventArgs e) => EnterCompanyInfo();

    private void OnPaperChanged(object? sender, EventArgs e)
    {
        _db.SaveSetting("statement.paper", PaperNames[_paper.SelectedIndex]);
        UpdatePrinterLabel();
        // When compact fit applies, SetZoom has already redrawn the preview, so the plain redraw
        // runs only when it did not.
        if (!FitWholePageIfCompact()) DrawPreviewBitmap();
        // A paper change alters the proof pages, so a new proof PDF upload is scheduled after a
        // short delay.
        SchedulePdfAgain();
    }

    private void OnPrintClick(object? sender, EventArgs e) => PrintDirect();

    private void OnPdfClick(object? sender, EventArgs e) => SavePdf();

    private void OnImageClick(object? sender, EventArgs e) => SaveImage();

    private void OnChoosePrinterClick(object? sender, EventArgs e) => ChoosePrinter();

    private void OnSendDocClick(object? sender, EventArgs e) => SendTradeDoc();

    private void OnZoomOutClick(object? sender, EventArgs e) => SetZoom(_zoom - 0.15);

    private void OnZoomInClick(object? sender, EventArgs e) => SetZoom(_zoom + 0.15);

    private void OnZoomResetClick(object? sender, EventArgs e) => SetZoom(1d);

    private void OnFitPageClick(object? sender, EventArgs e)
    {
        if (WholePageZoom(SelectedPaperPixels(), _preview.ClientSize) is { } zoom) SetZoom(zoom);
    }

    private void OnQrRetryClick(object? sender, EventArgs e) => StartPublish();

    private double CurrentZoom() => _zoom;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.KeyCode)
        {
            case Keys.F9:
                PrintDirect();
                break;
            case Keys.F10:
                SavePdf();
                break;
            case Keys.F12:
                Close();
                break;
            case Keys.Oemplus when e.Control:
                SetZoom(_zoom + 0.15);
                break;
            case Keys.OemMinus when e.Control:
                SetZoom(_zoom - 0.15);
                break;
            case Keys.D0 when e.Control:
                SetZoom(1d);
                break;
        }
    }

    private void OnFitIfCompact(object? sender, EventArgs e) => FitWholePageIfCompact();
}
