/*
 * Builds a read-only review list of purchase rows in a date range, and lets the user hide or
 * unhide rows, re-archive receipts and log archive failures. GetPurchaseChecks uses one connection
 * to read item-to-transaction links, receipt files, archive failures, skip reasons, link reviews
 * and trace-check pages. It then builds rows in memory together with lots, document links and
 * trace checks from other AppDb methods. A second pass adds one row per purchase transaction that
 * had no meat row and whose receipts are missing, failed to archive or sit in a mismatched PDF
 * bundle. SkipPurchaseCheck, UnskipPurchaseCheck and RecordReceiptArchiveFailure write the
 * purchase_check_skips and receipt_archive_failures tables that GetPurchaseChecks reads.
 */
using System.Text.RegularExpressions;
using JalvaTec;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>매입 행별로 보관된 원본 종류와 정산서 묶음 상태를 확인해 표시합니다(읽기 전용).</summary>
    public List<PurchaseCheckRow> GetPurchaseChecks(DateTime from, DateTime to,
        bool includeOk = false, bool includeSkipped = false)
    {
        var rows = GetMeatTradeRows(from, to);

        var lots = GetMeatLots();
        var lotDocs = GetMeatLotDocumentLinkMap();
        var checks = GetMeatTraceChecks();
        var active = GetMeatDocuments().ToDictionary(d => d.Id);
        var trash = ReadDocuments(true).ToDictionary(d => d.Id);
        // Maps a purchase item id to its transaction id; later lookups use GetValueOrDefault, so
        // an unmapped item falls to transaction 0.
        var txOfItem = new Dictionary<long, long>();
        var receiptByTx = new Dictionary<long, List<string>>();
        var failedByTx = new Dictionary<long, string>();
        // Holds at most one unresolved archive failure per transaction, the earliest by failure
        // id.
        var failedImage = new Dictionary<long, (string image, string reason)>();
        var meatFallback = new Dictionary<long, long>();
        var meatPages = new Dictionary<long, List<(long, int)>>();
        // Keeps each receipt's original name with its stored path, so failures can be matched by
        // path or by the hash of the stored file.
        var originalByTx = new Dictionary<long, List<(string Name, string Path)>>();
        var archiveFailures = new List<(long Tx, string Image, string Reason, string Hash)>();
        using (var conn = Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"select i.id, t.id from transaction_items i join transactions t on t.id=i.transaction_id
where t.kind='Purchase' and t.tx_date between @from and @to";
            AddParam(cmd, "@from", D(from)); AddParam(cmd, "@to", D(to));
            using (var dr = cmd.ExecuteReader()) while (dr.Read()) txOfItem[dr.GetInt64(0)] = dr.GetInt64(1);
            cmd.CommandText = @"select f.transaction_id, f.file_path, f.original_name from receipt_files f join transactions t on t.id=f.transaction_id
where t.kind='Purchase' and t.tx_date between @from and @to order by f.id";
            using (var dr = cmd.ExecuteReader()) while (dr.Read())
            {
                // Receipts are read in id order, so each transaction's path list keeps insertion
                // order.
                if (!receiptByTx.TryGetValue(dr.GetInt64(0), out var l)) receiptByTx[dr.GetInt64(0)] = l = [];
                l.Add(dr.GetString(1));
                if (!originalByTx.TryGetValue(dr.GetInt64(0), out var r)) originalByTx[dr.GetInt64(0)] = r = [];
                r.Add((dr.GetString(2), dr.GetString(1)));
            }
            // Only RecordReceiptArchiveFailure creates this table, so it may be absent; without
            // the image_hash column an empty string is selected, and every failure then falls back
            // to path matching.
            if (TableExists(conn, "receipt_archive_failures"))
            {
                bool hasHash = ColumnExists(conn, "receipt_archive_failures", "image_hash");
                cmd.CommandText = "select f.tx_id, f.image_path, f.reason, " + (hasHash ? "f.image_hash" : "''") +
                    @" from receipt_archive_failures f join transactions t on t.id=f.tx_id
where t.kind='Purchase' and t.tx_date between @from and @to order by f.id";
                using var dr = cmd.ExecuteReader();
                while (dr.Read()) archiveFailures.Add((dr.GetInt64(0), dr.GetString(1), dr.GetString(2), dr.GetString(3)));
            }
            cmd.Parameters.Clear();
            // This table is created only by SkipPurchaseCheck; its rows are keyed by purchase item
            // id, not transaction id.
            if (TableExists(conn, "purchase_check_skips"))
            {
                cmd.CommandText = "select item_id, reason from purchase_check_skips";
                using var dr = cmd.ExecuteReader(); while (dr.Read()) failedByTx[dr.GetInt64(0)] = dr.GetString(1);
            }
            if (TableExists(conn, "meat_link_reviews"))
            {
                cmd.CommandText = "select item_id, doc_id from meat_link_reviews where doc_id>0";
                using var dr = cmd.ExecuteReader(); while (dr.Read()) meatFallback[dr.GetInt64(0)] = dr.GetInt64(1);
            }
            // When HasMeatDocPage reports no page column, a literal 0 is selected so every link
            // still carries a page number.
            cmd.CommandText = $"select purchase_item_id, doc_id, {(HasMeatDocPage(conn, "meat_trace_checks") ? "page" : "0")} from meat_trace_checks where doc_id>0";
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    if (!meatPages.TryGetValue(dr.GetInt64(0), out var l)) meatPages[dr.GetInt64(0)] = l = [];
                    l.Add((dr.GetInt64(1), dr.GetInt32(2)));
                }
            }
        }
        // Compares full paths ignoring case, so relative and absolute forms of one file match.
        static bool SamePath(string a, string b) =>
            Path.GetFullPath(a).Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        if (archiveFailures.Count > 0)
        {
            // Bundles are loaded only when there is at least one failure to resolve.
            var bundles = GetPdfBundles("");
            var fileHash = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in archiveFailures)
            {
                // Failures whose reason starts with "분리 PDF" count as resolved once any PDF bundle
                // has the same source path. Other failures count as resolved by a receipt whose
                // file hash equals the stored hash, ignoring case. Without a hash, they count
                // as resolved by a receipt at the same full path.
                bool bundleFail = f.Reason.StartsWith("분리 PDF", StringComparison.Ordinal);
                bool archived = bundleFail ? bundles.Any(b => SamePath(b.PdfPath, f.Image))
                    : f.Hash.Length > 0 ? (originalByTx.GetValueOrDefault(f.Tx) ?? []).Any(d => HashOf(d.Path).Equals(f.Hash, StringComparison.OrdinalIgnoreCase))
                    : (originalByTx.GetValueOrDefault(f.Tx) ?? []).Any(d => SamePath(d.Path, f.Image));
                // Because failures are read in id order, the first unresolved one per transaction
                // wins and later ones are ignored.
                if (!archived && !failedImage.ContainsKey(f.Tx)) failedImage[f.Tx] = (f.Image, f.Reason);
            }
            // Caches one hash per path; a missing or unreadable file hashes to an empty string,
            // which can never equal the non-empty stored hash it is compared with.
            string HashOf(string p)
            {
                if (fileHash.TryGetValue(p, out var h)) return h;
                try { h = File.Exists(p) ? ScanChecks.FileSha256(p) : ""; }
                catch (IOException) { h = ""; } catch (UnauthorizedAccessException) { h = ""; }
                return fileHash[p] = h;
            }
        }
        HashSet<long> inPdf;
        // Flags transactions with a bundle whose status is "불일치" and a positive TxId; if bundle
        // loading throws InvalidOperationException, no transaction is flagged.
        try { inPdf = GetPdfBundles("").Where(b => b.Status == "불일치" && b.TxId > 0).Select(b => b.TxId).ToHashSet(); }
        catch (InvalidOperationException) { inPdf = []; }
        // Maps a transaction id to the ids of active or trashed documents whose note matches
        // TxNoteRe, using the first captured group as the id; duplicate document ids are dropped.
        var memoTx = new Dictionary<long, List<long>>();
        foreach (var d in active.Values.Concat(trash.Values))
            foreach (Match mm in TxNoteRe.Matches(d.Note))
                if (long.TryParse(mm.Groups[1].Value, out var t))
                {
                    var l = memoTx.TryGetValue(t, out var x) ? x : memoTx[t] = [];
                    if (!l.Contains(d.Id)) l.Add(d.Id);
                }
        var result = new List<PurchaseCheckRow>();
        var doneTx = new HashSet<long>();
        foreach (var r in rows)
        {
            var memoTraces = MeatTradeLedgerPage.MemoTraceCandidates(r.Memo);
            if (r.Qty <= 0m) continue;
            // An item counts as meat if it has a trace number, memo trace candidates or a name and
            // category that LooksLikeMeat accepts; rows with quantity zero or below were already
            // skipped.
            bool meat = r.TraceNo.Length > 0 || memoTraces.Count > 0 || MeatTradeLedgerPage.LooksLikeMeat(r.Name, MeatCategoryOf(r.ItemId));
            if (!meat) continue;
            long txId = txOfItem.GetValueOrDefault(r.ItemId);
            // Recording the transaction here keeps the second pass from adding another row for it.
            doneTx.Add(txId);
            var itemLots = lots.Where(l => l.PurchaseItemId == r.ItemId).ToList();
            var check = checks.FirstOrDefault(c => c.PurchaseItemId == r.ItemId);
            var issue = new List<string>();
            // A pending trace check outranks lot problems, so "로트 없음" and "이력번호 없음" appear only
            // when no check is open.
            if (check != null) issue.Add("이력번호 확인 대기");
            else if (itemLots.Count == 0) issue.Add(r.TraceNo.Length == 0 ? "이력번호 없음" : "로트 없음");
            decimal lotKg = itemLots.Sum(l => l.InKg);
            if (itemLots.Count == 0 && r.WeightKg <= 0m) issue.Add("중량 미확정");
            else if (itemLots.Count > 0 && (lotKg <= 0m || (r.WeightKg > 0m && Math.Abs(lotKg - r.WeightKg) > 0.001m))) issue.Add("로트 kg 합 다름");
            var docLinks = itemLots.SelectMany(l => lotDocs.GetValueOrDefault(l.Id) ?? []).ToList();
            // Review and memo links carry page 0 because they have no page.
            if (meatFallback.TryGetValue(r.ItemId, out var fb)) docLinks.Add((fb, 0));
            docLinks.AddRange(meatPages.GetValueOrDefault(r.ItemId) ?? []);
            docLinks.AddRange((memoTx.GetValueOrDefault(txId) ?? []).Select(id => (id, 0)));
            // Deduplicates by document, keeping the highest page: links (7,0) and (7,3) become
            // (7,3).
            docLinks = [.. docLinks.GroupBy(l => l.DocId).Select(g => g.OrderByDescending(x => x.Item2).First())];
            var originals = receiptByTx.GetValueOrDefault(txId) ?? [];
            // Counts evidence still usable: linked documents that are active, plus receipt files
            // that still exist on disk.
            int receiptLive = docLinks.Count(l => active.ContainsKey(l.DocId)) + originals.Count(File.Exists);
            if (inPdf.Contains(txId)) issue.Add("PDF 묶음 불일치");
            // Only one evidence issue is raised, in this order: archive failure, no evidence at
            // all, then no live file.
            if (failedImage.ContainsKey(txId)) issue.Add("원본 보관 실패");
            else if (docLinks.Count + originals.Count == 0) issue.Add("원본 증빙 없음");
            else if (receiptLive == 0) issue.Add("원본 파일 없음·휴지통");
            // Gives e.g. "영수증 1/2 · 서류 #5,#9(휴지통)"; a document that is neither active nor trashed
            // is shown as deleted, and empty parts are dropped.
            string receipt = string.Join(" · ", new[]
            {
                originals.Count > 0 ? $"영수증 {originals.Count(File.Exists)}/{originals.Count}" : "",
                docLinks.Count > 0 ? "서류 " + string.Join(",", docLinks.Select(l => active.ContainsKey(l.DocId) ? $"#{l.DocId}" : trash.ContainsKey(l.DocId) ? $"#{l.DocId}(휴지통)" : $"#{l.DocId}(삭제됨)")) : ""
            }.Where(s => s.Length > 0));
            var row = new PurchaseCheckRow(r.ItemId, txId, r.Date, r.Supplier, r.Name, $"{r.Qty:0.###} {r.Unit}".Trim(), r.WeightKg,
                r.TraceNo, itemLots.Count == 0 ? "" : $"{itemLots.Count}개 · {lotKg:0.###}kg", receipt, issue,
                issue.Count == 0 ? "신고 준비 가능(제출 아님)" : "신고 준비 전")
            { Memo = r.Memo, SkipReason = failedByTx.GetValueOrDefault(r.ItemId, ""), LotList = itemLots, OpenCheck = check,
              TraceCandidate = check?.ReadTrace ?? memoTraces.FirstOrDefault() ?? "",
              DocLinks = docLinks, ReceiptPaths = originals,
              FailedImage = failedImage.TryGetValue(txId, out var failed) ? failed.image : "" };
            // Issue-free rows appear only with includeOk, and skipped rows only with
            // includeSkipped.
            if (includeOk || issue.Count > 0)
                if (includeSkipped || row.SkipReason.Length == 0) result.Add(row);
        }
        // Candidates are transactions with receipts, an unresolved archive failure, or a bundle
        // mismatch on a purchase transaction in range.
        foreach (var txId in receiptByTx.Keys.Union(failedImage.Keys).Union(inPdf.Where(txOfItem.ContainsValue)).ToList())
        {
            var files = receiptByTx.GetValueOrDefault(txId) ?? [];
            // Skips transactions already shown as meat rows, and those with no failure, no
            // mismatch and at least one receipt still on disk.
            if (doneTx.Contains(txId) || (!failedImage.ContainsKey(txId) && !inPdf.Contains(txId) && files.Any(File.Exists))) continue;
            // Only items present in the trade rows are used, so a transaction with none of them
            // produces no row.
            var items = rows.Where(r => txOfItem.GetValueOrDefault(r.ItemId) == txId).ToList();
            if (items.Count == 0) continue;
            var first = items[0];
            var extra = new List<string>();
            // The else binds to the archive-failure check, so the missing-file label is added only
            // when there is neither a failure nor a mismatch.
            if (inPdf.Contains(txId)) extra.Add("PDF 묶음 불일치"); if (failedImage.ContainsKey(txId)) extra.Add("원본 보관 실패");
            else if (!inPdf.Contains(txId)) extra.Add("원본 파일 없음·휴지통");
            // Several items are summarised as the first name plus "외" and the count of the rest,
            // with weight 0 and blank trace and lot fields.
            var ok = new PurchaseCheckRow(first.ItemId, txId, first.Date, first.Supplier,
                items.Count > 1 ? $"{first.Name} 외 {items.Count - 1}" : first.Name,
                $"{first.Qty:0.###} {first.Unit}".Trim(), 0m, "", "",
                failedImage.TryGetValue(txId, out var failed) ? $"보관 실패: {failed.reason}" : $"영수증 0/{files.Count}", extra, "")
            { Meat = false, SkipReason = failedByTx.GetValueOrDefault(first.ItemId, ""), ReceiptPaths = files, FailedImage = failedImage.TryGetValue(txId, out var f2) ? f2.image : "" };
            if (includeSkipped || ok.SkipReason.Length == 0) result.Add(ok);
        }
        return result.OrderBy(r => r.Date).ThenBy(r => r.TxId).ThenBy(r => r.ItemId).ToList();
    }

    /// <summary>OCR·입력 오류로 남은 문제 묶음을 사유를 남겨 통합 검수에서 숨깁니다.</summary>
    public void SkipPurchaseCheck(long itemId, string reason)
    {
        AppMode.EnsureWritable();
        // The trimmed reason must be at least five characters.
        if (reason.Trim().Length < 5) throw new ArgumentException("숨기는 사유를 5자 이상 입력하세요. 예: 축산물 아님(양념류)");
        using var conn = Open();
        // The table is created on first use; the cascade removes a skip when its item is deleted.
        ExecuteSchema(conn, @"create table if not exists purchase_check_skips (item_id integer primary key references transaction_items(id) on delete cascade, reason text not null, at text not null default (datetime('now','localtime')));");
        using var cmd = conn.CreateCommand();
        // The insert selects the item only if it exists and belongs to a Purchase transaction, and
        // a repeat call overwrites the reason and time, so exactly one row changes on success and
        // zero otherwise.
        cmd.CommandText = @"insert into purchase_check_skips(item_id, reason) select i.id, @r from transaction_items i join transactions t on t.id=i.transaction_id where i.id=@id and t.kind='Purchase'
on conflict(item_id) do update set reason=excluded.reason, at=datetime('now','localtime')";
        AddParam(cmd, "@id", itemId); AddParam(cmd, "@r", reason.Trim());
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("매입 행이 없거나 바뀌었습니다. 다시 조회하세요.");
    }

    /// <summary>원본 보관에 실패한 거래를 실패 기록과 함께 알려서 수동 확인할 수 있게 합니다.</summary>
    public void RecordReceiptArchiveFailure(long txId, string imagePath, string reason)
    {
        using var conn = Open();
        ExecuteSchema(conn, @"create table if not exists receipt_archive_failures (id integer primary key, tx_id integer not null, image_path text not null, reason text not null, at text not null default (datetime('now','localtime')));");
        // The hash column is added only when schema writes are allowed; the insert below checks
        // whether it actually exists.
        if (SchemaWritesAllowed(conn)) EnsureColumn(conn, "receipt_archive_failures", "image_hash", "text not null default ''");
        string hash = "";
        // Split-PDF failures get no hash, matching the path-based bundle check in
        // GetPurchaseChecks; read errors leave the hash empty.
        try { if (File.Exists(imagePath) && !reason.StartsWith("분리 PDF", StringComparison.Ordinal)) hash = ScanChecks.FileSha256(imagePath); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        using var cmd = conn.CreateCommand();
        cmd.CommandText = ColumnExists(conn, "receipt_archive_failures", "image_hash")
            ? "insert into receipt_archive_failures(tx_id, image_path, reason, image_hash) values(@t, @p, @r, @h)"
            : "insert into receipt_archive_failures(tx_id, image_path, reason) values(@t, @p, @r)";
        // The reason is cut to its first 300 characters.
        AddParam(cmd, "@t", txId); AddParam(cmd, "@p", imagePath); AddParam(cmd, "@r", reason.Length > 300 ? reason[..300] : reason); AddParam(cmd, "@h", hash);
        cmd.ExecuteNonQuery();
    }

    /// <summary>숨겼던 묶음을 다시 통합 검수 대상으로 올립니다.</summary>
    public void UnskipPurchaseCheck(long itemId)
    {
        AppMode.EnsureWritable();
        using var conn = Open();
        // With no skip table there is nothing to delete.
        if (!TableExists(conn, "purchase_check_skips")) return;
        using var cmd = conn.CreateCommand(); cmd.CommandText = "delete from purchase_check_skips where item_id=@id"; AddParam(cmd, "@id", itemId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Archives the image again and saves a new receipt record linked to txId with the image's file
    /// name, so GetPurchaseChecks can count it as evidence.
    /// </summary>
    public void RearchiveReceipt(string imagePath, long txId, string partner)
    {
        AppMode.EnsureWritable();
        var archived = ReceiptArchiveService.Archive(imagePath);
        SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "rearchive", partner, 0m,
            archived, Path.GetFileName(imagePath), txId, "통합 검수에서 다시 보관"));
    }

    /// <summary>
    /// Returns receipts within 30 days either side of the date that have no transaction link and
    /// whose file still exists.
    /// </summary>
    public List<ReceiptFile> GetUnlinkedReceiptsNear(DateTime date)
        => GetReceiptFiles(date.AddDays(-30), date.AddDays(30), "")
            .Where(f => f.TransactionId == 0 && File.Exists(f.FilePath)).ToList();
}
