/*
 * Turns a chosen file path into image paths. Images pass through unchanged. PDFs are size- and
 * header-checked, limited to 1–100 pages, and the chosen pages are rendered to JPEG files in a
 * "PC문서" folder under the receipt directory. Each rendered file is named from a hash of the PDF
 * bytes plus a 1-based page number, and a copy of the PDF is kept beside it under the same hash,
 * so OriginalOf can map an image back to its PDF and page. Multi-page PDFs open a dialog that
 * previews one page at a time.
 */
using System.Drawing;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Windows.Forms;
using PDFKit = PDFtoImage.Conversion;
using PDFtoImage;
using SkiaSharp;

namespace JalvaTec;

internal static class PcScanDocument
{
    /// <summary>
    /// File-dialog filter: the first entry offers PDFs and images together, followed by PDF-only
    /// and image-only entries.
    /// </summary>
    internal const string Filter =
        "PDF·사진 파일|*.pdf;*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff|" +
        "PDF 파일|*.pdf|사진 파일|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tif;*.tiff";

    internal static byte[] ReadPdf(string path)
    {
        // The length is checked before reading, so a file over 20 MiB (20,971,520 bytes) is
        // rejected without being loaded.
        if (new FileInfo(path).Length > 20 * 1048576L)
            throw new InvalidOperationException("PDF는 20MB 이하로 나누어 주세요.");
        var data = File.ReadAllBytes(path);
        // Only the five-byte "%PDF-" header is checked; any file shorter than five bytes also
        // fails.
        if (data.Length < 5 || !data.AsSpan(0, 5).SequenceEqual("%PDF-"u8))
            throw new InvalidOperationException("올바른 PDF 파일이 아닙니다.");
        return data;
    }

    internal static int PageCount(byte[] pdf)
    {
        using var stream = new MemoryStream(pdf);
        var count = PDFKit.GetPageCount(stream);
        // RenderPage calls this for its bounds check, so the 1–100 page limit applies to every
        // render.
        if (count is < 1 or > 100)
            throw new InvalidOperationException("PDF는 1~100쪽까지 열 수 있습니다. 큰 문서는 나누어 주세요.");
        return count;
    }

    internal static string RenderPage(byte[] pdf, int page)
    {
        // page is zero-based.
        if (page < 0 || page >= PageCount(pdf)) throw new ArgumentOutOfRangeException(nameof(page));
        using (var pageStream = new MemoryStream(pdf))
        {
            var size = PDFKit.GetPageSize(pageStream, page);
            if (!float.IsFinite(size.Width) || !float.IsFinite(size.Height) ||
                size.Width <= 0 || size.Height <= 0)
                throw new InvalidOperationException("PDF의 종이 크기를 읽지 못했습니다.");
            const int targetLongerEdgePx = 2200;
            // Scales the longer edge to 2200 px. For example, a 595×842 point page gives a scale
            // of about 2.613, so the width is (int)1554.7 = 1554 and the height is 2200.
            // Math.Max(1, …) keeps a very thin page from getting a zero size.
            var scale = targetLongerEdgePx / Math.Max(size.Width, size.Height);
            using var renderStream = new MemoryStream(pdf);
            using var bitmap = PDFKit.ToImage(renderStream, page, options: new RenderOptions(
                Dpi: 300,
                Width: Math.Max(1, (int)(size.Width * scale)),
                Height: Math.Max(1, (int)(size.Height * scale)),
                AntiAliasing: PdfAntiAliasing.All));
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 92);
            var dir = Path.Combine(AppPaths.ReceiptDir, "PC문서");
            Directory.CreateDirectory(dir);
            // The stem is the first 24 hex characters of the SHA-256 hash, so identical PDF bytes
            // always map to the same names. Page index 0 becomes "…_001.jpg".
            var stem = Convert.ToHexString(SHA256.HashData(pdf))[..24];
            var output = Path.Combine(dir, $"{stem}_{page + 1:D3}.jpg");
            var original = Path.Combine(dir, stem + ".pdf");
            // The PDF copy is written only once. It goes to a randomly named temp file and is then
            // moved, so a partial write never appears under the final name. The finally block
            // removes any temp file left behind.
            if (!File.Exists(original))
            {
                var tempOriginal = original + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    File.WriteAllBytes(tempOriginal, pdf);
                    File.Move(tempOriginal, original, true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // Only IO and access errors are wrapped with the folder hint; other exceptions
                    // pass through unchanged.
                    throw new IOException("원본 PDF를 보관하지 못했습니다(보관 폴더를 확인하세요): " + ex.Message, ex);
                }
                finally { if (File.Exists(tempOriginal)) File.Delete(tempOriginal); }
            }
            // An existing JPEG for this page is reused, and the freshly encoded data is then not
            // written.
            if (!File.Exists(output))
            {
                var temp = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var file = File.Create(temp)) data.SaveTo(file);
                    File.Move(temp, output, true);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); }
            }
            return output;
        }
    }

    /// <summary>
    /// Matches names produced by RenderPage: 24 hex characters, an underscore, a three-digit page
    /// number and ".jpg", ignoring case.
    /// </summary>
    private static readonly Regex RenderedName = new("^([0-9A-F]{24})_(\\d{3})\\.jpg$", RegexOptions.IgnoreCase);

    /// <summary>PC 문서가 렌더링된 사진이면 원본 PDF와 쪽 번호(1~100)를 반환합니다.</summary>
    internal static (string pdf, int page)? OriginalOf(string? image)
    {
        if (string.IsNullOrEmpty(image)) return null;
        var name = Path.GetFileName(image);
        var match = RenderedName.Match(name);
        // Returns null unless the name matches and the parent folder is named "PC문서". It also
        // returns null if the hashed PDF no longer exists beside the image.
        if (!match.Success || !string.Equals(Path.GetFileName(Path.GetDirectoryName(image)),
                "PC문서", StringComparison.OrdinalIgnoreCase)) return null;
        var pdf = Path.Combine(Path.GetDirectoryName(image)!, match.Groups[1].Value + ".pdf");
        return File.Exists(pdf) ? (pdf, int.Parse(match.Groups[2].Value)) : null;
    }

    /// <summary>
    /// Returns the first prepared path, or null when the dialog is cancelled.
    /// </summary>
    internal static async Task<string?> PrepareAsync(IWin32Window owner, string path) =>
        (await PrepareCoreAsync(owner, path, false))?.FirstOrDefault();

    /// <summary>PDF를 모두 사진으로 변환한 파일 경로를 쪽마다 반환합니다.</summary>
    internal static Task<List<string>?> PrepareManyAsync(IWin32Window owner, string path) =>
        PrepareCoreAsync(owner, path, true);

    /// <summary>
    /// allowAll renders a one-page PDF without the dialog and shows the all-pages button. Without
    /// it, even a one-page PDF shows the dialog.
    /// </summary>
    private static async Task<List<string>?> PrepareCoreAsync(IWin32Window owner, string path, bool allowAll)
    {
        if (!Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            return [path];
        // Reading and counting run off the UI thread, and their exceptions reach the caller.
        var pdf = await Task.Run(() => ReadPdf(path));
        var count = await Task.Run(() => PageCount(pdf));
        if (allowAll && count == 1)
            return [await Task.Run(() => RenderPage(pdf, 0))];
        bool readAll = false;
        using var dialog = new FitDialogForm
        {
            Text = "PDF에서 읽을 쪽 선택",
            ClientSize = new Size(740, 680),
            StartPosition = FormStartPosition.CenterParent,
            Font = UiHelpers.BaseFont,
            BackColor = Color.White
        };
        // Counts preview requests. Each ShowAsync keeps its own version and drops its result if a
        // newer request started or the dialog closed.
        int revision = 0;
        var preview = new ZoomPictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(232, 236, 241)
        };
        var page = new NumericUpDown { Minimum = 1, Maximum = count, Value = 1, Width = 70 };
        var read = UiHelpers.OutlineButton("이 쪽 불러오기");
        string? selected = null;
        var readAllButton = UiHelpers.SoftButton($"📑 모든 쪽({count}쪽) 불러오기");
        readAllButton.Visible = allowAll;
        readAllButton.Click += (_, _) => { readAll = true; dialog.DialogResult = DialogResult.OK; };
        async Task ShowAsync()
        {
            // Clearing selected and disabling read while rendering stops Enter from accepting a
            // stale page.
            var version = ++revision; selected = null;
            var index = (int)page.Value - 1;
            read.Enabled = false;
            try
            {
                var render = await Task.Run(() => RenderPage(pdf, index));
                if (dialog.IsDisposed || version != revision) return;
                // The decoded image is copied into a new Bitmap and the file image is disposed, so
                // the JPEG file is not kept open. The previous preview is disposed only after it
                // has been replaced.
                using var image = Image.FromFile(render);
                var old = preview.Image;
                preview.Image = new Bitmap(image);
                old?.Dispose();
                selected = render; read.Enabled = true;
            }
            catch (Exception)
            {
                // Any render failure shows the message, but only for the current request while the
                // dialog is open.
                if (!dialog.IsDisposed && version == revision)
                    MessageBox.Show(dialog, "PDF를 열지 못했습니다. 암호를 해제한 정상 PDF인지 확인해 주세요.", "PDF 확인");
            }
        }
        // Both a page change and the first showing of the dialog trigger a preview render.
        page.ValueChanged += async (_, _) => await ShowAsync();
        dialog.Shown += async (_, _) => await ShowAsync();
        // Closes only once a page has rendered and been selected.
        read.Click += (_, _) => { if (selected != null) dialog.DialogResult = DialogResult.OK; };
        dialog.AcceptButton = read;
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        dialog.CancelButton = cancel;
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
        tools.Controls.AddRange(
        [
            new Label { Text = $"총 {count}쪽 · 읽을 쪽", AutoSize = true, Padding = new Padding(0, 6, 0, 0) },
            page, read, readAllButton, cancel
        ]);
        var note = new Label
        {
            Dock = DockStyle.Bottom,
            Height = 58,
            Padding = new Padding(12),
            Text = "한 번에 한 쪽씩 확인하여 불러옵니다. 다른 쪽도 같은 파일에서 선택해 주세요.\n" +
                   "매입에서 이어지는 명세서는 [다른 건 합치기]로 합칠 수 있습니다."
        };
        dialog.Controls.Add(preview);
        dialog.Controls.Add(note);
        dialog.Controls.Add(tools);
        try
        {
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
            // Renders pages 1 through count one after another on a background thread. Existing
            // JPEGs are reused.
            if (readAll) return await Task.Run(() => Enumerable.Range(0, count).Select(i => RenderPage(pdf, i)).ToList());
            return selected == null ? null : [selected];
        }
        finally
        {
            // Bumping revision makes any render still running discard its result. The preview
            // image is disposed whether the dialog returns a result or throws.
            revision++;
            preview.Image?.Dispose(); preview.Image = null;
        }
    }
}
