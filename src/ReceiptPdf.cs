/*
 * Files received statements into a per-partner year/month folder: non-image files are copied
 * unchanged, and images become one-page A4 PDFs. Save reuses a valid PDF lying beside an image,
 * and otherwise WriteImagePdf embeds JPEG bytes from ReadAsJpeg. Unique keeps each new file from
 * overwriting an existing one.
 */
using System.Globalization;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 받은 전자 거래명세표를 처음 저장할 때부터 업체·연도·월 폴더로 보관하고,
/// 이미지 파일도 PDF 파일로 하나씩 정리한다.
/// </summary>
static class ReceiptPdf
{
    /// <summary>
    /// A4 page size in PDF points; Margin is the empty border kept on each side.
    /// </summary>
    const double PageWidth = 595.28;
    const double PageHeight = 841.89;
    const double Margin = 18;

    public static string PartnerFolder(string partnerName, DateTime date)
    {
        var safePartner = SafeName(string.IsNullOrWhiteSpace(partnerName) ? "미지정" : partnerName.Trim());
        var folder = Path.Combine(AppPaths.ReceiptDir, "업체별", safePartner, date.ToString("yyyy"), date.ToString("MM"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string? Save(string sourcePath, string partnerName, DateTime date, decimal amount)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;
        try
        {
            var folder = PartnerFolder(partnerName, date);
            // The amount is formatted without decimals, so 12500.4 ends the name in _12500.
            var baseName = $"{date:yyyy-MM-dd}_{SafeName(partnerName)}_{amount:0}";
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (ext is not (".jpg" or ".png" or ".bmp" or ".gif" or ".tif" or ".jpeg" or ".tiff"))
            {
                var other = Unique(Path.Combine(folder, baseName + ext));
                File.Copy(sourcePath, other, false);
                return other;
            }
            var pdfPath = Unique(Path.Combine(folder, baseName + ".pdf"));

            // A PDF with the same path and stem as the image, such as scan.pdf beside scan.jpg, is
            // copied instead of re-rendering the image.
            var rendered = Path.ChangeExtension(sourcePath, ".pdf");
            if (!string.Equals(rendered, sourcePath, StringComparison.OrdinalIgnoreCase) && IsValidPdfFile(rendered))
            {
                File.Copy(rendered, pdfPath, false);
                return pdfPath;
            }
            WriteImagePdf(sourcePath, pdfPath);
            return pdfPath;
        }
        catch (Exception)
        {
            return null;
        }
    }

    static bool IsValidPdfFile(string path)
    {
        if (!File.Exists(path)) return false;
        try
        {
            Span<byte> head = stackalloc byte[5];
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // A file counts as a PDF only if it has at least 32 bytes and the %PDF- header;
            // FileShare.ReadWrite lets the check read a file that another process still has open.
            return fs.Length >= 32 && fs.Read(head) == 5 && head.SequenceEqual("%PDF-"u8);
        }
        catch (IOException)
        {
            return false;
        }
    }

    public static void WriteImagePdf(string imagePath, string pdfPath)
    {
        var (jpeg, width, height) = ReadAsJpeg(imagePath);
        var maxWidth = PageWidth - (Margin * 2);
        var maxHeight = PageHeight - (Margin * 2);
        // Fits the image inside the margins, keeping its aspect ratio, then centres it: 1000×2000
        // pixels gives scale min(559.28/1000, 805.89/2000) ≈ 0.403, a drawing of about 402.9×805.9
        // points at x ≈ 96.2, y = 18.
        var scale = Math.Min(maxWidth / width, maxHeight / height);
        var drawWidth = width * scale;
        var drawHeight = height * scale;
        var x = (PageWidth - drawWidth) / 2;
        var y = (PageHeight - drawHeight) / 2;
        // The cm matrix stretches the unit image square to the drawing size at x,y; q and Q keep
        // the change local.
        var content = Encoding.ASCII.GetBytes($"q\n{F(drawWidth)} 0 0 {F(drawHeight)} {F(x)} {F(y)} cm\n/Im0 Do\nQ\n");

        using var fs = new FileStream(pdfPath, FileMode.Create, FileAccess.Write);
        var offsets = new List<long>();
        void Write(string text) => WriteBytes(Encoding.ASCII.GetBytes(text));
        void WriteBytes(byte[] bytes) => fs.Write(bytes, 0, bytes.Length);
        // Offsets are recorded in call order rather than by number, so objects must be written
        // from 1 to 5 in sequence for the xref rows to line up.
        void Object(int number, Action body) { offsets.Add(fs.Position); body(); }

        Write("%PDF-1.4\n%âãÏÓ\n");
        Object(1, () => Write("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n"));
        Object(2, () => Write("2 0 obj\n<< /Type /Pages /Kids [3 0 R] /Count 1 >>\nendobj\n"));
        Object(3, () => Write($"3 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {F(PageWidth)} {F(PageHeight)}] " +
            "/Resources << /XObject << /Im0 5 0 R >> >> /Contents 4 0 R >>\nendobj\n"));
        Object(4, () => { Write($"4 0 obj\n<< /Length {content.Length} >>\nstream\n"); WriteBytes(content); Write("endstream\nendobj\n"); });
        Object(5, () =>
        {
            Write($"5 0 obj\n<< /Type /XObject /Subtype /Image /Width {width} /Height {height} " +
            $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            WriteBytes(jpeg);
            Write("\nendstream\nendobj\n");
        });
        var start = fs.Position;
        // Entry 0 is the required free entry, so with five objects both the table and /Size count
        // 6; startxref points to where xref begins.
        Write($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) Write($"{offset:D10} 00000 n \n");
        Write($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{start}\n%%EOF\n");
    }

    static (byte[] Jpeg, int Width, int Height) ReadAsJpeg(string imagePath)
    {
        using var image = Image.FromFile(imagePath);
        var width = image.Width;
        var height = image.Height;
        var ext = Path.GetExtension(imagePath).ToLowerInvariant();
        // JPEG files are embedded byte for byte; other formats are redrawn onto a white 24-bit
        // canvas, which turns transparent areas white, and are re-encoded as JPEG.
        if (ext is ".jpg" or ".jpeg") return (File.ReadAllBytes(imagePath), width, height);

        using var ms = new MemoryStream();
        using (var normalized = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format24bppRgb))
        {
            using (var graphics = Graphics.FromImage(normalized))
            {
                graphics.Clear(Color.White);
                graphics.DrawImage(image, 0, 0, width, height);
            }
            normalized.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        return (ms.ToArray(), width, height);
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot, as PDF syntax needs, with at most two
    /// decimals.
    /// </summary>
    static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    static string SafeName(string name)
    {
        // Replaces each invalid file name character with _, so A/B becomes A_B; a name left empty
        // falls back to 미지정.
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "미지정" : safe;
    }

    static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Tries stem(2) through stem(99), so a.pdf is followed by a(2).pdf, before falling back to
        // a GUID suffix.
        for (var i = 2; i < 100; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem}({Guid.NewGuid():N}){ext}");
    }
}
