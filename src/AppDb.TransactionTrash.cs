/*
 * Reads and writes the SQLite tables behind business cards, partner notes, the transaction trash
 * and customs pass data (product pass info, imported lots and outgoing reports). Most methods open
 * their own connection through Open and dispose it on return, and batch writes run inside one
 * SQLite transaction. A trash restore first claims the trash row by deleting it, then deserializes
 * the stored payload and hands it to SaveTransaction. If any of that fails, the row is put back.
 * While that save runs, the thread-static line VAT list and the suppress flag hold restore-only
 * state, and both are cleared afterwards.
 */
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    /// <summary>
    /// Holds the line VAT entries read from a trash payload only while RestoreTrashTransaction's
    /// SaveTransaction call runs; because it is per thread, a save running on another thread at the
    /// same time sees null.
    /// </summary>
    [ThreadStatic]
    private static List<TrashLineVat>? _restoreLineVats;
    /// <summary>
    /// True only during the SaveTransaction call inside a restore and reset in its finally; the
    /// restore then raises its own Restored change once the new id is known.
    /// </summary>
    private bool _suppressTransactionChanged;
    /// <summary>
    /// Merges group names into each listed card inside one transaction, reusing one prepared
    /// command and changing only its two parameter values per card. Ids with no stored card are
    /// skipped without error, and an empty id list commits nothing.
    /// </summary>
    public void SetBusinessCardGroups(IEnumerable<long> ids, IEnumerable<string> add, IEnumerable<string> remove)
    {
        var addList = add.ToList();
        var removeSet = remove.ToHashSet(StringComparer.Ordinal);
        // Loads every card (empty search) on its own connection before the write transaction
        // opens, so the merge starts from the groups stored at that moment.
        var cards = GetBusinessCards().ToDictionary(c => c.Id);
        using var db = Open();
        EnsureCardFax(db);
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "update business_cards set card_groups=@g where id=@id";
        var ppg = cmd.Parameters.Add("@g", SqliteType.Text);
        var ppi = cmd.Parameters.Add("@id", SqliteType.Integer);
        foreach (var id in ids)
        {
            if (!cards.TryGetValue(id, out var c)) continue;
            // Removals are applied before additions, so a name in both lists ends up present.
            // Example: stored [A, B], remove {B}, add [C, A] gives [A] then [A, C, A], and
            // Distinct keeps first occurrences, giving [A, C].
            var merged = CardGroups.Split(c.Groups).Where(g => !removeSet.Contains(g)).Concat(addList).Distinct().ToList();
            ppg.Value = CardGroups.Join(merged);
            ppi.Value = id;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public List<BusinessCard> GetBusinessCards(string search = "")
    {
        using var db = Open();
        EnsureCardFax(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, company, name, title, phone, mobile, email, memo, image_file, fax, image_back, card_groups from business_cards
where @s = '' or company like @like or name like @like or phone like @like or mobile like @like or fax like @like or memo like @like or card_groups like @like
order by company, name
""";
        AddParam(cmd, "@s", search.Trim()); AddParam(cmd, "@like", $"%{search.Trim()}%");
        var list = new List<BusinessCard>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new BusinessCard(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5),
                r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetString(10), r.GetString(11)));
        return list;
    }
    /// <summary>
    /// An Id of 0 inserts a new row and returns SQLite's last_insert_rowid. Any other Id updates
    /// that row and echoes the same Id back, even if no row had that id. Text fields are trimmed
    /// and a null fax or back image is stored as an empty string.
    /// </summary>
    public long SaveBusinessCard(BusinessCard card)
    {
        using var db = Open();
        EnsureCardFax(db);
        using var cmd = db.CreateCommand();
        if (card.Id == 0)
        {
            cmd.CommandText = """
insert into business_cards(company, name, title, phone, mobile, email, memo, image_file, fax, image_back, card_groups)
values(@company, @name, @title, @phone, @mobile, @email, @memo, @image, @fax, @back, @groups);
select last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
update business_cards set company=@company, name=@name, title=@title, phone=@phone,
    mobile=@mobile, email=@email, memo=@memo, image_file=@image, fax=@fax, image_back=@back, card_groups=@groups where id=@id;
select @id;
""";
            AddParam(cmd, "@id", card.Id);
        }
        AddParam(cmd, "@company", card.Company.Trim()); AddParam(cmd, "@name", card.Name.Trim());
        AddParam(cmd, "@title", card.Title.Trim()); AddParam(cmd, "@back", card.ImageBack ?? "");
        // Splits and rejoins the groups so that stored values always pass through the same
        // CardGroups formatting.
        AddParam(cmd, "@groups", CardGroups.Join(CardGroups.Split(card.Groups)));
        AddParam(cmd, "@phone", card.Phone.Trim()); AddParam(cmd, "@mobile", card.Mobile.Trim());
        AddParam(cmd, "@email", card.Email.Trim()); AddParam(cmd, "@memo", card.Memo.Trim());
        AddParam(cmd, "@image", card.ImageFile.Trim()); AddParam(cmd, "@fax", (card.Fax ?? "").Trim());
        // The insert or update yields no rows, so the scalar comes from the trailing select, which
        // is either the new rowid or the echoed id.
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    public void DeleteBusinessCard(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from business_cards where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A partnerId of 0 turns off the filter and returns every note. Notes come newest note_date
    /// first, and same-date notes come highest id first. The done column is stored as an integer,
    /// and only 1 reads as true.
    /// </summary>
    public List<PartnerNote> GetPartnerNotes(long partnerId = 0)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, partner_id, note_date, kind, content, follow_up, done from partner_notes
where @p = 0 or partner_id = @p
order by note_date desc, id desc
""";
        AddParam(cmd, "@p", partnerId);
        var list = new List<PartnerNote>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PartnerNote(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetString(5), r.GetInt32(6) == 1));
        return list;
    }

    /// <summary>
    /// Follows the same insert-or-update pattern as SaveBusinessCard: Id 0 inserts and returns the
    /// new rowid, and any other Id updates and echoes it. Done is stored as 1 or 0, and NoteDate is
    /// stored as given, without trimming.
    /// </summary>
    public long SavePartnerNote(PartnerNote note)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        if (note.Id == 0)
        {
            cmd.CommandText = """
insert into partner_notes(partner_id, note_date, kind, content, follow_up, done)
values(@p, @d, @kind, @content, @follow, @done);
select last_insert_rowid();
""";
        }
        else
        {
            cmd.CommandText = """
update partner_notes set partner_id=@p, note_date=@d, kind=@kind, content=@content,
    follow_up=@follow, done=@done where id=@id;
select @id;
""";
            AddParam(cmd, "@id", note.Id);
        }

        AddParam(cmd, "@p", note.PartnerId);
        AddParam(cmd, "@d", note.NoteDate);
        AddParam(cmd, "@kind", note.Kind.Trim());
        AddParam(cmd, "@content", note.Content.Trim());
        AddParam(cmd, "@follow", note.FollowUp.Trim());
        AddParam(cmd, "@done", note.Done ? 1 : 0);
        return Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
    }

    public void DeletePartnerNote(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from partner_notes where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Lists trash entries, highest id first, with each entry's serialized payload so the caller
    /// can hand one back to RestoreTrashTransaction.
    /// </summary>
    public List<TrashTransaction> GetTrashTransactions()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, deleted_at, tx_date, kind, partner_name, total, payload
from trash_transactions order by id desc
""";
        var list = new List<TrashTransaction>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TrashTransaction(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetDecimal(5), r.GetString(6)));
        return list;
    }

    /// <summary>
    /// Removes a trash row permanently without claiming it; a restore that tries to claim the same
    /// id afterwards gets null and fails with the already-restored message.
    /// </summary>
    public void DeleteTrashTransaction(long id)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from trash_transactions where id=@id";
        AddParam(cmd, "@id", id);
        cmd.ExecuteNonQuery();
    }

    // 복원 전에 휴지통 행을 선점합니다. 한 트랜잭션에서 읽고 지워 delete의 영향 행 수가 1이면 행을 돌려주고, 다른 창·인스턴스가 먼저 가져간 행이면 null을 돌려줍니다. 실패한 복원은 PutBackTrashRow로 되돌립니다.
    private TrashRow? ClaimTrashRow(long id)
    {
        using var db = Open();
        using var tx = db.BeginTransaction(System.Data.IsolationLevel.Serializable);
        TrashRow? row = null;
        using (var sel = db.CreateCommand())
        {
            sel.Transaction = tx;
            sel.CommandText = "select id, deleted_at, tx_date, kind, partner_name, total, payload from trash_transactions where id=@id";
            AddParam(sel, "@id", id);
            using var r = sel.ExecuteReader();
            if (r.Read()) row = new TrashRow(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4), r.GetDouble(5), r.GetString(6));
        }
        // A missing row returns before any commit; disposing tx then rolls back the empty
        // transaction.
        if (row is null) return null;
        using (var del = db.CreateCommand())
        {
            del.Transaction = tx;
            del.CommandText = "delete from trash_transactions where id=@id";
            AddParam(del, "@id", id);
            if (del.ExecuteNonQuery() != 1) return null;
        }
        // Committing after the confirmed single-row delete is what makes the claim final; every
        // earlier return leaves the trash table unchanged.
        tx.Commit();
        return row;
    }

    /// <summary>
    /// Re-creates a claimed trash row with its original id on a fresh connection, outside any
    /// transaction. Because it uses insert or ignore, a row that already holds that id is left as
    /// is and no error is raised.
    /// </summary>
    private void PutBackTrashRow(TrashRow row)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
insert or ignore into trash_transactions(id, deleted_at, tx_date, kind, partner_name, total, payload)
values(@id, @at, @date, @kind, @partner, @total, @payload)
""";
        AddParam(cmd, "@id", row.Id); AddParam(cmd, "@at", row.DeletedAt); AddParam(cmd, "@date", row.TxDate);
        AddParam(cmd, "@kind", row.Kind); AddParam(cmd, "@partner", row.PartnerName);
        AddParam(cmd, "@total", row.Total); AddParam(cmd, "@payload", row.Payload);
        cmd.ExecuteNonQuery();
    }

    // 보관 기간(기본 30일)이 지난 휴지통 항목을 영구 삭제하고, 삭제한 건수를 돌려줍니다.
    public int PurgeOldTrash(int keepDays = 30)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "delete from trash_transactions where deleted_at < @limit";
        // The cutoff is local time minus keepDays, formatted as text, so the comparison is a
        // string comparison and relies on deleted_at using the same yyyy-MM-dd HH:mm:ss layout.
        // keepDays 0 removes everything deleted before now.
        AddParam(cmd, "@limit", DateTime.Now.AddDays(-keepDays).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Partner and scan entries go to their own restore paths before any claim. Other entries are
    /// claimed, deserialized as a TransactionDraft and saved again. The method returns the id from
    /// SaveTransaction, or 0 for scan entries.
    /// </summary>
    public long RestoreTrashTransaction(TrashTransaction trash)
    {
        if (IsPartnerTrash(trash))
            return RestorePartnerTrash(trash);
        // 스캔 전표는 따로 되살려 검수함·매입 수신함으로 돌려보냅니다.
        if (IsScanTrash(trash))
        {
            RestoreScanTrash(trash);
            // The activity category is chosen by an ordinal suffix test: a Kind ending in "Sale"
            // logs under 매출 and any other Kind under 매입.
            LogActivity(trash.Kind.EndsWith("Sale", StringComparison.Ordinal) ? "매출" : "매입",
                "휴지통에서 복원", $"스캔 건 되살림: {trash.PartnerName} · {UiHelpers.Money(trash.Total)}원 (검수함·매입 수신함으로)");
            return 0;
        }
        // SaveTransaction이 던지면 행을 되돌립니다.
        // 복원은 선점(원자 삭제)을 먼저 하므로 동시에 누른 다른 창·인스턴스는 복원하지 못합니다.
        var row = ClaimTrashRow(trash.Id)
            ?? throw new InvalidOperationException("이미 복원했거나 비운 휴지통 항목입니다. 목록을 다시 확인해 주세요.");
        // Uses the payload read inside the claim instead of the caller's copy, which may come from
        // an older listing.
        trash = trash with { Payload = row.Payload };
        TransactionDraft? draft;
        // Malformed JSON and a JSON null both leave draft null, and both lead to the put-back and
        // the error below.
        try { draft = System.Text.Json.JsonSerializer.Deserialize<TransactionDraft>(trash.Payload); }
        catch (System.Text.Json.JsonException) { draft = null; }
        if (draft is null)
        {
            PutBackTrashRow(row);
            throw new InvalidOperationException("복구 데이터를 읽을 수 없습니다.");
        }
        // 복원 행은 '휴지통에서 복원'으로 기록합니다.
        _activityActionOverride = "휴지통에서 복원";
        // These three fields are set just before the save and cleared together in the finally
        // below, so they shape only this one SaveTransaction call.
        _suppressTransactionChanged = true;
        _restoreLineVats = ReadTrashLineVats(trash.Payload);
        long id;
        // Passes the draft with Id 0, and the returned id is the restored transaction's new id.
        // The old id stays in draft.Id and is passed on to RebaseRestoredMeatLots and to the
        // change event.
        try { id = SaveTransaction(draft with { Id = 0 }); }
        catch { PutBackTrashRow(row); throw; }
        finally { _activityActionOverride = null; _suppressTransactionChanged = false; _restoreLineVats = null; }
        RebaseRestoredMeatLots(draft.Id, id);
        RaiseTransactionChanged(id, TransactionChangeKind.Restored, draft.Id);
        return id;
    }

    // 품목별 세관 품명·대상 여부·단위 중량을 읽습니다.
    public Dictionary<long, PassProductInfo> GetPassProductInfos()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select id, pass_item_name, pass_target, unit_weight_kg from products";
        var list = new Dictionary<long, PassProductInfo>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list[r.GetInt64(0)] = new PassProductInfo(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetDecimal(3));
        return list;
    }

    /// <summary>
    /// Overwrites the three pass fields of one product and trims the item name. An unknown product
    /// id updates nothing and reports nothing.
    /// </summary>
    public void SetProductPassInfo(long productId, string passItemName, int passTarget, decimal unitWeightKg)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update products set pass_item_name=@name, pass_target=@target, unit_weight_kg=@kg where id=@id";
        AddParam(cmd, "@name", passItemName.Trim()); AddParam(cmd, "@target", passTarget);
        AddParam(cmd, "@kg", unitWeightKg); AddParam(cmd, "@id", productId);
        cmd.ExecuteNonQuery();
    }

    // 거래처에 확정해 둔 세관 거래 유형입니다. 없으면 빈 문자열입니다.
    public string GetPartnerPassTradeType(long partnerId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select pass_trade_type from partners where id=@id";
        AddParam(cmd, "@id", partnerId);
        // ExecuteScalar gives null when no partner row exists and DBNull when the column is null,
        // and "as string" turns both into null, so either case returns "".
        return cmd.ExecuteScalar() as string ?? "";
    }

    // 거래처 카드에 세관 거래 유형을 저장합니다. 없는 id는 변경 없이 false 입니다.
    public bool SetPartnerPassTradeType(long partnerId, string tradeType)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = "update partners set pass_trade_type=@t where id=@id";
        AddParam(cmd, "@t", tradeType.Trim());
        AddParam(cmd, "@id", partnerId);
        return cmd.ExecuteNonQuery() > 0;
    }

    // 가져온 세관 물품입니다.
    public List<PassLot> GetPassLots()
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, import_no, dist_id, tx_serial, hs_code, item_name, origin,
       transferor_name, transferor_bizno, received_date, total_kg, remain_kg, status, synced_at
from pass_lots order by received_date, id
""";
        var list = new List<PassLot>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PassLot(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), r.GetString(8), r.GetString(9), r.GetDecimal(10), r.GetDecimal(11),
                r.GetString(12), r.GetString(13)));
        return list;
    }

    // 없는 건은 넣고 있는 건은 갱신합니다. 개수를 (신규, 갱신)으로 돌려줍니다.
    public (int inserted, int updated) UpsertPassLots(IEnumerable<PassLot> lots)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = """
insert into pass_lots(import_no, dist_id, tx_serial, hs_code, item_name, origin,
    transferor_name, transferor_bizno, received_date, total_kg, remain_kg, status, synced_at)
values(@import_no, @dist_id, @tx_serial, @hs_code, @item_name, @origin,
    @transferor_name, @transferor_bizno, @received_date, @total_kg, @remain_kg, @status, @synced_at)
on conflict(import_no, dist_id, tx_serial) do update set
    hs_code=excluded.hs_code, item_name=excluded.item_name, origin=excluded.origin,
    transferor_name=excluded.transferor_name, transferor_bizno=excluded.transferor_bizno,
    received_date=excluded.received_date, total_kg=excluded.total_kg,
    remain_kg=excluded.remain_kg, status=excluded.status, synced_at=excluded.synced_at
""";
        int ins = 0, upd = 0;
        foreach (var l in lots)
        {
            // AddParam appends parameters, so the previous lot's parameters are cleared before
            // this lot's values are added.
            cmd.Parameters.Clear();
            AddParam(cmd, "@import_no", l.ImportNo.Trim()); AddParam(cmd, "@dist_id", l.DistId.Trim());
            AddParam(cmd, "@tx_serial", l.TxSerial.Trim()); AddParam(cmd, "@hs_code", l.HsCode.Trim());
            AddParam(cmd, "@item_name", l.ItemName.Trim()); AddParam(cmd, "@origin", l.Origin.Trim());
            AddParam(cmd, "@transferor_name", l.TransferorName.Trim()); AddParam(cmd, "@transferor_bizno", l.TransferorBizNo.Trim());
            AddParam(cmd, "@received_date", l.ReceivedDate.Trim()); AddParam(cmd, "@total_kg", l.TotalKg);
            AddParam(cmd, "@remain_kg", l.RemainKg); AddParam(cmd, "@status", l.Status.Trim()); AddParam(cmd, "@synced_at", l.SyncedAt);
            // The existence check runs before this lot's upsert, inside the same transaction, so
            // it sees earlier lots from the same batch. Example: two lots with the same key into
            // an empty table count as (1, 1).
            using (var check = db.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = "select count(*) from pass_lots where import_no=@i and dist_id=@d and tx_serial=@t";
                AddParam(check, "@i", l.ImportNo.Trim()); AddParam(check, "@d", l.DistId.Trim()); AddParam(check, "@t", l.TxSerial.Trim());
                if (Convert.ToInt64(check.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0) { upd++; }
                else ins++;
            }
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return (ins, upd);
    }

    // ---- 수불 보고 이력(세관 EDI 신고) -----------------------------------------
    public List<PassReport> GetPassReports(DateTime? from = null)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, transaction_id, sale_date, partner_id, partner_name, trade_type, item_name, origin,
       unit_weight_kg, piece_count, total_kg, deadline, batch_key, status, hold_reason, submitted_at, submit_ref
from pass_reports
where @from = '' or sale_date >= @from
order by sale_date desc, id desc
""";
        AddParam(cmd, "@from", from?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "");
        return ReadPassReports(cmd);
    }

    // 전표 하나에서 파생된 보고 줄들입니다.
    public List<PassReport> GetPassReportsByTransaction(long transactionId)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = """
select id, transaction_id, sale_date, partner_id, partner_name, trade_type, item_name, origin,
       unit_weight_kg, piece_count, total_kg, deadline, batch_key, status, hold_reason, submitted_at, submit_ref
from pass_reports where transaction_id=@tx order by id
""";
        AddParam(cmd, "@tx", transactionId);
        return ReadPassReports(cmd);
    }

    /// <summary>
    /// Maps the 17-column select shared by both report queries. The column order here must match
    /// those select lists exactly. Disposal of the command is left to the caller.
    /// </summary>
    private static List<PassReport> ReadPassReports(SqliteCommand cmd)
    {
        var list = new List<PassReport>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PassReport(r.GetInt64(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3), r.GetString(4),
                r.GetString(5), r.GetString(6), r.GetString(7), r.GetDecimal(8), r.GetDecimal(9), r.GetDecimal(10),
                r.GetString(11), r.GetString(12), r.GetString(13), r.GetString(14), r.GetString(15), r.GetString(16)));
        return list;
    }

    /// <summary>
    /// Wraps the report and its lot allocations in one transaction. If InsertPassReportIn throws,
    /// tx is disposed without commit, so neither the report nor any allocation row remains.
    /// </summary>
    public long InsertPassReport(PassReport r, IReadOnlyList<(long lotId, decimal kg)> allocations)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var id = InsertPassReportIn(db, tx, r, allocations);
        tx.Commit();
        return id;
    }

    /// <summary>
    /// Writes on the caller's connection and transaction so that it can join a larger unit of work.
    /// It inserts the report and takes its rowid, then adds one pass_report_lots row per allocation
    /// linking that id to a lot and an amount in kg. An empty allocation list stores the report
    /// alone.
    /// </summary>
    private static long InsertPassReportIn(SqliteConnection db, SqliteTransaction tx, PassReport r, IReadOnlyList<(long lotId, decimal kg)> allocations)
    {
        long id;
        using (var cmd = db.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = """
insert into pass_reports(transaction_id, sale_date, partner_id, partner_name, trade_type, item_name, origin,
    unit_weight_kg, piece_count, total_kg, deadline, batch_key, status, hold_reason, submitted_at, submit_ref)
values(@tx_id, @sale_date, @partner_id, @partner_name, @trade_type, @item_name, @origin,
    @weight, @count, @total, @deadline, @batch, @status, @hold, @submitted_at, @submit_ref);
select last_insert_rowid();
""";
            AddParam(cmd, "@tx_id", r.TransactionId); AddParam(cmd, "@sale_date", r.SaleDate);
            AddParam(cmd, "@partner_id", r.PartnerId); AddParam(cmd, "@partner_name", r.PartnerName);
            AddParam(cmd, "@trade_type", r.TradeType); AddParam(cmd, "@item_name", r.ItemName);
            AddParam(cmd, "@origin", r.Origin); AddParam(cmd, "@weight", r.UnitWeightKg);
            AddParam(cmd, "@count", r.PieceCount); AddParam(cmd, "@total", r.TotalKg);
            AddParam(cmd, "@deadline", r.Deadline); AddParam(cmd, "@batch", r.BatchKey);
            AddParam(cmd, "@status", r.Status); AddParam(cmd, "@hold", r.HoldReason);
            AddParam(cmd, "@submitted_at", r.SubmittedAt); AddParam(cmd, "@submit_ref", r.SubmitRef);
            id = Convert.ToInt64(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
        }

        foreach (var (lotId, kg) in allocations)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into pass_report_lots(report_id, lot_id, alloc_kg) values(@r, @l, @kg)";
            AddParam(cmd, "@r", id); AddParam(cmd, "@l", lotId); AddParam(cmd, "@kg", kg);
            cmd.ExecuteNonQuery();
        }
        return id;
    }
}
