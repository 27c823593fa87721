using System.Diagnostics;

namespace JalvaTec;

/// <summary>영수증 보관함 — 매입 사진·영수증 원본(receipt_files)을 기간·거래처로 찾아 보고, 새로 넣고,
/// 배경을 잘라내거나 글씨를 선명하게 한 사본을 만들고, 거래처 폴더에 PDF로 남긴다. 원본 보관에 실패한 거래도 알려 준다.</summary>
internal sealed class ReceiptArchivePage : UserControl
{
    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "거래처·메모 찾기" };
    private readonly DataGridView _grid = UiHelpers.Grid("ReceiptArchive");
    private readonly PictureBox _preview = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };

    internal DataGridView GridForTest => _grid;
    internal void AddFilesForTest(params string[] paths) => AddFiles(paths);

    public ReceiptArchivePage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🧾 영수증 보관함",
            "매입 사진·영수증 원본을 모아 둡니다. 인식이 끝나도 원본은 지워지지 않습니다. 더블클릭하면 파일을 엽니다."));
        var add = UiHelpers.ToolbarPrimaryButton("+ 영수증 넣기");
        add.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { Multiselect = true, Filter = "사진·PDF|*.jpg;*.jpeg;*.png;*.pdf" };
            if (dlg.ShowDialog(this) == DialogResult.OK) AddFiles(dlg.FileNames);
        };
        var crop = UiHelpers.ToolbarButton("✂ 배경 잘라내기");
        crop.Click += (_, _) => Crop();
        var enhance = UiHelpers.ToolbarButton("선명하게");
        enhance.Click += (_, _) => Enhance();
        var pdf = UiHelpers.ToolbarButton("PDF로 보관");
        pdf.Click += (_, _) => SavePdf();
        var delete = UiHelpers.ToolbarButton("기록 지우기");
        delete.Click += (_, _) => Delete();
        bar.Controls.AddRange(new Control[] { _search, add, crop, enhance, pdf, delete });
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_period, 0, 1);

        foreach (var (k, t) in new[] { ("At", "받은 시각"), ("Source", "출처"), ("Partner", "거래처"), ("Amount", "금액"), ("Linked", "거래"), ("Name", "원래 이름"), ("Memo", "메모") })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "Amount");
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.SelectionChanged += (_, _) => ShowPreview();
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current is { } r) Open(r.FilePath); };
        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 720 };
        split.Panel1.Controls.Add(_grid);
        _grid.Dock = DockStyle.Fill;
        split.Panel2.Controls.Add(_preview);
        layout.Controls.Add(split, 0, 2);
        layout.Controls.Add(_summary, 0, 3);
        _period.Changed += LoadRows;
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadRows(); } };
        Disposed += (_, _) => _preview.Image?.Dispose();
        LoadRows();
    }

    private ReceiptFile? Current => _grid.CurrentRow?.Tag as ReceiptFile;

    internal void LoadRows()
    {
        var rows = _db.GetReceiptFiles(_period.From, _period.To, _search.Text.Trim());
        _grid.Rows.Clear();
        foreach (var r in rows)
        {
            int i = _grid.Rows.Add(r.ReceivedAt.ToString("yyyy-MM-dd HH:mm"), r.Source, r.PartnerName, r.Amount == 0 ? "" : UiHelpers.Money(r.Amount),
                r.TransactionId > 0 ? "✔" : "", r.OriginalName, r.Memo);
            _grid.Rows[i].Tag = r;
            if (!File.Exists(r.FilePath)) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.DangerDark;
        }
        var missing = rows.Count(r => !File.Exists(r.FilePath));
        _summary.Text = $"영수증 {rows.Count:#,0}장 · 거래에 이은 것 {rows.Count(r => r.TransactionId > 0):#,0}장"
                        + (missing > 0 ? $"   · 파일이 없는 기록 {missing}건(빨간 줄)" : "");
        ShowPreview();
    }

    private void ShowPreview()
    {
        var old = _preview.Image;
        _preview.Image = Current is { } r && File.Exists(r.FilePath) && !r.FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? UiHelpers.LoadPreviewImage(r.FilePath, 1600) : null;
        old?.Dispose();
    }

    private void AddFiles(string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                var stored = ReceiptArchiveService.Archive(path);
                _db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "직접 넣음", "", 0m, stored, Path.GetFileName(path), 0, ""));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MessageBox.Show(this, $"{Path.GetFileName(path)}을(를) 넣지 못했습니다: {ex.Message}", "영수증 넣기"); }
        }
        LoadRows();
    }

    private void Crop()
    {
        if (Current is not { } r || !File.Exists(r.FilePath) || r.FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        _preview.Image?.Dispose();
        _preview.Image = null;
        using (var dlg = new ReceiptCropDialog(r.FilePath)) dlg.ShowDialog(this);
        ShowPreview();
    }

    /// <summary>글씨를 또렷하게 한 사본을 새 영수증으로 넣는다 — 원본은 그대로 둔다.</summary>
    private void Enhance()
    {
        if (Current is not { } r || !File.Exists(r.FilePath) || r.FilePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return;
        using var src = new Bitmap(r.FilePath);
        using var better = ReceiptEnhance.Enhance(src);
        using var ms = new MemoryStream();
        better.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        var stored = ReceiptArchiveService.SaveBytes(ms.ToArray(), ".jpg");
        _db.SaveReceiptFile(r with { Id = 0, ReceivedAt = DateTime.Now, FilePath = stored, Memo = (r.Memo + " 선명하게 한 사본").Trim() });
        LoadRows();
    }

    private void SavePdf()
    {
        if (Current is not { } r || !File.Exists(r.FilePath)) return;
        var pdf = ReceiptPdf.Save(r.FilePath, r.PartnerName.Length > 0 ? r.PartnerName : "거래처 없음", r.ReceivedAt.Date, r.Amount);
        MessageBox.Show(this, pdf is null ? "PDF로 남기지 못했습니다." : "PDF로 남겼습니다.\n" + pdf, "PDF로 보관");
    }

    private void Delete()
    {
        if (Current is not { } r) return;
        if (MessageBox.Show(this, "이 영수증 기록을 지울까요? 보관 폴더의 파일은 남습니다.", "기록 지우기", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.DeleteReceiptFile(r.Id);
        LoadRows();
    }

    private void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
        { MessageBox.Show(this, path, "열기"); }
    }
}
