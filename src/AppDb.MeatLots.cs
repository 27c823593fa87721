/*
 * Keeps the records for meat lot traceability: lots tied to purchase lines, weight movements
 * against those lots, and scanned documents stored beside the database. Every write first calls
 * AppMode.EnsureWritable, opens its own connection, runs EnsureMeatManagementSchema and, where it
 * reads before writing, does both in one transaction. A lot's remaining weight is never stored; it
 * is its in_kg minus the sum of its movements, where a cancellation is a negative movement.
 * Documents are copied under random names, fingerprinted with SHA-256, and checked against that
 * fingerprint again before a path is handed out.
 */
using System.Data;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MimeKit;
using MimeKit.Utils;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using ZXing;
using ZXing.QrCode;
using TextWriter = System.IO.TextWriter;
using StringReader = System.IO.StringReader;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Net.Http;
using PDFtoImage;
namespace JalvaTec;
sealed partial class AppDb
{
    /// <summary>
    /// Runs at the start of every public entry point, so the tables exist before use. Weights and
    /// box counts are stored as text written with the invariant culture and read back through Dec.
    /// Because SQLite treats NULLs as distinct in unique constraints, lots whose purchase_item_id
    /// was set to null do not collide on (purchase_item_id, trace_no).
    /// </summary>
    private void EnsureMeatManagementSchema(SqliteConnection db)
    {
        ExecuteSchema(db, """
create table if not exists meat_lots (
    id integer primary key, purchase_item_id integer references transaction_items(id) on delete set null,
    purchase_tx_id integer not null,
    trace_no text not null, name text not null, origin text not null, in_date text not null,
    in_kg text not null, boxes text not null, site_state text not null default '미확인', note text not null default '',
    created_at text not null default (datetime('now','localtime')),
    unique(purchase_item_id, trace_no));
create table if not exists meat_lot_moves (
    id integer primary key, lot_id integer not null references meat_lots(id) on delete restrict,
    kind text not null check(kind in ('판매','폐기·감량','매입반품','취소')), kg text not null,
    move_date text not null, note text not null, created_at text not null default (datetime('now','localtime')));
create table if not exists meat_move_cancellations (
    original_id integer primary key references meat_lot_moves(id), reversal_id integer not null unique references meat_lot_moves(id));
create table if not exists meat_docs (
    id integer primary key, kind text not null, title text not null, doc_date text not null,
    expire_date text not null, keep_until text not null, file_name text not null, sha256 text not null unique,
    note text not null, created_at text not null default (datetime('now','localtime')));
""");
        // Columns added after the table's first version; the '' defaults give existing rows empty
        // values, and an empty deleted_at is what marks a document as active.
        EnsureColumn(db, "meat_docs", "person", "text not null default ''");
        EnsureColumn(db, "meat_docs", "source", "text not null default ''");
        EnsureColumn(db, "meat_docs", "orig_name", "text not null default ''");
        EnsureColumn(db, "meat_docs", "deleted_at", "text not null default ''");
        EnsureColumn(db, "meat_docs", "folder", "text not null default ''");
        EnsureDocFolderSchema(db);
    }

    /// <summary>
    /// Builds each lot in three steps: the lot row, a per-lot OutKg, and a detail chosen from the
    /// lot's own record or its purchase line.
    /// </summary>
    public List<MeatLot> GetMeatLots()
    {
        using var db = Open(); EnsureMeatManagementSchema(db);
        EnsureMeatDetailSchema(db);
        var details = ReadMeatDetails(db, true); var tradeDetails = ReadMeatDetails(db, false);
        using var cmd = db.CreateCommand();
        // coalesce turns an unlinked lot's item id into 0. The last column is 1 only when the lot
        // has lost its purchase line and its purchase transaction row is gone too; it becomes
        // TxDeleted.
        cmd.CommandText = "select id,coalesce(purchase_item_id,0),trace_no,name,origin,in_date,in_kg,boxes,site_state,note,(purchase_item_id is null and not exists(select 1 from transactions t where t.id=meat_lots.purchase_tx_id)) from meat_lots order by in_date desc,id desc";
        var lots = new List<MeatLot>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) lots.Add(new MeatLot(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), Dec(reader.GetValue(6)), Dec(reader.GetValue(7)), 0m, reader.GetString(8), reader.GetString(9)) { TxDeleted = reader.GetInt64(10) != 0 });
        // All movements are read once and filtered per lot in memory. Cancellations carry negative
        // kg, so a 10 kg sale and its reversal add up to 0 kg out.
        var movements = ReadMeatMoves(db);
        // Out kg comes from the movement list. The lot's own detail wins; otherwise the purchase line's
        // detail is inherited without its revision and verified weight.
        return lots.Select(lot => lot with
        {
            OutKg = movements.Where(m => m.LotId == lot.Id).Sum(m => m.Kg),
            Detail = details.GetValueOrDefault(lot.Id)
                ?? (tradeDetails.GetValueOrDefault(lot.PurchaseItemId) is { } item
                    ? item with { Revision = 0, VerifiedKg = null }
                    : new MeatDetail("", "", "", "", "", "", null, "", "", false, 0)),
        }).ToList();
    }
    /// <summary>
    /// Public entry that validates the input and wraps AddMeatLotCore in its own transaction,
    /// committing only after the insert succeeded.
    /// </summary>
    public long AddMeatLot(long itemId, string traceNo, decimal kg, decimal boxes, string note)
    {
        AppMode.EnsureWritable();
        traceNo = traceNo.Trim();
        // TraceFormat only checks the shape of the number; the message says real validity must
        // still be confirmed on the site.
        if (!MeatManagementRules.TraceFormat(traceNo)) throw new ArgumentException("이력번호 형식을 확인하세요. 숫자 12자리, L+숫자 14자리 또는 수입 묶음번호 숫자 24자리입니다. 번호의 실제 유효성은 사이트에서 확인하세요.");
        if (kg <= 0m || boxes < 0m) throw new ArgumentException("입고 중량은 0보다 커야 하고 박스 수는 음수일 수 없습니다.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        var id = AddMeatLotCore(db, tx, itemId, traceNo, kg, boxes, note);
        tx.Commit(); return id;
    }
    /// <summary>
    /// Repeats the checks so a caller supplying its own transaction gets the same rules. Returns
    /// the new lot id.
    /// </summary>
    static long AddMeatLotCore(SqliteConnection db, SqliteTransaction tx, long itemId, string traceNo, decimal kg, decimal boxes, string note)
    {
        traceNo = traceNo.Trim();
        if (!MeatManagementRules.TraceFormat(traceNo) || kg <= 0m || boxes < 0m) throw new ArgumentException("이력번호·kg·박스 수를 확인하세요.");
        // 매입 줄이 있고 이 전표에 재연결 대기 로트가 없을 때만 삽입한다.
        using var ok = db.CreateCommand(); ok.Transaction = tx;
        // The insert selects from the purchase line, so zero rows are written unless the item
        // exists, belongs to a Purchase transaction, has positive quantity, and that transaction
        // has no unlinked lot waiting. Name, origin and in_date are copied from the purchase line
        // and transaction. A second lot with the same trace number on the same line fails the
        // unique constraint.
        ok.CommandText = "insert into meat_lots(purchase_item_id,purchase_tx_id,trace_no,name,origin,in_date,in_kg,boxes,note)\r\nselect i.id,t.id,@trace,i.product_name,coalesce(i.origin,''),t.tx_date,@kg,@boxes,@note\r\nfrom transaction_items i join transactions t on t.id=i.transaction_id\r\nwhere i.id=@item and t.kind='Purchase' and i.quantity>0\r\n  and not exists(select 1 from meat_lots old where old.purchase_tx_id=t.id and old.purchase_item_id is null);";
        AddParam(ok, "@item", itemId); AddParam(ok, "@trace", traceNo); AddParam(ok, "@kg", kg.ToString(CultureInfo.InvariantCulture)); AddParam(ok, "@boxes", boxes.ToString(CultureInfo.InvariantCulture)); AddParam(ok, "@note", note.Trim());
        if (ok.ExecuteNonQuery() != 1) throw new InvalidOperationException("매입 행이 변경되었거나 반품입니다. 이 전표에 재연결 대기 로트가 있으면 먼저 재연결하세요.");
        // last_insert_rowid is per connection, so it must run on this connection inside the same
        // transaction.
        using var id = db.CreateCommand(); id.Transaction = tx; id.CommandText = "select last_insert_rowid()";
        return Convert.ToInt64(id.ExecuteScalar());
    }
    /// <summary>
    /// Accepts the caller's transaction because Microsoft.Data.Sqlite rejects commands whose
    /// Transaction does not match the one open on the connection. Rows come back in id order.
    /// </summary>
    static List<MeatMovement> ReadMeatMoves(SqliteConnection db, SqliteTransaction? tx = null)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select id,lot_id,kind,kg,move_date,note from meat_lot_moves order by id";
        using var reader = cmd.ExecuteReader(); var result = new List<MeatMovement>();
        while (reader.Read()) result.Add(new MeatMovement(reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), Dec(reader.GetValue(3)), reader.GetString(4), reader.GetString(5)));
        return result;
    }
    /// <summary>
    /// Filters in memory over all movements; the list includes '취소' reversal rows.
    /// </summary>
    public List<MeatMovement> GetMeatMovements(long lotId)
    {
        using var db = Open(); EnsureMeatManagementSchema(db);
        return ReadMeatMoves(db).Where(m => m.LotId == lotId).ToList();
    }
    /// <summary>
    /// Only the three business kinds are accepted here; '취소' rows are written only by
    /// CancelMeatMovement. A note is required.
    /// </summary>
    public void AddMeatMovement(long lotId, string kind, decimal kg, DateTime date, string note)
    {
        AppMode.EnsureWritable();
        if (kind is not ("판매" or "폐기·감량" or "매입반품") || kg <= 0m || String.IsNullOrWhiteSpace(note)) throw new ArgumentException("구분·중량과 거래처 또는 처리 사유를 입력하세요.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        using var lotCmd = db.CreateCommand(); lotCmd.Transaction = tx;
        // The lot must still be linked to a purchase line; unlinked lots cannot be drawn down
        // until RelinkMeatLot is done.
        lotCmd.CommandText = "select in_kg,in_date from meat_lots where id=@id and purchase_item_id is not null";
        AddParam(lotCmd, "@id", lotId); using var r = lotCmd.ExecuteReader();
        if (!r.Read()) throw new InvalidOperationException("원래 매입이 변경되었거나 로트를 찾을 수 없습니다. 매입 행을 다시 연결하세요.");
        var total = Dec(r.GetValue(0)); var inDate = r.GetString(1); r.Close();
        // in_date is expected in yyyy-MM-dd form. The movement date is compared by day, so a
        // movement on the receiving day itself is allowed.
        if (date.Date < DateTime.ParseExact(inDate, "yyyy-MM-dd", CultureInfo.InvariantCulture)) throw new ArgumentException("입고일 이전에는 차감할 수 없습니다.");
        // 잔량 계산과 삽입을 같은 쓰기 트랜잭션에서 수행한다.
        var used = ReadMeatMoves(db, tx).Where(m => m.LotId == lotId).Sum(m => m.Kg);
        // Example: in_kg 20, sales of 5 and 3, and a reversal of the 3 give used = 5 and a
        // remainder of 15, so 15 kg passes and 16 kg is rejected. Because the check and the insert
        // share one transaction, a competing write cannot slip in between.
        if (kg > total - used) throw new InvalidOperationException("잔량을 초과합니다. 다른 PC에서 처리했을 수 있으니 다시 조회하세요.");
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "insert into meat_lot_moves(lot_id,kind,kg,move_date,note) values(@id,@kind,@kg,@date,@note)";
        AddParam(cmd, "@id", lotId); AddParam(cmd, "@kind", kind); AddParam(cmd, "@kg", kg.ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@date", D(date)); AddParam(cmd, "@note", note.Trim()); cmd.ExecuteNonQuery();
        tx.Commit();
    }
    /// <summary>
    /// Single update with no transaction. The state and a timestamped evidence line are appended to
    /// note, so the note keeps a history of every check.
    /// </summary>
    public void SetMeatSiteState(long lotId, string state, string evidence)
    {
        AppMode.EnsureWritable();
        if (state is not ("미확인" or "일치" or "사이트에 없음" or "수량 차이") || String.IsNullOrWhiteSpace(evidence)) throw new ArgumentException("대조 상태와 확인 근거를 입력하세요.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update meat_lots set site_state=@s,note=note || char(10) || @n where id=@id";
        AddParam(cmd, "@s", state); AddParam(cmd, "@n", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 대조 {state}: {evidence.Trim()}"); AddParam(cmd, "@id", lotId);
        // Zero affected rows means the id did not match any lot.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("로트를 찾을 수 없습니다.");
    }
    /// <summary>
    /// Cancels by inserting a negative reversal and recording the pair; the original row is never
    /// changed or deleted.
    /// </summary>
    public void CancelMeatMovement(long moveId, string reason)
    {
        AppMode.EnsureWritable();
        if (String.IsNullOrWhiteSpace(reason)) throw new ArgumentException("취소 사유를 입력하세요.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        var original = ReadMeatMoves(db, tx).SingleOrDefault(m => m.Id == moveId);
        // Reversal rows have negative kg, so this also keeps a reversal from being cancelled.
        if (original is null || original.Kg <= 0m) throw new InvalidOperationException("취소할 원래 처리 기록을 선택하세요.");
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "insert into meat_lot_moves(lot_id,kind,kg,move_date,note) values(@lot,'취소',@kg,@d,@n); select last_insert_rowid()";
        // The reversal is dated today, not on the original's date, and its note names the original
        // record id.
        AddParam(cmd, "@lot", original.LotId); AddParam(cmd, "@kg", (-original.Kg).ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@d", D(DateTime.Today)); AddParam(cmd, "@n", $"기록 #{moveId} 취소: {reason.Trim()}");
        var reversal = Convert.ToInt64(cmd.ExecuteScalar());
        // original_id is the primary key of meat_move_cancellations, so cancelling the same record
        // twice fails here. The transaction is then disposed without Commit, which also discards
        // the reversal row inserted above.
        cmd.CommandText = "insert into meat_move_cancellations(original_id,reversal_id) values(@o,@r)";
        AddParam(cmd, "@o", moveId); AddParam(cmd, "@r", reversal); cmd.ExecuteNonQuery();
        tx.Commit();
    }
    /// <summary>
    /// expected is the lot as the caller last saw it. The update applies only if trace_no, in_kg,
    /// boxes and note in the database still match it.
    /// </summary>
    public void EditMeatLot(MeatLot expected, string trace, decimal kg, decimal boxes, string reason)
    {
        AppMode.EnsureWritable();
        trace = trace.Trim();
        if (!MeatManagementRules.TraceFormat(trace) || kg <= 0m || boxes < 0m || String.IsNullOrWhiteSpace(reason)) throw new ArgumentException("번호·중량·박스 수와 수정 사유를 확인하세요.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var tx = db.BeginTransaction();
        // The new in_kg may equal the net weight already drawn down (remainder 0) but may not be
        // smaller.
        if (ReadMeatMoves(db, tx).Where(m => m.LotId == expected.Id).Sum(m => m.Kg) > kg) throw new InvalidOperationException("이미 차감한 중량보다 입고 중량을 작게 고칠 수 없습니다. 잘못된 차감부터 취소하세요.");
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // Changing the number or weight resets site_state to '미확인' and appends a before → after
        // memo. The old-value match compares stored text against the invariant-culture form of
        // expected's values.
        cmd.CommandText = "update meat_lots set trace_no=@trace,in_kg=@kg,boxes=@boxes,site_state='미확인',note=note || char(10) || @memo\r\nwhere id=@id and trace_no=@oldtrace and in_kg=@oldkg and boxes=@oldboxes and note=@oldnote;";
        AddParam(cmd, "@id", expected.Id); AddParam(cmd, "@trace", trace);
        AddParam(cmd, "@kg", kg.ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@boxes", boxes.ToString(CultureInfo.InvariantCulture));
        AddParam(cmd, "@oldtrace", expected.TraceNo); AddParam(cmd, "@oldkg", expected.InKg.ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@oldboxes", expected.Boxes.ToString(CultureInfo.InvariantCulture)); AddParam(cmd, "@oldnote", expected.Note);
        AddParam(cmd, "@memo", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 수정 전 {expected.TraceNo}, {expected.InKg}kg, {expected.Boxes}박스 → {trace}, {kg}kg, {boxes}박스: {reason.Trim()}");
        // Zero rows means another edit changed one of the compared fields first; the transaction
        // is dropped without commit.
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("다른 화면에서 변경되었습니다. 새로고침 후 다시 수정하세요.");
        tx.Commit();
    }
    // 삭제된 전표를 복원하면 연결이 끊긴 로트를 새 전표 id로 옮기고,
    // 품목 줄은 사용자가 다시 연결하도록 대조 상태를 미확인으로 되돌린다.
    private void RebaseRestoredMeatLots(long originalId, long restoredId)
    {
        // Has no writable-mode check and no check on affected rows; if no unlinked lot points at
        // originalId, nothing happens.
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        // Only lots whose purchase line was cleared are moved; lots still linked to an item keep
        // their transaction id.
        cmd.CommandText = "update meat_lots set purchase_tx_id=@new,site_state='미확인',note=note || char(10) || @note where purchase_tx_id=@old and purchase_item_id is null";
        AddParam(cmd, "@new", restoredId); AddParam(cmd, "@old", originalId);
        AddParam(cmd, "@note", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 매입 전표 #{originalId} → #{restoredId} 휴지통 복원. 품목 줄 재연결 필요.");
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Points a lot at a purchase line, but only at a line of the lot's own purchase_tx_id. A lot
    /// deleted with its transaction therefore needs RebaseRestoredMeatLots first.
    /// </summary>
    public void RelinkMeatLot(long lotId, long itemId, string reason)
    {
        AppMode.EnsureWritable();
        if (String.IsNullOrWhiteSpace(reason)) throw new ArgumentException("재연결 사유를 입력하세요.");
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        // The lot is not required to be unlinked, so a linked lot can also be moved to another
        // positive-quantity line of the same purchase. A line that already holds this trace number
        // violates the unique constraint.
        cmd.CommandText = """
update meat_lots set purchase_item_id=@item,site_state='미확인',note=note || char(10) || @note
where id=@id and exists(select 1 from transaction_items i join transactions t on t.id=i.transaction_id
    where i.id=@item and t.id=meat_lots.purchase_tx_id and t.kind='Purchase' and i.quantity>0);
""";
        AddParam(cmd, "@id", lotId); AddParam(cmd, "@item", itemId); AddParam(cmd, "@note", $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 매입 줄 #{itemId} 재연결: {reason.Trim()}");
        if (cmd.ExecuteNonQuery() != 1) throw new InvalidOperationException("원래 매입 전표의 줄만 연결할 수 있습니다. 삭제된 전표라면 먼저 휴지통에서 복원하세요.");
    }



    /// <summary>
    /// Resolves to receipts/축산물 next to the database file, so documents move with the database
    /// folder.
    /// </summary>
    internal string MeatDocumentDirectory => Path.Combine(Path.GetDirectoryName(_databasePath)!, "receipts", "축산물");
    public List<MeatDocument> GetMeatDocuments() => ReadDocuments(false);
    /// <summary>
    /// The trash flag picks rows with a non-empty deleted_at; both lists are newest document date
    /// first, ties broken by higher id.
    /// </summary>
    internal List<MeatDocument> ReadDocuments(bool trash)
    {
        using var db = Open(); EnsureMeatManagementSchema(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id,kind,title,doc_date,expire_date,keep_until,file_name,sha256,note,person,source,orig_name,deleted_at,folder from meat_docs where " + (trash ? "deleted_at<>''" : "deleted_at=''") + " order by doc_date desc,id desc";
        using var r = cmd.ExecuteReader(); var docs = new List<MeatDocument>();
        while (r.Read()) docs.Add(new MeatDocument(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11), r.GetString(12), r.GetString(13)));
        return docs;
    }
    /// <summary>
    /// Plain entry point: no person, source tag, original name or folder, and office formats are
    /// not allowed.
    /// </summary>
    public long AddMeatDocument(string source, string kind, string title, DateTime date, string expires, string keepUntil, string note) =>
        AddDocumentCore(source, kind, title, date, expires, keepUntil, note, "", "", "", false, "").Id;
    /// <summary>
    /// Returns the document id and whether an earlier trashed document was brought back instead of
    /// a new row being made. The copy is made before any database work, so each failure path below
    /// removes it.
    /// </summary>
    internal (long Id, bool Restored) AddDocumentCore(string source, string kind, string title, DateTime date, string expires, string keepUntil, string note, string person, string sourceTag, string origName, bool office, string folder)
    {
        AppMode.EnsureWritable();
        // Office extensions from DocCabinet are accepted only when office is true; otherwise only
        // PDF, JPG and PNG.
        var ext = Path.GetExtension(source).ToLowerInvariant(); if (ext is not (".pdf" or ".jpg" or ".jpeg" or ".png") && !(office && DocCabinet.OfficeExtensions.Contains(ext))) throw new ArgumentException(office ? "PDF·사진(JPG·PNG)·한글·엑셀·워드 파일만 넣을 수 있습니다." : "PDF·JPG·PNG 파일을 선택하세요."); if (String.IsNullOrWhiteSpace(title) || String.IsNullOrWhiteSpace(kind)) throw new ArgumentException("서류 종류와 제목을 입력하세요.");
        // Expiry and keep-until dates may be empty or yyyy-MM-dd; anything else stops the add
        // before any file is copied.
        foreach (var value in new[] { expires, keepUntil }) if (value.Length > 0 && !DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new ArgumentException("날짜는 yyyy-MM-dd로 입력하세요. 미정이면 비워 두세요.");
        Directory.CreateDirectory(MeatDocumentDirectory);
        // A fresh GUID name keeps different uploads with the same original name apart; Copy with
        // overwrite false throws rather than replace a file.
        var name = Guid.NewGuid().ToString("N") + ext;
        var destination = Path.Combine(MeatDocumentDirectory, name);
        File.Copy(source, destination, false);
        try
        {
            string hash;
            // The hash is taken from the stored copy, not the source, so it matches what
            // VerifiedMeatDocumentPath will hash later.
            using (var stream = File.OpenRead(destination)) hash = Convert.ToHexString(SHA256.HashData(stream));
            using var db = Open(); EnsureMeatManagementSchema(db);
            using var cmd = db.CreateCommand();
            // 삭제한 것과 같은 파일을 다시 담으면 같은 서류가 돌아온다
            cmd.CommandText = "select id from meat_docs where sha256=@h and deleted_at<>''";
            AddParam(cmd, "@h", hash);
            // Microsoft.Data.Sqlite returns integer columns as long, so a match gives the trashed
            // id; the new copy is deleted and the old document restored.
            if (cmd.ExecuteScalar() is long restored) { File.Delete(destination); RestoreDocument(restored); return (restored, true); }
            // A file identical to an active document fails the unique sha256 constraint here, and
            // the catch deletes the copy.
            cmd.CommandText = "insert into meat_docs(kind,title,doc_date,expire_date,keep_until,file_name,sha256,note,person,source,orig_name,folder) values(@k,@t,@d,@e,@u,@f,@h,@n,@p,@s,@o,@fo); select last_insert_rowid()";
            AddParam(cmd, "@k", kind); AddParam(cmd, "@t", title.Trim()); AddParam(cmd, "@d", D(date)); AddParam(cmd, "@e", expires); AddParam(cmd, "@u", keepUntil); AddParam(cmd, "@f", name); AddParam(cmd, "@n", note.Trim()); AddParam(cmd, "@p", person.Trim()); AddParam(cmd, "@s", sourceTag); AddParam(cmd, "@o", origName); AddParam(cmd, "@fo", folder);
            return (Convert.ToInt64(cmd.ExecuteScalar()), false);
        }
        catch { File.Delete(destination); throw; }
    }
    /// <summary>
    /// Trashed document files live in a subfolder of the document directory.
    /// </summary>
    internal string DocumentTrashDirectory => Path.Combine(MeatDocumentDirectory, "휴지통");
    public string VerifiedMeatDocumentPath(MeatDocument document)
    {
        // A stored name with any directory part is refused, so the path can only name a file
        // directly inside the chosen folder.
        if (Path.GetFileName(document.FileName) != document.FileName) throw new InvalidDataException("잘못된 서류 경로입니다.");
        var folder = document.DeletedAt.Length > 0 ? DocumentTrashDirectory : MeatDocumentDirectory;
        var path = Path.Combine(folder, document.FileName);
        using var stream = File.OpenRead(path);
        // Convert.ToHexString yields uppercase hex, the same form stored at insert. A missing file
        // throws from OpenRead before this comparison.
        if (Convert.ToHexString(SHA256.HashData(stream)) != document.Hash) throw new InvalidDataException("보관 후 파일이 변경되었습니다. 원본을 확인하세요.");
        return path;
    }

    /// <summary>
    /// Ensures the schemas this table depends on before creating it. Each purchase line has at most
    /// one review row, removed with the line.
    /// </summary>
    private void EnsureMeatReviewSchema(SqliteConnection db)
    {
        EnsureHygieneSchema(db); EnsureMeatDetailSchema(db); EnsureMeatScanSchema(db); EnsureScaleCatalogSchema(db);
        // 근거의 현재 상태를 저장·대조해야 승인 뒤 다른 PC가 조회만으로 근거를 바꿔도 반영을 막을 수 있다.
        ExecuteSchema(db, """
create table if not exists meat_link_reviews (
    item_id integer primary key references transaction_items(id) on delete cascade,
    input_key text not null, after_snapshot text not null, domain text not null, company_biz text not null,
    scale_plu_id integer not null default 0, scale_snapshot text not null, doc_id integer not null, source_hash text not null,
    reviewer text not null, reason text not null, at text not null default (datetime('now','localtime')));
""");
    }
    /// <summary>
    /// SHA-256 of the value's JSON with default serializer settings, as uppercase hex; equal hashes
    /// need the same values serialized in the same property order.
    /// </summary>
    private static string ReviewHash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private static List<string[]> ReviewQuery(SqliteConnection db, SqliteTransaction tx, string sql, long id)
    {
        using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; AddParam(cmd, "@id", id);
        using var r = cmd.ExecuteReader(); var rows = new List<string[]>();
        while (r.Read()) rows.Add(Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture) ?? "").ToArray());
        return rows;
    }
}
