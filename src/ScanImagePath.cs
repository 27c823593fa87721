/*
 * Finds the image file behind a stored scan path when the original absolute path no longer exists,
 * for example after the ledger moved or the file was opened from another PC. It also loads a
 * preview with size fallbacks and builds user-facing notices. The search tries the stored path
 * first, then the local receipt folder, then a receipts folder under the ledger folder, the local
 * folder and the database file's folder, in that order. Every probe swallows IO errors, and a miss
 * anywhere returns null.
 */
using System.Drawing;

namespace JalvaTec
{
    // 주문수신함·스캔 사진을 「장부 사진 폴더」 기준으로 찾아 미리보기한다.
    // 찾는 순서: 원래 경로 → receipts 아래 상대 경로 → 파일 이름 → PC문서 → 붙여넣기.
    internal static class ScanImagePath
    {
        public const string DefaultViewerText = "왼쪽 목록에서 스캔 건을 선택하면 사진이 여기에 보입니다";

        public static string Resolve(AutoScanItem item, AppDb? db = null) => Resolve(item?.ImagePath, db);

        /// <summary>
        /// Returns null despite the string return type when the input is blank, has no file-name
        /// part, or no candidate exists. A null item reaches here as a null path.
        /// </summary>
        public static string Resolve(string? storedPath, AppDb? db = null)
        {
            if (string.IsNullOrWhiteSpace(storedPath)) return null;
            var raw = storedPath.Trim();
            // A path that still exists is returned as stored, without checking which root it lives
            // under.
            if (File.Exists(raw)) return raw;

            var fileName = SafeFileName(raw);
            if (fileName.Length == 0) return null;
            var rel = ExtractRelativeUnderReceipts(raw);

            // 1) 로컬 기본 사진 폴더
            string? localReceipt = null;
            try { localReceipt = AppPaths.ReceiptDir; } catch { /* 홈 폴더를 못 쓰면 건너뜀 */ }
            if (!string.IsNullOrWhiteSpace(localReceipt))
            {
                var local = ProbeReceiptRoot(localReceipt, fileName, rel);
                if (local != null) return local;
            }

            // 2) 장부 폴더·로컬 폴더·DB 파일 옆 폴더의 receipts
            foreach (var root in EnumerateFallbackReceiptRoots(db, localReceipt))
            {
                var cand = ProbeReceiptRoot(root, fileName, rel);
                if (cand != null) return cand;
            }
            return null;
        }

        // 큰 한도로 못 읽으면 작은 한도로 다시 읽어, 큰 사진이 "사진 없음"으로 보이지 않게 한다.
        public static Image? LoadPreviewWithFallback(string path, int preferredMaxDim, int fallbackMaxDim = 3200,
            Func<string, int, Image?>? loaderForTest = null)
        {
            // The image is tried at the preferred size first. The smaller limit is retried only
            // when it really is smaller, so a failure at or below 3200 is not repeated.
            var load = loaderForTest ?? UiHelpers.LoadPreviewImage;
            var first = load(path, preferredMaxDim);
            if (first == null && preferredMaxDim > fallbackMaxDim)
                first = load(path, fallbackMaxDim);
            // The thumbnail loader is skipped whenever a test loader is injected, so tests see
            // only their own loader's results.
            if (first == null && loaderForTest == null)
                first = OrderInboxPage.LoadThumb(path); // 목록 썸네일과 같은 폴백
            return first;
        }

        public static string MissingNotice(string? storedPath)
        {
            var fn = SafeFileName(storedPath);
            return fn.Length > 0 ? $"사진 파일을 찾지 못했습니다 · 파일 이름 {fn}" : "사진 파일을 찾지 못했습니다";
        }

        public static string UnreadableNotice(string? storedPath)
        {
            var fn = SafeFileName(storedPath);
            return fn.Length > 0 ? $"사진 파일을 읽지 못했습니다 · 파일 이름 {fn}" : "사진 파일을 읽지 못했습니다";
        }

        private static string SafeFileName(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            // Both slash kinds count as separators, so "a/b\c.jpg" gives "c.jpg". A path ending in
            // a separator gives "", which callers treat as no name.
            var p = path.Trim().Replace('/', '\\');
            var i = p.LastIndexOf('\\');
            return i < 0 ? p : p[(i + 1)..];
        }

        // .../receipts/PC문서/a.jpg → PC문서/a.jpg
        private static string? ExtractRelativeUnderReceipts(string path)
        {
            var norm = path.Replace('/', '\\');
            var idx = norm.LastIndexOf("\\receipts\\", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var rel = norm[(idx + "\\receipts\\".Length)..].Trim('\\');
            // Only results with a subfolder are kept. "D:\x\receipts\PC문서\a.jpg" gives
            // "PC문서\a.jpg", while "D:\x\receipts\a.jpg" gives null because the bare file-name
            // probe already covers it. Anything containing ".." is rejected so the result cannot
            // climb out of the root.
            return rel.Contains('\\') && !rel.Contains("..", StringComparison.Ordinal) ? rel : null;
        }

        /// <summary>
        /// Inside one root, the relative path under receipts is tried first, then the bare file
        /// name, then the same name in the two fixed subfolders.
        /// </summary>
        private static string? ProbeReceiptRoot(string rootDir, string fileName, string? relativeUnderReceipts)
        {
            try
            {
                if (!Directory.Exists(rootDir)) return null;
                if (!string.IsNullOrWhiteSpace(relativeUnderReceipts))
                {
                    var bySlash = Path.Combine(rootDir, relativeUnderReceipts);
                    if (File.Exists(bySlash)) return bySlash;
                }
                var direct = Path.Combine(rootDir, fileName);
                if (File.Exists(direct)) return direct;
                foreach (var sub in new[] { "PC문서", "붙여넣기" })
                {
                    var cand = Path.Combine(rootDir, sub, fileName);
                    if (File.Exists(cand)) return cand;
                }
            }
            catch { /* 공유 폴더 끊김·권한 — 조용히 건너뜀 */ }
            return null;
        }

        // 장부 폴더 + 로컬 폴더 + DB 파일 옆 폴더
        private static IEnumerable<string> EnumerateFallbackReceiptRoots(AppDb? db, string? alreadyChecked)
        {
            // Roots are compared without regard to case, so one folder reached by two settings is
            // probed only once, and the already-checked local folder is left out.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(alreadyChecked)) seen.Add(alreadyChecked);
            var ordered = new List<string>();

            void Add(string? baseDir)
            {
                if (string.IsNullOrWhiteSpace(baseDir)) return;
                try
                {
                    var r = Path.Combine(baseDir.Trim(), "receipts");
                    if (seen.Add(r)) ordered.Add(r);
                }
                catch { /* 경로 문자 이상 */ }
            }

            try
            {
                var led = LanConfig.Current.LedgerDir; // ledger UNC 또는 로컬 장부 폴더
                Add(led);
            }
            catch { /* 설정 파일 문제 */ }
            try { Add(AppPaths.LocalDir); } catch { /* 로컬 폴더 */ }
            // Database paths starting with ":" are skipped because they name no folder on disk.
            if (db != null && !string.IsNullOrWhiteSpace(db.DatabaseFilePath) && !db.DatabaseFilePath.StartsWith(":", StringComparison.Ordinal))
            {
                try
                {
                    var dbDir = Path.GetDirectoryName(Path.GetFullPath(db.DatabaseFilePath));
                    Add(dbDir);
                }
                catch { /* :memory 등 */ }
            }
            // A finished list is returned rather than a lazy sequence, so all settings lookups and
            // their exceptions happen here, inside the try blocks, before any probing starts.
            return ordered;
        }
    }
}
