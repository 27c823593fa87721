/*
 * Saves a reason document as a PDF in a year-month folder and records it in the database with the
 * file's SHA-256 hash. SaveWithImage stamps the data with the current time, renders it, writes a
 * temporary JPEG, converts that into the PDF via ReceiptPdf, deletes the JPEG, hashes the PDF and
 * stores the row through SaveReasonDoc. It returns the record together with the bitmap, which the
 * caller must dispose; Save does that immediately. Verify later recomputes the hash to detect a
 * changed or missing file.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace JalvaTec;

/// <summary>
/// Id is the value returned by SaveReasonDoc.
/// </summary>
internal sealed record TaxInvoiceDocRecord(long Id, long InvoiceId, string Kind, string Path, string Sha256, DateTime CreatedAt);

internal static class ReasonDocStore
{
    /// <summary>
    /// When set, this replaces the default root under the ledger directory.
    /// </summary>
    internal static string? RootOverride;

    public static string Root => RootOverride
        ?? Path.Combine(AppPaths.LedgerDir, "세금계산서", "사유서");

    /// <summary>계산서 작성일의 연-월 폴더.</summary>
    public static string FolderFor(ReasonDocData d, string root = null) =>
        Path.Combine(root ?? Root, d.AttachTo.IssueDate.ToString("yyyy-MM", CultureInfo.InvariantCulture));

    /// <summary>
    /// Characters not allowed in file names are replaced by SafeName.
    /// </summary>
    public static string FileNameFor(ReasonDocData d) => SafeName(d.DocNo + "_" + ReasonDocKinds.Get(d.Kind).FileTag) + ".pdf";

    /// <summary>PDF를 쓰고 DB에 남긴다 — 그린 페이지 이미지를 미리보기용으로 함께 돌려준다.</summary>
    public static (TaxInvoiceDocRecord Record, Bitmap Image) SaveWithImage(AppDb db, ReasonDocData d, string root = null)
    {
        // Stamp runs with the current time before Render, so whatever it sets on d is in place
        // when the page is drawn.
        d.Stamp(DateTime.Now);
        var image = ReasonDocRenderer.Render(d);
        try
        {
            var folder = FolderFor(d, root);
            Directory.CreateDirectory(folder);
            // Unique picks a free name, so an existing PDF is never overwritten.
            var path = Unique(Path.Combine(folder, FileNameFor(d)));
            // A random GUID in the temp JPEG name keeps concurrent saves from colliding.
            var jpg = Path.Combine(Path.GetTempPath(), $"bjb_reasondoc_{Guid.NewGuid():N}.jpg");
            try { SaveJpeg(image, jpg, 92); ReceiptPdf.WriteImagePdf(jpg, path); }
            finally { try { File.Delete(jpg); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

            // The hash is taken from the PDF bytes actually written to disk.
            var sha = Sha256Of(path);
            var kind = ReasonDocKinds.Get(d.Kind).Code;

            return (new TaxInvoiceDocRecord(db.SaveReasonDoc(d.AttachTo.Id, kind, path, sha, d.CreatedAt),
                d.AttachTo.Id, kind, path, sha, d.CreatedAt), image);
        }
        catch
        {
            // On any failure the bitmap is released because the caller will never receive it; the
            // bare throw rethrows the original exception.
            image.Dispose();
            throw;
        }
    }

    /// <summary>이미지가 필요 없을 때 — 저장한 뒤 바로 해제한다.</summary>
    public static TaxInvoiceDocRecord Save(AppDb db, ReasonDocData d, string root = null)
    {
        var (record, image) = SaveWithImage(db, d, root);
        image.Dispose();
        return record;
    }

    public static string Sha256Of(string path)
    {
        using var stream = File.OpenRead(path);
        // Produces 64 lowercase hex characters; Verify compares them ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>보관된 파일이 바뀌었는지 확인한다.</summary>
    public static bool Verify(TaxInvoiceDocRecord r) => File.Exists(r.Path)
        && string.Equals(Sha256Of(r.Path), r.Sha256, StringComparison.OrdinalIgnoreCase);

    private static void SaveJpeg(Bitmap image, string path, long quality)
    {
        // Looks up the JPEG encoder so the quality can be set; without one, the image is saved
        // with default settings.
        var jpeg = ImageCodecInfo.GetImageEncoders().FirstOrDefault(c => c.FormatID == ImageFormat.Jpeg.Guid);
        if (jpeg is null) { image.Save(path, ImageFormat.Jpeg); return; }
        using var p = new EncoderParameters(1);
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, quality);
        image.Save(path, jpeg, p);
    }

    private static string SafeName(string name)
    {
        // Invalid characters become '_', and a name left empty after trimming falls back to a
        // fixed default.
        var safe = new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        return safe.Length == 0 ? "사유서" : safe;
    }

    private static string Unique(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Tries name(2) through name(999), e.g. a.pdf becomes a(2).pdf; if all of those exist, a
        // GUID suffix is used.
        for (int i = 2; i < 1000; i++)
        {
            var candidate = Path.Combine(dir, $"{stem}({i}){ext}");
            if (!File.Exists(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem}({Guid.NewGuid():N}){ext}");
    }
}
