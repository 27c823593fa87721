/*
 * Shows a list report in a print preview dialog, with a side panel for printer, orientation,
 * layout, copies and page stepping. Each change of printer, orientation or layout runs Rebuild,
 * which makes a fresh document from the report. Rebuild renders that document once off-printer to
 * count pages, then hands it to the preview control and disposes the previous one. The shared
 * fields `_doc`, `_pages` and `_page` carry that result to page navigation and the labels.
 * Printing uses yet another fresh document with the chosen copies, and the printer name is saved
 * only after it prints without an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;

namespace JalvaTec;

// ★ 리스트 화면의 백지 인쇄 미리보기.
// 인쇄는 늘 이 창을 거쳐서 간다. 미리보기와 실제 인쇄가 같은 리포트 문서로 그려지고,
// 쪽 수도 같은 문서로 센다.
internal sealed class ListPrintPreviewForm : Form
{
    /// <summary>
    /// Settings key that holds the printer name after a successful print; the constructor reads it
    /// back to preselect that printer.
    /// </summary>
    internal const string PrinterKey = "print.list.printer";

    private readonly ListReport _report;
    private readonly AppDb _db;

    private readonly PrintPreviewControl _preview;
    private readonly ComboBox _printer;
    private readonly NumericUpDown _copies;
    private readonly Button _portrait, _landscape, _table, _cards;
    private readonly Label _pageInfo, _pageNow, _status;
    private readonly Button _print;
    /// <summary>
    /// `_doc` is the document now in the preview and is replaced on every Rebuild. `_pages` is the
    /// counted page total, at least 1. `_page` is a zero-based page index.
    /// </summary>
    private PrintDocument? _doc;
    private int _pages = 1, _page;

    /// <summary>센 쪽 수. 회귀 점검의 "미리보기 쪽 수 = 실제 프린터 큐 쪽 수"에 씁니다.</summary>
    public int PagesForTest => _pages;
    /// <summary>지금 선택된 프린터. 테스트에 씁니다.</summary>
    internal string PrinterForTest => Convert.ToString(_printer.SelectedItem) ?? "";
    /// <summary>실제로 인쇄로 보냈는지. 테스트로 닫혔는지 인쇄로 닫혔는지 구분합니다.</summary>
    public bool Printed { get; private set; }

    public ListPrintPreviewForm(ListReport report, AppDb db)
    {
        _report = report;
        _db = db;
        Text = report.Title + " — 인쇄";
        StartPosition = FormStartPosition.CenterParent;
        // 작업 영역보다 크지 않게 줄입니다.
        {
            Rectangle wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
            // Example: a 1280×800 working area gives a width of min(1180, 1240) = 1180 and a
            // height of min(940, 770) = 770.
            Size = new Size(Math.Min(1180, wa.Width - 40), Math.Min(940, wa.Height - 30));
        }
        MinimizeBox = false;
        Font = UiHelpers.MenuFont;
        KeyPreview = true;
        BackColor = UiTheme.PanelBg;

        _preview = new PrintPreviewControl
        {
            Dock = DockStyle.Fill, AutoZoom = true, Columns = 1, Rows = 1,
            UseAntiAlias = true, BackColor = Color.FromArgb(217, 220, 225),
        };

        TableLayoutPanel side = new()
        {
            Dock = DockStyle.Right, Width = this.LogicalToDeviceUnits(290), ColumnCount = 1,
            Padding = new Padding(18, 16, 18, 16), BackColor = Color.White,
        };
        // Each control gets its own auto-size row, so controls stack top to bottom in the order
        // they are added.
        void Add(Control c) { side.RowStyles.Add(new RowStyle(SizeType.AutoSize)); side.Controls.Add(c); }
        Add(new Label { Text = report.Title, AutoSize = true,
            MaximumSize = new Size(this.LogicalToDeviceUnits(250), 0), Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            ForeColor = UiTheme.TextPrimary });
        Add(_pageInfo = new Label { AutoSize = true, Font = new Font("맑은 고딕", 10.5f),
            Padding = new Padding(6, 8, 6, 0) });

        // 고르는 것은 한곳에 모입니다 — 프린터 · 방향 · 모양 · 매수.
        static Label Head(string t) => new()
        {
            Text = t, AutoSize = true, Font = UiHelpers.HeaderFont,
            ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 14, 0, 4),
        };
        Add(Head("프린터"));
        Add(_printer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top });
        Add(Head("방향"));
        _portrait = UiHelpers.OutlineButton("세로");
        _landscape = UiHelpers.OutlineButton("가로");
        _table = UiHelpers.OutlineButton("표");
        _cards = UiHelpers.OutlineButton("카드");
        Add(Pair(_portrait, _landscape));
        // The table and card buttons are always created, and Mark styles them in every Rebuild.
        // They are only placed on the panel when the report supports both layouts.
        if (report.HasCards && report.HasTable)
        {
            Add(Head("모양"));
            Add(Pair(_table, _cards));
        }
        Add(Head("매수"));
        Add(_copies = new NumericUpDown { Minimum = 1, Maximum = 30, Value = 1, Width = 70,
            TextAlign = HorizontalAlignment.Center });
        Add(Head("쪽 넘기기"));
        {
            Button prev = UiHelpers.OutlineButton("◀");
            Button next = UiHelpers.OutlineButton("▶");
            prev.Click += (_, _) => Go(-1);
            next.Click += (_, _) => Go(1);
            _pageNow = new Label { AutoSize = true, Font = new Font("맑은 고딕", 10.5f),
                Padding = new Padding(8, 8, 8, 0) };
            FlowLayoutPanel row = new()
            {
                AutoSize = true, WrapContents = false, Margin = Padding.Empty,
            };
            row.Controls.AddRange([prev, _pageNow, next]);
            Add(row);
        }
        Add(_status = new Label { AutoSize = true, MaximumSize = new Size(250, 0),
            ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 6, 0, 0) });

        // 여백
        side.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        // This percent row takes up the leftover height, which pushes the print and close buttons
        // added after it to the bottom.
        side.Controls.Add(new Panel());

        _print = UiHelpers.PrimaryButton("🖨 인쇄");
        _print.Dock = DockStyle.Top;
        _print.Height = this.LogicalToDeviceUnits(48);
        _print.Font = new Font("맑은 고딕", 12, FontStyle.Bold);
        Button btnClose = UiHelpers.OutlineButton("닫기 (Esc)");
        btnClose.Dock = DockStyle.Top;
        btnClose.Margin = new Padding(0, 8, 0, 0);
        Add(_print);
        Add(btnClose);

        Controls.Add(_preview);
        Controls.Add(side);

        string[] names = PrintSupport.InstalledPrinterNames();
        _printer.Items.AddRange(names);
        // The printer is chosen in this order: this form's saved key, then the saved A4 document
        // printer keys, then the system default.
        string want = db?.GetSetting(PrinterKey, "").Trim() ?? "";
        // 하나로 합치기 전에 저장해 둔 것도 그대로 씁니다 — 다시 고르느라 두 가지를 잡게 하지 않으려고.
        if (want.Length == 0 && db != null) want = PrintSupport.SavedPrinter(db, PrintSupport.A4DocumentPrinterKeys);
        if (want.Length == 0)
        {
            try { want = new PrinterSettings().PrinterName; } catch { /* 기본 프린터가 없을 수 있음 */ }
        }
        // The name is matched case-insensitively. With no match the first installed printer is
        // used; with no printers nothing is selected, and Rebuild disables printing.
        int hit = Array.FindIndex(names, p => string.Equals(p, want, StringComparison.OrdinalIgnoreCase));
        if (names.Length > 0) _printer.SelectedIndex = hit >= 0 ? hit : 0;
        // These handlers are attached after the initial selection, so setting SelectedIndex above
        // does not start a Rebuild before the one at the end of the constructor.
        _printer.SelectedIndexChanged += (_, _) => Rebuild();
        _portrait.Click += (_, _) => { _report.Landscape = false; Rebuild(); };
        _landscape.Click += (_, _) => { _report.Landscape = true; Rebuild(); };
        _table.Click += (_, _) => { _report.AsCards = false; Rebuild(); };
        _cards.Click += (_, _) => { _report.AsCards = true; Rebuild(); };
        _print.Click += (_, _) => PrintNow();
        btnClose.Click += (_, _) => Close();
        // KeyPreview lets the form see Escape, the arrow keys and the page keys even while a child
        // control has focus.
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape) { Close(); return; }
            if (e.KeyCode is Keys.PageDown or Keys.Right) { Go(1); e.Handled = true; }
            else if (e.KeyCode is Keys.PageUp or Keys.Left) { Go(-1); e.Handled = true; }
        };
        // Enter triggers printing.
        AcceptButton = _print;
        Rebuild();
    }

    private static FlowLayoutPanel Pair(Button a, Button b)
    {
        FlowLayoutPanel row = new()
        {
            AutoSize = true, WrapContents = false, Margin = Padding.Empty,
        };
        a.MinimumSize = b.MinimumSize = new Size(100, 0);
        row.Controls.Add(a);
        row.Controls.Add(b);
        return row;
    }

    private static void Mark(Button on, Button off)
    {
        on.Font = new Font(on.Font, FontStyle.Bold);
        on.FlatAppearance.BorderColor = UiTheme.Accent;
        on.FlatAppearance.BorderSize = 2;
        off.Font = new Font(off.Font, FontStyle.Regular);
        off.FlatAppearance.BorderColor = UiTheme.Border;
        off.FlatAppearance.BorderSize = 1;
    }

    /// <summary>보여 줄 내용을 처음부터 다시 그려 쪽 수를 구한다.</summary>
    private void Rebuild()
    {
        // Buttons are marked before the printer check, so they show the report's state even when
        // no printer exists.
        Mark(_report.Landscape ? _landscape : _portrait, _report.Landscape ? _portrait : _landscape);
        Mark(_report.AsCards ? _cards : _table, _report.AsCards ? _table : _cards);

        if (_printer.Items.Count == 0)
        {
            _print.Enabled = false;
            _status.Text = "이 PC에 설치된 프린터가 없습니다. 프린터를 연결한 뒤 다시 열어 주세요.";
            _pageInfo.Text = "";
            return;
        }
        // The old document stays attached to the preview until the new one replaces it; it is
        // disposed only after that.
        PrintDocument? old = _doc;
        _doc = _report.CreateDocument();
        _doc.PrinterSettings.PrinterName = Convert.ToString(_printer.SelectedItem) ?? "";
        _doc.DefaultPageSettings.Landscape = _report.Landscape;
        try
        {
            // 미리보기 컨트롤러로 그려 쪽 수를 잽니다 — 프린터로는 보내지 않습니다.
            PreviewPrintController counter = new();
            _doc.PrintController = counter;
            // With PreviewPrintController, Print renders pages to images instead of sending them
            // to a printer. The images are only counted and then disposed.
            _doc.Print();
            PreviewPageInfo[] info = counter.GetPreviewPageInfo();
            // Rendering zero pages still counts as 1, so the label reads "1 / 1" rather than "1 /
            // 0".
            _pages = Math.Max(1, info.Length);
            foreach (PreviewPageInfo p in info) p.Image.Dispose();
            _status.Text = "";
            _print.Enabled = true;
        }
        catch (Exception ex)
        {
            // On failure the count falls back to a single page. The print button is left in
            // whatever state it had.
            _pages = 1;
            _status.Text = "이 프린터로 미리보기를 만들지 못했습니다. 다른 프린터를 선택해 보세요.\n" + ex.Message;
        }
        // The counting controller is swapped out before the document goes to the preview control.
        _doc.PrintController = new StandardPrintController();
        _preview.Document = _doc;
        // Mono's preview keeps the old document's pages until it is told to draw again.
        _preview.InvalidatePreview();
        old?.Dispose();
        // Keeps the current page inside the new count. Example: on index 4, a switch to a 3-page
        // landscape layout moves to index 2.
        _page = Math.Min(_page, _pages - 1);
        ShowPage();
    }

    private void Go(int delta)
    {
        // Example: on the last page of 3 (index 2), Go(1) stays at index 2.
        _page = Math.Clamp(_page + delta, 0, _pages - 1);
        ShowPage();
    }

    private void ShowPage()
    {
        _preview.StartPage = _page;
        _pageNow.Text = $"{_page + 1} / {_pages}쪽";
        _pageInfo.Text = $"A4 {(_report.Landscape ? "가로" : "세로")} · {_pages}쪽"
            + (_report.AsCards && _report.HasCards ? $" · 카드 {_report.Cards.Count}장" : $" · {_report.Rows.Count}줄");
        // The page count is shown on the button when there is more than one page or more than one
        // copy.
        _print.Text = _pages > 1 || _copies.Value > 1 ? $"🖨 인쇄 ({_pages}쪽)" : "🖨 인쇄";
    }

    private void PrintNow()
    {
        // `_doc` is still null when no printer is installed, because Rebuild returns before
        // creating one.
        if (_doc == null) return;
        string printer = Convert.ToString(_printer.SelectedItem) ?? "";
        try
        {
            using PrintDocument doc = _report.CreateDocument();
            doc.PrinterSettings.PrinterName = printer;
            doc.PrinterSettings.Copies = (short)_copies.Value;
            doc.DefaultPageSettings.Landscape = _report.Landscape;
            doc.PrintController = new StandardPrintController();
            // An invalid printer name is caught before the button is disabled, so the form stays
            // usable.
            if (!doc.PrinterSettings.IsValid)
            {
                _status.Text = "선택한 프린터를 찾지 못했습니다. 프린터를 다시 선택해 주세요.";
                return;
            }
            _print.Enabled = false;
            _print.Text = "보내는 중…";
            // Processes pending messages so the "sending" text is painted before the blocking
            // Print call.
            Application.DoEvents();
            doc.Print();
            // Reached only after Print returns without an exception, so the remembered printer is
            // one that accepted a job.
            try { _db?.SaveSetting(PrinterKey, printer); } catch { /* 기억 못 해도 인쇄는 됐다 */ }
            Printed = true;
            // The owner is captured before Close, so the toast still has a window to appear on.
            Form? owner = Owner;
            Close();
            if (owner != null)
                UiHelpers.ShowToast(owner, $"🖨 {printer}(으)로 {_pages}쪽{(_copies.Value > 1 ? $" × {_copies.Value}부" : "")}을 보냈습니다.", null, 8000);
        }
        catch (Exception ex)
        {
            _print.Enabled = true;
            // ShowPage restores the button text from the page count; the error then replaces the
            // status line.
            ShowPage();
            _status.Text = "인쇄하지 못했습니다: " + ex.Message;
        }
    }

    /// <summary>리포트 하나를 인쇄 미리보기 창으로 보낸다. 인쇄할 내용이 없으면 알리고 끝낸다.</summary>
    public static void Show(IWin32Window owner, ListReport report, AppDb db)
    {
        // With no rows and no cards, the user gets a message box and no preview window is created.
        if (report.Rows.Count == 0 && report.Cards.Count == 0)
        {
            MessageBox.Show(owner, "인쇄할 내용이 없습니다.", "인쇄");
            return;
        }
        using ListPrintPreviewForm dlg = new(report, db);
        dlg.ShowDialog(owner);
    }
}
