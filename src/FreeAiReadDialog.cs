/*
 * Guides the user through reading receipt photos with an outside chat AI and turning the AI's
 * answer into a slip. The dialog shows draggable thumbnails of the photo files that exist, and it
 * can copy those files or a chosen instruction text to the clipboard. It also opens one of three
 * chat sites in the browser, then closes with PasteRequested set so the caller can do the paste.
 * Dragging and clipboard copying both take their payload from BuildData, so each hands over the
 * same data. Thumbnails belong to the form and are disposed when it closes.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 무료 AI(ChatGPT·Gemini·Copilot)로 사진 읽기.
///
/// 사진은 끌어다 놓거나 복사(파일 목록, 한 장이면 비트맵도)해서 AI 대화창에 넘기고,
/// 지시문을 복사해 보낸 뒤 AI 답을 붙여넣어 전표를 만듭니다.
/// </summary>
internal sealed class FreeAiReadDialog : Form
{
    /// <summary>
    /// Each entry becomes one button in step three, labelled with Name, that opens Url in the
    /// default browser.
    /// </summary>
    internal static readonly (string Name, string Url)[] Sites =
    {
        ("ChatGPT", "https://chatgpt.com/"),
        ("Gemini", "https://gemini.google.com/app"),
        ("Copilot", "https://copilot.microsoft.com/"),
    };

    /// <summary>
    /// Holds only paths that existed when the dialog was built, with duplicates removed; every
    /// count, copy and drag uses this list rather than the caller's.
    /// </summary>
    private readonly List<string> _paths;
    private readonly ComboBox _prompt;
    private readonly Label _status;
    /// <summary>
    /// The scaled bitmaps are kept here so OnFormClosed can dispose them.
    /// </summary>
    private readonly List<Image> _thumbs = new();
    /// <summary>"AI 답 붙여넣기" 버튼으로 창을 닫았는지 — 닫힌 다음 호출한 쪽에서 붙여넣기를 합니다.</summary>
    public bool PasteRequested { get; private set; }

    /// <summary>
    /// A pageCount above 1 adds a warning that only the first page is shown; sale preselects the
    /// first prompt whose title contains "매출".
    /// </summary>
    public FreeAiReadDialog(IReadOnlyList<string> imagePaths, int pageCount, bool sale)
    {
        _prompt = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, Font = new Font("맑은 고딕", 10.5f) };
        _status = new Label
        {
            AutoSize = true, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
            ForeColor = UiTheme.Success, Padding = new Padding(4, 8, 0, 0),
        };
        // Distinct uses the default string comparison, so two spellings of one path that differ
        // only in letter case both stay.
        _paths = imagePaths.Where(File.Exists).Distinct().ToList();
        Text = "🆓 다른 AI로 읽기 (바로장부 AI 차감 없음)";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 600);
        MinimizeBox = false; MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        Font = new Font("맑은 고딕", 10.5f);
        BackColor = Color.White;

        var root = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(18, 12, 18, 10), AutoScroll = true,
        };
        Controls.Add(root);

        root.Controls.Add(Caption("내가 쓰는 AI(ChatGPT·Gemini·Copilot 등)에 사진을 직접 읽히고, 그 답을 붙여넣어 전표를 만듭니다. 바로장부 AI 사용량은 차감되지 않습니다.",
            color: UiTheme.TextSecondary));
        if (pageCount > 1)
            root.Controls.Add(Caption($"📄 폰에서 {pageCount}장을 보낸 건입니다 — 여기 사진은 첫 장뿐입니다. 나머지 장은 영수증철 PDF에서 같이 첨부하세요.",
                color: UiTheme.WarningDark));

        root.Controls.Add(Caption("① 사진 넘기기 — 아래 사진 칸을 마우스로 잡아 AI 대화창에 끌어다 놓으세요", bold: true));
        var drag = new FlowLayoutPanel
        {
            Width = 710, Height = 128, WrapContents = false, AutoScroll = true,
            BackColor = Color.FromArgb(239, 246, 255), BorderStyle = BorderStyle.FixedSingle,
            Padding = new Padding(6), Cursor = Cursors.SizeAll, Margin = new Padding(0, 4, 0, 4),
        };
        // At most 30 thumbnails are built, but the count label, copy and drag still use every
        // path.
        foreach (var p in _paths.Take(30))
        {
            // A file that cannot be read as an image gets no thumbnail but stays in _paths, so it
            // is still copied and dragged.
            try
            {
                // Disposing the full image after scaling releases the file lock that
                // Image.FromFile holds.
                using var img = Image.FromFile(p);
                // The longer side is scaled to 100 px; for example, 4000×3000 gives k = 0.025 and
                // a 100×75 thumbnail, and Max(1, …) keeps a 5000×20 image from getting a height of
                // 0.
                float k = 100f / Math.Max(img.Width, img.Height);
                var thumb = new Bitmap(img, new Size(Math.Max(1, (int)(img.Width * k)), Math.Max(1, (int)(img.Height * k))));
                _thumbs.Add(thumb);
                var pic = new PictureBox { Image = thumb, Size = new Size(104, 104), SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(3), Cursor = Cursors.SizeAll, BackColor = Color.White };
                pic.MouseDown += StartDrag;
                drag.Controls.Add(pic);
            }
            catch (Exception e) when (e is IOException or ArgumentException or OutOfMemoryException) { }
        }
        drag.Controls.Add(new Label
        {
            Text = $"📷 {_paths.Count}장\n잡아서\n끌어다 놓기", AutoSize = false, Size = new Size(110, 104),
            TextAlign = ContentAlignment.MiddleLeft, ForeColor = UiTheme.AccentDark, Font = new Font("맑은 고딕", 10f, FontStyle.Bold),
        });
        // A drag can start from the strip background or the label as well as a thumbnail; the loop
        // only hooks labels because picture boxes were hooked when they were created.
        drag.MouseDown += StartDrag;
        foreach (Control c in drag.Controls)
            if (c is Label l) l.MouseDown += StartDrag;
        root.Controls.Add(drag);

        root.Controls.Add(Row(
            ActionButton(_paths.Count > 1 ? $"📋 사진 {_paths.Count}장 복사" : "📋 사진 복사", CopyImages),
            ActionButton("📂 사진 파일 위치 열기", ShowFiles),
            new Label { Text = "복사했으면 AI 대화창에서 Ctrl+V", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 9, 0, 0) }));

        root.Controls.Add(Caption("② 지시문 복사 → 같은 대화창에 Ctrl+V 하고 보내기 (바로장부가 다시 읽을 수 있는 모양으로 답하게 합니다)", bold: true));
        foreach (var p in AiPromptLibrary.All) _prompt.Items.Add(p.Title);
        // FindIndex returns -1 when no title matches, and the Math.Max below then falls back to
        // the first prompt.
        int chosen = sale ? AiPromptLibrary.All.ToList().FindIndex(p => p.Title.Contains("매출", StringComparison.Ordinal)) : 0;
        _prompt.SelectedIndex = Math.Max(0, chosen);
        root.Controls.Add(Row(_prompt, ActionButton("📝 지시문 복사", CopyPrompt)));

        root.Controls.Add(Caption("③ AI 사이트 열기 (로그인은 각 사이트에서)", bold: true));
        root.Controls.Add(Row(Sites.Select(SiteButton).ToArray()));

        root.Controls.Add(Caption("④ AI 답(목록 글)을 복사한 뒤 아래 버튼 → 표에 채워집니다", bold: true));
        var paste = UiHelpers.PrimaryButton("📋 AI 답 붙여넣기");
        paste.AutoSize = true; paste.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        paste.Click += OnPasteClick;
        var close = UiHelpers.SoftButton("닫기");
        close.AutoSize = true;
        close.Click += OnCloseClick;
        root.Controls.Add(Row(paste, close, _status));
        root.Controls.Add(Caption("붙인 뒤 매입처·날짜·금액을 사진과 비교해 확인하고 저장하세요. AI 답은 틀릴 수 있습니다. 창은 열어 둔 채 AI 사이트를 오가도 됩니다.", color: UiTheme.TextMuted));

        FormClosed += OnFormClosed;
    }

    private Control SiteButton((string Name, string Url) s) => ActionButton("🌐 " + s.Name, () => Open(s.Url));

    /// <summary>
    /// PasteRequested is set before Close so the caller can read it after the dialog returns; the
    /// close button leaves it false.
    /// </summary>
    private void OnPasteClick(object? a, EventArgs b)
    {
        PasteRequested = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void OnCloseClick(object? a, EventArgs b) => Close();

    private void OnFormClosed(object? a, FormClosedEventArgs b)
    {
        foreach (var img in _thumbs) img.Dispose();
    }

    /// <summary>
    /// A maximum width of 710 with height 0 makes the auto-sized label wrap long text instead of
    /// widening; bold captions are step headings and get a larger top margin.
    /// </summary>
    internal static Label Caption(string t, bool bold = false, Color? color = null) => new()
    {
        Text = t, AutoSize = true, MaximumSize = new Size(710, 0),
        Font = new Font("맑은 고딕", bold ? 11.5f : 10f, bold ? FontStyle.Bold : FontStyle.Regular),
        ForeColor = color ?? UiTheme.TextStrong, Margin = new Padding(0, bold ? 10 : 2, 0, 2),
    };

    /// <summary>
    /// Runs the action and shows its failure in the status label. A Win32Exception is also an
    /// ExternalException, so it is excluded from the clipboard-busy message and reported with its
    /// own text by the second handler. Other exception types propagate.
    /// </summary>
    private Button ActionButton(string t, Action a)
    {
        var b = UiHelpers.SoftButton(t);
        b.AutoSize = true;
        b.Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold);
        b.Click += (_, _) =>
        {
            try { a(); }
            catch (ExternalException ex) when (ex is not Win32Exception) { _status.ForeColor = UiTheme.Danger; _status.Text = "클립보드를 다른 프로그램이 쓰고 있습니다 — 잠시 뒤 다시 누르거나, 사진은 끌어다 놓으세요"; }
            catch (Exception e) when (e is IOException or ArgumentException or Win32Exception or OutOfMemoryException)
            { _status.ForeColor = UiTheme.Danger; _status.Text = e.Message; }
        };
        return b;
    }

    /// <summary>
    /// WrapContents false keeps all given controls on a single line.
    /// </summary>
    internal static FlowLayoutPanel Row(params Control[] cs)
    {
        var p = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        p.Controls.AddRange(cs);
        return p;
    }

    /// <summary>
    /// Only the left button starts a drag, and nothing happens when there are no files. DoDragDrop
    /// returns only when the drag ends, so the status text is set after the mouse is released.
    /// </summary>
    private void StartDrag(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || _paths.Count == 0) return;
        try
        {
            DoDragDrop(BuildData(), DragDropEffects.Copy);
            _status.ForeColor = UiTheme.Success;
            _status.Text = "✔ 놓았으면 ② 지시문을 붙여 보내세요";
        }
        catch (Exception ex) when (ex is IOException or OutOfMemoryException or ExternalException)
        { _status.ForeColor = UiTheme.Danger; _status.Text = ex.Message; }
    }

    internal void CopyImages()
    {
        if (_paths.Count == 0) throw new IOException("사진 파일을 찾지 못했습니다.");
        // copy: true leaves the data on the clipboard after the application exits. A locked
        // clipboard is retried 10 times, 100 ms apart, before an ExternalException reaches
        // ActionButton.
        Clipboard.SetDataObject(BuildData(), copy: true, retryTimes: 10, retryDelay: 100);
        _status.ForeColor = UiTheme.Success;
        _status.Text = $"✔ 사진 {_paths.Count}장을 복사했습니다 — AI 대화창에 Ctrl+V";
    }

    /// <summary>
    /// CF_HDROP(파일 목록)에, 사진이 한 장이면 비트맵도 함께 담습니다.
    /// </summary>
    internal DataObject BuildData()
    {
        var o = new DataObject();
        var files = new StringCollection();
        files.AddRange(_paths.ToArray());
        o.SetFileDropList(files);
        // With exactly one photo, a bitmap is added beside the file list. new Bitmap copies the
        // pixels, so the file can be released when the using block ends.
        if (_paths.Count == 1)
        {
            using (var img = Image.FromFile(_paths[0])) o.SetImage(new Bitmap(img));
        }
        return o;
    }

    internal void CopyPrompt()
    {
        // Math.Max turns a SelectedIndex of -1 into 0, so the first prompt is copied.
        Clipboard.SetDataObject(AiPromptLibrary.All[Math.Max(0, _prompt.SelectedIndex)].Text, copy: true, retryTimes: 10, retryDelay: 100);
        _status.ForeColor = UiTheme.Success;
        _status.Text = "✔ 지시문을 복사했습니다 — 사진 다음에 Ctrl+V 하고 보내기";
    }

    private void ShowFiles()
    {
        if (_paths.Count == 0) throw new IOException("사진 파일을 찾지 못했습니다.");
        // Explorer's /select opens the folder with the first photo highlighted; the other paths
        // are not shown.
        Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{_paths[0]}\"") { UseShellExecute = true });
    }

    private static void Open(string url) =>
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    internal int PathCountForTest => _paths.Count;
    /// <summary>
    /// Returns an empty string when nothing is selected.
    /// </summary>
    internal string PromptTitleForTest => _prompt.SelectedItem as string ?? "";
}
