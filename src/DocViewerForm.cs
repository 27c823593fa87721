/*
 * Shows a list of view items, each possibly with several stored versions, one at a time in a
 * single window. For each item it resolves a file path, counts its pages, fills a thumbnail strip
 * and draws the current page on a zoomable canvas. It can also rotate, print, bundle the items
 * into one PDF, or hand the file to the Windows shell. ShowItem always starts with ClearPages,
 * then resolves the path, then calls BuildStrip and GoPage; GoPage renders from the _raw cache,
 * which ClearPages empties. Background thumbnails come back through BeginInvoke and are dropped
 * once _stripGeneration has moved on.
 */
using System.Diagnostics;

namespace JalvaTec;

/// <summary>
/// 서류 보기 — 보관한 서류(같은 서류의 여러 판 포함)를 한 창에서 넘기며 보고, 돌리고, 인쇄하고, PDF로 묶는다.
/// PDF·이미지는 이 창에서 그리고, 그 밖의 파일은 윈도에 연결된 프로그램으로 연다.
/// </summary>
internal sealed class DocViewerForm : Form
{
    /// <summary>
    /// Resolves stored-document paths in ShowItem and is passed through to printing and PDF
    /// bundling.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// The combo box handler writes VersionIndex on these items, so a chosen version is kept when
    /// the user comes back to the item.
    /// </summary>
    private readonly List<ViewItem> _items;
    private int _item;
    /// <summary>
    /// Zero-based index of the shown page; UpdatePageLabel adds one for display.
    /// </summary>
    private int _page;
    /// <summary>
    /// Zero means nothing can be drawn: GoPage and RotateCurrent do nothing, and the page label
    /// shows "－".
    /// </summary>
    private int _pageCount;
    /// <summary>
    /// Null when the stored file could not be resolved; GoPage, RotateCurrent, CurrentPages and
    /// OpenShell all check for it.
    /// </summary>
    private string? _path;
    /// <summary>
    /// Rotation in degrees (0, 90, 180 or 270) keyed by document Id; every item without a Doc
    /// shares key -1. BuildBundle receives this map.
    /// </summary>
    private readonly Dictionary<long, int> _rotations = [];
    /// <summary>
    /// Holds unrotated pages, so rotating keeps this cache; only ClearPages empties it.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _raw = [];   // 원본(회전 전) 쪽 비트맵 — 한 번 그린 쪽을 둔다
    private Bitmap? _display;                            // 캔버스에 넘긴 쪽(회전 적용) — 다음 쪽을 넘기면 비운다

    // 미리보기 세대 — 바뀌면 늦게 도착한 썸네일은 버린다
    private int _stripGeneration;

    // 화면에 그리는 곳
    private readonly PageCanvas _canvas = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Tiles are added in page order with the page number in Tag, so GoPage can use
    /// _strip.Controls[_page] directly.
    /// </summary>
    private readonly FlowLayoutPanel _strip = new()
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Color.FromArgb(30, 41, 59), Padding = new Padding(8)
        };
    private readonly Label _title = new()
        {
            AutoSize = true, ForeColor = Color.White,
            Font = new("맑은 고딕", 14, FontStyle.Bold), Margin = new(10, 12, 12, 0), MaximumSize = new(520, 0)
        };
    private readonly Label _pageLabel = new()
        { AutoSize = true, ForeColor = Color.White, Font = new("맑은 고딕", 13, FontStyle.Bold), Margin = new(4, 13, 4, 0) };
    private readonly Label _zoomLabel = new()
    {
        AutoSize = true, ForeColor = Color.White, Font = new("맑은 고딕", 12F),
        Margin = new(4, 14, 4, 0), MinimumSize = new(56, 0), TextAlign = ContentAlignment.MiddleCenter
    };
    private readonly ComboBox _version = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = new("맑은 고딕", 11.5F), Margin = new(6, 11, 6, 0) };
    private readonly Label _versionLabel = new()
        { AutoSize = true, ForeColor = Color.FromArgb(253, 230, 138), Font = new("맑은 고딕", 11.5F, FontStyle.Bold), Margin = new(10, 14, 0, 0) };
    /// <summary>
    /// Kept as fields because ShowItem and the constructor later change their Visible or Enabled
    /// state.
    /// </summary>
    private readonly Button _prevDoc, _nextDoc, _openShell, _bundle;
    private readonly Label _hint;
    /// <summary>
    /// Set while ShowItem refills the version combo, so the SelectedIndexChanged handler does not
    /// call ShowItem again in the middle of that refill.
    /// </summary>
    private bool _loadingVersion;

    /// <summary>시험 중에는 오류 창을 띄우지 않는다 — 오류 창이 시험을 멈춰 세우지 못하게.</summary>
    internal static bool SuppressMessagesForTest;

    public DocViewerForm(AppDb db, List<ViewItem> items, int start = 0, bool fullScreen = true)
    {
        // Every button click runs through Guard, so the listed exception types become a warning
        // box instead of escaping the click handler.
        Button B(string text, Action click, string tip)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, Height = 44, MinimumSize = new(52, 44), FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White, BackColor = Color.FromArgb(51, 65, 85),
                Font = new("맑은 고딕", 12F, FontStyle.Bold), Margin = new(3, 4, 3, 0), Cursor = Cursors.Hand, TabStop = false
            };
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(71, 85, 105);
            button.Click += (_, _) => Guard(click);
            new HelpTip().SetToolTip(button, tip);
            return button;
        }

        _db = db;
        _items = items;
        // Out-of-range start values are pulled inside the list, e.g. start 5 with 3 items gives 2;
        // an empty list gives 0.
        _item = Math.Clamp(start, 0, Math.Max(0, items.Count - 1));
        Text = "서류 보기 — 바로장부";
        BackColor = Color.FromArgb(15, 23, 42);
        Font = new("맑은 고딕", 11F);
        KeyPreview = true;
        StartPosition = FormStartPosition.CenterParent;
        Size = new(1280, 900);
        MinimumSize = new(900, 600);
        if (fullScreen) WindowState = FormWindowState.Maximized;

        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, WrapContents = true,
            BackColor = Color.FromArgb(30, 41, 59), Padding = new(6, 4, 6, 6)
        };
        _prevDoc = B("◀ 이전 서류", () => GoItem(_item - 1), "앞 서류");
        _nextDoc = B("다음 서류 ▶", () => GoItem(_item + 1), "다음 서류");
        var prev = B("◀", () => GoPage(_page - 1), "앞 쪽 (←)");
        var next = B("▶", () => GoPage(_page + 1), "다음 쪽 (→)");
        // Zoom steps by a factor of 1.25 each way, e.g. 100% → 125% → 100%.
        var zoomOut = B("－ 작게", () => _canvas.SetZoom(_canvas.Zoom / 1.25f), "작게 (－, 마우스 휠)");
        var zoomIn = B("＋ 크게", () => _canvas.SetZoom(_canvas.Zoom * 1.25f), "크게 (＋, 마우스 휠)");
        var fitW = B("↔ 폭 맞춤", () => _canvas.ApplyFit(PageCanvas.FitMode.Width), "종이 폭을 창에 맞춤");
        var fitP = B("▣ 쪽 맞춤", () => _canvas.ApplyFit(PageCanvas.FitMode.Page), "한 쪽이 다 보이게");
        var rotate = B("⟳ 돌리기", RotateCurrent, "오른쪽으로 90° (R) — 인쇄·PDF도 돌린 대로");
        var print = B("🖨 인쇄", PrintNow, "보고 있는 서류를 인쇄");
        _bundle = B("📄 PDF로 묶기", BundleNow, "이 창의 서류를 한 PDF로 저장");
        _openShell = B("📂 다른 프로그램으로 열기", OpenShell, "윈도에 연결된 프로그램으로 열기");
        var close = B("✕ 닫기", Close, "닫기 (Esc)");
        close.BackColor = Color.FromArgb(185, 28, 28);
        print.BackColor = Color.FromArgb(37, 99, 235);

        // A version change reloads the item through Guard, so a file that will not open shows a
        // message and the window stays open.
        _version.SelectedIndexChanged += (_, _) =>
        {
            if (_loadingVersion || _version.SelectedIndex < 0) return;
            _items[_item].VersionIndex = _version.SelectedIndex;
            Guard(ShowItem);
        };
        // The bar wraps, so this order is the left-to-right order of the toolbar.
        bar.Controls.AddRange([_prevDoc, _nextDoc, _title, _versionLabel, _version, prev, _pageLabel, next, zoomOut, _zoomLabel, zoomIn, fitW, fitP, rotate, print, _bundle, _openShell, close]);

        _hint = new()
        {
            Dock = DockStyle.Bottom, Height = 30,
            ForeColor = Color.FromArgb(203, 213, 225), BackColor = Color.FromArgb(15, 23, 42),
            TextAlign = ContentAlignment.MiddleLeft, Padding = new(12, 0, 0, 0), Font = new("맑은 고딕", 10.5F)
        };
        _hint.Text = "←  → 쪽 넘기기  ·  Ctrl+휠 또는 ＋/－ 확대·축소  ·  끌어서 옮기기  ·  R 돌리기  ·  Esc 닫기";

        // 2열 레이아웃 — 왼쪽 세로 미리보기(스트립), 오른쪽 큰 캔버스
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // A fixed 170 px column holds the 140 px wide tiles plus the strip padding.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Controls.Add(_strip, 0, 0);
        split.Controls.Add(_canvas, 1, 0);

        // The Fill panel is added first and the top bar last, because WinForms docks from the end
        // of the collection; the bar and hint are placed first and the split fills what remains.
        Controls.Add(split);
        Controls.Add(_hint);
        Controls.Add(bar);
        // Shows the zoom as a whole percent, e.g. Zoom 1.25 → "125%".
        _canvas.ZoomChanged += () => _zoomLabel.Text = $"{_canvas.Zoom * 100:0}%";

        // 이전/다음 서류는 둘 이상일 때만 둔다 — 한 장짜리에 엉뚱한 버튼이 놓이지 않게
        _prevDoc.Visible = _nextDoc.Visible = items.Count > 1;
        // PDF로 묶기는 모두 보관한 서류일 때만 둔다
        _bundle.Visible = items.All(i => i.Doc != null);

        // Moves focus to the canvas once the window appears, so it does not sit on a toolbar
        // control.
        Shown += (_, _) => _canvas.Focus();
        // Runs before the window handle exists, so BuildStrip takes its synchronous path for this
        // first item.
        ShowItem();
    }

    /// <summary>
    /// Only the five listed exception types are caught; any other exception propagates. During
    /// tests they are swallowed silently.
    /// </summary>
    private void Guard(Action a)
    {
        try { a(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException
                                       or InvalidDataException or UnauthorizedAccessException)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, ex.Message, "서류 보기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------- 키 ----------------
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Lets the version combo keep Up/Down for itself while it has focus.
        if (_version.Focused && keyData is Keys.Up or Keys.Down) return base.ProcessCmdKey(ref msg, keyData);
        switch (keyData)
        {
            // With wrapToDoc, stepping past the first or last page moves on to the previous or
            // next item.
            case Keys.PageUp or Keys.Left: GoPage(_page - 1, wrapToDoc: true); return true;
            case Keys.PageDown or Keys.Right or Keys.Space: GoPage(_page + 1, wrapToDoc: true); return true;
            case Keys.Home: GoPage(0); return true;
            // With no pages this asks for page -1, which GoPage ignores because End does not wrap.
            case Keys.End: GoPage(_pageCount - 1); return true;
            // Control+plus is accepted as well as the bare plus keys.
            case Keys.Oemplus or Keys.Add or (Keys.Control | Keys.Oemplus): _canvas.SetZoom(_canvas.Zoom * 1.25f); return true;
            case Keys.OemMinus or Keys.Subtract or (Keys.Control | Keys.OemMinus): _canvas.SetZoom(_canvas.Zoom / 1.25f); return true;
            case Keys.R: Guard(RotateCurrent); return true;
            case Keys.Escape: Close(); return true;
            default: return base.ProcessCmdKey(ref msg, keyData);
        }
    }

    // ---------------- 서류 전환 ----------------
    private ViewItem Current => _items[_item];

    /// <summary>
    /// Indexes outside the list are ignored, so wrapping stops at the first and last items.
    /// </summary>
    private void GoItem(int index)
    {
        if (index < 0 || index >= _items.Count) return;
        _item = index;
        ShowItem();
    }

    private void ClearPages()
    {
        // Incrementing the generation makes any thumbnail still on its way be disposed in Set
        // instead of being shown.
        _stripGeneration++;                              // 앞으로 도착하는 썸네일은 버린다
        // The canvas lets go of the image before _display is disposed, so it never holds a
        // disposed bitmap.
        _canvas.Image = null;                            // 캔버스가 들고 있던 비트맵을 놓게 한다
        _display?.Dispose();
        _display = null;
        foreach (var b in _raw.Values) b.Dispose();
        _raw.Clear();
        // The controls are copied to a list first, because removing them changes the collection
        // being walked.
        foreach (var c in _strip.Controls.Cast<Control>().ToList())
        {
            _strip.Controls.Remove(c); DisposeStripTile(c);
        }
    }

    /// <summary>
    /// 스트립 타일을 버린다 — 타일 안 PictureBox에 배정한 비트맵부터 놓는다.
    /// </summary>
    private static void DisposeStripTile(Control c)
    {
        // Each PictureBox image is disposed and then cleared before the tile itself is disposed.
        foreach (var pb in c.Controls.OfType<PictureBox>())
        {
            pb.Image?.Dispose();
            pb.Image = null;
        }
        c.Dispose();
    }

    private void ShowItem()
    {
        ClearPages();
        var it = Current;
        // Adds a position prefix only for multi-item lists, e.g. the second of three gives "[2/3]
        // ".
        _title.Text = (_items.Count > 1 ? $"[{_item + 1}/{_items.Count}] " : "") + it.Title;
        _prevDoc.Enabled = _item > 0;
        _nextDoc.Enabled = _item < _items.Count - 1;

        // 같은 서류(판)이 여럿일 때 고른다 — 바꾸면 그 판으로 전환, 창은 남는다
        _loadingVersion = true;
        _version.Items.Clear();
        foreach (var d in it.Versions)
            _version.Items.Add(d.Date + " · " + Path.GetExtension(d.FileName).TrimStart('.').ToUpperInvariant()
                               + (d.OrigName.Length > 0 ? " · " + Path.GetFileName(d.OrigName) : ""));
        // A stored VersionIndex outside the current list is clamped into range.
        if (it.Versions.Count > 0) _version.SelectedIndex = Math.Clamp(it.VersionIndex, 0, it.Versions.Count - 1);
        _loadingVersion = false;
        _version.Visible = it.Versions.Count > 1;
        _versionLabel.Visible = it.Versions.Count > 1;
        _versionLabel.Text = $"같은 서류 다른 판 {it.Versions.Count}개 — 새것 먼저";

        _page = 0;
        _pageCount = 0;
        try
        {
            // An explicit FilePath takes precedence; otherwise the path comes from the database
            // for the item's Doc.
            _path = it.FilePath ?? _db.VerifiedMeatDocumentPath(it.Doc!);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _path = null;
            _canvas.Message = "보관한 파일을 열 수 없습니다 — " + ex.Message;
            _canvas.Image = null;                        // 직전에 보이던 서류로 남지 않게
            UpdatePageLabel();
            return;
        }

        // PDF·이미지는 이 창 안에서 그리고, 나머지(한글·엑셀·워드 원본 등)는
        // 윈도가 연결해 둔 프로그램으로 연다
        _openShell.Visible = true;
        // For files that cannot be drawn, _pageCount stays 0, so arrow keys move straight on to
        // the neighbouring item.
        if (!DocCabinet.IsPrintable(_path))
        {
            _canvas.Message = Path.GetExtension(_path).TrimStart('.').ToUpperInvariant()
                              + " 파일은 이 창에서 그릴 수 없습니다.\n"
                              + "위의 [📂 다른 프로그램으로 열기]를 누르면 한글·엑셀에서 열립니다.";
            _canvas.Image = null;
            UpdatePageLabel();
            return;
        }
        // Images count as one page; any failure here, of any type, is shown on the canvas instead
        // of propagating.
        try { _pageCount = DocCabinet.IsPdf(_path) ? DocCabinet.PdfPageCount(_path) : 1; }
        catch (Exception ex)
        {
            _canvas.Message = "PDF를 열지 못했습니다 — " + ex.Message;
            _canvas.Image = null;
            UpdatePageLabel();
            return;
        }
        BuildStrip();
        // StartPage is one-based and capped at the last page, e.g. StartPage 5 with 3 pages gives
        // index 2; 0 or less opens the first page.
        GoPage(it.StartPage > 0 ? Math.Min(it.StartPage, _pageCount) - 1 : 0);
    }

    /// <summary>
    /// Items without a Doc use key -1; a missing entry means 0 degrees.
    /// </summary>
    private int Rotation => _rotations.GetValueOrDefault(Current.Doc?.Id ?? -1L);

    /// <summary>회전 전 쪽 — PDF는 렌더할 때마다 디스크를 다시 읽으니 처음 한 번만 그려 둔다.</summary>
    private Bitmap Raw(int page) => _raw.TryGetValue(page, out var b)
        ? b
        : _raw[page] = DocCabinet.IsPdf(_path) ? DocCabinet.RenderPdfPage(_path!, page, 2200) : MeatInspectionPdf.LoadImage(_path!);

    private void GoPage(int page, bool wrapToDoc = false)
    {
        // With nothing drawn, a wrapping move goes straight to the neighbouring item.
        if (_path == null || _pageCount == 0)
        {
            if (wrapToDoc) GoItem(page < 0 ? _item - 1 : _item + 1);
            return;
        }
        if (page < 0 || page >= _pageCount)
        {
            // Out-of-range pages wrap to another item only when there is more than one; otherwise
            // the request is dropped.
            if (wrapToDoc && _items.Count > 1) GoItem(page < 0 ? _item - 1 : _item + 1);
            return;
        }
        _page = page;
        try
        {
            // Works on a copy, so rotation never changes the cached original. The canvas gets the
            // new copy before the old one is disposed.
            var clone = new Bitmap(Raw(page));
            DocCabinet.Rotate(clone, Rotation);
            _canvas.Image = clone;
            _display?.Dispose();
            _display = clone;
        }
        catch (Exception ex)
        {
            // Render errors of any type stay on the canvas, and the label and strip highlight are
            // still updated below.
            _canvas.Message = "이 쪽을 그리지 못했습니다 — " + ex.Message;
            _canvas.Image = null;
        }
        UpdatePageLabel();
        // Highlights the tile whose Tag matches the page and resets all others.
        foreach (Control p in _strip.Controls)
            p.BackColor = p.Tag is int i && i == _page ? Color.FromArgb(37, 99, 235) : Color.FromArgb(51, 65, 85);
        // The strip stops at 200 tiles, so later pages have no tile to scroll to.
        if (_strip.Controls.Count > _page) _strip.ScrollControlIntoView(_strip.Controls[_page]);
    }

    /// <summary>
    /// Pages are shown one-based, e.g. _page 0 of 3 reads "1 / 3쪽".
    /// </summary>
    private void UpdatePageLabel() => _pageLabel.Text = _pageCount == 0 ? "－" : $"{_page + 1} / {_pageCount}쪽";

    // ---------------- 미리보기 ----------------
    private void BuildStrip()
    {
        // 썸네일은 최대 200쪽까지 — 창이 뜨기 전이거나 한 쪽뿐이면 바로 그리고, 나머지는 뒤에서 이어 그린다.
        // 그사이 세대가 바뀌면(서류 전환·돌리기) 늦게 도착한 썸네일은 버린다.
        var path = _path;
        // The path, rotation and generation are captured now, so the background task uses the
        // values it started with.
        var rotation = Rotation;
        var gen = _stripGeneration;
        var total = Math.Min(_pageCount, 200);
        var tiles = new List<PictureBox>();
        for (var p = 0; p < total; p++)
        {
            // Each click handler gets its own copy of the page number.
            var page = p;
            var tile = new Panel
            {
                Size = new(140, 196), Margin = new(0, 0, 0, 8), Tag = page, Cursor = Cursors.Hand,
                BackColor = Color.FromArgb(51, 65, 85)
            };
            var pic = new PictureBox
            {
                Location = new(6, 6), Size = new(128, 160), SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(71, 85, 105), Cursor = Cursors.Hand
            };
            var label = new Label
            {
                Text = $"{page + 1}쪽", ForeColor = Color.White, Location = new(6, 168), Size = new(128, 24),
                TextAlign = ContentAlignment.MiddleCenter, Font = new("맑은 고딕", 10.5F, FontStyle.Bold)
            };
            tile.Controls.Add(pic);
            tile.Controls.Add(label);
            // The tile, image and label all react to a click, so clicking anywhere on a tile opens
            // that page.
            foreach (Control ctl in new Control[] { tile, pic, label }) ctl.Click += (_, _) => GoPage(page);
            _strip.Controls.Add(tile);
            tiles.Add(pic);
        }
        // Runs on the UI thread. If the generation changed or the form or tile is gone, the bitmap
        // is disposed instead of shown.
        void Set(int i, Bitmap? bmp)
        {
            if (gen != _stripGeneration || IsDisposed || tiles[i].IsDisposed) { bmp?.Dispose(); return; }
            tiles[i].Image = bmp;
        }
        if (total == 0) return;
        // Before the handle exists BeginInvoke cannot be used, and a single page is cheap, so
        // these are drawn right away.
        if (!IsHandleCreated || total == 1)
        {
            for (var i = 0; i < total; i++) Set(i, StripThumb(path!, i, rotation));
            return;
        }
        // Renders thumbnails one at a time and posts each to the UI thread. Once the form is gone,
        // BeginInvoke throws, so the bitmap is disposed and the loop stops.
        _ = Task.Run(() =>
        {
            for (var i = 0; i < total; i++)
            {
                if (gen != _stripGeneration) return;
                var bmp = StripThumb(path!, i, rotation);
                var index = i;
                try { BeginInvoke(() => Set(index, bmp)); }
                catch (InvalidOperationException) { bmp?.Dispose(); return; }
            }
        });
    }

    /// <summary>
    /// Returns null on any failure, which leaves that tile blank without stopping the other tiles.
    /// </summary>
    private static Bitmap? StripThumb(string path, int page, int rotation)
    {
        try
        {
            // The larger source is disposed here; only the shrunk copy, fitted to 128×160 and then
            // rotated, is returned.
            using var src = DocCabinet.IsPdf(path) ? DocCabinet.RenderPdfPage(path, page, 320) : MeatInspectionPdf.LoadImage(path);
            var small = DocCabinet.Shrink(src, 128, 160);
            DocCabinet.Rotate(small, rotation);
            return small;
        }
        catch (Exception) { return null; }
    }

    // ---------------- 회전 ----------------
    private void RotateCurrent()
    {
        if (_path == null || _pageCount == 0) return;
        var key = Current.Doc?.Id ?? -1L;
        // Adds a quarter turn and wraps around, e.g. 270 → 0.
        _rotations[key] = (_rotations.GetValueOrDefault(key) + 90) % 360;
        var page = _page;
        // Only the strip is rebuilt; _raw keeps its unrotated pages, and GoPage applies the new
        // angle to the current page.
        foreach (var c in _strip.Controls.Cast<Control>().ToList()) { _strip.Controls.Remove(c); DisposeStripTile(c); }
        _stripGeneration++;
        BuildStrip();
        GoPage(page);
    }

    // ---------------- 인쇄 ----------------
    private List<(Func<Bitmap> Render, string Caption)> CurrentPages()
    {
        // Throws InvalidOperationException, which Guard shows as a warning.
        if (_path == null || !DocCabinet.IsPrintable(_path))
            throw new InvalidOperationException("이 서류는 이 창에서 인쇄할 수 없습니다 — [📂 다른 프로그램으로 열기]에서 인쇄하세요.");
        var path = _path;
        var rot = Rotation;
        // Path and rotation are fixed now, and the captions are built immediately by ToList. Each
        // page is rendered only when its Render function is called.
        return Enumerable.Range(0, _pageCount)
            .Select(i => (Render: new Func<Bitmap>(() =>
            {
                var b = DocCabinet.IsPdf(path) ? DocCabinet.RenderPdfPage(path, i, 2000) : MeatInspectionPdf.LoadImage(path);
                DocCabinet.Rotate(b, rot);
                return b;
            }), Caption: $"{Current.Title} ({i + 1}/{_pageCount}쪽)"))
            .ToList();
    }

    private void PrintNow() => DocCabinet.PrintPages(this, _db, CurrentPages(), new List<string>());

    // ---------------- PDF로 묶기 ----------------
    private void BundleNow()
    {
        // Only items with a Doc are taken; the button is shown only when every item has one.
        var docs = _items.Select(i => i.Doc).OfType<MeatDocument>().ToList();
        using var dialog = new SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = DocCabinet.SafeName(docs.Count == 1 ? docs[0].Title : $"서류 묶음_{DateTime.Today:yyyyMMdd}") + ".pdf"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The finally block restores the cursor even if BuildBundle throws; that exception then
        // goes on to Guard.
        Cursor = Cursors.WaitCursor;
        byte[] pdf;
        int pages;
        List<string> skipped;
        // The rotation map goes in, so bundled pages are turned the same way as on screen.
        try
        {
            (pdf, pages, skipped) = DocCabinet.BuildBundle(_db, docs, docs.Count == 1 ? docs[0].Title : "서류 묶음", docs.Count > 1, _rotations);
        }
        finally
        {
            Cursor = Cursors.Default;
        }
        // Write errors such as IOException or UnauthorizedAccessException are caught by Guard.
        File.WriteAllBytes(dialog.FileName, pdf);
        // Reports the page count and the saved path, plus a list of entries that could not be
        // included, if any.
        MessageBox.Show(this,
            $"{pages}쪽 PDF로 저장했습니다.\n{dialog.FileName}"
            + (skipped.Count > 0 ? "\n\n넣지 못한 것:\n - " + string.Join("\n - ", skipped) : ""),
            "PDF로 묶기");
    }

    // ---------------- 다른 프로그램으로 열기 ----------------
    private void OpenShell()
    {
        // Guard turns this into a warning box when no file was resolved.
        if (_path == null) throw new InvalidOperationException("열 수 있는 파일이 없습니다.");
        // Shell execution lets Windows choose the program associated with the file's extension.
        Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true });
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Frees every cached bitmap and strip tile. Its generation bump also makes background
        // thumbnails that arrive later get disposed.
        ClearPages();
        base.OnFormClosed(e);
    }

    // ---------------- 테스트용 조회 ----------------
    internal int PageCountForTest => _pageCount;
    internal int PageForTest => _page;
    internal int ItemForTest => _item;
    internal float ZoomForTest => _canvas.Zoom;
    internal bool HasImageForTest => _canvas.Image != null;
    internal Size ImageSizeForTest => _canvas.Image?.Size ?? Size.Empty;
    internal int StripCountForTest => _strip.Controls.Count;
    internal bool VersionVisibleForTest => _version.Visible;
    internal int VersionCountForTest => _version.Items.Count;
    /// <summary>
    /// Sends the key through the same ProcessCmdKey switch a real key press uses.
    /// </summary>
    internal void KeyForTest(Keys key) { var m = new Message(); ProcessCmdKey(ref m, key); }
    internal void ZoomInForTest() => _canvas.SetZoom(_canvas.Zoom * 1.25f);
    internal void FitWidthForTest() => _canvas.ApplyFit(PageCanvas.FitMode.Width);
    internal void RotateForTest() => RotateCurrent();
    /// <summary>
    /// Setting SelectedIndex raises SelectedIndexChanged, so this follows the same path as a user's
    /// choice.
    /// </summary>
    internal void SelectVersionForTest(int i) => _version.SelectedIndex = i;
}
