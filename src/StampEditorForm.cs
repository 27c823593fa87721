/*
 * Runs a dialog that picks a stamp picture from an image file or from the cabinet's "seal" folder,
 * strips its background with StampImage.Process, and previews the stamp on a sample document. It
 * also edits size, offsets, opacity and the document types the stamp goes on, and saves them for
 * the chosen issuer. LoadIssuer fills the controls from the stored StampConfig while _loading is
 * set, then loads the source picture. The threshold slider calls Reprocess, which rebuilds
 * _processed from _source and then calls RefreshSample; the numeric boxes call only RefreshSample.
 * The form owns the source, processed and sample bitmaps, and disposes each one when it is
 * replaced and again on close.
 */
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>명세서 도장 고르기 창. 도장 그림을 흰 종이에 찍어 스캔하거나 사진을 찍은 것을
/// 고르면 흰 바탕은 저절로 지우고 빨간 인주만 남겨, 거래명세서·견적서·세금계산서의
/// 공급자 대표자 칸 옆에 찍히게 한다. 여러 사업자를 두면 사업자마다 도장을 따로 두고 고른다.</summary>
internal sealed class StampEditorForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly ComboBox _issuer;
    private readonly PictureBox _stampPic;
    private readonly PictureBox _samplePic;
    private readonly TrackBar _threshold;
    private readonly NumericUpDown _size;
    private readonly NumericUpDown _offX;
    private readonly NumericUpDown _offY;
    private readonly NumericUpDown _opacity;
    private readonly CheckBox _useStatement;
    private readonly CheckBox _useQuotation;
    private readonly CheckBox _useTax;
    private readonly CheckBox _useThermal;
    private readonly Label _status;
    /// <summary>
    /// Holds the issuers in the same order as the combo items, so a combo index can be used
    /// directly as an index into this list.
    /// </summary>
    private List<IssuerProfile> _issuers = [];
    /// <summary>
    /// The loaded picture before background removal. It is only replaced through SetSource, which
    /// disposes the previous bitmap.
    /// </summary>
    private Bitmap? _source;
    /// <summary>
    /// Built from _source at the current threshold. It is also the image shown in _stampPic, so it
    /// must not be disposed while still displayed.
    /// </summary>
    private Bitmap? _processed;
    /// <summary>
    /// Set while LoadIssuer assigns control values, because each assignment raises ValueChanged.
    /// Reprocess and RefreshSample return early while it is set, so loading does not re-render once
    /// per control.
    /// </summary>
    private bool _loading;

    public StampEditorForm(AppDb db, string? initialFile = null)
    {
        _db = db;
        Text = "🔴 명세서 도장";
        Font = new Font("맑은 고딕", 10.5f);
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(860, 760);
        MinimizeBox = false;

        _issuer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 360 };
        _stampPic = new PictureBox
        {
            Size = new Size(180, 180), SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 0, 10, 0),
        };
        _samplePic = new PictureBox
        {
            Size = new Size(520, 300), SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White,
        };
        // The slider value goes straight to StampImage.Process as the threshold; it ranges from
        // 120 to 250 and starts at 200.
        _threshold = new TrackBar { Minimum = 120, Maximum = 250, TickFrequency = 10, Width = 260, Value = 200 };
        _size = new NumericUpDown { Minimum = 6, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Width = 80, Value = 15 };
        _offX = new NumericUpDown { Minimum = -40, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Width = 80 };
        _offY = new NumericUpDown { Minimum = -40, Maximum = 40, DecimalPlaces = 1, Increment = 0.5m, Width = 80 };
        _opacity = new NumericUpDown { Minimum = 20, Maximum = 100, Increment = 5, Width = 80, Value = 90 };
        _useStatement = new CheckBox { Text = "거래명세서 (A4·A5)", AutoSize = true, Checked = true };
        _useQuotation = new CheckBox { Text = "견적서", AutoSize = true, Checked = true };
        _useTax = new CheckBox { Text = "세금계산서 (종이 인쇄 시)", AutoSize = true, Checked = true };
        _useThermal = new CheckBox { Text = "영수증 감열지 (작게)", AutoSize = true, Checked = false };
        _status = new Label { AutoSize = true, ForeColor = UiTheme.TextMuted, MaximumSize = new Size(520, 0) };

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(16), AutoScroll = true,
        };
        Controls.Add(root);
        Add(root, new Label
        {
            Text = "도장을 흰 종이에 찍어 사진을 찍거나 스캔한 그림(PNG·JPG)을 선택하세요. " +
                   "흰 바탕은 저절로 지우고 빨간 인주만 남깁니다.\n" +
                   "거래명세서·견적서·세금계산서의 공급자 대표자 칸 오른쪽에 찍힙니다" +
                   "(받는 쪽 '인수자 (인)' 칸에는 찍지 않습니다).",
            AutoSize = true, MaximumSize = new Size(800, 0),
            ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 0, 0, 8),
        });

        _issuers = IssuerProfiles.IssueChoices(db);
        // The issuer combo is added only when there is more than one issuer. With one issuer,
        // IssuerKey is always the empty key.
        if (_issuers.Count > 1)
        {
            var issuerRow = Row();
            issuerRow.Controls.Add(Caption("도장 쓸 사업자"));
            foreach (IssuerProfile p in _issuers) _issuer.Items.Add(p.DisplayName);
            _issuer.SelectedIndex = 0;
            // Switching issuer reloads that issuer's settings and stored picture, so unsaved
            // changes for the previous issuer are dropped.
            _issuer.SelectedIndexChanged += (_, _) => LoadIssuer(null);
            issuerRow.Controls.Add(_issuer);
            Add(root, issuerRow);
        }

        var pickRow = Row();
        Button pick = UiHelpers.SoftButton("📁 이미지 파일 선택");
        pick.Click += (_, _) => PickFile();
        Button cab = UiHelpers.SoftButton("🗄 서류함 도장·서명 선택");
        cab.Click += (_, _) => PickFromCabinet();
        pickRow.Controls.AddRange(new Control[] { pick, cab });
        Add(root, pickRow);

        // 미리보기: 흰 체커판 위에 처리된 도장, 오른쪽에 문서에서의 모습 샘플
        var preview = Row();
        _stampPic.Paint += (_, e) =>
        {
            if (_stampPic.Image == null)
                TextRenderer.DrawText(e.Graphics, "도장 그림 없음", Font,
                    _stampPic.ClientRectangle, Color.Gray);
        };
        // The tiled checkerboard shows through the transparent parts of the processed stamp in the
        // zoomed picture box.
        _stampPic.BackgroundImage = Checker();
        _stampPic.BackgroundImageLayout = ImageLayout.Tile;
        preview.Controls.AddRange(new Control[] { _stampPic, _samplePic });
        Add(root, preview);

        var tuneRow = Row();
        tuneRow.Controls.Add(Caption("배경 삭제 강도"));
        tuneRow.Controls.Add(new Label { Text = "약하게", AutoSize = true, Padding = new Padding(0, 10, 0, 0) });
        tuneRow.Controls.Add(_threshold);
        tuneRow.Controls.Add(new Label { Text = "세게", AutoSize = true, Padding = new Padding(0, 10, 0, 0) });
        tuneRow.Controls.Add(new Label
        {
            Text = "  (흰 얼룩이 남으면 '세게', 도장 글씨가 지워지면 '약하게')",
            AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(0, 10, 0, 0),
        });
        Add(root, tuneRow);

        var placeRow = Row();
        placeRow.Controls.Add(Caption("크기 (mm)"));
        placeRow.Controls.Add(_size);
        placeRow.Controls.Add(Caption("  옆으로 (mm)"));
        placeRow.Controls.Add(_offX);
        placeRow.Controls.Add(Caption("  위아래 (mm)"));
        placeRow.Controls.Add(_offY);
        placeRow.Controls.Add(Caption("  진하기 (%)"));
        placeRow.Controls.Add(_opacity);
        Add(root, placeRow);
        Add(root, new Label
        {
            AutoSize = true, ForeColor = UiTheme.TextMuted,
            Text = "옆으로: + 는 오른쪽, − 는 왼쪽 · 위아래: + 는 아래, − 는 위 " +
                   "(0이면 대표자 칸 오른쪽)",
        });

        var whereRow = Row();
        whereRow.Controls.Add(Caption("찍을 문서"));
        whereRow.Controls.AddRange(new Control[] { _useStatement, _useQuotation, _useTax, _useThermal });
        Add(root, whereRow);
        Add(root, new Label
        {
            AutoSize = true, ForeColor = UiTheme.TextMuted,
            Text = "인쇄·PDF·카톡 그림·거래처로 보내는 명세서에 똑같이 찍힙니다. " +
                   "전자세금계산서(국세청 전송)에는 찍지 않습니다.",
        });
        Add(root, _status);

        var bottom = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill,
            Margin = new Padding(0, 10, 0, 0),
        };
        Button save = UiHelpers.PrimaryButton("💾 저장");
        save.Click += (_, _) => SaveAndClose();
        Button cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        Button off = UiHelpers.SoftButton("🗑 도장 삭제");
        off.Click += (_, _) => RemoveStamp();
        bottom.Controls.AddRange(new Control[] { save, cancel, off });
        Add(root, bottom);

        CancelButton = cancel;

        // Placement values affect only how the stamp is drawn, so they only re-render the sample.
        // The threshold changes the pixels themselves, so it runs a full Reprocess.
        foreach (NumericUpDown n in new[] { _size, _offX, _offY, _opacity })
            n.ValueChanged += (_, _) => RefreshSample();
        _threshold.ValueChanged += (_, _) => Reprocess();

        // Runs after every handler is wired. Because _loading suppresses them, the single
        // Reprocess at the end of LoadIssuer produces the first preview.
        LoadIssuer(initialFile);
        FormClosed += (_, _) =>
        {
            // _stampPic.Image is the same object as _processed, so disposing _processed covers
            // both picture boxes' bitmaps together with the sample.
            _source?.Dispose();
            _processed?.Dispose();
            _samplePic.Image?.Dispose();
        };
    }

    private static void Add(TableLayoutPanel root, Control c)
    {
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        root.Controls.Add(c);
    }

    private static FlowLayoutPanel Row() => new()
    {
        AutoSize = true, WrapContents = true, Dock = DockStyle.Fill,
        Margin = new Padding(0, 4, 0, 4),
    };

    private static Label Caption(string text) => new()
    {
        Text = text, AutoSize = true, Padding = new Padding(0, 8, 6, 0), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold),
    };

    /// <summary>
    /// Builds a 16×16 tile: a white background with light-gray 8×8 squares at the top-left and
    /// bottom-right, which tiles into a checkerboard.
    /// </summary>
    private static Bitmap Checker()
    {
        var bmp = new Bitmap(16, 16);
        using Graphics g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        using var b = new SolidBrush(Color.FromArgb(229, 231, 235));
        g.FillRectangle(b, 0, 0, 8, 8);
        g.FillRectangle(b, 8, 8, 8, 8);
        return bmp;
    }

    /// <summary>지금 도장을 쓸 사업자 키(여러 사업자 콤보가 있으면 그 선택).</summary>
    private string IssuerKey =>
        _issuers.Count > 1 && _issuer.SelectedIndex > 0 ? _issuers[_issuer.SelectedIndex].Key : "";

    /// <summary>초기 선택을 주어진 사업자로 맞춘다.</summary>
    internal void SelectIssuer(string key)
    {
        // FindIndex returns -1 for an unknown key; in that case, or with a single issuer, the
        // selection is left unchanged. Changing the index raises SelectedIndexChanged, which
        // reloads that issuer.
        int i = _issuers.FindIndex(p => p.Key == key);
        if (_issuers.Count > 1 && i >= 0) _issuer.SelectedIndex = i;
    }

    private void LoadIssuer(string? initialFile)
    {
        _loading = true;
        try
        {
            // When nothing is stored for the key, a default StampConfig supplies the initial
            // control values.
            StampConfig cfg = StampSettings.Load(_db, IssuerKey) ?? new StampConfig();
            // Only the threshold is clamped to the slider's 120–250 range before assignment.
            _threshold.Value = Math.Clamp(cfg.Threshold, _threshold.Minimum, _threshold.Maximum);
            _size.Value = (decimal)cfg.SizeMm;
            _offX.Value = (decimal)cfg.OffsetXMm;
            _offY.Value = (decimal)cfg.OffsetYMm;
            _opacity.Value = cfg.Opacity;
            _useStatement.Checked = cfg.Statement;
            _useQuotation.Checked = cfg.Quotation;
            _useTax.Checked = cfg.TaxInvoice;
            _useThermal.Checked = cfg.Thermal;

            // Clears the previous picture first, so a failed load leaves no stamp rather than the
            // previous issuer's stamp.
            SetSource(null);
            if (initialFile != null)
                SetSource(TryLoad(initialFile));
            else if (cfg.File.Length > 0)
            {
                // Prefers the stored unprocessed source, so the threshold can be re-applied to it.
                // If there is no source, or it fails to load, the stored processed file is used
                // instead.
                Bitmap? src = cfg.Source.Length > 0
                    ? TryLoad(StampSettings.FullPath(_db, cfg.Source)) : null;
                SetSource(src ?? TryLoad(StampSettings.FullPath(_db, cfg.File)));
            }

            // The notice appears only for a non-empty issuer key that has no stored config of its
            // own. It replaces any load-error text that TryLoad wrote just before.
            _status.Text = IssuerKey.Length > 0
                && StampSettings.Load(_db, IssuerKey) == null
                ? "이 사업자 도장이 없어 본 사업자 도장을 씁니다. 새로 선택하면 이 사업자 것만 바뀝니다."
                : "";
        }
        finally { _loading = false; }
        // Called after the finally block so that _loading is already false and one full reprocess
        // and preview happen.
        Reprocess();
    }

    /// <summary>
    /// Returns null, with the error shown in _status, for the listed I/O, access, argument, memory
    /// and GDI+ (ExternalException) errors; any other exception propagates. The raw bitmap is
    /// disposed by the using once Fit has returned its result.
    /// </summary>
    private Bitmap? TryLoad(string path)
    {
        try
        {
            using Bitmap raw = StampImage.LoadArgb(path);
            return StampImage.Fit(raw, 1400);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or OutOfMemoryException or ExternalException)
        {
            _status.Text = "그림을 열지 못했습니다: " + ex.Message;
            return null;
        }
    }

    private void SetSource(Bitmap? bmp)
    {
        _source?.Dispose();
        _source = bmp;
    }

    private void PickFile()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "도장 그림 (PNG·JPG)|*.png;*.jpg;*.jpeg",
            Title = "도장 그림 선택",
        };
        // Cancelling the file dialog keeps the current picture untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        SetSource(TryLoad(dlg.FileName));
        Reprocess();
    }

    /// <summary>장부 서류함의 '도장·서명' 철에서 그림을 고른다 — 만들 때 넣어 둔
    /// 도장 사진을 따로 찾아올 필요가 없다.</summary>
    private void PickFromCabinet()
    {
        var folders = _db.GetDocFolders();
        // Keeps cabinet documents whose folder resolves to "seal" and whose lower-cased extension
        // is in DocCabinet.ImageExtensions, so ".PNG" matches too.
        var pictures = _db.GetCabinetDocuments(false)
            .Where(d => DocCabinet.FolderOf(d, folders) == "seal"
                && DocCabinet.ImageExtensions.Contains(
                    Path.GetExtension(d.FileName).ToLowerInvariant()))
            .ToList();
        if (pictures.Count == 0)
        {
            MessageBox.Show(this,
                "서류함 '도장·서명' 철에 사진(PNG·JPG)이 없습니다.\n" +
                "서류함에 도장 사진을 넣거나 [📁 이미지 파일 선택]를 누르세요.",
                "명세서 도장");
            return;
        }
        // A small ad-hoc list dialog; row i of the list corresponds to pictures[i].
        using var dlg = new Form
        {
            Text = "서류함 '도장·서명'", Size = new Size(420, 360), StartPosition = FormStartPosition.CenterParent,
            Font = Font, MinimizeBox = false, MaximizeBox = false,
        };
        var list = new ListBox { Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 12f) };
        foreach (MeatDocument d in pictures) list.Items.Add($"{d.Title}  ({d.Date})");
        // Preselects the first entry, which is safe because the empty case returned above; OK then
        // picks it without an explicit click.
        list.SelectedIndex = 0;
        Button ok = UiHelpers.PrimaryButton("이 그림 쓰기");
        ok.Dock = DockStyle.Bottom;
        ok.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        list.DoubleClick += (_, _) => dlg.DialogResult = DialogResult.OK;
        dlg.Controls.Add(list);
        dlg.Controls.Add(ok);
        // Returns when the dialog is closed any other way than OK, or when nothing is selected.
        if (dlg.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        try
        {
            // Resolving the stored document path can throw the exceptions caught below. Image
            // decoding errors are already handled inside TryLoad.
            SetSource(TryLoad(_db.VerifiedMeatDocumentPath(pictures[list.SelectedIndex])));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            _status.Text = ex.Message;
        }
        // Runs even after a failed path lookup; the source is unchanged then, so this only redraws
        // the same preview.
        Reprocess();
    }

    /// <summary>원본을 다시 처리하고 미리보기를 갱신한다.</summary>
    private void Reprocess()
    {
        if (_loading) return;
        _processed?.Dispose();
        // The old processed bitmap is disposed before being replaced. With no source the picture
        // box gets null, and its Paint handler draws the "no image" text.
        _processed = _source == null ? null : StampImage.Process(_source, _threshold.Value);
        _stampPic.Image = _processed;
        RefreshSample();
    }

    /// <summary>
    /// The file and source paths default to empty for preview use; only SaveAndClose passes the
    /// stored paths returned by SaveImages.
    /// </summary>
    private StampConfig Current(string file = "", string source = "") => new()
    {
        File = file, Source = source, SizeMm = (float)_size.Value,
        OffsetXMm = (float)_offX.Value, OffsetYMm = (float)_offY.Value,
        Opacity = (int)_opacity.Value, Threshold = _threshold.Value,
        Statement = _useStatement.Checked, Quotation = _useQuotation.Checked,
        TaxInvoice = _useTax.Checked, Thermal = _useThermal.Checked,
    };

    private void RefreshSample()
    {
        if (_loading) return;
        StampConfig cfg = Current();
        // With no processed stamp, draw is null and the sample is rendered without a stamp.
        var draw = _processed == null ? null
            : new StampDraw(_processed, cfg.SizeMm, cfg.OffsetXMm, cfg.OffsetYMm, cfg.Opacity);
        using Bitmap full = StampPreview.RenderSample(_db, draw);
        // Copies only the top-left 794×300-pixel region of the full render into a new bitmap; the
        // full render is disposed by its using.
        var small = new Bitmap(794, 300);
        using (Graphics g = Graphics.FromImage(small))
            g.DrawImage(full, new Rectangle(0, 0, 794, 300), new Rectangle(0, 0, 794, 300), GraphicsUnit.Pixel);
        // Assigns the new image before disposing the old one, so the picture box never holds a
        // disposed bitmap.
        Image? old = _samplePic.Image;
        _samplePic.Image = small;
        old?.Dispose();
    }

    private void SaveAndClose()
    {
        if (_processed == null)
        {
            MessageBox.Show(this, "도장 그림을 먼저 선택하세요.", "명세서 도장");
            return;
        }
        // The images are written first, so the saved config records the file names that SaveImages
        // returns.
        var (file, source) = StampSettings.SaveImages(_db, _processed, _source, IssuerKey);
        StampSettings.Save(_db, Current(file, source), IssuerKey);
        DialogResult = DialogResult.OK;
    }

    private void RemoveStamp()
    {
        // When this issuer has no stored stamp there is nothing to remove, so the dialog simply
        // closes as cancelled.
        if (StampSettings.Load(_db, IssuerKey) == null)
        {
            DialogResult = DialogResult.Cancel;
            return;
        }
        if (MessageBox.Show(this, "이 도장을 문서에서 뺄까요?\n(그림 파일은 지우지 않고 장부 폴더에 남겨 둡니다)",
                "명세서 도장", MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        // Only the config entry is removed; as the prompt says, the picture files stay. Closing
        // with OK tells the caller that something changed.
        StampSettings.Remove(_db, IssuerKey);
        DialogResult = DialogResult.OK;
    }

    /// <summary>창 없이 시험하기 위한 통로 — 가져온·처리된 그림, 설정으로 그린 문서 샘플,
    /// 저장까지.</summary>
    internal Bitmap? ProcessedForTest => _processed;

    /// <summary>
    /// Mirrors picking a file: it replaces the source and then reprocesses it.
    /// </summary>
    internal void SetSourceForTest(Bitmap? bmp)
    {
        SetSource(bmp);
        Reprocess();
    }

    /// <summary>
    /// Changing the slider value raises ValueChanged, which runs Reprocess. Setting the same value
    /// again raises nothing, and a value outside 120–250 is rejected by the TrackBar.
    /// </summary>
    internal void SetThresholdForTest(int v) => _threshold.Value = v;

    internal void SaveForTest() => SaveAndClose();

    internal Image? SampleForTest => _samplePic.Image;

    /// <summary>
    /// Returns true after either saving or removing a stamp, since both close with OK; cancelling
    /// returns false.
    /// </summary>
    public static bool Edit(IWin32Window owner, AppDb db, string? initialFile = null)
    {
        using var dlg = new StampEditorForm(db, initialFile);
        return dlg.ShowDialog(owner) == DialogResult.OK;
    }

    /// <summary>기본 설정창 요약 한 줄.</summary>
    public static string Summary(AppDb db)
    {
        // Summarises only the stamp stored under the empty issuer key.
        StampConfig? c = StampSettings.Load(db, "");
        if (c == null) return "아직 도장이 없습니다 — [🔴 도장 고르기]를 누르세요.";
        var places = new List<string>();
        if (c.Statement) places.Add("거래명세서");
        if (c.Quotation) places.Add("견적서");
        if (c.TaxInvoice) places.Add("세금계산서(종이)");
        if (c.Thermal) places.Add("감열 영수증");
        string where = places.Count == 0 ? "찍는 문서가 없습니다(모두 꺼짐)" : "날인 위치: " + string.Join("·", places);
        // Uses the invariant culture so the decimal point stays fixed. For example, SizeMm 12.5
        // and Opacity 90 give " · 12.5mm · 진하기 90%", while SizeMm 15 prints as "15mm".
        return where + string.Create(CultureInfo.InvariantCulture, $" · {c.SizeMm:0.#}mm · 진하기 {c.Opacity}%");
    }
}
