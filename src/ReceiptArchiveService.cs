/*
 * Stores receipt files in AppPaths.ReceiptDir, either by copying a source file or by writing
 * bytes, and maps a stored name back to its full path. Named saves strip forbidden characters, cap
 * the length and add " (n)" until a new file can be created. Unnamed saves use a millisecond
 * timestamp and add "_n" while the name is taken.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;

namespace JalvaTec;

// 이미지 영수증 원본 보관.
// 인식용 임시 파일과 보관 원본을 분리 — 인식이 끝나도 이미지는 휴지통처럼 지워지지 않는다.
static class ReceiptArchiveService
{
    // 입고 거래에 붙이는 영수증 캡처 표시 이름 — 저장 시각을 앞에 두어 탐색기에서 시간순 정렬.
    //   예: 2026-05-22 14 12-거래처.jpg   (파일명 금지문자는 제거, ':' 는 윈도 경로 제약상 ' ')
    internal static string CaptureName(DateTime when, string company = null)
    {
        string co = System.Text.RegularExpressions.Regex.Replace(company ?? "", @"[\\/:*?""<>|\p{C}]", "")
            .Trim(' ', '.');
        // Trim again after cutting so the truncated name does not end in a space or dot.
        if (co.Length > 80) co = co.Substring(0, 80).TrimEnd(' ', '.');
        return when.ToString("yyyy-MM-dd HH mm", System.Globalization.CultureInfo.InvariantCulture)
               + (co.Length > 0 ? "-" + co : "");
    }

    internal static string SaveNamedBytes(byte[] data, string ext, string name)
    {
        return SaveNamedBytesInDirectory(AppPaths.ReceiptDir, data, ext, name);
    }

    internal static string SaveNamedBytesInDirectory(string directory, byte[] data, string ext, string name)
    {
        if (ext != ".jpg" && ext != ".pdf" && ext != ".png")
            throw new ArgumentException("보관 형식 오류", nameof(ext));
        string safe = System.Text.RegularExpressions.Regex.Replace(name, @"[\\/:*?""<>|\p{C}]", "")
            .Trim(' ', '.');
        // A name made only of forbidden characters falls back to a timestamp with no company part.
        if (safe.Length == 0) safe = CaptureName(DateTime.Now);
        if (safe.Length > 160) safe = safe.Substring(0, 160).TrimEnd(' ', '.');
        Directory.CreateDirectory(directory);
        for (int n = 1; ; n++)
        {
            string p = Path.Combine(directory, safe + (n == 1 ? "" : $" ({n})") + ext);
            FileStream fs;
            // CreateNew fails if the file exists, so an existing "a.jpg" moves on to "a (2).jpg".
            // IO errors on a path that does not exist are rethrown.
            try { fs = new FileStream(p, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (IOException) when (File.Exists(p)) { continue; }
            using (fs) fs.Write(data);
            return p;
        }
    }

    public static string Archive(string sourcePath)
    {
        var ext = Path.GetExtension(sourcePath);
        if (string.IsNullOrEmpty(ext)) ext = ".jpg";
        var dest = UniquePath(ext);
        // File.Copy throws instead of overwriting if the chosen path has been taken since the
        // check.
        File.Copy(sourcePath, dest, overwrite: false);
        return dest;
    }

    public static string SaveBytes(byte[] data, string ext)
    {
        // An extension without a leading dot, such as "png", becomes ".jpg".
        if (string.IsNullOrEmpty(ext) || !ext.StartsWith('.')) ext = ".jpg";
        var dest = UniquePath(ext);
        File.WriteAllBytes(dest, data);
        return dest;
    }

    public static string? ResolvePath(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName)) return null;
        // GetFileName drops any directory part, so only names directly inside ReceiptDir resolve.
        var p = Path.Combine(AppPaths.ReceiptDir, Path.GetFileName(fileName));
        return File.Exists(p) ? p : null;
    }

    private static string UniquePath(string ext)
    {
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", System.Globalization.CultureInfo.InvariantCulture);
        var dest = Path.Combine(AppPaths.ReceiptDir, stamp + ext);
        int n = 1;
        // If "20260522_141200_123.jpg" exists, "20260522_141200_123_1.jpg" is tried next.
        while (File.Exists(dest))
            dest = Path.Combine(AppPaths.ReceiptDir, $"{stamp}_{n++}{ext}");
        return dest;
    }
}
