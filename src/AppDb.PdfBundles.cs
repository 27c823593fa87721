/*
 * Keeps two kinds of records in the local SQLite store: per-employee monthly deduction items, and
 * PDF bundles, which group pages or cropped regions of one PDF into a single transaction.
 * GetPdfPages builds the page list from purchase autoscan items. RegisterPdfBundles checks
 * incoming bundles against bundles already finished and inserts them with the default status
 * '확인됨'. FinishPdfBundle or MarkPdfBundleMismatch then closes a bundle with a transaction id. Each
 * public method opens its own connection and creates the table if needed before querying.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Globalization;

namespace JalvaTec;

sealed partial class AppDb
{
    /// <summary>
    /// Replaces every deduction item for one month and employee. Rows with a blank name and a zero
    /// amount are dropped first. Each remaining row needs a name and a positive amount. If no rows
    /// remain, the ledger check is skipped and existing items are only deleted.
    /// </summary>
    public void SaveDeductionItems(string ym, long employeeId, IReadOnlyList<(string Name, decimal Amount)> items)
    {
        AppMode.EnsureWritable();
        var rows = items.Where(i => i.Name.Trim().Length > 0 || i.Amount != 0).ToList();
        if (rows.Any(i => i.Name.Trim().Length == 0))
            throw new ArgumentException("공제 항목 이름을 입력하세요.");
        if (rows.Any(i => i.Amount <= 0))
            throw new ArgumentException("공제 금액은 0보다 커야 합니다.");
        // Formats with thousands separators, e.g. 150000 becomes "150,000".
        static string M(decimal v) => v.ToString("#,##0", CultureInfo.InvariantCulture);
        if (rows.Count > 0)
        {
            // The items must add up exactly to the ledger deduction. For example, 100,000 + 50,000
            // against a deduction of 150,000 passes, while 100,000 + 40,000 throws.
            var payroll = GetPayrolls(ym).FirstOrDefault(p => p.EmployeeId == employeeId)
                ?? throw new InvalidOperationException("그 달 급여관리대장에 저장한 급여가 없습니다.");
            var total = rows.Sum(i => i.Amount);
            if (total != payroll.Deduction)
                throw new ArgumentException($"공제 항목 합 {M(total)}원이 급여관리대장 공제 {M(payroll.Deduction)}원과 다릅니다. 급여관리대장 금액에 맞춰 나눠 주세요.");
        }
        using var db = Open();
        EnsureDeductionItemSchema(db);
        // The delete and the inserts share one transaction, so a failure leaves the previous items
        // in place.
        using var tx = db.BeginTransaction();
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from payroll_deduction_items where year_month=@y and employee_id=@e";
            AddParam(del, "@y", ym);
            AddParam(del, "@e", employeeId);
            del.ExecuteNonQuery();
        }
        for (int i = 0; i < rows.Count; i++)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into payroll_deduction_items(year_month, employee_id, name, amount, sort) values(@y, @e, @n, @a, @s)";
            AddParam(cmd, "@y", ym);
            AddParam(cmd, "@e", employeeId);
            AddParam(cmd, "@n", rows[i].Name.Trim());
            AddParam(cmd, "@a", rows[i].Amount);
            // The sort column keeps the order of the filtered input list.
            AddParam(cmd, "@s", i);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    void EnsurePdfBundleSchema(SqliteConnection db)
    {
        // New rows start as '확인됨' with tx_id 0 and an empty split_path. The hash index serves the
        // filtered lookup in GetPdfBundles.
        ExecuteSchema(db, "create table if not exists pdf_bundles (\r\n    id integer primary key, pdf_hash text not null, pdf_path text not null, pdf_name text not null default '',\r\n    pages text not null, lead_scan_id integer not null, scan_ids text not null, status text not null default '확인됨',\r\n    tx_id integer not null default 0, split_path text not null default '', at text not null default (datetime('now','localtime')));\r\ncreate index if not exists ix_pdf_bundles_hash on pdf_bundles(pdf_hash);");
    }

    /// <summary>거래 분리 — PDF 한 파일 안의 여러 쪽을 영수증마다 한 거래로 나누는 기록. 전사 한 번을 거래마다 되풀이하지 않도록 PDF별로 저장합니다. scan_ids는 쉼표로 적은 autoscan 번호 목록.</summary>
    public List<PdfBundleRecord> GetPdfBundles(string pdfHash = "")
    {
        using var db = Open();
        EnsurePdfBundleSchema(db);
        using var cmd = db.CreateCommand();
        // An empty hash returns every bundle. Ordering by id lets FindPdfBundleByScan's
        // LastOrDefault pick the newest match.
        cmd.CommandText = "select id,pdf_hash,pdf_path,pdf_name,pages,lead_scan_id,scan_ids,status,tx_id,split_path from pdf_bundles where @h='' or pdf_hash=@h order by id";
        AddParam(cmd, "@h", pdfHash);
        using var reader = cmd.ExecuteReader();
        var result = new List<PdfBundleRecord>();
        while (reader.Read())
            result.Add(new PdfBundleRecord(reader.GetInt64(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetString(4), reader.GetInt64(5), reader.GetString(6).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(long.Parse).ToList(),
                reader.GetString(7), reader.GetInt64(8), reader.GetString(9)));
        return result;
    }

    /// <summary>방금 만들어진 autoscan 한 건이 어느 쪽 분해 묶음에 들어 있는지 찾습니다. 영역으로 나눈 항목의 결과도 그 쪽으로 합쳐야 하기 때문입니다.</summary>
    public PdfBundleRecord? FindPdfBundleByScan(long scanId) =>
        GetPdfBundles().LastOrDefault(b => b.Status != "취소" && b.ScanIds.Contains(scanId));

    /// <summary>PDF 한 파일을 거래마다 나눈 묶음을 기록합니다. 본문이 같은 원본에서 여러 거래가 나오므로 전사 한 번으로 모두 결정했고, 1-3쪽처럼 묶음 수가 쪽 수와 다를 수 있어 따로 둡니다.
    /// 한 번에 기록하는 묶음 집합에 추가 쪽과 영역 중심 유일성을 함께 검증해 중복 거래를 막습니다.</summary>
    public (int Added, List<string> Issues) RegisterPdfBundles(string pdfPath, string pdfName, IEnumerable<PdfBundleSummary> bundles)
    {
        AppMode.EnsureWritable();
        // Bundles are keyed by the PDF file name without its extension.
        var hash = Path.GetFileNameWithoutExtension(pdfPath);
        var existing = GetPdfBundles(hash);
        // 아직 분해하지 않은 묶음은 다시 나누기를 허용합니다.

        var done = existing.Where(b => b.Status is "저장완료" or "불일치").ToList();
        // Only '저장완료' and '불일치' bundles count as done here. Keys without a '-' are whole pages,
        // and PageOf maps any key back to its page number.
        var savedScans = done.SelectMany(b => b.ScanIds).ToHashSet();
        var savedKeys = done.SelectMany(b => b.Pages.Split(',')).ToHashSet();
        var savedWhole = savedKeys.Where(k => !k.Contains('-')).Select(PdfBundles.PageOf).ToHashSet();
        var savedAnyPage = savedKeys.Select(PdfBundles.PageOf).ToHashSet();

        var issues = new List<string>();
        var incoming = bundles.ToList();
        // Whole pages in this batch, used to reject regions of the same page in the same call.
        var wholeInBatch = incoming.SelectMany(b => b.Pages).Where(p => p.Region == 0).Select(p => p.Page).ToHashSet();
        // Cropped regions that belong to finished bundles. The page scan is skipped when nothing
        // is finished yet.
        var savedAreas = done.Count == 0 ? new List<PdfBundlePage>()
            : GetPdfPages(pdfPath).Where(p => p.Region > 0 && done.Any(d => d.ScanIds.Contains(p.ScanId))).ToList();
        // Grows as bundles are accepted, so later bundles in the same batch are checked against
        // earlier ones too.
        var areasSeen = savedAreas.Select(p => (p.Page, p.Key, p.Area)).ToList();
        int added = 0;
        using var db = Open();
        EnsurePdfBundleSchema(db);
        using var tx = db.BeginTransaction();
        // Unfinished '확인됨' bundles that share any scan or page key with the incoming set are
        // deleted inside the same transaction. Registering again therefore replaces an earlier
        // grouping instead of duplicating it.
        var newKeys = incoming.SelectMany(b => b.Pages.Select(p => p.Key)).ToHashSet();
        var newScans = incoming.SelectMany(b => b.Pages.Select(p => p.ScanId)).ToHashSet();
        foreach (var old in existing.Where(b => b.Status == "확인됨" &&
            (b.ScanIds.Any(newScans.Contains) || b.Pages.Split(',').Any(newKeys.Contains))))
        {
            using var d = db.CreateCommand(); d.Transaction = tx;
            d.CommandText = "delete from pdf_bundles where id=@id"; AddParam(d, "@id", old.Id); d.ExecuteNonQuery();
        }
        // Each bundle goes through four checks in order. The first failure records an issue and
        // skips the bundle; the other bundles still go through.
        foreach (var bundle in incoming)
        {
            if (bundle.Pages.Any(p => !p.Read))
            {
                issues.Add($"{bundle.PagesText}: 아직 안 읽은 쪽 — [AI스캔] 뒤 다시");
                continue;
            }
            if (bundle.Pages.Any(p => p.Status == "저장완료" || savedScans.Contains(p.ScanId) || savedKeys.Contains(p.Key)))
            {
                issues.Add($"{bundle.PagesText}: 이미 저장한 쪽 — 다시 등록하지 않음");
                continue;
            }
            // A whole page conflicts with any finished key on that page. A region conflicts with a
            // finished whole page or a whole page in this batch. For example, with whole page 3
            // saved, any region of page 3 is rejected.
            if (bundle.Pages.Any(p => p.Region == 0 ? savedAnyPage.Contains(p.Page) : savedWhole.Contains(p.Page) || wholeInBatch.Contains(p.Page)))
            {
                issues.Add($"{bundle.PagesText}: 같은 원본 쪽의 전체와 영역이 겹침 — 하나만 남기고 다시");
                continue;
            }
            // Regions on the same page with different keys whose areas overlap are treated as one
            // receipt cropped twice.
            if (bundle.Pages.Where(p => p.Region > 0).Any(p => areasSeen.Any(s => s.Page == p.Page && s.Key != p.Key && PdfBundles.Overlaps(s.Area, p.Area))))
            {
                issues.Add($"{bundle.PagesText}: 같은 쪽에서 자른 다른 영역과 자리가 겹침 — 한 영수증을 두 번 자른 것 같습니다");
                continue;
            }
            areasSeen.AddRange(bundle.Pages.Where(p => p.Region > 0).Select(p => (p.Page, p.Key, p.Area)));
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into pdf_bundles(pdf_hash,pdf_path,pdf_name,pages,lead_scan_id,scan_ids) values(@h,@p,@n,@pages,@lead,@ids)";
            AddParam(cmd, "@h", hash);
            AddParam(cmd, "@p", pdfPath);
            AddParam(cmd, "@n", pdfName);
            AddParam(cmd, "@pages", string.Join(",", bundle.Pages.Select(p => p.Key)));
            // The first page's scan becomes the lead scan. Status, tx_id and split_path take their
            // column defaults.
            AddParam(cmd, "@lead", bundle.Pages[0].ScanId);
            AddParam(cmd, "@ids", string.Join(",", bundle.Pages.Select(p => p.ScanId)));
            cmd.ExecuteNonQuery();
            added++;
        }
        // Bundles that fail a check are only reported; the accepted ones are committed together.
        tx.Commit();
        return (added, issues);
    }

    /// <summary>묶음 하나의 쪽들을 한 파일로 나누어 거래에 연결합니다. 나눈 파일을 만들지 못하면 보관 실패를 기록하고 경고를 돌려주며, 묶음은 그래도 저장완료로 표시합니다.</summary>
    public string FinishPdfBundle(PdfBundleRecord bundle, long txId, string partner, IReadOnlyList<PdfBundlePage> pages)
    {
        // output stays empty on failure, so split_path is stored as ''.
        string warning = "", output = "";
        try
        {
            var data = PdfBundles.SplitPdf(bundle.PdfPath, pages, out var asImage);
            var dir = Path.Combine(AppPaths.ReceiptDir, "PDF분리");
            Directory.CreateDirectory(dir);
            // Invalid file name characters and whitespace become '_', and the result is cut to 30
            // characters. For example, partner "A B", pages "1,2" and txId 7 give "A_B_<first 12
            // hash chars>_p1_2_7.pdf".
            var who = new string(partner.Select(c => Path.GetInvalidFileNameChars().Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
            output = Path.Combine(dir, $"{(who.Length > 30 ? who[..30] : who)}_{bundle.PdfHash[..12]}_p{bundle.Pages.Replace(',', '_')}_{txId}.pdf");
            File.WriteAllBytes(output, data);
            // asImage adds a note to the receipt record that the split file was produced as
            // images.
            SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "pdf_bundle", partner, 0, output, Path.GetFileName(output), txId,
                $"분리 PDF{(asImage ? "(그림 — 글자 검색·링크·편집 제한 없음, 보이는 주석은 그려 넣음)" : "")} · 원본 {bundle.PdfName} {PdfBundles.PagesText(bundle.Pages.Split(','))} · 원본 해시 {bundle.PdfHash[..12]}"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Split, write and receipt errors all end here except OutOfMemoryException. The
            // archive-failure record has its own catch so it cannot stop the status update.
            output = "";
            warning = "분리 PDF를 만들지 못함: " + ex.Message;
            // 보관 기록 실패가 거래 저장을 되돌리지 않도록 진단 기록만 남기고 계속합니다.
            try { RecordReceiptArchiveFailure(txId, bundle.PdfPath, warning); }
            catch (Exception) { }
        }
        // Runs whether or not splitting succeeded, so the bundle is always marked '저장완료' with the
        // transaction id.
        using var db = Open();
        EnsurePdfBundleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update pdf_bundles set status='저장완료', tx_id=@t, split_path=@s where id=@id";
        AddParam(cmd, "@t", txId); AddParam(cmd, "@s", output); AddParam(cmd, "@id", bundle.Id);
        cmd.ExecuteNonQuery();
        return warning;
    }

    /// <summary>
    /// '불일치' bundles count as finished in RegisterPdfBundles, so their pages cannot be registered
    /// again.
    /// </summary>
    public void MarkPdfBundleMismatch(long id, long txId)
    {
        using var db = Open();
        EnsurePdfBundleSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update pdf_bundles set status='불일치', tx_id=@t where id=@id";
        AddParam(cmd, "@t", txId);
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>이 원본에서 영역으로 나눈 쪽 항목의 수를 셉니다.</summary>
    public int CountSplitWholes(string pdfPath)
    {
        // Looks only at purchase scans from one year ago through tomorrow. It counts items marked
        // '영역으로 나눔' whose located PDF matches the path, ignoring case.
        return GetAutoScanItems("purchase", DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1))
            .Count(s => s.Status == "영역으로 나눔" && PdfBundles.Locate(s.ImagePath) is { } loc
                && string.Equals(loc.Pdf, pdfPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>이 원본에서 읽은 쪽들. 영역으로 나눈 쪽 항목은 빼고, 같은 쪽·영역은 가장 최근 스캔만 남겨 쪽과 영역 순으로 돌려줍니다.</summary>
    public List<PdfBundlePage> GetPdfPages(string pdfPath)
    {
        // Uses the same one-year window of purchase scans as CountSplitWholes.
        var result = new List<PdfBundlePage>();
        foreach (var s in GetAutoScanItems("purchase", DateTime.Today.AddYears(-1), DateTime.Today.AddDays(1)))
        {
            if (s.Status == "영역으로 나눔") continue;
            if (PdfBundles.Locate(s.ImagePath) is not { } loc) continue;
            if (!string.Equals(loc.Pdf, pdfPath, StringComparison.OrdinalIgnoreCase)) continue;
            // Missing or malformed JSON leaves Result null instead of failing the whole list.
            GeminiScanResult? r = null;
            if (s.ResultJson.Length > 0)
            {
                try { r = System.Text.Json.JsonSerializer.Deserialize<GeminiScanResult>(s.ResultJson,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                catch (System.Text.Json.JsonException) { }
            }
            // Only region entries get an Area, read from the scan memo.
            result.Add(new PdfBundlePage
            {
                ScanId = s.Id, ImagePath = s.ImagePath, Page = loc.Page, Region = loc.Region,
                Status = s.Status, Result = r, Area = loc.Region > 0 ? PdfBundles.AreaOf(s.Memo) : null
            });
        }
        // When a key was scanned more than once, the highest ScanId wins. For example, scans 40
        // and 55 of the same key keep 55.
        return result.GroupBy(p => p.Key).Select(g => g.OrderByDescending(p => p.ScanId).First())
            .OrderBy(p => p.Page).ThenBy(p => p.Region).ToList();
    }

    public List<string> GetMultiPagePdfs()
    {
        // Returns each PDF that has at least two purchase scan items within the last 60 days,
        // grouped by path ignoring case.
        var items = GetAutoScanItems("purchase", DateTime.Today.AddDays(-60), DateTime.Today.AddDays(1));
        return items.Select(s => PdfBundles.Locate(s.ImagePath) is { } loc ? loc.Pdf : null)
            .Where(p => p != null).Select(p => p!).GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() >= 2).Select(g => g.Key).ToList();
    }
}
