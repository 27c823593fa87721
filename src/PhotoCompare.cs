/*
 * Enhances every receipt photo in one folder and, with --ai, scans both the original and the
 * enhanced copy to compare how well each reads. Photos picks the inputs, and Run writes each
 * enhanced JPEG into a _보정 subfolder. In AI mode Run also stores both scan results as JSON and
 * judges whether enhancement made the reading better, worse or the same. One CSV row per photo is
 * collected in memory and written once after the loop.
 */
namespace JalvaTec;
internal static class PhotoCompare
{
    /// <summary>
    /// Extensions are compared after ToLowerInvariant, so ".JPG" and ".Png" match too.
    /// </summary>
    static readonly string[] Exts = [".jpg", ".jpeg", ".png"];
    /// <summary>
    /// Only the top folder is listed, names starting with '_' are dropped, and the case-insensitive
    /// ordinal sort keeps the processing order stable between runs.
    /// </summary>
    public static List<string> Photos(string dir) => Directory.EnumerateFiles(dir)
        .Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
        .Where(f => !Path.GetFileName(f).StartsWith('_')).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
    /// <summary>
    /// A line with Amount 0 falls back to Quantity × UnitPrice, e.g. 3 × 1,500 = 4,500. A nonzero
    /// Amount is used as read, even when it disagrees with the product.
    /// </summary>
    internal static decimal ItemsTotal(GeminiScanResult r) => r.Items.Sum(i => i.Amount != 0 ? i.Amount : i.Quantity * i.UnitPrice);
    public static int Run(string[] args)
    {
        // args[0] is the mode switch itself, so the folder is args[1]; exit code 2 means bad
        // usage.
        if (args.Length < 2 || !Directory.Exists(args[1]))
        {
            Console.WriteLine("사용법: JalvaTec.exe --photo-compare <사진 폴더> [--ai]");
            return 2;
        }
        var dir = Path.GetFullPath(args[1]);
        var ai = args.Contains("--ai");
        var outDir = Path.Combine(dir, "_보정"); Directory.CreateDirectory(outDir);
        var photos = Photos(dir);
        Console.WriteLine($"사진 {photos.Count}장 — 보정본 만들기{(ai ? " + AI로 원본·보정본 각 1번 읽기(" + photos.Count * 2 + "번)" : "(AI 호출 없음)")}");
        var rows = new List<string> { "파일,업체,보정ms,원본품목,보정품목,원본합계,보정합계,인쇄합계,원본합계일치,보정합계일치,원본이력번호,보정이력번호,판정" };
        // The database is opened only in AI mode, and the db! uses below are reached only when ai
        // is true.
        var db = ai ? new AppDb(AppPaths.DatabasePath) : null;
        foreach (var p in photos)
        {
            // The timing covers loading, enhancing and saving the image, not the AI scans.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var corrected = Path.Combine(outDir, Path.GetFileNameWithoutExtension(p) + "_보정.jpg");
            using (var src = new Bitmap(p))
            using (var shot = JalvaTec.ReceiptEnhance.Enhance(src))
                shot.Save(corrected, System.Drawing.Imaging.ImageFormat.Jpeg);
            sw.Stop();
            // Without AI the row keeps all thirteen columns, leaving the scan fields empty and
            // giving the verdict 보정만.
            if (!ai) { rows.Add($"\"{Path.GetFileName(p)}\",,{sw.ElapsedMilliseconds},,,,,,,,,,보정만"); continue; }
            // Both scans block in turn, original first, so each photo costs two sequential AI
            // calls.
            var raw = AiVisionService.ScanAsync(db!, p, AiScanPurpose.PurchaseReceipt).GetAwaiter().GetResult();
            var fix = AiVisionService.ScanAsync(db!, corrected, AiScanPurpose.PurchaseReceipt).GetAwaiter().GetResult();
            File.WriteAllText(Path.Combine(outDir, Path.GetFileNameWithoutExtension(p) + "_원본결과.json"),
                System.Text.Json.JsonSerializer.Serialize(raw), System.Text.Encoding.UTF8);
            File.WriteAllText(Path.Combine(outDir, Path.GetFileNameWithoutExtension(p) + "_보정결과.json"),
                System.Text.Json.JsonSerializer.Serialize(fix), System.Text.Encoding.UTF8);
            var printed = raw.GrandTotal > 0 ? raw.GrandTotal : fix.GrandTotal; // 인쇄된 합계(판독 성능 비교 기준)
            // A scan passes if its item sum is within tolerance of the printed total, or of its
            // own supply total when that is positive.
            bool Match(GeminiScanResult r) => (printed > 0 && Math.Abs(ItemsTotal(r) - printed) <= ScanChecks.Tolerance(printed))
                || (r.SupplyTotal > 0 && Math.Abs(ItemsTotal(r) - r.SupplyTotal) <= ScanChecks.Tolerance(r.SupplyTotal));
            static int Traces(GeminiScanResult r) => r.Items.Count(y => y.TraceNo.Trim().Length > 0);
            var rawOk = Match(raw); var fixOk = Match(fix);
            // Worse is tested before better in the verdict, so fewer items or trace numbers mark a
            // photo worse even when its total now matches.
            var worse = (rawOk && !fixOk) || fix.Items.Count < raw.Items.Count || Traces(fix) < Traces(raw);
            var better = !rawOk && fixOk;
            rows.Add(string.Join(",", new object[] { "\"" + Path.GetFileName(p) + "\"", "\"" + raw.PartnerName + "\"",
                sw.ElapsedMilliseconds, raw.Items.Count, fix.Items.Count, ItemsTotal(raw), ItemsTotal(fix), printed,
                rawOk ? "예" : "아니오", fixOk ? "예" : "아니오", Traces(raw), Traces(fix),
                worse ? "나빠짐" : better ? "좋아짐" : "같음" }));
            Console.WriteLine($"{Path.GetFileName(p)}: {(worse ? "나빠짐" : better ? "좋아짐" : "같음")}");
        }
        // UTF8Encoding(true) writes a byte-order mark ahead of the Korean header row.
        File.WriteAllLines(Path.Combine(outDir, "비교표.csv"), rows, new System.Text.UTF8Encoding(true));
        Console.WriteLine("비교표: " + Path.Combine(outDir, "비교표.csv"));
        return 0;
    }
}
