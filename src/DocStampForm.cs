/*
 * Lets the user pick a PDF or picture, preview its first page with the company stamp drawn on it,
 * and save the result as a PDF, either into an employee's document box in the database or to a
 * file on disk. The constructor builds the layout, restores the remembered stamp position and size
 * from the database, and can load a file at once. Dragging on the preview moves the stamp, and the
 * size slider changes its scale; both write the position back through DocStamp.SavePos. Build is
 * shared by both save paths, which then check Rasterized and the encryption prompt before writing
 * anything.
 */
using System.ComponentModel;

namespace JalvaTec;

/// <summary>
/// Stamp document (PDF/image) 도장 날인. 회사 도장 placed on a
/// chosen page; preview is draggable and the position is remembered. Archive output is PDF.
/// </summary>
internal sealed class DocStampForm : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// Kept in the sorted order, so combo item i+1 maps to _employees[i]; item 0 is the "no
    /// employee" placeholder.
    /// </summary>
    private readonly List<Employee> _employees;
    private readonly ComboBox _employee = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 230 };
    private readonly PictureBox _view = new()
    {
        Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
        BackColor = Color.FromArgb(229, 231, 235), Cursor = Cursors.Hand,
    };
    private readonly ComboBox _year = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
    private readonly Label _yearLabel = new() { Text = "귀속", AutoSize = true, Margin = new Padding(10, 8, 4, 0) };
    private readonly TrackBar _size = new() { Minimum = 5, Maximum = 20, Value = 10, Width = 140, TickStyle = TickStyle.None };
    private readonly CheckBox _noStamp = new() { Text = "도장 없이(이미 찍힌 서류)", AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
    private readonly Label _note = new() { AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105), Margin = new Padding(8, 8, 0, 0) };
    /// <summary>
    /// May be null when no company stamp is configured; the form owns it and disposes it on close.
    /// </summary>
    private readonly Bitmap? _stamp;
    /// <summary>
    /// Rendered page bitmaps of the loaded file, owned by the form; only page 0 is previewed and
    /// stamped.
    /// </summary>
    private List<Bitmap> _pages = new();
    private string _file = "";
    /// <summary>
    /// X and Y are fractions (0 to 1) of the page width and height; Rel is the stamp scale, tied to
    /// the slider as value/100, so 0.05 to 0.20.
    /// </summary>
    private (float X, float Y, float Rel) _pos;
    private bool _dragging;

    /// <summary>On = bytes are in the DB (SavedToArchive). Tests can assert.</summary>
    public bool SavedToArchive { get; private set; }

    /// <summary>Open the file picker right after the form shows (한 번에 처리용).</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool PickOnShow { get; set; }

    public DocStampForm(AppDb db, List<Employee> employees, Employee? selected, string? file = null)
    {
        _db = db;
        // Active employees sort first (true before false when descending), then by name.
        this._employees = employees.OrderByDescending(e => e.IsActive).ThenBy(e => e.Name).ToList();
        _stamp = EmploymentCertificate.CompanyStamp(db);
        _pos = DocStamp.LoadPos(db);
        Text = "🔴 서류에 회사 도장 날인";
        Font = new Font("맑은 고딕", 10.5f);
        StartPosition = FormStartPosition.CenterParent; Size = new Size(1000, 900); MinimumSize = new Size(820, 640);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(panel);

        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var pick = UiHelpers.OutlineButton("📂 파일 선택(PDF·사진)");
        pick.Click += (_, _) => PickFile();
        _employee.Items.Add("(직원 선택 안 함)");
        foreach (var e in _employees) _employee.Items.Add(e.IsActive ? e.Name : e.Name + " (퇴사)");
        // FindIndex gives -1 when the selected employee is absent, so -1 + 1 = 0 falls back to the
        // placeholder item.
        _employee.SelectedIndex = selected == null ? 0 : Math.Max(0, _employees.FindIndex(e => e.Id == selected.Id) + 1);
        _kind.Items.AddRange(["근로소득 원천징수영수증", "퇴직소득 원천징수영수증", "근로소득 지급명세서", "기타 서류"]);
        _kind.SelectedIndex = 0;
        int thisy = DateTime.Today.Year;
        // With the current year Y, the list holds seven entries from Y down to Y-6, and Y-1 is
        // selected by default.
        for (int y = thisy; y >= thisy - 6; y--) _year.Items.Add(y.ToString());
        _year.SelectedItem = (thisy - 1).ToString();
        _kind.TextChanged += (_, _) => _year.Visible = _yearLabel.Visible = IsWithholding;
        top.Controls.AddRange(new Control[]
        {
            pick, new Label { Text = "직원", AutoSize = true, Margin = new Padding(14, 8, 4, 0) }, _employee,
            new Label { Text = "서류", AutoSize = true, Margin = new Padding(10, 8, 4, 0) }, _kind,
            _yearLabel, _year,
            new Label { Text = "도장 크기", AutoSize = true, Margin = new Padding(10, 8, 4, 0) }, _size, _noStamp,
        });
        _noStamp.CheckedChanged += (_, _) => Redraw();
        panel.Controls.Add(top, 0, 0);

        panel.Controls.Add(_view, 0, 1);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        var save = UiHelpers.PrimaryButton("💾 보관철 저장");
        save.Click += (_, _) => SaveToArchive();
        var saveAs = UiHelpers.SoftButton("📄 다른 이름으로 저장");
        saveAs.Click += (_, _) => SaveAs();
        var reset = UiHelpers.SoftButton("↺ 기본 자리");
        reset.Click += (_, _) => ResetPosition();
        bottom.Controls.AddRange(new Control[] { save, saveAs, reset, _note });
        panel.Controls.Add(bottom, 0, 2);
        // The slider is set before ValueChanged is subscribed, so restoring the saved size does
        // not save it again or redraw.
        _size.Value = Math.Clamp((int)Math.Round(_pos.Rel * 100f), _size.Minimum, _size.Maximum);
        _size.ValueChanged += (_, _) => { _pos.Rel = _size.Value / 100f; DocStamp.SavePos(_db, _pos); Redraw(); };

        // Dragging starts only once pages are loaded; each move re-stamps the preview, and the
        // position is saved only on mouse-up.
        _view.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left && _pages.Count > 0) { _dragging = true; MoveTo(e.Location); } };
        _view.MouseMove += (_, e) => { if (_dragging) MoveTo(e.Location); };
        _view.MouseUp += (_, _) => { if (_dragging) { _dragging = false; DocStamp.SavePos(_db, _pos); } };
        FormClosed += (_, _) => { _view.Image?.Dispose(); foreach (var p in _pages) p.Dispose(); _stamp?.Dispose(); };

        _note.Text = _stamp == null
            ? "⚠ 환경설정에 회사 도장이 없습니다. 거래명세서 도장을 먼저 넣어 주세요."
            : "홈택스에서 받은 원천징수영수증 PDF를 선택하면 1쪽 '(서명 또는 인)' 자리에 도장이 찍힙니다. 어긋나면 미리보기에서 끌어 옮기세요(기억).";
        if (file != null) LoadFile(file);
        // The picker opens on show only if no file was already loaded through the constructor.
        Shown += (_, _) => { if (PickOnShow && _pages.Count == 0) PickFile(); };
    }

    private bool IsWithholding => PayTaxDocs.CategoryOf(_kind.Text.Trim()) == PayTaxDocs.Cat.Withholding;
    /// <summary>
    /// Falls back to the previous year if the selected item cannot be parsed.
    /// </summary>
    private int Year => int.TryParse(Convert.ToString(_year.SelectedItem), out var y) ? y : DateTime.Today.Year - 1;

    private Employee? CurrentEmployee => _employee.SelectedIndex <= 0 ? null : _employees[_employee.SelectedIndex - 1];

    private void PickFile()
    {
        using var dialog = new OpenFileDialog { Title = "도장 찍을 서류 선택", Filter = "PDF·사진|*.pdf;*.png;*.jpg;*.jpeg|모든 파일|*.*" };
        if (dialog.ShowDialog(this) == DialogResult.OK) LoadFile(dialog.FileName);
    }

    internal void LoadFile(string path)
    {
        try
        {
            // Pages are loaded first, so if loading throws, the previous pages and file stay in
            // place.
            var pages = DocStamp.LoadPages(path);
            foreach (var p in _pages) p.Dispose();
            _pages = pages;
            _file = path;
            // Guess the employee and the year from the original file name.
            var name = Path.GetFileNameWithoutExtension(path);
            // Takes the first employee in sorted order whose name, of at least two characters,
            // appears in the file name, matched case-sensitively.
            int g = _employees.FindIndex(e => e.Name.Length >= 2 && name.Contains(e.Name, StringComparison.Ordinal));
            if (g >= 0) _employee.SelectedIndex = g + 1;
            int gy = PayTaxDocs.GuessYear(path, DateTime.Today);
            string gys = gy.ToString();
            // A guessed year is applied only if it is among the seven listed years; otherwise the
            // selection is unchanged.
            if (_year.Items.Contains(gys)) _year.SelectedItem = gys;
            Redraw();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (!SuppressMessagesForTest)
                MessageBox.Show(this, "파일을 열지 못했습니다: " + DocumentReviewBatch.Friendly(ex), Text);
        }
    }

    private void MoveTo(Point p)
    {
        var img = _view.Image;
        if (img == null) return;
        // Repeats the Zoom layout: the image is scaled uniformly and centered. For a 800×600 view
        // and a 1000×1000 image, zoom is 0.6, x0 is 100 and y0 is 0, so a click at (400,300) gives
        // (0.5, 0.5). Clicks in the empty margins are ignored.
        float zoom = Math.Min((float)_view.Width / img.Width, (float)_view.Height / img.Height);
        float x0 = (_view.Width - img.Width * zoom) / 2, y0 = (_view.Height - img.Height * zoom) / 2;
        float nx = (p.X - x0) / (img.Width * zoom), ny = (p.Y - y0) / (img.Height * zoom);
        if (nx < 0 || nx > 1 || ny < 0 || ny > 1) return;
        _pos.X = nx; _pos.Y = ny;
        Redraw();
    }

    private void Redraw()
    {
        if (_pages.Count == 0) return;
        // Draws on a copy so the source page stays unstamped; the old preview is disposed only
        // after the new one is in place.
        var shown = new Bitmap(_pages[0]);
        if (_stamp != null && !_noStamp.Checked)
            using (var g = Graphics.FromImage(shown)) DocStamp.Stamp(g, shown.Size, _stamp, _pos);
        var old = _view.Image;
        _view.Image = shown;
        old?.Dispose();
        _note.Text = _noStamp.Checked
            ? $"{Path.GetFileName(_file)} · {_pages.Count}쪽 — 도장 없이 그대로 넣습니다."
            : $"{Path.GetFileName(_file)} · {_pages.Count}쪽 — 1쪽에만 도장. 어긋나면 미리보기에서 끌어 옮기세요(다음에도 그 자리).";
    }

    /// <summary>
    /// Returns null when nothing is loaded, or when a stamp is needed but none is configured. The
    /// no-stamp case does not need the company stamp.
    /// </summary>
    internal byte[]? Build()
    {
        if (_pages.Count == 0) return null;
        // 도장 없이: keep the PDF untouched (no recompression).
        if (_noStamp.Checked && DocCabinet.IsPdf(_file)) { Rasterized = false; return File.ReadAllBytes(_file); }
        // 도장 없이 for a picture: build the PDF with a fully transparent 1×1 bitmap, so no stamp shows.
        if (_noStamp.Checked) { using var blank = new Bitmap(1, 1); Rasterized = true; return DocStamp.BuildPdf(_pages, blank, _pos); }
        if (_stamp == null) return null;
        // The exact PDF overlay is tried first; a null result falls back to a picture PDF built
        // from the rendered pages and sets Rasterized.
        var exact = DocStamp.OverlayPdf(_file, _stamp, _pos);
        Rasterized = exact == null;        // re-saved as a picture instead
        return exact ?? DocStamp.BuildPdf(_pages, _stamp, _pos);
    }

    /// <summary>True when the last Build turned the file into a picture PDF.</summary>
    internal bool Rasterized { get; private set; }

    /// <summary>The picked file was password/edit-protected, so the exact overlay refused it.</summary>
    internal bool SourceEncrypted =>
        DocCabinet.IsPdf(_file) && File.Exists(_file)
        && System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(_file)).Contains("/Encrypt");

    /// <summary>
    /// Re-saving an encrypted PDF as a picture is the only way to add a seal without its password,
    /// but it also drops what the issuer asked for — tell the user before it happens.
    /// </summary>
    private bool ConfirmEncryptedRaster()
    {
        // Asks only when the last Build rasterized an encrypted PDF; in every other case it
        // proceeds without a prompt.
        if (!Rasterized || !SourceEncrypted) return true;
        // A test hook, when set, replaces the dialog; otherwise the dialog defaults to No.
        if (ConfirmRasterForTest is { } answer) return answer();
        return MessageBox.Show(this,
            "이 PDF에는 암호·편집 제한이 걸려 있어 원본에 바로 도장을 찍을 수 없습니다.\n\n" +
            "그림 PDF로 만들면 도장은 찍히지만 원본의 암호·편집 제한은 결과 파일에 남지 않고, 글자 검색·복사도 안 됩니다.\n\n" +
            "그래도 만들까요? (원본 파일은 바뀌지 않습니다)",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Empty for picture inputs, since they were never PDFs with text to lose.
    /// </summary>
    private string RasterNote => Rasterized && DocCabinet.IsPdf(_file)
        ? SourceEncrypted
            ? "\n(원본에 바로 찍을 수 없어 그림 PDF로 만들었습니다. 글자 검색·복사는 안 되고, 원본의 암호·편집 제한은 남지 않습니다.)"
            : "\n(원본에 바로 찍을 수 없어 그림 PDF로 만들었습니다. 글자 검색·복사는 안 됩니다.)"
        : "";

    /// <summary>Put the stamped document into the selected employee's document box.</summary>
    internal string? SaveToArchive()
    {
        // Returns "" on every early exit and the removal error text otherwise; Build runs before
        // the employee check, so a missing file is reported first.
        var data = Build();
        if (data == null) { if (!SuppressMessagesForTest) MessageBox.Show(this, "파일과 회사 도장이 있어야 합니다.", Text); return ""; }
        var emp = CurrentEmployee;
        if (emp == null) { if (!SuppressMessagesForTest) MessageBox.Show(this, "보관철에 넣으려면 위 '직원'을 선택하세요. (그냥 저장은 [다른 이름으로 저장])", Text); return ""; }
        if (!ConfirmEncryptedRaster()) return "";
        // A blank, typed document kind falls back to the generic "other document" label.
        string label = _kind.Text.Trim().Length > 0 ? _kind.Text.Trim() : "기타 서류";
        int year = Year;
        string? removeErr;
        // The file name is label_name_, then year+귀속_ for withholding kinds, then 도장_ unless no
        // stamp, then today's yyyyMMdd, e.g. label_name_도장_yyyyMMdd.pdf for a stamped
        // non-withholding document.
        long id = PayTaxDocs.AddFileFirst(_db, emp.Id, label,
            $"{label}_{emp.Name}_{(IsWithholding ? year + "귀속_" : "")}{(_noStamp.Checked ? "" : "도장_")}{DateTime.Today:yyyyMMdd}.pdf",
            (IsWithholding ? PayTaxDocs.YearNote(year) : "") + (_noStamp.Checked ? "도장 없이(원본 그대로)" : "회사 도장 찍음") + " · 원본 " + Path.GetFileName(_file),
            data, out removeErr);
        // Runs after the add and passes the new id along with the year and label; its count only
        // changes the message.
        int replaced = IsWithholding ? PayTaxDocs.RemoveSameYear(_db, emp.Id, year, id, label) : 0;
        SavedToArchive = true;
        if (!SuppressMessagesForTest)
            MessageBox.Show(this,
                (_noStamp.Checked ? "서류" : "도장 찍은 PDF") + "를 " + emp.Name + " 급여·세금 서류함에 넣었습니다." +
                (replaced > 0 ? $"\n전에 넣은 {year}년 귀속 것은 새것으로 바꿨습니다." : "") + "\n" + removeErr + RasterNote, Text);
        return removeErr;
    }

    /// <summary>Save the stamped document as a plain PDF file anywhere on disk.</summary>
    private void SaveAs()
    {
        // Unlike SaveToArchive, this path does not need an employee and ignores
        // SuppressMessagesForTest.
        var data = Build();
        if (data == null) { MessageBox.Show(this, "파일과 회사 도장이 있어야 합니다.", Text); return; }
        if (!ConfirmEncryptedRaster()) return;
        // Suggests the original base name with a _도장 suffix.
        using var dialog = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = Path.GetFileNameWithoutExtension(_file) + "_도장.pdf" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        File.WriteAllBytes(dialog.FileName, data);
        MessageBox.Show(this, "저장했습니다." + RasterNote, Text);
    }

    private void ResetPosition()
    {
        _pos = DocStamp.DefaultPos;
        // Setting the slider fires ValueChanged, which overwrites _pos.Rel with the rounded slider
        // value and saves it. Reassigning DefaultPos afterwards restores the exact default scale
        // before the final save.
        _size.Value = Math.Clamp((int)Math.Round(_pos.Rel * 100f), _size.Minimum, _size.Maximum);
        _pos = DocStamp.DefaultPos;
        DocStamp.SavePos(_db, _pos);
        Redraw();
    }

    internal void ResetPositionForTest() => ResetPosition();
    internal void SetSizeForTest(int v) => _size.Value = v;
    internal (float X, float Y, float Rel) PosForTest => _pos;
    internal int PageCountForTest => _pages.Count;

    internal void SetEmployeeForTest(int index) => _employee.SelectedIndex = index;
    internal void SetYearForTest(int year) => _year.SelectedItem = year.ToString();
    internal void SetNoStampForTest(bool on) => _noStamp.Checked = on;
    internal int YearForTest => Year;

    /// <summary>When on, the load and archive message boxes are not shown (tests).</summary>
    internal static bool SuppressMessagesForTest;

    /// <summary>The 암호 PDF 확인 answer (true = Yes). Tests opt in on purpose; null = ask the user.</summary>
    internal static Func<bool>? ConfirmRasterForTest;
}
