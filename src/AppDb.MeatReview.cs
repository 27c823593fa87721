/*
 * Checks a batch of reviewed meat purchase rows against the stored data, then writes their trace
 * numbers, lots, details and source documents in one transaction. PrepareMeatReview builds a plan.
 * For each entry, the plan holds a hashed snapshot of the purchase and its lot data, a hash of the
 * chosen scale PLU, and any validation message. ApplyMeatReview validates the checked rows again
 * and archives their source files. Inside the transaction it compares each current snapshot with
 * the plan, so edits made since preparation stop the save. A per-item review record stores an
 * input key and an after-snapshot, which lets the same plan be applied again without rewriting
 * anything. RehearseMeatReview runs the same apply on a copied database.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

sealed partial class AppDb
{
    /// <summary>
    /// Hashes every row a review can touch for one purchase item: the item with its transaction,
    /// trade details, trace numbers, lots, lot details, lot-document links, lot moves and linked
    /// documents. The lot queries use a fixed order. A change in any of these rows changes the
    /// result, which is how ApplyMeatReview detects concurrent edits.
    /// </summary>
    static string ReviewSnapshot(SqliteConnection db, SqliteTransaction? tx, long itemId) => ReviewHash(new[] {
        ReviewQuery(db, tx, "select i.*,t.* from transaction_items i join transactions t on t.id=i.transaction_id where i.id=@id", itemId),
        ReviewQuery(db, tx, "select * from meat_trade_details where item_id=@id", itemId),
        ReviewQuery(db, tx, "select * from meat_trace_nos where item_id=@id", itemId),
        ReviewQuery(db, tx, "select * from meat_lots where purchase_item_id=@id order by id", itemId),
        ReviewQuery(db, tx, "select d.* from meat_lot_details d join meat_lots l on l.id=d.lot_id where l.purchase_item_id=@id order by d.lot_id", itemId),
        ReviewQuery(db, tx, "select d.* from meat_lot_docs d join meat_lots l on l.id=d.lot_id where l.purchase_item_id=@id order by d.lot_id,d.doc_id", itemId),
        ReviewQuery(db, tx, "select m.* from meat_lot_moves m join meat_lots l on l.id=m.lot_id where l.purchase_item_id=@id order by m.id", itemId),
        ReviewQuery(db, tx, "select d.* from meat_docs d join meat_lot_docs x on x.doc_id=d.id join meat_lots l on l.id=x.lot_id where l.purchase_item_id=@id order by d.id", itemId)});

    /// <summary>
    /// Id 0 means no scale PLU was chosen and returns an empty string without a query. Otherwise
    /// only an active PLU joined to its device is hashed, so deactivating it or editing either row
    /// changes the value.
    /// </summary>
    static string ReviewScaleSnapshot(SqliteConnection db, SqliteTransaction? tx, long id) => id == 0
        ? ""
        : ReviewHash(ReviewQuery(db, tx, "select p.*,d.* from scale_plu p join scale_devices d on d.id=p.device_id where p.id=@id and p.active=1", id));

    /// <summary>
    /// Builds a key for what was reviewed on one item. Rows are sorted by trace number, so row
    /// order doesn't matter. Reviewed, Reason and SourceFile are blanked and the hash is
    /// upper-cased before hashing together with each row's scale snapshot. So re-checking the same
    /// rows with another reason or a moved file, or with hash "ab…" instead of "AB…", gives the
    /// same key.
    /// </summary>
    static string ReviewInputKey(IEnumerable<MeatReviewPlanRow> rows) => ReviewHash(rows.OrderBy(r => r.Input.TraceNo)
        .Select(r => new { Input = r.Input with { Reviewed = false, Reason = "", SourceFile = "", SourceHash = r.Input.SourceHash.ToUpperInvariant() }, r.ScaleSnapshot }).ToArray());

    /// <summary>
    /// Builds the preview plan and saves nothing from the entries. Validation failures of the
    /// listed exception types become the row's problem text instead of aborting, so one bad row
    /// does not hide the others. A missing item id leaves item name and origin blank.
    /// </summary>
    public MeatReviewPlan PrepareMeatReview(IEnumerable<MeatReviewEntry> inputs)
    {
        using var db = Open();
        EnsureMeatReviewSchema(db);
        var rows = new List<MeatReviewPlanRow>();
        foreach (var e in inputs)
        {
            string problem = "", item = "", origin = "";
            try { ValidateReviewEntry(db, null, e); } catch (Exception exc) when (exc is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException) { problem = exc.Message; }
            var p = ReviewQuery(db, null, "select product_name,origin from transaction_items where id=@id", e.ItemId).FirstOrDefault();
            if (p != null) { item = p[0]; origin = p[1]; }
            rows.Add(new(e, ReviewSnapshot(db, null, e.ItemId), ReviewScaleSnapshot(db, null, e.ScalePluId), item, origin, problem));
        }
        // The business number is normalised by Biz here and compared again before applying.
        return new(MeatReviewCsv.Biz(GetSetting("company.business_number", "")), rows);
    }

    /// <summary>
    /// Throws on the first failed check. PrepareMeatReview turns the message into a row issue.
    /// ApplyMeatReview calls this before archiving and again inside the transaction.
    /// </summary>
    static void ValidateReviewEntry(SqliteConnection db, SqliteTransaction? tx, MeatReviewEntry e)
    {
        var item = ReviewQuery(db, tx, "select t.id,t.partner_id,t.tx_date,i.quantity,i.unit,i.amount,i.origin,t.kind from transaction_items i join transactions t on t.id=i.transaction_id where i.id=@id", e.ItemId).SingleOrDefault();
        // The entry must match the stored purchase: kind "Purchase", transaction id, supplier,
        // date string, unit, and the parsed quantity and amount. A missing item also fails here,
        // so item is not null in the origin check below.
        if (item == null || item[7] != "Purchase" || long.Parse(item[0]) != e.TransactionId || long.Parse(item[1]) != e.SupplierId || item[2] != e.Date || MeatReviewCsv.Number(item[3]) != e.OriginalQty
            || item[4] != e.OriginalUnit || MeatReviewCsv.Number(item[5]) != e.OriginalAmount || e.OriginalQty <= 0)
            throw new InvalidOperationException("기존 매입 ID·거래처·날짜·수량·단위·금액이 맞지 않습니다. 재등록하지 말고 원본을 대조하세요.");
        if (!MeatManagementRules.TraceFormat(e.TraceNo)) throw new ArgumentException("단일 이력번호 원문을 확인하세요. 여러 번호는 같은 매입행 ID의 배분 행으로 나눕니다.");
        if (e.Domain is not ("국내산" or "수입산" or "미확인")) throw new ArgumentException("국내수입구분 '"+e.Domain+"'은 알 수 없는 값입니다. 국내산·수입산으로 적거나 비워 두세요(설명은 검수사유에).");
        // Only the two named domains are compared with MeatExport.IsDomestic on the stored origin,
        // so "미확인" passes either way.
        if (e.Domain == "수입산" && MeatExport.IsDomestic(item[6]) || e.Domain == "국내산" && !MeatExport.IsDomestic(item[6])) throw new ArgumentException("기존 원산지와 국내/수입 구분이 다릅니다. 이 검수에서 원산지를 바꾸지 않습니다.");
        // The detail cleaner only validates species, part, grade, slaughterhouse and weight here,
        // and its result is discarded. A species error is re-thrown with the raw species prefixed.
        try { MeatDetail.Clean(new(e.Species, e.Part, e.Grade, e.Slaughterhouse, "", "", e.VerifiedKg, "", "", false, 0), false); }
        catch (ArgumentException exc) { throw new ArgumentException(e.Species.Length > 0 && exc.Message.StartsWith("축종") ? "축종_원문확인만 '" + e.Species + "': " + exc.Message : exc.Message); }
        // For a kg purchase (trimmed, any case), a verified weight must equal the purchased
        // quantity: 12.5 bought and 12.4 verified fails.
        if (e.OriginalUnit.Trim().Equals("kg", StringComparison.OrdinalIgnoreCase) && e.VerifiedKg is { } rk && rk != e.OriginalQty) throw new ArgumentException("원래 매입 kg와 확인 실중량이 다릅니다. 이력 묶음 저장으로 매입 수량을 바꾸지 않습니다.");
        // An allocation must be positive and needs a verified weight. A verified weight with no
        // allocation is allowed.
        if (e.AllocationKg is { } ak && ak <= 0 || e.VerifiedKg is null && e.AllocationKg is not null) throw new ArgumentException("배분 kg는 확인된 실중량이 있을 때만 적습니다.");
        if (e.ScalePluId > 0 && ReviewQuery(db, tx, "select id from scale_plu where id=@id and active=1", e.ScalePluId).Count != 1) throw new ArgumentException("선택한 저울 PLU가 없거나 비활성입니다.");
        // Page 0 is for photos. A positive page is checked below against the real PDF page count.
        if (e.Page < 0 || e.SourceLine.Trim().Length == 0 || e.SourceHash.Length != 64 || !e.SourceHash.All(Uri.IsHexDigit)) throw new ArgumentException("원본 행·쪽·SHA256을 확인하세요.");
        if (!DocCabinet.IsPrintable(e.SourceFile)) throw new ArgumentException("원본은 PDF·사진 파일만 연결할 수 있습니다.");
        // The file is hashed again on every validation, so edits made after preparation are
        // caught.
        if (!MeatReviewCsv.HashFile(e.SourceFile).Equals(e.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("원본 파일 내용이 준비 이후 바뀌었습니다.");
        if (e.Page > 0 && (!DocCabinet.IsPdf(e.SourceFile) || e.Page > DocCabinet.PdfPageCount(e.SourceFile))) throw new ArgumentException("원본에 없는 쪽입니다. 사진은 0, PDF는 실제 쪽을 입력하세요.");
    }

    /// <summary>
    /// Apply and rehearse both call this first. The plan's business number must be exactly 10
    /// characters and equal the current setting after Biz normalisation, and a sub-role LAN
    /// instance is refused.
    /// </summary>
    void RequireMeatReviewCompany(MeatReviewPlan plan)
    {
        if (plan.CompanyBiz.Length != 10 || plan.CompanyBiz != MeatReviewCsv.Biz(GetSetting("company.business_number", "")))
            throw new InvalidOperationException("검수 목록의 사업장과 현재 장부가 다릅니다.");
        if (_lanRole == LanRole.Sub) throw new InvalidOperationException("묶음 검수 저장과 백업은 메인컴에서 진행하세요. 서브컴 연결을 바꾸지 않습니다.");
    }

    /// <summary>
    /// Runs in order: argument checks, validation on a separate connection, per-item grouping
    /// checks, optional backup, document archiving, then one transaction. A throw before Commit
    /// leaves the transaction uncommitted.
    /// </summary>
    public MeatReviewResult ApplyMeatReview(MeatReviewPlan plan, string reviewer, bool makeBackup = true)
    {
        AppMode.EnsureWritable();
        RequireMeatReviewCompany(plan);
        var checkedRows = plan.Rows.Where(r => r.Input.Reviewed).ToArray();
        if (checkedRows.Length == 0) throw new ArgumentException("검수확정=1로 체크한 행이 없습니다. 원본 대조 후 문제 없는 행만 체크하세요.");
        if (reviewer.Trim().Length == 0) throw new ArgumentException("검수 담당자를 입력하세요.");
        // A checked row needs a trimmed reason of at least 5 characters and no issue from
        // preparation. Up to 20 offenders are listed and the rest are only counted.
        var invalid = checkedRows.Where(r => r.Input.Reason.Trim().Length < 5 || r.Issue.Length > 0).ToArray();
        if (invalid.Length > 0) throw new ArgumentException($"체크한 행 중 {invalid.Length}행을 저장할 수 없습니다. 수정한 뒤 미리보기를 다시 만드세요.\n" + string.Join("\n", invalid.Take(20).Select(r => $"매입행 {r.Input.ItemId} ({r.Input.TraceNo}): " + (r.Issue.Length > 0 ? r.Issue : "검수사유를 5자 이상 입력하세요."))) + (invalid.Length > 20 ? $"\n… 외 {invalid.Length - 20}행" : ""));

        // Validating before the backup and archiving makes bad input fail before any file is
        // written.
        using (var preflight = Open())
        {
            EnsureMeatReviewSchema(preflight);
            foreach (var r in checkedRows) ValidateReviewEntry(preflight, null, r.Input);
        }
        // Each purchase item must be reviewed as a whole. Its rows need distinct trace numbers,
        // and every row must share the same verified weight and prepared snapshot. Allocations
        // must sum to the verified weight within 0.001, and every plan row for the item must be
        // checked. For example, verified 20 split 12 + 8 passes, while 12 + 7.5 fails. Without a
        // verified weight the sum is not checked.
        foreach (var group in checkedRows.GroupBy(r => r.Input.ItemId))
        {
            var first = group.First().Input;
            var names = group.Select(r => r.Input.TraceNo).Distinct().Count();
            // 번호가 겹치지 않고 실중량·미리보기 기준이 같으며, 실중량이 있으면 배분 kg 합이 실중량과 맞아야 한다.
            bool whole = names == group.Count() && !group.Any(r => r.Input.VerifiedKg != first.VerifiedKg || r.Snapshot != group.First().Snapshot)
                && (first.VerifiedKg is not { } rk || Math.Abs(group.Sum(r => r.Input.AllocationKg ?? 0) - rk) <= 0.001m);
            if (!whole) throw new ArgumentException($"매입행 {first.ItemId}: 한 매입행의 전체 번호와 kg 배분을 함께 확인하세요. 부분 배분·중복 번호는 저장하지 않습니다.");
            if (plan.Rows.Count(r => r.Input.ItemId == first.ItemId) != group.Count()) throw new ArgumentException($"매입행 {first.ItemId}: 분할 매입행은 배분 행 전체를 함께 체크하세요.");
        }

        // The database copy is taken before anything is written and named with local time and a
        // GUID. RehearseMeatReview passes false.
        var backup = "";
        if (makeBackup)
        {
            var dir = Path.Combine(Path.GetDirectoryName(_databasePath)!, "backups");
            Directory.CreateDirectory(dir);
            backup = Path.Combine(dir, $"이력묶음검수_전_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.db");
            BackupTo(backup);
        }

        // 트랜잭션 시작 전에 원본 파일을 보관하고 해시가 검수 목록과 같은지 확인한다.
        var docById = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // Finds or adds an archived document for each checked row and maps its hash to the
        // document id. Rows sharing a hash, in any case, share one entry. The archived document
        // must be allowed as lot evidence and carry the same hash.
        foreach (var r in checkedRows)
        {
            var e = r.Input;
            long id = FindOrAddMeatDocument(e.SourceFile, "거래명세서 원본", "매입 원본 · 묶음 검수", DateTime.ParseExact(e.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), $"매입 #{e.TransactionId} · 원본행 {e.SourceLine}");
            // Single throws if the returned id is not among the listed documents.
            var document = GetMeatDocuments().Single(d => d.Id == id);
            if (!LotEvidenceAllowed(document) || !document.Hash.Equals(e.SourceHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("보관한 원본과 검수 목록이 다릅니다.");
            VerifiedMeatDocumentPath(document);
            docById[e.SourceHash] = id;
        }

        using var db = Open();
        EnsureMeatReviewSchema(db);
        using var tx = db.BeginTransaction();
        // Reading the business number inside the transaction aborts the save if it changed after
        // the preview.
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "select value from app_settings where key='company.business_number'";
            if (MeatReviewCsv.Biz(Convert.ToString(cmd.ExecuteScalar()) ?? "") != plan.CompanyBiz) throw new InvalidOperationException("저장 전 사업장 정보가 변경되었습니다. 다시 검수하세요.");
        }

        var saved = new List<MeatReviewSaved>();
        foreach (var group in checkedRows.GroupBy(r => r.Input.ItemId))
        {
            var first = group.First();
            var e = first.Input;
            var currentSnapshot = ReviewSnapshot(db, tx, e.ItemId);
            var inputKey = ReviewInputKey(group);
            var previous = ReviewQuery(db, tx, "select input_key,after_snapshot from meat_link_reviews where item_id=@id", e.ItemId).FirstOrDefault();
            // Idempotent means this item already has a review whose input key and after-snapshot
            // match now, so the same plan was applied and nothing changed since. In that case the
            // prepared snapshot need not match, because that earlier apply altered the data. No
            // rows are written; only existing lot ids are reported.
            bool idempotent = previous != null && previous[0] == inputKey && previous[1] == currentSnapshot;
            if (!idempotent && currentSnapshot != first.Snapshot) throw new InvalidOperationException("다른 사용자가 매입·로트·검수 정보를 바꿨습니다. 미리보기를 다시 만드세요.");
            foreach (var row in group)
            {
                ValidateReviewEntry(db, tx, row.Input);
                if (row.ScaleSnapshot != ReviewScaleSnapshot(db, tx, row.Input.ScalePluId)) throw new InvalidOperationException("저울 품목표가 변경되었습니다. 다시 선택하세요.");
            }
            var existing = ReviewQuery(db, tx, "select id,trace_no,in_kg from meat_lots where purchase_item_id=@id order by id", e.ItemId);
            // Each existing lot of the item must match exactly one row by trace number. A matching
            // row's allocation must equal the lot's in_kg, compared as text after
            // MeatPage.Decimal. Rows with no existing lot may add one.
            if (existing.Any(l => group.Count(r => r.Input.TraceNo == l[1]) != 1) || group.Any(r => existing.Any(l => l[1] == r.Input.TraceNo && l[2] != MeatPage.Decimal(r.Input.AllocationKg!.Value)))) throw new InvalidOperationException("기존 로트 번호·중량과 다릅니다. 묶음 저장으로 기존 로트를 덮어쓰지 않습니다.");
            if (!idempotent)
            {
                // Species, part, grade and slaughterhouse must be identical across the group, or
                // Single throws. The source text lists every row's file, page, line and hash. The
                // stored revision, or 0 if there is no detail, is passed on.
                var detail = ReadMeatDetails(db, false, tx).GetValueOrDefault(e.ItemId) ?? new("", "", "", "", "", "", null, "", "", false, 0);
                var source = string.Join(" · ", group.Select(r => $"{r.Input.SourceFile} / {r.Input.Page}쪽 {r.Input.SourceLine}행 / SHA256 {r.Input.SourceHash}"));
                SaveMeatDetailCore(db, tx, e.ItemId, new(group.Select(r => r.Input.Species).Distinct().Single(), group.Select(r => r.Input.Part).Distinct().Single(), group.Select(r => r.Input.Grade).Distinct().Single(), group.Select(r => r.Input.Slaughterhouse).Distinct().Single(), "", "", e.VerifiedKg, source, e.VerifiedKg is null ? "실중량 확인 대기" : "", true, detail.Revision), false);
                // Existing trace text, if present, must give the same sorted candidate set as the
                // reviewed numbers. The stored value is then replaced by the sorted numbers joined
                // with ", ", so rows B and A store "A, B".
                var currentOrigin = ReviewQuery(db, tx, "select trace_no from meat_trace_nos where item_id=@id", e.ItemId).FirstOrDefault()?[0] ?? "";
                var expected = group.Select(r => r.Input.TraceNo).Order().ToArray();
                if (currentOrigin.Length > 0 && !MeatTradeLedgerPage.MemoTraceCandidates(currentOrigin).Order().SequenceEqual(expected)) throw new InvalidOperationException("전용 번호와 원문 후보가 충돌합니다. 직접 검수 후 수정하세요.");
                SetMeatTraceNoCore(db, tx, e.ItemId, string.Join(", ", expected));
            }

            foreach (var row in group)
            {
                var input = row.Input;
                var existingLot = existing.FirstOrDefault(l => l[1] == input.TraceNo);
                long lotId = existingLot != null ? long.Parse(existingLot[0]) : 0;
                // Only rows with an allocation add or update lots. A missing lot is added with the
                // allocated kg and a note naming the reviewer and reason. The lot detail records
                // that row's own source, and a repeated lot-document link is ignored. A row with
                // no allocation and no existing lot reports lot id 0.
                if (!idempotent && input.AllocationKg is { } kg)
                {
                    if (lotId == 0) lotId = AddMeatLotCore(db, tx, input.ItemId, input.TraceNo, kg, 0m, "묶음 원본 검수 · " + reviewer + " · " + input.Reason);
                    var lotDetail = ReadMeatDetails(db, true, tx).GetValueOrDefault(lotId) ?? new("", "", "", "", "", "", null, "", "", false, 0);
                    SaveMeatDetailCore(db, tx, lotId, new(input.Species, input.Part, input.Grade, input.Slaughterhouse, "", "", null, input.SourceFile + $" · {input.Page}쪽 {input.SourceLine}행 · SHA256 {input.SourceHash}", "", true, lotDetail.Revision), true);
                    using var link = db.CreateCommand(); link.Transaction = tx;
                    link.CommandText = "insert into meat_lot_docs(lot_id,doc_id,page) values(@l,@d,@p) on conflict(lot_id,doc_id) do nothing";
                    AddParam(link, "@l", lotId); AddParam(link, "@d", docById[input.SourceHash]); AddParam(link, "@p", input.Page); link.ExecuteNonQuery();
                }
                saved.Add(new(input.ItemId, input.TraceNo, lotId, docById[input.SourceHash], idempotent));
            }
            if (!idempotent)
            {
                // Throwing here, inside the transaction, discards the writes made for every item.
                if (group.Any(r => r.Input.Domain != first.Input.Domain || r.Input.ScalePluId != first.Input.ScalePluId)) throw new ArgumentException("한 매입행의 국내/수입 구분과 저울 품목은 동일하게 검수하세요.");
                using var cmd = db.CreateCommand(); cmd.Transaction = tx;
                // Upserts one review row per item. The after-snapshot is taken after the writes,
                // so a later identical apply is treated as idempotent. The first row's document
                // and hash stand for the whole item.
                cmd.CommandText = "insert into meat_link_reviews(item_id,input_key,after_snapshot,domain,company_biz,scale_plu_id,scale_snapshot,doc_id,source_hash,reviewer,reason) values(@id,@k,@a,@d,@biz,@s,@ss,@doc,@h,@who,@why) on conflict(item_id) do update set input_key=@k,after_snapshot=@a,domain=@d,company_biz=@biz,scale_plu_id=@s,scale_snapshot=@ss,doc_id=@doc,source_hash=@h,reviewer=@who,reason=@why,at=datetime('now','localtime')";
                AddParam(cmd, "@id", e.ItemId); AddParam(cmd, "@k", inputKey); AddParam(cmd, "@a", ReviewSnapshot(db, tx, e.ItemId)); AddParam(cmd, "@d", e.Domain); AddParam(cmd, "@biz", plan.CompanyBiz);
                AddParam(cmd, "@s", e.ScalePluId); AddParam(cmd, "@ss", first.ScaleSnapshot); AddParam(cmd, "@doc", docById[e.SourceHash]); AddParam(cmd, "@h", e.SourceHash); AddParam(cmd, "@who", reviewer.Trim()); AddParam(cmd, "@why", e.Reason.Trim()); cmd.ExecuteNonQuery();
            }
        }
        // Commits only after every group succeeds. The result carries the backup path, or an empty
        // one when no backup was made.
        tx.Commit();
        return new(backup, saved, false);
    }

    /// <summary>
    /// Copies the database into a new temp folder and copies in archived documents whose hash
    /// appears in any plan row. It then applies there without a backup. The result points at the
    /// copy and is flagged as a preview, so the real database is not changed.
    /// </summary>
    public MeatReviewResult RehearseMeatReview(MeatReviewPlan plan, string reviewer)
    {
        RequireMeatReviewCompany(plan);
        var temp = Path.Combine(Path.GetTempPath(), "bjb_review_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        var db = Path.Combine(temp, "preview.db");
        BackupTo(db);
        var copy = new AppDb(db);
        foreach (var doc in GetMeatDocuments().Where(d => plan.Rows.Any(r => r.Input.SourceHash.Equals(d.Hash, StringComparison.OrdinalIgnoreCase))))
        {
            Directory.CreateDirectory(copy.MeatDocumentDirectory);
            File.Copy(VerifiedMeatDocumentPath(doc), Path.Combine(copy.MeatDocumentDirectory, doc.FileName));
        }
        return copy.ApplyMeatReview(plan, reviewer, false) with { Backup = db, Preview = true };
    }
}
