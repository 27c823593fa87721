/*
 * Shows a PrintDocument in a modal preview, one page at a time, with a toolbar for printing,
 * orientation, page stepping and closing. The print button closes the form with DialogResult.OK
 * and the close button with Cancel, so the form only reports the choice. The document's print
 * controller is captured when the form is built and put back on FormClosed. Page stepping moves
 * the preview's StartPage within the page count the caller passes in.
 */
using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>필수 관리서류 인쇄 미리보기 — PrintPreviewControl + 쪽 이동 + 툴바(인쇄/쪽수).</summary>
internal sealed class DocPrintPreviewForm : Form
{
    private readonly PrintPreviewControl _preview;
    /// <summary>
    /// Page count comes from the caller, not from the document, and bounds both navigation and the
    /// label.
    /// </summary>
    private readonly int _pages;
    private readonly Label _pageLabel = new()
    {
        AutoSize = true,
        Font = new Font("맑은 고딕", 11f),
        Padding = new Padding(10, 10, 10, 0),
    };

    public DocPrintPreviewForm(PrintDocument doc, int pages)
    {
        _pages = pages;
        Text = $"인쇄 미리보기 — {pages}쪽";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 980);
        MinimizeBox = false;
        Font = new Font("맑은 고딕", 10.5f);
        KeyPreview = true;
        // Mono's preview leaves its own controller on the document, so the caller's Print() sends no
        // job: the document's own controller is put back when the preview closes.
        var controller = doc.PrintController;
        FormClosed += (_, _) => doc.PrintController = controller;

        _preview = new PrintPreviewControl
        {
            Dock = DockStyle.Fill,
            Document = doc,
            AutoZoom = true,
            Columns = 1,
            Rows = 1,
            UseAntiAlias = true,
            BackColor = Color.FromArgb(229, 231, 235),
        };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 52, Padding = new Padding(8, 6, 8, 6), WrapContents = false };
        var print = UiHelpers.PrimaryButton("🖨 인쇄…");
        print.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var prev = UiHelpers.SoftButton("◀ 앞 쪽"); prev.Click += (_, _) => Move(-1);
        var next = UiHelpers.SoftButton("다음 쪽 ▶"); next.Click += (_, _) => Move(1);
        var portrait = UiHelpers.SoftButton("▯ 세로");
        var landscape = UiHelpers.SoftButton("▭ 가로");
        portrait.Click += (_, _) => SetOrientation(false);
        landscape.Click += (_, _) => SetOrientation(true);
        // Runs once at build time so the button for the document's current orientation starts
        // bold.
        SetOrientation(doc.DefaultPageSettings.Landscape);
        var close = UiHelpers.SoftButton("닫기"); close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.AddRange(new Control[] { print, portrait, landscape, prev, next, _pageLabel, close });
        // With one page the step buttons are hidden; the arrow keys still call Move, but the clamp
        // keeps the page at 0.
        prev.Visible = next.Visible = pages > 1;

        // Document 방향 변경 + 미리보기 재계산(인쇄 시 PrintPage 이벤트가 최신 방향 사용).
        void SetOrientation(bool land)
        {
            doc.DefaultPageSettings.Landscape = land;
            portrait.Font = new Font(portrait.Font, land ? FontStyle.Regular : FontStyle.Bold);
            landscape.Font = new Font(landscape.Font, land ? FontStyle.Bold : FontStyle.Regular);
            _preview.InvalidatePreview();
        }

        Controls.Add(_preview);
        Controls.Add(bar);
        AcceptButton = print;
        CancelButton = close;
        // KeyPreview lets the form see these keys before the focused toolbar button does.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode is Keys.PageDown or Keys.Right) { Move(1); e.Handled = true; }
            if (e.KeyCode is Keys.PageUp or Keys.Left) { Move(-1); e.Handled = true; }
        };
        ShowPage();
    }

    private void Move(int step)
    {
        // For 3 pages, StartPage 2 plus step 1 clamps to 2; a count of 0 clamps to 0.
        _preview.StartPage = Math.Clamp(_preview.StartPage + step, 0, Math.Max(0, _pages - 1));
        ShowPage();
    }

    /// <summary>
    /// For example, StartPage 1 of 3 pages shows "2 / 3쪽".
    /// </summary>
    private void ShowPage() => _pageLabel.Text = _pages > 1 ? $"{_preview.StartPage + 1} / {_pages}쪽" : "1쪽";
}
