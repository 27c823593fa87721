/*
 * Stores meat-traceability records in the app's SQLite database and derives review status from
 * them. It builds a status row for each meat purchase line, links scanned source files to lots,
 * records and resolves stopped receipt lines, and keeps collected trace-number scans with an audit
 * log. Every method opens its own connection, and most first run a schema helper so older data
 * files gain the tables and the optional page column. Queries then branch on HasMeatDocPage so
 * they read or write page only when that column exists. ResolveMeatTraceCheck chains AddMeatLot,
 * SetMeatTraceNo, LinkMeatLotDocument and CloseMeatTraceCheck in that order.
 */
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Loads trades, lots, documents, scale PLUs and lot-document links once, then turns each
    /// qualifying trade row into status texts and a final flag. The flag is false only when the
    /// line is unchanged and both the declaration check (vet) and the scale check (scaleVet) pass.
    /// </summary>
    public List<MeatReviewProgress> GetMeatReviewProgress(DateTime from, DateTime to)
    {
        var trades = GetMeatTradeRows(from, to);
        var lots = GetMeatLots();
        var docs = GetMeatDocuments().ToDictionary(d => d.Id);
        var plus = GetScalePlus().ToDictionary(p => p.Id);
        // Caches each document's path check result by id, so a file is verified at most once per call,
        // even when many lines share it.
        var docState = new Dictionary<long, bool>();
        var links = GetMeatLotDocumentLinkMap();
        using var db = Open();
        EnsureMeatReviewSchema(db);
        var rows = new List<MeatReviewProgress>();
        // Rows with no trace number, no memo trace candidate and no meat-like name or category are
        // skipped and get no status row.
        foreach (var row in trades.Where(r => r.TraceNo.Length > 0
            || MeatTradeLedgerPage.MemoTraceCandidates(r.Memo).Count > 0
            || MeatTradeLedgerPage.LooksLikeMeat(r.Name, MeatCategoryOf(r.ItemId))))
        {
            // Columns come back by position: 0 after_snapshot, 1 domain, 2 scale_plu_id, 3
            // scale_snapshot, 4 doc_id, 5 source_hash, 6 company_biz; review is null when the item
            // was never reviewed.
            var review = ReviewQuery(db, null,
                "select after_snapshot,domain,scale_plu_id,scale_snapshot,doc_id,source_hash,company_biz from meat_link_reviews where item_id=@id", row.ItemId).FirstOrDefault();
            var itemLots = lots.Where(l => l.PurchaseItemId == row.ItemId).ToArray();
            // Counts as changed when the current line snapshot differs from the stored one, or
            // when the business-number setting now differs from the stored one; with no review it
            // is never changed.
            var changed = review != null && (review[0] != ReviewSnapshot(db, null, row.ItemId)
                || review[6] != MeatReviewCsv.Biz(GetSetting("company.business_number", "")));
            var doc = "원본 검수 대기";
            var sourceIntact = false;
            // Needs a parsable doc_id that still exists among the loaded documents; otherwise doc
            // keeps the waiting text and sourceIntact stays false.
            if (review != null && long.TryParse(review[4], out var docId) && docs.TryGetValue(docId, out var sourceDoc))
            {
                if (!docState.TryGetValue(docId, out var pathOk))
                {
                    // A failed path check (IO, invalid state, access denied) counts as not intact.
                    try { VerifiedMeatDocumentPath(sourceDoc); pathOk = true; }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { pathOk = false; }
                    docState[docId] = pathOk;
                }
                // Convert.ToHexString gives upper-case hex, so the stored hash is compared
                // ignoring case.
                sourceIntact = pathOk && sourceDoc.Hash.Equals(review[5], StringComparison.OrdinalIgnoreCase);
                doc = sourceIntact ? $"원본 #{docId} · 해시 확인" : "원본 재검수 필요";
            }
            // Lot links supply the document ids; a document linked to several lots of this item is
            // counted once.
            var linkedDocIds = itemLots
                .SelectMany(l => links.GetValueOrDefault(l.Id) ?? new List<(long, int)>())
                .Select(l => l.Item1).Distinct().ToArray();
            if (linkedDocIds.Length > 0)
            {
                var allLinkedIntact = true;
                foreach (var linkedId in linkedDocIds)
                {
                    if (!docs.TryGetValue(linkedId, out var linkedDoc))
                    {
                        allLinkedIntact = false;
                        continue;
                    }
                    if (!docState.TryGetValue(linkedId, out var intact))
                    {
                        try { VerifiedMeatDocumentPath(linkedDoc); intact = true; }
                        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException) { intact = false; }
                        docState[linkedId] = intact;
                    }
                    allLinkedIntact &= intact;
                }
                // When linked documents exist they decide the result: every one must exist and
                // pass the path check, and a reviewed line must also keep its own intact source.
                // Linked documents are only path-checked here, not hash-compared.
                sourceIntact = allLinkedIntact && (review == null || sourceIntact);
                doc = sourceIntact
                    ? $"원본 {string.Join(",", linkedDocIds.Select(id => $"#{id}"))} · 해시 확인"
                    : "연결 원본 재검수 필요";
            }

            // A line is allocated only when lots exist, its weight is positive and the lot kg sum
            // lies within 0.001 kg of it. Example: lots of 10 and 5.0005 kg against 15 kg differ
            // by 0.0005, so the line is allocated.
            var lotTotal = itemLots.Sum(l => l.InKg);
            var allocated = itemLots.Length > 0 && row.WeightKg > 0
                && Math.Abs(lotTotal - row.WeightKg) <= 0.001m;
            // Precedence: a changed line wins, then no lots, then full allocation, else the
            // weight/allocation wait text.
            var lot = changed ? "매입/검수 변경 · 다시 검수"
                : itemLots.Length == 0 ? "로트 미연결"
                : allocated ? $"{itemLots.Length}개 · 전체 kg 배분 확인"
                : "중량/배분 검수 대기";
            var line = changed ? "품목 변경 · 다시 검수" : review?[1] ?? "미확인";
            // Declaration readiness needs every earlier check plus a confirmed detail with no
            // hold, and the stored domain must be exactly one of the two origin values.
            var vet = !changed && sourceIntact && allocated
                && row.Detail.Confirmed && row.Detail.Hold.Length == 0
                && (line == "국내산" || line == "수입산");
            var species = vet && row.Detail.Species.Length > 0;
            var markVet = species
                ? $"{line} 신고 자료 검수 가능 · 사이트 대상/양식 확인"
                : "신고 준비 대기 · 원본/분류/축종/전체 kg 확인";
            var scale = "저울 장비·PLU를 직접 선택하세요. 이름이 같다고 자동 연결하지 않습니다.";
            var scaleVet = false;
            // Scale guidance appears only when the review names a PLU id that still exists;
            // otherwise scaleVet stays false, so the final flag is set.
            if (review != null && long.TryParse(review[2], out var plu) && plus.TryGetValue(plu, out var scalePlu))
            {
                // The stored scale snapshot must equal the current one, so any edit to that PLU
                // after review invalidates the guidance.
                var proofMatches = review[3] == ReviewScaleSnapshot(db, null, plu);
                scaleVet = !changed && proofMatches && sourceIntact && allocated;
                scale = changed || !proofMatches || !sourceIntact || !allocated
                    ? "매입/저울 품목표 변경 또는 검수 미완료 · 입력 안내 재검수"
                    : $"수동 입력 안내: {scalePlu.DeviceName} ({scalePlu.Model}) / PLU {scalePlu.Plu} / 이력번호 {row.TraceNo} / 매입 확인 중량 {row.WeightKg:0.###}kg. 기기의 이력 입력 항목·라벨을 확인하세요. 전송/반영 완료 아님.";
            }
            // Government submission/receipt proof is never confirmed here.
            const string receipt = "정부 제출·접수 증빙 미확인";
            rows.Add(new MeatReviewProgress(row.ItemId, row.Date.ToString("yyyy-MM-dd"), row.Name,
                row.Origin, row.TraceNo, doc, lot, markVet, receipt, scale,
                changed || !vet || !scaleVet));
        }
        return rows;
    }

    /// <summary>
    /// Runs EnsureMeatManagementSchema first; the link and check tables reference meat_lots and
    /// meat_docs.
    /// </summary>
    private void EnsureMeatScanSchema(SqliteConnection db)
    {
        EnsureMeatManagementSchema(db);
        ExecuteSchema(db, """
            create table if not exists meat_lot_docs (
                lot_id integer not null references meat_lots(id) on delete cascade,
                doc_id integer not null references meat_docs(id) on delete cascade,
                primary key(lot_id, doc_id));
            create table if not exists meat_trace_checks (
                id integer primary key, purchase_tx_id integer not null, purchase_item_id integer not null,
                item_name text not null, read_trace text not null, kg text not null, boxes text not null,
                reason text not null, doc_id integer not null default 0, resolved text not null default '',
                created_at text not null default (datetime('now','localtime')));
            """);
        // Added separately: CREATE TABLE IF NOT EXISTS does not add columns to old tables.
        if (SchemaWritesAllowed(db))
        {
            // The page columns are added only when schema writes are allowed, so they may be
            // missing. Readers and writers test for them with HasMeatDocPage.
            EnsureColumn(db, "meat_lot_docs", "page", "integer not null default 0");
            EnsureColumn(db, "meat_trace_checks", "page", "integer not null default 0");
        }
    }

    private static bool HasMeatDocPage(SqliteConnection db, string table)
    {
        using var c = db.CreateCommand();
        c.CommandText = "select count(*) from pragma_table_info(@table) where name='page'";
        AddParam(c, "@table", table);
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>Row ids of a purchase, ascending. When one receipt has duplicate
    /// (product,qty,kg,price) rows, the match walks them in this order, so the
    /// i-th ledger row of a duplicate group meets the i-th line.</summary>
    internal List<long> TransactionItemIds(long txId)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        // Returns an empty list for a transaction with no item rows.
        c.CommandText = "select id from transaction_items where transaction_id=@t order by id";
        AddParam(c, "@t", txId);
        using var r = c.ExecuteReader();
        var ids = new List<long>();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>Existing document when the exact scan is already present.</summary>
    public long FindOrAddMeatDocument(string source, string kind, string title,
        DateTime date, string note)
    {
        string hash;
        // Hashes the file content with SHA-256 as upper-case hex; File.OpenRead throws if the
        // source cannot be opened, before anything is stored.
        using (var s = File.OpenRead(source)) hash = Convert.ToHexString(SHA256.HashData(s));
        // The hash is compared exactly against every document GetMeatDocuments returns, so
        // identical content at another path reuses the existing record.
        var old = GetMeatDocuments().FirstOrDefault(d => d.Hash == hash);
        if (old != null)
        {
            // The source path is recorded for a reused document too, so the same document can gain
            // several known source paths.
            RememberDocumentSources(old.Id, hash, source);
            return old.Id;
        }
        var id = AddMeatDocument(source, kind, title, date, "", "", note);
        RememberDocumentSources(id, hash, source);
        return id;
    }

    /// <summary>Links a source document to a lot. An existing link is kept; only
    /// an unrecorded page (0) is filled in.</summary>
    public void LinkMeatLotDocument(long lotId, long docId, int page = 0)
    {
        // Write guard runs before any connection is opened.
        AppMode.EnsureWritable();
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        // A direct verification of the same source may add its own page; only a
        // previously unknown page is filled in.
        c.CommandText = HasMeatDocPage(db, "meat_lot_docs")
            ? "insert into meat_lot_docs(lot_id,doc_id,page) values(@l,@d,@p) " +
              "on conflict(lot_id,doc_id) do update set page=excluded.page where meat_lot_docs.page=0 and excluded.page>0"
            : "insert or ignore into meat_lot_docs(lot_id,doc_id) values(@l,@d)";
        AddParam(c, "@l", lotId);
        AddParam(c, "@d", docId);
        // Negative pages are clamped to 0, which means unrecorded.
        AddParam(c, "@p", Math.Max(0, page));
        c.ExecuteNonQuery();
    }
    public List<long> GetMeatLotDocumentIds(long lotId)
        => GetMeatLotDocumentLinks(lotId).Select(x => x.Item1).ToList();

    /// <summary>Linked source documents with the exact source page (0 = unrecorded).</summary>
    public List<(long DocId, int Page)> GetMeatLotDocumentLinks(long lotId)
    {
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        // Without the page column every link reports page 0.
        c.CommandText = HasMeatDocPage(db, "meat_lot_docs")
            ? "select doc_id, page from meat_lot_docs where lot_id=@l order by doc_id"
            : "select doc_id, 0 from meat_lot_docs where lot_id=@l order by doc_id";
        AddParam(c, "@l", lotId);
        using var r = c.ExecuteReader();
        var ids = new List<(long, int)>();
        while (r.Read()) ids.Add((r.GetInt64(0), r.GetInt32(1)));
        return ids;
    }

    /// <summary>All lot links at once, in one query.</summary>
    public Dictionary<long, List<(long DocId, int Page)>> GetMeatLotDocumentLinkMap()
    {
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        c.CommandText = HasMeatDocPage(db, "meat_lot_docs")
            ? "select lot_id, doc_id, page from meat_lot_docs order by lot_id, doc_id"
            : "select lot_id, doc_id, 0 from meat_lot_docs order by lot_id, doc_id";
        using var r = c.ExecuteReader();
        var map = new Dictionary<long, List<(long, int)>>();
        while (r.Read())
        {
            // Groups rows by lot id, and each list keeps doc_id order. Lots without links have no
            // key, which is why GetMeatReviewProgress falls back to an empty list.
            if (!map.TryGetValue(r.GetInt64(0), out var docs)) map[r.GetInt64(0)] = docs = new();
            docs.Add((r.GetInt64(1), r.GetInt32(2)));
        }
        return map;
    }

    /// <summary>Link label "#id", with the page when it is known.
    /// Returns "" when there is no document.</summary>
    internal static string DocLinkText(long docId, int page)
    {
        if (docId <= 0) return "";
        // Examples: (12, 3) gives "#12 · 3쪽" and (12, 0) gives "#12".
        return page > 0 ? $"#{docId} · {page}쪽" : $"#{docId}";
    }

    // Records a stopped receipt line for later review and returns its id.
    public long AddMeatTraceCheck(long txId, long itemId, string name, string readTrace,
        decimal kg, decimal boxes, string reason, long docId, int page = 0)
    {
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        // The page column and its value are included in the insert only when the table has that
        // column.
        var paged = HasMeatDocPage(db, "meat_trace_checks");
        c.CommandText = "insert into meat_trace_checks(purchase_tx_id,purchase_item_id,item_name,read_trace,"
            + "kg,boxes,reason,doc_id" + (paged ? ",page" : "") + ") values(@t,@i,@n,@r,@k,@b,@why,@d"
            + (paged ? ",@p" : "") + "); select last_insert_rowid()";
        AddParam(c, "@t", txId);
        AddParam(c, "@i", itemId);
        AddParam(c, "@n", name.Trim());
        AddParam(c, "@r", readTrace);
        // kg and boxes are stored as invariant-culture text, so the decimal point is always '.';
        // GetMeatTraceChecks reads them back with Dec.
        AddParam(c, "@k", kg.ToString(CultureInfo.InvariantCulture));
        AddParam(c, "@b", boxes.ToString(CultureInfo.InvariantCulture));
        AddParam(c, "@why", reason);
        AddParam(c, "@d", docId);
        AddParam(c, "@p", Math.Max(0, page));
        return Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture);
    }

    /// <summary>Unresolved checks, newest purchase first.</summary>
    public List<MeatTraceCheck> GetMeatTraceChecks()
    {
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        // Lists only rows whose resolved text is empty. The inner join drops checks whose purchase
        // transaction is gone, and the partner name is blank when there is no partner.
        c.CommandText =
            "select c.id,c.purchase_tx_id,c.purchase_item_id,t.tx_date,coalesce(p.name,''),c.item_name,c.read_trace,c.kg,c.boxes,c.reason,c.doc_id," + (HasMeatDocPage(db, "meat_trace_checks") ? "c.page" : "0") + "\r\n" +
            "from meat_trace_checks c join transactions t on t.id=c.purchase_tx_id left join partners p on p.id=t.partner_id\r\n" +
            "where c.resolved='' order by t.tx_date desc, c.id";
        using var r = c.ExecuteReader();
        var list = new List<MeatTraceCheck>();
        while (r.Read()) list.Add(new MeatTraceCheck(r.GetInt64(0), r.GetInt64(1), r.GetInt64(2),
            r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), Dec(r.GetValue(7)),
            Dec(r.GetValue(8)), r.GetString(9), r.GetInt64(10), r.GetInt32(11)));
        return list;
    }

    /// <summary>User's decision resolves one stopped line: a lot is recorded with
    /// their weight/boxes and the final received number, then the check is closed.</summary>
    public long ResolveMeatTraceCheck(MeatTraceCheck check, string trace,
        decimal kg, decimal boxes, string note)
    {
        var itemId = check.PurchaseItemId;
        using (var db = Open())
        {
            using var probe = db.CreateCommand();
            // Checks that the recorded item row still belongs to the recorded purchase.
            probe.CommandText = "select count(*) from transaction_items i where i.id=@i and i.transaction_id=@t";
            AddParam(probe, "@i", itemId);
            AddParam(probe, "@t", check.PurchaseTxId);
            if (Convert.ToInt64(probe.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
            {
                // Transaction edits may rebuild detail rows. Re-find only a
                // unique row with the same product name; never guess.
                probe.CommandText = "select id from transaction_items where transaction_id=@t and product_name=@n and quantity>0";
                AddParam(probe, "@n", check.ItemName);
                using var matches = probe.ExecuteReader();
                var ids = new List<long>();
                while (matches.Read()) ids.Add(matches.GetInt64(0));
                if (ids.Count != 1) throw new InvalidOperationException(
                    "매입 전표가 바뀌어 같은 행을 찾지 못했습니다. [매입에서 로트 등록]으로 행을 선택해 주세요.");
                itemId = ids[0];
            }
        }
        // A blank or whitespace note is replaced by the default registration text.
        var lotId = AddMeatLot(itemId, trace, kg, boxes,
            note.Trim().Length > 0 ? note : "이력번호 확인 후 등록");
        // The ledger's 이력번호 cell then matches the number actually received.
        SetMeatTraceNo(itemId, trace.Trim());
        // The document link is made only when the check carried a document; its page, possibly 0,
        // is passed on unchanged.
        if (check.DocId > 0) LinkMeatLotDocument(lotId, check.DocId, check.DocPage);
        // Closing last puts the new lot id into the resolution text.
        CloseMeatTraceCheck(check.Id, $"로트 #{lotId}");
        return lotId;
    }

    public void CloseMeatTraceCheck(long id, string resolution)
    {
        AppMode.EnsureWritable();
        // Rejects a blank resolution before opening the database.
        if (string.IsNullOrWhiteSpace(resolution))
            throw new ArgumentException("처리 내용을 입력하세요.");
        using var db = Open();
        EnsureMeatScanSchema(db);
        using var c = db.CreateCommand();
        c.CommandText = "update meat_trace_checks set resolved=@r where id=@id and resolved=''";
        // Stored as the trimmed text prefixed with the local time in brackets to the minute.
        AddParam(c, "@r", $"[{DateTime.Now:yyyy-MM-dd HH:mm}] {resolution.Trim()}");
        AddParam(c, "@id", id);
        // The resolved='' condition makes closing one-shot: an already closed or unknown id
        // updates no row and throws.
        if (c.ExecuteNonQuery() != 1) throw new InvalidOperationException("이미 처리한 행입니다. 새로고침하세요.");
    }

    // -------------------------------------------------------------------
    // 이력번호 스캔 수집.
    // -------------------------------------------------------------------

    /// <summary>Created lazily, so an existing data file gains the tables on first use.</summary>
    private void EnsureMeatTraceScanSchema(SqliteConnection db)
    {
        // created_at has second precision, while updated_at keeps fractional seconds; status
        // starts as the collected value.
        ExecuteSchema(db, """
            create table if not exists meat_trace_scans (
                id integer primary key, raw text not null, kind text not null, source text not null, who text not null default '',
                candidates text not null default '', candidate_kind text not null default '',
                trace_no text not null default '', lot_id integer not null default 0,
                status text not null default '수집됨', note text not null default '',
                created_at text not null default (datetime('now','localtime')), updated_at text not null default (strftime('%Y-%m-%d %H:%M:%f','now','localtime')));
            create table if not exists meat_trace_scan_log (
                id integer primary key, scan_id integer not null references meat_trace_scans(id),
                at text not null default (datetime('now','localtime')), who text not null default '', action text not null, detail text not null default '');
            create index if not exists ix_meat_trace_scans_created on meat_trace_scans(created_at);
            """);
    }

    /// <summary>Audit line for a scan, written in the caller's transaction.</summary>
    private static void ScanLog(SqliteConnection db, SqliteTransaction tx, long scanId,
        string who, string action, string detail)
    {
        using var c = db.CreateCommand();
        // Microsoft.Data.Sqlite requires a command to carry the active transaction, so the log
        // line commits or rolls back with the caller's work.
        c.Transaction = tx;
        c.CommandText = "insert into meat_trace_scan_log(scan_id,who,action,detail) values(@s,@w,@a,@d)";
        AddParam(c, "@s", scanId);
        AddParam(c, "@w", who);
        AddParam(c, "@a", action);
        AddParam(c, "@d", detail);
        c.ExecuteNonQuery();
    }

    /// <summary>Recognition result collected. Keeps the raw text verbatim.</summary>
    public long AddMeatTraceScan(string raw, string kind, string source, string who)
    {
        AppMode.EnsureWritable();
        // Whitespace-only or empty input is rejected, and so is input over 4000 characters; the
        // stored raw text itself is never trimmed.
        if (raw.Length == 0 || raw.Trim().Length == 0) throw new ArgumentException("읽은 글자가 없습니다.");
        if (raw.Length > 4000) throw new ArgumentException("읽은 글자가 너무 깁니다(4000자 넘음).");
        // An unknown kind is stored as the manual kind instead of failing.
        if (!MeatTraceScans.Kinds.Contains(kind)) kind = "수동";
        who = who.Trim();
        // The operator name is trimmed, then cut to 40 characters.
        if (who.Length > 40) who = who[..40];
        // Candidate parsing runs before the database opens, so a parse exception leaves nothing
        // written.
        var (candidates, candKind) = MeatTraceScans.Parse(raw);
        using var db = Open();
        EnsureMeatManagementSchema(db);
        EnsureMeatTraceScanSchema(db);
        // The scan row and its first log line share one transaction; if either fails, disposing
        // the uncommitted transaction rolls both back.
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "insert into meat_trace_scans(raw,kind,source,who,candidates,candidate_kind) values(@r,@k,@s,@w,@c,@ck);\r\n" +
                        "select last_insert_rowid();";
        AddParam(c, "@r", raw); AddParam(c, "@k", kind); AddParam(c, "@s", source);
        AddParam(c, "@w", who); AddParam(c, "@c", candidates); AddParam(c, "@ck", candKind);
        var id = Convert.ToInt64(c.ExecuteScalar());
        ScanLog(db, tx, id, who, "수집", source + " · " + kind);
        tx.Commit();
        return id;
    }

    public List<MeatTraceScan> GetMeatTraceScans(DateTime? from = null, DateTime? to = null, long id = 0)
    {
        using var db = Open();
        EnsureMeatTraceScanSchema(db);
        using var c = db.CreateCommand();
        // An id of 0 disables the id filter, and an empty date string disables that bound; rows
        // come newest id first.
        c.CommandText =
            "select id,raw,kind,source,who,candidates,candidate_kind,trace_no,lot_id,status,note,created_at,updated_at from meat_trace_scans\r\n" +
            "where (@id=0 or id=@id) and (@f='' or created_at>=@f) and (@t='' or created_at<@t) order by id desc";
        AddParam(c, "@id", id);
        // Dates are compared as text against created_at, which starts with yyyy-MM-dd, so this
        // bound includes the whole from day.
        AddParam(c, "@f", from?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        // The upper bound is the day after to and exclusive; a to of the 5th gives "< the 6th",
        // which keeps scans from late on the 5th.
        AddParam(c, "@t", to?.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "");
        using var r = c.ExecuteReader();
        var list = new List<MeatTraceScan>();
        while (r.Read()) list.Add(new MeatTraceScan(
            r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
            r.GetString(5), r.GetString(6), r.GetString(7), r.GetInt64(8),
            r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12)));
        return list;
    }

    public MeatTraceScan GetMeatTraceScan(long id)
    {
        var one = GetMeatTraceScans(id: id);
        // Throws when the scan does not exist, so callers never get null.
        return one.SingleOrDefault() ?? throw new InvalidOperationException("스캔을 찾지 못했습니다. 화면을 새로 고쳐 주세요.");
    }

    public List<MeatTraceScanLog> GetMeatTraceScanLog(long scanId)
    {
        using var db = Open();
        EnsureMeatTraceScanSchema(db);
        using var c = db.CreateCommand();
        // Ordered by log row id, which is the order the actions were written.
        c.CommandText = "select at,who,action,detail from meat_trace_scan_log where scan_id=@s order by id";
        AddParam(c, "@s", scanId);
        using var r = c.ExecuteReader();
        var list = new List<MeatTraceScanLog>();
        while (r.Read()) list.Add(new MeatTraceScanLog(
            r.GetString(0), r.GetString(1), r.GetString(2), r.GetString(3)));
        return list;
    }

}
