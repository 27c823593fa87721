/*
 * Builds the statement print window. It restores a paper-style choice from the "statement.paper"
 * setting and adds a toolbar for print, PDF, image, copy, printer choice, zoom and close. A
 * warning strip appears when the supplier details are missing, and a status bar shows the QR and
 * printer state. The print document and control handlers are wired before the labels are first
 * refreshed. Only a window meant for the screen starts the online publish and draws its preview
 * bitmap.
 */
using System.Drawing.Printing;

namespace JalvaTec;

internal sealed partial class StatementPrintForm
{
    /// <summary>
    /// 거래명세서 창을 짓는다. sheet가 참이면 화면에 띄우지 않고 인쇄·그림만 그리는 종이(CreateSheet 등)라
    /// 온라인 게시(QR)를 시작하지 않는다.
    /// </summary>
    private StatementPrintForm(AppDb db, TransactionDraft draft, bool sheet)
    {
        _db = db;
        _draft = draft;
        _zoom = 1d;
        Text = $"거래명세서 — {draft.PartnerName} {draft.Date:yyyy-MM-dd}";
        Size = new Size(1180, 900);
        MinimumSize = new Size(900, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        KeyPreview = true;

        _document = new PicturePrintDocument { DocumentName = "거래명세서" };
        _paper = new ComboBox { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
        _paper.Items.AddRange(PaperNames);
        // A saved name missing from PaperNames gives -1, and the third entry is used instead; that
        // entry is also the default when nothing is saved.
        var savedPaper = Array.IndexOf(PaperNames, db.GetSetting("statement.paper", PaperNames[2]));
        _paper.SelectedIndex = savedPaper >= 0 ? savedPaper : 2;
        _preview = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = PageGapColor };
        _printerLabel = new StandardIconLabel { AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
        _zoomLabel = new StandardIconLabel { AutoSize = true, Padding = new Padding(4, 7, 4, 0) };
        _qrStatus = new StandardIconLabel { AutoSize = true, Padding = new Padding(6, 6, 0, 0) };

        // 공급자(우리 회사) 정보가 비었을 때만 보이는 안내 줄.
        _supplierNotice = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = UiTheme.WarningTint, Padding = new Padding(8, 4, 8, 4), Visible = false };
        var fix = UiHelpers.ToolbarButton("회사 정보 입력");
        fix.Click += OnSupplierNoticeClick;
        _supplierNotice.Controls.Add(new StandardIconLabel { Text = "⚠ 공급자(우리 회사) 상호·사업자번호가 비어 있어 명세서에 빈칸으로 찍힙니다.", AutoSize = true, ForeColor = UiTheme.WarningDark, Padding = new Padding(0, 6, 6, 0) });
        _supplierNotice.Controls.Add(fix);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 2) };
        // Local helper that creates a toolbar button, hooks its click and appends it, so the
        // buttons appear in the order Tool is called.
        Button Tool(string text, EventHandler click, bool primary = false)
        {
            var b = primary ? UiHelpers.ToolbarPrimaryButton(text) : UiHelpers.ToolbarButton(text);
            b.Click += click;
            bar.Controls.Add(b);
            return b;
        }
        bar.Controls.Add(new StandardIconLabel { Text = "양식", AutoSize = true, Padding = new Padding(0, 7, 2, 0) });
        bar.Controls.Add(_paper);
        Tool("🖨 인쇄 (F9)", OnPrintClick, true);
        Tool("📄 PDF (F10)", OnPdfClick);
        Tool("🖼 이미지", OnImageClick);
        Tool("📋 복사", (s, _) => CopyImage(s as Button));
        Tool("프린터 선택", OnChoosePrinterClick);
        // The send button exists only on an on-screen window for a saved sale (Id above zero) when
        // TradeLink allows sending; otherwise _sendDocButton stays unset.
        if (!sheet && draft.Kind == TransactionKind.Sale && draft.Id > 0 && TradeLink.SendAvailable(db))
            _sendDocButton = Tool("거래처로 보내기", OnSendDocClick);
        _copyReplyButton = Tool("답장 글 복사", (_, _) => SameDaySaleGuard.ShowReplyCopyDialog(this, _db, _draft.Id, "추가분 답장", false));
        // The reply-copy button starts hidden even though it is already on the toolbar.
        _copyReplyButton.Visible = false;
        Tool("－", OnZoomOutClick);
        bar.Controls.Add(_zoomLabel);
        Tool("＋", OnZoomInClick);
        Tool("100%", OnZoomResetClick);
        Tool("쪽 맞춤", OnFitPageClick);
        Tool("닫기 (F12)", (_, _) => Close());

        var status = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(6, 2, 6, 4) };
        _qrRetry = UiHelpers.ToolbarButton("QR 다시 만들기");
        _qrRetry.Click += OnQrRetryClick;
        _qrRetry.Visible = false;
        status.Controls.AddRange([_qrStatus, _qrRetry, _printerLabel]);

        // The Fill preview is added first so the docked bars added after it take their edges
        // first. Because the toolbar is added after the supplier notice, it sits above the notice.
        Controls.Add(_preview);
        Controls.Add(_supplierNotice);
        Controls.Add(bar);
        Controls.Add(status);

        _document.BeginPrint += OnBeginPrint;
        _document.PrintPage += PrintPage;
        ConfigurePrinter();
        // Hooked only after the saved selection was applied, so restoring the paper choice does
        // not run OnPaperChanged.
        _paper.SelectedIndexChanged += OnPaperChanged;
        KeyDown += OnKeyDown;
        Shown += OnFitIfCompact;

        RefreshSupplierNotice();
        UpdateZoomLabel();
        UpdatePrinterLabel();
        // 화면에 띄우는 창만, 클라우드 공유가 켜져 있을 때 QR 주소를 받아 온다.
        if (!sheet && (PublishForTest != null || CentralPublisher.IsEnabled(db))) StartPublish();
        else UpdateQrStatus();
        // A sheet draws only when asked to print or render, so only an on-screen window draws a
        // preview bitmap now.
        if (!sheet) DrawPreviewBitmap();
    }
}
